using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>How much of each weather the scene is right now, as four weights.
/// Clear is what the remaining weight leaves over.</summary>
public readonly record struct WeatherMix(float Rain, float Sun, float Sand, float Snow)
{
    /// <summary>
    /// Clamped at zero, so weights that add up past 1 leave no clear share rather than a negative
    /// one.
    /// </summary>
    public float Clear => Mathf.Max(0f, 1 - Rain - Sun - Sand - Snow);
    /// The share of the overcast weathers: rain, snow and sand.
    public float Overcast => Rain + Snow + Sand;
    public static WeatherMix Only(Weather w) => w switch
    {
        Weather.Rain => new(1, 0, 0, 0),
        Weather.Sun => new(0, 1, 0, 0),
        Weather.Sandstorm => new(0, 0, 1, 0),
        Weather.Snow => new(0, 0, 0, 1),
        _ => default,
    };
    public static WeatherMix Lerp(WeatherMix a, WeatherMix b, float t) => new(
        Mathf.Lerp(a.Rain, b.Rain, t), Mathf.Lerp(a.Sun, b.Sun, t),
        Mathf.Lerp(a.Sand, b.Sand, t), Mathf.Lerp(a.Snow, b.Snow, t));
    /// Weighted blend of one colour per weather (alpha is blended by the same
    /// weights, which keeps the clear sky's transparency across wetter blends).
    public Color Blend(Color clear, Color rain, Color sun, Color sand, Color snow)
    {
        var rgb = clear * Clear + rain * Rain + sun * Sun + sand * Sand + snow * Snow;
        return new Color(rgb.R, rgb.G, rgb.B,
            clear.A * Clear + rain.A * Rain + sun.A * Sun + sand.A * Sand + snow.A * Snow);
    }
}

/// <summary>The weather over a race: a list of turns read off the frame
/// stream, each eased in with a smoothstep over RollIn seconds, evaluated as a
/// pure function of race time.</summary>
public sealed class WeatherTimeline
{
    /// The crossfade, in seconds.
    public const double RollIn = 4;
    /// A steady timeline never changes its weather.
    bool _steady;
    readonly List<(double Time, Weather Was)> _turns = new();

    WeatherTimeline() { }
    /// A timeline that holds one weather throughout.
    public static WeatherTimeline Steady(Weather weather) =>
        new() { _steady = true, _turns = { (double.NegativeInfinity, weather) } };

    public WeatherTimeline(RaceResult result)
    {
        var frames = result.Frames;
        // The first turn sits at negative infinity, so the search below always finds an entry and
        // index 0 returns a pure weather. With no frames, the race is clear.
        _turns.Add((double.NegativeInfinity,
            frames.Count > 0 ? frames[0].Weather : Weather.Clear));
        for (var i = 1; i < frames.Count; i++)
            if (frames[i].Weather != frames[i - 1].Weather)
                _turns.Add((frames[i].Tick / 20.0, frames[i].Weather));
    }

    public WeatherMix At(double time)
    {
        var i = 0;
        while (i + 1 < _turns.Count && _turns[i + 1].Time <= time) i++;
        var end = WeatherMix.Only(_turns[i].Was);
        if (i == 0) return end;
        // Evaluating the mix just before this turn means a turn that lands mid-crossfade starts
        // from the partly blended mix, not the pure earlier weather. Recursion depth is bounded by
        // the turn index.
        var before = At(_turns[i].Time - 1e-6);
        var t = (float)Math.Clamp((time - _turns[i].Time) / RollIn, 0.0, 1.0);
        // Smoothstep eases both ends of the fade: t = 0.25 gives 0.156, and t = 0.5 gives 0.5.
        return WeatherMix.Lerp(before, end, t * t * (3 - 2 * t));
    }

    /// How much of the ground is snow. On a steady timeline it is just the
    /// snow weight; otherwise it is summed over the race in quarter-second
    /// steps: snow piles up slowly while more than half the mix is snow and
    /// melts away otherwise. The sum is a pure function of time.
    public float SnowCover(double time)
    {
        // A steady timeline's snow weight never changes, so the cover needs no summing.
        if (_steady) return At(0).Snow;
        var cover = 0.0;
        // Every call replays the race from zero, so its cost grows with the time asked for and
        // with the number of turns.
        for (var u = 0.0; u < time; u += 0.25)
        {
            var snow = At(u).Snow;
            // Above half snow, cover grows by snow/50 per second, so full snow takes 50 s to cover
            // the ground. Otherwise it melts at 1/15 per second, so full cover is gone in 15 s.
            // The clamp keeps the cover in 0..1.
            cover = Math.Clamp(cover + 0.25 * (snow > 0.5f ? snow / 50 : -1.0 / 15), 0, 1);
        }
        return (float)cover;
    }
}

/// <summary>The weather layer behind the track: rain, snow and sand particles
/// and the course's fog or heat overlay. It is a pure function of the current
/// mix and the clock -- every particle position is a pure function of time and
/// the mix's weight, so a paused race freezes in place.</summary>
public partial class WeatherFx : Node2D
{
    public WeatherMix Mix;
    /// Race clock in seconds (display scale included).
    public double Time;
    /// The course backdrop's own weather overlay, drawn over the rain and under
    /// the snow and sand.
    public string Overlay; // "Fog" | "Heat_Wave" | null
    /// The BG's own horizontal scroll, which the overlay tiles with.
    public float CameraX;

    void DrawOverlay(Vector2 size, float t)
    {
        var tex = GameContent.Texture($"tiles/weather/{Overlay}.png");
        if (tex == null) return;
        // On the pixel canvas the overlay tiles snap to a grid of their own
        // scale, so a fog drift or heat shimmer steps rather than glides.
        var px = PixelCanvas.On ? SpeedFx.ScreenPixel : 1;
        // The overlay scale is rounded to a whole multiple of the screen pixel and is never below
        // one pixel. With px = 2, a scale of 3 becomes 4.
        float Scale(float s) => px == 1 ? s : px * Math.Max(1, Mathf.Round(s / px));
        float Snap(float v, float s) => px == 1 ? v : Mathf.Floor(v / s) * s;
        if (Overlay == "Fog")
        {
            // Fog: a whitish haze over everything, plus two layers of
            // texture drifting at different speeds.
            DrawRect(new Rect2(Vector2.Zero, size),
                new Color(0.92f, 0.9f, 0.98f, 0.12f));
            var s = Scale(3);
            var w = tex.GetWidth() * s;
            var h = tex.GetHeight() * s;
            for (var p = 0; p < 2; p++)
            {
                // PosMod keeps the offset in [0, w), so starting each row at -x always covers the
                // left edge. The second layer drifts faster and is shifted by half a tile.
                var x = Snap(Mathf.PosMod(CameraX * (0.3f + 0.3f * p) + t * (12 + 10 * p), w), s);
                for (var y = -Snap(p * h / 2f, s); y < size.Y; y += h)
                    for (var rx = -x; rx < size.X; rx += w)
                        DrawTextureRect(tex, new Rect2(rx, y, w, h), false, new Color(1, 1, 1, 0.16f));
            }
        }
        else if (Overlay == "Heat_Wave")
        {
            // Heat: an orange wash plus the texture drifting up over the
            // lower part of the screen.
            DrawRect(new Rect2(Vector2.Zero, size), new Color(1, 0.55f, 0.25f, 0.08f));
            var s = Scale(4);
            var w = tex.GetWidth() * s;
            var h = tex.GetHeight() * s;
            // The upward drift wraps every tile height, so starting the rows one offset higher
            // leaves no gap at the 45% line.
            var oy = Snap(Mathf.PosMod(t * 30, h), s);
            for (float y = Snap(size.Y * 0.45f, s) - oy; y < size.Y; y += h)
                for (var x = -Snap(Mathf.PosMod(CameraX * 0.5f, w), s); x < size.X; x += w)
                    DrawTextureRect(tex, new Rect2(x, y, w, h), false, new Color(1, 1, 1, 0.07f));
        }
    }

    readonly RandomNumberGenerator _rng = new() { Seed = 7 };
    readonly List<Vector3> _particles = new(); // x, y, depth
    public override void _Process(double delta)
    {
        if (_particles.Count == 0)
            for (var i = 0; i < 320; i++) _particles.Add(new Vector3(_rng.Randf(), _rng.Randf(), _rng.Randf()));
        QueueRedraw();
    }
    public override void _Draw()
    {
        var size = GetViewportRect().Size;
        var t = (float)Time;
        // A particle's position is its seed spread over the screen, moved by
        // its velocity times the clock and wrapped around the edges.
        Vector2 At(Vector3 p, Vector2 v) => new(
            Mathf.PosMod(p.X * size.X + v.X * t, size.X),
            Mathf.PosMod(p.Y * size.Y + v.Y * t, size.Y));
        // On the pixel canvas the particles are drawn with the pixel pen on
        // the screen-pixel grid instead of smooth lines and rects.
        var pp = new PixelPen(this, SpeedFx.ScreenPixel);
        if (Mix.Rain > 0.01f)
        {
            // Nearer drops fall faster; on the pixel canvas they are short
            // streaks on the screen-pixel grid.
            var pixelRain = PixelCanvas.On;
            // The first n particles are the ones drawn, so raising a weight adds drops without
            // moving the ones already shown. For example, rain 0.5 draws 160 of 320.
            var n = (int)(_particles.Count * Mix.Rain);
            for (var i = 0; i < n; i++)
            {
                var p = _particles[i];
                // Drop speed scales from 0.8× to 1.2× with depth.
                var q = At(p, new Vector2(-260, 1100) * (0.8f + 0.4f * p.Z));
                if (pixelRain)
                    pp.Line(q, q + new Vector2(-1.2f, 5 + p.Z) * SpeedFx.ScreenPixel,
                        new Color(0.82f, 0.88f, 1, p.Z < 0.5f ? 0.3f : 0.45f));
                else
                    DrawLine(q, q + new Vector2(-5, 20), new Color(0.82f, 0.88f, 1, 0.45f + 0.2f * p.Z), 1.5f);
            }
        }
        // Drawn here so the overlay sits over the rain and under the snow and sand.
        if (Overlay != null)
            DrawOverlay(size, t);
        if (Mix.Snow > 0.01f)
        {
            var n = (int)(_particles.Count * Mix.Snow);
            for (var i = 0; i < n; i++)
            {
                var p = _particles[i];
                var q = At(p, new Vector2(-30 - 20 * p.Z, 70 + 50 * p.Z));
                q.X += 10 * Mathf.Sin(t * 1.3f + p.Z * 20);
                // Flakes sway as they fall. On the pixel canvas the
                // lowest-depth ones are sparkles and the rest dots; otherwise
                // they are squares of 4, 3 or 2 px by depth.
                var s = p.Z < 0.3f ? 4 : p.Z < 0.7f ? 3 : 2;
                if (PixelCanvas.On)
                    if (p.Z < 0.3f) pp.Sparkle(q, 1, new Color(1, 1, 1, 0.9f));
                    else pp.Dot(q, new Color(1, 1, 1, 0.9f));
                else
                    DrawRect(new Rect2(Mathf.Floor(q.X), Mathf.Floor(q.Y), s, s), new Color(1, 1, 1, 0.9f));
            }
        }
        if (Mix.Sand > 0.01f)
        {
            var n = (int)(_particles.Count * Mix.Sand);
            DrawRect(new Rect2(Vector2.Zero, size), new Color(0.86f, 0.68f, 0.38f, 0.3f * Mix.Sand));
            for (var i = 0; i < n; i++)
            {
                var p = _particles[i];
                var q = At(p, new Vector2(-760 - 300 * p.Z, 70));
                if (PixelCanvas.On)
                    // Wind-streaked grit: a mostly-horizontal stroke on the
                    // screen-pixel grid, its alpha held to quarter steps.
                    pp.Line(q, q + new Vector2(5 + 8 * p.Z, 0.3f) * SpeedFx.ScreenPixel,
                        new Color(0.95f, 0.82f, 0.55f, Mathf.Round(0.7f * Mix.Sand * 4) / 4));
                else
                    DrawLine(q, q + new Vector2(16 + 24 * p.Z, 1), new Color(0.95f, 0.82f, 0.55f, 0.7f * Mix.Sand), 3);
            }
        }
    }
}
