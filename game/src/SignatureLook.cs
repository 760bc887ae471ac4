using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The signature moment, dressed: its gold name, Kind chip, and one-line fiction. The
/// quirk line and its category change with the scenario's rules, so a local quirk never over-claims.
/// The fires-here/not-here words live in SignatureWords (TorsaTec.Sim), shared with the Showdown
/// signature view so the two can't drift.</summary>
public static class SignatureLook
{
	/// <summary>
	/// The one gold used for the signature's chips, bars and headings; text in it goes through
	/// CareerTheme.Readable.
	/// </summary>
	public static readonly Color Gold = new("e8a800");

	/// <summary>The species' signature if this format lets one fire; else null. When the ladder sets
	/// a level the caller passes it and the About reads as that level's deal instead.</summary>
	public static SignatureInfo For(ContentPack pack, Species species, RaceRules rules, int? level = null) =>
		!rules.Signatures ? null : pack.SignatureFor(species, rules.SignatureKinds)?.AtLevel(level);

	/// <summary>The ladder's level as text (signature.level).</summary>
	public static string LevelText(int level) =>
		GameText.Format("signature.level", new KeywordArgs().Set("level", level.ToString(System.Globalization.CultureInfo.InvariantCulture)));

	/// <summary>The ladder's level as the identity's gold chip, with the level pips beside it.</summary>
	public static HBoxContainer Level(int level, int size = 13)
	{
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 6);
		var chip = CareerTheme.Chip(LevelText(level), Gold, size, new Color("1f2a44"));
		chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(chip);
		// Pips scale with the chip's text size, so size 13 gives 10.4, rounded to 10 px.
		row.AddChild(new SignaturePips { Level = level, Pip = Mathf.Round(size * 0.8f), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
		return row;
	}

	public static string Kind(SignatureInfo s)
	{
		var (key, n) = SignatureWords.KindKey(s);
		// A count of one or less reads from the plain key; above that the count is formatted into
		// the text.
		return n <= 1 ? GameText.Get(key) : GameText.Format(key, n);
	}

	public static string Line(SignatureInfo s, RaceRules rules) =>
		SignatureWords.Line(s, rules.LatePacing, GameText.Find);

	public static string About(SignatureInfo s, RaceRules rules) =>
		SignatureWords.About(s, rules.LatePacing, GameText.Find);

	/// <summary>The racers of the pack's species that carry the signature — the second sentence of
	/// the name's tooltip. Empty when the pack names no racer carrying it.</summary>
	public static string Whose(SignatureInfo s, ContentPack pack)
	{
		// Only species the pack actually holds may be named; a signature listing a species outside
		// the pack would make GetSpecies miss.
		var ours = pack.Species.Select(x => x.Key).ToHashSet();
		var names = s.Species.Where(ours.Contains).Select(k => GameText.Name(pack.GetSpecies(k))).ToList();
		return names.Count == 0 ? "" : GameText.Format("signature.whose", new KeywordArgs().Set("names", GameText.List(names, false)));
	}

	/// <summary>The one-line meaning as a CampTip: title, About line, and the factual foot.</summary>
	public static CampTipText Tip(SignatureInfo s, RaceRules rules, ContentPack pack, string also = null, bool leveled = false)
	{
		var facts = new List<string>();
		if (also != null) facts.Add(also);
		facts.Add(Whose(s, pack));
		// Two exclusive facts: a signature that rolls gets the no-roll line, a quirk gets the
		// quirk line.
		facts.Add(GameText.Get(SignatureWords.Fires(s) ? "signature.no-roll" : "signature.quirk"));
		if (leveled) facts.Add(GameText.Get("signature.level.about"));
		return new CampTipText(
			leveled ? $"{GameText.Name(s).ToUpperInvariant()} · {LevelText(s.Level).ToUpperInvariant()} · {Kind(s)}" : GameText.Name(s).ToUpperInvariant() + " · " + Kind(s),
			About(s, rules), string.Join("\n", facts.Where(f => f.Length > 0)), Gold);
	}

	/// <summary>Does this signature fire on this course — and what it needs, if not? Driven through
	/// the engine's course scan (SignatureWords.Missing). Null for no roll: a quirk is never graded.</summary>
	public static (bool Fires, string Label, string Why)? Here(SignatureInfo s, Course course)
	{
		// Quirks have no course requirement, so they return no grade at all rather than a false
		// "fires here".
		if (!SignatureWords.Fires(s)) return null;
		var missing = SignatureWords.Missing(s, course);
		if (missing.Count == 0) return (true, GameText.Get("signature.fires-here"), null);
		// Each missing need maps to its own text key by lowercased name, joined as one list.
		var need = GameText.List(missing.Select(k => GameText.Get("signature.need." + k.ToString().ToLowerInvariant())).ToList(), true);
		return (false, GameText.Get("signature.not-here"), GameText.Format("signature.not-here.why", new KeywordArgs().Set("need", need)));
	}

	/// <summary>The signature block: gold name with its Kind chip, and the one-line fiction. The
	/// whole block hovers to the tooltip. full = the About line, else the compact Line.</summary>
	public static VBoxContainer Block(SignatureInfo s, RaceRules rules, ContentPack pack, bool full, float width = 0f, int nameSize = 26, int textSize = 16, bool leveled = false)
	{
		var block = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
		block.AddThemeConstantOverride("separation", 4);
		var head = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		head.AddThemeConstantOverride("h_separation", 10);
		head.AddThemeConstantOverride("v_separation", 4);
		block.AddChild(head);
		var name = CareerTheme.Text(GameText.Name(s), CareerTheme.Display, nameSize, CareerTheme.Readable(Gold));
		// A name may wrap only when a width is given; without one it stays on a single line and
		// sizes the row.
		if (width > 0) { name.AutowrapMode = TextServer.AutowrapMode.WordSmart; name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; }
		head.AddChild(name);
		var chip = CareerTheme.Chip(Kind(s), Gold, 13, new Color("1f2a44"));
		chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		head.AddChild(chip);
		if (leveled)
		{
			// The level as a chip beside Kind, with its pips: color plus a distinct glyph, never color alone.
			var ladder = Level(s.Level, Mathf.Max(11, textSize - 3));
			ladder.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			head.AddChild(ladder);
		}
		var line = CareerTheme.Text(full ? About(s, rules) : Line(s, rules), CareerTheme.LabelSemi, textSize, CareerTheme.Ink);
		line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		if (width > 0) line.CustomMinimumSize = new Vector2(width, 0);
		block.AddChild(line);
		// The tooltip is built when hovered, so it reads the rules and pack as they are then.
		CampTip.Attach(block, () => Tip(s, rules, pack, leveled: leveled));
		return block;
	}

	/// <summary>The "SIGNATURE" caption, in the signature's gold.</summary>
	public static Label Caption(int size = 15) => CareerTheme.Text(GameText.Get("signature.title"), CareerTheme.Label, size, CareerTheme.Readable(Gold));

	/// <summary>The pick screen's standing signature preview: the caption + block when the species carries one, nothing otherwise.</summary>
	public static void AddPreview(Container into, ContentPack pack, Species species, RaceRules rules, float width, int captionSize = 15, int nameSize = 22, int textSize = 16, int? level = null)
	{
		var sig = For(pack, species, rules, level);
		if (sig == null) return;
		into.AddChild(Caption(captionSize));
		// A preview is leveled only when the caller passed a level; without one it shows no ladder
		// chip.
		into.AddChild(Block(sig, rules, pack, false, width, nameSize, textSize, leveled: level != null));
	}

	/// <summary>The signature ladder's progress: the next goal with its fans and date and a bar, or
	/// the ladder's end, followed by the checkpoints and how each went.</summary>
	public static VBoxContainer Progress(CareerRun run, float width = 0)
	{
		var root = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		root.AddThemeConstantOverride("separation", 4);
		var gold = CareerTheme.Readable(Gold);
		var next = run.NextSignatureGoal;
		if (next != null)
		{
			var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			row.AddThemeConstantOverride("separation", 8);
			root.AddChild(row);
			row.AddChild(CareerTheme.Text(GameText.Get("signature.next"), CareerTheme.Label, 13, gold));
			var ask = GameText.Format("signature.next.line", new KeywordArgs().Set("fans", N(next.Need)).Set("date", next.Date));
			var askLabel = CareerTheme.Text(ask, CareerTheme.LabelSemi, 15, CareerTheme.Ink);
			askLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			askLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			row.AddChild(askLabel);
			var metric = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			metric.AddThemeConstantOverride("separation", 8);
			root.AddChild(metric);
			var bar = new CareerBar { CustomMinimumSize = new Vector2(width > 0 ? width * 0.55f : 160, 10), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
			// The fill is capped at the goal so overshoot doesn't overflow the bar; reaching the
			// goal switches it to Good.
			bar.Set(Math.Min(next.Fans, next.Need), next.Need, next.Fans >= next.Need ? CareerTheme.Good : Gold);
			metric.AddChild(bar);
			var now = GameText.Format("signature.next.now", new KeywordArgs().Set("fans", N(next.Fans)));
			metric.AddChild(CareerTheme.Text(now, CareerTheme.LabelSemi, 14, next.Fans >= next.Need ? CareerTheme.Readable(CareerTheme.Good) : CareerTheme.Muted));
		}
		else
			// No goal left: at the top from level five on, else nothing left to earn.
			root.AddChild(CareerTheme.Text(GameText.Get(run.SignatureLevel >= 5 ? "signature.top" : "signature.none-left"), CareerTheme.LabelSemi, 15, run.SignatureLevel >= 5 ? gold : CareerTheme.Muted));
		root.AddChild(CareerTheme.Text(GameText.Get("signature.checkpoints"), CareerTheme.Label, 13, gold));
		foreach (var gate in run.SignatureCheckpoints)
		{
			// No mark means the checkpoint's turn hasn't been checked yet, so it reads as ahead.
			var mark = run.SignatureCheckOn(gate.Turn);
			var line = CareerTheme.Text(GameText.Format(mark == null ? "signature.checkpoint.ahead" : mark.Up ? "signature.checkpoint.up" : "signature.checkpoint.missed",
				new KeywordArgs().Set("date", run.Date(gate.Turn)).Set("fans", N(gate.Fans))),
				CareerTheme.LabelSemi, 14, mark == null ? CareerTheme.Ink : mark.Up ? gold : CareerTheme.Muted);
			line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			if (width > 0) line.CustomMinimumSize = new Vector2(width, 0);
			root.AddChild(line);
		}
		return root;
	}

	// A chip for the last race when its record carries SignatureFired. Null when the last race did
	// not fire the signature or there is no record.
	public static Control FiredLast(CareerRun run)
	{
		var races = run.State.Races;
		// A missing SignatureFired counts as not fired; only the most recent race is looked at.
		if (races == null || races.Length == 0 || !(races[races.Length - 1].SignatureFired ?? false)) return null;
		return CareerTheme.Chip(GameText.Get("signature.fired"), CareerTheme.Good, 13, CareerTheme.TextOn(CareerTheme.Good));
	}

	// The declared starting level for the given stars. Null only when no ladder is declared or the
	// scenario fires no signatures.
	public static int? StartLevel(CareerContent content, int stars)
	{
		var ladder = content.Scenario.SignatureLevels;
		// Both the declared ladder and the scenario's signature rule are required before the stars
		// pick a level.
		return ladder == null || !content.Scenario.Rules.Signatures ? null : ladder.StartFor(stars);
	}

	/// <summary>
	/// Fan counts use invariant grouping so 12345 always reads 12,345 whatever the machine locale.
	/// </summary>
	private static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
