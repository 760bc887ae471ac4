/*
 * Scores and summarises a career, saves and reloads it, and turns coach cards into stat gains and
 * raised aptitude grades. Save stores the start, the list of player choices and the current state;
 * Load rebuilds the run from the start, replays every choice and accepts it only when a 64-bit
 * FNV-1a hash of the replayed state matches the saved state, otherwise it falls back to the stored
 * state marked unverified. ApplyCoaches records aptitude steps in State.Steps, and GradeOf, the
 * grade bundles and FinalEntry read them to build the race entry.
 */
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    private static string Names(IEnumerable<PartnerSpot> spots) =>
        CareerText.List(spots.Select(s => CareerText.Name("species", s.Species, s.Name)).ToList(), false);

    public static string Ordinal(int n)
    {
        // Endings follow English ordinals with an exception for 11 to 13: 22 gives 2 and "22nd",
        // while 112 gives 12 and "112th"; a negative n yields a negative remainder and so falls to
        // "th".
        var suffix = n % 100 is >= 11 and <= 13
            ? "th"
            : (n % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        return n.ToString() + suffix;
    }

    /// <summary>
    /// Mood is kept within its five values 0 to 4, so a mood of 3 moved by +2 stops at 4 rather
    /// than overflowing the enum.
    /// </summary>
    private void ShiftMood(int steps) => State.Mood = (Mood)Math.Clamp((int)State.Mood + steps, 0, 4);

    /// <summary>
    /// Counts race records, not distinct races, so two cleared records for the same goal race would
    /// both count.
    /// </summary>
    public int GoalsCleared =>
        State.Races.Count(r => Content.Scenario.RaceOf(r) is { Goal: true } race && race.Clears(r.Placing));

    /// <summary>
    /// The earliest goal on or after the current turn, so a goal on this very turn is still next;
    /// null once the run is over.
    /// </summary>
    public CalendarRace? NextGoal =>
        IsOver ? null : Content.Scenario.Goals.Where(g => g.Turn >= State.Turn).MinBy(g => g.Turn);

    /// <summary>
    /// Worked example: stat total 1200, 50 goal points, 3 goals cleared and skill score 100 give
    /// 1200 + 150 + 100 = 1450.
    /// </summary>
    public int Score() => State.StatTotal + Content.Scenario.GoalPoints * GoalsCleared + SkillScore;

    /// <summary>
    /// Takes the last grade whose minimum the score reaches, so the grade table must run from
    /// lowest to highest minimum; Last throws if no entry matches, and Score is recomputed for each
    /// entry tested.
    /// </summary>
    public string Grade() => Rules.Grades.Last(g => Score() >= g.Min).Grade;

    public CareerResult Result()
    {
        var races = State.Races;
        // A run counts as cleared only when the turn counter has moved past the final rule turn
        // without any recorded ending reason.
        var cleared = State.Turn > Rules.Turns && State.Ended is null;
        var ending = State.Ended ?? (cleared ? "Cleared every goal." : $"Still running, turn {State.Turn}.");
        // The final race entry is built for the course of the scenario's last calendar race.
        var lastRace = Content.Scenario.Races[^1];
        // The turns played are given as State.Turn - 1, one less than the current turn counter.
        var result = new CareerResult(
            State.Species,
            Start.Seed,
            Start.Shiny,
            Grade(),
            Score(),
            State.StatTotal,
            GoalsCleared,
            Content.Scenario.Goals.Count(),
            cleared,
            ending,
            State.Turn - 1,
            State.Fans,
            races.Length,
            races.Count(r => r.Placing == 1),
            FinalEntry(lastRace.Course)
        )
        {
            Catches = new ValueList<WildCatch>(Catches.ToArray()),
            Friends = new ValueList<FriendGauge>(
                State.Friends
                    .Where(kv => kv.Value > 0)
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => new FriendGauge(kv.Key, kv.Value))
                    .ToArray()
            ),
            Egg = LeftEgg(),
            Hatched = Hatching,
            Bag = new ValueList<BallCount>(Kept),
            Met = Met,
            Items = new ValueList<ItemCount>(KeptItems),
            Titles = new ValueList<CareerTitle>(Titles),
        };
        // Lures are added to the result only once the run is over; a running career returns its
        // result without them.
        if (!IsOver)
            return result;
        return result with { Lures = CareerNotices.Earned(Content, result) + DifficultyLures(result) };
    }

    /// <summary>
    /// The style argument overrides BuildStyle; coached grades are filled only when aptitude steps
    /// exist, style grades only when a style step was raised, and the signature level only when it
    /// is above 1.
    /// </summary>
    public RaceEntry FinalEntry(string courseKey, RunningStyle? style = null)
    {
        var species = Species;
        var stats = State.StatBlock;
        var runningStyle = style ?? BuildStyle;
        return new RaceEntry(
            species.Key,
            stats,
            runningStyle,
            AbilityFor(species),
            CheerPlanner.Suggest(species, Pack.GetCourse(courseKey)),
            "",
            Coached ? RouteGradesOf(species) : null,
            null,
            Start.Shiny,
            null,
            default(TorsaTec.Sim.RacePlan),
            RaceSkills.ToArray(),
            null,
            null,
            RaceNature,
            Coached ? DistanceGradesOf(species) : null,
            null,
            null,
            StylesRaised ? StyleGradesOf(species) : null,
            SignatureLevel > 1 ? SignatureLevel : null
        );
    }

    /// <summary>
    /// Keeps the start's nature only when it is a known nature, so an unknown string reaches the
    /// race as null.
    /// </summary>
    public string? RaceNature => Start.Nature is { } nature && Natures.IsNature(nature) ? nature : null;

    /// <summary>
    /// Only the start, choices, state, plans and played-on spans are written; everything else is
    /// rebuilt on load.
    /// </summary>
    public string Save() =>
        JsonSerializer.Serialize(
            new CareerSave(SaveVersion, Start, _choices.ToArray(), State) { Plans = SavedPlans(), PlayedOn = _playedOn },
            SaveOptions
        );

    public static CareerRun Load(CareerContent content, ContentPack pack, string json) =>
        Load(content, pack, json, (run, choice) => run.Replay(choice));

    internal static CareerRun Load(
        CareerContent content,
        ContentPack pack,
        string json,
        Action<CareerRun, string> replay
    )
    {
        var save = JsonSerializer.Deserialize<CareerSave>(json, SaveOptions);
        var run = Begin(content, pack, save.Begins);
        // Replay failures of these two exception types mark the run unverified instead of aborting
        // the load; any other exception still propagates.
        try
        {
            foreach (var choice in save.Choices)
                replay(run, choice);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            run.Verified = false;
        }
        // Both sides are hashed through the same serializer options, so a match means replay
        // reproduced the saved state byte for byte.
        if (run.Verified && run.Hash() == HashOf(save.State))
            return run.WithPlans(save.Plans);

        // The fallback keeps the saved state and every choice, and appends the current rules stamp
        // to the played-on history.
        var loaded = AsLoaded(content, pack, save, save.Choices.Length);
        loaded._playedOn = PlayedOnFrom(save.PlayedOn, save.Choices.Length);
        return loaded;
    }

    /// <summary>
    /// Trusts the stored state outright with no replay, keeping the saved played-on spans when they
    /// exist.
    /// </summary>
    public static CareerRun AsSaved(CareerContent content, ContentPack pack, string json)
    {
        var save = JsonSerializer.Deserialize<CareerSave>(json, SaveOptions);
        var run = AsLoaded(content, pack, save, save.Choices.Length);
        run._playedOn = save.PlayedOn ?? run._playedOn;
        return run;
    }

    /// <summary>
    /// A resume point of 0 starts fresh from the saved start; any other point uses the saved final
    /// state with only the first `from` choices.
    /// </summary>
    internal static CareerRun Resume(CareerContent content, ContentPack pack, CareerSave save, int from) =>
        from == 0 ? Begin(content, pack, save.Begins) : AsLoaded(content, pack, save, from);

    private static CareerRun AsLoaded(CareerContent content, ContentPack pack, CareerSave save, int choices)
    {
        // Marked unverified because this state was read from the save, not recomputed by replay.
        var run = new CareerRun(content, pack, save.Begins, save.State) { Verified = false };
        run._choices.AddRange(save.Choices.Take(choices));
        return run.WithPlans(save.Plans);
    }

    private static RulesSpan[] PlayedOnFrom(RulesSpan[]? saved, int at)
    {
        // Example: a save with no spans and 12 choices becomes [("", 0), (current id, 12)]; if the
        // last span already equals the current one the list is returned unchanged.
        RulesSpan[] spans = saved is { Length: > 0 } ? saved : [new RulesSpan("", 0)];
        var current = new RulesSpan(RulesStamp.Id, at);
        return spans[^1] == current ? spans : [.. spans, current];
    }

    public ulong Hash() => HashOf(State);

    internal static ulong HashOf(CareerState state)
    {
        // XOR each byte in, then multiply by the prime; ulong multiplication wraps silently here,
        // which the hash relies on.
        var hash = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state, SaveOptions)))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    public IReadOnlyList<CoachCard> Coaches => Start.Coaches ?? Array.Empty<CoachCard>();

    /// <summary>
    /// Resolved once from the start and cached for later calls.
    /// </summary>
    public CoachRules CoachRules => _coachRules ??= Content.Coaches.For(Start);

    public CoachLift CoachLift =>
        Start.Coaches is { Length: > 0 } coaches ? CoachLift.Of(CoachRules, coaches) : CoachLift.None;

    public bool Coached => State.Steps is { Count: > 0 };

    public AptitudeSteps StepsOf(Apt a) =>
        State.Steps != null && State.Steps.TryGetValue(Apts.Key(a), out var steps) ? steps : NoSteps;

    /// <summary>
    /// Without any steps the species' base grade is returned; otherwise it is raised by the capped
    /// and visit steps, bounded by the start rules' cap.
    /// </summary>
    public Grade GradeOf(Species s, Apt a)
    {
        var grade = Grades.Of(s, a);
        if (!Coached)
            return grade;
        var steps = StepsOf(a);
        return CoachGrades.Raise(grade, steps.Capped, steps.Visit, CoachRules.StartRules.Cap);
    }

    public Grade GradeOf(Apt a) => GradeOf(Species, a);

    public MovementGrades RouteGradesOf(Species s) =>
        !Coached
            ? s.Grades
            : new MovementGrades(GradeOf(s, Apt.Run), GradeOf(s, Apt.Swim), GradeOf(s, Apt.Fly), GradeOf(s, Apt.Climb));

    public DistanceGrades DistanceGradesOf(Species s) =>
        !Coached
            ? Grades.Distances(s)
            : new DistanceGrades(GradeOf(s, Apt.Sprint), GradeOf(s, Apt.Mile), GradeOf(s, Apt.Medium), GradeOf(s, Apt.Long));

    /// <summary>
    /// A species with no style grades yields null even when style steps were raised.
    /// </summary>
    public StyleGrades? StyleGradesOf(Species s)
    {
        var grades = Grades.Styles(s);
        if (grades is null)
            return null;
        return !StylesRaised
            ? grades
            : new StyleGrades(GradeOf(s, Apt.Front), GradeOf(s, Apt.Pace), GradeOf(s, Apt.Late), GradeOf(s, Apt.End));
    }

    public bool StylesRaised => State.Steps != null && Apts.Styles.Any(a => StepsOf(a).Total > 0);

    public Grade TerrainOf(Species s, Course course) => GradeOf(s, Apts.RouteOf(course));

    public Grade DistanceOf(Species s, Course course) => GradeOf(s, Apts.DistanceOf(course));

    public Grade TerrainOf(Course course) => TerrainOf(Species, course);

    public Grade DistanceOf(Course course) => DistanceOf(Species, course);

    public CoachedGrade? Coaching(Apt a)
    {
        var steps = StepsOf(a);
        // Returns null only when no coach teaches this aptitude and no steps were earned for it.
        var members = CoachLift.MembersOf(Start.Coaches).Where(m => m.Card.Teaches.Aptitude == a).ToArray();
        if (members.Length == 0 && steps.Total == 0)
            return null;
        return new CoachedGrade(a, Grades.Of(Species, a), GradeOf(a), steps.Total, members);
    }

    private void ApplyCoaches()
    {
        var coaches = Start.Coaches;
        if (coaches is not { Length: > 0 })
            return;
        var rules = CoachRules;
        // Coaches are checked before anything is applied, so a bad start throws without changing
        // stats or steps.
        if (!rules.On)
            throw new ArgumentException("This start has coaches, but the career content has no coaches.json.");
        if (coaches.Length > CoachRules.Slots)
            throw new ArgumentException($"A career takes at most 2 coaches, not {coaches.Length}.");

        for (var i = 0; i < coaches.Length; i++)
        {
            var coach = coaches[i];
            CheckCard(coach, "coach");
            if (coach.MentorList.Count > CoachRules.Mentors)
                throw new ArgumentException($"A coach brings at most 2 mentors, not {coach.MentorList.Count}.");
            foreach (var mentor in coach.MentorList)
            {
                CheckCard(mentor, "mentor");
                if (mentor.Mentors is { Length: > 0 })
                    throw new ArgumentException("A mentor brings no mentors of its own.");
            }
            // Each coach is compared only with those in earlier slots, so every pair is checked
            // once.
            if (coaches.Take(i).Any(other => other.Same(coach)))
                throw new ArgumentException("One Hall racer can't coach in both slots.");
        }

        var lift = CoachLift.Of(rules, coaches);
        // Each of the five stats gets its lift up to its cap, and Max keeps a stat already above
        // the cap: 580 with cap 600 and lift 40 becomes 600, while 650 stays 650.
        for (var s = 0; s < 5; s++)
        {
            if (lift.Stats[s] > 0)
                State.Stats[s] = Math.Max(State.Stats[s], Math.Min(_caps[s], State.Stats[s] + lift.Stats[s]));
        }
        // Replaces any existing steps with the lift's steps rather than adding to them.
        State.Steps = lift.StateSteps();
    }

    public CoachGreen GreenOf(CoachMember m) =>
        CoachGreen.Of(Content, Pack, CoachRules, m.Card, m.Mentor, Start.Species);

    private void ApplyGreenSparks()
    {
        var rules = CoachRules.GreenRules;
        if (rules is null)
            return;
        foreach (var member in CoachLift.MembersOf(Start.Coaches))
        {
            var green = GreenOf(member);
            if (green is { Gives: true })
            {
                // Each member whose green copy gives adds as many hint raises as the rules grant
                // for its star count.
                for (var i = 0; i < rules.StartFor(green.Stars); i++)
                    RaiseHint(green.Copy.Key);
            }
        }
    }

    /// <summary>
    /// Empty when the start has no coaches, turns visits off, or the content has no coach rules.
    /// </summary>
    public IReadOnlyList<int> CoachVisitTurns =>
        Start.Coaches is not { Length: > 0 } || Start.NoCoachVisits || !CoachRules.On
            ? Array.Empty<int>()
            : CoachRules.VisitRules.TurnList;

    /// <summary>
    /// The first listed visit turn at or after the current turn that has no record yet; null when
    /// every such turn is done.
    /// </summary>
    public int? NextCoachVisit =>
        CoachVisitTurns
            .Where(t => t >= State.Turn && CoachVisitOn(t) is null)
            .Select(t => (int?)t)
            .FirstOrDefault();

    public CoachVisitRecord? CoachVisitOn(int turn) => State.CoachVisits?.FirstOrDefault(v => v.Turn == turn);

    public IReadOnlyList<CoachChemistry> Chemistry
    {
        get
        {
            // Computed on first read and cached, so later changes to the start are not reflected.
            if (_chemistry == null)
            {
                var coaches = Start.Coaches;
                _chemistry = coaches is not { Length: > 0 } || !CoachRules.On
                    ? Array.Empty<CoachChemistry>()
                    : Chemistries.Of(CoachRules, Pack, Pack.GetSpecies(Start.Species), coaches);
            }
            return _chemistry;
        }
    }

    public CoachVisitReport? CoachVisitReportOn(int turn) =>
        CoachVisitOn(turn) is { } visit ? Report(visit) : null;

    private CoachVisitReport Report(CoachVisitRecord v)
    {
        var members = CoachLift.MembersOf(Start.Coaches);
        var lines = new List<CoachVisitLine>();
        // Landed lessons whose place matches no current member are dropped from the report.
        foreach (var l in v.Landed)
        {
            var member = members.FirstOrDefault(m => m.Place == l.Place);
            if (member is null)
                continue;
            lines.Add(new CoachVisitLine(member, CoachGrades.Name(Pack, member.Card.Species), l, LandedText(l)));
        }
        return new CoachVisitReport(v.Turn, Date(v.Turn), lines);
    }

    private string LandedText(CoachLanded l)
    {
        switch (l.Kind)
        {
            case CoachLessonKind.Stat:
                return LandedStats(l);
            case CoachLessonKind.Aptitude:
                var apt = Apts.Parse(l.Key);
                // An unparsed or unnamed aptitude falls back to the raw key.
                var aptName = (apt.HasValue ? Apts.Shown(apt.Value) : null) ?? l.Key;
                return CareerText.Format("coaches.visit.apt", [("apt", aptName), ("from", l.From), ("to", l.To)]);
            case CoachLessonKind.Skill:
            case CoachLessonKind.Signature:
                var skill = Pack.Skills.TryGetValue(l.Key, out var info) ? info.Name : l.Key;
                return l.HintLevels > 1
                    ? CareerText.Format("coaches.visit.hints", [("skill", skill), ("n", l.HintLevels)])
                    : CareerText.Format("coaches.visit.hint", [("skill", skill)]);
            // Any other lesson kind is reported as a race win along with its stat text.
            default:
                return CareerText.Format("coaches.visit.win", [("race", RaceName(l.Key)), ("stats", LandedStats(l))]);
        }
    }

    /// <summary>
    /// Falls back to the raw key when the race is unknown or has no shown name.
    /// </summary>
    private string RaceName(string key) =>
        Content.Scenario.Races.FirstOrDefault(r => r.Key == key) is { } race
            ? CareerShown.Shown(race) ?? key
            : key;
}
