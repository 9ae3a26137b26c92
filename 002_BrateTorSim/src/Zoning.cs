namespace BrateTor.Sim;

/// <summary>
/// Works out which way zoned tiles face their roads. A drag is scored along each of its axes by
/// the roads it fronts, and each tile is then pointed at the nearer road of the chosen axis.
/// </summary>
public static class Zoning
{
    /// <summary>
    /// The limit is in tiles for orthogonal facings and in half diagonal steps for diagonal ones,
    /// so 12 reaches 6 whole diagonal steps.
    /// </summary>
    const int SearchLimit = 12;
    /// <summary>
    /// Across is the side that wins ties when planning; the two facings of an axis are opposite.
    /// </summary>
    static readonly (ZoneAim Aim, Facing Across, Facing Square)[] RectAxes =
    [
        (ZoneAim.NorthSouth, Facing.South, Facing.North),
        (ZoneAim.EastWest, Facing.East, Facing.West),
    ];
    static readonly (ZoneAim Aim, Facing Across, Facing Square)[] DiamondAxes =
    [
        (ZoneAim.NorthEastSouthWest, Facing.NorthEast, Facing.SouthWest),
        (ZoneAim.SouthEastNorthWest, Facing.SouthEast, Facing.NorthWest),
    ];

    /// <summary>
    /// Orthogonal facings before diagonal ones: at equal cost the earlier facing wins.
    /// </summary>
    static readonly Facing[] NearestOrder =
        [Facing.South, Facing.East, Facing.North, Facing.West, Facing.NorthEast, Facing.SouthEast, Facing.SouthWest, Facing.NorthWest];
    /// <summary>The single-side aim of a facing.</summary>
    public static ZoneAim AimOf(Facing facing) => facing switch
    {
        Facing.North => ZoneAim.North,
        Facing.East => ZoneAim.East,
        Facing.South => ZoneAim.South,
        Facing.West => ZoneAim.West,
        Facing.NorthEast => ZoneAim.NorthEast,
        Facing.SouthEast => ZoneAim.SouthEast,
        Facing.SouthWest => ZoneAim.SouthWest,
        _ => ZoneAim.NorthWest,
    };

    /// <summary>Whether an aim applies to a drag of this shape: rectangles take the orthogonal aims,
    /// diamonds the diagonal ones, and both take <see cref="ZoneAim.Best"/>.</summary>
    public static bool Fits(ZoneAim aim, bool diamond) =>
        aim == ZoneAim.Best
        || (diamond
            ? aim is ZoneAim.NorthEastSouthWest or ZoneAim.SouthEastNorthWest or ZoneAim.NorthEast or ZoneAim.SouthEast or ZoneAim.SouthWest or ZoneAim.NorthWest
            : aim is ZoneAim.NorthSouth or ZoneAim.EastWest or ZoneAim.North or ZoneAim.East or ZoneAim.South or ZoneAim.West);

    /// <summary>Whether lots of this zone are limited in width.</summary>
    public static bool LimitsWidth(Zone zone) => zone is Zone.Housing or Zone.Retail;

    /// <summary>Road kinds a zone prefers to face, most preferred first; kinds not listed rank 0.</summary>
    public static FrontKind[] Tastes(Zone zone, Density density) => (zone, density) switch
    {
        (Zone.Housing, not Density.Single) => [FrontKind.Street, FrontKind.Walkway],
        (Zone.Retail, _) => [FrontKind.Road, FrontKind.Street, FrontKind.Walkway],
        _ => [],
    };

    static bool[]? WalkwaysFor(Map map, Zone zone) => Walkways.Allows(zone) ? Walkways.Served(map) : null;

    /// <summary>
    /// y grows southward, so North is -1; a diagonal step moves one tile on each axis.
    /// </summary>
    public static (int Dx, int Dy) Step(Facing facing) => facing switch
    {
        Facing.North => (0, -1),
        Facing.East => (1, 0),
        Facing.South => (0, 1),
        Facing.West => (-1, 0),
        Facing.NorthEast => (1, -1),
        Facing.SouthEast => (1, 1),
        Facing.SouthWest => (-1, 1),
        _ => (-1, -1),
    };

    /// <summary>
    /// Steps from a tile in a facing to the first road, or served walkway, within
    /// <paramref name="limit"/>; -1 if there is none.
    /// </summary>
    public static int RoadDistance(Map map, int x, int y, Facing facing, int limit, bool[]? walkways = null)
    {
        for (int d = 1; d <= limit; d++)
            if (RoadRank(map, x, y, facing, d, [], walkways) >= 0)
                return d;
        return -1;
    }

    static int RoadRank(Map map, int x, int y, Facing facing, int d, FrontKind[] tastes, bool[]? walkways)
    {
        var (dx, dy) = Step(facing);

        // This relies on the enum order: every orthogonal facing sorts before NorthEast, and the
        // diagonals come after it. Walkways count only for orthogonal facings.
        if (facing < Facing.NorthEast)
        {
            int tx = x + d * dx, ty = y + d * dy;
            if (Roads.IsStraightRoad(map, tx, ty)) return Rank(map, tx, ty, tastes);
            // InBounds guards the walkways index, since tx, ty can step off the map.
            return walkways != null && map.InBounds(tx, ty) && walkways[map.Index(tx, ty)] ? Rank(FrontKind.Walkway, tastes) : -1;
        }

        // A diagonal road faced this way runs across the facing: the step with its y turned.
        int wdx = dx, wdy = -dy;
        // d counts half diagonal steps, and half is the number of whole diagonal steps taken. For
        // d = 3 facing NorthEast, half = 1, so the tiles tried are (x+2, y-1) and (x+1, y-2).
        int half = d / 2, mx = x + half * dx, my = y + half * dy;

        // Even steps land on the tile straight along the diagonal...
        if (d % 2 == 0)
            return Roads.IsDiagonalRoad(map, mx, my, wdx, wdy) ? Rank(map, mx, my, tastes) : -1;

        // ...odd steps on either of the two tiles beside it, the better one counting.
        int best = -1;
        if (Roads.IsDiagonalRoad(map, mx + dx, my, wdx, wdy)) best = Rank(map, mx + dx, my, tastes);
        if (Roads.IsDiagonalRoad(map, mx, my + dy, wdx, wdy)) best = System.Math.Max(best, Rank(map, mx, my + dy, tastes));
        return best;
    }

    static int Rank(Map map, int x, int y, FrontKind[] tastes)
    {
        int i = map.Index(x, y);
        // Any road that is neither street nor dirt ranks as Road.
        var kind = Roads.IsStreet(map, i) ? FrontKind.Street : Roads.IsDirt(map, i) ? FrontKind.Dirt : FrontKind.Road;
        return Rank(kind, tastes);
    }

    static int Rank(FrontKind kind, FrontKind[] tastes)
    {
        int i = System.Array.IndexOf(tastes, kind);
        // Ranks count down from tastes.Length. With three tastes the first ranks 3 and the third
        // 1, and an unlisted kind ranks 0. No road is -1, kept apart from 0 so that any road still
        // counts as found.
        return i < 0 ? 0 : tastes.Length - i;
    }

    public static bool AtFront(int x, int y, Facing facing, System.Func<int, int, bool> same)
    {
        var (dx, dy) = Step(facing);
        // A diagonal tile is at the front when neither orthogonal neighbour toward the diagonal is
        // the same. The diagonal tile itself is not checked.
        return facing < Facing.NorthEast ? !same(x + dx, y + dy) : !same(x + dx, y) && !same(x, y + dy);
    }

    /// <summary>
    /// Whether this tile is on the front edge of its zoned block: no tile of the same zone,
    /// density and facing lies ahead of it in its facing.
    /// </summary>
    public static bool AtFront(Map map, int i)
    {
        // Tiles are stored row by row, with Width tiles per row.
        int x = i % map.Width, y = i / map.Width;
        return AtFront(x, y, (Facing)map.ZoneFacing[i], (nx, ny) =>
        {
            // Off-map neighbours count as different, so tiles on the map edge are at the front.
            if (!map.InBounds(nx, ny)) return false;
            int o = map.Index(nx, ny);
            return map.Zone[o] == map.Zone[i] && map.Density[o] == map.Density[i] && map.ZoneFacing[o] == map.ZoneFacing[i];
        });
    }

    /// <summary>
    /// Scores each axis of a rectangle by the roads its tiles front, best first, followed by the
    /// single sides of axes that have roads on both sides.
    /// </summary>
    public static List<ZoneChoice> Choices(Map map, Rect rect, Zone zone, Density density) =>
        Choices(map, Tiles(map, rect), RectAxes, Tastes(zone, density), WalkwaysFor(map, zone), false,
            rect.W >= rect.H ? [Facing.South, Facing.West, Facing.North, Facing.East] : [Facing.East, Facing.South, Facing.West, Facing.North]);

    /// <summary>
    /// The same for a diamond, along its diagonal axes.
    /// </summary>
    public static List<ZoneChoice> Choices(Map map, Diamond area, Zone zone, Density density) =>
        Choices(map, area.Tiles(map).ToList(), DiamondAxes, Tastes(zone, density), (bool[]?)null, true,
            area.U1 - area.U0 >= area.V1 - area.V0 ? [Facing.SouthWest, Facing.NorthWest, Facing.NorthEast, Facing.SouthEast] : [Facing.SouthEast, Facing.SouthWest, Facing.NorthWest, Facing.NorthEast]);

    /// <summary>
    /// Combines rectangle and diamond choices: those with frontage, best first, or all of them
    /// when none has any.
    /// </summary>
    public static List<ZoneChoice> Merge(List<ZoneChoice> rect, List<ZoneChoice> diamond)
    {
        var all = new List<ZoneChoice>(rect.Count + diamond.Count);
        all.AddRange(rect.Where(c => c.Frontage > 0));
        all.AddRange(diamond.Where(c => c.Frontage > 0));
        // With no frontage anywhere, both open-side lists are kept in their own order, rectangle
        // first. The sort is stable, so equal choices keep rectangle before diamond.
        return all.Count == 0 ? [.. rect, .. diamond] : [.. Best(all)];
    }

    static IEnumerable<ZoneChoice> Best(IEnumerable<ZoneChoice> choices) =>
        choices.OrderByDescending(c => c.Best).ThenByDescending(c => c.Good).ThenByDescending(c => c.Frontage);

    /// <summary>
    /// Moves a single side ahead of its whole axis where zoning that side alone would zone more
    /// tiles, as counted by <paramref name="zoned"/>.
    /// </summary>
    public static List<ZoneChoice> SidesFirst(List<ZoneChoice> choices, Func<ZoneChoice, int> zoned)
    {
        var result = new List<ZoneChoice>(choices);
        // The loop runs over the input while reordering a copy, so the list being enumerated never
        // changes.
        foreach (var split in choices)
        {
            var axes = split.Diamond ? DiamondAxes : RectAxes;
            // Only whole axes are split; single sides and open facings give k < 0.
            int k = Array.FindIndex(axes, a => a.Aim == split.Aim);
            if (k < 0) continue;
            var across = result.Where(c => c.Diamond == split.Diamond && (c.Aim == AimOf(axes[k].Across) || c.Aim == AimOf(axes[k].Square))).ToList();
            // An axis has single-side entries only when it fronts roads on both sides.
            if (across.Count == 0) continue;
            int before = zoned(split);
            // Ties keep the earlier side. across is non-empty here, and Aggregate would throw on
            // an empty list.
            var (side, grown) = across.Select(s => (Sub: s, Grown: zoned(s))).Aggregate((a, b) => b.Grown > a.Grown ? b : a);
            if (grown <= before) continue;
            result.Remove(side);
            // The side is removed first, so IndexOf finds the axis's current place and the side
            // lands just before it.
            result.Insert(result.IndexOf(split), side);
        }
        return result;
    }

    /// <summary>
    /// The choices, with single sides moved ahead where they would zone more tiles of the
    /// given lot shapes.
    /// </summary>
    public static List<ZoneChoice> Choices(Map map, Rect rect, Zone zone, Density density, IEnumerable<LotShape> shapes) =>
        SidesFirst(Choices(map, rect, zone, density), c => Plan(map, rect, c.Aim, zone, density, shapes, trim: true).Count);

    /// <summary>
    /// Choices never yields Best as an aim, so these Plan calls do not turn back into the Best
    /// lookup.
    /// </summary>
    public static List<ZoneChoice> Choices(Map map, Diamond area, Zone zone, Density density, IEnumerable<LotShape> shapes) =>
        SidesFirst(Choices(map, area, zone, density), c => Plan(map, area, c.Aim, zone, density, shapes, trim: true).Count);

    /// <summary>
    /// The tiles a drag would zone at <paramref name="aim"/>, each with the facing it takes;
    /// <see cref="ZoneAim.Best"/> takes the first of the choices.
    /// </summary>
    /// <remarks><paramref name="trim"/> drops tiles that could be zoned but would not grow into
    /// lots of <paramref name="shapes"/>, where the chosen aim fronts a road.</remarks>
    public static List<(Tile Tile, Facing Facing)> Plan(Map map, Rect rect, ZoneAim aim, Zone zone, Density density,
        IEnumerable<LotShape> shapes, bool trim = true) =>
        Plan(map, Tiles(map, rect), Choices(map, rect, zone, density), RectAxes, zone, density,
            aim == ZoneAim.Best ? Choices(map, rect, zone, density, shapes)[0].Aim : aim,
            shapes, trim, (t, f) => f switch
            {
                Facing.North => t.Y - rect.Y + 1,
                Facing.South => rect.Y + rect.H - t.Y,
                Facing.West => t.X - rect.X + 1,
                _ => rect.X + rect.W - t.X,
            });

    /// <summary>
    /// Here toEdge counts half diagonal steps, because each half step moves x - y or x + y by one.
    /// As with the rectangle, the search can reach one line past the drag.
    /// </summary>
    public static List<(Tile Tile, Facing Facing)> Plan(Map map, Diamond area, ZoneAim aim, Zone zone, Density density,
        IEnumerable<LotShape> shapes, bool trim = true) =>
        Plan(map, area.Tiles(map).ToList(), Choices(map, area, zone, density), DiamondAxes, zone, density,
            aim == ZoneAim.Best ? Choices(map, area, zone, density, shapes)[0].Aim : aim,
            shapes, trim, (t, f) => f switch
            {
                Facing.NorthEast => area.V1 - (t.X - t.Y) + 1,
                Facing.SouthWest => t.X - t.Y - area.V0 + 1,
                Facing.SouthEast => area.U1 - (t.X + t.Y) + 1,
                _ => t.X + t.Y - area.U0 + 1,
            });

    static List<Tile> Tiles(Map map, Rect rect)
    {
        var tiles = new List<Tile>();
        // The long casts keep Y + H and X + W from overflowing int. The range is clipped to the
        // map, so a drag wholly off it yields no tiles.
        for (int y = System.Math.Max(rect.Y, 0); y < System.Math.Min((long)rect.Y + rect.H, map.Height); y++)
            for (int x = System.Math.Max(rect.X, 0); x < System.Math.Min((long)rect.X + rect.W, map.Width); x++)
                tiles.Add(new Tile(x, y));
        return tiles;
    }

    static ZoneChoice Frontage(Map map, List<Tile> tiles, Facing facing, FrontKind[] tastes, bool[]? walkways, bool diamond)
    {
        int frontage = 0, best = 0, good = 0;
        foreach (var t in tiles)
        {
            // Tiles that can't be zoned at all don't count.
            if (Validation.ZoneTile(map, map.Index(t.X, t.Y), Zone.Housing) == TileCheck.Blocked) continue;
            // Only a road at distance 1 counts as frontage. On a diagonal that means one of the
            // two orthogonal neighbours toward it.
            int rank = RoadRank(map, t.X, t.Y, facing, 1, tastes, walkways);
            if (rank < 0) continue;
            frontage++;
            // rank > 0 matters when tastes is empty: tastes.Length is then 0, and without it every
            // road would count as best.
            if (rank > 0 && rank == tastes.Length) best++;
            else if (rank > 0 && rank == tastes.Length - 1) good++;
        }
        return new ZoneChoice(diamond, AimOf(facing), frontage, best, good);
    }

    static bool Beats(ZoneChoice a, ZoneChoice b) => (a.Best, a.Good, a.Frontage).CompareTo((b.Best, b.Good, b.Frontage)) > 0;

    static List<ZoneChoice> Choices(Map map, List<Tile> tiles, (ZoneAim, Facing, Facing)[] axes, FrontKind[] tastes, bool[]? walkways, bool diamond, Facing[] open)
    {
        var choices = new List<ZoneChoice>();
        var split = new List<ZoneChoice>();
        foreach (var (aim, facing, square) in axes)
        {
            var across = Frontage(map, tiles, facing, tastes, walkways, diamond);
            var other = Frontage(map, tiles, square, tastes, walkways, diamond);
            // An axis scores the sum of both its sides.
            if (across.Frontage + other.Frontage > 0)
                choices.Add(new(diamond, aim, across.Frontage + other.Frontage, across.Best + other.Best, across.Good + other.Good));
            if (across.Frontage > 0 && other.Frontage > 0)
            {
                split.Add(across);
                split.Add(other);
            }
        }
        // No road fronts any axis, so every open side is offered with zero frontage, ordered by
        // the drag's shape.
        if (choices.Count == 0) return [.. open.Select(f => new ZoneChoice(diamond, AimOf(f), 0, 0, 0))];

        // Whole axes first, then the single sides of axes fronting roads on both sides.
        var keep = new List<ZoneChoice>(Best(choices));
        // Split sides are ranked among themselves and always follow every whole axis.
        keep.AddRange(Best(split));
        return keep;
    }

    /// <summary>
    /// Points each tile at the nearer road of the chosen axis, or at the axis side with the better
    /// frontage when it reaches neither; an aim that is a single side points every tile that way.
    /// </summary>
    static List<(Tile Tile, Facing Facing)> Plan(Map map, List<Tile> tiles, List<ZoneChoice> choices,
        (ZoneAim, Facing, Facing)[] axes, Zone zone, Density density, ZoneAim aim,
        IEnumerable<LotShape> shapes, bool trim, Func<Tile, Facing, int> toEdge)
    {
        var tastes = Tastes(zone, density);
        // Walkways serve rectangle drags only; diamond choices are scored without them as well.
        var walkways = ReferenceEquals(axes, RectAxes) ? WalkwaysFor(map, zone) : null;
        // Choices is never empty: with no frontage it holds the four open sides.
        if (aim == ZoneAim.Best) aim = choices[0].Aim;
        var chosen = aim;
        // A single side enters choices with frontage only as a split entry. So a single side is
        // trimmed only when its axis fronts roads on both sides.
        bool atRoad = trim && choices.Exists(c => c.Aim == chosen && c.Frontage > 0);

        var placed = new List<(Tile Tile, Facing Facing)>(tiles.Count);
        foreach (var (a, across, square) in axes)
        {
            if (a != aim) continue;
            // Tiles that reach neither road take the side with the better frontage, compared by
            // best, then good, then total, with across winning a tie. The diamond flag only marks
            // the result and does not change the counts.
            var fallback = Beats(Frontage(map, tiles, square, tastes, walkways, false), Frontage(map, tiles, across, tastes, walkways, false)) ? square : across;
            foreach (var t in tiles)
            {
                // toEdge counts from the tile to one line past the drag's edge. With rect.Y = 10,
                // H = 5 and t.Y = 12, North gives 3 and tries rows 11, 10 and 9. A road farther
                // out than that line is never seen.
                int a2 = RoadDistance(map, t.X, t.Y, across, System.Math.Min(SearchLimit, toEdge(t, across)), walkways);
                int s2 = RoadDistance(map, t.X, t.Y, square, System.Math.Min(SearchLimit, toEdge(t, square)), walkways);
                // Equal distances go to the better rank, and across wins a tie. Otherwise across
                // wins when square finds nothing or across is strictly nearer. a2 > 0 keeps two
                // misses out of the tie branch, since they take the fallback below.
                bool front = a2 == s2 && a2 > 0 ? RoadRank(map, t.X, t.Y, across, a2, tastes, walkways) >= RoadRank(map, t.X, t.Y, square, s2, tastes, walkways)
                    : s2 < 0 || a2 > 0 && a2 < s2;

                placed.Add((t, a2 < 0 && s2 < 0 ? fallback : front ? across : square));
            }
            // Only the axis matching aim runs, so returning here skips the single-side path below.
            return Growable(map, placed, atRoad, zone, density, shapes);
        }

        // An aim that is neither an axis of this shape nor a single side reaches FacingOf and
        // throws.
        var facing = FacingOf(aim); foreach (var t in tiles) placed.Add((t, facing));
        return Growable(map, placed, atRoad, zone, density, shapes);
    }

    /// <summary>
    /// Drops planned tiles that could be zoned but would not grow into lots of
    /// <paramref name="shapes"/>; without <paramref name="atRoad"/> the plan stays as it is.
    /// </summary>
    static List<(Tile Tile, Facing Facing)> Growable(Map map, List<(Tile Tile, Facing Facing)> plan,
        bool atRoad, Zone zone, Density density, IEnumerable<LotShape> shapes)
    {
        if (!atRoad) return plan;
        Func<Tile, Facing, bool> zonable = (t, f) =>
        {
            int i = map.Index(t.X, t.Y);
            var ok = Validation.ZonePlanTile(map, i, zone, density, f);
            // A tile counts when it passes and keeps no lot, or when it is skipped and has no lot.
            return ok == TileCheck.Ok && !Validation.KeepsLot(map, i, zone)
                || ok == TileCheck.Skip && map.Lot[i] == 0;
        };
        var growable = RoadAccessPass.Growable(map, zone, density, shapes, plan, zonable);
        // Only tiles the zonable test accepts can be dropped; the rest stay. The plan is changed
        // in place.
        plan.RemoveAll(p => zonable(p.Tile, p.Facing) && !growable.Contains(p.Tile));
        return plan;
    }

    /// <summary>The facing of a single-side aim.</summary>
    static Facing FacingOf(ZoneAim aim) => aim switch
    {
        ZoneAim.North => Facing.North,
        ZoneAim.East => Facing.East,
        ZoneAim.South => Facing.South,
        ZoneAim.West => Facing.West,
        ZoneAim.NorthEast => Facing.NorthEast,
        ZoneAim.SouthEast => Facing.SouthEast,
        ZoneAim.SouthWest => Facing.SouthWest,
        ZoneAim.NorthWest => Facing.NorthWest,
        _ => throw new System.ArgumentOutOfRangeException(nameof(aim)),
    };

    /// <summary>
    /// Points every zoned tile at its nearest road, then every lot's tiles at the lot's facing.
    /// </summary>
    public static void PointAll(Map map, LotTable lots)
    {
        // Served walkways are worked out once for the whole map.
        var walkways = Walkways.Served(map);
        for (int i = 0; i < map.TileCount; i++)
        {
            // Tiles with zone 0 are skipped and keep their facing.
            if (map.Zone[i] == 0) continue;
            int x = i % map.Width, y = i / map.Width;

            var best = Facing.South;
            double bestD = double.MaxValue;
            foreach (var f in NearestOrder)
            {
                int d = RoadDistance(map, x, y, f, SearchLimit, Walkways.Allows((Zone)map.Zone[i]) ? walkways : null);
                double cost = f < Facing.NorthEast ? d : d * 0.7071; // diagonal distances count half diagonal steps
                // A miss gives -1, which d > 0 skips. Strict < lets the earlier facing keep a tie.
                // An orthogonal road at 2 costs 2, which beats a diagonal one at 3, costing about
                // 2.12. A tile with no road within the limit keeps South.
                if (d > 0 && cost < bestD) { best = f; bestD = cost; }
            }
            map.ZoneFacing[i] = (byte)best;
        }

        // This runs after the nearest-road pass, so tiles in a lot take the lot's facing instead.
        foreach (var lot in lots.All)
            foreach (var tile in lot.Tiles())
                map.ZoneFacing[map.Index(tile.X, tile.Y)] = (byte)lot.Facing;
    }
}
