namespace BrateTor.Sim;

/// <summary>
/// The town's books for one cycle: taxes by zone, wealth and sector, and the upkeep of roads,
/// rails, paths, power lines and buildings. Rates and upkeep are monthly; each cycle books its
/// share of the month, so a month's eight cycles add up to the monthly figure.
/// </summary>
public static class Budget
{
    /// <summary>
    /// One cycle's row. Housing is taxed on the employed who live in town, at the housing rate
    /// and each wealth level's weight; retail and office on their staff, weighted by the share
    /// of their jobs that are mid; manufacturing and the resource sectors on what trade
    /// charged them. Ribbons pay their upkeep per tile (a bridge deck adds BridgeUpkeep; the
    /// export stubs are not the town's), buildings their catalog upkeep plus, for civic
    /// buildings, the upkeep of each post.
    /// </summary>
    public static MonthlyBudget Compute(int tick, Map map, BuildingTable buildings, Census census, int[] taxRates,
        Tuning t, double[] sectorTax, int employed, double manufacturingTax, int midEmployed, int retailStaff,
        int officeStaff)
    {
        long Part(double monthly) => Share(monthly, tick);
        double Rate(Zone zone) => taxRates[zone.Index()] * t.TaxYield[zone.Index()];
        double low = t.TaxWealth[(int)Wealth.Low], mid = t.TaxWealth[(int)Wealth.Mid];
        // Staff are weighted by the mid share of the zone's jobs: with weights 1 and 1.5, a
        // zone whose jobs are half mid taxes each worker at 1.25.
        double Weight(int midJobs, int jobs) => jobs <= 0 ? low : low + (mid - low) * midJobs / jobs;

        double roads = 0, rail = 0, paths = 0, lines = 0;
        for (int i = 0; i < map.TileCount; i++)
        {
            int x = i % map.Width, y = i / map.Width;
            bool road = Roads.IsRoad(map, i), track = Rails.IsTrack(map, i);
            bool owned = !(road || track) || !map.IsStub(x, y);
            if (road && owned)
                roads += Roads.IsStreet(map, i) ? t.StreetUpkeep : Roads.IsDirt(map, i) ? t.DirtUpkeep : t.RoadUpkeep;
            if (track && owned) rail += t.RailUpkeep;
            if (Paths.IsTrail(map, i)) paths += t.TrailUpkeep;
            if (Paths.IsWalkway(map, i)) paths += t.WalkwayUpkeep;
            if ((map.Network[i] & (byte)NetworkFlags.PowerLine) != 0) lines += t.LineUpkeep;
            if (Bridges.IsDeck(map, i))
            {
                if (track) rail += t.BridgeUpkeep;
                else if (road) roads += t.BridgeUpkeep;
                else paths += t.BridgeUpkeep;
            }
        }

        var byLine = new double[BudgetLines.Count];
        double unlined = 0;
        foreach (var b in buildings.All)
        {
            double upkeep = (t.SpecFor(b.Kind)?.Upkeep ?? 0) + b.Jobs * JobUpkeep(b.Kind, t);
            if (BudgetLines.Of(b.Kind) is { } line) byLine[(int)line] += upkeep;
            else unlined += upkeep;
        }
        var rows = new long[BudgetLines.Count];
        for (int k = 0; k < rows.Length; k++) rows[k] = Part(byLine[k]);

        var taxes = new MonthlyBudget
        {
            Tick = tick,
            HousingTaxLow = Part(Math.Max(0, employed - midEmployed) * Rate(Zone.Housing) * low),
            HousingTaxMid = Part(midEmployed * Rate(Zone.Housing) * mid),
            RetailTax = Part(retailStaff * Rate(Zone.Retail) * Weight(census.RetailMidJobs, census.RetailJobs)),
            OfficeTax = Part(officeStaff * Rate(Zone.Office) * Weight(census.OfficeMidJobs, census.OfficeJobs)),
            ManufacturingTax = Part(manufacturingTax),
            MiningTax = Part(sectorTax[Sectors.Index(Sector.Mining)]),
            FarmingTax = Part(sectorTax[Sectors.Index(Sector.Farming)]),
            ForestryTax = Part(sectorTax[Sectors.Index(Sector.Forestry)]),
            RoadUpkeep = Part(roads),
            RailUpkeep = Part(rail),
            PathUpkeep = Part(paths),
            LineUpkeep = Part(lines),
            BuildingUpkeep = rows.Sum() + Part(unlined),
            Upkeep = rows,
        };
        taxes = taxes with { ExtractionTax = taxes.MiningTax + taxes.FarmingTax + taxes.ForestryTax };
        return taxes with { Net = taxes.Income - taxes.Expense };
    }

    /// <summary>The monthly upkeep of one filled post in a civic building; none elsewhere.</summary>
    private static long JobUpkeep(BuildingKind kind, Tuning t) => kind switch
    {
        BuildingKind.School => t.SchoolJobUpkeep,
        BuildingKind.Clinic => t.ClinicJobUpkeep,
        BuildingKind.Police => t.PoliceJobUpkeep,
        BuildingKind.Fire => t.FireJobUpkeep,
        _ => 0,
    };

    /// <summary>
    /// The part of a monthly amount that the cycle ending at <paramref name="tick"/> books: the
    /// rounded running total through this cycle less the one through the cycle before, so the
    /// month's cycles add up to the rounded month. 5 a month books 1, 0, 1, 1, 0, 1, 0, 1.
    /// </summary>
    internal static long Share(double monthly, int tick)
    {
        int cycle = (tick - 1) / Schedule.CycleTicks % Schedule.CyclesPerMonth;
        if (cycle < 0) cycle = 0;
        double each = monthly / Schedule.CyclesPerMonth;
        return (long)Math.Round(each * (cycle + 1), MidpointRounding.AwayFromZero)
            - (long)Math.Round(each * cycle, MidpointRounding.AwayFromZero);
    }

    /// <summary>Drops the oldest rows until at most <paramref name="months"/> remain.</summary>
    public static void Trim<T>(List<T> rows, int months)
    {
        int extra = rows.Count - Math.Max(0, months);
        if (extra > 0) rows.RemoveRange(0, extra);
    }
}
