/*
 * Builds one racer's end-of-race stat page from a finished RaceResult. For, the builder, computes
 * a single stamina read first and passes it to the speed row, the marks and the verdict. It then
 * ranks the focus racer against the whole field in each of five stats. Each stat also gets a fact
 * drawn from the race's frames and events, and the page carries progress marks and a verdict.
 * Every helper only reads the race, so the order of their calls does not matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Sim;

/// The race-end stat page: where every racer in the field rolled each
/// stat, where this one placed in it, one line on how it managed them over
/// the race, and the one line that says what held it back.
///
/// Built on RaceResult and nothing else. Nothing here was rolled by the
/// page, and none of it changes the race.
public sealed record StatReport(
    /// Entry index of the racer the page is about (the caller's focus).
    int Entry,
    int Place,
    int Field,
    IReadOnlyList<StatRow> Rows,
    StatVerdict Verdict,
    IReadOnlyList<StatMark> Marks
)
{
    /// How many metres before the field a racer must run out of stamina for
    /// that to count as early (and after it, as late).
    public const int EarlyMetres = 100;

    public const int StartSeconds = 10;

    /// <summary>
    /// Length of the closing stretch used when the course's last segment is not a final straight.
    /// The speed and guts texts also quote it.
    /// </summary>
    public const int LastMetres = 400;

    /// Builds the page for one racer of a raced field: every racer's roll
    /// in every stat, and the row for that racer's own.
    public static StatReport For(RaceResult race, int entry)
    {
        // Rejects an entry outside the racer array before any per-racer index below can throw.
        if (entry < 0 || entry >= race.Racers.Length)
            throw new ArgumentOutOfRangeException(nameof(entry));
        int n = race.Racers.Length;
        int place = RaceRecap.PlaceOf(race, entry);
        int courseLen = race.Course.Length;
        var frames = race.Frames;

        // The stamina read is computed once and reused by the speed fact, the marks and the
        // verdict.
        var stamina = Stamina(race, entry);
        var rows = new StatRow[5];
        for (int s = 0; s < 5; s++)
        {
            // Stats are read by index, so s runs over the five stats in the stat enum's integer
            // order. The switch below depends on that order.
            int[] all = race.Racers.Select(r => r.Entry.Stats[s]).ToArray();
            int winnerValue = all[entry];
            int[] sorted = all.OrderBy(v => v).ToArray();
            StatFact fact = s switch
            {
                (int)Core.Stat.Speed => SpeedFact(race, entry, stamina),
                (int)Core.Stat.Stamina => stamina.Fact,
                (int)Core.Stat.Power => PowerFact(race, entry),
                (int)Core.Stat.Guts => GutsFact(race, entry),
                _ => FocusFact(race, entry),
            };
            // Rank counts only strictly higher rolls, so ties share the best rank: with rolls 5,
            // 8, 8, 3 an 8 ranks 1st. Middle averages the two central sorted values with integer
            // division: sorted 3, 5, 8, 8 gives (5+8)/2 = 6, and an odd count reads the same index
            // twice. Winner is the stat of whoever Placings lists first.
            rows[s] = new StatRow(s, winnerValue,
                Rank: 1 + all.Count(v => v > winnerValue),
                Lowest: sorted[0],
                Middle: (sorted[(n - 1) / 2] + sorted[n / 2]) / 2,
                Highest: sorted[^1],
                Winner: all[race.Placings[0]],
                Fact: fact);
        }

        var marks = new List<StatMark>();
        // Frame 200 is used, or the last frame when the race has fewer frames. Rank is zero-based,
        // hence the +1.
        RacerFrame atGate = frames[Math.Min(200, frames.Count - 1)].Racers[entry];
        marks.Add(new StatMark("gate", Share(atGate.Pos.ToDouble(), courseLen), atGate.Rank + 1));
        // An "out" mark is added only when this racer was exhausted at some point.
        if (stamina.Out is var (mPos, mPlace, _))
            marks.Add(new StatMark("out", Share(mPos, courseLen), mPlace));
        // The field-out mark carries place 0 because it belongs to the pack, not to one racer.
        if (stamina.Field is int fat)
            marks.Add(new StatMark("field-out", Share(fat, courseLen), 0));
        marks.Add(new StatMark("finish", 1.0, place));

        return new StatReport(entry, place, n, rows,
            HeldBack(race, entry, place, rows, stamina), marks);
    }

    /// How many metres before the field this racer ran out of stamina, when
    /// that counts as early; 0 otherwise.
    public static int RanOutEarly(RaceResult race, int entry)
    {
        // Same guard as For, since Stamina indexes its per-racer array by entry.
        if (entry < 0 || entry >= race.Racers.Length)
            throw new ArgumentOutOfRangeException(nameof(entry));
        var s = Stamina(race, entry);
        // Late and with-field reads return 0 even though their Early value is nonzero or negative.
        return s.Fact.Key == "sta.early" ? s.Early : 0;
    }

    /// <summary>
    /// Gives the fraction of the course covered, clamped to 0..1. Max(1, total) avoids dividing by
    /// zero on a zero-length course.
    /// </summary>
    private static double Share(double pos, int total)
        => Math.Clamp(pos / Math.Max(1, total), 0, 1);

    /// <summary>
    /// Packs fact variables into a dictionary. ToDictionary throws on a repeated key, so every call
    /// here passes distinct keys.
    /// </summary>
    static Dictionary<string, int> V(params (string Key, int Val)[] vars)
        => vars.ToDictionary(v => v.Key, v => v.Val);

    // One racer's stamina read against the field's: when it ran out, where
    // the pack as a whole did, and the one fact the page draws. Shared by
    // its own stamina row, its speed row and the verdict.
    private sealed record StaminaRead(
        (int Pos, int Place, int Tick)? Out,
        int? Field,
        int Early,
        StatFact Fact);

    /// <summary>
    /// Teens take "th" whatever their last digit: 11 gives 11th, 21 gives 21st, 112 gives 112th.
    /// </summary>
    private static string Ord(int n)
    {
        string s = n.ToString();
        int hundred = n % 100, ten = n % 10;
        return s + (hundred is 11 or 12 or 13 ? "th" :
            ten == 1 ? "st" : ten == 2 ? "nd" : ten == 3 ? "rd" : "th");
    }

    // When this racer gave out against where the field did, in place and in
    // metres.
    private static StaminaRead Stamina(RaceResult race, int entry)
    {
        int courseLen = race.Course.Length;
        // Each racer's first exhaustion is kept: floored position, one-based place at that tick,
        // and the tick. Later exhausted events are skipped by the null check.
        var outAt = new (int Pos, int Place, int Tick)?[race.Racers.Length];
        foreach (var e in race.Events)
            if (e.Kind == RaceEventKind.Exhausted && e.Racer >= 0 && e.Racer < outAt.Length
                && outAt[e.Racer] is null)
            {
                // The tick is clamped to the last frame so an event logged after the final frame
                // still reads a position.
                var at = race.Frames[Math.Min(e.Tick, race.Frames.Count - 1)].Racers[e.Racer];
                outAt[e.Racer] = (at.Pos.Floor, at.Rank + 1, e.Tick);
            }
        var across = outAt.Where(x => x is not null).Select(x => x!.Value.Pos)
            .OrderBy(x => x).ToList();
        // The field point is the upper median of the exhaustion positions. With 900, 1100 and 1300
        // it is 1100, and with 900 and 1100 it is also 1100.
        int? atField = across.Count > 0 ? across[across.Count / 2] : null;
        if (outAt[entry] is not var (oPos, _, oTick))
            return new StaminaRead(null, atField, 0,
                new StatFact("sta.never", V(), StatTone.Good, "Never ran out of stamina."));
        // Metres left at exhaustion, floored at 0 in case the position is past the line.
        int left = Math.Max(0, courseLen - oPos);
        // With at most one exhausted racer there is no field to compare against, so Field stays
        // null and Early stays 0. That keeps the verdict's stamina branch off.
        if (across.Count <= 1)
            return new StaminaRead(outAt[entry], null, 0,
                new StatFact("sta.alone", V(("m", left)), StatTone.Plain,
                    $"Ran out {left} m from the line. No one else did."));
        int fieldLeft = Math.Max(0, courseLen - atField!.Value);
        // A positive value means this racer gave out before the field. With the field at 1100,
        // giving out at 950 gives 150, which counts as early. Giving out at 1250 gives -150, which
        // counts as late, and anything within 100 either way reads as with the field.
        int early = atField.Value - oPos;
        var fact = early >= EarlyMetres
            ? new StatFact("sta.early", V(("m", left), ("place", outAt[entry]!.Value.Place), ("field", fieldLeft)),
                StatTone.Bad, $"Ran out {left} m from the line, while {Ord(outAt[entry]!.Value.Place)}. The field lasted to {fieldLeft} m.")
            : -early >= EarlyMetres
                ? new StatFact("sta.late", V(("m", left), ("field", fieldLeft)),
                    StatTone.Good, $"Lasted to {left} m from the line. The field ran out at {fieldLeft} m.")
                : new StatFact("sta.with-field", V(("m", left)), StatTone.Plain,
                    $"Ran out {left} m from the line, about when the field did.");
        return new StaminaRead(outAt[entry], atField, early, fact);
    }
    // The final straight on a course that has one, else the last LastMetres
    // metres.
    private static (bool Straight, Func<RacerFrame, bool> Test) Last(RaceResult race)
    {
        // An empty segment list gives -1 and falls through to the metre-based stretch.
        int last = race.Course.Segments.Length - 1;
        if (last >= 0 && race.Course.Segments[last].Kind == SegmentKind.Final)
            return (true, f => f.Segment == last);
        // On a course shorter than LastMetres the start point clamps to 0, so the whole race
        // counts.
        var from = Fix.FromInt(Math.Max(0, race.Course.Length - LastMetres));
        return (false, f => f.Pos >= from);
    }

    private static StatFact SpeedFact(RaceResult race, int entry, StaminaRead stamina)
    {
        // Ranks every racer's top speed inside the closing stretch and notes whether this racer
        // was already exhausted when it entered that stretch.
        var (straight, inLast) = Last(race);
        var courseLen = Fix.FromInt(race.Course.Length);
        var top = new Fix[race.Racers.Length];
        var hit = -1;
        foreach (var frame in race.Frames)
            for (int i = 0; i < top.Length; i++)
            {
                var f = frame.Racers[i];
                // Frames at or past the finish are skipped so speed after crossing the line does
                // not count.
                if (!inLast(f) || f.Pos >= courseLen) continue;
                if (f.Speed > top[i]) top[i] = f.Speed;
                // Hit is the first tick at which this racer is inside the stretch and still short
                // of the line.
                if (i == entry && hit < 0) hit = frame.Tick;
            }
        int rank = 1 + top.Count(t => t > top[entry]);
        int n = top.Length;
        // Marks the racer as empty when its first exhaustion came at or before that entry tick.
        bool out_ = stamina.Out is var (_, _, outTick) && hit >= 0 && outTick <= hit;
        string key = (straight ? "spd.final" : "spd.last") + (out_ ? "-empty" : "");
        // The tone bands follow field size: with 9 racers, places 1 to 3 are good, 4 to 6 plain
        // and 7 to 9 bad.
        var tone = rank <= 3 ? StatTone.Good : rank > n * 2 / 3 ? StatTone.Bad : StatTone.Plain;
        string where = straight ? "on the final straight" : $"over the last {LastMetres} m";
        return new StatFact(key, V(("rank", rank), ("n", n)), tone,
            $"Top speed {where}: {Ord(rank)} of {n}{(out_ ? ", out of stamina by then" : "")}.");
    }

    private static StatFact PowerFact(RaceResult race, int entry)
    {
        // Place is read from the same capped frame as the gate mark. Boxed events count only when
        // their source is one of the two listed kinds.
        var at = race.Frames[Math.Min(200, race.Frames.Count - 1)].Racers[entry];
        int rank = at.Rank + 1;
        int boxed = race.Events.Count(e => e.Kind == RaceEventKind.Box && e.Racer == entry
            && e.Source is "box:wait" or "box:wide");
        return boxed > 0
            ? new StatFact("pow.boxed", V(("place", rank), ("n", boxed)), StatTone.Bad,
                $"{Ord(rank)} ten seconds after the gate. Boxed in late in the race.")
            : new StatFact("pow.start", V(("place", rank)),
                rank <= 3 ? StatTone.Good : StatTone.Plain,
                $"{Ord(rank)} ten seconds after the gate.");
    }
    // The last final-straight duel this racer was in, and whether it won it.
    private static (int Rival, bool Won)? Duel(RaceResult race, int entry)
    {
        // Only final-line duels count, and LastOrDefault keeps the latest one this racer was on
        // either side of.
        var e = race.Events.LastOrDefault(e => e.Kind == RaceEventKind.Duel
            && e.Source == "duel:final" && (e.Racer == entry || e.Target == entry));
        if (e is null) return null;
        int rival = e.Racer == entry ? e.Target : e.Racer;
        if (rival < 0 || rival >= race.Racers.Length) return null;
        // Won means a better, that is lower, final place than the rival.
        return (rival, RaceRecap.PlaceOf(race, entry) < RaceRecap.PlaceOf(race, rival));
    }

    private static StatFact GutsFact(RaceResult race, int entry)
    {
        // A final duel takes precedence. Otherwise the racer's place on first reaching the closing
        // stretch is compared with its final place.
        if (Duel(race, entry) is var (rival, won))
        {
            var who = race.Racers[rival].Species.Name;
            return won
                ? new StatFact("gut.duel-won", V(("rival", rival)), StatTone.Good, $"Won a duel at the line against {who}.")
                : new StatFact("gut.duel-lost", V(("rival", rival)), StatTone.Bad, $"Lost a duel at the line to {who}.");
        }
        var (straight, inLast) = Last(race);
        var atLast = race.Frames.FirstOrDefault(f => inLast(f.Racers[entry]));
        // A racer never seen inside the stretch starts from its final place, so it reads as kept.
        int fromPlace = atLast is null ? RaceRecap.PlaceOf(race, entry) : atLast.Racers[entry].Rank + 1;
        int toPlace = RaceRecap.PlaceOf(race, entry);
        string where = straight ? "the final straight" : $"the last {LastMetres} m";
        if (fromPlace == toPlace)
            return new StatFact(straight ? "gut.final-kept" : "gut.last-kept", V(("place", toPlace)), StatTone.Plain, $"Kept {Ord(toPlace)} down {where}.");
        // Gaining any place is good, losing two or more is bad, and losing one is plain.
        var tone = toPlace < fromPlace ? StatTone.Good : toPlace - fromPlace >= 2 ? StatTone.Bad : StatTone.Plain;
        return new StatFact(straight ? "gut.final" : "gut.last", V(("from", fromPlace), ("to", toPlace)), tone, $"{(straight ? "Final straight" : $"Last {LastMetres} m")}: {Ord(fromPlace)} to {Ord(toPlace)}.");
    }

    // How many of its moves were ready at the gate, and whether it got
    // fired up during the race.
    private static (int Ready, int Total, bool FiredUp) Focus(RaceResult race, int entry)
    {
        var ready = race.Racers[entry].MoveReady;
        bool firedUp = race.Events.Any(e => e.Racer == entry && RaceEventReading.IsFiredUp(e));
        // With no move-ready array the read is 0 of 0, which FocusFact treats as having no moves.
        return (ready is null ? 0 : ready.Count(x => x), ready?.Length ?? 0, firedUp);
    }

    private static StatFact FocusFact(RaceResult race, int entry)
    {
        var (ready, total, firedUp) = Focus(race, entry);
        if (total == 0)
            return firedUp
                ? new StatFact("foc.fired", V(), StatTone.Bad, "Got fired up in the race.")
                : new StatFact("foc.calm", V(), StatTone.Good, "Stayed calm all race.");
        bool all = ready == total;
        string key = (all ? "foc.ready" : "foc.some") + (firedUp ? "-fired" : "-calm");
        // Being fired up sets a bad tone even when every move was ready.
        var tone = firedUp ? StatTone.Bad : all ? StatTone.Good : StatTone.Plain;
        string what = all ? $"All {total} moves ready" : $"{ready} of {total} moves ready";
        return new StatFact(key, V(("ready", ready), ("n", total)), tone,
            what + (firedUp ? ", but it got fired up." : ". Stayed calm all race."));
    }

    /// <summary>
    /// Checks causes in a fixed order and returns the first that applies. Stamina comes before
    /// fired-up, then moves, then a lost final duel, then being boxed in. When none applies, it
    /// compares total stats with the winner's.
    /// </summary>
    private static StatVerdict HeldBack(
        RaceResult race, int entry, int place, StatRow[] rows, StaminaRead stamina)
    {
        if (place == 1)
            return new StatVerdict("won", -1, V(), "Nothing held it back. It won!");
        // This needs both a field read and this racer's own exhaustion, so a lone exhausted racer
        // never lands here.
        if (stamina.Out is not null && stamina.Field is not null && stamina.Early >= EarlyMetres)
            return new StatVerdict("stamina", 1, V(("m", stamina.Early)), $"It ran out {stamina.Early} m before the field did.");
        if (Focus(race, entry) is var (ready, total, firedUp) && firedUp)
            return new StatVerdict("fired-up", 4, V(), "It got fired up and burned stamina early.");
        // Half its moves or fewer ready at the gate.
        if (total >= 2 && ready * 2 <= total)
            return new StatVerdict("moves", 4, V(("ready", ready), ("n", total)), $"Only {ready} of {total} moves were ready at the gate.");
        if (Duel(race, entry) is var (rival, won) && !won)
            return new StatVerdict("duel", 3, V(("rival", rival)), $"It lost a duel at the line to {race.Racers[rival].Species.Name}.");
        // Reuses the power row's fact rather than counting box events again.
        if (rows[(int)Core.Stat.Power].Fact.Key == "pow.boxed")
            return new StatVerdict("boxed", 2, V(), "It got boxed in late in the race.");
        // Totals are compared against Placings[0]. An equal or higher own total gives the luck
        // verdict.
        int sum = Total(race, entry), top = Total(race, race.Placings[0]);
        return top > sum
            ? new StatVerdict("field", -1, V(("more", top - sum)), $"No one stat held it back. The winner had {top - sum} more stat points in all.")
            : new StatVerdict("luck", -1, V(), "No one stat held it back. It had the stats to win: races have some luck in them.");
    }

    /// <summary>
    /// Plain sum of the five stats of racer i.
    /// </summary>
    private static int Total(RaceResult race, int i)
    {
        var s = race.Racers[i].Entry.Stats;
        return s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;
    }
}
