using BrateTor.Sim;

namespace BrateTor.Game.Render;

/// <summary>What is being placed at the cursor: a building or a lot, and whether it is blocked there.</summary>
public sealed record Ghost(Building Building, Lot Site, SiteKind SiteKind, bool Blocked);
