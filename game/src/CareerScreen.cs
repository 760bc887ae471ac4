/*
 * Sets up the career main screen. On entry it does one of three things: it resumes a day handed
 * back from a race scene, it switches to the setup scene when the command line asks for no career,
 * or it loads content, starts or continues a saved run, applies planned races and builds the
 * interface. ParseArgs fills the argument fields before anything else reads them. StartOrContinue
 * must run before PlanArgs and BuildUi, because both need the run, and the top bar reads the
 * autoplay policy when it is built. BuildUi discards and rebuilds the whole node tree, using the
 * top bar, the two columns and a row of five stat blocks.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorsaTec.Game;

public partial class CareerScreen : Godot.Control
{
	/// <summary>
	/// Command-line values, filled once by ParseArgs; null or false means the option was not given.
	/// </summary>
	private ulong? _seedArg;
	private string _speciesArg;
	private bool _newArg, _continueArg;
	private string _autoplayArg;
	private string _lureArg;
	private int _fansArg;
	private Dictionary<string, int> _itemsArg;
	private int _quitAtTurn = -1;
	private string _shotDir;
	private HashSet<int> _shotTurns;
	private bool _watchRaces;
	private bool _momentShots;
	private string _raceTapArg;
	private double? _momentDelayArg;
	private string _planArg;
	private string _calendarDemoArg;
	private bool _shotRacesArg;
	private bool _titleDemoArg;
	private string _goalsDemoArg;

	/// <summary>
	/// Shared run state: the content pack, the autoplay policy (null unless --autoplay was given)
	/// and per-frame timing and choice.
	/// </summary>
	private TorsaTec.Sim.ContentPack _pack;
	private TorsaTec.Career.ICareerPolicy _policy;
	private double _clock;
	private TorsaTec.Career.CareerAction _pick;
	private bool _shotTaken;

	private Godot.Label _year, _month, _turn, _turnOf, _left, _goalName, _goalTurns;
	private Godot.Control _camp, _auto;
	private Godot.TextureRect _portrait;
	private Godot.PanelContainer _portraitFrame;
	private Godot.Label _name, _skillPoints, _energyValue, _moodNote;
	private Godot.HBoxContainer _types, _deck, _actions;
	private Godot.PanelContainer _mood;
	private TorsaTec.Game.CareerBar _energy;
	private TorsaTec.Game.CareerLogView _log;

	private TorsaTec.Game.CareerCard _rest, _picnic, _race;
	private Godot.Label _restSub, _picnicSub, _raceTitle, _raceName, _raceSub;
	private TorsaTec.Game.CareerRaceWatch _raceWatch;
	private TorsaTec.Game.CareerSavvyTab _raceSavvy;
	private TorsaTec.Game.CareerRaceCountTab _raceMore;
	private TorsaTec.Game.CareerKitRow _raceKit;
	private Godot.Button _calendarButton;
	private Godot.PanelContainer _goalBox;
	private Godot.Label _goalCaption;

	private Godot.Control _fx;
	private Godot.Control _end;   // retirement overlay, when the day is the last
	private TorsaTec.Game.CareerRaceResults _raceResults;
	private TorsaTec.Career.RaceDay _resultsDay;
	private bool _resultsShot;
	private TorsaTec.Game.CareerMoment _moment;
	private Godot.HBoxContainer _conditionsRow;   // the Season and Arena chips, kept to refresh
	private Godot.HBoxContainer _natureRow;
	private Godot.HBoxContainer _coachedRow;
	private string _keywordShot;
	private string _keywordArg;                  // --shot-keyword: which keyword to open
	private string _hoverArg;                     // --shot-hover: which tile the cursor rests on for the shots
	private bool _hovered;
	private Godot.HFlowContainer _conditions;
	private Godot.HBoxContainer _balls;
	private Godot.Label _caught;
	private Godot.HBoxContainer _bagRow;
	private Godot.HBoxContainer _bag;
	private Godot.HFlowContainer _useRow;
	private TorsaTec.Career.ChaseReport _pendingChase;
	private TorsaTec.Career.EggHatch _pendingHatch;
	private TorsaTec.Career.ChaseReport _pendingVisit;
	private TorsaTec.Career.CoachVisitReport _pendingCoachVisit;
	private (TorsaTec.Career.TurnReport, TorsaTec.Career.OptionPreview)? _pendingBond;
	private Godot.HBoxContainer _eggRow;
	private Godot.VBoxContainer _noticeRow;
	private double _momentClock;
	private int _momentStep;
	private int _botChoice;
	private bool _botCancels;
	private bool _botEverstone;

	public override void _Ready()
	{
		// Both launch values are read before the arguments are parsed, and a returned race day is
		// handled ahead of a handoff or any command-line career.
		var back = CareerLaunch.TakeReturn();
		bool handoff = CareerLaunch.TakeHandoff();
		// The arguments are parsed even on the return path, but a --skin set here is replaced by
		// the returned look just below.
		ParseArgs();
		CareerTheme.UseWindow(this);
		// Back from a race scene: pick the day up where it left off.
		if (back != null)
		{
			_slot = back.Slot;
			CareerTheme.Use(CareerSkins.Get(back.Look));
			_run = back.Run;
			_pack = _run.Pack;
			_content = _run.Content;
			_reports.AddRange(back.Reports);
			_answers.AddRange(back.Answers);
			_policy = back.Policy;
			BuildUi();
			// The returned day's chase and coach visit are queued for display, and so is its visit
			// unless that visit's Source is "crowd".
			_pendingChase = back.Day.Report.Chase;
			var visit = back.Day.Report.Visit;
			_pendingVisit = visit != null && visit.Source != "crowd" ? visit : null;
			_pendingCoachVisit = back.Day.Report.CoachVisit;
			ShowRaceResults(back.Day);
			Refresh();
			// The run, reports and policy all came with the returned day, so content loading, the
			// save and the planned races are skipped.
			return;
		}
		if (handoff)
		{
			// A handoff takes its slot from the launcher and clears --new, seed and species, so
			// StartOrContinue reads that slot's save instead of starting fresh.
			_slot = CareerLaunch.Slot;
			_newArg = false;
			_seedArg = null;
			_speciesArg = null;
		}
		else if (!_newArg && !_continueArg && _seedArg == null && _speciesArg == null && _autoplayArg == null)
		{
			// Nothing asked for on the command line: the setup screen picks the career.
			SetProcess(false);
			// Processing is switched off so nothing runs on this screen before the deferred scene
			// change happens.
			SetProcessUnhandledInput(false);
			GetTree().CallDeferred(Godot.SceneTree.MethodName.ChangeSceneToFile, "res://scenes/CareerSetup.tscn");
			return;
		}
		_pack = GameContent.LoadPack(false);
		_content = CareerFiles.LoadContent();
		StartOrContinue();
		PlanArgs();
		BuildUi();
		Refresh();
		// After a continue, the last report's coach visit is queued again only when the last
		// choice was a turn and the visit's turn equals the current turn, so a visit from an
		// earlier turn is not shown again.
		if (_reports.Count > 0)
		{
			var coach = _reports[_reports.Count - 1].CoachVisit;
			if (coach != null && _run.Choices.Count > 0
				&& TorsaTec.Career.CareerRun.IsTurn(_run.Choices[_run.Choices.Count - 1]) && coach.Turn == _run.State.Turn)
				_pendingCoachVisit = coach;
		}
	}

	/// <summary>
	/// Applies --plan entries, written as "TURN:RACE" joined by '+'. For example, "12:derby+20:cup"
	/// asks the run to plan a race on turn 12 and another on turn 20.
	/// </summary>
	private void PlanArgs()
	{
		if (_planArg == null) return;
		foreach (string entry in _planArg.Split('+', System.StringSplitOptions.RemoveEmptyEntries))
		{
			// Only the first colon splits an entry, so the race part may itself contain colons. A
			// bad turn number or a refused plan warns and skips just that entry.
			string[] parts = entry.Split(':', 2);
			if (parts.Length != 2
				|| !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int turn)
				|| !_run.Plan(turn, parts[1]))
				Godot.GD.PushWarning("--plan: can't plan '" + entry + "' (TURN:RACE, an optional race on that turn, from the career's turn on).");
		}
		// The save is rewritten whenever --plan was given, even if every entry failed.
		CareerFiles.WriteSave(_slot, _run.Save());
	}

	public override void _ExitTree()
	{
		// Resets the theme with its default value as the screen leaves the tree.
		CareerTheme.Restore(default);
	}

	// Seed the career from --species/--seed/--lure/--deck/--bond for scripted
	// runs. Without any of these the setup screen chooses the career.
	private void ParseArgs()
	{
		// Options that take a value read the next argument by advancing i; arguments that match no
		// case are ignored.
		var args = Godot.OS.GetCmdlineUserArgs();
		// All numbers are parsed with the invariant culture, so "1.5" means one and a half in any
		// locale.
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		for (int i = 0; i < args.Length; i++)
			switch (args[i])
			{
				case "--career-seed": _seedArg = ulong.Parse(args[++i], inv); break;
				case "--species": _speciesArg = args[++i]; break;
				case "--deck": _deckArg = args[++i]; break;          // partner species, comma-separated
				case "--bond": _bondArg = int.Parse(args[++i], inv); break;
				case "--lure": _lureArg = args[++i]; break;          // featured species; none | rotate
				// Any value other than "off" turns the Rumor report on.
				case "--rumor": _rumorArg = args[++i] != "off"; break; // the Rumor report on or off
				// A negative fan count is raised to zero.
				case "--fans": _fansArg = System.Math.Max(0, int.Parse(args[++i], inv)); break;
				// Items are written as "NAME:COUNT" joined by '+'. For example, "potion:2+ball:5"
				// becomes potion→2 and ball→5.
				case "--items": _itemsArg = args[++i].Split('+', System.StringSplitOptions.RemoveEmptyEntries)
					.Select(token => token.Split(':', 2)).ToDictionary(p => p[0], p => int.Parse(p[1], inv)); break;
				// The skin takes effect immediately, before the UI is built.
				case "--skin": CareerTheme.Use(CareerSkins.Get(args[++i])); break;
				case "--autoplay": _autoplayArg = args[++i]; break;        // trains through with this policy
				// The dwell after each turn is never shorter than 0.05 seconds.
				case "--turn-delay": _turnDelay = System.Math.Max(0.05, double.Parse(args[++i], inv)); break; // dwell after each turn, seconds
				case "--quit-at-turn": _quitAtTurn = int.Parse(args[++i], inv); break; // exit once this turn has shown
				case "--screenshot": _shotDir = args[++i]; break;          // one shot per turn into this dir
				case "--shot-turns": _shotTurns = args[++i].Split(',', System.StringSplitOptions.RemoveEmptyEntries)
					.Select(t => int.Parse(t, inv)).ToHashSet(); break;    // restrict shots to these turns
				case "--save-slot": _slot = args[++i]; break;
				case "--new": _newArg = true; break;              // a fresh career, not the autosave
				case "--continue": _continueArg = true; break;    // the autosave
				case "--watch-races": _watchRaces = true; break;  // play the scenes for real instead of narrating
				// The speed multiplier is clamped between 0.25 and 16, so a value of 40 becomes
				// 16.
				case "--race-speed": _raceSpeed = System.Math.Clamp(float.Parse(args[++i], inv), 0.25f, 16f); break; // event time multiplier while those scenes play
				case "--race-shots": _raceShots = args[++i].Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, inv)).ToArray(); break;
				case "--moment-shots": _momentShots = true; break; // a shot each moment step
				case "--race-tap": _raceTapArg = args[++i]; break;
				case "--moment-delay": _momentDelayArg = System.Math.Max(0.05, double.Parse(args[++i], inv)); break;
				case "--shot-hover": _hoverArg = args[++i]; break;
				case "--shot-keyword": _keywordArg = args[++i]; break;
				case "--plan": _planArg = args[++i]; break;
				case "--calendar-demo": _calendarDemoArg = args[++i]; break;
				case "--calendar-at": _calendarAt = args[++i].Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(t => int.Parse(t, inv)).ToArray(); break;
				case "--shot-races": _shotRacesArg = true; break;
				case "--title-demo": _titleDemoArg = true; break;
				case "--goals-demo": _goalsDemoArg = args[++i]; break;
				case "--goals-at": _goalsAt = args[++i].Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(t => int.Parse(t, inv)).ToArray(); break;
			}
		// The screenshot folder is created once, after every argument has been read.
		if (_shotDir != null) Godot.DirAccess.MakeDirRecursiveAbsolute(_shotDir);
	}

	private void StartOrContinue()
	{
		// The autosave is the current career. It is replayed to rebuild the run
		// and its reports — if it no longer replays, it is kept as saved.
		string save = (_newArg || _seedArg != null || _speciesArg != null) ? null : CareerFiles.ReadSave(_slot);
		if (save != null) try
		{
			// Retell replays the save to rebuild the run with its reports and answers. If it
			// throws, a warning is logged and _run stays null, so a new career starts.
			var (run, reports, answers) = TorsaTec.Career.CareerHistory.Retell(_content, _pack, save);
			_run = run;
			_reports.Clear();
			_reports.AddRange(reports);
			_answers.Clear();
			_answers.AddRange(answers);
			Godot.GD.Print($"Continuing {run.Species.Name}'s career at turn {run.State.Turn}{(run.Verified ? "" : " (the save no longer replays; kept as saved)")}");
		}
		catch (System.Exception ex)
		{
			Godot.GD.PushWarning($"The saved career couldn't be loaded ({ex.Message}); starting a new one.");
		}
		// Without --career-seed, the seed comes from the clock in milliseconds, reduced modulo
		// 1,000,000,000. For example, 4,000,000,123.4 s gives 4,000,000,123,400 ms, and that gives
		// seed 123,400.
		if (_run == null) NewCareer(_seedArg ?? (ulong)(Godot.Time.GetUnixTimeFromSystem() * 1000) % 1_000_000_000UL, _speciesArg);
		// The policy is seeded from the run's start seed, so an autoplayed career is tied to the
		// run's seed.
		_policy = _autoplayArg != null ? TorsaTec.Career.CareerPolicies.Get(_autoplayArg, _run.Start.Seed) : null;
	}

	private void NewCareer(ulong seed, string species)
	{
		// When no species is given, the default is chosen from the pack by the seed.
		species ??= TorsaTec.Career.CareerHistory.DefaultSpecies(_pack, seed);
		var deck = CareerFiles.Deck(_pack, _content, _deckArg, species, _bondArg);
		// "rotate" picks a featured species by the seed. An explicit species is
		// used as-is but must be featured.
		var featured = _content.Lures.FeaturedList;
		// "rotate" indexes the featured list by seed modulo its length. For example, seed 7 with
		// three featured entries picks index 1. An empty list gives no lure.
		string lure = _lureArg switch { null => null, "none" => null, "rotate" => featured.Length == 0 ? null : featured[(int)(seed % (ulong)featured.Length)].Species, _ => _lureArg };
		// A species named with --lure that has no featured entry is dropped with a warning instead
		// of failing the career.
		if (lure != null && _content.Lures.FeaturedFor(lure) == null) { Godot.GD.PushWarning($"--lure: '{lure}' isn't a featured Pokemon; no Lure this career."); lure = null; }
		// The start carries the deck, the items and the fan count, and notices are posted onto it
		// before the run begins.
		_run = TorsaTec.Career.CareerRun.Begin(_content, _pack, TorsaTec.Career.CareerNotices.Post(new TorsaTec.Career.CareerStart(species, seed, Deck: deck, Items: _itemsArg) { Fans = _fansArg }, _content, _pack, null, lure, _rumorArg));
		_reports.Clear(); _answers.Clear();
		// The save is written at once, before any turn is played.
		CareerFiles.WriteSave(_slot, _run.Save()); // the menu's gate: a career now exists to lead with
		Godot.GD.Print($"New career: {_run.Species.Name}, seed {seed}, {deck.Length} partners" + string.Concat(_run.Notices.Select(n => "; " + n.Text)));
	}

	private static Godot.VBoxContainer VBox(int separation)
	{
		// Layout containers ignore the mouse themselves, so clicks reach the controls they hold.
		var box = new Godot.VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", separation);
		return box;
	}

	private static Godot.HBoxContainer HBox(int separation)
	{
		var box = new Godot.HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", separation);
		return box;
	}

	private static Godot.Control Spacer()
		=> new Godot.Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };

	private static Godot.PanelContainer Window(int padX = 14, int padY = 10)
	{
		var panel = new Godot.PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
		// The panel's padding defaults to 14 across and 10 down.
		panel.AddThemeStyleboxOverride("panel", CareerTheme.Window(padX, padY, true));
		return panel;
	}

	private static Godot.Label Caption(string text)
		=> CareerTheme.Text(text, CareerTheme.Label, 15, CareerTheme.Muted);

	private void BuildUi()
	{
		CareerFindLook.KnowTms(_content, _pack);
		// Old children are queued for freeing and the card and stat lists are emptied, so BuildUi
		// can be called again to rebuild the screen from scratch with the current skin.
		foreach (var child in GetChildren()) child.QueueFree();
		_cards.Clear(); _stats.Clear(); _extraCards.Clear(); _end = null;
		Theme = CareerTheme.Build();
		KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(new CareerBackdrop());
		var margin = new Godot.MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
		margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		foreach (var side in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + side, 12);
		// The top margin is narrower on phones: 8 instead of 12.
		margin.AddThemeConstantOverride("margin_top", CareerTheme.OnPhone(12, 8));
		AddChild(margin);

		var root = VBox(10);
		margin.AddChild(root);
		root.AddChild(BuildTopBar());

		var body = HBox(12);
		body.SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill;
		root.AddChild(body);
		body.AddChild(BuildLeftColumn());
		body.AddChild(BuildRightColumn());

		// The five stat blocks, one row under the body.
		var statRow = HBox(10);
		root.AddChild(statRow);
		// Stat blocks are indexed 0 to 4, and StatWords treats index 4 as Skills.
		for (int i = 0; i < 5; i++)
		{
			var block = new CareerStatBlock { Stat = i, SizeFlagsHorizontal = SizeFlags.ExpandFill, Keywords = new KeywordContext(StatWords) };
			statRow.AddChild(block);
			_stats.Add(block);
		}
		// The effects layer is added last, so it draws above everything else and covers the full
		// screen.
		_fx = new Godot.Control { MouseFilter = MouseFilterEnum.Ignore };
		_fx.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_fx);
	}

	// The stat blocks' keywords: each reads its own stat's value and cap, and
	// the Skills block its ready chance too.
	private KeywordArgs StatWords(string id)
	{
		// Nothing is returned until all five stat blocks exist, because the ready chance reads
		// block 4.
		if (_stats.Count < 5) return null;
		string ready = $"{TorsaTec.Career.SkillTriggers.ReadyChance(_stats[4].Shown)}%";
		// "skills-ready" gives only the ready chance. Other ids are looked up in
		// CareerStatBlock.KeywordIds, and an unknown id returns null.
		if (id == "skills-ready") return new KeywordArgs().Set("ready", ready, Tone.Good);
		int stat = System.Array.IndexOf(CareerStatBlock.KeywordIds, id);
		if (stat < 0) return null;
		var args = new KeywordArgs()
			.Set("value", _stats[stat].Shown.ToString(), Tone.Plain)
			.Set("cap", _stats[stat].Cap.ToString(), Tone.Dim);
		// Every stat gets its shown value and its cap. Only Skills, at index 4, also gets the
		// ready chance.
		return stat == 4 ? args.Set("ready", ready, Tone.Good) : args;
	}

	private Godot.Control BuildTopBar()
	{
		var panel = Window(16, CareerTheme.OnPhone(6, 10));

		var inner = HBox(22);
		panel.AddChild(inner);

		var season = VBox(0);
		inner.AddChild(season);
		_year = CareerTheme.Text("", CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent));
		season.AddChild(_year);
		_month = CareerTheme.Text("", CareerTheme.Display, 30, null);
		season.AddChild(_month);

		inner.AddChild(Rule());

		var turn = VBox(0);
		inner.AddChild(turn);
		turn.AddChild(Caption(GameText.Get("career.main.turn")));
		var turnLine = HBox(2);
		turn.AddChild(turnLine);
		_turn = CareerTheme.Text("", CareerTheme.Data, 30, null);
		turnLine.AddChild(_turn);
		_turnOf = CareerTheme.Text("", CareerTheme.DataMedium, 18, CareerTheme.Muted);
		_turnOf.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkEnd;
		turnLine.AddChild(_turnOf);

		var left = VBox(0);
		inner.AddChild(left);
		left.AddChild(Caption(GameText.Get("career.main.turns-left")));
		_left = CareerTheme.Text("", CareerTheme.Data, 30, null);
		left.AddChild(_left);

		_camp = CareerTheme.Chip(GameText.Get("career.main.camp"), new Godot.Color("1fb5c9"), 16, Godot.Colors.White, 12, null);
		_camp.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
		inner.AddChild(_camp);
		// The chip text is built once, from the policy known at build time, and the chip is hidden
		// when there is no policy.
		_auto = CareerTheme.Chip("AUTO · " + (_policy?.Name ?? "").ToUpperInvariant(), CareerTheme.Accent, 15, CareerTheme.OnAccent, 10, null);
		_auto.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
		_auto.Visible = _policy != null;
		inner.AddChild(_auto);

		inner.AddChild(Spacer());

		// The panel's stylebox is cast to StyleBoxFlat so its margins and borders can be read.
		var skin = (Godot.StyleBoxFlat)panel.GetThemeStylebox("panel");
		// The calendar button receives the panel's top and bottom content margin minus the border
		// width, which lets it reach the panel's border.
		inner.AddChild(CareerCalendarLook.Button(OpenCalendar, out _calendarButton, skin.GetContentMargin(Godot.Side.Top) - skin.GetBorderWidth(Godot.Side.Top), skin.GetContentMargin(Godot.Side.Bottom) - skin.GetBorderWidth(Godot.Side.Bottom)));

		// What the career is for: the next goal's name and the turns away it is.
		// A click opens the goals.
		_goalBox = new Godot.PanelContainer
		{
			MouseFilter = MouseFilterEnum.Stop,
			SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter,
			MouseDefaultCursorShape = Godot.Control.CursorShape.PointingHand,
			TooltipText = GameText.Get("career.main.goals-tip"),
		};
		var goal = _goalBox;
		goal.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 14, 4, false, CareerTheme.Skin.Radius - 4));
		goal.GuiInput += e =>
		{
			// Only the left mouse button counts. The goals open when the button is released, and
			// both the press and the release are accepted so they go no further.
			if (e is not Godot.InputEventMouseButton click || click.ButtonIndex != Godot.MouseButton.Left) return;
			if (!click.Pressed) OpenGoals();
			goal.AcceptEvent();
		};
		inner.AddChild(goal);
		var row = HBox(16);
		goal.AddChild(row);
		var caption = VBox(0);
		caption.CustomMinimumSize = new Godot.Vector2(220, 0);
		row.AddChild(caption);
		_goalCaption = CareerTheme.Text(GameText.Get("career.main.goal-caption"), CareerTheme.Label, 14, CareerTheme.Readable(CareerTheme.Accent));
		caption.AddChild(_goalCaption);
		_goalName = CareerTheme.Text(GameText.Get("career.main.goal-none-yet"), CareerTheme.LabelSemi, 19, CareerTheme.Muted);
		caption.AddChild(_goalName);
		var turns = VBox(0);
		row.AddChild(turns);
		turns.AddChild(Caption(GameText.Get("career.main.goal-in")));
		// "—" stays until a goal is known.
		_goalTurns = CareerTheme.Text("—", CareerTheme.Data, 24, CareerTheme.Muted);
		turns.AddChild(_goalTurns);

		return panel;
	}

	/// <summary>
	/// A two-pixel vertical divider, darkened by 5% on light skins.
	/// </summary>
	private static Godot.Control Rule()
		=> new Godot.ColorRect
		{
			Color = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.05f) : CareerTheme.FrameMid,
			CustomMinimumSize = new Godot.Vector2(2, 0),
			MouseFilter = MouseFilterEnum.Ignore,
		};
}
