using System;
using System.Collections.Generic;

namespace BrateTor.Sim;

/// <summary>0=N, 1=E, 2=S, 3=W: the four sides of the map, and of a map's own record.</summary>
public static class Borders
{
    /// <summary>
    /// The order is clockwise, which Opposite relies on: East (1) gives (1 + 2) % 4 = 3, West. It
    /// also indexes MapBorder.Edges.
    /// </summary>
    public const int North = 0, East = 1, South = 2, West = 3;

    /// <summary>The side across the map from this one.</summary>
    public static int Opposite(int edge) => (edge + 2) % 4;

    /// <summary>The Facing a Car taking this edge is travelling: to head north you enter at the south gate.</summary>
    public static Facing InFrom(int edge) => edge switch
    {
        North => Facing.South,
        East => Facing.West,
        South => Facing.North,
        _ => Facing.East,
    };

    /// <summary>The tile on an edge at the gate <c>at</c> along it.</summary>
    public static Tile EdgeTile(Map map, int edge, int at) => edge switch
    {
        North => new Tile(at, 0), East => new Tile(map.Width - 1, at),
        South => new Tile(at, map.Height - 1), _ => new Tile(0, at),
    };

    /// <summary>The edge a tile on the map's outermost row lies on, and its position along that edge.</summary>
    public static bool EdgeOf(Map map, int x, int y, out int edge, out int at)
    {
        edge = 0; at = 0;
        var border = map.Border;
        if (border == null || !map.InBounds(x, y)) return false;

        // Tiles within the band of two sides at once belong to no edge.
        var border0 = border.Band;
        // Positions within Band of either end of a side are corner band. With Band 2 and Width 10,
        // x from 2 to 7 counts as along X.
        var alongX = x >= border0 && x < map.Width - border0;
        var alongY = y >= border0 && y < map.Height - border0;
        if (y == 0 && alongX) { edge = North; at = x; return true; }
        if (x == map.Width - 1 && alongY) { edge = East; at = y; return true; }
        if (y == map.Height - 1 && alongX) { edge = South; at = x; return true; }
        if (x == 0 && alongY) { edge = West; at = y; return true; }
        return false;
    }

    /// <summary>The gate a tile in a map's own band stands on: the outermost tile of its edge. Null off the band or in a corner.</summary>
    public static Tile? SpotAt(Map map, int x, int y)
    {
        var border = map.Border;
        if (border == null || !map.InBounds(x, y) || !map.InBand(x, y)) return null;
        var border0 = border.Band;
        var alongX = x >= border0 && x < map.Width - border0;
        var alongY = y >= border0 && y < map.Height - border0;
        // Both false is a corner where two bands overlap. Both true gives no single edge to
        // project onto. Either way there is no gate.
        if (alongX == alongY) return null;
        // Snaps the tile to its edge's outermost row or column, keeping its position along the
        // edge.
        return alongX ? new Tile(x, y < border0 ? 0 : map.Height - 1) : new Tile(x < border0 ? 0 : map.Width - 1, y);
    }

    /// <summary>The point of <c>map</c>'s export at this <c>edge</c>: crossing if the side has a neighbour, highway out
    /// to the wider world otherwise, in the given <paramref name="mode"/>.</summary>
    public static ExportPoint PointAt(Map map, int edge, int at, ExportMode mode = ExportMode.Road)
    {
        // The caller must ensure the map has a border; the null-forgiving operator checks nothing.
        var border = map.Border!;
        var tile = EdgeTile(map, edge, at);
        return new ExportPoint(border.Edges[edge].Neighbor ? ExportKind.Crossing : ExportKind.Highway,
            tile.X, tile.Y, InFrom(edge), border.Band) { Mode = mode };
    }

    /// <summary>The point of the export record at these exact tile coords, any mode, or null.</summary>
    public static ExportPoint? ExportAt(Map map, int x, int y)
    {
        foreach (var p in map.ExportPoints) if (p.X == x && p.Y == y) return p;
        return null;
    }

    /// <summary>Every point of the record standing on this <c>edge</c>, each with the gate it holds there.</summary>
    public static IEnumerable<(ExportPoint P, int At)> OnEdge(Map map, int edge)
    {
        foreach (var p in map.ExportPoints)
            if (EdgeOf(map, p.X, p.Y, out var e, out var at) && e == edge) yield return (p, at);
    }

    /// <summary>Whether a new crossing may stand on this <c>edge</c> at this gate: the gate is one of the edge's spots, it
    /// sits at least <c>Tuning.CrossingGap</c> from every point already open on that edge, and its stub is empty land.</summary>
    public static bool CanOpen(Map map, int edge, int at, Tuning tuning)
    {
        var border = map.Border;
        // BinarySearch needs Spots in ascending order, which For builds by scanning positions
        // upward.
        if (border == null || Array.BinarySearch(border.Edges[edge].Spots, at) < 0) return false;
        foreach (var (_, o) in OnEdge(map, edge))
            if (Math.Abs(o - at) < Math.Max(1, tuning.CrossingGap)) return false;
        foreach (var s in PointAt(map, edge, at).Stub())
            if (!Validation.IsEmptyLand(map, map.Index(s.X, s.Y))) return false;
        return true;
    }

    /// <summary>The gates a planned path would open for its own band tiles, or null where one cannot be opened.</summary>
    public static List<ExportPoint> StubsFor(Map map, Tile[] path, ExportMode mode, Tuning tuning)
    {
        // A map without a border has no band, so a path needs no gates.
        if (map.Border == null) return new List<ExportPoint>();

        var stubs = new List<ExportPoint>();
        for (var i = 0; i < path.Length; i++)
        {
            var t = path[i];
            // Tiles outside the band, and stub tiles of points already open, need no new gate.
            if (!map.InBounds(t.X, t.Y) || !map.InBand(t.X, t.Y) || map.IsStub(t.X, t.Y)) continue;
            // A band tile in a corner has no gate, so the whole path is refused.
            if (SpotAt(map, t.X, t.Y) is not Tile g) return null!;
            EdgeOf(map, g.X, g.Y, out var edge, out var at);
            var p = PointAt(map, edge, at, mode);
            // The path must step through the band along the gate's entry axis, on both sides of
            // this tile. && binds tighter than ||.
            if (i > 0 && !Along(path[i - 1], t, p.In) || i + 1 < path.Length && !Along(t, path[i + 1], p.In))
                return null!;
            // Several band tiles can share a gate: the first opens it, the rest use it.
            if (stubs.Exists(q => q.X == p.X && q.Y == p.Y)) continue;
            if (!CanOpen(map, edge, at, tuning)) return null!;
            // CanOpen only sees the map's record, so gates opened earlier by this same path are
            // held to the gap here.
            foreach (var q in stubs)
                if (EdgeOf(map, q.X, q.Y, out var e, out var o) && e == edge && Math.Abs(o - at) < Math.Max(1, tuning.CrossingGap))
                    return null!;
            stubs.Add(p);
        }
        return stubs;
    }

    /// <summary>Whether <paramref name="b"/> is one step from <paramref name="a"/> along the axis of <paramref name="way"/>.</summary>
    static bool Along(Tile a, Tile b, Facing way)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var cross = way == Facing.North || way == Facing.South;
        return cross ? dx == 0 && Math.Abs(dy) == 1 : dy == 0 && Math.Abs(dx) == 1;
    }

    /// <summary>The off-map value of the export point on this tile at this mode, by the side it enters from, or <b>-1</b>
    /// when the record holds none.</summary>
    public static int OffMap(Map map, int x, int y, ExportMode mode)
    {
        // Mode must match as well as the coords, and the first match in record order wins.
        foreach (var p in map.ExportPoints)
            if (p.X == x && p.Y == y && p.Mode == mode)
                return p.In == Facing.South ? 0
                    : p.In == Facing.West ? 2
                    : p.In == Facing.North ? 4 : 6;
        return -1;
    }

    /// <summary>Which points of the export record have a stub tile in this rect.</summary>
    public static List<ExportPoint> StubsIn(Map map, Rect rect)
    {
        if (map.Border == null) return new List<ExportPoint>();
        var stubs = new List<ExportPoint>();
        foreach (var p in map.ExportPoints)
            foreach (var t in p.Stub())
                if (rect.Contains(t.X, t.Y)) { stubs.Add(p); break; }
        return stubs;
    }

    /// <summary>The border a map would carry: band, and the spots each side keeps. A side with a neighbour keeps only the
    /// spots clear on both maps; a side without one (<paramref name="neighbors"/> null there) keeps those clear on this map.</summary>
    public static MapBorder For(Map map, Map?[] neighbors, int band)
    {
        // The band is at least 1, so Clear always checks the outermost tile.
        band = Math.Max(1, band);
        var edges = new BorderEdge[4];
        for (var edge = 0; edge < 4; edge++)
        {
            var extent = edge == North || edge == South ? map.Width : map.Height;
            var spots = new List<int>();
            // Skips the corner bands, and keeps spots ascending. With Width 10 and band 2, the
            // spots are 2 to 7.
            for (var at = band; at < extent - band; at++)
                if (Clear(map, edge, at, band) && (neighbors[edge] is not Map n || Clear(n, Opposite(edge), at, band)))
                    spots.Add(at);
            // The Neighbor flag is set even when no spot survives on that side.
            edges[edge] = new BorderEdge(neighbors[edge] is not null, spots.ToArray());
        }
        return new MapBorder(band, edges);
    }

    /// <summary>A gate this map could fit at: every band tile inward from its outermost tile is level land, and empty
    /// unless an export already stands at the gate.</summary>
    static bool Clear(Map map, int edge, int at, int band)
    {
        var outer = EdgeTile(map, edge, at);
        var existing = ExportAt(map, outer.X, outer.Y);    // an own export may already stand on the gate
        // Walks band tiles starting at the outer tile, stepping by the Facing a car entering at
        // this edge travels.
        var (dx, dy) = Zoning.Step(InFrom(edge));

        for (var step = 0; step < band; step++)
        {
            var x = outer.X + dx * step;
            var y = outer.Y + dy * step;
            if (!map.InBounds(x, y) || map.Terrain[map.Index(x, y)] != (byte)Terrain.Land || Slopes.Of(map, x, y) != TileSlope.Flat) return false;
            // An export already at the gate waives the emptiness test, so its own stub does not
            // strip the gate when the border is rebuilt.
            if (existing == null && !Validation.IsEmptyLand(map, map.Index(x, y))) return false;
        }
        return true;
    }
}
