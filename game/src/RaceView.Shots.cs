/*
 * Directs the race camera and draw order. Each frame the director's current shot is chosen,
 * holding the shot already on screen briefly after a playback-speed change. The camera stand,
 * zoom, framing target and runner scale are then worked out for that shot. Scenery between the
 * camera and a duel or push is faded out and later faded back. `Frame` is the fit test that `Shot`
 * searches over. Shared fields such as `_playing`, `_hold`, `_onScreen`, `_clearing` and
 * `_cleared` carry state between calls. The rest handles input and camera-mode saving, plus
 * offline tools that write look moments, dressing plans and a facing log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Career;
using TorsaTec.Game.Art;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;
using static TorsaTec.Game.Hd2d.Hd2dCurve;

namespace TorsaTec.Game;

public partial class RaceView : Node2D
{
	/// <summary>
	/// Orders the racers by depth, nearest last: those passing go on top of everything, the rest
	/// just above the track.
	/// </summary>
	private void PlaceInDrawOrder()
	{
		// Racer indices sorted by ascending `Depth`, so later entries end up drawn above earlier
		// ones.
		var order = Enumerable.Range(0, _racers.Count).OrderBy(i => _racers[i].Depth).ToList();

		void Put(int i, int place)
		{
			// `MoveChild` is only called when the slot's index differs, so an unchanged order
			// costs no reordering.
			if (Slot(_racers[i]).GetIndex() != place)
				_world.MoveChild(Slot(_racers[i]), place);
		}

		// Passing racers fill the top of the child list from the end downward. Walking the order
		// backwards puts the largest `Depth` at the very top.
		var start = _world.GetChildCount();

		for (var o = order.Count - 1; o >= 0; o--)
		{
			if (_racers[order[o]].Passing)
				Put(order[o], --start);
		}

		// Non-passing racers go right after the track's slot, one index higher each, so ascending
		// `Depth` gives ascending draw order.
		var place = Slot(_track).GetIndex();

		foreach (var i in order)
		{
			if (!_racers[i].Passing)
				Put(i, ++place);
		}
	}

	/// <summary>
	/// The shot now, unless a held shot still applies.
	///
	/// The hold is remade when the playback speed changes.
	/// </summary>
	private (RaceDirector.Shot, RaceDirector) DirectorShot()
	{
		// A speed change since the last call rebuilds the director for the new speed before any
		// shot is picked.
		if (_playingSpeed != _speed)
		{
			var playing = _director.AtSpeed(_speed);
			var playingSpeed = _speed;

			_playing = playing;
			_playingSpeed = playingSpeed;

			var shot = _playing.At(_time).Item1;

			// Hold the on-screen shot only when the new shot differs and would end within 1.5 s of
			// real time: scene seconds divided by the speed, with the speed floored at 1. Ending 4
			// s later at 4x is 1 s real time, so it holds. At 2x it is 2 s, so it cuts.
			_hold = _onScreen != null && _onScreenIn != null && !RaceDirector.Same(shot, _onScreen) && (shot.End - _time) / Math.Max(1f, _speed) < 1.5
				? (_onScreen, _onScreenIn, _time, shot.End)
				: null;

			// Stores the current look with 0.5, or null when nothing is on screen yet.
			_settle = _onScreen == null ? null : (_look, 0.5);

			if (_printShots)
			{
				GD.Print($"speed {_speed:0.##}x at {_time:0.00}s"
					+ $"{(_hold is { } h ? $", holding {h.Item1.Kind} to {h.Item4:0.00}s" : "")}");
			}
		}

		// The hold applies only for times in [from, to); once outside, it is dropped and the live
		// director's shot is used.
		if (_hold is (var heldShot, var heldDirector, var from, var to) && _time >= from && _time < to)
			return (heldShot, heldDirector);

		_hold = null;

		return (_playing.At(_time).Item1, _playing);
	}

	/// <summary>
	/// Where the camera stands at this many metres: beside the track, higher and at its own lane
	/// on the bends that curve one way.
	/// </summary>
	private Vector3 StandAt(double metres)
	{
		// Ten stage units per metre, clamped to the track, so 50 m gives x = 500. Curvature is
		// sampled at x/24, here about 20.8; a negative value counts as banking.
		var x = Mathf.Clamp((float)metres * 10f, 0, _geometry.TotalX);
		var banks = SignedCurvature(x * (1f / 24)) < 0;

		var lane = (float)RaceDirector.StandLane(banks);
		var rise = (float)(RaceDirector.StandHeight + (banks ? 8.4 : 0));

		// Same projection as the racers: 24 units of screen y per lane and 10 per unit of height.
		return Hd2dStage.World(new Vector2(x, _geometry.MainY(x) + lane * 24f - rise * 10f), lane);
	}

	/// <summary>Which of the running racers the shot frames.</summary>
	private List<int> Subjects(RaceDirector.Shot shot, List<int> running, Frame f) =>
		RaceDirector.Framed(shot, running, f, _result.Course, Yours);

	/// <summary>How far the camera comes in around the pack, on top of the shot's own framing.</summary>
	private float ZoomOf(RaceDirector.Shot shot, List<int> pack, Vector2 view, Frame f) =>
		shot.Kind is RaceDirector.Kind.Duel or RaceDirector.Kind.Front ? 1f
		: Both(shot, pack, f) ? 1.3888888f
		: Shot(pack, view, RaceDirector.LookOf(shot).Widest) is var z && shot.Kind != RaceDirector.Kind.Bend ? z
		: Mathf.Min(0.8f, z);

	/// <summary>Whether this is the shot of runners passing each other on parallel paths.</summary>
	private bool Both(RaceDirector.Shot shot, List<int> pack, Frame f) =>
		shot.Kind is RaceDirector.Kind.Push or RaceDirector.Kind.Duel or RaceDirector.Kind.Chasers
		&& RaceDirector.BothPaths(pack, f)
		&& !pack.Any(i => f.Racers[i].OnAlt && !(_geometry.CutAt(Math.Clamp((int)f.Racers[i].Segment, 0, _result.Course.Segments.Length - 1)) < 0));

	/// <summary>How tall the runner is drawn, alone and in its pack.</summary>
	private (float Single, float Pack) Scale(RaceDirector.Shot shot, List<int> pack)
	{
		// The winner shot scales the runner to its celebration height over `WinnerTall`, clamped
		// to [0.5, `WinnerFurthest`]. The pack keeps scale 1.
		if (shot.Kind == RaceDirector.Kind.Winner)
			return (Mathf.Clamp(Celebration(pack[0]) / WinnerTall, 0.5f, WinnerFurthest), 1);

		// Duel uses the tallest body, push the leader's body, and other kinds `PushBody` itself,
		// which gives a ratio of 1. A body of 60 against a `PushBody` of 40 gives 1.5 before
		// clamping.
		var pushing = shot.Kind == RaceDirector.Kind.Duel ? pack.Max(Body) : shot.Kind == RaceDirector.Kind.Push ? Body(pack[0]) : PushBody;
		var single = Mathf.Clamp(pushing / PushBody, PushNearest, PushFurthest);

		// Only a duel scales the pack along with the single runner.
		return (single, shot.Kind == RaceDirector.Kind.Duel ? single : 1);
	}

	/// <summary>
	/// The lens widened by a factor on the tangent of its half-angle.
	/// </summary>
	private static float Widen(float lens, float tan) =>
		tan == 1 ? lens : 2 * Mathf.RadToDeg(Mathf.Atan(Mathf.Tan(Mathf.DegToRad(lens / 2)) * tan));

	/// <summary>
	/// Fades the pieces of furniture that stand between the camera and the pack for a duel or a
	/// push, and fades back those of the shot before.
	/// </summary>
	private void ClearFaces(RaceDirector.Shot shot, RaceDirector.Shot from, float ease, List<int> pack)
	{
		// Mean world position of the racers at their feet (height 0).
		Vector3 Middle(List<int> racers, double time) =>
			racers.Aggregate(Vector3.Zero, (sum, r) => sum + RacerWorldAt(r, time, 0f)) / racers.Count;

		if (_stage == null)
			return;

		// Once the shot moves on, the pieces it cleared become `_cleared` so they can fade back
		// during the transition.
		if (_clearing is { } clearing && (shot == null || !RaceDirector.Same(clearing.Item1, shot)))
		{
			_cleared = clearing;
			_clearing = null;
		}

		// A duel or push computes its clearing once, but recomputes every call while a transition
		// (`from`) is running, adding to the pieces already found.
		if (shot?.Kind is RaceDirector.Kind.Duel or RaceDirector.Kind.Push && (_clearing == null || from != null))
		{
			var faded = _clearing?.Item2 ?? new Dictionary<int, float>();
			var middle = Middle(pack, _time);
			var moments = new List<Hd2dStage.Moment>();

			// Samples the pack every `ClearStep` seconds from now up to the shot's end, always
			// including the end. Each sample holds the pack's offset from where it stands now and
			// each racer's feet-to-head segment.
			for (var t = _time; ; t = Math.Min(t + ClearStep, shot.End))
			{
				moments.Add(new Hd2dStage.Moment(Middle(pack, t) - middle, pack.Select(r => (RacerWorldAt(r, t, 0f), RacerWorldAt(r, t, Body(r)))).ToList()));

				if (t >= shot.End)
					break;
			}

			foreach (var piece in _stage.InTheWay(moments))
				faded.TryAdd(piece, from != null ? ease : 0);

			if (_printShots && _clearing == null && faded.Count > 0)
				GD.Print($"clear  {_time,6:0.00}s {shot.Kind,-8} {faded.Count} of the furniture's pieces");

			_clearing = (shot, faded);
		}

		var fades = new Dictionary<int, float>();

		// The previous shot's pieces fade back in as the ease rises (1 − ease).
		if (from != null && _cleared is { } cleared && RaceDirector.Same(cleared.Item1, from))
		{
			foreach (var piece in cleared.Item2.Keys)
				fades[piece] = 1 - ease;
		}

		if (_clearing is { } now)
		{
			// Each new piece fades across the rest of the ease after its start: start 0.4 at ease
			// 0.7 gives 0.3/0.6 = 0.5. Outside a transition it is fully faded. `Max` settles
			// pieces shared with the previous shot.
			foreach (var (piece, start) in now.Item2)
				fades[piece] = Math.Max(fades.GetValueOrDefault(piece), from != null && start < 1 ? Mathf.Clamp((ease - start) / (1 - start), 0, 1) : 1);
		}

		_stage.FadeFurniture(fades);
	}

	/// <summary>How tall the racer's body is drawn.</summary>
	private float Body(int r) => SpriteSet.For(_racers[r].Info).BodyHeight * 2;

	/// <summary>How tall the racer is drawn while it celebrates.</summary>
	private float Celebration(int r)
	{
		var set = SpriteSet.For(_racers[r].Info);
		// Picks by name from Pose, Hop, then Idle.
		var pose = set.First(new[] { "Pose", "Hop", "Idle" });

		// A hop pose measures from the frame's top extent down to the feet. Anything else uses the
		// body height. Both are floored at `WinnerSpan` body heights and doubled, as `Body` does.
		return Mathf.Max(pose != null && pose == set["Hop"] ? pose.FrameHeight / 2f + set.FeetBelowCentre - pose.Extent(0).Item1 : set.BodyHeight, WinnerSpan * set.BodyHeight) * 2;
	}

	/// <summary>
	/// The closest zoom between 1 and the widest at which the pack fits the view; the pack loses
	/// its last runner until it fits.
	/// </summary>
	private float Shot(List<int> pack, Vector2 view, float widest)
	{
		// Mutates `pack`: trailing runners are dropped until it fits at `widest` or one remains,
		// and the caller sees the shortened list.
		while (true)
		{
			if (Frame(pack, 1, view, out _))
				return 1;

			if (Frame(pack, widest, view, out _))
			{
				var fits = widest;
				var fails = 1f;

				// Ten halvings between `widest` (fits) and 1 (fails) narrow the gap to 1/1024 of
				// its size. The fitting end is returned.
				for (var i = 0; i < 10; i++)
				{
					var mid = (fits + fails) / 2;

					if (Frame(pack, mid, view, out _))
						fits = mid;
					else
						fails = mid;
				}

				return fits;
			}

			// A lone runner that doesn't fit even at `widest` falls back to zoom 1.
			if (pack.Count == 1)
				return 1;

			pack.RemoveAt(pack.Count - 1);
		}
	}

	/// <summary>Whether the pack fits the uncovered part of the view at this zoom, and where to aim.</summary>
	private bool Frame(List<int> pack, float zoom, Vector2 view, out Vector2 target)
	{
		// Screen areas covered by overlays: top and bottom y limits plus a left and right
		// rectangle. Without any, nothing is covered, with an empty rect at the origin and a
		// zero-size rect at the right edge.
		var (top, bottom, left, right) = Covered ?? (0f, view.Y, default(Rect2), new Rect2(view.X, view.Y, 0, 0));
		var half = view / 2;

		var furthest = pack.Max(i => Runner(i).Position.X);
		var nearest = pack.Min(i => Runner(i).Position.X);
		var track = pack.Average(i => Runner(i).Position.Y - Runner(i).Lane * 24f);

		var minY = float.NegativeInfinity;
		var maxY = float.PositiveInfinity;

		foreach (var i in pack)
		{
			var runner = Runner(i);

			// A screen point is half.Y + (world − camera y) × zoom. These bounds keep every
			// runner's sprite box 8 pixels inside the top and bottom limits.
			maxY = Math.Min(maxY, runner.Position.Y + runner.Bounds.Position.Y - (top + 8 - half.Y) / zoom);
			minY = Math.Max(minY, runner.Position.Y + runner.Bounds.End.Y - (bottom - 8 - half.Y) / zoom);
		}

		// Aims 38 units below the pack's mean track line, clamped into the allowed range.
		var y = Math.Max(minY, Math.Min(maxY, track + 48 - 10));

		var minX = float.NegativeInfinity;
		var maxX = float.PositiveInfinity;

		foreach (var i in pack)
		{
			var runner = Runner(i);
			var bounds = runner.Bounds;

			maxX = Math.Min(maxX, runner.Position.X + bounds.Position.X - (left.End.X + 8 - half.X) / zoom);

			var ground = runner.Position.Y - runner.Lane * 24f;
			var screenTop = half.Y + (ground + bounds.Position.Y - y) * zoom;
			// If the runner's column, from its top down past the lowest lane of all racers,
			// overlaps the right panel vertically, its right edge must stay left of the panel;
			// otherwise the screen edge is the limit.
			var edge = half.Y + (ground + (_racers.Count - 1) * 24f + bounds.End.Y - y) * zoom > right.Position.Y && screenTop < right.End.Y ? right.Position.X : view.X;

			minX = Math.Max(minX, runner.Position.X + bounds.End.X - (edge - 8 - half.X) / zoom);
		}

		// Centres the pack in the uncovered gap between the left and right panels rather than in
		// the full view.
		var x = (furthest + nearest) / 2 + (half.X - (left.End.X + right.Position.X) / 2) / zoom;

		target = new Vector2(Math.Max(minX, Math.Min(maxX, x)), y);

		// When a range is empty the target is still returned, with `minX` winning the clamp, but
		// the result is false.
		return minX <= maxX && minY <= maxY;
	}

	private static string SavedSkin() => GameSettings.Look;

	/// <summary>The camera mode saved in the settings, or the dynamic one.</summary>
	private static CameraMode SavedCamera()
	{
		var config = new ConfigFile();

		// A missing file or an unparsable value falls back to `Dynamic`.
		return config.Load(Settings) == Error.Ok && Enum.TryParse<CameraMode>(config.GetValue("view", "camera", "").AsString(), out var mode)
			? mode
			: CameraMode.Dynamic;
	}

	/// <summary>Moves to the next camera mode and saves it.</summary>
	public void CycleCamera()
	{
		// Steps through the first three `CameraMode` values by number, wrapping to 0.
		var mode = (CameraMode)(((int)Hd2dStage.Mode + 1) % 3);

		Hd2dStage.UseMode(mode);

		if (mode == CameraMode.Side)
			RacerNode.Turn = 0;

		var config = new ConfigFile();
		// Loading first keeps the file's other settings. A failed load just leaves an empty config
		// to save.
		config.Load(Settings);
		config.SetValue("view", "camera", mode.ToString());
		config.Save(Settings);

		// Snaps the camera and forgets the on-screen shot and hold so the next shot starts fresh;
		// `UpdateView(0)` redraws at once.
		_snapCamera = true;
		_onScreen = null;
		_hold = null;
		_hud.OnCameraChanged();
		UpdateView(0);
	}

	public void RebuildHud()
	{
		// `QueueFree` deletes the old HUD at the end of the frame; the new one is added and told
		// about the current race.
		_hud.QueueFree();
		_hud = new Hud(this);
		AddChild(_hud);
		_hud.OnNewRace(_result);
	}

	public override void _UnhandledInput(InputEvent e)
	{
		if (Attract)
			return;

		if (Controls.Pressed(e, "race-pause"))
		{
			// Under a shared clock the pause key is swallowed without pausing.
			if (SharedClock == null)
				TogglePause();

			return;
		}

		if (Controls.Pressed(e, "camera"))
		{
			CycleCamera();
			return;
		}

		if (e is not InputEventKey { Pressed: true, Echo: false } key)
			return;

		// Under a shared clock only F, follow, is allowed through.
		if (SharedClock != null && key.Keycode != Key.F)
			return;

		switch (key.Keycode)
		{
			case Key.Key1:
				SetSpeed(1);
				break;
			case Key.Key2:
				SetSpeed(2);
				break;
			case Key.Key3:
				SetSpeed(4);
				break;
			case Key.Key4:
				SetSpeed(8);
				break;
			case Key.F:
				// Toggles following your racer; if already following or you have none, it clears
				// to -1.
				_follow = _follow < 0 && Yours >= 0 ? Yours : -1;
				break;
			case Key.R:
				Restart();
				break;
			case Key.N when Handover == null:
				NewRace(null);
				break;
		}
	}

	/// <summary>
	/// Writes the moments of the race worth looking at - the start, each vista and stretch, the
	/// finish and the winner - one to a second, then quits.
	/// </summary>
	private async void WriteLookMoments(string path)
	{
		var tree = GetTree();
		// Waits one frame before reading the result and stage.
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);

		var r = _result;
		var segments = r.Course.Segments;
		var looks = (_stage?.Terrain as Hd2dTerrain)?.Theme.Looks;
		// Frames are read as 20 per second.
		var tps = 20.0;
		var winner = r.WinnerTime.ToDouble();
		var moments = new List<(string Kind, string Label, double Time)> { ("start", segments[0].Label, 3) };
		var metres = 0.0;

		for (var k = 0; k < segments.Length; k++)
		{
			var enter = TimeAt(metres, r, tps, winner);
			var leave = TimeAt(metres + segments[k].Length, r, tps, winner);
			metres += segments[k].Length;

			if (looks != null && looks[k].Vista)
				moments.Add(("vista", segments[k].Label, Math.Max(1, enter - 0.5)));

			// The stretch moment falls `GhostFadeIn` of the segment's time after entry, clamped to
			// 1.5–6 s. It comes no later than 0.5 s before leaving and never before entry. A 10–30
			// s segment where that share is 4 s gives 14.
			var at = Math.Min(enter + Math.Clamp(GhostFadeIn * (leave - enter), 1.5, 6), Math.Max(enter, leave - 0.5));

			// The last stretch is kept at least 6 s before the winner's time.
			if (k == segments.Length - 1)
				at = Math.Min(at, winner - 6);

			moments.Add(("stretch", segments[k].Label, Math.Max(at, 6)));
		}

		moments.Add(("finish", segments[^1].Label, winner - 1));
		moments.Add(("winner", segments[^1].Label, winner + 2));

		var taken = new HashSet<int>();
		var written = new List<object>();

		foreach (var moment in moments.OrderBy(m => m.Time))
		{
			var second = (int)Math.Floor(moment.Time);

			// Moments are sorted by time and each takes a distinct whole second, moving up when
			// one is taken. 12.3 and 12.8 become 12.5 and 13.5.
			while (!taken.Add(second))
				second++;

			written.Add(new
			{
				Number = written.Count + 1,
				moment.Kind,
				moment.Label,
				Time = second + 0.5,
				Metres = Math.Round(Math.Min(MetresAt(second + 0.5, r, tps, winner), r.Course.Length), 1),
			});
		}

		var json = JsonSerializer.Serialize(
			new { Course = r.Course.Key, Seed, Winner = Math.Round(winner, 2), Moments = written },
			new JsonSerializerOptions { WriteIndented = true });

		using (var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write))
			file?.StoreString(json + "\n");

		GD.Print($"look moments: {written.Count} written to {path}");
		tree.Quit(0);

		// When the leader first reaches a distance, and how far the leader is at a time, from the frames.
		static double TimeAt(double metres, RaceResult r, double tps, double winner)
		{
			// First frame where the leading racer's position reaches the distance, as seconds; the
			// winner's time if none does.
			for (var f = 0; f < r.Frames.Count; f++)
				if (r.Frames[f].Racers.Max(x => x.Pos.ToDouble()) >= metres) return f / tps;
			return winner;
		}
		// Time is capped at the winner's time and the frame index clamped into the recorded
		// frames.
		static double MetresAt(double time, RaceResult r, double tps, double winner) =>
			r.Frames[Math.Clamp((int)(Math.Min(time, winner) * tps), 0, r.Frames.Count - 1)].Racers.Max(x => x.Pos.ToDouble());
	}

	/// <summary>Writes the dressing plan of each chosen course, then quits.</summary>
	private async void WriteDressPlans(string outDir)
	{
		var tree = GetTree();

		// "all" takes every course in the content pack and "released" the shown courses. Anything
		// else is a comma list, with the current course first and duplicates removed.
		var courses = _dressCourses switch
		{
			"all" => GameContent.LoadPack(true).Courses.Select(c => c.Key).ToArray(),
			"released" => CourseInfo.Shown.Select(c => c.Key).ToArray(),
			_ => new[] { CourseKey }
				.Concat((_dressCourses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				.Distinct()
				.ToArray(),
		};

		DirAccess.MakeDirRecursiveAbsolute(outDir);

		var failed = 0;

		for (var i = 0; i < courses.Length; i++)
		{
			try
			{
				// The current course is already loaded; every other one is started with the same
				// `Seed`.
				if (courses[i] != CourseKey)
					StartRace(courses[i], Seed);

				// Two process frames pass before the stage's terrain is read.
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);

				var terrain = _stage?.Terrain as Hd2dTerrain ?? throw new InvalidOperationException("no HD-2D stage");

				using var file = Godot.FileAccess.Open(outDir + "/" + courses[i] + ".json", Godot.FileAccess.ModeFlags.Write)
					?? throw new InvalidOperationException($"can't write {outDir}/{courses[i]}.json: {Godot.FileAccess.GetOpenError()}");

				file.StoreString(ArtCourse.Plan(terrain) + "\n");
			}
			catch (Exception e)
			{
				// A failure is logged and counted, and the loop moves on; any failure makes the
				// exit code 1.
				failed++;
				GD.PushError($"dress plan: {courses[i]} failed: {e}");
			}
		}

		GD.Print($"dress plan: {courses.Length - failed} of {courses.Length} courses written to {outDir}");
		tree.Quit(failed > 0 ? 1 : 0);
	}

	/// <summary>Logs, for every racer on screen, which way it faces and which way it is drawn.</summary>
	private void CheckFacing(RaceDirector.Shot shot, Frame f, Vector2 view)
	{
		// Invariant culture with up to three decimals; non-finite values print as "nan".
		string F(float z) => float.IsFinite(z) ? z.ToString("0.###", CultureInfo.InvariantCulture) : "nan";

		if (_facingCheckPath == null || _stage == null)
			return;

		// The log is opened on first use with a header row. `AutoFlush` is off, so
		// `EndFacingCheck` flushes it.
		if (_facingCheck == null)
		{
			_facingCheck = new StreamWriter(_facingCheckPath) { AutoFlush = false };
			_facingCheck.WriteLine("t\tkind\tstand\tracer\taction\trow\tway\tflat\tsx\tsy\tlabel\tbend\tseg");
		}

		var eye = _stage.FilmCamera;
		var basis = eye.GlobalBasis;
		// The camera's right and forward axes, flattened onto the ground plane.
		var right = new Vector3(basis.X.X, 0, basis.X.Z).Normalized();
		var ahead = new Vector3(-basis.Z.X, 0, -basis.Z.Z).Normalized();

		for (var g = 0; g < _racers.Count; g++)
		{
			var racer = _racers[g];

			if (!racer.Visible || !Slot(racer).Visible)
				continue;

			var (way, lean) = racer.Way;
			var from = Hd2dStage.World(racer.Position, racer.Lane);
			// The facing point lies 8 units along `way`, with the lane shifted by `lean` × 8.
			var to = Hd2dStage.World(racer.Position + way * 8, racer.Lane + lean * 8);

			// Points behind the camera are skipped before unprojecting.
			if (eye.IsPositionBehind(from) || eye.IsPositionBehind(to))
				continue;

			var screen = eye.UnprojectPosition(from);

			if (screen.X < 0 || screen.X > view.X || screen.Y < 0 || screen.Y > view.Y)
				continue;

			var onScreen = eye.UnprojectPosition(to) - screen;

			if (onScreen.LengthSquared() > 1e-6f)
				onScreen = onScreen.Normalized();

			var step = to - from;
			// Angle of the facing step in the camera's ground frame: 0° points right, 90° points
			// away from the camera.
			var angle = Mathf.RadToDeg(Mathf.Atan2(step.Dot(ahead), step.Dot(right)));
			// Share of the step lying in the ground plane; 0 when the step is near zero.
			var flat = step.LengthSquared() > 1e-8f ? new Vector2(step.X, step.Z).Length() / step.Length() : 0;
			// If `SteerMost` were 45, an angle of 90 would give row 2 + 2 = 4. Rows wrap into 0–7.
			var row = Mathf.PosMod(2 + Mathf.RoundToInt(angle / SteerMost), 8);
			var state = f.Racers[g];
			var seg = Math.Clamp((int)state.Segment, 0, _result.Course.Segments.Length - 1);
			var segment = _result.Course.Segments[seg];

			_facingCheck.WriteLine(string.Join('\t', new[]
			{
				F((float)_time),
				shot?.Kind.ToString() ?? "-",
				Hd2dStage.Stand.HasValue ? F(Hd2dStage.StandShare) : "0",
				_result.Racers[g].Species.Name.Replace(' ', '_') + (state.OnAlt ? "*" : ""),
				state.Action.ToString(),
				racer.Facing.ToString(CultureInfo.InvariantCulture),
				row.ToString(CultureInfo.InvariantCulture),
				F(flat),
				F(onScreen.X),
				F(onScreen.Y),
				segment.Label?.Replace('\t', ' ') ?? "",
				segment.Bend.ToString(CultureInfo.InvariantCulture),
				seg.ToString(CultureInfo.InvariantCulture),
			}));
		}
	}

	private void EndFacingCheck() => _facingCheck?.Flush();
}
