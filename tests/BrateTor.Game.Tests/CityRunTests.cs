using System.Text.RegularExpressions;
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>One town founded from the demo region and run from the city screen, in one game: naming, the view,
/// mail, speeds, reports, the floating windows, the Esc chain, the menu, the tutorial and the alerts. Each test
/// reads its own part of what the game printed (from its "mark" line to the next).</summary>
public sealed class RunTown() : MarkedTown(Script)
{
    const string Script = """
        wait TitleScreen
        press Regions
        wait "Towns founded"
        click RegionPicture 100 100
        wait "Found town"
        press "Found town"
        wait CityScreen
        wait no LoadingScreen
        wait x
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
        wait Newton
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
        click MiniMap 58% 55%
        press "Switch to the 3D view"
        press "Turn the view right"
        click tile 150 140
        wait 0.5s
        show
        press "Switch to the map view"
        click MiniMap 20 20
        wait 2
        click Toolbar 640 360
        click Toolbar 840 360
        wheel up 2 Toolbar 640 360
        click Toolbar 840 360
        wait 0.5s
        key Escape
        wait 0.004s
        action open_mail
        wait "A house for the mayor"
        show
        key Escape
        wait 0.005s
        press 3
        wait "February 1, 1"
        show
        action pause
        wait "The game is paused."
        show
        wait 1s
        show
        press "The game is paused."
        wait no "The game is paused."
        show
        wait 0.006s
        action open_reports
        wait "Civic buildings"
        show
        click "Civic buildings" 5 5
        wait 2
        action open_reports
        wait 2
        action open_reports
        wait "Civic buildings"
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

    /// <summary>The tiles the bulldozer was sent to from the view's part on, in order.</summary>
    public List<(int X, int Y)> Bulldozed => Regex.Matches(From(2), @"BulldozeCmd \{ Rect = Rect \{ X = (\d+), Y = (\d+)")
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
        var at = town.Bulldozed;
        Assert.Equal(7, at.Count);
        // Right pans east on the map view; dragging up-left moves the view down-right.
        Assert.True(at[1].X > at[0].X && at[1].Y == at[0].Y, string.Join(" ", at));
        Assert.True(at[2].X > at[1].X && at[2].Y > at[1].Y, string.Join(" ", at));
        Assert.True(at[4].X < 64 && at[4].Y < 64, string.Join(" ", at));
    }

    [Fact]
    public void The_turned_3D_view_aims_at_the_tile_clicked()
    {
        var shows = town.Shows(3);
        Assert.Equal((150, 140), town.Bulldozed[3]);
        // In the 3D view the turn buttons are on and the switch offers the map view.
        Assert.Contains("Button: (Turn the view right)", shows[0]);
        Assert.Contains("Button: (Switch to the map view)", shows[0]);
    }

    [Fact]
    public void The_wheel_zooms_in_about_the_pointer()
    {
        // The same point right of the middle lies nearer the middle tile once zoomed in.
        var at = town.Bulldozed;
        Assert.Equal(7, at.Count);
        Assert.True(at[6].X - at[4].X < at[5].X - at[4].X && at[6].X > at[4].X, string.Join(" ", at));
    }

    [Fact]
    public void Mail_opens_on_the_unread_letter_and_marks_it_read()
    {
        var part = town.From(4);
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
        Assert.Contains("CheckBox: Census [on]", shows[2]);
        Assert.Contains("CheckBox: Trade [off]", shows[2]);
        Assert.Contains("reports_view=\"census\"", town.Settings);
    }

    [Fact]
    public void A_closed_month_has_a_budget_whose_rows_open_and_stay_open()
    {
        var shows = town.Shows(6);
        // The civic upkeep of the first month: its head, then, clicked and the window opened again, its lines.
        Assert.Contains("Label: Civic buildings", shows[0]);
        Assert.DoesNotContain("Label: Town hall", shows[0]);
        Assert.Contains("Label: Town hall", shows[1]);
        Assert.Matches("budget_open=.*expense.civic", town.Settings);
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

/// <summary>A town founded, then saved and left each way the menu offers, in one game; then opened again in the same
/// user folder with --continue and the start-view flags while its file can't be written (a directory stands where
/// the save writes first), and last with --load of its file.</summary>
public sealed class SavedTown
{
    const string Found = """
        wait TitleScreen
        press Regions
        wait "Towns founded"
        click RegionPicture 100 100
        wait "Found town"
        press "Found town"
        wait CityScreen
        wait no LoadingScreen
        wait x
        press x
        action hotbar_3
        click tile 128 128
        wait LineEdit 20
        type "Leaveton"
        key Enter
        wait Leaveton
        action fixed_2
        drag tile 136 130 140 132
        wait 1s
        key Escape

        """;

    const string Leave = """
        press Menu
        press "Save and exit"
        wait Cancel
        press Cancel
        wait no Cancel
        show
        press Menu
        press "Save and exit"
        wait "Back to the region"
        press "Back to the region"
        wait RegionScreen
        wait "Towns founded"
        show
        click RegionPicture 100 100
        wait "Open town"
        press "Open town"
        wait CityScreen
        wait no LoadingScreen
        press Menu
        press "Save and exit"
        wait "Back to the title screen"
        press "Back to the title screen"
        wait TitleScreen
        show
        press Continue
        wait CityScreen
        wait no LoadingScreen
        press Menu
        press "Save and exit"
        wait "Quit to desktop"
        press "Quit to desktop"
        wait 600
        """;

    const string Again = """
        wait CityScreen
        wait no LoadingScreen
        wait 2
        show
        action tool_bulldoze
        click Toolbar 640 360
        click Toolbar 840 360
        action tool_inspect
        click tile 138 131
        wait "Growth score"
        show
        key Escape
        press Menu
        press "Save and exit"
        wait OK
        show
        press OK
        wait no OK
        show
        close
        wait "Quit without saving"
        press "Quit without saving"
        wait 600
        """;

    public Game Left { get; }
    public Game Continued { get; }
    public Game Loaded { get; }

    public string TownFile => Path.Combine(Left.UserFolder, "regions", "demo-region", "city-1-1.city");

    public SavedTown()
    {
        Left = Game.Run(Found + Leave);
        var blocker = Directory.CreateDirectory(TownFile + ".tmp");
        try
        {
            Continued = Game.RunIn(Left.UserFolder, Again,
                "--continue", "--zoom", "2", "--look-at", "140,130", "--route", "128,128", "--debug");
        }
        finally { blocker.Delete(); }
        Loaded = Game.Run("wait CityScreen\nwait no LoadingScreen\nwait 2\nshow\naction open_overlays\nwait 2\nshow\n",
            "--load", TownFile, "--top-down", "--overlay", "power");
    }
}

/// <summary>Leaving a town through the menu (GameMenu, Hud.Leaving, SimHost.Save, CityScreen.Exit, Main.Play), a save
/// that fails (Hud.ShowNotice, CityScreen.CloseWindow), and the saved town opened from the command line (Main.ReadCity,
/// Main.Continue, StartView, InspectPanel.Debug).</summary>
public class CityLeaveTests(SavedTown town) : IClassFixture<SavedTown>
{
    static string Funds(List<string> screen) => screen.First(l => Regex.IsMatch(l, @"^Label: \$[\d,]+$"));

    [Fact]
    public void Save_and_exit_goes_back_to_the_town_the_region_the_title_or_the_desktop()
    {
        var game = town.Left;
        Assert.Equal(0, game.ExitCode);
        Assert.DoesNotContain("> wait 600", game.Output);
        Assert.Equal(4, Regex.Matches(game.Output, "TownSaved").Count);
        // Cancel: the town again, the menu shut.
        Assert.Contains("Label: Leaveton", game.Shows[0]);
        Assert.DoesNotContain("Label: Menu", game.Shows[0]);
        // The region shows the town founded, to be opened again; the title offers it.
        Assert.Contains("Label: Leaveton", game.Shows[1]);
        Assert.Contains("Button: Open town", game.Shows[1]);
        Assert.Contains("Button: Continue", game.Shows[2]);
        Assert.True(File.GetLastWriteTimeUtc(town.TownFile) > DateTime.UtcNow.AddMinutes(-5), game.ToString());
    }

    [Fact]
    public void The_saved_file_loads_back_to_the_same_town_with_the_overlay_asked_for()
    {
        var game = town.Loaded;
        Assert.Contains("Label: Leaveton", game.Shows[0]);
        Assert.Equal(Funds(town.Left.Shows[0]), Funds(game.Shows[0]));
        Assert.Contains("Button: (Switch to the 3D view)", game.Shows[0]);
        Assert.Contains("CheckBox: Power [on]", game.Shows[1]);
    }

    [Fact]
    public void Continue_opens_the_newest_town_where_the_start_view_says_with_the_debug_card()
    {
        var game = town.Continued;
        Assert.Contains("Label: Leaveton", game.Shows[0]);
        // The route legend is up for the town hall.
        Assert.Contains("Label: Routes", game.Shows[0]);
        Assert.Contains("Label: Town Hall", game.Shows[0]);
        // The middle of the view is the tile looked at; at zoom 2, 200 pixels right are three tiles, not twelve.
        var at = Regex.Matches(game.Output, @"BulldozeCmd \{ Rect = Rect \{ X = (\d+), Y = (\d+)")
            .Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))).ToList();
        Assert.Equal([(140, 130), (143, 130)], at);
        Assert.Contains("Label: Growth score", game.Shows[1]);
    }

    [Fact]
    public void A_failed_save_shows_a_notice_and_the_town_stays_and_closing_asks_first()
    {
        var game = town.Continued;
        Assert.Contains("HostError { What = Save", game.Output);
        Assert.Contains(game.Shows[2], l => l.StartsWith("Label: The town couldn't be saved:"));
        Assert.Contains("Button: OK", game.Shows[2]);
        // Dismissed, the town and its menu stay, ready to save again.
        Assert.DoesNotContain("Button: OK", game.Shows[3]);
        Assert.Contains("Label: Leaveton", game.Shows[3]);
        Assert.Contains("Button: Save and exit", game.Shows[3]);
        Assert.Contains("AutosaveFailed", game.Output);
        Assert.Equal(0, game.ExitCode);
        Assert.DoesNotContain("> wait 600", game.Output);
    }
}

/// <summary>A town that spends all its funds on coal plants, from a hotbar slot chosen in the settings, and is left to
/// run into debt at the top speed until it is bankrupt, then kept open, paused, until five minutes have passed since it opened.</summary>
public sealed class BrokeTown() : MarkedTown(Hotbar + Founding + Script)
{
    const string Hotbar = """
        wait TitleScreen
        press Settings
        wait SettingsPanel
        press Hotbar
        wait 2
        rightclick "Set 1, slot 4" 10 10
        type coal
        key Enter
        wait 2
        press Close

        """;

    const string Script = """
        action hotbar_4
        click tile 152 130
        click tile 157 130
        click tile 162 130
        click tile 167 130
        click tile 152 135
        click tile 157 135
        click tile 162 135
        click tile 167 135
        wait 1s
        key Escape
        press "Speed 3"
        wait 0.001s
        wait Bankrupt 300
        show
        press "Keep watching"
        wait no Bankrupt
        show
        action pause
        action open_mail
        wait "● The town is in debt / February 1, 1"
        press "● The town is in debt / February 1, 1"
        wait 2
        show
        key Escape
        wait 0.002s
        wait Saving... 200
        wait no Saving... 30
        wait 0.003s
        """;
}

/// <summary>Debt, bankruptcy (City.CloseMonth, Hud.ShowEvent) and the timed autosave (SimHost.Run) as time runs.</summary>
public class CityBrokeTests(BrokeTown town) : IClassFixture<BrokeTown>
{
    [Fact]
    public void A_year_in_debt_brings_the_bankruptcy_notice_which_can_be_put_aside()
    {
        var part = town.Part(1);
        Assert.Contains("FundsNegative", part);
        Assert.Contains("WentBankrupt", part);
        var shows = town.Shows(1);
        Assert.Contains("Label: The town has been in debt for 12 months. The bank has taken over its books.", shows[0]);
        Assert.Contains("Button: Leave the town", shows[0]);
        // Kept watching: the notice goes and the town stays open.
        Assert.DoesNotContain("Label: Bankrupt", shows[1]);
        Assert.Contains("Label: Testville", shows[1]);
    }

    [Fact]
    public void A_building_put_in_a_hotbar_slot_in_the_settings_is_placed_from_that_slot_in_town() =>
        Assert.Contains("CommandAccepted { Command = PlaceCmd { Kind = CoalPlant, X = 151, Y = 129, Facing = South, Look = 0 }", town.Game.Output);

    [Fact]
    public void The_debt_letter_tells_the_months_left_and_the_status_line_claims_no_sign_for_last_months_net()
    {
        var shows = town.Shows(1);
        // The arrow and the colour tell a gain from a loss.
        Assert.Contains(shows[1], l => Regex.IsMatch(l, @"^Label: \$[\d,]+ a month$"));
        Assert.Contains(shows[2], l => Regex.IsMatch(l, @"^Label: The town's funds are down to -\$[\d,]+\. If they are still below zero in 11 months, the bank steps in\."));
    }

    [Fact]
    public void An_open_town_is_autosaved_five_minutes_after_it_opened()
    {
        var part = town.Part(2);
        Assert.Contains("AutosaveStarted", part);
        Assert.Contains("TownAutoSaved", part);
    }
}
