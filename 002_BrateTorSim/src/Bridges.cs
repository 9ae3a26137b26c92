using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateTor.Sim;

/// <summary>One unbroken run of a path that rides the deck.</summary>
public readonly record struct DeckRun(int From, int To)
{
    /// <summary>
    /// Both ends are inclusive: (3, 5) has length 3.
    /// </summary>
    public int Length => To - From + 1;
}

/// <summary>The bridge read off a path: its runs, which tiles ride them, and what is wrong with it.</summary>
public sealed record BridgePlan(List<DeckRun> Runs, bool[] OnDeck, RejectReason? Fault);

/// <summary>The deck: an overlay on existing cells that lifts a road or track above what is under it. Terrain never changes.</summary>
public static class Bridges
{
    public static bool IsDeck(Map map, int i) => map.Deck[i] != 0;
    public static bool IsDeck(Map map, int x, int y) => map.InBounds(x, y) && IsDeck(map, map.Index(x, y));

    /// <summary>The byte stores the deck's level plus one, so zero means no deck.</summary>
    public static int Level(Map map, int i) => map.Deck[i] - 1;

    /// <summary>The axis of the first direction this cell is linked in, or -1 when it is linked nowhere.</summary>
    public static int Axis(Map map, int x, int y)
    {
        for (var dir = 0; dir < 8; dir++)
            if (Linked(map, x, y, dir)) return dir % 4;
        return -1;
    }

    /// <summary>Reads a finished path for a bridge: its maximal runs over water, widened over low banks, and the first fault
    /// in their shape.</summary>
    public static BridgePlan Find(Map map, Tile[] path, int maxLength = int.MaxValue)
    {
        var n = path.Length;
        var onDeck = new bool[n];
        var runs = new List<DeckRun>();
        RejectReason? fault = null;

        for (var i = 0; i < n; i++)
        {
            var ti = map.Index(path[i].X, path[i].Y);
            // Only a water tile that is not yet on a run and not already decked starts a run. Runs
            // widen forward, so later tiles may already be marked.
            if (onDeck[i] || map.Terrain[ti] == (byte)Terrain.Land || IsDeck(map, ti)) continue;

            var from = i;
            var to = i;
            // The seed tile's lowest corner is the water level that the banks are compared
            // against.
            var water = Lowest(map, path[i]);
            while (from > 0 && Low(map, path[from - 1], water)) from--;
            while (to < n - 1 && Low(map, path[to + 1], water)) to++;
            for (var k = from; k <= to; k++) onDeck[k] = true;

            var run = new DeckRun(from, to);
            runs.Add(run);
            // Only the first fault is kept, but every run is still collected and marked.
            fault ??= ShapeFault(map, path, run, maxLength);
        }

        // A step onto or off an existing deck must follow a link the cell already has.
        for (var i = 1; i < n && fault == null; i++)
        {
            var a = path[i - 1];
            var b = path[i];
            // A step counts as linked only from a's side, in the direction a to b.
            if ((IsDeck(map, a.X, a.Y) || IsDeck(map, b.X, b.Y))
                && !Linked(map, a.X, a.Y, Roads.Direction(b.X - a.X, b.Y - a.Y)))
                fault = RejectReason.BridgeMalformed;
        }

        return new BridgePlan(runs, onDeck, fault);
    }

    /// <summary>Whether a road or a track links this tile in direction <paramref name="dir"/>.</summary>
    static bool Linked(Map map, int x, int y, int dir)
        => Roads.Linked(map, x, y, dir) || Rails.Linked(map, x, y, dir);

    // ==================================================================== the level pass

    /// <summary>The runs that cannot stand: runs with a tile of path on both sides that have no deck level.</summary>
    public static IEnumerable<DeckRun> Unlevel(Map map, Tile[] path, BridgePlan bridges)
        => bridges.Runs.Where(run => HasAbutments(path, run) && !DeckLevel(map, path, run).HasValue);

    /// <summary>Whether a run has a tile of path on both sides of it.</summary>
    static bool HasAbutments(Tile[] path, DeckRun run) => run.From > 0 && run.To < path.Length - 1;

    /// <summary>Whether a tile next to a span belongs to it: water, or sloped land free of road and track whose lowest
    /// corner is no higher than the water's.</summary>
    static bool Low(Map map, Tile t, int water)
    {
        var i = map.Index(t.X, t.Y);
        // An existing deck never widens a new run.
        if (IsDeck(map, i)) return false;
        if (map.Terrain[i] != (byte)Terrain.Land) return true;
        // Flat land, or land with road or track, ends the run, so an abutment can be flat. With
        // water at 2, a slope whose lowest corner is 2 joins the run, and one at 3 does not.
        return !Roads.IsRoad(map, i) && !Rails.IsTrack(map, i)
            && Slopes.Of(map, t.X, t.Y) != TileSlope.Flat && Lowest(map, t) <= water;
    }

    static int Lowest(Map map, Tile t)
    {
        var (nw, ne, se, sw) = Slopes.CornerLevels(map, t.X, t.Y);
        return Math.Min(Math.Min(nw, ne), Math.Min(se, sw));
    }

    static RejectReason? ShapeFault(Map map, Tile[] path, DeckRun run, int maxLength)
    {
        // A run reaching either end of the path has no abutment there.
        if (run.From == 0 || run.To == path.Length - 1) return RejectReason.Water;
        foreach (var t in new[] { path[run.From - 1], path[run.To + 1] })
        {
            var i = map.Index(t.X, t.Y);
            if (map.Terrain[i] != (byte)Terrain.Land || IsDeck(map, i)) return RejectReason.Water;
        }
        var dx = path[run.From].X - path[run.From - 1].X;
        var dy = path[run.From].Y - path[run.From - 1].Y;
        // The loop runs to To + 1, so the step onto the far abutment must also keep the first
        // step's direction.
        for (var i = run.From + 1; i <= run.To + 1; i++)
            if (path[i].X - path[i - 1].X != dx || path[i].Y - path[i - 1].Y != dy)
                return RejectReason.BridgeMalformed;
        // With the default maxLength, no length is refused.
        return run.Length > maxLength ? RejectReason.TooLong : null;
    }

    // ==================================================================== raising the deck

    public static TileCheck DeckTile(Map map, int i)
        => IsDeck(map, i) || map.Network[i] != 0 || map.Rail[i] != 0
           || map.Building[i] != 0 || map.Zone[i] != (byte)Zone.None || map.InBand(i)
            ? TileCheck.Blocked : TileCheck.Ok;

    /// <summary>The level a run's deck stands at: that of its flat abutments when both share it, it is at least 1, and no
    /// corner under the span rises above it. Null otherwise.</summary>
    public static int? DeckLevel(Map map, Tile[] path, DeckRun run)
    {
        if (!HasAbutments(path, run)) return null;
        var ta = path[run.From - 1];
        var tb = path[run.To + 1];
        if (Slopes.Of(map, ta.X, ta.Y) != TileSlope.Flat || Slopes.Of(map, tb.X, tb.Y) != TileSlope.Flat) return null;
        // Both abutments are flat, so one corner gives the whole tile's level.
        var level = map.Elevation[map.CornerIndex(ta.X, ta.Y)];
        if (level < 1 || map.Elevation[map.CornerIndex(tb.X, tb.Y)] != level) return null;
        // A corner level with the deck is allowed. At level 3, a corner at 3 passes and one at 4
        // refuses the run.
        return Highest(map, path, run) > level ? null : level;
    }

    /// <summary>The highest corner under a run.</summary>
    public static int Highest(Map map, Tile[] path, DeckRun run)
    {
        var h = 0;
        for (var i = run.From; i <= run.To; i++)
        {
            var (nw, ne, se, sw) = Slopes.CornerLevels(map, path[i].X, path[i].Y);
            h = Math.Max(h, Math.Max(Math.Max(nw, ne), Math.Max(se, sw)));
        }
        return h;
    }

    /// <summary>What the found path needs once its bridges are counted: the first slope fault along it, or a fault when
    /// a bridge cannot stand.</summary>
    public static RejectReason? RoadFault(Map map, Tile[] path, BridgePlan bridges)
        => Slopes.RoadPath(map, path, bridges.OnDeck).FirstOrDefault(r => r.HasValue)
           ?? (Unlevel(map, path, bridges).Any() ? RejectReason.Slope : null);

    /// <summary>
    /// Throws on the first run with no deck level, after earlier runs have already been laid. Check
    /// Unlevel or RoadFault first.
    /// </summary>
    public static void Lay(Map map, Tile[] path, BridgePlan bridges)
    {
        foreach (var run in bridges.Runs)
            LayRun(map, path, run, DeckLevel(map, path, run) ?? throw new InvalidOperationException(
                "a deck that can't stand was laid"));
    }

    /// <summary>Lays only the runs that can stand, skipping the rest.</summary>
    public static void LayStanding(Map map, Tile[] path, BridgePlan bridges)
    {
        foreach (var run in bridges.Runs)
            if (DeckLevel(map, path, run) is { } level) LayRun(map, path, run, level);
    }

    static void LayRun(Map map, Tile[] path, DeckRun run, int level)
    {
        for (var i = run.From; i <= run.To; i++)
            map.Deck[map.Index(path[i].X, path[i].Y)] = (byte)(level + 1);
    }

    /// <summary>Every deck cell reachable from this one along its links, sorted, or none when it is not a deck.</summary>
    public static List<int> RunAt(Map map, int x, int y)
    {
        var run = new List<int>();
        if (!IsDeck(map, x, y)) return run;
        // The start is seeded into seen so it is never pushed again.
        var seen = new HashSet<int> { map.Index(x, y) };
        var stack = new Stack<(int X, int Y)>();
        stack.Push((x, y));
        while (stack.TryPop(out var at))
        {
            run.Add(map.Index(at.X, at.Y));
            for (var dir = 0; dir < 8; dir++)
            {
                var nx = at.X + Roads.Dx[dir];
                var ny = at.Y + Roads.Dy[dir];
                // Only linked neighbours are followed: adjacent decks without a link belong to
                // separate runs. seen.Add stops revisits on loops.
                if (Linked(map, at.X, at.Y, dir) && IsDeck(map, nx, ny) && seen.Add(map.Index(nx, ny)))
                    stack.Push((nx, ny));
            }
        }
        // Sorts by cell index; the traversal order depends on stack order.
        run.Sort();
        return run;
    }
}
