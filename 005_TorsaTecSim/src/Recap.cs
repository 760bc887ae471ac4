using System.Collections.Concurrent;

namespace TorsaTec.Sim;

public sealed record Recap(
    int Entry, int Place,
    IReadOnlyList<RecapMoment> Top, IReadOnlyList<RecapMoment> Replayed,
    int Candidates, RecapNote? Weakness, RecapNote? Tip,
    int Replays, double Ms);

/// <summary>
/// What one racer can do about one race (v7.19). A re-run holds the chance the first run drew, so
/// the same racer in the same conditions either slips at a stone or it does not: what a moment
/// changed anywhere else is what hold takes, reported on the line rather than hidden.
/// </summary>
public static class RaceRecap
{
    /// <summary>How many hypothetical re-runs one racer's recap may cost.</summary>
    public const int MaxReplays = 12;

    /// <summary>How many replayed moments the recap's top list keeps.</summary>
    public const int TopCount = 4;

    /// <summary>The finished recap of one racer's race.</summary>
    public static Recap For(ContentPack pack, RaceResult result, int entry,
        int maxReplays = MaxReplays, bool parallel = false) => ForInTicks(pack, result, entry, maxReplays, parallel).Last();

    /// <summary>v7.71 — Same recap as <see cref="For"/>, emitting a yielded null between ticks of the
    /// underlying pass, ending on the assembled recap. A host times the stretch between ticks and
    /// pauses between them; paced, the recap cannot be told apart from, and is byte-identical to,
    /// the one it finishes with.</summary>
    public static IEnumerable<Recap?> ForInTicks(ContentPack pack, RaceResult result, int entry,
        int maxReplays = MaxReplays, bool parallel = false)
    {
        if (entry < 0 || entry >= result.Racers.Length) throw new ArgumentOutOfRangeException(nameof(entry));
        var clock = System.Diagnostics.Stopwatch.StartNew();

        // Every roll that fired, in the seeded pass itself.
        var seen = new List<RaceMoment>();
        RaceResult? race = null;
        foreach (var tick in RaceSimulator.RunInTicks(pack, result.Setup, null, seen))
        {
            if (tick is null) { yield return null; continue; }
            race = tick;
        }
        // The seeded re-run must hash the same as the result passed in, or every counterfactual
        // place below would be measured against a different race.
        if (race!.Hash() != result.Hash())
            throw new ArgumentException("The result isn't the race its setup runs with this content.", nameof(result));
        int place = PlaceOf(race, entry);
        // Frames are taken at 20 per time unit, so a finish time of 3.27 gives tick 65 + 1 = 66;
        // the extra tick keeps a moment on the finishing frame itself in the racer's list.
        int finish = (race.FinishTimes[entry] * RaceSimulator.TicksPerSecond).Floor + 1;
        var mine = seen.Where(m => m.Key.Entry == entry && m.Tick <= finish && Counts(pack, m)).ToList();
        var picked = Pick(mine, maxReplays);
        // Picks are re-sorted into race order so replayed and its places read by tick, whatever
        // turn order Pick used.
        picked = picked.OrderBy(m => m.Tick).ThenBy(m => m.Key.Kind).ThenBy(m => m.Key.Occurrence).ToList();

        // Each pick's counterfactual re-run shares nothing after it is taken out, so maxReplays of
        // them fan out by index (v7.15): the places line up with the picks however they ran.
        var places = new int[picked.Count];
        if (parallel)
            Parallel.For(0, picked.Count, i => places[i] = PlaceOf(Without(pack, result.Setup, picked[i].Key), entry));
        else for (int i = 0; i < picked.Count; i++)
            foreach (var tick in RaceSimulator.RunInTicks(pack, result.Setup, [picked[i].Key]))
            {
                if (tick is null) { yield return null; continue; }
                // Every streamed result overwrites the slot, so the place left is the one from the
                // final tick.
                places[i] = PlaceOf(tick, entry);
            }

        // Delta is the counterfactual place minus the real one: finishing 5th without a moment
        // that left the racer 3rd gives +2, meaning the moment gained two places and should be
        // kept.
        var replayed = picked.Select((m, i) => Describe(pack, race, entry, m, places[i] - place, place)).ToList();
        // Only moments the racer can act on count as gains; taking out a hit, stumble, bump or
        // firing-up that somehow helped does not make the list, though its losses still do.
        var top = replayed.Where(x => x.Delta < 0 || (x.Delta > 0 && !DoneToIt(x.Key.Kind)))
            .OrderByDescending(x => Math.Abs(x.Delta)).ThenBy(x => x.Tick).Take(TopCount).ToList();
        RecapNote? weakness = Weakness(race, entry, place, replayed);
        yield return new Recap(entry, place, top, replayed, mine.Count, weakness, Tip(weakness, replayed),
            picked.Count + 1, clock.Elapsed.TotalMilliseconds);
    }

    /// Runs the race with one moment taken out; its setup and the world but for that.
    public static RaceResult Without(ContentPack pack, RaceResult result, RecapMoment m)
        => Without(pack, result.Setup, m.Key);

    /// v7.69 — Same pass as <see cref="Without"/>, streamed in ticks.
    public static IEnumerable<RaceResult?> WithoutInTicks(ContentPack pack, RaceResult result, RecapMoment m)
        => RaceSimulator.RunInTicks(pack, result.Setup, [m.Key]);

    private static RaceResult Without(ContentPack pack, RaceSetup setup, MomentKey key)
        => RaceSimulator.Run(pack, setup, [key]);

    /// What happened to the racer rather than what it did; a gain from taking one of these out
    /// does not make the top list.
    private static bool DoneToIt(MomentKind k) =>
        k is MomentKind.FiredUp or MomentKind.Stumble or MomentKind.Hit or MomentKind.Bump;

    /// Where a racer put, 1-based.
    public static int PlaceOf(RaceResult r, int entry) => Array.IndexOf(r.Placings, entry) + 1;

    /// A move counts unless its family is the default one; everything else counts.
    private static bool Counts(ContentPack pack, RaceMoment m) =>
        m.Key.Kind != MomentKind.Move
        || pack.Moves.FirstOrDefault(x => "move:" + x.Key == m.Source)?.Family != default(MoveFamily);

    /// One per kind, in turn, until enough; hard bumps and the latest bumps first, the rest by tick.
    private static List<RaceMoment> Pick(List<RaceMoment> mine, int max)
    {
        // One queue per kind in enum order; a round takes the head of each in turn, so no single
        // kind can fill the budget while another has moments waiting.
        var queues = Enum.GetValues<MomentKind>()
            .Select(k =>
            {
                var byKind = mine.Where(m => m.Key.Kind == k);
                // Among bumps, hard ones come first and then the latest, because a late bump has
                // the fewest ticks left to recover.
                byKind = k == MomentKind.Bump
                    ? byKind.OrderBy(m => m.Source == "bump:hard" ? 0 : 1).ThenByDescending(m => m.Tick)
                    : byKind.OrderBy(m => m.Tick);
                return new Queue<RaceMoment>(byKind);
            })
            .ToList();
        var picked = new List<RaceMoment>();
        // With max at zero or no countable moments this returns an empty list and no replay is
        // run.
        while (picked.Count < max && queues.Any(q => q.Count > 0))
        {
            foreach (var q in queues)
                if (picked.Count < max && q.Count > 0) picked.Add(q.Dequeue());
        }
        return picked;
    }

    private static RecapMoment Describe(ContentPack pack, RaceResult race, int entry, RaceMoment m,
        int delta, int place)
    {
        // The tick is clamped to the last frame because a moment on the finishing tick can lie
        // past the recorded frames.
        var frame = race.Frames[Math.Min(m.Tick, race.Frames.Count - 1)];
        var mine = frame.Racers[entry];
        var info = race.Racers[entry];
        string where = Where(race, m.Tick, mine);
        int focus = info.Entry.Stats.Focus;
        // The key is everything after the first colon, so "move:spikes" gives "spikes"; a source
        // with no colon gives an empty key.
        string key = m.Source.Contains(':') ? m.Source[(m.Source.IndexOf(':') + 1)..] : "";
        // An out-of-range By, such as a negative index for no rival, falls back to the generic
        // wording.
        string by = m.By >= 0 && m.By < race.Racers.Length ? race.Racers[m.By].Species.Name : "a rival";

        // Taking it out is worth reporting in both directions: cost shows what this moment bought,
        // gain is that it was never any use to us (or taught us to do without it). v7.20: which way
        // counts; keep when losing it costs places, drop when it gained them, "" while level.
        string dir = delta > 0 ? "keep" : delta < 0 ? "drop" : "";

        string showing = WhereText(where);   // "at the start", "on the final straight" — used mid-sentence
        string source = m.Source; int cost = 0;
        string name = "", how, sentence;
        string? refersTo = null;              // v7.22: the other way out of this opening, when there was one
        string? holding = null;               // what would fix it: a move, item or skill, a stat, an item to hold
        string helps = "";                    // keep, drop, train or hold; "" when there is nothing to fix
        switch (m.Key.Kind)
        {
            case MomentKind.Move:
                name = pack.Moves.FirstOrDefault(x => x.Key == key)?.Name ?? key;
                how = info.Entry.Equipped != null ? "equipped" : "picked";
                helps = dir; holding = "move:" + key;
                sentence = $"{name} {showing}";
                break;
            case MomentKind.Signature:
                name = (pack.Signatures.Concat(pack.TypeSignatures).FirstOrDefault(x => x.Key == key))?.Name ?? key;
                how = "signature";
                sentence = $"{name} {showing}";
                break;
            case MomentKind.Item:
                name = pack.Items.FirstOrDefault(x => x.Key == key)?.Name ?? key;
                how = "held";
                helps = dir; holding = "item:" + key;
                sentence = $"{name} {showing}";
                break;
            case MomentKind.Skill:
                name = pack.Skills.TryGetValue(key, out var sk) ? sk.Name : key;
                how = info.Entry.Skills != null ? "earned" : "kit";
                helps = dir; holding = "skill:" + key;
                sentence = $"{name} {showing}";
                break;
            case MomentKind.FiredUp:
                source = "fired-up"; cost = focus; how = "stat:focus";
                if (delta < 0) { holding = "stat:focus"; refersTo = "item:mental-herb"; helps = "train"; }
                sentence = $"Fired up {showing}";
                break;
            // The when-guarded Stumble cases must stay ahead of the bare Stumble case, or spikes
            // and signature trips would read as ordinary stumbles.
            case MomentKind.Stumble when m.Source == "move:spikes":
                source = "hit:move:spikes";
                name = pack.Moves.FirstOrDefault(x => x.Key == "spikes")?.Name ?? "Spikes";
                how = "rival";
                if (delta < 0) { holding = "item:heavy-duty-boots"; helps = "hold"; }
                sentence = $"Tripped on {by}'s {name} {showing}";
                break;
            case MomentKind.Stumble when m.Source == "stumble:signature":
                how = "signature";
                sentence = $"Tripped {showing}";
                break;
            case MomentKind.Stumble:
                cost = focus; how = "stat:focus";
                if (delta < 0) { refersTo = m.Source == "stumble:puzzle" ? "item:wise-glasses" : null; helps = "train"; holding = "stat:focus"; }
                sentence = m.Source switch
                {
                    "stumble:ice" => $"Slipped on the ice {showing}",
                    "stumble:mud" => $"Stuck in the mud {showing}",
                    "stumble:puzzle" => $"Stumped by the puzzle {showing}",
                    _ => $"Stumbled {showing}",
                };
                break;
            case MomentKind.Hit:
                source = "hit:" + m.Source; how = "rival";
                MoveInfo? hit = m.Source.StartsWith("move:") ? pack.Moves.FirstOrDefault(x => x.Key == key) : null;
                name = hit?.Name
                    ?? (m.Source.StartsWith("signature:") ? pack.Signatures.Concat(pack.TypeSignatures).FirstOrDefault(x => x.Key == key)?.Name : null)
                    ?? (m.Source.StartsWith("skill:") && pack.Skills.TryGetValue(key, out var hsk) ? hsk.Name : key);
                // What dodging it would have taken, by what it is.
                if (delta < 0 && hit is not null)
                {
                    holding = hit.Family switch
                    {
                        MoveFamily.HazardLay => "item:heavy-duty-boots",
                        MoveFamily.Slow => "item:clear-amulet",
                        MoveFamily.Status => "item:lum-berry",
                        _ => "item:bright-powder",
                    };
                    helps = "hold";
                }
                sentence = $"{by}'s {name} {showing}";
                break;
            default:
                how = "rival";
                sentence = $"{(m.Source == "bump:hard" ? "Bumped hard" : "Bumped")} by {by} {showing}";
                break;
        }
        // Helps is cleared whenever there is nothing to hold, so a move, item or skill that ends
        // level with delta 0 carries neither a verb nor a target.
        if (holding is null) helps = "";
        // The window opens 60 ticks before the moment, clamped at tick 0.
        return new RecapMoment(m.Key, m.Tick, Math.Max(0, m.Tick - 60), source, name, where,
            mine.Rank + 1, m.By, how, cost, holding, refersTo, helps, place + delta, delta, sentence);
    }

    private static string Where(RaceResult race, int tick, RacerFrame me)
    {
        // The first 60 ticks count as the start wherever the racer stands; after that the final
        // segment wins over the thirds of the course length.
        if (tick <= 60) return "start";
        if (race.Course.Segments[me.Segment].Kind == SegmentKind.Final) return "final-straight";
        Fix left = Fix.FromInt(race.Course.Length);
        return me.Pos * 3 < left ? "early" : me.Pos * 3 < left * 2 ? "mid" : "late";
    }
    /// The `where` vocabulary in a sentence: "at the start", "mid race" and so on.
    private static string WhereText(string where) => where switch
    {
        "start" => "at the start",
        "early" => "early",
        "mid" => "mid race",
        "late" => "in the late race",
        _ => "on the final straight",
    };

    /// One verdict for the whole run: ran out of stamina early, the moment that cost most, or
    /// faded on the final straight, in that order; null when the run had nothing to say.
    private static RecapNote? Weakness(RaceResult race, int entry, int place, List<RecapMoment> replayed)
    {
        if (RanOutEarly(race, entry) is { } back)
            return new RecapNote("out-of-stamina", back,
                "stat:stamina", $"Ran out of stamina {back} m early");
        // The costliest loss is chosen first, and ties go to the earliest; Tip repeats this exact
        // ordering, so the two must be kept in step.
        if (replayed.Where(x => x.Delta < 0).OrderBy(x => x.Delta).ThenBy(x => x.Tick).FirstOrDefault() is { } moment)
            return new RecapNote("moment", moment.Delta, moment.Helps,
                $"{moment.Text} cost {-moment.Delta} place{(moment.Delta == -1 ? "" : "s")}");
        int final = race.Course.Segments.Length - 1;
        // A fade is measured from the first frame on the final straight, and only a drop of two or
        // more places counts, so the message is always plural.
        if (race.Frames.FirstOrDefault(f => f.Racers[entry].Segment == final
                 && race.Course.Segments[final].Kind == SegmentKind.Final) is { } onTheStraight
            && place - (onTheStraight.Racers[entry].Rank + 1) >= 2)
        {
            int lost = place - (onTheStraight.Racers[entry].Rank + 1);
            return new RecapNote("faded-late", lost, "stat:guts", $"Lost {lost} places on the final straight");
        }
        return null;
    }

    /// How far short of the median racer's point of exhaustion this racer ran out of stamina, when
    /// that is 100 or more (null otherwise).
    public static int? RanOutEarly(RaceResult race, int entry)
    {
        // One pass: the first exhaustion the log witnessed per racer, whose frame is its pos.
        var bonks = new int?[race.Racers.Length];
        foreach (var e in race.Events)
            if (e.Kind == RaceEventKind.Exhausted && e.Racer >= 0 && bonks[e.Racer] is null)
                bonks[e.Racer] = race.Frames[Math.Min(e.Tick, race.Frames.Count - 1)].Racers[e.Racer].Pos.Floor;
        var others = bonks.Where(x => x is not null).Select(x => x!.Value).OrderBy(x => x).ToList();
        // The median includes this racer's own exhaustion point. With others at 400, 600 and 900
        // and this one at 400, the median is 600, giving 200 m early; a gap under 100 gives null,
        // as does a racer that never ran out.
        return bonks[entry] is not { } mine ? null : others.Count > 0 && others[others.Count / 2] - mine >= 100
            ? others[others.Count / 2] - mine : null;
    }

    /// What, doing any one thing differently, would have fixed it: losing what cost most is what it
    /// says; otherwise the verdict's own answer, then a free keep of the most it gained.
    private static RecapNote? Tip(RecapNote? weakness, List<RecapMoment> replayed)
    {
        if (weakness?.Helps is { } helps)
        {
            // The costliest moment is picked again with the ordering Weakness uses, so the tip
            // names the same moment; First is safe because a "moment" verdict only exists when a
            // loss exists.
            var moment = weakness.Key == "moment"
                ? replayed.Where(x => x.Delta < 0).OrderBy(x => x.Delta).ThenBy(x => x.Tick).First()
                : null;
            // v7.24: the move takes its verb from what taking it out would have given — keep when
            // losing it cost, drop when it gained; otherwise train for a stat, hold for anything else.
            string verb = moment?.HelpsVerb is { } v ? v : helps.StartsWith("stat:") ? "train" : "hold";
            // Keep or drop names the moment itself; other verbs turn the helps key into words.
            string answer = verb is "keep" or "drop" && moment is not null ? moment.Name : Words(helps);
            return new RecapNote(verb + ":" + helps, 0, helps, $"{Cap(verb)} {answer}");
        }
        // With no verdict to answer, the tip falls back to keeping the moment that gained the most
        // places.
        var best = replayed.Where(x => x.Delta > 0 && x.HelpsVerb == "keep").OrderByDescending(x => x.Delta).ThenBy(x => x.Tick).FirstOrDefault();
        return best is null ? null : new RecapNote("keep:" + best.Helps, best.Delta, best.Helps, $"Keep {best.Name}");
    }
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    /// "stat:focus" reads as "Focus"; "item:clear-amulet" as "clear amulet".
    private static string Words(string key)
    {
        // Everything up to and including the first colon is removed, and a key without a colon is
        // used whole.
        string v = key[(key.IndexOf(':') + 1)..].Replace('-', ' ');
        return key.StartsWith("stat:") ? Cap(v) : v;
    }
}
