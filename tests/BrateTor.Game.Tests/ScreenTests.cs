/*
 * Runs the game's screens through scripted input and checks their "show" snapshots, their output
 * and the files they leave in the user folder. MadeRegion makes one region in the designer and
 * xUnit shares it with every NewRegionTests fact, because making a preview takes a while. The
 * other classes start their own runs. RegionScreenTests builds a user folder holding the demo
 * region plus a renamed copy of it. SettingsTests runs the game twice on one user folder to see
 * that settings.cfg is written on the first start and read back on the second. AboutTests and
 * ToolScreenTests walk through the About and Tools screens and back.
 */
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>A region made in the designer, once for all its tests (a preview takes a while).</summary>
public sealed class MadeRegion
{
    /// <summary>
    /// Shows[0] is taken after "12ab" is entered as a seed. Shows[1] is the designer after the seed
    /// 4242, a 2 by 2 size, no coasts, Forest at 1.5 and Water at 0.5; the script waits up to 200
    /// for "Use this region" before taking it. Shows[2] is the region screen after the region was
    /// used.
    /// </summary>
    public Game Game { get; } = Game.Run("""
        wait TitleScreen
        press "New region"
        wait NewRegionScreen
        type "Green Vale" in Name
        type 12ab in Seed
        key Enter
        wait 2
        show
        type 4242 in Seed
        press "Make again"
        choose "2 by 2" in Size
        choose None in Coasts
        set Forest 1.5
        set Water 0.5
        wait "Use this region" 200
        show
        press "Use this region"
        wait RegionScreen 120
        wait "Pick a town on the map." 60
        show
        press Quit
        """);

    /// <summary>
    /// The tests expect the region named "Green Vale" to be written under the folder
    /// regions/green-vale.
    /// </summary>
    public string Folder => Path.Combine(Game.UserFolder, "regions", "green-vale");
}

/// <summary>The new region designer (NewRegionScreen): the region's files are written by the sim.</summary>
public class NewRegionTests(MadeRegion made) : IClassFixture<MadeRegion>
{
    /// <summary>
    /// 12ab has letters, so it is refused and the use button stays [off]. The range in the message,
    /// 0 to 4294967295, is the range of an unsigned 32-bit number.
    /// </summary>
    [Fact]
    public void A_seed_with_letters_is_refused_with_its_range()
    {
        Assert.Contains("Label: A seed is a whole number from 0 to 4294967295.", made.Game.Shows[0]);
        Assert.Contains("Button: Use this region [off]", made.Game.Shows[0]);
    }

    /// <summary>
    /// The sliders were set as factors and are shown as percentages: Forest 1.5 is 150% and Water
    /// 0.5 is 50%.
    /// </summary>
    [Fact]
    public void The_preview_follows_the_seed_size_coasts_and_sliders()
    {
        var designer = made.Game.Shows[1];
        Assert.Contains("LineEdit: 4242", designer);
        Assert.Contains("OptionButton: 2 by 2 towns", designer);
        Assert.Contains("OptionButton: None", designer);
        Assert.Contains("Label: 150%", designer);
        Assert.Contains("Label: 50%", designer);
        Assert.Contains("Button: Use this region", designer);
    }

    /// <summary>
    /// A 2 by 2 region holds 4 towns, which gives four city-*.city files, four preview images and
    /// the "0 of 4" count. Choosing None for coasts is stored as 0.
    /// </summary>
    [Fact]
    public void Use_writes_the_region_under_its_name_and_shows_it()
    {
        string json = File.ReadAllText(Path.Combine(made.Folder, "region.json"));
        Assert.Contains("\"name\": \"Green Vale\"", json);
        Assert.Contains("\"seed\": 4242", json);
        Assert.Contains("\"coasts\": 0", json);
        Assert.Contains("\"forest\": 1.5", json);
        Assert.Equal(4, Directory.GetFiles(made.Folder, "city-*.city").Length);
        Assert.Equal(4, Directory.GetFiles(Path.Combine(made.Folder, "preview"), "*.png").Length);
        var region = made.Game.Shows[2];
        Assert.Contains("Label: Green Vale", region);
        Assert.Contains("Label: 4242", region);
        Assert.Contains("Label: 0 of 4", region);
    }

    /// <summary>
    /// Back and Escape are each tried once from a fresh designer, and each must reach TitleScreen.
    /// The run must end with exit code 0, and the errors must hold nothing starting "host: line".
    /// </summary>
    [Fact]
    public void Back_and_Escape_leave_the_designer_for_the_title()
    {
        var game = Game.Run("""
            wait TitleScreen
            press "New region"
            wait NewRegionScreen
            press Back
            wait TitleScreen
            press "New region"
            wait NewRegionScreen
            key Escape
            wait TitleScreen 10
            press Quit
            """, "--no-saves");
        Assert.Equal(0, game.ExitCode);
        Assert.DoesNotContain("host: line", game.Errors);
    }
}

/// <summary>The region screen (RegionScreen, RegionPicture, RegionPreviews) on the demo region, and the
/// loading cover over the town it opens.</summary>
public class RegionScreenTests
{
    /// <summary>
    /// Opens the region screen on the demo region. Each fact appends its own lines after a newline.
    /// </summary>
    const string Demo = """
        wait TitleScreen
        press Regions
        wait "Pick a town on the map."
        """;

    /// <summary>A user folder with the demo region installed and a copy of it under another name.</summary>
    static string TwoRegions()
    {
        // A run that only quits still leaves a user folder that holds the demo region.
        var user = Game.Run("wait TitleScreen\npress Quit\n").UserFolder;
        string demo = Path.Combine(user, "regions", "demo-region"), copy = Path.Combine(user, "regions", "second");
        foreach (var file in Directory.GetFiles(demo, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(copy, Path.GetRelativePath(demo, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        string json = Path.Combine(copy, "region.json");
        // The copy gets a different name in its region.json, so the region list shows two entries.
        File.WriteAllText(json, File.ReadAllText(json).Replace("Demo Region", "Second Region"));
        return user;
    }

    [Fact]
    public void Picking_a_town_shows_its_facts_and_town_names_turn_off()
    {
        // Shows[0] is taken before any town is picked, so "Open town" is still [off]. Shows[1] is
        // taken after clicking (300, 200) and pressing "Town names".
        var game = Game.Run(Demo + "\nshow\nclick RegionPicture 300 200\nwait 2\npress \"Town names\"\nshow\npress Quit\n");
        Assert.Contains("Label: Demo Region", game.Shows[0]);
        Assert.Contains("Label: 42%", game.Shows[0]);
        Assert.Contains("Button: Open town [off]", game.Shows[0]);
        var town = game.Shows[1];
        Assert.Contains("Label: Town 1-1", town);
        Assert.Contains("Label: Not founded yet", town);
        Assert.Contains("Label: Fertile soil", town);
        Assert.Contains("Button: Found town", town);
        Assert.Contains("CheckBox: Town names", town);
    }

    [Fact]
    public void Founding_a_town_brings_up_the_city_behind_the_loading_cover()
    {
        // A double click at the same point founds town 1-1 and opens it. The fact expects
        // city-1-1.city in the demo region's folder afterwards.
        var game = Game.Run(Demo + "\ndoubleclick RegionPicture 300 200\nwait CityScreen 60\nwait no LoadingScreen 10\nshow\nwait 1s\nclose\n");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("Label: Mail", game.Shows[0]);
        Assert.True(File.Exists(Path.Combine(game.UserFolder, "regions", "demo-region", "city-1-1.city")));
    }

    [Fact]
    public void A_region_is_deleted_only_once_confirmed_and_the_list_goes_on()
    {
        var user = TwoRegions();
        var game = Game.RunIn(user, """
            wait TitleScreen
            press "Load town"
            wait RegionScreen
            choose "Second Region"
            press "Delete region"
            wait 2
            show
            press Cancel
            press "Delete region"
            press Delete
            wait 2
            show
            press "New region"
            wait NewRegionScreen
            key Escape
            wait "Delete region"
            press Back
            wait TitleScreen
            press Quit
            """);
        Assert.Equal(0, game.ExitCode);
        Assert.Contains(game.Shows[0], l => l.StartsWith("ConfirmationDialog: Delete region"));
        Assert.False(Directory.Exists(Path.Combine(user, "regions", "second")), game.ToString());
        Assert.True(Directory.Exists(Path.Combine(user, "regions", "demo-region")));
        Assert.Contains(game.Shows[1], l => l.StartsWith("ItemList: ") && !l.Contains("Second"));
        Assert.DoesNotContain("host: line", game.Errors);
    }

    [Fact]
    public void A_region_whose_town_cant_be_read_says_why()
    {
        // Overwrites one town file of the copy with text that is not a town. The error is then
        // expected when Second Region is chosen, after "Loading..." is gone (waiting up to 30).
        var user = TwoRegions();
        string second = Path.Combine(user, "regions", "second");
        File.WriteAllText(Path.Combine(second, "city-2-2.city"), "not a town");
        var game = Game.RunIn(user, """
            wait TitleScreen
            press "Load town"
            wait RegionScreen
            choose "Second Region"
            wait 1s
            wait no Loading... 30
            show
            press Quit
            """);
        Assert.Contains(game.Shows[0], l => l.StartsWith("Label: The region couldn't be read:"));
        Assert.Contains("Button: Open town [off]", game.Shows[0]);
    }
}

/// <summary>The settings panel (SettingsPanel, Settings): each change is kept in user://settings.cfg and read
/// back on the next start.</summary>
public class SettingsTests
{
    /// <summary>
    /// Reads the settings.cfg the run left in its user folder.
    /// </summary>
    static string Cfg(Game game) => File.ReadAllText(Path.Combine(game.UserFolder, "settings.cfg"));

    /// <summary>The line after a label: the control it names.</summary>
    static string After(List<string> show, string label) => show[show.IndexOf(label) + 1];

    [Fact]
    public void Changes_are_saved_and_read_back_on_the_next_start()
    {
        // An empty folder, chosen as the music folder. Only its name is looked for in
        // settings.cfg.
        string songs = Game.NewUserFolder();
        var first = Game.Run($"""
            wait TitleScreen
            press Settings
            wait SettingsPanel
            choose Off in Tutorial
            choose On in "Developer console"
            press Graphics
            choose 150% in "Interface size"
            choose Windowed in Window
            choose 30 in "Frame rate"
            choose Paper in Colors
            press Sound
            choose 75% in "Music volume"
            choose Off in "Play music"
            press "None chosen"
            file "{songs}"
            wait 2
            key Escape
            wait no SettingsPanel 10
            press Quit
            """);
        // Each choice made on the panel must appear in the file in this stored form, for example
        // 150% as ui_scale="1.5".
        string cfg = Cfg(first);
        foreach (var line in new[] { "tutorial=\"off\"", "dev_console=\"on\"", "ui_scale=\"1.5\"", "window_mode=\"windowed\"",
                     "frame_rate=\"30\"", "palette=\"paper\"", "music_volume=\"75\"", "music=\"off\"" })
            Assert.Contains(line, cfg);
        Assert.Contains(Path.GetFileName(songs), cfg);

        // Second start on the same user folder, this time with --dev. Pressing Clear on the sound
        // page empties the music folder, which the last check reads back as music_folder="".
        var next = Game.RunIn(first.UserFolder, """
            wait TitleScreen
            press Settings
            wait SettingsPanel
            show
            press Graphics
            show
            press Sound
            press Clear
            show
            press Close
            press Quit
            """, "--dev");
        // Shows[0] is the first page, Shows[1] is Graphics, and Shows[2] is Sound after Clear.
        Assert.Equal("OptionButton: Off", After(next.Shows[0], "Label: Tutorial"));
        // --dev turns the console on and locks the choice.
        Assert.Equal("OptionButton: On [off]", After(next.Shows[0], "Label: Developer console"));
        Assert.Equal("OptionButton: 150%", After(next.Shows[1], "Label: Interface size"));
        Assert.Equal("OptionButton: Windowed", After(next.Shows[1], "Label: Window"));
        Assert.Equal("OptionButton: 30 fps", After(next.Shows[1], "Label: Frame rate"));
        Assert.Equal("OptionButton: Paper", After(next.Shows[1], "Label: Colors"));
        // The volume keeps 75% and carries [off], the same mark as the console choice that --dev
        // locks.
        Assert.Equal("OptionButton: 75% [off]", After(next.Shows[2], "Label: Music volume"));
        Assert.Equal("Button: None chosen", After(next.Shows[2], "Label: Music"));
        Assert.Contains("music_folder=\"\"", Cfg(next));
    }

    [Fact]
    public void An_unknown_value_in_the_file_warns_and_the_command_line_locks_what_it_sets()
    {
        var user = Game.NewUserFolder();
        // The file holds a volume of 33, which the game does not know, and the palette "mist";
        // both are set before the game starts.
        File.WriteAllText(Path.Combine(user, "settings.cfg"), "[settings]\n\nmusic_volume=\"33\"\npalette=\"mist\"\n");
        var game = Game.RunIn(user, "wait TitleScreen\npress Settings\nwait SettingsPanel\npress Sound\nshow\n"
            + "press Graphics\nshow\npress Quit\n", "--max-fps", "20", "--", "--no-saves", "--palette", "slate");
        Assert.Contains("Unknown music_volume 33", game.Errors);
        // The unknown volume is reported on the error stream and the control shows 50% instead.
        Assert.Equal("OptionButton: 50%", After(game.Shows[0], "Label: Music volume"));
        // Palette and frame rate, set from the command line, are shown locked with [off]; the
        // palette shows Slate, not the file's value.
        Assert.Equal("OptionButton: Slate [off]", After(game.Shows[1], "Label: Colors"));
        Assert.Equal("OptionButton: Match the screen [off]", After(game.Shows[1], "Label: Frame rate"));
    }

    [Fact]
    public void A_key_is_rebound_swapped_cleared_kept_and_reset()
    {
        // Pause is rebound to B. "Pan up" is pressed and then Escape keeps its key. "× 2" presses
        // the second clear button, which leaves Pan down as None. Build panel ends with Space, the
        // key that Pause has again after the reset.
        var first = Game.Run("""
            wait TitleScreen
            press Settings
            wait SettingsPanel
            press Keys
            press Pause
            key b
            press "Pan up"
            key Escape
            press × 2
            wait 2
            show
            press Close
            press Quit
            """);
        var keys = first.Shows[0];
        Assert.Equal("Button: B", After(keys, "Label: Pause"));
        Assert.Equal("Button: Space", After(keys, "Label: Build panel"));
        Assert.Equal("Button: Up", After(keys, "Label: Pan up"));
        Assert.Equal("Button: None", After(keys, "Label: Pan down"));
        // 66 is the key code of B, and a cleared key is stored as 0.
        Assert.Contains("pause=66", Cfg(first));
        Assert.Contains("pan_down=0", Cfg(first));

        // Shows[0] of the second start reads the binding back from the file. Shows[1] is taken
        // after "Reset all keys", which restores the defaults and leaves no pause= line in the
        // file.
        var next = Game.RunIn(first.UserFolder, """
            wait TitleScreen
            press Settings
            wait SettingsPanel
            press Keys
            show
            press "Reset all keys"
            wait 2
            show
            press Close
            press Quit
            """);
        Assert.Equal("Button: B", After(next.Shows[0], "Label: Pause"));
        Assert.Equal("Button: Down", After(next.Shows[1], "Label: Pan down"));
        Assert.Equal("Button: Space", After(next.Shows[1], "Label: Pause"));
        Assert.DoesNotContain("pause=", Cfg(next));
    }

    [Fact]
    public void Hotbar_slots_are_chosen_and_swapped_by_dragging()
    {
        // Slot 3 of set 1 gets School and slot 1 of set 2 gets Water Tower. Road is then dragged
        // 60 px right from slot 1 of set 1 onto slot 2, and it swaps places with Street.
        var game = Game.Run("""
            wait TitleScreen
            press Settings
            wait SettingsPanel
            press Hotbar
            wait 2
            rightclick "Set 1, slot 3" 10 10
            press School
            rightclick "Set 2, slot 1" 10 10
            press "Water Tower"
            drag "Set 1, slot 1: Road" 10 10 70 10
            wait 2
            show
            press Close
            press Quit
            """);
        Assert.Contains("Button: (Set 1, slot 1: Street)", game.Shows[0]);
        Assert.Contains("Button: (Set 1, slot 2: Road)", game.Shows[0]);
        Assert.Contains("Button: (Set 2, slot 1: Water Tower)", game.Shows[0]);
        string cfg = Cfg(game);
        // Each slot is stored as "<name> <number> <direction>", with Water Tower written as
        // WaterTower.
        Assert.Contains("set1=PackedStringArray(\"Street 0 South\", \"Road 0 South\", \"School 0 South\"", cfg);
        Assert.Contains("set2=PackedStringArray(\"WaterTower 0 South\"", cfg);
    }
}

/// <summary>About and the licences (AboutPanel, LicensesPanel, Licenses).</summary>
public class AboutTests
{
    [Fact]
    public void About_opens_the_licences_and_each_shows_its_text()
    {
        // Shows[0] is the About panel, and Shows[1] is the licence list after "Work Sans Font" was
        // chosen. Two Escapes back out through About to the title screen, which is what Shows[2]
        // shows.
        var game = Game.Run("""
            wait TitleScreen
            press About
            wait AboutPanel
            show
            press Licenses
            wait LicensesPanel
            choose "Work Sans Font"
            wait 2
            show
            key Escape
            wait AboutPanel
            key Escape
            wait no AboutPanel 10
            show
            press Quit
            """, "--no-saves");
        Assert.Contains(game.Shows[0], l => l.StartsWith("Label: Alpha 2"));
        Assert.Contains(game.Shows[1], l => l.StartsWith("ItemList: ") && l.Contains("*Work Sans Font") && l.Contains("Godot Engine"));
        Assert.Contains(game.Shows[1], l => l.StartsWith("RichTextLabel: Work Sans Font"));
        Assert.Contains("Button: About", game.Shows[2]);
    }
}

/// <summary>The developer screens under Tools: the lot browser and the music player.</summary>
public class ToolScreenTests
{
    [Fact]
    public void The_lot_browser_draws_the_chosen_lot_and_its_keys_turn_it()
    {
        // After Duplex is chosen and e, v and g are pressed, the lot's label must mention turn 1,
        // vacant and Meadow ground. The script then leaves by choosing Leisure, pressing Escape
        // and pressing Back.
        var game = Game.Run("""
            wait TitleScreen
            press Tools
            press "Lot browser"
            wait LotBrowser
            choose Duplex
            key e
            key v
            key g
            wait 2
            show
            choose Leisure
            key Escape
            wait "Lot browser"
            press Back
            press Quit
            """, "--no-saves");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains(game.Shows[0], l => l.StartsWith("Label: Housing $: Duplex") && l.Contains("turn 1") && l.Contains("vacant") && l.Contains("Meadow ground"));
        Assert.DoesNotContain("host: line", game.Errors);
    }

    [Fact]
    public void The_music_player_loads_a_folder_and_plays_its_songs()
    {
        // Two one-byte .ogg files and a text file. The tree's "Town (2)" expects only the two .ogg
        // files to be counted.
        string songs = Game.NewUserFolder();
        File.WriteAllText(Path.Combine(songs, "dawn.ogg"), "x");
        File.WriteAllText(Path.Combine(songs, "dusk.ogg"), "y");
        File.WriteAllText(Path.Combine(songs, "notes.txt"), "not a song");
        // Shows[0] is taken after dusk is activated, and expects dusk marked with * and playing.
        // Shows[1] is taken after Space and Next, by which point dawn.ogg is shown.
        var game = Game.Run($"""
            wait TitleScreen
            press Tools
            press "Music player"
            wait MusicPlayerScreen
            press Load
            file "{songs}"
            wait 5
            activate dusk
            wait 2
            show
            key Space
            press Next
            wait 2
            show
            key Escape
            wait "Music player"
            press Back
            press Quit
            """, "--no-saves");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("Tree:  | Town (2) | dawn | *dusk", game.Shows[0]);
        Assert.Contains("Label: dusk.ogg", game.Shows[0]);
        Assert.Contains("Button: Pause", game.Shows[0]);
        Assert.Contains("Label: dawn.ogg", game.Shows[1]);
    }
}
