/*
 * Drives the game host through typed input with the developer console open, and checks the
 * console's replies, the printed output and the "show" snapshots. ConsoleInTown runs one long
 * session once and xUnit shares it with every ConsoleTests fact as a class fixture. Each fact
 * reads its own command's reply out of that single output instead of starting the game again.
 * Because of this, the order of lines in the script decides which Shows index each fact must read.
 * ConsoleKeyTests starts its own runs: one for the console's keys on the title screen, and one
 * that copies the game's texts to a separate folder and edits strings.po while the game runs.
 */
using System.Reflection;
using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>One town of the demo region with the developer console open, every command typed into it once.</summary>
public sealed class ConsoleInTown
{
    /// <summary>
    /// The three "show" lines give Shows[0] after "hud show bankrupt", Shows[1] after "hotbar
    /// reset" while stats are still on, and Shows[2] after "clear". Facts index these by position,
    /// so a new "show" put before them shifts every index. The checkpoint load comes last and is
    /// followed by a second wait for CityScreen before close.
    /// </summary>
    public Game Game { get; } = Game.Run("""
        wait TitleScreen
        press Regions
        wait "Pick a town on the map."
        doubleclick RegionPicture 300 200
        wait CityScreen 60
        wait no LoadingScreen 10
        key Quoteleft
        type "help; help mail"
        key Enter
        type "help fire start"
        key Enter
        type "text reload"
        key Enter
        type "mail list"
        key Enter
        type "mail preview welcome"
        key Enter
        type "mail preview news.1"
        key Enter
        type "mail send welcome"
        key Enter
        type "mail news debt"
        key Enter
        type "mail news flood"
        key Enter
        type "hud show bankrupt"
        key Enter
        wait 2
        show
        type "checkpoint save spring"
        key Enter
        wait 2s
        type "checkpoint list"
        key Enter
        type "fire start 10 10"
        key Enter
        type "fire stop"
        key Enter
        type "activity start 10 10"
        key Enter
        type "activity stop"
        key Enter
        type "stats on"
        key Enter
        type "settings sound"
        key Enter
        type "layer list"
        key Enter
        type "layer hide Lots"
        key Enter
        type "layer show all"
        key Enter
        type "hotbar reset"
        key Enter
        wait 2
        show
        type clear
        key Enter
        wait 2
        show
        type "checkpoint load spring"
        key Enter
        wait 3s
        wait CityScreen 60
        close
        """, "--dev");

    /// <summary>What the console answered to a line typed into it.</summary>
    public string Reply(string line)
    {
        // Splits at most once on the echoed prompt line, so only the first time a line was typed
        // counts. If the line never appears there is one part, and the assert fails with the whole
        // run printed.
        var after = Game.Output.Split("[dev] > " + line + "\n", 2);
        Assert.True(after.Length == 2, $"'{line}' was not run:\n{Game}");
        // The reply is the text up to the next echoed prompt, keeping only lines that start with
        // "[dev] ". Log lines from elsewhere printed in between drop out, and so does the final
        // part's tail after the last prompt.
        return string.Join("\n", after[1].Split("[dev] > ")[0].Split('\n').Where(l => l.StartsWith("[dev] ")));
    }
}

/// <summary>The developer console (DevConsole, ConsoleCommands) in a town.</summary>
public class ConsoleTests(ConsoleInTown town) : IClassFixture<ConsoleInTown>
{
    /// <summary>
    /// "help; help mail" was typed as one line. Finding a reply for "help" and another for "help
    /// mail" needs the console to echo each part as its own prompt line. The reply for "help" then
    /// ends where "[dev] &gt; help mail" begins.
    /// </summary>
    [Fact]
    public void Help_lists_the_commands_a_group_and_how_to_use_one_and_a_semicolon_runs_both()
    {
        Assert.Contains("[dev] checkpoint ...", town.Reply("help"));
        Assert.Contains("[dev] mail news <kind>", town.Reply("help mail"));
        Assert.Contains("[dev] fire start [x y]:", town.Reply("help fire start"));
    }

    /// <summary>
    /// Shows[2] is taken two seconds after "clear". The check passes only if no line of that
    /// snapshot starts with "RichTextLabel: ".
    /// </summary>
    [Fact]
    public void Clear_empties_the_console() =>
        Assert.DoesNotContain(town.Game.Shows[2], l => l.StartsWith("RichTextLabel: "));

    [Fact]
    public void Text_reload_reads_the_strings_again() =>
        Assert.Contains("read strings.po", town.Reply("text reload"));

    /// <summary>
    /// "mail list" runs before "mail send welcome" in the script, so it reports the letters as they
    /// stood before that send.
    /// </summary>
    [Fact]
    public void Mail_list_tells_each_letter_and_whether_it_was_read()
    {
        Assert.Matches(@"welcome\s+\(new town\)\s+read", town.Reply("mail list"));
        Assert.Matches(@"school\s+450 people\s+not sent", town.Reply("mail list"));
    }

    /// <summary>
    /// No news is sent until "mail news debt", later in the script, so news.1 does not exist yet
    /// when it is previewed.
    /// </summary>
    [Fact]
    public void Mail_preview_shows_a_letter_and_refuses_news_that_isnt_there()
    {
        Assert.Contains("showing welcome", town.Reply("mail preview welcome"));
        Assert.Contains("no news letter news.1", town.Reply("mail preview news.1"));
    }

    /// <summary>
    /// Game.Output also carries the sim's log of accepted commands. Checking it ties each console
    /// reply to a command the sim actually took. "flood" is not a kind, so the reply lists the
    /// kinds the console knows.
    /// </summary>
    [Fact]
    public void Mail_send_and_news_reach_the_sim()
    {
        Assert.Contains("sent welcome; the town is now marked dev-touched", town.Reply("mail send welcome"));
        Assert.Contains("CommandAccepted { Command = DevSendMailCmd { Id = welcome }", town.Game.Output);
        Assert.Contains("sent debt news", town.Reply("mail news debt"));
        Assert.Contains("CommandAccepted { Command = DevSendNewsCmd { Kind = Debt", town.Game.Output);
        Assert.Contains("no kind of news flood; they are debt, fires, crossings, water", town.Reply("mail news flood"));
    }

    /// <summary>
    /// Shows[0] is taken two seconds after "hud show bankrupt".
    /// </summary>
    [Fact]
    public void Hud_show_puts_up_the_notice() =>
        Assert.Contains("Label: Bankrupt", town.Game.Shows[0]);

    /// <summary>
    /// The file has to be under UserFolder/checkpoints with the name given to "checkpoint save".
    /// The script waits 2s after the save before listing.
    /// </summary>
    [Fact]
    public void Checkpoint_save_list_and_load()
    {
        Assert.True(File.Exists(Path.Combine(town.Game.UserFolder, "checkpoints", "spring.city")), town.Game.ToString());
        Assert.Contains("spring  (not founded), January 1, 1, 0 people", town.Reply("checkpoint list"));
        Assert.Contains("opening checkpoint spring; nothing played is written", town.Reply("checkpoint load spring"));
    }

    /// <summary>
    /// Nothing stands at (10, 10) in this town, so both starts are refused. Each stop then has
    /// nothing of its own to stop.
    /// </summary>
    [Fact]
    public void Fire_and_activity_need_a_lot_or_place_there()
    {
        Assert.Contains("fire start: no lot at (10, 10)", town.Reply("fire start 10 10"));
        Assert.Contains("nothing is burning", town.Reply("fire stop"));
        Assert.Contains("no place with an activity at (10, 10)", town.Reply("activity start 10 10"));
        Assert.Contains("no spells were started from the console", town.Reply("activity stop"));
    }

    /// <summary>
    /// Shows[1] is taken after "hotbar reset", several commands after "stats on", so the stats are
    /// still showing in it.
    /// </summary>
    [Fact]
    public void Stats_on_shows_the_frame_numbers()
    {
        Assert.Contains("showing stats", town.Reply("stats on"));
        Assert.Contains(town.Game.Shows[1], l => l.Contains("draw calls"));
    }

    /// <summary>
    /// In a town the command is refused. ConsoleKeyTests runs the same command on the title screen.
    /// </summary>
    [Fact]
    public void Settings_needs_the_title_screen() =>
        Assert.Contains("settings: needs the title screen", town.Reply("settings sound"));

    /// <summary>
    /// The reply to "layer show all" must not say nothing was hidden. That holds only because Lots
    /// was hidden by the line just before it.
    /// </summary>
    [Fact]
    public void Layers_are_listed_hidden_and_shown_again()
    {
        Assert.Contains("[dev]   Lots", town.Reply("layer list"));
        Assert.Contains("hid Lots", town.Reply("layer hide Lots"));
        Assert.DoesNotContain("no layer was hidden", town.Reply("layer show all"));
    }

    [Fact]
    public void Hotbar_reset_puts_back_road_and_street() =>
        Assert.Contains("Road and Street in set 1", town.Reply("hotbar reset"));
}

/// <summary>The console's own keys, and the command that needs the title screen.</summary>
public class ConsoleKeyTests
{
    /// <summary>
    /// Shows[0] is taken after Tab completes "setti". Shows[1] is taken after Up recalls "help
    /// clear" into the line edit. Shows[2] is taken after Escape and has no line edit. Shows[3] is
    /// the settings panel opened on its sound group.
    /// </summary>
    [Fact]
    public void Tab_completes_Up_recalls_Escape_closes_and_settings_opens_on_a_group()
    {
        var game = Game.Run("""
            wait TitleScreen
            key Quoteleft
            type "setti"
            key Tab
            show
            type "help clear"
            key Enter
            key Up
            show
            key Escape
            wait 2
            show
            key Quoteleft
            type "settings sound"
            key Enter
            wait 2
            show
            press Close
            press Quit
            """, "--dev", "--no-saves");
        Assert.Contains(game.Shows[0], l => l.StartsWith("LineEdit: settings"));
        Assert.Contains("LineEdit: help clear", game.Shows[1]);
        Assert.DoesNotContain(game.Shows[2], l => l.StartsWith("LineEdit: "));
        Assert.Contains("[dev] settings open on sound", game.Output);
        Assert.Contains("Button: Sound [on]", game.Shows[3]);
    }

    [Fact]
    public void A_text_file_changed_while_the_game_runs_is_read_again_and_shows()
    {
        // The folder holding the game's own files comes from GodotHost's assembly metadata under
        // the key "GameFolder", and First throws if no such entry exists.
        string game = typeof(GodotHost.Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "GameFolder").Value!;
        // Only project.godot and the Text tree are copied into res, so the edit below changes a
        // copy and never the game's own files.
        string res = Game.NewUserFolder(), user = Game.NewUserFolder();
        File.Copy(Path.Combine(game, "project.godot"), Path.Combine(res, "project.godot"));
        foreach (var file in Directory.GetFiles(Path.Combine(game, "Text"), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(res, Path.GetRelativePath(game, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // Takes the first strings.po found anywhere under the copied tree.
        string po = Directory.GetFiles(res, "strings.po", SearchOption.AllDirectories)[0];
        // Runs beside the game. It polls every 200 ms, for at most two minutes, until any .png
        // appears under the user folder, and then edits the file even if that time ran out.
        var edit = Task.Run(async () =>
        {
            // Once the region screen has drawn its previews, the texts were read and the console watches them.
            for (var end = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < end
                && Directory.GetFiles(user, "*.png", SearchOption.AllDirectories).Length == 0;)
                await Task.Delay(200);
            File.WriteAllText(po, File.ReadAllText(po).Replace("\"Population {population}\"", "\"Townsfolk {population}\""));
            // Moves the write time a minute ahead, so it differs from the time the file had when
            // it was first read, even on a file system whose clock resolution is coarse.
            File.SetLastWriteTimeUtc(po, DateTime.UtcNow.AddMinutes(1));
        });
        // RunIn splits the arguments at "--": "--res res" goes to the host and "--dev" goes to the
        // game. "wait \"Townsfolk 0\" 60" succeeds only once the edited text is showing in the
        // town.
        var run = Game.RunIn(user, """
            wait TitleScreen
            press Regions
            wait "Pick a town on the map."
            doubleclick RegionPicture 300 200
            wait CityScreen 60
            wait no LoadingScreen 10
            wait "Townsfolk 0" 60
            close
            """, "--res", res, "--", "--dev");
        // Waiting on the edit task also rethrows, inside an AggregateException, anything that
        // failed while the file was being changed.
        edit.Wait();
        Assert.Contains("read strings.po again", run.Output);
        Assert.True(run.ExitCode == 0, run.ToString());
    }
}
