using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>One outcome's chance and what only that outcome gives.</summary>
public sealed record ChanceRewards(int Chance, IReadOnlyList<EventReward> Only);

/// <summary>One choice's outcomes, with what's certain apart.</summary>
public sealed record ChoiceRewards(
    IReadOnlyList<EventReward> Sure,
    IReadOnlyList<ChanceRewards> Chances) {
    public bool Nothing => Sure.Count == 0 && Chances.Count == 0;
}

/// <summary>
/// Every reward an offer could hand out, split into what all choices share, what each choice
/// gives for certain, and what only some of a choice's outcomes give.
///
/// The same reward may reach a choice more than once, so matching counts each appearance.
/// </summary>
public sealed record OfferRewards(
    IReadOnlyList<EventReward> Shared,
    IReadOnlyList<ChoiceRewards> Choices) {
    /// <summary>
    /// One offer's rewards; a partner speaker's species is passed along to each outcome's rewards.
    /// </summary>
    public static OfferRewards Of(EventOffer offer, string racer, Func<string, StatBlock>? jump = null) {
        // Only a partner speaker passes a species; any other kind passes null.
        string? partner = offer.Speaker.Kind == SpeakerKind.Partner ? offer.Speaker.Species : null;
        return Of(
            choices: offer.Choices.Select(c =>
                (IReadOnlyList<IReadOnlyList<EventReward>>)c.Outcomes.Select(o => EventReward.Of(o, racer, partner, jump)).ToList()).ToList(),
            chances: offer.Choices.Select(c =>
                (IReadOnlyList<int>)c.Outcomes.Select(o => o.Chance).ToList()).ToList());
    }

    public static OfferRewards Of(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<EventReward>>> choices,
        IReadOnlyList<IReadOnlyList<int>> chances) {
        // Sure holds what every outcome of a choice gives; a choice with no outcomes gets an empty
        // list.
        var sure = choices.Select(Common).ToList();
        // With one choice nothing is shared, so its certain rewards stay with the choice instead
        // of moving to the shared list.
        var shared = choices.Count > 1 ? Common(sure) : [];
        return new(
            shared,
            [.. choices.Select((outcomes, i) => new ChoiceRewards(
                Minus(sure[i], shared),
                outcomes.Count > 1
                    ? [.. outcomes.Select((o, k) => new ChanceRewards(chances[i][k], Minus(o, sure[i]))).Where(x => x.Only.Count > 0)]
                    : []))]);
    }

    /// <summary>Keeps only what's in every list, once per appearance.</summary>
    private static List<EventReward> Common(IEnumerable<IReadOnlyList<EventReward>> lists) {
        List<EventReward>? result = null;
        foreach (var list in lists) {
            if (result is null) { result = [.. list]; continue; }
            List<EventReward> left = [.. list];
            // Multiset intersection: each kept item consumes one match from left, so [A,A,B]
            // against [A,B,B] keeps [A,B].
            result = [.. result.Where(x => { var i = left.IndexOf(x); if (i < 0) { return false; } left.RemoveAt(i); return true; })];
        }
        // Null only when there were no lists at all.
        return result ?? [];
    }

    /// <summary>What's in the first but not the rest, once per appearance.</summary>
    private static List<EventReward> Minus(IReadOnlyList<EventReward> from, IReadOnlyList<EventReward> less) {
        List<EventReward> subtract = [.. less];
        var result = new List<EventReward>();
        foreach (var x in from) {
            var i = subtract.IndexOf(x);
            // Each entry in less cancels at most one equal entry in from, so [A,A,B] minus [A]
            // leaves [A,B].
            if (i >= 0) { subtract.RemoveAt(i); } else { result.Add(x); }
        }
        return result;
    }
}
