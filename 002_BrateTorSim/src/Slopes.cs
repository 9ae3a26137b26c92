using System.Runtime.CompilerServices;

namespace BrateTor.Sim;

/// <summary>
/// Terrain as a standing condition. The land rises by corners; a square climbs
/// north-south, east-west, or not at all, and anything in between is rough ground.
/// </summary>
public static class Slopes
{
    /// <summary>The four corners in NW, NE, SW, SE order.</summary>
    public static (byte, byte, byte, byte) CornerLevels(Map map, int x, int y) => (
        map.Elevation[map.CornerIndex(x, y)],
        map.Elevation[map.CornerIndex(x + 1, y)],
        map.Elevation[map.CornerIndex(x, y + 1)],
        map.Elevation[map.CornerIndex(x + 1, y + 1)]);

    /// <summary>Equal corners are flat, one pair of corners one level apart is a
    /// ramp in that pair's direction, and anything else - both pairs stepping, or
    /// a corner two apart - is rough. A twist is never a ramp.</summary>
    public static TileSlope Of(Map map, int x, int y)
    {
        // Corners come back as (NW, NE, SW, SE), the order every worked example below uses.
        var (nw, ne, sw, se) = CornerLevels(map, x, y);

        // Flat needs all four corners equal. (2, 2, 2, 3) fails here and both ramp tests below, so
        // it is rough.
        if (nw == ne && sw == se && nw == sw) return TileSlope.Flat;

        // A ramp needs both pairs across its axis to agree and a step of exactly one between them.
        // (3, 3, 2, 2) is a north-south ramp, and (3, 3, 1, 1) steps two and is rough. A twist
        // such as (3, 2, 2, 3) passes neither test.
        bool northSouth = nw == ne && sw == se && Math.Abs(nw - sw) == 1;
        bool eastWest = nw == sw && ne == se && Math.Abs(nw - ne) == 1;

        return (northSouth || eastWest) ? TileSlope.Ramp : TileSlope.Rough;
    }

    /// <summary>For a ramp, which way it faces: north-south when its north corners
    /// agree, east-west otherwise. Meaningless for other slopes, so it's only asked
    /// of one.</summary>
    public static bool ClimbsNorthSouth(Map map, int x, int y) =>
        map.Elevation[map.CornerIndex(x, y)] == map.Elevation[map.CornerIndex(x + 1, y)];

    /// <summary>Every land tile a road can reach from flat land at the lowest
    /// elevation.</summary>
    public static bool[] RoadReach(Map map)
    {
        var reach = new bool[map.TileCount];
        var todo = new Stack<(int x, int y)>();

        // Seeds are flat land tiles at elevation zero. Because the tile is flat, checking its NW
        // corner checks all four.
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
                if (map.Terrain[map.Index(x, y)] == (byte)Terrain.Land
                    && Of(map, x, y) == TileSlope.Flat
                    && map.Elevation[map.CornerIndex(x, y)] == 0)
                {
                    reach[map.Index(x, y)] = true;
                    todo.Push((x, y));
                }

        // A tile is marked before it is pushed, so each is pushed at most once and the stack order
        // never changes the result.
        while (todo.TryPop(out var t))
            for (int d = 0; d < 4; d++)
            {
                int nx = t.x + DistanceField.Dx[d], ny = t.y + DistanceField.Dy[d];
                if (!map.InBounds(nx, ny) || reach[map.Index(nx, ny)]) continue;
                if (map.Terrain[map.Index(nx, ny)] != (byte)Terrain.Land) continue;

                // A vertical step needs both squares to pass north-south and a horizontal one
                // east-west, so a ramp joins only along its climb.
                bool ns = DistanceField.Dy[d] != 0;
                if (!Passable(map, t.x, t.y, ns) || !Passable(map, nx, ny, ns)) continue;

                reach[map.Index(nx, ny)] = true;
                todo.Push((nx, ny));
            }

        return reach;
    }

    /// <summary>A flat square takes either direction; a ramp takes only its own.</summary>
    public static bool Passable(Map map, int x, int y, bool northSouth) => Of(map, x, y) switch
    {
        TileSlope.Flat => true,
        TileSlope.Ramp => ClimbsNorthSouth(map, x, y) == northSouth,
        _ => false,
    };

    /// <summary>Whether a plain, level road square may be laid on this tile.
    /// Null means it can; a reason means the ground is rough - too steep when the
    /// corners still step along one axis, banked otherwise.</summary>
    public static RejectReason? RoadTile(Map map, int x, int y)
    {
        if (Of(map, x, y) != TileSlope.Rough) return null;
        var (nw, ne, sw, se) = CornerLevels(map, x, y);
        // A rough square whose pairs still agree on one axis steps two or more along it, such as
        // (3, 3, 1, 1), and is too steep. A twist or an uneven corner is banked.
        return (nw == ne && sw == se) || (nw == sw && ne == se) ? RejectReason.TooSteep : RejectReason.Banked;
    }

    /// <summary>Whether the ground lets a road step from (x, y) in this direction,
    /// and if not why. A diagonal step needs both squares flat; a straight step
    /// needs both squares passable along its axis.</summary>
    public static RejectReason? RoadLink(Map map, int x, int y, int dir)
    {
        int nx = x + Roads.Dx[dir], ny = y + Roads.Dy[dir];

        if (Roads.IsDiagonal(dir))
        {
            // A ramp is not rough, so RoadTile gives null for it and Hillside stands as the
            // reason. The first square's own reason wins over the second's.
            if (Of(map, x, y) != TileSlope.Flat || Of(map, nx, ny) != TileSlope.Flat)
                return RoadTile(map, x, y) ?? RoadTile(map, nx, ny) ?? RejectReason.Hillside;
            return null;
        }

        bool ns = Roads.Dy[dir] != 0;
        if (!Passable(map, x, y, ns) || !Passable(map, nx, ny, ns))
            return RoadTile(map, x, y) ?? RoadTile(map, nx, ny) ?? RejectReason.Hillside;
        return null;
    }

    /// <summary>The ground reason, if any, for each square of a path: a square that
    /// is not yet road and is rough, and either end of an unlinked step that the
    /// ground refuses. Squares marked on deck never test ground.</summary>
    public static RejectReason?[] RoadPath(
        Map map, Tile[] path, bool[]? onDeck = null)
    {
        var asks = new RejectReason?[path.Length];

        for (int i = 0; i < path.Length; i++)
        {
            var t = path[i];
            // Out-of-bounds squares and existing road keep a null reason here, though the link
            // pass may still set one.
            if (!map.InBounds(t.X, t.Y) || Roads.IsRoad(map, t.X, t.Y)) continue;
            if (onDeck != null && onDeck[i]) continue; // a pass's own paving never tests ground
            asks[i] = RoadTile(map, t.X, t.Y);
        }

        for (int i = 1; i < path.Length; i++)
        {
            var o = path[i - 1];
            var d = path[i];
            int dir = Roads.Direction(d.X - o.X, d.Y - o.Y);
            if (dir < 0 || !map.InBounds(o.X, o.Y) || !map.InBounds(d.X, d.Y)) continue;
            // A step with a deck square at either end is never tested against the ground.
            if (onDeck != null && (onDeck[i - 1] || onDeck[i])) continue;
            // A step the map already links needs no ground test.
            if (Roads.Linked(map, o.X, o.Y, dir)) continue;
            var held = RoadLink(map, o.X, o.Y, dir);
            if (held == null) continue;

            bool ns = Roads.Dy[dir] != 0;
            bool Holds(Tile t) => Roads.IsDiagonal(dir)
                ? Of(map, t.X, t.Y) == TileSlope.Flat
                : Passable(map, t.X, t.Y, ns);
            // ??= keeps a square's own reason from the first pass. Only an end that fails the
            // step's test takes the link's reason, and an end that holds stays null even when the
            // link is refused.
            if (!Holds(o)) asks[i - 1] ??= held.Value;
            if (!Holds(d)) asks[i] ??= held.Value;
        }

        return asks;
    }
}
