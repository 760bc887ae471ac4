namespace TorsaTec.Career;

/// <summary>
/// How hard a profile's career plays: the field strength its races are
/// raced at, the pay it adds, the lures it sets, the hauls it takes to
/// unlock, and how far it eases a goal.
/// </summary>
/// <param name="Key">The level's key.</param>
/// <param name="Name">The level's name.</param>
/// <param name="Field">The level's field strength, 100 faithful.</param>
/// <param name="Goals">A goal leader's share of that: <c>field</c> * <c>goals</c> / 100.</param>
/// <param name="Pay">Credits added to every race's payout.</param>
/// <param name="Lures">The lures the level sets.</param>
/// <param name="Unlock">Hauls required to open this level; 0 open.</param>
/// <param name="OfYou">The level's ofYou table: every share above 0, none falling after the one before it.</param>
/// <param name="Ease">The places a goal's need is eased by.</param>
/// <param name="EaseWin">The places a need of a single place is eased by; null takes <c>ease</c>.</param>
public sealed record DifficultyLevel(
    string Key,
    string Name,
    int Field = 100,
    int Goals = 100,
    int Pay = 0,
    int Lures = 0,
    int Unlock = 0,
    int[]? OfYou = null,
    int Ease = 0,
    int? EaseWin = null
) {
    /// <summary>
    /// <paramref name="need"/> after the level's ease, at most one short of
    /// the table's size; a need of 0 or less, or already at that cap or
    /// past it, stays as it is.
    /// </summary>
    /// <param name="need">The places a goal needs.</param>
    /// <param name="size">The table's size.</param>
    public int EasedNeed(int need, int size)
    {
        // The cap is size - 1, so with a table of 5 a need of 2 eased by 4 becomes 4, not 6. A
        // need of 1 takes EaseWin when it's set, else Ease, and a negative ease counts as 0, so a
        // need is never made harder.
        return need <= 0 || need >= size - 1
            ? need
            : Math.Min(size - 1, need + Math.Max(0, need == 1 ? EaseWin ?? Ease : Ease));
    }

    /// <summary>Whether any goal or race is eased.</summary>
    public bool Eases => Ease > 0 || EaseWin > 0;

    /// <summary>This level eased <paramref name="places"/> more, on its ease and on its win ease alike; itself when that's 0 or less.</summary>
    public DifficultyLevel Gentler(int places) =>
        places > 0 ? this with
        {
            Ease = Ease + places,
            EaseWin = (EaseWin ?? Ease) + places
        } : this;

    /// <summary>
    /// The field strength a race is raced at: the level's own, a goal
    /// leader's <see cref="Goals"/> share of it.
    /// </summary>
    /// <param name="race">The race.</param>
    public int FieldFor(CalendarRace race) =>
        race.Goal ? Field * Goals / 100 : Field;

    /// <summary>The field an optional leader is raced off: the level's own share.</summary>
    public int OptionalField => Field;

    /// <summary>A goal leader's field: the level's <see cref="Goals"/> share of it.</summary>
    public int GoalField => Field * Goals / 100;
}

/// <summary>
/// A profile's difficulty rules: the levels, the default, the retries,
/// the pay per field and the credits a career starts with.
/// </summary>
/// <param name="Levels">The levels' definitions, in order.</param>
/// <param name="Default">The level a profile runs at when it doesn't name one; null takes the first.</param>
/// <param name="Retries">The retries a save starts with.</param>
/// <param name="PayPerField">Credits added per 100 of a level's field strength above 100.</param>
/// <param name="FirstCareer">Credits a new career starts with.</param>
/// <param name="FirstCareerWeak">The other starting credits a new career may take instead.</param>
public sealed record DifficultyRules(
    DifficultyLevel[] Levels,
    string? Default = null,
    int Retries = 1,
    int PayPerField = 100,
    int FirstCareer = 0,
    int FirstCareerWeak = 0
) {
    /// <summary>Whether a career about to be bred should start on the first wallet: there is one, and the collection has no hauls.</summary>
    /// <param name="collection">The career's.</param>
    public bool EasesFirst(CareerCollection? collection) =>
        FirstCareer > 0 && collection?.Hauls?.Count == 0;

    /// <summary>The default level, or the first when none is named.</summary>
    public DifficultyLevel DefaultLevel => Get(Default) ?? Levels[0];

    /// <summary>A level by key; null when there isn't one or the key is null.</summary>
    public DifficultyLevel? Get(string? key) =>
        key is null ? null : Levels.FirstOrDefault(l => l.Key == key);

    /// <summary>A level by key, in which null is the default.</summary>
    /// <exception cref="ArgumentException">When there isn't a level by that key.</exception>
    public DifficultyLevel For(string? key)
    {
        // A null key asks for the default; an unknown non-null key throws rather than falling
        // back, so a mistyped key shows up as an error instead of quietly running the default.
        if (key is null) return DefaultLevel;
        // Get returns the first level with that key, so when a key is duplicated the later entries
        // are never picked.
        var level = Get(key);
        // The message lists every key in order, duplicates included.
        return level ?? throw new ArgumentException(
            $"There's no difficulty '{key}' (scenario.json's difficulty: "
            + $"{string.Join(", ", Levels.Select(l => l.Key))}).");
    }

    /// <summary>The credits a position's payout carries.</summary>
    /// <param name="level">The level.</param>
    /// <param name="race">The race the payout is for.</param>
    /// <remarks>
    /// <see cref="PayPerField"/> per 100 of the race's
    /// <see cref="DifficultyLevel.FieldFor"/> above 100, plus the level's
    /// own pay, floored at -100.
    /// </remarks>
    public int PayFor(DifficultyLevel level, CalendarRace race) =>
        Math.Max(-100, PayPerField * (level.FieldFor(race) - 100) / 100 + level.Pay);

    /// <summary>The credits an optional leader's payout carries: the pay for the level's own field strength, plus the level's own pay, floored at -100.</summary>
    /// <param name="level">The level.</param>
    public int OptionalPay(DifficultyLevel level) =>
        Math.Max(-100, PayPerField * (level.OptionalField - 100) / 100 + level.Pay);

    /// <summary>The credits a goal leader's payout carries.</summary>
    /// <param name="level">The level.</param>
    public int GoalPay(DifficultyLevel level) =>
        Math.Max(-100, PayPerField * (level.GoalField - 100) / 100 + level.Pay);

    /// <summary>
    /// Whether a level is open to a collection: its <see cref="DifficultyLevel.Unlock"/>
    /// hauls won, or no unlock needed, or no collection to judge by.
    /// </summary>
    /// <param name="level">The level.</param>
    /// <param name="collection">The collection.</param>
    public bool IsOpen(DifficultyLevel level, CareerCollection? collection) =>
        level.Unlock <= 0 || collection is null || collection.Hauls.Count >= level.Unlock;

    /// <summary>
    /// What's wrong with the rules, or nothing: no levels, duplicated
    /// levels, a default that isn't a level or is locked, a field strength
    /// of 0 or less, an ofYou that isn't in order, and numbers below 0.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        // Every check runs and adds its own message, so one pass reports all problems rather than
        // stopping at the first; an empty list means none was found.
        var problems = new List<string>();
        // The checks below still run with no levels, but DefaultLevel would throw on Levels[0] if
        // it were read with an empty array.
        if (Levels.Length == 0) problems.Add("difficulty: no levels");
        // Keys are compared exactly, so keys differing only in case count as two levels. Each
        // duplicated key is reported once, however often it repeats.
        foreach (var dup in Levels
            .GroupBy(l => l.Key).Where(g => g.Count() > 1))
            problems.Add($"difficulty: '{dup.Key}' is listed twice");
        if (Default is not null && Get(Default) is null)
            problems.Add($"difficulty: the default '{Default}' isn't a level");
        foreach (var level in Levels)
        {
            // Whitespace-only keys and names count as missing; the message can't name the level,
            // since its key may be the blank one.
            if (string.IsNullOrWhiteSpace(level.Key) || string.IsNullOrWhiteSpace(level.Name))
                problems.Add("difficulty: a level without a key or a name");
            if (level.Field <= 0 || level.Goals <= 0)
                problems.Add($"difficulty {level.Key}: a field strength of 0 or less");
            if (level.Lures < 0) problems.Add($"difficulty {level.Key}: Lures below 0");
            if (level.Unlock < 0) problems.Add($"difficulty {level.Key}: unlock below 0");
            // EaseWin is nullable, so a null win ease makes the lifted comparison false and isn't
            // reported.
            if (level.Ease < 0 || level.EaseWin < 0)
                problems.Add($"difficulty {level.Key}: a goal eased by fewer than 0 places");
            // Zip pairs each share with the one after it; for { 5, 3 } the pair (5, 3) has its
            // second below its first and is reported. Equal neighbours pass, and an empty or
            // one-entry table yields no pairs.
            if (level.OfYou is { } ofYou
                && (ofYou.Any(x => x <= 0) || ofYou.Zip(ofYou.Skip(1)).Any(p => p.Second < p.First)))
                problems.Add($"difficulty {level.Key}: an ofYou share of 0 or less, or one that falls");
        }
        // Unlike DefaultLevel, an unknown Default yields null here rather than the first level, so
        // a missing default is reported once above and not again as locked; with no levels,
        // FirstOrDefault gives null and this check is skipped.
        var first = Default is not null ? Get(Default) : Levels.FirstOrDefault();
        // Only a locked default is reported; other locked levels are allowed, as IsOpen decides
        // them per collection.
        if (first?.Unlock > 0) problems.Add("difficulty: the default level is locked");
        // Zero retries and zero pay per field are allowed; only negative numbers are reported.
        if (Retries < 0) problems.Add("difficulty: retries below 0");
        if (PayPerField < 0) problems.Add("difficulty: payPerField below 0");
        if (FirstCareer < 0) problems.Add("difficulty: firstCareer below 0");
        if (FirstCareerWeak < 0) problems.Add("difficulty: firstCareerWeak below 0");
        return problems;
    }
}

/// <summary>
/// One retry's entry in the career's record: the turn it was pressed on,
/// the race it fell to, the placing it scored.
/// </summary>
/// <param name="Turn">The career's turn.</param>
/// <param name="Race">The race's name.</param>
/// <param name="Placing">The placing it scored.</param>
/// <param name="Missed">Whether the race was missed.</param>
public sealed record RetryRecord(
    int Turn,
    string Race,
    int Placing,
    bool Missed = false
);
