/*
 * Builds the localized text for the calendar's race-planning pages from a CareerRun and a
 * CalendarSlot. Each method fills a KeywordArgs bag and passes it to GameText.Format under a
 * "calendar.plan" key, picking the key from the slot's race, ground, distance or state. Ground and
 * Distance add a coaching line from CareerCoachLook for the matching aptitude, and Tile puts the
 * whole race card together. The class keeps no state, so the methods can be called in any order.
 */
using System.Globalization;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Words for the calendar's planning pages: what a race is, how the racer suits it, and what it takes.
/// </summary>
public static class CareerPlanWords
{
    /// <summary>
    /// Uses thousands separators in the invariant culture, so 12345 always reads "12,345" whatever
    /// the player's locale.
    /// </summary>
    private static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// What this race is: its tier, who may enter it, and the fans it pays, with the year when it
    /// runs only once.
    /// </summary>
    public static string Grade(CareerRun run, CalendarSlot s)
    {
        var gate = s.Tier.Gate;
        string who;
        // The checks run in order and the first match wins: a goal race, then a maiden gate, then
        // fan and win requirements.
        if (s.Race.Goal) who = GameText.Get("calendar.plan.who-goal");
        else if (gate.Maiden) who = GameText.Get("calendar.plan.who-maiden");
        else
        {
            // A fan count on the race itself overrides the tier gate's. With Race.Fans null and
            // gate.Fans 3000 the line reads "3,000"; at zero or below it falls back to
            // win-required or open wording.
            int fans = s.Race.Fans ?? gate.Fans;
            who = fans > 0 ? GameText.Format("calendar.plan.who-fans", new KeywordArgs().Set("fans", N(fans)))
                : gate.Win ? GameText.Get("calendar.plan.who-win")
                : GameText.Get("calendar.plan.who-open");
        }
        var args = new KeywordArgs().Set("tier", CareerShown.Shown(s.Tier)).Set("who", who).Set("fans", N(s.Fans));
        // The year is added to the same args only for a race with an OnlyIn value, which switches
        // the text to the grade-only key.
        return s.OnlyIn is null ? GameText.Format("calendar.plan.grade", args)
            : GameText.Format("calendar.plan.grade-only", args.Set("year", s.OnlyIn));
    }

    public static string Ground(CareerRun run, CalendarSlot s, SegmentKind kind)
    {
        // The aptitude number is cast to the Grade enum, so the member's name is printed rather
        // than the raw number.
        var args = new KeywordArgs().Set("kind", PaddockText.KindWord(kind).ToUpperInvariant())
            .Set("apt", ((Grade)s.Aptitude).ToString()).Set("racer", GameText.Name(run.Species))
            .Set("ground", s.Venue.Ground);
        // Any kind other than Swim, Climb or Fly gets the running wording.
        string line = kind switch
        {
            SegmentKind.Swim => GameText.Format("calendar.plan.ground-swim", args),
            SegmentKind.Climb => GameText.Format("calendar.plan.ground-climb", args),
            SegmentKind.Fly => GameText.Format("calendar.plan.ground-fly", args),
            _ => GameText.Format("calendar.plan.ground-run", args),
        };
        return line + CareerCoachLook.From(run, Career.Apts.Of(kind));
    }
    public static string Distance(CareerRun run, CalendarSlot s)
    {
        var d = s.Course.DistanceClass;
        var args = new KeywordArgs().Set("distance", CareerScreenWords.Distance(d).ToUpperInvariant())
            .Set("apt", ((Grade)s.Distance).ToString()).Set("racer", GameText.Name(run.Species))
            .Set("range", PaddockText.DistanceRange(d));
        // Long is the fallback, so any distance class not listed also reads as long.
        string line = d switch
        {
            DistanceClass.Sprint => GameText.Format("calendar.plan.distance-sprint", args),
            DistanceClass.Mile => GameText.Format("calendar.plan.distance-mile", args),
            DistanceClass.Medium => GameText.Format("calendar.plan.distance-medium", args),
            _ => GameText.Format("calendar.plan.distance-long", args),
        };
        return line + CareerCoachLook.From(run, Career.Apts.Of(d));
    }
    /// <summary>
    /// Only a "fans" gate shows the current fan count; every other kind uses the win wording.
    /// </summary>
    public static string Gate(CalendarSlot s, RaceGate gate) => gate.Kind == "fans"
        ? GameText.Format("calendar.plan.gate-fans", new KeywordArgs().Set("text", gate.Text).Set("have", gate.Have.ToString("N0", CultureInfo.InvariantCulture)))
        : GameText.Format("calendar.plan.gate-win", new KeywordArgs().Set("text", gate.Text));

    public static string Titles(System.Collections.Generic.IReadOnlyList<TitleStanding> toward)
    {
        // One line per standing, joined by newlines. The trailing period is trimmed from the takes
        // text so the template's own punctuation is not doubled.
        string items = string.Join("\n", toward.Select(p => GameText.Format("calendar.plan.title-line",
            new KeywordArgs().Set("name", CareerShown.Shown(p.Rule)).Set("have", p.Have.ToString(CultureInfo.InvariantCulture))
                .Set("need", p.Need.ToString(CultureInfo.InvariantCulture)).Set("takes", CareerShown.ShownTakes(p.Rule).TrimEnd('.')))));
        // The count goes to the header template as a format argument; with an empty list the
        // result is the header plus a trailing newline.
        return GameText.Format("calendar.plan.titles", toward.Count) + "\n" + items;
    }

    public static string Tile(CareerRun run, CalendarSlot s, CalendarTurn t)
    {
        var race = s.Race;
        var fact = s.Course;
        SegmentKind ground = CareerField.AptitudeKind(fact);
        var letterArgs = new KeywordArgs().Set("kind", PaddockText.KindWord(ground)).Set("apt", ((Grade)s.Aptitude).ToString())
            .Set("distance", CareerScreenWords.Distance(fact.DistanceClass)).Set("dapt", ((Grade)s.Distance).ToString())
            .Set("fans", s.Fans.ToString("N0", CultureInfo.InvariantCulture));
        var head = GameText.Format("calendar.plan.tile-where", new KeywordArgs().Set("race", CareerShown.Shown(race))
            .Set("tier", CareerShown.Shown(s.Tier)).Set("where", s.Venue.Where).Set("ground", s.Venue.Ground)
            .Set("length", fact.Length.ToString("N0", CultureInfo.InvariantCulture)));
        // No prompt on past turns or finished runs. Goal races get their own prompt, and other
        // races offer drop or plan depending on Planned, worded as tap on phones and click
        // elsewhere.
        string prompt = (t.Past || run.IsOver) ? ""
            : race.Goal ? "\n" + GameText.Get("calendar.plan.act-goal")
            : s.Planned ? "\n" + GameText.Format("calendar.plan.act-drop", new KeywordArgs().Set("tap", CareerTheme.Phone ? GameText.Get("calendar.plan.tap") : GameText.Get("calendar.plan.click")))
            : "\n" + GameText.Format("calendar.plan.act-plan", new KeywordArgs().Set("tap", CareerTheme.Phone ? GameText.Get("calendar.plan.tap") : GameText.Get("calendar.plan.click")));
        // An own goal's race says why it is on this road, ahead of the prompt.
        if (race.Own is not null) prompt = "\n" + CareerOwnGoalLook.Why(run, race) + prompt;
        // The gate letters appear only while the slot has a gate and has not been run.
        return head + "\n" + CourseWords.Line(fact) + "\n"
            + (s.Gate is not null && s.Ran is null
                ? GameText.Format("calendar.plan.tile-letters-gate", letterArgs.Set("gate", s.Gate.Text))
                : GameText.Format("calendar.plan.tile-letters", letterArgs)) + prompt;
    }
}
