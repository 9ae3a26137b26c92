namespace BrateTor.Sim;

// ===========================================================================
// What the city wants built. One demand number per kind, each somewhere
// between "shortage" and "surplus" (-1 to 1), that sets how often
// construction wants more of it.
// ===========================================================================
public static class DemandModel
{
    // Retail has two tiers: the mid tier gets its own demand slot after the
    // zone slots.
    public const int RetailMid = 4;
    public static int RetailIndex(Wealth level) => level == Wealth.Mid ? RetailMid : Zone.Retail.Index();
    public const int Count = 5;

    /// <summary>
    /// Only these slots are taxed, clamped and smoothed. Any other slot stays 0 in Target, and
    /// Update never changes it.
    /// </summary>
    private static readonly int[] Indices =
        { Zone.Housing.Index(), Zone.Retail.Index(), Zone.Office.Index(), RetailMid };

    // Where demand wants to sit right now, one unsmoothed number per kind.
    public static double[] Target(Census census, int[] taxRates, Tuning t)
    {
        double workers = census.Workers;

        // homes are wanted when jobs outnumber workers, measured against the
        // workforce
        var d = new double[Count];
        // DemandFloor keeps a town without workers from dividing by zero. For example, 120 jobs
        // and 100 workers give 0.2.
        d[Zone.Housing.Index()] = (census.Jobs - workers) / Math.Max(workers, t.DemandFloor);

        // general retail serves the households outside the mid tier, the mid
        // tier its own households
        d[Zone.Retail.Index()] = RetailRaw(census.Households - census.MidHouseholds,
            census.RetailJobs - census.RetailMidJobs, t);
        d[RetailMid] = RetailRaw(census.MidHouseholds, census.RetailMidJobs, t);

        // office demand is measured against the current office jobs
        d[Zone.Office.Index()] = OfficeWanted(census, t) / Math.Max(census.OfficeJobs, t.DemandFloor);

        // the mid retail tier is taxed at retail's rate
        foreach (int i in Indices)
        {
            int tax = i == RetailMid ? Zone.Retail.Index() : i;
            // A rate 2 above neutral at sensitivity 0.05 lowers demand by 0.1. The clamp comes
            // after the tax.
            d[i] -= t.TaxSensitivity * (taxRates[tax] - t.TaxNeutral);
            d[i] = Math.Clamp(d[i], -1.0, 1.0);
        }

        return d;
    }

    // How many shop jobs a tier's households want compared with those it
    // has: positive when there are too few, negative when there are too many.
    public static double RetailRaw(int households, int shopJobs, Tuning t)
    {
        // For example, 100 households wanting 2 room at 10 customers per job want 20 jobs. Against
        // 15 jobs this gives 5/15, about 0.33.
        return (households * t.ShopRoomWanted / t.CustomersPerJob - shopJobs)
               / Math.Max(shopJobs, t.DemandFloor);
    }

    // How much office the town currently wants, scaled off its skilled
    // workers. When growth is supply-led and offices need workers, it is
    // capped by the workers the town has or can house.
    public static double OfficeWanted(Census census, Tuning t)
    {
        double own = (census.Skilled * (1.0 + t.OfficeLead) - census.OfficeMidJobs) / t.OfficeMidShare;
        if (own <= 0.0 || !t.SupplyLed || !t.OfficeNeedsWorkers) return own;

        // Counted as at least one worker per household, and 1 when there are no households.
        double perHousehold = census.Households == 0 ? 1.0 : Math.Max(1.0, (double)census.Workers / census.Households);
        // For example, 100 workers, room for 20 more households at 2 each and a JobLead of 0.1
        // give 140 × 1.1 = 154. Less 120 jobs, that leaves 34.
        double supply = (census.Workers + census.HomeRoom * perHousehold) * (1.0 + t.JobLead) - census.Jobs;
        return Math.Min(own, Math.Max(0.0, supply));
    }

    /// <summary>
    /// Moves each slot a DemandSmoothing share of the way to its target: 0.25 takes 0 toward 0.8 to
    /// 0.2.
    /// </summary>
    public static void Update(double[] demand, Census census, int[] taxRates, Tuning t)
    {
        double[] target = Target(census, taxRates, t);
        foreach (int i in Indices)
            demand[i] += (target[i] - demand[i]) * t.DemandSmoothing;
    }
}
