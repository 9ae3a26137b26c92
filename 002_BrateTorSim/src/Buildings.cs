using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrateTor.Sim;

/// <summary>Rail track on the map: the links between tiles, the shapes and
/// grades a laid path may take, its crossings with road, and drag routing.</summary>
public static class Rails
{
    /// <summary>The link flags a tile holds: east, south and the two southern
    /// diagonals; every other link is held by a neighbour.</summary>
    private const RailFlags LinkFlags =
        RailFlags.RailEast | RailFlags.RailSouth | RailFlags.RailSouthEast | RailFlags.RailSouthWest;

    /// <summary>tan(22.5°): a drag further off its major axis than this runs
    /// diagonal and straight; a shallower one bends only near one end.</summary>
    public const double DiagonalSnap = 0.4142;

    /// <summary>
    /// The lowest bit of the rail byte marks a tile as track. The link flags are held apart from
    /// it.
    /// </summary>
    public static bool IsTrack(Map map, int i) => (map.Rail[i] & 1) != 0;

    public static bool IsTrack(Map map, int x, int y) => map.InBounds(x, y) && IsTrack(map, map.Index(x, y));

    /// <summary>The holder of a tile's link to its neighbour — cardinals are
    /// held north and west, diagonals south-east and south-west, so a link is
    /// stored once.</summary>
    private static (int x, int y, RailFlags flag) Holder(int x, int y, int dir) => dir switch
    {
        Roads.North => (x, y - 1, RailFlags.RailSouth),
        Roads.NorthEast => (x + 1, y - 1, RailFlags.RailSouthWest),
        Roads.East => (x, y, RailFlags.RailEast),
        Roads.SouthEast => (x, y, RailFlags.RailSouthEast),
        Roads.South => (x, y, RailFlags.RailSouth),
        Roads.SouthWest => (x, y, RailFlags.RailSouthWest),
        Roads.West => (x - 1, y, RailFlags.RailEast),
        _ => (x - 1, y - 1, RailFlags.RailSouthEast),
    };

    /// <summary>Whether a tile's rail links to its neighbour at <paramref name="dir"/>.</summary>
    public static bool Linked(Map map, int x, int y, int dir)
    {
        var (hx, hy, flag) = Holder(x, y, dir);
        return map.InBounds(hx, hy) && (map.Rail[map.Index(hx, hy)] & (byte)flag) != 0;
    }

    /// <summary>The headings whose rail runs into a tile.</summary>
    public static int Links(Map map, int x, int y)
    {
        int mask = 0;
        for (int dir = 0; dir < 8; dir++) if (Linked(map, x, y, dir)) mask |= 1 << dir;
        return mask;
    }

    /// <summary>Join a tile's rail to its neighbour at <paramref name="dir"/>.</summary>
    public static void Link(Map map, int x, int y, int dir)
    {
        // The holder is always this tile or the neighbour at dir, so when both ends are on the map
        // the holder is too.
        var (hx, hy, flag) = Holder(x, y, dir);
        int i = map.Index(hx, hy);
        map.Rail[i] = (byte)(map.Rail[i] | (byte)flag);
    }

    /// <summary>Pull a tile's rail out, both ways it is held.</summary>
    public static void Clear(Map map, int x, int y)
    {
        for (int dir = 0; dir < 8; dir++)
        {
            var (hx, hy, flag) = Holder(x, y, dir);
            if (map.InBounds(hx, hy))
            {
                int i = map.Index(hx, hy);
                map.Rail[i] = (byte)(map.Rail[i] & ~(byte)flag);
            }
        }

        // This also drops the track bit and any other bits the tile's byte holds.
        map.Rail[map.Index(x, y)] = 0;
    }

    /// <summary>Lay a path: mark its tiles as track and join each to the next.</summary>
    public static void LayPath(Map map, Tile[] path)
    {
        foreach (var tile in path) map.Rail[map.Index(tile.X, tile.Y)] |= 1;
        for (int i = 1; i < path.Length; i++)
        {
            var (a, b) = (path[i - 1], path[i]);
            // Consecutive path tiles must be one step apart, cardinally or diagonally, for
            // Direction to give a heading.
            Link(map, a.X, a.Y, Roads.Direction(b.X - a.X, b.Y - a.Y));
        }
    }

    /// <summary>How far a curve turns, in eighths.</summary>
    public static int Turn(int a, int b) => Math.Min(Math.Abs((a + 4) % 8 - b), 8 - Math.Abs((a + 4) % 8 - b));

    /// <summary>Whether rail runs through a tile from heading a out to heading
    /// b: straight on, or bending by an eighth of a turn.</summary>
    public static bool Passes(int a, int b) => a != b && Turn(a, b) <= 1;

    /// <summary>Whether every link on a tile's rail has another link it passes
    /// into; a lone link or none always fits.</summary>
    public static bool Fits(int mask)
    {
        // A dead end has a lone link, and an untouched tile has none.
        if (Count(mask) <= 1) return true;
        for (int a = 0; a < 8; a++)
        {
            if ((mask & 1 << a) == 0) continue;
            bool reaches = false;
            // Each link needs a partner within an eighth of straight across. For example, two
            // links at right angles fail.
            for (int b = 0; b < 8 && !reaches; b++) reaches = (mask & 1 << b) != 0 && Passes(a, b);
            if (!reaches) return false;
        }

        return true;
    }

    /// <summary>Whether the links do more than run straight through: two that
    /// bend, or more than two.</summary>
    public static bool Curved(int mask) => Count(mask) >= 2 && (Count(mask) != 2 || Turn(Low(mask), High(mask)) != 0);

    /// <summary>Whether the links lie along north–south or east–west. An empty
    /// mask reads as both.</summary>
    public static bool AlongAxis(int mask, bool northSouth) =>
        (mask & ~(northSouth ? 1 << Roads.North | 1 << Roads.South : 1 << Roads.East | 1 << Roads.West)) == 0;

    /// <summary>Whether a tile's rail lies along one cardinal axis.</summary>
    private static bool OneLine(int mask) => AlongAxis(mask, true) || AlongAxis(mask, false);

    /// <summary>The number of links on a mask.</summary>
    private static int Count(int mask) => BitOperations.PopCount((uint)mask);

    private static int Low(int mask) => BitOperations.TrailingZeroCount(mask);

    private static int High(int mask) => 31 - BitOperations.LeadingZeroCount((uint)mask);

    /// <summary>Whether a diagonal at <paramref name="dir"/> would cross a link
    /// held beside it: the tile next to this one along the diagonal's east–west
    /// step carrying rail, road or path the other diagonal way.</summary>
    public static bool Crosses(Map map, int x, int y, int dir)
    {
        if (!Roads.IsDiagonal(dir)) return false;
        int cx = x + Roads.Dx[dir], cy = y;
        if (!map.InBounds(cx, cy)) return false;
        // The mirrored diagonal from the side tile ends beside this one, so the two would form an
        // X. For example, a north-east step from (x, y) to (x+1, y-1) crosses a north-west link
        // from (x+1, y) to (x, y-1).
        int back = Roads.Direction(-Roads.Dx[dir], Roads.Dy[dir]);
        return Linked(map, cx, cy, back) || Roads.Linked(map, cx, cy, back) || Paths.Linked(map, cx, cy, back);
    }

    /// <summary>The first reason a path's rail would take a shape no train can
    /// run, or null where it fits what is there.</summary>
    public static RejectReason? ShapeFault(Map map, Tile[] path, Tuning tuning) =>
        ShapeFaults(map, path, tuning).Select(f => (RejectReason?)f.Item2).FirstOrDefault();

    /// <summary>Every tile where a path's rail would take a shape no train can
    /// run, each with its reason: links that pass into no other, a platform
    /// turned off its line, and bends standing too close together.</summary>
    public static IEnumerable<(Tile, RejectReason)> ShapeFaults(Map map, Tile[] path, Tuning tuning)
    {
        var plan = new Plan(map, path);
        foreach (var tile in path)
        {
            if (!Fits(plan.Links(tile.X, tile.Y))) yield return (tile, RejectReason.TooSharp);
        }

        foreach (var tile in path)
        {
            int index = map.Index(tile.X, tile.Y);
            // A platform fails only when the path changes its links and the result does not lie
            // along one axis. A platform the path leaves alone is never rejected here.
            if (Stations.IsPlatform(map, index) && plan.Links(tile.X, tile.Y) != Links(map, tile.X, tile.Y)
                && !OneLine(plan.Links(tile.X, tile.Y)))
                yield return (tile, RejectReason.Bent);
        }

        // A bend with another bend within the gap along the track would read
        // as a junction.
        foreach (var tile in path)
        {
            int links = plan.Links(tile.X, tile.Y);
            if (!Curved(links)) continue;
            for (int dir = 0; dir < 8; dir++)
            {
                if ((links & 1 << dir) != 0
                    && plan.Near(tile.X, tile.Y, dir, tuning.RailBendGap, (x, y) => Curved(plan.Links(x, y))))
                {
                    yield return (tile, RejectReason.TooSharp);
                    break;
                }
            }
        }
    }

    /// <summary>The first reason a path's rail would take a grade no train can
    /// run, or null where it fits what is there.</summary>
    public static RejectReason? GradeFault(Map map, Tile[] path, Tuning tuning) =>
        GradeFaults(map, path, tuning).Select(f => (RejectReason?)f.Item2).FirstOrDefault();

    /// <summary>Every tile where a path's rail would meet a grade it cannot
    /// take, each with its reason: a tile or link the slope forbids off a deck,
    /// a bridge run left unlevel, and at a ramp's foot rail across the climb or
    /// running on to another foot within the gap.</summary>
    public static IEnumerable<(Tile, RejectReason)> GradeFaults(Map map, Tile[] path, Tuning tuning)
    {
        var decked = new HashSet<int>();
        var plan = Bridges.Find(map, path, int.MaxValue);
        for (int i = 0; i < path.Length; i++) if (plan.OnDeck[i]) decked.Add(map.Index(path[i].X, path[i].Y));

        // A tile is decked if it already carries a deck or if the bridge planned for this path
        // would deck it.
        bool deck(int x, int y) => Bridges.IsDeck(map, x, y) || decked.Contains(map.Index(x, y));
        bool foot(int x, int y) => !deck(x, y) && Slopes.Of(map, x, y) == TileSlope.Ramp;

        foreach (var tile in path)
        {
            // Tiles already carrying track or decked skip the ground check. Their slope was
            // settled when they were laid.
            if ((IsTrack(map, tile.X, tile.Y) || deck(tile.X, tile.Y))
                || Slopes.RoadTile(map, tile.X, tile.Y) is not { } reason) continue;
            yield return (tile, reason);
        }

        // Links touching a deck are carried by the bridge, not the ground.
        for (int i = 1; i < path.Length; i++)
        {
            var a = path[i - 1];
            var b = path[i];
            int heading = Roads.Direction(b.X - a.X, b.Y - a.Y);
            // Links already on the map are not checked again. Each faulty new link is reported at
            // both its ends.
            if (!Linked(map, a.X, a.Y, heading) && !deck(a.X, a.Y) && !deck(b.X, b.Y)
                && Slopes.RoadLink(map, a.X, a.Y, heading) is { } link)
            {
                yield return (a, link);
                yield return (b, link);
            }
        }

        foreach (var run in Bridges.Unlevel(map, path, plan))
            yield return (path[run.From], RejectReason.Elevation);

        var links = new Plan(map, path);
        foreach (var tile in path) if (foot(tile.X, tile.Y))
        {
            int mask = links.Links(tile.X, tile.Y);
            // Rail at a ramp's foot must run along the climb axis. A foot with no links passes.
            if (!Rails.AlongAxis(mask, Slopes.ClimbsNorthSouth(map, tile.X, tile.Y)))
            {
                yield return (tile, RejectReason.Grade);
                continue;
            }

            for (int dir = 0; dir < 8; dir++)
            {
                if ((mask & 1 << dir) != 0
                    && links.Near(tile.X, tile.Y, dir, tuning.RailRampGap, foot))
                {
                    yield return (tile, RejectReason.Elevation);
                    break;
                }
            }
        }
    }

    /// <summary>A drag's tiles, single file from start to end. A drag steeper
    /// than <see cref="DiagonalSnap"/> runs its diagonal and its straight one
    /// after the other; a shallower one runs straight along its major axis with
    /// a short diagonal and a sideways step at one end.</summary>
    /// <param name="start">Where the drag began.</param>
    /// <param name="end">Where the pointer is now.</param>
    /// <param name="flip">Which end of the drag takes the diagonal.</param>
    /// <param name="bendGap">A shallow drag takes at most one diagonal step
    /// more than this; the rest of its offset is stepped sideways.</param>
    public static Tile[] DragPath(Tile start, Tile end, bool flip, int bendGap)
    {
        int dx = end.X - start.X, dy = end.Y - start.Y;
        int sx = Math.Sign(dx), sy = Math.Sign(dy);
        int step = Math.Min(Math.Abs(dx), Math.Abs(dy));
        int major = Math.Max(Math.Abs(dx), Math.Abs(dy));
        bool horizontal = Math.Abs(dx) >= Math.Abs(dy);

        var path = new List<Tile> { start };
        int x = start.X, y = start.Y;

        void Straight(int n)
        {
            // Each step moves one tile along the major axis. Side steps move along the minor axis,
            // so every step stays a neighbour.
            for (int i = 0; i < n; i++) path.Add(new Tile(x += horizontal ? sx : 0, y += horizontal ? 0 : sy));
        }
        void Side(int n)
        {
            for (int i = 0; i < n; i++) path.Add(new Tile(x += horizontal ? 0 : sx, y += horizontal ? sy : 0));
        }
        void Diagonal(int n)
        {
            for (int i = 0; i < n; i++) path.Add(new Tile(x += sx, y += sy));
        }

        // This covers a drag along one axis. When start equals end, it yields the start tile
        // alone.
        if (step == 0)
        {
            Straight(major);
            return path.ToArray();
        }

        // Steep example: a drag to (10,6) has 6 > 4.142, so it runs 6 diagonal and then 4
        // straight. A drag with |dx| equal to |dy| takes no straight steps.
        if (step > DiagonalSnap * major)
        {
            if (flip)
            {
                Straight(major - step);
                Diagonal(step);
            }
            else
            {
                Diagonal(step);
                Straight(major - step);
            }
        }
        else
        {
            // Shallow example: a drag from (0,0) to (10,3) with bendGap 1 gives step 3, major 10
            // and n 2. It runs 8 straight, 2 diagonal and 1 sideways, which ends on (10,3) with 12
            // tiles.
            int n = Math.Min(step, bendGap + 1);
            if (flip)
            {
                Side(step - n);
                Diagonal(n);
                Straight(major - n);
            }
            else
            {
                Straight(major - n);
                Diagonal(n);
                Side(step - n);
            }
        }

        return path.ToArray();
    }

    /// <summary>Whether a road path meets track only where it would make a
    /// crossing: never on a platform, and on other track with the road's links
    /// plus the path's own steps crossing the rail there.</summary>
    public static bool RoadCrosses(Map map, Tile[] path)
    {
        for (int i = 0; i < path.Length; i++)
        {
            var tile = path[i];
            if (!IsTrack(map, tile.X, tile.Y)) continue;
            if (Stations.IsPlatform(map, map.Index(tile.X, tile.Y))) return false;
            int mods = Roads.Links(map, tile.X, tile.Y);
            // The road path's own steps in and out of this tile count as road links, so a road
            // turning on the track fails.
            if (i > 0) mods |= 1 << Roads.Direction(path[i - 1].X - tile.X, path[i - 1].Y - tile.Y);
            if (i < path.Length - 1) mods |= 1 << Roads.Direction(path[i + 1].X - tile.X, path[i + 1].Y - tile.Y);
            if (!Crossing(map, tile.X, tile.Y, mods, Links(map, tile.X, tile.Y))) return false;
        }

        return true;
    }

    /// <summary>Whether a rail path meets road only where it would make a
    /// crossing: on every road tile, the road's links crossing the rail the
    /// path would leave there.</summary>
    public static bool TrackCrosses(Map map, Tile[] path)
    {
        // Planned links count here, so the path's new rail must also run across the road's axis.
        var plan = new Plan(map, path);
        foreach (var tile in path)
        {
            if (Roads.IsRoad(map, tile.X, tile.Y)
                && !Crossing(map, tile.X, tile.Y, Roads.Links(map, tile.X, tile.Y), plan.Links(tile.X, tile.Y))) return false;
        }

        return true;
    }

    /// <summary>Whether road and track links on a tile make a crossing: the
    /// tile is flat, the road lies along one cardinal axis and the track along
    /// the other; with no road, track along either axis will do.</summary>
    public static bool Crossing(Map map, int x, int y, int roadLinks, int trackLinks)
    {
        if (Slopes.Of(map, x, y) != TileSlope.Flat) return false;
        bool northSouth = AlongAxis(roadLinks, true), eastWest = AlongAxis(roadLinks, false);
        // A non-empty road mask is along at most one axis. Road links that bend or branch never
        // make a crossing.
        if (!northSouth && !eastWest) return false;
        // With no road, track along either axis crosses. An empty track mask reads along both, so
        // it always passes.
        return roadLinks == 0
            ? AlongAxis(trackLinks, true) || AlongAxis(trackLinks, false)
            : AlongAxis(trackLinks, !northSouth);
    }

    public static bool IsCrossing(Map map, int i) => IsTrack(map, i) && Roads.IsRoad(map, i);

    /// <summary>The rail a path would leave: the map's own links plus those the
    /// path adds between its consecutive tiles.</summary>
    public sealed class Plan
    {
        private readonly Map _map;
        private readonly Dictionary<int, int> _added = new();
        private readonly HashSet<int> _onPath = new();

        public Plan(Map map, Tile[] path)
        {
            _map = map;
            foreach (var tile in path) _onPath.Add(map.Index(tile.X, tile.Y));
            for (int i = 1; i < path.Length; i++)
            {
                var (a, b) = (path[i - 1], path[i]);
                int dir = Roads.Direction(b.X - a.X, b.Y - a.Y);
                Add(a, dir);
                Add(b, (dir + 4) % 8);
            }
        }

        private void Add(Tile t, int dir)
        {
            int i = _map.Index(t.X, t.Y);
            // The new link is recorded at both of its ends, so Links at either tile sees it before
            // anything is laid.
            _added[i] = _added.GetValueOrDefault(i) | 1 << dir;
        }

        public bool IsTrack(int x, int y) =>
            _map.InBounds(x, y) && (_onPath.Contains(_map.Index(x, y)) || Rails.IsTrack(_map, x, y));

        public int Links(int x, int y) => _map.InBounds(x, y)
            ? Rails.Links(_map, x, y) | _added.GetValueOrDefault(_map.Index(x, y))
            : 0;

        /// <summary>Whether following the track from a tile out along
        /// <paramref name="dir"/>, for up to <paramref name="gap"/> tiles and on
        /// only where the rail passes through, meets a tile
        /// <paramref name="hit"/> accepts.</summary>
        public bool Near(int x, int y, int dir, int gap, Func<int, int, bool> hit)
        {
            if (gap <= 0) return false;
            int tx = x + Roads.Dx[dir], ty = y + Roads.Dy[dir];
            if (!IsTrack(tx, ty)) return false;
            if (hit(tx, ty)) return true;
            int entry = (dir + 4) % 8, mask = Links(tx, ty);
            // The walk leaves a tile only by exits the rail passes into from where it entered.
            // Passes rejects the entry heading, so the walk never turns back, and it branches at
            // junctions. Recursion depth is bounded by gap, and the starting tile is never tested
            // by hit.
            for (int d = 0; d < 8; d++) if ((mask & 1 << d) != 0 && Passes(entry, d) && Near(tx, ty, d, gap - 1, hit)) return true;
            return false;
        }
    }
}

public sealed class RebuildBudget
{
    /// <summary>Lots of budget, each start spending one.</summary>
    public double Credit { get; set; }

    /// <summary>Cumulative starts.</summary>
    public long Started { get; set; }

    public bool CanStart => Credit >= 1;

    public void AddCycle(int homeLots, Tuning t)
    {
        double grant = homeLots * t.RebuildShare;
        // The cap lets credit build to at least one start even when the grant per cycle is tiny.
        // For example, 200 lots at a share of 0.01 grant 2, and with 5 cycles credit caps at 10.
        // Credit already above a lowered cap is cut down to it.
        Credit = Math.Min(Credit + grant, Math.Max(1, grant * t.RebuildBudgetCycles));
    }

    public void Start(int lots = 1)
    {
        Credit -= lots;
        // This counts one per call, however many lots it spent.
        Started++;
    }
}

/// <summary>
/// Destination places: which kinds they are, which of them are parks, and how
/// they sit on their lots.
/// </summary>
public static class Recreation
{
    /// <summary>A placeable destination.</summary>
    public static bool IsPlace(BuildingKind kind) => kind is >= BuildingKind.Olive and <= BuildingKind.DogPark
        or BuildingKind.Park or BuildingKind.TrailHead;

    /// <summary>The park kinds.</summary>
    public static bool IsPark(BuildingKind kind) =>
        kind is BuildingKind.Park or BuildingKind.Triangle or BuildingKind.DogPark;

    /// <summary>Whether a place stands on grass; a plaza has its own surface.</summary>
    public static bool OnLawn(BuildingKind kind) => IsPlace(kind) && kind != BuildingKind.Plaza;

    /// <summary>Whether a kind has a front on its curb; parks, plaza and splash
    /// pad carry none.</summary>
    public static bool HasFront(BuildingKind kind) => !IsPark(kind)
        && kind is not (BuildingKind.Plaza or BuildingKind.SplashPad);
}
