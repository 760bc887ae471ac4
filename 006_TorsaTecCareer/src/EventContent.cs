namespace TorsaTec.Career;

/// <summary>One non-training event happening as the trainer sees it — the "メッセージ" /
/// "インスタンスイベント" surface: a title over a <see cref="EventSpeaker">speaker plate</see>,
/// grouped into offers by <see cref="Key"/>.</summary>
/// <param name="Key">Groups the events of one story moment, so a repeat-capped moment shows its counter.</param>
/// <param name="Kind">Which aggregate view the event belongs to.</param>
public sealed record RaisedEvent(string Key, string Kind, string Title, EventSpeaker Speaker);

/// <summary>A selectable answer to an event. Choices backed by the same master carry the same index, so applying
/// is index-based; <see cref="Log"/> (reward text) and <see cref="Outcomes"/> (encounter rolls) are loose
/// descriptions in the game's own words — this shapes the branch choices, not the effect rows exactly.</summary>
/// <param name="Label">Button text — for random-roll choices this already shows the rate, e.g. "…（確率：70％）".</param>
/// <param name="Outcomes">The master's rolls, each with its own rate; empty for a choice that plays out the same
/// way every time.</param>
public sealed record EventChoice(int Index, string Label, IReadOnlyList<EventOutcomeView> Outcomes, string Log)
{
    /// <summary>True when choosing rolls — the run's own dice decide which of the <see cref="Outcomes"/> it gets.</summary>
    public bool Random => Outcomes.Count > 1;
}

/// <summary>An offer of one event screen: the same <see cref="Key"/> at several turns is one story day, so the
/// client shows a single dialog listing all of them (the game's InstanceEventDialog flow).</summary>
/// <param name="Times">How many times this moment has fired so far this career (1-based).</param>
/// <param name="MaxTimes">The most this moment can ever fire in a career; 0 means uncapped (not shown).</param>
public sealed record EventOffer(
    int Turn,
    string Key,
    string Kind,
    string Title,
    string Text,
    EventSpeaker Speaker,
    IReadOnlyList<EventChoice> Choices,
    int Times = 1,
    int MaxTimes = 0,
    RaceRecord? Race = null);
