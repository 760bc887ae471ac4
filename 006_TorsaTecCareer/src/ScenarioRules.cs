namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>One scenario's static rules: the calendar, the goals and the tuning that
/// differs between them.</summary>
public sealed record ScenarioRules(
    string Name, string Finale, int GoalPoints, RaceRules Rules, int Energy,
    StreakRules Streak, FieldRules Field, RatingRules Rating, RaceTier[] Tiers,
    /// <summary>The scenario's whole calendar.</summary>
    CalendarRace[] Races,
    int SkillScore = 0,
    string? Region = null,
    /// <summary>Each course's crowd, read by <see cref="CrowdOf"/> when a race
    /// names none of its own.</summary>
    Dictionary<string, string>? Crowds = null,
    SavvyRules? Savvy = null,
    int Suits = 1,
    /// <summary>The scenario's own goals, by line; <see cref="ForLine"/> writes
    /// them into the calendar.</summary>
    Dictionary<string, OwnGoal[]>? OwnGoals = null,
    /// <summary>The held items the scenario offers, exposed through
    /// <see cref="Holdable"/> whenever <c>Rules.HeldItems</c> admits any.</summary>
    string[]? HeldItems = null,
    /// <summary>Each line's goals, written into the calendar by
    /// <see cref="ForLineGoals"/>.</summary>
    Dictionary<string, LineGoal[]>? LineGoals = null,
    /// <summary>The goal races the career counts as big; every other goal counts
    /// small.</summary>
    string[]? BigGoals = null,
    RivalRules? Rival = null,
    DifficultyRules? Difficulty = null,
    SignatureLevelRules? SignatureLevels = null
) {
    /// <summary>
    /// Throws KeyNotFoundException for a key no tier has.
    /// </summary>
    public RaceTier GetTier(string key) =>
        Tiers.FirstOrDefault(t => t.Key == key)
        ?? throw new KeyNotFoundException($"Unknown race tier '{key}'");

    /// <summary>The race's own crowd, else the one its course lists.</summary>
    public string CrowdOf(CalendarRace race) => race.Crowd ?? Crowds?.GetValueOrDefault(race.Course);

    /// <summary>The calendar with every goal's need eased to the given level, made
    /// gentler by <paramref name="first"/> steps, and weak goals by
    /// <paramref name="weak"/> more. A calendar already eased is returned as it is.</summary>
    public ScenarioRules EasedFor(DifficultyLevel level, int first = 0, int weak = 0) {
        first = Math.Max(0, first);
        // Weak goals are eased further only when first steps are asked for; with first at zero,
        // weak is forced to zero.
        weak = first > 0 ? Math.Max(0, weak) : 0;
        DifficultyLevel all = level.Gentler(first);
        DifficultyLevel weakSpot = level.Gentler(first + weak);
        // An already eased calendar is returned untouched, so easing never stacks; if even the
        // gentlest level used for weak goals does not ease, nothing would change.
        if (!weakSpot.Eases || Races.Any(r => r.Eased != 0))
            return this;
        int size = Field.Size;
        CalendarRace[] races = [.. Races.Select(r => {
            if (!r.Goal)
                return r;
            // Goals marked weak use the gentler weakSpot level; all other goals use the all level.
            int ease = (r.Own is { Weak: true } ? weakSpot : all).EasedNeed(r.Need, size);
            // The local `first` here shadows the parameter of the same name; it holds only the
            // extra easing the gentler steps add over the plain level's ease.
            int first = ease - level.EasedNeed(r.Need, size);
            // An earlier need the mark carries is eased the same way
            var was = r.Own is { WasNeed: > 0 } own && all.EasedNeed(own.WasNeed, size) is int wasAll && wasAll != own.WasNeed
                ? own with { WasNeed = wasAll } : r.Own;
            // The same record is kept when neither the need nor the mark changed, so its Eased and
            // FirstEased stay zero.
            if (ease == r.Need && ReferenceEquals(was, r.Own))
                return r;
            return r with {
                Need = ease, Own = was, Eased = ease - r.Need,
                FirstEased = first,
            };
        })];
        return this with { Races = races };
    }

    /// <summary>Re-point the calendar at one line's own goals: each own goal becomes a
    /// goal race with its mark, and a goal it replaces stops being one. A calendar
    /// already re-pointed is returned as it is.</summary>
    public ScenarioRules ForLine(string line) {
        // Any race already carrying an Own mark or a Why line means the calendar was re-pointed
        // before, so it is returned as is to keep goals from being rewritten twice.
        if (OwnGoals == null || !OwnGoals.TryGetValue(line, out var own) || own.Length == 0
            || Races.Any(r => r.Own != null || r.Why != null))
            return this;
        var races = Races.Select(r => {
            var g = own.FirstOrDefault(o => o.Turn == r.Turn && o.Key == r.Key);
            if (g != null) {
                // The replaced goal is looked up in the original calendar, so its key and turn are
                // recorded even though this same pass clears its Goal flag.
                var replaced = g.Replaces == null ? null : Races.FirstOrDefault(x => x.Goal && x.Key == g.Replaces);
                // The mark keeps the race's previous need when it was already a goal, and zero
                // otherwise, so easing can later adjust that earlier need as well.
                return r with {
                    Goal = true, Need = g.Need,
                    Own = new OwnGoalMark(line, g.Text, replaced?.Key, replaced?.Turn ?? 0,
                        r.Goal ? r.Need : 0),
                };
            }
            // A goal race that an own goal replaces stops being a goal
            return r.Goal && own.Any(o => o.Replaces == r.Key) ? r with { Goal = false, Need = 0 } : r;
        }).ToArray();
        return this with { Races = races };
    }

    /// <summary>Re-point the calendar at one line's goal list: each listed race becomes
    /// a goal with the line's need and its <see cref="CalendarRace.Why"/> line, a goal
    /// it replaces stops being one, and every other goal is marked as the race's own.
    /// A calendar already re-pointed is returned as it is.</summary>
    public ScenarioRules ForLineGoals(string line) {
        if (LineGoals == null || !LineGoals.TryGetValue(line, out var list) || list.Length == 0
            || Races.Any(r => r.Own != null || r.Why != null)) return this;
        var races = Races.Select(r => {
            var g = list.FirstOrDefault(o => o.Turn == r.Turn && o.Key == r.Key);
            if (g != null) {
                // The turn is passed only when the line lists this race key more than once, so the
                // Why line can tell the repeats apart.
                var why = GoalWhy.Line(line, r.Key, list.Count(o => o.Key == r.Key) > 1 ? r.Turn : 0);
                if (!r.Goal) {
                    var replaced = Races.FirstOrDefault(x => x.Goal && x.Key == g.Replaces);
                    return r with {
                        Goal = true, Need = g.Need ?? 0, Why = why,
                        Own = new OwnGoalMark(line, "", replaced?.Key, replaced?.Turn ?? 0, 0) { Weak = g.Weak },
                    };
                }
                // With no need given, the race keeps its current need.
                int need = g.Need ?? r.Need;
                // A goal that keeps its need and is not weak gets no mark. Otherwise the mark
                // records the old need only when it actually changed.
                var own = need == r.Need && !g.Weak
                    ? null
                    : new OwnGoalMark(line, "", null, 0, need != r.Need ? r.Need : 0) { Weak = g.Weak };
                return r with { Need = need, Why = why, Own = own };
            }
            // Goals that stay goals are tagged with the race's own Why, which also marks the
            // calendar as re-pointed.
            return r.Goal && list.Any(o => o.Replaces == r.Key)
                ? r with { Goal = false, Need = 0 }
                : r.Goal ? r with { Why = GoalWhy.Race(r.Key) } : r;
        }).ToArray();
        return this with { Races = races };
    }

    /// <summary>The calendar's goal races.</summary>
    public IEnumerable<CalendarRace> Goals => Races.Where(r => r.Goal);
    /// <summary>Whether the race is a goal the career counts as big.</summary>
    public bool IsBig(CalendarRace race) => race.Goal && BigGoals?.Contains(race.Key) == true;
    /// <summary>The held items the career may hold: none unless the race rules admit
    /// held items.</summary>
    public IReadOnlyList<string> Holdable =>
        Rules.HeldItems ? HeldItems ?? Array.Empty<string>() : Array.Empty<string>();
    /// <summary>The calendar race at this turn with this key.</summary>
    public CalendarRace? Find(int turn, string key) =>
        Races.FirstOrDefault(r => r.Turn == turn && r.Key == key);

    /// <summary>The calendar race a record was run as. If none matches its turn and key,
    /// the turn's one goal race is taken; with more than one goal at that turn it is
    /// ambiguous and nothing is returned.</summary>
    public CalendarRace? RaceOf(RaceRecord r) => Find(r.Turn, r.Key)
        ?? (Races.Count(x => x.Turn == r.Turn && x.Goal) == 1
            ? Races.First(x => x.Turn == r.Turn && x.Goal) : null);
}
