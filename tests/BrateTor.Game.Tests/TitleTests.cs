using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>The title screen and what opens over it: About and Licences, Tools, Settings and the keys page.</summary>
public class TitleTests
{
    const string Title = "wait TitleScreen\n";

    [Fact]
    public void About_leads_to_the_licences_and_Esc_goes_back_to_the_title()
    {
        var game = Game.Run(Title + "press About\nwait 3\nshow\npress Licenses\nwait 3\nchoose Inconsolata\nwait 3\nshow\n"
            + "key Escape\nwait 3\nkey Escape\nwait 3\nshow\npress Quit\n");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains(game.Shows[0], l => l.StartsWith("Label: Alpha"));
        Assert.Contains(game.Shows[1], l => l.StartsWith("RichTextLabel:") && l.Contains("Inconsolata"));
        Assert.DoesNotContain(game.Shows[2], l => l.StartsWith("RichTextLabel:"));
        Assert.Contains("Button: About", game.Shows[2]);
    }

    [Fact]
    public void Tools_open_the_music_player_and_Back_returns_to_the_title()
    {
        var game = Game.Run(Title + "press Tools\nwait 3\nshow\npress \"Music player\"\nwait MusicPlayerScreen\nshow\n"
            + "press Back\n" + Title + "show\nkey Escape\nwait 3\npress Quit\n");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("Button: Lot browser", game.Shows[0]);
        Assert.Contains("Button: Load", game.Shows[1]);
        Assert.Contains("Button: Music player", game.Shows[2]);
    }

    [Fact]
    public void A_setting_is_written_to_the_settings_file()
    {
        var game = Game.Run(Title + "press Settings\nwait 3\nchoose Off in Tutorial\nwait 3\npress Close\n" + Title + "press Quit\n");
        Assert.Equal(0, game.ExitCode);
        Assert.Contains("tutorial=\"off\"", File.ReadAllText(Path.Combine(game.UserFolder, "settings.cfg")));
    }

    [Fact]
    public void A_rebound_key_is_kept_for_the_next_start_and_reset_puts_it_back()
    {
        const string keys = Title + "press Settings\nwait 3\npress Keys\nwait 3\n";
        var first = Game.Run(keys + "press Pause\nkey P\nwait 3\nshow\n");
        Assert.Contains("pause=80", File.ReadAllText(Path.Combine(first.UserFolder, "settings.cfg")));

        var next = Game.RunIn(first.UserFolder, keys + "show\npress \"Reset all keys\"\nwait 3\nshow\n");
        int at = next.Shows[0].IndexOf("Label: Pause");
        Assert.Equal("Button: P", next.Shows[0][at + 1]);
        Assert.Equal("Button: Space", next.Shows[1][next.Shows[1].IndexOf("Label: Pause") + 1]);
    }

    [Fact]
    public void A_cleared_key_is_written_as_none()
    {
        var game = Game.Run(Title + "press Settings\nwait 3\npress Keys\nwait 3\npress × 5\nwait 3\nshow\n");
        int at = game.Shows[0].IndexOf("Label: Pause");
        Assert.NotEqual("Button: Space", game.Shows[0][at + 1]);
        Assert.Contains("pause=0", File.ReadAllText(Path.Combine(game.UserFolder, "settings.cfg")));
    }
}
