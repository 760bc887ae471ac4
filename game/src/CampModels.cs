using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>What an action would do before it is committed: gains, energy cost, fail chance,
/// skill points, evolution, cures and the partners that carry a hint.</summary>
public sealed record CampPreview(
    CareerAction Action,
    StatBlock Gains,
    StatBlock RainbowGains,
    int Multiplier,
    int Energy,
    int EnergyAfter,
    int Fail,
    int SkillPoints,
    string Evolves,
    string Cures,
    IReadOnlyList<string> Hints,
    string Facility);

/// <summary>What the camp shows, as data: the Train sheet rows, the partner faces on each spot,
/// the wild mark, the tired and race-day alerts, and the commit preview.</summary>
public static class CampRowModel
{
    /// <summary>The Train sheet rows: one spot per facility.</summary>
    public static IReadOnlyList<CampSpot> Spots(CareerRun run, TurnPreview preview)
    {
        Facility[] facilities = run.Content.Rules.Facilities;
        List<CampSpot> spots = new(facilities.Length);
        for (int i = 0; i < facilities.Length; i++)
        {
            spots.Add(Spot(run, preview, i));
        }

        return spots;
    }

    /// <summary>One spot of the Train sheet (its faces, wild mark, and the action behind it).</summary>
    public static CampSpot Spot(CareerRun run, TurnPreview preview, int i)
    {
        Facility f = run.Content.Rules.Facilities[i];
        CareerAction action = CareerAction.Train(f.Key);
        OptionPreview? o = preview?.Options.FirstOrDefault(x => x.Action == action);

        // Partners come from the option when it is on offer. Otherwise they come from the turn
        // layout for this facility, and if there is no preview they are empty.
        IReadOnlyList<PartnerSpot> ps = o?.Partners;
        if (ps is null)
        {
            IReadOnlyList<PartnerSpot> s = preview?.Layout.Where(s => s.Facility == f.Key).ToList();
            ps = s ?? Array.Empty<PartnerSpot>();
        }

        // Each face marks whether its partner's specialty is this spot's facility.
        List<CampFace> faces = ps.Select(s =>
        {
            string key = run.PartnerSpecialty(s.Index).Key;
            return new CampFace(s.Index, s.Species, s.Name, s.Bond, s.BondTraining, s.Hint, key, key == f.Key);
        }).ToList();
        // The option's own wild mark wins. The turn-wide wild mark is used only when it sits on
        // this facility.
        WildSpot wild = o?.Wild ?? (preview?.Wild is { } w && w.Facility == f.Key ? w : null);
        int? chance = wild?.Chase?.Chance;

        return new CampSpot(i, f.Key, CareerShown.Shown(f), f.Stat, action, o is not null,
            o?.Level ?? 0, o?.Energy ?? 0, o?.FailPercent ?? 0, faces, wild, chance,
            o?.BondMultiplier ?? 100);
    }

    /// <summary>The stat points this spot would gain, each clamped to the run's caps. Preview
    /// math with no side effect. 0 when the spot is not on offer.</summary>
    public static int Points(CareerRun run, TurnPreview preview, int i)
    {
        CareerAction action = CareerAction.Train(run.Content.Rules.Facilities[i].Key);
        OptionPreview? o = preview?.Options.FirstOrDefault(x => x.Action == action);
        if (o is null)
        {
            return 0;
        }

        int points = 0;
        // Only the first five stats count toward the sum.
        for (int s = 0; s < 5; s++)
        {
            int value = run.State.Stats[s];
            // Clamps the gain so a stat never passes its cap and never drops below its current
            // value, so a negative gain counts as 0. A stat at 95 with cap 100 and gain 12 adds 5.
            points += Math.Max(value, Math.Min(run.Caps[s], value + o.Gains[s])) - value;
        }

        return points;
    }

    /// <summary>The spot with the highest positive <see cref="Points"/> sum, the earliest spot
    /// on a tie. Null when no spot gains anything.</summary>
    public static int? Most(IReadOnlyList<int> points)
    {
        int best = -1;
        for (int i = 0; i < points.Count; i++)
        {
            // A strict greater-than keeps the earliest spot on a tie. Spots with zero or less are
            // never picked.
            if (points[i] > 0 && (best < 0 || points[i] > points[best]))
            {
                best = i;
            }
        }

        // -1 means no spot gained anything.
        return best < 0 ? null : best;
    }

    /// <summary>The offered rainbow spot with the strongest multiplier, the spot order on a tie.
    /// Null when no spot is rainbow.</summary>
    public static CampSpot Notice(IReadOnlyList<CampSpot> spots) =>
        spots.Where(s => s.Offered && s.Rainbow)
            .OrderByDescending(s => s.Multiplier)
            .ThenBy(s => s.Index)
            .FirstOrDefault();

    /// <summary>Tired: a training spot's fail chance is ten and up.</summary>
    public static bool Tired(TurnPreview preview) =>
        preview is not null && preview.Options.Any(o => o.Action.Kind == ActionKind.Train && o.FailPercent >= 10);

    /// <summary>Race day: a race that takes the turn is on offer right now.</summary>
    public static bool RaceDay(TurnPreview preview) =>
        preview is not null && preview.Options.Any(o => o.Action.Kind == ActionKind.Race && (o.Race?.Race.TakesTurn ?? false));

    /// <summary>Whether the camp opens on the Train sheet: only while sticky, when training is on
    /// offer, and neither a race day nor a tired trainer.</summary>
    public static bool TrainingFirst(TurnPreview preview, bool sticky) =>
        sticky && preview is not null
            && preview.Options.Any(o => o.Action.Kind == ActionKind.Train)
            && !RaceDay(preview)
            && !Tired(preview);

    /// <summary>The fail tone: 0-9 none, 10-29 warn, 30 and up re-decide.</summary>
    public static FailTone Tone(int fail) =>
        fail >= 30 ? FailTone.Bad : fail >= 10 ? FailTone.Warn : FailTone.Fine;

    /// <summary>The bond training threshold as a percentage of the bond maximum.</summary>
    public static int Mark(BondRules bond) =>
        bond.BondTrainingAt * 100 / Math.Max(1, bond.Max);

    /// <summary>The running multiplier in figure form: ×1.00, ×1.67, in hundredths.</summary>
    public static string Times(int multiplier) => $"×{multiplier / 100}.{multiplier % 100:00}";

    /// <summary>The card in full for a pick the player is weighing: what it gains, what it
    /// costs, and the partners with a hint. Rest costs its smallest energy step. Null when the
    /// action is not on offer.</summary>
    public static CampPreview Preview(CareerRun run, TurnPreview preview, CareerAction action)
    {
        // Matching is done on action.Option, not on the action itself. Unlike the other methods,
        // this one reads preview without a null guard.
        OptionPreview o = preview.Options.FirstOrDefault(x => x.Action == action.Option);
        if (o is null)
        {
            return null;
        }

        CareerState state = run.State;
        int cost = o.Energy;

        if (o.Action.Kind == ActionKind.Rest)
        {
            int[] rest = run.Content.Rules.Rest.Energy;
            if (rest is not null && rest.Length > 0)
            {
                // Rest shows its smallest energy step instead of the option's own energy figure.
                cost = rest.Min();
            }
        }

        // The energy after the action is held within 0 to the energy maximum. With 90 of 100
        // energy and a cost of +30, it shows 100.
        int after = Math.Clamp(state.Energy + cost, 0, state.EnergyMax);
        var hints = o.Partners.Where(p => p.Hint).Select(p => p.Name).ToList();

        return new CampPreview(
            o.Action, o.Gains, o.BondGains, o.BondMultiplier, cost, after, o.FailPercent,
            o.SkillPoints, o.Evolves, o.Cures, hints,
            o.Action.Kind == ActionKind.Train ? o.Action.Facility : null);
    }

    /// <summary>The Run Training board's row order: the offered spots in spot order (at most
    /// five), then Rest, Picnic, Shop when it stands, Race when a race is on offer or closed,
    /// and Center last. Empty when there is no preview.</summary>
    public static IReadOnlyList<CampRowChoice> Order(IReadOnlyList<CampSpot> spots, TurnPreview preview,
        bool shop)
    {
        // Has reads preview.Options, so it may only be called after the null check below.
        bool Has(ActionKind k) => preview.Options.Any(o => o.Action.Kind == k);

        List<CampRowChoice> rows = [];
        if (preview is null)
        {
            return rows;
        }

        for (int i = 0; i < spots.Count && i < 5; i++)
        {
            if (spots[i].Offered)
            {
                // Spot indexes 0-4 map straight onto the row choice values. The cap of five in the
                // loop keeps them inside that range.
                rows.Add((CampRowChoice) i);
            }
        }

        if (Has(ActionKind.Rest))
        {
            rows.Add(CampRowChoice.Rest);
        }

        if (Has(ActionKind.Picnic))
        {
            rows.Add(CampRowChoice.Picnic);
        }

        if (shop)
        {
            rows.Add(CampRowChoice.Shop);
        }

        // Race stays on the board when races are closed, even if none is on offer this turn.
        if (Has(ActionKind.Race) || preview.Closed.Count > 0)
        {
            rows.Add(CampRowChoice.Race);
        }

        if (Has(ActionKind.Center))
        {
            rows.Add(CampRowChoice.Center);
        }

        return rows;
    }

    /// <summary>The board's first pointed row: the rainbow spot (Notice), then the offered spot
    /// the last training choice named, then the first row. Null on an empty board.</summary>
    public static CampRowChoice? Start(IReadOnlyList<CampRowChoice> order, IReadOnlyList<CampSpot> spots,
        IReadOnlyList<string> choices)
    {
        if (order.Count == 0)
        {
            return null;
        }

        CampSpot rainbow = Notice(spots);
        if (rainbow is not null)
        {
            // A rainbow spot wins over the last training choice.
            return (CampRowChoice) rainbow.Index;
        }

        // Finds the latest "train:" choice and matches it to an offered spot by its facility key,
        // so a facility that is no longer offered falls through to the first row.
        string last = choices.LastOrDefault(c => c.StartsWith("train:", StringComparison.Ordinal));
        CampSpot spot = spots.FirstOrDefault(s => s.Offered && "train:" + s.Facility == last);
        return spot is not null ? (CampRowChoice) spot.Index : order[0];
    }

    /// <summary>One step across the board in the sign of dir, held at the first and last row.
    /// A cursor off the board (null or not in the order) lands on the last row for a negative
    /// dir and on the first row otherwise. Null on an empty board.</summary>
    public static CampRowChoice? Step(IReadOnlyList<CampRowChoice> order, CampRowChoice? from, int dir)
    {
        if (order.Count == 0)
        {
            return null;
        }

        int i = from is CampRowChoice c ? IndexOf(order, c) : -1;

        // An off-board cursor enters at the end it is moving toward. On the board, only the sign
        // of dir counts, so a dir of 3 moves one row, and a dir of 0 stays put. The clamp holds
        // the cursor at either end. For example, a step of -1 from row 0 stays on row 0.
        return i < 0 ? dir < 0 ? order[^1] : order[0] : order[Math.Clamp(i + Math.Sign(dir), 0, order.Count - 1)];
    }

    private static int IndexOf(IReadOnlyList<CampRowChoice> order, CampRowChoice c)
    {
        for (int i = 0; i < order.Count; i++)
        {
            if (order[i] == c)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>What the pane shows on the train view: the pointed row, else the cursor, when it
    /// is an offered training spot; nothing otherwise.</summary>
    public static CampRowChoice? Peek(bool trainView, CampRowChoice? pointed, CampRowChoice? cursor,
        IReadOnlyList<CampSpot> spots)
    {
        if (!trainView)
        {
            return null;
        }

        foreach (CampRowChoice? c in new[] { pointed, cursor })
        {
            // Only values 0-4 that are also within spots can be training spots. The pointed row is
            // tried before the cursor.
            if (c is CampRowChoice v && (int) v <= 4 && (int) v < spots.Count && spots[(int) v].Offered)
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>The career action behind a row choice: the spot's own action, Rest, Picnic or
    /// Center, null for any other or absent row.</summary>
    public static CareerAction ActionOf(CampRowChoice c, IReadOnlyList<CampSpot> spots) =>
        (int) c <= 4 && (int) c < spots.Count ? spots[(int) c].Action
        : c == CampRowChoice.Rest ? CareerAction.Rest
        : c == CampRowChoice.Picnic ? CareerAction.Picnic
        : c == CampRowChoice.Center ? CareerAction.Center
        : null;
}
