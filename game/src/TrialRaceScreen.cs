/*
 * Takes the race ticket TrialLaunch left, replays its server setup in the local simulator behind
 * the loading curtain, and compares the result's hash with the server's. A mismatch is logged and
 * flagged, but the race view still opens, and its back action returns home to the ticket's card.
 */
using System;
using System.Globalization;
using Godot;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Runs a team race or a cup from the server's setup, checked against the
/// server's result.
/// </summary>
public partial class TrialRaceScreen : Node
{
    public override void _Ready()
    {
        // Taking the ticket clears it, so a later visit without a fresh launch falls back to the
        // menu.
        var race = TrialLaunch.TakeRace();
        if (race == null || OnlineJson.Read<RaceSetup>(race.Setup) is not { } setup)
        {
            GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Menu.tscn");
            return;
        }
        var content = CareerFiles.LoadContent().PackFor(GameContent.LoadPack());
        LoadingCurtain.Run(this, RaceSimulator.RunInTicks(content, setup), result =>
        {
            // The hash becomes sixteen lowercase hex digits in invariant culture, so it compares
            // as text with the server's.
            if (result.Hash().ToString("x16", CultureInfo.InvariantCulture) != race.Hash)
            {
                GD.PushWarning($"{race.What}: this game's run differs from the server's ({race.Hash}).");
                TrialLaunch.Mismatched(race);
            }
            AddChild(new RaceView
            {
                CourseKey = setup.CourseKey,
                Handover = new RaceHandover(
                    setup,
                    UiTheme.Skin.Key,
                    GameText.Get("menu.back").ToUpperInvariant(),
                    () => TrialLaunch.Back(this, race.Card),
                    result,
                    race.Yours,
                    Occasion: race.Card
                ),
            });
        });
    }
}
