namespace BrateTor.Game.Host;

/// <summary>How fast the host runs the sim. The running speeds are numbered 1 to 3 after
/// <see cref="Paused"/>, as the speed buttons are; <see cref="SimHost.TicksPerSecond"/> gives
/// their rates.</summary>
public enum Speed : byte
{
    Paused = 0,
    X1 = 1,
    X2 = 2,
    X3 = 3,
    /// <summary>The town is not founded yet: the clock stands until it is.</summary>
    Waiting,
}

/// <summary>What a <see cref="HostError"/> failed at.</summary>
public enum HostFailure
{
    Load,
    Save,
}
