namespace BrateTor.Sim;

/// <summary>
/// Verdicts on commands. Pure: map, tuning and funds in; verdict and cost
/// out. Nothing here changes the map or spends money.
/// </summary>
public static class Validation
{
    /// <summary>Mayor's tax range, both ends inclusive.</summary>
    public const int MaxTaxRate = 20;

    /// <summary>City-name cap in characters, after trimming.</summary>
    public const int MaxCityName = 24;

    // Each command is checked against this map and this tuning.
    public static Verdict Validate(Command command, Map map, long funds, Tuning tuning, IReadOnlyCollection<string>? read = null) =>
        command switch
        {
            ZoneCmd c => ValidateZone(c, map, funds, tuning, read),
            ZoneDiamondCmd c => ValidateZoneDiamond(c, map, funds, tuning, read),
            DezoneCmd c => ValidateRect(c.Rect, map) ?? Verdict.Accept(0),
            RoadCmd c => WayOut(c.Path, map, ExportMode.Road, tuning, out var stubs)
                is { } fault ? fault
                : ValidatePath(c.Path, map, funds,
                    (m, i) => Roads.IsStreet(m, i) ? Math.Max(0, tuning.RoadCost - tuning.StreetCost)
                        : Roads.IsDirt(m, i) ? Math.Max(0, tuning.RoadCost - tuning.DirtCost) : tuning.RoadCost,
                    OrStub(RoadTile, stubs), tuning: tuning),
            StreetCmd c => LesserRoad(c.Path, map, tuning) is { } fault ? fault
                : ValidatePath(c.Path, map, funds,
                    (m, i) => Roads.IsDirt(m, i) ? Math.Max(0, tuning.StreetCost - tuning.DirtCost) : tuning.StreetCost, StreetTile,
                    tuning: tuning),
            DirtRoadCmd c => LesserRoad(c.Path, map, tuning) is { } fault ? fault
                : ValidatePath(c.Path, map, funds, (_, _) => tuning.DirtCost, DirtTile, tuning: tuning),
            TrailCmd c => ValidateFootPath(c.Path, map, funds, tuning, walkway: false),
            WalkwayCmd c => ValidateFootPath(c.Path, map, funds, tuning, walkway: true),
            PowerLineCmd c => ValidatePath(c.Path, map, funds, (_, _) => tuning.LineCost, LineTile,
                diagonal: false, road: false),
            RailCmd c => WayOut(c.Path, map, ExportMode.Rail, tuning, out var stubs)
                is { } fault ? fault : ValidateRail(c.Path, map, funds, tuning, stubs),
            PlaceCmd c => ValidatePlace(c, map, funds, tuning),
            PlaceSiteCmd c => ValidatePlaceSite(c, map, funds, tuning),
            SiteZoneCmd c => ValidateSiteZone(c, map, funds, tuning),
            BulldozeCmd c => ValidateBulldoze(c, map),
            SetTaxRateCmd c => c.Zone.IsPainted() && c.Rate is >= 0 and <= MaxTaxRate
                ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid),
            NameCityCmd c => IsCityName(c.Name) ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid),
            ReadMailCmd c => Milestones.Letters.Contains(c.Id) || NewsLetter.IndexOf(c.Id) >= 0
                ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid), // only ids play produces
            TutorialMailCmd c => Milestones.TutorialLetters.Contains(c.Id)
                ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid), // only the closed set
            DevSendMailCmd c => Milestones.Letters.Contains(c.Id) ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid),
            DevSendNewsCmd c => Enum.IsDefined(c.Kind) && c.Values?.Length == NewsLetter.ValueCount(c.Kind)
                ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid),
            DevStartFireCmd c => map.InBounds(c.X, c.Y) ? Verdict.Accept(0) : Verdict.Reject(RejectReason.OutOfBounds),
            DevStopFiresCmd => Verdict.Accept(0),
            OpenCrossingCmd c => ValidateOpenCrossing(c, map, tuning),
            CloseCrossingCmd c => Borders.EdgeOf(map, c.X, c.Y, out _, out _)
                && Borders.ExportAt(map, c.X, c.Y) is not null
                    ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Invalid),
            TerraformCmd c => Terraform.Validate(c, map, funds, tuning),
            PlantTreesCmd c => ValidatePlantTrees(c, map, funds, tuning),
            ClearTreesCmd c => ValidateTrees(c.Tiles, map, i => Forest.ClearTile(map, i), 0, funds),
            _ => Verdict.Reject(RejectReason.Invalid),
        };

    /// <summary>City-name shape check shared by the command and the pill.</summary>
    public static bool IsCityName(string? name) =>
        name?.Trim().Length is >= 1 and <= MaxCityName;

    /// <summary>
    /// Claims, site zones and the band are not checked here; PlaceTile adds those.
    /// </summary>
    public static bool IsEmptyLand(Map map, int i) =>
        map.Terrain[i] == (byte)Terrain.Land && map.Zone[i] == 0 && map.Network[i] == 0 && map.Rail[i] == 0 && !Paths.IsPath(map, i) && map.Building[i] == 0;

    /// <summary>
    /// Stakeable ground for a new station: empty land that no claim or site
    /// zone holds and that sits outside the enclosure band.
    /// </summary>
    public static bool PlaceTile(Map map, int i) =>
        IsEmptyLand(map, i) && map.Claim[i] == 0 && map.SiteZone[i] == 0 && !map.InBand(i);

    /// <summary>
    /// A tile zone paint may claim: open land with no road, track, path,
    /// building, station zone, claim or site zone, outside the enclosure band.
    /// Already zoned with the same class and density is a skip, so drags
    /// don't repaint or charge the overlap.
    /// </summary>
    public static TileCheck ZoneTile(Map map, int i, Zone zone, Density density = Density.None)
    {
        // Only the road flag is tested, so a power line does not stop zoning. A station platform
        // blocks; a zone does not, which allows repainting.
        bool empty = map.Terrain[i] == 0 && !HasFlag(map, i, NetworkFlags.Road) && !Rails.IsTrack(map, i) && !Paths.IsPath(map, i)
            && map.Building[i] == 0 && !Stations.IsPlatform(map, i) && map.Claim[i] == 0 && map.SiteZone[i] == 0;
        // Blocked wins over skip: a tile that is not empty, or lies in the band, never counts as
        // an unchanged repaint.
        if (!empty || map.InBand(i)) return TileCheck.Blocked;
        // A different density on the same class is Ok, so it is repainted and charged again.
        return map.Zone[i] == (byte)zone && map.Density[i] == (byte)density ? TileCheck.Skip : TileCheck.Ok;
    }

    /// <summary>Painted density as a <see cref="Density"/>, or null when the pair is invalid (no silent coerce).</summary>
    public static Density? DensityOf(ZoneCmd c) => DensityOf(c.Zone, c.Density);
    public static Density? DensityOf(ZoneDiamondCmd c) => DensityOf(c.Zone, c.Density);
    public static Density? DensityOf(Command c) => c switch { ZoneCmd z => DensityOf(z), ZoneDiamondCmd d => DensityOf(d), _ => null };

    /// <summary>Density validity shared by paint-time and upgrade-time checks.</summary>
    public static Density? DensityOf(Zone zone, Density density)
    {
        // Zones with densities read None as Single. Zones without them accept only None, and any
        // invalid pair gives null.
        if (Densities.Has(zone)) return density == Density.None ? Density.Single
            : Densities.Valid(zone, density) ? density : null;
        return density == Density.None ? Density.None : null;
    }

    /// <summary>
    /// Road paint: a street or dirt road already there is upgraded and
    /// charged; an existing road is a skip.
    /// </summary>
    public static TileCheck RoadTile(Map map, int i)
    {
        var pave = NetworkTile(map, i, NetworkFlags.Road);
        // NetworkTile reports any road-flagged tile as a skip. A street or dirt road is turned
        // back to Ok so the upgrade is charged at the cost difference, for example RoadCost 10
        // minus StreetCost 6 gives 4.
        return pave == TileCheck.Skip && (Roads.IsStreet(map, i) || Roads.IsDirt(map, i)) ? TileCheck.Ok : pave;
    }

    /// <summary>Paving a street over a dirt road is a real upgrade (charged); no downgrade.</summary>
    public static TileCheck StreetTile(Map map, int i)
    {
        var pave = NetworkTile(map, i, NetworkFlags.Road);
        // Only dirt is upgraded. A street or full road stays a skip, so a street paint never
        // downgrades.
        return pave == TileCheck.Skip && Roads.IsDirt(map, i) ? TileCheck.Ok : pave;
    }

    /// <summary>
    /// Any road-flagged tile is a skip, so dirt never replaces a street or a road.
    /// </summary>
    public static TileCheck DirtTile(Map map, int i) => NetworkTile(map, i, NetworkFlags.Road);

    /// <summary>Power-line paint: never on a track or a bridge deck.</summary>
    public static TileCheck LineTile(Map map, int i) =>
        Rails.IsTrack(map, i) || Bridges.IsDeck(map, i) ? TileCheck.Blocked : NetworkTile(map, i, NetworkFlags.PowerLine);

    /// <summary>
    /// Rail paint: track already laid is a skip; a deck without track,
    /// built or zoned ground, paths, power lines and the enclosure band block.
    /// </summary>
    public static TileCheck RailTile(Map map, int i)
    {
        // Decks are handled first: track already on a deck is a skip, and a bare deck blocks. The
        // ground rules below apply only off decks.
        if (Bridges.IsDeck(map, i)) return Rails.IsTrack(map, i) ? TileCheck.Skip : TileCheck.Blocked;
        // Power lines block rail here, just as LineTile blocks lines on track.
        if (map.Terrain[i] != 0 || map.Zone[i] != 0 || map.Building[i] != 0 || Paths.IsPath(map, i)
            || HasFlag(map, i, NetworkFlags.PowerLine)) return TileCheck.Blocked;
        // Laid track is a skip before the band is checked, so a path may run over existing track
        // inside the band.
        if (Rails.IsTrack(map, i)) return TileCheck.Skip;
        return map.InBand(i) ? TileCheck.Blocked : TileCheck.Ok;
    }

    // Shared network paint check: land, or a bridge deck without track; no
    // zone and no building. A tile already carrying the flag is a skip; the
    // enclosure band blocks.
    private static TileCheck NetworkTile(Map map, int i, NetworkFlags flag)
    {
        // && binds tighter than ||, so this blocks non-land that is not a deck, a deck that
        // already has track, and any zoned or built tile.
        if (map.Terrain[i] != (byte)Terrain.Land && !Bridges.IsDeck(map, i) || Bridges.IsDeck(map, i) && Rails.IsTrack(map, i)
            || map.Zone[i] != 0 || map.Building[i] != 0) return TileCheck.Blocked;
        // The skip test comes before the band test, so a tile in the band that already has the
        // flag is a free skip, not a block.
        if (HasFlag(map, i, flag)) return TileCheck.Skip;
        return map.InBand(i) ? TileCheck.Blocked : TileCheck.Ok;
    }

    /// <summary>
    /// The part of the rect that lies on the map; null when none does.
    /// </summary>
    public static Rect? Clip(Rect rect, Map map)
    {
        // The far edges are computed in long so X + W cannot overflow. For example, X = -2 and W =
        // 5 on a width of 10 clip to X 0, W 3.
        int x0 = Math.Max(rect.X, 0), y0 = Math.Max(rect.Y, 0);
        long x1 = Math.Min((long)rect.X + rect.W, map.Width), y1 = Math.Min((long)rect.Y + rect.H, map.Height);
        // A zero or negative extent, or a rect wholly off the map, yields null.
        if (x1 <= x0 || y1 <= y0) return null;
        return new Rect(x0, y0, (int)(x1 - x0), (int)(y1 - y0));
    }

    /// <summary>
    /// Long sums keep huge widths from wrapping. Callers reject W or H below 1 before this.
    /// </summary>
    public static bool Contains(Map map, Rect rect) =>
        rect.X >= 0 && rect.Y >= 0 && rect.X + (long)rect.W <= map.Width && rect.Y + (long)rect.H <= map.Height;

    private static Verdict ValidateZone(ZoneCmd c, Map map, long funds, Tuning tuning, IReadOnlyCollection<string>? read)
    {
        // Paint-time density check, against the tuning this map runs on.
        if (!c.Zone.IsPainted() || DensityOf(c) is not { } density
            || !Densities.Unlocked(c.Zone, density, read, tuning) || !Zoning.Fits(c.Aim, false))
            return Verdict.Reject(RejectReason.Invalid);
        // Shape and density are checked before bounds, so a command that is both malformed and off
        // the map reports Invalid.
        if (ValidateRect(c.Rect, map) is { } fault) return fault;
        return ChargeZone(Zoning.Plan(map, c.Rect, c.Aim, c.Zone, density,
            tuning.ShapesFor(c.Zone, density), trim: true), c.Zone, density, map, funds, tuning);
    }

    // Diamond paint goes through the same Zoning.Plan and the same charge as the rect.
    private static Verdict ValidateZoneDiamond(ZoneDiamondCmd c, Map map, long funds, Tuning tuning, IReadOnlyCollection<string>? read)
    {
        if (!c.Zone.IsPainted() || DensityOf(c) is not { } density
            || !Densities.Unlocked(c.Zone, density, read, tuning) || !Zoning.Fits(c.Aim, true))
            return Verdict.Reject(RejectReason.Invalid);
        // Inverted diamond bounds are rejected before any tiles are listed.
        if (c.Area.U0 > c.Area.U1 || c.Area.V0 > c.Area.V1)
            return Verdict.Reject(RejectReason.Invalid);
        // A diamond with no tile on the map is out of bounds.
        if (!c.Area.Tiles(map).Any()) return Verdict.Reject(RejectReason.OutOfBounds);
        return ChargeZone(Zoning.Plan(map, c.Area, c.Aim, c.Zone, density,
            tuning.ShapesFor(c.Zone, density), trim: true), c.Zone, density, map, funds, tuning);
    }

    public static TileCheck ZonePlanTile(Map map, int i, Zone zone, Density density, Facing facing)
    {
        var tile = ZoneTile(map, i, zone, density);
        // An unchanged tile outside any lot that now faces another way is
        // still a change.
        return tile == TileCheck.Skip && map.Lot[i] == 0 && map.ZoneFacing[i] != (byte)facing ? TileCheck.Ok : tile;
    }

    /// <summary>Merge membership a zone command keeps on tile <paramref name="i"/> (the lot body under a re-raise).</summary>
    public static bool KeepsLot(Map map, int i, Zone zone) =>
        map.Lot[i] != 0 && RebuildPass.Rezones(zone) && map.Zone[i] == (byte)zone;

    /// <summary>
    /// Tiles a zone command charges for: every plan tile it newly paints,
    /// and, where the tile belongs to a kept lot, every tile of that lot once.
    /// </summary>
    public static List<int> ZonedBy(Map map, List<(Tile, Facing)> plan, Zone zone, Density density)
    {
        var zoned = new List<int>();
        // Each kept lot is added only once, even when several plan tiles lie on it, and its whole
        // body is charged, including tiles outside the plan.
        var lots = new HashSet<ushort>();
        foreach (var (tile, _) in plan)
        {
            int i = map.Index(tile.X, tile.Y);
            if (ZoneTile(map, i, zone, density) != TileCheck.Ok) continue;
            if (!KeepsLot(map, i, zone)) zoned.Add(i);
            else if (lots.Add(map.Lot[i])) zoned.AddRange(LotTable.TilesOn(map, i));
        }
        return zoned;
    }

    private static Verdict ChargeZone(List<(Tile, Facing)> plan, Zone zone, Density density, Map map, long funds, Tuning tuning)
    {
        int charged = ZonedBy(map, plan, zone, density).Count;
        // Tiles whose only change is their facing are not Ok under ZoneTile, so they add nothing
        // to the charge but still keep the command from being an empty no-op.
        var anyOk = plan.Any(p => ZoneTile(map, map.Index(p.Item1.X, p.Item1.Y), zone, density) != TileCheck.Ok
            && ZonePlanTile(map, map.Index(p.Item1.X, p.Item1.Y), zone, density, p.Item2) == TileCheck.Ok);
        if (charged == 0 && !anyOk) return Verdict.Reject(RejectReason.Blocked); // whole shape covered: empty no-op
        // The charge is painted tiles times the unit cost: 12 tiles at 5 each cost 60. A change of
        // facing alone is accepted at 0.
        return Charge(charged * Densities.ZoneCost(zone, density, tuning), funds);
    }

    /// <summary>
    /// Shape checks shared by every painted path: present, in bounds, each
    /// step to a neighbour, no tile twice, and no diagonal that crosses another.
    /// </summary>
    private static Verdict? PathFault(Tile[] path, Map map, bool diagonal)
    {
        // A null or empty path is Invalid before anything else is looked at.
        if (path is null || path.Length == 0) return Verdict.Reject(RejectReason.Invalid);
        foreach (var t in path)
            if (!map.InBounds(t.X, t.Y)) return Verdict.Reject(RejectReason.OutOfBounds);
        for (int step = 1; step < path.Length; step++)
        {
            // Two consecutive equal tiles give dx + dy == 0 and are rejected here as NotAdjacent;
            // only a tile repeated further along reaches the distinct check below.
            int dx = Math.Abs(path[step].X - path[step - 1].X), dy = Math.Abs(path[step].Y - path[step - 1].Y);
            if (dx + dy != 1 && !(diagonal && dx == 1 && dy == 1)) return Verdict.Reject(RejectReason.NotAdjacent);
        }
        // A tile repeated further along the path rejects it.
        if (path.Distinct().Count() != path.Length) return Verdict.Reject(RejectReason.Invalid);
        // CrossesLink runs only after the bounds and adjacency checks, so every diagonal it sees
        // is one tile wide.
        if (diagonal && CrossesLink(path, map)) return Verdict.Reject(RejectReason.Blocked);
        return null;
    }

    /// <summary>
    /// Network path placement. The path must pass the shared shape checks;
    /// the charge per tile is tileCost, plus bridge decks and any grading a
    /// bridge approach needs.
    /// </summary>
    private static Verdict ValidatePath(Tile[] path, Map map, long funds,
        Func<Map, int, long> tileCost, Func<Map, int, TileCheck> check, bool diagonal = true, bool road = true, Tuning? tuning = null)
    {
        if (PathFault(path, map, diagonal) is { } shape) return shape;
        // Only road paths look for bridges, so power lines never get decks. With no tuning the
        // span is not limited.
        var bridge = road ? Bridges.Find(map, path, tuning?.BridgeMax ?? int.MaxValue) : null;
        if (bridge?.Fault is { } span) return Verdict.Reject(span);
        long cost = 0;
        for (int step = 0; step < path.Length; step++)
        {
            int i = map.Index(path[step].X, path[step].Y);
            // OnDeck is indexed by step, in parallel with the path.
            bool deck = bridge?.OnDeck[step] == true;
            // Skip tiles add nothing. Only Ok tiles are charged.
            switch (deck ? Bridges.DeckTile(map, i) : check(map, i))
            {
                case TileCheck.Blocked:
                    return Verdict.Reject(RejectReason.Blocked);
                case TileCheck.Ok:
                    cost += tileCost(map, i) + (deck ? (tuning?.BridgeCost ?? 0) : 0);
                    break;
            }
        }
        // A bridge road that faults may still pass once its ground is graded.
        if (road && !Rails.RoadCrosses(map, path)) return Verdict.Reject(RejectReason.Blocked);
        if (bridge is not null && Bridges.RoadFault(map, path, bridge) is { } fault)
        {
            // Without tuning or a grading plan, the bridge fault stands as the reason.
            if (tuning is null || Grading.Plan(path, map, tuning, 0, null) is not { } grade) return Verdict.Reject(fault);
            if (grade.Blocks.Count > 0) return Verdict.Reject(RejectReason.Blocked);
            // After grading the bridge is found again with no span cap, so only slope faults are
            // left to reject.
            if (Grading.Graded(map, grade, () => Bridges.RoadFault(map, path, Bridges.Find(map, path, int.MaxValue))) is { } left)
                return Verdict.Reject(left);
            // Grading cost is levels times the terraform cost: 3 levels at 50 add 150.
            cost += grade.Levels * tuning.TerraformCost;
        }
        return Charge(cost, funds);
    }

    private static Verdict ValidateFootPath(Tile[] path, Map map, long funds, Tuning tuning, bool walkway)
    {
        // Foot paths always allow diagonals and never get bridges.
        if (PathFault(path, map, true) is { } shape) return shape;
        long cost = 0;
        for (int step = 0; step < path.Length; step++)
        {
            int i = map.Index(path[step].X, path[step].Y);
            switch (Paths.PathTile(map, i, walkway))
            {
                case TileCheck.Blocked:
                    return Verdict.Reject(RejectReason.Blocked);
                case TileCheck.Ok:
                    // A trail costs a flat rate. A walkway over a trail costs only the difference,
                    // floored at 0.
                    cost += !walkway ? tuning.TrailCost
                        : Paths.IsTrail(map, i) ? Math.Max(0, tuning.WalkwayCost - tuning.TrailCost) : tuning.WalkwayCost;
                    break;
            }
        }
        // Only walkways are held to slope rules. Trails never need grading.
        if (walkway && WalkwayFault(map, path) is { } fault)
        {
            if (Grading.Plan(path, map, tuning, 0, Paths.Built) is not { } grade) return Verdict.Reject(fault);
            if (grade.Blocks.Count > 0) return Verdict.Reject(RejectReason.Blocked);
            if (Grading.Graded(map, grade, () => WalkwayFault(map, path)) is { } left) return Verdict.Reject(left);
            cost += grade.Levels * tuning.TerraformCost;
        }
        return Charge(cost, funds);
    }

    /// <summary>
    /// The first slope fault along a walkway, by the road slope rules; null
    /// when there is none.
    /// </summary>
    public static RejectReason? WalkwayFault(Map map, Tile[] path) =>
        Slopes.RoadPath(map, path, null).FirstOrDefault(r => r is not null);

    /// <summary>
    /// A diagonal step crosses a rail diagonal, or the other diagonal of a
    /// square this path has already cut.
    /// </summary>
    public static bool CrossesLink(Tile[] path, Map map)
    {
        var links = new HashSet<(int X, int Y, bool Primary)>();
        for (int step = 1; step < path.Length; step++)
        {
            var (a, b) = (path[step - 1], path[step]);
            int dx = b.X - a.X, dy = b.Y - a.Y;
            if (dx == 0 || dy == 0) continue;
            if (Rails.Crosses(map, a.X, a.Y, Roads.Direction(dx, dy))) return true;
            int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            // The key is the square's lower corner plus which diagonal was cut, so stepping
            // (0,0)->(1,1) stores (0,0,true), and a later (1,0)->(0,1) has dx != dy, looks up
            // (0,0,true) and rejects the crossing.
            if (links.Contains((x, y, dx != dy))) return true;
            links.Add((x, y, dx == dy));
        }
        return false;
    }

    /// <summary>
    /// Rail laying: the path's tiles, each once. Blocked tiles reject the
    /// path; open tiles cost, already-laid track and export stubs are free
    /// skips.
    /// </summary>
    private static Verdict ValidateRail(Tile[] path, Map map, long funds, Tuning tuning, HashSet<int>? stubs = null)
    {
        if (PathFault(path, map, true) is { } shape) return shape;
        var bridge = Bridges.Find(map, path, tuning.BridgeMax);
        if (bridge.Fault is { } span) return Verdict.Reject(span);
        long cost = 0;
        for (int step = 0; step < path.Length; step++)
        {
            int i = map.Index(path[step].X, path[step].Y);
            bool deck = bridge.OnDeck[step];
            // Export stubs are checked first, so they are free skips even where a deck or a
            // blocked tile lies.
            var check = stubs is not null && stubs.Contains(i) ? TileCheck.Skip
                : deck ? Bridges.DeckTile(map, i) : RailTile(map, i);
            switch (check)
            {
                case TileCheck.Blocked:
                    return Verdict.Reject(RejectReason.Blocked);
                case TileCheck.Ok:
                    cost += tuning.RailCost + (deck ? tuning.BridgeCost : 0);
                    break;
            }
        }
        if (!Rails.TrackCrosses(map, path)) return Verdict.Reject(RejectReason.Blocked);
        // Turn radius first, then grade, each with its own reason.
        if (Rails.ShapeFault(map, path, tuning) is { } curve) return Verdict.Reject(curve);
        if (Rails.GradeFault(map, path, tuning) is { } grade)
        {
            // With no grading plan the grade fault stands. With a plan, any block rejects, and
            // leftover faults after grading reject with their own reason.
            if (RailGrading.Plan(path, map, tuning) is not { } plan) return Verdict.Reject(grade);
            if (plan.Blocks.Count > 0) return Verdict.Reject(RejectReason.Blocked);
            if (RailGrading.Fault(path, map, tuning, plan) is { } left) return Verdict.Reject(left);
            cost += plan.Levels * tuning.TerraformCost;
        }
        return Charge(cost, funds);
    }

    private static Verdict ValidatePlace(PlaceCmd c, Map map, long funds, Tuning tuning)
    {
        var spec = tuning.SpecFor(c.Kind);
        // Facings past West are rejected, which relies on West being the last valid facing in the
        // enum order.
        if (spec is null || c.Facing > Facing.West || !LookFits(c.Kind, c.Look)) return Verdict.Reject(RejectReason.Invalid);
        // The footprint depends on facing, so width and height may swap.
        var (width, height) = Stations.Size(spec, c.Facing);
        var rect = new Rect(c.X, c.Y, width, height);
        // Bounds come first so every tile indexed below is on the map.
        if (!Contains(map, rect)) return Verdict.Reject(RejectReason.OutOfBounds);
        for (int dy = c.Y; dy < c.Y + height; dy++)
            for (int dx = c.X; dx < c.X + width; dx++)
                if (!PlaceTile(map, map.Index(dx, dy))) return Verdict.Reject(RejectReason.Blocked);
        // A kind with a platform needs the platform to fit.
        if (Stations.HasPlatform(c.Kind) && !Stations.PlatformFits(map, c.X, c.Y, width, height, c.Facing))
            return Verdict.Reject(RejectReason.Blocked);
        if (c.Kind == BuildingKind.TrailHead && TrailHeads.Fault(map, c.X, c.Y, width, height, c.Facing) is { } fault)
            return Verdict.Reject(fault);
        return Charge(spec.Cost, funds);
    }

    /// <summary>
    /// Scenery variant range: 0 fits every kind; parks, museums and gardens
    /// also take variants 1 to 3. Public so the UI gate and the server agree.
    /// </summary>
    public static bool LookFits(BuildingKind kind, int look) => look == 0
        || look > 0 && look < ((kind == BuildingKind.Park || kind == BuildingKind.ParkMedium || kind == BuildingKind.ParkLarge || kind == BuildingKind.Museum || kind == BuildingKind.Garden) ? 4 : 0);

    private static Verdict ValidatePlaceSite(PlaceSiteCmd c, Map map, long funds, Tuning tuning)
    {
        if (!Enum.IsDefined(c.Kind) || c.Facing > Facing.West) return Verdict.Reject(RejectReason.Invalid);
        if (!Contains(map, new Rect(c.X, c.Y, tuning.SiteSize, tuning.SiteSize))) return Verdict.Reject(RejectReason.OutOfBounds);
        var sector = Sites.SectorOf(c.Kind);
        for (int dy = c.Y; dy < c.Y + tuning.SiteSize; dy++)
            for (int dx = c.X; dx < c.X + tuning.SiteSize; dx++)
                if (!SiteZones.FootprintTile(map, map.Index(dx, dy), sector)) return Verdict.Reject(RejectReason.Blocked);
        if (SiteZones.PlacePlan(map, c.Kind, c.X, c.Y, tuning) is not { } plan) return Verdict.Reject(RejectReason.Blocked);
        // Cost is the flat site fee plus each claimed tile: SiteCost 100 with 8 claims at 5 totals
        // 140.
        return Charge(tuning.SiteCost + plan.Claim.Count * tuning.ClaimCost, funds);
    }

    private static Verdict ValidateSiteZone(SiteZoneCmd c, Map map, long funds, Tuning tuning)
    {
        if (ValidateRect(c.Rect, map) is { } fault) return fault;
        var seed = c.Rect;
        // The start tile must lie inside the rect.
        if (!seed.Contains(c.Start.X, c.Start.Y)) return Verdict.Reject(RejectReason.Invalid);
        var plan = SiteZones.Plan(map, c.Rect, c.Start, c.Join, tuning);
        // A plan that covers no tile is an empty no-op and is rejected.
        return plan.Tiles.Count == 0 ? Verdict.Reject(RejectReason.Blocked) : Charge(plan.Cost, funds);
    }

    /// <summary>
    /// Border check for a road or rail path: rejects when the borders find no
    /// valid export spot for it; otherwise collects the export stub tiles,
    /// which the path runs over as free skips. A malformed path is left to
    /// the path checks.
    /// </summary>
    private static Verdict? WayOut(Tile[] path, Map map, ExportMode mode, Tuning tuning, out HashSet<int> stubs)
    {
        stubs = [];
        // A malformed path returns no fault here, so PathFault reports it with its own reason. The
        // out set is always assigned.
        if (path is null || path.Length == 0 || path.Any(t => !map.InBounds(t.X, t.Y))) return null;
        // No export spot rejects the path. An empty result means no stubs, and the path is checked
        // as usual.
        if (Borders.StubsFor(map, path, mode, tuning) is not { } points) return Verdict.Reject(RejectReason.NotASpot);
        foreach (var point in points) foreach (var tile in point.Stub()) stubs.Add(map.Index(tile.X, tile.Y));
        return null;
    }

    /// <summary>
    /// With no stubs the check passes through unchanged.
    /// </summary>
    private static Func<Map, int, TileCheck> OrStub(Func<Map, int, TileCheck> check, HashSet<int> stubs) =>
        stubs.Count == 0 ? check : (m, i) => stubs.Contains(i) ? TileCheck.Skip : check(m, i);

    /// <summary>Streets and dirt roads may not meet a border export: only full roads connect out.</summary>
    private static Verdict? LesserRoad(Tile[] path, Map map, Tuning tuning) =>
        path is not null && path.Length > 0 && path.All(t => map.InBounds(t.X, t.Y))
            && Borders.StubsFor(map, path, ExportMode.Road, tuning) is { Count: > 0 }
            ? Verdict.Reject(RejectReason.RoadsOnly) : null;

    /// <summary>
    /// A point off every border edge is Invalid. An edge point that cannot be opened is Blocked.
    /// </summary>
    private static Verdict ValidateOpenCrossing(OpenCrossingCmd c, Map map, Tuning tuning) =>
        Borders.EdgeOf(map, c.X, c.Y, out int edge, out int offset)
            ? Borders.CanOpen(map, edge, offset, tuning) ? Verdict.Accept(0) : Verdict.Reject(RejectReason.Blocked)
            : Verdict.Reject(RejectReason.Invalid);

    private static Verdict ValidateBulldoze(BulldozeCmd c, Map map)
    {
        // Bulldoze takes a rect that is only partly on the map, since the part off the map is
        // clipped. Other rect commands need full containment.
        if (c.Rect.W < 1 || c.Rect.H < 1) return Verdict.Reject(RejectReason.Invalid);
        return Clip(c.Rect, map) is null ? Verdict.Reject(RejectReason.OutOfBounds) : Verdict.Accept(0);
    }

    /// <summary>Rect existence and bounds, shared by every rect command.</summary>
    private static Verdict? ValidateRect(Rect rect, Map map)
    {
        // Shared guard: an extent below 1 is Invalid before bounds are checked.
        if (rect.W < 1 || rect.H < 1) return Verdict.Reject(RejectReason.Invalid);
        if (!Contains(map, rect)) return Verdict.Reject(RejectReason.OutOfBounds);
        return null;
    }

    private static Verdict ValidatePlantTrees(PlantTreesCmd c, Map map, long funds, Tuning tuning)
    {
        // A real species and a defined density, or nothing is planted.
        if (c.Species is <= Species.None or > Species.Mixed
            || !Enum.IsDefined(c.Density)) return Verdict.Reject(RejectReason.Invalid);
        // The density sets the per-tile tree cap passed to every planting check.
        byte cap = Forest.CapOf(c.Density, tuning);
        return ValidateTrees(c.Tiles, map,
            i => Forest.PlantTile(map, i, c.Species, cap), tuning.TreeCost, funds);
    }

    /// <summary>
    /// The forestry bill's shape, shared by planting and clearing: at
    /// least one tile; in bounds; no duplicates (a duplicate charges twice
    /// under any per-tile verdict); and at least one tile that would do
    /// something, so no accepted command changes nothing.
    /// </summary>
    private static Verdict ValidateTrees(Tile[] tiles, Map map, Func<int, TileCheck> check, long perTile, long funds)
    {
        if (tiles is null || tiles.Length == 0) return Verdict.Reject(RejectReason.Invalid);
        var seen = new HashSet<int>();
        int charged = 0;
        foreach (var t in tiles)
        {
            if (!map.InBounds(t.X, t.Y)) return Verdict.Reject(RejectReason.OutOfBounds);
            int i = map.Index(t.X, t.Y);
            // A repeated tile rejects the whole command rather than being charged twice.
            if (!seen.Add(i)) return Verdict.Reject(RejectReason.Invalid);
            if (check(i) == TileCheck.Ok) charged++;
        }
        // Every tile was a skip, so nothing would change.
        if (charged == 0) return Verdict.Reject(RejectReason.Blocked);
        return Charge(charged * perTile, funds);
    }

    /// <summary>
    /// Cost equal to funds passes. A rejection carries the cost so the shortfall can be reported.
    /// </summary>
    private static Verdict Charge(long cost, long funds) =>
        cost > funds ? Verdict.Reject(RejectReason.Insufficient, cost) : Verdict.Accept(cost);

    private static bool HasFlag(Map map, int i, NetworkFlags flag) => (map.Network[i] & (byte)flag) != 0;
}
