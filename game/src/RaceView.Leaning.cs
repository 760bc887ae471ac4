/*
 * Covers the look of the race view: a colour-vision overlay, parts left out of the 3D world,
 * per-second frame statistics, per-racer turning and lean, seeking to race moments, look options
 * parsed from arguments, seed search and a scenery bake. LeanRacers takes two racer frames and a
 * blend; CornerOf, BankedOf and DownhillOf each scale by StrideOf, and the eased results shear
 * each racer's slot. The frame-timing callbacks share the _stat fields with FrameStats, and every
 * hook attached here is detached in _ExitTree.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using TorsaTec.Design.Skins;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RaceView : Node2D
{
	public string Vision
	{
		get => _vision;
		// Any name that SkinVision.Matrix gives null for is stored as "normal"; the overlay is
		// then refreshed.
		set { _vision = SkinVision.Matrix(value) == null ? "normal" : value; ShowVision(); }
	}

	/// <summary>
	/// Linear, case-sensitive exact match against _hides.
	/// </summary>
	private bool Hides(string part) => Array.IndexOf(_hides, part) >= 0;

	public bool HidesPart(string part) => Hides(part);

	private void HookHides()
	{
		// With nothing hidden no handler is attached and _hidesHooked stays false, so _ExitTree
		// has nothing to detach.
		if (_hides.Length == 0) return;
		_hidesHooked = true;
		// NodeAdded only reports nodes added after this point, so nodes already in the tree are
		// not affected.
		GetTree().NodeAdded += LeaveOut;
	}

	private void LeaveOut(Node node)
	{
		if (node is DirectionalLight3D night && Hides("shadows")) night.ShadowEnabled = false;
		// Trailing digits are trimmed, so a node named "Tree12" matches an entry "Tree"; an entry
		// may also be a class name. A layer mask of 0 matches no camera's cull mask, so the
		// instance is not drawn.
		if (node is VisualInstance3D mesh && (Hides(node.Name.ToString().TrimEnd("0123456789".ToCharArray())) || Hides(mesh.GetClass())))
			mesh.Layers = 0;
	}

	private void HookFrameStats()
	{
		// FrameStats calls this on every call, so the flag stops the handlers being subscribed
		// more than once.
		if (_statHooked) return;
		_statHooked = true;
		GetTree().ProcessFrame += StatTick;
		RenderingServer.FramePreDraw += StatPreDraw;
		RenderingServer.FramePostDraw += StatPostDraw;
	}

	public override void _ExitTree()
	{
		// RenderingServer's frame events are static and would keep calling into this node after it
		// leaves the tree, so they are detached here.
		if (_hidesHooked) { _hidesHooked = false; GetTree().NodeAdded -= LeaveOut; }
		if (!_statHooked) return;
		_statHooked = false;
		GetTree().ProcessFrame -= StatTick;
		RenderingServer.FramePreDraw -= StatPreDraw;
		RenderingServer.FramePostDraw -= StatPostDraw;
	}

	/// <summary>
	/// StatTick stamps the start of process; StatPreDraw adds the time from then to the draw start
	/// as process time, and StatPostDraw adds draw time. A tick at 1,000,000 µs and pre-draw at
	/// 1,004,000 µs add 4.0 ms of process.
	/// </summary>
	private void StatTick() => _statTickFrom = Godot.Time.GetTicksUsec();

	private void StatPreDraw()
	{
		_statDrawFrom = Godot.Time.GetTicksUsec();
		// Zero means no process frame has been stamped yet, so no interval exists.
		if (_statTickFrom > 0) _statProcessMs += (_statDrawFrom - _statTickFrom) / 1000d;
	}

	private void StatPostDraw()
	{
		if (_statDrawFrom > 0) _statRenderMs += (Godot.Time.GetTicksUsec() - _statDrawFrom) / 1000d;
	}

	/// <summary>Prints triangle and draw counts once per race second, with the frame timings gathered since.</summary>
	private void FrameStats()
	{
		HookFrameStats();
		var now = Godot.Time.GetTicksUsec();
		// The first call only records a timestamp; the intervals start with the second.
		if (_statFrameAt > 0)
		{
			var ms = (now - _statFrameAt) / 1000d;
			_statFrames++;
			_statFrameMs += ms;
			_statWorstMs = Math.Max(_statWorstMs, ms);
		}
		_statFrameAt = now;
		// Prints only when the whole second of _time changes: 3.2 to 3.9 prints nothing, 4.0
		// prints. A seek backwards also changes it.
		if ((int)_time == _statAt) return;
		_statAt = (int)_time;
		var viewport = GetViewport();
		var worldDraws = viewport.GetRenderInfo(Viewport.RenderInfoType.Visible, Viewport.RenderInfo.DrawCallsInFrame);
		var canvasDraws = viewport.GetRenderInfo(Viewport.RenderInfoType.Canvas, Viewport.RenderInfo.DrawCallsInFrame);
		var offscreen = 0;
		// Searches every descendant, owned or not, and counts SubViewports that still update and
		// are larger than 1×1.
		foreach (var node in GetTree().Root.FindChildren("*", "SubViewport", true, false))
			if (node is SubViewport canvas && canvas.RenderTargetUpdateMode != SubViewport.UpdateMode.Disabled && canvas.Size.X > 1 && canvas.Size.Y > 1)
				offscreen++;
		// Averages divide the callback totals by the frames counted here; the tail is empty when
		// no interval was measured.
		var last = _statFrames < 1 ? "" : $" | last second: {_statFrames:0} frames, {_statFrameMs / _statFrames:0.0} ms avg, {_statWorstMs:0.0} ms worst,"
			+ $" process {_statProcessMs / _statFrames:0.0} ms, render {_statRenderMs / _statFrames:0.0} ms";
		GD.Print($"frame {_time:0}s: {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame)} triangles, {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame)} draws "
			+ $"(world {worldDraws}, 2D {canvasDraws}), {offscreen} canvases drawn off screen{last}");
		// Resets the totals so the next line covers only the following second.
		_statFrames = _statFrameMs = _statWorstMs = _statProcessMs = _statRenderMs = 0;
	}

	private float CornerOf(int i, RacerFrame a, RacerFrame b, float blend)
	{
		var stride = StrideOf(i, a, b, blend);
		if (stride == 0f) return 0f;
		// Curvature of 1/45 or more maps to full ±1. Curvature 1/90 at half LeanSpeed gives 0.5 ×
		// 0.5² = 0.125 of stride, because pace is squared.
		var curve = Mathf.Clamp(Hd2dCurve.SignedCurvature(_racers[i].Position.X * (1f / 24f)) / (1f / 45f), -1f, 1f);
		var pace = Mathf.Min(1f, Mathf.Lerp((float)a.Speed.ToDouble(), (float)b.Speed.ToDouble(), blend) / LeanSpeed);
		return stride * curve * pace * pace;
	}

	private float BankedOf(int i, RacerFrame a, RacerFrame b, float blend)
	{
		var bank = Hd2dCurve.BankAt(_racers[i].Position.X * (1f / 24f));
		if (bank == 0f) return 0f;
		var stride = StrideOf(i, a, b, blend);
		var pace = Mathf.Min(1f, Mathf.Lerp((float)a.Speed.ToDouble(), (float)b.Speed.ToDouble(), blend) / LeanSpeed);
		// Bank is a slope; atan turns it into an angle. A bank of 0.5 is about 26.6°, so 21.3° at
		// full stride and pace. Pace is not squared here.
		return 0.8f * Mathf.RadToDeg(Mathf.Atan(bank)) * stride * pace;
	}

	/// <summary>How much of a lean the racer's current action carries, fading as the body leaves the ground.</summary>
	private float StrideOf(int i, RacerFrame a, RacerFrame b, float blend)
	{
		// Takes the action of the nearer frame rather than blending actions.
		var frame = blend < 0.5f ? a : b;
		var reach = frame.Action switch
		{
			RacerAction.Run or RacerAction.Burst => 1f,
			RacerAction.Climb => SwitchbackNearness,
			_ => 0f,
		};
		if (reach == 0f) return 0f;
		var lift = -_racers[i].Body.Position.Y;
		// Lift is the height above the slot, as Godot's 2D y grows downward; up to 4 keeps full
		// reach, which fades to zero at 4 + LeanSpeed.
		return reach * Mathf.Clamp(1f - (lift - 4f) / LeanSpeed, 0f, 1f);
	}

	private float DownhillOf(int i, RacerFrame a, RacerFrame b, float blend)
	{
		var frame = blend < 0.5f ? a : b;
		// Alternate-route frames, out-of-range segments and segments that are not downhill add no
		// forward lean.
		if (frame.OnAlt || frame.Segment < 0 || frame.Segment >= _geometry!.Course.Segments.Length || !_geometry.Course.Segments[frame.Segment].Downhill)
			return 0f;
		var stride = StrideOf(i, a, b, blend);
		if (stride == 0f) return 0f;
		var racer = _racers[i];
		var at = racer.Position;
		// Height change over the next 16 units along the main line; both ends are clamped to
		// TotalX, so it is zero past the end.
		var rise = _geometry.MainY(Mathf.Min(at.X + 16f, _geometry.TotalX)) - _geometry.MainY(Mathf.Min(at.X, _geometry.TotalX));
		// Projecting both points measures the slope as it appears on screen, not in course space.
		var run = _stage!.Project(at + new Vector2(16f, rise), racer.Lane) - _stage.Project(at, racer.Lane);
		if (Mathf.Abs(run.X) < 0.001f) return 0f;
		// Screen slope is clamped to ±0.5, so this stays within ±0.35 of stride; the sign of run.X
		// flips it when the projection runs leftward.
		return 0.7f * stride * Mathf.Clamp(run.Y / Mathf.Abs(run.X), -0.5f, 0.5f) * Mathf.Sign(run.X);
	}

	private static int ShiftAt(float heading)
	{
		var shift = -Mathf.RoundToInt(Mathf.Wrap(heading, -180f, 180f) / SteerMost);
		// -4 and 4 are the same direction, so both come out as 4.
		return shift == -4 ? 4 : shift;
	}

	/// <summary>
	/// Keeps the held shift while heading + 45 × held stays within ±25°: with held 1, -60° gives
	/// -15° and is kept, -75° gives -30° and recomputes.
	/// </summary>
	private static int ShiftHeld(float heading, int held) =>
		Mathf.Abs(Mathf.Wrap(heading + 45 * held, -180f, 180f)) <= 25f ? held : ShiftAt(heading);

	/// <summary>
	/// Maps any turn into -3..4, e.g. 5 → -3 and 7 → -1.
	/// </summary>
	private static int Round(int turn) => Mathf.PosMod(turn + 3, 8) - 3;

	/// <summary>Turns each racer's card toward its heading and shears it by corner, bank and slope lean.</summary>
	private void LeanRacers(Frame fa, Frame fb, float blend)
	{
		if (_stage is null) return;
		if (_lean.Length != _racers.Count)
			(_lean, _forward, _shift, _back, _leanAt) = (new float[_racers.Count], new float[_racers.Count], new int[_racers.Count], new bool[_racers.Count], double.NaN);
		var since = _time - _leanAt;
		// Snaps on the first call, after time runs backwards, or after a gap over 0.5 s; otherwise
		// eases, with since equal to LeanSettle giving about 0.63.
		var snap = double.IsNaN(since) || since < 0 || since > 0.5;
		var settle = snap ? 1f : 1f - Mathf.Exp(-(float)since / LeanSettle);
		_leanAt = _time;
		var stand = Hd2dStage.Stand;
		var stageYaw = Hd2dStage.Yaw;
		var cameraHeading = Hd2dCurve.Heading(_camera!.Position.X * (1f / 24f));
		for (var r = 0; r < _racers.Count; r++)
		{
			var racer = _racers[r];
			var corner = CornerOf(r, fa.Racers[r], fb.Racers[r], blend);
			var heading = Hd2dCurve.Heading(racer.Position.X * (1f / 24f));
			float steer, facing;
			// With a stand, facing is taken against the film camera's 3D position; otherwise
			// against the camera's course heading and the stage yaw.
			if (stand.HasValue)
			{
				var toEye = _stage.FilmCamera.GlobalPosition - Hd2dStage.World(racer.Position, racer.Lane);
				facing = Mathf.RadToDeg(Mathf.AngleDifference(heading, Mathf.Atan2(toEye.X, toEye.Z)));
				steer = _steerMost * 0.35f * corner - facing;
			}
			else
			{
				var turned = Mathf.RadToDeg(Mathf.AngleDifference(cameraHeading, heading));
				steer = turned + _steerMost * corner;
				facing = Mathf.Wrap(stageYaw - turned, -180f, 180f);
			}
			_shift[r] = snap ? ShiftAt(steer) : ShiftHeld(steer, _shift[r]);
			// A ±2.5° band around 90° stops the back view flickering: 87.5° to stay back, 92.5° to
			// turn back.
			_back[r] = Mathf.Abs(facing) > 90f + (snap ? 0f : _back[r] ? -2.5f : 2.5f);
			racer.Back = _back[r];
			var face = Mathf.PosMod(2 - ((stand.HasValue ? 0 : RacerNode.Turn) + _shift[r]), 8);
			// Back views keep faces 0 and 4–7 and front views 0–4: back 2 becomes 6, front 6
			// becomes 2.
			if (_back[r] ? face >= 1 && face <= 3 : face >= 5) face = 8 - face;
			// Face 4 is kept only within 22.5° of facing -90°; otherwise it steps to 5 or 3.
			if (face == 4 && Mathf.Abs(facing + 90f) > 22.5f) face = _back[r] ? 5 : 3;
			var rest = 2 - Math.Max(RacerNode.Turn, 1);
			if (face == 0 && !stand.HasValue && rest > 0) face = _back[r] ? 8 - rest : rest;
			// Stored in the -3..4 range that Round produces.
			racer.OwnTurn = Round(2 - face);
			// Lean and slope ease toward their targets by settle, or jump there on a snap.
			_lean[r] = Mathf.Lerp(_lean[r], _leanMost * corner + BankedOf(r, fa.Racers[r], fb.Racers[r], blend), settle);
			_forward[r] = Mathf.Lerp(_forward[r], DownhillOf(r, fa.Racers[r], fb.Racers[r], blend), settle);
			var slot = Slot(racer);
			var side = stand.HasValue || _back[r] ? Toward(facing) : Toward(stageYaw);
			// Skips the shear when both leans are negligible or the slot is hidden.
			if (!(Mathf.Abs(_lean[r]) < 0.05f && Mathf.Abs(_forward[r]) < 0.001f) && slot.Visible)
			{
				var was = slot.Transform;
				var foot = was * racer.Position;
				var shear = Mathf.Tan(Mathf.DegToRad(_lean[r] * side)) + _forward[r];
				// Maps a point p to (p.x + shear × (foot.Y − p.y), p.y), so the foot row stays
				// put: with shear 0.1 a point 30 units above the foot moves 3 units.
				slot.Transform = new Transform2D(new Vector2(1f, 0f), new Vector2(-shear, 1f), new Vector2(shear * foot.Y, 0f)) * was;
			}
		}

		// Yaw 0 and 90 give 1, 180 gives -1, 150 gives 0, 30 gives 1.
		static float Toward(float yaw)
		{
			var sin = Mathf.Sin(Mathf.DegToRad(yaw));
			return Mathf.Clamp(sin + (1f - Mathf.Abs(sin)) * Mathf.Sign(Mathf.Cos(Mathf.DegToRad(yaw))), -1f, 1f);
		}
	}

	public string? Following
	{
		get => _followName;
		set
		{
			_followName = value;
			if (_result != null)
				_follow = value == null ? -1 : Array.FindIndex(_result.Racers, r => r.Species.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>Where a moment of <paramref name="racer"/>'s is worth starting from, or null when it has none.</summary>
	public double? MomentAt(int racer, string moment)
	{
		// Each moment starts a little before its event; the answer is clamped into 0..Duration.
		if (racer < 0 || racer >= _racers.Count) return null;
		var node = _racers[racer];
		double? at;
		switch (moment)
		{
			case "gates":
				at = Math.Max(0, SpeedFx.GateBreak - 1.5);
				break;
			case "signature":
				at = node.Signatures.Count > 0 ? node.Signatures.Min(s => s.Item1) - 1 : null;
				break;
			case "spurt":
				at = node.Spurts.Count > 0 ? node.Spurts.Min(s => s.Item1) - 1 : null;
				break;
			case "overtake":
				var passes = SkinMoments.Passes(_result!, SpeedFx.GateBreak, 1.5, 4);
				// The passes array may be shorter than the racer count, so the index is checked.
				at = racer < passes.Length && passes[racer].Count > 0 ? passes[racer].Min() - 1.5 : null;
				break;
			case "win":
				at = null;
				if (_result!.Placings[0] == racer)
				{
					var finish = _result.FinishTimes[racer].ToDouble();
					// Only the winner has this moment, and only if it finished within Duration.
					if (finish < Duration) at = finish - 3;
				}
				break;
			default:
				at = null;
				break;
		}
		return at.HasValue ? Math.Clamp(at.Value, 0, Duration) : null;
	}

	public void Seek(double time)
	{
		_time = Math.Clamp(time, 0, Duration);
		// Twenty ticks per second: 2.37 s gives tick 47, and events at or before it count as
		// already passed.
		var tick = (int)(_time * 20);
		_eventCursor = 0;
		while (_eventCursor < _result!.Events.Count && _result.Events[_eventCursor].Tick <= tick) _eventCursor++;
		_snapCamera = true;
		UpdateView(0);
	}

	private void AddVision()
	{
		// Layer 120 keeps the overlay above lower canvas layers; Ignore lets clicks pass through.
		var window = new CanvasLayer { Layer = 120 };
		AddChild(window);
		_visionRect = new Godot.ColorRect
		{
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/colour_vision.gdshader") },
		};
		_visionRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		window.AddChild(_visionRect);
		ShowVision();
	}

	private void ShowVision()
	{
		if (_visionRect is null) return;
		var matrix = SkinVision.Matrix(_vision);
		_visionRect.Visible = matrix != null;
		if (matrix == null) return;
		var shader = (ShaderMaterial)_visionRect.Material!;
		for (var row = 0; row < 3; row++)
			shader.SetShaderParameter("row" + row, new Vector3((float)matrix[row * 3], (float)matrix[row * 3 + 1], (float)matrix[row * 3 + 2]));
	}

	/// <summary>
	/// Returns true when the argument is consumed; valued options also advance i past their value,
	/// and one with no value left is not consumed.
	/// </summary>
	private bool ParseLook(string[] args, ref int i)
	{
		if (args[i] == "--show-cutaways") { Cutaways = true; return true; }
		if (i + 1 >= args.Length) return false;
		switch (args[i])
		{
			case "--hour":
				if (!Hours.Contains(args[i + 1])) throw new ArgumentException($"--hour is one of {string.Join(", ", Hours)}");
				HourLook = args[i + 1]; break;
			case "--weather-look":
				WeatherLook = Enum.Parse<Weather>(args[i + 1], ignoreCase: true); break;
			case "--vision":
				if (!SkinVision.Kinds.Contains(args[i + 1])) throw new ArgumentException($"--vision is one of {string.Join(", ", SkinVision.Kinds)}");
				_vision = args[i + 1]; break;
			case "--moment":
				if (!Moments.Contains(args[i + 1])) throw new ArgumentException($"--moment is one of {string.Join(", ", Moments)}");
				_momentArg = args[i + 1]; break;
			default: return false;
		}
		i++;
		return true;
	}

	/// <summary>
	/// Rebuilds the stage for the current course and seed and returns to the same instant, so a changed look
	/// shows the same moment of the same race.
	/// </summary>
	public void Relook()
	{
		// Captured first, so the instant can be restored after the race restarts.
		var time = Time;
		StartRace(CourseKey!, Seed);
		Seek(time);
	}

	/// <summary>The first of the next <paramref name="tries"/> seeds whose race <paramref name="ok"/> accepts.</summary>
	public ulong? FindSeed(Func<RaceResult, bool> ok, int tries = 30)
	{
		// Tries Seed+1 through Seed+tries, running a full simulation for each.
		for (var seed = Seed + 1; seed <= Seed + (ulong)tries; seed++)
			if (ok(RaceSimulator.Run(_pack!, BuildSetup(CourseKey!, seed)))) return seed;
		return null;
	}

	private WeatherTimeline WeatherShown() =>
		WeatherLook is { } weather ? WeatherTimeline.Steady(weather) : new WeatherTimeline(_result!);

	/// <summary>Bakes the HD-2D scenery of each chosen course into <paramref name="outDir"/>, then quits.</summary>
	private async void BakeScenery(string outDir)
	{
		var tree = GetTree();
		if (!SceneryInputsHold()) { tree.Quit(1); return; }
		var courses = _bakeCourses switch
		{
			"all" => GameContent.LoadPack(true).Courses.Select(c => c.Key).ToArray(),
			"released" => CourseInfo.Shown.Select(c => c.Key).ToArray(),
			_ => new[] { CourseKey! }.Concat((_bakeCourses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Distinct().ToArray(),
		};
		var failed = 0;
		for (var i = 0; i < courses.Length; i++)
		{
			try
			{
				// The course already loaded is not restarted.
				if (courses[i] != CourseKey) StartRace(courses[i], Seed);
				// Gives the rebuilt stage two process frames before its terrain is read.
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				if (_stage?.Terrain is not Hd2dTerrain terrain) throw new InvalidOperationException("no HD-2D stage (the bake needs --hd2d's world)");
				BakedScenery.Save(terrain, outDir, _bakeQuantise);
			}
			catch (Exception e)
			{
				// A failed course is counted and the rest still bake; any failure makes the exit
				// code 1.
				failed++;
				GD.PushError($"scenery bake: {courses[i]} failed: {e}");
			}
		}
		GD.Print($"scenery bake: {courses.Length - failed} of {courses.Length} courses baked into {outDir}");
		tree.Quit(failed > 0 ? 1 : 0);
	}

	private static bool SceneryInputsHold()
	{
		var problems = SceneryInputs.Problems();
		// Null means no problems were found.
		if (problems == null) return true;
		GD.PushError("scenery inputs: game/SceneryInputs.targets misses what the scenery's code reaches (list it, or say in it why it never reaches the baked geometry), so no pack is baked; each one follows");
		GD.Print(problems);
		return false;
	}
}
