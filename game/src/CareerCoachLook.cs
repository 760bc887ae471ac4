using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using static Godot.Control;
using TorsaTec.Career;
using TorsaTec.Sim;
using static TorsaTec.Game.CareerTheme;
using Color = Godot.Color;

namespace TorsaTec.Game;

// Coaches preround look. Not in sim and not on save
public static class CareerCoachLook {
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	// Pink over cream washes entry text and row icons out. Take the same step
	// we take toward ink for green and amber
	public static Color Pink => CareerTheme.Skin.Light ? new Color("d0247c") : new Color("ff4fa3");

	/// <summary>
	/// First letter kept as stored, remainder lowercased; an empty or one-character name would fail
	/// the range slices.
	/// </summary>
	public static string StatName(Stat s) => CareerTheme.StatNames[(int)s][..1] + CareerTheme.StatNames[(int)s][1..].ToLowerInvariant();
	public static string AptName(Apt a) => GameText.Get("coach.apt." + Apts.Key(a));
	static string StarWords(int n) => GameText.Format("coach.stars", n);
	// A stat or an apt with stars beside it, owned the way a cap phrase or
	// starting picks is, so the line stops being English held together by +s
	public static string Words(CoachLessons t) {
		if (t.Aptitude is not Apt a) {
			return GameText.Format("coach.words", Args(
				("stat", StatName(t.Stat)), ("stars", StarWords(t.StatStars))));
		}
		return GameText.Format("coach.words-apt", Args(
			("stat", StatName(t.Stat)), ("stars", StarWords(t.StatStars)),
			("apt", AptName(a)), ("aptStars", StarWords(t.AptitudeStars))));
	}

	public static string Name(ContentPack pack, string key) => GameText.SpeciesName(pack, key);
	/// <summary>
	/// The tip without mentors uses a separate text key rather than an empty coach list.
	/// </summary>
	public static string Tip(ContentPack pack, CoachCard c) => c.MentorList.Count == 0
		? GameText.Format("coach.tip", Args(("name", Name(pack, c.Species)), ("words", Words(c.Teaches))))
		: GameText.Format("coach.tip-with", Args(("name", Name(pack, c.Species)),
			("words", Words(c.Teaches)), ("coaches", CoachGrades.Join(c.MentorList.Select(
				m => Name(pack, m.Species) + " (" + Words(m.Teaches) + ")").ToList()))));

	// A named, readable coloured chip: the same wide pill as every career chip
	// no star fonts - star ratings are drawn shapes so they never fall back to tofu.
	public static PanelContainer Chip(string text, Color fill, Color ink, int stars, int size, Color? letter = null, string? grade = null) {
		// Own the contrast: callers pass full accent colours
		fill = FillFor(fill, ink, 4.55f);
		if (letter is Color over) {
			// The grade letter is re-picked against the adjusted fill, not the caller's, with the
			// light/dark side chosen by fill luminance above 0.4.
			letter = LegibleOn(over, 4.5f, Luminance(fill) > 0.4f, fill);
		}
		// An explicit MinimumSize here did not reach the pill. Its content only
		// reports the name and the stars, so chip row reserved about seventeen
		// px and the box drew its label over the next chip, which anchors on
		// its own rect
		var box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		box.AddThemeStyleboxOverride("panel", Box(fill, outline: null, 7));
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 4);
		box.AddChild(row);
		var label = Text(text, CareerTheme.Label, size, ink); label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(label);
		// A coached aptitude carries the chip's letter: the grade it lands at
		if (grade != null) {
			var g = Text(grade, Display, size + 2, letter ?? ink);
			g.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(g);
		}
		// Stars scale to 0.8 of the text size so they sit inside the pill's height.
		if (stars > 0) row.AddChild(CareerTraitsLook.Stars(stars, 0, Mathf.Round(Size(size) * 0.8f)));
		return box;
	}

	public static PanelContainer StatChip(Stat s, int stars, int size = 14)
		=> Chip(StatShort[(int)s], StatColors[(int)s], Colors.White, stars, size);

	// The trait "stars" game at apt size: white letters are near-white on the
	// light track, so the word wears the plate ink the track runs on
	public static PanelContainer AptChip(Apt a, int stars, int size = 14, Grade? grade = null) {
		var word = AptName(a).ToUpperInvariant();
		// The track plate under dark ink. The gold or silver this used reads as
		// yellow type on cream. The printed grade keeps the league colours
		return Chip(word, CareerTheme.Skin.Light ? Inset.Darkened(0.06f) : FrameMid, Ink, stars, size,
			grade is Grade rank ? CareerSetupScreen.GradeColor(rank) : null, grade?.ToString());
	}

	public static HBoxContainer Lessons(CoachLessons t, int size = 14) {
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 5);
		row.AddChild(StatChip(t.Stat, t.StatStars, size));
		if (t.Aptitude is Apt a) row.AddChild(AptChip(a, t.AptitudeStars, size));
		return row;
	}

	// The rank card preview coaching uses, keyed by aptitude. Same walk the
	// resolve makes, so a grade sent here can only come back raised
	public static Dictionary<Apt, CoachedGrade> Preview(CareerContent content, ContentPack pack,
			Species s, IReadOnlyList<CoachCard> cards) {
		// No cards or coaching switched off yields an empty map rather than a walk, so callers can
		// look up any aptitude and simply find nothing.
		if (cards.Count == 0 || !content.Coaches.On) return new Dictionary<Apt, CoachedGrade>();
		return CoachGrades.Preview(content.Coaches, content.GradesFor(pack), s, cards)
			.ToDictionary(g => g.Aptitude);
	}

	// What raise turns on a card's label: its grade walked up the cap, the
	// plain name where nothing moves
	public static string From(CareerRun run, Apt a) {
		var walked = run.Coaching(a);
		// A null walk and a walk that moved nothing both give the empty string, so a label with no
		// raise keeps its plain name with no trailing space.
		if (walked is not { Raised: true }) return "";
		var rank = walked.Text(run.Pack, run.Content.Coaches.StartRules.Cap);
		return " " + (walked.Teachers.Count == 0
			? rank
			: GameText.Format("coach.coached", Args(("text", rank))));
	}

	// The grade a raise started from. Null where nothing climbed to this
	// label
	public static Grade? RaisedFrom(CareerRun run, Apt a, Grade shown) {
		// Only the aptitude's actual raise reports a start grade; if the shown label is any grade
		// other than the one coaching climbed to, the label was not reached by a raise and gets no
		// arrow.
		if (run.Coaching(a) is not { Raised: true } rank || rank.To != shown) return null;
		return rank.From;
	}

	// The bottom rung's letter to the top rung's, dimmed into the arrow
	public static HBoxContainer Raised(Grade from, Grade to, int size = 20) {
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
		row.AddThemeConstantOverride("separation", 1);
		// The start letter never drops below 10 and the arrow never below 8, so small sizes stay
		// legible; at 20 they are 14 and 8.
		var start = Text(from.ToString(), Display, Math.Max(10, size - 6), Muted);
		start.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(start);
		var arrow = Text("▶", CareerTheme.Label, Math.Max(8, size - 12), Pink);
		arrow.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(arrow);
		row.AddChild(Text(to.ToString(), Display, size, PaddockText.GradeInk(to)));
		return row;
	}

	// One pill per raised aptitude, its grade step drawn and the full text in
	// the tip. The pills flow, so several never stretch the row
	public static void FillCoached(HBoxContainer row, CareerRun run) {
		// QueueFree only frees at frame end, so old children still sit in the row while the new
		// ones are added; the rebuild appends after them.
		foreach (var c in row.GetChildren()) c.QueueFree();
		var shown = Apts.All.Select(run.Coaching).OfType<CoachedGrade>()
			.Where(g => g.Raised).ToList();
		// An empty row is hidden rather than left as a bare label, and nothing below runs.
		row.Visible = shown.Count > 0;
		if (shown.Count == 0) return;
		var mark = Text(GameText.Get("coach.row.coached"), CareerTheme.Label, 15, Readable(Pink));
		mark.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(mark);
		// Pills go in a flow container with ExpandFill so many raises wrap onto new lines instead
		// of widening the row.
		var chips = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		chips.AddThemeConstantOverride("h_separation", 6);
		chips.AddThemeConstantOverride("v_separation", 4);
		row.AddChild(chips);
		foreach (var one in shown) {
			// Filter on pass, so the tip shows
			var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter };
			pill.AddThemeStyleboxOverride("panel", Box(Inset, Pink, 7));
			var inner = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
			inner.AddThemeConstantOverride("separation", 5);
			pill.AddChild(inner);
			var apt = Text(AptName(one.Aptitude).ToUpperInvariant(), CareerTheme.Label, 14, Ink);
			apt.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			inner.AddChild(apt);
			inner.AddChild(Raised(one.From, one.To, 20));
			pill.TooltipText = CareerRankLook.Wrap(one.Text(run.Pack, run.Content.Coaches.StartRules.Cap), 62);
			CareerRankLook.TapShows(pill);
			chips.AddChild(pill);
		}
	}

	// A mastered horse's teaches assignment, win screen and hall book.
	// Only a keeper can acquire one, so the row never shows on a death or a
	// missed deadline
	public static Control? TeachesRow(CareerRun run, HaulPaid paid) {
		// Both the coaching switch and a kept haul are required; any other outcome yields no row
		// at all.
		if (!run.Content.Coaches.On || !paid.Kept) return null;
		var joined = CareerHallLook.Collection(run.Start.Collection);
		if (joined == null) return null;
		if (HallOfFame.Joined(joined, run) is not { } entry) return null;
		// Only a fresh payout may edit the assignment; a revisited win screen shows it read-only.
		return new CareerTeachesRow { Run = run, Entry = entry, Editable = paid.Fresh };
	}

	// The hall's one line under the name and badges: what this horse teaches
	// and the coaches it came with
	public static Control? HallRow(CareerContent content, ContentPack pack, HallEntry h) {
		// Lessons can come back null even with coaching on, in which case the hall shows no
		// teaches line.
		if (!content.Coaches.On || CoachPicks.Lessons(content, h, pack) is not { } t) return null;
		var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Pass };
		row.AddThemeConstantOverride("separation", 6);
		var tag = Text(GameText.Get("coach.teaches"), CareerTheme.Label, 15, Readable(Pink));
		tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(tag);
		row.AddChild(StatChip(t.Stat, t.StatStars));
		if (t.Aptitude is Apt a) row.AddChild(AptChip(a, t.AptitudeStars));
		var tip = GameText.Format("coach.hall.tip", Args(("name", Name(pack, h.Species)), ("words", Words(t))));
		// With no stored assignment the line still shows the lessons, marked as not picked, and
		// the tip says so.
		if (h.Teaches == null) {
			// Older saves kept no assignment
			var notPicked = Text(GameText.Get("coach.hall.not-picked"), LabelSemi, 14, Muted);
			notPicked.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(notPicked);
			tip += " " + GameText.Get("coach.hall.old");
		}
		if (h.CoachList.Count > 0) {
			// No sublines: the rows clip titles at one line
			var lead = Text(GameText.Format("coach.hall.with", Args(
				("names", GameText.List(h.CoachList.Select(c => Name(pack, c.Species).ToUpperInvariant()).ToList(), false)))),
				CareerTheme.Label, 14, Muted);
			lead.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			lead.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			// Coach names clip at one line instead of wrapping, and the full list with each
			// coach's lessons goes in the tooltip.
			lead.ClipText = true;
			row.AddChild(lead);
			tip += " " + GameText.Format("coach.hall.own-coaches", Args(("coaches",
				CoachGrades.Join(h.CoachList.Select(c =>
					Name(pack, c.Species) + " (" + Words(c.Teaches) + ")").ToList()))));
		}
		row.TooltipText = CareerRankLook.Wrap(tip, 62);
		CareerRankLook.TapShows(row);
		return CareerRankLook.Tall(row);
	}
}
