/*
 * Applies each kind of command to a fresh 32×32 town with ample funds and checks the result
 * through two helpers. Accept fails the test with the reason when a command is refused, and checks
 * that funds fell by exactly the reported cost; Reject checks the reason and that every map layer,
 * the funds and the name are byte-for-byte unchanged. The seven ways share one table of
 * constructor, tuning price and "is it laid" test, so one theory covers them all. Costs are
 * checked against tuning values times tile counts that the tests work out by hand.
 */
using Xunit;

namespace BrateTor.Sim.Tests;

/// <summary>Every kind of command applied to a town: accepted ones change it and charge their
/// cost, rejected ones say why and change nothing.</summary>
public sealed class CommandTests
{
    /// <summary>
    /// Map width and height; x or y equal to Side is one past the edge.
    /// </summary>
    private const int Side = 32;

    /// <summary>
    /// Each call builds a new town, so tests never share state; funds can be set to probe the
    /// exact-cost edge.
    /// </summary>
    private static City Town(long funds = 1_000_000) => new("Elm", Side, Side, 9) { Funds = funds };

    /// <summary>
    /// Both ends are inclusive: Row(10, 4, 9) is the six tiles x = 4..9 on y = 10.
    /// </summary>
    private static Tile[] Row(int y, int from, int to) =>
        Enumerable.Range(from, to - from + 1).Select(x => new Tile(x, y)).ToArray();

    /// <summary>
    /// Copies every layer to bytes so Reject can compare the whole map before and after.
    /// </summary>
    private static byte[][] Snapshot(City city) => city.Map.Layers.Select(l => l.ToBytes()).ToArray();

    /// <summary>
    /// Returns the charged cost so callers can compare it with a worked price; a refusal fails at
    /// once with its reason instead of a bare type mismatch.
    /// </summary>
    private static long Accept(City city, Command command)
    {
        var funds = city.Funds;
        var result = city.Apply(command);
        if (result is CommandRejected refused) Assert.Fail($"{command} was refused: {refused.Reason}");
        var accepted = Assert.IsType<CommandAccepted>(result);
        Assert.Equal(funds - accepted.Cost, city.Funds);
        return accepted.Cost;
    }

    private static void Reject(City city, Command command, RejectReason reason)
    {
        // All three are taken before Apply, so any change made by a refused command shows up in
        // the comparison below.
        var (layers, funds, name) = (Snapshot(city), city.Funds, city.Name);
        var rejected = Assert.IsType<CommandRejected>(city.Apply(command));
        Assert.Equal(reason, rejected.Reason);
        Assert.Equal(layers, Snapshot(city));
        Assert.Equal((funds, name), (city.Funds, city.Name));
    }

    // ---- Ways: roads, streets, dirt roads, trails, walkways, power lines and rail.

    private static (Func<Tile[], Command> Make, Func<Tuning, long> Price, Func<Map, int, bool> Laid) Way(string kind) => kind switch
    {
        "road" => (p => new RoadCmd(p), t => t.RoadCost, Roads.IsRoad),
        "street" => (p => new StreetCmd(p), t => t.StreetCost, Roads.IsStreet),
        "dirt" => (p => new DirtRoadCmd(p), t => t.DirtCost, Roads.IsDirt),
        "trail" => (p => new TrailCmd(p), t => t.TrailCost, Paths.IsTrail),
        "walkway" => (p => new WalkwayCmd(p), t => t.WalkwayCost, Paths.IsWalkway),
        "line" => (p => new PowerLineCmd(p), t => t.LineCost, (m, i) => (m.Network[i] & (byte)NetworkFlags.PowerLine) != 0),
        _ => (p => new RailCmd(p), t => t.RailCost, Rails.IsTrack),
    };

    [Theory]
    [InlineData("road")]
    [InlineData("street")]
    [InlineData("dirt")]
    [InlineData("trail")]
    [InlineData("walkway")]
    [InlineData("line")]
    [InlineData("rail")]
    public void A_way_is_laid_and_charged_per_new_tile(string kind)
    {
        var (make, price, laid) = Way(kind);
        var city = Town();

        var cost = Accept(city, make(Row(10, 4, 9)));

        // Six fresh tiles at one price each; Row(10, 4, 9) has x = 4..9.
        Assert.Equal(6 * price(city.Tuning), cost);
        Assert.All(Row(10, 4, 9), t => Assert.True(laid(city.Map, city.Map.Index(t.X, t.Y))));
        Assert.True(city.Founded);
        // Laying the same way again over part of it charges only the new tiles.
        Assert.Equal(2 * price(city.Tuning), Accept(city, make(Row(10, 8, 11))));
    }

    [Theory]
    [InlineData("road", RejectReason.Water)]
    [InlineData("street", RejectReason.Water)]
    [InlineData("dirt", RejectReason.Water)]
    [InlineData("rail", RejectReason.Water)]
    [InlineData("trail", RejectReason.Blocked)]
    [InlineData("walkway", RejectReason.Blocked)]
    [InlineData("line", RejectReason.Blocked)]
    public void A_way_that_ends_in_water_is_refused(string kind, RejectReason reason)
    {
        var city = Town();
        // Only the last tile of the path, (9, 10), is water; roads and rail get Water, the other
        // ways Blocked.
        city.Map.Terrain[city.Map.Index(9, 10)] = Map.Water;

        Reject(city, Way(kind).Make(Row(10, 4, 9)), reason);
    }

    [Theory]
    [InlineData("road")]
    [InlineData("rail")]
    [InlineData("trail")]
    public void A_way_costing_more_than_the_funds_is_refused_and_one_costing_all_of_them_is_not(string kind)
    {
        var (make, price, _) = Way(kind);
        // Town uses the default tuning, so this is the exact price of the six-tile row there.
        var cost = 6 * price(Tuning.Default);
        // One unit short is refused; the exact amount is accepted and leaves funds at zero, so the
        // check is funds ≥ cost.
        var poor = Town(cost - 1);

        Reject(poor, make(Row(10, 4, 9)), RejectReason.Insufficient);

        var exact = Town(cost);
        Assert.Equal(cost, Accept(exact, make(Row(10, 4, 9))));
        Assert.Equal(0, exact.Funds);
    }

    [Fact]
    public void A_road_bridges_water_between_two_banks_and_pays_for_the_deck()
    {
        var city = Town();
        // A deck stands at its banks' level, which must be at least 1.
        city.Map.Elevation.Raw.Fill(1);
        // Water at x = 6 and 7 lies between land at 4..5 and 8..9, so the road needs a two-tile
        // deck.
        foreach (var x in new[] { 6, 7 }) city.Map.Terrain[city.Map.Index(x, 10)] = Map.Water;

        var cost = Accept(city, new RoadCmd(Row(10, 4, 9)));

        // Every tile is charged as road, and the two water tiles also pay the bridge price.
        Assert.Equal(6 * city.Tuning.RoadCost + 2 * city.Tuning.BridgeCost, cost);
        Assert.True(Bridges.IsDeck(city.Map, 6, 10));
        Assert.True(Roads.IsRoad(city.Map, 7, 10));
    }

    /// <summary>
    /// Cases in order: a jump from x 4 to 6 skips a tile; a path that comes back to (4, 10); x = 32
    /// is past the edge of the 32-wide map; and an empty path.
    /// </summary>
    [Theory]
    [InlineData(new[] { 4, 10, 6, 10 }, RejectReason.NotAdjacent)]
    [InlineData(new[] { 4, 10, 5, 10, 4, 10 }, RejectReason.Invalid)]
    [InlineData(new[] { 31, 10, 32, 10 }, RejectReason.OutOfBounds)]
    [InlineData(new int[0], RejectReason.Invalid)]
    public void A_malformed_path_is_refused(int[] xy, RejectReason reason)
    {
        // Pairs the flat x, y list into tiles; an empty array gives an empty path.
        var path = xy.Chunk(2).Select(p => new Tile(p[0], p[1])).ToArray();

        Reject(Town(), new RoadCmd(path), reason);
    }

    [Fact]
    public void A_street_upgrades_dirt_for_the_difference_and_never_downgrades_a_road()
    {
        var city = Town();
        Accept(city, new DirtRoadCmd(Row(10, 4, 9)));
        Accept(city, new RoadCmd(Row(12, 4, 9)));

        // Upgrading dirt to street charges only the price difference on each of the six tiles.
        Assert.Equal(6 * (city.Tuning.StreetCost - city.Tuning.DirtCost), Accept(city, new StreetCmd(Row(10, 4, 9))));
        // A street over a road costs nothing and leaves the road, as the check on row 12 below
        // confirms.
        Assert.Equal(0, Accept(city, new StreetCmd(Row(12, 4, 9))));

        Assert.True(Roads.IsStreet(city.Map, 4, 10));
        Assert.False(Roads.IsDirt(city.Map, 4, 10));
        Assert.False(Roads.IsStreet(city.Map, 4, 12));
    }

    // ---- Zoning.

    [Fact]
    public void Zoning_paints_and_charges_each_tile_and_dezoning_clears_it_for_free()
    {
        var city = Town();
        var rect = new Rect(4, 4, 4, 4);

        var cost = Accept(city, new ZoneCmd(rect, Zone.Housing));

        // A 4×4 rect is 16 tiles, charged at the Single density price that a zone command with no
        // density gets.
        Assert.Equal(16 * Densities.ZoneCost(Zone.Housing, Density.Single, city.Tuning), cost);
        Assert.Equal((byte)Zone.Housing, city.Map.Zone[city.Map.Index(5, 5)]);
        Assert.Equal((byte)Density.Single, city.Map.Density[city.Map.Index(5, 5)]);
        // Zoning tiles that already carry the zone is refused, not charged again.
        Reject(city, new ZoneCmd(rect, Zone.Housing), RejectReason.Blocked);

        Assert.Equal(0, Accept(city, new DezoneCmd(rect)));
        Assert.Equal(0, city.Map.Zone[city.Map.Index(5, 5)]);
    }

    /// <summary>
    /// Cases: high-rise density can't be painted yet; Zone.None; a zero-width rect; and a rect from
    /// x = 30 with width 4, which runs past the 32-wide map.
    /// </summary>
    [Theory]
    [InlineData(Zone.Housing, Density.HighRise, 4, 4, 4, 4, RejectReason.Invalid)]
    [InlineData(Zone.None, Density.None, 4, 4, 4, 4, RejectReason.Invalid)]
    [InlineData(Zone.Housing, Density.None, 4, 4, 0, 4, RejectReason.Invalid)]
    [InlineData(Zone.Housing, Density.None, 30, 4, 4, 4, RejectReason.OutOfBounds)]
    public void Zoning_a_locked_density_or_a_bad_rect_is_refused(Zone zone, Density density, int x, int y, int w, int h, RejectReason reason)
    {
        Reject(Town(), new ZoneCmd(new Rect(x, y, w, h), zone, density), reason);
    }

    [Fact]
    public void A_diamond_is_zoned_tile_by_tile_and_a_malformed_one_refused()
    {
        var city = Town();
        var area = Diamond.FromCorners(new Tile(10, 10), new Tile(14, 10));
        // The tiles are listed from the map before the command, so the cost and paint checks use
        // the same set.
        var tiles = area.Tiles(city.Map).ToList();

        var cost = Accept(city, new ZoneDiamondCmd(area, Zone.Manufacturing));

        Assert.Equal(tiles.Count * Densities.ZoneCost(Zone.Manufacturing, Density.Single, city.Tuning), cost);
        Assert.All(tiles, t => Assert.Equal((byte)Zone.Manufacturing, city.Map.Zone[city.Map.Index(t.X, t.Y)]));
        // The aim, a malformed diamond and one far off the map are each refused, after the good
        // zoning, so Reject also proves that the zoned tiles stay as they are.
        Reject(city, new ZoneDiamondCmd(area, Zone.Manufacturing, Aim: ZoneAim.NorthSouth), RejectReason.Invalid);
        Reject(city, new ZoneDiamondCmd(new Diamond(5, 1, 0, 0), Zone.Manufacturing), RejectReason.Invalid);
        Reject(city, new ZoneDiamondCmd(new Diamond(200, 210, 0, 2), Zone.Manufacturing), RejectReason.OutOfBounds);
    }

    [Fact]
    public void Zoning_skips_roads_and_water()
    {
        var city = Town();
        Accept(city, new RoadCmd(Row(5, 4, 7)));
        city.Map.Terrain[city.Map.Index(4, 6)] = Map.Water;

        // The 4×3 rect has 12 tiles; the road takes 4 of them on row 5 and the water 1 at (4, 6),
        // leaving 7 to charge.
        var cost = Accept(city, new ZoneCmd(new Rect(4, 4, 4, 3), Zone.Retail));

        Assert.Equal(7 * Densities.ZoneCost(Zone.Retail, Density.Single, city.Tuning), cost);
        Assert.Equal(0, city.Map.Zone[city.Map.Index(4, 5)]);
        Assert.Equal(0, city.Map.Zone[city.Map.Index(4, 6)]);
    }

    // ---- Buildings and sites.

    [Fact]
    public void A_building_is_placed_at_its_price_and_the_bratetor_sends_the_mayors_letter()
    {
        var city = Town();
        var spec = city.Tuning.SpecFor(BuildingKind.BrateTor);

        Assert.Equal(spec.Cost, Accept(city, new PlaceCmd(BuildingKind.BrateTor, 10, 10)));

        Assert.True(city.HasBrateTor);
        // The footprint's far corner, at an offset of W−1, H−1 from the placement, is checked, so
        // the whole footprint is marked and not only its origin.
        Assert.NotEqual(0, city.Map.Building[city.Map.Index(10 + spec.W - 1, 10 + spec.H - 1)]);
        Assert.Contains(Milestones.MayorsHouse, city.Milestones);
    }

    [Fact]
    public void Placing_follows_the_town_rules()
    {
        var city = Town();

        // The cases run in an order: a school before the BrateTor, a second BrateTor, a school
        // before its mail is read, a park at (11, 11), a bad look, and a park whose x is past the
        // edge.
        Reject(city, new PlaceCmd(BuildingKind.School, 2, 2), RejectReason.NoBrateTor);
        Accept(city, new PlaceCmd(BuildingKind.BrateTor, 10, 10));
        Reject(city, new PlaceCmd(BuildingKind.BrateTor, 2, 2), RejectReason.Occupied);
        Reject(city, new PlaceCmd(BuildingKind.School, 2, 2), RejectReason.Unread);
        Reject(city, new PlaceCmd(BuildingKind.Park, 11, 11), RejectReason.Blocked);
        Reject(city, new PlaceCmd(BuildingKind.Park, 2, 2, Look: 9), RejectReason.Invalid);
        // Parks of every size take the four looks the build tools offer.
        Accept(city, new PlaceCmd(BuildingKind.ParkMedium, 2, 20, Look: 3));
        Accept(city, new PlaceCmd(BuildingKind.ParkLarge, 6, 20, Look: 3));
        Reject(city, new PlaceCmd(BuildingKind.Park, Side, 2), RejectReason.OutOfBounds);

        // Reading the "school" mail lifts the Unread refusal seen above.
        city.MailRead.Add("school");
        Accept(city, new PlaceCmd(BuildingKind.School, 2, 2));
        Assert.Equal(city.Tuning.SchoolStartJobs, city.Buildings.All.Single(b => b.Kind == BuildingKind.School).Jobs);
    }

    [Fact]
    public void A_site_zone_reserves_land_and_a_site_beside_it_claims_the_fitting_tiles()
    {
        var city = Town();
        var map = city.Map;
        var size = city.Tuning.SiteSize;
        var reserve = new Rect(20, 4, 4, 4);
        // Half the reserve is farm land with stock left; the other half is plain.
        for (int y = 4; y < 8; y++)
            for (int x = 20; x < 22; x++)
            {
                map.Resource[map.Index(x, y)] = (byte)Resource.Fertile;
                map.Reserve[map.Index(x, y)] = 50;
            }
        // Before any site zone exists the farmhouse just west of the reserve is refused.
        Reject(city, new PlaceSiteCmd(SiteKind.Farmhouse, 20 - size, 4), RejectReason.Blocked);
        // The anchor tile (10, 10) lies outside the reserve rect, so it is refused.
        Reject(city, new SiteZoneCmd(reserve, new Tile(10, 10)), RejectReason.Invalid);

        Assert.Equal(0, Accept(city, new SiteZoneCmd(reserve, new Tile(20, 4))));
        Assert.NotEqual(0, map.SiteZone[map.Index(21, 7)]);
        // The site zone is marked only on the fertile half.
        Assert.Equal(0, map.SiteZone[map.Index(23, 7)]);

        // The farmhouse pays its base price plus a claim on each of the 8 fertile reserved tiles.
        Assert.Equal(city.Tuning.SiteCost + 8 * city.Tuning.ClaimCost, Accept(city, new PlaceSiteCmd(SiteKind.Farmhouse, 20 - size, 4)));
        Assert.Equal((byte)Zone.Site, map.Zone[map.Index(20 - size, 4)]);
        // The lot at the site's origin is its id; claimed tiles carry that id and lose their
        // site-zone mark.
        var site = map.Lot[map.Index(20 - size, 4)];
        Assert.Equal(site, map.Claim[map.Index(21, 7)]);
        Assert.Equal(0, map.SiteZone[map.Index(21, 7)]);
    }

    [Fact]
    public void Bulldozing_clears_what_stands_but_spares_the_bratetor()
    {
        var city = Town();
        Accept(city, new PlaceCmd(BuildingKind.BrateTor, 10, 10));
        Accept(city, new RoadCmd(Row(5, 4, 9)));
        Accept(city, new ZoneCmd(new Rect(20, 20, 3, 3), Zone.Housing));

        // The rect spans the whole map and costs nothing; the road goes but the zoning and the
        // BrateTor stay.
        Assert.Equal(0, Accept(city, new BulldozeCmd(new Rect(0, 0, Side, Side))));

        Assert.False(Roads.IsRoad(city.Map, 5, 5));
        Assert.Equal((byte)Zone.Housing, city.Map.Zone[city.Map.Index(21, 21)]);
        Assert.True(city.HasBrateTor);
        // A zero-width rect is invalid; one starting at x = −10 is out of bounds.
        Reject(city, new BulldozeCmd(new Rect(0, 0, 0, 3)), RejectReason.Invalid);
        Reject(city, new BulldozeCmd(new Rect(-10, 0, 5, 3)), RejectReason.OutOfBounds);
    }

    // ---- The town's own settings and mail.

    [Fact]
    public void Tax_name_and_mail_change_the_town_without_founding_it()
    {
        var city = Town();

        Accept(city, new SetTaxRateCmd(Zone.Retail, 12));
        // The name is stored trimmed, and none of these three commands founds the town.
        Accept(city, new NameCityCmd("  Birch Hollow "));
        Accept(city, new ReadMailCmd(Milestones.Welcome));

        Assert.Equal(12, city.TaxRates[Zone.Retail.Index()]);
        Assert.Equal("Birch Hollow", city.Name);
        Assert.Contains(Milestones.Welcome, city.MailRead);
        Assert.False(city.Founded);
    }

    [Theory]
    [InlineData(Zone.Retail, Validation.MaxTaxRate + 1)]
    [InlineData(Zone.Retail, -1)]
    [InlineData(Zone.None, 5)]
    public void A_tax_rate_off_the_scale_is_refused(Zone zone, int rate)
    {
        Reject(Town(), new SetTaxRateCmd(zone, rate), RejectReason.Invalid);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("A name far longer than the cap")]
    public void A_blank_or_long_name_is_refused(string name)
    {
        Reject(Town(), new NameCityCmd(name), RejectReason.Invalid);
    }

    [Fact]
    public void Reading_unknown_mail_is_refused()
    {
        Reject(Town(), new ReadMailCmd("lottery"), RejectReason.Invalid);
    }

    // ---- Land and trees.

    [Fact]
    public void Terraforming_raises_the_corners_at_the_terraform_price()
    {
        var city = Town();
        var corner = city.Map.CornerIndex(5, 5);

        // The 2×2 tile rect at (4, 4) has 3×3 corners, so nine corner raises give the lower bound
        // on the cost below.
        var cost = Accept(city, new TerraformCmd(LandOp.Raise, new Rect(4, 4, 2, 2)));

        Assert.Equal(1, city.Map.Elevation[corner]);
        Assert.True(cost >= 9 * city.Tuning.TerraformCost);
        // A flatten level above the tuned maximum height is refused.
        Reject(city, new TerraformCmd(LandOp.Flatten, new Rect(4, 4, 2, 2), Level: city.Tuning.HeightMax + 1), RejectReason.Invalid);
    }

    [Fact]
    public void Trees_are_planted_at_the_tree_price_and_cleared_for_free()
    {
        var city = Town();
        var tiles = Row(3, 2, 5);

        // Four tiles, x = 2..5 on y = 3, at one tree price each.
        Assert.Equal(4 * city.Tuning.TreeCost, Accept(city, new PlantTreesCmd(Species.Oak, TreeDensity.Dense, tiles)));
        Assert.Equal((byte)Species.Oak, city.Map.TreeKind[city.Map.Index(3, 3)]);
        // Planting or clearing a second time finds nothing to do on any tile and is refused as
        // Blocked.
        Reject(city, new PlantTreesCmd(Species.Oak, TreeDensity.Dense, tiles), RejectReason.Blocked);

        Assert.Equal(0, Accept(city, new ClearTreesCmd(tiles)));
        Assert.Equal(0, city.Map.TreeKind[city.Map.Index(3, 3)]);
        Reject(city, new ClearTreesCmd(tiles), RejectReason.Blocked);
        Reject(city, new PlantTreesCmd(Species.None, TreeDensity.Dense, tiles), RejectReason.Invalid);
    }

    // ---- Border crossings.

    [Fact]
    public void A_crossing_opens_on_a_free_gate_and_closes_again()
    {
        var city = Town();
        // Borders are built with four empty neighbour slots, which gives the map edge gates to
        // open.
        city.Map.Border = Borders.For(city.Map, new Map?[4], city.Tuning.BorderBand);

        Accept(city, new OpenCrossingCmd(10, 0));

        Assert.True(Roads.IsRoad(city.Map, 10, 0));
        // Once (10, 0) is open, the next tile along the same edge is refused, and an inner tile is
        // no gate at all.
        Reject(city, new OpenCrossingCmd(11, 0), RejectReason.Blocked);
        Reject(city, new OpenCrossingCmd(10, 10), RejectReason.Invalid);
        Accept(city, new CloseCrossingCmd(10, 0));
        // Closing the crossing removes its export point and the road it laid.
        Assert.Empty(city.Map.ExportPoints);
        Assert.False(Roads.IsRoad(city.Map, 10, 0));
    }

    // ---- Dev commands.

    [Fact]
    public void Dev_commands_mark_the_town_touched_but_not_founded()
    {
        var city = Town();

        // Dev mail raises the milestone as an event and records it; the news item is queued; all
        // three mark the town as dev-touched and leave it unfounded.
        Accept(city, new DevSendMailCmd("water"));
        Accept(city, new DevSendNewsCmd(NewsKind.Debt, [-100, 2]));
        Accept(city, new DevStopFiresCmd());

        Assert.Contains(city.DrainEvents(), e => e is MilestoneReached { Id: "water" });
        Assert.Contains("water", city.Milestones);
        Assert.Single(city.News);
        Assert.True(city.DevTouched);
        Assert.False(city.Founded);
    }

    [Fact]
    public void A_dev_fire_burns_a_built_lot_until_the_fires_are_stopped()
    {
        var city = Town();
        // With no lot on the tile, there is nothing to set on fire.
        Reject(city, new DevStartFireCmd(5, 5), RejectReason.DevNoFireLot);
        // A 1×1 house lot planted straight on the map, without zoning or funds, gives the fire a
        // built lot.
        var lot = city.Lots.Plant(city.Map, Zone.Housing, new LotPlacement(5, 5, 1, 1, Facing.South), 0, Density.Single, HomeType.House);

        Accept(city, new DevStartFireCmd(5, 5));

        Assert.True(Fire.IsBurning(city.Map, lot));
        // A lot that is already burning is refused with the same reason as a tile with no lot.
        Reject(city, new DevStartFireCmd(5, 5), RejectReason.DevNoFireLot);
        Accept(city, new DevStopFiresCmd());
        Assert.False(Fire.IsBurning(city.Map, lot));
    }

    [Fact]
    public void Dev_commands_with_bad_input_are_refused()
    {
        var city = Town();

        Reject(city, new DevStartFireCmd(Side, 5), RejectReason.OutOfBounds);
        // Debt news given only one number is refused, where the accepted case above passed two.
        Reject(city, new DevSendNewsCmd(NewsKind.Debt, [1]), RejectReason.Invalid);
        Reject(city, new DevSendMailCmd("lottery"), RejectReason.Invalid);
    }
}
