namespace BrateTor.Sim;

/// <summary>How far a city's start has come: a plant, a road out to it, sample homes.</summary>
public readonly record struct Development(bool HasPlant, bool RoadOut, bool SampleHomes = false)
{
    /// <summary>Everything in place.</summary>
    public static readonly Development All = new(true, true, true);

    /// <summary>
    /// The init accessors let a with-expression change one flag.
    /// </summary>
    public bool HasPlant { get; init; } = HasPlant;

    /// <summary>A road from the exports reaches a plant's side.</summary>
    public bool RoadOut { get; init; } = RoadOut;
    public bool SampleHomes { get; init; } = SampleHomes;

    /// <summary>Placed and reachable.</summary>
    public bool Arrivals => HasPlant && RoadOut;

    /// <summary>
    /// Housing is gated by SampleHomes alone. Every other zone is gated by HasPlant.
    /// </summary>
    public bool Allows(Zone zone) => zone == Zone.Housing ? SampleHomes : HasPlant;
}
