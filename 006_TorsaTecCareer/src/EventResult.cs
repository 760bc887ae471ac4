/*
 * Holds the full result of one event choice as an immutable record: the positional values are set
 * on every result, and the init-only properties below are optional extras.
 */
using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record EventResult(int Turn, string Key, string Title, int Choice, string Label, EventOutcomeView Outcome, string Text, StatBlock Change, int EnergyChange, Mood MoodBefore, Mood MoodAfter, int SkillPoints, IReadOnlyList<string> Added, IReadOnlyList<string> Cured, int Exp, int Level, EvolutionReport Evolution)
{
    /// <summary>
    /// Each nullable property stays null unless an object initializer sets it, because the
    /// constructor does not take it.
    /// </summary>
    public ChaseReport? Catch { get; init; }

    public string? Item { get; init; }

    public StoneOffer? Use { get; init; }

    // learned is every move learned this event, empty when there are none.

    public IReadOnlyList<LearnedMove> Learned { get; init; } = ValueList<LearnedMove>.Empty;

    public PartnerEvolution? Partner { get; init; }

    public LearnedMove? Taught { get; init; }
}
