/*
 * Builds the Godot controls and text that show a trainer's rank: a setup row, a compact chip, an
 * end-of-career row and a payout line, with matching rank colours and a tooltip that lists every
 * rung. Tooltip text is broken into lines by Wrap and made tappable by TapShows. TapShows marks
 * the control with TapMeta, enlarges it through Explained, and opens a PopupPanel when the left
 * button is released. On phones, Roomy, Spaced, Aired, Tall and Edge add room so that explaining
 * controls reach CareerTheme.InfoFloor. Spaced and Aired work from PreSortChildren handlers, so
 * their padding is recomputed on every layout pass.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// Hoe de trainersrang eruitziet, bij de opstelling en aan het eind van een carrière. De rangkleuren: 1 is grijs,
/// daarna groen, blauw, paars, oranje en vanaf 6 geel; zo hebben puntje en badge overal dezelfde kleur.
public static class CareerRankLook
{
	/// <summary>
	/// Numbers written into rank text use the invariant culture, so points and rank numbers are
	/// formatted the same in every locale.
	/// </summary>
	private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>
	/// Rank 1, and any value below it such as 0 or a negative number, takes the first arm. Every
	/// rank from 6 upward takes the last arm, so ranks 6 and 9 share one colour.
	/// </summary>
	public static Color Color(int rank) => rank switch
	{
		<= 1 => new Color("8190aa"),
		2 => new Color("3fae5a"),
		3 => new Color("2f7cf6"),
		4 => new Color("8a5cf0"),
		5 => new Color("f08a1c"),
		_ => new Color("f2b41c"),
	};

	/// De rangkleur, leesbaar gemaakt voor tekst.
	public static Color Readable(int rank) => CareerTheme.Readable(Color(rank));

	/// Meta-sleutel van controls die hun uitleg bij een tik tonen.
	public const string TapMeta = "tap_shows";

	/// Hoeveel punten er nog nodig zijn voor de volgende rang en wat die ontgrendelt, in hoofdletters.
	public static string NextText(CareerContent content, TrainerStanding st) => (st.Next is not {} next ? GameText.Get("career.rank.top")
		: (next.Opens ? GameText.Format("career.rank.next-opens",
			new KeywordArgs().Set("points", st.ToNext.ToString(Inv), Tone.Plain).Set("title", CareerShown.Shown(next), Tone.Plain).Set("opens", TrainerRank.OpensText(content, next), Tone.Plain))
		: GameText.Format("career.rank.next",
			new KeywordArgs().Set("points", st.ToNext.ToString(Inv), Tone.Plain).Set("title", CareerShown.Shown(next), Tone.Plain)))).ToUpperInvariant();

	/// De uitleg bij de rang, met alle rangen en wat ze ontgrendelen.
	public static string Tooltip(CareerContent content, TrainerStanding st)
	{
		// The first three lines hold the current rank with its points and careers, how points are
		// earned, and a heading for the list of unlocks. The rung lines are appended after them.
		var lines = new List<string>
		{
			GameText.Format("career.rank.tip-line", new KeywordArgs().Set("rank", st.Rank.Rank.ToString(Inv), Tone.Plain)
				.Set("title", CareerShown.Shown(st.Rank), Tone.Plain).Set("points", GameText.Format("career.rank.tip-points", st.Points), Tone.Plain)
				.Set("careers", GameText.Format("career.rank.tip-careers", st.Careers), Tone.Plain)),
			GameText.Format("career.rank.tip-earns", new KeywordArgs().Set("points", TrainerRank.PointsText(content), Tone.Plain)),
			GameText.Get("career.rank.tip-opens"),
		};
		// The first entry of the rank list gets no rung line; only the ranks after it are listed.
		foreach (var r in content.Ranks.Ranks.Skip(1))
		{
			var look = new KeywordArgs().Set("rank", r.Rank.ToString(Inv), Tone.Plain)
				.Set("title", CareerShown.Shown(r), Tone.Plain).Set("opens", TrainerRank.OpensText(content, r), Tone.Plain);
			// Each rung is indented two spaces, and Wrap carries that indent plus two more into
			// continuation lines. A rank above the current one uses the "next" text with the
			// remaining points if it equals st.Next, otherwise the plain rung text. The current
			// rank and lower ones use the reached text.
			lines.Add("  " + (r.Rank > st.Rank.Rank
				? (st.Next?.Rank == r.Rank ? GameText.Format("career.rank.tip-rung-next", r.Points, look.Set("more", st.ToNext.ToString(Inv), Tone.Plain))
					: GameText.Format("career.rank.tip-rung", r.Points, look))
				: GameText.Format("career.rank.tip-rung-reached", r.Points, look)));
		}
		// Wrapping the joined text applies the width to each rung line separately, because Wrap
		// splits on newlines first.
		return Wrap(string.Join("\n", lines));
	}

	/// Markeert een control als uitleggend en maakt het tikdoel groot genoeg.
	public static void Explained(Control c)
	{
		// The meta flag lets Explains find this control when Spaced measures rows, and lets
		// TapShows recognise it as already handled.
		c.SetMeta(TapMeta, true);
		TouchTargets.GrowInfo(c);
		Roomy(c);
	}

	/// Op een telefoon krijgt een HFlowContainer als ouder extra rijruimte, ook als het control pas later in de boom komt.
	public static void Roomy(Control c)
	{
		if (!CareerTheme.Phone)
			return;
		// If the control has no HFlowContainer parent yet, the check is repeated every time it
		// enters the tree. Spaced's own meta flag keeps each container from being hooked more than
		// once.
		if (c.GetParent() is HFlowContainer n)
			Spaced(n);
		else
			c.TreeEntered += () =>
			{
				if (c.GetParent() is HFlowContainer n)
					Spaced(n);
			};
	}

	/// <summary>
	/// On phones the result is at least half the gap between InfoFloor and the chip height, rounded
	/// up. For example, with a floor of 44 and chip 26, (44−26)/2 = 9, so own 6 becomes 9 while own
	/// 12 stays 12. Off phones own is returned unchanged.
	/// </summary>
	public static int Edge(int own, int chip = 26) => CareerTheme.Phone ? System.Math.Max(own, (int)System.Math.Ceiling((double)(CareerTheme.InfoFloor - chip) / 2)) : own;

	/// Zet een stuk op een telefoon in een MarginContainer die het boven en onder tot de minimale tikhoogte aanvult.
	public static Control Aired(Control piece, int gap = 0)
	{
		if (!CareerTheme.Phone)
			return piece;
		// The wrapper ignores the mouse so that it does not catch pointer input; the piece inside
		// still receives it.
		var box = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		box.AddChild(piece);
		// InfoFloor is read once here; a later change to it does not reach boxes that already
		// exist.
		var floor = CareerTheme.InfoFloor;
		// The margin is recomputed before each sort because the piece's minimum height can change
		// after wrapping.
		box.PreSortChildren += () =>
		{
			// Each side gets ceil(floor − piece height) − gap, never below 0. With floor 44, a
			// 30-pixel piece and gap 0, both top and bottom become 14.
			var margin = System.Math.Max(0, (int)System.Math.Ceiling(floor - piece.GetCombinedMinimumSize().Y) - gap);
			// Only margin_top is compared because both margins are always set to the same value.
			// When the value is unchanged, the overrides are not re-applied on every sort.
			if (margin == box.GetThemeConstant("margin_top"))
				return;
			box.AddThemeConstantOverride("margin_top", margin);
			box.AddThemeConstantOverride("margin_bottom", margin);
		};
		return box;
	}

	/// Trekt een regel op een telefoon tot de minimale tikhoogte, min `gap`; een label wordt verticaal gecentreerd.
	public static T Tall<T>(T line, int gap = 0) where T : Control
	{
		if (!CareerTheme.Phone)
			return line;
		// Only the height is raised, to InfoFloor − gap, and a taller existing minimum is kept.
		// The width stays as it was.
		line.CustomMinimumSize = new((float)line.CustomMinimumSize.X, (float)System.Math.Max(line.CustomMinimumSize.Y, CareerTheme.InfoFloor - gap));
		if (line is Label t)
			t.VerticalAlignment = VerticalAlignment.Center;
		return line;
	}

	/// Vergroot op een telefoon de rijafstand zo dat het laagste uitleggende kind (`Explains`) de minimale tikhoogte haalt.
	public static T Spaced<T>(T rows, string gap = "v_separation") where T : Container
	{
		// The info_spaced flag makes repeat calls return at once, so the sort handler is attached
		// at most once per container.
		if (!CareerTheme.Phone || rows.HasMeta("info_spaced"))
			return rows;
		rows.SetMeta("info_spaced", true);
		var floor = CareerTheme.InfoFloor;
		rows.PreSortChildren += () =>
		{
			// tall ends up as the smallest minimum height among visible children that explain,
			// either themselves or through a descendant. If there are none it stays at MaxValue
			// and nothing changes.
			var tall = float.MaxValue;
			foreach (var n in rows.GetChildren())
				if (n is Control c && c.Visible && Explains(c))
					tall = System.Math.Min(tall, c.GetCombinedMinimumSize().Y);
			if (tall == float.MaxValue)
				return;
			// With floor 44 and a shortest explaining child of 30, the separation becomes 14. The
			// override is only ever raised, never lowered, because it replaces the constant it is
			// compared against.
			var separation = (int)System.Math.Ceiling(floor - tall);
			if (separation > rows.GetThemeConstant(gap))
				rows.AddThemeConstantOverride(gap, separation);
		};
		return rows;
	}

	/// Of een node, zelf of een van zijn kinderen, uitleg bij een tik toont.
	private static bool Explains(Node n) => n.HasMeta(TapMeta) || n.HasMeta("camp_tip")
		|| n.GetChildren().Any(Explains);

	/// Geeft alle controls met een tooltip onder `root` (behalve knoppen, kaarten en invoervelden) een gebroken tooltip die bij een tik opent.
	public static void TapAll(Node root)
	{
		// The walk is depth-first over the whole subtree. Children of skipped controls are still
		// visited.
		foreach (var n in root.GetChildren())
		{
			// Controls that ignore the mouse receive no GuiInput, so a tap handler on them would
			// never fire.
			if (n is Control c && c is not BaseButton and not CareerCard and not LineEdit and not CareerCompanionCard
				&& c.MouseFilter != Control.MouseFilterEnum.Ignore && !string.IsNullOrEmpty(c.TooltipText))
			{
				c.TooltipText = Wrap(c.TooltipText);
				TapShows(c);
			}
			TapAll(n);
		}
	}

	/// Loslaten van de linkermuisknop (of een tik) toont de tooltip als pop-up.
	public static void TapShows(Control c)
	{
		// Without this guard, a second GuiInput handler would be added and one tap would open two
		// popups.
		if (c.HasMeta(TapMeta))
			return;
		Explained(c);
		c.GuiInput += (e) =>
		{
			// The handler acts only on the release of the left button. The tooltip text is checked
			// at event time, so text set after hooking still works.
			if (e is not InputEventMouseButton b || b.Pressed || b.ButtonIndex != MouseButton.Left || string.IsNullOrEmpty(c.TooltipText))
				return;
			PopTip(c);
			// Accepting the event stops it from reaching tap-showing ancestors, so only the
			// innermost popup opens.
			c.AcceptEvent();
		};
	}

	/// Toont de tooltip in een pop-up onder het control, of erboven als er onderaan geen ruimte is.
	public static void PopTip(Control c)
	{
		if (string.IsNullOrEmpty(c.TooltipText))
			return;
		var p = new PopupPanel { WrapControls = true };
		p.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.WindowFill, CareerTheme.FrameDark, 12, 8, false, 8));
		p.AddChild(CareerTheme.Text(Wrap(c.TooltipText), CareerTheme.LabelSemi, 15, CareerTheme.Ink), false, Node.InternalMode.Disabled);
		// Each popup is freed once it hides, so repeated taps do not pile up hidden panels.
		p.PopupHide += p.QueueFree;
		// Parenting the popup to the control ties its lifetime to the control.
		c.AddChild(p, false, Node.InternalMode.Disabled);
		var rect = c.GetGlobalRect();
		var screen = c.GetViewportRect().Size;
		// The popup first opens 4 pixels below the control with zero size, so it takes its
		// content's size. The position is then corrected using that real size.
		p.Popup(new Rect2I((int)rect.Position.X, (int)rect.End.Y + 4, 0, 0));
		// x is kept 8 pixels from both screen edges. The Max keeps the clamp range valid when the
		// popup is wider than the screen, which pins it to the left margin.
		var x = System.Math.Clamp(p.Position.X, 8, System.Math.Max(8, (int)screen.X - p.Size.X - 8));
		// If the bottom would come within 8 pixels of the screen's lower edge, the popup moves
		// above the control with a 4-pixel gap. It never goes higher than y = 8.
		var y = p.Position.Y + p.Size.Y > screen.Y - 8 ? System.Math.Max(8, (int)rect.Position.Y - p.Size.Y - 4) : p.Position.Y;
		p.Position = new Vector2I(x, y);
	}

	/// Breekt elke regel op `width` tekens, op spaties; een vervolgregel houdt de inspringing van zijn regel plus twee spaties.
	public static string Wrap(string text, int width = 62)
	{
		var lines = new List<string>();
		// Lines are wrapped independently. An empty line still yields one empty output line, so
		// blank lines survive.
		foreach (var line in text.Split('\n'))
		{
			// indent is the line's count of leading spaces, and it counts toward the width.
			var indent = new string(' ', line.Length - line.TrimStart(' ').Length);
			var sb = new System.Text.StringBuilder();
			foreach (var word in line.TrimStart(' ').Split(' '))
			{
				// A break happens only if the builder already holds text. So a single word longer
				// than width is never split and simply overflows. After a break the builder ends
				// in two spaces, which makes the else-if skip the usual separating space.
				if (sb.Length > 0 && sb.Length + 1 + word.Length > width)
				{
					lines.Add(sb.ToString());
					sb.Clear().Append(indent).Append("  ");
				}
				else if (sb.Length > 0 && !sb.ToString().EndsWith("  ", System.StringComparison.Ordinal))
					sb.Append(' ');
				// The first word of a line gets the line's own indent. A rung starting with two
				// spaces therefore continues with four.
				if (sb.Length == 0)
					sb.Append(indent);
				sb.Append(word);
			}
			lines.Add(sb.ToString());
		}
		return string.Join("\n", lines);
	}

	/// De rangregel bij de opstelling: badge, titel, rangnummer, voortgang naar de volgende rang en aantikbare uitleg.
	public static Control SetupRow(CareerContent content, TrainerStanding st, float room = 0)
	{
		// The whole block carries the tooltip and the tap handler. The inner row ignores the
		// mouse, so taps on it fall through to the block.
		var block = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = Tooltip(content, st) };
		block.AddThemeConstantOverride("separation", -1);
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 7);
		block.AddChild(row);
		row.AddChild(new CareerRankBadge { Rank = st.Rank.Rank, CustomMinimumSize = new(22, 25), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
		var grade = CareerTheme.Text(CareerShown.Shown(st.Rank).ToUpperInvariant(), CareerTheme.Label, 17, Readable(st.Rank.Rank));
		grade.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(grade);
		var pos = CareerTheme.Text(GameText.Format("career.rank.no", new KeywordArgs().Set("rank", st.Rank.Rank.ToString(Inv), Tone.Plain)), CareerTheme.Label, 13, CareerTheme.Muted);
		pos.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(pos);
		// For a rank at 100 points, a next rank at 250 and 160 points earned, the bar shows 60 of
		// 150 and the text reads "160/250". At the top rank there is no next rank, so the bar and
		// the fraction are left out.
		if (st.Next is {} next)
		{
			var bar = new CareerBar { CustomMinimumSize = new(64, 9), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
			bar.Set(st.Points - st.Rank.Points, next.Points - st.Rank.Points, Color(next.Rank));
			row.AddChild(bar);
			var frac = CareerTheme.Text(st.Points.ToString(Inv) + "/" + next.Points.ToString(Inv), CareerTheme.Data, 15);
			frac.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			row.AddChild(frac);
		}
		var rest = CareerTheme.Text(st.Next == null ? GameText.Format("career.rank.points-top", st.Points) : NextText(content, st), CareerTheme.Label, 15, CareerTheme.Muted);
		rest.ClipText = true;
		rest.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		// Met `room` krijgt de regel een minimale breedte: zijn eigen tekstbreedte, maar niet meer dan `room`.
		if (room > 0)
		{
			// The measured text width plus 2 is capped at room. For example, 300 against a room of
			// 220 gives a 220-wide minimum.
			var need = rest.GetThemeFont("font").GetStringSize(rest.Text, fontSize: rest.GetThemeFontSize("font_size")).X + 2;
			rest.CustomMinimumSize = new Vector2(System.Math.Min(need, room), 0);
		}
		block.AddChild(rest);
		// Each resize passes the block's width, floored at 40, to CareerTheme.Fit for the last
		// line.
		block.Resized += () => CareerTheme.Fit(rest, System.Math.Max(40, block.Size.X), 15, 12);
		// TapShows also runs Explained, so on phones the block is marked and its flow parent gets
		// extra row room.
		TapShows(block);
		return block;
	}

	/// De rang als compacte chip: badge, rangnummer en titel in de rangkleur, met aantikbare uitleg.
	public static Control Chip(CareerContent content, TrainerStanding st)
	{
		// The chip's minimum height comes from CareerTheme.Tap(0), and its border takes the rank
		// colour.
		var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = Tooltip(content, st) };
		chip.CustomMinimumSize = new(0, CareerTheme.Tap(0));
		chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, Color(st.Rank.Rank), 12, 5, false, 10));
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		row.AddThemeConstantOverride("separation", 8);
		chip.AddChild(row);
		row.AddChild(new CareerRankBadge { Rank = st.Rank.Rank, CustomMinimumSize = new(28, 31), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
		var name = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		name.AddThemeConstantOverride("separation", -3);
		row.AddChild(name);
		name.AddChild(CareerTheme.Text(GameText.Format("career.rank.chip", new KeywordArgs().Set("rank", st.Rank.Rank.ToString(Inv), Tone.Plain)), CareerTheme.Label, 13, CareerTheme.Muted));
		name.AddChild(CareerTheme.Text(CareerShown.Shown(st.Rank).ToUpperInvariant(), CareerTheme.Display, 20, Readable(st.Rank.Rank)));
		TapShows(chip);
		return chip;
	}

	/// De rangregel aan het eind van een carrière: verdiende punten, de bereikte rang, en wat een klim ontgrendelt of hoe ver de volgende rang nog is.
	public static Control EndRow(CareerRun run, CareerHaul haul, bool kept)
	{
		// Null is returned when the career was not kept, no rank gain was recorded, or ranks are
		// switched off, so callers must handle null.
		if (!kept || haul.Rank is not {} gain || !run.Content.Ranks.On)
			return null;
		var content = run.Content;
		var rules = content.Ranks;
		// The reached rank is looked up by gain.To first and otherwise derived from the points
		// after the run.
		var now = rules.Find(gain.To) ?? rules.At(gain.After);
		var next = rules.After(now.Rank);
		var result = run.Result();
		var earns = TrainerRank.Earns(content, HallOfFame.Entry(run));
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
		row.AddThemeConstantOverride("separation", 10);
		var reached = TrainerRank.Reached(content, gain.From, gain.To);
		// The first tip sentence breaks the gained points into career, goals and grade parts and
		// gives the totals before and after.
		var tip = new List<string>
		{
			GameText.Format("career.rank.end-tip", gain.Points, new KeywordArgs()
				.Set("career", earns.Career.ToString(Inv), Tone.Plain).Set("goals", earns.Goals.ToString(Inv), Tone.Plain)
				.Set("cleared", GameText.Format("career.rank.end-goals-count", result.GoalsCleared), Tone.Plain)
				.Set("grade", earns.Grade.ToString(Inv), Tone.Plain).Set("letter", result.Grade, Tone.Plain)
				.Set("before", gain.Before.ToString(Inv), Tone.Plain).Set("after", gain.After.ToString(Inv), Tone.Plain)),
		};
		// One sentence per reached rank is added, only when the run climbed.
		if (gain.Up)
			tip.AddRange(reached.Select(r => GameText.Format("career.rank.end-tip-rose", new KeywordArgs()
				.Set("rank", r.Rank.ToString(Inv), Tone.Plain).Set("title", CareerShown.Shown(r), Tone.Plain).Set("opens", TrainerRank.OpensText(content, r), Tone.Plain))));
		// The remaining distance to the next rank is floored at 0. At the top rank a fixed
		// sentence is used instead.
		tip.Add(next != null
			? GameText.Format("career.rank.end-tip-more", new KeywordArgs()
				.Set("more", System.Math.Max(0, next.Points - gain.After).ToString(Inv), Tone.Plain)
				.Set("title", CareerShown.Shown(next), Tone.Plain).Set("opens", TrainerRank.OpensText(content, next), Tone.Plain))
			: GameText.Get("career.rank.end-tip-top"));
		// The sentences form one paragraph. The earning rules follow on a new line, and the whole
		// text is then wrapped.
		row.TooltipText = Wrap(string.Join(" ", tip) + "\n" + GameText.Format("career.rank.end-tip-earns", new KeywordArgs().Set("points", TrainerRank.PointsText(content), Tone.Plain)));
		TapShows(row);

		var score = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new(90, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
		score.AddThemeConstantOverride("separation", -2);
		row.AddChild(score);
		score.AddChild(CareerTheme.Text(GameText.Get("career.rank.end-trainer"), CareerTheme.Label, 15, CareerTheme.Muted));
		score.AddChild(CareerTheme.Text(GameText.Format("career.rank.end-points", new KeywordArgs().Set("points", gain.Points.ToString(Inv), Tone.Plain)), CareerTheme.Data, 18, CareerTheme.Readable(CareerTheme.Accent)));
		score.AddChild(CareerTheme.Text(GameText.Format("career.rank.end-goals", result.GoalsCleared, new KeywordArgs().Set("grade", result.Grade, Tone.Plain)), CareerTheme.LabelSemi, 12, CareerTheme.Muted));
		row.AddChild(new CareerRankBadge { Rank = now.Rank, CustomMinimumSize = new(36, 40), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });

		var side = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		side.AddThemeConstantOverride("separation", 0);
		row.AddChild(side);
		var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		head.AddThemeConstantOverride("separation", 8);
		side.AddChild(head);
		if (gain.Up)
		{
			var up = CareerTheme.Chip(GameText.Get("career.rank.end-up"), Color(now.Rank), 14, CareerTheme.TextOn(Color(now.Rank)), 7);
			up.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			head.AddChild(up);
		}
		var title = CareerTheme.Text(CareerShown.Shown(now).ToUpperInvariant(), CareerTheme.Display, 22, Readable(now.Rank));
		title.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		head.AddChild(title);
		var pos = CareerTheme.Text(GameText.Format("career.rank.no", new KeywordArgs().Set("rank", now.Rank.ToString(Inv), Tone.Plain)), CareerTheme.Label, 14, CareerTheme.Muted);
		pos.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		head.AddChild(pos);

		var line = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		line.AddThemeConstantOverride("separation", 8);
		side.AddChild(line);
		// A climb that unlocked something shows those unlocks and returns here, so the progress
		// bar is left out in that case.
		if (gain.Up && reached.Any(r => r.Opens))
		{
			var opens = CareerTheme.Text(GameText.Format("career.rank.end-opens", new KeywordArgs()
				.Set("opens", string.Join(" · ", reached.Where(r => r.Opens).Select(r => TrainerRank.OpensText(content, r))), Tone.Plain)).ToUpperInvariant(),
				CareerTheme.Label, 15, Readable(now.Rank));
			opens.ClipText = true;
			opens.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			line.AddChild(opens);
			return row;
		}
		if (next != null)
		{
			var bar = new CareerBar { CustomMinimumSize = new(150, 10), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
			// The bar covers the current rank's span, and from is floored at 0 when the run
			// started below that rank. With now at 100, next at 250, 120 before and 180 after, the
			// bar shows 20 of 150 plus 60 gained. A climb from 80 to 130 shows 0 plus 30.
			var span = next.Points - now.Points;
			var from = System.Math.Max(0, gain.Before - now.Points);
			bar.Set(from, span, Color(next.Rank), System.Math.Max(0, gain.After - now.Points) - from);
			line.AddChild(bar);
			var frac = CareerTheme.Text(gain.After.ToString(Inv) + "/" + next.Points.ToString(Inv), CareerTheme.Data, 15);
			frac.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			line.AddChild(frac);
			// A standing is built from now, the points after the run and next, so that NextText
			// can be reused here.
			var rest = CareerTheme.Text(NextText(content, new TrainerStanding(now, gain.After, next, 0, 0, 0)), CareerTheme.Label, 14, CareerTheme.Muted);
			rest.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			rest.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			rest.ClipText = true;
			line.AddChild(rest);
			return row;
		}
		// With no next rank, only the total points are shown.
		line.AddChild(CareerTheme.Text(GameText.Format("career.rank.points-top", gain.After), CareerTheme.Label, 15, CareerTheme.Muted));
		return row;
	}

	/// Wat een klim uitbetaalt: de bereikte rangen met lokmiddelen of ballen, en wat er bij komt.
	public static Control PaysLine(CareerRun run, CareerHaul haul)
	{
		// && binds tighter than ||, so the last test reads "no lures and no balls". Null is
		// returned unless a climb paid something.
		if (haul.Rank is not {} gain || !gain.Up || gain.Lures == 0 && gain.BallList.Count == 0)
			return null;
		var content = run.Content;
		// Only reached ranks that themselves give lures or balls are kept, in the order Reached
		// returns them.
		var paying = TrainerRank.Reached(content, gain.From, gain.To).Where(r => r.Lures > 0 || r.BallList.Count > 0).ToArray();
		var row = new HBoxContainer
		{
			MouseFilter = Control.MouseFilterEnum.Pass,
			TooltipText = Wrap(GameText.Format("career.rank.pays-tip", new KeywordArgs().Set("list", string.Join("; ", paying.Select(r => GameText.Format("career.rank.pays-item",
				new KeywordArgs().Set("title", CareerShown.Shown(r), Tone.Plain).Set("opens", TrainerRank.OpensText(content, r), Tone.Plain)))), Tone.Plain))),
		};
		row.AddThemeConstantOverride("separation", 6);
		// The chip takes the colour of the last paying rank and falls back to gain.To when none
		// pay.
		var top = paying.Length != 0 ? paying[^1].Rank : gain.To;
		var chip = CareerTheme.Chip(GameText.Get("career.rank.pays-chip"), Color(top), 12, CareerTheme.TextOn(Color(top)), 5);
		chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(chip);
		var names = CareerTheme.Text(string.Join(", ", paying.Select(r => CareerShown.Shown(r))), CareerTheme.LabelSemi, 15);
		names.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(names);
		var pays = new List<string>();
		// The lure count comes first, then one entry per ball type. The text is coloured with the
		// lure colour when any lures were paid, otherwise with the accent colour.
		if (gain.Lures > 0)
			pays.Add("+" + CareerLureLook.Count(gain.Lures));
		foreach (var (ball, count) in gain.BallList)
			pays.Add(GameText.Format("lure.pays.balls", count, new KeywordArgs().Set("ball", CareerWildLook.BallLabel(content.WildRules.BallName(ball), ball), Tone.Plain)));
		var gets = CareerTheme.Text(string.Join(" · ", pays).ToUpperInvariant(), CareerTheme.Label, 14, CareerTheme.Readable(gain.Lures > 0 ? CareerLureLook.Lure : CareerTheme.Accent));
		gets.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(gets);
		return row;
	}
}
