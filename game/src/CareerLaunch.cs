using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Moves between the career screen and a live race door to door in the same Godot program, carrying the
/// session across - one launch record between the scenes, read once. Session state persists the whole
/// time either way; this only moves the player.
/// </summary>
public static class CareerLaunch
{
    public const string SetupScene = "res://scenes/CareerSetup.tscn";
    public const string CareerScene = "res://scenes/CareerCamp.tscn";
    public const string RaceScene = "res://scenes/CareerRace.tscn";

    private static bool _handoff;
    private static string _racer;
    private static CareerSession _race;
    private static CareerSession _back;

    /// <summary>True exactly once after a door.</summary>
    public static bool TakeHandoff() { bool h = _handoff; _handoff = false; return h; }

    /// <summary>The slot the next career screen opens - set for an incoming one, read freely behind it.</summary>
    public static string Slot { get; private set; } = "current";

    public static void ToCareer(Node from, string slot) => Go(from, CareerScene, slot);
    /// <summary>
    /// The racer is stored before Go schedules the change, so the setup screen can read it through
    /// TakeRacer once it loads.
    /// </summary>
    public static void ToSetup(Node from, string slot, string racer = null) { _racer = racer; Go(from, SetupScene, slot); }

    /// <summary>The racer a setup door carried across, read once.</summary>
    public static string TakeRacer() { string r = _racer; _racer = null; return r; }

    /// <summary>
    /// The race and return paths leave the handoff flag and Slot untouched; the session alone
    /// travels, and is read once through TakeRace or TakeReturn.
    /// </summary>
    public static void ToRace(Node from, CareerSession session) { _race = session; from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, RaceScene); }
    public static CareerSession TakeRace() { CareerSession s = _race; _race = null; return s; }

    public static void FromRace(Node from, CareerSession session) { _back = session; from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, CareerScene); }
    public static CareerSession TakeReturn() { CareerSession s = _back; _back = null; return s; }

    // A scene change mid-button-press warns ("Parent node is busy") and is unreliable from a signal, so
    // the actual change waits a tick, outside whatever emitted.
    private static void Go(Node from, string scene, string slot) { _handoff = true; Slot = slot; from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, scene); }
}
