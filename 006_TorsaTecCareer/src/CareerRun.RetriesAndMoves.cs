using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// The parts of a run its other files call on: the retry of a race, the racer's moves, the
/// difficulty's pay and field, the promises a start carries, and the coaches' visits.
public sealed partial class CareerRun
{
    #region Retry

    /// <summary>Whether a recorded choice is the retry of the race before it.</summary>
    public static bool IsRetry(string choice) => choice == RetryChoice;

    /// <summary>The retries this run started with: its difficulty's; none without one.</summary>
    private int RetriesGiven => Start.NoDifficulty ? 0 : Content.Scenario.Difficulty?.Retries ?? 0;

    /// <summary>A race turn keeps the state it started from, so a retry can run it again; any other turn drops it.</summary>
    private void KeepForRetry(CareerAction action)
    {
        _retryReport = null;
        if (action.Kind != ActionKind.Race)
        {
            _retryAction = null;
            _retryState = null;
            _retryChoices = -1;
            return;
        }
        _retryAction = action;
        _retryState = JsonSerializer.Serialize(State, SaveOptions);
        _retryChoices = _choices.Count;
    }

    /// <summary>The race just run, offered again while retries are left and nothing else has been played since.</summary>
    public RetryOffer? RetryOffer
    {
        get
        {
            if (_retryAction is null || _retryReport is null || PendingRecord is not null) return null;
            // Only the race's own choice and earlier retries may follow the kept point.
            if (_choices.Skip(_retryChoices + 1).Any(c => !IsRetry(c))) return null;
            var left = RetriesGiven - _choices.Count(IsRetry);
            if (left <= 0 || Content.RacesOn(_retryReport.Turn).FirstOrDefault(r => r.Key == _retryAction.RaceKey) is not { } race) return null;
            return new RetryOffer(race, _retryReport.Turn, _retryReport.Placing, _retryReport.Goal == GoalOutcome.Missed, left);
        }
    }

    /// <summary>Runs the last race again from the state it started in, on a fresh roll; the choice is recorded as a retry.</summary>
    public TurnReport Retry()
    {
        if (RetryOffer is null) throw new InvalidOperationException("There's no race to retry now.");
        var kept = _retryChoices;
        var retries = _choices.Skip(kept).Count(IsRetry) + 1;
        State = JsonSerializer.Deserialize<CareerState>(_retryState, SaveOptions)!;
        _choices.RemoveRange(kept, _choices.Count - kept);
        _retries = retries;
        _retrying = true;
        TurnReport report;
        try { report = Play(_retryAction); }
        finally { _retrying = false; }
        for (var i = 0; i < retries; i++) _choices.Add(RetryChoice);
        return report;
    }

    private int _retries;

    /// <summary>The race seed of a turn's nth retry, on the retry stream.</summary>
    private ulong RetrySeed(int turn) => Rng.Derive(Start.Seed, RetryStream + (ulong)turn * 64 + (ulong)_retries).NextULong();

    /// <summary>The setup of the last race run.</summary>
    public RaceSetup LastSetup { get; private set; }

    #endregion

    #region Moves

    /// <summary>Whether the racer learns and equips moves: the scenario races with moves, and the pack has some.</summary>
    public bool LearnsMoves => !Content.MoveRules.Off && Content.Scenario.Rules.Moves && Pack.Moves.Count > 0;

    public IReadOnlyList<string> LearnedMoves => State.Moves ?? [];

    public IReadOnlyList<string> EquippedMoves => State.Equipped ?? [];

    /// <summary>How many moves a race takes: up to four of those learned.</summary>
    public int LoadoutSize => LearnsMoves ? Math.Min(4, LearnedMoves.Count) : 0;

    /// <summary>What is wrong with a race's moves: too many, one not learned, one twice. Null when nothing is.</summary>
    public string? LoadoutProblem(IReadOnlyList<string> moves)
    {
        if (moves.Count > 4) return $"a race takes at most 4 moves, not {moves.Count}";
        if (moves.FirstOrDefault(m => !LearnedMoves.Contains(m)) is { } unknown) return $"the racer doesn't know '{unknown}'";
        if (moves.GroupBy(m => m).FirstOrDefault(g => g.Count() > 1) is { } twice) return $"'{twice.Key}' is equipped twice";
        return null;
    }

    /// <summary>The order a species learns its moves in.</summary>
    private IReadOnlyList<string> MoveOrder(Species s) => MoveLearning.Order(Pack, s, Content.MoveRules, Content.Scenario.Rules);

    /// <summary>Day 0: the first moves of the racer's order, learned and equipped.</summary>
    private void StartMoves()
    {
        if (!LearnsMoves) return;
        State.Moves = MoveOrder(Species).Take(Content.MoveRules.Start).ToArray();
        State.Equipped = State.Moves.Take(4).ToArray();
    }

    /// <summary>A move for each learn level passed between two levels, the next of the order not known; equipped while a slot is free.</summary>
    private void LearnMoves(int from, int to)
    {
        if (!LearnsMoves) return;
        var steps = Content.MoveRules.Levels.Count(l => l > from && l <= to);
        foreach (var key in MoveOrder(Species).Where(k => !LearnedMoves.Contains(k)).Take(steps).ToArray())
            _learned.Add(Learn(key));
    }

    /// <summary>The move the racer learns at the next learn level above its own; null when none is left.</summary>
    public NextMove? NextMove
    {
        get
        {
            var level = LearnsMoves ? Content.MoveRules.Levels.Where(l => l > State.Level).DefaultIfEmpty(0).Min() : 0;
            if (level == 0 || MoveOrder(Species).FirstOrDefault(k => !LearnedMoves.Contains(k)) is not { } key) return null;
            return new NextMove(key, Pack.Moves.FirstOrDefault(m => m.Key == key)?.Name ?? key, level);
        }
    }

    /// <summary>The racer learns a move, equipped when a slot is free.</summary>
    private LearnedMove Learn(string key)
    {
        State.Moves = [.. LearnedMoves, key];
        var equips = EquippedMoves.Count < 4;
        if (equips) State.Equipped = [.. EquippedMoves, key];
        var name = Pack.Moves.FirstOrDefault(m => m.Key == key)?.Name ?? key;
        return new LearnedMove(key, name, equips, RacerName);
    }

    /// <summary>The moves learned since the last take.</summary>
    private ValueList<LearnedMove> TakeLearned()
    {
        var learned = _learned.Count == 0 ? ValueList<LearnedMove>.Empty : new ValueList<LearnedMove>(_learned.ToArray());
        _learned.Clear();
        return learned;
    }

    private static string LearnedText(IReadOnlyList<LearnedMove> learned) => string.Join(" ", learned.Select(l => l.Text));

    /// <summary>A partner teaches the racer a move: learned unless known already.</summary>
    private LearnedMove? TeachPartnerMove(string move) =>
        !LearnsMoves || LearnedMoves.Contains(move) || Pack.Moves.All(m => m.Key != move) ? null : Learn(move);

    /// <summary>The moves a race's course suits, of those the racer knows.</summary>
    public IReadOnlyList<string> CourseMoves(string raceKey, RunningStyle? style, Rng rng)
    {
        if (!LearnsMoves) return [];
        var race = Content.RacesOn(State.Turn).FirstOrDefault(r => r.Key == raceKey) ?? throw new ArgumentException($"No race '{raceKey}' on turn {State.Turn}.");
        var course = Pack.GetCourse(race.Course);
        var picked = MovePicker.Pick(Pack, Species, course, FinalEntry(course.Key, style), rng, Content.Scenario.Rules)
            .Where(LearnedMoves.Contains).Take(LoadoutSize).ToArray();
        return picked.Length > 0 ? picked : LearnedMoves.Take(LoadoutSize).ToArray();
    }

    #endregion

    #region Difficulty

    /// <summary>The difficulty the run is played at; null when it has none.</summary>
    public DifficultyLevel? Difficulty => Start.NoDifficulty || Content.Scenario.Difficulty is not { } d ? null
        : d.Get(Start.Difficulty) ?? (Start.Difficulty is null ? d.DefaultLevel : null);

    /// <summary>The extra pay a race carries at the run's difficulty.</summary>
    public int PayPercent(CalendarRace race) =>
        Difficulty is { } level && Content.Scenario.Difficulty is { } d ? d.PayFor(level, race) : 0;

    /// <summary>The strength a race's field runs at, in percent, at the run's difficulty.</summary>
    private int FieldPercent(CalendarRace race) => Difficulty?.FieldFor(race) ?? 100;

    /// <summary>The lures a finished run earns on top for its difficulty.</summary>
    private int DifficultyLures(CareerResult result) => Difficulty?.Lures ?? 0;

    /// <summary>Whether a race is the scenario's finale.</summary>
    public bool IsFinals(CalendarRace race) => race.Key == Content.Scenario.Finale;

    #endregion

    #region Races

    /// <summary>The races of a turn in the order the options list them: turn-taking races first, then the table's.</summary>
    private IComparer<(OptionPreview, int)> RaceOrder => Comparer<(OptionPreview, int)>.Create((a, b) =>
    {
        var races = Content.RacesOn(State.Turn);
        var byTurn = races[b.Item2].TakesTurn.CompareTo(races[a.Item2].TakesTurn);
        return byTurn != 0 ? byTurn : a.Item2.CompareTo(b.Item2);
    });

    /// <summary>A named runner's total, the measure its card shows.</summary>
    private static int TrainedPressure(StatBlock stats) => TotalOf(stats);

    /// <summary>The moves a named runner is seen to carry.</summary>
    private static IReadOnlyList<string> Revealed(RaceEntry entry) => entry.Equipped ?? entry.Moves ?? [];

    /// <summary>The moves a named runner picked up this year.</summary>
    private IReadOnlyList<string> Scouted(RaceEntry entry, RivalNow now) =>
        now.Moves.Where(m => m.Turn > 0 && Content.YearOf(m.Turn) == Content.YearOf(State.Turn)).Select(m => m.Key).ToArray();

    /// <summary>The weight a met evolution condition is drawn by: its chance, or 100.</summary>
    private static int ConditionWeight(EvolutionCondition c) => c.Chance > 0 ? c.Chance : 100;

    #endregion

    #region Wild

    /// <summary>The lure and the rumor a start carries, by source.</summary>
    private IEnumerable<(string Source, WildPromise Pick)> Promises
    {
        get
        {
            if (Start.Lure is { } lure) yield return ("lure", lure);
            if (Start.Rumor is { } rumor) yield return ("rumor", rumor);
        }
    }

    /// <summary>Whether a found item suits the racer: a stone its evolutions call for, or a TM it can learn.</summary>
    private bool FindFits(string key) =>
        StoneItems().Contains(key) || Content.WildRules.FindRule.Item(key) is { Kind: "tm" } tm && tm.Teaches(State.Species);

    /// <summary>A find table with its weights, those that suit the racer raised by the fit percent.</summary>
    private (FindEntry[] Entries, List<int> Weights) FindDraw(FindEntry[] table, int fit, bool items) =>
        (table, table.Select(e => FindFits(e.Item) ? e.Weight * (100 + fit) / 100 : e.Weight).ToList());

    /// <summary>A race's name where one is named, else the facility's.</summary>
    private string PlaceOrFacility(string? place, string facility) =>
        place is not null && Content.Scenario.Races.FirstOrDefault(r => r.Key == place) is { } race
            ? CareerShown.Shown(race)
            : CareerShown.Shown(Content.GetFacility(facility));

    #endregion

    #region Events

    /// <summary>A partner's next story step, raised as this turn's event.</summary>
    private EventRecord MeetPartner(int partner)
    {
        var (e, first) = NextStep(partner)!.Value;
        return new EventRecord(State.Turn, e.Key, partner, Evolving: first ? _cards[partner].Next?.Into.FirstOrDefault() : null);
    }

    /// <summary>The extra choice an event offers when a partner can teach a move: learning it.</summary>
    private EventChoiceInfo? TeachChoice(EventInfo e, EventRecord r) =>
        r.Teaches is { } move && LearnsMoves && !LearnedMoves.Contains(move)
            ? new EventChoiceInfo { Label = CareerText.Format("turn.teach.label", ("move", MoveName(move))), Teaches = move }
            : null;

    private string TeachLine(EventRecord r, EventChoiceInfo choice) =>
        CareerText.Format("turn.teach.text", ("partner", r.Partner >= 0 ? PartnerName(r.Partner) : RacerName), ("move", MoveName(choice.Teaches)));

    private string MoveName(string key) => CareerText.Name("move", key, Pack.Moves.FirstOrDefault(m => m.Key == key)?.Name ?? key);

    #endregion

    #region Coaches

    /// <summary>A coach card the start brings must name a species of the pack.</summary>
    private void CheckCard(CoachCard card, string what)
    {
        if (Pack.FindSpecies(card.Species) is null)
            throw new ArgumentException($"The {what}'s '{card.Species}' isn't a species.");
    }

    /// <summary>A coach's visit on a turn: each member lands a stat lesson, rolled on the visit's stream, and the visit is recorded.</summary>
    private CoachVisitReport CoachVisit(int turn)
    {
        var rng = Rng.Derive(Start.Seed, CoachVisitStream + (ulong)turn);
        var visit = CoachRules.VisitRules;
        var landed = new List<CoachLanded>();
        foreach (var m in CoachLift.MembersOf(Start.Coaches))
        {
            var teaches = m.Card.Teaches;
            var most = visit.StatMost(teaches.StatStars) * (m.Mentor ? visit.MentorShare : 100) / 100;
            var stats = new int[5];
            var s = (int)teaches.Stat;
            var had = State.Stats[s];
            if (most > 0) State.Stats[s] = Capped(s, 1 + rng.Next(most));
            stats[s] = State.Stats[s] - had;
            landed.Add(new CoachLanded(m.Place, CoachLessonKind.Stat, teaches.Stat.ToString().ToLowerInvariant(), stats));
        }
        var record = new CoachVisitRecord(turn, landed.ToArray());
        State.CoachVisits = [.. State.CoachVisits ?? [], record];
        return Report(record);
    }

    /// <summary>The stats a lesson landed, in words.</summary>
    private static string LandedStats(CoachLanded l) => CareerText.List(
        Enumerable.Range(0, 5).Where(i => l.StatBlock[i] != 0)
            .Select(i => CareerText.Format("coaches.visit.stat", ("n", l.StatBlock[i]), ("stat", StatName((Stat)i)))).ToList(), false);

    #endregion
}

public sealed partial class CareerRun
{
    /// <summary>The catch odds of a species on the run's balls.</summary>
    private CaptureOdds CaptureOf(string species) => new(Content.Wild.Capture(species), Content.WildRules);

    /// <summary>How far along its evolution line a species is: 0 for a first form.</summary>
    private int StageOf(string species)
    {
        var stage = 0;
        for (; stage < 8 && Content.Evolutions.Into(species) is { } e; stage++) species = e.From;
        return stage;
    }
}

/// <summary>A species' capture number (1-255) read against a career's balls.</summary>
public readonly record struct CaptureOdds(int Capture, WildRules Rules)
{
    /// <summary>The chance in 100 that a ball catches: the capture number scaled by the ball's rate, raised by
    /// closeness and a lure, lowered ten a stage along the line, plus the friendship gauge; held within 0-100.</summary>
    public int Chance(string ball, int stage, int gauge, int closeness, int lured, RunningStyle style)
    {
        var rate = Rules.Ball(ball)?.Rate ?? 100;
        var chance = Capture * rate / 255 * (100 + closeness + lured) / 100 - stage * 10 + gauge;
        return Math.Clamp(chance, 0, 100);
    }
}

public sealed partial class CareerRun
{
    /// <summary>A partner as it was before an event's record: the form it had then.</summary>
    private string Bef(EventRecord r) => r.Partner < 0 ? RacerName : Continues(FormBefore(r.Partner, r));

    /// <summary>A species the story goes on with, by name.</summary>
    private string Continues(string species) => CareerText.Name("species", species, Pack.FindSpecies(species)?.Name ?? species);

    /// <summary>A venue hint, as the turn says it.</summary>
    private string HintText((string skill, string name) h) =>
        CareerText.Format("turn.venue-hint", ("skill", SkillName(h.skill)), ("race", h.name));
}

public sealed partial class CareerRun
{
    /// <summary>How far a skill's style (the Sim's name, frontRunner …) lies from a build's: 0 on it, 2 a style away, 7 for a key that names no style.</summary>
    private static int StyleGrade(RunningStyle build, string key) =>
        Enum.TryParse<RunningStyle>(key, true, out var style) && Enum.IsDefined(style) ? Math.Abs((int)style - (int)build) * 2 : 7;
}
