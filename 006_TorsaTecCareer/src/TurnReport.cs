namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>
/// What a single turn produced: the plain report of every part that applied, in
/// the order the game shows. The strings match the game's log lines word for
/// word, so the same text can be put on screen.
/// </summary>
public sealed record TurnReport(
    int Turn,
    string Date,
    CareerAction Action,
    bool Failed,
    StatBlock Change,
    int EnergyChange,
    Mood MoodBefore,
    Mood MoodAfter,
    int SkillPoints,
    int Partners = 0,
    int BondTrainings = 0,
    int Hints = 0,
    string? Race = null,
    int Placing = 0,
    int Fans = 0,
    GoalOutcome Goal = GoalOutcome.None,
    Mood? RaceMood = null,
    int Exp = 0,
    int Level = 0,
    EvolutionReport? Evolution = null,
    bool Loafed = false,
    string? Conditions = null)
{
    /// <summary>The events raised this turn, in order.</summary>
    public IReadOnlyList<RaisedEvent> Events { get; init; } = ValueList<RaisedEvent>.Empty;

    /// <summary>The wild pokemon a Basic Training run stumbled into, or null.</summary>
    public WildSpot? Wild { get; init; }

    /// <summary>The chase and the chance, when this turn set one up.</summary>
    public ChaseReport? Chase { get; init; }

    /// <summary>The Poke Balls this turn gave, like “Gained x1 Poke Ball.”</summary>
    public IReadOnlyList<BallCount> Balls { get; init; } = ValueList<BallCount>.Empty;

    /// <summary>The egg this turn hatched, or null.</summary>
    public EggHatch? Hatch { get; init; }

    /// <summary>The 3rd Anniversary visit to the archive, when this turn is one.</summary>
    public ChaseReport? Visit { get; init; }

    /// <summary>The bond partners each training hit met.</summary>
    public IReadOnlyList<int> BondPartners { get; init; } = ValueList<int>.Empty;

    /// <summary>Even bond one still gives its fans, in support-card order.</summary>
    public IReadOnlyList<int> Cheered { get; init; } = ValueList<int>.Empty;

    /// <summary>The trainee's own bond weight: 100 is one hit per partner.</summary>
    public int BondMultiplier { get; init; } = 100;

    /// <summary>What bond training added to the gains, when it was on.</summary>
    public StatBlock? StatBonus { get; init; }

    /// <summary>The titles earned this turn, in award order.</summary>
    public IReadOnlyList<CareerTitle> Titles { get; init; } = ValueList<CareerTitle>.Empty;

    /// <summary>The coach's surprise event, when their card fired this turn.</summary>
    public CoachVisitReport? CoachVisit { get; init; }

    /// <summary>The owner/starter win condition, announced on its own.</summary>
    public SignatureCheck? SignatureCheck { get; init; }

    /// <summary>The item the trainee held into this turn, or null.</summary>
    public string? HeldItem { get; init; }

    /// <summary>The boost item was used this turn.</summary>
    public bool ItemUsed { get; init; }

    /// <summary>The items this turn won, in award order.</summary>
    public IReadOnlyList<ItemCount> ItemsWon { get; init; } = ValueList<ItemCount>.Empty;

    /// <summary>The move kit this turn gave, if it did.</summary>
    public ItemCount? TmWon { get; init; }

    /// <summary>The moves learned this turn.</summary>
    public IReadOnlyList<LearnedMove> Learned { get; init; } = ValueList<LearnedMove>.Empty;

    /// <summary>Its training run's own notes, when the turn trained.</summary>
    public IReadOnlyList<string> VenueHints { get; init; } = ValueList<string>.Empty;

    /// <summary>The racing rival's finish, 0 when no rival.</summary>
    public int RivalPlacing { get; init; }

    /// <summary>The party member a Scout turn recruited, or null.</summary>
    public ChaseReport? Recruit { get; init; }

    /// <summary>The party's own finishes, in slot order.</summary>
    public IReadOnlyList<int> RegularPlacings { get; init; } = ValueList<int>.Empty;

    /// <summary>Its race retry, when the trainee missed a goal and asked again.</summary>
    public RetryRecord? Retried { get; init; }

    /// <summary>The prize money this turn paid.</summary>
    public int Pay { get; init; }

    /// <summary>
    /// Every part of the turn in the order the game shows the headline.
    /// </summary>
    public IReadOnlyList<TurnLine> Lines { get; init; } = ValueList<TurnLine>.Empty;

    /// <summary>Every part joined in order: the game's turn headline.</summary>
    public string Text => TextWithout();

    /// <summary>The headline without the parts a second recording shows apart.</summary>
    public string TextWithout(params TurnPart[] parts) =>
        string.Join(" ", Lines.Where(l => !parts.Contains(l.Part)).Select(l => l.Text));
}
