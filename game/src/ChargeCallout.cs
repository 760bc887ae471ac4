using Godot;
using TorsaTec.Sim;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>The signature fork's beat, called out: a banner naming the racer, with the art lifting
/// from the flank to the card. No Godot scene, all draw calls, left-anchored over its column so it
/// reads as the card's own banner.</summary>
public partial class ChargeCallout : Control
{
	/// <summary>Reserved band height (px).</summary>
	public const float Height = 64;
	private const float Face = 52; // The racer's art at the card's left edge.
	private const float In = 0.25f; // Seconds to lift off the flank.
	private const float Out = 0.30f; // Seconds to settle.
	/// <summary>
	/// Hold includes both ramps, so the full-strength span is 4.0 - 0.25 - 0.30 = 3.45 s.
	/// </summary>
	private const float Hold = 4.0f; // Total time the beat shows, In and Out included.
	private const float Tip = 16;

	/// <summary>
	/// Filled in event order by Setup, which Current relies on to show the earliest beat still
	/// live.
	/// </summary>
	private readonly List<Charge> _calls = new();
	private int _me = -1;
	private double _time;
	private Rect2 _spot; // The racer's portrait on its flank, leader frame.
	private bool _hidden;

	public static readonly Color Pink = new("f0457a");
	static readonly Color Navy = new("1f2a44");
	static readonly Color Edge = new("0e1424");
	static readonly Color PinkText = new("ff8fb4");

	private sealed record Charge(double At, int Racer, string Name, Texture2D Portrait);

	/// <summary>The racer's fork charges this race, in time order (the sim emits signature charges as
	/// events; none when this format fires no signature).</summary>
	public void Setup(RaceResult r)
	{
		_calls.Clear();
		foreach (var e in r.Events)
		{
			// Events pointing outside the racer table are skipped rather than indexing out of
			// range.
			if (e.Kind != RaceEventKind.Charge || e.Racer < 0 || e.Racer >= r.Racers.Length) continue;
			var info = r.Racers[e.Racer];
			var game = GameContent.SpriteFor(info);
			// Shouting.png when the sprite set has one, else the set's plain portrait.
			var path = $"res://content/pokemon/battle/portraits/{game}/Shouting.png";
			var face = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : SpriteSet.Get(game).Portrait;
			// Event ticks become seconds at 20 ticks per second, so tick 100 starts the beat at
			// 5.0 s.
			_calls.Add(new Charge(e.Tick / 20.0, e.Racer, GameText.Name(info.Species), face));
		}
		QueueRedraw();
	}

	/// <summary>`hidden` blanks the beat wholesale — the caller's memory of "no live HUD right now":
	/// not the player's racer, not Live.</summary>
	public void UpdateFrame(double time, int me, Rect2 spot, bool hidden)
	{
		_time = time;
		_me = me;
		_spot = spot;
		_hidden = hidden;
		var a = 0f;
		if (!hidden && Current() is { } c)
		{
			var e = (float)(_time - c.At);
			// Alpha is the smaller of the fade-in and fade-out ramps: 0.125 s in gives 0.5, and
			// 3.85 s in gives 0.5 as well.
			a = Mathf.Min(Mathf.Clamp(e / In, 0, 1), Mathf.Clamp((Hold - e) / Out, 0, 1));
		}
		// Pixel mode: the beat's one alpha on the quarter grid.
		if (PixelCanvas.On) a = Mathf.Round(a * 4) / 4;
		// Alpha goes through SelfModulate, so the draw code stays at full color and fading costs
		// no redraw math.
		SelfModulate = new Color(1, 1, 1, a);
		QueueRedraw();
	}

	private Charge Current()
	{
		foreach (var c in _calls)
			if (c.Racer == _me && c.At <= _time && _time < c.At + Hold) return c;
		return null;
	}

	/// <summary>True while a charge beat is showing for the player's racer — the neighboring
	/// chips yield while it holds the card.</summary>
	public bool Showing => !_hidden && Current() != null;

	public override void _Draw()
	{
		if (_hidden || Current() is not { } c) return;
		var t = (float)(_time - c.At);
		// Cubic ease-out: halfway through In the lift is already 1 - 0.5³ = 0.875.
		var k = 1 - Mathf.Pow(1 - Mathf.Clamp(t / In, 0, 1), 3); // The lift, eased out.
		var fall = Mathf.Clamp((t - (Hold - Out)) / Out, 0, 1); // The settle, at the end.
		// Pixel mode: the lift and the settle progress in quarter steps.
		if (PixelCanvas.On)
		{
			k = Mathf.Round(k * 4) / 4;
			fall = Mathf.Round(fall * 4) / 4;
		}
		// Off the flank, then onto the card.
		var x = _spot.Position.X + (1 - k) * 90 - fall * 40;
		// Rounded to whole pixels so the band doesn't shimmer between subpixel positions.
		DrawBand(c, new Vector2(x, _spot.Position.Y).Round(), t);
	}

	/// <summary>The banner: a navy plate with a pink rail and a pointed tip, the racer's art at
	/// its left and the name beside it.</summary>
	private void DrawBand(Charge c, Vector2 at, float t)
	{
		var w = Mathf.Max(Size.X - at.X, Face + Tip + 120);
		Vector2[] band = [at, at + new Vector2(w - Tip, 0), at + new Vector2(w, Height / 2), at + new Vector2(w - Tip, Height), at + new Vector2(0, Height)];
		DrawColoredPolygon(band, Navy);
		DrawPolyline([.. band, at], Edge, 2);
		DrawRect(new Rect2(at, new Vector2(4, Height)), Pink);
		if (c.Portrait != null) DrawTextureRect(c.Portrait, new Rect2(at + new Vector2(8, (Height - Face) / 2), new Vector2(Face, Face)), false);
		DrawString(UiTheme.Display, at + new Vector2(Face + 16, Height / 2 + 8), c.Name, width: w - Face - Tip - 24, fontSize: 22, modulate: PinkText);
	}
}
