namespace BrateTor.Sim;

/// <summary>
/// A shop's facts, taken once for the tick.
/// </summary>
public readonly record struct MidShopFacts(
    double Tiles,
    double Service,
    bool Down,
    ushort Shop = 0);
