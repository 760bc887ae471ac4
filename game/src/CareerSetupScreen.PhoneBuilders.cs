using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
	// ---- builders (follow the active shape — phone gets fewer columns) ----

	/// <summary>The phone shape's More strip: the trainer rank row (or the
	/// career facts line) plus the collection caption and the carries row,
	/// sharing one flow row.</summary>
	private Control PhoneMoreStrip()
	{
		HFlowContainer strip = new()
		{
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		strip.AddThemeConstantOverride("h_separation", (int)Pt(14f));
		strip.AddThemeConstantOverride("v_separation", (int)Pt(8f));
		CareerRules rules = _content.Rules;
		if (_rank != null)
		{
			// The rank row shrinks into the safe page width.
			strip.AddChild(_rankRow = CareerRankLook.SetupRow(
				_content, _rank, PhoneScreen.SafeRect(this, 8f).Size.X));
		}
		else
		{
			strip.AddChild(Caption(GameText.Format("setup.screen.top.facts",
				new KeywordArgs()
					.Set("turns", rules.Turns.ToString(CultureInfo.InvariantCulture), Tone.Plain)
					.Set("years", rules.Years.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain)
					.Set("slots", _slots
						.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
				15));
		}
		// Without a collection the strip shows a warning line and skips the collection caption and
		// the carries row.
		if (_collection == null)
		{
			strip.AddChild(CareerTheme.Text("DEV · EVERY SPECIES, BOND LEVELS AS YOU SET THEM",
				CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Warn)));
			return strip;
		}
		int mine = _collection.Shown(_pack).Count;
		Label caption = CareerTheme.Text(GameText.Format("setup.screen.top.collection",
			new KeywordArgs()
				.Set("n", mine.ToString(CultureInfo.InvariantCulture), Tone.Plain)
				.Set("pokemon", CareerSetupText.Pokemon(CareerTheme.Label), Tone.Plain)),
			CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent));
		// Filling the row height with centered text keeps the caption level with taller neighbours
		// in the same flow row.
		caption.SizeFlagsVertical = SizeFlags.Fill;
		caption.VerticalAlignment = VerticalAlignment.Center;
		// Pass lets the caption get hover and tap for its tooltip while still letting input reach
		// the strip.
		caption.MouseFilter = Control.MouseFilterEnum.Pass;
		caption.TooltipText = GameText.Format("setup.screen.top.collection-tip",
			new KeywordArgs()
				.Set("n", mine.ToString(CultureInfo.InvariantCulture), Tone.Plain)
				.Set("kinds", _roster.Count.ToString(CultureInfo.InvariantCulture), Tone.Plain));
		CareerRankLook.TapShows(caption);
		strip.AddChild(caption);
		Control carries = CarriesRow();
		if (carries != null)
		{
			// Fill without expand keeps the carries row at its own width so it can wrap onto its
			// own flow line.
			carries.SizeFlagsHorizontal = SizeFlags.Fill;
			strip.AddChild(carries);
		}
		return strip;
	}

	/// <summary>The phone shape's wide racer card: portrait + name show,
	/// the fields wrap to a second row, and the stat radar + aptitude
	/// captions stay as their own cards beside them.</summary>
	private void PhoneRacer(Species s)
	{
		PanelContainer card = Window((int)Pt(12f), (int)Pt(8f));
		card.CustomMinimumSize = new Vector2(Pt(214f), 0f);
		_racerStrip.AddChild(card);
		VBoxContainer side = VBox((int)Pt(6f));
		card.AddChild(side);

		HBoxContainer top = HBox((int)Pt(8f));
		side.AddChild(top);

		top.AddChild(RacerPortrait(s, (int)Pt(64)));

		VBoxContainer col = RacerWho(s, Fs(20f), Pt(140f), 0f);

		// RacerWho's first three children are taken as the name button, the caption and the fields
		// row; this split relies on that order.
		Control btn = (Control)col.GetChild(0);
		Control caption = (Control)col.GetChild(1);
		Control fields = (Control)col.GetChild(2);
		foreach (Control part in new[] { btn, caption, fields })
		{
			col.RemoveChild(part);
		}
		// The emptied column is freed at once, since its parts now live in this card and it is
		// never added to the tree.
		col.Free();

		// The name block is split up: the button sits beside the portrait,
		// the captions under them, the fields row at the foot of the card.
		btn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		top.AddChild(btn);
		side.AddChild(caption);
		// A spacer pushes the fields row down to the card's foot.
		side.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
		side.AddChild(fields);
		foreach (Control field in fields.GetChildren().OfType<Control>())
		{
			field.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		}

		// Radar and aptitude graphs ride next to the racer portrait card.
		PanelContainer statsCard = Window((int)Pt(12f), (int)Pt(8f));
		statsCard.CustomMinimumSize = new Vector2(Pt(200f), 0f);
		_racerStrip.AddChild(statsCard);
		VBoxContainer stats = RacerStats(s);
		stats.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		statsCard.AddChild(stats);
		PanelContainer aptCard = Window((int)Pt(12f), (int)Pt(8f));
		aptCard.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_racerStrip.AddChild(aptCard);
		GridContainer grid = RacerAptitudes(s);
		grid.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		aptCard.AddChild(grid);

		// Only hide captions when the cards actually won't fit.
		float combined = card.GetCombinedMinimumSize().X
			+ statsCard.GetCombinedMinimumSize().X
			+ aptCard.GetCombinedMinimumSize().X + 2f * Pt(8f);
		if (_pageWide > 0f && combined > _pageWide)
		{
			DropAptitudeCaptions(grid);
		}
		// The coaches row depends on the racer, so it is rebuilt whenever a racer card is built
		// and the phone host exists.
		if (_phoneCoaches != null)
		{
			PhoneCoaches();
		}
	}

	/// <summary>The phone shape's skills row: coaches + a Hall tile, equal-
	/// height columns.</summary>
	private void PhoneCoaches()
	{
		Node host = _phoneCoaches;
		// The host is cleared first so repeated racer picks don't stack extra rows.
		Clear(host);
		HBoxContainer row = HBox((int)Pt(10f));
		row.SizeFlagsVertical = SizeFlags.ExpandFill;
		host.AddChild(row);

		PanelContainer wide = Window((int)Pt(14f), (int)Pt(10f));
		wide.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(wide);
		VBoxContainer side = VBox((int)Pt(8f));
		wide.AddChild(side);
		Control coaches = CoachesBlock();
		coaches.SizeFlagsVertical = SizeFlags.ShrinkBegin;

		// Tighter coach columns at phone width.
		foreach (CareerCard slot in _coachSlots)
		{
			// Only the width is narrowed; each slot keeps its own minimum height.
			slot.CustomMinimumSize = new Vector2(Pt(260f), slot.CustomMinimumSize.Y);
		}
		side.AddChild(coaches);
		// The strategy tip shows only while the guide isn't locked.
		if (!GuideLocked)
		{
			Label coachTip = CareerTheme.Text(GameText.Format("setup.screen.coaches.tip", FirstStepCount,
				new KeywordArgs()
					.Set("step", FirstStep(), Tone.Plain)
					.Set("cap", _content.Coaches.StartRules.Cap
						.ToString(), Tone.Plain)),
				CareerTheme.LabelSemi, Fs(12f), CareerTheme.Muted);
			coachTip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			// A one-pixel minimum width lets the wrapped tip shrink with its column instead of
			// forcing the row wider.
			coachTip.CustomMinimumSize = new Vector2(1f, 0f);
			side.AddChild(coachTip);
		}

		// Without a collection there is no Hall to show, so the row keeps only the coaches column.
		if (_collection == null)
		{
			return;
		}
		int cupN = _collection.Hall.Count;
		CareerCard dest = new()
		{
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
			CustomMinimumSize = new Vector2(Pt(220f), Math.Max(Pt(56f), TapH)),
		};
		HBoxContainer destCol = CardRow(dest, 12, 14);
		destCol.AddChild(new CareerTrophyIcon
		{
			CustomMinimumSize = new Vector2(Pt(20f), Pt(22f)),
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		});
		VBoxContainer destText = VBox(-2);
		destText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		destCol.AddChild(destText);
		destText.AddChild(CareerTheme.Text(GameText.Get("setup.screen.top.hall"), CareerTheme.Label, Fs(14f)));
		// An empty Hall shows the muted none text; a nonempty one shows the count in readable
		// gold.
		destText.AddChild(CareerTheme.Text(cupN > 0
			? GameText.Format("setup.screen.top.hall-count", cupN)
			: GameText.Get("setup.screen.top.hall-none"), CareerTheme.Label, Fs(12f),
			cupN > 0 ? CareerTheme.Readable(CareerHallLook.Gold) : CareerTheme.Muted));
		dest.TooltipText = cupN > 0
			? GameText.Format("setup.screen.top.hall-tip", cupN)
			: GameText.Get("setup.screen.top.hall-tip-none");
		dest.Chosen += OpenHall;
		row.AddChild(dest);
	}
}
