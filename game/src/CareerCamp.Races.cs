using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The camp between races: the turn's report plays out as pops and sparkle, races run from
/// here and their results come back here, and the career's end opens its own panel.
/// </summary>
public partial class CareerCamp : Control
{
	/// <summary>Runs the chosen race: the curtain drops, the turn is played and saved, then the
	/// race scene takes over.</summary>
	private void RunRace(CareerAction action)
	{
		_busy = true;
		// Processing and input stop so the bot and shortcuts cannot act while the race loads.
		SetProcess(false);
		SetProcessUnhandledInput(false);
		// The curtain names the race when the preview lists the action's race key; otherwise a
		// generic race-day title is used.
		string race = _preview?.Options.FirstOrDefault(o => o.Action.RaceKey == action.RaceKey)?.Race is { } preview ? CareerShown.Shown(preview.Race) : null;
		LoadingCurtain.Drop(this, race ?? GameText.Get("camp.hud.race-day")); // the camp falls behind the curtain while the race loads
		LoadingCurtain.Run(this, () => CareerRaceDay.Play(_run, action), day =>
		{
			// The report and save are written before the scene switches, so the race scene gets
			// the updated run.
			_reports.Add(day.Report);
			_ending = _run.IsOver;
			CareerFiles.WriteSave(_slot, _run.Save());
			bool shot = _shotDir is not null && _raceShots.Length > 0 && ShotWanted(day.Report.Turn);
			CareerLaunch.ToRace(this, new CareerSession
			{
				Run = _run,
				Reports = _reports,
				Policy = _policy,
				Slot = _slot,
				Day = day,
				Look = CareerTheme.Skin.Key,
				Speed = _raceSpeed,
				ShotDir = shot ? _shotDir : null,
				Shots = shot ? _raceShots : Array.Empty<double>(),
			});
		});
	}

	/// <summary>Shows the results sheet for a race day: closing it goes on with the turn,
	/// Retry runs the race back.</summary>
	private void ShowRaceResults(RaceDay day)
	{
		_resultsDay = day;
		_resultsShot = false;
		// Resetting here keeps the results shot and the bot's exit timed from when the sheet
		// appears.
		_clock = 0; // the bot's settle clock only starts once the sheet is in place
		var results = new CareerRaceResults { Day = day, Run = _run };
		results.Closed += () => AfterResults(day);
		results.Retried += () => RetryRace(day);
		_raceResults = results;
		AddChild(results);
		MissedWithRetry(results);
	}

	/// <summary>The results were read: a short beat (shorter for the bot), then on.</summary>
	private void ResultsSeen(RaceDay day)
	{
		_busy = true;
		GetTree().CreateTimer(_policy is null ? 0.45 : 0.2).Timeout += () => AfterResults(day);
	}

	private void AfterResults(RaceDay day)
	{
		_raceResults = null;
		_clock = 0;
		// An ended career shows its own panel, so the turn's pops are skipped.
		if (!_run.IsOver) Pops(day.Report);
		_busy = true;
		AfterTurn(day.Report, () => Settled());
	}

	/// <summary>The turn's pops over the stat readout: each stat's change (less any held jump,
	/// which shows on its own), energy, a mood shift, and any scouted skill hints. With
	/// <paramref name="fly"/>, gains fly in as orbs and the readout rolls up from its old values.</summary>
	private void Pops(TurnReport r, bool fly = false)
	{
		var change = LessJump(r.Change); // a held jump shows on its own, so it's left out here
		// The five stats are indexed 0 to 4 in StatBlock order, matching _stats and StatColors.
		for (int i = 0; i < 5; i++) if (change[i] != 0)
		{
			// Losses, and gains with no earlier values to roll from, pop as text instead of orbs.
			if (fly && change[i] > 0 && _statsBefore is not null)
			{
				// each orb flies into the row it raises while the readout rolls from her old value
				var at = _stats[i].GlobalPosition + _stats[i].Size / 2;
				// Orb count grows by one per three points and stays between 3 and 9, e.g. +12
				// sends 6 orbs; the per-row delay staggers them by 0.05 seconds.
				_orbs.Send(new Vector2(640, 612), at, CareerTheme.StatColors[i], Math.Clamp(2 + change[i] / 3, 3, 9), 0.05 * i, 0.5);
				_stats[i].Roll(_statsBefore[i], 0.45 + 0.05 * i, 0.35);
			}
			else Pop(_stats[i].GlobalPosition + new Vector2(_stats[i].Size.X / 2 - 20, -30), CareerTheme.Signed(change[i]), change[i] > 0 ? CareerTheme.StatColors[i] : CareerTheme.Bad);
		}
		if (r.EnergyChange != 0) Pop(_energyValue.GlobalPosition + new Vector2(-60, 0), CareerTheme.Signed(r.EnergyChange), r.EnergyChange > 0 ? CareerTheme.Good : CareerTheme.Warn);
		if (r.MoodAfter != r.MoodBefore) Pop(_racer.Position - new Vector2(30, _racer.Height + 40), GameText.Get(r.MoodAfter > r.MoodBefore ? "camp.event.chip.mood-up" : "camp.event.chip.mood-down"), CareerTheme.MoodColor(r.MoodAfter), CareerTheme.Label);
		// Hints stack downward 34 pixels apart; hints whose skill is missing from the pack are
		// skipped but keep their slot.
		for (int i = 0; i < r.VenueHints.Count; i++)
			if (_keeper is not null && _pack.Skills.TryGetValue(r.VenueHints[i], out var skill))
				// the scouted skill by name, in skill red
				Pop(_keeper.Position + new Vector2(30, 5 - _keeper.Height + 34 * i), GameText.Format("camp.hint-pop", new KeywordArgs().Set("skill", GameText.Name(skill).ToUpperInvariant(), Tone.Plain)), new Color("e8384f"), CareerTheme.Label);
	}

	/// <summary>A pop that rises, holds a beat, then fades. <paramref name="outline"/> replaces the
	/// theme's frame and keeps the color as given; <paramref name="spark"/> puts a sparkle mark in
	/// front of the text.</summary>
	private void Pop(Vector2 at, string text, Color color, Font font = null, Color? outline = null, SparkColor? spark = null)
	{
		// Without an outline of its own, the color is made readable on the theme first.
		var pop = CareerTheme.Text(text, font ?? CareerTheme.Data, 24, outline is not null ? color : CareerTheme.Readable(color));
		pop.AddThemeColorOverride("font_outline_color", outline ?? (CareerTheme.Skin.Light ? Colors.White : CareerTheme.FrameDark));
		pop.AddThemeConstantOverride("outline_size", 8);
		pop.Position = at;
		if (spark is { } s)
		{
			float size = Mathf.Round(CareerTheme.Size(24) * 0.9f);
			var mark = CareerSparkLook.Mark(s, size);
			mark.Position = new Vector2(-size - 4, (CareerTheme.Size(24) * 1.3f - size) / 2);
			mark.Size = new Vector2(size, size);
			pop.AddChild(mark);
		}
		_fx.AddChild(pop); // above the art
		var rise = pop.CreateTween();
		rise.TweenProperty(pop, "position", at + new Vector2(0, -18), 1.0).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		// The fade runs alongside the rise, starting at 0.6 seconds and ending with it at 1.0.
		rise.Parallel().TweenProperty(pop, "modulate:a", 0f, 0.4).SetDelay(0.6);
		rise.TweenCallback(Callable.From(pop.QueueFree));
	}

	/// <summary>A whole-screen sign: shows, holds a beat, then goes.</summary>
	private void Banner(string text, Color color)
	{
		var screen = CampLayout.ScreenIn(this);
		var sign = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(screen.Position.X, 300), Size = new Vector2(screen.Size.X, 80) };
		sign.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(color, 0.92f) });
		var label = CareerTheme.Text(text, CareerTheme.Display, 34, CareerTheme.TextOn(color));
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.VerticalAlignment = VerticalAlignment.Center;
		sign.AddChild(label);
		_fx.AddChild(sign);
		var show = sign.CreateTween();
		show.TweenInterval(BeatSeconds);
		show.TweenCallback(Callable.From(sign.QueueFree));
	}

	private void ShowEnd()
	{
		// Only one end panel is ever opened.
		if (_end is not null) return;
		GuideOn(GuideSwitch.Off); // the guide closes under the end panel
		var end = new CareerEndPanel { Run = _run };
		end.NewCareer += () => CareerLaunch.ToSetup(this, _slot);
		_fx.AddChild(end);
		_end = end;
		GuideEnd(end);
		if (_endHover is not null && _shotDir is not null)
		{
			// The demo hold stops _Process so the bot cannot act while the end hover is pointed
			// at, shot and then quit.
			_demoHold = true;
			string pick = _endHover;
			GetTree().CreateTimer(1d).Timeout += () => end.PointAtTeaches(pick);
			// Colons are replaced because they are not usable in file names on every platform.
			GetTree().CreateTimer(2.2d).Timeout += () => Shot("end-" + pick.Replace(':', '-'));
			GetTree().CreateTimer(2.6d).Timeout += () => GetTree().Quit();
		}
	}

	/// <summary>Camp keys: S shop, I sheet, B bag, U use the first ready item; once the career is
	/// over, H goes home and N starts a new career.</summary>
	public override void _UnhandledInput(InputEvent e)
	{
		// Camp keys are ignored while the results sheet, paddock or race picker is open.
		if (_raceResults is not null || _paddock is not null || _racePicker is not null) return;
		if (RowKey(e))
		{
			GetViewport().SetInputAsHandled();
			return;
		}
		if (e is not InputEventKey key || !key.Pressed || key.Echo) return;
		switch (key.Keycode)
		{
			case Key.H when _run.IsOver: MenuLaunch.ToHome(this, "home"); break;
			case Key.N when _run.IsOver: CareerLaunch.ToSetup(this, _slot); break;
			case Key.S: OpenShop(); break;
			case Key.I: OpenSheet(); break;
			case Key.B: OpenBag(null); break;
			// Using an item needs a running career and at least one ready item.
			case Key.U when !_run.IsOver && _run.BagReady > 0: UseFirst(); break;
		}
	}

	public override void _Process(double delta)
	{
		TalkWatch();
		if (_busy || _demoHold) return;
		_clock += delta;
		if (_raceResults is CareerRaceResults results)
		{
			bool shot = _shotDir is not null && _raceShots.Length > 0 && ShotWanted(_resultsDay.Report.Turn);
			// The suffix keeps a retried race's results shot from overwriting the first attempt's
			// file for the same turn.
			if (shot && !_resultsShot && _clock >= 1) { _resultsShot = true; Shot($"t{_resultsDay.Report.Turn:00}-results{(_resultsDay.Report.Retried is not null ? "-again" : "")}"); }
			// The bot lingers on the results at least 2.4 seconds, or two turn delays when those
			// are longer, so the sheet is seen before it moves on.
			if (_policy is not null && _clock >= Math.Max(2.4, _turnDelay * 2)
				&& (!shot || _resultsShot)) // the results shot is on file before the bot walks on
				BotLeavesResults(results);
			return;
		}
		if (_preview is not null && _policy is not null)
		{
			// Each bot errand returns early while it is underway, so the tour, item use, teaching
			// and shopping run in that order before a race pick is made.
			if (_pick is null && TourStopsHere()) return;
			if (_pick is null && BotUses(null)) return;
			if (_pick is null && BotTeaches(null)) return;
			if (_pick is null && BotShops()) return;
			// The pick is hovered at 45% of the turn delay and played at the full delay, so the
			// hover is visible for the rest of the beat.
			if (_pick is null && _clock >= _turnDelay * 0.45)
			{
				_pick = _policy.Choose(_run, _preview);
				Hover(_pick);
				_shotIn = 2;
			}
			else if (_pick is not null && _shotIn < 0 && _clock >= _turnDelay && !QuitHere())
			{
				Play(CareerPolicies.Ready(_run, _policy, _preview, _pick));
				return;
			}
		}
		else if (!_shotTaken && _shotIn < 0 && _clock >= 0.6) _shotIn = 1;
		// The shot countdown spans frames: a value of 2 set on the pick waits two processed
		// frames, so the hover has been drawn before the viewport is captured; -1 means no shot is
		// pending.
		if (_shotIn > 0 && --_shotIn == 0)
		{
			_shotIn = -1;
			_shotTaken = true;
			if (_shotDir is not null && (ShotWanted(_run.State.Turn) || QuitHere()))
				Shot(_run.IsOver ? "end" : $"t{_run.State.Turn:00}");
			// A screenshot-only run without a bot quits after its single shot, since nothing else
			// would advance the turn.
			if (QuitHere() || (_policy is null && _shotDir is not null)) GetTree().Quit();
		}
		// Without screenshots the quit turn still ends the run, but only after the turn delay and
		// once the bot has a pick or there is no preview.
		if (_shotDir is null && QuitHere() && (_pick is not null || _preview is null) && _clock >= _turnDelay)
			GetTree().Quit();
	}

	/// <summary>
	/// A quit turn of zero or less means no quit; an ended career also counts as reaching it.
	/// </summary>
	private bool QuitHere() => _quitAtTurn > 0 && (_run.State.Turn >= _quitAtTurn || _run.IsOver);

	/// <summary>
	/// A null turn list means every turn is wanted.
	/// </summary>
	private bool ShotWanted(int turn) => _shotDir is not null && (_shotTurns is null || _shotTurns.Contains(turn));

	private void Shot(string name)
	{
		if (_shotDir is null) return;
		string path = $"{_shotDir}/camp-{CareerTheme.Skin.Key}-{name}.png";
		GetViewport().GetTexture().GetImage().SavePng(path);
		GD.Print("Saved " + path);
		CareerMeasure.Still(this, path);
	}

	/// <summary>A lift that already went in and shows on its own: an event's jump, or a pending
	/// evolution's not yet shown.</summary>
	private StatBlock HeldJump => _eventJump ?? (_run.PendingEvolution is { } offer && offer.Turn != _evolutionShown ? offer.Jump : null);

	/// <summary>
	/// Returns the change unchanged when no jump is held.
	/// </summary>
	private StatBlock LessJump(StatBlock change)
	{
		var jump = HeldJump;
		if (jump is null) return change;
		// Subtracted per stat, e.g. a change of +12 with a held jump of +8 leaves +4 for the pop.
		return new StatBlock(change[0] - jump[0], change[1] - jump[1], change[2] - jump[2], change[3] - jump[3], change[4] - jump[4]);
	}

	/// <summary>Flies a jump's gains from the racer into the readout, rolling each row up from
	/// its value before the jump.</summary>
	private void RollJump(StatBlock jump)
	{
		if (jump is null) return;
		var from = _racer.Position + new Vector2(0, -_racer.Height / 2);
		for (int i = 0; i < 5; i++) if (jump[i] > 0)
		{
			var at = _stats[i].GlobalPosition + _stats[i].Size / 2;
			_orbs.Send(from, at, CareerTheme.StatColors[i], Math.Clamp(2 + jump[i] / 3, 3, 9), 0.05 * i, 0.5);
			// Each row rolls from its current value less the jump, e.g. a stat of 140 after a +20
			// jump rolls from 120.
			_stats[i].Roll(_run.State.Stats[i] - jump[i], 0.45 + 0.05 * i, 0.35);
		}
	}

	private bool ParseEventArg(string arg, Func<string> next)
	{
		switch (arg)
		{
			case "--demo-evolve":
				_demoEvolve = next();
				return true;
			case "--demo-shop":
				_demoShop = true;
				return true;
			case "--demo-cards":
				_demoCards = true;
				return true;
			case "--demo-card":
				// A missing or non-numeric value throws here rather than being ignored.
				_demoCardOnly = int.Parse(next(), CultureInfo.InvariantCulture);
				_demoCards = true;
				return true;
			case "--demo-coach-card":
				_demoCardOnly = int.Parse(next(), CultureInfo.InvariantCulture);
				_demoCards = true;
				_demoCardMark = "coach";
				return true;
			case "--demo-signature-card":
				_demoCards = true;
				// A signature card always shows card 0.
				_demoCardOnly = 0;
				_demoCardMark = "signature";
				return true;
			case "--demo-info":
				_demoInfo = true;
				return true;
			case "--demo-goal":
				_demoGoal = true;
				return true;
			case "--demo-paddock":
				_demoPaddock = int.Parse(next(), CultureInfo.InvariantCulture);
				return true;
			case "--demo-race-start":
				_demoPaddock = int.Parse(next(), CultureInfo.InvariantCulture);
				_demoQuick = true;
				return true;
			case "--demo-races":
				_demoRaces = int.Parse(next(), CultureInfo.InvariantCulture);
				return true;
			case "--demo-stages":
				_demoStages = next();
				return true;
			case "--demo-catching":
				_demoCatching = true;
				return true;
			case "--demo-use":
				_demoUse = true;
				return true;
			case "--demo-teach":
				_demoTeach = true;
				return true;
			case "--demo-bag":
				_demoBag = true;
				return true;
			case "--demo-partner-move":
				_demoPartnerMove = true;
				return true;
			case "--demo-talk":
				_demoTalk = int.Parse(next(), CultureInfo.InvariantCulture);
				return true;
			default:
				return false;
		}
	}

	/// <summary>The bot waits at least this long on a beat; null when no bot plays.</summary>
	private double? BotWait => _policy is not null ? Math.Max(1.2, BeatSeconds) : null;

	/// <summary>The shot name for an event: the turn's, with the event's place among that turn's
	/// events from the second on.</summary>
	private string EventShot(int turn, string key)
	{
		int index = Array.FindIndex(_run.State.Events.Where(r => r.Turn == turn).ToArray(), r => r.Key == key);
		// The first event of a turn, or one not found, shares the turn's plain name; later ones
		// get a number from 2 up.
		return index <= 0 ? $"t{turn:00}" : $"t{turn:00}-{index + 1}";
	}

	private Species SpeciesOrNull(string key)
	{
		if (key is null) return null;
		try
		{
			return _pack.GetSpecies(key);
		}
		catch (Exception)
		{
			return null;
		}
	}
}
