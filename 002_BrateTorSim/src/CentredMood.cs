namespace BrateTor.Sim;

/// <summary>
/// What we are grateful for and what we are not, each against a zero that means nothing.
///
/// The summed <c>Mood</c> stays the authority for what the target is. Regrouping it into a
/// sentence (the "school is 9 years off" panel) makes that negative number confrontable:
/// a readout that only answers *why*, never *how bad* or *how good*, is half an answer.
/// </summary>
public sealed record CentredMood(double Base, (MoodTerm, double)[] Terms)
{
    /// <summary>
    /// Today's target on the same scale as <c>Mood.Target</c>, clamp included, so a
    /// household sitting at 100 reads as fully content rather than as uncontented by an
    /// unreachable margin.
    /// </summary>
    public double Target => Math.Clamp(Base + Terms.Sum(t => t.Item2), 0, 100);

    /// <summary>
    /// The term that does the most for the day, or — failing that — the one costing the
    /// most. A term half a point either way is noise and earns no verb.
    /// </summary>
    public MoodTerm? Top(bool happy) =>
        (happy
            ? Terms.Where(t => t.Item2 >= 0.5).OrderByDescending(t => t.Item2)
            : Terms.Where(t => t.Item2 <= -0.5).OrderBy(t => t.Item2))
        .Select(t => (MoodTerm?)t.Item1).FirstOrDefault();
}

/// <summary>
/// Centred lists its terms in this declaration order. When two terms are equal, Top returns the one
/// declared first, since LINQ ordering is stable.
/// </summary>
public enum MoodTerm
{
    Desirability, Commute, Shop, Job, Power, Water, SecondJob, School, Clinic, Crime
}
