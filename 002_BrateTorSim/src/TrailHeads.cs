/*
 * Works out where a trailhead building meets its road and its trails, whether it can be placed or
 * is active, and which trail tiles it serves. Tiles picks the footprint corner lying furthest
 * along the facing as the front and the opposite one as the back. Road is one step past the front
 * corner, and TrailSpots sit around the back corner. Served floods from those spots through linked
 * trail tiles, and ServedField and Hikers sum that over every trailhead building.
 */
namespace BrateTor.Sim;

/// <summary>
/// The trailhead's pedestrian network. A trailhead's faced side meets its road; its back corner
/// meets a trail, and the trails linked from there are what it serves.
/// </summary>
public static class TrailHeads
{
    public static bool IsTrailHead(Building b) => b.Kind == BuildingKind.TrailHead;

    public static (Tile Road, Tile Trail) Tiles(int x, int y, int w, int h, Facing facing)
    {
        var (dx, dy) = Zoning.Step(facing);
        var a = new Tile(x, y);
        var b = new Tile(x + w - 1, y + h - 1);
        // The dot product of the facing step with a minus b is positive only when a lies further
        // along the facing. Example: step (1,0) and w=3 give -2, so b is the front. A zero result,
        // as for a one-tile footprint, also makes b the front.
        bool aFront = dx * (a.X - b.X) + dy * (a.Y - b.Y) > 0;
        return aFront ? (a, b) : (b, a);
    }

    public static Tile Road(int x, int y, int w, int h, Facing facing)
    {
        var (dx, dy) = Zoning.Step(facing);
        var (frontCorner, _) = Tiles(x, y, w, h, facing);
        return new Tile(frontCorner.X + dx, frontCorner.Y + dy);
    }

    public static Tile[] TrailSpots(int x, int y, int w, int h, Facing facing)
    {
        var (dx, dy) = Zoning.Step(facing);
        var (_, backCorner) = Tiles(x, y, w, h, facing);
        // The spots are the tile straight behind the back corner and its two side neighbours,
        // which use the step rotated either way. Example: step (0,1) and back corner (4,2) give
        // (4,1), (5,2) and (3,2).
        return
        [
            new(backCorner.X - dx, backCorner.Y - dy),
            new(backCorner.X + dy, backCorner.Y - dx),
            new(backCorner.X - dy, backCorner.Y + dx),
        ];
    }

    public static RejectReason? Fault(Map map, int x, int y, int w, int h, Facing facing)
    {
        // Facings above 3 are rejected before Zoning.Step ever sees them.
        if ((byte)facing > 3) return RejectReason.Invalid;
        // Every footprint tile must be flat, and the first sloped one ends the check.
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if (Slopes.Of(map, xx, yy) != TileSlope.Flat) return RejectReason.Sloped;
        return HasRoad(map, x, y, w, h, facing) ? null : RejectReason.NoRoad;
    }

    public static bool Active(Map map, Building b) =>
        HasRoad(map, b.X, b.Y, b.W, b.H, b.Facing) &&
        TrailSpots(b.X, b.Y, b.W, b.H, b.Facing).Any(t => IsTrail(map, t.X, t.Y));

    public static bool HasRoad(Map map, Building b) =>
        HasRoad(map, b.X, b.Y, b.W, b.H, b.Facing);

    private static bool HasRoad(Map map, int x, int y, int w, int h, Facing facing)
    {
        var road = Road(x, y, w, h, facing);
        return Roads.IsRoad(map, road.X, road.Y);
    }

    private static bool IsTrail(Map map, int x, int y) =>
        map.InBounds(x, y) && Paths.IsTrail(map, map.Index(x, y));

    /// <summary>The trail tiles a trailhead's network reaches, in the order they are found.</summary>
    public static List<int> Served(Map map, Building b)
    {
        var served = new List<int>();
        // Without both the road and at least one adjacent trail, nothing is served.
        if (!Active(map, b)) return served;
        var seen = new HashSet<int>();
        var pending = new Queue<Tile>();
        foreach (var t in TrailSpots(b.X, b.Y, b.W, b.H, b.Facing))
            if (IsTrail(map, t.X, t.Y) && seen.Add(map.Index(t.X, t.Y))) pending.Enqueue(t);
        while (pending.Count > 0)
        {
            var t = pending.Dequeue();
            served.Add(map.Index(t.X, t.Y));
            for (int m = 0; m < 8; m++)
            {
                // A neighbour is followed only if the link in that direction exists and the
                // neighbour is itself an in-bounds trail.
                if (!Paths.Linked(map, t.X, t.Y, m)) continue;
                int nx = t.X + Roads.Dx[m], ny = t.Y + Roads.Dy[m];
                if (!IsTrail(map, nx, ny) || !seen.Add(map.Index(nx, ny))) continue;
                pending.Enqueue(new Tile(nx, ny));
            }
        }
        return served;
    }

    /// <summary>Whether each tile is served, for tile inspection and overlays.</summary>
    public static bool[] ServedField(Map map, BuildingTable buildings)
    {
        var served = new bool[map.TileCount];
        foreach (var b in buildings.All)
            if (IsTrailHead(b))
                foreach (int i in Served(map, b)) served[i] = true;
        return served;
    }

    /// <summary>Hikers each tile feels from the trailheads that serve it.</summary>
    public static double[] Hikers(Map map, BuildingTable buildings, Tuning tuning)
    {
        var hikers = new double[map.TileCount];
        // A zero or negative setting leaves every tile at zero.
        if (tuning.TrailheadHikers <= 0) return hikers;
        foreach (var b in buildings.All)
            if (IsTrailHead(b))
                foreach (int i in Served(map, b)) hikers[i] += tuning.TrailheadHikers;
        return hikers;
    }
}
