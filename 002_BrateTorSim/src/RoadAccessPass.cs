namespace BrateTor.Sim;

/// <summary>
/// What a tile holds in the <see cref="Map.RoadAccess"/> layer. Any value above None means the
/// tile faces a road; a higher value is better access.
/// </summary>
public enum RoadAccess : byte
{
    /// <summary>No road in front, nor a walkway leading to one.</summary>
    None = 0,
    /// <summary>Faces a road whose network does not lead out to the border.</summary>
    CutOff = 1,
    /// <summary>Faces a road that leads out to the border.</summary>
    Reached = 2,
}

/// <summary>
/// Road access: which lots and zoned tiles front a road, and whether that road leads out of
/// town. A lot fronts a road when a straight road (a diagonal one, for a rotated lot) runs
/// along its facing side, or, where its zone walks, when a walkway in front leads to a road.
/// A zoned tile not yet built on has access when a lot of its zone's shapes could grow over it
/// and front a road.
/// </summary>
public static class RoadAccessPass
{
    /// <summary>Writes every tile's <see cref="RoadAccess"/>: a lot's tiles all take the lot's,
    /// a free zoned tile the best its possible lots would have, every other tile None.</summary>
    public static void Run(Map map, LotTable lots, Tuning t)
    {
        var outward = LeadingOut(map);
        var access = new byte[map.TileCount];
        foreach (var lot in lots.All)
        {
            var value = (byte)Value(FrontRoads(map, lot.Zone, lot.Placement), outward);
            foreach (var tile in lot.Tiles())
                if (map.InBounds(tile.X, tile.Y)) access[map.Index(tile.X, tile.Y)] = value;
        }
        for (int i = 0; i < map.TileCount; i++)
        {
            var zone = (Zone)map.Zone[i];
            var density = (Density)map.Density[i];
            if (map.Lot[i] != 0 || !zone.IsPainted() || !Densities.Valid(zone, density)) continue;
            var facing = (Facing)map.ZoneFacing[i];
            access[i] = (byte)Best(map, zone, facing, Densities.Shapes(zone, density, t), i % map.Width, i / map.Width,
                tile => Free(map, zone, density, facing, tile), outward);
        }
        // Written through the indexer, so only the tiles that changed raise the dirty bit.
        for (int i = 0; i < access.Length; i++) map.RoadAccess[i] = access[i];
    }

    /// <summary>Whether a lot fronts a road itself (a walkway does not count here).</summary>
    public static bool FacesRoad(Map map, Lot lot) => FacesRoad(map, lot.Placement);

    /// <summary>Whether a road runs along the placement's facing side: a straight road beside a
    /// straight placement, a diagonal road along a rotated one's front row.</summary>
    public static bool FacesRoad(Map map, LotPlacement p) => Faced(map, p).Any();

    /// <summary>Whether a lot of this zone here would front a road, itself or by a walkway.</summary>
    public static bool Faces(Map map, Zone zone, LotPlacement p) => FrontRoads(map, zone, p).Any();

    /// <summary>Whether the lot has road access as the last run found it.</summary>
    public static bool HasAccess(Map map, Lot lot) => map.RoadAccess[map.Index(lot.X, lot.Y)] != 0;

    /// <summary>
    /// Whether planting <paramref name="p"/> would strand a tile behind it: a free tile of the
    /// same zone, density and facing that some lot of <paramref name="shapes"/> could grow over
    /// and front a road with, and none could once <paramref name="p"/> stands.
    /// </summary>
    public static bool Strands(Map map, Zone zone, Density density, LotShape[] shapes, LotPlacement p)
    {
        var taken = new HashSet<Tile>(p.Tiles());
        foreach (var tile in Behind(p))
        {
            if (!Free(map, zone, density, p.Facing, tile)) continue;
            bool Open(Tile t) => Free(map, zone, density, p.Facing, t);
            if (Best(map, zone, p.Facing, shapes, tile.X, tile.Y, Open, null) == RoadAccess.None) continue;
            if (Best(map, zone, p.Facing, shapes, tile.X, tile.Y, t => !taken.Contains(t) && Open(t), null) == RoadAccess.None)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The planned tiles that would grow: those some lot of <paramref name="shapes"/> could
    /// cover and front a road with, built of planned tiles of the same facing that
    /// <paramref name="zonable"/> accepts, and of free tiles already zoned alike.
    /// </summary>
    public static ISet<Tile> Growable(Map map, Zone zone, Density density, IEnumerable<LotShape> shapes,
        List<(Tile Tile, Facing Facing)> plan, Func<Tile, Facing, bool> zonable)
    {
        var all = shapes as LotShape[] ?? shapes.ToArray();
        var planned = new Dictionary<Tile, Facing>();
        foreach (var (tile, facing) in plan) planned[tile] = facing;
        var growable = new HashSet<Tile>();
        foreach (var (tile, facing) in plan)
        {
            if (growable.Contains(tile)) continue;
            bool Fits(Tile t) => planned.TryGetValue(t, out var f)
                ? f == facing && zonable(t, f)
                : Free(map, zone, density, facing, t);
            foreach (var p in Covering(zone, facing, all, tile.X, tile.Y))
            {
                if (!p.Tiles().All(Fits) || !Faces(map, zone, p)) continue;
                growable.UnionWith(p.Tiles());
                break;
            }
        }
        return growable;
    }

    /// <summary>Per tile, whether it is a road whose network reaches a road export point.</summary>
    public static bool[] LeadingOut(Map map)
    {
        var starts = map.ExportPoints.Where(e => e.IsRoad && map.InBounds(e.X, e.Y)).Select(e => map.Index(e.X, e.Y));
        var reached = Plants.ReachedFrom(map, starts);
        for (int i = 0; i < reached.Length; i++) reached[i] &= Roads.IsRoad(map, i);
        return reached;
    }

    /// <summary>The road tiles a lot is reached from: those it faces, else the road its front
    /// walkway leads to; none without either.</summary>
    private static List<int> FrontRoads(Map map, Zone zone, LotPlacement p)
    {
        var roads = Faced(map, p).ToList();
        if (roads.Count == 0 && Walkways.CurbOf(map, zone, p) is { } curb) roads.Add(curb.Road);
        return roads;
    }

    private static IEnumerable<int> Faced(Map map, LotPlacement p)
    {
        if (p.IsDiagonal)
        {
            var (ax, ay) = p.AlongRoad();
            foreach (var t in p.FrontRow())
                if (Roads.IsDiagonalRoad(map, t.X, t.Y, ax, ay)) yield return map.Index(t.X, t.Y);
            yield break;
        }
        foreach (var t in Sectors.Front(p))
            if (Roads.IsStraightRoad(map, t.X, t.Y)) yield return map.Index(t.X, t.Y);
    }

    private static RoadAccess Value(List<int> roads, bool[] outward) =>
        roads.Count == 0 ? RoadAccess.None : roads.Exists(r => outward[r]) ? RoadAccess.Reached : RoadAccess.CutOff;

    /// <summary>
    /// The best access a lot covering (x, y) could have, over the placements whose tiles all
    /// fit; without <paramref name="outward"/>, CutOff as soon as any would front a road.
    /// </summary>
    private static RoadAccess Best(Map map, Zone zone, Facing facing, LotShape[] shapes, int x, int y,
        Func<Tile, bool> fits, bool[]? outward)
    {
        var best = RoadAccess.None;
        foreach (var p in Covering(zone, facing, shapes, x, y))
        {
            if (!p.Tiles().All(fits)) continue;
            var roads = FrontRoads(map, zone, p);
            if (roads.Count == 0) continue;
            if (outward is null) return RoadAccess.CutOff;
            var value = Value(roads, outward);
            if (value == RoadAccess.Reached) return value;
            best = value;
        }
        return best;
    }

    /// <summary>A free tile of this zone, density and facing.</summary>
    private static bool Free(Map map, Zone zone, Density density, Facing facing, Tile tile)
    {
        if (!map.InBounds(tile.X, tile.Y)) return false;
        int i = map.Index(tile.X, tile.Y);
        return map.Zone[i] == (byte)zone && map.Density[i] == (byte)density
            && map.ZoneFacing[i] == (byte)facing && map.Lot[i] == 0;
    }

    /// <summary>
    /// The placements of <paramref name="shapes"/> that cover (x, y) facing this way, as growth
    /// tries them: a rotated facing's own placements, or a straight one's, turned round too
    /// where the zone does not limit width.
    /// </summary>
    private static IEnumerable<LotPlacement> Covering(Zone zone, Facing facing, LotShape[] shapes, int x, int y)
    {
        foreach (var shape in shapes)
        {
            if ((byte)facing >= 4)
            {
                for (int r = 0; r < shape.H; r++)
                    for (int j = 0; j < shape.W; j++)
                        yield return LotPlacement.Covering(x, y, r, j, shape.W, shape.H, facing);
                continue;
            }
            bool vertical = facing is Facing.North or Facing.South;
            int w = vertical ? shape.W : shape.H, h = vertical ? shape.H : shape.W;
            foreach (var p in Anchors(x, y, w, h, facing)) yield return p;
            if (shape.W != shape.H && !Zoning.LimitsWidth(zone))
                foreach (var p in Anchors(x, y, h, w, facing)) yield return p;
        }
    }

    /// <summary>Every w x h placement whose rectangle covers (x, y).</summary>
    private static IEnumerable<LotPlacement> Anchors(int x, int y, int w, int h, Facing facing)
    {
        for (int y0 = y - h + 1; y0 <= y; y0++)
            for (int x0 = x - w + 1; x0 <= x; x0++)
                yield return new LotPlacement(x0, y0, w, h, facing);
    }

    /// <summary>The row just behind a placement, on the side away from its road.</summary>
    private static IEnumerable<Tile> Behind(LotPlacement p)
    {
        if (p.IsDiagonal)
        {
            var (x0, y0) = p.RowStart(p.H);
            var (dx, dy) = p.AlongRoad();
            for (int j = 0; j < p.W; j++) yield return new Tile(x0 + j * dx, y0 + j * dy);
            yield break;
        }
        switch (p.Facing)
        {
            case Facing.South: for (int x = p.X; x < p.X + p.W; x++) yield return new Tile(x, p.Y - 1); break;
            case Facing.North: for (int x = p.X; x < p.X + p.W; x++) yield return new Tile(x, p.Y + p.H); break;
            case Facing.East: for (int y = p.Y; y < p.Y + p.H; y++) yield return new Tile(p.X - 1, y); break;
            default: for (int y = p.Y; y < p.Y + p.H; y++) yield return new Tile(p.X + p.W, y); break;
        }
    }
}
