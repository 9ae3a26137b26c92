using System;

namespace BrateTor.Sim;

/// <summary>
/// Helpers for querying and modifying road network state on a Map.
/// </summary>
public static class Roads
{
    /// <summary>
    /// Directions run clockwise from north (0) in 45-degree steps, with y growing southward. Even
    /// indexes are orthogonal and odd ones diagonal.
    /// </summary>
    public const int Directions = 8;
    public const int North = 0, NorthEast = 1, East = 2, SouthEast = 3, South = 4, SouthWest = 5, West = 6;
    /// <summary>
    /// Orthogonal and Diagonal mask the direction bits from Links: bits 0, 2, 4, 6 and bits 1, 3,
    /// 5, 7.
    /// </summary>
    public const int Orthogonal = 0b01010101;
    public const int Diagonal = 0b10101010;
    const NetworkFlags LinkFlags = NetworkFlags.RoadEast | NetworkFlags.RoadSouth | NetworkFlags.RoadSouthEast | NetworkFlags.RoadSouthWest;
    /// <summary>
    /// LayLesser sets Road together with the kind, so IsRoad is true for street and dirt tiles it
    /// lays.
    /// </summary>
    public const NetworkFlags Kinds = NetworkFlags.Road | NetworkFlags.Street | NetworkFlags.Dirt;

    /// <summary>
    /// Returns the unit offset X for the given direction index (0..7).
    /// </summary>
    public static ReadOnlySpan<int> Dx => [0, 1, 1, 1, 0, -1, -1, -1];

    /// <summary>
    /// Returns the unit offset Y for the given direction index (0..7).
    /// </summary>
    public static ReadOnlySpan<int> Dy => [-1, -1, 0, 1, 1, 1, 0, -1];

    /// <summary>
    /// True if the road extends diagonally in that direction.
    /// </summary>
    public static bool IsDiagonal(int dir) => (dir & 1) != 0;

    /// <summary>
    /// Direction index for a unit offset (-1, 0, or 1), or -1 when there is no unit between.
    /// </summary>
    public static int Direction(int dx, int dy)
    {
        for (var dir = 0; dir < Directions; dir++)
        {
            if (Dx[dir] == dx && Dy[dir] == dy)
            {
                return dir;
            }
        }
        return -1;
    }

    /// <summary>
    /// True when index i carries any road kind.
    /// </summary>
    public static bool IsRoad(Map map, int i) => (map.Network[i] & (byte)NetworkFlags.Road) != 0;

    /// <summary>
    /// True when (x, y) is in bounds and carries any road kind.
    /// </summary>
    public static bool IsRoad(Map map, int x, int y) => map.InBounds(x, y) && IsRoad(map, map.Index(x, y));

    /// <summary>
    /// True when index i is street class.
    /// </summary>
    public static bool IsStreet(Map map, int i) => (map.Network[i] & (byte)NetworkFlags.Street) != 0;

    /// <summary>
    /// True when (x, y) is in bounds and street class.
    /// </summary>
    public static bool IsStreet(Map map, int x, int y) => map.InBounds(x, y) && IsStreet(map, map.Index(x, y));

    /// <summary>
    /// True when index i is dirt class.
    /// </summary>
    public static bool IsDirt(Map map, int i) => (map.Network[i] & (byte)NetworkFlags.Dirt) != 0;

    /// <summary>
    /// True when (x, y) is in bounds and dirt class.
    /// </summary>
    public static bool IsDirt(Map map, int x, int y) => map.InBounds(x, y) && IsDirt(map, map.Index(x, y));

    /// <summary>
    /// The tile that stores the directed edge ending at (x, y) in direction dir, and which bit on it.
    /// </summary>
    static (int X, int Y, NetworkFlags Bit) Holder(int x, int y, int dir) => dir switch
    {
        0 => (x, y - 1, NetworkFlags.RoadSouth),
        1 => (x + 1, y - 1, NetworkFlags.RoadSouthWest),
        2 => (x, y, NetworkFlags.RoadEast),
        3 => (x, y, NetworkFlags.RoadSouthEast),
        4 => (x, y, NetworkFlags.RoadSouth),
        5 => (x, y, NetworkFlags.RoadSouthWest),
        6 => (x - 1, y, NetworkFlags.RoadEast),
        _ => (x - 1, y - 1, NetworkFlags.RoadSouthEast),
    };

    /// <summary>
    /// True when the road at (x, y) connects to the neighbor in direction dir, in either direction.
    /// </summary>
    public static bool Linked(Map map, int x, int y, int dir)
    {
        // Each undirected edge is stored on exactly one tile as an E, S, SE or SW bit, so both
        // ends read the same bit. For example, north of (x, y) is the south bit of (x, y - 1).
        var (hx, hy, bit) = Holder(x, y, dir);
        // Near the map edge the holder can fall off the map, and that reads as unlinked.
        return map.InBounds(hx, hy) && (map.Network[map.Index(hx, hy)] & (byte)bit) != 0;
    }

    /// <summary>
    /// The direction neighbors the road at (x, y) connects to, as bits indexed by direction.
    /// </summary>
    public static int Links(Map map, int x, int y)
    {
        var bits = 0;
        for (var dir = 0; dir < Directions; dir++)
        {
            if (Linked(map, x, y, dir))
            {
                bits |= 1 << dir;
            }
        }
        return bits;
    }

    /// <summary>
    /// True when the road at (x, y) links to diagonal neighbors only.
    /// </summary>
    public static bool IsDiagonalOnly(Map map, int x, int y)
    {
        // For example, a road linked north and south gives bits 0b00010001.
        var bits = Links(map, x, y);
        return (bits & Diagonal) != 0 && (bits & Orthogonal) == 0;
    }

    /// <summary>
    /// True when (x, y) carries road, is not diagonal-only, and is not a bridge deck.
    /// </summary>
    public static bool IsStraightRoad(Map map, int x, int y) => IsRoad(map, x, y) && !IsDiagonalOnly(map, x, y) && !Bridges.IsDeck(map, x, y);

    /// <summary>
    /// True when (x, y) carries road, is not a bridge deck, and links toward
    /// (x + dx, y + dy) or (x - dx, y - dy).
    /// </summary>
    public static bool IsDiagonalRoad(Map map, int x, int y, int dx, int dy)
        => IsRoad(map, x, y) && !Bridges.IsDeck(map, x, y)
           && (Linked(map, x, y, Direction(dx, dy)) || Linked(map, x, y, Direction(-dx, -dy)));

    /// <summary>
    /// Stores a bidirectional link from (x, y) to the neighbor in direction dir.
    /// </summary>
    public static void Link(Map map, int x, int y, int dir)
    {
        // There is no bounds check here. For directions 0, 1, 6 and 7 the holder is the neighbor,
        // so that neighbor must be on the map.
        var (hx, hy, bit) = Holder(x, y, dir);
        var i = map.Index(hx, hy);
        // One bit serves both ends, so setting it links the pair both ways.
        map.Network[i] |= (byte)bit;
    }

    /// <summary>
    /// Drops every link at (x, y) and the symmetric links held by its neighbors.
    /// </summary>
    public static void Clear(Map map, int x, int y)
    {
        // Walking all eight holders clears both the four edges this tile holds and the four edges
        // its neighbors hold for it.
        for (var dir = 0; dir < Directions; dir++)
        {
            var (hx, hy, bit) = Holder(x, y, dir);
            if (!map.InBounds(hx, hy))
            {
                continue;
            }
            var i = map.Index(hx, hy);
            map.Network[i] &= (byte)~(byte)bit;
        }
        // (x, y) itself must be on the map.
        var own = map.Index(x, y);
        // Only the three kind bits are dropped; the power line bit and any other bits stay.
        map.Network[own] = (byte)(map.Network[own] & ~(byte)(NetworkFlags.Road | NetworkFlags.Street | NetworkFlags.Dirt));
    }

    /// <summary>
    /// True when dir is diagonal and the tile beside (x, y) at (x + dx, y) links in the
    /// mirrored diagonal (-dx, dy).
    /// </summary>
    public static bool Crosses(Map map, int x, int y, int dir)
    {
        if (!IsDiagonal(dir))
        {
            return false;
        }

        var dx = Dx[dir];
        var dy = Dy[dir];
        // For example, dir 1 (north-east) checks whether (x + 1, y) links north-west to (x, y -
        // 1), which is the other diagonal of the same 2x2 block.
        return map.InBounds(x + dx, y) && Linked(map, x + dx, y, Direction(-dx, dy));
    }

    /// <summary>
    /// Links every orthogonally adjacent pair of road tiles, in the map's own coordinates and
    /// orientation.
    /// </summary>
    public static void LinkAdjacent(Map map)
    {
        for (var y = 0; y < map.Height; y++)
        {
            for (var x = 0; x < map.Width; x++)
            {
                if (!IsRoad(map, x, y))
                {
                    continue;
                }
                // Each tile links only east and south, so every pair is visited once. The
                // coordinate form of IsRoad also rejects tiles past the edge.
                if (IsRoad(map, x + 1, y))
                {
                    Link(map, x, y, 2);
                }
                if (IsRoad(map, x, y + 1))
                {
                    Link(map, x, y, 4);
                }
            }
        }
    }

    /// <summary>
    /// Marks every tile of the path as road (bit 0), dropping street and dirt class, and links
    /// the tiles along it.
    /// </summary>
    public static void LayRoad(Map map, Tile[] path)
    {
        foreach (var tile in path)
        {
            var i = map.Index(tile.X, tile.Y);
            // Other bits, such as the power line bit, are kept.
            var flags = map.Network[i] | (byte)NetworkFlags.Road;
            map.Network[i] = (byte)(flags & ~(byte)(NetworkFlags.Street | NetworkFlags.Dirt));
        }
        Paths.Cover(map, path);
        // Linking runs after marking because the second pass of LinkPath only links to neighbors
        // that are already road.
        LinkPath(map, path);
    }

    /// <summary>
    /// True when this tile's existing kind is not higher, so a path over it lays the given kind.
    /// Tiles of higher kind keep their own bit and are only linked.
    /// </summary>
    public static bool LaysLesser(Map map, int i, NetworkFlags kind) => !IsRoad(map, i) || (kind == NetworkFlags.Street && IsDirt(map, i));

    /// <summary>
    /// Marks every tile of the path with the given kind (street or dirt) where the existing kind
    /// is not higher, and links the tiles along it. Higher-kind tiles keep their own bit and are
    /// only linked.
    /// </summary>
    public static void LayLesser(Map map, Tile[] path, NetworkFlags kind)
    {
        foreach (var tile in path)
        {
            var i = map.Index(tile.X, tile.Y);
            // A street path over dirt upgrades it, while plain road tiles, and a dirt path over
            // street, keep their kind and are only linked.
            if (!LaysLesser(map, i, kind))
                continue;
            // Clearing every kind bit first leaves the tile with Road plus exactly the new kind.
            var flags = map.Network[i] & ~(byte)Kinds;
            map.Network[i] = (byte)(flags | (byte)NetworkFlags.Road | (byte)kind);
        }
        Paths.Cover(map, path);
        LinkPath(map, path);
    }

    /// <summary>
    /// Marks every tile of the path as power line (bit 1).
    /// </summary>
    public static void LayPowerLine(Map map, Tile[] path)
    {
        foreach (var tile in path)
        {
            var i = map.Index(tile.X, tile.Y);
            // Power lines change no road bits and make no links.
            map.Network[i] |= (byte)NetworkFlags.PowerLine;
        }
    }

    /// <summary>
    /// Links consecutive tiles of an already-marked path.
    /// </summary>
    public static void LinkPath(Map map, Tile[] path)
    {
        // Consecutive tiles must be distinct 8-neighbors. An empty or one-tile path links nothing
        // here.
        for (var n = 1; n < path.Length; n++)
        {
            var from = path[n - 1];
            int dir = Direction(path[n].X - from.X, path[n].Y - from.Y);
            Link(map, from.X, from.Y, dir);
        }
        // Link each plain road tile of the path to its plain road neighbors orthogonally,
        // unless a slope already decides that link.
        foreach (var tile in path)
        {
            // This pass must follow the one above, because IsDiagonalOnly reads the links just
            // made. A tile the path reaches only diagonally therefore gets no orthogonal links.
            if (IsDiagonalOnly(map, tile.X, tile.Y) || Rails.IsTrack(map, tile.X, tile.Y) || Bridges.IsDeck(map, tile.X, tile.Y))
            {
                continue;
            }
            // Stepping by 2 visits north, east, south and west only.
            for (var dir = 0; dir < Directions; dir += 2)
            {
                var ax = tile.X + Dx[dir];
                var ay = tile.Y + Dy[dir];
                if (IsRoad(map, ax, ay) && !IsDiagonalOnly(map, ax, ay)
                    && !Rails.IsTrack(map, ax, ay) && !Bridges.IsDeck(map, ax, ay)
                    && !Linked(map, tile.X, tile.Y, dir) && !Slopes.RoadLink(map, tile.X, tile.Y, dir).HasValue)
                {
                    Link(map, tile.X, tile.Y, dir);
                }
            }
        }
    }
}
