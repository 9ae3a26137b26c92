namespace BrateTor.Sim;

/// <summary>How many of a lot's jobs each wealth group takes before another would.</summary>
public readonly record struct Seats(int Low, int Mid, int Any)
{
    public int Total => Low + Mid + Any;

    /// <summary>The seats group <paramref name="level"/> may still take — its own, then the ones
    /// nobody's wealth decides.</summary>
    public int For(Wealth level) => (level == Wealth.Mid ? Mid : Low) + Any;

    /// <summary>With <paramref name="count"/> of that group taken: its own first, then the
    /// shared pool.</summary>
    public Seats Less(Wealth level, int count)
    {
        // Take Mid 2, Any 3, count 4: inOther is 2 and inPool is 2, which gives Mid 0 and Any 1.
        int other = level == Wealth.Mid ? Mid : Low;
        int inOther = Math.Min(other, count);
        int inPool = Math.Max(0, count - inOther);
        // Any stops at 0 when count is more than For(level).
        return level == Wealth.Mid
            ? this with { Mid = Mid - inOther, Any = Math.Max(0, Any - inPool) }
            : this with { Low = Low - inOther, Any = Math.Max(0, Any - inPool) };
    }

    /// <summary>How the workers of those households split between the wealth groups' seats.</summary>
    public static Seats On(IReadOnlyList<Household> households)
    {
        int low = 0, mid = 0, any = 0;
        foreach (Household h in households)
        {
            // A household that can move up puts all its workers in the shared pool, whatever its
            // level.
            if (h.CanMoveUp) any += h.Workers;
            else if (h.Level == Wealth.Low) low += h.Workers;
            else
            {
                // One mid seat per household; its other workers float.
                mid += Math.Min(1, (int)h.Workers);
                // A household with 3 workers gives 1 mid seat and 2 shared ones. A household with
                // 0 workers adds nothing.
                any += Math.Max(0, h.Workers - 1);
            }
        }
        return new Seats(low, mid, any);
    }
}
