using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>The screens' words and colours for the two goals a race can carry. The
/// rules live in <see cref="OwnGoal"/> (content, tested); this is only how they
/// look - the mark in the type's own colour, a take-off weaker's in the muted grey
/// a remark that does not change the run gets here too (the grade badges): the
/// entry list, the choice box, and the finish's goal row, so the three can never
/// read it two ways.</summary>
public static class CareerOwnGoalLook
{
    /// <summary>The type's own colour - the species' main type, exactly as
    /// Pokedex shows it (its type word for a title background, its small
    /// rectangle for the coloured mark) - so IT reads the same on all three
    /// screens, and a type=57 (Grass) badge is never the "all" colour again
    /// (tiz-2270): the entry list and the choice box paint THIS.</summary>
    public static Color Color(CareerRun run) => CareerTheme.TypeColor(run.Species.Types[0]);

    /// <summary>A own race the player CAN take off is in the type's colour - the
    /// bonus goal; one they cannot (tiz-3312) is in the muted grey a remark does
    /// not change the run in (the same colour the grade badges read).</summary>
    public static Color Color(CareerRun run, CalendarRace race) =>
        race.Own?.Weak == true ? KeywordLook.RoleColor("grade") : Color(run);

    /// <summary>Its badge - what somebody meeting it in the wild sees ON it, so
    /// they do not need to read the content file to know that it counts for you,
    /// and (tiz-3312) when it DOES not: the same badge, in grey and marked WEAK,
    /// so a race you can only win is never mistaken for a race you can lose too.
    /// <paramref name="need"/> is the entry list's form, where there is knockout bar
    /// in the game the badge IS the race's panel (tiz-3536): same box, own colour,
    /// and the mark READS WITH the reward - "OWN TYPE: KICK NO-DQ" names both the
    /// goal and what it needs, so the badge says what the race OFFERS where the
    /// user is spending it.</summary>
    public static string Mark(CareerRun run, CalendarRace race, bool need = false)
    {
        // A weak goal shows the weak tag in place of the species' mark, with no name at all.
        var own = race.Own?.Weak == true ? GameText.Get("career.goals.tag-weak")
            : OwnGoalWords.Mark(GameText.Name(run.Species));
        var mark = own.ToUpperInvariant();
        // With need, the mark and the race's requirement share one upper-cased string through the
        // format key.
        return need ? GameText.Format("flow.goals.mark-need",
            new KeywordArgs().Set("mark", mark).Set("need", race.NeedText.ToUpperInvariant()))
            : mark;
    }

    /// <summary>Why the goal is what it is, as the plain words the screens run
    /// (the span's tags dropped - <see cref="RaceGoalWords.Why"/>/<see cref="OwnGoalWords.Reason"/>).</summary>
    public static string Reason(CareerRun run, CalendarRace race) =>
        OwnGoalWords.Reason(race, Plain, run.Start.Species);

    /// <summary>
    /// Returns null for an unknown key so callers can tell a missing text from an empty one.
    /// </summary>
    private static string Plain(string key)
    {
        var bbcode = GameText.Find(key);
        // Markup is filled into plain words here, since tooltips and chips cannot show the tags.
        return bbcode == null ? null : GameTextMarkup.Fill(bbcode, null, GameText.Term);
    }

    /// <summary>The badge, laid out: the mark in the colour, dark whichever way
    /// its ink is (Pokedex's own choice) - one box, the entry list and the choice
    /// box both (tiz-3536: <see cref="CareerTheme.Chip"/> is the fight's race-type
    /// panel too, so the screens agree). <paramref name="need"/> carries the knockout bar:
    /// the mark and what it needs in ONE chip (tiz-3443) - "CHICKENCUP NO-DQ" read
    /// as the race's panel, which the words never said; the finish keeps the plain
    /// own-goal mark. padX only where the caller's box is narrow, as it once was in
    /// the menu (tiz-3536 work loop): the entry hits at the chip's natural width.</summary>
    public static PanelContainer Chip(CareerRun run, CalendarRace race, bool need = false, int size = 13, int padX = 7)
    {
        // Background comes from the weak-aware colour, and the ink is then picked against it for
        // contrast.
        var back = Color(run, race);
        var chip = CareerTheme.Chip(Mark(run, race, need), back, size, CareerTheme.TextOn(back), padX);
        chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return chip;
    }

    /// <summary>The finish's note on the race - the own-goal teaching, the
    /// perfect nature's, or the knockout bar's: the mark, then why
    /// <see cref="Reason"/> warns (tiz-1013). "" when the race
    /// teaches none of those - there is nothing to say, and no teaching row.</summary>
    public static string Why(CareerRun run, CalendarRace race) =>
        race.Own is { } own
            ? GameText.Format("flow.goals.why", new KeywordArgs()
                .Set("mark", own.Weak ? GameText.Get("career.goals.tag-weak")
                    : OwnGoalWords.Mark(GameText.Name(run.Species)))
                .Set("why", OwnGoalWords.Why(run.Content, race, Plain, run.Start.Species)))
            : "";

    /// <summary>A word on any control - the model's own words
    /// (<see cref="CareerRankLook.Wrap"/>), HOVER to read (tiz-3535: the points
    /// net/grip rows worked by click and saved nobody), and a left click on the
    /// same control pops the words up too.</summary>
    public static Control Explains(Control piece, string words)
    {
        piece.TooltipText = CareerRankLook.Wrap(words);
        piece.MouseFilter = Control.MouseFilterEnum.Stop;
        piece.MouseDefaultCursorShape = Control.CursorShape.Help;
        piece.GuiInput += ev =>
        {
            // Only left-button events are handled; other buttons and motion pass on untouched.
            if (ev is not InputEventMouseButton { ButtonIndex: MouseButton.Left } b) return;
            // The tip pops on release, not press, so a press-and-drag off the control does not
            // open it.
            if (!b.Pressed) CareerRankLook.PopTip(piece);
            // Both press and release are accepted so a parent's click handler, such as a
            // close-on-click backdrop, never sees them.
            piece.AcceptEvent();
        };
        CareerRankLook.Explained(piece);
        return piece;
    }
}
