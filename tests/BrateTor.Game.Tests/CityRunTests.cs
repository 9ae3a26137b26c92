using System.Text.RegularExpressions;
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>One town founded from the demo region and run from the city screen, in one game: naming, the view,
/// mail, speeds, reports, the floating windows, the Esc chain, the menu, the tutorial and the alerts. Each test
/// reads its own part of what the game printed (from its "mark" line to the next).</summary>
public sealed class RunTown
{
    const string Script = """
        wait TitleScreen
        wait 10
        press Regions
        wait RegionScreen
        wait 3s
        click RegionPicture 100 100
        wait 5
        press "Found town"
        wait CityScreen
        wait no LoadingScreen
        wait 10
        press x
        wait 0.001s
        action hotbar_3
        click tile 128 128
        wait LineEdit 20
        type "   "
        key Enter
        wait 2
        show
        type "Newton"
        key Enter
        wait 0.5s
        show
        wait 0.002s
        action tool_bulldoze
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        click Toolbar 640 360
        wait 0.5s
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        action pan_right
        click Toolbar 640 360
        wait 0.5s
        drag Toolbar 640 360 440 160 middle
        click Toolbar 640 360
        wait 1s
        wait 0.003s
        press "Switch to the 3D view"
        press "Turn the view right"
        click tile 150 140
        wait 0.5s
        show
        press "Switch to the map view"
        click MiniMap 20 20
        wait 2
        click Toolbar 640 360
        wait 0.5s
        key Escape
        wait 0.004s
        action open_mail
        wait 0.5s
        show
        key Escape
        wait 0.005s
        press 3
        wait 4s
        show
        action pause
        wait 0.5s
        show
        wait 1s
        show
        press "The game is paused."
        wait 1s
        show
        wait 0.006s
        action open_reports
        wait 2
        show
        press Census
        wait 2
        show
        wait 0.007s
        drag ReportsWindow 2 300 -98 300
        wait 2
        action open_mail
        wait 2
        drag Mail 5 5 45 25
        wait 2
        doubleclick Mail 5 5
        wait 2
        wait 0.008s
        action tool_bulldoze
        wait 2
        show
        key Escape
        wait 2
        show
        key Escape
        wait 2
        show
        key Escape
        wait 2
        show
        key Escape
        wait 2
        show
        wait 0.009s
        press Menu
        press "Music: on"
        wait 2
        show
        press Settings
        wait 2
        show
        press Close
        wait 2
        press "Back to the town"
        wait 2
        show
        wait 0.010s
        press "Skip the tutorial"
        wait 2
        show
        wait 0.011s
        """;

    public Game Game { get; } = Game.Run(Script);

    /// <summary>What the game printed from the mark line to the next mark.</summary>
    public string Part(int mark)
    {
        string from = $"> wait 0.{mark:000}s", to = $"> wait 0.{mark + 1:000}s";
        int start = Game.Output.IndexOf(from, StringComparison.Ordinal);
        Assert.True(start >= 0, Game.ToString());
        int end = Game.Output.IndexOf(to, start, StringComparison.Ordinal);
        return Game.Output[start..(end < 0 ? Game.Output.Length : end)];
    }

    /// <summary>The screens the part printed, each as its lines.</summary>
    public List<List<string>> Shows(int mark) => Part(mark).Split("> show").Skip(1)
        .Select(s => s.Split('\n').TakeWhile(l => !l.StartsWith("> ")).Select(l => l.Trim()).Where(l => l.Length > 0).ToList())
        .ToList();

    /// <summary>The tiles the bulldozer was sent to in the part, in order.</summary>
    public List<(int X, int Y)> Bulldozed(int mark) => Regex.Matches(Part(mark), @"BulldozeCmd \{ Rect = Rect \{ X = (\d+), Y = (\d+)")
        .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToList();

    public string Settings => File.ReadAllText(Path.Combine(Game.UserFolder, "settings.cfg"));
}

/// <summary>Running and reading a town (CityScreen, Hud, SimHost, MailWindow, ReportsWindow, FloatingPanel,
/// GameMenu, TutorialPanel, AlertZots, MapCamera, MiniMap) through the sim and back.</summary>
public class CityRunTests(RunTown town) : IClassFixture<RunTown>
{
    static string Date(List<string> screen) => screen.First(l => Regex.IsMatch(l, @"^Label: \w+ \d+, \d+$"));

    [Fact]
    public void Founding_asks_for_a_name_refuses_a_blank_one_and_then_time_runs()
    {
        var part = town.Part(1);
        var shows = town.Shows(1);
        Assert.Contains("PlaceCmd { Kind = BrateTor", part);
        // A blank name is refused: the panel stays, its button off, and no name reaches the sim.
        Assert.Contains("Button: Name the town [off]", shows[0]);
        Assert.Contains("Button: || [on]", shows[0]);
        Assert.Single(Regex.Matches(part, "NameCityCmd"));
        Assert.Contains("NameCityCmd { Name = Newton }", part);
        Assert.Contains("Label: Newton", shows[1]);
        Assert.DoesNotContain("Label: What is the town called?", shows[1]);
        Assert.Contains("Button: 1 [on]", shows[1]);
    }

    [Fact]
    public void Pan_keys_and_a_middle_drag_move_the_view_and_the_minimap_takes_it_there()
    {
        // The sim's answers may come in a little late: the parts are read together.
        var at = town.Bulldozed(2).Concat(town.Bulldozed(3)).ToList();
        Assert.Equal(5, at.Count);
        // Right pans east on the map view; dragging up-left moves the view down-right.
        Assert.True(at[1].X > at[0].X && at[1].Y == at[0].Y, string.Join(" ", at));
        Assert.True(at[2].X > at[1].X && at[2].Y > at[1].Y, string.Join(" ", at));
        Assert.True(at[4].X < 64 && at[4].Y < 64, string.Join(" ", at));
    }

    [Fact]
    public void The_turned_3D_view_aims_at_the_tile_clicked()
    {
        var shows = town.Shows(3);
        Assert.Equal((150, 140), town.Bulldozed(2).Concat(town.Bulldozed(3)).ElementAt(3));
        // In the 3D view the turn buttons are on and the switch offers the map view.
        Assert.Contains("Button: (Turn the view right)", shows[0]);
        Assert.Contains("Button: (Switch to the map view)", shows[0]);
    }

    [Fact]
    public void Mail_opens_on_the_unread_letter_and_marks_it_read()
    {
        var part = town.Part(4);
        var mail = town.Shows(4)[0];
        Assert.Contains("ReadMailCmd { Id = mayors_house }", part);
        Assert.Contains("Label: A house for the mayor", mail);
        Assert.Contains("Button: A house for the mayor / January 1, 1 [on]", mail);
        // The mailbox holds the game still while it is open.
        Assert.Contains("Button: || [on]", mail);
    }

    [Fact]
    public void Speed_three_moves_the_date_the_pause_key_stops_it_and_the_paused_zot_resumes()
    {
        var shows = town.Shows(5);
        Assert.Contains("Button: 3 [on]", shows[0]);
        Assert.NotEqual("Label: January 1, 1", Date(shows[0]));
        // Paused, the date holds and the zot shows.
        Assert.Contains("Button: || [on]", shows[2]);
        Assert.Contains("TextureButton: (The game is paused.)", shows[2]);
        Assert.Equal(Date(shows[1]), Date(shows[2]));
        Assert.Contains("Button: 3 [on]", shows[3]);
        Assert.DoesNotContain("TextureButton: (The game is paused.)", shows[3]);
    }

    [Fact]
    public void Reports_switch_to_the_census_and_remember_it()
    {
        var shows = town.Shows(6);
        Assert.Contains("CheckBox: Budget [on]", shows[0]);
        Assert.Contains("Label: No budget yet: the first one comes at the end of the month.", shows[0]);
        Assert.Contains("CheckBox: Census [on]", shows[1]);
        Assert.Contains("CheckBox: Trade [off]", shows[1]);
        Assert.Contains("reports_view=\"census\"", town.Settings);
    }

    [Fact]
    public void A_resized_window_is_remembered_and_a_double_clicked_one_forgets_its_place()
    {
        var settings = town.Settings;
        Assert.Contains("[panels]", settings);
        var reports = Regex.Match(settings, @"reports=Rect2\(([-\d.]+), ([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Assert.True(reports.Success, settings);
        // Dragged 100 px out from its left border: wider than the default 560.
        Assert.True(float.Parse(reports.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) > 600, settings);
        Assert.DoesNotContain("mail=", settings);
    }

    [Fact]
    public void Escape_closes_the_mail_then_puts_the_tool_down_then_opens_and_closes_the_menu()
    {
        var shows = town.Shows(8)[1..];
        Assert.Contains("Label: Mail", town.Shows(8)[0]);
        Assert.DoesNotContain("Label: Mail", shows[0]);
        Assert.DoesNotContain("Label: Menu", shows[0]);
        Assert.DoesNotContain("Label: Menu", shows[1]);
        Assert.Contains("Label: Menu", shows[2]);
        Assert.Contains("Button: Save and exit", shows[2]);
        Assert.DoesNotContain("Label: Menu", shows[3]);
    }

    [Fact]
    public void The_menu_turns_the_music_off_opens_the_settings_and_goes_back_to_the_town()
    {
        var shows = town.Shows(9);
        Assert.Contains("Button: Music: off", shows[0]);
        Assert.Contains("music=\"off\"", town.Settings);
        Assert.Contains("Label: Settings", shows[1]);
        Assert.DoesNotContain("Label: Menu", shows[2]);
        Assert.DoesNotContain("Label: Settings", shows[2]);
    }

    [Fact]
    public void Skipping_the_tutorial_hides_it_and_is_kept()
    {
        Assert.Contains("Button: Skip the tutorial", town.Shows(9)[0]);
        Assert.DoesNotContain("Button: Skip the tutorial", town.Shows(10)[0]);
        Assert.Contains("tutorial=\"off\"", town.Settings);
    }
}

/// <summary>Leaving a town through the menu (GameMenu, Hud.Leaving, SimHost.Save, CityScreen.Exit, Main.Play).</summary>
public class CityLeaveTests
{
    [Fact]
    public void Save_and_exit_writes_the_town_and_the_title_offers_it_again()
    {
        var game = Game.Run("""
            wait TitleScreen
            wait 10
            press Regions
            wait RegionScreen
            wait 3s
            click RegionPicture 100 100
            wait 5
            press "Found town"
            wait CityScreen
            wait no LoadingScreen
            wait 10
            press x
            action hotbar_3
            click tile 128 128
            wait LineEdit 20
            type "Leaveton"
            key Enter
            wait 0.5s
            press Menu
            press "Save and exit"
            wait 1s
            press "Back to the title screen"
            wait TitleScreen
            show
            press Quit
            """);
        Assert.Contains("TownSaved", game.Output);
        Assert.Contains("Button: Continue", game.Shows[^1]);
        Assert.DoesNotContain("Button: Continue [off]", game.Shows[^1]);
        var town = Path.Combine(game.UserFolder, "regions", "demo-region", "city-1-1.city");
        Assert.True(File.GetLastWriteTimeUtc(town) > DateTime.UtcNow.AddMinutes(-5), game.ToString());
    }
}
