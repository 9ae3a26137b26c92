/*
 * Runs scripted games and checks what the city screen's tools did by reading the text each game
 * printed. MarkedTown starts its game once, in the Game property's initializer. xUnit's
 * IClassFixture gives that one instance to every test of a class, so all tests of a class read the
 * same run, in whatever order they go. The scripts split a run into parts with waits of 0.001 s,
 * 0.002 s and so on. Part takes the text between two such marks, Shows cuts it at each "> show"
 * into the screen lines after it, and From runs to the end of the output. Commands are matched as
 * substrings of a part, but screen lines are compared as whole list items.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>A town founded from the demo region and built up with the city screen's tools, in one game;
/// each test reads its own part of what the game printed (from its "mark" line to the next).</summary>
public abstract class MarkedTown(string script, params string[] args)
{
    /// <summary>Founds Testville on the demo region's first town.</summary>
    protected const string Founding = """
        wait TitleScreen
        wait 10
        press Regions
        wait "Towns founded"
        click RegionPicture 300 300
        wait "Found town"
        press "Found town"
        wait CityScreen
        wait no LoadingScreen
        wait x
        press x
        action hotbar_3
        click tile 130 118
        wait LineEdit 20
        type Testville
        key Enter
        wait 0.5s

        """;

    /// <summary>
    /// Game.Run is called once per fixture object, when the object is built; Part, Shows and From
    /// all read this one game's Output.
    /// </summary>
    public Game Game { get; } = Game.Run(script, args);

    /// <summary>What the game printed from the mark line to the next mark.</summary>
    public string Part(int mark)
    {
        // Only the three-digit waits are marks: mark 1 is "> wait 0.001s" and mark 10 is "> wait
        // 0.010s". Waits written otherwise, such as "wait 0.5s" or "wait 0.1s", never match, so
        // they don't split parts.
        string from = $"> wait 0.{mark:000}s", to = $"> wait 0.{mark + 1:000}s";
        // The first occurrence is taken, and each script uses each mark only once.
        int start = Game.Output.IndexOf(from, StringComparison.Ordinal);
        // A missing mark fails here, with the whole game as the message.
        Assert.True(start >= 0, Game.ToString());
        // The end mark is looked for only after the start. For a script's last mark no next mark
        // exists, so the part runs to the end of Output; ToolTown's Shows(16) takes this path
        // because no 0.017s mark exists.
        int end = Game.Output.IndexOf(to, start, StringComparison.Ordinal);
        // The range stops just before the next mark's text, so a part begins with its own mark and
        // never holds the next one.
        return Game.Output[start..(end < 0 ? Game.Output.Length : end)];
    }

    /// <summary>The screens the part printed, each as its lines.</summary>
    public List<List<string>> Shows(int mark) => Part(mark).Split("> show").Skip(1)
        .Select(s => s.Split('\n').TakeWhile(l => !l.StartsWith("> ")).Select(l => l.Trim()).Where(l => l.Length > 0).ToList())
        .ToList();

    /// <summary>What the game printed from the mark line on: the sim's answers may come in a little late.</summary>
    public string From(int mark) => Game.Output[Game.Output.IndexOf($"> wait 0.{mark:000}s", StringComparison.Ordinal)..];
}

/// <summary>
/// Founds its town with its own script rather than Founding. A first town-hall click at 105,115
/// comes after mark 1, so its refusal lands in part 1 together with the accepted click at 130,118.
/// Marks 1 to 16 follow, and every one of them is read by some test in CityToolTests.
/// </summary>
public sealed class ToolTown() : MarkedTown(Script)
{
    /// <summary>
    /// Shows(n)[i] is the i-th show after mark n, so adding or moving a show or a three-digit wait
    /// shifts what the tests read. Later steps build on earlier ones: the tile raised at 158,112 in
    /// part 8 is sampled in part 15, and the coal plant placed at 152,130 is inspected in part 10.
    /// The land tool picked in part 15 is still held when the overlays open in part 16.
    /// </summary>
    const string Script = """
        wait TitleScreen
        wait 10
        press Regions
        wait "Towns founded"
        click RegionPicture 300 300
        wait "Found town"
        press "Found town"
        wait CityScreen
        wait no LoadingScreen
        wait x
        press x
        wait 0.001s
        action hotbar_3
        click tile 105 115
        wait 1s
        click tile 130 118
        wait LineEdit 20
        type Testville
        key Enter
        wait 0.5s
        action open_build
        wait 2
        show
        key Escape
        wait 0.002s
        action open_build
        type Dirt
        wait 2
        show
        key Enter
        drag tile 150 112 150 123
        wait 1s
        wait 0.003s
        action hotbar_1
        drag tile 124 124 156 124
        wait 1s
        action hotbar_2
        drag tile 140 112 140 123
        wait 1s
        wait 0.004s
        action fixed_1
        wait 2
        show
        drag tile 125 125 131 129
        wait 1s
        action rotate_building
        drag tile 125 131 131 134
        wait 1s
        action fixed_2
        drag tile 133 125 137 127
        wait 1s
        action fixed_5
        drag tile 141 125 147 128
        wait 1s
        action fixed_3
        wait 2
        show
        wait 0.005s
        action tool_dezone
        drag tile 125 125 126 126
        wait 1s
        action tool_bulldoze
        drag tile 155 124 156 124
        wait 1s
        wait 0.006s
        action open_build
        type Trail
        key Enter
        drag tile 126 114 134 114
        wait 1s
        action open_build
        type Walkway
        key Enter
        drag tile 126 116 134 116
        wait 1s
        action open_build
        type Railway
        key Enter
        drag tile 125 136 158 136
        wait 1s
        wait 0.007s
        action open_build
        type Coal
        key Enter
        click tile 152 130
        wait 1s
        show
        action open_build
        type Trailhead
        key Enter
        click tile 132 122
        wait 1s
        action open_build
        type Lawn
        key Enter
        click tile 137 130
        wait 1s
        action open_build
        type Basketball
        key Enter
        click tile 137 133
        wait 1s
        action open_build
        type Skatepark
        key Enter
        click tile 142 131
        wait 1s
        action open_build
        type Coal
        key Enter
        click tile 100 115
        wait 1s
        wait 0.008s
        action open_build
        type Trees
        key Enter
        drag tile 145 114 149 117
        wait 1s
        press "Birch: Slender, pale trees."
        press "Medium: Trees a little apart. Click for the next."
        press "Brush radius 1. Click for bigger, right-click for smaller."
        drag tile 146 121 146 122 hold
        wait 2
        show
        release
        wait 1s
        press "Clear trees instead of planting"
        drag tile 145 114 146 114
        wait 1s
        action open_build
        type "Landscape a tile"
        key Enter
        click tile 158 112
        wait 1s
        wait 0.009s
        action fixed_1
        key Escape
        wait 2
        show
        wait 0.010s
        action tool_inspect
        click tile 128 127
        wait 1s
        show
        click tile 152 130
        wait 1s
        show
        action tool_route
        action tool_inspect
        wheel up 0 tile 130 118
        wait 0.1s
        show
        wait 0.4s
        show
        key Escape
        wait 0.011s
        action tool_route
        click tile 138 124
        wait 1s
        show
        press Commutes
        show
        press x
        wait 2
        show
        key Escape
        wait 0.012s
        action open_overlays
        wait 2
        press Power
        wait 5
        show
        press Jobs
        wait 5
        show
        key Escape
        wait 0.013s
        action fixed_1
        action next_option
        drag tile 127 138 131 140
        wait 1s
        wait 0.014s
        action open_build
        type Lawn
        key Enter
        press "Grove: A stand of shady trees."
        click tile 147 131
        wait 1s
        press "Large: A big park for the whole town."
        show
        press "Botanical Garden: Glasshouses and flower beds."
        click tile 154 119
        wait 1s
        show
        press "Lake Park: A lake with paths around it."
        click tile 154 115
        wait 1s
        wait 0.015s
        action open_build
        type "Landscape a tile"
        key Enter
        action land_lower
        click tile 158 114
        wait 1s
        press Flatten
        press +
        click tile 158 116
        wait 1s
        action flip_line hold
        click tile 158 112
        action flip_line up
        click tile 158 118
        wait 1s
        wait 0.016s
        action open_overlays
        wait 2
        show
        """;
}

/// <summary>A second town, seen from farther out (the wheel zooms out), for the drags held mid-way, the refusals,
/// rail stops, resource sites and the hotbar.</summary>
public sealed class FarTown() : MarkedTown(Founding + Script)
{
    /// <summary>
    /// Runs after Founding, so the town hall already stands before mark 1, and the first road drag
    /// runs into it. A drag ending in hold keeps the button down so that a show can read the
    /// preview, and the next release ends it. An Escape or a right-click in between drops the drag.
    /// </summary>
    const string Script = """
        wheel down 3 tile 130 118
        wait 3
        wait 0.001s
        action hotbar_1
        drag tile 125 118 133 122 hold
        wait 3
        show
        action flip_line hold
        wait 3
        show
        release
        action flip_line up
        wait 1s
        wait 0.002s
        drag tile 100 144 100 159 hold
        wait 3
        show
        key Escape
        wait 3
        release
        drag tile 124 124 140 130 hold
        wait 3
        rightclick tile 140 130
        wait 3
        release
        wait 0.5s
        wait 0.003s
        action fixed_1
        drag tile 60 105 200 160 hold
        wait 3
        show
        release
        wait 0.5s
        key Escape
        action open_build
        type "Town Hall"
        press "Town Hall"
        click tile 140 140
        wait 0.5s
        key Escape
        wait 0.004s
        action open_build
        type Railway
        key Enter
        drag tile 110 152 140 152
        wait 0.5s
        action open_build
        type "Train Station"
        key Enter
        click tile 120 153
        wait 0.5s
        action open_build
        type "Train Depot"
        key Enter
        click tile 132 153
        wait 0.5s
        action open_build
        type "Site Claim"
        key Enter
        drag tile 194 118 200 124
        wait 0.5s
        action open_build
        type Farmhouse
        key Enter
        click tile 197 121
        wait 0.5s
        key Escape
        wait 0.005s
        key Shift+Key2
        wait 2
        show
        key Shift+Key1
        press "The top row's set. Shift and a number key picks another."
        wait 2
        press "Show set 3 here"
        wait 2
        show
        key Shift+Key1
        wait 0.006s
        drag "Road. Right-click to change." 50% 50% onto "Empty. Right-click to choose what goes here." 50% 50%
        wait 2
        show
        action open_build
        type Coal
        drag "Coal Plant" 50% 50% onto "Empty. Right-click to choose what goes here." 50% 50%
        wait 2
        show
        type sports
        drag Sports 50% 50% onto "Empty. Right-click to choose what goes here." 50% 50%
        wait 2
        show
        key Escape
        wait 0.007s
        rightclick "Empty. Right-click to choose what goes here." 50% 50%
        wait 2
        show
        press "Water Tower"
        wait 2
        show
        wait 0.008s
        action open_overlays
        wait 2
        press Traffic
        press Volume
        press Walkers
        wait 3
        show
        wait 0.009s
        press Water
        show
        press "Road access"
        show
        press Pollution
        show
        press Noise
        show
        press "Land value"
        show
        press Resources 2
        show
        press Desirability
        show
        press "Mid-wage shops"
        show
        press Happiness
        show
        press Schools
        show
        press Healthcare
        show
        press "Police cover"
        show
        press Crime
        show
        press "Fire cover"
        show
        press Topography
        show
        press Density
        show
        press Wealth
        show
        wait 0.010s
        """;
}

/// <summary>A third town, with a road out to the border and a coal plant beside it, left to run until people move in;
/// then its census, once a month has closed.</summary>
public sealed class HomeTown() : MarkedTown(Founding + Script, "--dev")
{
    /// <summary>
    /// The road is dragged in two pieces: 124 to 156, and then, after zooming out and panning
    /// right, 156 to 255. Speed 3 and the wait, limited to 60, until "Population 0" is gone come
    /// before mark 1. Later waits on Wealth, Workers and the alert text carry their own limits of
    /// 30, 120 and 30.
    /// </summary>
    const string Script = """
        action hotbar_1
        drag tile 124 124 156 124
        wait 1s
        wheel down 8 tile 156 124
        wait 2
        action pan_right hold
        wait 0.3s
        action pan_right up
        wait 3
        drag tile 156 124 255 124
        wait 1s
        action fixed_1
        drag tile 125 125 131 129
        wait 1s
        action fixed_5
        drag tile 141 125 147 128
        wait 1s
        action open_build
        type Coal
        key Enter
        click tile 165 121
        wait 1s
        key Escape
        press "Speed 3"
        wait no "Population 0" 60
        wait 0.001s
        action tool_inspect
        click tile 128 125
        wait Wealth 30
        show
        wait 0.002s
        press x
        action open_reports
        press Census
        wait Workers 120
        show
        click Households 50% 50%
        wait 2
        show
        action open_reports
        wait 2
        action open_reports
        wait 2
        show
        wait 0.003s
        press x
        action pause
        key Quoteleft
        type "fire start 128 125"
        key Enter
        key Quoteleft
        wait "A fire is burning on 1 lot." 30
        show
        action tool_bulldoze
        press "A fire is burning on 1 lot."
        wait 2
        click Toolbar 640 360
        wait 1s
        """;
}

/// <summary>The city screen's tools (Toolbar, BuildPanel, ToolController, Tools) through the sim and back.</summary>
public class CityToolTests(ToolTown town) : IClassFixture<ToolTown>
{
    [Fact]
    public void The_town_hall_is_placed_once_on_land_and_not_on_water()
    {
        // Mark 1 comes before both town-hall clicks, so this part holds the refusal and the
        // acceptance.
        var part = town.Part(1);
        // The clicks at 105,115 and 130,118 arrive as 104,114 and 129,117: the command's corner
        // sits one tile up and left of each click.
        Assert.Contains("CommandRejected { Command = PlaceCmd { Kind = BrateTor, X = 104, Y = 114", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = BrateTor, X = 129, Y = 117, Facing = South, Look = 0 }, Cost = 1000 }", part);
        // Once it stands, the build panel offers no second one.
        var panel = town.Shows(1).Single();
        // Screen lines are compared whole, so this needs the line ending in [off] exactly, and the
        // Coal Plant check below needs that button with no marker at all.
        Assert.Contains("ToolTipButton: Town Hall [off]", panel);
        Assert.Contains("ToolTipButton: Coal Plant", panel);
        Assert.Contains("ToolTipButton: School [off]", panel);
    }

    [Fact]
    public void The_build_search_keeps_the_matches_and_Enter_picks_the_first()
    {
        var part = town.Part(2);
        // Single fails unless exactly one show lies between marks 2 and 3; the script has one
        // there, after Dirt is typed.
        var panel = town.Shows(2).Single();
        Assert.Contains("ToolTipButton: Dirt Road", panel);
        Assert.DoesNotContain("ToolTipButton: Coal Plant", panel);
        // Enter takes Dirt Road, the first match, and the drag from 150,112 to 150,123 is laid as
        // a dirt road.
        Assert.Contains("CommandAccepted { Command = DirtRoadCmd", part);
    }

    [Fact]
    public void Roads_and_streets_are_dragged_from_the_hotbar_and_priced()
    {
        // The road drag covers row 124 from 124 to 156, which is 33 tiles; the street covers
        // column 140 from 112 to 123, which is 12 tiles.
        var part = town.Part(3);
        // The path prints as its array type name, so only the command kind and the cost can be
        // matched.
        Assert.Contains("CommandAccepted { Command = RoadCmd { Path = BrateTor.Sim.Tile[] }, Cost = 330 }", part);
        Assert.Contains("CommandAccepted { Command = StreetCmd { Path = BrateTor.Sim.Tile[] }, Cost = 60 }", part);
    }

    [Fact]
    public void The_zone_keys_zone_each_kind_and_rotate_turns_the_arrangement()
    {
        var part = town.Part(4);
        // The first show is taken right after fixed_1, before any zone drag.
        Assert.Contains("ToolTipButton: (Housing) [on]", town.Shows(4)[0]);
        // Drag corners count inclusively: 125 to 131 gives W = 7, and 125 to 129 gives H = 5.
        Assert.Contains("ZoneCmd { Rect = Rect { X = 125, Y = 125, W = 7, H = 5 }, Zone = Housing, Density = Single, Aim = NorthSouth }", part);
        // After rotate_building, the drag from 125,131 to 131,134 gives H = 4 and aims West
        // instead of NorthSouth.
        Assert.Contains("ZoneCmd { Rect = Rect { X = 125, Y = 131, W = 7, H = 4 }, Zone = Housing, Density = Single, Aim = West }", part);
        Assert.Contains("Zone = Retail", part);
        Assert.Contains("Zone = Manufacturing", part);
        // Offices stay locked in a new town: their key does nothing.
        Assert.DoesNotContain("Zone = Office", part);
        // The second show comes right after fixed_3.
        Assert.Contains("ToolTipButton: (Offices open as the town grows.) [off]", town.Shows(4)[1]);
    }

    [Fact]
    public void Dezone_and_bulldoze_clear_the_dragged_rectangle()
    {
        var part = town.Part(5);
        // The corners 125,125 and 126,126 make a 2 by 2 rectangle; the bulldoze drag stays on row
        // 124, so H = 1.
        Assert.Contains("CommandAccepted { Command = DezoneCmd { Rect = Rect { X = 125, Y = 125, W = 2, H = 2 } }", part);
        Assert.Contains("CommandAccepted { Command = BulldozeCmd { Rect = Rect { X = 155, Y = 124, W = 2, H = 1 } }", part);
    }

    [Fact]
    public void Trails_walkways_and_rail_are_laid_from_the_build_panel()
    {
        // Each line is laid from its own search and Enter in the build panel; only the command
        // kind is checked, not the place or the cost.
        var part = town.Part(6);
        Assert.Contains("CommandAccepted { Command = TrailCmd", part);
        Assert.Contains("CommandAccepted { Command = WalkwayCmd", part);
        Assert.Contains("CommandAccepted { Command = RailCmd", part);
    }

    [Fact]
    public void Buildings_are_placed_centred_on_the_click_and_refused_over_water()
    {
        var part = town.Part(7);
        // The coal plant click at 152,130 becomes X = 151, Y = 129. The park at 137,130 and the
        // trail head at 132,122 keep the clicked tile.
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = CoalPlant, X = 151, Y = 129, Facing = South, Look = 0 }, Cost = 3000 }", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = Park, X = 137, Y = 130", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = BasketballCourt", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = Skatepark", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = TrailHead, X = 132, Y = 122", part);
        // The caption under the pointer, where the plant now stands, says no before a click.
        Assert.Contains("PreviewLabel: Coal Plant  Free  Something is in the way [refused]", town.Shows(7).Single());
        // The second coal plant, clicked at 100,115, becomes 99,114 and is turned down as Blocked.
        Assert.Contains("CommandRejected { Command = PlaceCmd { Kind = CoalPlant, X = 99, Y = 114, Facing = South, Look = 0 }, Reason = Blocked }", part);
    }

    [Fact]
    public void Trees_are_planted_with_the_brush_species_and_density_chosen_then_cleared_and_land_is_raised_a_tile()
    {
        var part = town.Part(8);
        // The first drag carries the panel's defaults, oak at medium, because none of the row's
        // buttons has been pressed yet.
        Assert.Contains("CommandAccepted { Command = PlantTreesCmd { Species = Oak, Density = Medium", part);
        // The row's keys: another species, the next density, a wider brush, then clearing.
        Assert.Contains(town.Shows(8).Single(), l => l.StartsWith("PreviewLabel: Plant birch, dense, radius 2: $"));
        // The show sits between the held drag and its release, so this command carries the same
        // birch, dense, radius-2 planting that the caption above described.
        Assert.Contains("CommandAccepted { Command = PlantTreesCmd { Species = Birch, Density = Dense", part);
        Assert.Contains("CommandAccepted { Command = ClearTreesCmd", part);
        // Landscape a tile, with no land key pressed, raises the clicked tile as a 1 by 1
        // rectangle; part 15 samples this tile's height.
        Assert.Contains("CommandAccepted { Command = TerraformCmd { Op = Raise, Rect = Rect { X = 158, Y = 112, W = 1, H = 1 }", part);
    }

    [Fact]
    public void The_next_option_key_steps_the_zone_density()
    {
        // The drag from 127,138 to 131,140 makes a 5 by 3 rectangle. next_option after fixed_1
        // moves the density from Single, which the earlier housing drags carried, to Multi.
        Assert.Contains("CommandAccepted { Command = ZoneCmd { Rect = Rect { X = 127, Y = 138, W = 5, H = 3 }, Zone = Housing, Density = Multi", town.Part(13));
    }

    [Fact]
    public void The_park_size_and_look_go_into_the_placement()
    {
        var part = town.Part(14);
        // Matches reads the text as a regular expression. Braces that form no quantifier match
        // literally, and \d+ lets the grove's position vary.
        Assert.Matches("CommandAccepted { Command = PlaceCmd { Kind = Park, X = \\d+, Y = \\d+, Facing = South, Look = 1 }", part);
        // A large park starts on the look its width (3) numbers, and its look key builds the look it names.
        Assert.Contains("ToolTipButton: (Adventure Playground: Climbing frames and rope bridges.) [on]", town.Shows(14)[0]);
        // The second show follows the Botanical Garden click, and its caption names that look.
        Assert.StartsWith("PreviewLabel: Park, botanical garden ", town.Shows(14)[1].Single(l => l.StartsWith("PreviewLabel: ")));
        // The clicks at 154,119 and 154,115 land at 153,118 and 153,114. The botanical garden goes
        // in as Look 0, and the lake park below as Look 1.
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = ParkLarge, X = 153, Y = 118, Facing = South, Look = 0 }", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = ParkLarge, X = 153, Y = 114, Facing = South, Look = 1 }", part);
    }

    [Fact]
    public void The_land_keys_and_options_lower_and_flatten_a_tile_and_a_held_flip_line_samples_the_level()
    {
        var part = town.Part(15);
        // Lower acts on the clicked tile 158,114 alone.
        Assert.Contains("CommandAccepted { Command = TerraformCmd { Op = Lower, Rect = Rect { X = 158, Y = 114, W = 1, H = 1 }", part);
        // Flatten followed by one press of + flattens the click at 158,116 to Level = 1.
        Assert.Contains("TerraformCmd { Op = Flatten, Rect = Rect { X = 158, Y = 116, W = 1, H = 1 }, Round = False, Level = 1 }", part);
        // The click with flip_line held takes the raised tile's height and changes nothing there.
        Assert.DoesNotContain("Rect = Rect { X = 158, Y = 112", part);
        // The level 3 sampled from 158,112 is carried to the next click, at 158,118.
        Assert.Contains("TerraformCmd { Op = Flatten, Rect = Rect { X = 158, Y = 118, W = 1, H = 1 }, Round = False, Level = 3 }", part);
    }

    [Fact]
    public void Escape_puts_the_tool_down()
    {
        // Mark 9 presses fixed_1 and then Escape, and the single show after them no longer has the
        // housing button on.
        Assert.DoesNotContain("ToolTipButton: (Housing) [on]", town.Shows(9).Single());
        // The same Escape must not also open the game menu.
        Assert.DoesNotContain("GameMenu", town.Part(9));
    }

    [Fact]
    public void Inspect_opens_the_card_of_a_tile_or_building_and_the_hover_card_waits()
    {
        // Four shows: the zoned tile at 128,127, the coal plant at 152,130, and two over the town
        // hall at 0.1 s and then at 0.5 s (0.1 + 0.4) after the wheel step at 130,118.
        var shows = town.Shows(10);
        Assert.Contains("Button: Inspect [on]", shows[0]);
        Assert.Contains("Label: Land value", shows[0]);
        Assert.Contains("Label: Coal Plant", shows[1]);
        Assert.Contains("Label: Workers", shows[1]);
        // With no card open, the pointer's own card comes after 0.3 s over the town hall.
        Assert.DoesNotContain("Label: Town Hall", shows[2]);
        Assert.Contains("Label: Town Hall", shows[3]);
    }

    [Fact]
    public void Routes_from_a_road_open_the_legend_whose_filters_and_close_button_work()
    {
        // Three shows: after the route click on the road at 138,124, after Commutes is pressed,
        // and after the legend's x and a wait of 2.
        var shows = town.Shows(11);
        Assert.Contains("CheckBox: Commutes [on]", shows[0]);
        Assert.Contains("CheckBox: Freight train [on]", shows[0]);
        Assert.Contains("Label: No routes pass through here.", shows[0]);
        // Compared whole, this line means Commutes is no longer on once it has been pressed.
        Assert.Contains("CheckBox: Commutes", shows[1]);
        Assert.Contains("CheckBox: Shopping trips [on]", shows[1]);
        // Its x closes the legend and the popup with it.
        Assert.DoesNotContain("CheckBox: Shopping trips [on]", shows[2]);
        Assert.DoesNotContain("Label: No routes pass through here.", shows[2]);
    }

    [Fact]
    public void Each_overlay_shows_its_own_legend()
    {
        // Power is pressed first and Jobs after it, with one show each.
        var shows = town.Shows(12);
        Assert.Contains("CheckBox: Power [on]", shows[0]);
        Assert.Contains("CheckBox: Jobs [on]", shows[1]);
        // Turning Jobs on leaves Power off, so one overlay is shown at a time.
        Assert.DoesNotContain("CheckBox: Power [on]", shows[1]);
        // Opened under the land tool, the list checks the topography it forces, and the jobs picked before it are off.
        var forced = town.Shows(16).Single();
        Assert.Contains("CheckBox: Topography [on]", forced);
        Assert.DoesNotContain("CheckBox: Jobs [on]", forced);
    }
}

/// <summary>The map tools' drags held mid-way, what the sim refuses, rail stops, resource sites and the hotbar.</summary>
public class CityToolMoreTests(FarTown town) : IClassFixture<FarTown>
{
    /// <summary>The caption under the pointer, and the hotbar's filled slots.</summary>
    static string Caption(List<string> show) => show.Single(l => l.StartsWith("PreviewLabel: "));
    /// <summary>
    /// A filled slot reads "(name. Right-click to change.)", possibly followed by " [off]". Empty
    /// slots end in "here.)" and never match, and neither does a slot marked [on].
    /// </summary>
    static List<string> Slots(List<string> show) => show.Where(l => l.EndsWith("Right-click to change.)") || l.EndsWith("change.) [off]")).ToList();

    [Fact]
    public void A_held_drag_is_priced_first_and_flip_line_takes_the_other_bend()
    {
        // The first show is the held road drag from 125,118 to 133,122; the second is the same
        // drag with flip_line held.
        var shows = town.Shows(1);
        // Down then across passes the town hall's side and digs the slope; across first runs into the hall.
        Assert.Equal("PreviewLabel: $90 earthworks $40", Caption(shows[0]));
        Assert.Equal("PreviewLabel: Free  Something is in the way [refused]", Caption(shows[1]));
        // The release comes while flip_line is still held, so the other bend is the one sent, and
        // it is refused.
        Assert.Contains("CommandRejected { Command = RoadCmd { Path = BrateTor.Sim.Tile[] }, Reason = Blocked }", town.Part(1));
    }

    [Fact]
    public void A_road_over_water_is_priced_with_its_bridge_and_Escape_and_a_right_click_mid_drag_drop_it()
    {
        // Sixteen tiles of road across twelve of water: the deck, fourteen tiles with its ends, is priced apart.
        Assert.Equal("PreviewLabel: $160 bridge $700", Caption(town.Shows(2).Single()));
        // Neither the Escape during the drag over water nor the right-click during the drag from
        // 124,124 to 140,130 lets a road through.
        Assert.DoesNotContain("CommandAccepted { Command = RoadCmd", town.Part(2));
    }

    [Fact]
    public void What_the_town_cannot_pay_for_or_have_twice_is_refused()
    {
        // The zone drag from 60,105 to 200,160 is 141 by 56 tiles, and its caption already sets
        // the price against the funds before release.
        var part = town.Part(3);
        Assert.Contains("PreviewLabel: $29,015  Not enough funds", Caption(town.Shows(3).Single()));
        Assert.Contains("CommandRejected { Command = ZoneCmd { Rect = Rect { X = 60, Y = 105, W = 141, H = 56 }, Zone = Housing, Density = Single, Aim = South }, Reason = Insufficient }", part);
        // The Town Hall tried at 140,140 in this part isn't accepted either.
        Assert.DoesNotContain("CommandAccepted", part);
    }

    [Fact]
    public void Stations_and_depots_go_beside_the_rail_and_farms_on_claimed_fields()
    {
        var part = town.Part(4);
        // The rail lies on row 152. The station clicked at 120,153 and the depot at 132,153 each
        // move one tile left in X and keep Y = 153, the row beside the rail.
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = Station, X = 119, Y = 153, Facing = South, Look = 0 }, Cost = 500 }", part);
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = Depot, X = 131, Y = 153, Facing = South, Look = 0 }, Cost = 500 }", part);
        // The claim drag from 194,118 to 200,124 makes a 7 by 7 rectangle. The farmhouse click at
        // 197,121 lies inside it and keeps its tile.
        Assert.Contains("CommandAccepted { Command = SiteZoneCmd { Rect = Rect { X = 194, Y = 118, W = 7, H = 7 }", part);
        Assert.Contains("CommandAccepted { Command = PlaceSiteCmd { Kind = Farmhouse, X = 197, Y = 121, Facing = South }", part);
    }

    [Fact]
    public void The_hotbar_rows_show_the_set_picked_by_key_or_tab()
    {
        // The set tabs are the last numbered buttons (after the speed buttons).
        static string[] Tabs(List<string> show) => show.Where(l => l.Length > 8 && l[8..].All(char.IsDigit) && l.StartsWith("Button: ")).TakeLast(2).ToArray();
        // Tabs keeps lines that are "Button: " followed only by digits. Length > 8 is needed
        // because All is true on the empty rest of a bare "Button: ".
        var shows = town.Shows(5);
        // Shift+2 puts set 2 (empty) in the top row and swaps set 1 to the bottom; the top tab's picker then shows set 3.
        Assert.Equal(["Button: 2", "Button: 1"], Tabs(shows[0]));
        // After Shift+1, and picking set 3 from the top tab, the top row holds set 3 and the
        // bottom row set 2.
        Assert.Equal(["Button: 3", "Button: 2"], Tabs(shows[1]));
        // Neither set 3 nor set 2 has a filled slot yet.
        Assert.Empty(Slots(shows[1]));
    }

    [Fact]
    public void Slots_take_drags_from_other_slots_and_from_the_build_panel()
    {
        var shows = town.Shows(6);
        // Equal checks the whole ordered list: after the Road slot is dragged onto an empty slot,
        // Road appears once, after Street.
        Assert.Equal(["ToolTipButton: (Street. Right-click to change.)", "ToolTipButton: (Road. Right-click to change.)"], Slots(shows[0]));
        // After the drag from the search results, Coal Plant is the first of the filled slots.
        Assert.Equal("ToolTipButton: (Coal Plant, facing south. Right-click to change.)", Slots(shows[1])[0]);
        // A group's heading goes in as the group; the search field that reads the same in lower case is not it.
        Assert.Contains(Slots(shows[2]), l => l.StartsWith("ToolTipButton: (Sports: Basketball Court, "));
    }

    [Fact]
    public void A_right_click_on_a_slot_chooses_what_it_holds()
    {
        var shows = town.Shows(7);
        // The right-click on an empty slot brings up a screen that names set 1, slot 5; the press
        // that follows fills the slot.
        Assert.Contains("Label: Set 1, slot 5", shows[0]);
        Assert.Contains("ToolTipButton: (Water Tower. Right-click to change.) [off]", Slots(shows[1]));
    }

    [Fact]
    public void The_traffic_overlay_measures_volume_on_the_way_picked()
    {
        // Traffic, then its Volume and Walkers options, are pressed before the one show.
        var show = town.Shows(8).Single();
        Assert.Contains("CheckBox: Volume [on]", show);
        Assert.Contains("CheckBox: Walkers [on]", show);
        Assert.Contains("Label: Heavy", show);
        Assert.DoesNotContain("Label: Jammed", show);
    }

    [Fact]
    public void Every_other_overlay_is_switched_on_from_the_panel_with_its_own_legend()
    {
        (string Name, string Legend)[] overlays = [("Water", "On wells"), ("Road access", "Cut off from the border"),
            ("Pollution", "High"), ("Noise", "Loud"), ("Land value", "High"), ("Resources", "Fertile soil"),
            ("Desirability", "Desirable to"), ("Desirability", "Desirable to"), ("Happiness", "Happy"),
            ("Schools", "No school in reach"), ("Healthcare", "No clinic in reach"), ("Police cover", "Good cover"),
            ("Crime", "Low"), ("Fire cover", "No cover"), ("Topography", "Rough ground"), ("Density", "Tower"),
            ("Wealth", "Mid-wage shop")];
        var shows = town.Shows(9);
        // There are 17 presses and 17 shows, so a missing or extra show fails here before the
        // loop.
        Assert.Equal(overlays.Length, shows.Count);
        for (int n = 0; n < overlays.Length; n++)
        {
            var (name, legend) = overlays[n];
            Assert.Contains($"CheckBox: {name} [on]", shows[n]);
            Assert.Contains($"Label: {legend}", shows[n]);
            // The panel's title names it, and the one before it is off.
            Assert.Contains($"Label: {name}", shows[n]);
            // The check is skipped where a name repeats. At n = 7, Mid-wage shops only changes
            // Desirability's view, so the previous overlay is the same one and is still on.
            if (n > 0 && overlays[n - 1].Name != name) Assert.Contains($"CheckBox: {overlays[n - 1].Name}", shows[n]);
        }
        // Desirability's view is one of its four choices.
        Assert.Contains("CheckBox: Low-wage homes [on]", shows[6]);
        // shows[6] is Desirability's first view, and shows[7] follows the Mid-wage shops press.
        Assert.Contains("CheckBox: Mid-wage shops [on]", shows[7]);
        Assert.DoesNotContain("CheckBox: Low-wage homes [on]", shows[7]);
    }
}

/// <summary>Inspecting a home that grew while time ran, then setting it on fire from the console (AlertZots).</summary>
public class CityHomeTests(HomeTown town) : IClassFixture<HomeTown>
{
    [Fact]
    public void A_grown_home_shows_its_households_in_the_card()
    {
        // The card comes from the inspect click at 128,125, a lot inside the housing zoned from
        // 125,125 to 131,129, once Wealth appears.
        var card = town.Shows(1).Single();
        Assert.Contains("Label: Single-family Housing", card);
        Assert.Contains("Label: HOME", card);
        Assert.Contains("Label: 1 of 1", card);
        Assert.Contains("Label: 1 low-wage", card);
    }

    [Fact]
    public void Census_rows_opened_after_a_month_stay_open_and_are_remembered()
    {
        // Three shows: the census once Workers appears, after Households is clicked, and after
        // open_reports is pressed twice.
        var shows = town.Shows(2);
        Assert.Contains("Label: Workers", shows[0]);
        // The Households rows start closed, so no low-wage row shows yet.
        Assert.DoesNotContain("Label: Low-wage", shows[0]);
        Assert.Contains("Label: Low-wage", shows[1]);
        Assert.Contains("Label: Low-wage", shows[2]);
        // The open row and the chosen reports view are written to settings.cfg in the game's
        // UserFolder.
        var settings = File.ReadAllText(Path.Combine(town.Game.UserFolder, "settings.cfg"));
        Assert.Contains("budget_open=PackedStringArray(\"census.households\")", settings);
        Assert.Contains("reports_view=\"census\"", settings);
    }

    [Fact]
    public void The_fire_alert_counts_the_burning_lots_and_its_zot_brings_the_fire_to_the_middle_of_the_view()
    {
        // The alert follows the console command that starts a fire at 128,125 while the game is
        // paused.
        Assert.Contains("TextureButton: (A fire is burning on 1 lot.)", town.Shows(3).Single());
        // From(3) takes everything after mark 3, since no mark 4 follows.
        var rest = town.From(3);
        // Group 1 is the fire's X and group 2 its Y; the bulldoze pattern captures the rectangle's
        // corner in the same order.
        var fire = Regex.Match(rest, @"FireStarted \{ Lot = \d+, X = (\d+), Y = (\d+)");
        // Bulldoze clicked in the middle of the view after the zot: on the burning lot, not where the view was.
        var middle = Regex.Match(rest, @"BulldozeCmd \{ Rect = Rect \{ X = (\d+), Y = (\d+)");
        // Both patterns must match before any number is parsed, and on failure the message prints
        // the game.
        Assert.True(fire.Success && middle.Success, town.Game.ToString());
        // Each coordinate may differ by at most one: a fire at 128,125 with a bulldoze at 129,124
        // passes, but one at 130,125 fails.
        for (int i = 1; i <= 2; i++)
            Assert.InRange(int.Parse(middle.Groups[i].Value) - int.Parse(fire.Groups[i].Value), -1, 1);
    }
}
