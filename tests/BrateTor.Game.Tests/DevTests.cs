using Xunit;

namespace BrateTor.Game.Tests;

/// <summary>The developer console's commands, in a town.</summary>
public class DevTests
{
    [Fact]
    public void A_checkpoint_is_saved_from_the_console_in_a_town()
    {
        var game = Game.Run("wait TitleScreen\npress Regions\nwait \"Towns founded\"\nclick RegionPicture 25% 25%\n"
            + "wait \"Found town\"\npress \"Found town\"\nwait CityScreen 120\nwait no LoadingScreen\n"
            + "key Quoteleft\nwait 2\ntype \"checkpoint save first\"\nkey Enter\nwait 2s\nclose\n", "--dev");
        Assert.True(File.Exists(Path.Combine(game.UserFolder, "checkpoints", "first.city")), game.ToString());
    }
}
