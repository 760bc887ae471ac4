using TorsaTec.Game;

namespace TorsaTec.Tests.Game;

public class MenuRoutingTests
{
    [Fact]
    public void TheMenuKeepsItsOwnFlagsAndHandsAnyOtherToTheRaceScene()
    {
        Assert.False(MenuScreen.ViewerCommandLine([]));
        // The launcher starts the game with --mute; that still opens the menu.
        Assert.False(MenuScreen.ViewerCommandLine(["--mute", "--menu-tab", "race"]));
        Assert.True(MenuScreen.ViewerCommandLine(["--course", "meadow", "--seed", "5"]));
        Assert.True(MenuScreen.ViewerCommandLine(["--menu-freerace", "--seed", "5"]));
        // The collection flags are read through CareerFiles, which the menu loads too.
        Assert.False(MenuScreen.ViewerCommandLine(["--collection", "spare", "--new-collection", "--rules-add", "evolvein"]));
    }

    [Fact]
    public void AFreeRaceStartedFromTheMenuTakesTheViewersFlagsAlong()
    {
        Assert.False(MenuScreen.ViewerCommandLine(["--menu-freerace-go", "--seed", "5", "--quit-at", "30"]));
        Assert.True(MenuScreen.ViewerCommandLine(["--menu-freerace-go", "--no-such-flag"]));
        // Flags read by the race scene's children (speed lines, cutaways, announcer, scenery) ride along too.
        Assert.False(MenuScreen.ViewerCommandLine(["--menu-freerace-go", "--no-speed-fx", "--effects", "--cutaways",
            "--announcer", "en", "--announcer-plan", "--occasion", "cup", "--scenery-check", "--live-scenery"]));
    }

    [Fact]
    public void ATrainersNameTakesLettersOfAnyScriptButNoMarkup()
    {
        Assert.True(NameRules.Allowed(" Rowan-2 "));
        Assert.True(NameRules.Allowed("Élan_K."));
        Assert.False(NameRules.Allowed("   "));
        Assert.False(NameRules.Allowed("[b]Rowan"));
        Assert.False(NameRules.Allowed("{name}"));
    }
}
