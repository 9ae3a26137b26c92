namespace BrateTor.Sim;

/// <summary>
/// A household's facts, taken once for the tick.
/// </summary>
public readonly record struct HouseholdFacts(
    Wealth Level,
    int Happiness,
    int Unhappy,
    Mood Mood,
    int Students = 0,
    int Education = 0);
