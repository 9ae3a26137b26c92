namespace BrateTor.Sim;

/// <summary>Something the simulation reports back.</summary>
public abstract record SimEvent;

/// <summary>The command was carried out at the given cost.</summary>
public sealed record CommandAccepted(Command Command, long Cost) : SimEvent;

/// <summary>The command was refused for the given reason.</summary>
public sealed record CommandRejected(Command Command, RejectReason Reason) : SimEvent;

/// <summary>A brownout began: the tiles left unpowered and the generating capacity in kW.</summary>
public sealed record BrownoutStarted(int UnpoweredTiles, int CapacityKw) : SimEvent;
