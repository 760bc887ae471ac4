using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// Your Career, back in the Rainbow Cloud at summer camp. One screen: the sky and your deck,
/// and an info panel that changes with what you're doing.
public partial class CareerCamp : Control
{
	public CareerRaceResults ClockResults => _raceResults as CareerRaceResults;

	// ===== The coach pick =====
	// "none" - no coach; hall:2,5 names Hall places (Best's order, starting 1), the first two found each
	// bringing a coach card; anything else is a coach set. No Hall racer at those places, or a set that
	// doesn't parse, is a warning and none.
	private bool ParseCoachArg(string arg, Func<string> next)
	{
		switch (arg)
		{
			case "--coach": _coachArg = next(); return true;
			case "--demo-coach-visit": _demoCoachVisit = true; return true;
			default: return false;
		}
	}

	/// The coaches this career trains you with (--coach): none, Hall racers' cards, or a set.
	private CoachCard[] CoachesArg()
	{
		if (_coachArg is null or "none") return null;
		if (!_content.Coaches.On) { GD.PushWarning("--coach: there's no coaches.json; no coaches this career."); return null; }
		if (_coachArg.StartsWith("hall:", StringComparison.Ordinal))
		{
			var best = CareerFiles.ReadCollection()?.Best();
			// With no collection on disk, Best is taken as empty, so every place misses and the
			// warning below fires.
			best ??= Array.Empty<HallEntry>();
			// Places count from 1 in Best's order; non-numbers and places past the end are
			// dropped, and only the first two that match make cards. With three entries,
			// "hall:9,2,1,3" gives the cards for places 2 and 1.
			var cards = _coachArg[5..].Split(',')
				.Select(p => int.TryParse(p, out var i) && 1 <= i && i <= best.Count ? best[i - 1] : null)
				.OfType<HallEntry>().Take(2)
				.Select(h => CoachPicks.Card(_content, h, _pack, true)).ToArray();
			if (cards.Length == 0) GD.PushWarning($"--coach {_coachArg}: no Hall racer at those places; no coaches this career.");
			return cards.Length > 0 ? cards : null;
		}
		// A set that fails to parse warns and falls back to no coaches instead of stopping the
		// start.
		try { return CoachCard.ParseSet(_coachArg, _pack); }
		catch (ArgumentException e) { GD.PushWarning($"--coach: {e.Message}; no coaches this career."); return null; }
	}

	// ===== The coach's visit =====

	/// The coach's visit still owed - the report's, else the last report's, else the loaded one - while
	/// it's this turn's and not shown yet. Its turn is checked because the camp carries its report
	/// across days.
	private CoachVisitReport PendingCoachVisit(TurnReport report)
	{
		if (_run.IsOver) return null;
		// The fallback order is the given report, then the newest logged report, then the visit
		// kept at load.
		CoachVisitReport v = report?.CoachVisit ?? _reports.LastOrDefault()?.CoachVisit ?? _loadedVisit;
		// The visit must belong to the current turn and not already be marked shown, so a report
		// carried over from an earlier day never replays and a shown visit never plays twice.
		return v != null && v.Turn == _run.State.Turn && v.Turn != _coachVisitShown ? v : null;
	}

	/// The stats the pending coach's visit gives, or null when it gives none.
	private StatBlock HeldVisit
	{
		get
		{
			StatBlock s = PendingCoachVisit(null)?.Stats;
			// A visit whose five stats sum to zero or less counts as giving nothing, so callers
			// see null rather than an empty block.
			return s == null || s.Speed + s.Stamina + s.Power + s.Guts + s.Focus <= 0 ? null : s;
		}
	}

	/// Keep a just-loaded turn's visit so it still plays. Only when it's the LAST thing the save played
	/// (the choices' last entry is a turn): a load that stopped at the race or results leaves it alone.
	private void LoadedCoachVisit()
	{
		// Only the newest report's visit is kept, and only when it is for the turn the run now
		// stands on.
		if (_reports.Count == 0 || _reports[^1].CoachVisit is not { } v || v.Turn != _run.State.Turn)
			return;
		// If the last choice isn't a turn, the save stopped later (at a race or its results), and
		// replaying the visit there would play it out of order.
		if (_run.Choices.Count == 0 || !CareerRun.IsTurn(_run.Choices[^1])) return;
		_loadedVisit = v;
	}

	/// (--demo-coach-visit) The newest coach visit, as a report.
	private CoachVisitReport DemoCoachVisit()
	{
		var visits = _run.State.CoachVisits;
		return visits is { Length: > 0 } ? _run.CoachVisitReportOn(visits[^1].Turn) : null;
	}

	/// Play the coach's visit, then run what follows. With no visit owed, what follows runs at once;
	/// with no coach members, the visit is only marked shown.
	private void PlayCoachVisit(TurnReport report, Action then, CoachVisitReport demo = null)
	{
		CoachVisitReport visit = demo ?? PendingCoachVisit(report);
		if (visit == null) { then(); return; }
		var coaches = CoachLift.MembersOf(_run.Coaches);
		// With no coach members there is nobody to show, but the turn is still marked shown so
		// PendingCoachVisit stops offering it.
		if (coaches.Count == 0) { _coachVisitShown = visit.Turn; then(); return; }
		var scene = new CoachVisitScene(this, visit, coaches, then);
		scene.Start();
	}


	public override void _Ready()
	{
		_floors = CareerTheme.UseWindow(this);
		CareerMeasure.Keys(this);
		GuidebookToast.AtCamp();
		AddChild(new CampSound());
		// Coming back from a race hands over the run.
		var handed = CareerLaunch.TakeReturn();
		bool handoff = CareerLaunch.TakeHandoff();
		ParseArgs();
		TourArgs();
		if (handed is not null)
		{
			_slot = handed.Slot;
			CareerTheme.Use(CareerSkins.Get(handed.Look));
			_run = handed.Run;
			_pack = _run.Pack;
			_content = _run.Content;
			_reports.AddRange(handed.Reports);
			_policy = handed.Policy;
			_ending = _run.IsOver;
			_fromRace = true;
			Build();
			Refresh();
			// A returning run goes straight to a retry, the after-results step, or the results
			// screen, and skips the load-and-replay path below.
			if (handed.Retry) RetryRace(handed.Day);
			else if (handed.ResultsShown) ResultsSeen(handed.Day);
			else ShowRaceResults(handed.Day);
			return;
		}
		// A handoff armed its slot, but the run never arrived back: pick that slot's save back up.
		if (handoff)
		{
			// The new, seed and species options are cleared so StartOrContinue reads the slot's
			// save instead of beginning a fresh career.
			_slot = CareerLaunch.Slot; _newArg = false; _seedArg = null; _speciesArg = null;
		}
		else if (!_newArg && !_continueArg && _seedArg == null && _speciesArg == null && _autoplayArg == null)
		{
			// No career asked for: go to the career setup.
			SetProcess(false); SetProcessUnhandledInput(false);
			// The change is deferred because the scene tree can't be swapped safely from inside
			// _Ready.
			GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/CareerSetup.tscn");
			return;
		}
		_pack = GameContent.LoadPack(false);
		_content = CareerFiles.LoadContent();
		StartOrContinue();
		// The play steps run before Build, so the scene is built once on the state they reach.
		PlayToTurn();
		PlayToPaddock();
		PlayToRaces();
		// Load checks run after the replay steps so they judge the turn the run ends up on.
		LoadedCoachVisit();
		LoadedSignatureCheck();
		Build();
		Refresh();
		StartDemos();
		StartRowDemo();
		Callable.From(GuideCheck).CallDeferred();
	}

	private CareerEgg EggArg(string racer)
	{
		if (_eggArg is null or "none") return null;
		if (_eggArg == "auto")
		{
			string mate = _content.Partners.Hint.For(_content.Rules.Facilities[_content.Specialty(_pack.GetSpecies(racer))].Key).FirstOrDefault();
			return new CareerEgg(0, _content.Evolutions.First(racer), mate, racer);
		}
		var parts = _eggArg.Split(':', 2);
		return new CareerEgg(0, parts[0], parts.Length > 1 ? parts[1] : null);
	}

	private void ParseArgs()
	{
		var args = OS.GetCmdlineUserArgs();
		var inv = CultureInfo.InvariantCulture;
		for (int i = 0; i < args.Length; i++)
		{
			// Each call consumes the next argument; an option given last with no value throws
			// IndexOutOfRangeException.
			string Next() => args[++i];
			switch (args[i])
			{
				case "--career-seed": _seedArg = ulong.Parse(Next(), inv); break;
				case "--species": _speciesArg = Next(); break;
				case "--deck": _deckArg = Next(); break;
				case "--bond": _bondArg = int.Parse(Next(), inv); break;
				case "--lure": _lureArg = Next(); break;
				case "--rumor": _rumorArg = Next() != "off"; break;
				// Negative counts are raised to zero.
				case "--fans": _fansArg = Math.Max(0, int.Parse(Next(), inv)); break;
				case "--slots": _slotsArg = Math.Max(0, int.Parse(Next(), inv)); break;
				// Items take the form "name:count+name:count"; a part without a colon throws, and
				// a repeated name throws from ToDictionary.
				case "--items": _itemsArg = Next().Split('+', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':', 2)).ToDictionary(p => p[0], p => int.Parse(p[1], inv)); break;
				case "--bag": _bagArg = Next().Split('+', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':', 2)).ToDictionary(p => p[0], p => int.Parse(p[1], inv)); break;
				case "--egg": _eggArg = Next(); break;
				case "--skin": CareerTheme.Use(CareerSkins.Get(Next())); break;
				case "--autoplay": _autoplayArg = Next(); break;
				// The delay never goes below 0.05 seconds.
				case "--turn-delay": _turnDelay = Math.Max(0.05, double.Parse(Next(), inv)); break;
				case "--quit-at-turn": _quitAtTurn = int.Parse(Next(), inv); break;
				case "--screenshot": _shotDir = Next(); break;
				case "--shot-turns": _shotTurns = Next().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => int.Parse(n, inv)).ToHashSet(); break;
				case "--shot-stage": _shotStage = true; break;
				case "--camp-top-open": _hudOpen = true; break;
				// A --save-slot given after a handoff is overridden in _Ready, which forces the
				// handoff's slot back in.
				case "--save-slot": _slot = Next(); break;
				case "--new": _newArg = true; break;
				case "--continue": _continueArg = true; break;
				case "--watch-races": _watchRaces = true; break;
				case "--difficulty": _difficultyArg = Next(); break;
				case "--bot-to": _botTo = int.Parse(Next(), inv); break;
				case "--end-hover": _endHover = Next(); break;
				// Race speed is kept between a quarter of normal and sixteen times.
				case "--race-speed": _raceSpeed = Math.Clamp(float.Parse(Next(), inv), 0.25f, 16f); break;
				case "--race-shots": _raceShots = Next().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, inv)).ToArray(); break;
				default:
					// Handlers are tried in order; each returns false when it doesn't own the
					// option, and events get whatever is left.
					if (!ParseRowArg(args[i], Next) && !ParseCoachArg(args[i], Next) && !ParseSignatureArg(args[i])) ParseEventArg(args[i], Next);
					break;
			}
		}
		if (_shotDir != null) DirAccess.MakeDirRecursiveAbsolute(_shotDir);
	}

	private void StartOrContinue()
	{
		// Any of new, seed or species means a fresh career; the save is skipped even if it exists.
		if (!_newArg && _seedArg == null && _speciesArg == null)
		{
			string saved = CareerFiles.ReadSave(_slot);
			if (saved != null)
			{
				try { (_run, var reports) = CareerHistory.Load(_content, _pack, saved); _reports.Clear(); _reports.AddRange(reports); }
				catch (Exception e) { GD.PushWarning($"The saved career couldn't be loaded ({e.Message}); starting a new one."); }
			}
		}
		if (_run == null)
		{
			// The seed falls back to the clock in milliseconds, kept below one billion.
			ulong seed = _seedArg ?? (ulong)(Time.GetUnixTimeFromSystem() * 1000) % 1_000_000_000;
			string species = _speciesArg ?? CareerHistory.DefaultSpecies(_pack, seed);
			PartnerCard[] deck = CareerFiles.Deck(_pack, _content, _deckArg, species, _bondArg);
			var featured = _content.Lures.FeaturedList;
			// "rotate" chooses a featured Lure from the seed, so the same seed gives the same
			// Lure. With seed 7 and three featured, it picks index 1.
			string lure = _lureArg switch { null or "none" => null, "rotate" => featured.Length > 0 ? featured[(int)(seed % (ulong)featured.Length)].Species : null, _ => _lureArg };
			if (lure != null && _content.Lures.FeaturedFor(lure) == null) { GD.PushWarning($"--lure: '{lure}' isn't a featured Pokemon; no Lure this career."); lure = null; }
			DifficultyRules dr = _content.Scenario.Difficulty;
			// An unknown or missing difficulty name takes the default level; with no difficulty
			// rules the value stays null.
			string diff = dr is null ? null : (dr.Get(_difficultyArg) ?? dr.DefaultLevel).Key;
			_run = CareerRun.Begin(_content, _pack, CareerNotices.Post(new(Species: species, Seed: seed, Deck: deck, Items: _itemsArg, Bag: _bagArg, Egg: EggArg(species), Slots: _slotsArg) { Fans = _fansArg, Coaches = CoachesArg(), Difficulty = diff }, _content, _pack, collection: null, lure, _rumorArg));
			// A brand-new career - not one picked back up - starts a fresh log.
			_reports.Clear();
			// The new career is saved at once, so a later launch with no options picks it back up.
			CareerFiles.WriteSave(_slot, _run.Save());
		}
		_policy = _autoplayArg != null ? CareerPolicies.Get(_autoplayArg, _run.Start.Seed) : null;
		// A finished run only counts as ending while an event or evolution is still pending.
		_ending = _run.IsOver && (_run.PendingEvent != null || _run.PendingEvolution != null);
	}

	// ---------- Building ----------

	private void Build()
	{
		CareerFindLook.KnowTms(_content, _pack);
		// A rebuild keeps the sound; every other child goes.
		foreach (var child in GetChildren()) if (child is not CampSound) child.QueueFree();
		_partners.Clear(); _fans.Clear(); _stats.Clear(); _end = null;
		ResetWild();
		Theme = CareerTheme.Build();
		KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
		CampLayout.Frame(this);
		_world = new Node2D();
		AddChild(_world);
		var tex = GD.Load<Texture2D>("res://content/camp/camp.png");
		// The picture is drawn at double scale, so its margin is doubled too for the picture to
		// line up with the frame.
		_world.AddChild(new Sprite2D { Texture = tex, Centered = false, Scale = new Vector2(2f, 2f), Position = new Vector2(-8f, 0f) - CampLayout.Margin(tex, CampLayout.CampPicture) * 2f, TextureFilter = TextureFilterEnum.Nearest });
		_overlay = new CampOverlay();
		_world.AddChild(_overlay);
		PixelCanvas.Make(_world, 0, true, reach: Screen)?.Take(_overlay);
		_sky = new CampRainbowSky();	// behind the monsters, so a passing one covers it
		_world.AddChild(_sky);
		_mons = new Node2D { YSortEnabled = true };
		_world.AddChild(_mons);
		MakeRacer();
		for (int i = 0; i < _run.Deck.Count; i++)
		{
			var mon = CampMon.Make(_run.Partner(i), false);
			// Each partner's phase is offset by 23, so they don't all move in step.
			mon.Phase = 23 * (i + 1);
			_mons.AddChild(mon); _partners.Add(mon);
		}
		_night = CampLayout.Bleed(new ColorRect { Color = new Color(0.08f, 0.06f, 0.22f, 0f), MouseFilter = MouseFilterEnum.Ignore });
		AddChild(_night);
		_hud = new Control { MouseFilter = MouseFilterEnum.Ignore };
		_hud.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_hud);
		BuildHud();
		_fx = new Control { MouseFilter = MouseFilterEnum.Ignore };
		_fx.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_fx);
		_orbs = new CampOrbs();
		_fx.AddChild(_orbs);
		PixelCanvas.Make(_fx, 0, true, reach: Screen)?.Take(_orbs);
		CampSound.Music("camp");
	}

	/// On a phone, half the room a wider screen has beyond the frame; elsewhere none.
	private float EdgeGap => CareerTheme.Phone ? Mathf.Max(0, Mathf.Floor((CampLayout.ScreenIn(this).Size.X - CampLayout.FrameSize.X) / 2f)) : 0f;

	/// A styled window panel that doesn't claim the mouse.
	private static PanelContainer Window(int padX = 14, int padY = 8)
	{
		var p = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		p.AddThemeStyleboxOverride("panel", CareerTheme.Window(padX, padY));
		return p;
	}

	private static VBoxContainer VBox(int sep)
	{
		var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", sep);
		return box;
	}

	private static HBoxContainer HBox(int sep)
	{
		var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", sep);
		return box;
	}

	// ---------- The hud: standby and play ----------

	private void BuildHud()
	{
		// standby box (top left) - the date, the camp life
		var box = Window(16, 8);
		box.Position = new Vector2(14 - EdgeGap + Safe.L, 12 + Safe.T);
		_hud.AddChild(box);
		_dateWindow = box;
		var col = VBox(CareerTheme.OnPhone(1, 3));
		box.AddChild(col);
		var titleRow = HBox(10);
		col.AddChild(titleRow);
		_year = CareerTheme.Text("", CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent));
		titleRow.AddChild(_year);
		_campChip = CareerTheme.Chip(GameText.Get("camp.hud.summer-camp"), new Color("1fb5c9"), 13, Colors.White);
		titleRow.AddChild(_campChip);
		_autoChip = CareerTheme.Chip("AUTO · " + (_policy?.Name ?? "").ToUpperInvariant(), CareerTheme.Accent, 13, CareerTheme.OnAccent);
		_autoChip.Visible = _policy != null;
		titleRow.AddChild(_autoChip);
		_month = CareerTheme.Text("", CareerTheme.Display, 32);
		col.AddChild(_month);
		_turnLine = CareerTheme.Text("", CareerTheme.LabelSemi, 16, CareerTheme.Muted);
		col.AddChild(_turnLine);
		_goalLine = CareerTheme.Text("", CareerTheme.Label, 16, CareerTheme.Readable(new Color("f2b600")));
		CampTip.Attach(_goalLine, () => CampExplain.Goal(_run));
		col.AddChild(_goalLine);
		BuildRetryLine(col);
		var energyRow = _energyRow = HBox(8);
		// A floor (its own gauge's worth of room) so a ledger filling in - which wraps onto a
		// second line to stay this wide - doesn't grow the box sideways into the rainbow.
		energyRow.CustomMinimumSize = new Vector2(250, 0);
		CampTip.Attach(energyRow, () => CampExplain.Energy(_run));
		col.AddChild(energyRow);
		energyRow.AddChild(CareerTheme.Text(GameText.Get("camp.hud.energy"), CareerTheme.Label, 14));
		_energy = new CareerBar { CustomMinimumSize = new Vector2(0, 12), Ticks = 4, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		energyRow.AddChild(_energy);
		_energyValue = CareerTheme.Text("", CareerTheme.Data, 17);
		energyRow.AddChild(_energyValue);
		var moodRow = HBox(8);
		col.AddChild(moodRow);
		moodRow.AddChild(CareerTheme.Text(GameText.Get("camp.hud.mood"), CareerTheme.Label, 14));
		// A band's word worn as its own seal; the effect's own words are the popup underneath (the seal names
		// the band; the popup says what the band buys).
		_mood = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		CampTip.Attach(_mood, () => CampExplain.Mood(_run));
		moodRow.AddChild(_mood);
		moodRow.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0) });
		_level = CareerTheme.Text("", CareerTheme.Label, 15);
		CampTip.Attach(_level, () => CampExplain.Level(_run));
		moodRow.AddChild(_level);
		_exp = new CareerBar { CustomMinimumSize = new Vector2(0, 8), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		moodRow.AddChild(_exp);
		_conditions = new HFlowContainer { CustomMinimumSize = new Vector2(250, 0) };
		_conditions.AddThemeConstantOverride("h_separation", 6);
		_conditions.AddThemeConstantOverride("v_separation", 4);
		col.AddChild(_conditions);
		BuildFold();
		BuildShop();
		BuildCenter();
		// the card on the right
		_card = Window(16, 12);
		_card.Position = new Vector2(600, CardTop);
		_card.CustomMinimumSize = new Vector2(380, 0);
		_card.TextureFilter = TextureFilterEnum.Linear;
		_card.Visible = false;
		_card.MinimumSizeChanged += KeepCardOnScreen;
		_hud.AddChild(_card);
		BuildRow();
		BuildRacerBadge();
	}

	/// A partner's role colour when his card is his own; null otherwise.
	private Color? RoleOf(int j)
	{
		var c = _run.PartnerCard(j);
		// Only a card the partner owns gets a role colour; a borrowed card gets null.
		return c is { Own: true } ? CareerCardLook.RoleColor(c.Role) : null;
	}

	/// The race option on today's preview, if there is one.
	private OptionPreview RaceOption() => _preview?.Options.FirstOrDefault(o => o.Action.Kind == ActionKind.Race);
}
