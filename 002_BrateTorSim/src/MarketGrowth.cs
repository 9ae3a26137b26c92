namespace BrateTor.Sim;

/// <summary>One share for every economic force: clauses for jobs, retail and production (production carrying the
/// manufacturing tax rate), taken at their strongest and multiplied into growth, so a city at its limit ticks exactly zero.
/// <para>The town points one way: growth can stall but never reverses, and it only grows while a road leads out.</para></summary>
public static class MarketGrowth
{
    /// <summary>Cycles in one in-game year.</summary>
    public const int CyclesPerYear = 96;

    /// <summary>How far below its limit a city sits, 0 at its limit through 1 when far below. Roads are not a clause here;
    /// Next gates on them.</summary>
    public static double Settled(SectorDemand sectors, Census census, int[] taxRates, Tuning t)
    {
        SectorDemand demand = sectors.Clone();
        // Works on a clone so the caller's sectors stay unchanged. A manufacturing rate equal to
        // TaxNeutral adds nothing to Short, and the floor keeps the tax term from vanishing when
        // there are no jobs.
        demand.Short += Tax(taxRates[ZoneExtensions.Index(Zone.Manufacturing)], t) * Math.Max(sectors.Jobs.Sum(), t.DemandFloor);

        // The floor replaces a smaller worker count, so the divisor below never drops under it.
        double esgPerWorker = Math.Max(census.Workers, t.DemandFloor);
        double jobs = census.Jobs - census.Workers - t.GrowThreshold * esgPerWorker;
        double bar = Math.Max(jobs, Math.Max(DemandBars.Retail(census, t), DemandBars.Production(demand, t)));
        // A bar at or below zero gives 1, and a bar of MarketSettled worker-shares or more gives
        // 0.
        return Math.Clamp(1 - Math.Max(0, bar / esgPerWorker) / t.MarketSettled, 0, 1);
    }

    /// <summary>
    /// Without a road out the market is returned unchanged. Otherwise the yearly rate is spread
    /// over 96 cycles and scaled by Settled.
    /// </summary>
    public static double Next(double market, SectorDemand sectors, Census census, int[] taxRates, bool roadOut, Tuning t) =>
        roadOut ? market * (1 + t.MarketGrowth / CyclesPerYear * Settled(sectors, census, taxRates, t)) : market;

    private static double Tax(int rate, Tuning t) => t.TaxSensitivity * (rate - t.TaxNeutral);
}
