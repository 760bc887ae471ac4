using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

// A bat racer's cutaway in a dark cavern over an underground lake. The
// close-up has the lead climb to the lake's edge and let out a
// supersonic call. The ring of that call lights the crystals and wakes
// the roosting colony as it passes them. The stage then runs the lead
// through the far cave, past rivals and the colony taking wing.
public sealed class SwitchWingsScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    private const float Switch = 0.55f;                              // the call
    private const float Hold = 0.08f;                                // the pose held after it
    private const float Fly = 95f;                                   // cavern px/s of the stage pan
    private const float BackRate = 0.3f;                             // the far wall's parallax rate
    private const float PanMost = 223.25002f;                        // the stage's widest pan
    private const int Lake = 136;                                    // cavern px from the layout top to the lakeline
    private const float FirstCall = 1.12f;                           // the first call on the stage run
    private const float Calls = 0.3f;                                // one beat between calls
    private const float SheetRing = 28f;                             // the supersonic sheet's ring radius
    private const float SheetTime = 0.18f;                           // …and its frames-only life

    /// <summary>
    /// Per-species tuning: the close-up texel, the climbing and running
    /// wingbeat rates (Tired, Fresh) and the climb's bob period (Beat),
    /// the blur's frame trail, the held frame, and the mouth's place in
    /// the sprite's bounds.
    /// </summary>
    private sealed record Look(
        int Texel, int Beat, float Tired, float Fresh, int Trail, int Spread, Vector2 Mouth);

    private static readonly float[] Weak = [0.16f, 0.37f];
    private static readonly MoveSheet Rings = new("PRAS-Supersonic");
    private static readonly Dictionary<string, Look> Looks = new() {
        ["zubat"] = new(Texel: 8, Beat: 9, Tired: 12f, Fresh: 38f, Trail: 1, Spread: 0, Mouth: new(0.88f, 0.60f)),
        ["golbat"] = new(Texel: 5, Beat: 8, Tired: 10f, Fresh: 30f, Trail: 2, Spread: 6, Mouth: new(0.50f, 0.58f))};
    private Look _look;

    private static readonly Color[] Cave =
        [SignatureArt.Rgb(8, 6, 20), SignatureArt.Rgb(16, 14, 38), SignatureArt.Rgb(26, 24, 58), SignatureArt.Rgb(34, 34, 76)];
    private static readonly Color[] Water =
        [SignatureArt.Rgb(30, 38, 84), SignatureArt.Rgb(18, 22, 54), SignatureArt.Rgb(10, 12, 32)];
    private static readonly Color Rock = SignatureArt.Rgb(22, 20, 48);
    private static readonly Color RockDark = SignatureArt.Rgb(10, 8, 24);
    private static readonly Color RockLit = SignatureArt.Rgb(92, 100, 168);
    private static readonly Color RockFar = SignatureArt.Rgb(16, 16, 40);
    private static readonly Color Near = SignatureArt.Rgb(6, 4, 14);
    private static readonly Color NearRim = SignatureArt.Rgb(46, 48, 96);
    private static readonly Color Moonlight = SignatureArt.Rgb(206, 222, 255);
    private static readonly Color WaterLine = SignatureArt.Rgb(110, 130, 200);
    private static readonly Color Ripple = SignatureArt.Rgb(52, 64, 128);
    private static readonly Color Pool = SignatureArt.Rgb(150, 170, 230);
    private static readonly Color Stone = SignatureArt.Rgb(70, 78, 150);
    private static readonly Color StoneFacet = SignatureArt.Rgb(116, 128, 200);
    private static readonly Color StoneLit = SignatureArt.Rgb(196, 236, 255);
    private static readonly Color Bat = SignatureArt.Rgb(14, 10, 30);
    private static readonly Color Flying = SignatureArt.Rgb(44, 40, 84);
    private static readonly Color BatRim = SignatureArt.Rgb(110, 118, 192);
    private static readonly Color Eye = SignatureArt.Rgb(255, 222, 96);
    private static readonly Color Rival = SignatureArt.Rgb(64, 66, 112);
    private static readonly Color RivalRim = SignatureArt.Rgb(150, 162, 226);
    private static readonly Color Echo = SignatureArt.Rgb(186, 206, 255);
    private static readonly Color Sky = SignatureArt.Rgb(24, 34, 88);
    private static readonly Color SkyLow = SignatureArt.Rgb(46, 62, 136);
    private static readonly Color Moon = SignatureArt.Rgb(240, 244, 255);
    private static readonly Color MoonShade = SignatureArt.Rgb(190, 200, 232);
    private static readonly Color Sweat = SignatureArt.Rgb(140, 200, 250);
    private static readonly Color Spray = SignatureArt.Rgb(170, 196, 255);
    private static readonly Color Reflection = new(0.42f, 0.48f, 0.85f, 0.55f);

    // A crystal's pixels, and the two lit facets among them.
    private static readonly Vector2I[] Shards = [new(0, 0), new(0, -1), new(0, -2), new(-1, 0), new(-1, -1),
                                                 new(1, 0), new(2, 0), new(2, -1)];
    private static readonly Vector2I[] Facets = [new(0, -2), new(2, -1)];

    // Bats roosting on the stage's ceiling, by their x along the run.
    private static readonly float[] Colony =
        [140f, 146f, 152f, 168f, 174f, 190f, 196f, 202f, 216f];

    // Rivals in the far cave: start, leftward drift and sinking rate.
    private static readonly (Vector2 Centre, float Drift, float Sink)[] Rivals =
        [(new(150f, 98f), 45f, 6f), (new(254f, 44f), 62f, 3f)];
    private static readonly float[] NearSpikes = [300f, 470f, 640f];
    private static readonly float[] NearRocks = [390f, 570f];

    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out Look look) || Rings.Sheet == null) return false;
        _look = look;
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(34, 44, 120);

    // -- Sound -------------------------------------------------------------

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.04f, "DUN_Fly", 0.3f),

        // The two lock-ons, as the lead sizes up the lake.
        CutawayCue.Sound(Weak[0], "DUN_Lock-On", 0.22f),
        CutawayCue.Sound(Weak[1], "DUN_Lock-On", 0.15f),

        CutawayCue.Sound(0.45f, "DUN_Fly", 0.22f),

        // The call itself.
        CutawayCue.Cry(Switch - 0.02f, 0.9f),
        CutawayCue.Sound(Switch, "DUN_Kinesis", 0.5f),

        // The lake and the crystals answering it.
        CutawayCue.Sound(Switch + 0.1f, "DUN_Surf", 0.35f),
        CutawayCue.Sound(Switch + 0.14f, "DUN_Silver_Wind", 0.45f),
        CutawayCue.Sound(Switch + 0.25f, "DUN_Moonlight", 0.3f),
        CutawayCue.Sound(FirstCall - 0.03f, "DUN_Fly", 0.45f),
        CutawayCue.Sound(1.42f, "DUN_Lock-On", 0.2f),
        CutawayCue.Sound(1.6f, "DUN_Fly", 0.35f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
        CutawayCue.Sound(2.05f, "DUN_Fly", 0.35f),
        CutawayCue.Sound(2.3f, "DUN_Heal", 0.3f),
        CutawayCue.Sound(2.5f, "DUN_Fly", 0.35f),
        CutawayCue.Sound(2.91f, "DUN_Speed_Up", 0.5f),
    ];

    // -- Cavern ------------------------------------------------------------

    public override void Bake(Vector2I cells)
    {
        // Both sizes must be set before the two bakes run, since BakeClose and BakeCavern read
        // these fields.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage layer is baked 4 px wider and taller than the cells, leaving 2 px of slack on
        // each side.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeCavern();
    }

    private Vector2I _v1;
    private Vector2I _o2;
    private int _w1;
    private int _h1;
    private int _rise1;
    private int _lake1;
    private Vector2[] _beam1 = [];
    private Vector2[] _stones1 = [];
    private Vector2[] _colony1 = [];
    private int _width2;
    private int _height2;
    private ImageTexture _cave1;
    private Vector2[] _stones2 = [];
    private Vector2[][] _beams2 = [];
    private ImageTexture _back2;

    /// <summary>
    /// The close-up's cavern, a rise taller than the view so the camera
    /// can climb with the lead: walls, crystals, roosting bats, the
    /// lake and its ripples.
    /// </summary>
    private void BakeClose()
    {
        int width, height, rise;
        width = _w1 = _v1.X + 2;
        height = _h1 = _v1.Y + 2;
        // The texture is taller than the view by rise, so the camera can pan from the lake up to
        // the ceiling. With h = 100, rise = 32, vantage = 132 and the lake sits at 132 - 20 = 112.
        rise = _rise1 = (int)(height * 0.32f);
        int vantage, lake;
        vantage = height + rise;
        lake = _lake1 = vantage - (int)(height * 0.20f);
        SignatureArt.Bake pix = new SignatureArt.Bake(width, vantage);
        pix.Gradient(0, lake, Cave);

        // The cavern wall, its beam of light and its crystals.
        var rng = new Random(41);
        // The rock count scales with width but never drops below 12; at width 160 it is exactly
        // 30.
        Rocks(pix, rng, width, 4, lake - 2, Math.Max(12, 30 * width / 160));
        // The beam quad runs from the ceiling to the lake and leans right as it falls. PaintClose
        // redraws it each frame, so it is not baked into the texture.
        _beam1 = new Vector2[] { new(width * 0.56f, 0), new(width * 0.74f, 0), new(width * 0.97f, lake), new(width * 0.66f, lake) };
        var stones = new List<Vector2>();
        (float x, float y)[] glints =
            [(0.10f, 0.34f), (0.24f, 0.62f), (0.47f, 0.26f), (0.80f, 0.42f), (0.92f, 0.72f), (0.06f, 0.84f), (0.60f, 0.76f), (0.36f, 0.90f)];
        for (int i = 0; i < glints.Length; i++)
        {
            float x, y;
            (x, y) = glints[i];
            // Glint positions are fractions of the wall above the lake, rounded to whole pixels so
            // the lit shards later land on the baked ones.
            var p = new Vector2(Mathf.Round(width * x), Mathf.Round(lake * y));
            Crystal(pix, p);
            stones.Add(p);
        }
        _stones1 = stones.ToArray();

        // Stalactites hanging from the ceiling, and the ceiling's dark strip.
        (float x, float top, float x2)[] spikes =
            [(0.05f, 0.30f, 0.08f), (0.32f, 0.20f, 0.055f), (0.52f, 0.26f, 0.06f), (0.88f, 0.32f, 0.09f)];
        for (int i = 0; i < spikes.Length; i++)
        {
            float x, top, width2;
            (x, top, width2) = spikes[i];
            float px;
            px = width * x;
            // Spikes are at least 5 px wide on any view width.
            Spike(pix, px, 1, height * top, Math.Max(5f, width * width2));
        }

        for (int y = 0; y < 2; y++)
            for (int x = 0; x < width; x++)
                pix.Put(x, y, RockDark);

        // The roosting colony, hanging from the ceiling.
        var batGlints = new List<Vector2>();
        float[] xs = [0.160f, 0.200f, 0.240f, 0.400f, 0.440f, 0.660f, 0.700f, 0.740f];
        for (int i = 0; i < xs.Length; i++)
        {
            float x;
            x = xs[i];
            int cx = (int)(width * x);
            pix.Oval(cx - 1, 3, cx + 2, 8, Bat);
            pix.Put(cx, 2, Bat);
            pix.Put(cx + 1, 2, Bat);
            pix.Put(cx - 1, 9, Bat);
            pix.Put(cx + 2, 9, Bat);

            // closed eyes.
            pix.Put(cx - 1, 5, SignatureArt.Mix(Bat, BatRim, 0.5f));
            // The ceiling point is stored, not the eyes; PaintClose offsets it by (0, 5) to reach
            // the eye row.
            batGlints.Add(new(cx, 2));
        }
        _colony1 = batGlints.ToArray();

        // The lake, with its lit pool under the beam and ripples that
        // fade with depth.
        pix.Gradient(lake, vantage, Water);
        for (int x = 0; x < width; x++) pix.Put(x, lake, WaterLine);
        for (int y = lake + 2; y < vantage; y += 2)
        {
            float k;
            // k runs 0 at the waterline toward 1 at the bottom, so deeper ripple rows mix further
            // toward the darker water. Math.Max guards a zero-height lake.
            k = (float)(y - lake) / Math.Max(1, vantage - lake);
            for (int rank = 0; rank < 3; rank++)
            {
                int count, x;
                count = 2 + rng.Next(5);
                // Pool glints fall only in the right third (64–96 % of width), under where the
                // beam meets the water.
                x = (int)(width * (0.64f + 0.32f * (float)rng.NextDouble()));
                for (int i = 0; i < count; i++) pix.Put(x + i, y, rank == 0 ? Pool : SignatureArt.Mix(Pool, Water[1], 0.3f + 0.5f * k));
            }
            int rings, n;
            rings = 1 + rng.Next(2);
            for (n = 0; n < rings; n++)
            {
                int x, len;
                x = rng.Next(width);
                len = 2 + rng.Next(4);
                for (int i = 0; i < len; i++) pix.Put(x + i, y, Ripple);
            }
        }
        _cave1 = pix.Texture();
    }

    private void BakeCavern()
    {
        Vector2I o = _o2;

        // The far cave, wide enough for its parallax over the whole pan.
        int width;
        // The far wall scrolls at pan * BackRate, so it needs 223.25 * 0.3 = 66 px beyond the
        // screen width, plus 8 px of margin, to stay covered across the widest pan.
        width = _width2 + (int)(PanMost * BackRate) + 8;
        int height, vantage;
        height = _height2;
        // Lake is measured from the layout origin, so the waterline moves with o.Y rather than
        // with the texture's own size.
        vantage = o.Y + Lake;
        SignatureArt.Bake pix = new SignatureArt.Bake(width, height);
        pix.Gradient(0, vantage, Cave);
        var rng = new Random(42);

        Rocks(pix, rng, width, 6, vantage - 4, width * 3 / 10);

        // Two openings to the sky, each with its moon dots and a beam of
        // light slanting down to the lake.
        var beams = new List<Vector2[]>();
        (float x, float s)[] planes =
            [(o.X + 196f, 30f), (o.X + 352f, 16f)];
        for (int i = 0; i < planes.Length; i++)
        {
            float cx, s;
            (cx, s) = planes[i];
            int left, right, ytop, yt;
            left = (int)(cx - s * 0.7f);
            right = (int)(cx + s * 0.7f);
            ytop = o.Y + 1;
            yt = o.Y + 3 + (int)(s * 0.5f);
            float mid, semi;
            mid = (ytop + yt + 1) / 2f;
            semi = (yt - ytop + 1) / 2f;
            // The scan reaches 4 rows past the ellipse on both ends so the wobbling edge (up to
            // 1.32 times the radius) is not clipped.
            for (int py2 = ytop - 4; py2 <= yt + 4; py2++)
                for (int px2 = left; px2 <= right; px2++)
                {
                    float dx, dy;
                    dx = (px2 + 0.5f - cx) / (s / 2f);
                    dy = (py2 + 0.5f - mid) / semi;
                    float theta, edge, r;
                    theta = Mathf.Atan2(dy, dx);
                    // The radius is modulated by two sine harmonics of the angle, giving a ragged
                    // rock-like rim. The cx phase makes each opening's outline differ.
                    edge = 1f + 0.20f * Mathf.Sin(3f * theta + cx) + 0.12f * Mathf.Sin(7f * theta + 1f);
                    r = Mathf.Sqrt(dx*dx + dy*dy);
                    if (r <= edge)
                    {
                        pix.Put(px2, py2, SignatureArt.Mix(Sky, SkyLow, Mathf.Clamp((float)(py2 - ytop) / (yt - ytop), 0, 1)));
                    }
                    else if (r <= edge + 0.22f)
                    {

                        // the rim, lit on its lower side.
                        if (dy > 0.1f) pix.Put(px2, py2, RockLit);
                        else pix.Put(px2, py2, RockDark);
                    }
                }
            for (int j = 0; j < 4; j++)
            {
                int x, y;
                x = (int)(cx - s * 0.05f + j * s * 0.11f);
                y = (int)(mid - semi * 0.3f) + j % 2 * 3;
                pix.Put(x, y, Moon);
            }
            // Only the first opening (size 30) passes this test; the size 16 one shows only the
            // moon dots.
            if (s > 20f)
            {

                // The larger opening shows the moon itself.
                int mx, my;
                mx = (int)(cx - s * 0.3f);
                my = (int)(mid - semi * 0.55f);
                pix.Oval(mx, my, mx + 5, my + 5, Moon);
                pix.Put(mx + 1, my + 2, MoonShade);
                pix.Put(mx + 3, my + 4, MoonShade);
            }

            // The beam widens down to the lake and slants into it.
            beams.Add(new Vector2[] { new(cx - s * 0.34f, yt), new(cx + s * 0.34f, yt), new(cx + s * 0.9f + 30f, vantage), new(cx - s * 0.05f + 30f, vantage) });
        }
        _beams2 = beams.ToArray();

        // The far cave's crystals.
        var stones = new List<Vector2>();
        for (int i = 0; i < width / 22; i++)
        {
            float x, y;
            x = 8 + rng.Next(width - 16);
            // Far crystals sit in a fixed 88-row band starting 30 px below the layout top.
            y = o.Y + 30 + rng.Next(Math.Max(1, 88));
            var p = new Vector2(x, y);
            Crystal(pix, p);
            stones.Add(p);
        }
        _stones2 = stones.ToArray();

        // The far shore, a low rolling ridge with a lit crest.
        for (int px = 0; px < width; px++)
        {
            int h;
            // Two sines of unrelated frequency give a non-repeating ridge 0–8 px high.
            h = (int)(4f + 2f * Mathf.Sin(px * 0.130f) + 2f * Mathf.Sin(px * 0.051f + 1f));
            for (int y2 = vantage - h; y2 < vantage; ++y2) pix.Put(px, y2, RockFar);
            pix.Put(px, vantage - h, SignatureArt.Mix(RockFar, RockLit, 0.3f));
        }

        // Stalagmites rising from the shore.
        for (int i = 0; i < width / 26; i++)
        {
            float cx, len, hw;
            cx = 6 + rng.Next(width - 12);
            len = 10 + rng.Next(16);
            hw = 6 + rng.Next(6);
            var poly = new Vector2[] { new(cx - hw / 2, vantage - 2), new(cx + hw / 2, vantage - 2), new(cx + 1, vantage - len), new(cx - 1, vantage - len) };
            pix.Polygon(poly, RockFar);
            pix.Line([poly[0].Floor(), poly[3].Floor()], SignatureArt.Mix(RockFar, RockLit, 0.45f));
        }

        // The lake, lit where each beam falls, with scattered ripples.
        pix.Gradient(vantage, height, Water);
        for (int x = 0; x < width; ++x) pix.Put(x, vantage, WaterLine);
        for (int y = vantage + 2; y < height; y += 2)
        {
            foreach (Vector2[] g in _beams2)
                for (int rank = 0; rank < 3; rank++)
                {
                    int count, x;
                    count = 2 + rng.Next(6);
                    // Pools are spread across each beam's lake foot, 6 px past it on either side.
                    x = (int)Mathf.Lerp(g[3].X - 6, g[2].X + 6, (float)rng.NextDouble());
                    for (int i = 0; i < count; i++) pix.Put(x + i, y, rank == 0 ? Pool : SignatureArt.Mix(Pool, Water[1], 0.5f));
                }
            int rings, n;
            // The ripple count per row grows with width, keeping the density even on the wider
            // texture.
            rings = width / 40;
            for (n = 0; n < rings; n++)
            {
                int x, len;
                x = rng.Next(width);
                len = 2 + rng.Next(4);
                for (int i = 0; i < len; i++) pix.Put(x + i, y, Ripple);
            }
        }

        _back2 = pix.Texture();
    }

    // rocks scattered through a cavern run between y0 and y1.
    private static void Rocks(SignatureArt.Bake b, Random r, int w, int y0, int y1, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int x, y, len, thick;
            // Starting x can be up to 4 px left of the texture so rocks are partly cut at the left
            // edge too.
            x = r.Next(-4, w);
            // The upper bound is kept above y0 so Random.Next never gets an empty range when y1 <=
            // y0.
            y = r.Next(y0, Math.Max(y0 + 1, y1));
            len = 4 + r.Next(9);
            thick = 2 + r.Next(4);
            Color col;
            // Each rock is half the cave gradient's colour at its height, half RockDark, so rocks
            // darken with the wall.
            col = SignatureArt.Mix(Along(Cave, (float)y / y1), RockDark, 0.5f);
            b.Oval(x, y, x + len, y + thick, col);
            if (r.Next(3) == 0) for (int j = x + 2; j < x + len - 1; ++j) b.Put(j, y + 1, SignatureArt.Mix(col, RockLit, 0.35f));
        }
    }

    // A crystal: its shards, then its lit facets.
    private static void Crystal(SignatureArt.Bake b, Vector2 p)
    {
        foreach (Vector2I d in Shards) b.Put((int)p.X + d.X, (int)p.Y + d.Y, Stone);
        foreach (Vector2I f in Facets) b.Put((int)p.X + f.X, (int)p.Y + f.Y, StoneFacet);
    }

    // A stalactite: two widths, a lean, a lit rim, a drip at its tip.
    private static void Spike(SignatureArt.Bake b, float x, float top, float length, float width)
    {
        var pts = new Vector2[]
        {
            new(x - width / 2, top), new(x + width / 2, top),
            new(x + width * 0.12f, top + length * 0.7f), new(x, top + length),
            new(x - width * SheetTime, top + length * 0.55f)
        };
        b.Polygon(pts, Rock);
        b.Line([pts[0].Floor(), pts[4].Floor(), pts[3].Floor()], SignatureArt.Mix(Rock, RockLit, 0.6f));
        b.Put((int)x, (int)(top + length) + 1, Pool);
    }

    // One light through the colours as k runs 0..1.
    private static Color Along(Color[] stops, float k)
    {
        // Stops.Length must be at least 2. The index is capped at Length - 2, so k = 1 lands
        // exactly on the last stop instead of reading past it.
        k = Mathf.Clamp(k, 0f, 1f) * (stops.Length - 1);
        int i;
        i = Math.Min(stops.Length - 2, (int)k);
        return SignatureArt.Mix(stops[i], stops[i + 1], k - i);
    }

    // -- Close-up ----------------------------------------------------------

    private Vector2 Mouth(int frame, Vector2 at)
    {
        Rect2 b;
        b = Sprite.Bounds(frame);
        // The mouth is a fraction of the frame's drawn bounds, not the cell, so it follows the
        // sprite frame by frame.
        return (at + b.Position + b.Size * _look.Mouth).Floor();
    }

    // A glow that flares on arrival and settles to a steady 0.3.
    private static float Lit(float age, float arrival)
    {
        if (age < arrival) return 0f;
        return 0.3f + 0.7f * Mathf.Exp(-(age - arrival) * 5f);
    }

    // A crystal answering the call at p: a soft halo, its shards lit,
    // and a sparkle while the glow is strong.
    private static void Glint(PixelPen pen, Vector2 p, float lit)
    {
        Vector2 c;
        c = p + new Vector2(0, -1);
        const float r = 4f;
        // The halo uses only 12 % of the glow as alpha, so it stays faint behind the solid shards.
        pen.Disc(c, r, StoneLit with { A = 0.12f * lit });
        foreach (Vector2I d in Shards)
        {
            Vector2 s;
            s = p + d;
            pen.Dot(s, StoneLit with { A = lit });
        }
        // The sparkle fades in over lit 0.6 to 1.0, so it shows only in the first moments after
        // the ring arrives.
        if (lit > 0.6f) pen.Sparkle(p + new Vector2(0, -3), 2, Colors.White with { A = (lit - 0.6f) / 0.4f });
    }

    // The sprite twice along its path behind it, thinning off.
    private void Blur(CanvasItem c, int frame, Func<int, Vector2> at)
    {

        // Back to front.
        for (int k = 2; k >= 1; --k) Sprite.Draw(c, frame - k * _look.Trail, at(k), Colors.White with { A = 0.4f / k });
    }

    private float ViewTop(float t)
    {
        // Before the call the view climbs from 15 % to the full rise over 0.48 s, reaching the
        // lake as the lead does. After it, the view returns to the top, starting 0.10 s after the
        // call and taking 0.42 s.
        if (t < Switch) return _rise1 * Mathf.Lerp(0.15f, 1f, SignatureArt.EaseBoth((t - CloseFrom) / 0.48f));
        return _rise1 * (1f - SignatureArt.EaseBoth((t - Switch - 0.10f) / 0.42f));
    }

    // The lead's close-up path: climbing from below to the lake's edge
    // with a bobbing wingbeat, holding its pose at the call, then
    // sweeping out over the lake.
    private (Vector2 Pos, int Frame) CloseRacer(float t)
    {
        float w, h, resting;
        w = _w1;
        h = _h1;
        resting = _lake1 - Sprite.Size.Y / 2f + 1;

        // Where the climb leaves it at the call.
        float home;
        // This is the climb's x formula evaluated at Switch, so the held pose starts where the
        // climb ended with no jump.
        home = w * 0.34f + 3 * Mathf.Sin(Switch * 2f);
        if (t < Switch)
        {
            float climb, laps, y;
            climb = Mathf.Clamp((t - CloseFrom) / 0.48f, 0f, 1f);
            // The bob period is Beat frames at the Tired frame rate, so the bob keeps time with
            // the wingbeat.
            laps = t * _look.Tired / _look.Beat;
            // Squaring the climb gives a slow start that reaches the lake at the end.
            y = Mathf.Lerp(h * 0.42f + _rise1 * 0.15f, resting, climb * climb) - h * 0.03f * Mathf.Sin(laps * Mathf.Tau);
            return (new(w * 0.34f + 3 * Mathf.Sin(t * 2f), y), SignatureArt.Step(t, _look.Tired));
        }
        // During the hold the lead is pinned at home, resting on the lake, in the Spread frame.
        if (t < Switch + Hold)
        {
            return (new Vector2(home, resting), _look.Spread);
        }
        // The sweep eases out over 0.42 s to the middle of the view, with a fast 26 rad/s flutter
        // on top.
        float sweep = SignatureArt.EaseOut((t - Switch - Hold) / 0.42f);
        return (new Vector2(Mathf.Lerp(home, w * 0.56f, sweep), Mathf.Lerp(resting, h * 0.46f, sweep) + h * 0.015f * Mathf.Sin(t * 26f)), SignatureArt.Step(t, _look.Fresh));
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen;
        pen = Pen(c);
        Vector2 up;
        up = new(0, -Mathf.Round(ViewTop(t)));
        c.DrawTexture(_cave1, up);
        float age, speed;
        age = t - Switch;
        // The ring's speed scales with the view width, so it crosses the cavern in the same time
        // on any size.
        speed = _w1 * 1.5f;
        Vector2 half;
        half = (Vector2)Sprite.Size / 2f;
        (Vector2 pos, int frame) = CloseRacer(t);
        Vector2 left;
        left = (pos - half).Floor();
        (Vector2 home, int homeFrame) = CloseRacer(0.56f);
        Vector2 call;
        call = Mouth(homeFrame, (home - half).Floor());

        // When the call's ring reaches p.
        float Reach(Vector2 p) => SheetTime + Math.Max(0f, p.DistanceTo(call) - SheetRing) / speed;

        DrawBeam(pen, _beam1, up, t, 12);

        // Crystals lighting as the ring passes them.
        foreach (Vector2 p in _stones1)
        {
            float lit;
            lit = Lit(age, Reach(p));
            if (lit > 0f) Glint(pen, p + up, lit);
        }

        // The colony opening its eyes as the ring passes.
        foreach (Vector2 py in _colony1)
        {
            if (age < Reach(py)) continue;
            pen.Dot(py + up + new Vector2(0, 5), Eye);
            pen.Dot(py + up + new Vector2(1, 5), Eye);
        }

        float wet;
        // The waterline in screen space, following the camera's climb.
        wet = _lake1 + up.Y;
        Reflect(c, frame, left + up, wet, t);

        // The call stirring the lake under the lead: ripples and spray.
        if (age >= 0f)
        {
            Vector2 runner;
            float since, reach;
            runner = new Vector2(home.X, wet);
            for (int s = 0; s < 3; s++)
            {
                // Three ripples start 0.09 s apart and each lives 0.5 s.
                since = age - 0.04f - s * 0.09f;
                if (since < 0f || since >= 0.5f) continue;
                reach = 6f + since * _w1 * 0.6f;
                pen.Ring(runner, new Vector2(reach, Math.Max(2f, reach * 0.16f)), WaterLine with { A = 1f - since / 0.5f }, 1, 1);
            }

            for (int i = 0; i < 18; i++)
            {
                float age3, lag, jump;
                Vector2 at;
                age3 = age - 0.06f - 0.012f * (i % 4);
                if (age3 < 0f || age3 >= 0.5f) continue;
                lag = (SpeedFx.Hash(i, 11) - 0.5f) * _w1 * 0.7f;
                jump = (0.4f + 0.6f * SpeedFx.Hash(i, 12)) * _h1 * 1.3f;
                // Each drop follows a parabola: a hashed sideways speed, a hashed upward speed,
                // and a gravity term. Hashing by index keeps every drop's path the same from frame
                // to frame.
                at = runner + new Vector2(lag * age3, -jump * age3 + _h1 * 2.6f * age3 * age3);
                // Drops that have fallen back below the surface are not drawn.
                if (at.Y > wet) continue;
                pen.Dot(at.Floor(), (i % 3 == 0 ? Colors.White : Spray) with { A = 1f - age3 / 0.5f });
            }
        }
        // The blur starts only once the sweep begins, so the held pose stays sharp.
        if (t >= Switch + Hold) Blur(c, frame, k => (CloseRacer(t - 0.03f * k).Pos - half).Floor() + up);
        Sprite.Draw(c, frame, left + up);

        // A bead of sweat running off the climbing lead.
        if (t < Switch)
        {
            Rect2 b;
            float drip;
            Vector2 brow, bead;
            b = Sprite.Bounds(frame);
            // Each bead lives one 1/2.4 s cycle, sliding left and falling faster as it goes, and
            // fading out.
            drip = Mathf.PosMod(t * 2.4f, 1f);
            brow = left + up + new Vector2(b.Position.X + b.Size.X * 0.7f, b.Position.Y + 3f);
            bead = (brow + new Vector2(-drip * 5f, drip * drip * 16f)).Floor();
            pen.Dot(bead, Sweat with { A = 1f - drip }, 2);
            pen.Dot(bead, Colors.White with { A = 1f - drip }, 1);
        }

        // The weak pings of the two lock-ons, drifting down from the mouth.
        foreach (float weak in Weak)
        {
            float since;
            since = t - weak;
            if (since < 0f || since >= 0.24f) continue;
            (Vector2 p, int f) = CloseRacer(weak);
            Vector2 at;
            // Each ping is anchored where the mouth was at its lock-on time and sinks 20 px/s.
            at = Mouth(f, (p - half).Floor()) + up + new Vector2(0, since * 20f);
            // The frames step 5, 4, 3 every 0.08 s across the ping's 0.24 s life.
            Rings.Draw(c, 5 - Math.Min(2, (int)(since / 0.08f)), at.Floor(), 48, false, 0, 96, Colors.White with { A = 0.55f * (1f - since / 0.24f) });
        }

        // The call: the sheet's own frames, then echo rings spreading out.
        if (age >= 0f && age < 0.7f)
        {
            Vector2 ring;
            ring = call + up;
            // Frames count down 5 to 0 at 0.03 s each, ending exactly at SheetTime (0.18 s), when
            // the echo rings take over.
            if (age < SheetTime) Rings.Draw(c, 5 - Math.Min(5, (int)(age / 0.03f)), ring.Floor(), 48, false, 0, 96);
            for (int s = 0; s < 3; s++)
            {
                float since;
                since = age - SheetTime - 0.05f * s;
                if (since < 0f) continue;
                // The first ring's radius equals the reach used for crystal and eye timing. Later
                // rings trail by 0.05 s and are dimmer by 1/(1 + s).
                pen.Ring(ring, SheetRing + since * speed, Echo with { A = 0.8f * (1f - age / 0.7f) / (1 + s) });
            }
        }
    }

    // The sprite mirrored in the lake, every other row, each with a
    // small sway.
    private void Reflect(CanvasItem c, int frame, Vector2 at, float water, float t)
    {
        // A y scale of -1 with a 2 * water offset mirrors the drawing about the waterline.
        c.DrawSetTransform(new Vector2(0, 2 * water), 0f, new Vector2(1, -1));
        // Row pairs whose source lies below the water are skipped, so only the part above the lake
        // is reflected.
        for (int py = 0; py < Sprite.Size.Y && at.Y + py + 2 <= water; py += 2)
        {
            float wave;
            wave = Mathf.Round(Mathf.Sin(py * 0.9f + t * 14f) * 0.8f);
            Sprite.Draw(c, frame, at + new Vector2(wave, 0), Reflection, false, py, py + 2);
        }
        c.DrawSetTransform(Vector2.Zero, 0f);
    }

    // A short shake at the call, alternating each axis frame by frame.
    public override Vector2I CloseView(float t)
    {
        float since;
        since = t - Switch;
        // Outside the 0.16 s after the call the view offset is the resting (1, 1).
        if (since < 0 || since >= 0.16f) return new(1, 1);
        int j;
        j = Jolt(1);
        // The x jolt flips every 30 Hz step and y follows a cycle of 3, so the two axes never move
        // in lockstep.
        return new(1 + (SignatureArt.Step(t, 30f) % 2 == 0 ? j : -j), 1 + (SignatureArt.Step(t, 30f) % 3 == 1 ? -j : j));
    }

    // -- Battle stage ------------------------------------------------------

    private static float Pan(float t) => Fly * Math.Max(0f, t - StageFrom);
    private static Vector2 Course(float t)
    {
        float run, exit;
        run = t - StageFrom;

        // The exit accelerates away up and off to the right.
        exit = t - ExitFrom;
        Vector2 at;
        at = new(64 + 40 * run, 68 + 4 * Mathf.Sin(t * 8f));
        // After ExitFrom the runner shoots right with quadratic acceleration while lifting 24
        // px/s.
        if (exit > 0) at += new Vector2(200 * exit + 700 * exit * exit, -24 * exit);
        return at;
    }

    private int StageFrame(float t) => SignatureArt.Step(t, _look.Fresh);
    public override void PaintStage(CanvasItem c, float t)
    {
        Vector2I o;
        o = _o2;
        PixelPen pen;
        pen = Pen(c);
        float pan;
        pan = Pan(t);
        float age;
        age = t - StageFrom;
        Vector2 at2;
        at2 = new(-Mathf.Round(pan * BackRate), 0);

        // The far cave first.
        c.DrawTexture(_back2, at2);
        foreach (Vector2[] g in _beams2) DrawBeam(pen, g, at2, t, 8);

        Vector2 half;
        half = (Vector2)Sprite.Size / 2f;

        // The lead's calls so far, each where its mouth was, carried with
        // the pan, and how long ago.
        List<(Vector2 Pos, float Age)> calls;
        calls = [];
        // Calls repeat every 0.3 s from 1.12 s and stop at the exit.
        for (float n = FirstCall; n <= t && n < ExitFrom; n += Calls)
        {
            Vector2 p;
            p = (Vector2)o + Course(n) - half;
            // Each call stays at the cavern spot where it was made. Shifting it by the pan since
            // then lets it fall behind as the view scrolls on.
            calls.Add((Mouth(StageFrame(n), p.Floor()) - new Vector2(pan - Pan(n), 0f), t - n));
        }

        // Far crystals lighting as each call's ring reaches them.
        foreach (Vector2 stone in _stones2)
        {
            Vector2 p;
            float lit;
            p = stone + at2;
            // Crystals more than 6 px off screen are skipped before the per-call test.
            if (p.X < -6 || p.X > _width2 + 6) continue;
            lit = 0;
            foreach ((Vector2 Pos, float Age) g in calls)
                lit = Math.Max(lit, Lit(g.Age, 0.12f + Math.Max(0, p.DistanceTo(g.Pos) - 14) / 260f));
            if (lit > 0) Glint(pen, p, lit);
        }

        // The ceiling and its stalactites, scrolling with the pan.
        pen.Box(new(0, 0, _width2, o.Y + 3), RockDark);
        // Stalactites are indexed in 30 px slots covering the view plus 40 px on each side.
        // Hashing by slot index keeps each one's shape fixed as it scrolls.
        for (int x = Mathf.FloorToInt((pan - 40) / 30f); x <= Mathf.CeilToInt((pan + _width2 + 40) / 30f); ++x)
        {
            float sx, len, thick;
            sx = o.X + x * 30 + 14 * SpeedFx.Hash(x, 1) - pan;
            len = 8 + 22 * SpeedFx.Hash(x, 2);
            thick = 6 + 6 * SpeedFx.Hash(x, 3);
            DrawSpike(pen, new(Mathf.Round(sx), o.Y + 2), len, thick, Rock, SignatureArt.Mix(Rock, RockLit, 0.6f));
        }

        // The colony: hanging until its turn, eyes opening just before,
        // then dropping off and flying along.
        for (int i = 0; i < Colony.Length; i++)
        {
            float wake, lt;
            Vector2 idle;
            // Each bat wakes when the lead passes it. At x = 140 that is (140 - 74) / 135 ≈ 0.49 s
            // into the stage; at 216 it is ≈ 1.05 s.
            wake = (Colony[i] - 74f) / 135f;
            lt = age - wake;
            idle = new Vector2(o.X + Colony[i] - pan, o.Y + 3);
            if (lt < 0)
            {
                if (idle.X < -4 || idle.X > _width2 + 4) continue;
                // Eyes open in the last 0.25 s before waking.
                Hanging(pen, idle.Floor(), lt > -0.25f);
                continue;
            }
            float hand, start;
            Vector2 fly;
            hand = SpeedFx.Hash(i, 21);
            start = SpeedFx.Hash(i, 22);
            // The flier leaves from where its roost was at its wake time (pan then is Fly * wake).
            // It then drops up to 30 px with an easing exponential and flies right at a hashed
            // speed.
            fly = new(o.X + Colony[i] - Fly * wake + lt * (55 + 30 * hand), o.Y + 5 + 30 * (1f - Mathf.Exp(-lt * 5f)) * (0.6f + 0.4f * start) + 4 * Mathf.Sin(lt * 9f + i));
            Flier(pen, fly.Floor(), (SignatureArt.Step(t, 14 + i) & 1) == 0);
        }

        // Ripples on the lake, scrolling with the pan.
        for (int k2 = Mathf.FloorToInt(pan / 19) - 2; k2 <= Mathf.CeilToInt((pan + _width2) / 19) + 2; ++k2)
        {
            float wx, wy;
            wx = Mathf.Round(o.X + k2 * 19 + 12 * SpeedFx.Hash(k2, 31) - pan);
            wy = o.Y + Lake + 6 + Mathf.Floor(40 * SpeedFx.Hash(k2, 32));
            pen.Line(new(wx, wy), new(wx + 2 + Mathf.Floor(5 * SpeedFx.Hash(k2, 33)), wy), Ripple);
        }

        // The rivals, falling behind and sinking, with a lit rim.
        for (int i = 0; i < Rivals.Length; i++)
        {
            Vector2 f;
            bool up;
            (Vector2 centre, float drift, float sink) = Rivals[i];
            f = (Vector2)o + centre + new Vector2(-drift * age, sink * age + 2 * Mathf.Sin(t * 3f + i * 2));
            up = (SignatureArt.Step(t, 5 + i) & 1) == 0;
            // The rim copy is drawn one pixel up first, so the body leaves only a lit top edge
            // showing.
            Laboured(pen, f.Floor() + new Vector2(0, -1), 1.4f, up, RivalRim);
            Laboured(pen, f.Floor(), 1.4f, up, Rival);
        }

        // Each call: the sheet's frames, then a widening echo ring.
        foreach ((Vector2 Pos, float Age) g in calls)
        {
            if (g.Age >= 0.7f) continue;
            if (g.Age < 0.12f)
                Rings.Draw(c, 5 - Math.Min(5, (int)(g.Age / 0.02f)), g.Pos.Floor(), 48, false, 0, 96, Colors.White with { A = 0.85f });
            else
                pen.Ring(g.Pos, 14 + (g.Age - 0.12f) * 260, Echo with { A = 0.45f * (1f - g.Age / 0.7f) });
        }

        // Speed lines streaming back behind the runner.
        Vector2 runner;
        runner = Course(t) + o;
        for (int i = 0; i < 7; i++)
        {
            float x, y;
            // Lines wrap over a 300 px band scrolling left at 380 px/s, offset 40 px so they enter
            // from off screen.
            x = Mathf.PosMod(SpeedFx.Hash(i, 41) * 300 - t * 380, 300) - 40 + o.X;
            y = runner.Y - 26 + 52 * SpeedFx.Hash(i, 42);
            if (x > runner.X - 10) continue;   // clear of the racer
            pen.Line(new(Mathf.Round(x), Mathf.Round(y)), new(Mathf.Round(x) + 10 + 8 * SpeedFx.Hash(i, 43), Mathf.Round(y)), Echo with
            {
                A = 0.35f
            });
        }

        // The racer's blur and sprite.
        int frame;
        frame = StageFrame(t);
        Blur(c, frame, k => ((Vector2)o + Course(t - 0.035f * k) - half).Floor());
        Sprite.Draw(c, frame, (runner - half).Floor());

        // Near stalactites and boulders in front of everything, on a
        // faster parallax.
        for (int i = 0; i < NearSpikes.Length; i++)
        {
            float x;
            // Near layers scroll at 1.8 times the pan, faster than the stage, so they read as in
            // front.
            x = Mathf.Round(o.X + NearSpikes[i] - pan * 1.8f);
            if (x < -30 || x > _width2 + 30) continue;
            DrawSpike(pen, new(x, o.Y - 2), 40, 34, Near, NearRim);
        }

        for (int i = 0; i < NearRocks.Length; i++)
        {
            float x;
            x = Mathf.Round(o.X + NearRocks[i] - pan * 1.8f);
            if (x < -40 || x > _width2 + 40) continue;
            pen.Oval(new(x, o.Y + 178), new(26, 16), Near);
            pen.Line(new(x - 18, o.Y + 167), new(x + 6, o.Y + 162), NearRim);
        }
    }

    // A stalactite hanging from root, with a lit rim down its leaning side.
    private static void DrawSpike(PixelPen pen, Vector2 root, float length, float width, Color fill, Color rim)
    {
        Vector2 P(float x, float y) => (root + new Vector2(x, y)).Floor();
        // The point pattern matches the baked Spike: a left lean drawn with a lit rim from the
        // root to the tip.
        Vector2[] pts = [P(-width / 2, 0), P(width / 2, 0), P(width * 0.12f, length * 0.7f), P(0, length), P(-width * 0.18f, length * 0.55f)];
        pen.Polygon(pts, fill);
        pen.Line(pts[0], pts[4], rim);
        pen.Line(pts[4], pts[3], rim);
    }

    // A bat hanging by its feet, its eyes open once awake.
    private static void Hanging(PixelPen pen, Vector2 feet, bool awake)
    {
        // Feet mark the top; the body box runs 5 px below it with a lit strip on its left side.
        pen.Box(new Rect2(feet.X - 1, feet.Y + 1, 4, 5), Flying);
        pen.Dot(feet, Flying);
        pen.Box(new Rect2(feet.X - 1, feet.Y + 1, 1, 4), BatRim);
        if (awake)
        {
            pen.Dot(feet + new Vector2(0, 4), Eye);
            pen.Dot(feet + new Vector2(2, 4), Eye);
        }
    }

    // A small bat in flight, wings up or down, rim drawn a pixel above.
    private static void Flier(PixelPen pen, Vector2 p, bool up)
    {
        Vector2 P(float x, float y) => p + new Vector2(x, y);
        // The rim is drawn first, one pixel up, then the body over it, leaving a lit top edge.
        foreach ((Vector2 d, Color col) in new (Vector2, Color)[] { (new Vector2(0, -1), BatRim), (Vector2.Zero, Flying) })
        {
            pen.Box(new Rect2(p.X - 1 + d.X, p.Y - 1 + d.Y, 3, 3), col);
            pen.Polygon(up
                ? new Vector2[] { P(-1, -1) + d, P(-8, -5) + d, P(-6, 0) + d, P(-1, 1) + d }
                : new Vector2[] { P(-1, 0) + d, P(-7, 4) + d, P(-5, 5) + d, P(-1, 2) + d }, col);
            pen.Polygon(up
                ? new Vector2[] { P(2, -1) + d, P(9, -5) + d, P(7, 0) + d, P(2, 1) + d }
                : new Vector2[] { P(2, 0) + d, P(8, 4) + d, P(6, 5) + d, P(2, 2) + d }, col);
        }
        pen.Dot(p + new Vector2(1, 0), Eye);
    }

    // A rival's silhouette at scale s: body, head, beak, tail and one wing.
    private static void Laboured(PixelPen pen, Vector2 mid, float s, bool up, Color c)
    {
        Vector2 P(float x, float y) => (mid + new Vector2(x, y) * s).Floor();
        pen.Oval(mid, new Vector2(6, 3) * s, c);
        pen.Disc(P(6, -2), 2.5f * s, c);
        pen.Polygon(new Vector2[] { P(8, -3), P(11, -1), P(8, -1) }, c);
        pen.Polygon(new Vector2[] { P(-5, -1), P(-10, -3), P(-9, 2), P(-5, 1) }, c);
        pen.Polygon(up
            ? new Vector2[] { P(-4, -1), P(3, -1), P(-2, -12), P(-8, -10) }
            : new Vector2[] { P(-4, 1), P(3, 1), P(-1, 10), P(-7, 8) }, c);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float i;
        i = SignatureArt.EaseOut((t - CardFrom) / 0.3f);
        float rise;
        // The card bobs up to 14 px on a half sine, starting 0.12 s after it arrives and lasting
        // 0.3 s.
        rise = Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - CardFrom - 0.12f) / 0.3f, 0f, 1f));
        float x;
        // The card slides in from 35 % of the screen width to the left over 0.3 s, and leaves to
        // the right over 0.2 s after ExitFrom.
        x = -screen.X * 0.35f * (1f - i) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f);
        float y;
        y = -screen.Y * 0.7f * (1f - i) * (1f - i) + 14 * rise;
        return new(CutawayScene.Snap(x), CutawayScene.Snap(y));
    }

    // A brief flash at the call.
    public override float Flash(float t)
    {
        // The flash lasts only the 0.05 s from the call to 0.6.
        if (t < Switch || t >= 0.6f) return 0;
        return Bright(0.22f);
    }

    /// <summary>
    /// A shaft of moonlight down the quad <paramref name="beam"/>, moved by <paramref name="at"/>: a pale wash
    /// and <paramref name="motes"/> motes drifting down through it.
    /// </summary>
    private static void DrawBeam(PixelPen pen, Vector2[] beam, Vector2 at, float t, int motes)
    {
        if (beam.Length < 4) return;
        var moved = new Vector2[beam.Length];
        for (int i = 0; i < beam.Length; i++) moved[i] = beam[i] + at;
        pen.Polygon(moved, Moonlight with { A = 0.18f + 0.04f * Mathf.Sin(t * 3f) });
        for (int i = 0; i < motes; i++)
        {
            // Each mote falls the shaft's length in four to six seconds, across it at its own place.
            float down = Mathf.PosMod(t / (4f + 2f * SpeedFx.Hash(i, 3)) + SpeedFx.Hash(i, 4), 1f);
            float across = SpeedFx.Hash(i, 5);
            var top = moved[0].Lerp(moved[1], across);
            var foot = moved[3].Lerp(moved[2], across);
            pen.Dot(top.Lerp(foot, down), Moonlight with { A = 0.7f });
        }
    }
}
