namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>One skill's measured effect, gathered over many paired runs.</summary>
public sealed record SkillEffectWorth(EffectWay Way, int Runs, int FiredRuns, int Firings, double Each, double Hit,
    int ShortRuns, double Left)
{
    /// <summary>Mean firings per run.</summary>
    public double PerRace => Runs == 0 ? 0 : (double)Firings / Runs;

    /// <summary>Expected seconds the skill is worth per race.</summary>
    public double Seconds => PerRace * Each;

    /// <summary>This skill across runs, with its effect each time it fired.</summary>
    public static SkillEffectWorth Of(SkillInfo s, IReadOnlyCollection<SkillEffectRun> runs)
    {
        // Only runs where the skill fired feed the per-firing worth and hit count, so a skill that
        // rarely fires is not averaged down by its idle runs.
        var fired = runs.Where(r => r.Fired > 0).ToArray();
        return new(SkillEffect.WayOf(s), runs.Count, fired.Length, runs.Sum(r => r.Fired),
            fired.Length == 0 ? 0 : Median(fired.Select(r => r.Each)),
            fired.Length == 0 ? 0 : fired.Average(r => r.Hit),
            runs.Count(r => r.Short),
            Median(runs.Where(r => r.Left != null).Select(r => r.Left!.Value)));
    }

    public static double Median(IEnumerable<double> xs)
    {
        // Sorts a copy; for an even count the two middle values are averaged, so {1, 2, 4, 9}
        // gives 3.
        var v = xs.OrderBy(x => x).ToArray();
        if (v.Length == 0) return 0;
        return v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2.0;
    }
}

/// <summary>
/// Reads a skill's effect off two runs of the same race: the run as it was, and the run
/// with the skill held back. What differs between the two is put down to the skill.
/// </summary>
public static class SkillEffect
{
    const int Tps = 20;
    const double SpeedCap = 1.12;

    /// <summary>
    /// Share of a passive's speed counted while a late-pacing race is still in the first
    /// two thirds of its course.
    /// </summary>
    const double EarlyScale = 0.6;

    /// <summary>
    /// Slowing rivals outranks everything; a passive with speed splits by weather, then by a
    /// non-empty When; otherwise speed makes it Own and no speed leaves Feet.
    /// </summary>
    public static EffectWay WayOf(SkillInfo s) => s.Slow > 0 ? EffectWay.Rivals : s.Passive && s.Speed != 0
        ? s.Weather != null ? EffectWay.Weather : s.When != "" ? EffectWay.LateRace : EffectWay.AllRace
        : s.Speed != 0 ? EffectWay.Own : EffectWay.Feet;

    /// <summary>The ticks at which the skill activated for <paramref name="entry"/>.</summary>
    public static IReadOnlyList<int> Firings(RaceResult race, string key, int entry = 0)
    {
        // Events name their source with this prefix, so the key alone would never match.
        string source = "skill:" + key;
        return race.Events.Where(e => e.Racer == entry && e.Kind == RaceEventKind.Skill && e.Source == source)
            .Select(e => e.Tick).ToArray();
    }

    /// <summary>
    /// What one skill did in one pair of runs: how often it fired, the seconds it was
    /// worth, how many rivals it hit, and how long the held-back run had left when it
    /// ran dry.
    /// </summary>
    public static SkillEffectRun In(ContentPack pack, string key, RaceResult with, RaceResult without, int entry = 0)
    {
        var s = pack.Skills[key];
        var firings = Firings(with, s.Key, entry);
        var empty = Empty(without, entry);
        double? at = empty?.Seconds;
        // A skill that never fired is worth nothing, but the dry time of the held-back run is
        // still reported.
        if (firings.Count == 0) return new(0, 0, 0, at);
        // Only the first firing is priced; later firings count toward the firing total alone.
        int tick = firings[0];
        switch (WayOf(s))
        {
            // The mean time the rivals it hit lost to it.
            case EffectWay.Rivals:
                var rivals = Effects(with, s.Key, entry, tick).Where(e => e.Racer != entry).ToArray();
                double vs = rivals.Length == 0 ? 0
                    : Math.Max(0, rivals.Average(h => Lost(with, without, h.Racer, h.End)));
                return new(firings.Count, vs, rivals.Length, at);
            // A passive is worth its speed share over the rest of the run.
            case EffectWay.Weather:
            case EffectWay.AllRace:
            case EffectWay.LateRace:
                return new(firings.Count, PassiveSeconds(s, without, entry, tick), 0, at);
            // The time the runner gained, plus the stamina its drain changed, priced at
            // the held-back run's dry speed.
            case EffectWay.Own:
                // With no own effect found, the window falls back to the skill's duration in
                // ticks, at least one tick.
                int end = Effects(with, s.Key, entry, tick).FirstOrDefault(e => e.Racer == entry)?.End
                    ?? tick + Math.Max(1, s.Seconds * Tps);
                // Lost is positive when the with-run is slower, so the sign is flipped to make
                // gained time positive.
                double own = -Lost(with, without, entry, end);
                // A drain above 100 spends extra stamina and lowers the worth; below 100 it saves
                // some. Priced only when the held-back run went dry.
                if (s.Drain != 100 && empty is { } e) own += e.Worth(-Used(without, entry, tick, end) * (s.Drain - 100) / 100.0);
                return new(firings.Count, own, 0, at);
            default:
                // Worth the stamina given back: the heal, less an upgrade's heal the
                // held-back run already had, plus the drain saved. A run that never ran
                // dry banks nothing.
                if (empty is not { } se) return new(firings.Count, 0, 0, null);
                double giveback = 0;
                // A passive's window runs until the run goes dry.
                bool passive = s.Passive;
                // Clamped below to the dry tick, so stamina drained after going dry is never
                // credited as saved.
                int ev = passive ? se.Tick : tick + Math.Max(1, s.Seconds * Tps);
                // Heals count two thirds in a late-pacing race, and never past a full bank.
                if (s.Heal > 0) giveback = Math.Min(s.Heal * (without.Setup.EffectiveRules.LatePacing ? 0.6666666666666666 : 1),
                    100 - At(without, tick, entry).StaminaPercent);
                // Where the skill upgrades another that fired in the held-back run, that
                // skill's heal was had anyway.
                var upgrade = s.Upgrades;
                if (upgrade != null && pack.Skills.TryGetValue(upgrade, out var up) && up.Heal > 0
                    && Firings(without, upgrade, entry).Count > 0)
                    giveback -= Math.Min(up.Heal * (without.Setup.EffectiveRules.LatePacing ? 0.6666666666666666 : 1), giveback);
                if (s.Drain != 100)
                {
                    // The stamina used while the skill was active, scaled by its drain.
                    giveback += Used(without, entry, tick, Math.Min(ev, se.Tick)) * (100 - s.Drain) / 100.0;
                }
                return new(firings.Count, se.Worth(giveback), 0, at);
        }
    }

    /// <summary>
    /// When the run first went dry: its drain rate just before, its speed before and
    /// after, and the seconds it still had to run.
    /// </summary>
    public static StaminaEmpty? Empty(RaceResult race, int entry = 0)
    {
        var e = race.Events.FirstOrDefault(e => e.Racer == entry && e.Kind == RaceEventKind.Exhausted);
        if (e == null) return null;
        int at = e.Tick, finish = FinishTick(race, entry);
        // Looks back up to 100 ticks, five seconds, clamped to the first recorded frame.
        int back = Math.Max(race.Frames[0].Tick, at - 100);
        double spent = At(race, back, entry).StaminaPercent - At(race, at, entry).StaminaPercent;
        // Drain rate in stamina percent per second; zero when going dry on the first frame.
        double dry = at > back ? spent / ((at - back) / (double)Tps) : 0;
        double prior = MeanSpeed(race, entry, at - Tps, at);
        // The speed held after going dry, read over the next window; too short a
        // window falls back to a share of the speed before.
        int spend = Math.Min(finish, at + 60);
        // Needs at least ten ticks of window after skipping a second of slowdown; otherwise
        // assumes 80% of the prior speed.
        double after = spend - (at + Tps) >= 10
            ? MeanSpeed(race, entry, at + Tps, spend) : prior * 0.8;
        return new(at, dry, prior, after, Math.Max(0, (finish - at) / (double)Tps));
    }

    /// <summary>Effects this skill handed out from <paramref name="entry"/> that started within two ticks after <paramref name="t"/>.</summary>
    static IEnumerable<RaceEffect> Effects(RaceResult race, string key, int entry, int t) =>
        (race.Effects ?? []).Where(e => e.Source == "skill:" + key && e.By == entry
            && e.Start >= t && e.Start <= t + 2);

    /// <summary>
    /// Seconds <paramref name="i"/> lost: the finish gap once either run has finished by
    /// <paramref name="tick"/>, else the position gap at its speed in the held-back run.
    /// </summary>
    static double Lost(RaceResult with, RaceResult without, int i, int tick)
    {
        // Once either racer has finished, positions no longer compare, so the finish gap is used.
        if (tick >= FinishTick(with, i) || tick >= FinishTick(without, i))
            return with.FinishTimes[i].ToDouble() - without.FinishTimes[i].ToDouble();
        var prior = At(without, tick, i);
        // The position gap is turned into seconds at the held-back speed, with speed floored at 1
        // to avoid dividing by zero.
        return (prior.Pos - At(with, tick, i).Pos).ToDouble() / Math.Max(1, prior.Speed.ToDouble());
    }

    /// <summary>Stamina <paramref name="entry"/> held at <paramref name="a"/> that it does not at <paramref name="b"/>.</summary>
    static double Used(RaceResult race, int entry, int a, int b) =>
        Math.Max(0, At(race, a, entry).StaminaPercent - At(race, Math.Max(a, b), entry).StaminaPercent);

    /// <summary>
    /// The seconds a passive's speed gain is worth from <paramref name="from"/> to the
    /// run's finish, counting only ticks in its weather. In a late-pacing race, ticks in
    /// the first two thirds of the course count at <see cref="EarlyScale"/>.
    /// </summary>
    static double PassiveSeconds(SkillInfo s, RaceResult race, int entry, int from)
    {
        // A 20% skill is capped at a 12% gain, so add is 0.12.
        double add = Math.Min(1 + s.Speed / 100.0, SpeedCap) - 1;
        double total = race.Course.Segments.Sum(g => g.Length), earned = 0;
        bool late = race.Setup.EffectiveRules.LatePacing;
        int end = FinishTick(race, entry);
        for (int t = from; t < end; t++)
        {
            var frame = Frame(race, t);
            if (s.Weather != null && !string.Equals(frame.Weather.ToString(), s.Weather, StringComparison.OrdinalIgnoreCase)) continue;
            // Position below two thirds of the summed course length counts as the early part.
            bool conserving = late && frame.Racers[entry].Pos.ToDouble() * 3 < total * 2;
            // Each tick adds its share of a second, so twenty ticks at 0.12 give 0.12 seconds.
            earned += (conserving ? add * EarlyScale : add) / Tps;
        }
        return earned;
    }

    /// <summary>Mean speed over [<paramref name="a"/>, <paramref name="b"/>).</summary>
    static double MeanSpeed(RaceResult race, int entry, int a, int b)
    {
        double total = 0; int n = 0;
        for (int t = Math.Max(a, race.Frames[0].Tick); t < b; t++, n++)
            total += At(race, t, entry).Speed.ToDouble();
        // An empty window reads the single speed at its start instead.
        return n == 0 ? At(race, a, entry).Speed.ToDouble() : total / n;
    }

    /// <summary>The tick of <paramref name="entry"/>'s finish.</summary>
    static int FinishTick(RaceResult race, int entry) =>
        (int)Math.Floor(race.FinishTimes[entry].ToDouble() * Tps);

    /// <summary>The frame at <paramref name="tick"/> - the frames carry their own ticks.</summary>
    static Frame Frame(RaceResult race, int tick)
    {
        var frames = race.Frames;
        // Starts from the likely index and walks, since ticks may skip; out-of-range ticks land on
        // the nearest end frame.
        int i = Math.Clamp(tick - frames[0].Tick, 0, frames.Count - 1);
        while (i > 0 && frames[i].Tick > tick) i--;
        while (i < frames.Count - 1 && frames[i].Tick < tick) i++;
        return frames[i];
    }

    static RacerFrame At(RaceResult race, int tick, int entry) => Frame(race, tick).Racers[entry];
}
