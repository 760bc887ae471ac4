/*
 * Builds the race a career runner enters on a given turn, including the rival field, weather,
 * per-runner extras and the preview, and also holds item bookkeeping, running style, the week's
 * partner layout and training-gain math. PreviewRace finds a race's position in its turn's table
 * and hands that index to BuildRace. BuildRace draws all its randomness from the start seed plus a
 * race stream and the turn, so rebuilding a race gives the same field. Layout places each deck
 * partner from its own seeded streams, and Guarded, Lighter and Gains scale failure chance, energy
 * cost and stat gains by the partner spots it returns.
 */
namespace TorsaTec.Career;

using TorsaTec.Sim;

public sealed partial class CareerRun
{
    /// <summary>Previews a race on this turn or a later one, as <see cref="BuildRace"/> would run it.</summary>
    public RacePreview PreviewRace(CalendarRace race, RunningStyle? style = null)
    {
        // Past turns are rejected, but later turns are allowed; the player's mood in the preview
        // still comes from the current state.
        if (race.Turn < State.Turn)
            throw new ArgumentException($"{race.Name} was on turn {race.Turn}; this is turn {State.Turn}.", nameof(race));
        // The index k, not the key, is passed on because the race's seed is the k-th draw from its
        // turn's stream.
        var racesOn = Content.RacesOn(race.Turn);
        for (var k = 0; k < racesOn.Count; k++)
            if (racesOn[k].Key == race.Key) return BuildRace(race.Turn, k, style).Preview;
        throw new ArgumentException($"No race '{race.Key}' on turn {race.Turn}.", nameof(race));
    }

    /// <summary>
    /// Items come out in the scenario's Holdable order, not the dictionary's, and only those with a
    /// positive count.
    /// </summary>
    public IReadOnlyList<string> HeldItems => Start.NoItemsOrPlans || State.HeldItems == null
        ? [] : Content.Scenario.Holdable.Where(k => State.HeldItems.GetValueOrDefault(k) > 0).ToArray();
    public int HeldCount(string item) => State.HeldItems?.GetValueOrDefault(item) ?? 0;
    private void Spend(string item)
    {
        // Spending an item that isn't held is a silent no-op.
        if (State.HeldItems == null || !State.HeldItems.TryGetValue(item, out var n)) return;
        if (n > 1) State.HeldItems[item] = n - 1; else State.HeldItems.Remove(item);
        // Emptying the dictionary sets it back to null, so HeldItems and HeldCount take their null
        // paths and yield nothing.
        if (State.HeldItems.Count == 0) State.HeldItems = null; // the consumables left → gone.
    }
    /// <summary>Whether <paramref name="item"/> can be picked: no item, or one you're holding.</summary>
    public bool CanHold(string? item) => item == null || HeldItems.Contains(item);

    /// <summary>Your running style: the best graded one on a style scheme, else your lean.</summary>
    public RunningStyle BuildStyle => StyleGrades?.Best(Lean) ?? Lean;
    /// <summary>
    /// With no style scheme this lean, derived from the stat block, is the running style itself.
    /// </summary>
    private RunningStyle Lean => CareerField.Style(State.StatBlock, Content.Scenario.Field.StyleLean, 0);
    /// <summary>The grade of YOU at <paramref name="style"/>; <c>null</c> off a style scheme.</summary>
    public Grade? StyleGradeOf(RunningStyle style) => StyleGrades?.For(style);
    /// <summary>
    /// Null off a style scheme, which makes BuildStyle fall back to Lean and StyleGradeOf return
    /// null.
    /// </summary>
    public StyleGrades? StyleGrades => StyleGradesOf(Species);

    /// <summary>The index of <paramref name="key"/> in THIS turn's table.</summary>
    private int RaceIndex(string key)
    {
        // Unlike BuildRace, this always looks in the current turn's table.
        var racesOn = Content.RacesOn(State.Turn);
        for (var i = 0; i < racesOn.Count; i++)
            if (racesOn[i].Key == key) return i;
        throw new ArgumentException($"No race '{key}' on turn {State.Turn}.");
    }

    /// <summary>
    /// The race <paramref name="k"/> of <paramref name="turn"/>'s table — the setup for the sim, and the
    /// preview shown before the race is run.
    /// </summary>
    private (RaceSetup Setup, RacePreview Preview) BuildRace(int turn, int k, RunningStyle? style = null, string? held = null,
        IReadOnlyList<string>? moves = null)
    {
        // With no moves given, a species that learns moves runs its equipped set; an explicit set
        // is checked first and any problem message is thrown.
        if (moves == null) { if (LearnsMoves) moves = EquippedMoves; }
        else { var problem = LoadoutProblem(moves); if (problem != null) throw new ArgumentException(problem, nameof(moves)); }
        var scenario = Content.Scenario;
        var field = scenario.Field;
        var race = Content.RacesOn(turn)[k];
        var tier = scenario.GetTier(race.Tier);
        var course = Pack.GetCourse(race.Course);

        var rng = Rng.Derive(Start.Seed, RaceStream + (ulong)turn);
        ulong raceArg = 0;
        // raceArg is the (k+1)-th draw of the turn's stream, e.g. k = 2 takes the third value, so
        // each race keeps its own seed however many others are previewed.
        for (var step = 0; step <= k; step++) raceArg = rng.NextULong();
        // The shuffle, weather roll and fill strengths all read this one sub-stream, so their
        // order here fixes the results.
        var sub = Rng.Derive(raceArg, 1);

        var pool = Pack.Species.Where(s => s != Species).ToArray();
        // Seats are capped by both the field size and the other species, e.g. size 9 with 5 other
        // species gives 5 rivals.
        var rivals = Math.Min(field.Size - 1, pool.Length);
        for (var i = 0; i < rivals; i++) // a shuffle — who lines up is part of what each turn offers
        {
            // A partial Fisher–Yates shuffle: only the first `rivals` slots of the pool are
            // settled.
            var j = i + sub.Next(pool.Length - i);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        var odds = Content.WeatherOdds(course) ?? field.Weather;
        var roll = sub.Next(Enumerable.Sum(odds));
        var weather = 0;
        while (weather < odds.Length - 1 && roll >= odds[weather]) roll -= odds[weather++];

        // Integer math runs left to right, e.g. par 400, strength 120 and field 90 give
        // 400·120/100 = 480, then 480·90/100 = 432.
        var par = field.ParAt(race.Turn) * tier.Strength / 100 * FieldPercent(race) / 100;
        var top = field.TopFor(Start);
        var entries = new RaceEntry[rivals + 1];
        var species = new Species[rivals + 1];
        species[0] = Species;
        entries[0] = FinalEntry(course.Key, style) with { Mood = State.Mood };
        if (moves != null) entries[0] = entries[0].Equip(Pack, moves!);
        var named = NamedRunners(race, tier, course, raceArg, rivals);
        // Named runners fill the last seats, e.g. 7 rivals and 2 named put them in seats 6 and 7.
        var firstNamed = rivals + 1 - named.Count;
        List<RaceEntry>? drawn = null;
        if (named.Count > 0 && scenario.Rival is { Top: true })
        {
            // Resolve every fill, then drop the strongest (named ones first) to make room for the named runners.
            var all = new List<(Species Species, RaceEntry Entry, int Total)>();
            for (var j = 1; j <= rivals; j++)
            {
                // Every fill seat is built first, each with its own strength drawn between
                // SpreadMin and top percent of par.
                var e = CareerField.Rival(pool[j - 1], course, par * sub.Range(field.SpreadMin, top) / 100, field, sub);
                // Fills are rated at bad mood with no skills, only to rank which to drop.
                all.Add((pool[j - 1], e, scenario.Rating.Rate(e.Stats, Grades.Terrain(pool[j - 1], course), Grades.Distance(pool[j - 1], course), Mood.Bad, 0)));
            }
            var keys = named.Select(n => n.Species.Key).ToHashSet();
            // Removed first are fills sharing a named runner's species, then the highest rated,
            // with ties going to the lower index.
            var gone = all.Select((x, i) => (Runner: x, Index: i)).OrderByDescending(x => keys.Contains(x.Runner.Species.Key)).ThenByDescending(x => x.Runner.Total).ThenBy(x => x.Index).Take(named.Count).Select(x => x.Index).ToHashSet();
            var add = all.Where((_, i) => !gone.Contains(i)).ToList();
            // Kept fills are packed to the front of the pool in their original order, so drawn[i -
            // 1] lines up with seat i.
            for (var j = 0; j < add.Count; j++) pool[j] = add[j].Species;
            // Pool slot j feeds seat j + 1, so named runners go in from slot firstNamed - 1.
            for (var i = 0; i < named.Count; i++) pool[firstNamed - 1 + i] = named[i].Species; // the named league keep THEIR keys
            drawn = add.Select(tm => tm.Entry).ToList();
        }
        else if (named.Count > 0)
        {
            // A named runner must never sit in a fill slot: swap any out for the unnamed species its seat displaced.
            var keys = named.Select(n => n.Species.Key).ToHashSet();
            // The queue holds the unnamed species that the named runners' slots are about to
            // overwrite, one for each fill slot holding a named species.
            var fills = new Queue<Species>(pool.Skip(firstNamed - 1).Take(named.Count).Where(s => !keys.Contains(s.Key)));
            for (var i = 0; i < firstNamed - 1; i++)
                if (keys.Contains(pool[i].Key)) pool[i] = fills.Dequeue();
            for (var i = 0; i < named.Count; i++) pool[firstNamed - 1 + i] = named[i].Species;
        }
        // w = 0 means there is no rival card; otherwise it is the rival's seat number.
        var w = named.Count > 0 && named[^1].Slot < 0 ? rivals : 0; // the rival (slot -1) runs in the last seat
        for (var i = 1; i <= rivals; i++)
        {
            species[i] = pool[i - 1];
            if (i >= firstNamed)
                entries[i] = named[i - firstNamed].Entry;
            else
            {
                if (drawn != null) entries[i] = drawn[i - 1];
                else
                {
                    var partyPoints = par * sub.Range(field.SpreadMin, top) / 100;
                    entries[i] = CareerField.Rival(species[i], course, partyPoints, field, sub);
                }
                // Each seat has its own stream at offset 500 + seat, a 1-in-64 chance; only fills
                // can turn shiny.
                if (Rng.Derive(raceArg, 500 + (ulong)i).Next(64) == 0)
                    entries[i] = entries[i] with { Shiny = true };
            }
        }
        if (SignatureLevelsOn && tier.SignatureLevel > 1)
            for (var i = 1; i <= rivals; i++) entries[i] = entries[i] with { SignatureLevel = SignatureLevels.Clamp(tier.SignatureLevel) };

        if (Grades.Grid)
            for (var i = 1; i <= rivals; i++) entries[i] = entries[i] with { Style = Grades.Style(species[i], entries[i].Style) };

        FieldSavvy? fieldSavvy = null;
        if (scenario.Rules.Savvy && Content.Scenario.Savvy is { } savvyRules && rivals > 0)
        {
            for (var i = 1; i <= rivals; i++)
                entries[i] = entries[i] with { Savvy = savvyRules.Rival(race.Turn, tier, Rng.Derive(raceArg, SavvyStream + (ulong)i)) };
            // The rival's extra savvy is clamped to 0–1000; heads is never empty because rivals >
            // 0.
            if (w > 0) entries[w] = entries[w] with { Savvy = Math.Clamp(entries[w].Savvy!.Value + Content.Scenario.Rival.Savvy, 0, 1000) };
            var heads = entries.Skip(1).Select(e => e.Savvy!.Value).ToArray();
            // Integer average, so the band is chosen from a truncated value.
            var average = heads.Sum() / heads.Length;
            fieldSavvy = new FieldSavvy(average, heads.Min(), heads.Max(), savvyRules.Band(average));
        }

        if (scenario.Rules.Moves && Pack.Moves.Count > 0)
            for (var i = 0; i < entries.Length; i++)
                // An explicit equip is never re-picked.
                if (entries[i].Equipped == null)
                    entries[i] = entries[i] with { Moves = MovePicker.Pick(Pack, species[i], course, entries[i], Rng.Derive(raceArg, 300 + (ulong)i), scenario.Rules) };

        if (scenario.Rules.Temperament)
            for (var i = 1; i < firstNamed; i++)
                entries[i] = entries[i] with { Nature = Natures.Roll(raceArg, i) };

        if (!Start.NoItemsOrPlans)
            entries = RaceKit.Deal(Pack, species, course, entries, raceArg, scenario.Rules, held);

        var skills = scenario.Rules.Skills;
        var rivalSkills = skills ? scenario.Rating.RivalSkills : 0;
        // Only the player's skills the pack knows count, and only when the scenario uses skills.
        var own = skills ? entries[0].Skills.Count(Pack.Skills.ContainsKey) : 0;
        var setup = new RaceSetup(course.Key, raceArg, (Weather)weather, entries, scenario.Rules);
        // Simulated race stats are indexed by seat and feed every rating below.
        var raced = RaceSimulator.RaceStats(setup);
        // s is zero-based over the rivals, so species and stats use seat s + 1.
        var rivalView = entries.Skip(1).Select((e, s) => new RivalPreview(species[s + 1].Key, species[s + 1].Name, TotalOf(e.Stats),
            RatingOf(species[s + 1], raced[s + 1], e.Mood ?? Mood.Normal, rivalSkills), e.Style, e.Shiny, e.Savvy)
        { Item = e.Item, Plan = e.Plan, Named = Named(s + 1)?.Now.Line.Name, Regular = Named(s + 1) is { Slot: >= 0 } n ? n.Slot : null }).ToArray();

        RivalCard? rivalCard = null;
        if (w > 0)
        {
            var rr = entries[w];
            var nr = named[^1];
            var (count, fastest) = HeadToHead();
            // w - 1 is the rival's index within rivalView.
            rivalCard = new RivalCard(nr.Now.Line.Name, rr.Species, nr.Species.Name, nr.Now.Level, rr.Shiny, rr.Stats,
                TrainedPressure(rr.Stats), Revealed(rr), Scouted(rr, nr.Now), w - 1,
                count, fastest);
        }
        var regularCards = new List<RegularCard>();
        for (var si = firstNamed; si <= rivals; si++)
        {
            var n = Named(si);
            if (n is not { Slot: >= 0 }) continue;
            var e = entries[si];
            var pick = Regulars.First(r => r.Slot == n.Slot).Pick;
            var (count, fastest) = HeadToHead(n.Slot);
            // Indexes of the five stats that the regular's pick leans toward.
            var grows = Enumerable.Range(0, 5).Where(s => pick.Lean?.GetValueOrDefault(RivalRules.StatKeys[s]) > 0).ToArray();
            // The last growth turn before this race, or 0 if there is none.
            var bigTurn = scenario.Rival.Grows.LastOrDefault(t => t > 0 && t < race.Turn);
            // The card marks a species change only when that growth was within the last year of
            // turns and the form differs across its step.
            var grewSpecies = bigTurn > 0 && bigTurn > race.Turn - Rules.TurnsPerYear && n.Now.Line.FormAt(scenario.Rival.StepAt(bigTurn)) != n.Now.Line.FormAt(scenario.Rival.StepAt(bigTurn - 1));
            regularCards.Add(new RegularCard(n.Slot, n.Now.Line.Name, e.Species, n.Species.Name, n.Now.Level, e.Shiny, pick.Growth, grows, grewSpecies,
                e.Stats, TrainedPressure(e.Stats), Revealed(e), Scouted(e, n.Now), si - 1, count, fastest));
        }

        var rating = RatingOf(Species, raced[0], State.Mood, own);
        var streak = scenario.Streak;
        // The mood drop chance is shown only if the next race reaches the streak threshold.
        var nextIsStreakRace = State.RaceStreak + 1 >= streak.From; // moodDropChance applies to the NEXT race
        var preview = new RacePreview(race, tier, course, (Weather)weather, rivalView, State.StatTotal, rating, entries[0].Style,
            rivalView.Length == 0 ? 0 : rivalView.Sum(r => r.Total) / rivalView.Length,
            rivalView.Length == 0 ? 0 : rivalView.Max(r => r.Total),
            1 + rivalView.Count(r => r.Total > rating),
            TerrainOf(course), DistanceOf(course), State.Mood, nextIsStreakRace ? streak.MoodDropChance : 0, own)
        {
            Savvy = fieldSavvy, Venue = Content.Venue(course), RaceBonus = DeckEffect("race"), FanBonus = DeckEffect("fans"), StyleGrade = StyleGradeOf(entries[0].Style), Item = entries[0].Item, Plan = entries[0].Plan, FiredUp = FiredUp.Of(Pack, setup, 0), Rival = rivalCard, Regulars = regularCards, Pay = PayPercent(race)
        };
        var visit = Content.WildRules.Visit;
        // Spotlight and crowd are filled only in a wild region, each gated by a positive chance.
        if (Content.WildRegion != null)
            preview = preview with
            {
                Spotlight = visit.Spotlight is { Chance: > 0 } ? race.Spotlight : null,
                SpotlightName = visit.Spotlight is { Chance: > 0 } && race.Spotlight != null ? Pack.GetSpecies(race.Spotlight).Name : null,
                Crowd = visit.Crowd is { Chance: > 0 } ? scenario.CrowdOf(race) : null
            };
        return (setup, preview);

        // The named runner in a seat, null for a fill.
        NamedRunner? Named(int seat) => seat >= firstNamed && seat - firstNamed < named.Count ? named[seat - firstNamed] : null;

        // A runner's rating on this course, as the scenario weighs strength.
        int RatingOf(Species s, StatBlock stats, Mood mood, int skillCount) =>
            scenario.Rating.Rate(stats, Grades.Terrain(s, course), Grades.Distance(s, course), mood, skillCount);
    }

    /// <summary>A failure chance cut by each present partner's guard.</summary>
    private int Guarded(int fail, IEnumerable<PartnerSpot> here)
    {
        long left = fail;
        // Each present partner scales the chance by (100 − guard)/100 with guard capped at 100,
        // e.g. 40 with guards 25 and 50: 40·75/100 = 30, then 30·50/100 = 15.
        foreach (var p in here) left = left * (100 - Math.Min(100, _cards[p.Index].Sum("guard"))) / 100;
        return (int)left;
    }

    private int Lighter(int energy, IEnumerable<PartnerSpot> here)
    {
        // Only costs, as negative energy, are lightened; gains pass through, e.g. −20 with light
        // 25 becomes −15.
        if (energy >= 0) return energy;
        long cost = -energy;
        foreach (var p in here) cost = cost * (100 - Math.Min(100, _cards[p.Index].Sum("light"))) / 100;
        return -(int)cost;
    }

    /// <summary>
    /// The week's own line-up — who's with you today, how well your bond holds, and who gives you a hint at each
    /// stop. Pure over the state and the seed: reopening a week that's open shows the SAME people.
    /// </summary>
    public IReadOnlyList<PartnerSpot> Layout()
    {
        if (_deck.Length == 0) return [];

        var partners = Content.Partners;
        var placement = partners.Placement;
        var lobby = Rules.Facilities.Length;
        // Weights are own facility, each other facility, then absence, e.g. Own 50, Other 10, five
        // facilities and Absent 20 give 110.
        var total = placement.Own + (lobby - 1) * placement.Other + placement.Absent;
        var rng = Rng.Derive(Start.Seed, LayoutStream + (ulong)State.Turn); // one week's layout — stable, and off every other stream
        var hint = Rng.Derive(Start.Seed, HintStream + (ulong)State.Turn); // the hints' own draws — off the layout stream, so hints don't move anyone
        var layout = new PartnerSpot[_deck.Length];
        for (var i = 0; i < _deck.Length; i++)
        {
            var view = _cards[i];
            var home = placement.Own * (100 + view.Sum("home")) / 100;
            var specialty = _specialty[i];
            // With a home effect of 20 the home weight is 60, so in [0, 120) values below 60 place
            // the partner at its specialty, the next 40 at another facility and the rest absent.
            var at = rng.Next(total - placement.Own + home);
            int where;
            if (at < home) where = specialty;
            else if ((at -= home) < (lobby - 1) * placement.Other)
            {
                where = at / placement.Other;
                // Other facilities are numbered without the specialty, so indexes at or past it
                // step up by one.
                if (where >= specialty) where++;
            }
            else where = -1;
            // Only a placed partner can tell; the placement and hint draws run in deck order, so
            // reordering the deck changes everyone's results.
            var tells = rng.Next(100) < partners.Hint.Chance * (100 + view.Sum("hintRate")) / 100 && where >= 0;
            var hints = view.Hints;
            // The hint stream is drawn whenever a card has hints, told or not, so one partner's
            // outcome never shifts another's hint.
            var told = hints.Count > 0 ? HintTarget(hints[hint.Next(hints.Count)]) : null;
            var earned = State.Bonds[i];
            layout[i] = new PartnerSpot(i, _partners[i].Key, _partners[i].Name, where >= 0 ? Rules.Facilities[where].Key : null, earned,
                where == specialty && earned >= partners.Bond.BondTrainingAt, tells, tells ? told : null, _deck[i].Nature)
            { Lean = new ValueList<int>(_lean[i]), Gain = view.TrainingH, BondBonus = (view.BondTrainingH + 50) / 100, BondBonusH = view.BondTrainingH,
              HintLevels = tells && told != null ? 1 + view.Sum("hintDepth") : 0 };
        }
        return layout;
    }

    private StatBlock Gains(StatBlock baseGains, IReadOnlyList<PartnerSpot> partners, bool wild = false, bool natures = true, bool bond = true,
        bool moodBoost = true)
    {
        var mood = Rules.MoodPercent[(int)State.Mood];
        var p = Content.Partners;
        var boost = moodBoost ? partners.Sum(p => _cards[p.Index].Sum(CardEffects.Mood)) : 0;
        // A mood boost widens mood's distance from 100, e.g. 120 with boost 50 becomes 130 and 80
        // becomes 70.
        if (boost != 0) mood = 100 + (mood - 100) * (100 + boost) / 100;
        // A wild stop counts as one more head, with its training scaled to hundredths.
        var training = partners.Sum(p => (long)p.Gain) + (wild ? Content.WildRules.Training * 100 : 0L);
        var heads = partners.Count + (wild ? 1 : 0);
        var conditions = Held.Sum(c => c.Gains);
        // Partner gains are in hundredths of a percent, so 10000 + training / heads is the
        // training factor in hundredths; / 1000000 cancels it and the bond's percent. No partners
        // and no wild gives zero heads and no training or bond factor.
        int S(int i) => (int)((baseGains[i] * mood / 100 + conditions) * (100L + (bond && partners.Count > 0 ? p.BondedPercent(partners.Average(p => (long)p.Bond)) : 0)) * (10000 + (heads > 0 ? training / heads : 0)) / 1000000);
        return new StatBlock(S(0), S(1), S(2), S(3), S(4));
    }
}
