using System.Collections.Concurrent;

namespace TorsaTec.Sim;

/// <summary>Runs a race from its setup and forecasts what each entry rolls and pays in it.</summary>
public static partial class RaceSimulator
{
	public const int TicksPerSecond = 20;
	public const int MaxSeconds = 600;
	private const int UntilUsed = int.MaxValue;
	public const int FieldMinStat = 30;
	public const int FieldMaxStat = 1200;
	private const int FiredUpFirst = 1;
	private const int FiredUpLast = 8;

	// Seed stream for a signature's grade shift, one per entry.
	private const ulong GradeStream = 59000;
	private const ulong StyleStream = 63000;

	private static Fix F(long n, long d = 1) => Fix.Ratio(n, d);

	private static readonly Fix DrainPerMetre = F(34, 100);

	private static readonly string[] CounterKeys =
		["poisoned", "burned", "paralyzed", "confused", "drowsy", "asleep", "fired-up", "shielded",
		"braced", "enduring", "speed-up", "speed-up", "speed-up", "line-lost", "calm", "held",
		"floating", "frozen", "screened", "evasive", "decoy", "countering", "raging", "biding"];

	// The fired-up chance in per mille, one row per 100 focus from 100; between rows it is interpolated.
	private static readonly int[] FiredUpPerMille =
		[390, 242, 190, 162, 145, 133, 123, 116, 110, 105, 101, 97];

	private static readonly ConcurrentDictionary<string, Trigger> Triggers = new();

	public static RaceResult Run(ContentPack pack, RaceSetup setup) => new Simulation(pack, setup).Run();

	/// <summary>The weather at the gate and the entry that set it, before the first tick counts.</summary>
	public static (Weather Condition, int By) GateWeather(ContentPack pack, RaceSetup setup)
	{
		var s = new Simulation(pack, setup);
		return (s.GateWeather, s.GateSetter);
	}

	public static IEnumerable<RaceResult> RunInTicks(ContentPack pack, RaceSetup setup)
	{
		foreach (var s in new Simulation(pack, setup).Ticks()) yield return s;
	}

	public static RaceResult Run(ContentPack pack, RaceSetup setup, IReadOnlyCollection<MomentKey>? skip, List<RaceMoment>? seen = null)
	{
		var s = new Simulation(pack, setup);
		s.Probe(skip, null, seen);
		return s.Run();
	}

	public static IEnumerable<RaceResult> RunInTicks(ContentPack pack, RaceSetup setup, IReadOnlyCollection<MomentKey>? skip, List<RaceMoment>? seen = null)
	{
		var sim = new Simulation(pack, setup);
		sim.Probe(skip, null, seen);
		foreach (var s in sim.Ticks()) yield return s;
	}

	public static RaceResult RunWithout(ContentPack pack, RaceSetup setup, IReadOnlyCollection<MomentSource>? without, List<RaceMoment>? seen = null)
	{
		var s = new Simulation(pack, setup);
		s.Probe(null, without, seen);
		return s.Run();
	}

	private static RaceTuning TuningFor(ContentPack pack, RaceRules rules)
	{
		var tune = !rules.LatePacing ? RaceTuning.Original : rules.EvenStats ? pack.Tuning.Even : pack.Tuning;
		return rules.AptitudeGrid && rules.LatePacing ? tune.Grid : tune;
	}

	/// <summary>The entry's nature when the racing settings honour it; null when they don't, or
	/// when the entry has none.</summary>
	private static string? RacedNature(RaceEntry e, RaceRules rules) => rules.Temperament ? e.Nature : null;

	/// <summary>What the focus roll runs on: the raw judging stat, steadied or muddled by the
	/// entry's temper, then scaled by the grade of the course for their running style.</summary>
	private static (Temperament Temper, Grade? Running, int Focus) Judging(
		RaceEntry e, RaceRules rules, RaceTuning tune, int focus, RaceGrades raced)
	{
		var temper = RacedNature(e, rules) is { } n ? Natures.Of(n) : default;
		var f = temper.Focus == 0 ? focus :
			Math.Max(1, focus + (temper.Focus > 0 ? tune.Temperament.Judge : -tune.Temperament.Muddle));
		var running = raced.Styles?.For(raced.Style ?? e.Style);
		if (running is {} g) f = Math.Max(1, f * tune.Aptitude.Style[(int)g] / 100);
		return (temper, running, f);
	}

	/// <summary>The judging focus a racer rolls their fired-up turn on, with their temper and
	/// their running style's grade applied under the racing settings.</summary>
	public static int JudgingFocus(ContentPack pack, RaceSetup setup, int entry)
		=> Judging(setup.Entries[entry], setup.EffectiveRules, TuningFor(pack, setup.EffectiveRules),
			RaceStats(setup)[entry].Focus, RaceGrades(pack, setup, entry)).Focus;

	/// <summary>Each entry's stats for the race: as entered, or scaled to the field and boosted
	/// when the rules make them field-relative.</summary>
	public static StatBlock[] RaceStats(RaceSetup setup)
	{
		var entries = setup.Entries;
		if (!setup.EffectiveRules.FieldRelative) return entries.Select(e => e.Stats).ToArray();
		// Per mille of the scale that brings the field to an average of 3500 stat points.
		long sum = entries.Sum(e => (long)e.Stats.Speed + e.Stats.Stamina + e.Stats.Power + e.Stats.Guts + e.Stats.Focus);
		// The scale is per mille of the raw stats, so the field's stat total is brought to 3500
		// points per entry. Example: two entries totalling 5000 points give 3_500_000 * 2 / 5000 =
		// 1400, a 1.4x scale. A field with no points keeps scale 1000, which also avoids dividing
		// by zero.
		long scale = sum <= 0 ? 1000 : 3_500_000L * entries.Length / sum;
		return entries.Select(e => new StatBlock(
			Bonus(e.Stats.Speed, e.Boost[0], scale), Bonus(e.Stats.Stamina, e.Boost[1], scale),
			Bonus(e.Stats.Power, e.Boost[2], scale), Bonus(e.Stats.Guts, e.Boost[3], scale),
			Bonus(e.Stats.Focus, e.Boost[4], scale))).ToArray();
	}

	/// <summary>A stat scaled per mille to the field, plus the entry's own boost.</summary>
	private static int Bonus(int stat, int boost, long scale) => (int)(stat * scale / 1000) + boost;

	/// <summary>The setup with one entry's running style forced; null when no style is asked for.</summary>
	private static RaceSetup? Plan(RaceSetup setup, int entry, RunningStyle? style) => style is not { } s ? null
		: setup with { Entries = [.. setup.Entries.Select((e, i) => i == entry ? e with { Style = s } : e)] };

	/// <summary>The fired-up chance in per mille at a focus, read off the table between its rows.</summary>
	private static int FiredUpChance(int focus)
	{
		// Focus below 100 reads the first row and focus above FieldMaxStat reads the last, so the
		// chance never leaves the table's range.
		int clamped = Math.Clamp(focus, 100, FieldMaxStat);
		// The row is capped at the second-to-last so that row + 1 stays inside the table; a focus
		// of 1200 reads the last pair with an offset of 100, landing exactly on the last value.
		int row = Math.Min((clamped - 100) / 100, FiredUpPerMille.Length - 2);
		int low = FiredUpPerMille[row], high = FiredUpPerMille[row + 1];
		// Linear interpolation in integers. Example: a focus of 250 gives row 1, so 242 + (190 -
		// 242) * 50 / 100 = 216 per mille.
		return low + (high - low) * (clamped - 100 - row * 100) / 100;
	}

	/// <summary>The fired-up roll's odds, the bare chance reshaped by a hot or cool temper.</summary>
	private static int FiredUpRoll(int focus, Temperament temper, RaceTuning tune, out int chance)
	{
		chance = FiredUpChance(focus);
		if (temper.Guts == 0) return chance;
		// Integer division truncates, so a temper can only round the chance down.
		return chance * (temper.Guts > 0 ? tune.Temperament.Cool : tune.Temperament.Hot) / 100;
	}

	/// <summary>The fired-up roll's odds at the racing settings, with the course's off-style cost
	/// when the settings carry it, and the item or ability that blocks the roll, if any.</summary>
	public static FiredUpForecast FiredUpOdds(ContentPack pack, RaceSetup setup, int entry)
	{
		var rules = setup.EffectiveRules;
		var entry0 = setup.Entries[entry];
		var length = Fix.FromInt(pack.GetCourse(setup.CourseKey).Length);
		// The fired-up window runs from a twenty-fourth of the course length to eight
		// twenty-fourths, both floored to whole metres. Example: 2400 m gives 100 and 800.
		int floor = (length * F(FiredUpFirst, 24)).Floor,
			max = (length * F(FiredUpLast, 24)).Floor;
		if (!rules.Moves || !rules.SkillTriggers)
			return new FiredUpForecast(0, 0, null, floor, max);
		var temper = RacedNature(entry0, rules) is { } n ? Natures.Of(n) : default;
		var tune = TuningFor(pack, rules);
		var grades = rules.OffStyleCost ? RaceGrades(pack, setup, entry) : null;
		// Focus is floored at 1 before the roll, and the costed odds are capped at 1000 per mille
		// because the style cost can lift them above certainty.
		int fired = Math.Min(1000, CostedOdds(FiredUpRoll(Math.Max(1, RaceStats(setup)[entry].Focus), temper, tune, out _),
			grades?.Styles?.For(grades.Style ?? entry0.Style), tune));
		var item = rules.HeldItems ? GateItems(pack, setup)[entry].Item : null;
		// A mental herb is checked before the ability, so when both apply the gate names the item.
		string? gate = item?.Effect == ItemEffect.MentalHerb ? "item:" + item.Key :
			rules.ReactiveAbilities && AlwaysReacts(pack.Reactions.GetValueOrDefault(entry0.Ability), ReactionEffect.Immune, "firedUp") ? "ability:" + entry0.Ability : null;
		// A blocked roll still reports its unblocked odds in the second field, so callers can show
		// what the block removed.
		return new FiredUpForecast(gate == null ? fired : 0, fired, gate, floor, max);
	}

	/// <summary>The grades an entry races on: its own, or, with signatures on, those of the entry
	/// beside it when its signature copies, or its own shifted by the signature's roll.</summary>
	public static RaceGrades RaceGrades(ContentPack pack, RaceSetup setup, int entry)
	{
		var rules = setup.EffectiveRules;
		var signature = rules.Signatures ? pack.SignatureFor(pack.GetSpecies(setup.Entries[entry].Species), rules.SignatureKinds) : null;
		var self = OwnGrades(pack, setup, entry);
		// A copying signature takes effect only when Beside finds another entry; otherwise the
		// entry keeps its own grades and falls through to the shift.
		if (signature?.Copy is { } copied && Beside(Gates(setup), entry) is { } copiedFrom)
			return (copied.Grades ? OwnGrades(pack, setup, copiedFrom) : self) with
			{
				Copied = copiedFrom,
				Style = copied.Style ? (RunningStyle?)setup.Entries[copiedFrom].Style : null,
			};
		// Each entry draws from its own stream, GradeStream + entry, so an entry's shift does not
		// change when other entries are added or reordered.
		return signature?.Grades is null ? self : Shifted(self, signature.Grades,
			Rng.Derive(setup.Seed, GradeStream + (ulong)entry));
	}

	private static RaceGrades OwnGrades(ContentPack pack, RaceSetup setup, int entry)
	{
		var e = setup.Entries[entry];
		var sp = pack.GetSpecies(e.Species);
		var apt = setup.EffectiveRules.AptitudeGrid ? pack.AptitudeFor(sp) : null;
		return new RaceGrades(e.Grades ?? sp.Grades,
			e.Distance ?? apt?.Distances ?? sp.Distance, e.Styles ?? apt?.Styles, null, null, null, null);
	}

	/// <summary>Where each entry stands: the entries shuffled with the seed (a Fisher-Yates over a
	/// seed stream of its own). <see cref="Gates"/>[i] is entry i's gate, numbered from 0.</summary>
	public static int[] Gates(RaceSetup setup)
	{
		// The gate shuffle uses GradeStream - 1, a stream no entry index can reach, so gate order
		// and grade shifts draw independently.
		var rng = Rng.Derive(setup.Seed, GradeStream - 1);
		var order = Enumerable.Range(0, setup.Entries.Length).ToArray();
		// Swapping with j drawn from 0..i gives every order the same chance; the array maps entry
		// to gate, and because it is a permutation IndexOf in Beside finds each gate only once.
		for (int i = order.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
		return order;
	}

	/// <summary>The entry in the gate beside this one: the gate before it, or gate 1 for the
	/// first gate; null when that is the entry itself or nobody.</summary>
	public static int? Beside(int[] gates, int entry)
	{
		// Gate 0 has no gate before it, so it looks one gate further along instead; with a single
		// entry, gate 1 does not exist and the result is null.
		int target = gates[entry] > 0 ? gates[entry] - 1 : 1;
		int n = Array.IndexOf(gates, target);
		return n >= 0 && n != entry ? n : null;
	}

	/// <summary>A signature applied to an entry's own grades: one grade shifted up and one down
	/// by Shift steps, then the listed grades copied from another of the same family. Ungraded
	/// styles stay ungraded.</summary>
	private static RaceGrades Shifted(RaceGrades own, SignatureGrades g, Rng rng)
	{
		// The grades in file order: the four routes, the four distances, then the four styles.
		var all = GradeNames.All;
		var at = new Grade?[] {
			own.Route.Run, own.Route.Swim, own.Route.Fly, own.Route.Climb,
			own.Distance.Sprint, own.Distance.Mile, own.Distance.Medium, own.Distance.Long,
			own.Styles?.Front, own.Styles?.Pace, own.Styles?.Late, own.Styles?.End };
		string? up = null, down = null;
		if (g.Shift > 0)
		{
			// The named pool is distinct: a grade can't be picked twice.
			var pool = (g.Of ?? GradeNames.Default).Distinct().ToArray();
			// up is still null at this point, so the family filter does not narrow upPool; only
			// route and distance grades can be picked, never styles.
			var upPool = pool.Where(k => GradeNames.MovementOrDistance(k) && (up == null || GradeNames.FamilyOf(k) != GradeNames.FamilyOf(up))).ToArray();
			if (upPool.Length > 0) up = upPool[rng.Next(upPool.Length)];
			// The down pick excludes the up grade's family, so the two shifts always land in
			// different families.
			var downPool = pool.Where(k => GradeNames.MovementOrDistance(k) && (up == null || GradeNames.FamilyOf(k) != GradeNames.FamilyOf(up))).ToArray();
			if (downPool.Length > 0) down = downPool[rng.Next(downPool.Length)];
			// The picks are route or distance grades, which are never null, so the non-null
			// assertion holds. Shifting happens after both picks, so the down draw does not depend
			// on the shifted value.
			if (up != null) at[all.IndexOf(up)] = Grades.Shift(at[all.IndexOf(up)]!.Value, g.Shift);
			if (down != null) at[all.IndexOf(down)] = Grades.Shift(at[all.IndexOf(down)]!.Value, -g.Shift);
		}
		if (g.As is { Count: > 0 } swaps)
		{
			// Without this snapshot, a chain of swaps such as a from b and then b from c would
			// read values already overwritten in the same pass.
			var from = (Grade?[])at.Clone(); // read every source grade before any is overwritten
			foreach (var (courseKey, rightKey) in swaps)
				if (all.IndexOf(courseKey) >= 0 && all.IndexOf(rightKey) >= 0
					&& GradeNames.FamilyOf(courseKey) == GradeNames.FamilyOf(rightKey)
					&& at[all.IndexOf(courseKey)] is not null && from[all.IndexOf(rightKey)]
					is { } grade) at[all.IndexOf(courseKey)] = grade;
		}
		return own with
		{
			Route = new(at[0]!.Value, at[1]!.Value, at[2]!.Value, at[3]!.Value),
			Distance = new(at[4]!.Value, at[5]!.Value, at[6]!.Value, at[7]!.Value),
			Styles = own.Styles == null ? null : new(at[8]!.Value, at[9]!.Value, at[10]!.Value, at[11]!.Value),
			Up = up, Down = down
		};
	}

	/// <summary>Each entry's carried item and its effective duplicate gate: at most one holder per key
	/// when the clause's on (a second copy of a key is kitted as nothing); no clause, a straight lookup.</summary>
	private static (ItemInfo? Item, bool Gated)[] GateItems(ContentPack pack, RaceSetup setup)
	{
		var seen = new System.Collections.Generic.HashSet<string>();
		var gates = new (ItemInfo? Item, bool Gated)[setup.Entries.Length];
		for (int i = 0; i < gates.Length; i++)
		{
			if (setup.Entries[i].Item is not string key) continue;
			// With the clause on, the first entry in entry order keeps the item; later holders get
			// null and are marked gated. Without the clause, an unknown key gives a null item that
			// is not gated.
			gates[i] = setup.EffectiveRules.ItemClause && !seen.Add(key)
				? (null, true)
				: (pack.Items.FirstOrDefault(it => it.Key == key), false);
		}
		return gates;
	}

	/// <summary>Whether one of the reactions always gives the effect, on the match when one is named.</summary>
	private static bool AlwaysReacts(ReactionInfo[]? reactions, ReactionEffect effect, string match = "")
	{
		if (reactions is null) return false;
		foreach (var r in reactions)
			if (r.On == ReactionTrigger.Always && r.Effect == effect && (match == "" || r.Match == match))
				return true;
		return false;
	}

	/// <summary>The chance in percent that an entry readies a skill in this race: 0 when it can't,
	/// 100 for a passive skill, otherwise by the entry's judging focus.</summary>
	public static int SkillReady(ContentPack pack, RaceSetup setup, int entry, string key)
	{
		if (!pack.Skills.TryGetValue(key, out var skill)) throw new KeyNotFoundException($"Unknown skill '{key}'");
		var e = setup.Entries[entry];
		if (!setup.EffectiveRules.Skills
			|| (e.Skills?.Any(k => pack.Skills.TryGetValue(k, out var sk) && sk.Upgrades == key) ?? false))
			return 0;
		var style = RaceGrades(pack, setup, entry).Style ?? e.Style;
		var course = pack.GetCourse(setup.CourseKey);
		if (!Simulation.SkillFits(style, course.DistanceClass, skill) || !skill.ReadiesOn(course)) return 0;
		return skill.Passive ? 100 : Simulation.ReadyChance(JudgingFocus(pack, setup, entry));
	}

	/// <summary>What running a style costs a racer: the course's grade for it, the fired-up odds with
	/// and without the off-style cost, and the tuning's keep, charge and places for that grade.
	/// With the off-style cost off, or no grade, nothing is charged.</summary>
	public static StyleCostForecast StyleCost(ContentPack pack, RaceSetup setup, int entry, RunningStyle? style = null)
	{
		// Plan returns a setup with the style forced when one is asked for; null falls back to the
		// setup as given.
		setup = Plan(setup, entry, style) ?? setup;
		var course = RaceGrades(pack, setup, entry);
		var running = course.Styles?.For(course.Style ?? setup.Entries[entry].Style);
		var rules = setup.EffectiveRules;
		var taken = FiredUpOdds(pack, setup, entry);
		var off = rules.OffStyleCost
			? FiredUpOdds(pack, setup with { Rules = rules with { OffStyleCost = false } }, entry)
			: taken;
		// With no cost applied, keep is 100 and charge and places are 0.
		if (!rules.OffStyleCost || running is not { } cost) return new(course.Style ?? setup.Entries[entry].Style, running, taken, off, 100, 0, 0);
		var tune = TuningFor(pack, rules).StyleCost;
		return new(course.Style ?? setup.Entries[entry].Style, cost, taken, off,
			tune.Keep[(int)cost], tune.Charge[(int)cost], tune.Places[(int)cost]);
	}

	public static StyleCostForecast[] StyleCosts(ContentPack pack, RaceSetup setup, int entry)
		=> Enum.GetValues<RunningStyle>().Select(s => StyleCost(pack, setup, entry, s)).ToArray();

	/// <summary>Fired-up odds scaled by the percentage the tuning gives a style grade; unchanged
	/// when there is no grade.</summary>
	private static int CostedOdds(int odds, Grade? grade, RaceTuning tune)
		=> grade is { } g ? odds * tune.StyleCost.FiredUp[(int)g] / 100 : odds;

	public static string StyleKey(RunningStyle s) => s switch
	{
		RunningStyle.FrontRunner => "front-runner",
		RunningStyle.PaceChaser => "pace-chaser",
		RunningStyle.LateSurger => "late-surger",
		_ => "end-closer",
	};

	/// <summary>The rail side of each segment: the side of the next bent flat segment ahead, and past
	/// the last one, the side of the last one (left when the course has none).</summary>
	public static int[] RailDirs(Course course)
	{
		var segs = course.Segments;
		var dirs = new int[segs.Length];
		int next = 0;
		// The backward pass gives each segment the side of the nearest bent flat segment at or
		// ahead of it; 0 remains past the last such bend.
		for (int i = segs.Length - 1; i >= 0; i--)
		{
			if (Flat(segs[i]) && segs[i].Bend != 0) next = Side(segs[i]);
			dirs[i] = next;
		}
		int last = -1;
		for (int i = 0; i < segs.Length; i++)
		{
			if (Flat(segs[i]) && segs[i].Bend != 0) last = Side(segs[i]);
			// The forward pass fills the trailing zeros with the last bend's side, and with -1
			// (left) when the course has no bends at all.
			if (dirs[i] == 0) dirs[i] = last;
		}
		return dirs;
	}

	private static bool Flat(Segment seg) => seg.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final;

	/// <summary>
	/// A negative bend is side 1 and any other bend -1; a bend of 0 is excluded by the callers.
	/// </summary>
	private static int Side(Segment seg) => seg.Bend < 0 ? 1 : -1;

	private sealed partial class Simulation
	{
		private const ulong DownhillStream = 57000;
		private bool[] _touching;
		private readonly ContentPack _pack;
		private readonly RaceSetup _setup;
		private readonly Course _course;
		private readonly RaceRules _rules;
		private readonly RaceTuning _tune;
		private readonly bool _skills;
		private readonly RaceSimulator.Racer[] _racers;
		private readonly Fix[] _segStart;
		private readonly Fix _total;
		private readonly int[] _kindMetres;
		private readonly int[] _hazardMetres;
		private readonly int _handed;
		private readonly DistanceClass _distance;
		private Weather _weather;
		private readonly Weather _baseWeather;
		private Weather _setterWeather;
		private readonly Fix _shiftAt;
		private readonly Weather _shiftTo;
		private bool _shifted;
		private int _tick;
		private int _leaderHold;
		private (Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[] _spreadOf;
		private (Fix Pos, Fix Out) _spread;
		private Racer[]? _order;
		private bool _fires;
		private bool _grabs;
		private const ulong HairpinStream = 53000;
		private bool _holds;
		private bool _clauseJumps;
		private bool _insideHeld;
		private bool _locks;
		private (Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[]? _lockSnap;
		private const int ChaseLineMetres = 10;
		private readonly Func<Trigger.Var, string, int> _varOf;
		private Racer? _tRacer;
		private Segment? _tSeg;
		private SegmentKind _tKind;
		private Fix _tLeaderPos;
		private string? _usingMove;
		private const int ObstacleToughness = 3;
		private bool _pushes;
		private const int LookAhead = 8;
		private const int RoomRange = 15;
		private RaceSimulator.Simulation.Pace _pace;
		private int _earlyCalls;
		private bool _reactive;
		private HashSet<MomentKey>? _skip;
		private HashSet<MomentSource>? _without;
		private List<RaceMoment>? _seen;
		private int[] _momentCount;
		private bool _dud;
		private bool _saps;
		private bool _sapPasses;
		private (Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[]? _lastSnap;
		private bool[] _slips;
		private bool _shields;
		private const int KitSize = 4;
		private bool _lulls;
		private const int StrikeReach = 12;
		private const int AlongsideReach = 3;
		private const int QuakeReach = 5;
		private const int StrikeDivisor = 1500;
		private const ulong TripStream = 61000;
		private (Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[]? _aheadOf;
		private const int OuterLane = 11;
		private int[] _railDirs;

		private bool SplitsOn => _rules.AbilitySplits;

		/// <summary>The comeback percentage a racer's ability gives them: the ability's comeback
		/// when they are late in the last phase or tired, more at home for the starter abilities.</summary>
		private int SplitComeback(Racer r, SegmentKind kind, int phase,
			(Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[] snap)
		{
			// Late means ranked 8th or worse, counting ranks from 0, in phase 2; tired means below
			// 35% of maximum stamina.
			bool late = phase == 2 && r.Rank >= 7;
			bool tired = r.Stamina < r.StaminaMax * F(35, 100);
			var tune = _tune.Abilities;
			switch (r.Ability.Key)
			{
				case "blaze":
				case "torrent":
				case "overgrow":
				case "swarm":
					if (!late && !tired) return 100;
					return Home(r, kind, snap) ? tune.ComebackHome : tune.Comeback;
				case "guts":
					// Guts also triggers on any status other than none or confusion, even while
					// the racer is fresh and ahead.
					return late || tired || r.Status is not (StatusCondition.None or StatusCondition.Confusion)
						? tune.Comeback : 100;
				default:
					return late || tired ? tune.Comeback : 100;
			}
		}

		/// <summary>Whether the racer is on ground that suits their ability; for the rest, whether two
		/// or more racers run level with them in the same rank and line.</summary>
		private bool Home(Racer r, SegmentKind kind,
			(Fix Pos, Fix Stamina, Fix OutPos, int Rank, bool LineLost, bool Stumbled)[] snap)
		{
			var seg = _course.Segments[r.Segment];
			switch (r.Ability.Key)
			{
				case "blaze":
					return _weather == Weather.Sun || OnHazard(Hazard.Embers, kind, seg);
				case "torrent":
					return _weather == Weather.Rain || kind == SegmentKind.Swim;
				case "overgrow":
					return OnHazard(Hazard.TallGrass, kind, seg)
						|| (_rules.Terrains && TerrainUnderKind(r) == Terrain.Grassy);
				default:
					int alongside = 0;
					for (int i = 0; i < snap.Length; i++)
						if (i != r.Index && !snap[i].Stumbled && snap[i].Rank == snap[r.Index].Rank
							&& snap[i].LineLost == snap[r.Index].LineLost
							&& Fix.Abs(snap[i].Pos - snap[r.Index].Pos) <= F(AlongsideReach))
							alongside++;
					return alongside >= 2;
			}
		}

		private int? SplitMomentum(Racer r) => r.Ability.Key switch
		{
			"moxie" or "weak-armor" => r.SplitSteps,
			"zero-to-hero" => r.Pos * 2 >= _total ? 3 : 0,
			_ => null,
		};

		/// <summary>Banks momentum steps for racers with a momentum ability: places gained for moxie,
		/// two per new bump for weak armor, up to the ability's cap.</summary>
		private void UpdateSplits()
		{
			foreach (var r in _racers)
			{
				if (r.Ability.Family != AbilityFamily.Momentum) continue;
				int gained = r.Ability.Key switch
				{
					"moxie" => r.SplitRank < 0 ? 0 : Math.Max(0, r.SplitRank - r.Rank),
					"weak-armor" => 2 * r.NewBumps,
					_ => 0,
				};
				// The rank is recorded before the cap check, so places gained while capped are not
				// banked later.
				r.SplitRank = r.Rank;
				int cap = r.Ability.Key == "weak-armor" ? _tune.Abilities.WeakArmorSteps : _tune.Abilities.SplitSteps;
				if (gained == 0 || r.SplitSteps >= cap) continue;
				r.SplitSteps = Math.Min(cap, r.SplitSteps + gained);
				Moment(r, "split", Line("event.moment.winds-up", [Who(r, "racer"), AbilityArg(r.Ability, "ability")]), 5, -1, null);
			}
		}

		private bool BankedOn => _rules.Corners && _rules.BankedBends;

		private bool DownhillOn => _rules.Corners && _rules.DownhillBends;

		private bool SBendsOn => _rules.Corners && _rules.SBendLine;

		private Fix PerLane(Segment seg, int bend)
		{
			var perLane = F(BendLanePerMille[bend], 1000);
			// Bank reduction applies only when banked bends are on and the segment is banked; it
			// is a percentage of the per-lane cost.
			return BankedOn && seg.Banked ? perLane * F(_tune.Bank.Ground, 100) : perLane;
		}
	}
}
