using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BrateTor.Game.Host;
using BrateTor.Game.Render;
using BrateTor.Sim;

namespace BrateTor.Game.UI;

/// <summary>
/// A static catalogue keyed by Tool. Most switches answer "", null, None or the enum's own name for
/// a tool they don't cover, rather than throwing; Label is the exception.
/// </summary>
public static class Tools
{
    public const int AsSet = -1;

    /// <summary>
    /// Label looks tools up here, so every tool it is asked about must have an entry.
    /// </summary>
    public static readonly (Tool Tool, string NameKey)[] All =
    {
        (Tool.Inspect,"tools.inspect.name"), (Tool.ShowRoute,"tools.show_route.name"),
        (Tool.BrateTor,"tools.bratetor.name"), (Tool.MayorsHouse,"tools.mayors_house.name"),
        (Tool.Housing,"tools.housing.name"), (Tool.Retail,"tools.retail.name"), (Tool.Production,"tools.production.name"),
        (Tool.Office,"tools.office.name"), (Tool.Dezone,"tools.dezone.name"), (Tool.Road,"tools.road.name"), (Tool.Street,"tools.street.name"),
        (Tool.DirtRoad,"tools.dirt_road.name"),
        (Tool.Trail,"tools.trail.name"), (Tool.Walkway,"tools.walkway.name"), (Tool.TrailHead,"tools.trail_head.name"),
        (Tool.Rail,"tools.rail.name"), (Tool.Station,"tools.station.name"), (Tool.Depot,"tools.depot.name"),
        (Tool.CoalPlant,"tools.coal_plant.name"),
        (Tool.WaterTower,"tools.water_tower.name"),
        (Tool.Park,"tools.park.name"), (Tool.Court,"tools.court.name"), (Tool.Tennis,"tools.tennis.name"),
        (Tool.Ballfield,"tools.ballfield.name"), (Tool.Plaza,"tools.plaza.name"), (Tool.Soccer,"tools.soccer.name"),
        (Tool.Football,"tools.football.name"), (Tool.Skatepark,"tools.skatepark.name"), (Tool.Rink,"tools.rink.name"),
        (Tool.Gym,"tools.gym.name"), (Tool.Pool,"tools.pool.name"), (Tool.SplashPad,"tools.splash_pad.name"),
        (Tool.Trees,"tools.trees.name"),
        (Tool.School,"tools.school.name"), (Tool.Clinic,"tools.clinic.name"), (Tool.Police,"tools.police.name"), (Tool.Fire,"tools.fire.name"),
        (Tool.Farmhouse,"tools.farmhouse.name"), (Tool.LumberCamp,"tools.lumber_camp.name"), (Tool.MineHead,"tools.mine_head.name"),
        (Tool.SiteZone,"tools.site_zone.name"),
        (Tool.LandTile,"tools.land_tile.name"), (Tool.LandRect,"tools.land_rect.name"), (Tool.LandCircle,"tools.land_circle.name"),
        (Tool.Bulldoze,"tools.bulldoze.name"),
    };

    /// <summary>
    /// First throws InvalidOperationException for a tool missing from All, such as Tool.None.
    /// </summary>
    public static string Label(Tool tool) => Strings.Get(All.First(t => t.Tool == tool).NameKey);

    /// <summary>Tools with longer labels in the strip — e.g. when telling
    /// plural zone tools apart.</summary>
    public static string FullLabel(Tool tool) => tool switch
    {
        Tool.LandTile => Strings.Get("tools.land_tile.full_name"),
        Tool.LandRect => Strings.Get("tools.land_rect.full_name"),
        Tool.LandCircle => Strings.Get("tools.land_circle.full_name"),
        _ => Label(tool),
    };

    public static string BuildingName(BuildingKind kind) => kind switch
    {
        BuildingKind.CoalPlant => Strings.Get("common.building.coal_plant"),
        BuildingKind.Park => Strings.Get("common.building.park"),
        BuildingKind.BrateTor => Strings.Get("common.building.bratetor"),
        BuildingKind.School => Strings.Get("common.building.school"),
        BuildingKind.Clinic => Strings.Get("common.building.clinic"),
        BuildingKind.Station => Strings.Get("common.building.station"),
        BuildingKind.Depot => Strings.Get("common.building.depot"),
        BuildingKind.Police => Strings.Get("common.building.police"),
        BuildingKind.Fire => Strings.Get("common.building.fire"),
        BuildingKind.WaterTower => Strings.Get("common.building.water_tower"),
        BuildingKind.BasketballCourt => Strings.Get("common.building.court"),
        BuildingKind.TennisCourts => Strings.Get("common.building.tennis"),
        BuildingKind.BaseballField => Strings.Get("common.building.ballfield"),
        BuildingKind.Plaza => Strings.Get("common.building.plaza"),
        BuildingKind.SoccerPitch => Strings.Get("common.building.soccer"),
        BuildingKind.FootballField => Strings.Get("common.building.football"),
        BuildingKind.Skatepark => Strings.Get("common.building.skatepark"),
        BuildingKind.IceRink => Strings.Get("common.building.rink"),
        BuildingKind.Gym => Strings.Get("common.building.gym"),
        BuildingKind.CommunityPool => Strings.Get("common.building.pool"),
        BuildingKind.SplashPad => Strings.Get("common.building.splash_pad"),
        BuildingKind.ParkMedium => Strings.Get("common.building.park_medium"),
        BuildingKind.ParkLarge => Strings.Get("common.building.park_large"),
        BuildingKind.MayorsHouse => Strings.Get("common.building.mayors_house"),
        BuildingKind.TrailHead => Strings.Get("common.building.trail_head"),
        _ => kind.ToString(),
    };

    /// <summary>The badge glyph for a house-style tool: its own icon, white
    /// strokes (CSS <c>line-sign</c>), scaled from the 24px art into the
    /// badge's 16px frame.</summary>
    private static string LineSign(Tool tool) => LineSign(ToolIcons.Of(tool));

    /// <summary>
    /// The scale 0.65 turns 24-unit art into 15.6 units. The offset 4.2 = (24 − 15.6) / 2 centres
    /// that glyph in the same 24-unit box the other badges draw in.
    /// </summary>
    private static string LineSign(string path)
        => "<g transform=\"translate(4.2 4.2) scale(0.65)\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\""
           + path + "\"/></g>";

    /// <summary>Whether a tool paints a zone.</summary>
    public static bool IsZoneTool(Tool tool) =>
        tool is Tool.Housing or Tool.Retail or Tool.Production or Tool.Office;

    /// <summary>The picker group a tool belongs to — null for a tool in none.</summary>
    public static BadgeGroup? GroupOf(Tool tool) => Badged.FirstOrDefault(g => g.Members.Contains(tool));

    /// <summary>
    /// Null when the tool wears no badge.
    /// </summary>
    public static string? GroupName(Tool tool) => GroupOf(tool)?.Name;

    /// <summary>A group's price for its badge: the lead tool's own price, or
    /// "from" the cheapest member's.</summary>
    public static string GroupCost(BadgeGroup group, Tuning tuning)
    {
        // A one-tool group shows its price outright. A group that isn't a set shows "from" its
        // lead tool's price without comparing members.
        if (!group.HasChoice) return CostLabel(group.Lead, tuning, 0);
        if (!group.IsSet)
            return Strings.Get("tools.cost.from", new (string, object)[] { ("cost", CostLabel(group.Lead, tuning, 0)) });

        // A member's price is its per-tile line rate if it has one, else its placed building's
        // spec cost, else 0. Members that come to 0 or less are dropped, and the badge shows ""
        // when none are left.
        var costs = group.Members
            .Select(t => (Tool: t, Cost: LineCost(t, tuning) ?? tuning.SpecFor(PlaceKind(t))?.Cost ?? 0L))
            .Where(c => c.Cost > 0)
            .ToList();
        if (costs.Count == 0) return "";

        // MinBy keeps the first member in group order when two prices tie.
        var cheapest = costs.MinBy(c => c.Cost);
        // A cheapest line tool keeps its per-tile wording; any other cheapest member is shown as a
        // plain sum.
        return Strings.Get("tools.cost.from", new (string, object)[]
        {
            ("cost", LineCost(cheapest.Tool, tuning) is null ? Money(cheapest.Cost) : CostLabel(cheapest.Tool, tuning, 0)),
        });
    }

    /// <summary>Why a tool can't be used yet — built already, moved in
    /// already, or waiting on its milestone. Null when it can.</summary>
    public static string? Done(Tool tool, Mirror m)
    {
        // The built and moved-in checks come before the milestone, so a bratetor already standing
        // reads "built" even if its opener were unread.
        if (tool == Tool.BrateTor && m.HasBrateTor) return Strings.Get("tools.build.built");
        if (tool == Tool.MayorsHouse && m.HasMayorsHouse) return Strings.Get("tools.build.moved");

        var opener = Milestones.Opener(PlaceKind(tool));
        // A kind with no opener is never locked by mail. Once its opener's mail is read, the tool
        // is usable.
        if (opener is null || m.MailRead.Contains(opener)) return null;
        // The mayor's-house milestone has its own wording; every other opener is phrased by the
        // population it needs.
        return opener == "mayors_house"
            ? Strings.Get("tools.unlocks.mayors_house")
            : Strings.Get("tools.unlocks.at", new (string, object)[] { ("population", Milestones.Population(opener, m.Tuning)) });
    }

    // ─── The picker groups ───────────────────────────────────────
    //
    // The four zone tools each get their own badge; the other groups share
    // the strip, in this order. Trucks and Cars fold into one group — both
    // four-wheelers, told apart by the icon's own headlight.
    public const string HousingBadge = "2fa443";
    /// <summary>
    /// Colours are hex without the leading #.
    /// </summary>
    public const string RetailBadge = "2f6fd6";
    public const string ManufacturingBadge = "c99a12";
    public const string OfficeBadge = "8e5bd6";
    public const string ResourcesBadge = "d97340";
    public const string LandscapingBadge = "6f8f3a";
    /// <summary>The Trucks and Cars group's badge colour. A neutral asphalt
    /// grey, not the section red: the red field-tinted a car's plain dark
    /// shape the colour of its own brake light, and the two stopped reading
    /// apart.</summary>
    private const string CarTruckBadge = "5f6b78";
    /// <summary>
    /// The rail badge's inner shapes are filled with this same colour, so they read as cut-outs of
    /// the badge field; the car badge does the same with its own colour.
    /// </summary>
    private const string RailBadge = "b5473a";
    private const string PowerBadge = "d99a0b";
    private const string WaterBadge = "1f8fc4";
    private const string ServicesBadge = "5a62a8";

    /// <summary>
    /// Each array fixes both the group's membership and its row order. Tools outside every badge
    /// group, such as Inspect, Dezone or Bulldoze, get null from GroupOf. A tool listed in two
    /// badges would report only the earlier one.
    /// </summary>
    private static readonly Tool[] CarTruck = { Tool.Road, Tool.Street, Tool.DirtRoad };
    private static readonly Tool[] RailTools = { Tool.Rail, Tool.Station, Tool.Depot };
    private static readonly Tool[] Services = { Tool.BrateTor, Tool.MayorsHouse, Tool.School, Tool.Clinic, Tool.Police, Tool.Fire };
    private static readonly Tool[] Sports = { Tool.Court, Tool.Tennis, Tool.Ballfield, Tool.Soccer, Tool.Football, Tool.Rink };
    private static readonly Tool[] Recreation = { Tool.Skatepark, Tool.Gym, Tool.Pool, Tool.SplashPad, Tool.Plaza };
    private static readonly Tool[] Pedestrian = { Tool.Trail, Tool.TrailHead, Tool.Walkway };

    /// <summary>The Resources group's tools, in order.</summary>
    public static readonly Tool[] SiteTools = { Tool.Farmhouse, Tool.LumberCamp, Tool.MineHead, Tool.SiteZone };

    /// <summary>The land-shaping group, in order. The list is the source of
    /// truth for both the group's membership and its modal's row order — same
    /// shape as every other group in <see cref="Groups"/>.</summary>
    public static readonly Tool[] LandShapes = { Tool.LandTile, Tool.LandRect, Tool.LandCircle };

    /// <summary>The help panel's section headings, in order — each a heading
    /// plus the group's bullets, localized inside <c>HelpPanel</c>.</summary>
    public static readonly ToolGroup[] Groups =
    {
        new("tools.group.zone_housing", Tool.Housing),
        new("tools.group.zone_retail", Tool.Retail),
        new("tools.group.zone_office", Tool.Office),
        new("tools.group.zone_manufacturing", Tool.Production),
        new("tools.group.car_truck", CarTruck),
        new("tools.group.rail", RailTools),
        new("tools.group.pedestrian", Pedestrian),
        new("tools.group.power", Tool.CoalPlant),
        new("tools.group.water", Tool.WaterTower),
        new("tools.group.services", Services),
        new("tools.group.parks", Tool.Park, Tool.Trees),
        new("tools.group.sports", Sports),
        new("tools.group.recreation", Recreation),
        new("tools.group.resources", SiteTools),
        new("tools.group.landscaping", LandShapes),
    };

    /// <summary>The group picker's strip, in order. Each badge wears its
    /// group's icon at 16px — the graphic comes first, the name second.</summary>
    public static readonly BadgeGroup[] Badged =
    {
        new("tools.group.zone_housing", new[] { Tool.Housing },
            LineSign(Tool.Housing), "2fa443", GroupPicker.Row),
        new("tools.group.zone_retail", new[] { Tool.Retail },
            LineSign(Tool.Retail), "2f6fd6", GroupPicker.Row),
        new("tools.group.zone_office", new[] { Tool.Office },
            LineSign(Tool.Office), "8e5bd6", GroupPicker.Row),
        new("tools.group.zone_manufacturing", new[] { Tool.Production },
            LineSign(Tool.Production), "c99a12", GroupPicker.Row),
        new("tools.group.parks", new[] { Tool.Park },
            "<circle cx=\"12\" cy=\"7.4\" r=\"3.5\"/><circle cx=\"8.7\" cy=\"10.6\" r=\"3.1\"/>" +
            "<circle cx=\"15.3\" cy=\"10.6\" r=\"3.1\"/><circle cx=\"12\" cy=\"11.4\" r=\"3.2\"/>" +
            "<path d=\"M10.9 13h2.2v6h-2.2z\"/>", "3b9a57", GroupPicker.Row),
        new("tools.group.sports", Sports,
            "<circle cx=\"12\" cy=\"12\" r=\"7\"/><path d=\"M12 5v14M5 12h14M7.6 6.6c2.2 3 2.2 7.8 0 10.8M16.4 6.6c-2.2 3-2.2 7.8 0 10.8\" fill=\"none\" stroke=\"#d9792b\" stroke-width=\"1.3\"/>",
            "d9792b", GroupPicker.Row),
        new("tools.group.recreation", Recreation,
            "<circle cx=\"14.2\" cy=\"5.4\" r=\"2.1\"/><path d=\"M13.2 8.6 11 13.2M7.8 10.6l2.8-1.8 2.6-.2 2.2 2.6 2.2-.6M11 13.2l2.8 2.2-1 3.6M11 13.2l-2 2.8-3 .4\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.1\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>",
            "3a7cc4", GroupPicker.Row),
        new("tools.group.car_truck", CarTruck,
            "<path d=\"M3.6 16v-3.4l1.6-.7 2.1-3.6h7.6l2.9 3.6 2.6.8V16z\"/>" +
            "<path d=\"M8.2 9.5h3v2.4H6.8zM12.6 9.5h1.9l1.9 2.4h-3.8z\" fill=\"#5f6b78\"/>" +
            "<circle cx=\"8\" cy=\"16.2\" r=\"2.2\" stroke=\"#5f6b78\" stroke-width=\"1.2\"/>" +
            "<circle cx=\"16\" cy=\"16.2\" r=\"2.2\" stroke=\"#5f6b78\" stroke-width=\"1.2\"/>",
            CarTruckBadge, GroupPicker.Row),
        new("tools.group.rail", RailTools,
            "<path d=\"M8.5 4h7a2.5 2.5 0 0 1 2.5 2.5v8a2.5 2.5 0 0 1-2.5 2.5h-7A2.5 2.5 0 0 1 6 14.5v-8A2.5 2.5 0 0 1 8.5 4z\"/>" +
            "<path d=\"M8 6.6h8v4.2H8z\" fill=\"#b5473a\"/><circle cx=\"9.2\" cy=\"13.8\" r=\"1.1\" fill=\"#b5473a\"/><circle cx=\"14.8\" cy=\"13.8\" r=\"1.1\" fill=\"#b5473a\"/>" +
            "<path d=\"M9 17.2 7.2 20M15 17.2l1.8 2.8\" fill=\"none\" stroke=\"#fff\" stroke-width=\"1.7\" stroke-linecap=\"round\"/>",
            RailBadge, GroupPicker.Row),
        new("tools.group.power", new[] { Tool.CoalPlant },
            "<path d=\"M13.8 3.2 6.6 13.2h4.6l-1.2 7.6 7.4-10.2h-4.7z\"/>",
            PowerBadge, GroupPicker.Row),
        new("tools.group.water", new[] { Tool.WaterTower },
            "<path d=\"M12 3.6c3.1 4.3 5.6 7.5 5.6 10.6a5.6 5.6 0 0 1-11.2 0c0-3.1 2.5-6.3 5.6-10.6z\"/>",
            WaterBadge, GroupPicker.Row),
        new("tools.group.services", Services,
            "<path d=\"M12 3.8l8 4.2v1.6H4V8z\"/><path d=\"M4.6 17.6h14.8v2.2H4.6z\"/>" +
            "<path d=\"M6.2 10.6h2.4v6.2H6.2zM10.8 10.6h2.4v6.2h-2.4zM15.4 10.6h2.4v6.2h-2.4z\"/>",
            ServicesBadge, GroupPicker.Row),
        // The picker's column layout — its modal swaps the strip for the
        // wide two-column grid (`ResourcePanel`).
        new("tools.group.resources", SiteTools,
            LineSign("M12 3l6 6l-6 12l-6-12zM6 9h12"), "d97340", GroupPicker.Column),
        // The picker's shape layout — its modal swaps the strip for three
        // wide rows (`LandscapingPanel`).
        new("tools.group.landscaping", LandShapes,
            LineSign("M2 19l6-9l4 5l3-4l7 8zM8 10l2-3l2 3"), "6f8f3a", GroupPicker.Shape),
        new("tools.group.pedestrian", Pedestrian,
            "<circle cx=\"11.4\" cy=\"4.9\" r=\"2\"/><path d=\"M8.2 8.4h3.2v5H8.2z\"/>" +
            "<path d=\"M11.6 8.4l-.6 5.4 2.4 2.4.8 3.6M11 13.8l-1.8 5.4M11.8 9.2l2.6 2.2M16.2 9.6V20\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>",
            "8a6a3a", GroupPicker.Row),
    };

    // ─── The Park and Trees pickers ──────────────────────────────
    //
    // `ParkPanel` and `TreesPanel` get their rows and names from here,
    // like the zone pickers — the modals hold no rules of their own.

    /// <summary>Every park size: its name key, its detail key, and the width
    /// it covers. Each size has its own set of looks.</summary>
    public static readonly (ParkSize Size, string NameKey, string DetailKey, int CellsPerSite)[] ParkSizes =
    {
        (ParkSize.Small, "tools.park.size.small.name", "tools.park.size.small.detail", 1),
        (ParkSize.Medium, "tools.park.size.medium.name", "tools.park.size.medium.detail", 2),
        (ParkSize.Large, "tools.park.size.large.name", "tools.park.size.large.detail", 3),
    };

    /// <summary>Every small-park look: its <see cref="ParkLook"/>, its name
    /// key, and its detail key — the detail names what the look puts in the
    /// park.</summary>
    public static readonly (ParkLook Look, string NameKey, string DetailKey)[] ParkLooks =
    {
        (ParkLook.Lawn, "tools.park.lawn.name", "tools.park.lawn.detail"),
        (ParkLook.Grove, "tools.park.grove.name", "tools.park.grove.detail"),
        (ParkLook.Fountain, "tools.park.fountain.name", "tools.park.fountain.detail"),
        (ParkLook.Playground, "tools.park.playground.name", "tools.park.playground.detail"),
    };

    /// <summary>Every medium-park look, in picker order.</summary>
    public static readonly (MediumParkLook Look, string NameKey, string DetailKey)[] MediumParkLooks =
    {
        (MediumParkLook.DuckPond, "tools.park.duck_pond.name", "tools.park.duck_pond.detail"),
        (MediumParkLook.CommunityGarden, "tools.park.community_garden.name", "tools.park.community_garden.detail"),
        (MediumParkLook.GazeboGreen, "tools.park.gazebo_green.name", "tools.park.gazebo_green.detail"),
        (MediumParkLook.DogPark, "tools.park.dog_park.name", "tools.park.dog_park.detail"),
    };

    /// <summary>Every large-park look, in picker order.</summary>
    public static readonly (LargeParkLook Look, string NameKey, string DetailKey)[] LargeParkLooks =
    {
        (LargeParkLook.BotanicalGarden, "tools.park.botanical_garden.name", "tools.park.botanical_garden.detail"),
        (LargeParkLook.LakePark, "tools.park.lake_park.name", "tools.park.lake_park.detail"),
        (LargeParkLook.Meadow, "tools.park.meadow.name", "tools.park.meadow.detail"),
        (LargeParkLook.AdventurePlayground, "tools.park.adventure_playground.name", "tools.park.adventure_playground.detail"),
    };

    /// <summary>The name of the look a park setting carries — null for a
    /// setting nothing uses.</summary>
    public static string? ParkLookName(int setting)
        => ParkOf(setting) is var (size, look)
            ? Strings.Get(ParkLooksOf(size).FirstOrDefault(l => l.Setting == look).NameKey)
            : null;

    /// <summary>The species the Trees tool can plant, each with its name key
    /// and the detail key for the picker row.</summary>
    public static readonly (Species Species, string NameKey, string DetailKey)[] TreeSpecies =
    {
        (Species.Pine, "tools.trees.pine.name", "tools.trees.pine.detail"),
        (Species.Oak, "tools.trees.oak.name", "tools.trees.oak.detail"),
        (Species.Birch, "tools.trees.birch.name", "tools.trees.birch.detail"),
        (Species.Poplar, "tools.trees.poplar.name", "tools.trees.poplar.detail"),
        (Species.Palm, "tools.trees.palm.name", "tools.trees.palm.detail"),
        (Species.Mixed, "tools.trees.mixed.name", "tools.trees.mixed.detail"),
    };

    /// <summary>The tree-planting densities, in the Trees picker's order:
    /// name, detail, and the <see cref="TreeDensity"/> value the picker's
    /// index carries.</summary>
    public static readonly (TreeDensity Density, string NameKey, string DetailKey)[] TreeDensities =
    {
        (TreeDensity.Sparse, "tools.trees.density.sparse.name", "tools.trees.density.sparse.detail"),
        (TreeDensity.Medium, "tools.trees.density.medium.name", "tools.trees.density.medium.detail"),
        (TreeDensity.Dense, "tools.trees.density.dense.name", "tools.trees.density.dense.detail"),
    };

    /// <summary>The Land tool's three operations, in the panel's order: name,
    /// detail, and the <see cref="LandOp"/> the index carries. The shape itself
    /// lives on <see cref="Tool.LandTile"/>/<see cref="Tool.LandRect"/>/<see cref="Tool.LandCircle"/>.</summary>
    public static readonly (LandOp Op, string NameKey, string DetailKey)[] LandOps =
    {
        (LandOp.Raise, "tools.land.raise.name", "tools.land.raise.detail"),
        (LandOp.Lower, "tools.land.lower.name", "tools.land.lower.detail"),
        (LandOp.Flatten, "tools.land.flatten.name", "tools.land.flatten.detail"),
    };

    /// <summary>Every setting a tool picks a kind of thing by, in the
    /// panel's order — the zones' open densities, each park look, the tree
    /// species, and the Land tools' operations. A tool with no kinds has the
    /// one setting 0.</summary>
    public static int[] Settings(Tool tool, Mirror? m = null) => tool switch
    {
        Tool.Housing or Tool.Retail or Tool.Production or Tool.Office =>
            DensitiesOf(ZoneOf(tool)).Where(d => Open(ZoneOf(tool), d.Density, m))
                .Select(d => (int)d.Density).ToArray(),
        Tool.Park => ParkSizes.SelectMany(s =>
            ParkLooksOf(s.Size).Select(l => ParkSetting(s.Size, l.Setting))).ToArray(),
        Tool.Trees => TreeSpecies.Select(s => (int)s.Species).ToArray(),
        _ when IsLandTool(tool) => LandOps.Select(o => (int)o.Op).ToArray(),
        _ => new[] { 0 },
    };

    /// <summary>A setting's name — its density's, its look's, the tree
    /// species', the land operation's. A zone tool with a single density has
    /// no name.</summary>
    public static string? SettingName(Tool tool, int setting)
        => tool switch
        {
            Tool.Housing or Tool.Retail or Tool.Production or Tool.Office =>
                Settings(tool).Length > 1 || setting > 1
                    ? Names.Density(ZoneOf(tool), (Density)Math.Max(1, setting)) : null,
            Tool.Park => ParkLookName(setting),
            Tool.Trees => Strings.Get(
                TreeSpecies.FirstOrDefault(s => (byte)s.Species == setting).NameKey),
            _ when IsLandTool(tool) =>
                Strings.Get(LandOps.FirstOrDefault(o => (int)o.Op == setting).NameKey),
            _ => null,
        };

    /// <summary>The glyph a key fires — "F" for the keycode it was bound to
    /// (the payload's letter today); the device's glyph when that lands.</summary>
    public static string KeyOf(string action)
    {
        foreach (var bound in InputMap.ActionGetEvents(action))
            if (bound is InputEventKey key)
            {
                // The bound physical key is mapped through the current keyboard layout, so the
                // glyph matches the key cap the player actually sees.
                var code = DisplayServer.KeyboardGetKeycodeFromPhysical(key.PhysicalKeycode);
                // One keycode is drawn as ⌫. Printable ASCII from 33 to 126 is shown as the
                // character itself; for example, keycode 70 gives "F". Space and everything else
                // get the engine's own key name.
                return (long)code is 4194308 ? "⌫"
                    : (long)code > 32 && (long)code < 127 ? ((char)(int)code).ToString()
                        : OS.GetKeycodeString(code);
            }
        // An action bound only to non-key events, or not bound at all, gives "".
        return "";
    }

    /// <summary>One tool's line in the help panel — what it does and how to
    /// wield it. Fits the bottom strip's width.</summary>
    public static string Hint(Tool tool) => tool switch
    {
        Tool.Inspect => Strings.Get("tools.inspect.hint"),
        Tool.ShowRoute => Strings.Get("tools.show_route.hint"),
        Tool.BrateTor => Strings.Get("tools.bratetor.hint"),
        Tool.MayorsHouse => Strings.Get("tools.mayors_house.hint"),
        Tool.Housing => Strings.Get("tools.housing.hint"),
        Tool.Retail => Strings.Get("tools.retail.hint"),
        Tool.Production => Strings.Get("tools.production.hint"),
        Tool.Office => Strings.Get("tools.office.hint"),
        Tool.Dezone => Strings.Get("tools.dezone.hint"),
        Tool.Road => Strings.Get("tools.road.hint"),
        Tool.Street => Strings.Get("tools.street.hint"),
        Tool.DirtRoad => Strings.Get("tools.dirt_road.hint"),
        Tool.Trail => Strings.Get("tools.trail.hint"),
        Tool.TrailHead => Strings.Get("tools.trail_head.hint"),
        Tool.Walkway => Strings.Get("tools.walkway.hint"),
        Tool.Rail => Strings.Get("tools.rail.hint"),
        Tool.Station => Strings.Get("tools.station.hint"),
        Tool.Depot => Strings.Get("tools.depot.hint"),
        Tool.CoalPlant or Tool.WaterTower or Tool.Farmhouse or Tool.LumberCamp
            or Tool.MineHead => Strings.Get("tools.hint.place"),
        Tool.Park => Strings.Get("tools.park.hint"),
        Tool.Court or Tool.Tennis or Tool.Ballfield or Tool.Soccer or Tool.Football
            or Tool.Skatepark or Tool.Rink or Tool.Gym or Tool.Pool
            => Strings.Get("tools.hint.place_lifts"),
        Tool.SplashPad => Strings.Get("tools.splash_pad.hint"),
        Tool.Plaza => Strings.Get("tools.plaza.hint"),
        Tool.Trees => Strings.Get("tools.trees.hint"),
        Tool.School => Strings.Get("tools.school.hint"),
        Tool.Clinic or Tool.Police or Tool.Fire => Strings.Get("tools.hint.place_after_hall"),
        Tool.SiteZone => Strings.Get("tools.site_zone.hint"),
        Tool.LandTile => Strings.Get("tools.land_tile.hint"),
        Tool.LandRect => Strings.Get("tools.land_rect.hint"),
        Tool.LandCircle => Strings.Get("tools.land_circle.hint"),
        Tool.Bulldoze => Strings.Get("tools.bulldoze.hint"),
        _ => "",
    };

    /// <summary>Dollars for the strip, in the game's one format — the menus',
    /// the picker's, its panel's, and the preview's, one seam.</summary>
    public static string Money(long dollars) => Names.Money(dollars);

    /// <summary>Line tools' per-tile rate, off the same seam the toolbar's
    /// fixed costs read.</summary>
    private static long? LineCost(Tool tool, Tuning tuning) => tool switch
    {
        Tool.Trail => tuning.TrailCost,
        Tool.Walkway => tuning.WalkwayCost,
        _ => null,
    };

    /// <summary>A price with its unit: line tools paint a run at a per-tile
    /// rate, and a zone's price is the density's own cost for one lot
    /// (<c>Densities.ZoneCost</c>), so the strip shows the price of the
    /// setting <see cref="Build"/> will paint.</summary>
    private static string PerTile(long dollars)
        => Strings.Get("tools.cost.per_tile", new (string, object)[] { ("cost", Money(dollars)) });

    /// <summary>What the player pays for it — the strip's 💰, and the
    /// density ladder's per-lot cost column. A zone or park price takes a
    /// setting; a price off a placed building reads the spec's own cost.</summary>
    public static string CostLabel(Tool tool, Tuning tuning, int setting = 1) => tool switch
    {
        Tool.Housing or Tool.Retail or Tool.Production or Tool.Office
            => PerTile(Densities.ZoneCost(ZoneOf(tool), (Density)Math.Max(1, setting), tuning)),
        Tool.Dezone => Strings.Get("tools.cost.free"),
        Tool.Road => PerTile(tuning.RoadCost),
        Tool.Street => PerTile(tuning.StreetCost),
        Tool.DirtRoad => PerTile(tuning.DirtCost),
        Tool.Trail => PerTile(tuning.TrailCost),
        Tool.Walkway => PerTile(tuning.WalkwayCost),
        Tool.Rail => PerTile(tuning.RailCost),
        Tool.Park => tuning.SpecFor(ParkKind(ParkOf(setting)?.Size ?? ParkSize.Small)) is { } parkSpec
            ? Money(parkSpec.Cost) : "",
        _ when IsPlaceTool(tool) && tuning.SpecFor(PlaceKind(tool)) is { } placeSpec =>
            Money(placeSpec.Cost),
        Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead => Money(tuning.SiteCost),
        Tool.SiteZone => Strings.Get("tools.preview.free"), // the claims cost nothing
        Tool.Trees => PerTile(tuning.TreeCost),
        // Per-level, matching the panel's own phrasing — not the strip's
        // per-tile rate, which reads as a click cost rather than what the
        // brush's drag will spend.
        Tool.LandTile or Tool.LandRect or Tool.LandCircle
            => Strings.Get("tools.cost.per_level", new (string, object)[] { ("cost", Money(tuning.TerraformCost)) }),
        _ => "",
    };

    /// <summary>
    /// Arms are tried in order. Park and every other building tool click through the IsPlaceTool
    /// arm. The Resources sites and the single-tile land shape are clicks without being place
    /// tools. Anything unlisted has no gesture.
    /// </summary>
    public static GestureKind Gesture(Tool tool) => tool switch
    {
        Tool.Housing or Tool.Retail or Tool.Production or Tool.Office or Tool.Dezone or Tool.Bulldoze => GestureKind.Rect,
        Tool.Road or Tool.Street or Tool.DirtRoad or Tool.Trail or Tool.Walkway or Tool.Rail => GestureKind.Line,
        Tool.SiteZone => GestureKind.Rect,
        // The land tool's rectangle and circle shapes drag out their area;
        // the single-tile shape is a click, same as a place tool.
        Tool.LandRect or Tool.LandCircle => GestureKind.Rect,
        _ when IsPlaceTool(tool) => GestureKind.Click,
        Tool.Trees => GestureKind.Brush,
        Tool.Inspect or Tool.ShowRoute or Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead
            or Tool.LandTile => GestureKind.Click,
        _ => GestureKind.None,
    };

    /// <summary>The zone a zone tool paints.</summary>
    public static Zone ZoneOf(Tool tool) => tool switch
    {
        Tool.Housing => Zone.Housing,
        Tool.Retail => Zone.Retail,
        Tool.Production => Zone.Manufacturing,
        Tool.Office => Zone.Office,
        _ => Zone.None,
    };

    /// <summary>The zone tool that paints a zone.</summary>
    public static Tool ToolOf(Zone zone) => zone switch
    {
        Zone.Housing => Tool.Housing,
        Zone.Retail => Tool.Retail,
        Zone.Manufacturing => Tool.Production,
        Zone.Office => Tool.Office,
        _ => Tool.None,
    };

    /// <summary>Whether a tool is one a density picker's parts choose for.</summary>
    public static bool Zones(Tool tool) =>
        tool is Tool.Housing or Tool.Retail or Tool.Production or Tool.Office;

    /// <summary>A zone aim's name for the preview's hint line.</summary>
    public static string Describe(ZoneAim aim) => aim switch
    {
        ZoneAim.NorthSouth => Strings.Get("tools.aim.north_south"),
        ZoneAim.EastWest => Strings.Get("tools.aim.east_west"),
        ZoneAim.NorthEastSouthWest => Strings.Get("tools.aim.northeast_southwest"),
        ZoneAim.SouthEastNorthWest => Strings.Get("tools.aim.southeast_northwest"),
        ZoneAim.North => Strings.Get("tools.aim.north"),
        ZoneAim.East => Strings.Get("tools.aim.east"),
        ZoneAim.South => Strings.Get("tools.aim.south"),
        ZoneAim.West => Strings.Get("tools.aim.west"),
        ZoneAim.NorthEast => Strings.Get("tools.aim.northeast"),
        ZoneAim.SouthEast => Strings.Get("tools.aim.southeast"),
        ZoneAim.SouthWest => Strings.Get("tools.aim.southwest"),
        ZoneAim.NorthWest => Strings.Get("tools.aim.northwest"),
        _ => "",
    };

    /// <summary>Every density a zone offers, with its name in the speaking
    /// player's tongue.</summary>
    public static (Density Density, string Name)[] DensitiesOf(Zone zone)
        => DensityKeysOf(zone).Select(d => (d.Density, Strings.Get(d.NameKey))).ToArray();

    /// <summary>
    /// Densities start at 1. Zone.None, and any other zone not listed, offers none.
    /// </summary>
    private static (Density Density, string NameKey)[] DensityKeysOf(Zone zone) => zone switch
    {
        Zone.Housing => new[]
        {
            ((Density)1, "tools.density.housing.single"), ((Density)2, "tools.density.housing.multi"),
            ((Density)3, "tools.density.housing.walk_up"), ((Density)4, "tools.density.housing.mid_rise"),
            ((Density)5, "tools.density.housing.high_rise"), ((Density)6, "tools.density.housing.tower"),
        },
        Zone.Retail => new[]
        {
            ((Density)1, "tools.density.retail.neighborhood"), ((Density)2, "tools.density.retail.community"),
            ((Density)3, "tools.density.retail.regional"),
        },
        Zone.Manufacturing => new[]
        {
            ((Density)1, "tools.density.production.low"), ((Density)2, "tools.density.production.medium"),
            ((Density)3, "tools.density.production.high"),
        },
        Zone.Office => new[]
        {
            ((Density)1, "tools.density.office.park"), ((Density)2, "tools.density.office.walk_up"),
            ((Density)3, "tools.density.office.mid_rise"), ((Density)4, "tools.density.office.high_rise"),
            ((Density)5, "tools.density.office.tower"),
        },
        _ => Array.Empty<(Density, string)>(),
    };

    /// <summary>
    /// With no mirror, no mail counts as read and the default tuning decides.
    /// </summary>
    public static bool Open(Zone zone, Density density, Mirror? m)
        => Densities.Unlocked(zone, density, m?.MailRead, m?.Tuning ?? Tuning.Default);

    /// <summary>Why a density is locked ("requires 1000 population", or
    /// "never" for a density no population opens).</summary>
    public static string Unlocks(Zone zone, Density density, Tuning t)
    {
        // A density opened by the offices milestone is described by that milestone before any
        // population figure.
        if (Milestones.DensityOpener(zone, density) == "offices")
            return Strings.Get("tools.unlocks.offices");
        // The row is zone.Index(), and the column is the density value itself, so density 3 reads
        // column 3. A negative population means no population opens it.
        var pop = t.DensityUnlock[zone.Index()][(int)density];
        return pop < 0
            ? Strings.Get("tools.unlocks.never")
            : Strings.Get("tools.unlocks.at", new (string, object)[] { ("population", pop) });
    }

    /// <summary>Every look the picker offers for a size, each the tool's
    /// setting within that size.</summary>
    public static (int Setting, string NameKey, string DetailKey)[] ParkLooksOf(ParkSize size) => size switch
    {
        ParkSize.Medium => MediumParkLooks.Select(l => ((int)l.Look, l.NameKey, l.DetailKey)).ToArray(),
        ParkSize.Large => LargeParkLooks.Select(l => ((int)l.Look, l.NameKey, l.DetailKey)).ToArray(),
        _ => ParkLooks.Select(l => ((int)l.Look, l.NameKey, l.DetailKey)).ToArray(),
    };

    /// <summary>A park setting from its size and its look: four settings per
    /// size, each size its own looks.</summary>
    public static int ParkSetting(ParkSize size, int look) => (int)size * 4 + look;

    /// <summary>The size and look a park setting carries. Null for a setting
    /// nothing uses.</summary>
    public static (ParkSize Size, int Look)? ParkOf(int setting)
        => setting < 0 || setting >= ParkSizes.Length * 4
            ? default((ParkSize, int)?) : ((ParkSize)(setting / 4), setting % 4);

    /// <summary>The building kind a park size is built as.</summary>
    public static BuildingKind ParkKind(ParkSize size) => size switch
    {
        ParkSize.Medium => BuildingKind.ParkMedium,
        ParkSize.Large => BuildingKind.ParkLarge,
        _ => BuildingKind.Park,
    };

    /// <summary>The park size a building kind is named as — null for a kind
    /// that isn't a park.</summary>
    public static ParkSize? ParkSizeOf(BuildingKind kind) => kind switch
    {
        BuildingKind.Park => ParkSize.Small,
        BuildingKind.ParkMedium => ParkSize.Medium,
        BuildingKind.ParkLarge => ParkSize.Large,
        _ => null,
    };

    public const int MaxBrush = 5;

    /// <summary>Every brush tile in <paramref name="radius"/> of
    /// <paramref name="middle"/> — a circle, radius 1 being the 3×3 square.
    /// Bounds are the sim's to check.</summary>
    public static IEnumerable<Tile> Brush(Tile middle, int radius)
    {
        // The test uses r(r+1) rather than r², which rounds the circle out. Radius 0 is the middle
        // alone. Radius 1 allows 2, so the corners at 1+1 are in and the brush is the 3×3 square
        // of 9 tiles. Radius 2 allows 6, so (2,1) at 5 is in and (2,2) at 8 is out, for 21 tiles.
        // A negative radius yields nothing.
        for (var dy = -radius; dy <= radius; dy++)
            for (var dx = -radius; dx <= radius; dx++)
                if (dx * dx + dy * dy <= radius * (radius + 1))
                    yield return new Tile(middle.X + dx, middle.Y + dy);
    }

    /// <summary>
    /// The Resources sites, Trees and the land shapes map to None, so IsPlaceTool is false for
    /// them.
    /// </summary>
    public static BuildingKind PlaceKind(Tool tool) => tool switch
    {
        Tool.BrateTor => BuildingKind.BrateTor,
        Tool.MayorsHouse => BuildingKind.MayorsHouse,
        Tool.TrailHead => BuildingKind.TrailHead,
        Tool.CoalPlant => BuildingKind.CoalPlant,
        Tool.WaterTower => BuildingKind.WaterTower,
        Tool.Park => BuildingKind.Park,
        Tool.Court => BuildingKind.BasketballCourt,
        Tool.Tennis => BuildingKind.TennisCourts,
        Tool.Ballfield => BuildingKind.BaseballField,
        Tool.Plaza => BuildingKind.Plaza,
        Tool.Soccer => BuildingKind.SoccerPitch,
        Tool.Football => BuildingKind.FootballField,
        Tool.Skatepark => BuildingKind.Skatepark,
        Tool.Rink => BuildingKind.IceRink,
        Tool.Gym => BuildingKind.Gym,
        Tool.Pool => BuildingKind.CommunityPool,
        Tool.SplashPad => BuildingKind.SplashPad,
        Tool.School => BuildingKind.School,
        Tool.Clinic => BuildingKind.Clinic,
        Tool.Police => BuildingKind.Police,
        Tool.Fire => BuildingKind.Fire,
        Tool.Station => BuildingKind.Station,
        Tool.Depot => BuildingKind.Depot,
        _ => BuildingKind.None,
    };

    /// <summary>Whether a tool places a building with a click —
    /// <see cref="PlaceKind"/> speaking.</summary>
    public static bool IsPlaceTool(Tool tool) => PlaceKind(tool) != BuildingKind.None;

    /// <summary>A Resources tool's site kind — null for a tool that isn't one.</summary>
    public static SiteKind? SiteKindOf(Tool tool) => tool switch
    {
        Tool.Farmhouse => SiteKind.Farmhouse,
        Tool.LumberCamp => SiteKind.LumberCamp,
        Tool.MineHead => SiteKind.MineHead,
        _ => null,
    };

    /// <summary>Whether a tool is one of the Resources group's — the three
    /// fixed-size sites and the site-zone claim. The Landscaping group's land
    /// tools are their own seam (<see cref="IsLandTool"/>).</summary>
    public static bool IsSiteTool(Tool tool) => tool is Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead
        or Tool.SiteZone;

    /// <summary>Whether a tool raises or lowers land — the Landscaping tool
    /// group's three shape tools.</summary>
    public static bool IsLandTool(Tool tool) => tool is Tool.LandTile or Tool.LandRect or Tool.LandCircle;

    /// <summary>The overlay a tool's own use of the map needs, reverting
    /// when the player moves on: the Resources tools read the resources
    /// overlay, and the shaping tools read the topography overlay.</summary>
    public static Overlay? ForcedOverlay(Tool tool) => IsSiteTool(tool) ? Overlay.Resources
        : IsLandTool(tool) ? Overlay.Topography : null;

    /// <summary>A tile's level — its lowest corner.</summary>
    public static int LevelOf(Map map, Tile t)
    {
        var (a, b, c, d) = Slopes.CornerLevels(map, t.X, t.Y);
        // The lowest of the four corners, so a sloped tile reads as its bottom level.
        return Math.Min(Math.Min(a, b), Math.Min(c, d));
    }

    /// <summary>Why a cut or fill will not run — its plan's first rejecting
    /// block, or nothing to move at all.</summary>
    public static string WhyBlocked(TerraformCmd command, Mirror m)
        => Sim.Terraform.Check(command, m.Map, m.Tuning) is null
           && Sim.Terraform.Plan(command, m.Map, m.Tuning).Blocks is [var first, ..]
            ? Describe(first.Block)
            : Strings.Get("tools.reject.nothing_to_move");

    /// <summary>The blueprint a building-line command carries — null for any
    /// other command.</summary>
    public static Tile[]? PathOf(Command command) => command switch
    {
        RoadCmd r => r.Path,
        StreetCmd s => s.Path,
        DirtRoadCmd d => d.Path,
        _ => null,
    };

    /// <summary>Why a blueprint won't go through (<c>NetworkPaths</c>,
    /// <c>Grading</c>). Rail's own arrangement is its own rule, not the
    /// streets'.</summary>
    public static string WhyBlocked(Tile[] path, Mirror m)
    {
        // An open bridge is reported before grading. Grading is asked only when every tile is on
        // the map and the path needs it, and only its first block is named.
        if (OpenBridge(path, m)) return OpenBridgeWords;

        return path.All(t => m.Map.InBounds(t.X, t.Y)) && Grading.Needed(path, m.Map)
               && Grading.Plan(path, m.Map, m.Tuning) is { Blocks: [var first, ..] }
            ? GradingBlocked(first.Block)
            : Describe(RejectReason.Blocked);
    }

    private static string OpenBridgeWords => Strings.Get("tools.reject.open_bridge");

    private static string GradingBlocked(LandBlock why)
        => Strings.Get("tools.reject.grading", new (string, object)[] { ("block", Describe(why)) });

    /// <summary>The rail preview: track faults red, new border stubs
    /// valid, bridge decks by their own check — and the grading plan when
    /// the track needs one.</summary>
    private static TerraformPlan? RailPreview(Tile[] path, Mirror m, List<(Tile, TileCheck)> tiles,
        out List<Tile>? graded)
    {
        var map = m.Map;
        graded = null;
        var trackFaults = new HashSet<Tile>();
        var rails = new Rails.Plan(map, path);
        // A road tile is a track fault when Rails.Crossing refuses the meeting of the road's links
        // with the new track's links through it.
        for (var i = 0; i < path.Length; i++)
        {
            var t = path[i];
            if (Roads.IsRoad(map, t.X, t.Y) && !Rails.Crossing(map, t.X, t.Y, Roads.Links(map, t.X, t.Y), rails.Links(t.X, t.Y)))
                trackFaults.Add(t);
        }

        // The curve-radius rule, coloured the same way — refusal is never silent.
        foreach (var (t, _) in Rails.ShapeFaults(map, path, m.Tuning)) trackFaults.Add(t);

        TerraformPlan? grade = null;
        // A grade fault with a grading plan shows the re-levelled ground. Blocked re-levelled
        // tiles are painted Invalid here, and unblocked ones off the path go to graded. With no
        // plan at all, the raw grade faults turn red instead.
        if (Rails.GradeFault(map, path, m.Tuning) is not null)
        {
            var whole = new HashSet<Tile>(path);
            if (Sim.RailGrading.Plan(path, map, m.Tuning) is { } plan)
            {
                grade = plan;
                // graded stays null unless a grading plan exists. An empty list means a plan that
                // re-levels nothing off the path.
                graded = [];
                var blocked = plan.Blocks.Select(b => b.Tile).ToHashSet();
                foreach (var t in Touched(map, plan))
                    if (blocked.Contains(t)) tiles.Add((t, TileCheck.Blocked));
                    else if (!whole.Contains(t)) graded.Add(t);

                // Only a plan with no blocks is asked which tiles would still fault after grading.
                // Those tiles turn red, so a gradable climb that still breaks the rule is never
                // shown as fine.
                if (plan.Blocks.Count == 0)
                    foreach (var t in Sim.RailGrading.Faults(path, map, m.Tuning, plan))
                        trackFaults.Add(t);
            }
            else
                foreach (var (t, _) in Rails.GradeFaults(map, path, m.Tuning)) trackFaults.Add(t);
        }

        var stubs = NewStubs(new RailCmd(path), map, m.Tuning).SelectMany(p => p.Stub()).ToHashSet();
        var bridges = Bridges.Find(map, path, m.Tuning.BridgeMax);
        for (var i = 0; i < path.Length; i++)
        {
            var t = path[i];
            // Each path tile takes the first that applies: a track fault is Invalid, a new border
            // stub is Valid, a bridge deck takes the deck check, and anything else takes the plain
            // rail-tile check. Grading tiles were added earlier, so a blocked tile on the path can
            // appear twice.
            tiles.Add((t, trackFaults.Contains(t) ? TileCheck.Blocked
                : stubs.Contains(t) ? TileCheck.Ok
                : bridges.OnDeck[i] ? DeckCheck(map, bridges, t) : Validation.RailTile(map, map.Index(t.X, t.Y))));
        }
        return grade;
    }

    /// <summary>
    /// A fault anywhere in the bridge layout turns every deck tile Invalid, whatever the tile's own
    /// deck check would say.
    /// </summary>
    private static TileCheck DeckCheck(Map map, BridgePlan bridges, Tile t)
        => bridges.Fault is not null ? TileCheck.Blocked : Bridges.DeckTile(map, map.Index(t.X, t.Y));

    /// <summary>The money a path's bridges will cost.</summary>
    public static long BridgeCost(Command command, Mirror m)
    {
        var map = m.Map;
        Tile[]? path = command is RailCmd rail ? rail.Path : PathOf(command);
        // The cost is the deck tile count times Tuning.BridgeCost. For example, 3 deck tiles at
        // 500 come to 1500. Paths that are not road or rail, and paths with any off-map tile, cost
        // 0.
        return path is { } p && p.All(t => map.InBounds(t.X, t.Y))
               ? Bridges.Find(map, p, m.Tuning.BridgeMax).OnDeck.Count(on => on) * m.Tuning.BridgeCost : 0;
    }

    public static List<ExportPoint> NewStubs(Command command, Map map, Tuning tuning)
    {
        var (path, mode) = command switch
        {
            RoadCmd r => (r.Path, ExportMode.Road),
            RailCmd r => (r.Path, ExportMode.Rail),
            _ => default((Tile[]? Path, ExportMode Mode)),
        };
        // Only road and rail commands can open stubs. Other commands, off-map paths and a null
        // from Borders.StubsFor all give a fresh empty list, never null.
        return path is null || !path.All(t => map.InBounds(t.X, t.Y))
            ? new List<ExportPoint>() : Borders.StubsFor(map, path, mode, tuning) ?? new List<ExportPoint>();
    }

    /// <summary>What a command would do past the border, said down where a
    /// rejection speaks — null when nothing opens or closes there.</summary>
    public static string? WayOutNote(Command command, Mirror m)
    {
        var map = m.Map;
        // A command that opens a stub is reported as opening, even if it also closes one.
        if (NewStubs(command, map, m.Tuning).Count > 0)
            return Strings.Get("tools.way_out.opens");

        // A bulldoze that removes every road export point on the map gets the "last way out" line.
        // Otherwise the closed stubs are counted.
        if (command is BulldozeCmd bulldoze && Borders.StubsIn(map, bulldoze.Rect) is { Count: > 0 } lost)
        {
            if (lost.Any(p => p.IsRoad) && map.ExportPoints.Where(p => p.IsRoad).All(lost.Contains))
                return Strings.Get("tools.way_out.closes_last");
            return Strings.Plural("tools.way_out.closes", lost.Count,
                new (string, object)[] { ("count", lost.Count) });
        }

        return null;
    }

    /// <summary>Why a rail blueprint won't go through — the same block the
    /// preview painted, said in words.</summary>
    public static string WhyBlocked(RailCmd command, Mirror m)
    {
        // The order matters. Off-map comes first because every later check indexes the map. An
        // open bridge, an invalid rail tile and a refused crossing each give their own line before
        // any grading block. A grade fault with no blocked plan falls to the plain Blocked line.
        var map = m.Map;
        var path = command.Path;
        if (path.Any(t => !map.InBounds(t.X, t.Y))) return Describe(RejectReason.OutOfBounds);
        if (OpenBridge(path, m)) return OpenBridgeWords;
        if (path.Any(t => Validation.RailTile(map, map.Index(t.X, t.Y)) == TileCheck.Blocked)) return Describe(RejectReason.Blocked);
        if (!Rails.TrackCrosses(map, path))
            return Strings.Get("tools.reject.rail_crossing");
        if (Rails.GradeFault(map, path, m.Tuning) is not null && Sim.RailGrading.Plan(path, map, m.Tuning) is { Blocks: [var first, ..] })
            return GradingBlocked(first.Block);
        return Describe(RejectReason.Blocked);
    }

    /// <summary>Whether a path's bridge planner refuses it as blocked.</summary>
    private static bool OpenBridge(Tile[] path, Mirror m)
    {
        // Only a Blocked bridge fault counts here. Other bridge faults are left to the deck check,
        // and an off-map path is never an open bridge.
        var map = m.Map;
        return path.All(t => map.InBounds(t.X, t.Y))
               && Bridges.Find(map, path, m.Tuning.BridgeMax).Fault is RejectReason.Blocked;
    }

    /// <summary>What stops the ground from being graded, in the player's words.</summary>
    public static string Describe(LandBlock why) => why switch
    {
        LandBlock.Water => Strings.Get("tools.land_block.water"),
        LandBlock.Pier => Strings.Get("tools.land_block.border"),
        LandBlock.Street => Strings.Get("tools.land_block.road"),
        LandBlock.Building => Strings.Get("tools.land_block.building"),
        LandBlock.Lot => Strings.Get("tools.land_block.lot"),
        LandBlock.Zone => Strings.Get("tools.land_block.zone"),
        LandBlock.Extension => Strings.Get("tools.land_block.claim"),
        LandBlock.Track => Strings.Get("tools.land_block.rail"),
        LandBlock.Span => Strings.Get("tools.land_block.bridge"),
        LandBlock.Walkway => Strings.Get("tools.land_block.walkway"),
        _ => Strings.Get("tools.land_block.other"),
    };

    /// <summary>A walkway path's own headline — a slope it cannot climb says
    /// so, distinct from a blocked tile the way the rail's is from a road
    /// crossing.</summary>
    private static string WhyBlocked(WalkwayCmd command, Mirror m)
    {
        // The grading headline appears only when the path is on the map, every tile passes the
        // walkway path check, a walkway fault remains, and the grading plan has a block.
        // Everything else reads plain Blocked.
        var map = m.Map;
        var path = command.Path;
        if (path.All(t => map.InBounds(t.X, t.Y))
            && path.All(t => Paths.PathTile(map, map.Index(t.X, t.Y), true) != TileCheck.Blocked)
            && Validation.WalkwayFault(map, path) is not null
            && Grading.Plan(path, map, m.Tuning, built: Paths.Built) is { Blocks: [var first, ..] })
            return GradingBlocked(first.Block);
        return Describe(RejectReason.Blocked);
    }

    /// <summary>Why a command won't run, in the player's words.</summary>
    public static string Describe(RejectReason reason, Command command, Mirror m) => (reason, command) switch
    {
        (RejectReason.Blocked, RailCmd rail) => WhyBlocked(rail, m),
        (RejectReason.TooSteep, RailCmd) => Strings.Get("tools.reject.rail_too_steep"),
        (RejectReason.Banked, RailCmd) => Strings.Get("tools.reject.rail_banked"),
        (RejectReason.Blocked, PlaceCmd { Kind: BuildingKind.Station or BuildingKind.Depot } p)
            when m.Tuning.SpecFor(p.Kind) is { } spec
                 && Stations.Size(spec, p.Facing) is var (w, h)
                 && !Stations.PlatformFits(m.Map, p.X, p.Y, w, h, p.Facing)
            => Strings.Get("tools.reject.station_track"),
        (RejectReason.Blocked, PlaceCmd { Kind: BuildingKind.MayorsHouse }) when m.HasMayorsHouse
            => Strings.Get("tools.reject.mayors_house_built"),
        (RejectReason.Sloped, PlaceCmd { Kind: BuildingKind.TrailHead })
            => Strings.Get("tools.reject.trail_head_flat"),
        (RejectReason.Blocked, TerraformCmd terraform) => WhyBlocked(terraform, m),
        (RejectReason.Blocked, WalkwayCmd walkway) => WhyBlocked(walkway, m),
        (RejectReason.TooSteep, WalkwayCmd) => Strings.Get("tools.reject.walkway_too_steep"),
        (RejectReason.Banked, WalkwayCmd) => Strings.Get("tools.reject.walkway_banked"),
        (RejectReason.Blocked, _) when PathOf(command) is { } path => WhyBlocked(path, m),
        _ => Describe(reason),
    };

    /// <summary>The tiles whose corners a plan re-levels.</summary>
    private static IEnumerable<Tile> Touched(Map map, TerraformPlan plan)
    {
        var seen = new HashSet<Tile>();
        foreach (var c in plan.Corners)
        {
            // Plan corners are indexed on the (Width + 1)-wide corner grid, and corner (cx, cy)
            // touches the tiles from (cx−1, cy−1) to (cx, cy). For example, on a 10-wide map
            // corner 25 is (3, 2) and touches (2,1), (3,1), (2,2) and (3,2). Border corners lose
            // their off-map tiles, and seen yields each tile once however many of its corners
            // move.
            var cx = c % (map.Width + 1);
            var cy = c / (map.Width + 1);
            for (var ty = cy - 1; ty <= cy; ty++)
                for (var tx = cx - 1; tx <= cx; tx++)
                    if (map.InBounds(tx, ty) && seen.Add(new Tile(tx, ty))) yield return new Tile(tx, ty);
        }
    }

    private static IEnumerable<Tile> RectTiles(Map map, Rect r)
    {
        for (var y = Math.Max(r.Y, 0); y < Math.Min(r.Y + r.H, map.Height); y++)
            for (var x = Math.Max(r.X, 0); x < Math.Min(r.X + r.W, map.Width); x++)
                yield return new Tile(x, y);
    }

    /// <summary>Who a site claims and who releases their claim — null for
    /// contested ground, whose restyle is a no-op.</summary>
    public static SiteReach? Reach(Map map, SiteKind kind, int siteX, int siteY, Tuning tuning)
    {
        // Contested ground has no place plan, so it has no reach.
        if (SiteZones.PlacePlan(map, kind, siteX, siteY, tuning) is not { } plan) return null;
        // Plan entries are row-major indices. For example, on a 64-wide map index 130 is (2, 2).
        return new SiteReach([.. plan.Claim.Select(i => new Tile(i % map.Width, i / map.Width))],
            [.. plan.Release.Select(i => new Tile(i % map.Width, i / map.Width))]);
    }

    /// <summary>
    /// Reasons not listed here share the generic "invalid" line.
    /// </summary>
    public static string Describe(RejectReason reason) => reason switch
    {
        RejectReason.OutOfBounds => Strings.Get("tools.reject.off_map"),
        RejectReason.Blocked => Strings.Get("tools.reject.blocked"),
        RejectReason.NotAdjacent => Strings.Get("tools.reject.gap"),
        RejectReason.Insufficient => Strings.Get("tools.reject.funds"),
        RejectReason.NoBrateTor => Strings.Get("tools.reject.no_bratetor"),
        RejectReason.TooSteep => Strings.Get("tools.reject.too_steep"),
        RejectReason.Banked => Strings.Get("tools.reject.banked"),
        RejectReason.TooSharp => Strings.Get("tools.reject.too_sharp"),
        RejectReason.NotASpot => Strings.Get("tools.reject.not_a_spot"),
        RejectReason.RoadsOnly => Strings.Get("tools.reject.roads_only"),
        RejectReason.Bent => Strings.Get("tools.reject.bent"),
        RejectReason.TooLong => Strings.Get("tools.reject.too_long"),
        RejectReason.NoRoad => Strings.Get("tools.reject.no_road"),
        RejectReason.Unread => Strings.Get("tools.reject.unread"),
        _ => Strings.Get("tools.reject.invalid"),
    };

    /// <summary>
    /// Tools missing here, such as Park, Plaza, SplashPad and WaterTower, ignore the chosen facing,
    /// and Build gives them South.
    /// </summary>
    public static bool Rotates(Tool tool) => tool
        is Tool.BrateTor or Tool.MayorsHouse or Tool.TrailHead or Tool.Station or Tool.Depot or Tool.CoalPlant or Tool.Court or Tool.Tennis
        or Tool.Ballfield or Tool.Soccer or Tool.Football or Tool.Skatepark or Tool.Rink or Tool.Gym or Tool.Pool
        or Tool.School or Tool.Clinic or Tool.Police or Tool.Fire
        or Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead;

    /// <summary>A facing turned by <paramref name="step"/> quarter turns.</summary>
    public static Facing Rotated(Facing facing, int step = 1) => (Facing)(((byte)facing + step % 4 + 4) % 4);

    /// <summary>The wire command a gesture becomes. <paramref name="density"/>
    /// is the setting a zone tool reads — housing, retail, and production
    /// carry all the kinds they offer, so a drag paints what the panel chose.</summary>
    public static Command? Build(Tool tool, Tile start, Tile end, bool flip, Density density, Facing facing, ZoneChoice choice, Diamond diamond, Tuning tuning,
        Tile? join = null, int look = 0)
    {
        // rect is built for every tool but read only by the rectangle tools. A place tool whose
        // kind has no spec falls through every arm and gives null.
        var rect = Rect.FromCorners(start, end);
        // The place anchor puts the clicked tile on the footprint's middle. The offset is (w − 1)
        // / 2: a 3-wide building shifts by 1 so the click is the centre, and a 4-wide one also
        // shifts by 1, putting the click on the lower-index middle column. Tools outside Rotates
        // are always built facing South. For Park, the setting picks both the building kind and
        // the look, and every other place tool sends look 0.
        return tool switch
        {
            Tool.Housing or Tool.Retail or Tool.Production or Tool.Office =>
                choice.Diamond
                    ? new ZoneDiamondCmd(diamond, ZoneOf(tool), density, choice.Aim)
                    : new ZoneCmd(rect, ZoneOf(tool), density, choice.Aim),

            Tool.Dezone => new DezoneCmd(rect),
            Tool.Bulldoze => new BulldozeCmd(rect),

            Tool.Road => new RoadCmd(RoadPath(start, end, flip)),
            Tool.Street => new StreetCmd(RoadPath(start, end, flip)),
            Tool.DirtRoad => new DirtRoadCmd(RoadPath(start, end, flip)),
            Tool.Trail => new TrailCmd(RoadPath(start, end, flip)),
            Tool.Walkway => new WalkwayCmd(RoadPath(start, end, flip)),
            Tool.Rail => new RailCmd(Rails.DragPath(start, end, flip, tuning.RailBendGap)),

            // An anchor: the size's own corner the clicked tile sits in, so
            // the ghost under the cursor is the building. Even sizes leave
            // what they leave — always on the map.
            _ when IsPlaceTool(tool)
                && (tool == Tool.Park && ParkOf(look) is { } park
                    ? (ParkKind(park.Size), park.Look) // a park's setting decides its size and its look
                    : (PlaceKind(tool), look)) is var (kind, placedLook)
                && tuning.SpecFor(kind) is { } spec
                && Stations.Size(spec, Rotates(tool) ? facing : Facing.South) is var (w, h)
                    => new PlaceCmd(kind, end.X - (w - 1) / 2, end.Y - (h - 1) / 2,
                        Rotates(tool) ? facing : Facing.South, tool == Tool.Park ? placedLook : 0),

            // A footprint: its corner NE of the clicked tile, so the ghost
            // sits under the cursor — same shape every other place tool uses
            // (above), only this site's own size.
            Tool.Farmhouse or Tool.LumberCamp or Tool.MineHead => SiteKindOf(tool)!.Value is var siteKind
                && tuning.SiteSize is var side
                ? new PlaceSiteCmd(siteKind, end.X - (side - 1) / 2, end.Y - (side - 1) / 2, facing)
                : null,

            Tool.SiteZone => new SiteZoneCmd(rect, start, join),

            _ => null,
        };
    }

    public static Tile[] LinePath(Tile start, Tile end, bool flip)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // >= binds tighter than ^, so flip swaps the leg taken first. For example, (0,0)→(3,1)
        // without flip runs x first: (0,0), (1,0), (2,0), (3,0), (3,1). With flip it gives (0,0),
        // (0,1), (1,1), (2,1), (3,1).
        var xFirst = Math.Abs(dx) >= Math.Abs(dy) ^ flip;
        // Both ends are always included, so the path holds |dx| + |dy| + 1 tiles. A click with
        // start equal to end yields the single start tile.
        var path = new List<Tile> { start };
        var x = start.X;
        var y = start.Y;

        void Walk(int tx, int ty)
        {
            while (x != tx) { x += Math.Sign(tx - x); path.Add(new Tile(x, y)); }
            while (y != ty) { y += Math.Sign(ty - y); path.Add(new Tile(x, y)); }
        }

        if (xFirst) { Walk(end.X, start.Y); Walk(end.X, end.Y); }
        else { Walk(start.X, end.Y); Walk(end.X, end.Y); }
        return path.ToArray();
    }

    private const double DiagonalSnap = .4142; // = tan 22.5°

    /// <summary>The path the street and the dirt road drag out — a
    /// true diagonal when the drag is one, otherwise <see cref="LinePath"/>'s.</summary>
    public static Tile[] RoadPath(Tile start, Tile end, bool flip)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var shorter = Math.Min(Math.Abs(dx), Math.Abs(dy));
        var longer = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // shorter ≤ 0.4142 × longer means the drag lies within 22.5° of an axis, so it snaps to
        // the L path. For example, (0,0)→(5,2) gives 2 ≤ 2.07 and stays an L, while (0,0)→(5,3)
        // gives 3 > 2.07 and goes diagonal.
        if (shorter == 0 || shorter <= DiagonalSnap * longer) return LinePath(start, end, flip);

        var sx = Math.Sign(dx);
        var sy = Math.Sign(dy);
        var horizontal = Math.Abs(dx) > Math.Abs(dy);
        var path = new List<Tile> { start };
        var x = start.X;
        var y = start.Y;
        // The diagonal takes `shorter` steps and the straight rest takes the remainder along the
        // longer axis. For example, (0,0)→(5,3) gives (1,1), (2,2), (3,3), then (4,3), (5,3): six
        // tiles, that is longer + 1. An exact 45° drag has an empty rest.
        void Diagonal() { for (var i = 0; i < shorter; i++) path.Add(new Tile(x += sx, y += sy)); }
        void Rest() { for (var i = 0; i < longer - shorter; i++) path.Add(horizontal ? new Tile(x += sx, y) : new Tile(x, y += sy)); }
        // flip only reorders the two legs; the same tiles counts and the same end result either
        // way.
        if (flip) { Rest(); Diagonal(); } else { Diagonal(); Rest(); }
        return path.ToArray();
    }


    /// <summary>What the command would do, where he's pointing — costs from
    /// the sim's own function.</summary>
    public static Preview Check(Command command, Mirror m)
    {
        var map = m.Map;
        var verdict = Validation.Validate(command, map, m.Funds, m.Tuning, m.MailRead);
        // The sim's verdict is tightened here in a fixed order, and each step runs only while the
        // command still passes. A second mayor's house reads Blocked. A kind that needs a town
        // hall reads NoBrateTor while there is none. A kind whose milestone mail is unread reads
        // Unread. Every override keeps the sim's cost, and a refusal from the sim itself is never
        // replaced. Describe(reason, command) turns the Blocked mayor's house back into its own
        // message, so the two checks must agree.
        if (verdict.Ok && command is PlaceCmd { Kind: BuildingKind.MayorsHouse } && m.HasMayorsHouse)
            verdict = Verdict.Reject(RejectReason.Blocked, verdict.Cost);
        if (verdict.Ok && command is PlaceCmd { Kind: var kind } && City.NeedsBrateTor(kind) && !m.HasBrateTor)
            verdict = Verdict.Reject(RejectReason.NoBrateTor, verdict.Cost);
        if (verdict.Ok && command is PlaceCmd { Kind: var opens } && !Milestones.IsOpen(opens, m.MailRead))
            verdict = Verdict.Reject(RejectReason.Unread, verdict.Cost);
        var tiles = new List<(Tile, TileCheck)>();
        List<ZoneArrow>? arrows = null;
        Diamond? diamondFrame = null;
        var tooSmall = false;
        var dead = 0;
        TerraformPlan? land = null;
        List<Tile>? graded = null;

        List<(Tile, Facing)> DeadArrows(List<(Tile, Facing)> plan, Func<List<(Tile, Facing)>> whole, Zone zone, Density density)
        {
            // Only a Blocked refusal gets a second look. The other plan is built lazily through
            // whole, so it costs nothing on every other verdict. If that plan would zone at least
            // one tile, the preview frames all of it and raises tooSmall; otherwise the first plan
            // stands as it was.
            if (verdict.Rejected != RejectReason.Blocked) return plan;
            var all = whole();
            if (Validation.ZonedBy(map, all, zone, density).Count == 0) return plan;
            tooSmall = true;
            return all;
        }

        void FrameAreaAndPlan(IEnumerable<Tile> area, List<(Tile Tile, Facing Facing)> plan, Zone zone, Density density)
        {
            arrows = [];
            // Area tiles the plan leaves out are painted Invalid and counted in dead. This runs
            // before the plan's own tiles are added, so a tile lands in exactly one of the two
            // groups.
            var planned = plan.Select(p => p.Tile).ToHashSet();
            foreach (var t in area)
                if (!planned.Contains(t))
                {
                    tiles.Add((t, TileCheck.Blocked));
                    dead++;
                }

            var facingAt = new Dictionary<Tile, Facing>(plan.Count);
            // facingAt holds only the plan tiles that pass their own check. A refused tile
            // therefore never anchors a neighbour's arrow, and a tile whose facing is taken is in
            // neither set.
            foreach (var (at, facing) in plan)
                if (Validation.ZonePlanTile(map, map.Index(at.X, at.Y), zone, density, facing) != TileCheck.Blocked)
                    facingAt[at] = facing; // Check's own verdict per tile — a taken facing is in neither set
            foreach (var (t, facing) in plan)
            {
                tiles.Add((t, Validation.ZonePlanTile(map, map.Index(t.X, t.Y), zone, density, facing)));
                // An arrow goes only on a passing tile, and only when Zoning.AtFront's neighbour
                // test holds. A neighbour in the plan counts only if it shares this facing, even
                // when the map under it is already zoned to match. A neighbour outside the plan
                // counts when it is on the map and already carries the same zone, density and
                // facing.
                if (facingAt.ContainsKey(t) && Zoning.AtFront(t.X, t.Y, facing, (x, y) =>
                        facingAt.TryGetValue(new Tile(x, y), out var f) ? f == facing
                        : map.InBounds(x, y) && map.Zone[map.Index(x, y)] == (byte)zone
                                             && map.Density[map.Index(x, y)] == (byte)density && map.ZoneFacing[map.Index(x, y)] == (byte)facing))
                    arrows.Add(new ZoneArrow(t, facing));
            }

            // Tiles that are already zoned this way and sit under the drag but outside the plan
            // are painted Valid. The drag is then shown to join them, rather than leaving them
            // unmarked.
            foreach (var i in Validation.ZonedBy(map, plan, zone, density))
                if (!planned.Contains(new Tile(i % map.Width, i / map.Width)))
                    tiles.Add((new Tile(i % map.Width, i / map.Width), TileCheck.Ok)); // zoned under the drag
        }

        void FrameRect(Rect r, Func<int, TileCheck> check)
        {
            for (var y = r.Y; y < r.Y + r.H; y++)
                for (var x = r.X; x < r.X + r.W; x++)
                    tiles.Add((new Tile(x, y), map.InBounds(x, y) ? check(map.Index(x, y)) : TileCheck.Blocked));
        }

        void Frame(Tile[] path, Func<Map, int, TileCheck> check, bool road = true)
        {
            var inBounds = path.All(t => map.InBounds(t.X, t.Y));
            var bridges = road && inBounds ? Bridges.Find(map, path, m.Tuning.BridgeMax) : null;
            var slope = road ? Slopes.RoadPath(map, path, bridges?.OnDeck) : null;
            // Bridges are sought only for road kinds, and only when every tile is on the map,
            // because Bridges.Find indexes the map. When the bridge layout has no fault of its own
            // but the road still faults across it, a grading plan takes over. Slope is dropped so
            // that its refusal no longer paints the path. Blocked re-levelled tiles read Invalid,
            // and the other re-levelled tiles off the path go to graded.
            if (bridges is not null && bridges.Fault is null && Bridges.RoadFault(map, path, bridges) is not null
                && Grading.Plan(path, map, m.Tuning) is { } plan)
            {
                slope = null;
                land = plan;
                graded = [];
                var whole = new HashSet<Tile>(path);
                var touched = plan.Blocks.ToDictionary(b => b.Tile, b => b.Block);
                foreach (var t in Touched(map, plan))
                    if (touched.ContainsKey(t)) tiles.Add((t, TileCheck.Blocked));
                    else if (!whole.Contains(t)) graded.Add(t);
            }

            for (var i = 0; i < path.Length; i++)
            {
                var t = path[i];
                // Off-map comes first, before any index is taken. A deck tile takes the bridge's
                // check, and any other tile takes the tool's own check. A non-null slope entry for
                // the same index then overrides all of these as Invalid.
                var tileCheck = !map.InBounds(t.X, t.Y) ? TileCheck.Blocked
                    : bridges?.OnDeck[i] == true ? DeckCheck(map, bridges, t) : check(map, map.Index(t.X, t.Y));
                tiles.Add((t, slope?[i] is not null ? TileCheck.Blocked : tileCheck)); // uphill of anything says why — one shape
            }
        }

        // A path's new border stubs read valid; every other tile its own check.
        Func<Map, int, TileCheck> WithStubs(Tile[] path, ExportMode mode, Func<Map, int, TileCheck> check)
        {
            var stubs = path.All(t => map.InBounds(t.X, t.Y)) && Borders.StubsFor(map, path, mode, m.Tuning) is { } points
                ? points.SelectMany(p => p.Stub()).Select(t => map.Index(t.X, t.Y)).ToHashSet()
                : new HashSet<int>();
            return (mm, i) => stubs.Contains(i) ? TileCheck.Ok : check(mm, i);
        }

        switch (command)
        {
            case ZoneCmd z:
                // A rectangle that isn't wholly on the map frames nothing; the verdict alone
                // speaks for it.
                if (!Validation.Contains(map, z.Rect)) break;
                var density = Validation.DensityOf(z).GetValueOrDefault();
                var shapes = m.Tuning.ShapesFor(z.Zone, density);
                FrameAreaAndPlan(RectTiles(map, z.Rect), DeadArrows(Zoning.Plan(map, z.Rect, z.Aim, z.Zone, density, shapes, true), () => Zoning.Plan(map, z.Rect, z.Aim, z.Zone, density, shapes, false), z.Zone, density), z.Zone, density);
                break;
            case ZoneDiamondCmd z:
                // The diamond outline is kept for the preview even when its plan frames nothing.
                diamondFrame = z.Area;
                var ddensity = Validation.DensityOf(z).GetValueOrDefault();
                var dshapes = m.Tuning.ShapesFor(z.Zone, ddensity);
                FrameAreaAndPlan(z.Area.Tiles(map), DeadArrows(Zoning.Plan(map, z.Area, z.Aim, z.Zone, ddensity, dshapes, true), () => Zoning.Plan(map, z.Area, z.Aim, z.Zone, ddensity, dshapes, false), z.Zone, ddensity), z.Zone, ddensity);
                break;
            case DezoneCmd z:
                // Grading, not Invalid, marks a tile the drag would leave alone. Bulldoze and the
                // site-zone claim frame the same way.
                FrameRect(z.Rect, i => map.Zone[i] != 0 ? TileCheck.Ok : TileCheck.Skip);
                break;
            case BulldozeCmd b:
                // A tile reads Valid when the rectangle would clear something on it. Bratetor
                // tiles never read Valid here, even with a building on them.
                FrameRect(b.Rect, i => map.Lot[i] != 0 || map.Network[i] != 0 || map.Rail[i] != 0 || map.Path[i] != 0 || map.Claim[i] != 0 ||
                    (map.Building[i] != 0 && m.BuildingAt(i) is not { Kind: BuildingKind.BrateTor }) ? TileCheck.Ok : TileCheck.Skip);
                // the way out — where the paint carries what would go
                foreach (var point in Borders.StubsIn(map, b.Rect))
                    foreach (var t in point.Stub())
                        if (!b.Rect.Contains(t.X, t.Y)) tiles.Add((t, TileCheck.Ok));

                // Any deck tile in the rectangle brings in its whole bridge run, including deck
                // tiles past the rectangle's edge. Tiles already in a collected run skip the
                // repeat RunAt walk.
                var deckRun = new HashSet<int>();
                foreach (var t in RectTiles(map, b.Rect))
                    if (Bridges.IsDeck(map, t.X, t.Y) && !deckRun.Contains(map.Index(t.X, t.Y)))
                        deckRun.UnionWith(Bridges.RunAt(map, t.X, t.Y));
                foreach (var i in deckRun)
                    if (!b.Rect.Contains(i % map.Width, i / map.Width))
                        tiles.Add((new Tile(i % map.Width, i / map.Width), TileCheck.Ok));
                break;
            case RoadCmd r:
                Frame(r.Path, WithStubs(r.Path, ExportMode.Road, Validation.RoadTile));
                break;
            case StreetCmd s:
                Frame(s.Path, Validation.StreetTile);
                break;
            case DirtRoadCmd d:
                Frame(d.Path, Validation.DirtTile);
                break;
            case PowerLineCmd p:
                // Power lines skip the bridge and slope checks that road kinds get.
                Frame(p.Path, Validation.LineTile, road: false);
                break;
            case TrailCmd t:
                // Trail, walkway and rail paths with any off-map tile frame nothing, because their
                // checks index the map.
                if (!t.Path.All(tile => map.InBounds(tile.X, tile.Y))) break; // Rejected — the strip still says why
                FootPreview(t.Path, m, tiles, walkway: false, ref land, ref graded);
                break;
            case WalkwayCmd walk:
                if (!walk.Path.All(tile => map.InBounds(tile.X, tile.Y))) break;
                FootPreview(walk.Path, m, tiles, walkway: true, ref land, ref graded);
                break;
            case RailCmd r:
                if (!r.Path.All(tile => map.InBounds(tile.X, tile.Y))) break;
                land = RailPreview(r.Path, m, tiles, out graded);
                break;
            // A kind without a spec has no size, so nothing is framed and the verdict alone
            // speaks.
            case PlaceCmd p when m.Tuning.SpecFor(p.Kind) is { } spec:
                var (w, h) = Stations.Size(spec, p.Facing);
                // Footprint tiles off the map read Invalid through FrameRect. Platform tiles off
                // the map are skipped, and the ones on it share one colour, because PlatformFits
                // judges the strip as a whole.
                FrameRect(new Rect(p.X, p.Y, w, h), i => Validation.PlaceTile(map, i) ? TileCheck.Ok : TileCheck.Blocked);
                if (!Stations.HasPlatform(p.Kind)) break;
                // the platform strip — Invalid where it doesn't fit
                var fits = Stations.PlatformFits(map, p.X, p.Y, w, h, p.Facing);
                foreach (var t in Stations.Platform(p.X, p.Y, w, h, p.Facing))
                    if (map.InBounds(t.X, t.Y)) tiles.Add((t, fits ? TileCheck.Ok : TileCheck.Blocked));
                break;
            case PlaceSiteCmd s:
                // a footprint on the sites' own ground
                FrameRect(new Rect(s.X, s.Y, m.Tuning.SiteSize, m.Tuning.SiteSize),
                    i => SiteZones.FootprintTile(map, i, Sites.SectorOf(s.Kind)) ? TileCheck.Ok : TileCheck.Blocked);
                break;
            case SiteZoneCmd s:
                // The claim the drag would add, then an arrow on each added
                // tile that borders ground already claimed for the same target.
                var plan = SiteZones.Plan(map, s.Rect, s.Start, s.Join, m.Tuning);
                var adds = new HashSet<int>(plan.Tiles);
                FrameRect(s.Rect, i => adds.Contains(i) ? TileCheck.Ok : TileCheck.Skip);
                // Arrows appear only when the drag joins a claim. Each added tile gets one arrow
                // for every side whose neighbour already belongs to the plan's target, so a corner
                // tile can carry two.
                if (s.Join is not { } orbit) break;
                foreach (var i in plan.Tiles)
                    foreach (var (dx, dy, facing) in Sides)
                    {
                        // Neighbours are found from row-major indices, and Sides puts north at y −
                        // 1.
                        var (nx, ny) = (i % map.Width + dx, i / map.Width + dy);
                        if (map.InBounds(nx, ny) && SiteZones.TargetAt(map, map.Index(nx, ny)) == plan.Target)
                            (arrows ??= []).Add(new ZoneArrow(new Tile(i % map.Width, i / map.Width), facing));
                    }
                break;

            case OpenCrossingCmd o:
                if (!Borders.EdgeOf(map, o.X, o.Y, out var ox, out var oy)) break;
                foreach (var t in Borders.PointAt(map, ox, oy, ExportMode.Road).Stub())
                    tiles.Add((t, verdict.Ok ? TileCheck.Ok : TileCheck.Blocked));
                break;

            case CloseCrossingCmd c:
                if (Borders.ExportAt(map, c.X, c.Y) is not { } exportPoint) break;
                foreach (var t in exportPoint.Stub()) tiles.Add((t, TileCheck.Ok));
                break;

            // Whole parcels in the brush's footprint, each graded by the
            // forest's own planting check at the capped density.
            case PlantTreesCmd p:
                // Every tile is graded at the density after Forest.CapOf, not the raw density the
                // player chose.
                var capped = Forest.CapOf(p.Density, m.Tuning);
                foreach (var t in p.Tiles)
                    tiles.Add((t, map.InBounds(t.X, t.Y) ? Forest.PlantTile(map, map.Index(t.X, t.Y), p.Species, capped) : TileCheck.Blocked));
                break;

            case ClearTreesCmd cl:
                foreach (var t in cl.Tiles)
                    tiles.Add((t, map.InBounds(t.X, t.Y) ? Forest.ClearTile(map, map.Index(t.X, t.Y)) : TileCheck.Blocked));
                break;

            // The cut or the fill's own painted shape, the tiles around it the
            // plan re-levels marked as grading, and blocked tiles invalid.
            case TerraformCmd terraform:
                // A Check refusal frames nothing. Otherwise the painted shape reads Valid or
                // Invalid, and re-levelled tiles around it read Grading unless blocked. shape.Add
                // keeps a shape tile from being listed twice.
                var blocked = Terraform.Check(terraform, map, m.Tuning);
                if (blocked is null && Terraform.Plan(terraform, map, m.Tuning) is { } tPlan)
                {
                    var blockedSet = new HashSet<Tile>(tPlan.Blocks.Select(b => b.Tile));
                    var shape = new HashSet<Tile>(tPlan.Shape);
                    foreach (var t in tPlan.Shape) tiles.Add((t, blockedSet.Contains(t) ? TileCheck.Blocked : TileCheck.Ok));
                    foreach (var t in Touched(map, tPlan))
                        if (shape.Add(t)) tiles.Add((t, blockedSet.Contains(t) ? TileCheck.Blocked : TileCheck.Skip));
                    land = tPlan;
                }
                break;
        }
        // New connections, framed the same way
        if (command is RoadCmd or RailCmd)
        {
            // Only RoadCmd and RailCmd reach here, and PathOf covers roads only, so the cast only
            // ever sees a RailCmd. Stubs already on the path keep the colour their own check gave
            // them, and only the off-path stub tiles are added.
            var startSet = new HashSet<Tile>(PathOf(command) ?? ((RailCmd)command).Path);
            foreach (var t in NewStubs(command, m.Map, m.Tuning).SelectMany(p => p.Stub()))
                if (!startSet.Contains(t)) tiles.Add((t, TileCheck.Ok));
        }

        return new Preview(command, verdict, tiles, arrows, diamondFrame, dead, land, graded, tooSmall);
    }

    // The trail and walkway preview: a walkway too steep to climb gets its
    // grading plan framed; every path tile its own check.
    private static void FootPreview(Tile[] path, Mirror m, List<(Tile, TileCheck)> tiles,
        bool walkway, ref TerraformPlan? land, ref List<Tile>? graded)
    {
        var map = m.Map;
        var slope = walkway ? Slopes.RoadPath(map, path) : null;
        // Only a walkway is slope-checked. When it faults and grading can plan it, the grading
        // plan replaces the slope refusal, exactly as Frame does for roads.
        if (walkway && Validation.WalkwayFault(map, path) is not null
            && Grading.Plan(path, map, m.Tuning, built: Paths.Built) is { } plan)
        {
            slope = null;
            land = plan;
            graded = [];
            var whole = new HashSet<Tile>(path);
            var blocked = plan.Blocks.Select(b => b.Tile).ToHashSet();
            foreach (var t in Touched(map, plan))
                if (blocked.Contains(t)) tiles.Add((t, TileCheck.Blocked));
                else if (!whole.Contains(t)) graded.Add(t);
        }

        // A path that crosses a link is refused whole, so every tile turns Invalid, not just the
        // crossing.
        var links = Validation.CrossesLink(path, map); // a path that crosses a link is refused whole
        for (var i = 0; i < path.Length; i++)
        {
            var t = path[i];
            tiles.Add((t, links ? TileCheck.Blocked
                : slope?[i] is null ? Paths.PathTile(map, map.Index(t.X, t.Y), walkway) : TileCheck.Blocked));
        }
    }

    /// <summary>
    /// North is y − 1, so y grows southward.
    /// </summary>
    private static readonly (int Dx, int Dy, Facing Facing)[] Sides =
        { (0, -1, Facing.North), (1, 0, Facing.East), (0, 1, Facing.South), (-1, 0, Facing.West) };
}
