using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
    // "What does turning it down do?" reads off the same source the card does, so when points
    // change, the preview changes with them.
    EventOutcomeView View(EventOutcomeInfo o, EventRecord r, string? evolves, string? bag = null, int? chance = null,
        StoryHint[]? story = null, string? partnerTo = null, bool stays = false, string? teaches = null)
    {
        var card = DeckEffect("events");
        int Up(int n) => CardEffects.Boost(n, card);
        var s = o.Stats;
        // The flat All amount is added to each of the five stats before the card boost, so the
        // boost applies to it too.
        var adds = new StatBlock((s?.Speed ?? 0) + o.All, (s?.Stamina ?? 0) + o.All, (s?.Power ?? 0) + o.All, (s?.Guts ?? 0) + o.All, (s?.Focus ?? 0) + o.All);
        var boosted = new StatBlock(Up(adds[0]), Up(adds[1]), Up(adds[2]), Up(adds[3]), Up(adds[4]));
        int energy = CardEffects.Boost(o.Energy, DeckEffect("evRec"));
        // A condition is only offered while the racer holds fewer copies than its duplicate cap,
        // so the preview and the applied list agree on what actually lands.
        var adopts = (o.Add ?? []).Where(c => State.Conditions.Count(have => have == c) < Content.Events.DuplicateCap(c)).ToArray();
        // Only cures for conditions the racer has are listed, and each once, so the story never
        // reports curing something absent.
        var leaves = (o.Cure ?? []).Distinct().Where(State.Conditions.Contains).ToArray();
        // A bond change needs a partner on the record; a negative partner index means none, and
        // indexing Bonds with it would fail when applying.
        int bond = r.Partner >= 0 ? o.Bond : 0;
        int bondAll = _deck.Length > 0 ? o.BondAll : 0;
        string? skill = o.Hint > 0 ? r.Skill : null;
        int hint = skill != null ? o.Hint : 0;
        var style = StyleStep(o);
        var move = teaches == null ? null : Pack.Moves.FirstOrDefault(v => v.Key == teaches);
        string? moveName = move == null ? null : CareerText.Name("move", move.Key, move.Name);
        var story2 = new List<string>();
        if (moveName != null) story2.Add(CareerText.Format("turn.out.teaches", ("racer", RacerName), ("move", moveName)));
        for (int i = 0; i < 5; i++) if (adds[i] != 0) story2.Add(CareerText.Format("turn.out.stat", ("stat", StatName((Stat)i)), ("n", Signed(adds[i]))));
        if (energy != 0) story2.Add(CareerText.Format("turn.out.energy", ("n", Signed(energy))));
        if (o.Mood != 0) story2.Add(CareerText.Format("turn.out.mood", ("n", Signed(o.Mood))));
        if (o.SkillPoints != 0) story2.Add(CareerText.Format("turn.out.skill-points", ("n", Signed(o.SkillPoints))));
        if (bond != 0) story2.Add(CareerText.Format("turn.out.bond", ("partner", Bef(r)), ("n", Signed(bond))));
        if (bondAll != 0) story2.Add(CareerText.Format("turn.out.bond-all", ("n", Signed(bondAll))));
        if (hint != 0) story2.Add(CareerText.Format("turn.out.hint", ("skill", SkillName(skill)), ("n", hint)));
        if (o.Exp != 0) story2.Add(CareerText.Format("turn.out.exp", ("n", Signed(o.Exp))));
        if (o.Friendship != 0) story2.Add(CareerText.Format("turn.out.friendship", ("n", Signed(o.Friendship))));
        if (style is { } st) story2.Add(CareerText.Format("turn.out.style", ("style", Apts.Shown(st.style)), ("from", st.from), ("to", st.to)));
        story2.AddRange(adopts.Select(c => CareerText.Format("turn.out.condition-add", ("name", Conditions.Where(i => i.Key == c).Select(i => i.Display).DefaultIfEmpty(c).First()))));
        story2.AddRange(leaves.Select(c => CareerText.Format("turn.out.condition-cure", ("name", Conditions.Where(i => i.Key == c).Select(i => i.Display).DefaultIfEmpty(c).First()))));
        if (evolves != null) story2.Add(CareerText.Format("turn.out.evolves", ("to", Continues(evolves))));
        var boost = new int[5];
        if (partnerTo != null && EvolveBoost > 0) boost[(int)PartnerSpecialty(r.Partner).Stat] = EvolveBoost;
        if (partnerTo != null)
            story2.Add(EvolveBoost > 0
                ? CareerText.Format("turn.out.partner-evolves-boost", ("partner", Bef(r)), ("to", Continues(partnerTo)), ("n", EvolveBoost), ("stat", StatName(PartnerSpecialty(r.Partner).Stat)))
                : CareerText.Format("turn.out.partner-evolves", ("partner", Bef(r)), ("to", Continues(partnerTo))));
        if (stays && Content.Cards.For(_partners[r.Partner].Key)?.Stays is { } ability)
            story2.Add(CareerText.Format("turn.out.stays", ("partner", Bef(r)), ("perk", CardEffects.Name(ability.Kind)), ("value", CardEffects.Value(ability.Kind, Content.Partners.CardRule.Scale(ability.Value), null))));
        string? item = bag == null ? null : Content.WildRules.FindRule.Name(bag);
        string? itemEvolves = bag == null ? null : EvolvesWith(bag);
        if (bag is not null) story2.Add(itemEvolves is not null
            ? CareerText.Format("turn.out.bag-evolves", ("item", ItemName(bag, item!)), ("racer", RacerName), ("to", Continues(itemEvolves)))
            : CareerText.Format("turn.out.bag", ("item", ItemName(bag, item!))));
        var told = story ?? [];
        // Gold hints are listed before ordinary ones; OrderBy is stable, so each group keeps its
        // given order.
        foreach (var h in told.OrderBy(h => h.Gold ? 0 : 1))
            story2.Add(CareerText.Format(h.Gold ? "turn.out.gold-hint" : "turn.out.hint", ("skill", SkillName(h.Skill)), ("n", h.Levels)));
        // CardStats and CardEnergy are what the deck added on top of the raw outcome, the boosted
        // value minus the unboosted one; with a raw +10 boosted to +12, CardStats shows 2.
        return new EventOutcomeView(chance ?? o.Chance, boosted, energy, o.Mood, o.SkillPoints, bond, bondAll, hint, skill, o.Exp, o.Friendship, new ValueList<string>(adopts), new ValueList<string>(leaves), evolves,
            story2.Count == 0 ? CareerText.Get("turn.out.nothing") : string.Join(", ", story2))
        { Item = bag, ItemName = item, ItemEvolves = itemEvolves, CardStats = new StatBlock(boosted[0] - adds[0], boosted[1] - adds[1], boosted[2] - adds[2], boosted[3] - adds[3], boosted[4] - adds[4]), CardEnergy = energy - o.Energy, Style = style?.style, StyleFrom = style?.from ?? default, StyleTo = style?.to ?? default, Story = new ValueList<StoryHint>(told), PartnerEvolves = partnerTo, PartnerStays = stays, PartnerBoost = new StatBlock(boost[0], boost[1], boost[2], boost[3], boost[4]), Teaches = moveName != null ? teaches : null, TeachesName = moveName };
    }

    // What one pass over the style steps would do: where the style is, and how high this one pass
    // raises it — none, when the cap is already there.
    (Apt style, Grade from, Grade to)? StyleStep(EventOutcomeInfo o)
    {
        if (!Start.NoStyleSteps
            && Apts.Parse(o.Style) is { } style && Apts.IsStyle(style) && StyleGrades is not null)
        {
            var from = GradeOf(style);
            var steps = StepsOf(style);
            var to = CoachGrades.Raise(Grades.Of(Species, style), steps.Capped + 1, steps.Visit, CoachRules.StartRules.Cap);
            // A higher grade compares lower here, so the pass counts only when the raised grade
            // sorts below the current one; otherwise the style is already at the cap and nothing
            // is shown.
            return to >= from ? null : (style, from, to);
        }
        return null;
    }

    public EventResult ChooseEvent(int choice)
    {
        var r = PendingRecord ?? throw new InvalidOperationException("There's no event waiting for an answer.");
        var ev = Played(r);
        var choices = ChoicesOf(ev, r);
        if (choice < 0 || choice >= choices.Count)
            throw new ArgumentException($"The event '{r.Key}' has choices 0-{choices.Count - 1}, not {choice}.");
        var (c, evolves, condition, bag) = choices[choice];
        var outs = Outcomes(ev, r, c);
        // The roll is this event's, at this turn, on its own seed — so it replays, and it doesn't
        // borrow the race's. Counted on top of how many EVENTS this career has seen, not total turns:
        // a rewatch isn't the racer living through another turn.
        var seen = State.Events.TakeWhile(e => e != r).Count(e => !Content.Events.IsRewatch(e.Key));
        // The count starts at one so the first event of a career still derives a distinct stream
        // from the turn seed.
        int roll = Rng.Derive(EventSeed(r.Turn, 2), 1 + (ulong)seen).Next(100);
        int k = 0;
        while (k < outs.Count - 1 && roll >= outs[k].Chance) roll -= outs[k++].Chance;
        var (o, chance, story) = outs[k];
        string? partnerTo = PartnerTo(r, c);
        bool stays = c.Stays && r.Evolving != null;
        var view = View(o, r, evolves, bag, chance, story, partnerTo, stays, c.Teaches);
        string title = EventTitle(r);
        var tts = TextEvolution(evolves, condition, bag);
        string pick = ChoiceLabel(ev, r, c, tts);
        string line = OutcomeLine(ev, r, c, o, tts);
        // Stats are cloned before any change so the reported delta covers everything this answer
        // did, including capping and a partner evolution boost.
        var before = (int[])State.Stats.Clone();
        int eBefore = State.Energy, spBefore = State.SkillPoints, lvBefore = State.Level, xBefore = State.Exp;
        var moodBefore = State.Mood;
        // Gains go through Capped, losses only floor at zero, so a negative stat change is never
        // limited by the stat's cap.
        for (int i = 0; i < 5; i++) State.Stats[i] = view.Stats[i] >= 0 ? Capped(i, view.Stats[i]) : Math.Max(0, State.Stats[i] + view.Stats[i]);
        State.Energy = Math.Clamp(State.Energy + view.Energy, 0, State.EnergyMax);
        ShiftMood(o.Mood);
        State.SkillPoints = Math.Max(0, State.SkillPoints + o.SkillPoints);
        int bondCap = Content.Partners.Bond.Max;
        if (view.Bond != 0) State.Bonds[r.Partner] = Math.Clamp(State.Bonds[r.Partner] + view.Bond, 0, bondCap);
        if (view.BondAll != 0)
            for (int i = 0; i < _deck.Length; i++) State.Bonds[i] = Math.Clamp(State.Bonds[i] + view.BondAll, 0, bondCap);
        // Each hint level goes through RaiseHint one at a time so every step is checked against
        // the hint level cap.
        for (int h = 0; h < view.Hint; h++) RaiseHint(view.HintSkill!);
        foreach (var h in view.Story)
            for (int i = 0; i < h.Levels; i++) RaiseHint(h.Skill);
        State.Friendship = Math.Clamp(State.Friendship + o.Friendship, 0, Content.Events.Friendship.Max);
        // Style steps are earned now and never expire: one step each.
        if (view.Style is { } a)
        {
            State.Steps ??= [];
            var s = StepsOf(a);
            State.Steps[Apts.Key(a)] = s with { Event = s.Event + 1 };
        }
        // Cures are removed before adds are appended, so an outcome that both cures and adds the
        // same condition leaves it held.
        State.Conditions = State.Conditions.Where(have => !view.Cures.Contains(have)).Concat(view.Adds).ToArray();
        var ev2 = evolves == null ? null : Evolve(evolves, Content.Evolutions.Text(condition), r.Turn, r.Key);
        if (bag != null) GiveItem(bag);
        // Learned moves are cleared before exp and teaching so TakeLearned returns only what this
        // answer caused.
        _learned.Clear();
        var evCatch = GainExp(o.Exp, r.Turn);
        var teach = c.Teaches is { } teaches ? TeachPartnerMove(teaches) : null;
        var learned = TakeLearned();
        // An evolution from the answer itself wins; the one from levelling up through exp is
        // reported only when there was none.
        ev2 ??= evCatch;
        // The answer and its outcome are stored on the record, which then reads as answered, and the
        // marker is appended to the choices, so a replay runs this same answer again.
        State.Events = State.Events.Select(e => e == r ? e with { Choice = choice, Outcome = k } : e).ToArray();
        _choices.Add($"{EventPrefix}{r.Key}:{choice}");
        PartnerEvolution? partner = null;
        if (partnerTo != null || stays)
        {
            var i = r.Partner;
            var from = _partners[i];
            if (partnerTo != null)
            {
                // Partner forms start as the starting keys the first time any partner evolves, so
                // the other slots keep their current species.
                State.PartnerForms ??= [.. _start.Select(s => s.Key)];
                var forms = State.PartnerForms;
                forms[i] = partnerTo;
                State.PartnerForms = forms;
                _partners[i] = Pack.GetSpecies(partnerTo);
                var stat = PartnerSpecialty(i).Stat;
                int had = State.Stats[(int)stat];
                // The evolution boost goes through Capped, and Boost is what actually landed,
                // which can be less than EvolveBoost near the cap.
                if (EvolveBoost > 0) State.Stats[(int)stat] = Capped((int)stat, EvolveBoost);
                partner = new PartnerEvolution(i, from.Key, partnerTo, from.Name, _partners[i].Name) { Stat = stat, Boost = State.Stats[(int)stat] - had };
            }
            // The card is rebuilt whenever the partner evolves or stays, so its effects follow the
            // new species.
            _cards[i] = CardOf(i, _partners[i].Key, null);
        }
        if (view.Story.Count > 0) line = (line + " " + StoryText(view.Story)).Trim();
        if (learned.Count > 0) line = (line + " " + LearnedText(learned)).Trim();
        if (ev2 != null && evolves == null) line = (line + " " + EvolvedText(ev2)).Trim();
        if (bag != null) line = (line + " " + BagText(bag)).Trim();
        var catchReport = EventCatch(ev, r);
        if (catchReport is not null) line = (line + " " + catchReport.Text).Trim();
        var delta = new StatBlock(State.Stats[0] - before[0], State.Stats[1] - before[1], State.Stats[2] - before[2], State.Stats[3] - before[3], State.Stats[4] - before[4]);
        return new EventResult(r.Turn, r.Key, title, choice, pick, view, line, delta, State.Energy - eBefore, moodBefore, State.Mood, State.SkillPoints - spBefore, view.Adds, view.Cures, State.Exp - xBefore, State.Level, ev2)
        { Catch = catchReport, Item = bag, Use = bag == null ? null : StoneFor(bag), Learned = learned, Partner = partner, Taught = teach };
    }

    // The hints a venue race's own skill rides in with. The venue is the goal's course.
    List<(string skill, string name)> VenueHints(int turn)
    {
        var hints = new List<(string, string)>();
        if (Start.NoVenueHints || !Content.Scenario.Rules.Skills) return hints;
        int last = 0;
        foreach (var goal in Content.Scenario.Goals.OrderBy(g => g.Turn))
        {
            // The window is clamped at the previous goal rather than starting before the last race ended.
            int from = Math.Max(goal.Turn - VenueHintLead, last);
            last = goal.Turn;
            // Only the turn where a goal's window opens gives the hint, and never once the goal's
            // own turn has been reached.
            if (from != turn || goal.Turn <= turn) continue;
            if (VenueSkill(Pack.GetCourse(goal.Course)) is not { } skill) continue;
            string key = HintTarget(skill.Key);
            RaiseHint(key);
            hints.Add((key, goal.Name));
        }
        return hints;
    }

    // The venue's own normal, where there is one — the one its early events hint at.
    public SkillInfo? VenueSkill(Course course) => course.Venue == null ? null : Pack.Skills.Values.FirstOrDefault(s => s.Tier == "normal" && s.Venue == course.Venue);

    void RaiseHint(string skill)
    {
        // Hints are stored under the hint target, so a skill and whatever it maps onto share one
        // level.
        skill = HintTarget(skill);
        int have = State.SkillHints.GetValueOrDefault(skill, 0);
        if (have < Content.Partners.Hint.MaxLevel) State.SkillHints[skill] = have + 1;
    }

    // What's for sale right now, with the price at whatever the racer's hints earn.
    public IReadOnlyList<ShopSkill> Shop() => [.. Pack.Skills.Values.Where(Stocked).Select(ShopItem)];

    // One skill's entry by key — the replay's way in, and the same thing the screen's cursor asks.
    public ShopSkill ShopItem(string key) => Pack.Skills.TryGetValue(key, out var s) ? ShopItem(s) : throw new ArgumentException($"No skill '{key}'.");

    // One skill's entry, whatever's asking about it.
    ShopSkill ShopItem(SkillInfo s)
    {
        var hint = Content.Partners.Hint;
        int earned = State.SkillHints.GetValueOrDefault(s.Key, 0), off = hint.Discount(earned), price = s.Cost * (100 - off) / 100;
        bool have = State.Skills.Contains(s.Key);
        bool better = have && Pack.Skills.Values.Any(v => v.Upgrades == s.Key);
        // A star skill can't be bought until at least one hint for it has been earned.
        bool star = s.Star && earned == 0;
        var next = s.Upgrades != null && Pack.Skills.TryGetValue(s.Upgrades, out var n) ? n : null;
        // The price is the list cost less the hint level's discount, in percent. Buying a skill
        // whose base isn't owned also charges the base's discounted price, since
        // Buy adds the base too.
        int cost = price + (next is not null && !State.Skills.Contains(next.Key) ? next.Cost * (100 - hint.Discount(State.SkillHints.GetValueOrDefault(next.Key, 0))) / 100 : 0);
        bool fits = SkillTriggers.Usable(s, Content.Scenario.Rules);
        string? why = !Content.Scenario.Rules.Skills ? CareerText.Format("skill-shop.no-skills", ("scenario", CareerShown.ShownName(Content.Scenario)))
            : have ? CareerText.Get(better ? "skill-shop.replaced" : "skill-shop.learned")
            : star ? CareerText.Format("skill-shop.star-only", ("partner", PartnerName(s.Partner)))
            : !Stocked(s) ? CareerText.Get("skill-shop.not-stocked")
            : !fits ? CareerText.Format(s.When.Contains("dueling") ? "skill-shop.no-duels" : "skill-shop.no-cornering", ("scenario", CareerShown.ShownName(Content.Scenario)))
            : cost > State.SkillPoints ? CareerText.Format("skill-shop.costs", ("price", cost), ("points", State.SkillPoints)) : null;
        return new ShopSkill(s, s.Cost, earned, off, cost, have, better, fits, why);
    }

    // Who a partner's species is, said the way the rest of the screen says it: the pack's name
    // in the active language, otherwise the species' own key.
    string PartnerName(string species)
    {
        var s = Pack.FindSpecies(species);
        return s is null ? species : CareerText.Name("species", s.Key, s.Name);
    }

    // Spends what's been earned on a skill from the shop. Throws on anything the screen should
    // have greyed out — a replay runs on recorded keys and must never find out here.
    public SkillPurchase Buy(string key)
    {
        var item = ShopItem(key);
        if (!item.CanBuy) throw new ArgumentException($"Can't buy {item.Skill.Name}: {item.Why}");
        var s = item.Skill;
        string? retire = s.Upgrades != null && !State.Skills.Contains(s.Upgrades) ? s.Upgrades : null;
        // Price is the full cost including any base, as computed by the shop entry.
        State.SkillPoints -= item.Price;
        State.Skills = retire == null
            ? [.. State.Skills, key]
            : [.. State.Skills.Append(retire), key];   // the base first
        _choices.Add(BuyPrefix + key);
        return new SkillPurchase(key, s.Name, item.Price, item.HintLevel, retire, State.SkillPoints);
    }

    // The prefix is also how ReplayCommand tells a shop purchase from a turn, whose keys can't start with it.
    public static bool IsBuy(string choice) => choice.StartsWith(BuyPrefix, StringComparison.Ordinal);

    // And cancelled evolutions.
    public static bool IsCancel(string choice) => choice.StartsWith(CancelPrefix, StringComparison.Ordinal);

    // And event choices. "event:<event key>:<choice>", with the index last — keys can hold a colon.
    public static bool IsEvent(string choice) => choice.StartsWith(EventPrefix, StringComparison.Ordinal);

    // And the Everstone on a pending evolution.
    public static bool IsEverstone(string choice) => choice.StartsWith(EverstonePrefix, StringComparison.Ordinal);

    // And item uses.
    public static bool IsUse(string choice) => choice.StartsWith(UsePrefix, StringComparison.Ordinal);

    // A turn's choice: anything that isn't one of the above or a retry.
    public static bool IsTurn(string choice) => !IsBuy(choice) && !IsCancel(choice) && !IsEvent(choice) && !IsEverstone(choice) && !IsUse(choice) && !IsRetry(choice);

    // How a run's record, which is what the save is, plays back one choice — a turn,
    // "event:"/"cancel:"/"everstone:", or a "buy:"/"use:". Record the choices, never the outcome.
    public TurnReport? Replay(string choice)
    {
        if (IsRetry(choice)) return Retry();
        if (IsBuy(choice)) { Buy(choice[BuyPrefix.Length..]); return null; }
        if (IsUse(choice)) { Use(choice[UsePrefix.Length..]); return null; }
        // "cancel:..." — plays only against the offer waiting now; anything else throws.
        if (IsCancel(choice)) { if (PendingEvolution?.Cancel != choice) throw new ArgumentException($"'{choice}' isn't an evolution to cancel now."); CancelEvolution(); return null; }
        // "everstone:..." — hold the stone, against the same offer.
        if (IsEverstone(choice)) { if (PendingEvolution?.Everstone != choice) throw new ArgumentException($"'{choice}' isn't an evolution to hold an Everstone against now."); HoldEverstone(); return null; }
        if (IsEvent(choice))
        {
            // "<event key>:<choice>" — keys can hold colons too, so the index is what follows the
            // LAST one, and the key has to be the event waiting.
            var spec = choice[EventPrefix.Length..];
            int cut = spec.LastIndexOf(':');
            // NumberStyles.None rejects signs and spaces, so only plain digits count as a choice
            // index.
            if (cut < 0 || !int.TryParse(spec[(cut + 1)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int pick) || PendingRecord?.Key != spec[..cut])
                throw new ArgumentException($"'{choice}' isn't an answer to the event waiting now.");
            ChooseEvent(pick);
            return null;
        }
        var action = CareerAction.Parse(choice);
        return Play(action);
    }

    // ---- The badge against the finish ----

    // The skills the racer races with — bases whose upgrade is owned left out.
    public IReadOnlyList<string> RaceSkills => [.. State.Skills.Where(k => !State.Skills.Any(g => Pack.Skills.TryGetValue(g, out var s) && s.Upgrades == k))];

    /// <summary>
    /// The summed skill costs are scaled by the scenario's percentage, with integer division; 250
    /// at 40 gives 100.
    /// </summary>
    public int SkillScore => State.Skills.Sum(k => Pack.Skills.TryGetValue(k, out var s) ? s.Cost : 0) * Content.Scenario.SkillScore / 100;
}
