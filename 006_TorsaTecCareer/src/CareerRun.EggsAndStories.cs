using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed partial class CareerRun
{
	private ChaseReport? EventCatch(EventInfo e, EventRecord r)
	{
		var ec = e.Catch;
		var wild = Content.WildRegion;
		if (ec is null || wild is null) return null;
		var rng = VisitRng(r.Turn, 1);
		var draws = VisitDraws(rng);
		// The appear draw must come under the event's chance for anything to join.
		if (draws.Appear >= ec.Chance) return null;
		// Where: the event's own pool, else the partner's ground when one is with the racer, else the racer's own.
		var where = ec.Pool ?? (r.Partner >= 0 ? PartnerSpecialty(r.Partner).Key
			: Rules.Facilities[Content.Specialty(Species)].Key);
		WildSighting? s;
		if (ec.Species != null)
		{
			// With no set level the racer's level is used, held within 1 to 100.
			var level = ec.Level > 0 ? ec.Level : Math.Clamp(State.Level, 1, 100);
			// A set species joins at the last tier, shiny on a shiny draw of 0.
			s = new WildSighting(r.Turn, where, ec.Species, level, Content.WildRules.TierList.LastOrDefault()?.Key ?? "rare", draws.Shiny == 0, 1, 0, false);
		}
		else
			s = Drawn(wild.For(where), where, draws) is { } drawn ? drawn with { Turn = r.Turn } : null;
		if (s is null) return null;
		// An egg turns the sighting into the first stage of its line at level 1.
		if (ec.Egg) s = s with { Species = Content.Evolutions.First(s.Species), Level = 1 };
		var pokemon = CareerText.Name("species", s.Species, Pack.GetSpecies(s.Species).Name);
		var story = (ec.Text != null
			? CareerText.Content(CareerKeys.Catch(e.Key), ec.Text)
			: CareerText.Get(ec.Egg ? "turn.event.egg" : "turn.event.joined")).Replace("{species}", pokemon);
		var text = Fill(story, r, null);
		return Meet(r.Turn, "event", new VisitRule(100, 0, null, 100, 100, true, null), s, draws, rng, e.Key, EventTitle(r), ec.Egg ? "egg" : "event", text);
	}

	/// <summary>The egg's own draws: whether it hatches shiny, and a word for picking its skill.</summary>
	private (bool, ulong) EggDraws()
	{
		var rng = Rng.Derive(Start.Seed, EggStream);
		return (rng.Next(Math.Max(1, Content.WildRules.ShinyOdds)) == 0, rng.NextULong());
	}

	/// <summary>The hatchling's traits for the run's egg, or for a plain egg of the species when the run has none.</summary>
	private Traits? HatchTraits(string species) => HatchlingTraits(Content, Pack,
		Start.Egg ?? new CareerEgg(0, species, null, null, null, 1, false, false), Start.Seed);

	/// <summary>What an egg hatches with: a seeded roll past the egg's own draws, with what the egg
	/// passes on laid over it; <paramref name="inherit"/> off keeps the roll.</summary>
	public static Traits HatchlingTraits(CareerContent content, ContentPack pack, CareerEgg egg, ulong seed, bool inherit = true)
	{
		var rng = Rng.Derive(seed, EggStream);
		// Burns the same two draws EggDraws takes (shiny roll, then skill word), so the traits
		// roll starts past them and never reuses those values.
		rng.Next(Math.Max(1, content.WildRules.ShinyOdds));
		rng.NextULong();
		var spec = pack.GetSpecies(egg.Species);
		var traits = content.Individual.Roll(spec, "egg", rng);
		return inherit ? EggInheritance.Pass(egg, traits, content.Individual, spec) : traits;
	}

	/// <summary>Past the egg's other draws: one roll for the nature, one for the hidden ability.</summary>
	private (int, int) InheritDraws()
	{
		var rng = Rng.Derive(Start.Seed, EggStream);
		// Skips six words on the egg stream so the nature and hidden-ability rolls never reuse the
		// shiny, skill or trait draws made earlier on it.
		for (var k = 0; k < 6; k++) rng.NextULong();
		return (rng.Next(100), rng.Next(100));
	}

	/// <summary>Whether the racer's ability is a hidden one of its species.</summary>
	public bool HasHiddenAbility =>
		Start.Ability is { } a && Pack.FindSpecies(Start.Species) is { } s
		&& s.Abilities.Any(x => x.Key == a && x.Hidden);

	public bool HasEverstone => Items.Any(i => i.Kind == "everstone" && i.Count > 0);

	public EggStatus? Egg
	{
		get
		{
			if (Start.Egg is not { } e) return null;
			return new EggStatus(e, Pack.GetSpecies(e.Species).Name,
				e.Parent is { } p ? Pack.FindSpecies(p)?.Name : null,
				e.Skill is { } s && Pack.Skills.TryGetValue(s, out var si) ? si.Name : null,
				Content.HaulRules.Eggs.Hint, State.EggSteps, Content.HaulRules.Eggs.Sessions, Hatching);
		}
	}

	/// <summary>The hatch on record with its traits, or once the run is over what the waiting egg
	/// would have hatched as.</summary>
	private HatchRecord? Hatching => State.Hatched is { } h
		? h with { Traits = h.Traits ?? HatchTraits(h.Species)! }
		: IsOver && Start.Egg is { } egg
			? new HatchRecord(State.Turn - 1, egg.Species, EggDraws().Item1, null, true) { Traits = HatchTraits(egg.Species)! }
			: null;

	/// <summary>Hatches the run's egg: hints its skill, records the hatch and tells of it.</summary>
	private EggHatch Hatch()
	{
		var egg = Start.Egg!;
		var whisper = egg.Skill is { } s1 && Pack.Skills.ContainsKey(s1) ? egg.Skill : null;
		// Raises the hint once per Hint setting, so the hatch message reads the level after all
		// raises.
		if (whisper is not null) for (var k = 0; k < Content.HaulRules.Eggs.Hint; k++) RaiseHint(whisper);
		// Shiny comes from the same egg stream as the left-over report, so both always agree.
		var shiny = EggDraws().Item1;
		var traits = HatchTraits(egg.Species);
		State.Hatched = new HatchRecord(State.Turn, egg.Species, shiny, whisper, false);
		var name = Pack.GetSpecies(egg.Species).Name;
		var skill = whisper is not null ? Pack.Skills[whisper].Name : null;
		var level = whisper is not null ? State.SkillHints.GetValueOrDefault(whisper) : 0;
		var words = EggInheritance.Words(egg, Content, Pack);
		var parent = egg.Parent is { } p ? Pack.FindSpecies(p)?.Name : null;
		var parts = new List<string>()
		{
			CareerText.Format(shiny ? "turn.hatch.shiny" : "turn.hatch", ("name", CareerText.Name("species", egg.Species, name))),
		};
		if (whisper is not null) parts.Add(CareerText.Format("turn.hatch.hint", ("skill", SkillName(whisper)), ("level", level)));
		if (words.Count > 0)
			parts.Add(parent is not null
				? CareerText.Format("turn.hatch.from", ("parent", CareerText.Name("species", egg.Parent, parent)), ("traits", string.Join(", ", words)))
				: CareerText.Format("turn.hatch.from-parent", ("traits", string.Join(", ", words))));
		var blurb = string.Join(" ", parts);
		return new EggHatch(egg.Species, name, shiny, whisper, skill, level, State.EggSteps, blurb)
		{
			Traits = traits
		};
	}

	/// <summary>The egg the run leaves behind: the first stage of the racer's line with one of its plain
	/// skills, and the nature, stars and hidden ability the draws pass on.</summary>
	private CareerEgg LeftEgg()
	{
		var skills = RaceSkills.Where(k => !Pack.Skills.TryGetValue(k, out var s) || (!s.Star && !s.Inherited)).ToList();
		// The skill is picked from the egg's second word modulo the count of plain skills, so the
		// same seed always leaves the same skill. Unknown skills stay in the pool.
		var skill = skills.Count == 0 ? null : skills[(int)(EggDraws().Item2 % (ulong)skills.Count)];
		var inherit = Content.HaulRules.Eggs.Inheritance;
		var draws = InheritDraws();
		var everstone = HasEverstone;
		// Nature passes only when it is a known nature and the draw (0–99) falls under the chance;
		// an everstone swaps in its own chance.
		var nature = Content.Individual.Nature(Start.Nature) is not null && draws.Item1 < (everstone ? inherit.Everstone : inherit.Nature) ? Start.Nature : null;
		// Stars drop by StarsBelow but never below 1 or above the maximum; 4 stars with StarsBelow
		// 1 gives 3.
		var stars = inherit.StarsBelow is { } below ? Math.Clamp(Start.Stars - below, 1, Content.Individual.MaxStars) : 1;
		var hidden = HasHiddenAbility && draws.Item2 < inherit.Hidden;
		return new CareerEgg(0, Content.Evolutions.First(State.Species), skill, State.Species, nature, stars,
			hidden, everstone && nature is not null);
	}

	public IReadOnlyList<BallCount> Kept => Content.WildRules.BallList
		.Where(b => !b.Unlimited).Select(b => new BallCount(b.Key, CareerShown.Shown(b),
			Math.Min(State.Balls.GetValueOrDefault(b.Key), Content.HaulRules.BagMax(b.Key))))
		.Where(b => b.Count > 0).ToArray();

	/// <summary>
	/// Items lose their held mark and are capped at the haul's item limit; items capped to zero
	/// drop out.
	/// </summary>
	public IReadOnlyList<ItemCount> KeptItems => Items.Select(i => i with { Count = Math.Min(i.Count, Content.HaulRules.Items), Held = false }).Where(i => i.Count > 0).ToArray();
	public IReadOnlyList<ConditionInfo> Conditions => Held.ToArray();
	private IEnumerable<ConditionInfo> Held => HeldIndexed.Select(x => x.Info);

	/// <summary>Held conditions with their place in the events' list (the place picks their rolls).</summary>
	private IEnumerable<(int Index, ConditionInfo Info)> HeldIndexed
	{
		get
		{
			var i = 0;
			foreach (var c in Content.Events.Conditions)
			{
				if (State.Conditions.Contains(c.Key)) yield return (i, c);
				i++;
			}
		}
	}

	/// <summary>
	/// Conditions follow the events' list order, so the first bad one listed there is taken.
	/// </summary>
	private ConditionInfo? WorstCondition() => Held.FirstOrDefault(c => !c.Good);

	/// <summary>A stream of its own per turn; k picks the word drawn from it.</summary>
	private ulong EventSeed(int turn, int k)
	{
		var rng = Rng.Derive(Start.Seed, EventStream + (ulong)turn);
		var draw = 0UL;
		// Draws k+1 words and keeps the last: k = 0 gives the stream's first word, k = 1 its
		// second, so different k give unrelated seeds for the same turn.
		for (var i = 0; i <= k; ++i) draw = rng.NextULong();
		return draw;
	}

	private int[][] ConditionRolls(int turn)
	{
		var seed = EventSeed(turn, 0);
		return Content.Events.Conditions.Select((_, i) =>
		{
			// Each condition gets a sub-stream keyed by its place in the events' list, so one
			// condition's rolls do not change when others are held or dropped.
			var rng = Rng.Derive(seed, 1UL + (ulong)i);
			// Slot 0 is drawn but unused here; slot 1 decides the energy change and slot 2 decides
			// wearing off.
			return new[] { rng.Next(100), rng.Next(100), rng.Next(100) };
		}).ToArray();
	}

	private string? ConditionsTurnEnd(int[][] rolls)
	{
		var said = new List<string>();
		// Iterates a copied list because a worn-off condition is removed from State.Conditions
		// inside the loop.
		foreach (var (i, c) in HeldIndexed.ToList())
		{
			if (c.Energy != 0 && rolls[i][1] < c.EnergyChance)
			{
				var before = State.Energy;
				State.Energy = Math.Clamp(State.Energy + c.Energy, 0, State.EnergyMax);
				// Only reports when the clamp left a real change; at full or empty energy nothing
				// is said.
				if (State.Energy != before) said.Add(CareerText.Format(c.Energy < 0 ? "turn.condition.dozed" : "turn.condition.perked", ("racer", RacerName), ("condition", CareerShown.Shown(c)), ("n", Signed(State.Energy - before))));
			}
			if (c.WearOff > 0 && rolls[i][2] < c.WearOff)
			{
				State.Conditions = State.Conditions.Where(k => k != c.Key).ToArray();
				said.Add(CareerText.Format(c.Good ? "turn.condition.no-longer" : "turn.condition.got-over", ("condition", CareerShown.Shown(c))));
			}
		}
		return said.Count == 0 ? null : string.Join(" ", said);
	}

	/// <summary>
	/// Only the earliest unanswered record is offered.
	/// </summary>
	private EventRecord? PendingRecord => State.Events.FirstOrDefault(e => !e.Answered);
	public EventOffer? PendingEvent => PendingRecord is { } r ? Offer(r) : null;
	private List<RaisedEvent> RaiseEvent(CareerAction action, OptionPreview option, bool failed, bool loafed, int placing, bool evolved)
	{
		var ev = Content.Events;
		var raised = new List<RaisedEvent>();
		if (State.Ended is null && State.Turn < Rules.Turns)
		{
			// Its own stream, every draw made up front: a turn draws the same whatever it brings.
			var rng = Rng.Derive(EventSeed(State.Turn, 1), 1);
			var chance = rng.Next(100);
			var pickPartner = rng.Next(1000);
			var pickOther = rng.Next(100);
			var drawOther = rng.NextULong();
			var pickSpeak = rng.Next(1000);
			var pickSkill = rng.Next(1000);
			var pickStone = rng.Next(1000);
			var redraw = rng.NextULong();
			var fresh = new List<EventRecord>();
			if (action.Kind == ActionKind.Train && !failed && !loafed && chance < ev.Rates.Partner)
			{
				// Partner stories: of the first meetings one is met, the stories under way all go on.
				var due = option.Partners.Where(s => NextStep(s.Index) is not null).Select(s => s.Index).ToList();
				// With story dates off every due step counts as a first meeting, so only one
				// partner story fires per turn.
				var due2 = Start.NoStoryDates ? new List<int>() : due.Where(p => NextStep(p) is { } n && !n.first).ToList();
				var first = due.Except(due2).ToList();
				// Only one first meeting is chosen per turn, but every story already under way
				// advances together.
				if (first.Count > 0) fresh.Add(MeetPartner(first[pickPartner % first.Count]));
				fresh.AddRange(due2.Select(MeetPartner));
			}
			// With no partner story, another event may happen.
			EventRecord? mine = null;
			// Other events only roll when no partner story was raised this turn.
			if (fresh.Count == 0 && pickOther < ev.Rates.Other)
			{
				var pool = ev.Events.Where(e => Fits(e, action, failed, placing, evolved)).ToList();
				var picked = PickByWeight(pool, drawOther);
				if (picked is not null && !ev.MayRepeat(picked, State.Events, State.Turn))
					picked = PickByWeight(pool.Where(e => ev.MayRepeat(e, State.Events, State.Turn)).ToList(), redraw);
				if (picked is not null)
				{
					// A partner speaker is drawn from the whole deck; -1 marks an event with no
					// partner.
					var turn = picked.Speaker == "partner" ? pickSpeak % _deck.Length : -1;
					var stone = picked.Kind == "stone" ? StoneItems() : null;
					mine = new EventRecord(State.Turn, picked.Key, turn, picked.Hints ? HintSkill(turn, pickSkill) : null,
						stone is null ? null : stone[pickStone % stone.Count], -1, -1, null, null);
				}
			}
			if (mine is not null) fresh.Add(mine);
			State.Events = State.Events.Concat(fresh).ToArray();
			foreach (var r in fresh)
			{
				var e = Played(r);
				raised.Add(new RaisedEvent(r.Key, KindOf(e), EventTitle(r), Speaker(e, r)));
			}
		}
		return raised;
	}

	private static EventInfo? PickByWeight(List<EventInfo> pool, ulong draw)
	{
		var total = pool.Sum(e => (long)e.Pick);
		if (total <= 0) return null;
		var pick = (long)(draw % (ulong)total);
		// Subtracts weights until the pick goes negative: weights 3, 5, 2 with pick 4 gives the
		// second entry. Entries with weight 0 can never be picked.
		return pool.First(e => (pick -= e.Pick) < 0);
	}

	/// <summary>The next step of a partner's story, and whether it is at or past the step its card's next form waits on.</summary>
	private (EventInfo e, bool first)? NextStep(int partner)
	{
		var ev = Content.Events;
		if (ChainOf(partner) is not { } chain) return null;
		// The count of chain steps already met with this partner is the index of the next step.
		var met = State.Events.Count(r => r.Partner == partner && ev.IsChainStep(r.Key));
		if (met >= chain.Length) return null;
		var e = chain[met];
		// Both the bond gauge and the card's bond level must reach the step's needs.
		if (State.Bonds[partner] < e.Gauge || _deck[partner].BondLevel < e.BondLevel)
			return null; // the bond is not there yet
		if (!Start.NoStoryDates && OnLineStory(partner) && State.Turn < ev.LineTurn(met + 1)) return null;
		// first marks a step at or past the one the card's next form waits on (wait.Step is
		// one-based, met is zero-based); such steps also wait for the version's FromTurn.
		var first = e.Version is not null && _cards[partner].Next is { } wait && met >= wait.Step - 1;
		return first && State.Turn < e.Version!.FromTurn ? null : (e, first);
	}

	/// <summary>Whether the partner's story runs along its line's story: line stories on and its start species on a line.</summary>
	private bool OnLineStory(int partner) => !Start.NoLineStories && Content.StoryLineOf(_start[partner].Key) is not null;

	/// <summary>The chain along the story in force: its own line when the line tells that ground's story
	/// and the racer keeps it (CareerStart.NoLineStories turns the lines off), else the specialty's own.</summary>
	private EventInfo[]? ChainOf(int partner) => Start.NoLineStories ? Content.Events.Chains.GetValueOrDefault(PartnerSpecialty(partner).Key) : Content.Events.ChainFor(Content.StoryLineOf(_start[partner].Key), PartnerSpecialty(partner).Key);

	/// <summary>The event a record plays: the event's evolving version when the record evolves a partner.</summary>
	private EventInfo Played(EventRecord r)
	{
		var e = Content.Events.Find(r.Key) ?? throw new InvalidOperationException($"No event '{r.Key}' in events.json.");
		return r.Evolving is not null && e.Evolving is { } evolving ? evolving : e;
	}

	/// <summary>The partner's species at the start of the run.</summary>
	public Species PartnerStart(int index) => _start[index];

	/// <summary>The partner's card shown as the given form; stayed marks it as staying at that form
	/// even when none of its version picks did.</summary>
	public CardView PartnerCardAs(int index, string form, bool stayed = false) => CardOf(index, form, stayed || Stayed(index));

	/// <summary>Where a version pick evolves the partner: the choice's own form, else the first form its
	/// card evolves into that the evolutions allow, else the first evolution.</summary>
	private string? PartnerTo(EventRecord r, EventChoiceInfo choice) => r.Evolving is null || !choice.Evolves ? null
		: choice.Into
		?? Content.Cards.For(r.Evolving)?.Evolves?.Into.FirstOrDefault(t => Content.Evolutions.From(r.Evolving).Any(x => x.To == t))
		?? Content.Evolutions.From(r.Evolving).FirstOrDefault()?.To;

	/// <summary>The version choice a record was answered with; an answer past the versions that taught a
	/// skill counts as the event's story choice. Null when the event has no version to pick.</summary>
	private EventChoiceInfo? VersionChoice(EventRecord r)
	{
		if (r.Evolving is null || !r.Answered || Content.Events.Find(r.Key) is not { Version.Choices: { } versions } e) return null;
		if (r.Choice < versions.Length) return versions[r.Choice];
		// An answer one past the last version only counts when it taught a skill, and then maps to
		// the event's story choice if that index is in range.
		return r.Choice == versions.Length && r.Teaches is not null && e.StoryChoice is { } g && g >= 0 && g < versions.Length
			? versions[g] : null;
	}

	/// <summary>The form a partner had before the given event: its start through every version pick
	/// played before it (null: all).</summary>
	private string FormBefore(int partner, EventRecord? before)
	{
		var form = _start[partner].Key;
		foreach (var r in State.Events)
		{
			// Compares by reference so only versions played before this exact record apply, even
			// if an equal record exists earlier.
			if (before is not null && ReferenceEquals(r, before)) break;
			if (r.Partner == partner && VersionChoice(r) is { } c && PartnerTo(r, c) is { } to) form = to;
		}
		return form;
	}

	/// <summary>Whether one of the partner's version picks stays at its form (EventChoice.Stays).</summary>
	private bool Stayed(int partner) => State.Events.Any(r => r.Partner == partner && VersionChoice(r) is { Stays: true });

	/// <summary>The card of a partner shown as a form, with how many steps that form is past the partner's start.</summary>
	private CardView CardOf(int partner, string form, bool? stayed = null)
	{
		EvolutionInfo? e;
		var back = form;
		var step = 0;
		// Walks back from the form toward the start; the cap of 8 stops a looping evolution table
		// from hanging.
		while (back != _start[partner].Key && (e = Content.Evolutions.Into(back)) is not null && step < 8)
		{
			step++;
			back = e.From;
		}
		return Content.Card(Pack.GetSpecies(form), _deck[partner].BondLevel, new(_start[partner], step, stayed ?? Stayed(partner), !Start.NoPartnerEvolution, !Start.NoLineStories, !Start.NoStoryDates, EvolveBoost > 0));
	}

	/// <summary>A new hint's target: from the partner's card hints, or from the racer's specialty when no partner speaks.</summary>
	private string? HintSkill(int partner, int pick)
	{
		var pool = (partner < 0 ? Content.Partners.Hint.For(Rules.Facilities[Content.Specialty(Species)].Key) : _cards[partner].Hints).ToList();
		return pool.Count == 0 ? null : HintTarget(pool[pick % pool.Count]);
	}

	/// <summary>Whether an event may happen after this action: its action, turns, needed and barred conditions,
	/// types, placing, failure and speaker all fit.</summary>
	private bool Fits(EventInfo e, CareerAction action, bool failed, int placing, bool evolved)
	{
		var turn = State.Turn;
		if (e.After is not null && !e.After.Contains(action.Kind.ToString().ToLowerInvariant())) return false;
		if (e.MinTurn > 0 && turn < e.MinTurn || e.MaxTurn > 0 && turn > e.MaxTurn) return false;
		if (e.Needs is not null && !e.Needs.All(Has)) return false;
		if (e.Without is not null && e.Without.Any(Has)) return false;
		if (e.Types is not null && !Species.Types.Any(t => e.Types.Contains(t))) return false;
		if (e.Once && State.Events.Any(r => r.Key == e.Key)) return false;
		// Placing bounds only count after a race; any other action fails them.
		if (e.MaxPlacing > 0 && (action.Kind != ActionKind.Race || placing > e.MaxPlacing)) return false;
		if (e.MinPlacing > 0 && (action.Kind != ActionKind.Race || placing < e.MinPlacing)) return false;
		// A failed-only event needs a failed training; a training that did not fail never meets a
		// failed-only event.
		if (e.Failed && action.Kind != ActionKind.Train || action.Kind == ActionKind.Train && !failed && e.Failed) return false;
		if (e.Speaker == "partner" && _deck.Length == 0) return false;
		// An evolving event needs an evolution still open and none this turn.
		if (EventKinds.Evolves(e.Kind) && (evolved || EvolutionsFor(e.Kind, null).Count == 0)) return false;
		return true;
	}

	/// <summary>A condition key: any bad or any good held condition, else a condition by name.</summary>
	private bool Has(string key) => key switch
	{
		"bad" => Held.Any(c => !c.Good),
		"good" => Held.Any(c => c.Good),
		_ => State.Conditions.Contains(key),
	};

	/// <summary>The items the current form's evolutions call for.</summary>
	private List<string> StoneItems() => Content.Evolutions.From(State.Species).SelectMany(e => e.Conditions.Where(IsStone).Select(c => c.Item ?? c.HeldItem)).Distinct().ToList();
	/// <summary>A condition a stone event grants: an item to find.</summary>
	private static bool IsStone(EvolutionCondition c) => c.Kind == "item" && c.Item is not null || c.Kind == "held-item" && c.HeldItem is not null;
}
