using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using TorsaTec.Art.Color;
using TorsaTec.Art.People;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
	/// <summary>
	/// The chip is in use only once BuildFold has made it and the date window is closed; before
	/// that every target falls back to the window itself.
	/// </summary>
	private bool Folded => _foldChip != null && !_hudOpen;

	private Control DateTarget => Folded ? (Control)_foldChip : _dateWindow;
	/// <summary>
	/// Phone builds and others both make the fold energy row, so the null check only matters before
	/// BuildFold has run.
	/// </summary>
	private Control EnergyTarget => Folded && _foldEnergyRow != null ? _foldEnergyRow : _energyRow;

	private void DemoTalk(CampDialogue box, List<CampChoice> answers)
	{
		var ev = _pack.FindSpecies("charmeleon");
		var tops = new List<CampChip>();
		if (ev != null)
		{
			tops.Add(new CampChip(
				"✦ " + GameText.Format("turn.out.evolves", new KeywordArgs().Set("to", GameText.Name(ev))),
				TalkLook.Gold, true));
		}
		// The evolution chip goes ahead of any tops the box already had.
		tops.AddRange(box.Tops ?? Array.Empty<CampChip>());
		box.Tops = tops;

		answers.Add(new CampChoice(GameText.Get("turn.teach.label"))
		{
			Headline = new CampChip(GameText.Get("talk.pill.move").ToUpperInvariant(), TalkLook.Gold, true),
		});
		if (_demoTalk >= 4)
		{
			// From four demo talks on, the same teaching answer is listed a second time.
			answers.Add(answers[0]);
		}

		// The demo always picks the first answer, the teaching just added.
		box.AutoChoice = 0;
		_demoTalk = 0;
	}

	/// <summary>The outcome that carries a teaching, found by what the line
	/// does not what it's written as, so the demo can pick it.</summary>
	private static int? TeachIndex(EventOffer offer)
	{
		// Null when the offer is null or none of its outcomes teaches.
		var c = offer?.Choices.FirstOrDefault(c => c.Outcomes.Any(o => o.Teaches != null));
		return c == null ? (int?)null : c.Index;
	}

	/// <summary>The gain line under an event's talk: what this single one did,
	/// in the stat letters' colors. Stat gains leave out the evolution jump
	/// and the partner's boost, which are shown on their own.</summary>
	private List<CampChip> Chips(EventResult r)
	{
		var chips = new List<CampChip>();
		for (var i = 0; i < 5; i++)
		{
			// Example: Change 12 on a stat whose evolution jump is 8 and partner boost 3 leaves a
			// chip of +1; the jump and boost get their own chips.
			var gain = r.Change[i] - (r.Evolution?.Jump?[i] ?? 0)
				- (r.Partner is { Stat: var s } && (int)s == i ? r.Partner.Boost : 0);
			if (gain != 0)
			{
				chips.Add(new CampChip($"{CampExplain.StatShort(i)} {CareerTheme.Signed(gain)}",
					gain > 0 ? CareerTheme.StatColors[i] : CareerTheme.Bad));
			}
		}

		if (r.EnergyChange != 0)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.energy",
					new KeywordArgs().Set("delta", CareerTheme.Signed(r.EnergyChange))),
				r.EnergyChange > 0 ? CareerTheme.Good : CareerTheme.Warn));
		}

		if (r.MoodAfter != r.MoodBefore)
		{
			chips.Add(new CampChip($"{GameText.Get("moment.out.mood").ToUpperInvariant()} " +
				CareerTheme.Signed((int)r.MoodAfter - (int)r.MoodBefore), CareerTheme.MoodColor(r.MoodAfter)));
		}

		if (r.SkillPoints != 0)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.skill",
					new KeywordArgs().Set("delta", CareerTheme.Signed(r.SkillPoints))),
				new Color("8a94aa")));
		}

		// The rest of the event's outcome.
		var o = r.Outcome;
		if (o.Bond > 0)
		{
			chips.Add(new CampChip($"{GameText.Get("moment.bond").ToUpperInvariant()} {CareerTheme.Signed(o.Bond)}",
				TalkLook.Bond) { Soft = true });
		}
		if (o.BondAll > 0)
		{
			chips.Add(new CampChip($"{GameText.Get("moment.chip.bond-all").ToUpperInvariant()} {CareerTheme.Signed(o.BondAll)}",
				TalkLook.Bond) { Soft = true });
		}

		if (o.Hint > 0 && o.HintSkill != null)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.hint",
					new KeywordArgs().Set("skill",
						(_pack.Skills.TryGetValue(o.HintSkill, out var skill) ? GameText.Name(skill) : o.HintSkill)
						.ToUpperInvariant())),
				new Color("e8384f")));
		}
		// Gold hints first, partial hints after.
		foreach (var hint in o.Story.OrderBy(h => h.Gold ? 0 : 1))
		{
			var skillName = CareerCardLook.SkillName(_pack, hint.Skill).ToUpperInvariant();
			chips.Add(hint.Gold
				? new CampChip(GameText.Format("camp.event.chip.gold",
						new KeywordArgs().Set("skill", skillName).Set("levels", hint.Levels.ToString())),
					CareerCardLook.Gold, true)
				: new CampChip(GameText.Format("camp.event.chip.story-hint",
						new KeywordArgs().Set("skill", skillName).Set("levels", hint.Levels.ToString())),
					new Color("e8384f")));
		}
		// Conditions are named, so the chip says which one came or went.
		foreach (var key in r.Added)
		{
			var c = _content.Events.Condition(key);
			if (c != null)
			{
				chips.Add(new CampChip(CareerShown.Shown(c).ToUpperInvariant(),
					c.Good ? CareerTheme.Good : CareerTheme.Bad));
			}
		}

		foreach (var key in r.Cured)
		{
			var c = _content.Events.Condition(key);
			if (c != null)
			{
				chips.Add(new CampChip(GameText.Format("camp.event.chip.cured",
						new KeywordArgs().Set("name", CareerShown.Shown(c).ToUpperInvariant())),
					CareerTheme.Good));
			}
		}

		if (r.Exp > 0)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.exp",
					new KeywordArgs().Set("exp", r.Exp.ToString())),
				CareerTheme.Accent));
		}

		if (o.Style is { } style)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.style",
					new KeywordArgs().Set("style", CareerCoachLook.AptName(style).ToUpperInvariant())
						.Set("from", o.StyleFrom.ToString()).Set("to", o.StyleTo.ToString())),
				CareerCoachLook.Pink));
		}

		if (r.Taught is { } move)
		{
			var m = _pack.Moves.FirstOrDefault(m => m.Key == move.Key);
			if (m != null)
			{
				chips.Add(new CampChip(GameText.Format("camp.event.chip.move",
						new KeywordArgs().Set("move", GameText.Name("move", m.Key, m.Name).ToUpperInvariant())),
					CareerTheme.TypeColor(m.Type)));
			}
		}

		// The partner grew, same chip the player's own grow line takes.
		if (r.Partner is { } growth)
		{
			chips.Add(new CampChip(GameText.Format("career.card.evolved-into",
					new KeywordArgs().Set("from", GameText.SpeciesName(_pack, growth.From).ToUpperInvariant())
						.Set("to", GameText.SpeciesName(_pack, growth.To).ToUpperInvariant())),
				CareerTheme.Accent));
		}

		if (r.Item != null)
		{
			chips.Add(new CampChip(GameText.Format("camp.event.chip.item",
					new KeywordArgs().Set("item", GameText.Name("item", r.Item, o.ItemName ?? r.Item).ToUpperInvariant())),
				CareerFindLook.Color(r.Item)));
			// A use line shows only together with the item it came from.
			if (r.Use is { } use)
			{
				chips.Add(new CampChip(GameText.Format("camp.event.chip.use",
						new KeywordArgs().Set("to", GameText.SpeciesName(_pack, use.To).ToUpperInvariant())),
					CareerTheme.Accent));
			}
		}

		return chips;
	}

	/// <summary>The partner's evolution scene, and then the grown copy
	/// standing where they were.</summary>
	private void PlayPartnerEvolution(PartnerEvolution e, Action done)
	{
		if (e.Index < 0 || e.Index >= _partners.Count
			|| _pack.FindSpecies(e.From) is not { } from || _pack.FindSpecies(e.To) is not { } to)
		{
			// An index out of range or an unknown species skips the scene but still calls done, so
			// the caller's chain goes on.
			done();
			return;
		}

		var old = _partners[e.Index];
		// The old figure is hidden now but freed only after the scene ends, since its place, phase
		// and row are copied onto the grown one.
		old.Visible = false;
		var scene = new EvolutionScene
		{
			From = from, To = to, Name0 = GameText.Name(from),
			AutoAfter = BotWait, CanStop = false,
			Jump = CareerCardLook.BoostJump(e),
			After = CareerCardLook.BoostGained(e, _run.EvolveBoost),
		};

		scene.Done += _ =>
		{
			var grown = CampMon.Make(to, false, 2);
			grown.Phase = old.Phase;
			grown.Position = old.Position;
			grown.Beat(old.Row, "Idle");
			_mons.AddChild(grown);
			_partners[e.Index] = grown;
			old.QueueFree();
			Refresh();
			done();
		};

		_fx.AddChild(scene);
		if (_shotDir != null)
		{
			// Stills are named after the event that caused the evolution, or after the turn if
			// none is found.
			var anchor = _run.State.Events.LastOrDefault(x => x.Partner == e.Index && x.Answered) is { } answered
				? EventShot(answered.Turn, answered.Key) : $"t{_run.State.Turn:00}";
			GetTree().CreateTimer(3.6).Timeout += () => Shot(anchor + "-partner-evolve-glow");
			GetTree().CreateTimer(6.0).Timeout += () => Shot(anchor + "-partner-evolve-done");
			scene.Congratulated += () => GetTree().CreateTimer(0.4).Timeout += () => Shot(anchor + "-partner-evolve-said");
		}
	}

	/// <summary>The player's evolution overlay.
	/// <paramref name="jump"/> and <paramref name="everstone"/> are the
	/// day it ran under; <paramref name="holds"/> is whether canceling
	/// holds. The racer hides while the scene plays.</summary>
	private void PlayEvolution(Species from, Species to, double? stopAt, bool canStop, Action<bool> done,
		StatBlock jump = null, bool everstone = false, bool holds = false)
	{
		_racer.Visible = false;
		var scene = new EvolutionScene
		{
			From = from, To = to, Name0 = GameText.Name(from),
			Shiny = _run.Start.Shiny, AutoAfter = BotWait, CancelAt = stopAt, CanStop = canStop,
			Jump = jump, Everstone = everstone, CancelHolds = holds,
		};

		scene.Done += evolved =>
		{
			_racer.Visible = true;
			// Read back from the scene, since the player may have chosen to hold the everstone
			// during it.
			_heldEverstone = scene.HeldEverstone;
			done(evolved);
		};

		_fx.AddChild(scene);
		if (_shotDir != null)
		{
			// The evolution takes its own stills: its glow and how it ended.
			var anchor = $"t{_run.State.Turn:00}";
			GetTree().CreateTimer(3.6).Timeout += () => Shot(anchor + "-evolve-glow");
			GetTree().CreateTimer(6.0).Timeout +=
				() => Shot(anchor + "-evolve-" + (stopAt != null ? "stopped" : "done"));
		}
	}

	/// <summary>The crowd behind the day, one more per threshold, from the
	/// record's own count, tinted by the racer's first type and placed out
	/// toward the gate.</summary>
	private void RefreshFans()
	{
		var want = FanSteps.Count(step => _run.State.Fans >= step);
		// Rebuilding is skipped while the count matches and none were freed elsewhere, so the
		// crowd does not reshuffle on every refresh.
		if (_fans.Count == want && _fans.All(GodotObject.IsInstanceValid))
		{
			return;
		}

		foreach (var f in _fans)
		{
			if (GodotObject.IsInstanceValid(f))
			{
				f.QueueFree();
			}
		}

		_fans.Clear();
		if (want == 0 || PeopleKit.Book() is not { } book)
		{
			return;
		}

		var row = PeopleKit.Rgba(RacerNode.TypeColor(_run.Species.Types[0]));
		// Seeded from the run's start seed, the same run always draws the same crowd; the modulo
		// keeps the ulong inside long's range before the cast.
		var rng = new TorsaTec.Art.Rng((long)(_run.Start.Seed % (ulong)long.MaxValue) ^ 24301);
		for (var i = 0; i < want; i++)
		{
			var person = PeoplePainter.Pick(book, rng, row, "calm") with { Posture = "standing" };
			var f = PeopleFigure.Make(book, person, 2, 0.37 * i);
			// More fans than spots wrap around and share positions.
			f.Position = CampLayout.ToScreen(FanSpots[i % FanSpots.Length]);
			_mons.AddChild(f);
			_fans.Add(f);
		}
	}

	/// <summary>The phone's safe-area insets, as left/top/right/bottom in
	/// UI coordinates; zero off the phone frame.</summary>
	private (float L, float T, float R, float B) Safe
		=> CareerTheme.Phone ? PhoneScreen.SafeArea(this) : (0f, 0f, 0f, 0f);

	/// <summary>The chip that stands in for the date window while it is
	/// folded: the same frame and corner, the date, the energy and, off the
	/// phone, the goal. Pressing it opens the date window again.</summary>
	private void BuildFold()
	{
		var compact = CareerTheme.Phone;
		var chip = Window(14, compact ? 6 : 9);
		chip.MouseFilter = MouseFilterEnum.Stop;
		chip.MouseDefaultCursorShape = CursorShape.PointingHand;
		chip.Position = _dateWindow.Position;
		chip.CustomMinimumSize = new Vector2(CareerTheme.Tap(0), CareerTheme.Tap(0));
		chip.GuiInput += e =>
		{
			if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
			{
				// Accepting the event keeps the tap from reaching the camp behind the chip.
				chip.AcceptEvent();
				OpenFold(true);
			}
		};
		_hud.AddChild(chip);
		_foldChip = chip;

		var column = VBox(compact ? 2 : 4);
		chip.AddChild(column);

		var date = HBox(10);
		column.AddChild(date);
		_foldMonth = CareerTheme.Text("", CareerTheme.Display, 22);
		_foldMonth.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_foldMonth.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		date.AddChild(_foldMonth);
		_foldTurn = CareerTheme.Text("", CareerTheme.LabelSemi, 14, CareerTheme.Muted);
		_foldTurn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		date.AddChild(_foldTurn);

		// Energy, as a bar and a number like the window's.
		var energy = HBox(8);
		energy.CustomMinimumSize = new Vector2(compact ? 250 : 236, 0);
		column.AddChild(energy);
		_foldEnergyRow = energy;
		energy.AddChild(CareerTheme.Text(GameText.Get("camp.hud.energy"), CareerTheme.Label, 14));
		_foldEnergy = new CareerBar { CustomMinimumSize = new Vector2(0, 12), Ticks = 4,
			SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		energy.AddChild(_foldEnergy);
		_foldEnergyValue = CareerTheme.Text("", CareerTheme.Data, 17);
		energy.AddChild(_foldEnergyValue);

		// Off the phone the goal line follows, with its flag and an arrow
		// that says the window opens.
		if (!compact)
		{
			var goal = HBox(6);
			column.AddChild(goal);
			_foldGoalRow = goal;
			_foldGoal = CareerTheme.Text("", CareerTheme.LabelSemi, 14, CareerTheme.GoldText);
			// The flag is as tall as one line of the goal text, so it lines up with the first line
			// when the text wraps.
			var fh = _foldGoal.GetThemeFont("font").GetHeight(_foldGoal.GetThemeFontSize("font_size"));
			goal.AddChild(new CampFlagIcon { CustomMinimumSize = new Vector2(14, fh), SizeFlagsVertical = SizeFlags.ShrinkBegin, Ink = CareerTheme.GoldText });
			_foldGoal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			goal.AddChild(_foldGoal);
			var goalArrow = CareerTheme.Text("▾", CareerTheme.LabelSemi, 14, CareerTheme.Muted);
			goalArrow.SizeFlagsVertical = SizeFlags.ShrinkBegin;
			goal.AddChild(goalArrow);
		}

		// Tapping the open window folds it back into the chip.
		_dateWindow.MouseFilter = MouseFilterEnum.Stop;
		_dateWindow.GuiInput += e =>
		{
			// Only once the chip exists, so taps on the window before the fold is built do not
			// close it.
			if (_foldChip != null && e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
			{
				_dateWindow.AcceptEvent();
				OpenFold(false);
			}
		};

		ApplyFold();

		// Corners refit after a resize, deferred so the new size has settled.
		GetViewport().SizeChanged += () => Callable.From(RefitCorners).CallDeferred();
	}

	private void OpenFold(bool open)
	{
		// Opening when already open does nothing, so no sound plays twice.
		if (_hudOpen == open)
		{
			return;
		}

		_hudOpen = open;
		CampSound.Sfx(open ? "Select" : "Cancel", 1f, -8f);
		ApplyFold();
	}

	/// <summary>Sizes the chip tight around its text, mirrors the window's
	/// numbers into it, and hides whichever of the pair is down.</summary>
	private void ApplyFold(bool refreshed = false)
	{
		if (_foldChip == null)
		{
			return;
		}

		_foldMonth.Text = _month.Text;
		_foldTurn.Text = _turnLine.Text;
		_foldEnergyValue.Text = _energyValue.Text;
		if (_foldGoal != null)
		{
			_foldGoal.Text = _goalLine.Text;
			// The goal line takes its own text width, wrapping only past
			// the fold width.
			var pxw = _foldGoal.GetThemeFont("font").GetStringSize(_foldGoal.Text, fontSize: _foldGoal.GetThemeFontSize("font_size")).X;
			var wraps = pxw > FoldGoalWidth;
			_foldGoal.AutowrapMode = wraps ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
			// The extra pixel keeps rounding from wrapping a line that fits exactly.
			_foldGoal.CustomMinimumSize = new Vector2(wraps ? FoldGoalWidth : Mathf.Ceil(pxw) + 1, 0);
			// A zero size lets the container shrink the chip back to its contents after the goal's
			// width changes.
			_foldChip.Size = Vector2.Zero;

			// The goal row shows only when the window's goal line does.
			_foldGoalRow.Visible = _goalLine.Visible && _goalLine.Text != "";
		}

		_foldChip.Visible = !_hudOpen;
		_dateWindow.Visible = _hudOpen;

		// Front while it's up, behind again when it goes away.
		_dateWindow.ZIndex = _hudOpen ? 1 : 0;

		if (_goalCard != null)
		{
			// A refresh remembers whether the card was up; it shows only
			// with the window open.
			if (refreshed)
			{
				// A refresh keeps whatever the card had decided, so folding and unfolding later
				// brings it back only if it was wanted.
				_goalWanted = _goalCard.Visible;
			}
			_goalCard.Visible = _goalWanted && _hudOpen;
			// The card shares the window's layer, so it rises and falls with it.
			_goalCard.ZIndex = _dateWindow.ZIndex;
		}
	}

	/// <summary>Re-pins the date window, the chip and the badge row inside
	/// the phone's safe area after a resize.</summary>
	private void RefitCorners()
	{
		// Only the phone frame has safe-area insets to refit.
		if (!IsInsideTree() || !CareerTheme.Phone)
		{
			return;
		}

		// Geometry and the dock are worked out again first, since the corners below depend on the
		// new size.
		this.Floored(() => { _geo = Geometry(); LayoutDock(); return 0; });
		var (l, t, r, _) = Safe;
		_dateWindow.Position = new Vector2(14 - EdgeGap + l, 12 + t);
		if (_foldChip != null)
		{
			_foldChip.Position = _dateWindow.Position;
		}

		if (_badgeRow != null)
		{
			// Left and right offsets set to the same value pin the row to its anchor without
			// stretching it.
			_badgeRow.OffsetLeft = _badgeRow.OffsetRight = -14 + EdgeGap - r;
			_badgeRow.OffsetTop = _badgeRow.OffsetBottom = 12 + t;
		}

		PlaceGoalCard();
	}

	/// <summary>The chip's energy bar while the day is still only asking:
	/// the window bar's cost overlay in the given color.</summary>
	private void FoldEnergy(Color color, float preview)
	{
		if (_foldEnergy == null)
		{
			return;
		}

		var s = _run.State;
		_foldEnergy.Cost = _energy.Cost;
		_foldEnergyValue.Text = $"{s.Energy}";
		_foldEnergy.Set(s.Energy, s.EnergyMax, color, preview);
	}

	/// <summary>The open goal card; null when none is up.</summary>
	public Control GoalCard => _goalCard != null && _goalCard.Visible ? _goalCard : null;

	private void RefreshGoalCheck()
	{
		if (_goalCard == null)
		{
			_goalCard = new CampGoalCard { Visible = false };
			_goalCard.Tapped += OpenGoalCheck;
			_hud.AddChild(_goalCard);
			_dateWindow.Resized += PlaceGoalCard;
		}

		// Hidden once the run is over, when there is no next goal, or when the goal's turn is not
		// ahead of the current one.
		if (_run.IsOver || _run.NextGoal is not { Turn: var calendarTurn } goal || calendarTurn <= _run.State.Turn)
		{
			_goalCard.Visible = false;
			return;
		}

		// GoalCheck.For simulates a race against the target, so it's
		// recomputed only when one of its inputs moved or the card has no
		// check yet.
		var key = (_run.State.Turn, _run.State.StatBlock, _run.State.Mood, goal.Turn);
		// A tuple compare: any change in turn, stats, mood or goal turn forces a new simulation; a
		// card with no check yet also forces one.
		if (key != _goalKey || _goalCard.Check == null)
		{
			GoalCheck check = null;
			// A failed simulation only warns and hides the card, so the home screen keeps working.
			try { check = GoalCheck.For(_run); }
			catch (Exception e) { GD.PushWarning("Goal check: " + e.Message); }

			if (check == null)
			{
				_goalCard.Visible = false;
				return;
			}

			// The key is stored only after a check succeeds, so a failure is retried on the next
			// refresh.
			_goalKey = key;
			// The stamina check over three runs goes in the background; the
			// card shows without it until it lands.
			_goalStamina = Background.RunInTicks(this,
				GoalCheck.StaminaInTicks(_run.Pack, check.Setup, 3), 8);
			_goalCard.Show(check, _goalStamina);
		}

		_goalCard.Visible = true;
		// Deferred so the date window has its final size before the card is placed under it.
		Callable.From(PlaceGoalCard).CallDeferred();
	}

	/// <summary>The card sits under the date window, at least 260 wide.</summary>
	private void PlaceGoalCard()
	{
		if (_goalCard == null)
		{
			return;
		}

		var width = Mathf.Max(_dateWindow.Size.X, 260);
		_goalCard.Size = new Vector2(width, 0);
		_goalCard.Position = new Vector2(_dateWindow.Position.X, _dateWindow.Position.Y + _dateWindow.Size.Y + 8);
	}

	/// <summary>Stages the goal card's steps in one take for a recording,
	/// without performing them by hand.</summary>
	private void PlayGoalDemo()
	{
		var waited = 0.0;

		async void Run()
		{
			// Settle before the card's steps start.
			while (_goalCard == null || !_goalCard.Visible || _racer.Default)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				// Gives up after 120 frames if the card never appears or the racer stays on its
				// default.
				if (++waited > 120)
				{
					return;
				}
			}

			await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);

			_goalCard.ForcePose(1);
			await ToSignal(GetTree().CreateTimer(1.8), SceneTreeTimer.SignalName.Timeout);

			_goalCard.ShowForm();
			await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);

			_goalCard.DeclinePose = true;
			_goalCard.ShowRoom(GetTree().CreateTimer(60));
			await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);

			_goalCard.ClearPose();
			PlaceGoalCard();
			await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);

			_goalCard.ForcePose(3);
			await ToSignal(GetTree().CreateTimer(4.5), SceneTreeTimer.SignalName.Timeout);

			var timer = GetTree().CreateTimer(60);
			_goalCard.ShowRoom(timer);
			await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);

			// The card is checked again and shows the success.
			var goal = _run.NextGoal is { } g ? GoalCheck.For(_run) : null;
			// Clearing the key forces a fresh check even though nothing it depends on changed.
			_goalKey = null;
			RefreshGoalCheck();
			Refresh();
			_goalCard.ShowSuccess(goal);
		}

		Run();
	}
}
