using System.Linq;
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One career run: its deck, calendar, plans and bag.</summary>
public sealed partial class CareerRun
{
    /// <summary>The bag kind a ball row carries.</summary>
    public const string BallKind = "ball";
    /// <summary>Save version 22: bond pace.</summary>
    public const int BondPaceVersion = 22;
    /// <summary>The current save version.</summary>
    public const int SaveVersion = 23;
    /// <summary>Save version 21: a bag find says what it does for this
    /// trainee now.</summary>
    public const int FitFindsVersion = 21;
    /// <summary>Save version 20: signature spark levels.</summary>
    public const int SignatureLevelsVersion = 20;
    /// <summary>Save version 19: deck sparks.</summary>
    public const int SparksVersion = 19;
    /// <summary>Save version 15: style steps.</summary>
    public const int StyleStepsVersion = 15;
    /// <summary>Save version 14: venue hints.</summary>
    public const int VenueHintsVersion = 14;
    /// <summary>How many turns ahead a class is hinted on the board.</summary>
    public const int VenueHintLead = 6;
    /// <summary>Save version 13: cheer.</summary>
    public const int CheerVersion = 13;
    /// <summary>Save version 12: first hour.</summary>
    public const int FirstHourVersion = 12;
    /// <summary>Save version 10: story dates.</summary>
    public const int StoryDatesVersion = 10;
    /// <summary>Save version 8: the aptitude grid.</summary>
    public const int AptitudeGridVersion = 8;
    /// <summary>Save version 7: partner stories.</summary>
    public const int PartnerStoriesVersion = 7;
    /// <summary>Save version 6: line goals.</summary>
    public const int LineGoalsVersion = 6;
    /// <summary>Save version 4: items and plans.</summary>
    public const int ItemsAndPlansVersion = 4;
    /// <summary>Save version 2: races own their goals.</summary>
    public const int OwnGoalsVersion = 2;
    private const ulong LayoutStream = 10_000;
    private const ulong ActionStream = 20_000;
    private const ulong EventStream = 30_000;
    private const ulong RaceStream = 40_000;
    private const ulong HintStream = 50_000;
    private const ulong EvolutionStream = 60_000;
    private const ulong WildStream = 70_000;
    private const ulong EggStream = 80_000;
    private const ulong VisitStream = 90_000;
    private const ulong FindStream = 110_000;
    private const ulong SavvyStream = 56_000;
    private const string BuyPrefix = "buy:";
    private const string CancelPrefix = "cancel:";
    private const string EventPrefix = "event:";
    private const string EverstonePrefix = "everstone:";
    private const string UsePrefix = "use:";
    private readonly PartnerCard[] _deck;
    private readonly Species[] _start;
    private readonly Species[] _partners;
    private readonly int[] _specialty;
    private readonly int[][] _lean;
    private readonly CardView[] _cards;
    private bool _playing;
    /// <summary>The coach visit line's own stream.</summary>
    internal const ulong CoachVisitStream = 120_000;
    private CoachRules _coachRules;
    /// <summary>Save version 23: signature sparks.</summary>
    public const int SignatureSparksVersion = 23;
    /// <summary>Save version 3: coach visits.</summary>
    public const int CoachVisitsVersion = 3;
    private System.Collections.Generic.IReadOnlyList<CoachChemistry> _chemistry;
    /// <summary>Save version 11: difficulty.</summary>
    public const int DifficultyVersion = 11;
    /// <summary>The choice a career's retry step is offered under.</summary>
    public const string RetryChoice = "retry";
    /// <summary>The retry's own stream.</summary>
    public const ulong RetryStream = 150_000;
    private string _retryState;
    private CareerAction _retryAction;
    private TurnReport _retryReport;
    private bool _retrying;

    /// <summary>Save version 17: partner moves.</summary>
    public const int PartnerMovesVersion = 17;
    /// <summary>Save version 5: learned moves.</summary>
    public const int LearnedMovesVersion = 5;
    /// <summary>Save version 9: rivals.</summary>
    public const int RivalVersion = 9;
    /// <summary>The rival's own stream, separate so it changes no other roll.</summary>
    public const ulong RivalStream = 140_000;
    private RivalLine _rival;
    private bool _rivalRead;
    /// <summary>The regulars' own stream.</summary>
    public const ulong RegularStream = 140001;
    private System.Collections.Generic.IReadOnlyList<RegularLine> _regulars;

    /// <summary>Save version 18: skill gate.</summary>
    public const int SkillGateVersion = 18;
    /// <summary>The grade at which a race grants a movement skill the
    /// trainee does not know.</summary>
    public const TorsaTec.Sim.Grade OwnMovementAt = TorsaTec.Sim.Grade.C;
    private string[] _ownSkills;

    /// <summary>Save version 16: TMs.</summary>
    public const int TmsVersion = 16;
    /// <summary>The stream a TM find rolls on.</summary>
    private const ulong TmFindStream = 160_000;
    /// <summary>The stream a TM prize rolls on.</summary>
    private const ulong TmPrizeStream = 170_000;

    /// <summary>The race bag the career screen prints: found stones,
    /// Everstones and TMs, held items, and balls — by pocket, ready rows
    /// first within each.</summary>
    public System.Collections.Generic.IReadOnlyList<BagItem> Bag
    {
        get
        {
            // Rows are gathered by kind first; the pocket sort comes at the end.
            var rows = new System.Collections.Generic.List<BagItem>();
            foreach (FindItem item in Content.WildRules.FindRule.ItemList)
            {
                int count = State.Items.GetValueOrDefault(item.Key);
                // Empty counts and kinds the bag does not keep never make a row.
                if (count <= 0 || !FindKinds.Kept(item.Kind))
                    continue;
                string name = ItemName(item.Key, item.Name);
                // Other kept kinds without a branch here add no row.
                if (item.Kind == "stone")
                    rows.Add(StoneItem(item.Key, name, count));
                else if (item.Kind == "everstone")
                    rows.Add(EverstoneItem(item.Key, name, count));
                else if (item.Kind == "tm" && TmFor(item.Key) is { } tm)
                    rows.Add(TmItem(tm));
            }
            foreach (string key in HeldItems)
                rows.Add(new BagItem(key, ItemName(key, RaceKit.ItemName(Pack, key)), "held", BagPocket.Held,
                    HeldCount(key), BagWhen.Race));
            foreach (BallCount ball in Balls)
                if (ball.Count != 0)
                    rows.Add(new BagItem(ball.Key, ball.Name, BallKind, BagPocket.Balls, ball.Count, BagWhen.Catch));
            // By pocket, then ready rows first within each.
            var bag = rows.OrderBy(x => x.Pocket).ThenBy(x => x.Ready ? 0 : 1).ToArray();
            return bag;
        }
    }

    /// <summary>What the bag has for a race right now — the HUD dot's
    /// count of ready rows.</summary>
    public int BagReady => Bag.Count(x => x.Ready);

    private BagItem StoneItem(string key, string name, int count)
    {
        StoneOffer offer = StoneFor(key);
        BagItem row;
        // A stone with a live offer can be used now, unless the run is over, when it waits.
        if (offer != null)
            row = new BagItem(key, name, "stone", BagPocket.Evolution, count,
                IsOver ? BagWhen.Later : BagWhen.Evolution)
            {
                Stone = offer, To = offer.To, ToName = offer.ToName
            };
        else
        {
            BagFit fit = BagFits.For(Content, State.Species, key);
            // A route is named only when both the intermediate stage and the target are known;
            // otherwise the row is a bare stone.
            row = fit.Via != null && fit.To != null
                ? new BagItem(key, name, "stone", BagPocket.Evolution, count, BagWhen.Later)
                    { To = fit.To, ToName = SpeciesName(fit.To), Via = fit.Via, ViaName = SpeciesName(fit.Via), Level = fit.Level }
                : new BagItem(key, name, "stone", BagPocket.Evolution, count, BagWhen.Later);
        }
        return row;
    }

    private BagItem EverstoneItem(string key, string name, int count)
    {
        // While the Everstone is held it shows only as held, with no evolution named.
        if (EverstoneHeld)
            return new BagItem(key, name, "everstone", BagPocket.Evolution, count, BagWhen.Held);
        (string to, int level) = BagFits.NextLevelEvolution(Content, State.Species);
        // A level path exists and the run is still going, so the row names the evolution the stone
        // would stop.
        return to != null && !IsOver
            ? new BagItem(key, name, "everstone", BagPocket.Evolution, count, BagWhen.Evolution)
                { To = to, ToName = SpeciesName(to), Level = level }
            // No level path, or past the career's last race: nothing the
            // bag can say now.
            : new BagItem(key, name, "everstone", BagPocket.Evolution, count, BagWhen.Later);
    }

    private BagItem TmItem(TmOffer tm)
    {
        // A move this stage can't learn names the stage that can, and at
        // what level.
        BagItem row = new BagItem(tm.Item, tm.Name, "tm", BagPocket.Tms, tm.Count,
            tm.CanUse && !IsOver ? BagWhen.Race : BagWhen.Later) { Tm = tm };
        // Only a move this stage cannot learn gets the stage that can; other blocks keep the plain
        // row.
        if (tm.Block != TmBlock.CantLearn)
            return row;
        BagFit fit = BagFits.For(Content, State.Species, tm.Item);
        // With no learning stage found, the row stays as it is.
        return fit.Via == null ? row : row with
        {
            Via = fit.Via, ViaName = SpeciesName(fit.Via), Level = fit.Level
        };
    }

    /// <summary>A species's name for a bag line, or its key when the pack
    /// lacks it.</summary>
    private string SpeciesName(string key)
    {
        Species s = Pack.FindSpecies(key);
        return s != null ? CareerText.Name("species", key, s.Name) : key;
    }

    /// <summary>The calendar turns this career is planning, in order —
    /// each naming what is planned there.</summary>
    public System.Collections.Generic.IReadOnlyList<RacePlan> Plans =>
        _plans.Select(p => new RacePlan(p.Key, p.Value)).ToArray();

    /// <summary>The race planned for a turn, or null.</summary>
    public string PlanFor(int turn) => _plans.GetValueOrDefault(turn);

    /// <summary>The planned race an open turn holds, if there is one.</summary>
    public CalendarRace PlannedRace(int turn)
    {
        string key = PlanFor(turn);
        // This is null when nothing is planned, or when the scenario no longer has the race.
        return key == null ? null : Content.Scenario.Find(turn, key);
    }

    /// <summary>Whether this race can be planned: the run is on, its turn
    /// is not past, it takes no turn of its own, it is listed, and the
    /// scenario holds it.</summary>
    public bool CanPlan(CalendarRace race) => !IsOver && race.Turn >= State.Turn && !race.TakesTurn
        && Lists(race) && Content.Scenario.Find(race.Turn, race.Key) != null;

    /// <summary>Plan a race onto an open turn — one per turn, replacing
    /// whatever was there. Returns whether the plan stands.</summary>
    public bool Plan(int turn, string key)
    {
        CalendarRace race = Content.Scenario.Find(turn, key);
        // CanPlan also rejects past turns, turn-taking races and unlisted races.
        if (race == null || !CanPlan(race))
            return false;
        // One plan per turn: this overwrites any earlier plan on the turn.
        _plans[turn] = key;
        return true;
    }

    /// <summary>Take the plan off.</summary>
    public bool Unplan(int turn) => _plans.Remove(turn);

    /// <summary>
    /// No plans saves as null rather than an empty list.
    /// </summary>
    private RacePlan[] SavedPlans() => _plans.Count == 0 ? null : Plans.ToArray();

    private CareerRun WithPlans(RacePlan[] plans)
    {
        // A null list or null entries are skipped. Only races the scenario still holds, and that
        // are not goals, are restored. A later entry for the same turn replaces an earlier one.
        foreach (RacePlan plan in plans ?? System.Array.Empty<RacePlan>())
            if (plan?.Race is { Length: > 0 } race
                && Content.Scenario.Find(plan.Turn, race) is { Goal: false })
                _plans[plan.Turn] = race;
        return this;
    }

    /// <summary>How far a course is from this trainee's build — the step
    /// count its terrain and length make for the species. A course this
    /// trainee paces has a small number, a course it fights a large one.</summary>
    public int Steps(TorsaTec.Sim.Course course) => (int)TerrainOf(course) + (int)DistanceOf(course);

    /// <summary>The least-effort course in the calendar.</summary>
    public int BestSteps() => Content.Scenario.Races.Min(r => Steps(Pack.GetCourse(r.Course)));

    /// <summary>Whether a race's course is within <c>scenario.suits</c>
    /// steps of this trainee's best-suited one.</summary>
    public bool Suits(CalendarRace race) => Steps(Pack.GetCourse(race.Course)) <= BestSteps() + Content.Scenario.Suits;

    /// <summary>The win streak a planned race at a turn would reach: race
    /// after race, counting back through planned races and the calendar's
    /// own turn-taking races — an empty turn ends it. Zero off the calendar.</summary>
    public int StreakAt(int turn)
    {
        // Turns already behind, and every turn once the run is over, have no streak.
        if (turn < State.Turn || IsOver)
            return 0;
        int streak = 1;
        // This walks back only to the current turn, since earlier turns are settled and counted in
        // State.RaceStreak.
        for (int t = turn - 1; t >= State.Turn; t--)
        {
            // A turn-taking race on the calendar counts too, as a planned
            // race does.
            if (!_plans.ContainsKey(t) && !Content.Scenario.Races.Any(r => r.Turn == t && r.TakesTurn))
                return streak;
            streak++;
        }
        // Reached only when every turn from the current one up to this one is planned or holds a
        // turn-taking race, so the run's streak so far carries on. For example, with turn =
        // State.Turn + 2, both earlier turns planned and State.RaceStreak 1, this gives 3 + 1 = 4.
        // A gap returns earlier, without the carried streak.
        return streak + State.RaceStreak;
    }

    /// <summary>The read-only calendar — every turn to the end, the cards on
    /// it each with its laid-out course, effect words and plan state.</summary>
    public System.Collections.Generic.IReadOnlyList<CalendarTurn> Calendar()
    {
        // Computed once for the whole calendar rather than per card.
        int best = BestSteps(), suits = Content.Scenario.Suits;
        int fans = DeckEffect("fans");
        // The races a turn already played, keyed by turn — built once, so a
        // per-card lookup is O(1) over the whole calendar.
        var played = State.Races.GroupBy(r => r.Turn).ToDictionary(g => g.Key, g => g.Last());
        var turns = new System.Collections.Generic.List<CalendarTurn>(Rules.Turns);
        // Turns run from 1 to the rules' last turn inclusive.
        for (int t = 1; t <= Rules.Turns; t++)
        {
            var listed = Content.RacesOn(t);
            bool camp = listed.Any(r => r.TakesTurn);
            bool passed = t < State.Turn || IsOver;
            (RaceRecord record, string race) = played.GetValueOrDefault(t) is { } rec && Content.Scenario.RaceOf(rec) is { } cr
                ? (rec, cr.Key) : default;
            var cards = new System.Collections.Generic.List<CalendarSlot>();
            foreach (CalendarRace race2 in listed)
            {
                bool stage = race == race2.Key;
                // A camp turn shows only its turn-taking races, and unlisted races are hidden. The
                // race actually played on a turn is always shown, even if it would otherwise be
                // filtered out.
                if (!stage && (camp && !race2.TakesTurn || !Lists(race2)))
                    continue;
                RaceTier tier = Content.Scenario.GetTier(race2.Tier);
                TorsaTec.Sim.Course course = Pack.GetCourse(race2.Course);
                cards.Add(new CalendarSlot(race2, tier, course, Content.Venue(course),
                    TerrainOf(course), DistanceOf(course),
                    CardEffects.Boost(tier.For(1).Fans, fans + PayPercent(race2)),
                    passed ? null : Gate(race2), Content.OnlyIn(race2),
                    Steps(course) - best <= suits, PlanFor(t) == race2.Key,
                    stage ? record : null));
            }
            int streak = StreakAt(t);
            turns.Add(new CalendarTurn(t, Date(t), Content.YearOf(t), IsCamp(t), passed,
                t == State.Turn && !IsOver, PlanFor(t), streak,
                streak > 0 && streak >= Content.Scenario.Streak.From, cards));
        }
        return turns;
    }

    /// <summary>The career's rule rows, read for this start.</summary>
    public CareerContent Content { get; }

    /// <summary>The run's content pack, for the start's region.</summary>
    public TorsaTec.Sim.ContentPack Pack { get; }

    /// <summary>This run's grades, read off its pack.</summary>
    public GradeSource Grades { get; }

    /// <summary>State the trainee and deck were built from — what a save
    /// rebuilds the run with.</summary>
    public CareerStart Start { get; }

    /// <summary>Mutable career state. Mutate only through this class's methods.</summary>
    public CareerState State { get; private set; }

    /// <summary>The current turn's action choices, in a stable order.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Choices => _choices;

    /// <summary>The run's rules versions, in order.</summary>
    public System.Collections.Generic.IReadOnlyList<RulesSpan> PlayedOn => _playedOn;

    /// <summary>The last race's sim result.</summary>
    public RaceResult LastRace { get; private set; }

    /// <summary>This career's rule pack.</summary>
    private CareerRules Rules => Content.Rules;

    /// <summary>The run's trainee, from the pack's roster.</summary>
    public Species Species => Pack.GetSpecies(State.Species);

    /// <summary>Whether the career has reached its end.</summary>
    public bool IsOver => State.Turn > Rules.Turns || State.Ended != null;

    /// <summary>The trainee's stat caps as earned so far.</summary>
    public System.Collections.Generic.IReadOnlyList<int> Caps => _caps;

    /// <summary>Extra cap this trainee's own talent earned past the earned
    /// ladder.</summary>
    public System.Collections.Generic.IReadOnlyList<int> Growth => _growth;

    /// <summary>The run's partner cards.</summary>
    public System.Collections.Generic.IReadOnlyList<PartnerCard> Deck => _deck;

    /// <summary>The planned race key on each turn, in turn order.</summary>
    private readonly System.Collections.Generic.SortedDictionary<int, string> _plans = [];
    private readonly System.Collections.Generic.List<string> _choices = [];
    private int[] _caps = new int[5], _growth = new int[5];

    /// <summary>
    /// A run counts as verified until something clears this.
    /// </summary>
    public bool Verified { get; private set; } = true;
    /// <summary>
    /// A fresh run starts on the current rules stamp from turn 0.
    /// </summary>
    private RulesSpan[] _playedOn = [new(RulesStamp.Id, 0)];
    private int[] _trainedWith = [];
    private int _retryChoices = -1;
    private readonly System.Collections.Generic.List<LearnedMove> _learned = [];

    /// <summary>Builds a run for a start and its state: the content and
    /// pack for the start's region, the deck's partners and their cards.</summary>
    private CareerRun(CareerContent content, TorsaTec.Sim.ContentPack pack, CareerStart start, CareerState state)
    {
        // Content is narrowed to this start before the pack and grades are derived from it.
        Content = content.ForStart(start);
        Pack = content.ForRegion(start.Region).PackFor(pack);
        Grades = Content.GradesFor(Pack);
        Start = start;
        State = state;
        _deck = start.Deck ?? System.Array.Empty<PartnerCard>();
        // Start species are looked up in the pack passed in.
        _start = _deck.Select(p => pack.GetSpecies(p.Species)).ToArray();
        // An evolved saved partner trains as the form it is.
        string[] forms = State.PartnerForms;
        // The forms list may be shorter than the deck or name a species the pack lacks. Either way
        // the card's own species is used.
        _partners = _start.Select((s, j) => forms != null && j < forms.Length
            && pack.FindSpecies(forms[j]) is { } form ? form : s).ToArray();
        // Specialty comes from the card's starting species, so an evolved partner keeps the
        // facility it started with.
        _specialty = _start.Select(content.Specialty).ToArray();
        _lean = _deck.Select(c => content.PartnerLean(c.Nature)).ToArray();
        _cards = new CardView[_deck.Length];
        for (int i = 0; i < _deck.Length; i++)
            _cards[i] = CardOf(i, _partners[i].Key);
        // Bonds are resized to the deck length. Missing slots are zero, and surplus slots are
        // dropped.
        if (State.Bonds.Length != _deck.Length)
        {
            var bonds = State.Bonds;
            System.Array.Resize(ref bonds, _deck.Length);
            State.Bonds = bonds;
        }
        // A level below the ladder's start is recomputed from experience.
        if (State.Level < content.Levels.Start)
            State.Level = content.Levels.LevelFor(State.Exp);
        // A save without friendship starts at the rules' own start.
        if (State.Friendship < 0)
            State.Friendship = content.Events.Friendship.Start;
        // Ranking runs last, after bonds, level and friendship are settled.
        Rerank();
    }

    /// <summary>The partners' evolve boost from the rules, never negative;
    /// zero for a run without story dates.</summary>
    public int EvolveBoost =>
        Start.NoStoryDates ? 0 : System.Math.Max(0, Content.Partners.EvolveBoost);
    /// <summary>The facility a partner specializes in.</summary>
    public Facility PartnerSpecialty(int index) => Rules.Facilities[_specialty[index]];
    /// <summary>The stage a partner trains as — its saved evolved form, or
    /// its card's own species.</summary>
    public Species Partner(int index) => _partners[index];
    /// <summary>The character the deck's partner brings to training.</summary>
    public NatureInfo PartnerNature(int index) => Content.Individual.Nature(_deck[index].Nature);
    /// <summary>The points a partner card adds to each facility, rounded
    /// from its shares in hundredths.</summary>
    public System.Collections.Generic.IReadOnlyList<int> PartnerBonus(int index) =>
        PartnerBonusH(index).Select(h => (h + 50) / 100).ToArray();
    /// <summary>The same shares in hundredths.</summary>
    public System.Collections.Generic.IReadOnlyList<int> PartnerBonusH(int index) =>
        _lean[index].Select(l => _cards[index].TrainingH + l * _cards[index].TrainingPct).ToArray();
    /// <summary>The card face a partner shows.</summary>
    public CardView PartnerCard(int index) => _cards[index];

    /// <summary>A deck effect summed across every partner card.</summary>
    public int DeckEffect(string kind) => _cards.Sum(c => c.Sum(kind));

    /// <summary>What the deck's partners add to a fresh trainee at the
    /// start: each card's start-stat effects summed per stat.</summary>
    public StatBlock HeadStart
    {
        get
        {
            // Five slots, one per stat, in the Stat enum's order from 0 to 4.
            var totals = new int[5];
            foreach (CardView card in _cards)
                for (int s = 0; s < 5; s++)
                    totals[s] += card.Sum("startStat", (Stat)s);
            return new StatBlock(totals[0], totals[1], totals[2], totals[3], totals[4]);
        }
    }
}
