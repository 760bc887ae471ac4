using System.Globalization;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>
/// The handoff from a friend's weekly challenge to the friend-race scene. Same shape as the
/// daily run's <see cref="DailyLaunch"/>: the screens hand the race over, then drop the curtain.
/// Back goes to the Race tab.
/// </summary>
public static class FriendLaunch
{
    public const string Scene = "res://scenes/FriendRace.tscn";

    private static FriendRaceReply? _race;
    private static bool _back;

    /// <summary>This game's result didn't match the server's run.</summary>
    public static bool Differed { get; private set; }

    /// <summary>Hand the race over and change scene behind the loading curtain.</summary>
    public static void ToRace(Node from, FriendRaceReply race, string courseName)
    {
        _race = race;
        // Reset for each new race, so an earlier mismatch doesn't carry over.
        Differed = false;

        var opponent = race.Race.Opponent;
        LoadingCurtain.Drop(from, courseName, GameText.Format("friends.racing", new KeywordArgs().Set("opponent", opponent, Tone.Plain)));
        // Deferred so the scene changes after the curtain is dropped and the current frame
        // finishes.
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, Scene);
    }

    /// <summary>
    /// Hands the race over once and clears it, so a second call, or a later scene load with no
    /// handoff, gets null and goes back to the menu.
    /// </summary>
    public static FriendRaceReply? TakeRace()
    {
        var r = _race; _race = null;
        return r;
    }

    public static void Mismatched() => Differed = true;

    /// <summary>Back to the Race tab.</summary>
    public static void Back(Node from)
    {
        _back = true;
        MenuLaunch.ToHome(from, "race");
    }

    /// <summary>
    /// Read-and-clear, like TakeRace, so the home screen opens the Race tab only once per Back.
    /// </summary>
    public static bool TakeBack() { var b = _back; _back = false; return b; }
}

/// <summary>
/// The friend-race scene: runs the challenge's own race, says whether it landed on the
/// server's hash, and shows the result.
/// </summary>
public partial class FriendRaceScreen : Node
{
    public override void _Ready()
    {
        var race = FriendLaunch.TakeRace();
        // A missing handoff or a setup that won't parse both fall through to the menu.
        var setup = race is null ? null : OnlineJson.Read<Sim.RaceSetup>(race.Setup);
        if (setup is null)
        {
            GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Menu.tscn");
            return;
        }

        var pack = Career.FriendRaces.PackFor(CareerFiles.LoadContent(), GameContent.LoadPack(false));

        LoadingCurtain.Run(this, Sim.RaceSimulator.RunInTicks(pack, setup), result =>
        {
            // Every device runs the same setup, so this should be the server's hash, restated.
            var hash = result.Hash().ToString("x16", CultureInfo.InvariantCulture);
            // Compared as 16 lowercase hex digits, in the invariant culture so the text matches on
            // every device.
            if (hash != race!.Hash)
            {
                GD.PushWarning($"Friend race {race.Race.Id}: this game's run differs from the server's ({race.Hash}).");
                // Only flags the mismatch. The local result is still shown.
                FriendLaunch.Mismatched();
            }

            var view = new RaceView { CourseKey = setup.CourseKey };
            view.Handover = new RaceHandover(setup, UiTheme.Skin.Key,
                GameText.Get("menu.back").ToUpperInvariant(),
                () => FriendLaunch.Back(this), result, race.Yours);
            AddChild(view);
        });
    }
}
