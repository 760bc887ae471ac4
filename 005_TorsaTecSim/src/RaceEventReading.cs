namespace TorsaTec.Sim;

/// <summary>
/// The comprehension layer's single reading of
/// <see cref="RaceEvent.Line"/>. Every recap question that needs
/// settling — did N race? did anything lift the trailer? did the winner
/// move? — is settled here, in machine terms, once; the report only
/// translates the answers.
///
/// A recap test pins English phrasing; a test here pins meaning. This is
/// the address of a `RaceLine`.
/// </summary>
/// <remarks>
/// A KEY, not <c> { Key: ... }</c>: every predicate re-spells the same
/// destructure, and when the format string drifts nothing breaks — every
/// answer quietly goes FALSE and every line falls back to the plain
/// sentence the payoff exists to enrich.
/// Comparing the identifier once is an exhaustive 2×2 — kind and
/// key — that misses nothing (the line's `Source == ""` component check
/// is kept, but as recency only: no key under
/// <c> event.spurt.*</c> is component-emitted, and the key compare alone
/// matches every answer the 14 pairs establish). <c>UsedMove</c>'s key →
/// arg map, and <c>RaceEventChecks</c>'s cougar-jump walk, keep the
/// structured reach — each would otherwise hand-spell the format string
/// once more.
/// </remarks>
public static class RaceEventReading
{
    /// <returns>
    /// <paramref name="e"/>'s line key, or <c>null</c> for an unlined
    /// event (a lineless old record, or a pre-line writer).
    /// </returns>
    static string? Key(RaceEvent e) => e.Line?.Key;

    /// <returns>
    /// <paramref name="e"/>'s <see cref="RaceLine.Args"/> value of
    /// <paramref name="kind"/> named <paramref name="name"/>, or
    /// <c>null</c>.
    /// </returns>
    static string? Value(RaceEvent e, string name, LineArgKind kind)
    {
        // A missing line answers null just as a missing argument does, so callers cannot tell the
        // two apart.
        if (e.Line is not { } line) return null;
        // Both the name and the kind must match; an argument with the right name but another kind
        // is passed over, and the first match wins when names repeat.
        foreach (var a in line.Args)
            if (a.Name == name && a.Kind == kind) return a.Value;
        return null;
    }

    /// <returns>Did <paramref name="e"/> make its racer hotter?</returns>
    /// <remarks>
    /// The ONE reading, both directions: the report's "kept up the
    /// pressure" claims (<c>WhatLine</c> FiredUp case) AND
    /// <c>RaceEventChecks</c>'s fired-up observer check — which tallied
    /// both polarities under one lineage name and lost three art
    /// rotations.
    /// </remarks>
    public static bool IsFiredUp(RaceEvent e) =>
        e.Kind == RaceEventKind.FiredUp &&
            Key(e) is "event.fired-up.starts" or "event.temperament.hot";

    /// <returns>Did <paramref name="e"/> cool its racer?</returns>
    public static bool IsCalming(RaceEvent e) =>
        e.Kind == RaceEventKind.FiredUp && !IsFiredUp(e);

    /// <returns>
    /// Did <paramref name="e"/> call a LAST SPURT? — GeminiSpasticForm's
    /// trigger. The one spurt phrase that is not a racer's shout (no LAST
    /// SPURT word of its own), so its line is the sole co-occurrence
    /// marker.
    /// </returns>
    /// <remarks>
    /// Both the calls surface ("Spurt!"/"Last spurt!") share the key; the
    /// <c>Source == ""</c> component test is kept as recency only (no key
    /// under <c>event.spurt.*</c> is component-emitted).
    /// </remarks>
    public static bool IsLastSpurt(RaceEvent e) =>
        e.Kind == RaceEventKind.Ability && e.Source == "" &&
            Key(e) == "event.spurt.begins";

    /// <returns>Did the item <paramref name="e"/> carries lift a stat?</returns>
    /// <remarks>
    /// Salac/Kee Berry's movement rise; WeaknessPolicyItem's power rise.
    /// Frisk's sentence splices the stat name from <c>StatLift</c> —
    /// infinitive at <c>act</c>, index noun at <c>claims</c>. Category 21
    /// reads its <c>NoteKind.ItemBoost</c> lift off the feat's note, never
    /// this.
    /// </remarks>
    public static bool ItemRaisedStat(RaceEvent e) =>
        e.Source.StartsWith("item:", StringComparison.Ordinal) &&
            Key(e) is "event.item.salac" or "event.item.weakness-policy";

    /// <returns>
    /// Did <paramref name="e"/> jump the start? — its kind is <b>null</b>
    /// (InsomniaFocus), so the jump survives only on the line; the report
    /// speaks it, not the event's <b>What</b>.
    /// </returns>
    public static bool JumpedStart(RaceEvent e) =>
        Key(e) == "event.temperament.jump";

    /// <returns><paramref name="e"/>'s move name, or <c>null</c>.</returns>
    public static string? UsedMove(RaceEvent e)
    {
        // A null key (no line at all) answers null before any key test runs.
        if (Key(e) is not { } key) return null;
        // Keys outside "event.move." count as a use only for the two listed ones; inside it, every
        // key counts unless NotUsed lists it, so a new move-side key reads as a use until it is
        // added there.
        var moved = key.StartsWith("event.move.", StringComparison.Ordinal)
            ? !NotUsed.Contains(key)
            : (key is "event.obstacle.cleared" or "event.terrain.lay");
        // A key that counts as a use can still answer null when the line carries no Move-kind arg
        // named "move"; callers must treat null as "no move named", not as "no move made".
        return moved ? Value(e, "move", LineArgKind.Move) : null;
    }

    /// <returns>Did <paramref name="e"/> miss on purpose — a feint?</returns>
    public static bool Avoided(RaceEvent e) =>
        Key(e) == "event.move.avoided";

    /// <returns>
    /// Which racers <paramref name="e"/> hit — the line's first
    /// <see cref="LineArgKind.Racers"/> argument, split; empty when the
    /// move hit no one (miss, Protect, stealth-rock, a launched replay).
    /// </returns>
    /// <remarks>
    /// The script the intent line is written from: a revenge line names a
    /// prankster who blocked, countered, or drew damage — a line fired on
    /// <c>Source</c> alone said "In response, Pip hit Wade," out of a
    /// block.
    /// </remarks>
    public static IReadOnlyList<int> HitRacers(RaceEvent e)
    {
        // A lineless event hit no one as far as the recap can tell, so it reads the same as a
        // miss: an empty list, never null.
        if (e.Line is not { } line) return Array.Empty<int>();
        // Only the first Racers-kind argument is read; any later one is ignored whatever its name.
        foreach (var a in line.Args)
            if (a.Kind == LineArgKind.Racers)
                return a.Value.Split(',').Select(
                    i => int.Parse(i, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return Array.Empty<int>();
    }

    /// <returns>
    /// Was <paramref name="e"/> a super-effective hit? — its line carries
    /// one of the dedicated key-alternative pairs. The pairs stay distinct
    /// keys (a translation contract); category 25 reads the predicate.
    /// </returns>
    public static bool SuperEffective(RaceEvent e) => Key(e) switch
    {
        "event.move.drain-super" or "event.move.drain-super-soft"
            or "event.move.vortex-super" or "event.move.vortex-super-soft"
            or "event.move.slow-super" or "event.move.slow-super-soft"
            or "event.move.strike-super" or "event.move.strike-super-soft" => true,
        _ => false,
    };

    /// <summary>
    /// The condition a strike's side effect inflicted — the distinct
    /// <c>claims.*.inflicts</c> per condition
    /// (<c>event.move.side.paralysis</c> and the other two) — or
    /// <see cref="StatusCondition.None"/> on any other event.
    /// </summary>
    public static StatusCondition StrikeSide(RaceEvent e) => Key(e) switch
    {
        "event.move.side.paralysis" => StatusCondition.Paralysis,
        "event.move.side.burn" => StatusCondition.Burn,
        "event.move.side.freeze" => StatusCondition.Freeze,
        _ => StatusCondition.None,
    };

    /// <returns>
    /// Did <paramref name="e"/> land a strike's side effect? — any of
    /// <c>event.move.side.*</c> (inflicts, flinches, COINS). The filter
    /// from a move's events to its follow-up beat.
    /// </returns>
    /// <remarks>
    /// A filter, not a codomain: a flinch's event is <see cref="MoveOutcome.NoEffect"/>,
    /// not a second inflicting call — fold it into the outcome read.
    /// </remarks>
    public static bool FollowsStrike(RaceEvent e)
    {
        // An unlined event has no key, so this answers false for it rather than throwing on
        // StartsWith.
        var k = Key(e);
        return k is not null && k.StartsWith("event.move.side.", StringComparison.Ordinal);
    }

    /// <returns>Did <paramref name="e"/> move back at an attacker?</returns>
    public static bool Countered(RaceEvent e) =>
        Key(e) == "event.move.countered";

    /// <returns>Did <paramref name="e"/> call a RAGE call?</returns>
    public static bool RageBurst(RaceEvent e) =>
        Key(e) == "event.move.rage-burst";

    /// <returns>
    /// <paramref name="e"/>'s call (Mimic's lifted or Metronome's
    /// reached-for <see cref="RaceMove"/> name, or the <c>TrickFailed</c>
    /// key's <c>called</c> arg — a failed Trick still names the move the
    /// richer line carried), or <c>null</c>. The name the inflection
    /// layer is consulted by (see `Inflections.TextsSay`).
    /// </returns>
    public static string? Called(RaceEvent e) =>
        Key(e) is "event.move.mimic" or "event.move.metronome"
            or "event.move.trick-failed"
            ? Value(e, "called", LineArgKind.Move)
            : null;

    /// <returns>Whom <paramref name="e"/> copied (Mimic), or <c>null</c>.</returns>
    public static int? CopiedFrom(RaceEvent e) =>
        Key(e) == "event.move.mimic" && Value(e, "target", LineArgKind.Racer) is { } t
            ? int.Parse(t, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <returns>Did <paramref name="e"/> blink its user away (Teleport)?</returns>
    public static bool Blinked(RaceEvent e) =>
        Key(e) == "event.move.teleport";

    /// <returns>
    /// Did <paramref name="e"/> fling coins (Pay Day)? COINS only — the
    /// other LightScreen event (Reflect) shares the name test these two
    /// sat on.
    /// </returns>
    public static bool PayDayCoins(RaceEvent e) =>
        Key(e) == "event.move.side.coins";

    /// <returns>
    /// <paramref name="e"/>'s outcome — miss, block, or none
    /// (<see cref="MoveOutcome"/>). Misses and blocks fire
    /// extra events BEFORE the hit they stop, so the answer is the only
    /// honest one before counting hitters.
    /// </returns>
    public static MoveOutcome Outcome(RaceEvent e) => Key(e) switch
    {
        "event.move.avoided" or "event.moment.dodge" => MoveOutcome.Missed,
        "event.move.protected" or "event.move.decoy" or "event.terrain.block"
            => MoveOutcome.Blocked,
        _ => MoveOutcome.NoEffect,
    };

    /// <returns>Did <paramref name="e"/> run into an obstacle?</returns>
    public static bool RanInto(RaceEvent e) =>
        Key(e) == "event.obstacle.bump";

    /// <returns>
    /// The name of the move that cleared <paramref name="e"/>'s obstacle —
    /// the dedicated phrasings (Rock/Snore) or <see cref="UsedMove"/>
    /// (sand, water).
    /// </returns>
    public static string ObstacleCleared(RaceEvent e) => Key(e) switch
    {
        "event.obstacle.smash" => "smash",
        "event.obstacle.burn" => "fire",
        _ => UsedMove(e) ?? "water",
    };

    /// <returns>Did <paramref name="e"/> draw its terrain's power (Grass Pledge)?</returns>
    public static bool DrawsTerrainPower(RaceEvent e) =>
        e.Kind == RaceEventKind.Terrain && Key(e) == "event.terrain.power";

    /// <summary>
    /// The keys where <see cref="UsedMove"/> answers NO — the two the
    /// report builder had as literals (a block names the move or the
    /// terrain the racer did NOT use; a caught entrance names the spike
    /// that hurt), plus the caught ENDURANCE dodge and the ASLEEP
    /// (<c>event.move.asleep</c>) and CANTMOVE stills: the sleeper's own
    /// <c>TryMove(n&gt;0)</c> FailMove on a Snore adapter is the SLEEP
    /// repeat (its Snore USE line fires with the wake), and a double
    /// no-move — Astonish/Stomp on the decremented frame — its own key
    /// too. The still lines now come after their obstacle lines.
    /// </summary>
    static readonly HashSet<string> NotUsed = new(StringComparer.Ordinal)
    {
        "event.move.protected", "event.move.endured", "event.move.asleep",
        "event.move.cant-move", "event.move.unleash",
        "event.move.caught.stealth-rock", "event.move.caught.toxic-spikes",
        "event.move.caught.sticky-web", "event.move.side.paralysis",
        "event.move.side.burn", "event.move.side.freeze", "event.move.side.flinch",
        "event.move.side.coins", "event.move.decoy", "event.move.countered",
        "event.move.rage-burst", "event.move.trick-failed",
    };
}
