/*
 * Scripts two things on the camp screen: a demo run that walks a cursor onto controls, clicks
 * them, takes screenshots and then quits, and the coach visit cutscene. CoachVisitScene is built
 * from a visit report, its members and a callback. Start walks the members in, CutIn shows the
 * title flash, Lessons pops each member's lines in turn and flies stat gains into the bars, and
 * Talk opens a dialogue whose closing runs Leave and Finish. A tap catcher lets the player Skip,
 * which bumps a generation counter so pending After timers drop, then jumps straight to Talk. The
 * bars show the scene's own _shown values, counted up from the pre-visit stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
	// Walk something here until it is under the mouse, settle, then cut to its click.
	void ClickAfter(Control c, double wait, System.Action then)
	{
		// Middle(c) is read again when the click fires, so the click lands where the control is
		// after the walk and the 0.25s settle.
		PointTo(Middle(c), 0.7, () => DemoAfter(0.25, () => { ClickAt(Middle(c)); DemoAfter(wait, then); }));
	}

	// Same pointing walk onto any control, with an optional nudge, then a wait before the
	// callback. A freed target skips the cursor move so demos still progress.
	void Travel(Control c, double wait, System.Action then, Vector2 nudge = default)
	{
		// A null target is treated like a freed one: the callback runs at once, skipping the wait
		// as well as the move.
		if (c is null || !IsInstanceValid(c)) { then(); return; }
		PointTo(Middle(c) + nudge, 0.6, () => DemoAfter(wait, then));
	}

	void FinishDemo()
	{
		// Quits with exit code 0 after a short pause, so the last screenshot has time to be taken.
		DemoAfter(0.3, () => GetTree().Quit(0));
	}

	// The race picker, opened and closed through a real Escape press, then one row picked.
	void DriveRacePicker()
	{
		Shot("races-tier");
		MenuLaunch.Active = true;
		// MenuLaunch.Active is set first, then a press and a release go through Input, so the game
		// sees one complete Escape keystroke.
		foreach (bool down in new[] { true, false })
			Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, PhysicalKeycode = Key.Escape, Pressed = down });
		DemoAfter(0.6, RacesEscaped);
	}

	void RacesEscaped()
	{
		Shot("races-esc");
		DemoClick(RaceControl, 0.9, PickRace);
	}

	void PickRace()
	{
		CampRacePicker picker = _racePicker;
		// With no picker or no rows there is nothing to click, so the demo ends instead.
		if (picker is null || picker.Rows.Count == 0) { FinishDemo(); return; }

		// The second row where there is one, pointed at by its first visible label.
		CampRaceRow row = (CampRaceRow)picker.Rows[Math.Min(1, picker.Rows.Count - 1)];
		// Searches the pick spot, or else the row, recursively for Labels and takes the first
		// visible one; with none, it points at the pick spot or the row itself.
		Control spot = (row.PickSpot ?? (Control)row).FindChildren("*", "Label", true, false)
			.OfType<Label>().FirstOrDefault(l => l.IsVisibleInTree()) ?? row.PickSpot ?? row;
		HoverThen(spot, () =>
		{
			Shot("races-pick");
			DemoClick(spot, 2.2, () => { Shot("paddock"); FinishDemo(); });
		});
	}

	void HoverThen(Control c, System.Action then)
	{
		if (c is null || !IsInstanceValid(c)) { then(); return; }
		PointTo(Middle(c), 0.5, () => DemoAfter(0.6, then));
	}

	/// <summary>
	/// WithPartner indexes _partners without a check, so callers need this guard first.
	/// </summary>
	bool HasPartner(CampFace face) => face.Index < _partners.Count;

	(CampFace Face, CampMon Mon) WithPartner(CampFace face) => (face, _partners[face.Index]);

	/// <summary>
	/// Runs one coach visit from walk-in to walk-out, then hands control back through the callback
	/// given to the constructor.
	/// </summary>
	private sealed class CoachVisitScene
	{
		readonly CareerCamp _camp;
		readonly CoachVisitReport _visit;
		readonly IReadOnlyList<CoachMember> _members;
		readonly Action _then;
		readonly double _pace;

		/// <summary>
		/// Holds each member whose species was found, with its sprite, standing spot and the gate
		/// it enters and leaves by.
		/// </summary>
		readonly List<(CoachMember Member, CampMon Mon, Vector2 Spot, Vector2 Gate)> _six = [];
		/// <summary>
		/// The five values the stat bars display during the scene, raised as lessons land and
		/// capped at each bar's cap.
		/// </summary>
		readonly int[] _shown = new int[5];
		CampCoachFlash _flash;
		CampTapCatcher _catcher;
		/// <summary>
		/// Generation counter: After records it, and Skip bumps it so every timer scheduled earlier
		/// does nothing.
		/// </summary>
		int _gen;
		/// <summary>
		/// Set once Talk starts, so the dialogue opens only once and later taps no longer skip.
		/// </summary>
		bool _talking;

		/// <summary>
		/// Pace scales every After delay: with no policy it is 1.0; otherwise BeatSeconds / 2.4
		/// clamped to 0.45–1.0, so BeatSeconds 1.2 gives 0.5 and halves all waits.
		/// </summary>
		public CoachVisitScene(CareerCamp camp, CoachVisitReport visit, IReadOnlyList<CoachMember> members, Action then) => (_camp, _visit, _members, _then, _pace) = (camp, visit, members, then, camp._policy is null ? 1.0 : Math.Clamp(camp.BeatSeconds / 2.4, 0.45, 1.0));

		private SceneTree Tree => _camp.GetTree();

		private void After(double seconds, Action a)
		{
			int gen = _gen;
			// A timer fires only if no Skip happened since it was made and the camp node still
			// exists.
			Tree.CreateTimer(seconds * _pace).Timeout += () => { if (gen == _gen && GodotObject.IsInstanceValid(_camp)) a(); };
		}

		public void Start()
		{
			CareerCamp camp = _camp;
			StatBlock held = camp.HeldJump;
			for (int i = 0; i < 5; i++)
			{
				// Rewinds each bar to before the visit: stat 300, held jump 20 and visit gain 15
				// show 265, never below 0.
				_shown[i] = Math.Max(0, camp._run.State.Stats[i] - (held?[i] ?? 0) - _visit.Stats[i]);
				camp._stats[i].Bind(_shown[i], camp._run.Caps[i]);
			}
			// Marks this turn's visit as shown and holds the camp busy until Finish.
			camp._coachVisitShown = _visit.Turn;
			camp._busy = true;
			GD.Print($"Coach visit turn {_visit.Turn}: {_visit.Lines.Count} lesson(s) landed");
			foreach (CoachMember m in _members)
			{
				Species sp = camp._pack.FindSpecies(m.Card.Species);
				if (sp is null) continue;
				bool south = m.Place >= 3;
				Vector2 spot = CampLayout.ToScreen(CoachSpots[Math.Clamp(m.Place, 0, CoachSpots.Length - 1)]);
				// Places 3 and up enter from the east gate, the rest from the west; each is
				// shifted 10px down per place within its group of three, so place 4 starts 10px
				// below the east gate.
				Vector2 gate = CampLayout.ToScreen((south ? EastGate : WestGate) + new Vector2(0, 10 * (m.Place % 3)));
				CampMon mon = CampMon.Make(sp, m.Card.Shiny, 2);
				mon.Position = gate;
				mon.Phase = 41 * (m.Place + 1);
				camp._mons.AddChild(mon);
				_six.Add((m, mon, spot, gate));
				double gait = south ? 0.18 : 0.0;
				// Staggers the entrances: place 4 waits 0.12 + 0.18 = 0.30s (times pace), place 0
				// starts at once.
				double delay = 0.12 * (m.Place % 3) + gait;
				int face = CampMon.FacingRow(camp._racer.Position - spot);
				After(delay, () => mon.WalkTo(spot, 1.1 * _pace, face, "Idle"));
			}
			// If no member's species was found, the scene ends at once, with no catcher, flash or
			// dialogue.
			if (_six.Count == 0) { Finish(); return; }
			_catcher = new CampTapCatcher();
			_catcher.Tapped += Skip;
			camp._fx.AddChild(_catcher);
			CampSound.Sfx("DUN_Tile_Step", 1.1f, -6f, 0.03);
			After(1.0, () =>
			{
				camp._racer.Beat(0, new string[] { "Hop", "Idle" });
				CampSound.Sfx("EVT_Emote_Exclaim", 1.0f, -4f, 0.03);
				// The cry uses _members[0]; if that species is unknown, the exclaim plays without
				// a cry.
				Species first = camp._pack.FindSpecies(_members[0].Card.Species);
				if (first is not null) CampSound.Cry(first, 1.0f, -6f);
			});
			After(1.55, CutIn);
		}

		private void CutIn()
		{
			CareerCamp camp = _camp;
			List<CampCoachFace> faces = [.. _members.Select(m =>
			{
				Species sp = camp._pack.FindSpecies(m.Card.Species);
				return sp is null ? null : new CampCoachFace(sp, m.Card.Shiny, !m.Mentor, m.Place >= 3);
			}).OfType<CampCoachFace>()];
			_flash = new CampCoachFlash { Title = GameText.Get("flow.coach-visit.title"), Sub = camp._run.Date(_visit.Turn).ToUpperInvariant(), Faces = faces, Pace = _pace };
			// Lessons follow the flash only while _gen is still 0; after a Skip, Skip has already
			// moved on to Talk.
			_flash.Done += () => { _flash = null; if (_gen != 0) return; After(0.15, () => Lessons(0)); };
			camp.AddChild(_flash);
			if (camp._shotDir is not null) After(0.75, () => camp.Shot($"t{_visit.Turn:00}-coach-flash"));
		}

		private void Lessons(int from)
		{
			// Keeps only members with at least one landed line, in _six order; once past the end,
			// Talk follows after 0.2s if none had lines, else 0.55s.
			var order = _six.Where(s => _visit.Lines.Any(l => l.Member.Place == s.Member.Place)).ToList();
			if (from >= order.Count) { After(order.Count == 0 ? 0.2 : 0.55, Talk); return; }
			(CoachMember m, CampMon mon, _, _) = order[from];
			List<CoachVisitLine> lines = [.. _visit.Lines.Where(l => l.Member.Place == m.Place)];
			mon.Beat(mon.Row, "Hop", "Idle");
			for (int n = 0; n < lines.Count; n++) { CoachVisitLine line = lines[n]; int nth = n; After(0.2 * n, () => PopLesson(mon, line, nth)); }
			if (_camp._shotDir is not null && from == 0) After(0.2 * lines.Count + 0.15, () => _camp.Shot($"t{_visit.Turn:00}-coach-lessons"));
			// The next member starts after 0.3s plus 0.2s per line, so three lines wait 0.9s,
			// times pace.
			After(0.3 + 0.2 * lines.Count, () => Lessons(from + 1));
		}

		private static Godot.Color WhitePop => new("fbf8ef");
		private static Godot.Color InkOutline => new("1f2a44");

		private void Fly(CampMon mon, StatBlock add)
		{
			CareerCamp camp = _camp;
			// Orbs start at the sprite's mid-height and end at the centre of each bar that gains.
			Vector2 from = mon.Position + new Vector2(0, -mon.Height / 2);
			for (int i = 0; i < 5; i++)
			{
				if (add[i] <= 0) continue;
				CampStat s = camp._stats[i];
				Vector2 to = s.GlobalPosition + s.Size / 2;
				// Orb count is 2 + gain/3 clamped to 3–9: a gain of 12 sends 6 orbs, a gain of 30
				// sends 9.
				camp._orbs.Send(from, to, CareerTheme.StatColors[i], Math.Clamp(2 + add[i] / 3, 3, 9), 0.05 * i, 0.5);
				int before = _shown[i];
				_shown[i] = Math.Min(s.Cap, before + add[i]);
				s.Bind(_shown[i], s.Cap);
				// Binds the new value and rolls up from the old one, each stat slightly later than
				// the one before.
				s.Roll(before, 0.45 + 0.05 * i, 0.35);
			}
		}

		private void PopLesson(CampMon mon, CoachVisitLine line, int nth)
		{
			CareerCamp camp = _camp;
			// Each later line of the same member floats 30px higher, so the pops do not overlap.
			Vector2 at = mon.Position - new Vector2(40, mon.Height + 34 + 30 * nth);
			CoachLanded l = line.Landed;
			SparkColor color = CareerSparkLook.ColorOf(l.Kind);
			switch (l.Kind)
			{
				case CoachLessonKind.Aptitude:
					camp.Pop(at, $"{AptWord(l.Key)} {l.From}▶{l.To}", CareerTheme.Readable(CareerCoachLook.Pink), CareerTheme.Label, null, color);
					CampSound.Sfx("_UNK_DUN_Twinkle", 1.2f, -4f, 0.03);
					break;
				case CoachLessonKind.Skill:
					camp.Pop(at, l.HintLevels > 1 ? CareerSparkLook.HintText(SkillWord(l.Key), l.HintLevels) : GameText.Format("camp.hint-pop", new KeywordArgs().Set("skill", SkillWord(l.Key), Tone.Plain)), WhitePop, CareerTheme.Label, InkOutline, color);
					CampSound.Sfx("Item", 1.1f, -6f, 0.03);
					break;
				case CoachLessonKind.Signature:
					camp.Pop(at, GameText.Format("camp.hint-pop", new KeywordArgs().Set("skill", SkillWord(l.Key), Tone.Plain)), CareerTheme.Readable(CareerSparkLook.Green), CareerTheme.Label, null, color);
					CampSound.Sfx("_UNK_DUN_Twinkle", 1.2f, -4f, 0.03);
					break;
				default:
					// Colour comes from the first stat that changed, falling back to stat 0 when
					// none did.
					int i = Enumerable.Range(0, 5).FirstOrDefault(i => l.StatBlock[i] != 0);
					StatBlock block = l.StatBlock;
					string gain = string.Join(" ", Enumerable.Range(0, 5).Where(i => block[i] != 0).Select(i => StatGain(block[i], i)));
					// Win gains use white text with an ink outline; other stat gains are tinted
					// with their stat's colour.
					if (l.Kind == CoachLessonKind.Win)
						camp.Pop(at, gain, WhitePop, null, InkOutline, color);
					else
						camp.Pop(at, gain, CareerTheme.StatColors[i], null, null, color);
					Fly(mon, block);
					break;
			}
		}

		private void Talk()
		{
			if (_talking) return;
			_talking = true;
			CareerCamp camp = _camp;
			_catcher?.QueueFree();
			_catcher = null;
			// The lead is the first non-mentor; if every member is a mentor, the tuple is default
			// and _six[0] speaks instead.
			var lead = _six.FirstOrDefault(s => !s.Member.Mentor);
			Species sp = camp._pack.FindSpecies((lead.Member ?? _six[0].Member).Card.Species);
			string name = GameText.Name(camp._run.Species);
			string said = GameText.Format(_visit.Lines.Count == 0 ? "camp.coach-visit.said-nothing" : "camp.coach-visit.said", new KeywordArgs().Set("racer", name));
			// Says this was the last visit when there is no next one or when the next one is this
			// same turn.
			string nextWhen = camp._run.NextCoachVisit is not { } next || next == _visit.Turn
				? GameText.Get("camp.coach-visit.last")
				: GameText.Format("camp.coach-visit.again", new KeywordArgs().Set("date", camp._run.Date(next)));
			// When a bot wait is set, the dialogue closes by itself after 1.6 times that wait.
			CampDialogue convo = new()
			{
				Speaker = sp,
				Shiny = (lead.Member ?? _six[0].Member).Card.Shiny,
				Name0 = sp is null ? "" : GameText.Name(sp),
				Title = GameText.Get("flow.coach-visit.title"),
				Spoken = true,
				Color = CareerCoachLook.Pink,
				AutoAfter = camp.BotWait is { } w ? w * 1.6 : (double?)null,
			};
			camp._fx.AddChild(convo);
			convo.Say($"{said} {nextWhen}", Chips());
			if (camp._shotDir is not null) convo.Said += () => camp.GetTree().CreateTimer(0.3).Timeout += () => camp.Shot($"t{_visit.Turn:00}-coach-visit");
			lead.Mon?.Beat(lead.Mon.Row, "Hop", "Idle");
			// Closing the dialogue is the only path to Leave, and so to Finish and the callback.
			convo.Closed += Leave;
		}

		private List<CampChip> Chips()
		{
			List<CampChip> chips = [];
			foreach (CoachVisitLine line in _visit.Lines)
			{
				CoachLanded l = line.Landed;
				switch (l.Kind)
				{
					case CoachLessonKind.Aptitude:
						chips.Add(new($"{AptWord(l.Key)} {l.From} → {l.To}", CareerCoachLook.Pink, false, SparkColor.Pink));
						break;
					case CoachLessonKind.Skill:
						chips.Add(new(CareerSparkLook.HintText(SkillWord(l.Key), l.HintLevels), CareerSparkLook.White, false, SparkColor.White));
						break;
					case CoachLessonKind.Signature:
						chips.Add(new(CareerSparkLook.HintText(SkillWord(l.Key), l.HintLevels), CareerSparkLook.Green, false, SparkColor.Green));
						break;
					case CoachLessonKind.Stat:
						int i = Enumerable.Range(0, 5).First(x => l.StatBlock[x] != 0);
						chips.Add(new(StatGain(l.StatBlock[i], i), CareerTheme.StatColors[i], false, SparkColor.Blue));
						break;
					default:
						// Other lesson kinds show the race's display name found by key, or the raw
						// key when no scenario race matches.
						CalendarRace race = _camp._content.Scenario.Races.FirstOrDefault(r => r.Key == l.Key);
						string shown = race is null ? null : CareerShown.Shown(race);
						string place = shown ?? l.Key;
						string gains = string.Join(" ", Enumerable.Range(0, 5).Where(x => l.StatBlock[x] != 0).Select(x => StatGain(l.StatBlock[x], x)));
						chips.Add(new($"{place.ToUpperInvariant()} {gains}", CareerSparkLook.White, false, SparkColor.White));
						break;
				}
			}
			return chips;
		}

		private void Skip()
		{
			if (_talking) return;
			// Invalidates every pending After timer and the flash's lesson hand-off.
			_gen++;
			_flash?.Finish();
			_flash = null;
			foreach ((_, CampMon mon, Vector2 spot, _) in _six)
				mon.WalkTo(spot, 0.01, CampMon.FacingRow(_camp._racer.Position - spot), "Idle");
			StatBlock add = _visit.Stats;
			for (int i = 0; i < 5; i++)
			{
				CampStat s = _camp._stats[i];
				int before = _shown[i];
				_shown[i] = Math.Min(s.Cap, before + add[i]);
				// Bars whose value did not change are left alone, so they neither rebind nor roll.
				if (_shown[i] == before) continue;
				s.Bind(_shown[i], s.Cap);
				s.Roll(before, 0.05 * i, 0.3);
			}
			Talk();
		}

		private void Leave()
		{
			_camp._racer.Beat(0, "Idle");
			foreach ((_, CampMon mon, _, Vector2 gate) in _six)
				mon.WalkTo(gate, 1.0 * _pace, CampMon.FacingRow(gate - mon.Position), "Walk").Finished += () => mon.QueueFree();
			// Finish runs at once rather than waiting for the members to leave.
			Finish();
		}

		private void Finish()
		{
			_catcher?.QueueFree();
			_camp.Refresh();
			// The callback runs after Refresh.
			_then();
		}

		/// <summary>
		/// Unparsed aptitude keys are shown as the uppercased key itself.
		/// </summary>
		static string AptWord(string key) => (Apts.Parse(key) is { } a ? CareerCoachLook.AptName(a) : key).ToUpperInvariant();

		private string SkillWord(string key) => (_camp._pack.Skills.TryGetValue(key, out SkillInfo s) ? GameText.Name(s) : key).ToUpperInvariant();

		/// <summary>
		/// The number is formatted with the invariant culture, so digits do not follow the player's
		/// locale.
		/// </summary>
		private static string StatGain(int gain, int stat) => GameText.Format("flow.stat-gain", new KeywordArgs().Set("n", gain.ToString(CultureInfo.InvariantCulture)).Set("stat", CareerScreenWords.StatShort(stat)));
	}

	private readonly partial record struct DockGeo
	{
		/// <summary>
		/// Stores each layout value as given, with no checks or derived values.
		/// </summary>
		public DockGeo(float K, Rect2 Ribbon, float Pad, float Sp, Vector2 Big, float BigD, float SmallD, float SmallY, float Step, float SmallX, Rect2 Places, float PlaceGap)
		{
			this.K = K;
			this.Ribbon = Ribbon;
			this.Pad = Pad;
			this.Sp = Sp;
			this.Big = Big;
			this.BigD = BigD;
			this.SmallD = SmallD;
			this.SmallY = SmallY;
			this.Step = Step;
			this.SmallX = SmallX;
			this.Places = Places;
			this.PlaceGap = PlaceGap;
		}

		public float K { get; init; }
		public Rect2 Ribbon { get; init; }
		public float Pad { get; init; }
		public float Sp { get; init; }
		public Vector2 Big { get; init; }
		public float BigD { get; init; }
		public float SmallD { get; init; }
		public float SmallY { get; init; }
		public float Step { get; init; }
	}
}
