namespace BrateTor.Sim;

/// <summary>What a terraform order would do, before anything changes.</summary>
public sealed record TerraformPlan(
    List<(int Corner, byte Height)> Moves,
    List<(Tile Tile, LandBlock Block)> Blocks,
    List<Tile> Shape,
    long Levels)
{
    public IEnumerable<int> Corners => Moves.Select(m => m.Corner);
}

/// <summary>
/// Terraform.
///
/// An order names tiles. The footprint is the set of distinct corner grid points their faces share,
/// so neighbouring faces move together. Every other corner near the footprint moves only as far as
/// the neighbour step rule forces it.
///
/// Each affected corner costs `tuning.TerraformCost` times the change.
/// </summary>
public static class Terraform
{
    public static RejectReason? Check(TerraformCmd c, Map map, Tuning tuning)
    {
        // Round shapes need a square with odd width so there is one centre tile. Only Flatten
        // carries a level, in 0..HeightMax; Raise and Lower must send 0.
        if (c.Op is not (LandOp.Raise or LandOp.Lower or LandOp.Flatten) ||
            c.Rect.W < 1 || c.Rect.H < 1 || (c.Round && (c.Rect.W != c.Rect.H || c.Rect.W % 2 == 0)) ||
            (c.Op == LandOp.Flatten ? c.Level < 0 || c.Level > tuning.HeightMax : c.Level != 0))
            return RejectReason.Invalid;
        return Validation.Contains(map, c.Rect) ? null : RejectReason.OutOfBounds;
    }

    /// <summary>
    /// The tiles the gesture shapes, which is what the preview draws and what paving and clearing see.
    /// A rectangle is the whole rect; a round action keeps the tiles inside a circle around the
    /// rect's centre tile.
    /// </summary>
    public static List<Tile> ShapeTiles(Rect rect, bool round)
    {
        var tiles = new List<Tile>(rect.W * rect.H);
        // The centre tile of the rect.
        int p = rect.W / 2;
        // Both axes use the same offset p, which holds because a round rect is square. For W = 5,
        // p = 2 and the centre is two tiles in from X and Y.
        int cx = rect.X + p, cy = rect.Y + p;
        for (int y = rect.Y; y < rect.Y + rect.H; y++)
            for (int x = rect.X; x < rect.X + rect.W; x++)
            {
                int dx = x - cx, dy = y - cy;
                // p*p + p lies between p² and (p + 0.5)², so for whole offsets this keeps tiles
                // within p + 0.5 of the centre. For p = 2 the limit is 6: offset (2,1) gives 5 and
                // stays, (2,2) gives 8 and goes.
                if (round && dx * dx + dy * dy > p * p + p) continue;
                tiles.Add(new Tile(x, y));
            }
        return tiles;
    }

    public static TerraformPlan Plan(TerraformCmd c, Map map, Tuning tuning)
    {
        var shape = ShapeTiles(c.Rect, c.Round);
        // A corner shared by several tiles is written once per tile, always with the same value,
        // because the value comes only from that corner's height and the op.
        var targets = new Dictionary<int, int>();
        foreach (var t in shape)
            for (int dy = 0; dy <= 1; dy++)
                for (int dx = 0; dx <= 1; dx++)
                {
                    int corner = map.CornerIndex(t.X + dx, t.Y + dy);
                    int h = map.Elevation[corner];
                    // Raise and Lower stop at HeightMax and 0. A corner already at the limit gets
                    // its own height as target and later counts as unchanged.
                    targets[corner] = c.Op switch
                    {
                        LandOp.Raise => Math.Min(h + 1, tuning.HeightMax),
                        LandOp.Lower => Math.Max(h - 1, 0),
                        _ => c.Level,
                    };
                }
        return Settle(map, tuning, targets, shape)!;
    }

    /// <summary>
    /// The corners that move, each at the height nearest its own that the step rule allows against
    /// the targets. A corner counts as changed only when its height actually changes, so the level
    /// being paid for is the level being moved. Every tile touching a moved corner is checked for
    /// what it holds; a moved corner on the map's edge blocks the tiles around it.
    ///
    /// The grid is worked on as its own window: the changed corners, enlarged by a margin of how far
    /// the rule can carry a change across the whole height range.
    ///
    /// Returns null when the targets cannot all be met under the rule.
    /// </summary>
    public static TerraformPlan? Settle(
        Map map, Tuning tuning, IReadOnlyDictionary<int, int> targets, List<Tile> shape)
    {
        // A step of at least 1 keeps the margin division defined when tuning gives 0 or less.
        int step = Math.Max(1, tuning.HeightMaxStep);
        // The full height range in steps, and one more.
        int margin = tuning.HeightMax / step + 1;
        // Corner x runs from 0 to Width, so a corner row is one wider than a tile row.
        int stride = map.Width + 1;

        // The window: the changed corners, enlarged by the margin and cut at the map.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        foreach (int corner in targets.Keys)
        {
            int cx = corner % stride, cy = corner / stride;
            minX = Math.Min(minX, cx); maxX = Math.Max(maxX, cx);
            minY = Math.Min(minY, cy); maxY = Math.Max(maxY, cy);
        }
        int x0 = Math.Max(0, minX - margin), y0 = Math.Max(0, minY - margin);
        // The cut is at Width and Height, not one less, because those are valid corner
        // coordinates.
        int x1 = Math.Min(map.Width, maxX + margin), y1 = Math.Min(map.Height, maxY + margin);
        int w = x1 - x0 + 1, h = y1 - y0 + 1;

        var pinned = new bool[w * h];
        var lo = new int[w * h];
        var hi = new int[w * h];
        // These are half the int extremes, so adding or subtracting a step in Relax cannot
        // overflow.
        Array.Fill(lo, int.MinValue / 2);
        Array.Fill(hi, int.MaxValue / 2);

        // Every changed corner is a fixed point at its target.
        foreach (var (corner, value) in targets)
        {
            // This turns a map corner index into its place inside the window.
            int i = (corner / stride - y0) * w + corner % stride - x0;
            pinned[i] = true;
            lo[i] = hi[i] = value;
        }

        // Relax down and to the right, then back up and to the left. Each free corner's band is
        // tightened to within one step of its neighbour's; a fixed corner its neighbour cannot meet
        // is marked unreachable.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Local(y * w + x, x > 0 ? y * w + x - 1 : -1, y > 0 ? (y - 1) * w + x : -1);
        for (int y = h - 1; y >= 0; y--)
            for (int x = w - 1; x >= 0; x--)
                Local(y * w + x, x < w - 1 ? y * w + x + 1 : -1, y < h - 1 ? (y + 1) * w + x : -1);

        // Each corner keeps its own height where its band allows, and otherwise takes the nearest
        // height inside the band.
        var moves = new List<(int, byte)>();
        var blocks = new List<(Tile, LandBlock)>();
        var copied = new HashSet<int>();
        long levels = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                int cx = x0 + x, cy = y0 + y;
                int from = map.Elevation[map.CornerIndex(cx, cy)];
                // An empty band means some targets conflict, or a fixed corner was marked
                // unreachable. The whole plan then fails.
                if (lo[i] > hi[i]) return null;
                int to = Math.Clamp(from, lo[i], hi[i]);
                // Unchanged corners are left out, so levels and cost cover real movement only.
                if (to == from) continue;
                moves.Add((map.CornerIndex(cx, cy), (byte)to));
                // A corner going from 3 to 5 adds 2 levels.
                levels += Math.Abs(to - from);
                // A corner on the edge of the map cannot move without blocking the tiles around it.
                bool edge = cx == 0 || cy == 0 || cx == map.Width || cy == map.Height;
                // Corner (cx, cy) touches tiles cx-1..cx by cy-1..cy. On the map edge some of
                // these are off the map and are skipped.
                for (int ty = cy - 1; ty <= cy; ty++)
                    for (int tx = cx - 1; tx <= cx; tx++)
                    {
                        // A tile with several moved corners is checked and reported only once.
                        if (!map.InBounds(tx, ty) || !copied.Add(map.Index(tx, ty))) continue;
                        var block = edge ? LandBlock.Pier : BlockOf(map, map.Index(tx, ty));
                        if (block != null) blocks.Add((new Tile(tx, ty), block.Value));
                    }
            }

        void Local(int i, int a, int b)
        {
            Relax(i, a);
            Relax(i, b);
        }
        void Relax(int i, int n)
        {
            if (n < 0) return;
            if (!pinned[i])
            {
                hi[i] = Math.Min(hi[i], hi[n] + step);
                lo[i] = Math.Max(lo[i], lo[n] - step);
            }
            else if (lo[i] > hi[n] + step || hi[i] < lo[n] - step)
                lo[i] = int.MaxValue / 2;
        }

        return new TerraformPlan(moves, blocks, shape, levels);
    }

    /// <summary>The one block a tile holds, exactly one, or null where there is nothing to clear.</summary>
    public static LandBlock? BlockOf(Map map, int i)
    {
        // The first match wins, so a tile holding water and a road reports Water.
        if (map.Terrain[i] != 0) return LandBlock.Water;
        if (map.InBand(i)) return LandBlock.Pier;
        if (map.Deck[i] != 0) return LandBlock.Span;
        if (Roads.IsRoad(map, i)) return LandBlock.Street;
        if (Rails.IsTrack(map, i)) return LandBlock.Track;
        if (Paths.IsWalkway(map, i)) return LandBlock.Walkway;
        if (map.Building[i] != 0) return LandBlock.Building;
        if (map.Lot[i] != 0) return LandBlock.Lot;
        if (map.Zone[i] != 0) return LandBlock.Zone;
        if (map.Claim[i] != 0 || map.SiteZone[i] != 0) return LandBlock.Extension;
        return null;
    }

    public static Verdict Validate(TerraformCmd c, Map map, long funds, Tuning tuning)
    {
        if (Check(c, map, tuning) is { } pre) return Verdict.Reject(pre, 0L);
        var plan = Plan(c, map, tuning);
        // An order that would move nothing is rejected, for example raising ground already at
        // HeightMax.
        if (plan.Blocks.Count > 0 || plan.Moves.Count == 0) return Verdict.Reject(RejectReason.Blocked, 0L);
        // For 6 levels at a TerraformCost of 50, the cost is 300.
        long cost = plan.Levels * tuning.TerraformCost;
        // An order costing exactly the available funds is accepted.
        return cost > funds
            ? Verdict.Reject(RejectReason.Insufficient, cost)
            : Verdict.Accept(cost);
    }

    public static void Apply(TerraformPlan plan, Map map, Tuning tuning)
    {
        // Heights are written first so the slope and elevation tests below see the new ground.
        // Nothing here re-checks the plan against the map.
        foreach (var (corner, height) in plan.Moves) map.Elevation[corner] = height;
        // Only the shaped tiles lose trees or turn rock to soil. Tiles outside the shape whose
        // corners the step rule moved keep theirs.
        foreach (var t in plan.Shape)
        {
            int i = map.Index(t.X, t.Y);
            // Trees go with the reshaped ground; flat low rock turns to soil.
            Forest.Clear(map, i);
            if (map.Ground[i] == (byte)Ground.Rock &&
                Slopes.Of(map, t.X, t.Y) == TileSlope.Flat &&
                map.Elevation[map.CornerIndex(t.X, t.Y)] < tuning.GenRockLevel)
                map.Ground[i] = (byte)Ground.Plain;
        }
    }
}

/// <summary>
/// Trade. What a settlement makes and takes of the world.
///
/// What a settlement makes fulfils its own need first, then the outside market if it is on the open
/// road, in a fixed order of qualities; what is left is unsold.
/// </summary>
public sealed class Trade
{
    private const int Qualities = 4;

    /// <summary>What this settlement makes, by quality.</summary>
    public double[] Made { get; } = new double[Qualities];
    public double Need { get; private set; }
    public double Market { get; private set; }
    public double[] Served { get; } = new double[Qualities];
    public double[] Sold { get; } = new double[Qualities];
    public double[] Unsold { get; } = new double[Qualities];

    /// <summary>The shares of a sector's output that were served, sold and left unsold.</summary>
    public (double Served, double Sold, double Unsold) OutputShare(int s) =>
        Made[s] <= 0 ? (0, 0, 0) : (Served[s] / Made[s], Sold[s] / Made[s], Unsold[s] / Made[s]);

    public static Trade Of(SectorSupply supply, double need, bool roadOut, double market)
    {
        var trade = new Trade { Need = need };
        for (int q = 0; q < Qualities; q++) trade.Made[q] = supply.Output(q);

        // A town's own needs come out of the same thing it makes.
        double left = need;
        // Need is taken from the qualities in Order. For need 10 and Made [4,3,5,0], Served is
        // [4,3,3,0].
        foreach (int q in Order)
        {
            trade.Served[q] = Math.Min(left, trade.Made[q]);
            left -= trade.Served[q];
        }

        // Only a settlement on the open road can sell to a stranger.
        market = roadOut ? market : 0;
        trade.Market = market;
        foreach (int q in Order)
        {
            // Only what need left over can be sold. In the same case with a market of 3, Sold is
            // [0,0,2,0].
            trade.Sold[q] = Math.Min(market, trade.Made[q] - trade.Served[q]);
            market -= trade.Sold[q];
        }

        for (int q = 0; q < Qualities; q++)
            trade.Unsold[q] = trade.Made[q] - trade.Served[q] - trade.Sold[q];
        return trade;
    }

    /// <summary>The tax on what manufacturing has on the sheet.</summary>
    public double ManufacturingTax(int taxRate, Tuning t) =>
        Taxed(3, t) * taxRate * t.TaxYield[ZoneExtensions.Index(Zone.Manufacturing)];

    /// <summary>
    /// This covers indices 0 to 2; ManufacturingTax covers index 3.
    /// </summary>
    public double ExtractionTax(int taxRate, Tuning t) => SectorTax(taxRate, t).Sum();

    public double[] SectorTax(int taxRate, Tuning t)
    {
        var tax = new double[3];
        for (int q = 0; q < 3; q++)
            tax[q] = Taxed(q, t) * taxRate * t.TaxYield[ZoneExtensions.Index(Zone.Manufacturing)];
        return tax;
    }

    /// <summary>The goods a tax is charged on: what was served, plus the taxed share of what was sold.</summary>
    private double Taxed(int s, Tuning t) => Served[s] + Sold[s] * t.ExportTaxShare;

    public static readonly Trade None = new();

    private static readonly int[] Order = [0, 1, 2, 3];
}
