using Godot;
using System;
using System.Collections.Generic;
using TorsaTec.Design;
using TorsaTec.Game.Hd2d;
using TorsaTec.Sim;
using TorsaTec.Career;
using SegmentKind = TorsaTec.Sim.SegmentKind;
using System.Linq;

namespace TorsaTec.Game
{
	/// Speed effects on top of the race view. A post shader around the followed racer draws the
	/// streaks, burst, fringe, shake and vignette. An overlay draws the speed lines, the impact stars
	/// at contact, the pass flashes and the skill overheads. The race closes with the photo finish,
	/// the flashes and the confetti. Reduced runs it all more quietly.
	public partial class SpeedFx : Node
	{
		/// How much motion and flashing the player likes. Off leaves the race untouched; Reduced keeps it
		/// all but quieter. Defaults to Full on desktop, Reduced on web and mobile.
		public enum Effects { Full, Reduced, Off }
		private const string SettingsPath = "user://settings.cfg";
		public static Func<Vector2, float, Vector2> Project;
		public static int ScreenPixel = 2;
		public static float Wet, Snow;

		public const float KickSeconds = 0.7f;
		public const float ShakeSeconds = 0.35f;
		public const float ImpactSeconds = 0.2f;
		public const float StarSeconds = 0.16f;
		public const float PassSeconds = 0.4f;

		private readonly RaceView _view;
		private RaceResult _result;
		/// --no-speed-fx or NO_SPEED_FX=1 turns the effects off entirely.
		private static readonly bool ForcedOff = OS.GetCmdlineUserArgs().Contains("--no-speed-fx") || OS.GetEnvironment("NO_SPEED_FX") == "1";
		private ShaderMaterial _material;
		private SpeedLines _lines;
		private CanvasLayer _post;
		private CanvasLayer _over;
		/// The drawings redone in lower resolution, shown back chunky. A shader can't snap a canvas item's
		/// own pixels, so the line drawings go through here once PixelCanvas is on.
		private SubViewport _pixelView;
		private Sprite2D _pixelShow;
		private SpeedLines _pixelLines;
		private static float _cruise = 14, _top = 18;
		/// Where the skill overheads were laid this frame; stale once a frame goes by without them.
		private static ulong _skillNamesFrame;
		private static readonly List<Rect2> _skillNames = new();
		public static IReadOnlyList<Rect2> SkillNames => Engine.GetProcessFrames() - _skillNamesFrame <= 1 ? _skillNames : Array.Empty<Rect2>();

		private double _finish = -1;
		private double _draftRange = 6;
		private int _winner;
		private Vector2 _heading = Vector2.Right, _from;
		private bool _wasHeadOn;
		private readonly List<(double at, int racer)> _kicks = new(), _hits = new(), _leads = new();

		public static double GateBreak = -1;
		public const double CloseFinish = 0.5;
		public const double PhotoFinish = 0.15;
		/// The finish's slow-down, from FinishPace: the running slows from SlowFrom, and FreezeAt is where
		/// it holds still. All -1 when there's none.
		public static double SlowFrom = -1, SlowTo = -1, FreezeAt = -1;
		private const double FreezeSeconds = 1.3;
		/// How long the held picture takes to give way.
		private const double PhotoFade = 0.15;
		private static FinishPace _pace = FinishPace.None;
		private static double _held;

		public static Effects Level {
			get {
				if (ForcedOff) return Effects.Off;
				// The level is resolved once and cached; SetLevel replaces the cache so later
				// reads skip the file and the arguments.
				if (_level is { } l) return l;
				string[] args = OS.GetCmdlineUserArgs();
				int i = Array.IndexOf(args, "--effects");
				if (i >= 0 && i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out Effects requested))
					return (_level = requested).Value;
				var cfg = new ConfigFile();
				// A missing file or key yields "", which fails to parse and falls through to the
				// platform default below.
				string saved = cfg.Load(SettingsPath) == Error.Ok ? (string)cfg.GetValue("view", "effects", "") : "";
				if (!Enum.TryParse(saved, out Effects mine)) mine = OS.HasFeature("web") || OS.HasFeature("mobile") ? Effects.Reduced : Effects.Full;
				return (_level = mine).Value;
			}
		}
		private static Effects? _level;

		public static void SetLevel(Effects level)
		{
			_level = level;
			var cfg = new ConfigFile();
			// Loads first so the other keys in the file survive the save; a missing file just
			// starts an empty config.
			cfg.Load(SettingsPath);
			cfg.SetValue("view", "effects", level.ToString());
			cfg.Save(SettingsPath);
		}

		public static bool Enabled => Level != Effects.Off;
		public static bool Reduced => Level == Effects.Reduced;
		public static bool Available => !ForcedOff;
		/// <summary>
		/// Drive mixes how far past half cruise the racer is with PaceOf. With cruise 14 and top
		/// 18, a speed of 14 gives 0.55 * 1 + 0.45 * (14 - 12.88) / (18 - 12.88), about 0.65.
		/// </summary>
		public static float DriveOf(float speed) => 0.55f * Mathf.Clamp((speed - 0.5f * _cruise) / (0.5f * _cruise), 0, 1) + 0.45f * PaceOf(speed);
		/// <summary>
		/// Zero up to 92% of cruise, one at top speed. Learn keeps top at least cruise + 1, so the
		/// divisor stays positive.
		/// </summary>
		public static float PaceOf(float speed) => Mathf.Clamp((speed - _cruise * 0.92f) / (_top - _cruise * 0.92f), 0, 1);
		/// <summary>
		/// Past 67.5 degrees of stage yaw the camera counts as looking along the track, and the
		/// lines radiate from a point instead of streaming sideways.
		/// </summary>
		public static bool HeadOn => Hd2dStage.Yaw > 67.5f;

		/// How fast the running reads at time t: the finish's own easing out, and a held beat at FreezeAt,
		/// counted in real seconds rather than by freezing the replay tick.
		public static double Rate(double t, double delta, float speed)
		{
			// With no finish pace, or at playback faster than 2x, the replay always runs at full
			// rate and never holds.
			if (SlowFrom < 0 || speed > 2) return 1;
			// Scrubbing to more than half a second before the freeze resets the held time so the
			// beat plays again on the way back.
			if (t < FreezeAt - 0.5) _held = 0; // scrubbed back before the freeze
			// The hold only triggers within 0.2 s after FreezeAt, so a jump well past it does not
			// freeze the picture.
			if (FreezeAt >= 0 && t >= FreezeAt && t < FreezeAt + 0.2 && _held < FreezeSeconds)
			{
				// Counted in real delta rather than replay time; returning 0 stops the replay
				// clock while this keeps climbing to FreezeSeconds.
				_held += delta;
				return 0;
			}
			return _pace.Rate(t);
		}

		public SpeedFx(RaceView view) { _view = view; }
		public SpeedFx() { _view = null; }

		public override void _Ready()
		{
			// With the effects forced off no layers are built, and _Process returns early, so the
			// null fields are never touched.
			if (ForcedOff) return;
			_post = new CanvasLayer { Layer = 4 };
			AddChild(_post);
			// Copies the rendered viewport so the post shader on the rect below can sample the
			// race picture.
			var backBuffer = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport };
			_post.AddChild(backBuffer);
			_material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/speed_fx.gdshader") };
			var rect = new ColorRect { Material = _material, MouseFilter = Control.MouseFilterEnum.Ignore };
			rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			_post.AddChild(rect);
			// The overlay, above the post canvas
			_over = new CanvasLayer { Layer = 6 }; AddChild(_over);
			_lines = new SpeedLines();
			if (PixelCanvas.On)
			{
				// Sized for the smallest pixel (2), so any ScreenPixel from 2 to 6 fits inside it;
				// _Process shows only the used region.
				_pixelView = new SubViewport
				{
					Size = MostCells(GetViewport().GetVisibleRect().Size),
					TransparentBg = true,
					Disable3D = true,
					RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
					CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest,
				};
				_over.AddChild(_pixelView);
				_pixelLines = new SpeedLines { Draws = SpeedLines.Part.Pixels };
				_pixelView.AddChild(_pixelLines);
				_pixelShow = new Sprite2D
				{
					Texture = _pixelView.GetTexture(), Centered = false,
					TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
					Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/pixel_fx.gdshader") },
				};
				_over.AddChild(_pixelShow);
			}
			_lines.Draws = PixelCanvas.On ? SpeedLines.Part.Smooth : SpeedLines.Part.All;
			_over.AddChild(_lines);
		}

		/// <summary>
		/// Rebuilds everything derived from a race result. It is called whenever the view's result
		/// changes, so every list is cleared first.
		/// </summary>
		private void Learn(RaceResult r)
		{
			_result = r;
			var speeds = new List<float>();
			foreach (var f in r.Frames)
				foreach (var rf in f.Racers)
					if (rf.Action is RacerAction.Run or RacerAction.Burst)
						speeds.Add((float)rf.Speed.ToDouble());
			// Sorted so the median and the 99.5th percentile can be read by index; only running
			// and final-stretch speeds count.
			speeds.Sort();
			if (speeds.Count > 0)
			{
				_cruise = speeds[speeds.Count / 2];
				// (int)(Count * 0.995) is always below Count, so the index stays in range; the +1
				// keeps PaceOf from dividing by zero.
				_top = Math.Max(_cruise + 1, speeds[(int)(speeds.Count * 0.995)]);
			}
			_kicks.Clear(); _hits.Clear();
			for (int i = 0; i < _view.Racers.Count; i++)
			{
				var racer = _view.Racers[i];
				foreach (var (at, _) in racer.Spurts) _kicks.Add((at, i));
				foreach (var (at, _) in racer.Hits) _hits.Add((at, i));
			}
			// Replay frames run at 20 per second; every tick-to-seconds conversion here divides by
			// 20.
			_finish = r.WinnerTime.ToDouble();
			_draftRange = (r.Setup.EffectiveRules.LatePacing ? _view.Pack.Tuning : RaceTuning.Original).Pack.DraftRange;
			// The finish's slow-down, only while the effects are on.
			_pace = Enabled ? FinishPace.Of(r) : FinishPace.None;
			(SlowFrom, SlowTo, FreezeAt) = (_pace.SlowFrom, _pace.SlowTo, _pace.FreezeAt);
			// Placings[0] is taken as the winner, so the result must list at least one placing.
			_winner = r.Placings[0];
			_held = 0; GateBreak = -1;
			// When the gates broke: the first frame anyone's moving, which counts as a kick too.
			for (int f = 0; f < r.Frames.Count && GateBreak < 0; f++)
				if (r.Frames[f].Racers.Any(rf => rf.Action != RacerAction.Gate)) GateBreak = f / 20.0;
			if (GateBreak >= 0) _kicks.Add((GateBreak, -1));
			// Skills firing and who each left slowed in its wake, read off the race so both are there at
			// every speed and when scrubbing back through.
			foreach (var n in _view.Racers) { n.SkillUses.Clear(); n.Slowed.Clear(); }
			foreach (var e in r.Events)
				if (e.Kind == RaceEventKind.Skill && e.Racer >= 0 && e.Source.StartsWith("skill:", StringComparison.Ordinal)
					&& _view.Pack.Skills.TryGetValue(e.Source.Substring(6), out var skill))
				{
					double at = e.Tick / 20.0;
					_view.Racers[e.Racer].SkillUses.Add((at, skill));
					if (skill.Slow > 0)
					{
						// Tick is clamped into the frame range, so an event at or past the last
						// frame reads the last frame.
						var rs = r.Frames[Math.Clamp(e.Tick, 0, r.Frames.Count - 1)].Racers;
						var us = rs[e.Racer];
						for (int i = 0; i < rs.Length; i++)
							if (i != e.Racer && rs[i].Segment == us.Segment && rs[i].OnAlt == us.OnAlt && rs[i].Action != RacerAction.Finished
								&& Math.Abs(rs[i].Pos.ToDouble() - us.Pos.ToDouble()) <= skill.Range)
								_view.Racers[i].Slowed.Add((at, at + skill.Seconds));
					}
				}
			// Slowed by another racer's signature: the engine records who put the mark on whom.
			foreach (var eff in r.Effects ?? Array.Empty<RaceEffect>())
				if (eff.Key == "slowed" && eff.By >= 0 && eff.By != eff.Racer && eff.Racer >= 0
					&& eff.Racer < _view.Racers.Count && eff.End > eff.Start && eff.Source.StartsWith("signature:", StringComparison.Ordinal)
					&& !RacerNode.ShowsOnCaught(eff.Source))
					_view.Racers[eff.Racer].Slowed.Add((eff.Start / 20.0, eff.End / 20.0));
			// The marks the racers read from, and the overtakes for skins that react to them.
			RacerNode.LearnMarks(r, _view.Racers, GateBreak);
			foreach (var n in _view.Racers) n.Overtakes.Clear();
			if (_view.Racers.Any(n => n.SkinReacts))
			{
				var passes = TorsaTec.Design.Skins.SkinMoments.Passes(r, GateBreak, 1.5, 4);
				for (int i = 0; i < _view.Racers.Count && i < passes.Length; i++) _view.Racers[i].Overtakes.AddRange(passes[i]);
			}
			// When each finished, where, and whether they were spent at the line.
			double raceSecs = r.Frames.Count / 20.0;
			for (int i = 0; i < _view.Racers.Count; i++)
			{
				var n = _view.Racers[i];
				double fin = r.FinishTimes[i].ToDouble();
				// A finish time at or past the replay's end means the racer never crossed, and is
				// stored as -1.
				n.FinishedAt = fin < raceSecs ? fin : -1;
				n.Place = Array.IndexOf(r.Placings, i);
				// Spent: exhausted at the line, or stamina all but gone.
				var last = r.Frames[Math.Clamp((int)(fin * 20) - 1, 0, r.Frames.Count - 1)].Racers[i];
				n.Spent = last.Action == RacerAction.Exhausted || last.StaminaPercent <= 3;
			}
			// Passes once the start has settled, up to the finish.
			_leads.Clear();
			foreach (var e in r.Events)
				if (e.Kind == RaceEventKind.LeadChange && e.Racer >= 0 && e.Tick / 20.0 > GateBreak + 5 && e.Tick / 20.0 < _finish)
					_leads.Add((e.Tick / 20.0, e.Racer));
		}

		public override void _Process(double delta)
		{
			// An empty field would make every racer lookup below fail, so nothing is drawn until
			// racers exist.
			if (ForcedOff || _view.Racers.Count == 0) return;
			bool on = Enabled;
			_post.Visible = _over.Visible = on;
			// Turning the effects off also clears the finish pace and drafts, and drops _result so
			// Learn runs again once they come back.
			if (!on) { FreezeAt = SlowTo = SlowFrom = -1; _pace = FinishPace.None; _result = null; foreach (var n in _view.Racers) n.Draft = null; return; }
			if (_result != _view.Result) Learn(_view.Result);

			var r = _result;
			double t = _view.Time;
			var size = GetViewport().GetVisibleRect().Size;
			var frame = r.Frames[Math.Clamp((int)(t * 20), 0, r.Frames.Count - 1)];
			// What's followed, when the camera is loose: whoever's leading among those still racing.
			int follow = _view.Follow;
			if (follow < 0)
			{
				follow = r.Placings[0];
				int best = int.MaxValue;
				for (int i = 0; i < frame.Racers.Length; i++)
					if ((frame.Racers[i].Action != RacerAction.Finished || t <= r.FinishTimes[i].ToDouble() + 1.5) && frame.Racers[i].Rank < best)
						{ follow = i; best = frame.Racers[i].Rank; }
			}
			var me = _view.Racers[follow];
			Vector2 center = me.ScreenBody;
			float speed = PaceOf(me.Speed);
			float drive = DriveOf(me.Speed);
			// Standing in the gate or walking off after the finish, below speed 6, gives no speed
			// effect.
			if (frame.Racers[follow].Action is RacerAction.Gate or RacerAction.Finished && me.Speed <= 6) speed = drive = 0;
			float spurt = me.SpurtAge >= 0 ? Mathf.Min(1, me.SpurtAge / 0.5f) : 0;
			// Kicks: the followed racer's (and the gate break) at full strength, any other on screen weaker.
			float kick = 0;
			float burst = 0;
			foreach (var (at, racer) in _kicks)
			{
				float age = (float)(t - at);
				if (age < 0 || age >= KickSeconds) continue;
				// The kick rises over the first 0.12 s along a quarter sine, then fades linearly
				// to zero at KickSeconds.
				float ease = Mathf.Sin(Mathf.Pi * Mathf.Min(1, age / 0.12f) * 0.5f) * (1 - age / KickSeconds);
				if (racer == follow || racer < 0) { kick = Mathf.Max(kick, ease); burst = Mathf.Max(burst, ease); }
				else if (OnScreen(_view.Racers[racer].ScreenBody, size)) kick = Mathf.Max(kick, ShakeSeconds * ease);
			}
			// Contact: a star where it's on screen, and a shake, strongest for the followed racer.
			float shake = 0;
			_lines.Stars.Clear();
			foreach (var (at, racer) in _hits)
			{
				float age = (float)(t - at);
				if (age < 0 || age >= ShakeSeconds) continue;
				var n = _view.Racers[racer];
				if (age < StarSeconds && OnScreen(n.ScreenBody, size))
					_lines.Stars.Add((n.ScreenBody, age / StarSeconds, n.ScreenHeight * 0.6f, racer * 7 + (int)(at * 20)));
				// The followed racer's first 0.08 s of contact gets an 8 px shake, above the 5 px
				// decay that follows.
				if (age < 0.08f && racer == follow) shake = Mathf.Max(shake, 8);
				float a = (1 - age / ShakeSeconds) * (racer == follow ? 5 : OnScreen(_view.Racers[racer].ScreenBody, size) ? 2.5f : 0);
				shake = Mathf.Max(shake, a);
			}
			// Passes: a flash off each racer taking a place on screen, and a little kick with it.
			_lines.Passes.Clear();
			foreach (var (at, racer) in _leads)
			{
				float age = (float)(t - at);
				if (age < 0 || age >= PassSeconds || !OnScreen(_view.Racers[racer].ScreenBody, size)) continue;
				var n = _view.Racers[racer];
				_lines.Passes.Add((n.ScreenBody, age / PassSeconds, n.ScreenHeight, n.ScreenHeading));
				kick = Mathf.Max(kick, 0.3f * (1 - age / PassSeconds));
			}
			Slipstreams(frame, t);
			// Skill overheads, the latest two per racer on screen, at normal playback speeds.
			_lines.Tags.Clear(); _lines.NameTag = null;
			if (_view.PlaybackSpeed <= 2)
				foreach (var n in _view.Racers)
				{
					if (n.ScreenTag is { } nameTag) _lines.NameTag = nameTag;
					if (n.SkillUses.Count == 0 || !OnScreen(n.ScreenBody, size)) continue;
					for (int i = 0, layer = 0; i < n.SkillUses.Count && layer < 2; i++)
					{
						// ^(i + 1) walks the skill uses from the newest back; they were added in
						// event order, so the list is taken as oldest first.
						float age = (float)(t - n.SkillUses[^(i + 1)].T);
						if (age < 0) continue;
						// Going newest first, once one is 1.5 s old every earlier one is older
						// still.
						if (age >= 1.5f) break; // older ones are gone too
						_lines.Tags.Add((n.ScreenTop, n.SkillUses[^(i + 1)].What, age / 1.5f, layer++, n.Selected));
					}
				}
			// The finish: an impact and a shake as the winner crosses, unless the photo finish holds it.
			float age0 = (float)(t - _finish);
			// The photo: held at the freeze, then fading.
			float held = _held <= 0 || t < FreezeAt ? 0
				: _held < FreezeSeconds && t < FreezeAt + 0.2 ? 1
				: Mathf.Clamp(1 - (float)((t - FreezeAt) / PhotoFade), 0, 1);
			// No finish impact once the hold has started, so the photo beat is not covered by the
			// crossing flash.
			float impact = held > 0 || (_held > 0 && t >= FreezeAt) ? 0 : age0 >= 0 && age0 < ImpactSeconds ? 1 - 0.4f * age0 / ImpactSeconds : 0;
			if (age0 >= 0 && age0 < 0.6f) shake = Mathf.Max(shake, 7 * (1 - age0 / 0.6f));

			// The shake offset, new every 30th of a second.
			int tick = (int)(t * 30);
			// Hash gives values in 0 to 1; mapped to -1 to 1 per axis and scaled by the shake in
			// pixels.
			var offset = shake <= 0 ? Vector2.Zero : new Vector2(Hash(tick, 1) * 2 - 1, Hash(tick, 2) * 2 - 1) * shake;
			var focus = center / size;
			var keep = center; var keep2 = center;
			bool headOn = HeadOn;
			// Head-on, the lines come out from the followed racer's vantage, eased while it stays head-on.
			var from = me.ScreenFrom ?? center;
			// The vantage is only eased while head-on on consecutive frames; on entering head-on
			// it jumps straight to the new point.
			_from = headOn && _wasHeadOn ? _from.Lerp(from, Mathf.Min(1, (float)delta * 6)) : from;
			_wasHeadOn = headOn;
			// The runners on screen: kept clear by the shader, and in the way of the lines head-on.
			_lines.Bodies.Clear();
			foreach (var n in _view.Racers)
				if (OnScreen(n.ScreenBody, size))
				{
					if (headOn) _lines.Bodies.Add((n.ScreenBody, n.ScreenHeight * 0.75f + 10));
					// keep and keep2 grow into the bounding box of every visible runner, starting
					// from the followed one.
					keep = keep.Min(n.ScreenBody); keep2 = keep2.Max(n.ScreenBody);
				}
			float scale = Reduced ? 0.5f : 1;
			// Reduced halves the streak and punch, cuts the shake to 40%, and drops the finish
			// impact and the burst altogether.
			if (Reduced) { shake *= 0.4f; impact = 0; burst = 0; }
			_material.SetShaderParameter("taps", Reduced ? 5 : 12);
			_material.SetShaderParameter("focus", focus);
			_material.SetShaderParameter("source", headOn ? _from / size : focus);
			_material.SetShaderParameter("keep", new Vector4(keep.X / size.X, keep.Y / size.Y, keep2.X / size.X, keep2.Y / size.Y));
			_material.SetShaderParameter("clear", new Vector2(0.09f, 0.13f) * (1 - 0.25f * spurt));
			// The pixel canvas drops the streak, the burst and the fringe.
			_material.SetShaderParameter("streak", (headOn ? 0 : 30 * drive + 18 * spurt + 30 * kick) * (PixelCanvas.On ? 0 : scale));
			_material.SetShaderParameter("burst", (headOn ? Mathf.Max(kick, PassSeconds * drive + PassSeconds * spurt) : kick) * (PixelCanvas.On ? 0 : scale));
			_material.SetShaderParameter("punch", 0.05f * kick * scale);
			_material.SetShaderParameter("fringe", Reduced || PixelCanvas.On ? 0 : Mathf.Max(burst, ShakeSeconds * spurt * speed));
			_material.SetShaderParameter("shake", offset);
			_material.SetShaderParameter("impact", impact);
			_material.SetShaderParameter("photo", held);
			_material.SetShaderParameter("vignette", 0.25f * speed + ShakeSeconds * spurt);

			_lines.Time = t;
			_lines.Focus = center;
			_lines.Finish = age0;
			_lines.Photo = held;
			// A white flash as the freeze lands, softer when reduced.
			_lines.PhotoFlash = (held >= 1 && _held < 0.25 ? 1 - (float)(_held / 0.25) : 0) * (Reduced ? 0.3f : 1);
			_lines.Calm = Reduced;
			// The winner's line for the photo finish.
			if (held > 0) _lines.PhotoLine = _view.Racers[_winner].ScreenAcross();
			var keepArea = new Rect2(keep, keep2 - keep).Grow(40);
			_lines.Keep = keepArea;
			_lines.Pace = Mathf.Max(drive, spurt);
			_lines.Kick = kick;
			_lines.HeadOn = headOn;
			_lines.From = _from;
			// The heading eases toward the followed racer's, and snaps over on a sharp turn.
			if (me.ScreenHeading.X > ImpactSeconds)
				_heading = Mathf.Abs(_heading.AngleTo(me.ScreenHeading)) > Mathf.DegToRad(35)
					? me.ScreenHeading
					: _heading.Slerp(me.ScreenHeading, Mathf.Min(1, (float)delta * 6)).Normalized();
			_lines.Heading = _heading;
			// The shader's streak runs the same way as the lines.
			_material.SetShaderParameter("dir", _heading);
			_lines.LayTags();
			_lines.QueueRedraw();
			// The pixel canvas: the chunky drawings at the followed racer's own pixel size, scaled back up.
			if (_pixelLines != null)
			{
				var shown = _lines.GetViewportRect().Size;
				// The followed racer's on-screen size of a 2-unit step sets the pixel size, held
				// between 2 and 6.
				ScreenPixel = Mathf.Clamp(Mathf.RoundToInt(me.GetGlobalTransformWithCanvas().BasisXform(new Vector2(2, 0)).Length()), 2, 6);
				// The region shown: at a pixel of 3 on a 1920-wide screen, 640 cells, inside the
				// 960-cell viewport.
				var cells = new Vector2I(Mathf.CeilToInt(shown.X / ScreenPixel), Mathf.CeilToInt(shown.Y / ScreenPixel));
				var most = MostCells(shown);
				if (_pixelView.Size != most) _pixelView.Size = most;
				_pixelShow.RegionEnabled = true;
				// Only the used corner of the larger viewport is shown and scaled back up by the
				// pixel size.
				_pixelShow.RegionRect = new Rect2(Vector2.Zero, cells);
				_pixelShow.Scale = new Vector2(ScreenPixel, ScreenPixel);
				// The mirrored overlay draws in screen coordinates and is shrunk into the cells by
				// 1 / ScreenPixel.
				_pixelLines.Scale = Vector2.One / ScreenPixel;
				_pixelLines.Px = ScreenPixel;
				_pixelLines.Screen = shown;
				_pixelLines.Mirror(_lines);
				_pixelLines.QueueRedraw();
			}
		}
		private static Vector2I MostCells(Vector2 screen) => new(Mathf.CeilToInt(screen.X / 2), Mathf.CeilToInt(screen.Y / 2));

		/// Who's ahead of you and close in your lane, on the same segment and within draft range, earns
		/// you its wake - from a few seconds after the gates break.
		private void Slipstreams(Frame frame, double t)
		{
			var rf = frame.Racers;
			var segments = _result.Course.Segments;
			// No drafting before 3 s after the gates, or at all before the gates have broken.
			bool early = GateBreak < 0 || t < GateBreak + 3;
			for (int i = 0; i < rf.Length; i++)
			{
				RacerNode draft = null;
				var me = rf[i];
				var seg = segments[me.Segment];
				var kind = me.OnAlt && seg.Fork != null ? seg.Fork.Kind : seg.Kind;
				if (!early && me.Action is not (RacerAction.Gate or RacerAction.Stumble or RacerAction.Finished)
					&& kind is SegmentKind.Run or SegmentKind.Final)
				{
					double best = _draftRange;
					for (int j = 0; j < rf.Length; j++)
					{
						var o = rf[j];
						if (j == i || o.Action == RacerAction.Finished || o.Segment != me.Segment || o.OnAlt != me.OnAlt) continue;
						double ahead = (o.Pos - me.Pos).ToDouble();
						// A leader has to be more than half a unit ahead, inside the draft range
						// and within 1.5 lanes; the nearest one wins.
						if (ahead > 0.5 && ahead < best && Math.Abs((o.Lane - me.Lane).ToDouble()) < 1.5)
							{ best = ahead; draft = _view.Racers[j]; }
					}
				}
				_view.Racers[i].Draft = draft;
			}
		}

		private static bool OnScreen(Vector2 p, Vector2 size) => p.X > 0 && p.X < size.X && p.Y > 0 && p.Y < size.Y;

		/// Cheap stable pseudo-randoms, no RNG passed around for visuals.
		public static float Hash(int a, int b)
		{
			unchecked
			{
				// Unchecked wraparound is part of the mix. The same (a, b) always gives the same
				// value, so visuals hold steady from frame to frame.
				uint h = (uint)(a * 374761393 + b * 668265263);
				h = (h ^ (h >> 13)) * 1274126177;
				// The result lies in 0 to 1 inclusive.
				return (h ^ (h >> 16)) / 4294967295f;
			}
		}

		/// <summary>The speed lines/burst/flash/confetti overlay, drawn above the world and under the HUD.</summary>
		private partial class SpeedLines : Node2D
		{
			public double Time;
			public Vector2 Focus;
			public float Pace, Kick;
			public Vector2 Heading = Vector2.Right;
			public bool HeadOn;
			public Vector2 From;
			public readonly List<(Vector2 pos, float radius)> Bodies = new();
			public float Finish = -1;
			public readonly List<(Vector2 pos, float age, float h, int seed)> Stars = new();
			public readonly List<(Vector2 pos, float age, float h, Vector2 heading)> Passes = new();
			public readonly List<(Vector2 pos, SkillInfo skill, float age, int layer, bool mine)> Tags = new();
			private readonly List<Rect2> _placed = new(); // the tags laid so far this frame
			public Rect2 Keep;
			/// Photo finish: the held beat - a line across the winner, "PHOTO FINISH" over it.
			/// PhotoFlash is a white flash on top.
			public float Photo, PhotoFlash;
			public bool Calm;
			/// The winner's line across the finish, as two points.
			public (Vector2 a, Vector2 b) PhotoLine;
			private const float FlashSeconds = 2.2f; // how long the finish flashes run
			private const float ConfettiSeconds = 3.6f; // how long the confetti falls
			/// The followed racer's name tag, which the skill overheads keep clear of.
			public Rect2? NameTag;
			/// Which drawings this one draws (see Part).
			public Part Draws = Part.All;
			/// The pixel canvas' pixel size on screen, for line widths; 1 elsewhere.
			public float Px = 1;
			/// The overlay's own size when it's drawn into the smaller canvas.
			public Vector2? Screen;
			/// All draws everything. With the pixel canvas on, Pixels draws the lines, stars, passes,
			/// bursts and confetti chunky, and Smooth the photo finish, flashes and overheads on top.
			public enum Part { All, Pixels, Smooth }
			private readonly List<(float enter, float leave)> _covered = new();
			private const int Slots = 26;

			private const int TagSize = 14;
			private const float TagHeight = 22, TagPad = 9, TagStripe = 5;
			/// The skill overheads' box.
			private static readonly StyleBoxFlat TagBox = new() { CornerDetail = 4 };
			private const float SkillPopRate = 12.5f;

			private static readonly Color[] Confetti =
			{
				new Color("ff5d8f"), new Color("ffd23f"), new Color("4cc9f0"),
				new Color("7ae582"), new Color("ffffff"), new Color("b388ff"),
			};

			/// Takes over what the other overlay was given this frame, for drawing it again chunky.
			public void Mirror(SpeedLines o)
			{
				(Time, Focus, Pace, Kick, Heading, Finish, Keep) = (o.Time, o.Focus, o.Pace, o.Kick, o.Heading, o.Finish, o.Keep);
				(Photo, PhotoFlash, Calm, PhotoLine, HeadOn, From) = (o.Photo, o.PhotoFlash, o.Calm, o.PhotoLine, o.HeadOn, o.From);
				Bodies.Clear();
				Bodies.AddRange(o.Bodies);
				Stars.Clear();
				Stars.AddRange(o.Stars);
				Passes.Clear();
				Passes.AddRange(o.Passes);
			}

			public override void _Draw()
			{
				var size = Screen ?? GetViewportRect().Size;
				// Pixels draws only the shapes, Smooth only the smooth parts, All both; chunky
				// switches the shapes to plain pixel lines.
				bool shapes = Draws != Part.Smooth, smooth = Draws != Part.Pixels, chunky = Draws == Part.Pixels;
				// Speed lines streaming past along the heading; head-on, out from the vantage instead.
				if (shapes && Pace > 0.02f && HeadOn) DrawAlong(size, chunky);
				else if (shapes && Pace > 0.02f)
				{
					// Rotates the drawing about the focus, so lanes laid out left to right run
					// along the heading.
					DrawSetTransformMatrix(new Transform2D(Heading.Angle(), Focus) * new Transform2D(0, -Focus));
					for (int i = 0; i < Slots; i++)
					{
						// Each slot cycles every 0.42 s with its own offset; each new period draws
						// a fresh lane, length and position.
						double u = Time / 0.42f + Hash(i, 7);
						int period = (int)Math.Floor(u);
						float phase = (float)(u - period);
						// Faster pace keeps more slots visible: 15% at zero pace, all of them at
						// full.
						if (Hash(i, period) > 0.15f + 0.85f * Pace) continue;
						bool ahead = Hash(i, period * 3 + 1) < 0.45f;
						// The lanes sit above the focus with a 90 px gap or below it with a 70 px
						// gap, leaving the racer clear.
						float laneLength = ahead ? Mathf.Max(30, Focus.Y - 90) : Mathf.Max(30, size.Y - (Focus.Y + 70));
						float y = ahead ? 28 + Hash(i, period * 5 + 2) * (laneLength - 28) : size.Y - Hash(i, period * 5 + 2) * laneLength;
						float len = (70 + 260 * Pace) * (0.6f + 0.8f * Hash(i, period * 7 + 3));
						// Every lane starts off to the right and runs across the screen.
						float x = size.X * (0.15f + 1.1f * Hash(i, period * 11 + 4)) - phase * (500 + 1400 * Pace);
						float alpha = Mathf.Sin(Mathf.Pi * phase) * (0.3f + 0.5f * Pace);
						float thick = 1.5f + 2.5f * Hash(i, period * 13 + 5) * Pace;
						if (chunky)
						{
							// One or two pixels thick, opaque or half.
							DrawLine(new Vector2(x, y), new Vector2(x + len, y), new Color(1, 1, 1, alpha > 0.12f ? 1.0f : 0.5f),
								Px * (thick > 2.2f ? 2 : 1));
							continue;
						}
						// A thin spindle: two triangles from tail to head, widest a third of the way along.
						var colors = new[] { new Color(1, 1, 1, alpha), new Color(1, 1, 1, alpha), new Color(1, 1, 1, alpha) };
						var tail = new Vector2(x, y);
						var head = new Vector2(x + len, y);
						var neck = new Vector2(x + len * 0.3f, y - thick);
						var neckDown = new Vector2(x + len * 0.3f, y + thick);
						DrawPrimitive([tail, neck, head], colors, null);
						DrawPrimitive([tail, head, neckDown], colors, null);
					}
				}
				DrawSetTransformMatrix(Transform2D.Identity);

				if (shapes)
				{
					// Contact: ten-point impact stars, with a dark halo drawn first so they read against a bright ground too.
					foreach (var (pos, age, h, seed) in Stars)
					{
						float out_ = h * (0.85f + 0.4f * age);
						float inner = h * (1.5f + 0.9f * age) * (1 - 0.5f * age);
						var core = new Color(1, 1, 1, 1 - age * age);
						var halo = new Color(0.1f, 0.08f, 0.15f, 0.6f * (1 - age));
						for (int k = 0; k < 10; k++)
						{
							var d = Vector2.FromAngle((k + 0.6f * Hash(seed, k)) / 10 * Mathf.Tau);
							float len = inner * (0.75f + 0.5f * Hash(seed, k + 50));
							var across = d.Orthogonal() * (2.5f + h * 0.06f);
							var tip = pos + d * out_;
							var root = pos + d * len;
							DrawPrimitive([tip - across * 1.6f, tip + across * 1.6f, root + d * 3], [halo, halo, halo], null);
							DrawPrimitive([tip - across, tip + across, root], [core, core, core], null);
						}
					}

					// Passes: five streaks along the racer's heading, a dark outline drawn first.
					foreach (var (pos, age, h, heading) in Passes)
						for (int k = 0; k < 5; k++)
						{
							// Spread across the heading, clear of the body.
							float lateral = (k - 2) * h * 0.32f;
							// The middle streak, and any too near the body, is pushed out to 0.62
							// h on one side.
							if (Mathf.Abs(lateral) < h * 0.3f) lateral = Mathf.Sign(k - 2.01f) * h * 0.62f;
							var across = heading.Orthogonal() * lateral;
							float along = Mathf.Lerp(-h * 2.5f, h * 3.5f, age * (0.9f + 0.1f * k));
							float len = h * (1.6f + 0.4f * (k % 2));
							var tail = pos + across + heading * (along - len);
							var head = pos + across + heading * along;
							float fade = Mathf.Sin(Mathf.Pi * age);
							DrawLine(tail, head, new Color(0.1f, 0.08f, 0.15f, ShakeSeconds * fade), 6);
							DrawLine(tail, head, new Color(1, 1, 0.92f, fade), 3);
						}
				}

				// Photo finish, drawn smooth.
				if (smooth && Photo > 0) DrawPhoto(size);

				// Camera flashes at the finish, unless it's a photo finish; the confetti after.
				if (smooth && Finish >= 0 && Finish < FlashSeconds && Photo <= 0) DrawFlashes(size);

				if (shapes && Finish >= 0 && Finish < ConfettiSeconds) DrawConfetti(size);

				// Kick burst: rays out from the followed racer, past the edge of the screen.
				if (shapes && Kick > 0.02f)
				{
					float reach = size.Length();
					for (int i = 0; i < 40; i++)
					{
						var d = Vector2.FromAngle((i + Hash(i, 99) * 0.8f) / 40 * Mathf.Tau);
						float dist = 140 + 160 * Hash(i, 98) + 120 * (1 - Kick);
						float w = (0.006f + 0.01f * Hash(i, 97)) * (chunky ? 2.5f : 1);
						var tip = Focus + d * dist;
						var fin = Focus + d * reach;
						var across = d.Orthogonal() * reach * w;
						var c = new Color(1, 1, 1, (chunky ? 0.85f : 0.55f) * Kick);
						DrawPrimitive([tip, fin + across, fin - across], [c, c, c], null);
					}
				}

				// The skill overheads last, on top of all of it.
				if (smooth && _laid.Count > 0) DrawTags();
			}

			/// Head-on speed lines: streaks running out from the vantage point across the screen, each on
			/// its own angle, cut where a runner is in the way.
			private void DrawAlong(Vector2 size, bool chunky)
			{
				var corners = new[] { Vector2.Zero, new Vector2(size.X, 0), size, new Vector2(0, size.Y) };
				// mid points from the vantage toward the screen centre; spread is widened just
				// enough to reach every corner.
				float mid = (size / 2 - From).Angle();
				float spread = Mathf.Pi; // every way, when the vantage is on screen
				float reach = corners.Max(p => p.DistanceTo(From));
				if (!new Rect2(Vector2.Zero, size).HasPoint(From))
					spread = corners.Max(p => Mathf.Abs(Mathf.AngleDifference(mid, (p - From).Angle())));
				for (int i = 0; i < Slots; i++)
				{
					double u = Time / 0.42f + Hash(i, 7);
					int period = (int)Math.Floor(u);
					float phase = (float)(u - period);
					// Head-on keeps only 70% as many slots as the sideways lines.
					if (Hash(i, period) > (0.15f + 0.85f * Pace) * 0.7f) continue;

					// A direction is tried up to four times, favouring those with more of the line on screen.
					Vector2 dir = Vector2.Zero;
					float near = 0, far = 0;
					for (int tries = 0; tries < 4 && dir == Vector2.Zero; tries++)
					{
						var d = Vector2.FromAngle(mid + (2 * Hash(i, period * 17 + 6 + 101 * tries) - 1) * spread);
						// A direction is kept with a chance equal to its on-screen length over the
						// farthest corner distance, so short slivers at the edges are rarer.
						if (Across(d, size, out near, out far) && Hash(i, period * 19 + 8 + 101 * tries) < (far - near) / reach) dir = d;
					}
					if (dir == Vector2.Zero) continue;
					float onScreen = 1 - phase;
					// As phase runs 0 to 1 the streak moves in from the far edge toward the
					// vantage.
					float from = near + (far - near) * (0.1f + 0.9f * onScreen * Mathf.Sqrt(onScreen));
					float len = (60 + 220 * Pace) * (0.6f + 0.8f * Hash(i, period * 7 + 3)) * from / reach;
					float alpha = Mathf.Sin(Mathf.Pi * phase) * (0.3f + 0.5f * Pace);
					float thick = 1.5f + 2.5f * Hash(i, period * 13 + 5) * Pace;
					var colors = new[] { new Color(1, 1, 1, alpha), new Color(1, 1, 1, alpha), new Color(1, 1, 1, alpha) };
					// Cut where something's in the way and open again past it, so they read as running past
					// the horse, not through it.
					foreach (var (from2, to) in Clear(From + dir * Mathf.Min(far, from + len), From + dir * from))
					{
						if (from2.DistanceTo(to) < 4) continue; // too little left to see
						if (chunky)
						{
							DrawLine(from2, to, new Color(1, 1, 1, alpha > 0.12f ? 1.0f : 0.5f),
								Px * (thick > 2.2f ? 2 : 1));
							continue;
						}
						var across = dir.Orthogonal() * thick;
						var mouth = to.Lerp(from2, 0.3f);
						DrawPrimitive([to, mouth + across, from2], colors, null);
						DrawPrimitive([to, from2, mouth - across], colors, null);
					}
				}
			}

			/// Where a line out from the vantage along dir enters and leaves the screen, as distances
			/// along it; false when too little of it is on screen.
			private bool Across(Vector2 dir, Vector2 size, out float enter, out float leave)
			{
				float back = float.MaxValue;
				enter = 0; leave = back;
				for (int axis = 0; axis < 2; axis++)
				{
					float o = From[axis], d = dir[axis], hi = size[axis];
					// A direction parallel to this axis only crosses the screen when the vantage
					// lies inside its range.
					if (Mathf.Abs(d) < 1e-6f) { if (o < 0 || o > hi) return false; continue; }
					float a = (0 - o) / d, b = (hi - o) / d;
					if (a > b) (a, b) = (b, a);
					enter = Mathf.Max(enter, a);
					leave = Mathf.Min(leave, b);
				}
				// Lines with 20 px or less on screen are rejected.
				return leave - enter > 20;
			}

			/// The stretches of a line between two points that no body's in the way of - each body a
			/// circle at its screen radius.
			private IEnumerable<(Vector2 from, Vector2 to)> Clear(Vector2 a, Vector2 b)
			{
				_covered.Clear();
				var ab = b - a;
				float abSq = ab.LengthSquared();
				if (abSq < 0.0001f) yield break;
				foreach (var (pos, radius) in Bodies)
				{
					// along is the projection onto a to b as a fraction of its length; half is the
					// chord's half-width in that same fraction.
					float along = (pos - a).Dot(ab) / abSq;
					float inside = radius * radius - (a + ab * along).DistanceSquaredTo(pos);
					if (inside <= 0) continue;
					float half = Mathf.Sqrt(inside / abSq);
					_covered.Add((along - half, along + half));
				}
				// Sorted by entry, so the loop can hand out the gaps between the covered spans in
				// order.
				_covered.Sort();
				float clear = 0;
				foreach (var (enter, leave) in _covered)
				{
					// Gaps are clipped to the end point; nothing past b is drawn.
					if (enter > clear) yield return (a + ab * clear, a + ab * Mathf.Min(enter, 1));
					clear = Mathf.Max(clear, leave);
					if (clear >= 1) yield break;
				}
				yield return (a + ab * clear, b);
			}

			/// Lays out the skill overheads: the followed racer's first, then by layer, nearest the camera
			/// first; each is pushed up past any it overlaps, and dropped after a few tries.
			private readonly List<(Rect2 box, string name, SkillInfo skill, float age)> _laid = new();
			public void LayTags()
			{
				_laid.Clear(); _placed.Clear();
				// Cleared even when nothing is laid, so SkillNames reads empty during the photo or
				// with no tags.
				_skillNames.Clear();
				_skillNamesFrame = Engine.GetProcessFrames();
				if (Tags.Count == 0 || Photo > 0) return;
				if (NameTag is { } nameTag) _placed.Add(nameTag);
				var font = UiTheme.LabelSemi;
				// The followed racer's tags first, then lower layers, then larger y (nearer the
				// bottom of the screen).
				Tags.Sort((a, b) => a.mine != b.mine ? b.mine.CompareTo(a.mine)
					: a.layer != b.layer ? a.layer.CompareTo(b.layer)
					: b.pos.Y.CompareTo(a.pos.Y));
				foreach (var (pos, skill, age, layer, mine) in Tags)
				{
					string label = GameText.Name(skill).TrimEnd('○', '◎', ' ');
					float width = font.GetStringSize(label, fontSize: TagSize).X + TagPad * 2 + TagStripe;
					var box = new Rect2(pos.X - width / 2, pos.Y - 6 - TagHeight - layer * 25, width, TagHeight);
					// The followed racer's tags get up to four placings and the rest two; if every
					// placing clashes the tag is dropped.
					int tries = mine ? 3 : 1, tried = 0;
					for (; tried <= tries; tried++)
					{
						int clash = _placed.FindIndex(p => p.Grow(2).Intersects(box));
						if (clash < 0) break;
						// Moves just above the box it hits, 4 px apart, and then checks again.
						box.Position = new Vector2(box.Position.X, _placed[clash].Position.Y - TagHeight - 4);
					}
					if (tried > tries) continue;
					_placed.Add(box);
					_skillNames.Add(box);
					_laid.Add((box, label, skill, age));
				}
			}

			/// The laid skill overheads: a dark chip with the skill's colour down its left edge and its
			/// name, fading over the last third of its time.
			private void DrawTags()
			{
				var font = UiTheme.LabelSemi;
				foreach (var (box, name, skill, age) in _laid)
				{
					float a = age < 2 / 3f ? 1 : (1 - age) * 3;
					var col = skill.Tier == "gold" ? RacerNode.SkillGold : RacerNode.SkillColor(skill);
					DrawRect(box, new Color(0.08f, 0.07f, 0.06f, 0.85f * a));
					DrawRect(new Rect2(box.Position, new Vector2(TagStripe, box.Size.Y)), col with { A = a });
					DrawString(font, new Vector2(box.Position.X + TagStripe + TagPad, box.End.Y - (TagHeight - TagSize) / 2 - 1), name, fontSize: TagSize, modulate: new Color(1, 1, 1, a));
				}
			}

			/// The photo finish: a line across the winner, the words at the top, a white flash on top.
			private void DrawPhoto(Vector2 size)
			{
				var (at, other) = PhotoLine;
				// If the two points are on one spot, straight down instead.
				var along = (other - at).LengthSquared() > 1 ? (other - at).Normalized() : Vector2.Down;
				float reach = size.Length();
				var from = at - along * reach;
				var to = at + along * reach;
				DrawLine(from, to, new Color(0, 0, 0, 0.5f * Photo), 7);
				DrawLine(from, to, new Color(0.92f, 0.12f, 0.16f, Photo), 3);
				var display = UiTheme.Display;
				const int wordsSize = 46;
				const string words = "PHOTO FINISH";
				float wordsWidth = display.GetStringSize(words, fontSize: wordsSize).X;
				var at2 = new Vector2((size.X - wordsWidth) / 2, 112);
				DrawRect(new Rect2(at2 + new Vector2(-20, -44), new Vector2(wordsWidth + 40, 62)), new Color(0.08f, 0.07f, 0.06f, 0.85f * Photo));
				DrawString(display, at2, words, fontSize: wordsSize, modulate: new Color(1, 0.97f, 0.9f, Photo));
				if (PhotoFlash > 0) DrawRect(new Rect2(Vector2.Zero, size), new Color(1, 1, 1, 0.85f * PhotoFlash));
			}

			/// Camera flashes over the upper half of the screen: four-point glints, kept off the runners.
			private void DrawFlashes(Vector2 size)
			{
				for (int i = 0; i < 36; i++)
					for (int b = 0; b < (Calm ? 1 : 3); b++)
					{
						float delay = Hash(i, b * 17 + 1);
						// Squaring the hash bunches the flashes near the start; the largest delay
						// is 2.06 s, just inside FlashSeconds.
						delay *= delay * 2.06f; // spread out, most of them early
						// Each glint lasts 0.14 s.
						float age = (Finish - delay) / 0.14f;
						if (age < 0 || age >= 1) continue;
						var glintAt = new Vector2(size.X * Hash(i, b * 17 + 2), size.Y * (0.08f + 0.42f * Hash(i, b * 17 + 3)));
						// Glints that land on the runners' area are skipped.
						if (Keep.HasPoint(glintAt)) continue;
						float r = (5 + 7 * Hash(i, b * 17 + 4)) * (1 - age * 0.5f);
						var c = new Color(1, 1, 1, (1 - age) * (Calm ? 0.5f : 1));
						DrawCircle(glintAt, r * 0.55f, c);
						DrawPrimitive([glintAt + new Vector2(-r * 2.2f, 0), glintAt + new Vector2(0, -r * 0.25f), glintAt + new Vector2(r * 2.2f, 0)], [c, c, c], null);
						DrawPrimitive([glintAt + new Vector2(-r * 2.2f, 0), glintAt + new Vector2(r * 2.2f, 0), glintAt + new Vector2(0, r * 0.25f)], [c, c, c], null);
						DrawPrimitive([glintAt + new Vector2(0, -r * 2.2f), glintAt + new Vector2(r * 0.25f, 0), glintAt + new Vector2(0, r * 2.2f)], [c, c, c], null);
						DrawPrimitive([glintAt + new Vector2(0, -r * 2.2f), glintAt + new Vector2(0, r * 2.2f), glintAt + new Vector2(-r * 0.25f, 0)], [c, c, c], null);
					}
			}

			/// Coloured rectangles falling around the screen.
			private void DrawConfetti(Vector2 size)
			{
				for (int i = 0; i < 220; i++)
				{
					float delay = 0.45f * Hash(i, 1);
					float age = Finish - delay;
					if (age < 0) continue; // not dropping yet
					float speed = 230 + 170 * Hash(i, 2);
					// Each piece starts up to 160 px above the screen and falls at 230 to 400 px
					// per second.
					float y = -20 - 140 * Hash(i, 3) + speed * age;
					float x = size.X * (-0.05f + 1.1f * Hash(i, 4)) + 26 * Mathf.Sin(age * (2 + 2 * Hash(i, 5)) + i);
					var formerly = new Vector2(x, y);
					if (y < -12 || y > size.Y + 12 || Keep.HasPoint(formerly)) continue; // off screen, or over the runners
					// Fades out at the end.
					float fade = Mathf.Clamp((ConfettiSeconds - Finish) / 0.6f, 0, 1);

					// A spinning ribbon: size flexes with the angle, flashing edge to edge.
					var c = Confetti[i % Confetti.Length];
					float spin = age * (5 + 6 * Hash(i, 6)) + i;
					float w = 10 * Mathf.Abs(Mathf.Cos(spin)) + 2;
					float h = 5;
					// Each piece is drawn in its own rotated frame; the identity transform is
					// restored after the loop.
					DrawSetTransformMatrix(new Transform2D(spin * 0.35f, formerly));
					DrawRect(new Rect2(-w / 2 - 1, -h / 2 - 1, w + 2, h + 2), new Color(0.1f, 0.08f, 0.15f, 0.35f * fade));
					DrawRect(new Rect2(-w / 2, -h / 2, w, h), new Color(c, fade));
				}
				DrawSetTransformMatrix(Transform2D.Identity);
			}
		}
	}
}
