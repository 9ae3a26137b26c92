namespace BrateTor.Sim;

/// <summary>
/// The goods economy's sectors, as dense indices.
/// </summary>
public static class Sectors
{
    /// <summary>Real sectors; demand carries a fourth entry, goods, which no land produces.</summary>
    public const int Count = 3;
    /// <summary>
    /// Every per-sector array is sized DemandCount and indexed by the constants below.
    /// </summary>
    public const int DemandCount = 4;
    public const int Deposits = 0;
    public const int Food = 1;
    public const int Materials = 2;
    public const int Goods = 3;

    /// <summary>
    /// Sector values are one-based: value 1 maps to index 0.
    /// </summary>
    public static int Index(Sector sector)
    {
        return (byte)sector - 1;
    }

    /// <summary>The tiles just outside the lot's facing edge.</summary>
    public static IEnumerable<Tile> Front(LotPlacement p)
    {
        // A lot at x 2, y 3, 2 wide and 3 high, facing south yields (2,6) and (3,6). The default
        // arm covers West.
        if (p.IsDiagonal) return p.FrontRow();

        return p.Facing switch
        {
            Facing.South => Enumerable.Range(p.X, p.W).Select(x => new Tile(x, p.Y + p.H)),
            Facing.North => Enumerable.Range(p.X, p.W).Select(x => new Tile(x, p.Y - 1)),
            Facing.East => Enumerable.Range(p.Y, p.H).Select(y => new Tile(p.X + p.W, y)),
            _ => Enumerable.Range(p.Y, p.H).Select(y => new Tile(p.X - 1, y)),
        };
    }

    /// <summary>Each demand sector's production jobs, unbuilt site room, staffed jobs and the
    /// output of its uncovered mid jobs, from last tick's workers.</summary>
    public static SectorSupply Supply(Map map, LotTable lots, CommuterTable commuters, Tuning t)
    {
        // Plant commuters are excluded, and staffed is capped at the lot's jobs.
        var workers = Workers(commuters);
        var mid = WealthLevels.MidWorkers(commuters);
        var supply = new SectorSupply();
        foreach (Lot lot in lots.All)
        {
            if (!GrowthPass.IsProduction(lot.Zone)) continue;

            int sector = DemandOf(map, lot);
            int jobs = LotJobs(map, lot, t);
            int staffed = Math.Min(jobs, workers.GetValueOrDefault(lot.Id));
            supply.Jobs[sector] += jobs;
            // Only sites add unbuilt room.
            if (lot.Zone == Zone.Site) supply.Room[sector] += Sites.RoomJobs(map, lot, t);
            supply.Staffed[sector] += staffed;
            supply.Cover[sector] += EmptyMidOutput(
                lot.Zone, jobs, staffed, mid.GetValueOrDefault(lot.Id), t);
        }
        return supply;
    }

    /// <summary>Output of the mid jobs no mid worker fills, scaled by how far the other staff
    /// cover the remaining jobs.</summary>
    public static double EmptyMidOutput(Zone zone, int jobs, int staffed, int midWorkers, Tuning t)
    {
        // With 10 jobs, 4 mid, 1 mid worker and 5 staffed: covered is 1, so 4 of the 6 other jobs
        // are covered. Output is 3 × MidEmptyOutput × 0.667.
        int high = WealthLevels.MidJobs(zone, jobs, t, Wealth.Low);
        int covered = Math.Min(high, midWorkers);
        int jobHigh = jobs - high;
        // Returns 0 when every mid job is filled or no other jobs exist, which also keeps jobHigh
        // off zero.
        if (high == covered || jobHigh <= 0) return 0;

        double covering = Math.Min(1, (double)Math.Max(0, staffed - covered) / jobHigh);
        return (high - covered) * t.MidEmptyOutput * covering;
    }

    /// <summary>Workers not at a plant, by job building.</summary>
    public static Dictionary<ushort, int> Workers(CommuterTable commuters)
    {
        var staffed = new Dictionary<ushort, int>();
        foreach (CommuteGroup g in commuters.All)
            if (!g.AtPlant)
                staffed[g.Job] = staffed.GetValueOrDefault(g.Job) + g.Size;
        return staffed;
    }

    /// <summary>Output summed over every demand sector.</summary>
    public static double AllOutput(SectorSupply supply)
    {
        double total = 0;
        for (int s = 0; s < DemandCount; s++) total += supply.Output(s);
        return total;
    }

    /// <summary>What the town consumes: its size's worth of industry.</summary>
    public static double TownNeed(Census census, Tuning t)
    {
        return census.Population * t.IndustryPerResident;
    }

    /// <summary>The outside market; a supply-led town takes at least the jobs its workers lack.</summary>
    public static double Outside(Census census, double need, double market, Tuning t)
    {
        return t.SupplyLed ? Math.Max(market, ForWorkers(census, need, t)) : market;
    }

    /// <summary>The outside market for the shortfall; a supply-led town counts only the jobs its
    /// workers lack.</summary>
    public static double BarOutside(Census census, double need, double market, Tuning t)
    {
        // Unlike Outside, this ignores the market in a supply-led town and never goes below zero.
        return t.SupplyLed ? Math.Max(0, ForWorkers(census, need, t)) : market;
    }

    /// <summary>Jobs for every worker not already working, resident consumption off the top.</summary>
    private static double ForWorkers(Census census, double need, Tuning t)
    {
        // This can be negative when the town already has more jobs than workers plus lead.
        return census.Workers * (1 + t.JobLead) - census.RetailJobs - census.PlantJobs - census.OfficeJobs - need;
    }

    /// <summary>Smooths each sector's demand toward the shortfall per job less the tax term, records
    /// the shortfall left after the jobs, room and tax term, and returns the stronger of the goods
    /// and deposits demand.</summary>
    public static double UpdateDemand(SectorDemand demand, SectorSupply supply, double need, int taxRate, bool roadOut, double market, Tuning t, double? barMarket = null)
    {
        double rateTerm = t.TaxSensitivity * (taxRate - t.TaxNeutral);
        supply.Jobs.CopyTo(demand.Jobs, 0);
        supply.Room.CopyTo(demand.Room, 0);
        double jobs = supply.Jobs.Sum();
        double room = supply.Room.Sum();
        // The floor keeps small or zero job counts from blowing up the per-job ratios.
        double cap = Math.Max(jobs, t.DemandFloor);

        double short_ = need + (roadOut ? market : 0);
        // A nonpositive shortfall pulls every sector toward -1.
        double toAll = short_ <= 0 ? -1 : (short_ - jobs - room) / cap - rateTerm;
        double toGoods = short_ <= 0 ? -1 : (short_ - jobs) / cap - rateTerm;

        for (int s = 0; s < DemandCount; s++)
        {
            // The goods entry reads against jobs and room; the other sectors read against jobs
            // alone.
            double goal = s == Goods ? toAll : toGoods;
            // Moves a fraction of the way to the clamped goal: from 0 toward 0.6 at smoothing 0.25
            // gives 0.15.
            demand.Value[s] += (Math.Clamp(goal, -1, 1) - demand.Value[s]) * t.DemandSmoothing;
        }

        // barMarket falls back to market, and either counts only with a road out.
        double barShort = need + (roadOut ? barMarket ?? market : 0);
        // rateTerm × cap turns the tax term back into jobs.
        demand.Short = barShort - (jobs + room + rateTerm * cap);
        // Index 0 is the deposits sector.
        return Math.Max(demand.Goods, demand.Value[0]);
    }

    /// <summary>Per sector, keeps the newest manufacturing lot whose jobs don't exceed the sector's
    /// unsold stock and vacates it once it has idled for ProductionCloseCycles; every other lot's
    /// idle count is reset.</summary>
    public static bool CloseUnsold(Map map, LotTable lots, Trade trade, Tuning t)
    {
        bool closed = false;
        Lot?[] spare = new Lot?[Sectors.DemandCount];
        foreach (Lot lot in lots.All)
        {
            if (lot.Zone != Zone.Manufacturing || LotTable.IsVacant(map, lot)) continue;

            int sector = Sectors.DemandOf(map, lot);
            // A lot with more jobs than the unsold stock is not a candidate and restarts its idle
            // count.
            if (LotJobs(map, lot, t) > trade.Unsold[sector]) { lot.Idle = 0; continue; }

            Lot? kept = spare[sector];
            // The highest Id wins. The displaced candidate restarts its count, so only one lot per
            // sector ever accrues idle time.
            if (kept == null || kept.Id < lot.Id)
            {
                if (kept != null) kept.Idle = 0;
                spare[sector] = lot;
            }
            else lot.Idle = 0;
        }

        foreach (Lot? lot in spare)
        {
            // Each call adds one idle cycle. With ProductionCloseCycles 3, the lot closes on the
            // third consecutive call as candidate.
            if (lot == null || ++lot.Idle < t.ProductionCloseCycles) continue;

            lot.Idle = 0;
            lots.Vacate(map, lot, Vacated.Unsold);
            closed = true;
        }
        return closed;
    }

    /// <summary>Sector a zone's plants supply: its own marker, or goods for the factory.</summary>
    public static int DemandOf(Map map, Lot lot)
    {
        // Other production lots take their sector from the map at the lot's origin tile.
        return lot.Zone == Zone.Manufacturing
            ? Sectors.Goods
            : Sectors.Index((Sector)map.Sector[map.Index(lot.X, lot.Y)]);
    }

    public static int LotJobs(Map map, Lot lot, Tuning t)
    {
        // Other lots sum per-tile capacity over their tiles.
        if (lot.Zone == Zone.Site)
            return Sites.Jobs(map, lot, t);
        int n = 0;
        foreach (Tile tile in lot.Tiles())
            n += OccupancyPass.Capacity(map, map.Index(tile.X, tile.Y), t);
        return n;
    }
}

/// <summary>Plants by demand sector: jobs, site room still unbuilt, staffed jobs, and the output
/// of the uncovered mid jobs.</summary>
public sealed class SectorSupply
{
    public int[] Jobs { get; } = new int[Sectors.DemandCount];
    public int[] Room { get; } = new int[Sectors.DemandCount];
    public int[] Staffed { get; } = new int[Sectors.DemandCount];
    public double[] Cover { get; } = new double[Sectors.DemandCount];
    /// <summary>
    /// Staffed jobs plus the cover output from unfilled mid jobs.
    /// </summary>
    public double Output(int s) => Staffed[s] + Cover[s];
}

/// <summary>Smoothed demand per sector, with the jobs and room it was read against and the town's
/// shortfall. Clone for a snapshot.</summary>
public sealed class SectorDemand
{
    /// <summary>
    /// The shortfall left after the jobs, the site room and the tax term.
    /// </summary>
    public double Short { get; set; }
    public double For(Sector sector) => Value[Sectors.Index(sector)];
    public double Goods => Value[Sectors.Goods];
    /// <summary>
    /// The arrays are copied into new ones, so the snapshot shares nothing with the live demand.
    /// </summary>
    public SectorDemand Clone()
    {
        var copy = new SectorDemand();
        Value.CopyTo(copy.Value, 0);
        Jobs.CopyTo(copy.Jobs, 0);
        Room.CopyTo(copy.Room, 0);
        copy.Short = Short;
        return copy;
    }

    public double[] Value { get; } = new double[Sectors.DemandCount];
    public int[] Jobs { get; } = new int[Sectors.DemandCount];
    public int[] Room { get; } = new int[Sectors.DemandCount];
}
