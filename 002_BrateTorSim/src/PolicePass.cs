namespace BrateTor.Sim;

/// <summary>
/// Where police cover lands and where the crime they deter falls: hand-staffed stations reach
/// farther than the rest, and enough hours per tile close crime off in full.
/// </summary>
public static class PolicePass
{
    /// <summary>Fills both the cover layer and the per-lot crime volume.</summary>
    public static void Run(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, int population, Tuning t)
    {
        double[] cover = Cover(map, lots, buildings, commuters, t);
        for (int i = 0; i < map.TileCount; i++)
            map.PoliceCover[i] = Clamp(255 * cover[i]);

        Crime(map, lots, population, cover, t);
    }

    /// <summary>The cover both layers and the commute scorer share, among stations filled with their own hours.</summary>
    internal static double[] Cover(Map map, LotTable lots, BuildingTable buildings, CommuterTable commuters, Tuning t) =>
        StationCover.Compute(map, lots, buildings, Police.Staff(buildings, commuters),
            Police.IsPolice, t.PoliceReach, d => Police.Reach(d, t.PoliceReach), jobs => Police.Room(jobs, t));

    private static void Crime(Map map, LotTable lots, int population, double[] cover, Tuning t)
    {
        double grace = Police.Grace(population, t);
        // With no grace, the layer is cleared and nothing below runs.
        if (grace <= 0)
        {
            // No crime yet - wipe any earlier pass's old volume.
            map.Crime.Raw.Clear();
            return;
        }

        int tiles = map.TileCount;
        int reach = Math.Max(0, t.CrimeVacantRange);
        int[] toVacant = DistanceField.Compute(map, i => map.Lot[i] != Map.NoLot && map.Vacant[i] != Map.NotVacant, reach);
        // A range of 1 means the retail term hits only open shop tiles and their direct
        // neighbours.
        int[] toRetail = DistanceField.Compute(map, i => map.Zone[i] == (byte)Zone.Retail && map.Lot[i] != Map.NoLot && map.Vacant[i] == Map.NotVacant, 1);

        // Each tile draws on the share out of work among the households nearby.
        var jobless = new JoblessShare(map, lots);
        int nearby = t.ShopEstimateRadius;

        var raw = new double[tiles];
        for (int i = 0; i < tiles; i++)
        {
            // Water adds no crime of its own.
            if (map.Terrain[i] == Map.Water) continue; // not land anyone can be crimed against
            int x = i % map.Width, y = i / map.Width;
            double volume = jobless.Share(x, y, nearby) * t.CrimeJobless;
            // Same falloff as noise: reach 3 gives 1, 0.75, 0.5 and 0.25 of CrimeVacant.
            if (toVacant[i] <= reach) volume += t.CrimeVacant * (1 - (double)toVacant[i] / (reach + 1));
            if (toRetail[i] <= 1) volume += t.CrimeRetail;
            // Once PoliceSuppress * cover reaches 1, crime is gone. Suppress 1.5 with cover 0.4
            // leaves 0.4 of the volume.
            raw[i] = grace * volume * Math.Max(0, 1 - t.PoliceSuppress * cover[i]);
        }

        // Deal it out by lot: a lot's volume is the mean over its own land, so the map shows
        // each neighbourhood as one level rather than a tile-by-tile grid.
        foreach (Lot lot in lots.All)
        {
            // Tiles on no lot keep their own value.
            double sum = 0;
            foreach (Tile t2 in lot.Tiles()) sum += raw[map.Index(t2.X, t2.Y)];
            double mean = sum / lot.Area;
            foreach (Tile t2 in lot.Tiles()) raw[map.Index(t2.X, t2.Y)] = mean;
        }

        for (int i = 0; i < tiles; i++)
            map.Crime[i] = Clamp(raw[i]);
    }

    private static byte Clamp(double value) => (byte)(Math.Clamp(value, 0, 255) + 0.5);

    /// <summary>
    /// Households and jobless households counted at each housing lot's corner, summed into
    /// tables so the share over any square around a tile reads in constant time.
    /// </summary>
    private sealed class JoblessShare
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int[] _all;
        private readonly int[] _out;

        public JoblessShare(Map map, LotTable lots)
        {
            _width = map.Width;
            _height = map.Height;
            int stride = _width + 1;
            _all = new int[stride * (_height + 1)];
            _out = new int[_all.Length];

            foreach (Lot lot in lots.All)
            {
                if (lot.Zone != Zone.Housing) continue;
                // All of a lot's households are counted at its origin tile, shifted by one into
                // the padded table.
                int p = (lot.Y + 1) * stride + lot.X + 1;
                foreach (Household household in lots.HouseholdsOn(lot.Id))
                {
                    _all[p]++;
                    if (household.JoblessCycles > 0) _out[p]++;
                }
            }

            for (int y = 1; y <= _height; y++)
                for (int x = 1; x <= _width; x++)
                {
                    int p = y * stride + x;
                    _all[p] += _all[p - 1] + _all[p - stride] - _all[p - stride - 1];
                    _out[p] += _out[p - 1] + _out[p - stride] - _out[p - stride - 1];
                }
        }

        /// <summary>Share of households out of work within the square of this radius around a tile.</summary>
        public double Share(int x, int y, int radius)
        {
            int all = Sum(_all, x, y, radius);
            // A square with no households reads 0 rather than dividing by zero.
            return all == 0 ? 0 : (double)Sum(_out, x, y, radius) / all;
        }

        private int Sum(int[] sums, int x, int y, int radius)
        {
            int x0 = Math.Max(0, x - radius), y0 = Math.Max(0, y - radius);
            // The window is clipped to the map. The upper bounds are exclusive, which suits the
            // padded prefix indices.
            int x1 = Math.Min(_width, x + radius + 1), y1 = Math.Min(_height, y + radius + 1);
            int stride = _width + 1;
            return sums[y1 * stride + x1] - sums[y0 * stride + x1] - sums[y1 * stride + x0] + sums[y0 * stride + x0];
        }
    }
}
