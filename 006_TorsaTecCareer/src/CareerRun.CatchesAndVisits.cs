/*
 * Turns wild encounters into outcomes. It previews a chase at a facility, picks a ball, resolves a
 * throw or a visit, rolls what a place left behind, and words where a catch came from. Chase
 * builds the ChasePreview that Throw resolves. Throw and Meet both spend balls from State.Balls,
 * raise or clear State.Friends, and append to State.Catches, with Throw also rewriting
 * State.Sightings and Meet adding to State.Visits. Random draws come from streams derived from
 * Start.Seed plus the turn, so a given seed and turn always repeat them. VisitTraits rebuilds
 * Visitor's stream and replays its draws so its trait roll lines up.
 */
namespace TorsaTec.Career;

using System.Globalization;

using TorsaTec.Sim;

/// <summary>One run of the career.</summary>
public sealed partial class CareerRun
{
    /// <summary>
    /// Compares the racer's stat, capped with this turn's gains, against the wild one's stat for
    /// the facility's stat, then decides how the catch would go. A shiny comes before full
    /// friendship, which comes before an ordinary ball throw.
    /// </summary>
    private ChasePreview Chase(WildSighting w, Facility f, StatBlock gains, IReadOnlyList<PartnerSpot> here, bool beside)
    {
        var wild = Content.WildRules;
        var rule = wild.ChaseRule;
        var species = Pack.GetSpecies(w.Species);

        // The facility's stat is cast to an int and used as a position in both gains and
        // species.Stats, so the Stat enum doubles as the index into those blocks.
        var stat = (int)f.Stat;
        var racer = Capped(stat, gains[stat]);
        var wildStat = rule.WildStat(species.Stats[stat], w.Level);
        // A partner only helps when the racer is beside the sighting, and only the first spot
        // about this same species counts; the lure bonus to closeness applies only to lure
        // sightings.
        var close = beside ? here.FirstOrDefault(p => p.AboutKey == w.Species) : null;
        var closeness = rule.Closeness(racer, wildStat, beside, close != null, w.Source == "lure" ? Content.Lures.Closeness : 0);

        var friends = wild.Friends;
        // A species never chased reads as 0 friendship here.
        var gauge = State.Friends.GetValueOrDefault(w.Species);

        // A shiny needs no stock: it is offered the first unlimited ball at chance 100, and if no
        // ball is unlimited the key and name stay null while the chance is still 100.
        if (w.Shiny)
        {
            var unlimited = wild.BallList.FirstOrDefault(b => b.Unlimited);
            return new ChasePreview(f.Stat, racer, wildStat, closeness, close?.Name, unlimited?.Key, unlimited is null ? null : CareerShown.Shown(unlimited), 100, "shiny", beside);
        }

        // Friendship at or above Max means the wild one comes along without a throw, so no ball is
        // named.
        if (gauge >= friends.Max)
        {
            return new ChasePreview(f.Stat, racer, wildStat, closeness, close?.Name, null, null, 100, "friend", beside);
        }

        var capture = CaptureOf(w.Species);
        var lured = w.Source == "lure" ? Content.Lures.Catch : 0;
        // The same chance function is used to pick the ball and then called again for the chosen
        // ball, so the preview's chance is the one that ball gives; with no usable ball the chance
        // is 0.
        var ball = PickBall(w.Rarity, b => capture.Chance(b.Key, w.Stage, gauge, closeness, lured, BuildStyle));
        return new ChasePreview(
            f.Stat, racer, wildStat, closeness, close?.Name,
            ball?.Key, ball is null ? null : CareerShown.Shown(ball),
            ball is null ? 0 : capture.Chance(ball.Key, w.Stage, gauge, closeness, lured, BuildStyle),
            "throw", beside);
    }

    /// <summary>Takes the ball for this throw, leaving better ones alone when a worse one would do.</summary>
    ///
    /// <param name="rarity">The wild pool's rarity.</param>
    /// <param name="chance">The capture chance with a given ball.</param>
    private BallInfo? PickBall(string rarity, Func<BallInfo, int> chance)
    {
        // The rarity's tier names the best ball allowed. Candidates run from the start of BallList
        // up to and including that ball, keeping only unlimited ones or ones still in stock.
        var wild = Content.WildRules;
        var balls = wild.BallList;
        var tier = wild.Tier(rarity)?.Ball;
        // A tier without a ball gives index 0. A ball key missing from the list makes FindIndex
        // return -1, which Math.Max turns into 0, so in both cases only the first ball is
        // considered.
        var index = tier is null ? 0 : Array.FindIndex(balls, b => b.Key == tier);
        var list = balls.Take(Math.Max(0, index) + 1)
            .Where(b => b.Unlimited || State.Balls.GetValueOrDefault(b.Key) > 0)
            .ToList();
        // The earliest ball that already reaches 100 is kept, saving later ones. Otherwise the
        // last candidate is taken. Example: list [a, b, c] with tier ball b gives candidates a and
        // b; a at 100 is taken, and a at 60 with b at 80 takes b.
        return list.FirstOrDefault(b => chance(b) >= 100) ?? list.LastOrDefault();
    }

    /// <summary>
    /// Resolves a previewed chase, records it, and words the result.
    /// </summary>
    private ChaseReport Throw(WildSighting w, ChasePreview c)
    {
        var wild = Content.WildRules;
        var friends = wild.Friends;
        var species = Pack.GetSpecies(w.Species).Name;
        var with = CareerText.Name("species", w.Species, species);
        var before = State.Friends.GetValueOrDefault(w.Species);

        var ball = c.Ball is null ? null : wild.Ball(c.Ball);
        // The ball is spent before the roll, so a missed throw still costs it. Unlimited balls are
        // never counted, and a count reaching zero removes the key, so State.Balls only holds
        // positive counts.
        if (ball is { Unlimited: false })
        {
            var left = State.Balls.GetValueOrDefault(c.Ball!) - 1;
            if (left > 0) State.Balls[c.Ball!] = left; else State.Balls.Remove(c.Ball!);
        }

        // Shiny and friend outcomes always catch; a throw catches only with a ball and when the
        // turn's throw draw is below the preview's chance.
        var caught = c.How != "throw" || (c.Ball is not null && WildDraws(State.Turn).Throw < c.Chance);

        var level = CareerText.Format(w.Shiny ? "turn.chase.level-shiny" : "turn.chase.level",
            ("level", w.Level));
        // Only lure and rumor get their own wording; every other source reads as wild.
        var where = w.Source switch { "lure" => "lured", "rumor" => "rumored", _ => "wild" };
        var chase = CareerText.Format(c.Helper is null ? "turn.chase.close" : "turn.chase.close-helped",
            ("stat", StatName(c.Stat)), ("racer", c.RacerStat), ("wild", c.WildStat), ("close", c.Closeness), ("helper", c.Helper));
        var sentence =
            CareerText.Format($"turn.chase.{(c.Beside ? "beside" : "leaving")}.{where}",
                ("name", with), ("level", level), ("facility", CareerShown.Shown(Content.GetFacility(w.Facility))), ("chase", chase));

        Traits? individual = null;
        int now;
        string outcome;
        if (caught)
        {
            // A catch removes the friendship entry, so the species starts again at 0 if met later.
            now = 0;
            State.Friends.Remove(w.Species);
            individual = CatchTraits(State.Turn, w.Species, w.Rarity);
            State.Catches = [.. State.Catches,
                new WildCatch(State.Turn, w.Species, w.Level, w.Shiny, w.Facility, c.Ball, c.How) { Source = w.Source }];
            outcome = sentence + " " + (c.How switch
            {
                "shiny" => CareerText.Format("turn.catch.shiny", ("name", with), (BallKind, Prize("turn.ball", c.Ball, c.BallName, 1))),
                "friend" => CareerText.Format("turn.catch.friend", ("name", with)),
                _ => CareerText.Format("turn.catch.caught", ("name", with), (BallKind, Prize("turn.ball", c.Ball, c.BallName, 1)), ("chance", c.Chance)),
            });
        }
        else
        {
            // A miss raises friendship by PerMiss, capped at Max. Example: before 2, PerMiss 1,
            // Max 3 gives 3, so the next chase of this species takes the friend path.
            now = Math.Min(friends.Max, before + friends.PerMiss);
            State.Friends[w.Species] = now;
            outcome = sentence + " " + (c.Ball is null
                ? CareerText.Get("turn.catch.no-ball")
                : CareerText.Format("turn.catch.missed", ("name", with), (BallKind, Prize("turn.ball", c.Ball, c.BallName, 1)), ("chance", c.Chance), ("friendship", now)));
        }

        // The last entry of State.Sightings is swapped for w marked as chased and caught, so w
        // must be the latest sighting; with an empty list the slice throws.
        State.Sightings = [.. State.Sightings[..^1], w with { Chased = State.Turn, Caught = caught }];

        // TmFind is only asked when Find gives nothing, so a turn yields at most one find, added
        // to the end of the words.
        var found = Find(w, caught) ?? TmFind(w, caught);
        if (found is not null) outcome = outcome + " " + found.Text;

        return new ChaseReport(
            w.Species, species, w.Facility, w.Level, w.Rarity, w.Shiny,
            c.Stat, c.RacerStat, c.WildStat, c.Closeness, c.Helper,
            c.Ball, c.BallName, c.Chance, caught, caught ? c.How : "missed",
            before, now, c.Beside, outcome)
        {
            Traits = individual, Source = w.Source, Find = found,
        };
    }

    /// <summary>What a place left behind, or null.</summary>
    ///
    /// <param name="w">The sighting that was there.</param>
    /// <param name="caught">If it was caught.</param>
    private ChaseFind? Find(WildSighting w, bool caught)
    {
        // Rolls whether the place left an item behind and applies it.
        var rule = Content.WildRules.FindRule;
        if (!rule.On) return null;

        // The stream is derived from the seed and the turn, so the same turn always rolls the same
        // find.
        var rng = Rng.Derive(Start.Seed, FindStream + (ulong)State.Turn);
        // The percent chance depends on whether the wild one was caught.
        if (rng.Next(100) >= rule.Chance(caught)) return null;
        // Camp sightings use the camp table when it has entries and otherwise fall back to the
        // facility's own table.
        var table = w.Source == "camp" && rule.Table("camp").Length > 0 ? rule.Table("camp") : rule.Table(w.Facility);
        if (table.Length == 0) return null;

        // FindDraw gives the fitting entries and their weights, and PickIndex chooses one by
        // weight from a 64-bit draw.
        var (drawn, weight) = FindDraw(table, rule.Fit, true);
        var found = rule.Item(drawn[PickIndex(weight, rng.NextULong())].Item);
        if (found is null) return null;
        if (found.Kind == "tm") return null;          // the draw is TmFind's, the rule's chance and table are the find's too

        var fits = FindFits(found.Key);
        State.Finds = [.. State.Finds, new WildFind(State.Turn, w.Facility, found.Key, caught)];

        int used = 0, moodShift = 0, friendshipGained = 0;
        string? breeds = null, becomes = null;
        string text;
        if (found.Kind == "berry")
        {
            // Energy gained is measured between clamped values, while State.Energy itself is left
            // unclamped. Example: EnergyMax 100, Energy 95, a berry worth 10 leaves State.Energy
            // at 105 and records 5 used.
            var energyBefore = Math.Clamp(State.Energy, 0, State.EnergyMax);
            State.Energy += found.Energy;
            used = Math.Clamp(State.Energy, 0, State.EnergyMax) - energyBefore;
            var moodBefore = State.Mood;
            ShiftMood(found.Mood);
            // Mood change is the difference of the enum values around ShiftMood, so its sign picks
            // the up or down wording.
            moodShift = (int)State.Mood - (int)moodBefore;
            var friendshipBefore = State.Friendship;
            // Friendship with the racer stays within 0 and the events' Max, and the gain recorded
            // is what actually changed.
            State.Friendship = Math.Clamp(friendshipBefore + found.Friendship, 0, Content.Events.Friendship.Max);
            friendshipGained = State.Friendship - friendshipBefore;

            var settled = new List<string>();
            if (used != 0) settled.Add(CareerText.Format("turn.find.energy", ("n", Signed(used))));
            if (moodShift != 0) settled.Add(CareerText.Get(moodShift > 0 ? "turn.find.mood-up" : "turn.find.mood-down"));
            if (friendshipGained != 0) settled.Add(CareerText.Format("turn.find.friendship", ("n", Signed(friendshipGained))));
            // When the berry changed nothing, the ate-best wording is used instead of a list of
            // effects.
            text = settled.Count > 0
                ? CareerText.Format("turn.find.ate", ("item", ItemName(found.Key, found.Name)), ("racer", RacerName), ("gave", string.Join(", ", settled)))
                : CareerText.Format("turn.find.ate-best", ("item", ItemName(found.Key, found.Name)), ("racer", RacerName));
        }
        else
        {
            // Anything other than a berry goes into the bag; a stone that EvolvesWith matches also
            // names the species the racer would become.
            GiveItem(found.Key);
            if (found.Kind == "stone" && EvolvesWith(found.Key) is { } toward)
            {
                breeds = toward;
                becomes = Pack.GetSpecies(toward).Name;
                text = CareerText.Format("turn.find.stone",
                    ("item", ItemName(found.Key, found.Name)), ("racer", RacerName),
                    ("to", CareerText.Name("species", toward, becomes)));
            }
            else text = CareerText.Format("turn.find.bag", ("item", ItemName(found.Key, found.Name)));
        }

        return new ChaseFind(found.Key, ItemName(found.Key, found.Name), found.Kind, used, moodShift, friendshipGained, caught, breeds, becomes, text)
        {
            Fits = fits,
        };
    }

    /// <summary>What the racer has found so far.</summary>
    public IReadOnlyList<WildFind> Finds => State.Finds;

    /// <summary>The kept items on hand.</summary>
    public IReadOnlyList<ItemCount> Items =>
        [.. Content.WildRules.FindRule.ItemList
            .Where(i => FindKinds.Kept(i.Kind) && State.Items.GetValueOrDefault(i.Key) > 0)
            .Select(i => new ItemCount(i.Key, i.Shown, i.Kind, State.Items[i.Key], i.Kind == "everstone" && EverstoneHeld))];

    /// <summary>
    /// Uses the ball's own text when a key exists for it, otherwise the generic other text with the
    /// given name filled in; a null key just checks the bare prefix with a trailing dot.
    /// </summary>
    private static string Prize(string kind, string? key, string? name, int count) =>
        CareerText.Has(kind + "." + key)
            ? CareerText.Format(kind + "." + key, (long)count)
            : CareerText.Format(kind + ".other", (long)count, ("name", name));

    private static string ItemName(string key, string name) => CareerText.Name("item", key, name);

    /// <summary>
    /// The stat's enum name, lowercased, is the text key suffix.
    /// </summary>
    internal static string StatName(Stat stat) => CareerText.Get("turn.stat." + stat.ToString().ToLowerInvariant());

    /// <summary>
    /// Always shows a sign; zero falls in the first section and prints as +0.
    /// </summary>
    private static string Signed(int n) => n.ToString("+0;-0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unknown skills fall back to their raw key.
    /// </summary>
    private string SkillName(string key) =>
        Pack.Skills.TryGetValue(key, out var skill)
            ? CareerText.Content(ContentKeys.Key("skill", key, "name"), skill.Name)
            : key;

    /// <summary>
    /// Uses ShownSpecies, so during the turn of an evolution the racer is still named as before.
    /// </summary>
    private string RacerName => CareerText.Name("species", ShownSpecies.Key, ShownSpecies.Name);

    /// <summary>The species the racer is shown as — the one before an evolution that happened this turn.</summary>
    private Species ShownSpecies
    {
        // Only a plain evolution counts: not cancelled, with no event and no item, ending in the
        // current species. Its turn must be the current one while playing, or the one before
        // otherwise.
        get
        {
            var evolutions = State.Evolutions;
            if (evolutions is { Length: > 0 })
            {
                var last = evolutions[^1];
                if (last is { Cancelled: false, Event: null, Item: null } && last.To == State.Species
                    && last.Turn == (_playing ? State.Turn : State.Turn - 1))
                    return Pack.GetSpecies(last.From);
            }
            return Species;
        }
    }

    private static string EvolvedText(EvolutionReport e) => CareerText.Format("turn.evolved",
        ("from", CareerText.Name("species", e.From, e.FromName)), ("to", CareerText.Name("species", e.To, e.ToName)));

    /// <summary>What the racer has caught.</summary>
    public IReadOnlyList<WildCatch> Catches => [.. State.Catches.Select(WithTraits)];

    /// <summary>The balls a trainer carries; an unlimited one counts -1.</summary>
    public IReadOnlyList<BallCount> Balls =>
        [.. Content.WildRules.BallList.Select(b => new BallCount(b.Key, CareerShown.Shown(b),
            b.Unlimited ? -1 : State.Balls.GetValueOrDefault(b.Key)))];

    /// <summary>How much the racer matters to one kind.</summary>
    ///
    /// <param name="species">The species.</param>
    public int Friendship(string species) => State.Friends.GetValueOrDefault(species);

    /// <summary>What came by while the racer asked around.</summary>
    public IReadOnlyList<WildVisit> Visits => State.Visits;

    /// <summary>How many wild Pokémon there were about — seen or gone.</summary>
    public int Met => State.Sightings.Length + State.Visits.Length;

    /// <summary>The seed a visit's draws are drawn from.</summary>
    private ulong VisitSeed(int turn, int k)
    {
        // Returns the k-th 64-bit value of the turn's visit stream, since the loop draws k + 1
        // times: k 0 gives the first value, k 2 the third.
        var rng = Rng.Derive(Start.Seed, VisitStream + (ulong)turn);
        var seed = 0UL;
        for (var i = 0; i <= k; i++) seed = rng.NextULong();
        return seed;
    }

    /// <summary>The rolls a visit's shared.</summary>
    private Rng VisitRng(int turn, int k) => Rng.Derive(VisitSeed(turn, k), 1);

    /// <summary>
    /// Six draws in a fixed order. Visitor, Meet and VisitTraits all rely on this order, so moving
    /// one draw shifts every later value and the trait roll that follows. Max(1, ShinyOdds) keeps
    /// the shiny bound positive.
    /// </summary>
    private VisitRolls VisitDraws(Rng rng)
    {
        var appear = rng.Next(100);
        var tier = rng.NextULong();
        var species = rng.NextULong();
        var level = rng.NextULong();
        var shiny = rng.Next(Math.Max(1, Content.WildRules.ShinyOdds));
        var throwRoll = rng.Next(100);
        return new VisitRolls(appear, tier, species, level, shiny, throwRoll);
    }

    /// <summary>The traits of a visitor, rolled after its day's draws.</summary>
    private Traits VisitTraits(int turn, int k, string species, string odds)
    {
        // Rebuilds the visit's stream and discards its six draws, so the trait roll reads the same
        // values Meet's roll did for this turn and k.
        var rng = VisitRng(turn, k);
        var _ = VisitDraws(rng);
        return Content.Individual.Roll(Pack.GetSpecies(species), odds, rng);
    }

    /// <summary>What came by on the racer's day, or null.</summary>
    ///
    /// <param name="action">Today's play.</param>
    /// <param name="race">The race, or null.</param>
    /// <param name="placing">Where they came, only when they raced.</param>
    private ChaseReport? Visitor(CareerAction action, RacePreview? race, int placing)
    {
        var visit = Content.WildRules.Visit;
        var pools = Content.WildRegion;
        // With no wild region set there are no visitors at all.
        if (pools is null) return null;

        // Only visit 0 of the turn is drawn, and every rule below tests the same Appear draw, so
        // at most one visitor comes a day.
        var rng = VisitRng(State.Turn, 0);
        var d = VisitDraws(rng);

        switch (action.Kind)
        {
            case ActionKind.Race when race is not null:
                var now = race.Race;
                var crowd = Content.Scenario.CrowdOf(now);
                {
                    var rule = visit.Spotlight;
                    // A spotlight needs the race to name a spotlight species, a positive chance, a
                    // good enough placing and a low enough draw. Placing 0 still lets first place
                    // through because of Max(1, ...). The visitor's level is the racer's, clamped
                    // to 1..100.
                    if (now.Spotlight is { } known && rule is { Chance: > 0 } && placing <= Math.Max(1, rule.Placing) && d.Appear < rule.Chance)
                    {
                        var facility = crowd ?? Rules.Facilities[0].Key;
                        // With no rarity on the rule, the last tier in TierList is used, then
                        // "rare".
                        var tier = rule.Rarity ?? Content.WildRules.TierList.LastOrDefault()?.Key ?? "rare";
                        var found = new WildSighting(State.Turn, facility, known, Math.Clamp(State.Level, 1, 100), tier, d.Shiny == 0, 1, 0, false) { Stage = StageOf(known) };
                        return Meet(State.Turn, "spotlight", rule, found, d, rng, now.Key, CareerShown.Shown(now));
                    }
                }
                {
                    // Crowd is only tried when the spotlight did not return, using the same draw,
                    // so the chances overlap rather than add. Example: spotlight 30 and crowd 50
                    // with Appear 40 fails the spotlight and meets the crowd; Appear 20 meets the
                    // spotlight. Crowd's placing has no floor of 1.
                    var rule = visit.Crowd;
                    if (rule is { Chance: > 0 } && placing <= rule.Placing && crowd is not null && d.Appear < rule.Chance)
                    {
                        var found = Drawn(pools.For(crowd), crowd, d);
                        if (found is not null) return Meet(State.Turn, "crowd", rule, found, d, rng, now.Key, CareerShown.Shown(now));
                    }
                }
                return null;

            case ActionKind.Picnic:
            {
                var rule = visit.Picnic;
                // Picnic and rest need a positive chance and a pool name; the pool is then drawn
                // like a crowd.
                if (rule is not { Chance: > 0, Pool: not null } || d.Appear >= rule.Chance) return null;
                var found = Drawn(pools.For(rule.Pool), rule.Pool, d);
                return found is null ? null : Meet(State.Turn, "picnic", rule, found, d, rng, null, null);
            }

            case ActionKind.Rest:
            {
                var rule = visit.Rest;
                if (rule is not { Chance: > 0, Pool: not null } || d.Appear >= rule.Chance) return null;
                var found = Drawn(pools.For(rule.Pool), rule.Pool, d);
                return found is null ? null : Meet(State.Turn, "rest", rule, found, d, rng, null, null);
            }
        }
        // Any other action, or a race with no preview, brings no visitor.
        return null;
    }

    /// <summary>A sighting drawn from a pool, within the racer's reach, or null.</summary>
    private WildSighting? Drawn(IEnumerable<WildEntry> list, string facility, VisitRolls d)
    {
        // Entries whose minimum level exceeds the racer's level plus LevelReach are dropped.
        // Example: level 10 and reach 5 keep entries with Min up to 15; none left gives null. The
        // shiny draw must be exactly 0.
        var reach = State.Level + Content.WildRules.LevelReach;
        var eligible = list.Where(e => e.Min <= reach).ToList();
        if (eligible.Count == 0) return null;
        var (entry, level) = PickWild(eligible, d.Tier, d.Species, d.Level, null);
        return new WildSighting(State.Turn, facility, entry.Species, level, entry.Rarity, d.Shiny == 0, 1, 0, false) { Stage = StageOf(entry.Species) };
    }

    /// <summary>What meeting one came to — who they are met, what it left behind, and the words for that.</summary>
    ///
    /// <param name="turn">Whose it is.</param>
    /// <param name="source">What met it.</param>
    /// <param name="rule">The rule it met.</param>
    /// <param name="w">The one met.</param>
    /// <param name="d">Its rolls for the day — the catch's under them too.</param>
    /// <param name="rng">The stream they're drawn from.</param>
    /// <param name="placeKey">The race behind it, if any.</param>
    /// <param name="placeName">The race's name.</param>
    /// <param name="joins">What it's gone to, if not a wrong throw.</param>
    /// <param name="story">The event's words, instead of theirs.</param>
    private ChaseReport Meet(int turn, string source, VisitRule rule, WildSighting w, VisitRolls d, Rng rng, string? placeKey, string? placeName, string? joins = null, string? story = null)
    {
        // Resolves a visitor much like Throw, but with the rule's closeness, no lure bonus and the
        // day's own throw draw rather than the turn's.
        var wild = Content.WildRules;
        var friends = wild.Friends;
        var species = Pack.GetSpecies(w.Species);
        var nice = species.Name;
        var with = CareerText.Name("species", w.Species, nice);
        var before = State.Friends.GetValueOrDefault(w.Species);

        string how;
        BallInfo? ball = null;
        int chance;
        // Precedence is an explicit joins or a joining rule, then shiny, then full friendship,
        // then a throw; all but the throw are certain.
        if (joins != null || rule.Join) { how = joins ?? "join"; chance = 100; }
        else if (w.Shiny) { how = "shiny"; ball = wild.BallList.FirstOrDefault(b => b.Unlimited); chance = 100; }
        else if (before >= friends.Max) { how = "friend"; chance = 100; }
        else
        {
            var capture = CaptureOf(w.Species);
            ball = PickBall(w.Rarity, b => capture.Chance(b.Key, w.Stage, before, rule.Closeness, 0, BuildStyle));
            how = "throw";
            chance = ball is null ? 0 : capture.Chance(ball.Key, w.Stage, before, rule.Closeness, 0, BuildStyle);
        }
        // As in Throw, a counted ball is spent whether the throw lands or not.
        if (ball is { Unlimited: false })
        {
            var left = State.Balls.GetValueOrDefault(ball.Key) - 1;
            if (left > 0) State.Balls[ball.Key] = left; else State.Balls.Remove(ball.Key);
        }

        var caught = how != "throw" || (ball is not null && d.Throw < chance);

        Traits? individual = null;
        int now;
        if (caught)
        {
            now = 0;
            State.Friends.Remove(w.Species);
            // An egg rolls its traits with egg odds; everything else uses the visitor's rarity,
            // from the stream left after the day's draws.
            individual = Content.Individual.Roll(species, how == "egg" ? "egg" : w.Rarity, rng);
            State.Catches = [.. State.Catches, new WildCatch(turn, w.Species, w.Level, w.Shiny, w.Facility, ball?.Key, how) { Source = source }];
        }
        else
        {
            now = Math.Min(friends.Max, before + friends.PerMiss);
            State.Friends[w.Species] = now;
        }
        // Every visitor is logged, caught or not, with missed as the outcome when it got away.
        State.Visits = [.. State.Visits, new WildVisit(turn, source, w.Species, w.Level, w.Rarity, w.Shiny, caught, caught ? how : "missed", placeKey)];

        var level = CareerText.Format(w.Shiny ? "turn.chase.level-shiny" : "turn.chase.level", ("level", w.Level));
        var lead = source switch
        {
            "spotlight" => CareerText.Format("turn.visit.spotlight" + (w.Shiny ? "-shiny" : ""), ("name", with), ("level", level), ("race", placeName)),
            "crowd" => CareerText.Format("turn.visit.crowd" + (w.Shiny ? "-shiny" : ""), ("name", with), ("level", level), ("race", placeName)),
            "picnic" => CareerText.Format("turn.visit.picnic" + (w.Shiny ? "-shiny" : ""), ("name", with), ("level", level), ("race", placeName)),
            "rest" => CareerText.Format("turn.visit.rest" + (w.Shiny ? "-shiny" : ""), ("name", with), ("level", level), ("race", placeName)),
            _ => null,
        };
        // A rule status above 100 selects the asleep wording for caught and missed throws.
        var asleep = rule.Status > 100 ? "-asleep" : "";
        var event0 = how switch
        {
            "join" => CareerText.Get("turn.visit.join"),
            "event" or "egg" => null,
            "shiny" => CareerText.Format("turn.catch.shiny", ("name", with), (BallKind, Prize("turn.ball", ball?.Key, ball?.Name, 1))),
            "friend" => CareerText.Format("turn.catch.friend", ("name", with)),
            _ when ball is null => CareerText.Get("turn.catch.no-ball"),
            _ when caught => CareerText.Format("turn.catch.caught" + asleep, ("name", with), (BallKind, Prize("turn.ball", ball.Key, ball.Name, 1)), ("chance", chance)),
            _ => CareerText.Format("turn.catch.missed" + asleep, ("name", with), (BallKind, Prize("turn.ball", ball!.Key, ball.Name, 1)), ("chance", chance), ("friendship", now)),
        };
        // An event reads as its story plus the level line, and an egg as the story alone.
        // Otherwise the source's lead comes before the outcome, and an unknown source leaves just
        // the outcome.
        var text = how == "event" ? (story + " " + level).Trim()
            : how == "egg" ? (story ?? "")
            : lead is null ? event0 : lead + " " + event0;

        // A visitor is not raced, so both stats are 0, there is no helper and Beside is false; a
        // joining visit reports closeness 100.
        return new ChaseReport(
            w.Species, nice, w.Facility, w.Level, w.Rarity, w.Shiny,
            Content.GetFacility(w.Facility).Stat, 0, 0,
            joins != null || rule.Join ? 100 : rule.Closeness,
            null,
            ball?.Key, ball is null ? null : CareerShown.Shown(ball),
            chance, caught, caught ? how : "missed", before, now, false, text)
        {
            Traits = individual,
            Source = source,
            Place = placeName,
            Status = rule.Status,
        };
    }

    /// <summary>Where a met Pokémon came from, in the trainer's words.</summary>
    public string Where(WildCatch c) => Where(c.Source, c.Turn, c.Facility,
        State.Visits.LastOrDefault(v => v.Turn == c.Turn && v.Source == c.Source && v.Species == c.Species)?.Place);

    /// <summary>Where a visit came from.</summary>
    public string Where(WildVisit v) => Where(v.Source, v.Turn, "", v.Place);

    /// <summary>Where a catch or visit came from, in words.</summary>
    private string Where(string source, int turn, string facility, string? place)
    {
        // Maps a source to its wording. An event is only titled when the place names a known event
        // recorded on that same turn; otherwise it reads as a story, and any unlisted source reads
        // as its facility.
        return source switch
        {
            "camp" => CareerText.Format("turn.where.camp", ("facility", CareerShown.Shown(Content.GetFacility(facility)))),
            "lure" => CareerText.Format("turn.where.lure", ("facility", CareerShown.Shown(Content.GetFacility(facility)))),
            "rumor" => CareerText.Format("turn.where.rumor", ("facility", CareerShown.Shown(Content.GetFacility(facility)))),
            "crowd" => CareerText.Format("turn.where.crowd", ("race", PlaceOrFacility(place, facility))),
            "spotlight" => CareerText.Format("turn.where.spotlight", ("race", PlaceOrFacility(place, facility))),
            "picnic" => CareerText.Get("turn.where.picnic"),
            "rest" => CareerText.Get("turn.where.rest"),
            "rival" => CareerText.Format("turn.where.rival", ("race", PlaceOrFacility(place, facility))),
            "event" when place is not null && Content.Events.Find(place) is not null
                && State.Events.LastOrDefault(ev => ev.Turn == turn && ev.Key == place) is { } rec
                => CareerText.Format("turn.where.event", ("event", EventTitle(rec))),
            "event" => CareerText.Get("turn.where.story"),
            _ => CareerText.Format("turn.where.facility", ("facility", CareerShown.Shown(Content.GetFacility(facility)))),
        };
    }
}

public sealed partial class CareerRun
{
    /// <summary>One visit's rolls, in the order VisitDraws makes them.</summary>
    private readonly record struct VisitRolls(int Appear, ulong Tier, ulong Species, ulong Level, int Shiny, int Throw);
}
