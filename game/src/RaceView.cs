/*
 * Sets up and runs the race viewer scene in Godot. _Ready either hands off to the launcher, film
 * or title screen, or loads the content pack, builds the canvas layers, camera, HUD and effects
 * nodes, and then builds the race. The race is built all at once, or in awaited steps in the
 * browser, and Begin runs after the build. Begin decides whether the opening sequence plays, or
 * whether the view jumps to a shared live clock, a start time or a named moment. CheckCamera can
 * write one tab-separated row of camera diagnostics per call, and these rows stay buffered until
 * EndCameraCheck flushes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Game.Art;
using TorsaTec.Game.Film;
using TorsaTec.Game.Hd2d;
using Course = TorsaTec.Sim.Course;
using static TorsaTec.Game.Hd2d.Hd2dSight;

namespace TorsaTec.Game
{
	public partial class RaceView : Node2D
	{
		/// <summary>
		/// When this path is set, CheckCamera creates the writer on its first call and keeps
		/// appending rows to it.
		/// </summary>
		string _cameraCheckPath;
		StreamWriter _cameraCheck;
		/// <summary>
		/// Distance in racer Pos units: in CheckCamera, a runner more than this far behind the
		/// leader is left out of the floorTop measure.
		/// </summary>
		const double FieldBack = 80;
		ContentPack _pack;
		RaceResult _result;
		TrackGeometry _geometry;
		TrackRenderer _track;
		TrackFront _trackFront;
		const int FrontOver = 40;
		const int FrontUnder = 5;
		TrackTheme _theme;
		CanvasModulate _light;
		Backdrop _backdrop;
		Node2D _world;
		Camera2D _camera;
		Hud _hud;
		WeatherFx _weatherFx;
		ShaderMaterial _tiltMaterial;
		TerrainLayer _terrain;
		Ambience _ambience;
		WeatherTimeline _weather;
		double _time, _waited;
		bool _paused;
		int _eventCursor;
		bool _snapCamera;
		RaceDirector _director, _playing;
		float _playingSpeed;
		RaceDirector.Shot _onScreen;
		RaceDirector _onScreenIn;
		(RaceDirector.Shot, RaceDirector, double, double)? _hold;
		double _onScreenFor;
		RaceDirector.Look _look;
		(RaceDirector.Look, double)? _settle;
		bool _printShots;
		int _watchArg, _viewing;
		float _orbit;
		bool _frameStats;
		float? _orbitFrom;
		Vector2 _riderAt;
		(RaceDirector.Shot, Dictionary<int, float>)? _clearing, _cleared;
		const float MinZoom = 0.45f;
		const float PackLow = 0.7f;
		const double RunIn = 100;
		const double FinishLinger = 2;
		const float FaceUp = 0.72f;
		const float FaceAt = 0.4f;
		const float PushBody = 60f;
		const float PushNearest = 0.75f;
		const float PushFurthest = 1.3f;
		const float WinnerSpan = 1.6f;
		const float WinnerAt = 0.5f;
		const float WinnerTall = 100f;
		const float WinnerNearest = 0.5f;
		const float WinnerFurthest = 2.2f;
		const float SwitchbackNearness = 0.6f;
		float? _yawOffSwitchback;
		const float BothNear = 0.72f;
		const float SwimDrop = 0.35f;
		const float SwimAt = 0.62f;
		const float SkyAt = 0.72f;
		const float MoonLens = 52f;
		const float AimIn = 0.12f;
		const float SweepClosest = 0.8f;
		const float SweepAside = 0.15f;
		const double Settle = 0.5;
		public bool LatePacing, Moves, SkillTriggers, HeldItems, ReactiveAbilities;
		public bool Corners, Struggles, FieldObstacles, Signatures, RacePlans;
		public SignatureKinds SignatureKinds;
		Sim.SignatureKinds? _kindsArg;
		public bool Terrains, ItemAbilities, Pressure, CornerSkills, FieldMoves, ObstacleRegrowth, ItemClause, AbilityMoments;
		public bool Skills;
		public bool Racecraft, NoRacecraft, NoDefending, NoPlanSwitching, NoTemperament, NoBoxEscape, NoSignatures,
			NoEvenStats, NoAptitudeGrid, NoAbilitySplits, NoBumpEffects, NoStyleHold, NoOffStyleCost, NoHairpins,
			NoBankedBends, NoDownhillBends, NoSBendLine, RaceReading, NoRaceReading, FieldRelative, Defending, PlanSwitching, Savvy;
		int? _rivalSavvy;
		public bool Temperament, BoxEscape, EvenStats, AptitudeGrid, AbilitySplits, BumpEffects, StyleHold, OffStyleCost, Hairpins;
		public bool BankedBends, DownhillBends, SBendLine;
		string _followNature;
		string _shotDir, _skin;
		string _open, _followName, _playerName;
		string[] _field;
		double _from;
		Dictionary<string, string> _wear;
		HashSet<string> _shinies;
		Hd2dStage _stage;
		CanvasLayer _postFx;
		RacerNode _ghost;
		RaceResult _ghostRace;
		double _ghostFrom;
		const double GhostFadeIn = 0.4;
		public RaceHandover Handover;
		public bool? Opening;
		bool? _openingArg;
		LiveClock _liveClock;
		const double LateForStart = 2;
		RaceDirector.Shot _startShot;
		RaceDirector.Shot _spotlight;
		public bool Attract;
		public Action<bool> OwnResults;
		RaceResult _ranAhead;
		const double ClearStep = 0.25;
		const string Settings = "user://settings.cfg";
		string _dressPlanOut, _dressCourses, _lookMomentsOut;
		string _facingCheckPath;
		StreamWriter _facingCheck;
		ulong _statFrameAt, _statTickFrom, _statDrawFrom;
		double _statFrames, _statFrameMs, _statWorstMs, _statProcessMs, _statRenderMs;
		bool _statHooked;
		bool _hidesHooked;
		public const float LeanMost = 18f;
		public const float SteerMost = 45f;
		const float LeanSpeed = 12f;
		const float LeanSettle = 0.25f;
		const float RowHold = 5f;
		const int TowardMost = 1;
		const float StandSteer = 0.35f;
		const float BankLean = 0.8f;
		const float DownhillLean = 0.7f;
		public string HourLook;
		public Weather? WeatherLook;
		public bool Quiet;
		public bool Cutaways;
		string _momentArg;
		ColorRect _visionRect;
		string _bakeOut, _bakeCourses;
		float _bakeQuantise;
		bool _sceneryInputs;

		/// <summary>
		/// Records one diagnostics row for the current 3D film camera, and does nothing unless a
		/// check path was given and a stage exists. Screen coordinates are shares of the view size,
		/// so a point the camera can see lies between 0 and 1 on each axis; top and bottom are
		/// pixel rows that get divided by view.Y the same way.
		/// </summary>
		private void CheckCamera(RaceDirector.Shot shot, IReadOnlyList<int> pack,
			IReadOnlyList<int> running, Frame f, IReadOnlyList<Vector3> packAt, Vector3 leader, Vector2 view, float top, float bottom)
		{
			if (_cameraCheckPath == null || _stage == null) return;
			if (_cameraCheck == null)
			{
				// AutoFlush is off, so rows build up in the buffer until EndCameraCheck or the
				// writer's own buffer flushes them.
				_cameraCheck = new StreamWriter(_cameraCheckPath) { AutoFlush = false };
				_cameraCheck.WriteLine("t\tkind\tstart\tcut\tx\ty\tz\tfx\tfy\tfz\tfov\tover\tahead\tsx\tsy\tlx\tly\tin\tn\thid\tstand\tlabel\tbend\td\twho\tfield\topen\tcx\tcz\tstands\tinstand\tunseen");
			}

			var eye = _stage.FilmCamera;
			var at = eye.GlobalPosition;
			var fwd = -eye.GlobalBasis.Z.Normalized();
			float ground = TopAt(at);
			float ahead = float.NegativeInfinity;
			// Takes the highest ground at six sample points, 0.5 to 3 units ahead along the view
			// direction, so the "ahead" column shows the clearance over the closest rise in front
			// of the lens.
			for (float d = 0.5f; d <= 3f; d += 0.5f) ahead = Mathf.Max(ahead, TopAt(at + fwd * d));
			// Writes with the invariant culture so the decimal separator never clashes with the
			// column format; NaN and infinities come out as "nan".
			string F(float n) => float.IsFinite(n) ? n.ToString("0.#####", CultureInfo.InvariantCulture) : "nan";
			float TopAt(Vector3 p) { var u = Hd2dCurve.Unwarp(p); return _stage.Ground(u.X, u.Z); }
			(float, float) Screen(Vector3 p) => eye.IsPositionBehind(p) ? (float.NaN, float.NaN) : (eye.UnprojectPosition(p).X / view.X, eye.UnprojectPosition(p).Y / view.Y);
			bool Clear(Vector3 from, Vector3 to) => !_stage.ThroughGrandstand(from, to);
			var (sx, sy) = packAt.Count > 0 ? Screen(packAt[0]) : (float.NaN, float.NaN);
			var (lx, ly) = Screen(leader);
			int inside = 0, hidden = 0;
			foreach (var w in packAt)
			{
				var (px, py) = Screen(w);
				// Counts a pack point as inside only if it is within the full width and between
				// the top and bottom rows, both given as shares of the view height.
				if (px >= 0 && px <= 1 && py >= top / view.Y && py <= bottom / view.Y) inside++;
				if (!Clear(at, w)) hidden++;
			}
			float floorTop = float.NaN;
			double leadKm = f.Racers[running[0]].Pos.ToDouble();
			foreach (int r in running)
			{
				if (leadKm - f.Racers[r].Pos.ToDouble() > FieldBack) continue;
				var foot = Runner(r).Position;
				var (px, py) = Screen(Hd2dStage.World(foot, Runner(r).Lane) + Vector3.Up);
				// floorTop starts as NaN, and any comparison with NaN is false, so the first
				// on-screen runner always sets it. After that it keeps the smallest screen y,
				// which is the highest foot point on screen.
				if (px >= 0 && px <= 1 && !(py >= floorTop)) floorTop = py;
			}
			var unwarped = Hd2dCurve.Unwarp(at);
			int standInside = packAt.Count(w => _stage.ThroughGrandstand(w, w));
			var through = _stage.ThroughGrandstand(at, at);
			int front = pack.Count(i => _racers[i].Visible);
			// Flags a cut when the stage's cut count has changed since the last row; the count is
			// then stored for the next comparison.
			bool cut = Hd2dStage.Cuts != _checkCuts;
			_checkCuts = Hd2dStage.Cuts;
			float runner = Mathf.Clamp(_racers[0].Position.X, 0, _geometry.TotalX - 1);
			if (packAt.Count > 0)
			{
				// Multiplying the unwarped x by 24 turns it back into course x. For example, an
				// unwarped X of 2.5 gives 60, which is clamped to the track length before the
				// segment lookup.
				float coursex = Hd2dCurve.Unwarp(packAt[0]).X / (1f / 24f);
				runner = Mathf.Clamp(coursex, 0, _geometry.TotalX - 1);
			}
			var here = _result.Course.Segments[_geometry.SegmentAt(runner)];
			_cameraCheck.WriteLine(string.Join('\t', F((float)_time), shot?.Kind.ToString() ?? "-", F((float)(shot?.Start ?? -1)),
				cut ? "1" : "0", F(at.X), F(at.Y), F(at.Z), F(fwd.X), F(fwd.Y), F(fwd.Z), F(eye.Fov),
				F(at.Y - ground), F(at.Y - ahead), F(sx), F(sy), F(lx), F(ly), inside.ToString(CultureInfo.InvariantCulture), packAt.Count.ToString(CultureInfo.InvariantCulture),
				hidden.ToString(CultureInfo.InvariantCulture), Hd2dStage.Stand.HasValue ? F(Hd2dStage.StandShare) : "0",
				here.Label?.Replace('\t', ' ') ?? "", here.Bend.ToString(CultureInfo.InvariantCulture), F(packAt.Count > 0 ? at.DistanceTo(packAt[0]) : float.NaN),
				string.Join(',', pack.Select(r => r == running[0] ? "@" : Runner(r).Visible ? r.ToString(CultureInfo.InvariantCulture) : $"({r})")), F(floorTop), F(top / view.Y),
				F(unwarped.X), F(unwarped.Z), standInside.ToString(CultureInfo.InvariantCulture), through ? "1" : "0", front.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Flushes the buffered camera rows; the writer itself stays open.
		/// </summary>
		private void EndCameraCheck()
		{
			_cameraCheck?.Flush();
		}

		public RaceStart Start { get; private set; }
		/// <summary>
		/// A missing Start counts as not holding, so races without an opening sequence never hold.
		/// </summary>
		public bool Holding => Start is { Done: false };

		public System.Func<double> SharedClock { get; private set; }

		public RaceDirector.Shot StartShot
		{
			get => _startShot;
			set
			{
				// Setting the same shot again returns early, so the spotlight is not worked out a
				// second time.
				if (value == _startShot) return;
				_startShot = value;
				// By default the spotlight is the shot itself. Only a Push shot with a loaded
				// result gets a spotlight chosen to show the subject's face.
				_spotlight = value;
				if (value is { Kind: RaceDirector.Kind.Push } && _result != null)
				{
					// Frames are indexed at 20 per second of race time and the index is clamped to
					// the result, so at _time 1.5 frame 30 is used.
					var frame = _result.Frames[Math.Clamp((int)(_time * 20), 0, _result.Frames.Count - 1)];
					_spotlight = RaceDirector.Spotlight(value, frame, Enumerable.Range(0, _racers.Count)
						.Select(r => Body(r) / 50d).ToArray());
					// A null spotlight means no look leaves the face visible, so the follow
					// framing is kept.
					if (_printShots) Godot.GD.Print("spotlight " + _result.Racers[value.Subjects[0]].Species.Name + ": " +
						(_spotlight is { } side ? $"yaw {RaceDirector.LookOf(side).Yaw:0}, pitch {RaceDirector.LookOf(side).Pitch:0}"
							: "its face covered from every look, the follow framing"));
				}
			}
		}

		public override void _Ready()
		{
			string[] args = OS.GetCmdlineUserArgs();
			if (GetTree().CurrentScene == this && Launcher.Asked)
			{
				// Turns processing off and defers the scene change so it runs after _Ready has
				// returned, not during it.
				ProcessMode = ProcessModeEnum.Disabled;
				GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Launcher.tscn");
				return;
			}
			// Run as the main scene without viewer arguments, the view plays the film at launch
			// when one is due and there are no user args, and opens the title otherwise.
			if (GetTree().CurrentScene == this && !MenuScreen.ViewerCommandLine(args))
			{
				ProcessMode = ProcessModeEnum.Disabled;
				if (args.Length == 0 && FilmLaunch.DueAtLaunch)
				{
					FilmLaunch.AtLaunch(GetTree());
					return;
				}
				MenuLaunch.OpenTitle(GetTree());
				return;
			}
			_pack = GameContent.LoadPack(false);
			Hd2dStage.UseMode(SavedCamera());
			ParseArgs();
			HookHides();
			// The first pack load passes false; if that pack lacks the requested course, the pack
			// is loaded again with true.
			if (!_pack.Courses.Any(c => c.Key == (Handover?.Setup.CourseKey ?? CourseKey)))
				_pack = GameContent.LoadPack(true);

			// The 2D backdrop, its camera and the tilt shader are only used when the HD-2D stage
			// is off.
			var backLayer = new CanvasLayer { Layer = -10, Visible = !_hd2d };
			AddChild(backLayer);
			_backdrop = new Backdrop();
			backLayer.AddChild(_backdrop);
			_world = new Node2D();
			AddChild(_world);
			if (PixelCanvas.On) AddChild(new PixelSheet());
			_light = new CanvasModulate();
			AddChild(_light);
			_camera = new Camera2D { Zoom = new Vector2(1, 1), PositionSmoothingEnabled = false, Enabled = !_hd2d };
			_world.AddChild(_camera);
			_weatherFx = new WeatherFx();
			var weatherLayer = new CanvasLayer { Layer = 5 };
			AddChild(weatherLayer);
			weatherLayer.AddChild(_weatherFx);
			// The UI skin comes from the handover look first, then the skin argument, then the
			// saved setting.
			UiTheme.Use(UiSkins.Get(Handover?.Look ?? _skin ?? SavedSkin()));
			if (_tilt > 0 && !_hd2d)
			{
				var tiltLayer = new CanvasLayer { Layer = 1 };
				AddChild(tiltLayer);
				_tiltMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/tilt.gdshader") };
				_tiltMaterial.SetShaderParameter("strength", _tilt);
				var tiltRect = new ColorRect { Material = _tiltMaterial, MouseFilter = Control.MouseFilterEnum.Ignore };
				tiltRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
				tiltLayer.AddChild(tiltRect);
			}
			_hud = new Hud(this) { Visible = !Attract };
			AddChild(_hud);
			if (!Quiet) AddChild(new AudioDirector(this));
			if (!Quiet && !Attract) AddChild(new Announcer(this));
			AddChild(new SpeedFx(this));
			AddChild(Cutaway = new SignatureCutaway(this));

			if (GameSettings.InBrowser)
			{
				// In the browser the race is built in awaited steps, with Begin passed as the
				// continuation. The early return means none of the bake, dress-plan, look-moment
				// or scenery-input outputs below run there.
				StartRaceInSteps(Handover?.Setup.CourseKey ?? CourseKey, Handover?.Setup.Seed ?? Seed, Begin);
				return;
			}
			StartRace(Handover?.Setup.CourseKey ?? CourseKey, Handover?.Setup.Seed ?? Seed);
			Begin();
			// Each output mode returns once it has written, so at most one of them runs, in the
			// order shown.
			if (_bakeOut != null)
			{
				BakeScenery(_bakeOut);
				return;
			}
			if (_dressPlanOut != null)
			{
				WriteDressPlans(_dressPlanOut);
				return;
			}
			if (_lookMomentsOut != null)
			{
				WriteLookMoments(_lookMomentsOut);
				return;
			}
			if (_sceneryInputs)
				GetTree().Quit(SceneryInputsHold() ? 0 : 1);
		}

		public bool Building { get; private set; }
		public event Action Built;

		/// <summary>
		/// async void, so callers get no task back; they learn the outcome through Building and the
		/// Built event. Processing stays off while the build runs.
		/// </summary>
		async void StartRaceInSteps(string courseKey, ulong seed, Action then)
		{
			if (_hd2d) ArtCourse.Use();
			var course = _pack.Courses.FirstOrDefault(c => c.Key == courseKey);
			if (course != null)
				BakedScenery.Want(course, Handover?.Setup.EffectiveRules.Corners ?? true);
			Building = true;
			ProcessMode = ProcessModeEnum.Disabled;
			var clock = Stopwatch.StartNew();
			try
			{
				// If the steps report false, the method returns at once: Building stays true,
				// processing stays off and Built is not raised.
				if (!await BuildSteps.Run(this, Boot(seed, courseKey, true))) return;
				GD.Print($"{courseKey}: race built in {clock.Elapsed.TotalSeconds:0.0} s");
			}
			catch (Exception e)
			{
				// A build that throws still lifts the loading curtain and raises Built, so
				// anything waiting on Built is not left hanging; Building stays true and
				// processing stays off.
				GD.PushError($"The race failed to build: {e}");
				LoadingCurtain.Lift();
				Built?.Invoke();
				return;
			}
			ProcessMode = ProcessModeEnum.Inherit;
			Building = false;
			then();
			Built?.Invoke();
		}

		void Begin()
		{
			// Any start offset, named moment, quit time, shot output or movie recording counts as
			// a jump, and a jump skips the opening unless it is asked for outright.
			bool jumped = _from > 0 || _momentArg != null || _quitAt > 0 || _shotDir != null
				|| OS.GetCmdlineArgs().Contains("--write-movie");
			double now = double.NegativeInfinity;
			var clock = Handover?.Clock;
			if (clock != null)
			{
				SharedClock = clock;
				_liveClock = new LiveClock(_result);
				SignatureCutaway.SharedClock = true;
				now = clock();
			}
			// With no shared clock, now is negative infinity, so only the flags decide. With a
			// clock, the opening plays only if the start is more than LateForStart seconds away:
			// at -5 s it plays, while at -1 s the view jumps to the live position instead.
			if (!Attract && (_openingArg ?? Opening ?? !jumped) && now < -LateForStart)
			{
				Start = new RaceStart { View = this, SharedClock = SharedClock };
				AddChild(Start);
			}
			if (SharedClock != null && now >= -LateForStart)
				JumpTo(_liveClock.At(now), _follow);
			if (_open != null) _hud.Open(_open);
			if (_from > 0)
			{
				// The start time is capped at the race duration, and UpdateView(0) redraws at that
				// time without moving the clock on.
				_time = Math.Min(_from, Duration);
				UpdateView(0);
			}
			if (_momentArg != null)
				Seek(MomentAt(_follow, _momentArg).GetValueOrDefault());
			AddVision();
		}
	}
}
