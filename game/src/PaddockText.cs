/*
 * Builds the words, colours and tip cards that paddock and post screens show for stats, running
 * styles, grades, course stretches, weather, mood, marks, gates, moves, skill triggers and the
 * fired-up odds. Text comes from GameText keys, with values set through KeywordArgs in Tone.Plain,
 * and numbers are rendered in the invariant culture. Small private mappers (KindKey, WeatherKey,
 * StatusKey) turn enums into key fragments, and one fragment feeds names, bodies and move lines
 * alike. A stretch's tip is built by the Segment(Segment, ...) overload; the course overload adds
 * its label and the lines from Bend. When splits a trigger into alternatives and clauses and hands
 * each leftover clause to Clause, and one clause Clause can't phrase makes the whole reading null.
 */
namespace TorsaTec.Game;

using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using Sim;

/// <summary>
/// The words every paddock moment uses, gathered so the paddock, a post
/// and the rest of the fortnight say one thing the same way.
///
/// The prose is GameText; the colours are fixed here.
/// </summary>
public static class PaddockText
{
	/// <summary>
	/// Every number turned into text goes through this culture, so separators and digits don't
	/// change with the player's locale.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Indexed by stat index 0 to 3. Index 4 is focus and never reaches this array in Stat, and an
	/// index outside 0 to 4 fails on this lookup.
	/// </summary>
	static readonly string[] StatKeys = { "speed", "stamina", "power", "guts" };

	/// <summary>The running styles from the back of the field to the front.</summary>
	public static readonly RunningStyle[] BackToFront =
	    { RunningStyle.EndCloser, RunningStyle.LateSurger, RunningStyle.PaceChaser, RunningStyle.FrontRunner };

	/// <summary>A stat's reading, set against another value when one is given.</summary>
	public static Tip Stat(int i, int value, int? against = null)
	{
		// Focus reads a chance from SkillTriggers.ReadyChance at the shown value, while the other
		// four stats each read one fixed line.
		string read = i == 4
		    ? GameText.Format("paddock.stat.focus", new KeywordArgs()
		        .Set("chance", SkillTriggers.ReadyChance(value).ToString(Inv), Tone.Plain))
		    : GameText.Get("paddock.stat." + StatKeys[i]);
		// The comparison foot appears only when a value to compare is given and differs. For
		// example, 450 against 600 formats "450" and "600", while 600 against 600 gives no foot at
		// all.
		string fit = against is int a && a != value
		    ? GameText.Format("paddock.stat.against",
		        new KeywordArgs().Set("value", Kilo(value), Tone.Plain).Set("you", Kilo(a), Tone.Plain))
		    : null;
		return new Tip(CareerTheme.StatNames[i], read, CareerTheme.StatColors[i], fit);
	}

	/// <summary>A running style as the racer says it.</summary>
	public static string StyleName(RunningStyle s) => Hud.StyleName(s);

	/// <summary>
	/// Any style not matched by the first three arms, EndCloser included, takes the end-closer key.
	/// </summary>
	public static string StyleShort(RunningStyle s) => s switch
	{
		RunningStyle.FrontRunner => GameText.Get("paddock.style-short.front-runner"),
		RunningStyle.PaceChaser => GameText.Get("paddock.style-short.pace-chaser"),
		RunningStyle.LateSurger => GameText.Get("paddock.style-short.late-surger"),
		_ => GameText.Get("paddock.style-short.end-closer"),
	};

	/// <summary>A grade's ink on whatever surface is lit: the flat grade, made to read on a light page.</summary>
	public static Color GradeInk(Grade g) =>
	    CareerTheme.Skin.Light ? CareerTheme.Readable(GradeColor(g)) : CareerTheme.Legible(GradeColor(g), 4.5f);

	/// <summary>A grade's gem.</summary>
	public static Color GradeColor(Grade g) => g switch
	{
		Grade.S => new Color("e8a800"),
		Grade.A => new Color("f08a1c"),
		Grade.B => new Color("e5559f"),
		Grade.C => new Color("2fae6b"),
		Grade.D => new Color("2f7cf6"),
		Grade.E => new Color("8b5cf6"),
		Grade.F => new Color("8a94aa"),
		_ => new Color("6b7280"),
	};

	/// <summary>A terrain grade's tip, for a paddock and a post alike.</summary>
	public static Tip TerrainGrade(CareerRun run, Grade g, SegmentKind kind) =>
	    Tip.From(CampExplain.Terrain(run, KindWord(kind), kind switch
	    {
	        SegmentKind.Swim => "swimming",
	        SegmentKind.Fly => "flying",
	        SegmentKind.Climb => "climbing",
	        _ => "running",
	    }, g), null);

	/// <summary>A distance grade's tip.</summary>
	public static Tip DistanceGrade(CareerRun run, Grade g, DistanceClass d) =>
	    Tip.From(CampExplain.Distance(run, d.ToString(), d, g), null);

	/// <summary>
	/// Run and every kind other than swim, fly and climb map to "run", and that includes hazard,
	/// berry, focus and final. KindWord, the fork keys in Segment and the traverse move keys all
	/// build on this fragment.
	/// </summary>
	static string KindKey(SegmentKind k) => k switch
	{
		SegmentKind.Swim => "swim",
		SegmentKind.Fly => "fly",
		SegmentKind.Climb => "climb",
		_ => "run",
	};

	/// <summary>A stretch's kind as the paddock names it.</summary>
	public static string KindWord(SegmentKind k) =>
	    GameText.Get("paddock.kind." + KindKey(k));

	/// <summary>A distance class's range as the paddock names it.</summary>
	public static string DistanceRange(DistanceClass d) => d switch
	{
		DistanceClass.Sprint => GameText.Get("paddock.distance-range.sprint"),
		DistanceClass.Mile => GameText.Get("paddock.distance-range.mile"),
		DistanceClass.Medium => GameText.Get("paddock.distance-range.medium"),
		_ => GameText.Get("paddock.distance-range.long"),
	};

	/// <summary>One stretch of a course, read aloud, with how it bends.</summary>
	public static Tip Segment(Course course, int index, int from)
	{
		// The caller's index must be a valid position in the course's segment list.
		Segment seg = course.Segments[index];
		// A non-empty label goes through GameText.Content under the stretch's content key for this
		// course and index. An empty label passes null, so the overload falls back to SegmentName.
		Tip tip = Segment(seg, from, seg.Label != "" ? GameText.Content(ContentKeys.Segment(course.Key, index, "label"), seg.Label) : null);

		// Bend gives null for a straight or unflagged stretch, and then the tip stands as built.
		// Otherwise a copy of the tip is made with the bend lines appended to its body.
		string bend = Bend(course, index);
		if (bend == null)
			return tip;
		return tip with { Body = tip.Body + "\n" + bend };
	}

	/// <summary>How a bent stretch turns: how sharp and which way, and what else shapes it.</summary>
	public static string Bend(Course course, int index)
	{
		Segment seg = course.Segments[index];
		// A stretch with no bend, or one that CourseTurns.Flat rejects, reads no bend lines at
		// all.
		if (seg.Bend == 0 || !CourseTurns.Flat(seg))
			return null;

		// The sign sets the side: a negative bend reads right and a positive one reads left.
		bool right = seg.Bend < 0;
		// The magnitude is capped at 4, so 1 reads gentle, 2 plain, 3 tight, and 4 or more reads
		// hairpin. For example, a bend of -6 gives min(6, 4) = 4, which reads hairpin-right.
		string s = System.Math.Min(System.Math.Abs(seg.Bend), 4) switch
		{
			1 => GameText.Get(right ? "paddock.segment.bend.gentle-right" : "paddock.segment.bend.gentle-left"),
			2 => GameText.Get(right ? "paddock.segment.bend.right" : "paddock.segment.bend.left"),
			3 => GameText.Get(right ? "paddock.segment.bend.tight-right" : "paddock.segment.bend.tight-left"),
			_ => GameText.Get(right ? "paddock.segment.bend.hairpin-right" : "paddock.segment.bend.hairpin-left"),
		};
		// The course's turns are worked out again on every call, because the bend reading depends
		// on where this stretch sits among them.
		var turns = CourseTurns.Of(course);

		// A turn covers the half-open range from its Segment to Segment + Span. A turn at 3 with
		// span 2 covers stretches 3 and 4 but not 5.
		bool On(TurnKind k) => turns.Any(t =>
		    t.Kind == k && index >= t.Segment && index < t.Segment + t.Span);

		// The extra lines always come in this order, each on its own line: switchbacks, S-bend,
		// banked, then downhill.
		if (On(TurnKind.Switchbacks))
			s += "\n" + GameText.Get("paddock.segment.bend.switchback");
		if (On(TurnKind.SBend))
			s += "\n" + GameText.Get("paddock.segment.bend.s-bend");
		if (seg.Banked)
			s += "\n" + GameText.Get("paddock.segment.bend.banked");
		if (seg.Downhill)
			s += "\n" + GameText.Get("paddock.segment.bend.downhill");
		return s;
	}

	public static Tip Segment(Segment s, int from, string name = null)
	{
		// The range runs from the stretch's start to start plus its length. For example, from 1200
		// with length 400 reads "1,200" to "1,600".
		string at = GameText.Format("paddock.segment.at", new KeywordArgs()
		    .Set("from", Kilo(from), Tone.Plain).Set("to", Kilo(from + s.Length), Tone.Plain));
		// A hazard stretch names its own hazard through HazardBody, and any kind without an arm,
		// Run among them, takes the run line.
		string what = s.Kind switch
		{
			SegmentKind.Swim => GameText.Get("paddock.segment.swim"),
			SegmentKind.Fly => GameText.Get("paddock.segment.fly"),
			SegmentKind.Climb => GameText.Get("paddock.segment.climb"),
			SegmentKind.Hazard => HazardBody(s.Hazard),
			SegmentKind.Berry => GameText.Get("paddock.segment.berry"),
			SegmentKind.Focus => GameText.Get("paddock.segment.focus"),
			SegmentKind.Final => GameText.Get("paddock.segment.final"),
			_ => GameText.Get("paddock.segment.run"),
		};
		// A fork says how long the other road is and who may take it.
		if (s.Fork is {} fork)
			what += "\n" + GameText.Format("paddock.segment.fork." + KindKey(fork.Kind), new KeywordArgs()
			    .Set("length", Kilo(fork.Length), Tone.Plain).Set("who", ForkWho(fork.Requires), Tone.Plain));

		// The title uses the name passed in when there is one and SegmentName otherwise, and the
		// colour comes from CourseMap.KindColor.
		return new Tip(GameText.Format("paddock.segment.title", new KeywordArgs()
		        .Set("name", name ?? SegmentName(s), Tone.Plain).Set("at", at, Tone.Plain)),
		    what, CourseMap.KindColor(s));
	}

	/// <summary>A stretch's name of its own, or what it's called by.</summary>
	public static string SegmentName(Segment s) =>
	    s.Label != "" ? s.Label : s.Kind switch
	    {
		    SegmentKind.Hazard => HazardName(s.Hazard),
		    SegmentKind.Berry => GameText.Get("paddock.segment.name.berry"),
		    SegmentKind.Focus => GameText.Get("paddock.segment.name.focus"),
		    SegmentKind.Final => GameText.Get("paddock.segment.name.final"),
		    _ => KindWord(s.Kind),
	    };

	/// <summary>What taking the road means, in the words a paddock uses — never the file's own.</summary>
	public static string ForkWho(string requires)
	{
		// The requirement must not be null. The text before the first colon picks the case and the
		// text after it is the argument; with no colon the argument is empty.
		string[] parts = requires.Split(':');
		string arg = parts.Length > 1 ? parts[1] : "";
		// "fly:C" formats the fly line with grade "C". "route" reads only when its argument is air
		// or phase, so any other route falls to the generic line. "type" names the type through
		// GameText.TypeName.
		return parts[0] switch
		{
			"fly" or "swim" or "climb" => GameText.Format("paddock.fork.who." + parts[0],
			    new KeywordArgs().Set("grade", arg, Tone.Plain)),
			"route" when arg is "air" or "phase" => GameText.Get("paddock.fork.who." + arg),
			"type" => GameText.Format("paddock.fork.who.type", new KeywordArgs()
			    .Set("type", GameText.TypeName(arg), Tone.Plain)),
			_ => GameText.Get("paddock.fork.who.other"),
		};
	}

	/// <summary>A hazard as the paddock names it.</summary>
	public static string HazardName(Hazard h) => h switch
	{
		Hazard.Sand => GameText.Get("paddock.hazard.sand"),
		Hazard.Ice => GameText.Get("paddock.hazard.ice"),
		Hazard.Mud => GameText.Get("paddock.hazard.mud"),
		Hazard.TallGrass => GameText.Get("paddock.hazard.tall-grass"),
		Hazard.Embers => GameText.Get("paddock.hazard.embers"),
		Hazard.ToxicMarsh => GameText.Get("paddock.hazard.toxic-marsh"),
		_ => GameText.Get("paddock.hazard.none"),
	};

	/// <summary>
	/// Wraps the hazard's name in the shared body template, so the name and the body never
	/// disagree.
	/// </summary>
	static string HazardBody(Hazard h) =>
	    GameText.Format("paddock.hazard.body", new KeywordArgs().Set("hazard", HazardName(h), Tone.Plain));

	/// <summary>
	/// The arms spell out Sim.Weather because, inside this class, the bare name in an expression
	/// finds the Weather method. Clear and any unlisted value map to "clear".
	/// </summary>
	static string WeatherKey(Weather w) => w switch
	{
		Sim.Weather.Rain => "rain",
		Sim.Weather.Sun => "sun",
		Sim.Weather.Sandstorm => "sandstorm",
		Sim.Weather.Snow => "snow",
		_ => "clear",
	};

	/// <summary>The weather over the race, and what it changes.</summary>
	public static Tip Weather(Weather w, bool shifts, string setter = null)
	{
		// The body is built in a fixed order: what the weather does, then who brought it when a
		// setter is given, then the note that it shifts.
		string what = GameText.Get("paddock.weather." + WeatherKey(w));
		if (setter != null)
			what += "\n" + GameText.Format("paddock.weather.brought", new KeywordArgs()
			    .Set("racer", setter, Tone.Plain).Set("weather", WeatherName(w), Tone.Plain));
		if (shifts)
			what += "\n" + GameText.Get("paddock.weather.shifts");
		return new Tip(GameText.Format("paddock.weather.title", new KeywordArgs()
		    .Set("weather", WeatherName(w), Tone.Plain)), what, WeatherColor(w));
	}

	/// <summary>
	/// Names come from the race screen's own weather keys, so the paddock names weather the same
	/// way a race does.
	/// </summary>
	public static string WeatherName(Weather w) => GameText.Get("race.weather." + WeatherKey(w));

	/// <summary>
	/// Clear and any weather without an arm share the last colour.
	/// </summary>
	public static Color WeatherColor(Weather w) => w switch
	{
		Sim.Weather.Rain => new Color("3b8fd8"),
		Sim.Weather.Sun => new Color("f08a1c"),
		Sim.Weather.Sandstorm => new Color("c9a15a"),
		Sim.Weather.Snow => new Color("8fc9e8"),
		_ => new Color("5bb3f0"),
	};

	/// <summary>Today's mood, with a reading of the chance it gives.</summary>
	public static Tip Mood(Sim.Mood m, int step) => new(
	    GameText.Format("paddock.mood.title", new KeywordArgs().Set("mood", Hud.MoodName(m), Tone.Plain)),
	    GameText.Format("paddock.mood.body", new KeywordArgs()
	        .Set("pct", (step / 10d).ToString("0.#", Inv), Tone.Plain)),
	    CareerTheme.MoodColor(m));

	/// <summary>The rating a run is judged by.</summary>
	public static Tip Rating(int rating) => new(
	    GameText.Get("paddock.rating.title"),
	    GameText.Format("paddock.rating.body", new KeywordArgs().Set("rating", Kilo(rating), Tone.Plain)));

	/// <summary>A runner's read with the field.</summary>
	public static Tip Favourite(int favourite, int runners, bool racer) => new(
	    GameText.Format("paddock.favourite.title", new KeywordArgs().Set("place", Ordinal(favourite), Tone.Plain)),
	    GameText.Format(racer ? "paddock.favourite.racer" : "paddock.favourite.runner",
	        new KeywordArgs().Set("runners", runners.ToString(Inv), Tone.Plain)),
	    MarkColor(Paddocks.MarkFor(favourite)));

	/// <summary>A runner's mark, for the foot of a read or on its own.</summary>
	public static Tip Mark(PaddockMark m) => new(MarkName(m), GameText.Get("paddock.mark.body"), MarkColor(m));

	/// <summary>
	/// A mark without its own arm reads the "none" key.
	/// </summary>
	public static string MarkName(PaddockMark m) => m switch
	{
		PaddockMark.Favourite => GameText.Get("paddock.mark.favourite"),
		PaddockMark.Second => GameText.Get("paddock.mark.second"),
		PaddockMark.Third => GameText.Get("paddock.mark.third"),
		PaddockMark.Outsider => GameText.Get("paddock.mark.outsider"),
		_ => GameText.Get("paddock.mark.none"),
	};

	/// <summary>
	/// A mark without its own hex colour takes CareerTheme.Muted rather than a fixed value.
	/// </summary>
	public static Color MarkColor(PaddockMark m) => m switch
	{
		PaddockMark.Favourite => new Color("e8384f"),
		PaddockMark.Second => new Color("2f7cf6"),
		PaddockMark.Third => new Color("2fae6b"),
		PaddockMark.Outsider => new Color("8a94aa"),
		_ => CareerTheme.Muted,
	};

	/// <summary>A gate's reading: the rail, the widest post, the rest.</summary>
	public static Tip Gate(int gate, int runners) => new(
	    GameText.Format("paddock.gate.title", new KeywordArgs().Set("gate", gate.ToString(Inv), Tone.Plain)),
	    gate == 1 ? GameText.Get("paddock.gate.rail")
	        : gate == runners ? GameText.Get("paddock.gate.widest")
	        : GameText.Format("paddock.gate.post", new KeywordArgs()
	            .Set("gate", gate.ToString(Inv), Tone.Plain).Set("runners", runners.ToString(Inv), Tone.Plain)));

	/// <summary>1 to "1st".</summary>
	public static string Ordinal(int n) => GameText.Ordinal(n);

	/// <summary>
	/// What a move does, in the words a paddock page uses. A payback or a
	/// trick reads first; otherwise the move's family says what it does.
	/// </summary>
	public static string Move(MoveInfo m)
	{
		// A payback is checked before a trick. When either names something, it decides the wording
		// and the move's family is not consulted.
		string payback = MoveWords.Payback(m) ?? MoveWords.Trick(m);
		// A Boost with more than one stage uses the sharper wording, and an empty stat reads as
		// speed. Guard switches to the endure line only when the note is exactly "endure". Terrain
		// lowercases the enum's name into a race terrain key.
		string what = payback != null ? GameText.Get("paddock.move.what." + payback) : m.Family switch
		{
			MoveFamily.Dash => GameText.Get("paddock.move.what.dash"),
			MoveFamily.Finisher => GameText.Get("paddock.move.what.finisher"),
			MoveFamily.Boost => GameText.Format(
			    m.Stages > 1 ? "paddock.move.what.boost-sharply" : "paddock.move.what.boost",
			    new KeywordArgs().Set("stat", GameText.Term(m.Stat == "" ? "speed" : m.Stat), Tone.Plain)),
			MoveFamily.Recover => GameText.Get("paddock.move.what.recover"),
			MoveFamily.Drain => GameText.Get("paddock.move.what.drain"),
			MoveFamily.Slow => GameText.Get("paddock.move.what.slow"),
			MoveFamily.Status => GameText.Get("paddock.move.what.status." + StatusKey(m.Status)),
			MoveFamily.Guard => GameText.Get(m.Note == "endure" ? "paddock.move.what.endure" : "paddock.move.what.guard"),
			MoveFamily.Weather => GameText.Get("paddock.move.what.weather." + WeatherKey(m.Weather)),
			MoveFamily.Tailwind => GameText.Get("paddock.move.what.tailwind"),
			MoveFamily.Traverse => GameText.Get("paddock.move.what.traverse." + KindKey(m.Segment)),
			MoveFamily.HazardLay => GameText.Get("paddock.move.what.hazard-lay"),
			MoveFamily.Comeback => GameText.Get("paddock.move.what.comeback"),
			MoveFamily.Terrain => GameText.Format(
			    "paddock.move.what.terrain",
			    new KeywordArgs().Set("terrain", GameText.Get("race.terrain." + m.Terrain.ToString().ToLowerInvariant()), Tone.Plain)),
			MoveFamily.Strike => GameText.Get("paddock.move.what.strike"),
			_ => GameText.Get("paddock.move.what.none"),
		};
		// Every move line pairs the wording with its uses count, whichever branch chose the
		// wording.
		return GameText.Format("paddock.move.line", new KeywordArgs()
		    .Set("what", what, Tone.Plain).Set("uses", m.Uses.ToString(Inv), Tone.Plain));
	}

	/// <summary>
	/// Any status without its own key reads "other", so a status move reads the status.other line.
	/// </summary>
	static string StatusKey(StatusCondition s) => s switch
	{
		StatusCondition.Paralysis => "paralysis",
		StatusCondition.Burn => "burn",
		StatusCondition.Poison => "poison",
		StatusCondition.Sleep => "sleep",
		StatusCondition.Confusion => "confusion",
		_ => "other",
	};

	/// <summary>1200 to "1,200".</summary>
	public static string Kilo(int n) => n.ToString("N0", Inv);

	/// <summary>
	/// Turns the plain reading of a skill's trigger into the words a card
	/// shows: alternatives split on '|', clauses on '&amp;'.
	///
	/// Returns null when the trigger holds a clause this page can't phrase,
	/// so the caller falls back to the raw text rather than reading one
	/// thing's meaning out as another's.
	/// </summary>
	public static string When(string when)
	{
		// Null, empty or whitespace-only triggers give null, the same signal as an unphrasable
		// clause.
		if (string.IsNullOrWhiteSpace(when))
			return null;
		var lines = new System.Collections.Generic.List<string>();
		// Each '|' alternative becomes one line, and the lines are later joined with the "or"
		// template.
		foreach (string alternative in when.Split('|'))
		{
			// Clauses are trimmed and empty ones dropped, so "run & & entered" yields just "run"
			// and "entered".
			var clauses = alternative.Split('&').Select(c => c.Trim()).Where(c => c != "").ToList();
			// A segment's own kind reads first, with the trigger's own
			// niceties behind it, whatever order the gate wrote them in.
			string kind = clauses.FirstOrDefault(c => c is "run" or "swim" or "fly" or "climb" or "hazard");
			// Remove reports whether "entered" was present and drops only its first occurrence.
			bool entered = clauses.Remove("entered");
			var parts = new System.Collections.Generic.List<string>();
			// A kind with "entered" reads "enters.<kind>", a kind alone reads "on.<kind>", and
			// "entered" with no kind reads the plain enters line.
			if (kind != null)
			{
				// Only the first kind is taken. In "run & swim", "swim" stays behind, matches no
				// flag in Clause, and so the whole trigger reads null.
				clauses.Remove(kind);
				parts.Add(GameText.Get(entered ? "paddock.when.enters." + kind : "paddock.when.on." + kind));
			}
			else if (entered)
				parts.Add(GameText.Get("paddock.when.enters"));
			// A run between two places reads as one thing, not two strides.
			string low = clauses.FirstOrDefault(c => c.Replace(" ", "").StartsWith("order>=", StringComparison.Ordinal));
			// Spaces are stripped before the prefix test, so "order >= 2" and "order>=2" both
			// qualify.
			string high = clauses.FirstOrDefault(c => c.Replace(" ", "").StartsWith("order<=", StringComparison.Ordinal));
			// The pair merges only when both bounds are present and both parse. Integer parsing
			// allows the surrounding spaces left after the split. For example, "order>=2 &
			// order<=4" reads as running between 2nd and 4th. If either bound fails to parse, both
			// clauses stay and Clause reads them one by one.
			if (low != null && high != null
			    && int.TryParse(low.Split(">=")[1], NumberStyles.Integer, Inv, out int a)
			    && int.TryParse(high.Split("<=")[1], NumberStyles.Integer, Inv, out int b))
			{
				clauses.Remove(low);
				clauses.Remove(high);
				parts.Add(GameText.Format("paddock.when.running-between",
				    new KeywordArgs().Set("a", Ordinal(a), Tone.Plain).Set("b", Ordinal(b), Tone.Plain)));
			}
			// A single unreadable clause returns null for the whole trigger, even when the other
			// alternatives read fine.
			foreach (string clause in clauses)
			{
				string words = Clause(clause);
				if (words == null)
					return null;
				parts.Add(words);
			}
			// An alternative with no parts becomes an empty line, because Join returns "" for an
			// empty list.
			lines.Add(Join("paddock.when.and", parts));
		}
		return Join("paddock.when.or", lines);
	}

	/// <summary>
	/// Folds from the left, so [x, y, z] becomes key(key(x, y), z). A single part comes back
	/// unchanged and an empty list gives "".
	/// </summary>
	static string Join(string key, System.Collections.Generic.List<string> parts) =>
	    parts.Count == 0 ? "" : parts.Skip(1).Aggregate(parts[0],
	        (a, b) => GameText.Format(key, new KeywordArgs().Set("a", a, Tone.Plain).Set("b", b, Tone.Plain)));

	static string Clause(string c)
	{
		// Formats a key with a plain count, with no ordinal.
		static string N(string key, int value) =>
		    GameText.Format(key, new KeywordArgs().Set("n", value.ToString(Inv), Tone.Plain));

		// A clause must be an optional '!', a lowercase or underscore key, an optional comparison,
		// and an optional whole number. Uppercase letters, decimals and minus signs fail the match
		// and give null.
		var m = System.Text.RegularExpressions.Regex.Match(c, @"^(!?)([a-z_]+)\s*(==|>=|<=|>|<)?\s*(\d+)?$");
		if (!m.Success)
			return null;
		bool neg = m.Groups[1].Value == "!";
		string key = m.Groups[2].Value, op = m.Groups[3].Value;
		// With no number, n is 0. This is what lets "lane==0" and "phase==0" differ from a bare
		// flag.
		int n = m.Groups[4].Success && m.Groups[4].Value != "" ? int.Parse(m.Groups[4].Value, Inv) : 0;
		string Place(string key) =>
		    GameText.Format(key, new KeywordArgs().Set("place", Ordinal(n), Tone.Plain));
		// Strict comparisons become inclusive by shifting n: "order<3" becomes "order<=2" and
		// reads as the top 2, and ">3" becomes ">=4".
		if (op == ">") { op = ">="; n++; }
		if (op == "<") { op = "<="; n--; }
		// With no operator the clause is a flag. Only final and status have a negated reading; any
		// other negated or unknown flag gives null.
		if (op == "")
			return (key, neg) switch
			{
				("start", false) => GameText.Get("paddock.when.start"),
				("final", false) => GameText.Get("paddock.when.final"),
				("final", true) => GameText.Get("paddock.when.not-final"),
				("challenged", false) => GameText.Get("paddock.when.challenged"),
				("pressed", false) => GameText.Get("paddock.when.pressed"),
				("bumped", false) => GameText.Get("paddock.when.bumped"),
				("tall_grass", false) => GameText.Get("paddock.when.tall-grass"),
				("blocked", false) => GameText.Get("paddock.when.blocked"),
				("overtaking", false) => GameText.Get("paddock.when.overtaking"),
				("overtaken", false) => GameText.Get("paddock.when.overtaken"),
				("dueling", false) => GameText.Get("paddock.when.dueling"),
				("status", false) => GameText.Get("paddock.when.status"),
				("status", true) => GameText.Get("paddock.when.no-status"),
				_ => null,
			};
		// Phase values 0, 1 and 2 read early, mid and late. order_rate>=70 passes 30 to the
		// back-share line, the share counted from the back. order==1 reads leading, and order==3
		// reads running 3rd. Near and bend at exactly 1 read singular lines, and any larger bend
		// reads tight. Every other key-and-operator pair gives null.
		return (key, op) switch
		{
			("phase", "==") when n == 0 => GameText.Get("paddock.when.early"),
			("phase", "==") when n == 1 => GameText.Get("paddock.when.mid"),
			("phase", "==") when n == 2 => GameText.Get("paddock.when.late"),
			("phase", ">=") when n == 1 => GameText.Get("paddock.when.after-early"),
			("phase", ">=") when n == 2 => GameText.Get("paddock.when.late"),
			("phase", "<=") when n == 1 => GameText.Get("paddock.when.before-late"),
			("progress", ">=") => N("paddock.when.progress-past", n),
			("progress", "<=") => N("paddock.when.progress-first", n),
			("remain", "<=") => N("paddock.when.remain", n),
			("seglen", ">=") => N("paddock.when.stretch-long", n),
			("segrun", ">=") => N("paddock.when.stretch-into", n),
			("order", "==") when n == 1 => GameText.Get("paddock.when.leading"),
			("order", "==") => Place("paddock.when.running"),
			("order", "<=") => N("paddock.when.top", n),
			("order", ">=") => Place("paddock.when.or-further-back"),
			("order_rate", ">=") => N("paddock.when.back-share", 100 - n),
			("order_rate", "<=") => N("paddock.when.front-share", n),
			("behind", "<=") => N("paddock.when.near-leader", n),
			("behind", ">=") => N("paddock.when.behind-leader", n),
			("near", ">=") when n == 1 => GameText.Get("paddock.when.rival-near"),
			("near", ">=") => N("paddock.when.rivals-near", n),
			("stamina", "<=") => N("paddock.when.stamina-at-most", n),
			("stamina", ">=") => N("paddock.when.stamina-at-least", n),
			("bend", ">=") when n == 1 => GameText.Get("paddock.when.bend"),
			("bend", ">=") => GameText.Get("paddock.when.tight-bend"),
			("lane", "==") when n == 0 => GameText.Get("paddock.when.rail"),
			_ => null,
		};
	}

	/// <summary>One skill's line: what it reads, and when it goes off this race.</summary>
	public static string Skill(SkillInfo s, ContentPack pack)
	{
		// CampShop.Describe supplies the base text, and only an active skill gets a trigger line
		// added to it.
		string what = CampShop.Describe(s, pack);
		if (!s.Passive)
		{
			// A null or empty reading adds nothing, so an unphrasable trigger leaves just the
			// description.
			string when = When(s.When);
			if (when != null && when.Length > 0)
				what += "\n" + GameText.Format("paddock.skill.goes-off", new KeywordArgs().Set("when", when, Tone.Plain));
		}
		return what;
	}

	/// <summary>Fired up, and the herb that can hold it off.</summary>
	public static string FiredUpChip => GameText.Get("paddock.fired-up.chip");
	/// <summary>
	/// These expression-bodied properties look up their key again on every read rather than holding
	/// a cached string.
	/// </summary>
	public static string CalmsIt => GameText.Get("paddock.fired-up.calms-it");
	public static string HoldHerb => GameText.Get("paddock.fired-up.hold-herb");
	public static string HerbHeld => GameText.Get("paddock.fired-up.herb-held");
	public static string NoHerb => GameText.Get("paddock.fired-up.no-herb");
	public static string HerbWord => GameText.Get("paddock.fired-up.herb");
	public static string MoreFocus => GameText.Get("paddock.fired-up.more-focus");
	public static string PlanChip => GameText.Get("paddock.fired-up.plan");
	/// <summary>
	/// The line's percentage comes from the forecast's per-mille value, converted by
	/// FiredUp.Percent.
	/// </summary>
	public static string FiredUpLine(FiredUpForecast odds) => GameText.Format("paddock.fired-up.line", Pct(odds.PerMille));
	/// <summary>
	/// The per-mille-to-percent conversion stays with FiredUp.Percent, so this line and the tip
	/// foot round the same way.
	/// </summary>
	static KeywordArgs Pct(int perMille) => new KeywordArgs().Set("pct", TorsaTec.Career.FiredUp.Percent(perMille).ToString(Inv), Tone.Plain);

	/// <summary>The odds a fortnight gives, and what holds them off.</summary>
	public static Tip FiredUp(ContentPack pack, FiredUpForecast odds)
	{
		// The foot picks the first that applies: the calming ability when there is one, then the
		// herb wording when FiredUp.Herb finds a herb, then the plain foot. Both herb and plain
		// feet show the rolled odds.
		string ability = TorsaTec.Career.FiredUp.AbilityName(pack, odds);
		return new Tip(GameText.Term("fired-up"),
		    GameText.Get("paddock.fired-up.body"),
		    FiredUpColor,
		    ability != null ? GameText.Format("paddock.fired-up.foot-ability", new KeywordArgs().Set("ability", ability, Tone.Plain))
		    : TorsaTec.Career.FiredUp.Herb(odds) != null ? GameText.Format("paddock.fired-up.foot-herb", Pct(odds.Rolled))
		    : GameText.Format("paddock.fired-up.foot", Pct(odds.Rolled)));
	}

	/// <summary>The calming herb: what it does, and whether one is held or in the bag.</summary>
	public static Tip Herb(ContentPack pack, string herb, int inBag, bool held)
	{
		// A null herb name skips the lookup, and a null item gives the body-none wording.
		ItemInfo item = herb == null ? null : RaceKit.Item(pack, herb);
		// A held herb takes precedence over the bag count, and a count of zero or less reads
		// "none".
		return new Tip(HerbWord,
		    item != null ? GameText.Format("paddock.herb.body", new KeywordArgs().Set("text", RaceKit.ItemText(item), Tone.Plain))
		        : GameText.Get("paddock.herb.body-none"),
		    HerbColor,
		    held ? GameText.Get("paddock.herb.held")
		        : inBag > 0 ? GameText.Format("paddock.herb.in-bag", new KeywordArgs().Set("n", inBag.ToString(Inv), Tone.Plain))
		        : GameText.Get("paddock.herb.none"));
	}

	/// <summary>Calm that comes from focus.</summary>
	public static Tip CalmFocus(int focus) => new(GameText.Term("focus"),
	    GameText.Get("paddock.calm.focus"),
	    CareerTheme.StatColors[4],
	    GameText.Format("paddock.calm.focus-foot", new KeywordArgs().Set("focus", focus.ToString(Inv), Tone.Plain)));

	/// <summary>
	/// An ability that calms carries its name as the title and has no foot line.
	/// </summary>
	public static Tip CalmAbility(string ability) => new(ability,
	    GameText.Get("paddock.calm.ability"), FiredUpColor);

	/// <summary>
	/// The fired-up tip and the calming-ability tip share this colour.
	/// </summary>
	public static readonly Color FiredUpColor = new("7a4fd8");
	public static readonly Color HerbColor = new("c0398a");
	public static readonly Color HerbHeldColor = new("1f9a5a");
}
