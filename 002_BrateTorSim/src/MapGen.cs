using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

// The surface map: water, soil, deposits, hills, desert and grass, plus the export roads
// at the edges. Elevation is a height per tile corner; water corners stand at height 0 and
// land rises from there. The hills draw from `seed ^ HillSalt`, the roads from
// `seed ^ HighwaySalt`, so neither shifts the other's stream.
public static class MapGen
{
    // How many times a map is drawn before the last draw is kept as it is.
    public const int MaxAttempts = 16;

    // A tile counts as a rich one of its kind once its reserve cap reaches this.
    public const byte RichReserve = 64;

    // A map with fewer richly-occupied kinds than this is drawn again with a new stream.
    public const int MinKinds = 2;

    // A bank whose landmass is at least 1/this of the map's tiles counts as a continent
    // and is given its own export point.
    public const int BigBankDivisor = 10;

    public const int ValleyRange = 12;

    private const uint HighwaySalt = 0x48574159;
    private const uint HillSalt = 0x48494C4C;

    /// <summary>Tiles at each end of an edge on which no entry is drawn.</summary>
    public const int Corner = 2;

    /// <summary>The tilt toward the lower tile when the drainage queue orders equal levels.</summary>
    private const double HollowTilt = 1e-6;

    // The grain noise's weight in the grass read.
    private const double GrassGrain = 0.04;

    // The desert wave's period, in tiles per unit of the world's side.
    private const double DesertScale = 1.5;

    // The fine noise's small share of the desert's read.
    private const double DesertGrain = 0.008;

    // How many spots are sampled for each oasis, and the reserve cap an oasis tile gets.
    private const int OasisTries = 12;
    private const byte OasisFish = 80;

    // The rise's octaves and its curve's exponent, so the broad mounds read as plateaux
    // rather than shoulders.
    private const int HillOctaves = 2;
    private const double HillCurve = 0.8;

    private readonly record struct Entry(int X, int Y, Facing In, int Edge);

    /// <param name="tuning">Generation values; the balance surface's, or the defaults in tests.</param>
    public static void Generate(Map map, uint seed, Tuning? tuning = null)
    {
        var t = tuning ?? Tuning.Default;
        int attempt = 0;
        while (true)
        {
            Clear(map);
            // Each attempt xors the seed with the odd constant times attempt + 1, wrapping in
            // unchecked arithmetic, so the sixteen streams are distinct. The hill seed does not
            // change between attempts, so the plateau, swell and face noises stay the same across
            // draws.
            GenerateOnce(map, new Rng(seed ^ (uint)(unchecked((int)0x9E3779B9) * (attempt + 1))), t, seed ^ HillSalt);
            // The last allowed draw is kept even when it has too few rich kinds.
            if (attempt + 1 >= MaxAttempts || WorthKinds(map, t) >= MinKinds) break;
            attempt++;
        }
        // Forest adoption and the roads run once, on the kept draw only. The road stream does not
        // depend on how many draws were made.
        Forest.Adopt(map, t);
        Highways(map, new Rng(seed ^ HighwaySalt), t);
    }

    /// <summary>How many kinds have at least the tuning's worth of rich tiles, the count <see cref="MinKinds"/> is set against.</summary>
    private static int WorthKinds(Map map, Tuning t) => RichTiles(map).Count(c => c >= t.GenWorthTiles);

    /// <summary>The rich tiles of each kind, indexed by resource kind, with trees counted in slot 3.</summary>
    public static int[] RichTiles(Map map)
    {
        var counts = new int[5];
        for (int i = 0; i < map.TileCount; i++)
        {
            // Resource kinds must stay within 0..4, the array's slots. A forest tile that also
            // carries rich trees adds to slot 3 once for each.
            if (map.Resource[i] != 0 && map.ReserveCap[i] >= RichReserve) counts[map.Resource[i]]++;
            if (map.TreeKind[i] != 0 && map.TreeCap[i] >= RichReserve) counts[3]++;
        }
        return counts;
    }

    /// <summary>Empties every layer generation writes, so a replacement map is built over nothing.</summary>
    private static void Clear(Map map)
    {
        // The network layer and the export points are absent from this list. Only Highways writes
        // them, and it runs after the draws.
        foreach (var layer in new Layer<byte>[] {
            map.Terrain, map.Ground, map.Resource, map.Reserve, map.ReserveCap,
            map.TreeKind, map.TreeCap, map.Trees, map.Elevation,
        })
        {
            layer.Raw.Clear();
            layer.MarkDirty();
        }
    }

    private static void GenerateOnce(Map map, Rng rng, Tuning t, uint hillSeed)
    {
        int w = map.Width;
        int h = map.Height;
        int n = map.TileCount;
        // The stream is drawn in a fixed order. Moving or adding a draw here or in a callee
        // changes every later draw for the same seed.
        var elevation = new Noise(rng.NextUInt());
        var moisture = new Noise(rng.NextUInt());
        var meander = new Noise(rng.NextUInt());
        var grain = new Noise(rng.NextUInt());

        var noiseElev = new double[n];
        var noiseMoist = new double[n];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                noiseElev[map.Index(x, y)] = elevation.Fbm(x / 32.0, y / 32.0, 4);
                noiseMoist[map.Index(x, y)] = moisture.Fbm(x / 24.0, y / 24.0, 3);
            }

        // Water first, so the soil read below knows which land is near it: the lowest share
        // of the map, scaled by a per-seed draw, then the river.
        Lakes(map, noiseElev, rng.NextDouble() * t.GenWaterShare, t.GenMinLake);
        // The river is cut after the small bodies are dropped, so it is never removed for its
        // size.
        River(map, meander, rng, t.GenRiverWidth);

        SoilAndDeposits(map, noiseElev, noiseMoist, grain, rng, t, 1, null);
        // The hills rise from the elevation's own field.
        Hills(map, (x, y) => elevation.Fbm(x / 32.0, y / 32.0, 2), t, hillSeed);
        HighRock(map, t);
        Grass(map, noiseMoist, new Noise(rng.NextUInt()), t);
    }

    /// <summary>The share of the terrace height a corner keeps where the plateau noise is lowest.</summary>
    private const double ReliefFloor = 0.35;

    /// <summary>The period of the hill noises' lattices.</summary>
    private const double ShapeScale = 64.0;

    /// <summary>A corner's face kind: gentle everywhere, steep everywhere, or leaning.</summary>
    public const byte GentleFace = 0;
    public const byte SteepFace = 1;

    /// <summary>The first of the four leaning faces' kinds, matching <see cref="Leans"/>.</summary>
    public const byte LeanFace = 2;

    /// <summary>The soil and the deposits, laid onto a map whose Terrain is already down: the
    /// fertile band, the forest, the ore deposits, the shore rings round the water (a null
    /// `sea` marks no sea), and every tile's Reserve.</summary>
    /// <param name="depositsDraws">How many times the deposit count is drawn.</param>
    private static void SoilAndDeposits(Map map, double[] elev, double[] moist, Noise grain, Rng rng, Tuning t, int depositsDraws, bool[]? sea)
    {
        int w = map.Width;
        int h = map.Height;
        int n = map.TileCount;
        Span<byte> terrain = map.Terrain.Raw;
        Span<byte> resource = map.Resource.Raw;
        Span<byte> cap = map.ReserveCap.Raw;

        // `GenFertileLowland` bends the read toward the low ground.
        var fertileNoise = new Noise(rng.NextUInt());
        var fertile = new double[n];
        var dry = new List<double>(n);
        double patch = Math.Max(1, t.GenFertilePatch);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = map.Index(x, y);
                fertile[i] = fertileNoise.Fbm(x / patch, y / patch, 3) - t.GenFertileLowland * elev[i];
                if (terrain[i] == 0) dry.Add(fertile[i]);
            }

        // The fertile read: the top share of the dry land, its cap rising with the read.
        double fertileLimit = t.GenFertileShare * (0.6 + 0.4 * rng.NextDouble());
        if (fertileLimit > 0 && dry.Count > 0)
        {
            // The percentile runs over dry tiles only, so the share is a share of the land. Tiles
            // equal to the cut are included by the >=.
            double cut = Percentile([.. dry], 1.0 - fertileLimit);
            double peak = dry.Max();
            for (int i = 0; i < n; i++)
                if (terrain[i] == 0 && fertile[i] >= cut)
                {
                    double share = (fertile[i] - cut) / Math.Max(1e-9, peak - cut);
                    resource[i] = 2;
                    // The cap runs from 50 at the cut to 255 at the peak. Halfway gives 152.5,
                    // which Math.Round takes to the even 152.
                    cap[i] = (byte)Math.Round(50 + 205 * Math.Clamp(share, 0.0, 1.0));
                }
        }

        // The forest: the wettest share of the remaining open land.
        double woodLimit = t.GenForestShare * (0.3 + 0.7 * rng.NextDouble());
        // Unlike the fertile cut, this percentile spans every tile, water and fertile soil
        // included, so fewer tiles than the share turn to forest. A share of 0 reads as plus
        // infinity and lays no forest.
        double bandedDry = Percentile([.. moist], 1.0 - woodLimit);
        for (int i = 0; i < n; i++)
            if (terrain[i] == 0 && resource[i] == 0 && moist[i] >= bandedDry)
            {
                double share = (moist[i] - bandedDry) / Math.Max(1e-9, 1.0 - bandedDry);
                resource[i] = 3;
                // Doubling the share makes the cap reach 255 halfway between the cut and 1.0, the
                // top of the noise's range.
                cap[i] = (byte)Math.Round(110 + 145 * Math.Clamp(share * 2, 0.0, 1.0));
            }

        // The deposits settle into what remains.
        Deposits(map, elev, grain, rng, t, depositsDraws);

        // The water tiles: a cap that grows with the water tiles in a 7x7 ring round them;
        // sea tiles too far from land are skipped.
        var seaDistance = sea == null ? null : DistanceField.Compute(map, i => map.Terrain[i] == 0, Math.Max(1, t.GenSeaFishRange));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = map.Index(x, y);
                if (terrain[i] != 1) continue;
                // Open sea farther than GenSeaFishRange from dry land keeps no resource; the
                // distance field reads int.MaxValue there.
                if (sea != null && sea[i] && seaDistance![i] == int.MaxValue) continue;
                int dryNear = 0;
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++)
                        if (map.InBounds(x + dx, y + dy) && terrain[map.Index(x + dx, y + dy)] == 1)
                            dryNear++;
                resource[i] = 4;
                // The count includes the tile itself and leaves out off-map spots. A lone pond
                // tile gets round(60 + 195/49) = 64, and a tile with all 49 neighbours as water
                // gets 255.
                cap[i] = (byte)Math.Round(60 + 195 * dryNear / 49.0);
            }

        for (int i = 0; i < n; i++)
            map.Reserve.Raw[i] = resource[i] == 3 ? cap[i] : resource[i] == 0 ? (byte)0 : (byte)255;
    }

    /// <summary>Water is the lowest ground: the share `share` puts there, then the water
    /// bodies too small to keep are dropped.</summary>
    private static void Lakes(Map map, double[] elev, double share, int minLake)
    {
        Span<byte> terrain = map.Terrain.Raw;
        // Water is what lies strictly below the percentile value, roughly `share` of the tiles.
        double limit = Percentile(elev, share);
        for (int i = 0; i < map.TileCount; i++)
            if (elev[i] < limit) terrain[i] = 1;
        DropSmallWater(map, minLake);
    }

    /// <summary>Every connected water body smaller than <c>minLake</c> turns back to land.</summary>
    private static void DropSmallWater(Map map, int minLake)
    {
        Span<byte> terrain = map.Terrain.Raw;
        var seen = new bool[map.TileCount];
        var body = new List<int>();
        for (int start = 0; start < map.TileCount; start++)
        {
            if (seen[start] || terrain[start] != 1) continue;
            body.Clear();
            body.Add(start);
            seen[start] = true;
            for (int k = 0; k < body.Count; k++)
            {
                int x = body[k] % map.Width, y = body[k] / map.Width;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                    if (!map.InBounds(nx, ny)) continue;
                    int j = map.Index(nx, ny);
                    if (!seen[j] && terrain[j] == 1)
                    {
                        seen[j] = true;
                        body.Add(j);
                    }
                }
            }
            if (body.Count < minLake)
                foreach (int i in body) terrain[i] = 0;
        }
    }

    /// <summary>Cuts a river from one edge to its opposite: a random axis and a random
    /// center, swaying with the noise. Skipped when the map is too narrow to carry one.</summary>
    private static void River(Map map, Noise meander, Rng rng, int width)
    {
        if (width <= 0) return;
        // The axis the seed picks; the run walks along it, the sway goes across it.
        bool vertical = rng.NextInt(2) == 0;
        int length = vertical ? map.Width : map.Height;
        int across = vertical ? map.Height : map.Width;
        // The clamp below needs across - width - 1 to be at least 1, and this guard leaves more
        // room. With across 20 and width 3, the channel's top falls in 1..16, so rows 0 and 19
        // stay dry.
        if (across < width + 4) return;

        double center = across * (0.25 + 0.5 * rng.NextDouble());
        int? last = null;
        for (int s = 0; s < length; s++)
        {
            // Fbm reads in [0, 1), so the sway stays within a quarter of the span on either side
            // of the center.
            double sway = (2.0 * meander.Fbm(s / 28.0, 0.5, 2) - 1.0) * across / 4.0;
            int top = Math.Clamp((int)Math.Round(center + sway), 1, across - width - 1);
            // The channel spans both this step's and the last step's position, so it never breaks.
            int level = last == null ? top : Math.Min(last.Value, top);
            // For example, last 5, top 9 and width 3 fill rows 5..11.
            int highest = (last == null ? top : Math.Max(last.Value, top)) + width - 1;
            for (int across2 = level; across2 <= highest; across2++)
                map.Terrain.Raw[vertical ? map.Index(s, across2) : map.Index(across2, s)] = 1;
            last = top;
        }
    }

    /// <summary>The ore deposits: each center is the highest of a few sampled dry tiles, and
    /// its disc's cap falls off from the center, roughened by the grain noise.</summary>
    private static void Deposits(Map map, double[] elev, Noise grain, Rng rng, Tuning t, int draws)
    {
        int lo = Math.Max(0, t.GenDepositsMin);
        int centers = 0;
        // Each draw adds lo plus a value from 0 to GenDepositsMax - lo. The region map passes its
        // city count here, so no cities means no deposits.
        for (int draw = 0; draw < draws; draw++) centers += lo + rng.NextInt(Math.Max(1, t.GenDepositsMax - lo + 1));
        for (int strike = 0; strike < centers; strike++)
        {
            int radius = Math.Max(1, t.GenDepositsRadius - 1 + rng.NextInt(3));
            int margin = radius + 2;
            // This returns rather than continues, so once a disc does not fit, none of the
            // remaining strikes is tried.
            if (map.Width <= 2 * margin || map.Height <= 2 * margin) return;
            int pick = -1;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // The margin is 2 more than the radius, so every disc tile below lies on the map
                // without a bounds check.
                int cx = margin + rng.NextInt(map.Width - 2 * margin);
                int cy = margin + rng.NextInt(map.Height - 2 * margin);
                int i = map.Index(cx, cy);
                if (map.Terrain[i] == 0 && (pick < 0 || elev[i] > elev[pick])) pick = i;
            }
            if (pick < 0) continue;
            int cx2 = pick % map.Width, cy2 = pick / map.Width;
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int x = cx2 + dx, y = cy2 + dy;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > radius || map.Terrain[map.Index(x, y)] != 0) continue;
                    // The value falls from 1 at the center toward 1/(r+1) at the rim, scaled by
                    // 0.6..1.2 from the grain. With r 3 and grain 0.5, the center reads 0.9 → 230
                    // and distance 3 reads 0.225 → 57.
                    double share = (1.0 - d / (radius + 1)) * (0.6 + 0.6 * grain.At(x / 3.0, y / 3.0));
                    int value = (int)Math.Round(255 * Math.Clamp(share, 0.0, 1.0));
                    // Where discs overlap, the higher cap stays.
                    bool brighter = map.Resource.Raw[map.Index(x, y)] != 1 || value > map.ReserveCap.Raw[map.Index(x, y)];
                    if (value >= 40 && brighter)
                    {
                        map.Resource.Raw[map.Index(x, y)] = 1;
                        map.ReserveCap.Raw[map.Index(x, y)] = (byte)value;
                    }
                }
        }
    }

    /// <summary>Draws the export points and their roads at the map's edges, taking only entries whose stub lies wholly on dry land.</summary>
    /// <remarks>Every continent-sized bank, largest first, gets one entry unless it already
    /// holds one; further entries are drawn anywhere until the wanted count is reached or no
    /// spaced entry is left.</remarks>
    internal static void Highways(Map map, Rng rng, Tuning t)
    {
        int lo = Math.Max(0, t.HighwayEntriesMin);
        int entriesWanted = lo + rng.NextInt(Math.Max(1, t.HighwayEntriesMax - lo + 1));
        // The candidate entries are listed once, before any point is laid.
        var entries = Entries(map, Math.Max(1, t.BorderBand));
        var (region, sizes) = LandRegions(map);
        // An edge not used yet is preferred; a used one is taken only when no fresh one offers.
        var usedEdges = new HashSet<int>();
        // Banks of equal size fall to the lower label, so the order is fixed for a seed.
        foreach (int bank in Enumerable.Range(0, sizes.Count)
            .Where(r => sizes[r] * BigBankDivisor >= map.TileCount)
            .OrderByDescending(r => sizes[r]).ThenBy(r => r))
        {
            if (map.ExportPoints.Any(p => region[map.Index(p.X, p.Y)] == bank)) continue;
            // Spaced first, falling back to any spacing at all.
            if (!TakeEntry(bank, t.EntrySpacing)) TakeEntry(bank, 1);
        }
        // The count reads the export points the banks' entries made.
        while (map.ExportPoints.Count(p => p.Kind == 0 && p.IsRoad) < entriesWanted
            && TakeEntry(-1, t.EntrySpacing)) { }

        bool TakeEntry(int bank, int spacing)
        {
            var candidates = entries.FindAll(e => (bank < 0 || region[map.Index(e.X, e.Y)] == bank)
                && map.ExportPoints.All(p => Math.Abs(p.X - e.X) + Math.Abs(p.Y - e.Y) >= spacing));
            if (candidates.Count == 0) return false;
            var fresh = candidates.FindAll(e => !usedEdges.Contains(e.Edge));
            var offers = fresh.Count > 0 ? fresh : candidates;
            // The first road prefers an entry with water near it along its edge.
            if (map.ExportPoints.Count == 0)
            {
                var bankShore = offers.FindAll(e => NearEdgeWater(map, e));
                if (bankShore.Count > 0) offers = bankShore;
            }
            var entry = offers[rng.NextInt(offers.Count)];
            usedEdges.Add(entry.Edge);
            Lay(map, new ExportPoint(ExportKind.HighwayToDistant, entry.X, entry.Y,
                entry.In, Math.Max(1, t.BorderBand)));
            return true;
        }
    }

    /// <remarks>Lays the point's stub: a road point marks the road network on its tiles, every
    /// stub tile is cleared of forest (<see cref="Forest.Clear(Map, int)"/>), and the stub is
    /// linked as rail (<see cref="Rails.LayPath"/>) or as road.</remarks>
    public static void Lay(Map map, ExportPoint point)
    {
        var tiles = point.Stub().ToArray();
        foreach (var s in tiles)
        {
            int i = map.Index(s.X, s.Y);
            if (point.IsRoad)
                map.Network[i] = (byte)(map.Network[i] | (byte)NetworkFlags.Road);
            Forest.Clear(map, i);
        }

        if (point.IsRail) Rails.LayPath(map, tiles);
        else Roads.LinkPath(map, tiles);

        // The point is added last, so the next spacing test sees it.
        map.ExportPoints.Add(point);
    }

    /// <summary>Whether water lies within 12 tiles of the entry along its edge's own line.</summary>
    private static bool NearEdgeWater(Map map, Entry e)
    {
        for (int d = -12; d <= 12; d++)
        {
            int x, y;
            // Edges 0 and 2 are the top and bottom rows and are scanned along x; edges 1 and 3 are
            // scanned along y.
            bool alongX = e.Edge is 0 or 2;
            (x, y) = alongX ? (e.X + d, e.Y) : (e.X, e.Y + d);
            if (map.InBounds(x, y) && map.Terrain[map.Index(x, y)] == 1) return true;
        }
        return false;
    }

    private static List<Entry> Entries(Map map, int stub)
    {
        var entries = new List<Entry>();
        void Edge(int x, int y, Facing facing, int edge)
        {
            var point = new ExportPoint(ExportKind.HighwayToDistant, x, y, facing, stub);
            if (point.Stub().All(s => map.InBounds(s.X, s.Y) && map.Terrain[map.Index(s.X, s.Y)] == 0))
                entries.Add(new Entry(x, y, facing, edge));
        }

        // The edge codes are 0 top, 1 right, 2 bottom and 3 left, each facing into the map. The
        // Corner tiles at both ends of every edge are skipped.
        for (int x = Corner; x < map.Width - Corner; x++)
        {
            Edge(x, 0, Facing.South, 0);
            Edge(x, map.Height - 1, Facing.North, 2);
        }

        for (int y = Corner; y < map.Height - Corner; y++)
        {
            Edge(map.Width - 1, y, Facing.West, 1);
            Edge(0, y, Facing.East, 3);
        }

        return entries;
    }

    /// <summary>Each tile labelled with the index of its connected run of dry land (-1 for
    /// water), and the sizes those labels stand for, so a caller can ask which bank a tile
    /// is in and how big that bank is.</summary>
    public static (int[] Region, List<int> Sizes) LandRegions(Map map)
    {
        var labels = new int[map.TileCount];
        Array.Fill(labels, -1);
        var sizes = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < map.TileCount; start++)
        {
            if (labels[start] >= 0 || map.Terrain[start] != 0) continue;
            // Labels follow the row-major order of each bank's first tile. A tile is labelled when
            // it is pushed, so none is pushed twice.
            int label = sizes.Count;
            int size = 0;
            labels[start] = label;
            stack.Push(start);
            while (stack.TryPop(out int i))
            {
                size++;
                int x = i % map.Width, y = i / map.Width;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                    if (!map.InBounds(nx, ny)) continue;
                    int n = map.Index(nx, ny);
                    if (labels[n] < 0 && map.Terrain[n] == 0) { labels[n] = label; stack.Push(n); }
                }
            }
            sizes.Add(size);
        }

        return (labels, sizes);
    }

    /// <summary>The value below which the given share of <paramref name="values"/> lies;
    /// a share of 0 or less reads as minus infinity, 1 or more as plus infinity.</summary>
    private static double Percentile(double[] values, double share)
    {
        if (share <= 0) return double.NegativeInfinity;
        if (share >= 1) return double.PositiveInfinity;
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // The index floors share × (Length - 1): 100 values at 0.25 give index 24. The values are
        // cloned, so the caller's array keeps its order. At least one value is needed.
        return sorted[(int)(share * (sorted.Length - 1))];
    }

    // ---------- surface hydrology ----------

    /// <summary>The drainage of a height field: each tile's downhill neighbour and the
    /// water the tiles hand it.</summary>
    /// <remarks>The sea tiles and the map's frame seed a priority flood; every other tile
    /// drains into the neighbour it was reached from, at the higher of its own height and
    /// that neighbour's level. Flow sums each tile's own share along those pointers, leaves
    /// first: a water tile adds <paramref name="lakeFlow"/>, a land tile 1.
    /// <paramref name="sea"/> is the caller's reading of which tiles are open water.</remarks>
    public static Drainage Drain(Map map, double[] ground, bool[] sea, int lakeFlow)
    {
        int n = map.TileCount;
        int[] down = new int[n];
        int[] flow = new int[n];
        double[] level = new double[n];
        bool[] drained = new bool[n];
        int[] outline = new int[n];
        var queue = new PriorityQueue<int, double>();

        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                if (!(sea[i] || x == 0 || y == 0 || x == map.Width - 1 || y == map.Height - 1)) continue;
                // The sea and the map's frame drain off the map: their `down` is -1. Sea tiles
                // come out of the queue first.
                drained[i] = true;
                down[i] = -1;
                level[i] = ground[i];
                // Sea tiles are queued at minus infinity, so they all come out before any frame
                // tile. A tile touching the sea therefore points its `down` at the sea rather than
                // at a frame tile.
                queue.Enqueue(i, sea[i] ? double.NegativeInfinity : ground[i]);
            }

        int popped = 0;
        while (queue.TryDequeue(out int i, out double gotten))
        {
            outline[popped++] = i;
            int x = i % map.Width, y = i / map.Width;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                if (!map.InBounds(nx, ny)) continue;
                int j = map.Index(nx, ny);
                if (drained[j]) continue;
                drained[j] = true;
                down[j] = i;
                // A tile lower than the way it was reached takes that level. A hollow therefore
                // fills to its spill height and drains over its rim.
                level[j] = Math.Max(ground[j], level[i]);
                // The level first, then a tiny tilt toward the lower ground.
                queue.Enqueue(j, level[j] + HollowTilt * ground[j]);
            }
        }

        // This walks the dequeue order backwards. A tile leaves the queue only after the tile it
        // drains into, so by the time a tile passes its total on, all of its upstream flow has
        // already been added.
        for (int k = n - 1; k >= 0; k--)
        {
            int i = outline[k];
            flow[i] += map.Terrain[i] == 1 ? lakeFlow : 1;
            if (down[i] >= 0) flow[down[i]] += flow[i];
        }

        return new Drainage(down, flow);
    }

    /// <summary>Cuts rivers into the surface: water wherever the land draining past a tile
    /// reaches the catchment threshold, wider where more drains past.</summary>
    private static void Rivers(
        Map map, double[] elev, Noise wander, bool[] sea, Tuning t, int side)
    {
        if (t.GenRiverWidth <= 0 || t.GenRiverCatchment <= 0) return;
        var ground = new double[map.TileCount];
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                ground[i] = elev[i] + t.GenRiverWander * wander.Fbm(x / 24.0, y / 24.0, 3);
            }
        var flow = Drain(map, ground, sea, t.GenLakeFlow).Flow;

        // The threshold scales with the world's area.
        double catchment = Math.Max(1.0, t.GenRiverCatchment * side * side);
        var land = map.Terrain.Raw;
        var bank = new List<int>();
        // All bed tiles are chosen before any is painted, so painting a square does not change
        // which tiles qualify.
        for (int i = 0; i < map.TileCount; i++)
            if (land[i] == 0 && flow[i] >= catchment) bank.Add(i);
        foreach (int i in bank)
        {
            // The bed widens by a step for each `GenRiverWiden`-fold of catchment, up to the cap.
            int painted = (int)(Math.Log(flow[i] / catchment) / Math.Log(Math.Max(2.0, t.GenRiverWiden)));
            int width = Math.Min(
                t.GenRiverWidth + painted,
                Math.Max(t.GenRiverWidth, t.GenRiverWidthMax));

            int x0 = i % map.Width, y0 = i / map.Width;
            // Width 3 spans -1..1 and width 4 spans -1..2, so the extra column goes right and the
            // extra row goes down.
            for (int dy = -(width - 1) / 2; dy <= width / 2; dy++)
                for (int dx = -(width - 1) / 2; dx <= width / 2; dx++)
                    if (map.InBounds(x0 + dx, y0 + dy)) land[map.Index(x0 + dx, y0 + dy)] = 1;
        }
    }

    /// <summary>Lays rocky ground on land tiles whose lowest corner sits at or above the rock
    /// level, and on rough tiles climbing more than one level.</summary>
    private static void HighRock(Map map, Tuning t)
    {
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                int i = map.Index(x, y);
                // This reads Elevation, so it has to run after Hills.
                if (map.Terrain[i] != 0) continue;
                var (nw, ne, sw, se) = Slopes.CornerLevels(map, x, y);
                int lo = Math.Min(Math.Min(nw, ne), Math.Min(sw, se));
                int hi = Math.Max(Math.Max(nw, ne), Math.Max(sw, se));
                bool high = lo >= t.GenRockLevel
                    || (Slopes.Of(map, x, y) == TileSlope.Rough && hi - lo > 1);
                if (high) Lay(map, i, Ground.Rock);
            }
        }
    }

    /// <summary>Meadow on the wettest share of the vacant land, dry grass on the driest.</summary>
    private static void Grass(Map map, double[] moist, Noise grain, Tuning t)
    {
        int w = map.Width;
        int n = map.TileCount;
        var danded = new double[n];
        var falling = new List<double>(n);
        for (int i = 0; i < n; i++)
        {
            danded[i] = moist[i] + GrassGrain * grain.At((i % w) / 2.0, (i / w) / 2.0);
            if (VacantLand(i)) falling.Add(danded[i]);
        }
        if (falling.Count == 0) return;
        var shading = falling.ToArray();
        double dry = Percentile(shading, t.GenDryGrassShare);
        double meadow = Percentile(shading, 1.0 - t.GenMeadowShare);
        for (int i = 0; i < n; i++)
        {
            if (!VacantLand(i)) continue;
            // Meadow is tested first and wins wherever both cuts would claim a tile.
            if (t.GenMeadowShare > 0 && danded[i] >= meadow) map.Ground.Raw[i] = (byte)Ground.Meadow;
            else if (t.GenDryGrassShare > 0 && danded[i] < dry) map.Ground.Raw[i] = (byte)Ground.DryGrass;
        }

        // A tile the pass may lay grass on: dry, plain ground, and not forest.
        bool VacantLand(int i) =>
            map.Terrain[i] == 0 && map.Ground[i] == (byte)Ground.Plain && map.Resource[i] != 3;
    }

    /// <summary>Where desert falls: one roll per map decides whether there is any, then the
    /// highest share of a wave across the dry land turns desert (mesa where it is high or
    /// rocky) with a scrub fringe of dry grass, the trees are kept back from it, oases are
    /// sunk into it, and the river strips through it are greened.</summary>
    /// <param name="side">The world's own scale, the wave's span per step.</param>
    /// <param name="cities">The cities the oases' count follows.</param>
    private static void Deserts(Map map, double[] elev, bool[] sea, Rng rng, Tuning t, int side, int cities)
    {
        int w = map.Width;
        int n = map.TileCount;
        // The noises are drawn before the roll, so the stream's order does not depend on it.
        var noise = new Noise(rng.NextUInt());
        var grain = new Noise(rng.NextUInt());
        var barren = new Noise(rng.NextUInt());
        if (!(rng.NextDouble() < t.GenDesertChance) || t.GenDesertShare <= 0) return;
        var band = new double[n];
        var dry = new List<double>(n);
        // One wave spans 1.5 × side tiles.
        double period = Math.Max(1, DesertScale * side);
        for (int i = 0; i < n; i++)
        {
            int x = i % w, y = i / w;
            band[i] = noise.Fbm(x / period + 0.37, y / period + 0.61, 3) + DesertGrain * grain.At(x / 8.0, y / 8.0);
            if (map.Terrain[i] == 0) dry.Add(band[i]);
        }
        if (dry.Count == 0) return;
        double[] shading = [.. dry];
        double falling = Percentile(shading, 1.0 - t.GenDesertShare);
        double silted = Percentile(shading, 1.0 - t.GenDesertShare - t.GenDesertScrub);
        for (int i = 0; i < n; i++)
        {
            // Sand laid by Beaches is kept.
            if (map.Terrain[i] != 0 || map.Ground[i] == (byte)Ground.Sand) continue;
            if (band[i] >= falling)
            {
                var (nw, ne, sw, se) = Slopes.CornerLevels(map, i % w, i / w);
                int hi = Math.Max(Math.Max(nw, ne), Math.Max(sw, se));
                bool steep = hi > t.GenSwellLevels || map.Ground[i] == (byte)Ground.Rock;
                Lay(map, i, steep ? Ground.Mesa : Ground.Desert);
            }
            else if (band[i] >= silted && map.Ground[i] == (byte)Ground.Plain)
                map.Ground.Raw[i] = (byte)Ground.DryGrass;
        }

        KeepTreesBack(map, grain, t);
        if (WaterAskedFor(t)) Oases(map, elev, rng, t, cities);
        RiverStrips(map, sea, barren, t);
    }

    /// <summary>Within a noisy gap round the desert, forest resources are cleared and plain
    /// ground turns to dry grass.</summary>
    private static void KeepTreesBack(Map map, Noise grain, Tuning t)
    {
        int gap = Math.Max(0, t.GenDesertTreeGap);
        if (gap == 0) return;
        int[] fromEnd = DistanceField.Compute(
            map, i => map.Ground[i] is (byte)Ground.Desert or (byte)Ground.Mesa, gap);
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.Terrain[i] != 0 || fromEnd[i] == int.MaxValue) continue;
            // The gap ranges from half to all of GenDesertTreeGap, varying with the grain.
            double barred = gap * (0.5 + 0.5 * grain.At((i % map.Width) / 8.0, (i / map.Width) / 8.0));
            if (fromEnd[i] <= barred)
            {
                if (map.Resource[i] == 3)
                    map.Resource.Raw[i] = map.Reserve.Raw[i] = map.ReserveCap.Raw[i] = 0;
                if (map.Ground[i] == (byte)Ground.Plain)
                    map.Ground.Raw[i] = (byte)Ground.DryGrass;
            }
        }
    }

    /// <summary>Sinks the oases into flat desert: for each one a few desert spots are sampled
    /// and the lowest one that keeps the spacing from those already placed wins; an ellipse
    /// of flat desert round it turns to water with a fish reserve, and the heights are then
    /// settled round the new water.</summary>
    private static void Oases(Map map, double[] elev, Rng rng, Tuning t, int cities)
    {
        int w = map.Width;
        var spots = new List<int>();
        for (int i = 0; i < map.TileCount; i++)
            if (OasesSite(i)) spots.Add(i);
        if (spots.Count == 0) return;
        var placed = new List<int>();
        // Math.Round rounds to even, so 1.5 wanted gives 2 and 2.5 also gives 2.
        int wanted = (int)Math.Round(t.GenOasesPerTown * cities);
        for (int count = 0; count < wanted; count++)
        {
            int pick = -1;
            for (int attempt = 0; attempt < OasisTries; attempt++)
            {
                // The spots are listed once, before any oasis is laid, and may be sampled more
                // than once.
                int i = spots[rng.NextInt(spots.Count)];
                // Spacing is a Manhattan distance. Of the samples that keep it, the one on the
                // lowest ground wins.
                bool clear = Enumerable.All(placed, p =>
                    Math.Abs(p % w - i % w) + Math.Abs(p / w - i / w) >= t.GenOasisSpacing);
                if (clear && (pick < 0 || elev[i] < elev[pick])) pick = i;
            }
            if (pick < 0) continue;
            placed.Add(pick);
            int reach = Math.Max(1, t.GenOasisRadius - 1 + rng.NextInt(3));
            int cx = pick % w, cy = pick / w;
            // The ellipse's width over its height.
            double stretch = 0.6 + HillCurve * rng.NextDouble();
            for (int y = cy - reach - 1; y <= cy + reach + 1; y++)
                for (int x = cx - reach - 1; x <= cx + reach + 1; x++)
                {
                    if (!map.InBounds(x, y)) continue;
                    int j = map.Index(x, y);
                    // A tile is kept when (dx·s)² + (dy/s)² ≤ reach², checked only within reach +
                    // 1 of the center.
                    if (!OasesSite(j) || (x - cx) * stretch * ((x - cx) * stretch)
                        + (y - cy) / stretch * ((y - cy) / stretch) > reach * reach) continue;
                    map.Terrain.Raw[j] = 1;
                    map.Ground.Raw[j] = (byte)Ground.Plain;
                    map.Resource.Raw[j] = 4;
                    map.ReserveCap.Raw[j] = 80;
                    map.Reserve.Raw[j] = 255;
                }
        }
        // This runs once, after all the oases; it only ever lowers corners.
        if (placed.Count > 0) SinkWater(map, t);

        // A desert tile whose four corners all sit at the shore drop.
        bool OasesSite(int i)
        {
            if (map.Ground[i] != (byte)Ground.Desert) return false;
            var (nw, ne, sw, se) = Slopes.CornerLevels(map, i % w, i / w);
            // Only flat desert standing exactly at the shore drop can take an oasis.
            return nw == t.GenShoreDrop && nw == ne && nw == sw && nw == se;
        }
    }

    /// <summary>Greens the desert along inland water: a noisy strip nearest the water turns
    /// to meadow with fertile soil (when fertile soil is asked for at all), one more tile to
    /// meadow, and the fringe beyond to dry grass.</summary>
    private static void RiverStrips(Map map, bool[] sea, Noise noise, Tuning t)
    {
        int width = Math.Max(0, t.GenRiverStripWidth);
        int fringe = Math.Max(0, t.GenRiverStripFringe);
        if (width + fringe == 0) return;

        int[] taken = DistanceField.Compute(
            map, i => map.Terrain[i] == 1 && !sea[i], width + fringe);
        for (int i = 0; i < map.TileCount; i++)
        {
            if (map.Ground[i] != (byte)Ground.Desert || taken[i] == int.MaxValue) continue;
            double reads = Math.Clamp(
                noise.Fbm((i % map.Width) / 16.0, (i / map.Width) / 16.0, 2), 0.0, 1.0);
            // The depth is 1 + floor(read × width): a read of 0.5 with width 4 gives a depth of 3.
            int depth = width == 0 ? 0 : 1 + (int)(reads * width);
            // With no fertile share, the tiles nearest the water fall through to the meadow branch
            // below.
            if (taken[i] <= depth && t.GenFertileShare > 0)
            {
                map.Ground.Raw[i] = (byte)Ground.Meadow;
                // For example, taken 1 and depth 3 give 255 - 30 = 225. `taken` is at least 1 here
                // because the tile is land.
                map.ReserveCap.Raw[i] = (byte)Math.Round(255 - 90.0 * taken[i] / Math.Max(1, depth));
                map.Reserve.Raw[i] = 255;
                map.Resource.Raw[i] = 2;
            }
            else if (taken[i] <= depth + 1) map.Ground.Raw[i] = (byte)Ground.Meadow;
            else if (taken[i] <= depth + fringe) map.Ground.Raw[i] = (byte)Ground.DryGrass;
        }
    }

    /// <summary>Lays a ground kind on a tile; fertile soil or forest on it is cleared.</summary>
    private static void Lay(Map map, int i, Ground ground)
    {
        map.Ground.Raw[i] = (byte)ground;
        // Deposits and water resources on the tile are kept.
        if (map.Resource[i] is 2 or 3)
        {
            map.Resource.Raw[i] = map.Reserve.Raw[i] = map.ReserveCap.Raw[i] = 0;
        }
    }

    // ---------- hills ----------

    /// <summary>Builds the hills: raw heights from the noise terraces, water corners dropped
    /// to 0, enclosed hollows filled, the swells added, the land lifted by the shore drop,
    /// and the slopes limited by each corner's face.</summary>
    private static void Hills(Map map, Func<int, int, double> field, Tuning t, uint seed)
    {
        int w = map.Width;
        int h = map.Height;
        int corners = (w + 1) * (h + 1);
        var levels = new int[corners];

        Terraces(map, field, t, seed, levels);

        // The water's corners drop back to 0 and become outlets.
        var outlet = new bool[corners];
        // A corner shared by land and water counts as water: any water tile touching it drops it
        // to 0.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (map.Terrain[map.Index(x, y)] == 1)
                    foreach (int c in new[] { map.CornerIndex(x, y), map.CornerIndex(x + 1, y), map.CornerIndex(x, y + 1), map.CornerIndex(x + 1, y + 1) })
                    {
                        levels[c] = 0;
                        outlet[c] = true;
                    }
        // Every hollow that drains nowhere is filled up to its lowest rim.
        FillCraters(levels, w + 1, h + 1, outlet);

        if (t.GenHillShare > 0) Swells(map, levels, seed, t);

        // Land stands a step above the water.
        for (int i = 0; i < levels.Length; i++)
            if (!outlet[i]) levels[i] = Math.Min(t.HeightMax, levels[i] + t.GenShoreDrop);

        int steep = Math.Max(1, t.HeightMaxStep);
        // The gentle limit is half the steep one, but at least 1: a step of 3 allows 1, and a step
        // of 4 allows 2.
        LimitSlopes(levels, w + 1, h + 1, HillFaces(w + 1, h + 1, seed, t), steep, Math.Max(1, steep / 2));

        var raw = map.Elevation.Raw;
        // Every level is at most HeightMax here, since each raise is capped at it and filling and
        // limiting never go above the highest level. Storing as bytes therefore needs HeightMax ≤
        // 255.
        for (int i = 0; i < levels.Length; i++) raw[i] = (byte)levels[i];
    }

    /// <summary>The raw field's terraces: the highest share of the land's field rises into
    /// terraced levels, shaped by a plateau noise and capped at <c>HeightMax</c>.</summary>
    private static void Terraces(Map map, Func<int, int, double> field, Tuning t, uint seed, int[] levels)
    {
        int w = map.Width;
        int h = map.Height;

        var allTiles = new List<double>(map.TileCount);
        // Only dry tiles set the cut and the peak, but every corner, including water's, is read
        // against them. Hills then drops the water corners to 0.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (map.Terrain[map.Index(x, y)] == 0)
                    allTiles.Add(field(x, y));
        if (allTiles.Count == 0 || t.GenHillShare <= 0) return;

        double top = Percentile([.. allTiles], 1.0 - t.GenHillShare);
        double peak = allTiles.Max();
        // A flat field gives no span to scale by, so every level stays 0.
        if (peak <= top) return;

        var plateau = new Noise(seed);
        for (int cy = 0; cy <= h; cy++)
            for (int cx = 0; cx <= w; cx++)
            {
                // For example, with GenTerraces 4, a read of 0.5 bends to about 0.574. With jitter
                // 1 the rise is about 2.3, which rounds up to 3 steps. With jitter 0 it is about
                // 0.80, still one step, because any rise above 0 rounds up to at least 1.
                double noise = Math.Pow(Math.Clamp((field(cx, cy) - top) / (peak - top), 0.0, 1.0), HillCurve);
                double jitter = Math.Clamp((plateau.Fbm(cx / ShapeScale, cy / ShapeScale, 2) - 0.3) / 0.4, 0.0, 1.0);
                double rise = noise * t.GenTerraces * (ReliefFloor + (1.0 - ReliefFloor) * jitter);
                levels[map.CornerIndex(cx, cy)] = Math.Min(t.HeightMax, (int)Math.Ceiling(rise) * t.GenTerraceStep);
            }
    }

    /// <summary>Drops the corners of every water tile to 0 and settles the heights round them,
    /// every corner limited as a steep face.</summary>
    private static void SinkWater(Map map, Tuning t)
    {
        int w = map.Width;
        int h = map.Height;
        var winter = new int[(w + 1) * (h + 1)];
        var levels = map.Elevation.Raw;
        for (int i = 0; i < winter.Length; i++) winter[i] = levels[i];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (map.Terrain[map.Index(x, y)] == 1)
                {
                    winter[map.CornerIndex(x, y)] = winter[map.CornerIndex(x + 1, y)]
                        = winter[map.CornerIndex(x, y + 1)] = winter[map.CornerIndex(x + 1, y + 1)] = 0;
                }
        int cut = Math.Max(1, t.HeightMaxStep);
        LimitSlopes(winter, w + 1, h + 1,
            [.. new byte[winter.Length].Select(_ => SteepFace)], cut, cut);
        for (int i = 0; i < winter.Length; i++) levels[i] = (byte)winter[i];
    }

    /// <summary>The swells: a noise of its own, cut at evenly spaced percentiles, adds a level
    /// for each cut a corner's read passes; corners within the shore reach of water are left alone.</summary>
    /// <param name="levels">The hills' levels with the water corners dropped, not yet lifted.</param>
    private static void Swells(Map map, int[] levels, uint seed, Tuning t)
    {
        if (t.GenSwellLevels <= 0) return;
        int w1 = map.Width + 1;
        int h1 = map.Height + 1;
        // `land` marks the corners of tiles within GenSwellShore of water, and those corners get
        // no swell.
        int[] away = DistanceField.Compute(map, i => map.Terrain[i] == 1, t.GenSwellShore);
        var land = new bool[levels.Length];
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                if (away[map.Index(x, y)] != int.MaxValue)
                    land[map.CornerIndex(x, y)] = land[map.CornerIndex(x + 1, y)]
                        = land[map.CornerIndex(x, y + 1)] = land[map.CornerIndex(x + 1, y + 1)] = true;
        // Each hill noise multiplies the seed by its own constant and adds its own offset, so one
        // hill seed yields distinct swell, face and plateau fields.
        var shaping = new Noise(seed * 0x27D4EB2Fu + 4);
        var field = new double[w1 * h1];
        for (int y = 0; y < h1; y++)
            for (int x = 0; x < w1; x++)
                field[y * w1 + x] = shaping.Fbm(x / t.GenSwellScale, y / t.GenSwellScale, 2);
        var cuts = new double[t.GenSwellLevels];
        for (int k = 0; k < cuts.Length; k++)
            cuts[k] = Percentile(field, (k + 1.0) / (cuts.Length + 1));
        for (int i = 0; i < levels.Length; i++)
            if (!land[i])
                levels[i] = Math.Min(t.HeightMax, levels[i]
                    + cuts.Count(cut => field[i] >= cut));
    }

    /// <summary>Raises every corner that drains to no outlet or edge up to the lowest rim it
    /// would have to spill over, a flood from the outlets and the frame taken level by level.</summary>
    public static void FillCraters(int[] levels, int w, int h, bool[] outlet)
    {
        // Levels must be non-negative, because they index the buckets. A corner is only ever
        // raised to the level being drained, so it is queued in the current bucket or a later one
        // and the sweep never has to go back. No corner rises above the highest starting level, so
        // this many buckets are enough.
        var buckets = new Queue<int>[levels.Max() + 1];
        for (int i = 0; i < buckets.Length; i++) buckets[i] = new Queue<int>();
        var reached = new bool[levels.Length];
        for (int cy = 0; cy < h; cy++)
            for (int cx = 0; cx < w; cx++)
            {
                int i = cy * w + cx;
                if (!(outlet[i] || cx == 0 || cy == 0 || cx == w - 1 || cy == h - 1)) continue;
                reached[i] = true;
                buckets[levels[i]].Enqueue(i);
            }
        for (int level = 0; level < buckets.Length; level++)
            while (buckets[level].TryDequeue(out int i))
                for (int d = 0; d < 4; d++)
                {
                    int nx = i % w + DistanceField.Dx[d], ny = i / w + DistanceField.Dy[d];
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h || reached[ny * w + nx]) continue;
                    int j = ny * w + nx;
                    reached[j] = true;
                    levels[j] = Math.Max(levels[j], level);
                    buckets[levels[j]].Enqueue(j);
                }
    }

    /// <summary>Each corner's face: one noise picks gentle, steep or leaning by its
    /// percentiles, and two more pick the lean's direction.</summary>
    private static byte[] HillFaces(int w, int h, uint seed, Tuning t)
    {
        var extent = new Noise(seed * 0x9E3779B1u + 1);
        var lean = new Noise(seed * 0x85EBCA6Bu + 2);
        var tilt = new Noise(seed * 0xC2B2AE35u + 3);
        var field = new double[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                field[y * w + x] = extent.Fbm(x / ShapeScale, y / ShapeScale, 2);
        double gentle = Percentile(field, t.GenHillGentle);
        double steep = Percentile(field, 1.0 - t.GenHillSteep);

        var faces = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double f = field[y * w + x];
                // The gentle cut is tested first, so it wins wherever GenHillGentle and
                // GenHillSteep together exceed the whole.
                if (f < gentle) faces[y * w + x] = GentleFace;
                else if (f >= steep) faces[y * w + x] = SteepFace;
                else
                {
                    double u = lean.At(x / ShapeScale, y / ShapeScale) - 0.5;
                    double v = tilt.At(x / ShapeScale, y / ShapeScale) - 0.5;
                    // Whichever of the two reads strays further from 0.5 picks the axis. By the
                    // order of Leans, u above gives (1,0) and u below gives (-1,0); v above gives
                    // (0,1), and otherwise (0,-1).
                    int axis = Math.Abs(u) > Math.Abs(v) ? (u > 0 ? 1 : 3) : (v > 0 ? 2 : 0);
                    faces[y * w + x] = (byte)(LeanFace + axis);
                }
            }
        return faces;
    }

    // ---------- level passes ----------

    /// <summary>
    /// Caps each corner at its face's climb limit above each of its four neighbours
    /// (<see cref="ClimbLimit"/>), repeating forward and backward sweeps until nothing changes.
    /// </summary>
    /// <remarks>Corners are only ever lowered, so the sweeps reach a fixpoint.</remarks>
    public static void LimitSlopes(int[] levels, int w, int h, byte[] faces, int steep, int gentle)
    {
        bool changed;
        do
        {
            changed = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    Uphill(x, y);
            for (int y = h - 1; y >= 0; y--)
                for (int x = w - 1; x >= 0; x--)
                    Uphill(x, y);
        } while (changed);

        void Uphill(int x, int y)
        {
            int i = y * w + x;
            for (int d = 0; d < 4; d++)
            {
                int dx = DistanceField.Dx[d], dy = DistanceField.Dy[d];
                int nx = x - dx, ny = y - dy;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                // The neighbour sits at (x - dx, y - dy). Only this corner's own face sets how far
                // above that neighbour it may stand.
                int cap = levels[ny * w + nx] + ClimbLimit(faces[i], dx, dy, steep, gentle);
                if (levels[i] > cap)
                {
                    levels[i] = cap;
                    changed = true;
                }
            }
        }
    }

    /// <summary>How far up from a neighbour a corner of the given face may sit: a gentle face
    /// <c>gentle</c>, a steep one <c>steep</c>, a leaning one <c>steep</c> only against its
    /// lean's direction and <c>gentle</c> elsewhere.</summary>
    private static int ClimbLimit(byte face, int dx, int dy, int steep, int gentle)
    {
        if (face == GentleFace) return gentle;
        if (face == SteepFace) return steep;
        var (lx, ly) = Leans[face - LeanFace];
        // The steep limit applies only when the neighbour lies one step in the lean's direction,
        // at (x + lx, y + ly).
        return dx == -lx && dy == -ly ? steep : gentle;
    }

    /// <summary>
    /// A generated town's land: fine and broad noise sinking toward the chosen coast sides,
    /// the coast eaten into sea, lakes and rivers, then the same soils and deposits as the
    /// main map, hills, beaches, rock, desert and grass. `cities` sizes the deposits and oases.
    /// </summary>
    internal static void GenerateRegionLand(Map map, uint seed, Tuning t, int side, int cities)
    {
        int attempt = 0;
        while (true)
        {
            Clear(map);
            GenerateRegionOnce(map, new Rng(seed ^ (uint)(unchecked((int)0x9E3779B9) * (attempt + 1))), t, side, cities, seed ^ HillSalt);
            // When the tuning asks for no kinds, the floor is 0 and the first draw is kept.
            int floor = Math.Min(MinKinds, KindsAskedFor(t));
            if (attempt + 1 >= MaxAttempts || WorthKinds(map, t) >= floor) break;
            attempt++;
        }
        Forest.Adopt(map, t);
    }

    /// <summary>How many water and soil kinds the tuning asks for, so a map whose tuning
    /// turned one of them off is not redrawn for lacking it.</summary>
    private static int KindsAskedFor(Tuning t)
    {
        // The four kinds match RichTiles' slots 4, 2, 3 and 1.
        int kinds = WaterAskedFor(t) ? 1 : 0;
        if (t.GenFertileShare > 0) kinds++;
        if (t.GenForestShare > 0) kinds++;
        if (t.GenDepositsMax > 0) kinds++;
        return kinds;
    }

    /// <summary>Whether lakes, coasts or rivers are enabled.</summary>
    private static bool WaterAskedFor(Tuning t) =>
        t.GenRegionLakeShare > 0 || t.GenCoastSidesMax > 0
        || (t.GenRiverCatchment > 0 && t.GenRiverWidth > 0);

    private static void GenerateRegionOnce(Map map, Rng rng, Tuning t, int side, int cities, uint hillSeed)
    {
        int w = map.Width;
        int h = map.Height;
        int n = map.TileCount;
        var fine = new Noise(rng.NextUInt());
        var broad = new Noise(rng.NextUInt());
        var moist = new Noise(rng.NextUInt());
        var barren = new Noise(rng.NextUInt());
        var meander = new Noise(rng.NextUInt());
        var grain = new Noise(rng.NextUInt());
        var coasts = CoastSides(rng, t);
        double reach = Math.Max(1.0, t.GenCoastReach * side);

        var ground = new double[n];
        var moisture = new double[n];
        var terrain = map.Terrain.Raw;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = map.Index(x, y);
                double d = CoastDistance(coasts, x, y, w, h);
                // Depth is 1 at the coast and falls to 0 at twice the reach, where the ground no
                // longer sinks; the ground sinks by up to 0.3.
                double depth = Math.Max(0.0, 1.0 - d / (2.0 * reach));
                ground[i] = 0.45 * fine.Fbm(x / 32.0, y / 32.0, 4)
                    + 0.55 * broad.Fbm(x / (1.3 * side) + 0.37, y / (1.3 * side) + 0.61, 2)
                    - 0.3 * depth;
                moisture[i] = moist.Fbm(x / 24.0, y / 24.0, 3);
                double eaten = d / reach + 2.0 * (barren.Fbm(x / (side / 2.0), y / (side / 2.0), 4) - 0.5);
                // The barren term spans -1 to 1, so only tiles within 1.5 × reach of a coast can
                // be eaten. With no coasts the distance is MaxValue and nothing is eaten.
                if (eaten < 0.5) terrain[i] = 1;
            }

        // Lakes are the lowest share of the remaining dry ground.
        double share = t.GenRegionLakeShare * (0.5 + 0.5 * rng.NextDouble());
        var dry = new List<double>(n);
        for (int i = 0; i < n; i++)
            if (terrain[i] == 0) dry.Add(ground[i]);
        double limit = Percentile([.. dry], share);
        for (int i = 0; i < n; i++)
            if (terrain[i] == 0 && ground[i] < limit) terrain[i] = 1;
        DropSmallWater(map, t.GenMinLake);

        // The sea is read before the rivers are cut, so river water is never sea.
        var sea = Sea(map, coasts);
        Rivers(map, ground, meander, sea, t, side);
        SoilAndDeposits(map, ground, moisture, grain, rng, t, cities, sea);
        // This is the same formula as `ground`, recomputed so it can be read at tile corners, one
        // row and one column past the tiles. Its fine term has 2 octaves instead of 4.
        Hills(map, (x, y) => 0.45 * fine.Fbm(x / 32.0, y / 32.0, 2) + 0.55 * broad.Fbm(x / (1.3 * side) + 0.37, y / (1.3 * side) + 0.61, 2)
            - 0.3 * Math.Max(0.0, 1.0 - CoastDistance(coasts, x, y, w, h) / (2.0 * reach)), t, hillSeed);
        // Beaches run before the desert, which leaves their sand in place.
        Beaches(map, sea, new Noise(rng.NextUInt()), t);
        HighRock(map, t);
        Deserts(map, ground, sea, rng, t, side, cities);
        Grass(map, moisture, new Noise(rng.NextUInt()), t);
    }

    /// <summary>Beaches laid onto a sea map; draws nothing from the stream.</summary>
    /// <remarks>The land tiles touching the sea are the shore. Sand grows outward from the
    /// shore where the band noise is highest and the ground sits no higher than the shore
    /// drop; rock grows where it is lowest, and when rocky shores are asked for, every shore
    /// tile standing above the shore drop turns rocky.</remarks>
    private static void Beaches(Map map, bool[] sea, Noise noise, Tuning t)
    {
        int w = map.Width;
        int h = map.Height;
        var shore = new List<int>();
        var bands = new List<double>();
        double across = Math.Max(1, t.GenBeachPatch);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = map.Index(x, y);
                if (map.Terrain[i] != 0) continue;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                    if (map.InBounds(nx, ny) && sea[map.Index(nx, ny)])
                    { shore.Add(i); bands.Add(Band(i)); break; }
                }
            }
        if (bands.Count == 0) return;
        double[] reads = [.. bands];
        double at = Percentile(reads, 1.0 - t.GenBeachShare);
        double peak = bands.Max();
        double rockAt = Percentile(reads, t.GenRockShoreShare);
        double floor = bands.Min();

        // Sand goes first; the rock spread then takes only plain ground.
        Spread(map, shore, t.GenBeachWidth, SandShore);
        Spread(map, shore, t.GenRockShoreWidth, RockShore);
        if (t.GenRockShoreShare > 0)
        {
            foreach (int i in shore)
                if (!ShoreRock(i)) Lay(map, i, Ground.Rock);
        }

        int BeachStep(int i)
        {
            double b = Band(i);
            // For example, with width 3 and a read halfway from the cut to the peak, 1 + floor(3 ×
            // 0.5) = 2, so sand may spread to step 2. The 0.999 clamp keeps the step at or below
            // the width.
            return t.GenBeachShare <= 0 || b < at ? 0
                : 1 + (int)(t.GenBeachWidth * Math.Clamp((b - at) / Math.Max(1e-9, peak - at), 0.0, 0.999));
        }

        int Rockiness(int i)
        {
            double b = Band(i);
            return t.GenRockShoreShare <= 0 || b >= rockAt ? 0
                : 1 + (int)(t.GenRockShoreWidth * Math.Clamp((rockAt - b) / Math.Max(1e-9, rockAt - floor), 0.0, 0.999));
        }

        bool SandShore(int i, int step)
        {
            if (BeachStep(i) < step || !ShoreRock(i)) return false;
            Lay(map, i, Ground.Sand);
            return true;
        }

        bool RockShore(int i, int step)
        {
            if (map.Ground[i] != (byte)Ground.Plain || Rockiness(i) < step) return false;
            Lay(map, i, Ground.Rock);
            return true;
        }

        // The band's read at a tile: its own noise's value.
        double Band(int i) => noise.Fbm((i % w) / across, (i / w) / across, 3);

        // Whether no corner of a tile stands above the shore drop.
        bool ShoreRock(int i)
        {
            var (nw, ne, sw, se) = Slopes.CornerLevels(map, i % w, i / w);
            return Math.Max(Math.Max(nw, ne), Math.Max(sw, se)) <= t.GenShoreDrop;
        }
    }

    /// <summary>Breadth-first from the shore: step <c>n</c> takes the untaken dry orthogonal
    /// neighbours of the tiles of step <c>n</c>-1 that <paramref name="take"/> accepted;
    /// the <paramref name="shore"/> tiles are step 1's candidates.</summary>
    private static void Spread(Map map, List<int> shore, int rings, Func<int, int, bool> take)
    {
        var ring = shore;
        // Each call keeps its own taken set, so sand and rock spread independently. A tile's own
        // band read decides whether the spread continues past it.
        var taken = new bool[map.TileCount];
        foreach (int i in ring) taken[i] = true;
        // A ring count of 0 or less takes nothing.
        for (int step = 1; step <= rings && ring.Count > 0; step++)
        {
            var grown = new List<int>();
            foreach (int i in ring)
            {
                if (!take(i, step)) continue;
                int x = i % map.Width, y = i / map.Width;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                    if (!map.InBounds(nx, ny)) continue;
                    int j = map.Index(nx, ny);
                    if (!taken[j] && map.Terrain[j] == 0) { taken[j] = true; grown.Add(j); }
                }
            }
            ring = grown;
        }
    }

    private static List<int> CoastSides(Rng rng, Tuning t)
    {
        int hi = Math.Clamp(t.GenCoastSidesMax, 0, 4);
        int lo = Math.Clamp(t.GenCoastSidesMin, 0, hi);
        // This picks lo..hi distinct sides without repeats. The codes match CoastDistance and Sea:
        // 0 top, 1 right, 2 bottom, 3 left.
        int n = lo + rng.NextInt(hi - lo + 1);
        var all = new List<int> { 0, 1, 2, 3 };
        var pick = new List<int>();
        for (int k = 0; k < n; k++)
        {
            int j = rng.NextInt(all.Count);
            pick.Add(all[j]);
            all.RemoveAt(j);
        }
        return pick;
    }

    private static double CoastDistance(List<int> coasts, int x, int y, int w, int h)
    {
        double distance = double.MaxValue;
        foreach (int side in coasts)
            distance = Math.Min(distance, side switch
            {
                0 => y,
                1 => w - 1 - x,
                2 => h - 1 - y,
                _ => x,
            });
        return distance;
    }

    private static bool[] Sea(Map map, List<int> coasts)
    {
        var sea = new bool[map.TileCount];
        var stack = new Stack<int>();
        void Seed(int x, int y)
        {
            int i = map.Index(x, y);
            // Only water connected to a chosen edge counts as sea, so a lake touching the coast
            // water joins the sea.
            if (sea[i] || map.Terrain[i] != 1) return;
            sea[i] = true;
            stack.Push(i);
        }
        foreach (int side in coasts)
        {
            int length = side is 0 or 2 ? map.Width : map.Height;
            for (int k = 0; k < length; k++)
                switch (side)
                {
                    case 0: Seed(k, 0); break;
                    case 1: Seed(map.Width - 1, k); break;
                    case 2: Seed(k, map.Height - 1); break;
                    default: Seed(0, k); break;
                }
        }
        while (stack.TryPop(out int i))
        {
            int x = i % map.Width, y = i / map.Width;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + DistanceField.Dx[d], ny = y + DistanceField.Dy[d];
                if (map.InBounds(nx, ny)) Seed(nx, ny);
            }
        }
        return sea;
    }

    /// <summary>The four leaning faces' directions, in face order from <see cref="LeanFace"/>.</summary>
    private static readonly (int, int)[] Leans = [(0, -1), (1, 0), (0, 1), (-1, 0)];

    /// <summary>Fractal value noise: smoothstep-interpolated lattices of per-seed hash values.</summary>
    private sealed class Noise(uint salt)
    {
        public double At(double x, double y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = Smooth(x - x0), fy = Smooth(y - y0);
            double top = Lerp(Lattice(x0, y0), Lattice(x0 + 1, y0), fx);
            double bottom = Lerp(Lattice(x0, y0 + 1), Lattice(x0 + 1, y0 + 1), fx);
            return Lerp(top, bottom, fy);
        }

        public double Fbm(double x, double y, int octaves)
        {
            double sum = 0, weight = 0, amp = 1, freq = 1;
            for (int o = 0; o < octaves; o++)
            {
                // The per-octave offsets keep the octaves from sharing lattice points. `octaves`
                // must be at least 1, otherwise the sum divides 0 by 0.
                sum += amp * At(x * freq + o * 17.3, y * freq + o * 31.7);
                weight += amp;
                amp *= 0.5;
                freq *= 2;
            }
            return sum / weight;
        }

        /// <summary>
        /// Dividing the hash by 2^32 gives lattice values in [0, 1), so At and Fbm also read in [0,
        /// 1). The salt gives each noise its own lattice.
        /// </summary>
        private double Lattice(int x, int y) => Hash(unchecked((uint)(x * unchecked((int)0x8DA6B343) ^ y * unchecked((int)0xD8163841))) ^ salt) / 4294967296.0;

        private static uint Hash(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352D;
            h ^= h >> 15;
            h *= 0x846CA68B;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// The zero slope at 0 and 1 keeps cells from creasing along lattice lines.
        /// </summary>
        private static double Smooth(double f) => f * f * (3 - 2 * f);

        private static double Lerp(double a, double b, double f) => a + (b - a) * f;
    }

    /// <summary>A drainage field: each tile's downhill neighbour and its catchment.</summary>
    /// <param name="Down">Each tile's downhill neighbour; -1 for a tile that drains off the map.</param>
    /// <param name="Flow">The water each tile's catchment hands on, its own tile counted.</param>
    public readonly record struct Drainage(int[] Down, int[] Flow);
}
