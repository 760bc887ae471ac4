using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// One trainee's training this week — the true increase first, then the
/// displayed figure after that partner's affection, card-range bonus and
/// friend-list (Best Friend / Longtime Friends / Fan) bonuses, rounded and
/// capped at 200%, the way the game's chart does it. They differ only on a
/// bond-training partner.
/// </summary>
public sealed record OptionPreview(
    CareerAction Action,
    string Label,
    StatBlock Gains,
    int Energy,
    int FailPercent,
    int SkillPoints,
    int Level,
    IReadOnlyList<PartnerSpot> Partners,
    RacePreview? Race = null,
    /// <summary>The racer's trainer exp for the race (win 150, loss 51, Hunger
    /// for a group race — 71 for all 4 placings). Zero when there is no race.</summary>
    int Exp = 0,
    /// <summary>The racer's level after that exp, carry and all. Zero when
    /// there is no race.</summary>
    int RacerLevel = 0,
    /// <summary>The bond-training partner a thunderstone reaches at that level,
    /// if one is registered — evolving is an option end to hand over for a race
    /// bonus, so it is worth saying what evolving brings.</summary>
    string? Evolves = null,
    /// <summary>For a vet, the condition its training clears, so the screen can
    /// say what it's worth — "Vet — clears: unwilling, lazy". Null otherwise.</summary>
    string? Cures = null)
{
    /// <summary>The Wild Pokémon item: appears near an auto-train turn, 30% each
    /// for power items and Friendship, and is ridden as the partner.</summary>
    public WildSpot? Wild { get; init; }

    /// <summary>A too-young trainee's Secret Lean this turn — the stat it pulls
    /// extra, and by how much (12 for a Small Lean, 22 for a Large). Null when it
    /// has none. Applies at any condition, good or bad.</summary>
    public StatBlock? Lean { get; init; }

    /// <summary>What trainees training together are watching that counts this
    /// turn, cheering themselves on — the Match Day pairs, the Camaraderie
    /// chain, "PokéPal bonus!" with the Macho Brace. Each bonus-counting card
    /// raises the exp of every trainee in this training — not the displayed
    /// training chart, which stays the column's own.</summary>
    public int BondMultiplier { get; init; } = 100;

    /// <summary>What each trainee of a bond-chain pick earns this week beyond its
    /// own line — the flat +5 per friend-list acquaintance and the +10 Match
    /// Marker — in this same turn. Null when the pick earns none.</summary>
    public StatBlock? BondGains { get; init; }

    /// <summary>The cards this option turned up — the ones that shape it. Null
    /// until the target has been drawn for.</summary>
    public SessionCards? Cards { get; init; }

    /// <summary>the partners that are involved in this training option,
    /// for highlighting.</summary>
    public IEnumerable<PartnerSpot> Bonded =>
        Partners.Where(s => s.BondTraining);
}

/// <summary>
/// One turn's full picture: every option's preview, the partner layout, and any evolution, level or
/// event offer, each null when the turn has none. For returns the first option whose Action equals
/// the chosen action's Option. If no option matches, it throws InvalidOperationException instead of
/// returning null, so callers should pass only actions built from this turn's Options. If two
/// options share an Action, the earlier one in Options wins. Closed starts as an empty list, not
/// null, so it can be enumerated without a check. Races re-runs its filter on every enumeration and
/// keeps the order of Options. Wild and Closed are init-only, so they are set with an object
/// initializer or a with-expression rather than through the constructor.
/// </summary>
public sealed record TurnPreview(
    int Turn,
    string Date,
    bool Camp,
    IReadOnlyList<OptionPreview> Options,
    IReadOnlyList<PartnerSpot> Layout,
    EvolutionOffer? Evolution = null,
    LevelProgress? Level = null,
    EventOffer? Event = null)
{
    /// <summary>The Wild Pokémon item offering this turn, or null — a spot that
    /// stands in for Layout's main one when it trips.</summary>
    public WildSpot? Wild { get; init; }

    /// <summary>The races that came round on the quiet this afternoon — reported
    /// as they are run, the way a race turn reports them.</summary>
    public IReadOnlyList<ClosedRace> Closed { get; init; } = ValueList<ClosedRace>.Empty;

    /// <summary>The options that carry a race behind them — a week of races
    /// runs out more than once, and their readiness arrows show what each
    /// one costs to type.</summary>
    public IEnumerable<OptionPreview> Races => Options.Where(o => o.Race is not null);

    /// <summary>The preview for a given option.</summary>
    public OptionPreview For(CareerAction a) => Options.First(o => o.Action == a.Option);
}
