using System;
using System.Collections.Generic;
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// One idea card entry.
/// </summary>
public sealed record CardSheet(
    string Role,
    string Skills,
    int TrainingPct = 100,
    int BondTrainingPct = 100,
    int StartGaugePlus = 0,   // signed: the first turn's gauge change
    CardEffect[] Effects = null,
    string[] Hints = null,
    CardStory Story = null,
    CardEffect Grows = null,
    CardEvolves Evolves = null,
    Dictionary<string, CardRaised> Raised = null,
    CardStays Stays = null)
{
    /// <summary>
    /// Effects may be null when the entry leaves it out; read through this list so callers always
    /// get an empty list instead of null.
    /// </summary>
    public IReadOnlyList<CardEffect> EffectList => Effects ?? Array.Empty<CardEffect>();
    /// <summary>
    /// Hints may be null as well; this returns an empty list in that case.
    /// </summary>
    public IReadOnlyList<string> HintList => Hints ?? Array.Empty<string>();
    /// <summary>The gold skills the card's story plays.</summary>
    public IEnumerable<string> Gold => new[] { Story?.Gold, Story?.ChoiceGold }.OfType<string>();
}

/// <summary>"The card evolves as this pokemon evolves".</summary>
public sealed record CardEvolves(string[] Into, int Step);

/// <summary>"Raised further" when this pokemon is also on the team.</summary>
public sealed record CardRaised(
    int Signature,
    CardEffect Grows = null,
    CardEffect[] Kicks = null,
    string[] AddsHints = null);

/// <summary>"Another card stops": the choice, kind, value and optional text affected while this card is active.</summary>
public sealed record CardStays(int Choice, string Kind, int Value, string Text = null);

/// <summary>
/// REPORTING helpers for CardSheet. Keep report/viewer presentation outside the CardSheet model.
/// </summary>
public static class CardTags
{
    public const string Grows = "grows";
    public const string Ready = "ready";

    /// <summary>
    /// Any tag other than Grows, including null or an unknown value, gets the "ready" label.
    /// </summary>
    public static string Name(string tag) =>
        tag == Grows ? CareerText.Get("cards.tag.grows") : CareerText.Get("cards.tag.ready");
}

/// <summary>
/// REPORTING: options for weaving cards into one pokemon's career.
/// Keep this reporting-only so trace rows cannot drift into gameplay formulas.
/// </summary>
public sealed record CardCareer(
    Species Start = null,
    int Evolutions = 0,
    bool Stayed = false,
    bool Evolving = true,
    bool LineStories = true,
    bool StoryDates = true,
    bool Boost = true)
{
    /// <summary>
    /// Holds the same values as the parameter defaults, so it equals new CardCareer(); a change to
    /// one set of defaults must be copied to the other.
    /// </summary>
    public static readonly CardCareer Picked = new(null, 0, false, true, true, true, true);
}
