using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// Seeded, looping life along the course, drawn over the track: butterflies and
// falling leaves over open ground, embers rising out of the lava, grit blowing
// over the peaks, and each segment's set piece -- steam, foam, falls, light
// shafts, wind, drifting sand, seaweed and bubbles.
// All of it a pure function of time: the same hash gives the same hand every frame.
public partial class Ambience : Node2D
{
    public TrackRenderer Track = null!;

    private double _time;
    private float _left, _right;

    private static readonly Color[] Wings =
        { new("fbf8ef"), new("f6d75b"), new("f29ac0"), new("9fd3f2") };

    private FinishBunting _bunting = null!;

    // the width of one cell of ambience: each cell gets its own hashed spot of life
    private const float Spot = 140f;

    public override void _Ready()
    {
        // ShowBehindParent draws the bunting beneath this node's own ambience.
        _bunting = new FinishBunting { Track = Track, ShowBehindParent = true };
        AddChild(_bunting);
    }

    // a low mix (overcast, fog...) hides most of the wings and motes: thin it at
    // the source so the ambience costs what it shows
    public WeatherMix Mix;

    // the last drawn state: time step, weather and the visible range of cells
    private (float, WeatherMix, int, int)? _drawn;

    public void Show(double time, float left, float right, WeatherMix mix)
    {
        _time = time;
        // Widening by one Spot on each side keeps cells whose spot is jittered across the screen
        // edge drawn, so life doesn't pop in at the border.
        _left = left - Spot;
        _right = right + Spot;
        Mix = mix;
        _bunting.Show(time, _left, _right);
        // repaint only when the pixel world changed
        var now = (PixelCanvas.Step((float)time), mix, (int)Mathf.Floor(_left / Spot),
                   (int)Mathf.Floor(_right / Spot));
        // Tuple equality compares every field, so an unchanged time step, weather and cell range
        // skips the redraw entirely.
        if (_drawn == now) return;
        _drawn = now;
        QueueRedraw();
    }

    // the look's crispness in runtime terms -- see PixelCanvas
    private PixelPen Pen => new(this, 2f);
    // a box at a logical offset, grid-aligned in pixel mode
    private static Vector2 OnGrid(Vector2 at) =>
        PixelCanvas.On ? (at / 2f).Floor() * 2f : at.Floor();

    public override void _Draw()
    {
        var geom = Track.Geometry;
        float t = PixelCanvas.Step((float)_time);
        // any clear light lifts the whole world behind clouds, not just the seam
        float light = Mix.Clear + Mix.Sun;
        // cells from a little before the start to a little past the finish
        for (int i = (int)Mathf.Floor(Mathf.Max(_left, -2000f) / Spot);
             i * Spot < Mathf.Min(_right, geom.TotalX + 3000f); i++)
        {
            // The spot lands anywhere inside its own cell, from i*Spot up to (i+1)*Spot, so each
            // cell keeps a fixed, hashed position.
            float at = i * Spot + Hash(i, 1) * Spot;
            // Cells before the start or past the finish map to the first or last segment, since
            // both the lookup position and the index are clamped.
            int seg = Mathf.Clamp(geom.SegmentAt(Mathf.Max(0f, at)), 0, geom.Course.Segments.Length - 1);
            var kind = geom.Course.Segments[seg];
            var look = Track.Theme.Looks[seg];
            // Ground height is sampled only inside 0..TotalX, so cells off either end take the
            // height at the nearest end.
            float ground = geom.MainY(Mathf.Clamp(at, 0f, geom.TotalX));
            // a hashed height above the ground for the motes of this cell
            float high = ground + -24f - 48f + Hash(i, 2) * 9f * 48f;
            float f = Hash(i, 3);
            if (kind != null && kind.Kind == SegmentKind.Hazard && kind.Hazard == Hazard.Embers)
            {
                for (int p = 0; p < 4; p++)
                    Ember(i * Spot + Hash(i, 20 + p) * Spot,
                          ground + -24f + Hash(i, 30 + p) * 7f * 48f,
                          Hash(i, 10 + p), t);
            }
            else if (Track.Theme.Horizon == "peaks")
                // the puff closest to the seam shears into a white plume with the
                // wind -- the whole weather story, from that one motion
                Grit(at, high, f, t, 1f - Mix.Overcast * 0.5f);
            else if (!(look.Secondary != null && look.Cover >= 1f))
            {
                // The chance of a butterfly is 0.6 times the light, so with no clear light or sun
                // there are none, and at a light of about 1.67 or more every cell has one.
                if (f < 0.6f * light)
                    Butterfly(at, high, f, t);
                if (Track.Theme.Horizon == "hills" && Hash(i, 4) < 0.5f)
                    Leaf(at, ground, Hash(i, 5), t);
            }
        }
        SetPieceFx(t);
    }

    // A gliding, flapping pixel butterfly -- drawn on a 2px logical grid.
    private void Butterfly(float x0, float y0, float h, float t)
    {
        var p = OnGrid(new Vector2(x0 + 34f * Mathf.Sin(t * 0.6f + h * 20),
                                   y0 + -18f + 14 * Mathf.Sin(t * 1.4f + h * 9) - 6 * Mathf.Abs(Mathf.Sin(t * 3f + h))));
        // h is in 0..1, so h*1000 is never negative and the modulo always gives a valid palette
        // index.
        var wing = Wings[(int)(h * 1000) % Wings.Length];
        bool open = Mathf.Sin(t * 14f + h * 40) > 0f;
        var body = wing.Darkened(0.45f);
        // The x2 scale makes each unit rect a 2px block, and the transform must be reset
        // afterwards so later draws aren't scaled.
        DrawSetTransform(p, 0, new Vector2(2, 2));
        // body, and wings flapping between open (wide) and closed (slivers edge-on)
        DrawRect(new Rect2(0, -1, 1, 3), body);
        if (open)
        {
            DrawRect(new Rect2(-3, -2, 3, 3), body); DrawRect(new Rect2(1, -2, 3, 3), body);
            DrawRect(new Rect2(-2, -2, 2, 2), wing); DrawRect(new Rect2(1, -2, 2, 2), wing);
            DrawRect(new Rect2(-2, 1, 1, 1), wing); DrawRect(new Rect2(2, 1, 1, 1), wing);
        }
        else
        {
            DrawRect(new Rect2(-1, -3, 1, 3), wing);
            DrawRect(new Rect2(1, -3, 1, 3), wing);
        }
        DrawSetTransform(Vector2.Zero);
    }

    // A pixel leaf tumbling down with a floating-not-falling drift, cycling every
    // seven seconds so a single leaf comes back as a new one.
    private void Leaf(float x0, float ground, float h, float t)
    {
        // Each leaf has a 7 second period, offset by its hash so neighbouring leaves don't fall in
        // step.
        float phase = Mathf.PosMod(t / 7f + h, 1f);
        float drop = 480 * (0.4f + 0.6f * h);
        var p = OnGrid(new Vector2(x0 - phase * 60 + 10 * Mathf.Sin(t * 2.2f + h * 30),
                                   ground + -24f - 120 + phase * drop));
        // The leaf fades over the last 15% of its cycle; for example, phase 0.9 gives a fade of
        // 0.67, so the wrap back to the top is invisible.
        float fade = phase > 0.85f ? (1 - phase) / 0.15f : 1;
        var c = new Color(h < 0.5f ? "6fb04a" : "c9a33d", fade);
        bool tumble = Mathf.Sin(t * 5f + h * 12) > 0f;
        if (PixelCanvas.On)
        {
            var pen = Pen;
            pen.Box(new Rect2(p, new Vector2(tumble ? 6 : 4, tumble ? 4 : 6)), c);
            pen.Dot(p + new Vector2(tumble ? 6 : 0, tumble ? 0 : 6), new Color(c.Darkened(0.35f), fade), 1);
        }
        else
        {
            DrawSetTransform(p, 0, new Vector2(2, 2));
            DrawRect(new Rect2(0, 0, tumble ? 3 : 2, tumble ? 2 : 3), c);
            DrawRect(new Rect2(tumble ? 3 : 0, tumble ? 0 : 3, 1, 1), c.Darkened(0.35f));
            DrawSetTransform(Vector2.Zero);
        }
    }

    // An ember with a dark crust rising out of the lava gaps, cooling as it
    // goes -- fireflies that were rude about it.
    private void Ember(float x0, float y0, float h, float t)
    {
        // Each ember has a period of 1/0.45, about 2.2 seconds; it rises 90 and drifts 12 to the
        // left over one cycle.
        float phase = Mathf.PosMod(t * 0.45f + h, 1f);
        var p = OnGrid(new Vector2(x0 + 8 * Mathf.Sin(t * 3f + h * 17) - phase * 12,
                                   y0 + 10 - phase * 90));
        var c = new Color("fff3a8").Lerp(new Color("ff6a1e"), phase);
        // The ember shrinks from 8 to 6 once it passes 45% of its rise.
        float size = phase < 0.45f ? 8 : 6;
        // The fade is quadratic: phase 0.5 still gives 0.75, so embers stay bright for most of
        // their climb.
        float fade = 1 - phase * phase;
        // a glow, a dark crust and the hot core, stacked as boxes
        if (PixelCanvas.On)
        {
            var pen = Pen;
            pen.Box(new Rect2(p - new Vector2(4, 4), new Vector2(size + 8, size + 8)),
                    new Color(1f, 0.6f, 0.2f, 0.5f * fade));
            pen.Box(new Rect2(p - new Vector2(2, 2), new Vector2(size + 4, size + 4)),
                    new Color(0.35f, 0.06f, 0.02f, fade));
            pen.Box(new Rect2(p, new Vector2(size, size)), new Color(c, Mathf.Min(1f, fade * 1.5f)));
        }
        else
        {
            DrawRect(new Rect2(p - new Vector2(4, 4), new Vector2(size + 8, size + 8)),
                     new Color(1, 0.6f, 0.2f, 0.25f * fade));
            DrawRect(new Rect2(p - new Vector2(2, 2), new Vector2(size + 4, size + 4)),
                     new Color(0.35f, 0.06f, 0.02f, 0.8f * fade));
            DrawRect(new Rect2(p, new Vector2(size, size)), new Color(c, fade));
        }
    }

    // the peaks have weather: a puff at the seam shears into a white plume when
    // the wind runs. The plume's strength carries the overcast.
    private void Grit(float x0, float y0, float h, float t, float strength)
    {
        float shear = Mathf.Max(0f, Mathf.Sin(t * 0.5f + x0 * 0.002f));   // slow gusts, not a strobe
        // Weak gusts, or heavy overcast cutting the strength, draw nothing at all, which keeps
        // faint flicker off the peaks.
        if (shear * strength < 0.2f) return;
        for (int p = 0; p < 4; p++)
        {
            // Truncating x0 to an int keys each puff to its position, so the same spot always gets
            // the same four particles.
            float offset = Hash((int)x0 + p, 7);
            float phase = Mathf.PosMod(t * (0.6f + offset * 0.5f) + offset, 1f);   // steady travel
            var pt = OnGrid(new Vector2(x0 + 60 - phase * 160,
                                        y0 + p * 9 - 8 * Mathf.Sin(phase * Mathf.Pi)));
            if (PixelCanvas.On)
            {
                // Width and colour both come from the same hash, so the wide particles are always
                // the tinted ones only when the offset is at least 0.6.
                Pen.Box(new Rect2(pt, new Vector2(offset < 0.5f ? 2 : 4, 2)), new Color(offset < 0.6f ? "f2f5fa" : "c8b496",
                    Mathf.Min(1f, 1.2f * shear * strength * Mathf.Sin(phase * Mathf.Pi))));
            }
            else
            {
                DrawRect(new Rect2(pt, new Vector2(offset < 0.5f ? 2 : 4, 2)),
                    new Color(offset < 0.6f ? "f2f5fa" : "c8b496", 0.8f * shear * strength *
                        Mathf.Sin(phase * Mathf.Pi)));
            }
        }
    }

    // 0..1, a pure function of its inputs: the same hand every frame
    private static float Hash(int a, int b)
        => Mathf.PosMod(Mathf.Sin(a * 12.9898f + b * 78.233f) * 43758.5453f, 1f);

    // A filled rect, snapped like the particles; in pixel mode its alpha is lifted
    // so the thin boxes still read against the grid.
    private void Box(Rect2 rect, Color color)
    {
        // The 1.6x alpha is capped at 1, so an alpha of 0.7 or more draws fully opaque in pixel
        // mode.
        if (PixelCanvas.On) Pen.Box(rect, new Color(color, Mathf.Min(1f, color.A * 1.6f)));
        else DrawRect(rect, color);
    }

    // pixel-art set pieces, one pass per piece among the segments on screen -- vents
    // steam, water carries foam, falls spray, light comes down in shafts, wind and
    // sand blow, and the deep has seaweed and bubbles.
    private void SetPieceFx(float t)
    {
        var geom = Track.Geometry;
        for (int i = 0; i < geom.Course.Segments.Length; i++)
        {
            // StartX is read at i+1, so it must hold one more entry than there are segments.
            float x0 = geom.StartX[i], x1 = geom.StartX[i + 1];
            // Segments wholly outside the widened view are skipped before any set piece is drawn.
            if (x1 < _left || x0 > _right) continue;
            switch (Track.Theme.Looks[i].Set)
            {
                case "vents":
                    // where the 3D props draw the vents solid, they are not steamed here
                    if (TrackRenderer.Props3d && Hd2d.Hd2dTerrain.SolidVents(geom.Course.Segments[i].Kind)) break;
                    foreach (var (at, phase) in TrackRenderer.VentSpots(geom, x0, x1))
                        Steam(at, Mathf.PosMod(t / 2.4f + phase, 1f));
                    break;
                case "river":
                case "current":
                    Foam(x0, x1, t, true);
                    break;
                case "sea":
                    Foam(x0, x1, t, false);
                    break;
                case "waterfall":
                    Falls(x0, x1, t);
                    break;
                case "clearing":
                    Shafts(x0, x1, t, new Color(1f, 0.98f, 0.8f));
                    break;
                case "glide":
                case "jump":
                    Wind(x0, x1, t);
                    break;
                case "dunes":
                    Drift(x0, x1, t);
                    break;
                case "dive":
                    Shafts(x0, x1, t, new Color(0.7f, 0.92f, 1f));
                    Seaweed(x0, x1, t);
                    Bubbles(x0, x1, t);
                    break;
            }
        }
    }

    // scalding clouds pulse out of a vent: rings swelling and thinning on a
    // 2.4 second beat, out of phase across the vents.
    private void Steam(Vector2 at, float u)
    {
        bool crisp = PixelCanvas.On;
        // Only the first 55% of the cycle, about 1.3 seconds, puffs; the remainder shows just the
        // faint wisp.
        if (u > 0.55f)
        {
            // between puffs, a faint wisp over the vent
            if (crisp) Pen.Disc(at + new Vector2(0, -6), 5, new Color(1, 1, 1, 0.5f));
            else DrawCircle(at + new Vector2(0, -6), 5, new Color(1, 1, 1, 0.25f));
            return;
        }
        float rise = u / 0.55f;
        for (int p = 0; p < 6; p++)
        {
            float pu = Mathf.PosMod(rise + p / 6f, 1f);
            var c = at + new Vector2(6 * Mathf.Sin(p * 2.1f + pu * 5), -pu * 150);
            // The radius term ramps in over the first quarter of the puff, so rings don't appear
            // at full opacity.
            float r = 0.55f * (1 - pu) * Mathf.Min(1f, rise * 4f);
            if (crisp)
            {
                // every wisp sits on a darker disc a little below it: a silhouette,
                // not a translucent mist -- and the radii round to even
                float rr = Mathf.Round((8 + 18 * pu) / 2) * 2;
                Pen.Disc(c + new Vector2(0, 2), rr, new Color(0.72f, 0.74f, 0.8f, Mathf.Min(1f, r * 1.8f)));
                Pen.Disc(c, rr - 2, new Color(0.97f, 0.97f, 0.99f, Mathf.Min(1f, r * 1.8f)));
            }
            else DrawCircle(c, 8 + 18 * pu, new Color(0.95f, 0.95f, 0.97f, r));
        }
    }

    // Water drifts through in 40px columns against the stationary ground, so the
    // band slides along the terrain instead of around it. Across a channel white
    // specks rise and a streak foams along the far bank.
    private void Foam(float x0, float x1, float t, bool across)
    {
        var geom = Track.Geometry;
        float l = Mathf.Max(x0, _left), r = Mathf.Min(x1, _right);
        float deep = 336f;
        float w = 40f;   // the column pitch
        // Starting on a multiple of the pitch pins each column to the world rather than to the
        // view, so columns don't shimmer as the camera scrolls.
        for (float x = Mathf.Floor(l / w) * w; x < r; x += w)
        {
            int col = (int)(x / w);
            // Sampling inside the segment stops columns at its edges from reading a neighbouring
            // segment's surface.
            float ground = geom.SurfaceY(Mathf.Clamp(x, x0, x1), true) + -24f;
            if (across)
            {
                // the reed-boat water read, at pixel detail: white specks rise off the
                // surface and fizz to nothing, over a band that swells over the current
                for (int b = 0; b < 3; b++)
                {
                    float rise = Mathf.PosMod(Hash(col, 60 + b) + t * 0.35f, 1f);
                    Box(new Rect2(x + Hash(col, 70 + b) * 30f, ground + rise * deep, 3, 12),
                        new Color(1, 1, 1, 0.5f * Mathf.Sin(Mathf.Pi * rise)));
                }
                Box(new Rect2(x, ground + deep - 4 + 3 * Mathf.Sin(t * 3f + col), w, 5),
                    new Color(1, 1, 1, 0.55f));
            }
            else
            {
                // down a channel or along a shore: 3px streaks, two per column,
                // sliding down through the water and bowing as they go
                for (int i = 0; i < 2; i++)
                {
                    // Each column has two streaks half a cycle apart, with a slow period of
                    // 1/0.12, about 8.3 seconds.
                    float u = Mathf.PosMod(i * 0.5f + t * 0.12f + 0.03f * Mathf.Sin(x * 0.01f), 1);
                    float bow = 4 * Mathf.Sin(x * 0.05f + t * 2f + i);
                    Box(new Rect2(x, ground + u * deep + bow, w, 3),
                        new Color(1, 1, 1, 0.45f * Mathf.Sin(Mathf.Pi * u)));
                }
            }
        }
    }

    // chunks of white billow down the face in staggered 14px columns, falling a
    // head at a time, with spray at the foot.
    private void Falls(float x0, float x1, float t)
    {
        var geom = Track.Geometry;
        const float deep = 336f;
        const float w = 14f;
        // Columns are aligned to the 14px pitch and clipped to both the segment and the view.
        for (float x = Mathf.Floor(Mathf.Max(x0, _left) / w) * w; x < Mathf.Min(x1, _right); x += w)
        {
            int col = (int)(x / w);
            float gy = geom.SurfaceY(Mathf.Clamp(x, x0, x1), true) + -24f;
            for (int i = 0; i < 2; i++)
            {
                // The hash staggers the columns; 1.2 cycles per second makes the fall much faster
                // than the foam.
                float u = Mathf.PosMod(Hash(col, 80 + i) + t * 1.2f, 1f);
                Box(new Rect2(x + 4 * i, gy + u * deep - 20, 3, 26), new Color(1, 1, 1, 0.5f));
            }
        }
        // the spray at the foot
        float fy = geom.SurfaceY(x0, true) + -24f + deep / 2;
        for (int i = 0; i < 10; i++)
        {
            float u = Mathf.PosMod(t * 0.8f + i / 10f, 1f);
            if (PixelCanvas.On) Pen.Disc(new Vector2(x0 + (i - 5) * 12, fy - u * 50f),
                Mathf.Round((8 + 10 * u) / 2) * 2, new Color(1, 1, 1, 0.8f * (1 - u)));
            else DrawCircle(new Vector2(x0 + (i - 5) * 12, fy - u * 50f), 8 + 10 * u,
                new Color(1, 1, 1, 0.4f * (1 - u)));
        }
    }

    // slanted shafts of light coming down through the canopy or the water,
    // swelling and fading slowly, each out of step with its neighbours
    private void Shafts(float x0, float x1, float t, Color light)
    {
        var geom = Track.Geometry;
        for (float x = x0 + 40; x < x1; x += 110)
        {
            // The column index feeds the sine phase, so adjacent shafts breathe out of step.
            int col = (int)(x / 110);
            float top = geom.SurfaceY(x, true);
            float a = 0.1f + 0.06f * Mathf.Sin(t * 0.8f + col);
            float y = top + -24f - 288f;
            float end = top + 312f;
            if (PixelCanvas.On)
            {
                // the shaft as 2px rows stepped along the slant, its alpha
                // quantised into three bands so it keeps its crispness
                var pen = new PixelPen(this, 2f, default, false);
                int steps = Mathf.CeilToInt((end - y) / 2f);
                for (int s = 0; s < steps; s++)
                {
                    // The band drops from 1 through 2/3 to 1/3 down the shaft, and the alpha is
                    // rounded to steps of 1/40 to keep it crisp.
                    float f = (float)s / steps, band = Mathf.Floor((1 - f) * 3 + .999f) / 3;
                    pen.Box(new Rect2(x + 100 * f, y + s * 2f, 40 + 40 * f, 2f),
                            new Color(light, Mathf.Round(a * band * 40f) / 40f));
                }
            }
            else
            {
                DrawPolygon(new[]
                {
                    new Vector2(x, y),         new Vector2(x + 40, y),
                    new Vector2(x + 140, end), new Vector2(x + 80, end)
                },
                new[] { new Color(light, a), new Color(light, a), new Color(light, 0), new Color(light, 0) });
            }
        }
    }

    // streaks blowing along a runway on a slant, 14 of them drifting and resetting
    // out of phase -- you can read which way it's running without the hurdle.
    private void Wind(float x0, float x1, float t)
    {
        var geom = Track.Geometry;
        for (int i = 0; i < 14; i++)
        {
            // Subtracting time moves u downward, so streaks travel from x1 toward x0 and wrap back
            // to x1.
            float u = Mathf.PosMod(Hash(i, 90) - t * 0.25f, 1f);   // travelling against the run, reading as wind
            float x = Mathf.Lerp(x0, x1, u);
            float y = geom.SurfaceY(Mathf.Clamp(x, x0, x1), true) + -24f - 48f * (0.5f + 3f * Hash(i, 91)) + 336f * Hash(i, 92) * 0.6f;
            float len = 40 + 60 * Hash(i, 93);
            if (PixelCanvas.On) Pen.Line(new Vector2(x, y), new Vector2(x + len, y - len * 0.12f),
                new Color(1, 1, 1, 0.9f * Mathf.Sin(Mathf.Pi * u)), 1);
            else DrawLine(new Vector2(x, y), new Vector2(x + len, y - len * 0.12f),
                new Color(1, 1, 1, 0.45f * Mathf.Sin(Mathf.Pi * u)), 2);
        }
    }

    // gold sand blows across the dunes, 40 dashes phased across the run and out
    // of step with each other, gusting together on a slow breeze.
    private void Drift(float x0, float x1, float t)
    {
        var geom = Track.Geometry;
        float breeze = 0.6f + 0.4f * Mathf.Sin(t * 0.7f);
        for (int i = 0; i < 40; i++)
        {
            // Each dash has its own speed between 0.12 and 0.18 cycles per second, so they spread
            // apart even though they share the breeze.
            float u = Mathf.PosMod(Hash(i, 100) + t * (0.12f + 0.06f * Hash(i, 101)), 1f);
            float x = Mathf.Lerp(x0, x1, u);
            // Dashes are placed across the whole segment and then culled to the view, so their
            // positions don't depend on the camera.
            if (x < _left || x > _right) continue;
            float y = geom.SurfaceY(Mathf.Clamp(x, x0, x1), true) + -24f - 10
                + (336f + 20) * Hash(i, 102);
            float len = 30 + 50 * Hash(i, 103);
            if (PixelCanvas.On) Pen.Line(new Vector2(x, y), new Vector2(x + len, y + 2),
                new Color(0.93f, 0.8f, 0.55f, 0.9f * breeze * Mathf.Sin(Mathf.Pi * u)), 1);
            else DrawLine(new Vector2(x, y), new Vector2(x + len, y + 2),
                new Color(0.93f, 0.8f, 0.55f, 0.5f * breeze * Mathf.Sin(Mathf.Pi * u)), 2);
        }
    }

    // Green fronds rooted at two depths, swaying with the current.
    private void Seaweed(float x0, float x1, float t)
    {
        var geom = Track.Geometry;
        for (float x = x0 + 20; x < x1; x += 34)
        {
            if (x < _left || x > _right) continue;
            int col = (int)(x / 34);
            float top = geom.SurfaceY(x, true);
            // There are two roots per column: one at the surface and one deeper, jittered by up to
            // 20.
            foreach (float y in new[] { top + -24f - 2, top + 312f + 30f + 20 * Hash(col, 110) })
            {
                // The depth feeds the hash, so the two fronds in a column usually differ in
                // height.
                float h = 50 + 70 * Hash(col, 111 + (int)y % 3);
                var c = new Color("2f8a4c").Lerp(new Color("6fbf5a"), Hash(col, 112));
                var pts = new Vector2[8];
                for (int p = 0; p < pts.Length; p++)
                {
                    // u runs 0..1 along the frond, so the root stays fixed and only the tip sways
                    // the full 10.
                    float u = p / (pts.Length - 1f);
                    pts[p] = new Vector2(x + 10 * u * Mathf.Sin(t * 1.3f + col + u * 3), y - h * u);
                }
                // pixel mode: every segment is its own pen line, a dark body under a lighter face
                if (PixelCanvas.On)
                {
                    var pen = Pen;
                    for (int p = 1; p < pts.Length; p++) pen.Line(pts[p - 1], pts[p], c.Darkened(0.3f), 3);   // 3px body
                    for (int p = 1; p < pts.Length; p++) pen.Line(pts[p - 1], pts[p], c, 2);                   //  with a 2px face
                }
                else { DrawPolyline(pts, c.Darkened(0.3f), 7); DrawPolyline(pts, c, 4); }
            }
        }
    }

    // bubbles drifting up and off, each wandering as it goes -- the visibility
    // filter, as atmosphere.
    private void Bubbles(float x0, float x1, float t)
    {
        var geom = Track.Geometry;
        for (int i = 0; i < 30; i++)
        {
            float x = Mathf.Lerp(x0, x1, Hash(i, 120));
            if (x < _left || x > _right) continue;
            // bubbles rise from the seabed
            float u = Mathf.PosMod(t * (0.25f + 0.2f * Hash(i, 121)) + Hash(i, 122), 1f);
            // Bubbles start 312 below the surface and rise 576 over one cycle.
            float y = geom.SurfaceY(x, true) + 312f - u * 12 * 48f;
            var c = new Vector2(x + 6 * Mathf.Sin(t * 3f + i), y);
            float r = 3 + 3 * Hash(i, 123);
            // under pixel mode, a tiny ring is a staircase and a tiny glint is noise
            if (PixelCanvas.On)
            {
                // The ring radius never goes below 4, since smaller rings break into stair-steps
                // on the grid.
                float rr = Mathf.Max(4f, Mathf.Round(r));
                Pen.Ring(c, rr, new Color(0.85f, 0.95f, 1f, Mathf.Min(1f, 1.4f * (1 - u))), 1);
                Pen.Dot(c + new Vector2(-rr * 0.4f, -rr * 0.4f), new Color(1, 1, 1, Mathf.Min(1f, 1.6f * (1 - u))), 1);
            }
            else
            {
                DrawArc(c, r, 0, Mathf.Tau, 10, new Color(0.85f, 0.95f, 1f, 0.7f * (1 - u)), 1.5f);
                DrawCircle(c + new Vector2(-r * 0.35f, -r * 0.35f), 1, new Color(1, 1, 1, 0.8f * (1 - u)));
            }
        }
    }
}
