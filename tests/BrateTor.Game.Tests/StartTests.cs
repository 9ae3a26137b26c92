/*
 * Each test starts the game in the host through Game.Run with a script of input lines and optional
 * command-line flags, then checks the exit code, the screens dumped by "show" (in Game.Shows, in
 * order), the console output, the error text and the files left in the run's user folder. Most
 * scripts first wait for the title screen and end by pressing Quit, so each run ends on its own.
 */
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>Start-up and the command line (Main): the game as a person starts it, in the host.</summary>
public class StartTests
{
    /// <summary>
    /// Prefixed to most scripts so that later lines act only once the title screen is up.
    /// </summary>
    const string Title = "wait TitleScreen\n";

    [Fact]
    public void The_title_comes_up_and_Quit_quits()
    {
        var game = Game.Run(Title + "show\npress Quit\nwait 600\n");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("Button: New region", game.Shows[0]);
        Assert.Contains("Button: Quit", game.Shows[0]);
        // The echoed "> wait 600" must be missing, so the game has ended on Quit before the script
        // reaches its last line.
        Assert.DoesNotContain("> wait 600", game.Output);
        Assert.Contains("Video adapter:", game.Output);
    }

    [Fact]
    public void The_first_run_installs_the_demo_region_but_not_with_no_saves()
    {
        var first = Game.Run(Title + "press Quit\n");
        Assert.True(File.Exists(Path.Combine(first.UserFolder, "regions", "demo-region", "region.json")), first.ToString());

        // With --no-saves the run may not write a regions folder at all, so the demo region is not
        // installed either.
        var unsaved = Game.Run(Title + "press Quit\n", "--no-saves");
        Assert.False(Directory.Exists(Path.Combine(unsaved.UserFolder, "regions")), unsaved.ToString());
    }

    [Fact]
    public void An_unreadable_load_file_is_an_error_and_the_title_comes_up()
    {
        var user = Game.NewUserFolder();
        // The bad file sits in the user folder's parent and is named after that folder, so each
        // run gets its own path outside the folder the game reads.
        string bad = Path.Combine(user, "..", Path.GetFileName(user) + ".city");
        File.WriteAllText(bad, "not a town");
        var game = Game.RunIn(user, Title + "press Quit\n", "--load", bad);
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("ERROR: can't load", game.Errors);
    }

    [Fact]
    public void Continue_without_a_town_warns_and_the_title_comes_up()
    {
        var game = Game.Run(Title + "press Quit\n", "--continue", "--no-saves");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("--continue found no town", game.Errors);
    }

    [Fact]
    public void Run_lines_run_in_the_console_once_the_screen_is_up()
    {
        var game = Game.Run(Title + "wait 10\npress Quit\n", "--run", "help");
        Assert.Contains("[dev] > help", game.Output);
        Assert.Contains("[dev] clear", game.Output);
    }

    [Fact]
    public void The_console_says_so_for_an_unknown_command_and_is_shut_without_dev()
    {
        const string input = Title + "key Quoteleft\nwait 2\ntype \"frobnicate now\"\nkey Enter\nwait 5\npress Quit\n";
        var dev = Game.Run(input, "--dev");
        Assert.Contains("[dev] > frobnicate now", dev.Output);
        // Only the output after the echoed command is searched, so the echo itself can't satisfy
        // the match; some later dev line must mention the unknown word.
        Assert.Matches(@"\[dev\] .*frobnicate", dev.Output.Split("[dev] > frobnicate now")[1]);

        var plain = Game.Run(input);
        Assert.DoesNotContain("[dev]", plain.Output);
    }

    [Fact]
    public void A_bad_palette_or_ui_scale_warns()
    {
        var game = Game.Run(Title + "press Quit\n", "--palette", "plaid", "--ui-scale", "9");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("--palette needs one of", game.Errors);
        Assert.Contains("--ui-scale needs a number", game.Errors);
    }

    [Fact]
    public void F11_switches_to_full_screen_and_the_setting_is_kept()
    {
        var game = Game.Run(Title + "key F11\nwait 2\npress Quit\n");
        string cfg = File.ReadAllText(Path.Combine(game.UserFolder, "settings.cfg"));
        Assert.Contains("window_mode", cfg);
    }

    [Fact]
    public void Closing_the_window_on_the_title_ends_the_game()
    {
        var game = Game.Run(Title + "close\nwait 600\n");
        Assert.Equal(0, game.ExitCode);
        Assert.DoesNotContain("> wait 600", game.Output);
    }

    [Fact]
    public void A_software_renderer_is_asked_about_first()
    {
        // The dialog about the software adapter comes before the title, so the script waits, dumps
        // that screen and presses OK before it waits for TitleScreen.
        var game = Game.Run("wait 10\nshow\npress OK\n" + Title + "press Quit\n", "--adapter", "llvmpipe (LLVM 15)", "--");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains(game.Shows[0], l => l.StartsWith("SoftwareRenderDialog"));
    }

    [Fact]
    public void A_palette_and_ui_scale_given_lock_their_settings()
    {
        var game = Game.Run(Title + "press Settings\nwait 3\npress Graphics\nwait 3\nshow\n", "--palette", "paper", "--ui-scale", "1.5");
        Assert.Contains("OptionButton: Paper [off]", game.Shows[0]);
        // Besides Paper, at least one other option button must also be off, which is the ui scale
        // given on the command line.
        Assert.Contains(game.Shows[0], l => l.StartsWith("OptionButton:") && l.EndsWith("[off]") && !l.Contains("Paper"));
    }

    [Fact]
    public void The_lot_browser_turns_and_empties_a_lot_by_its_keys_and_Esc_leaves_it()
    {
        // --lot-browser opens the browser instead of the title; after Escape the title is dumped
        // as the second show and must offer the lot browser button.
        var game = Game.Run("wait LotBrowser\nchoose Duplex\nkey E\nkey V\nwait 3\nshow\nkey Escape\n" + Title + "show\n", "--lot-browser");
        Assert.Contains(game.Shows[0], l => l.StartsWith("Label:") && l.Contains("Duplex") && l.Contains("turn 1") && l.Contains("vacant"));
        Assert.Contains("Button: Lot browser", game.Shows[1]);
    }

    [Fact]
    public void The_music_player_flag_opens_the_player_and_Esc_leaves_it()
    {
        var game = Game.Run("wait MusicPlayerScreen\nshow\nkey Escape\nwait \"Music player\"\npress Back\npress Quit\n", "--music-player", "--no-saves");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("Label: No music", game.Shows[0]);
    }
}
