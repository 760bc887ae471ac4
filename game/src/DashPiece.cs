using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The obstacle-dash prize stage. Hurdles mode runs the line over scrolling fences,
/// taller and closer the higher the level. Sprint mode fires a start gun, brings the
/// field up to speed and drags a finish tape in to the racer, which snaps at the
/// payoff while the crowd hops and cheers.
/// </summary>
public sealed class DashPiece : StagePiece
{
	private readonly Runway _hurdles = new();
	private readonly Dictionary<CampMon, Vector2> _home = new();
	private readonly List<CampMon> _fans = new();
	private readonly Dictionary<CampMon, float> _fanX = new();
	private double _t, _goAt = -1, _dust;
	private float _tapeX = -1, _tapeFrom;
	private double _tapeStart, _tapeEnd;
	private bool _snapped;
	private float _flutter;
	private const float FanSpan = 1600f;

	public override int Variants => 2;
	public override string Name => Variant == 0 ? "sprint" : "hurdles";
	public override string BeatSound => "DUN_Speed_Up";      // hurry to top speed

	public override void Begin()
	{
		foreach (var w in Workers) _home[w] = w.Position;
		if (Variant == 0)
		{
			// Every mode starts trotting; this one hurries at its beat (an effort step).
			Host.Run = 0f;
			foreach (var w in Workers) w.Beat(2, "Charge");
		}
		else
		{
			// Taller, closer fences the higher the level; paired gaps from level 4.
			_hurdles.Height = 50 + 8 * Level;
			_hurdles.Spacing = 560 - 30 * Level;
			if (Level >= 4) _hurdles.Pair = 170f;
			_hurdles.Fill(1400f, 8);
			_hurdles.TakeOff = _ => CampSound.Sfx("DUN_Tile_Step", 1.4f, -6f, 0.05);
			_hurdles.Land = m => Host.Puff(m.Position, 2);
		}
	}

	protected override void Dressed(int level)
	{
		// Level 4 seats one row of crowd; level 5 two rows, the back one staggered.
		if (level == 4)
			for (int i = 0; i < 8; i++)
				_fans.Add(Host.Fan(Onlookers[(i * 2) % Onlookers.Length],
					new Vector2(100f + i * FanSpan / 8, 232), 3));
		if (level == 5)
			for (int j = 0; j < 2; j++)
				for (int i = 0; i < 8; i++)
					_fans.Add(Host.Fan(Onlookers[(i * 3 + j * 7 + 1) % Onlookers.Length],
						new Vector2(40f + i * FanSpan / 8f + j * 90, 166 + j * 34), 3));
	}

	public override (string, string) News(int level) => level switch
	{
		2 => (GameText.Get("camp.stage.news.dash-2.place"), GameText.Get("camp.stage.news.dash-2.drill")),
		3 => (GameText.Get("camp.stage.news.dash-3.place"), GameText.Get("camp.stage.news.dash-3.drill")),
		4 => (GameText.Get("camp.stage.news.dash-4.place"), GameText.Get("camp.stage.news.dash-4.drill")),
		5 => (GameText.Get("camp.stage.news.dash-5.place"), GameText.Get("camp.stage.news.dash-5.drill")),
		_ => ("", ""),
	};

	public override IEnumerable<Vector2> Spots(int level) => level switch
	{
		2 => new[] { new Vector2(320, 356), new Vector2(960, 426) },
		3 => new[] { new Vector2(200, 270), new Vector2(640, 280), new Vector2(1080, 270) },
		// The crowd seats on screen (at level 5, its back row).
		4 or 5 => _fans.Skip(level == 5 ? 8 : 0).Where(f => f.Position.X > 0 && f.Position.X < 1300)
			.Select(f => f.Position - new Vector2(0, 30)),
		_ => System.Array.Empty<Vector2>(),
	};

	public override void Effort(int beat)
	{
		if (Variant == 0 && beat == 0)
		{
			// Records gun time; the sway, the racer's drag and the Process branch all measure from
			// here, and negative means not fired.
			_goAt = _t;
			_tapeEnd = _t + Host.Until(0.38);
			CampSound.Sfx("EVT_Battle_Flash", 1.4f, -6f, 0.03);
			CampSound.Sfx("DUN_Speed_Up", 1f, -2f, 0.03);
			Host.Shake(7f);
			foreach (var w in Workers)
			{
				w.Beat(2, "Walk");
				Host.Puff(w.Position + new Vector2(-20, 0), 6);
			}
			// Run tweens from 0 to 1.6 at level 1, up to 2.2 at level 5, easing out over 0.35
			// seconds.
			Host.CreateTween().TweenMethod(Callable.From<float>(v => Host.Run = v), 0f,
				1.45f + 0.15f * Level, 0.35).SetTrans(Tween.TransitionType.Quad)
				.SetEase(Tween.EaseType.Out);
			return;
		}
		// The tape only comes in on a clean run, so a failed attempt shows no finish.
		if (Variant == 0 && beat == 1 && !Failed)
		{
			_tapeFrom = 1500f;
			_tapeX = _tapeFrom;
			_tapeStart = _t;
			// The tape must reach the racer by the moment Host.Until gives for 0.38, where the
			// snap lands.
			_tapeEnd = _t + Host.Until(0.38);
		}
		base.Effort(beat);
	}

	public override bool Payoff()
	{
		if (Variant == 0 && !_snapped)
		{
			// Guarded so a repeated payoff cannot snap or burst twice.
			_snapped = true;
			CampSound.Sfx("DUN_Cut", 1.2f, -2f, 0.03);
			Host.Burst(Host.ToScreen(Racer.Position + new Vector2(30, -Racer.Height * 0.6f)),
				30, new Color("ffffff"), 2, true);
		}
		foreach (var f in _fans) f.Beat(0, "Hop");
		if (_fans.Count > 0) CampSound.Sfx("EVT_Applause_Cheer", 1f, -8f, 0.03);
		if (Dress >= 5)
		{
			CampSound.Sfx("EVT_EP_Party_Poppers", 1f, -4f, 0.03);
			Host.Burst(new Vector2(70, 660), 40, CareerTheme.Accent, 2, true);
			Host.Burst(new Vector2(1210, 660), 40, new Color("2fa4ff"), 2, true);
		}
		// False is returned after the crowd cheer in every mode.
		return false;
	}

	public override void Process(float dt)
	{
		_t += dt;
		if (Variant == 1)
		{
			_hurdles.Step(Host.ScrollStep);
			_hurdles.Hop(Workers, Host.Run, dt);
		}
		else if (_goAt >= 0)
		{
			// Once the gun goes every mon sways about its spot, scaled by the run speed,
			// while the racer is dragged out ahead of the others toward the tape.
			float ramp = Mathf.Clamp(Host.Run, 0f, 1f);
			int i = 0;
			foreach (var w in Workers)
			{
				// Per-mon frequency and phase offsets keep the field from swaying in step.
				float sprint = 26f * Mathf.Sin((float)(_t - _goAt) * (2.2f + 0.5f * i) + i * 1.7f);
				// The racer pulls clear of the furthest of the others.
				float target = _home.Where(h => h.Key != Racer).Select(h => h.Value.X + 26f)
					.DefaultIfEmpty(0f).Max();
				// The racer is pulled at least 70 ahead, and far enough to sit 90 beyond that
				// furthest mate.
				float pull = _home.TryGetValue(Racer, out var rp) ? Mathf.Max(70f, target + 90 - rp.X) : 0f;
				// Drag grows linearly from the gun to the tape arrival, then holds; the 0.1 floor
				// avoids dividing by zero.
				float tug = w == Racer ? (float)System.Math.Min(1, (_t - _goAt) / System.Math.Max(0.1, _tapeEnd - _goAt)) * pull : 0f;
				if (w == Racer) sprint *= 0.4f;   // the tape holds the breaker still
				// Offsets scale with run speed clamped to 1, so motion fades in as the field
				// accelerates.
				w.Position = Grid(_home[w] + new Vector2((sprint + tug) * ramp, 0));
				i++;
			}
			_dust += dt;
			// Dust only from level 3, at top speed, at most about 14 puffs a second.
			if (Level >= 3 && Host.Run > 0.6f && _dust > 0.07)
			{
				_dust = 0;
				Host.Puff(Racer.Position + new Vector2(-34, 0), 1);
			}
		}
		if (_tapeX >= 0 && !_snapped)
		{
			// The breaker's tape closes from the field side as they drag it in.
			double k = System.Math.Clamp((_t - _tapeStart) / System.Math.Max(0.05, _tapeEnd - _tapeStart), 0, 1);
			// The tape closes on the racer's front edge, 26 ahead of its centre, and tracks it as
			// it moves.
			_tapeX = Mathf.Lerp(_tapeFrom, Racer.Position.X + 26f, (float)k);
		}
		else if (_snapped)
		{
			// Once snapped, the tape is left behind with the scrolling ground.
			_tapeX -= Host.ScrollStep;
			_flutter += dt;
		}
		// The crowd scrolls with the field, wrapping round once it leaves the left edge.
		foreach (var f in _fans)
		{
			// Fan x is kept in a float map so wrapping works on unsnapped values; reading back the
			// grid-snapped position would drift.
			float x = _fanX.TryGetValue(f, out var v) ? v : f.Position.X;
			x -= Host.ScrollStep;
			// Wrapping by the full span keeps the eight spaced fans evenly apart forever.
			if (x < -90f) x += FanSpan;
			_fanX[f] = x;
			f.Position = StagePiece.Grid(new Vector2(x, f.Position.Y));
		}
	}

	private float Top => 294f;          // the tape straddles the track, left lane to right
	private float Bottom => 528f;

	public override void DrawBack(CanvasItem c)
	{
		if (Dress >= 5) Grandstand(c);
		if (Dress >= 2) LaneLines(c);
		if (Variant == 1)
			foreach (float x in _hurdles.Xs)
				foreach (float y in Workers.Select(m => m.Position.Y).Distinct())
					Hurdle(c, x, y, _hurdles.Height);
		if (Variant == 0 && _tapeX >= 0) Tape(c);
	}

	public override void DrawFront(CanvasItem c)
	{
		if (Dress >= 3) Bunting(c, new Vector2(-40, 252), new Vector2(1340, 252), 26, StagePixels.Step(_t));
	}

	private void LaneLines(CanvasItem c)
	{
		PixelPen p = StagePixels.Flat(Pen(c));
		// Dashes repeat every 100, so only the remainder of scroll matters to the phase.
		float off = (float)(Host.ScrollShown % 100d);
		foreach (float y in new[] { 300f, 356f, 426f })
			for (float x = -off - 20; x < 1320; x += 100f)
				StagePixels.Stroke(p, new Vector2(x, y), new Vector2(x + 63f, y),
					new Color(1f, 1f, 1f, 0.75f), 5);
	}

	/// <summary>
	/// The stand at the course's back edge: a back wall, two railed ranks, support
	/// columns scrolling past, and a striped awning along the top of it.
	/// </summary>
	private void Grandstand(CanvasItem c)
	{
		PixelPen p = Pen(c);
		double banner = Host.ScrollShown;
		float off = (float)(banner % 320.0);
		// The back wall; the two ranks sit on it.
		p.Box(new Rect2(-20, 116, 1340, 120), new Color("3d4a66"));
		foreach (var (ty, th) in new[] { (172f, 30f), (206f, 26f) })
		{
			p.Box(new Rect2(-20, ty + 4, 1340, th), new Color("56698e"));
			p.Box(new Rect2(-20, ty - 6, 1340, 10), new Color("d8b47a"));  // the rail top
			p.Box(new Rect2(-20, ty + 2, 1340, 3), new Color("8a6a3e"));   // the rail's front face
		}
		for (float x = -off - 20; x < 1340; x += 320f)                  // support columns
			p.Box(new Rect2(x, 116, 14, 120), new Color("2b3550"));
		for (float sx = -(float)(banner % 80) - 80; sx < 1340; sx += 40f)
		{
			// Stripe colour is keyed to world position, not screen slot, so stripes stay fixed as
			// the awning scrolls.
			Color col = (int)System.Math.Floor((sx + banner) / 40.0) % 2 == 0
				? new Color("e8384f") : new Color("f6f1e6");
			p.Box(new Rect2(sx, 104, 40, 18), col);
			p.Oval(new Vector2(sx + 20, 122), new Vector2(20, 9), col);
		}
	}

	/// <summary>A striped hurdle bar on two posts, with its shadow, seen at an angle.</summary>
	private static void Hurdle(CanvasItem c, float x, float y, float height)
	{
		PixelPen p = Pen(c);
		float h = height * 0.95f;
		// Posts are offset diagonally to give the bar an angled look.
		Vector2 a = new Vector2(x + 22f, y - 34f), b = new Vector2(x - 22f, y + 6f);
		StagePixels.Flat(p).Oval((a + b) / 2 + new Vector2(0, 4), new Vector2(34, 8), new Color(0f, 0f, 0f, 0.22f));
		foreach (Vector2 foot in new[] { a, b })
		{
			StagePixels.Stroke(p, foot, foot - new Vector2(0, h), new Color("3a3f55"), 9);
			StagePixels.Stroke(p, foot, foot - new Vector2(0, h), Colors.White, 3);
			StagePixels.Stroke(p, foot + new Vector2(-9, 0), foot + new Vector2(9, 0), new Color("3a3f55"), 5);
		}
		Vector2 s = a - new Vector2(0, h), e = b - new Vector2(0, h);
		StagePixels.Stroke(p, s, e, new Color("3a3f55"), 20);
		StagePixels.Stroke(p, s, e, new Color("e8384f"), 14);
		for (int i = 1; i < 5; i += 2)
			StagePixels.Stroke(p, s.Lerp(e, i / 5f), s.Lerp(e, (i + 1) / 5f), Colors.White, 14);
	}

	private void Tape(CanvasItem c)
	{
		PixelPen p = StagePiece.Pen(c);
		// Posts lean like the hurdles, top post right, bottom left, matching the track's slant.
		Vector2 a = new Vector2(_tapeX + 40, Top), b = new Vector2(_tapeX - 40, Bottom);
		foreach (Vector2 post in new[] { a, b })
		{
			StagePixels.Stroke(p, post, post - new Vector2(0, 96), Colors.White, 8);
			p.Disc(post - new Vector2(0, 96), 8, new Color("e8384f"));
		}
		Vector2 s = a - new Vector2(0, 60), e = b - new Vector2(0, 60);
		if (!_snapped)
			StagePixels.Stroke(p, s, e, new Color("e8384f"), 7);
		else
		{
			// Parted at the break: the two ends flutter up and away, never rejoin.
			float k = StagePixels.Step(_flutter), rise = Mathf.Min(1f, k * 3f);
			Vector2 mid = (s + e) / 2;
			for (int i = 0; i < 2; i++)
			{
				Vector2 end = i == 0 ? s : e;
				Vector2 fly = end.Lerp(mid, 0.8f) + new Vector2(-90f * rise,
					70f * rise + 10f * Mathf.Sin(k * 14f + i));
				StagePixels.Stroke(p, end, fly, new Color("e8384f"), 7);
			}
		}
	}
}
