namespace TorsaTec.Career;

// The one moment a new career gets its momentum: what is next, on whose
// behalf, and, when it lands where the player was already going, what it
// is worth.
public static class SessionHook
{
    // How long a career runs before the hook is due: game time, which is
    // the time that was yours to play.
    public const double PlaySeconds = 3000;

    // The first career is the one a new player asked for by opening the
    // folder. Finishing is the boss, not the limit: a defeat is a first
    // career worth seeing the back of too, because from Born at Seven
    // the front has nothing to read yet and the wayfinder is exactly
    // what a beaten new player needs. (A finished career is Over; and
    // Over is disarmed in play, so no second pop-up waits behind a
    // single run.)
    public static bool FirstCareer(int? finished, GuideMode mode) => finished == 0 && mode != GuideMode.Out;

    // Rising is the only way out of a career run out of the terminal:
    // Normal because quitting is ending your turn, and finished without
    // ever being asked what to look at first is a first career lost to
    // an accidental Q. The caller decides how the quit is seen: a
    // Careers move rises for the result alone; a race runs its result
    // screen first and asks after it.
    public static bool OnQuit(
        CareerRun run,
        bool firstCareer,
        bool momentWaiting) =>
        firstCareer && !run.IsOver && !momentWaiting;

    // Due is after a while have been played, on career one, not already
    // shown once, and never over: the play runs alongside the work.
    public static bool DueAfterPlay(
        CareerRun run,
        double played,
        bool firstCareer,
        bool shownBefore) =>
        firstCareer && !shownBefore && !run.IsOver
        && played >= PlaySeconds;

    /// <summary>
    /// Returns "now" facts (rematch, wild, rainbow, or a lone race) followed by "future" facts
    /// (rival's next goal, rumor), capped at most; an empty preview gives an empty list.
    /// </summary>
    public static IReadOnlyList<HookFact> Facts(
        CareerRun run,
        TurnPreview next,
        bool rumor = true,
        int most = 3)
    {
        var all = new List<HookFact>();
        // Keeps the preview's race order, so "first" below means first in that table, not soonest
        // or best.
        var races = next.Races.Select(o => o.Race).ToList();
        var against = run.Rival?.Name;
        // Only the first race with a rival becomes the rematch; its turns-away is 0 because it is
        // this week.
        var rematch = races.FirstOrDefault(r => r.Rival is not null);
        if (rematch is not null)
            all.Add(new HookFact(
                HookKind.Rematch,
                rematch.Race.Key,
                CareerShown.Shown(rematch.Race),
                rematch.Course.Name,
                0,
                against));
        var wild = next.Wild;
        if (wild is not null)
            all.Add(new HookFact(
                HookKind.Wild,
                wild.Species,
                wild.Name,
                wild.FacilityName));
        // The bonded training with the highest multiplier on offer this
        // turn: the rainbow worth pointing at.
        var home = next.Options
            .Where(o => o.Action.Kind == ActionKind.Train
                && o.Bonded.Any())
            .MaxBy(o => o.BondMultiplier);
        // A rainbow fact names the facility and carries the multiplier; the course text stays
        // empty.
        if (home is not null)
            all.Add(new HookFact(
                HookKind.Rainbow,
                home.Action.Facility,
                CareerShown.Shown(
                    run.Content.GetFacility(home.Action.Facility)),
                "",
                0,
                null,
                home.BondMultiplier));
        // A race this week when nothing else made the list: first in table.
        if (all.Count == 0 && races.FirstOrDefault() is { } top)
            all.Add(new HookFact(
                HookKind.Race,
                top.Race.Key,
                CareerShown.Shown(top.Race),
                top.Course.Name));
        // The rival's next goal, and how long until the run meets it.
        // With no rival, or a rematch already listed for this week,
        // there is no future to read, so this line stays out.
        var future = new List<HookFact>();
        // Goals must fall strictly after the previewed turn, and the earliest wins; a goal on the
        // same turn is never read.
        var stake = against is null
            || all.Any(f => f.Kind == HookKind.Rematch)
            ? null
            : run.Content.Scenario.Goals
                .Where(g => g.Turn > next.Turn && run.RivalRuns(g))
                .MinBy(g => g.Turn);
        if (stake is not null)
            future.Add(new HookFact(
                HookKind.RivalNext,
                stake.Key,
                CareerShown.Shown(stake),
                run.Pack.GetCourse(stake.Course).Name,
                stake.Turn - next.Turn,
                against));
        // A rumor is a promise: while no sighting stands and the notice
        // is not over, the notice reads as that.
        var notice =
            // The rumor's second act: the promise is a place now, so
            // the hook reads the place and how soon the species shows
            // there (the rumor window's own from, in turns).
            rumor
            && run.Notices.FirstOrDefault(n => n.Source == "rumor") is
            { Sighting: null, Over: false } noticed
                ? new HookFact(
                    HookKind.Rumor,
                    noticed.Promise.Species,
                    noticed.Name,
                    noticed.FacilityName,
                    Math.Max(1, noticed.Promise.From - next.Turn))
                {
                    // A frozen window reads where it headed, and the
                    // picture says so: label, not date.
                    Window = CareerShown.LabelShown(noticed.Promise)
                        ?? CareerShown.WindowShown(noticed.Promise),
                }
                : null;
        // Turns-away is at least 1, so a rumor whose window has already opened still reads as next
        // turn, never zero or negative.
        if (notice is not null)
            future.Add(notice);
        // One or two lines for now, fewer when later lines are waiting,
        // and never more than most in all.
        var now = all.Take(1 + Math.Clamp(
            most - 1 - future.Count, 0, 1));
        // With most 3: two future facts leave one now fact (3 total); none leave two now facts.
        // With most 1, now facts come first and push the future out.
        return now.Concat(future).Take(most).ToList();
    }
}
