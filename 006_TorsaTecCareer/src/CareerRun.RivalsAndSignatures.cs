using System.Collections.Concurrent;
using TorsaTec.Sim;
using static TorsaTec.Career.CareerShown;
using static TorsaTec.Career.CareerField;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    #region Rivals

    /// <summary>The rival as standing on a given turn: form, level and moves all read the turn's step. Null when there's no rival.</summary>
    public RivalNow RivalOn(int turn)
    {
        var line = Rival;
        return line is null || Content.Scenario.Rival == null ? null : NamedOn(line, RivalStream, 0, turn);
    }

    /// <summary>A scenario's regular, as standing.</summary>
    public RivalNow RegularOn(int slot, int turn)
    {
        var r = Regulars.FirstOrDefault(x => x.Slot == slot);
        return r is null ? null : NamedOn(r.Line, RegularStream + (ulong)slot, r.Pick.Moves, turn);
    }

    private RivalNow NamedOn(RivalLine line, ulong stream, int extra, int turn)
    {
        var rules = Content.Scenario.Rival;
        // Turns below 1 are lifted to 1, so the step, level and move lookups never see turn 0 or a
        // negative turn.
        turn = Math.Max(1, turn);
        var step = rules.StepAt(turn);
        var species = Pack.GetSpecies(line.FormAt(step));

        // Individuals get their own streams: the rival and each named regular alike.
        var rng = Rng.Derive(Start.Seed, stream);
        var traits = Content.Individual.Roll(species, rules.Odds, rng);
        // One in 64. This is drawn after the traits, so moving it ahead of Roll would change every
        // rolled trait.
        var shiny = rng.Next(64) == 0;
        List<RivalMove> moves = [];
        if (!Content.MoveRules.Off && Content.Scenario.Rules.Moves && Pack.Moves.Count > 0)
        {
            var ladder = Content.MoveRules.Levels;
            // Starting moves are tagged with turn 0 so they read as known from the outset.
            moves.AddRange(MoveOrder(species).Take(Content.MoveRules.Start).Select(k => new RivalMove(k, 0)));
            for (var t = 2; t <= turn; t++)
            {
                // Moves unlocked this turn: one for each ladder entry equal to t, plus `extra` on
                // the rules' grow turns. The rival passes 0 and a regular passes its pick's Moves.
                var n = ladder.Count(l => l == t) + (rules.Grows.Contains(t) ? extra : 0);
                if (n == 0) continue;
                // Keys already known are skipped, so a move is never listed twice, and Take(n) may
                // add fewer than n when the species' list runs short.
                foreach (var key in MoveOrder(species).Where(k => !moves.Any(m => m.Key == k)).Take(n)) moves.Add(new RivalMove(key, t));
            }
        }
        return new RivalNow(line, species.Key, rules.LevelAt(turn), step, traits, shiny, moves);
    }

    /// <summary>The rival's stats on a given turn, capped by their share of yours when the rules set one.</summary>
    public StatBlock RivalStats(int turn, RaceTier tier, int? you = null, int scale = 100)
    {
        var rules = Content.Scenario.Rival;
        // The difficulty's OfYou replaces the scenario's only when it has at least one entry.
        var own = Difficulty?.OfYou is { Length: > 0 } o ? rules with { OfYou = o } : rules;
        // Integer share of your total: you 600 at r 85 gives a cap of 510. With no total or no
        // share for the turn there is no cap.
        var most = you is int y && own.OfYouAt(turn) is int r ? y * r / 100 : (int?)null;
        var species = Pack.GetSpecies(Rival.FormAt(rules.StepAt(turn)));
        return NamedStats(species, rules.LeadAt(turn), turn, tier, null, most: most, scale: scale);
    }

    /// <summary>The rival's pace as a percentage: 100, plus Pace for every race you finished ahead of them less every race behind, held within PaceMost.</summary>
    private int PaceNow()
    {
        var rules = Content.Scenario.Rival;
        if (rules.Pace <= 0) return 100;
        var (ahead, behind) = HeadToHead();
        // For example, Pace 5 with 3 races ahead and 1 behind gives 110. With PaceMost 8 it would
        // be held at 108.
        return 100 + Math.Clamp(rules.Pace * (ahead - behind), -rules.PaceMost, rules.PaceMost);
    }

    /// <summary>The rival for a calendar race: a race that sets RivalOfYou pins their total to that share of yours; any other takes the turn's standing at the current pace.</summary>
    public StatBlock RivalStats(CalendarRace race, RaceTier tier, int you)
    {
        // A RivalOfYou of zero or less means the race pins nothing.
        if (race.RivalOfYou <= 0) return RivalStats(race.Turn, tier, you, PaceNow());
        var rival = Content.Scenario.Rival;
        var species = Pack.GetSpecies(Rival.FormAt(rival.StepAt(race.Turn)));
        // The lead is fixed at 100 because `exact` replaces the budget anyway. For example, you
        // 600 at 90 gives 540.
        return NamedStats(species, 100, race.Turn, tier, null, exact: you * race.RivalOfYou / 100);
    }

    /// <summary>A regular's standing the same way the rival's is: their step and lead are <paramref name="turn"/>'s.</summary>
    public StatBlock RegularStats(int slot, int turn, RaceTier tier)
    {
        var rules = Content.Scenario.Rival;
        var line = Regulars.First(x => x.Slot == slot);
        return NamedStats(Pack.GetSpecies(line.Line.FormAt(rules.StepAt(turn))), rules.LeadAt(line.Pick, turn), turn, tier, line.Pick.Lean);
    }

    private StatBlock NamedStats(Species s, int lead, int turn, RaceTier tier, IReadOnlyDictionary<string, int> lean, int? most = null, int? exact = null, int scale = 100)
    {
        var rules = Content.Scenario.Rival;
        var field = Content.Scenario.Field;
        // Each factor is applied and truncated in turn, so the order affects rounding. For
        // example, par 500 at strength 120 gives 600, goal field 100 keeps 600, and lead 95 gives
        // 570.
        var budget = field.ParAt(turn) * tier.Strength / 100 * (Difficulty?.GoalField ?? 100) / 100 * lead / 100;
        // The cap applies before the pace scale, and `exact` then overrides both.
        if (most is int m) budget = Math.Min(budget, m);
        budget = budget * scale / 100;
        if (exact is int e) budget = e;
        var step = rules.StepAt(turn);
        var f = new[] { s.Stats.Speed, s.Stats.Stamina, s.Stats.Power, s.Stats.Guts, s.Stats.Focus };
        // A lean is a percentage per step. A lean of 10 at step 2 multiplies that stat by 120/100.
        if (lean != null) for (var i = 0; i < 5; i++) f[i] = f[i] * (100 + lean.GetValueOrDefault(RivalRules.StatKeys[i]) * step) / 100;
        var sum = f.Sum();
        return new StatBlock(Give(f[0]), Give(f[1]), Give(f[2]), Give(f[3]), Give(f[4]));

        // A stat's share of the budget, in proportion to the species' own.
        int Give(int x) => sum <= 0 ? budget / 5 : (int)((long)x * budget / sum);
    }

    private (RaceEntry Entry, Species Species) NamedEntry(RivalNow now, StatBlock stats, Course course, ulong seed, int index)
    {
        var species = Pack.GetSpecies(now.Species);
        var style = CareerField.Style(stats, Content.Scenario.Field.StyleLean);
        var entry = new RaceEntry(species.Key, stats, style, now.Traits.Ability ?? CareerField.Ability(species),
            TorsaTec.Sim.CheerPlanner.Suggest(species, course), now.Line.Name, Shiny: now.Shiny,
            Nature: Natures.IsNature(now.Traits.Nature ?? "") ? now.Traits.Nature : null);

        // The moves the level has unlocked, picked for this course from their own list.
        if (now.Moves.Count > 0 && Content.Scenario.Rules.Moves)
        {
            var pack = new ContentPack { Species = Pack.Species, AllSpecies = Pack.AllSpecies, TypeChart = Pack.TypeChart, Courses = Pack.Courses, Moves = Pack.Moves,
                Learnsets = new Dictionary<string, string[]> { [species.Key] = now.Moves.Select(m => m.Key).ToArray() } };
            // Each runner's seed is offset by 300 plus its index, so runners in one race don't
            // share picks.
            var pick = MovePicker.Pick(pack, species, course, entry, Rng.Derive(seed, 300 + (ulong)index), Content.Scenario.Rules).ToArray();
            if (pick.Length > 0) entry = entry.Equip(Pack, pick);
        }
        return (entry, species);
    }

    /// <summary>Today's named runners besides you: the race's regulars, as many as the slots allow once a running rival takes one, with the rival last.</summary>
    private List<NamedRunner> NamedRunners(CalendarRace race, RaceTier tier, Course course, ulong seed, int rivals)
    {
        List<NamedRunner> runners = [];
        if (rivals <= 0) return runners;
        var dressed = RivalRuns(race);
        // A running rival takes one of the slots, leaving the rest to regulars.
        var named = RegularsIn(race).Take(Math.Max(0, rivals - (dressed ? 1 : 0))).ToList();
        // Starting the regulars at this offset keeps their indices below `rivals`, which the rival
        // uses. For example, with rivals 3, a rival running and 2 regulars, the offset is 1, the
        // regulars get 1 and 2, and the rival gets 3.
        var extra = rivals + 1 - named.Count - (dressed ? 1 : 0);
        for (var j = 0; j < named.Count; j++)
        {
            var now = RegularOn(named[j].Slot, race.Turn);
            var row = NamedEntry(now, RegularStats(named[j].Slot, race.Turn, tier), course, seed, extra + j);
            runners.Add(new NamedRunner(named[j].Slot, row.Entry, row.Species, now));
        }
        if (dressed)
        {
            var now = RivalOn(race.Turn);
            var row = NamedEntry(now, RivalStats(race, tier, State.StatTotal), course, seed, rivals);
            // Slot -1 marks the rival among named runners.
            runners.Add(new NamedRunner(-1, row.Entry, row.Species, now));
        }
        return runners;
    }

    private static int TotalOf(StatBlock s) => s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;

    /// <summary>Every race against the rival, as <c>{ahead, behind}</c>. Races with no rival placing recorded don't count.</summary>
    public (int Ahead, int Behind) HeadToHead() => (State.Races.Count(r => r.Rival is int a && r.Placing < a), State.Races.Count(r => r.Rival is int a && r.Placing > a));

    /// <summary>
    /// A placing of 0 or less means the regular wasn't in that race. Ties count as neither ahead
    /// nor behind.
    /// </summary>
    public (int Ahead, int Behind) HeadToHead(int slot) => (State.Races.Count(r => r.RegularAt(slot) is var a && a > 0 && r.Placing < a), State.Races.Count(r => r.RegularAt(slot) is var a && a > 0 && r.Placing > a));

    /// <summary>The rival's road, a year at a time: their form, the turn they grew, and their total at the last goal already run. Empty for a campaign with no rival.</summary>
    public IReadOnlyList<RivalYear> RivalRoad(int turn)
    {
        if (Rival is not { } line || Content.Scenario.Rival is not { } rules) return Array.Empty<RivalYear>();
        var goals = Content.Scenario.Goals.ToArray();
        List<RivalYear> years = [];
        var per = Content.Rules.TurnsPerYear;
        for (var y = 0; y < Content.Rules.Years.Length; y++)
        {
            // Turns are 1-based. With 24 turns per year, year 0 spans turns 1 to 24 and year 1
            // spans 25 to 48.
            var from = y * per + 1;
            var to = (y + 1) * per;
            var reached = turn >= from;
            // This is 0 when no grow turn falls in this year.
            var grew = rules.Grows.FirstOrDefault(g => g >= from && g <= to);
            // The step is read at the given turn held inside this year's window, so past years
            // show their final step and future years their first.
            var level = rules.StepAt(Math.Min(to, Math.Max(turn, from)));
            var form = Pack.GetSpecies(line.FormAt(reached ? level : rules.StepAt(to)));
            // True only when growing actually changed the form, not just the step.
            var difference = grew > 0 && line.FormAt(rules.StepAt(grew)) != line.FormAt(rules.StepAt(grew - 1));
            // Goals the rival sits out are passed over, and only goals up to the given turn count.
            var last = goals.LastOrDefault(g => g.Turn >= from && g.Turn <= Math.Min(to, turn) && !rules.SitsOut(g));
            var record = last is null ? null : State.Races.LastOrDefault(r => r.Turn == last.Turn && r.Key == last.Key);
            // A saved rival total is preferred. A goal on the current turn without one is worked
            // out against your present total, and earlier ones without your share.
            var total = last is null ? 0 : record?.RivalTotal ?? (last.Turn == State.Turn
                ? TotalOf(RivalStats(last, Content.Scenario.GetTier(last.Tier), State.StatTotal))
                : TotalOf(RivalStats(last.Turn, Content.Scenario.GetTier(last.Tier))));
            // Only the first year carries the opening goal and its record.
            var first = y == 0 ? goals.FirstOrDefault() : null;
            var prologue = first is null ? null : State.Races.FirstOrDefault(r => r.Turn == first.Turn && r.Key == first.Key && r.Rival != null);
            years.Add(new RivalYear(y, Content.YearName(y), form.Key, form.Name, reached, grew, difference, total, first, prologue));
        }
        return years;
    }

    /// <summary>The rival joins the box after a race: logged as a catch and as a visit, with the message to show.</summary>
    private ChaseReport Recruit(RacePreview race)
    {
        var now = RivalOn(State.Turn);
        var species = Pack.GetSpecies(now.Species);
        var facility = Content.Scenario.CrowdOf(race.Race) ?? Rules.Facilities[0].Key;
        var odds = Content.Scenario.Rival.Odds;
        // The species leaves Friends before it is logged as a catch.
        State.Friends.Remove(species.Key);
        State.Catches = [.. State.Catches, new WildCatch(State.Turn, species.Key, now.Level, now.Shiny, facility, null, "join") { Source = "rival" }];
        State.Visits = [.. State.Visits, new WildVisit(State.Turn, "rival", species.Key, now.Level, odds, now.Shiny, true, "join", race.Race.Key)];
        var kept = CareerText.Name("species", species.Key, species.Name);
        var msg = now.Shiny
            ? CareerText.Format("rival-lib.recruit-shiny", ("rival", now.Line.Name), ("species", kept), ("level", now.Level))
            : CareerText.Format("rival-lib.recruit", ("rival", now.Line.Name), ("species", kept), ("level", now.Level));
        return new ChaseReport(species.Key, species.Name, facility, now.Level, odds, now.Shiny, Content.GetFacility(facility).Stat, 0, 0, 100, null, null, null, 100, true, "join", 0, 0, false, msg)
            { Traits = now.Traits, Source = "rival", Place = race.Race.Shown() };
    }

    /// <summary>Whether the signature level ladder is on.</summary>
    public bool SignatureLevelsOn => !Start.NoSignatureLevels && Content.Scenario.SignatureLevels is not null && Content.Scenario.Rules.Signatures;

    /// <summary>The level a character rolled into — 1 when there's no ladder.</summary>
    public int SignatureStart => SignatureLevelsOn ? Content.Scenario.SignatureLevels!.StartFor(Start.Traits.Stars) : 1;

    /// <summary>What they'd use if the stage began now: where the last check left it, or where the character started when there hasn't been one.</summary>
    public int SignatureLevel => SignatureLevelsOn ? State.SignatureChecks is { Length: > 0 } c ? c[^1].Level : SignatureStart : 1;

    /// <summary>The check that fell on a given turn, or null off one.</summary>
    public SignatureCheck SignatureCheckOn(int turn) => State.SignatureChecks?.FirstOrDefault(c => c.Turn == turn);

    /// <summary>The next fan count that could raise the level, with the level it would. Null with the ladder off, with the run over, with all five ranks already on the gauge, or with no checkpoint left.</summary>
    public SignatureGoal NextSignatureGoal => SignatureLevelsOn && !IsOver && SignatureLevel < SignatureLevels.Max
        ? Content.Scenario.SignatureLevels!.Checkpoints.OrderBy(c => c.Turn).Where(c => c.Turn >= State.Turn && SignatureCheckOn(c.Turn) is null).Select(c => new SignatureGoal(c.Turn, Date(c.Turn), c.Fans, State.Fans, Math.Min(SignatureLevels.Max, SignatureLevel + 1))).FirstOrDefault()
        : null;

    /// <summary>The ladder itself, in turn order, for the panel to lay out; empty with the ladder off.</summary>
    public IReadOnlyList<SignatureCheckpoint> SignatureCheckpoints => SignatureLevelsOn
        ? Content.Scenario.SignatureLevels!.Checkpoints.OrderBy(c => c.Turn).ToArray()
        : Array.Empty<SignatureCheckpoint>();

    /// <summary>The check when a content checkpoint lands on this turn, made once and kept in the save; null otherwise. Enough fans raise the level by one, up to five.</summary>
    private SignatureCheck CheckSignature(int turn)
    {
        // At most one check per turn: once one is saved for the turn, later calls return null and
        // change nothing.
        if (!SignatureLevelsOn || Content.Scenario.SignatureLevels!.At(turn) is not { } c || SignatureCheckOn(turn) is not null) return null;
        var before = SignatureLevel;
        // Level 5 is the top, so enough fans at 5 still doesn't qualify.
        var qualified = State.Fans >= c.Fans && before < SignatureLevels.Max;
        var check = new SignatureCheck(turn, c.Fans, State.Fans, qualified, qualified ? before + 1 : before);
        State.SignatureChecks = [.. State.SignatureChecks ?? Array.Empty<SignatureCheck>(), check];
        return check;
    }

    /// <summary>Where your signature fired in this race's frames, as your place at that moment; 0 when it never fired.</summary>
    internal static int SignatureFiredAt(RaceResult result)
    {
        var fired = result.Events.FirstOrDefault(e => e.Kind == RaceEventKind.Signature && e.Racer == 0);
        if (fired is null) return 0;
        // If the event comes before every frame, the first frame is used. Ranks are zero-based,
        // hence the +1.
        var frame = result.Frames.LastOrDefault(f => f.Tick <= fired.Tick) ?? result.Frames[0];
        return frame.Racers[0].Rank + 1;
    }

    #endregion

    /// <summary>Whether hints are limited to a build's own skills.</summary>
    public bool SkillGate => !Start.NoSkillGate;

    /// <summary>The normal skills that fit this build, standing so the step that draws one and the window that tells you about one read the same list.</summary>
    public IReadOnlyList<string> OwnSkills => _ownSkills ??= WorkOutOwnSkills();

    private string[] WorkOutOwnSkills()
    {
        var sp = Pack.GetSpecies(Start.Species);
        var own = new List<string>();
        var normal = Pack.Skills.Values.Where(s => s.Tier == "normal" && !s.Star && !s.Inherited).ToArray();
        var style = Grades.Style(sp, CareerField.Style(sp.Stats, Content.Scenario.Field.StyleLean));
        void Take(SkillInfo s)
        {
            // Null, duplicate, venue-bound and unlearnable skills are all ignored, so each Take
            // adds at most one key.
            if (s is null || own.Contains(s.Key) || Pack.Skills[s.Key].Venue is not null || !CareerField.CanLearn(Pack, sp, s, Start.SkillCap)) return;
            own.Add(s.Key);
        }
        // The first normal skill whose style grades 3 or lower for this build.
        Take(normal.FirstOrDefault(s => s.Style is { } k && StyleGrade(style, k) <= 3));
        var grades = Grades.Distances(sp);
        var goals = Content.Scenario.Goals.Select(g => Pack.GetCourse(g.Course).DistanceClass).ToArray();
        DistanceClass[] order = [DistanceClass.Medium, DistanceClass.Long, DistanceClass.Mile, DistanceClass.Sprint];
        // Distances with the lowest grade value come first. Ties go to the distance with more
        // goals, then to the order listed above.
        var distance = order.OrderBy(d => grades.For(d)).ThenByDescending(d => goals.Count(g => g == d)).ThenBy(d => Array.IndexOf(order, d)).First();
        Take(normal.FirstOrDefault(s => s.Distance == distance.ToString().ToLowerInvariant()));
        var movement = MovementSkills.OrderBy(s => sp.Grades.For(s.Kind)).ThenBy(m => Array.IndexOf(MovementSkills, m)).First();
        // The movement skill is taken only when its grade is 2 or lower and the pack has it.
        if ((int)sp.Grades.For(movement.Kind) <= 2 && Pack.Skills.TryGetValue(movement.Skill, out var move)) Take(move);
        // Then the first plain normal hint from the specialty facility's partners.
        foreach (var venue in Content.Partners.Hint.For(Rules.Facilities[Content.Specialty(sp)].Key))
        {
            // Only a plain normal hint is considered: no style, distance, weather or handedness,
            // and not already owned. The loop stops at the first one passing this filter, even if
            // Take declines it.
            if (!(Pack.Skills.TryGetValue(venue, out var hint) && hint.Tier == "normal" && !hint.Star && hint.Venue is null && own.All(key => key != venue) && hint.Style is null && hint.Distance is null && hint.Weather is null && hint.Handed is null)) continue;
            Take(hint);
            break;
        }
        return own.ToArray();
    }

    /// <summary>Whether a skill's hint means anything yet: already owned or hinted, one of a build's own or an upgrade of a hinted one, or — with the rule off — any skill that is neither a star nor inherited.</summary>
    public bool Stocked(SkillInfo s)
    {
        // Owned or hinted skills always count, even stars or inherited ones.
        if (State.Skills.Contains(s.Key) || State.SkillHints.GetValueOrDefault(s.Key) > 0) return true;
        if (s.Star || s.Inherited) return false;
        if (!SkillGate) return true;
        if (s.Tier != "normal") return false;
        // Besides the build's own skills, an upgrade counts once a skill it upgrades has been
        // hinted.
        return OwnSkills.Contains(s.Key) || Pack.Skills.Values.Any(g => g.Upgrades == s.Key && State.SkillHints.GetValueOrDefault(g.Key) > 0);
    }

    /// <summary>What a hint for <paramref name="skill"/> points at: the skill itself, or once it's owned, the first unowned skill that upgrades it.</summary>
    private string HintTarget(string skill)
    {
        // With the gate off, or while the skill is still unowned, the hint stays on the skill
        // itself.
        if (!SkillGate || !State.Skills.Contains(skill)) return skill;
        // The first match in the pack's order wins, and star upgrades are never chosen.
        var green = Pack.Skills.Values.FirstOrDefault(g => g.Upgrades == skill && !g.Star && !State.Skills.Contains(g.Key));
        return green?.Key ?? skill;
    }

    /// <summary>
    /// Always false with the gate off.
    /// </summary>
    public bool IsOwnSkill(string key) => SkillGate && OwnSkills.Contains(key);
}

public sealed partial class CareerRun
{
    /// <summary>The run's rival line, drawn once for the racer; null when the scenario has none.</summary>
    public RivalLine Rival
    {
        get
        {
            if (!_rivalRead) { _rival = Content.RivalFor(Pack, Start.Species); _rivalRead = true; }
            return _rival;
        }
    }

    /// <summary>The scenario's regulars, each with its slot and line.</summary>
    public IReadOnlyList<RegularLine> Regulars => _regulars ??= (Content.Scenario.Rival?.Regulars ?? [])
        .Select((p, i) => (Pick: p, Slot: i, Species: Pack.FindSpecies(p.Species)))
        .Where(x => x.Species is not null)
        .Select(x => new RegularLine(x.Slot, x.Pick, new RivalLine(x.Pick.Name, x.Species!.Key,
            RivalMatch.Forms(Pack, Content.Evolutions, x.Species), Grades.Distances(x.Species), Grades.Distances(Species))))
        .ToArray();

    /// <summary>The regulars who run a race: those whose distances hold its course's.</summary>
    public IEnumerable<RegularLine> RegularsIn(CalendarRace race)
    {
        var distance = Pack.GetCourse(race.Course).DistanceClass.ToString();
        return Regulars.Where(r => r.Pick.Distances?.Contains(distance, StringComparer.OrdinalIgnoreCase) == true);
    }

    /// <summary>Whether the rival runs a race: a big goal it doesn't sit out.</summary>
    public bool RivalRuns(CalendarRace race) =>
        Rival is not null && Content.Scenario.Rival is { } rules && Content.Scenario.IsBig(race) && !rules.SitsOut(race);

    /// <summary>One named runner in today's field: its roster slot (-1 for the rival), its entry, species and form.</summary>
    private sealed record NamedRunner(int Slot, RaceEntry Entry, Species Species, RivalNow Now);
}
