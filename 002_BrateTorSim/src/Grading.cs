/*
 * Plan ties sets of corners to each boundary between path tiles and at both ends. A dynamic
 * program then picks one level per boundary, changing by at most one per sloped tile, staying
 * above bridge decks and spacing ramps by the gap. The chosen levels become corner targets that
 * Terraform.Settle works from. Graded applies a plan to the elevation only while a check runs.
 * RailGrading plugs in the rail ramp gap and the track test.
 */
namespace BrateTor.Sim;

/// <summary>
/// Plans the earthworks that let a road or rail line run along a path: each tile gets a level, straight
/// stretches may rise or fall one step per tile, while turns, diagonals, bridge decks and their approaches
/// stay flat. The cheapest set of levels is found by dynamic programming over the path.
/// </summary>
public static class Grading
{
    /// <summary>
    /// Kept well below long.MaxValue so that adding two finite costs cannot overflow.
    /// </summary>
    private const long Never = long.MaxValue / 4;

    public static TerraformPlan? Plan(Tile[] path, Map map, Tuning tuning, int rampGap = 0,
                                      Func<Map, int, int, bool>? built = null)
    {
        built ??= Roads.IsRoad;
        int n = path.Length;
        if (n == 0 || path.Any(t => !map.InBounds(t.X, t.Y))) return null;

        // Boundary j lies before path[j], and boundary n lies after the last tile.
        var sides = new List<int>[n + 1];
        for (int k = 0; k <= n; k++) sides[k] = [];
        var flat = new bool[n];
        var bridges = Bridges.Find(map, path, int.MaxValue);
        var approach = new bool[n];
        var low = new int[n + 1];
        foreach (DeckRun run in bridges.Runs)
        {
            // The tiles just before and just after each deck run are approaches and are kept flat.
            if (run.From > 0) approach[run.From - 1] = true;
            if (run.To < n - 1) approach[run.To + 1] = true;
            int deck = Math.Max(1, Bridges.Highest(map, path, run));
            // Boundaries across the deck, including the one after its last tile, may not drop
            // below the deck height, which is at least 1.
            for (int k = run.From; k <= run.To + 1; k++) low[k] = deck;
        }

        for (int k = 0; k < n; k++)
        {
            Tile tile = path[k];
            if (bridges.OnDeck[k])
            {
                flat[k] = true;
                continue;
            }

            (int, int)? before = k > 0 ? (tile.X - path[k - 1].X, tile.Y - path[k - 1].Y) : null;
            (int, int)? after = k < n - 1 ? (path[k + 1].X - tile.X, path[k + 1].Y - tile.Y) : null;
            var heading = before ?? after;

            // A one-tile path has no heading and is treated as diagonal, so it is flattened.
            bool diagonal = heading is null
                            || (before is { } b && b.Item1 != 0 && b.Item2 != 0)
                            || (after is { } a && a.Item1 != 0 && a.Item2 != 0);
            bool turning = before is { } from && after is { } to && from != to;

            if (diagonal || turning || approach[k])
            {
                flat[k] = true;
                // A flat tile ties all four corners to boundary k, and the zero step at k+1 keeps
                // the next boundary at the same level.
                sides[k].AddRange(Corners(map, tile, null));
            }
            else
            {
                var (dx, dy) = heading!.Value;
                // A straight tile ties its rear edge to boundary k and its front edge to k+1, so
                // the level difference between them is the tile's slope.
                sides[k].AddRange(Corners(map, tile, (-dx, -dy)));
                sides[k + 1].AddRange(Corners(map, tile, (dx, dy)));
            }
        }

        int levels = tuning.HeightMax + 1;
        int gap = Math.Max(0, rampGap);
        // A state packs a level with the count of boundaries since the last level change, capped
        // at gap: level * (gap + 1) + run.
        int states = levels * (gap + 1);
        var cost = new long[n + 1, states];
        var previous = new int[n + 1, states];

        for (int level = 0; level < levels; level++)
        {
            long start = Cost(0, level);
            for (int run = 0; run <= gap; run++)
                cost[0, level * (gap + 1) + run] = run == gap ? start : Never;
        }

        for (int j = 1; j <= n; j++)
        {
            for (int s = 0; s < states; s++) cost[j, s] = Never;
            for (int level = 0; level < levels; level++)
            {
                long here = Cost(j, level);
                if (here >= Never) continue;
                int step = flat[j - 1] ? 0 : 1;
                for (int prior = Math.Max(0, level - step); prior <= Math.Min(levels - 1, level + step); prior++)
                {
                    for (int run = 0; run <= gap; run++)
                    {
                        long before = cost[j - 1, prior * (gap + 1) + run];
                        // A level change is only taken from a state whose run has reached gap.
                        // With gap 2, a rise at boundary 1 keeps boundaries 2 and 3 at that level
                        // before boundary 4 may change again.
                        if (before >= Never || (prior != level && run < gap)) continue;
                        int next = prior != level ? 0 : Math.Min(gap, run + 1);
                        int state = level * (gap + 1) + next;
                        if (before + here < cost[j, state])
                        {
                            cost[j, state] = before + here;
                            previous[j, state] = prior * (gap + 1) + run;
                        }
                    }
                }
            }
        }

        int best = -1;
        for (int s = 0; s < states; s++)
            if (cost[n, s] < Never && (best < 0 || cost[n, s] < cost[n, best])) best = s;
        if (best < 0) return null;

        var heights = new int[n + 1];
        int current = best;
        for (int j = n; j >= 0; j--)
        {
            heights[j] = current / (gap + 1);
            if (j > 0) current = previous[j, current];
        }

        var targets = new Dictionary<int, int>();
        for (int j = 0; j <= n; j++)
        {
            foreach (int corner in sides[j])
            {
                // A corner tied to two boundaries, such as where a flat tile meets a sloped
                // neighbour, needs one level. Conflicting targets reject the plan.
                if (targets.TryGetValue(corner, out int set) && set != heights[j]) return null;
                targets[corner] = heights[j];
            }
        }

        // Only tiles the built test rejects and that are off the deck are passed to Settle.
        var fresh = path.Where((t, k) => !built(map, t.X, t.Y) && !bridges.OnDeck[k]).ToList();
        return Terraform.Settle(map, tuning, targets, fresh);

        // A corner on the map's edge or next to a blocking structure cannot be moved.
        bool Pinned(int corner)
        {
            int stride = map.Width + 1;
            int x = corner % stride;
            int y = corner / stride;
            if (x == 0 || y == 0 || x == map.Width || y == map.Height) return true;
            // Checks the tiles touching the corner. Edge corners have already returned, so all
            // four tiles are in bounds.
            for (int ty = y - 1; ty <= y; ty++)
                for (int tx = x - 1; tx <= x; tx++)
                    if (Terraform.BlockOf(map, map.Index(tx, ty)).HasValue) return true;
            return false;
        }

        long Cost(int j, int level)
        {
            if (level < low[j]) return Never;
            long total = 0;
            foreach (int corner in sides[j])
            {
                int height = map.Elevation[corner];
                if (height == level) continue;
                // A pinned corner that would have to move rules the level out. Otherwise the cost
                // sums the height changes, so lifting two corners from 3 to 5 costs 4.
                if (Pinned(corner)) return Never;
                total += Math.Abs(level - height);
            }
            return total;
        }
    }

    /// <summary>Whether a road path must be graded: its slopes or bridge ends fault on the ground as it is.</summary>
    public static bool Needed(Tile[] path, Map map) => Bridges.RoadFault(map, path, Bridges.Find(map, path)) is not null;

    /// <summary>Runs <paramref name="check"/> with the plan's moves applied to the elevation, then puts
    /// every corner back.</summary>
    public static T Graded<T>(Map map, TerraformPlan plan, Func<T> check)
    {
        Span<byte> raw = map.Elevation.Raw;
        var undo = new List<(int Corner, byte Level)>(plan.Moves.Count);
        foreach (var (corner, level) in plan.Moves)
        {
            undo.Add((corner, raw[corner]));
            raw[corner] = level;
        }
        try
        {
            return check();
        }
        finally
        {
            // Restoring in reverse means a corner moved twice gets back its first saved level. The
            // finally block restores even if the check throws.
            for (int k = undo.Count - 1; k >= 0; k--) raw[undo[k].Corner] = undo[k].Level;
        }
    }

    private static IEnumerable<int> Corners(Map map, Tile t, (int, int)? side)
    {
        int nw = map.CornerIndex(t.X, t.Y);
        int ne = map.CornerIndex(t.X + 1, t.Y);
        int sw = map.CornerIndex(t.X, t.Y + 1);
        int se = map.CornerIndex(t.X + 1, t.Y + 1);
        // Any other side, including north (0, -1), takes the north edge.
        return side switch
        {
            null => [nw, ne, sw, se],
            (1, 0) => [ne, se],
            (-1, 0) => [nw, sw],
            (0, 1) => [sw, se],
            _ => [nw, ne],
        };
    }
}

public static class RailGrading
{
    /// <summary>
    /// Rail plans use the rail ramp gap and count existing track as built.
    /// </summary>
    public static TerraformPlan? Plan(Tile[] path, Map map, Tuning tuning) =>
        Grading.Plan(path, map, tuning, tuning.RailRampGap, Rails.IsTrack);

    public static RejectReason? Fault(Tile[] path, Map map, Tuning tuning, TerraformPlan plan) =>
        Grading.Graded<RejectReason?>(map, plan, () => Rails.GradeFault(map, path, tuning));

    public static List<Tile> Faults(Tile[] path, Map map, Tuning tuning, TerraformPlan plan) =>
        Grading.Graded(map, plan, () => Rails.GradeFaults(map, path, tuning).Select(f => f.Item1).ToList());
}
