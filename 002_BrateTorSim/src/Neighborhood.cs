namespace BrateTor.Sim;

/// <summary>
/// Named, ranged, per-tile quantities that arise in space: each sums weighted distance falloff
/// from a set of sources when read. Land value reads three of them; policy that shows where an
/// effect lands can show these instead of re-deriving the sources.
/// </summary>
public static class Neighborhood
{
    /// <summary>Number of noise sources - the bound for reading them out of an array.</summary>
    public const int SourceCount = 4;

    /// <summary>Noise at each tile: every source's strength, falling off linearly out to its range.</summary>
    public static double[] Noise(Map map, BuildingTable buildings, Tuning t)
    {
        var noise = new double[map.TileCount];
        for (int k = 0; k < SourceCount; k++)
        {
            double strength = t.NoiseStrength[k];
            int range = t.NoiseRange[k];
            // A negative range disables a source. A range of 0 still counts the source tile itself
            // at full strength.
            if (strength <= 0 || range < 0) continue;

            var source = (NoiseSource)k;
            // The plant footprint is built only for the plant source. IsSource dereferences it
            // only in that case.
            bool[]? plant = source == NoiseSource.Plant ? Plants(map, buildings) : null;
            int[] reach = DistanceField.Compute(map, i => IsSource(map, source, plant, i), range);
            // The falloff divides by range+1, so the tile at exactly range still hears something.
            // Range 3 gives 1, 0.75, 0.5 and 0.25 of strength.
            for (int i = 0; i < noise.Length; i++)
                if (reach[i] <= range) noise[i] += strength * (1 - (double)reach[i] / (range + 1));
        }
        return noise;
    }

    /// <summary>Every tile a coal plant occupies - its whole footprint.</summary>
    private static bool[] Plants(Map map, BuildingTable buildings)
    {
        var plant = new bool[map.TileCount];
        foreach (Building b in buildings.All)
            if (b.Kind == BuildingKind.CoalPlant)
                for (int y = b.Y; y < b.Y + b.H; y++)
                    for (int x = b.X; x < b.X + b.W; x++) plant[map.Index(x, y)] = true;
        return plant;
    }

    private static bool IsSource(Map map, NoiseSource source, bool[]? plant, int i) => source switch
    {
        NoiseSource.Plant => plant![i],
        NoiseSource.Factory => map.Zone[i] == (byte)Zone.Manufacturing && map.Lot[i] != Map.NoLot && map.Vacant[i] == 0,
        NoiseSource.Mine => Worked(map, i, Sector.Mining),
        NoiseSource.Forestry => Worked(map, i, Sector.Forestry),
        _ => false,
    };

    // Geography records what a site makes; a claim records the act of doing it. Until a site has a
    // worker on it, there is nothing to hear.
    private static bool Worked(Map map, int i, Sector sector) =>
        map.Sector[i] == (byte)sector && (map.Claim[i] != Map.NoClaim || map.Zone[i] == (byte)Zone.Site);

    /// <summary>Share of tree canopy over every tile's neighbourhood, 0..1, summed in O(tiles).</summary>
    public static double[] TreeCover(Map map, int range)
    {
        int w = map.Width, h = map.Height;
        // The prefix table has one extra zero row and column, so p-1 and p-stride never index
        // below zero.
        int stride = w + 1;
        var cover = new double[map.TileCount];
        if (range < 0)
            return cover;
        var prefix = new long[stride * (h + 1)];

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int p = (y + 1) * stride + x + 1;
                // Sums are long because they add up byte canopy over the whole map.
                prefix[p] = map.Trees[map.Index(x, y)] + prefix[p - 1] + prefix[p - stride] - prefix[p - stride - 1];
            }

        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - range), y1 = Math.Min(h, y + range + 1);
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - range), x1 = Math.Min(w, x + range + 1);
                long sum = prefix[y1 * stride + x1] - prefix[y0 * stride + x1] - prefix[y1 * stride + x0] + prefix[y0 * stride + x0];
                // This divides by the clipped window's area, so edge tiles average only the tiles
                // that exist. A tile full of canopy (255) reads 1.
                cover[map.Index(x, y)] = sum / (255.0 * (x1 - x0) * (y1 - y0));
            }
        }
        return cover;
    }

    /// <summary>0..1 greenery near each tile: every park's pull, combined with nearby trails - decays with range, never added on top of itself.</summary>
    public static double[] Parks(Map map, BuildingTable buildings, Tuning t)
    {
        double[] parks = Pull(map, buildings, t, s => s.Pull);
        double[] trails = Trails(map, t, buildings);
        // Parks and trails combine as independent chances and never pass 1. Park 0.5 and trail 0.4
        // give 1 - 0.5*0.6 = 0.7.
        for (int i = 0; i < parks.Length; i++) parks[i] = 1 - (1 - parks[i]) * (1 - trails[i]);
        return parks;
    }

    /// <summary>0..1 nearness of paved trail: a built trail, or a built walkway serving a community building.</summary>
    public static double[] Trails(Map map, Tuning t, BuildingTable? buildings = null)
    {
        double[] trails = Nearest(map, i => Paths.IsTrail(map, i), t.TrailRange, t.TrailPull);
        if (buildings == null || !buildings.All.Any(TrailHeads.IsTrailHead))
            return trails;

        bool[] served = TrailHeads.ServedField(map, buildings);
        double[] walkways = Nearest(map, i => served[i], t.TrailheadTrailRange, t.TrailheadTrailPull);
        // Trails and served walkways take the larger value rather than combining, so a tile gains
        // nothing from having both.
        for (int i = 0; i < trails.Length; i++) trails[i] = Math.Max(trails[i], walkways[i]);
        return trails;
    }

    private static double[] Nearest(Map map, Func<int, bool> source, int range, double pull)
    {
        var field = new double[map.TileCount];
        double p = Math.Clamp(pull, 0, 1);
        // A range of 0 yields an empty field here, unlike Noise, where range 0 still marks the
        // source tile.
        if (range <= 0 || p <= 0) return field;
        int[] dist = DistanceField.Compute(map, source, range);
        for (int i = 0; i < field.Length; i++)
            if (dist[i] < range) field[i] = p * (1 - (double)dist[i] / range);
        return field;
    }

    /// <summary>0..1 neighbourhood-shop pull near each tile, decaying with range; overlapping shops' pulls combine.</summary>
    public static double[] Plazas(Map map, BuildingTable buildings, Tuning t) =>
        Pull(map, buildings, t, s => s.ShopPull);

    /// <summary>
    /// The pull buildings exert near each tile, decaying linearly out to their range; where ranges
    /// overlap the pulls combine as independent chances, so the total never passes 1.
    /// </summary>
    private static double[] Pull(Map map, BuildingTable buildings, Tuning t, Func<BuildingSpec, double> strengthOf)
    {
        var quiet = new double[map.TileCount];
        Array.Fill(quiet, 1);

        foreach (Building b in buildings.All)
        {
            BuildingSpec spec = t.SpecFor(b.Kind);
            if (spec == null) continue;
            if (TrailHeads.IsTrailHead(b) && !TrailHeads.Active(map, b)) continue;  // its own rule: a built walkway is what serves it out

            int range = spec.Range;
            double strength = Math.Clamp(strengthOf(spec), 0, 1);
            if (range <= 0 || strength <= 0) continue;

            // The box reaches range beyond the footprint. Anything outside it is at least range
            // away.
            int y0 = Math.Max(0, b.Y - range), y1 = Math.Min(map.Height, b.Y + b.H + range);
            for (int y = y0; y < y1; y++)
            {
                int x0 = Math.Max(0, b.X - range), x1 = Math.Min(map.Width, b.X + b.W + range);
                for (int x = x0; x < x1; x++)
                {
                    // Footprint distance, not the centre: a park bordering a plot counts from its
                    // nearest edge.
                    int gx = x < b.X ? b.X - x : x >= b.X + b.W ? x - (b.X + b.W - 1) : 0;
                    int gy = y < b.Y ? b.Y - y : y >= b.Y + b.H ? y - (b.Y + b.H - 1) : 0;
                    // This is the Manhattan distance to the footprint, so the box corners beyond
                    // the diamond fail the next check.
                    int d = gx + gy;
                    if (d >= range) continue;

                    // The factor runs from 1 - strength at the footprint up to 1 at range. With
                    // strength 0.6 and range 4, d=2 gives 0.7 (a pull of 0.3). Two such buildings
                    // overlapping give 1 - 0.49 = 0.51.
                    quiet[map.Index(x, y)] *= 1 - strength + strength * d / range;
                }
            }
        }

        for (int i = 0; i < quiet.Length; i++) quiet[i] = 1 - quiet[i];
        return quiet;
    }

    /// <summary>Mean of a field over the tiles a lot stands on.</summary>
    public static double Mean(Map map, Lot lot, double[] field)
    {
        double sum = 0;
        foreach (Tile t in lot.Tiles()) sum += field[map.Index(t.X, t.Y)];
        return sum / lot.Area;
    }

    /// <summary>Mean traffic volume over a lot's front walkways - how loud the street it fronts is.</summary>
    public static double FrontVolume(Map map, Lot lot) => Front(map, lot, i => map.Volume[i]);

    /// <summary>Mean provisional traffic over a lot's front walkways.</summary>
    public static double FrontTraffic(Map map, Lot lot) => Front(map, lot, i => map.Traffic[i]);

    private static double Front(Map map, Lot lot, Func<int, double> value)
    {
        double sum = 0;
        int count = 0;
        foreach (int i in TrafficPass.WalkFronts(map, lot))
        {
            sum += value(i);
            count++;
        }
        // A lot with no front walkway reads 0.
        return count == 0 ? 0 : sum / count;
    }

    /// <summary>Best traffic volume among the walkway tiles beside one house.</summary>
    public static double FrontVolume(Map map, int i) => Beside(map, i, j => map.Volume[j]);

    /// <summary>Best provisional traffic among the walkways beside one house.</summary>
    public static double FrontTraffic(Map map, int i) => Beside(map, i, j => map.Traffic[j]);

    private static double Beside(Map map, int i, Func<int, double> value)
    {
        // Only road neighbours count, and the best of them wins. A house with no road beside it
        // reads 0.
        int x = i % map.Width, y = i / map.Width;
        double best = 0;
        for (int d = 0; d < 4; d++)
        {
            int ox = x + DistanceField.Dx[d], oy = y + DistanceField.Dy[d];
            if (!map.InBounds(ox, oy)) continue;
            int j = map.Index(ox, oy);
            if (Roads.IsRoad(map, j)) best = Math.Max(best, value(j));
        }
        return best;
    }

    /// <summary>Normalise a street's traffic against the knee above which a home feels it.</summary>
    public static double Loudness(double volume, Tuning t) =>
        t.HomeVolumeLoud > 0 ? Math.Min(1, volume / t.HomeVolumeLoud) : 0;

    /// <summary>Industrial air reaches any home; traffic leaks only onto the fronts people occupy.</summary>
    public static double Heard(double industry, double loudness, int density, Tuning t) =>
        industry + t.HomeTraffic[Math.Clamp(density, 0, t.HomeTraffic.Length - 1)] * loudness;

    /// <summary>The best kind among a lot's front walkways - the road fronted, not its cars.</summary>
    public static RoadKind FrontKind(Map map, Lot lot)
    {
        RoadKind best = RoadKind.None;
        foreach (int i in TrafficPass.WalkFronts(map, lot))
            best = Better(best, KindOf(map, i));
        return best;
    }

    /// <summary>The best kind among the walkway tiles beside one house.</summary>
    public static RoadKind FrontKind(Map map, int i)
    {
        int x = i % map.Width, y = i / map.Width;
        RoadKind best = RoadKind.None;
        for (int d = 0; d < 4; d++)
        {
            int ox = x + DistanceField.Dx[d], oy = y + DistanceField.Dy[d];
            // Unlike Beside, any in-bounds neighbour is looked at. KindOf gives None for tiles
            // that are not road.
            if (map.InBounds(ox, oy)) best = Better(best, KindOf(map, map.Index(ox, oy)));
        }
        return best;
    }

    public static RoadKind KindOf(Map map, int i)
    {
        var net = (NetworkFlags)map.Network[i];
        if (!net.HasFlag(NetworkFlags.Road)) return RoadKind.None;
        // Street is tested before Dirt, so a tile flagged with both ranks as Street. A road with
        // neither flag is Road.
        return net.HasFlag(NetworkFlags.Street) ? RoadKind.Street
            : net.HasFlag(NetworkFlags.Dirt) ? RoadKind.Dirt
            : RoadKind.Road;
    }

    /// <summary>
    /// None loses to any kind. Otherwise the lower enum value wins, so RoadKind's declaration order
    /// is the ranking.
    /// </summary>
    private static RoadKind Better(RoadKind a, RoadKind b) =>
        a == RoadKind.None ? b : b == RoadKind.None ? a : (RoadKind)Math.Min((int)a, (int)b);

    /// <summary>Mean of a byte layer over the tiles a lot stands on.</summary>
    public static double Mean(Map map, Lot lot, Layer<byte> layer)
    {
        double sum = 0;
        foreach (Tile t in lot.Tiles()) sum += layer[map.Index(t.X, t.Y)];
        return sum / lot.Area;
    }
}
