namespace BrateTor.Sim;

/// <summary>
/// People to places. Homes go to residential tiles by household; jobs go to workplace tiles in
/// proportion to what they need. Both queues are the same pattern: shuffle, then hand each item
/// to whichever free slot takes it.
/// </summary>
public static class OccupancyPass
{
    /// <summary>Jobs a tile can hold: none while it stands vacant or burns, otherwise its room.</summary>
    public static int Capacity(Map map, int i, Tuning tuning)
    {
        if (map.Vacant[i] != 0 || map.Burning[i] != 0) return 0;
        return Room(map, i, tuning);
    }

    /// <summary>Seats the building's ceiling gives this tile, unoccupied or not; halved without power.</summary>
    public static int Room(Map map, int i, Tuning tuning)
    {
        var zone = (Zone)map.Zone[i];
        // This relies on Zone's order: every zone at or below Housing, and sites, hold no jobs.
        if (zone <= Zone.Housing || zone == Zone.Site)
            return 0;

        int formula = PerTile(tuning.Occupants[zone.Index()][map.Built[i]], i, map.Width);
        // Halving is integer division, so 3 becomes 1 without power.
        return map.Powered[i] == 0 ? formula / 2 : formula;
    }

    /// <summary>Occupants for a lot tile, rounded each way on checkerboard parity: a flat 0.5 leaves .5 capacity total on any block the lot steps over, and 0.5/0.5 tiles for employment's 1.5 round opposite ways.</summary>
    public static int PerTile(double rate, int i, int width)
    {
        int x = i % width, y = i / width;
        // A rate of 1.5 gives 2 on even-parity tiles and 1 on odd ones, averaging 1.5 over any
        // pair. Whole rates are unchanged.
        return (int)((x + y) % 2 == 0 ? Math.Ceiling(rate) : Math.Floor(rate));
    }

    /// <summary>How many units a lot's building holds; none off housing land.</summary>
    public static int Homes(Map map, Lot lot, Tuning tuning) =>
        lot.Zone == Zone.Housing ? Homes(lot.Type, lot.Placement, tuning) : 0;

    /// <summary>How many units a building of this type holds on this footprint.</summary>
    public static int Homes(HomeType type, LotPlacement p, Tuning tuning) => type switch
    {
        HomeType.House => tuning.HouseHomes,
        HomeType.Duplex => tuning.DuplexHomes,
        HomeType.Triplex => tuning.TriplexHomes,
        HomeType.Rowhouses => tuning.RowHomesPerFront * p.Frontage,
        HomeType.WalkUp => tuning.WalkUpHomesPerTile * p.Area,
        HomeType.HighRise => tuning.HighRiseHomesPerTile * p.Area,
        _ => 0,
    };

    /// <summary>Count down empty built lots; demolish what's gone unused long enough.</summary>
    public static GrowthChange Neglect(Map map, LotTable lots, Tuning tuning)
    {
        // The limit is kept between 1 and 254, so the counter reaches it before byte.MaxValue,
        // which this loop never touches.
        int limit = Math.Clamp(tuning.VacantDemolishCycles, 1, byte.MaxValue - 1);
        var change = GrowthChange.None;
        // This loops over a snapshot, because Demolish changes the table during the loop.
        foreach (Lot lot in lots.All.ToList())
        {
            int i = map.Index(lot.X, lot.Y);
            int level = map.Vacant[i];
            // A level of 0 and byte.MaxValue are both left alone. Every other level counts up by
            // one each call until it reaches the limit.
            if (level is 0 or byte.MaxValue) continue;
            if (level < limit)
            {
                lots.SetVacant(map, lot, (byte)(level + 1));
                continue;
            }

            lots.Demolish(map, lot.Id);
            change |= GrowthChange.Built | GrowthChange.Lots;
        }
        return change;
    }

    /// <summary>The household a residential tile houses; 0 where nothing is housed.</summary>
    public static int Residents(Map map, int i) =>
        map.Zone[i] == (byte)Zone.Housing ? map.Residents[i] : 0;

    /// <summary>One household's size, drawn from the catalogue's weights.</summary>
    internal static int DrawResidents(Rng rng, Tuning tuning)
    {
        double[] sizes = tuning.HouseholdSizes;
        // This is a weighted draw. Weights [2,1,1] sum to 4, and r in [0,4) gives size 1 below 2,
        // size 2 below 3, and size 3 otherwise.
        double r = rng.NextDouble() * sizes.Sum();
        for (int k = 0; k < sizes.Length - 1; k++)
        {
            r -= sizes[k];
            if (r < 0) return k + 1;
        }
        // The last size is the fallback, so rounding never runs off the end. An empty table
        // returns 0.
        return sizes.Length;
    }

}
