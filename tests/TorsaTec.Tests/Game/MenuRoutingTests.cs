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
    }

    [Fact]
    public void AFreeRaceStartedFromTheMenuTakesTheViewersFlagsAlong()
    {
        Assert.False(MenuScreen.ViewerCommandLine(["--menu-freerace-go", "--seed", "5", "--quit-at", "30"]));
        Assert.True(MenuScreen.ViewerCommandLine(["--menu-freerace-go", "--no-such-flag"]));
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
