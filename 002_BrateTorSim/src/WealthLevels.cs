namespace BrateTor.Sim;

/// <summary>
/// Which wealth levels a zone's jobs are split between.
/// </summary>
public static class WealthLevels
{
    /// <summary>Of a zone's <paramref name="jobs"/>, how many a mid-wealth household takes at
    /// <paramref name="level"/>. Retail offers mid jobs only on a mid-level lot.</summary>
    public static int MidJobs(Zone zone, int jobs, Tuning t, Wealth level = Wealth.Low) => zone switch
    {
        Zone.Manufacturing => Share(jobs, t.GoodsMidShare),
        Zone.Office => Share(jobs, t.OfficeMidShare),
        Zone.Retail when level == Wealth.Mid => Share(jobs, t.RetailMidShare),
        _ => 0,
    };

    /// <summary>
    /// Passes the lot's own level, so retail offers mid jobs only on a mid-level lot.
    /// </summary>
    public static int MidJobs(Lot lot, int jobs, Tuning t) => MidJobs(lot.Zone, jobs, t, lot.Level);

    /// <summary>
    /// Halves round away from zero: 5 jobs at a share of 0.5 give 3.
    /// </summary>
    private static int Share(int jobs, double share)
        => (int)Math.Round(jobs * share, MidpointRounding.AwayFromZero);

    /// <summary>Mid workers a job site takes, summed from <paramref name="commuters"/>' working
    /// groups. Groups working at a plant are left out.</summary>
    public static Dictionary<ushort, int> MidWorkers(CommuterTable commuters)
    {
        var byJob = new Dictionary<ushort, int>();
        foreach (CommuteGroup g in commuters.All)
            if (!g.AtPlant && g.Level == Wealth.Mid) byJob[g.Job] = byJob.GetValueOrDefault(g.Job, 0) + g.Size;
        return byJob;
    }

    /// <summary>Mid-level jobs at job sites, and how many the town filled with a mid household.</summary>
    public static (int Offered, int Filled) MidJobTotals(Map map, LotTable lots, CommuterTable commuters,
        Tuning t, Zone? zone = null)
    {
        var byJob = MidWorkers(commuters);
        int offered = 0, filled = 0;
        foreach (Lot lot in lots.All)
        {
            // With no zone given, every lot is counted.
            if (zone is { } z && lot.Zone != z) continue;
            int mid = MidJobs(lot, Sectors.LotJobs(map, lot, t), t);
            offered += mid;
            // Capped per lot, so surplus mid workers at one site never fill another site's seats.
            filled += Math.Min(mid, byJob.GetValueOrDefault(lot.Id));
        }
        return (offered, filled);
    }

    /// <summary>Mid-wealth workers with a job: those commuting as mid, plus the floating workers
    /// of mid households who commute with their home's low group beyond its low workers.</summary>
    public static int MidEmployed(LotTable lots, CommuterTable commuters)
    {
        var mid = new Dictionary<ushort, int>();
        var low = new Dictionary<ushort, int>();
        foreach (CommuteGroup g in commuters.All)
        {
            // Groups are totalled by home lot, one total per level.
            var bucket = g.Level == Wealth.Mid ? mid : low;
            bucket[g.Home] = bucket.GetValueOrDefault(g.Home) + g.Size;
        }

        int employed = 0;
        foreach (int n in mid.Values) employed += n;

        foreach (var (home, lowWorking) in low)
        {
            (int lowWorkers, int floating) = (0, 0);
            foreach (Household h in lots.HouseholdsOn(home))
                if (h.Level == Wealth.Low) lowWorkers += h.Workers;
                else floating += Math.Max(0, h.Workers - 1);   // past the first — see Seats.On
            // Low commuters past the home's low workers must be floating mid workers, capped at
            // how many float. With 2 low workers, 3 floating and 4 commuting low, 2 count.
            employed += Math.Min(floating, Math.Max(0, lowWorking - lowWorkers));
        }
        return employed;
    }
}
