using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>
/// Carries a server race into the trial scene, remembers whether the local run
/// differed, and hands the race card back on the way home.
/// </summary>
public static class TrialLaunch
{
    /// <summary>
    /// Loaded by Go once the current frame finishes, so the ticket must already be stored by then.
    /// </summary>
    public const string TrialScene = "res://scenes/TrialRace.tscn";
    static Ticket _race;
    static string _back;

    public static bool TeamDiffered { get; private set; }
    public static bool CupDiffered { get; private set; }

    public static void ToTeamRace(Node from, TeamRaceReplay race)
    {
        // Cleared on every launch, so the flag only reports the race now being run.
        TeamDiffered = false;
        Go(from, new Ticket(race.Setup, race.Hash, race.Yours, $"Team race {race.Id}", "trials"),
            GameText.CourseName(race.Course, race.CourseName));
    }

    public static void ToCup(Node from, CupResult cup)
    {
        CupDiffered = false;
        Go(from, new Ticket(cup.Setup, cup.Hash, cup.Yours, $"Cup {cup.Week}", "cup"),
            GameText.Format("online.trial.cup-name", new KeywordArgs()
                .Set("course", GameText.CourseName(cup.Course, cup.CourseName), Tone.Plain)));
    }

    static void Go(Node from, Ticket race, string name)
    {
        // Held until the trial scene takes it; a second launch before then replaces the first.
        _race = race;
        LoadingCurtain.Drop(from, name, null);
        // Deferred so the scene swap does not happen while the caller's node is still running its
        // own code.
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, TrialScene);
    }

    public static Ticket TakeRace()
    {
        // Take-once handoff: a second call returns null, which sends the trial scene back to the
        // menu.
        var race = _race;
        _race = null;
        return race;
    }

    public static void Mismatched(Ticket race)
    {
        // Any card other than "cup" counts as a team race.
        if (race.Card == "cup")
        {
            CupDiffered = true;
            return;
        }
        TeamDiffered = true;
    }

    public static void Back(Node from, string card)
    {
        // Read once by the home menu through TakeBack, to reopen this card.
        _back = card;
        MenuLaunch.ToHome(from, "race");
    }

    public static string TakeBack()
    {
        var card = _back;
        _back = null;
        return card;
    }

    /// <summary>The server's setup and hash, which entry is yours, a label, and the card to return to.</summary>
    public sealed record Ticket(string Setup, string Hash, int Yours, string What, string Card);
}
