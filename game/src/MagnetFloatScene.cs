using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Magnet Float: the user hovers over a night plain with its magnets sparking,
/// the power sputters out and it drops to the ground; on the stage it lies
/// drained by the road while dishes turn and a rival walks past.
/// </summary>
public sealed partial class MagnetFloatScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    /// <summary>The humming ends, the damping begins, when the plates cut.</summary>
    private const float Sputter = 0.36f;
    /// <summary>The sag starts here.</summary>
    private const float Droop = 0.50f;
    private const float Drop = 0.72f;
    private const float Land = 0.86f;
    private const float TiltFor = 0.5f, LastSpark = 1.5f, TurnFrom = 1.78f, Wish = 2.36f;

    private const int Tilt = 70, Horizon = 92, Road = 122, LieX = 146;
    private const int Arc = 17, Zig = 40, Spark = 21;

    private Vector2[][] _magnets = Array.Empty<Vector2[]>();
    private Rect2[][] _eyes = Array.Empty<Rect2[]>();
    private Look _look;
    private BattleSprite _drained;
    private Color _glow, _lid, _lidEdge;
    private Vector2I _v1, _o2;
    private int _width2, _height2, _hz1;
    private ImageTexture _sky1, _back1, _sky2, _plain2;

    // when the rival walks by, one pass each
    private static readonly float[] Passes = { 1.62f, 1.98f, 2.50f };

    private sealed record Look(int Texel, int Magnets, bool Light);

    private static readonly MoveSheet Electric = new("PRAS-Electric");
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["magnemite"] = new(12, 2, true),
        ["magneton"] = new(8, 4, false),
    };

    private static readonly Color[] Night =
    {
        SignatureArt.Rgb(8, 10, 30), SignatureArt.Rgb(14, 18, 46), SignatureArt.Rgb(24, 30, 66),
        SignatureArt.Rgb(40, 46, 90), SignatureArt.Rgb(58, 60, 104),
    };
    private static readonly Color Milky = SignatureArt.Rgb(96, 98, 150);
    private static readonly Color MilkyLit = SignatureArt.Rgb(150, 146, 190);
    private static readonly Color Rift = SignatureArt.Rgb(20, 22, 50);
    private static readonly Color[] Stars =
    {
        SignatureArt.Rgb(255, 255, 255), SignatureArt.Rgb(210, 226, 255),
        SignatureArt.Rgb(255, 240, 200), SignatureArt.Rgb(190, 200, 240),
    };
    private static readonly Color Range = SignatureArt.Rgb(18, 20, 40);
    private static readonly Color RangeLit = SignatureArt.Rgb(36, 40, 70);
    private static readonly Color Plain = SignatureArt.Rgb(30, 36, 44);
    private static readonly Color PlainLit = SignatureArt.Rgb(46, 54, 60);
    private static readonly Color Grass = SignatureArt.Rgb(54, 62, 62);
    private static readonly Color Gravel = SignatureArt.Rgb(64, 64, 78);
    private static readonly Color GravelLit = SignatureArt.Rgb(92, 92, 108);
    private static readonly Color GravelDark = SignatureArt.Rgb(42, 42, 54);
    private static readonly Color Verge = SignatureArt.Rgb(38, 44, 50);
    private static readonly Color Dish = SignatureArt.Rgb(196, 204, 226);
    private static readonly Color DishShade = SignatureArt.Rgb(122, 130, 162);
    private static readonly Color DishDark = SignatureArt.Rgb(76, 82, 112);
    private static readonly Color Mount = SignatureArt.Rgb(150, 156, 182);
    private static readonly Color Beacon = SignatureArt.Rgb(255, 64, 48);
    private static readonly Color Rival = SignatureArt.Rgb(30, 32, 52);
    private static readonly Color RivalRim = SignatureArt.Rgb(150, 160, 210);
    private static readonly Color Dust = SignatureArt.Rgb(110, 110, 130);
    private static readonly Color Meteor = SignatureArt.Rgb(236, 244, 255);

    // the stage's dishes: x, y, size, aim from, aim to, and when each starts turning
    private static readonly (float X, float Y, float Size, float AimFrom, float AimTo, float TurnAt)[] Dishes =
    {
        (42f, 108f, 22f, -1.2f, -0.2f, 2.08f),
        (226f, 104f, 26f, -1.9f, -3.3f, 1.78f),
        (300f, 110f, 30f, -1.4f, -3.22f, 1.96f),
    };

    private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    public MagnetFloatScene() { }

    protected override bool Load()
    {
        // Unknown species or a missing sheet makes the scene refuse to load.
        if (!Looks.TryGetValue(Species, out Look look)
            || Electric.Sheet is null || StrikeSheet.Sheet is null) return false;
        _look = look;

        // the magnets: the edge points farthest from the body's centre, kept apart
        // by a share of the longer side of its bounds
        _magnets = new Vector2[Sprite.Count][];
        for (int w = 0; w < Sprite.Count; w++)
        {
            Rect2 body = Sprite.Bounds(w);
            Vector2 mid = body.GetCenter();
            var edge = new List<Vector2>();
            foreach ((Vector2I at, _) in Sprite.Edge(w)) edge.Add(at);
            // Sorted farthest first, so the greedy pick below takes the outermost edge points and
            // only falls back to nearer ones when the far ones crowd each other.
            edge.Sort((a, b) => (b - mid).LengthSquared().CompareTo((a - mid).LengthSquared()));
            var picked = new List<Vector2>();
            // The minimum gap reuses Sputter (0.36) as a fraction of the longer side, so a
            // 30-pixel-tall body keeps picked magnets at least 10.8 pixels apart; changing
            // Sputter's timing also changes this spacing.
            float minGap = Math.Max(body.Size.X, body.Size.Y) * Sputter;
            foreach (Vector2 e in edge)
            {
                // At most look.Magnets points are kept; a small or compact frame can yield fewer,
                // and later loops use the array's length rather than the look's count.
                if (picked.Count >= look.Magnets) break;
                bool near = false;
                foreach (Vector2 q in picked) near |= (q - e).Length() < minGap;
                if (!near) picked.Add(e);
            }
            _magnets[w] = picked.ToArray();
        }

        // the eyes: white patches at least three pixels each way
        var runs = Sprite.Patches(new HashSet<uint> { 0xffffffu }, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y));
        _eyes = new Rect2[Sprite.Count][];
        for (int w = 0; w < Sprite.Count; w++)
            _eyes[w] = Array.FindAll(runs[w], r => r.Size.X >= 3 && r.Size.Y >= 3);

        // the lid takes a bright colour a few pixels above the first eye
        _lid = Sprite.Lightest;
        _lidEdge = SignatureArt.Rgb(16, 16, 16);
        // Without any eye on frame 0 the lid keeps the sprite's lightest colour.
        if (_eyes.Length > 0 && _eyes[0].Length > 0)
        {
            Rect2 eye = _eyes[0][0];
            for (int up = 2; up <= 4; up++)
            {
                Color? above = Sprite.ColorAt(0, (int)eye.GetCenter().X, (int)eye.Position.Y - up);
                // Only colours brighter than 0.4 in value are taken for the lid; the first match
                // from 2 to 4 pixels up wins.
                if (above is Color a && a.V > 0.4f) { _lid = a; break; }
            }
        }

        // the glow is the sprite's lightest colour
        _glow = Sprite.Lightest;

        // drained, the saturated colours go mostly grey, a quarter darker
        _drained = Sprite.Recolored(c =>
        {
            // Low-saturation or dark colours are kept as they are, so outlines and greys stay
            // unchanged.
            if (c.S < 0.45f || c.V < 0.3f) return c;
            // Luma weights 0.3, 0.59 and 0.11; the grey is then darkened to 75% and mixed in at
            // 85%.
            float gr = 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;
            return SignatureArt.Mix(c, new Color(gr * 0.75f, gr * 0.75f, gr * 0.75f), 0.85f);
        });
        return true;
    }

    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(Zig, 60, 110);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.03f, "DUN_Charge", 0.4f),
        CutawayCue.Sound(0.16f, "DUN_Spark", 0.35f),
        CutawayCue.Sound(Sputter, "DUN_Paralyzed", 0.6f),
        CutawayCue.Sound(0.50f, "DUN_Speed_Down", 0.65f),
        CutawayCue.Sound(Drop, "DUN_Miss", 0.45f),
        CutawayCue.Sound(0.85f, _look.Light ? "DUN_Hit_Neutral" : "DUN_Stomp", 0.85f),
        CutawayCue.Cry(0.96f, 0.6f),
        _look.Light ? CutawayCue.Sound(0.99f, "DUN_Bounced", 0.4f)
                    : CutawayCue.Sound(0.89f, "DUN_Rock_Smash", 0.4f),
        CutawayCue.Sound(1.48f, "DUN_Thunder_Shock", 0.3f),
        CutawayCue.Sound(1.62f, "DUN_Tile_Step", 0.5f),
        CutawayCue.Sound(Passes[0], "DUN_Tile_Step", 0.3f),
        CutawayCue.Sound(1.79f, "DUN_Speed_Down", 0.4f),
        CutawayCue.Sound(TurnFrom, "DUN_Lock-On", 0.45f),
        CutawayCue.Sound(Passes[1] + 0.1f, "DUN_Bounced", 0.35f),
        CutawayCue.Sound(Wish, "DUN_Moonlight", 0.35f),
        CutawayCue.Sound(3.0f, "DUN_Tile_Step", 0.45f),
    };

    /// <summary>
    /// Scales a length given in 8-texel units to this look's texel size: with Texel 12, Close(36)
    /// is 24; with 8 it is 36.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>A point turned about the floored pivot.</summary>
    private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle)
    {
        // Angles under 0.01 skip the rotation so an upright body keeps its unrounded positions.
        if (Mathf.Abs(angle) < 0.01f) return p;
        // The pivot is floored both ways so turned points stay aligned with the floored drawing
        // positions.
        Vector2 d = p - pivot.Floor();
        float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
        return pivot.Floor() + new Vector2(d.X * c - d.Y * s, d.X * s + d.Y * c);
    }

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4; _height2 = cells.Y + 4;
        int w1 = _v1.X + 2, h1 = _v1.Y + 2;

        {
            var b = new SignatureArt.Bake(w1 + Zig, h1);
            Sky(b, 0, h1, 1, 3);
            _sky1 = b.Texture();
        }
        {
            var b = new SignatureArt.Bake(w1 * 2 + 60, h1);
            int top = _hz1 = (int)(h1 * 0.8f);
            Ridge(b, top, Close(6f), 4);
            Ground(b, top, h1, 1, road: false);
            _back1 = b.Texture();
        }
        {
            // The sky is Tilt rows taller so the stage can start tilted up by Tilt and slide down.
            var b = new SignatureArt.Bake(_width2, _height2 + Tilt);
            Sky(b, 0, _o2.Y + Horizon + Tilt, 1, 7);
            b.Gradient(_o2.Y + Horizon + Tilt, _height2 + Tilt, new[] { Plain, Plain });
            _sky2 = b.Texture();
        }
        {
            var b = new SignatureArt.Bake(_width2, _height2);
            Ridge(b, _o2.Y + Horizon, 8, 8);
            // small dishes planted along the horizon, each leaning its own way
            var rnd = new Random(9);
            // The fixed seed keeps the horizon dishes in the same place on every bake; the same
            // generator then places the tufts.
            for (int dx0 = -4 + rnd.Next(10); dx0 < _width2; dx0 += 26 + rnd.Next(12))
                BakedDish(b, dx0, _o2.Y + Horizon + 2, 6 + rnd.Next(3),
                    -1.2f - 0.5f * (float)rnd.NextDouble());
            Ground(b, _o2.Y + Horizon, _height2, 1, road: true);

            // tufts of grass below the road, lit at the tip
            for (int i = 0; i < _width2 / 9; i++)
            {
                int tx = rnd.Next(_width2);
                // Math.Max keeps the range at least 1, as Random.Next throws when the area below
                // the road is empty.
                int ty = _o2.Y + Road + 14 + rnd.Next(Math.Max(1, _height2 - _o2.Y - Road - 14));
                for (int dx = -2; dx <= 2; dx++)
                    for (int n = 3 + rnd.Next(4) - Math.Abs(dx), k = 0; k < n; k++)
                        b.Put(tx + dx + (k > 2 ? Math.Sign(dx) : 0), ty - k,
                            k == n - 1 ? PlainLit : Grass);
            }
            _plain2 = b.Texture();
        }
    }

    /// <summary>A night gradient, a dithered band of milky way with its dark rift, and stars.</summary>
    private static void Sky(SignatureArt.Bake b, int y0, int y1, int scale, int seed)
    {
        b.Gradient(y0, y1, Night);
        var rnd = new Random(seed);
        float dip = -0.42f;
        float cy = y0 + (y1 - y0) * 0.62f;
        float band = (y1 - y0) * 0.24f;
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                // dip slants the band, so its centre line falls 0.42 pixels per pixel to the
                // right.
                float a = (y - (cy + dip * (x - b.Width * 0.5f))) / band;
                float depth = Mathf.Exp(-a * a * 2.2f)
                    * (0.75f + 0.25f * Mathf.Sin(x * 0.05f + y * 0.03f));
                float core = Mathf.Exp(-Mathf.Pow((a - 0.12f + 0.15f * Mathf.Sin(x * 0.04f)) / 0.16f, 2f));
                float mass = depth * (1f - 0.8f * core);
                // The 4×4 ordered threshold dithers the milky way's band edges without noise.
                float d = (Bayer4(x, y) + 0.5f) / 16f;
                if (mass > 0.62f + d * 0.3f) b.Put(x, y, MilkyLit);
                else if (mass > 0.30f + d * 0.3f) b.Put(x, y, Milky);
                else if (mass > 0.08f + d * 0.25f) b.Put(x, y, SignatureArt.Mix(Night[2], Milky, 0.5f));
                if (core > 0.7f && depth > 0.4f && (x + y) % 3 != 0) b.Put(x, y, Rift);
            }

        // stars, one in four at full brightness; about one in thirty gets a dim cross
        int stars = b.Width * (y1 - y0) / Zig;
        for (int i = 0; i < stars; i++)
        {
            int x = rnd.Next(b.Width);
            // Stars stay six rows clear of the bottom of the sky band.
            int y = y0 + rnd.Next(Math.Max(1, y1 - y0 - 6));
            Color lit = Stars[rnd.Next(Stars.Length)];
            b.Put(x, y, rnd.Next(4) == 0 ? lit : SignatureArt.Mix(lit, Night[1], 0.45f));
            if (rnd.Next(30) == 0)
            {
                b.Put(x - 1, y, SignatureArt.Mix(lit, Night[1], 0.5f));
                b.Put(x + 1, y, SignatureArt.Mix(lit, Night[1], 0.5f));
                b.Put(x, y - 1, SignatureArt.Mix(lit, Night[1], 0.5f));
                b.Put(x, y + 1, SignatureArt.Mix(lit, Night[1], 0.5f));
            }
        }
    }

    private static int Bayer4(int x, int y) => Bayer[(y & 3) * 4 + (x & 3)];

    /// <summary>A ragged ridge whose topmost pixel is a touch lighter.</summary>
    private static void Ridge(SignatureArt.Bake b, int foot, int rise, int seed)
    {
        float ph = (float)new Random(seed).NextDouble() * 10f;
        for (int x = 0; x < b.Width; x++)
        {
            int top = foot - (int)(rise * (0.55f + 0.30f * Mathf.Sin(x * 0.021f + ph)
                + 0.15f * Mathf.Sin(x * 0.067f + ph * 2f)));
            for (int y = top; y < foot + 2; y++) b.Put(x, y, y == top ? RangeLit : Range);
        }
    }

    /// <summary>The plain with its grass patches, and the gravel road when asked for.</summary>
    private void Ground(SignatureArt.Bake b, int top, int bottom, int scale, bool road)
    {
        b.Gradient(top, bottom, new[] { Plain, PlainLit, Plain });
        for (int x = 0; x < b.Width; x++)
            for (int y = top; y < bottom; y++)
                if ((x / (3 * scale) + y / scale) % 5 == 0 && SpeedFx.Hash(x, y) < 0.35f)
                    b.Put(x, y, Grass);
        if (!road) return;
        // The road spans 18 rows around Road; the first row is the verge, the next lit, and the
        // last dark.
        int edge1 = _o2.Y + Road - 10, edge2 = _o2.Y + Road + 8;
        for (int x = 0; x < b.Width; x++)
            for (int y = edge1; y < edge2; y++)
            {
                Color c = y == edge1 ? Verge : y == edge1 + 1 ? GravelLit
                    : y == edge2 - 1 ? GravelDark : Gravel;
                if (y > edge1 + 1 && y < edge2 - 1)
                {
                    float n = SpeedFx.Hash(x, y);
                    if (n < 0.08f) c = GravelLit;
                    else if (n > 0.92f) c = GravelDark;
                }
                b.Put(x, y, c);
            }
    }

    /// <summary>A small dish on a post, baked in: the post, the back half of the bowl, then its face.</summary>
    private static void BakedDish(SignatureArt.Bake b, int x, int foot, int size, float aim, int scale = 1)
    {
        int h = (int)(size * StageFrom);
        b.Polygon(new[] { new Vector2(x - size * 0.22f, foot), new Vector2(x - size * 0.08f, foot - h),
            new Vector2(x + size * 0.08f, foot - h), new Vector2(x + size * 0.22f, foot) }, DishDark);
        var mid = new Vector2(x, foot - h);
        var front = new Vector2(Mathf.Cos(aim), Mathf.Sin(aim));
        var side = new Vector2(-front.Y, front.X);
        var back = new List<Vector2>();
        for (int k = 0; k <= 10; k++)
        {
            float t = Mathf.Pi * k / 10;
            back.Add(mid + side * Mathf.Cos(t) * size - front * Mathf.Sin(t) * size * 0.32f);
        }
        b.Polygon(back, DishShade);
        var shape = new List<Vector2>();
        for (int k = 0; k < 12; k++)
        {
            float t = Mathf.Tau * k / 12;
            shape.Add(mid + side * Mathf.Cos(t) * size + front * Mathf.Sin(t) * size * 0.14f);
        }
        b.Polygon(shape, SignatureArt.Mix(Dish, Night[1], 0.35f));
    }

    /// <summary>A four-legged rival walking right, or knocked over with its legs tucked.</summary>
    private static void DrawRival(PixelPen pen, Vector2 mid, float s, int step, float tuck)
    {
        // the rim one pixel up, the body over it
        foreach (var (off, col) in new[] { (new Vector2(0, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            Vector2 m = mid + off;
            Vector2 P(float x, float y) => (m + new Vector2(x, y) * s).Floor();
            pen.Oval(m, new Vector2(10, 5) * s, col);
            Vector2 head = P(11, -7);
            pen.Oval(head, new Vector2(5, 4) * s, col);
            pen.Polygon(new[] { head + new Vector2(-2, -2) * s, head + new Vector2(-1, -10) * s,
                head + new Vector2(2, -3) * s }, col);                        // the ear
            pen.Polygon(new[] { head + new Vector2(3, 0) * s, head + new Vector2(8, 2) * s,
                head + new Vector2(3, 3) * s }, col);                         // the snout
            pen.Line(P(-9, -1), P(-15, -4 + step * 2), col, Math.Max(1, (int)(2 * s)));   // the tail
            foreach (var (lx, even) in new[] { (-6f, 0), (-3f, 1), (5f, 1), (8f, 0) })
            {
                bool leg = (even + step) % 2 == 0;
                // knocked over, the legs fold in under the body; walking, they step
                Vector2 foot = tuck > 0 ? P(lx + (lx < 0 ? -6 : 6) * tuck, 3 + 7 * (1 - tuck))
                    : P(lx + (leg ? 5 : -4), 12);
                pen.Line(P(lx, 3), foot, col, Math.Max(1, (int)(2 * s)));
            }
        }
    }

    /// <summary>
    /// The eyes closing by k: each lid is drawn row by row over its eye, turned with
    /// the body, its last row dark.
    /// </summary>
    private void Lids(PixelPen pen, int frame, Vector2 at, Vector2 pivot, float angle, float k)
    {
        if (k <= 0) return;
        // The frame is wrapped into the eye array so any step count indexes safely.
        foreach (Rect2 eye in _eyes[Mathf.PosMod(frame, _eyes.Length)])
        {
            int x = (int)eye.Position.X, y = (int)eye.Position.Y;
            int width = (int)eye.Size.X + 1;
            // Rows are rounded from the eye's height plus one times k, so small k on a short eye
            // can close no rows at all.
            int rows = Mathf.RoundToInt(((int)eye.Size.Y + 1) * k);
            for (int ty = y; ty < y + rows; ty++)
                for (int tx = x; tx < x + width; tx++)
                    pen.Dot(Turn(at + new Vector2(tx, ty), pivot, angle).Floor(),
                        ty == y + rows - 1 ? _lidEdge : _lid);
        }
    }

    /// <summary>A soft glow: two translucent discs and a pool of light on the ground below.</summary>
    private void Glow(PixelPen pen, Vector2 mid, float radius, float k, float groundY)
    {
        if (k <= 0) return;
        Vector2 o = mid.Floor();
        float r1 = radius * 1.25f;
        Color c = _glow; c.A = 0.12f * k;
        pen.Disc(o, r1, c);
        Vector2 m = mid.Floor();
        float r2 = radius * 0.9f;
        c = _glow; c.A = 0.16f * k;
        pen.Disc(m, r2, c);
        // The ground pool is drawn only while the body is above groundY, and it narrows by 0.4% of
        // the radius per pixel of height.
        float above = groundY - mid.Y;
        if (above > 0)
        {
            Vector2 f = new Vector2(mid.X, groundY).Floor();
            var sizeF = new Vector2(radius * (1.1f - 0.004f * above), radius * 0.22f);
            c = _glow; c.A = 0.22f * k;
            pen.Oval(f, sizeF, c);
        }
    }

    /// <summary>One puff of dust, small.</summary>
    private static void Puff(PixelPen pen, Vector2 at, float size, float g)
    {
        // g outside 0 to 1 draws nothing, so callers can pass an unbounded age.
        if (g < 0 || g >= 1) return;
        Vector2 o = at.Floor();
        var s = new Vector2(size * (0.6f + g), size * (0.4f + 0.5f * g));
        Color c = Dust; c.A = 0.7f * (1 - g);
        pen.Oval(o, s, c);
    }

    /// <summary>Full power until the sputter, then flickering out by the drop.</summary>
    private static float Power(float t)
    {
        if (t < Sputter) return 1;
        if (t >= Drop) return 0;
        // The flicker fades over one Sputter length, from 0.36 to 0.72, which equals Drop; k
        // reaches 0 exactly where the check above already returns 0.
        float k = 1 - (t - Sputter) / Sputter;
        // The hash is keyed on a 20-per-second step, so the power stays on or off for whole steps
        // instead of changing every frame.
        return SpeedFx.Hash(SignatureArt.Step(t, 20), 7) < k * 0.9f ? k : 0;
    }

    /// <summary>The camera's slide: steady at first, then easing to a stop.</summary>
    private float Truck(float t)
    {
        float y = Close(36);
        // Before 0.5 the slide is linear, and at 0.5 both pieces give y times 0.5 with the same
        // slope, so there is no jump.
        if (t < 0.5f) return y * t;
        // The easing is capped at 0.4 seconds past 0.5: e minus e squared over 0.8 peaks at e =
        // 0.4 with 0.2, so the slide ends at y times 0.7 and holds.
        float e = Math.Min(t - 0.5f, 0.40f);
        return y * 0.5f + y * (e - e * e / 0.8f);
    }

    /// <summary>
    /// The body's drop and tilt: a trembling droop, the fall to the ground, then a
    /// bounce and topple for the light form or a small settle for the heavy one.
    /// </summary>
    private (float rise, float tilt) Sag(float t, float fall)
    {
        if (t < Droop) return (0, 0);
        if (t < Drop)
        {
            float k = (t - Droop) / (Drop - Droop);
            // The droop sinks by Close(9) over the span while the absolute sine adds up to
            // Close(3) of jitter and the tilt wobbles ±0.1.
            return (Close(9) * k + Close(3) * Math.Abs(Mathf.Sin(k * 9)), 0.1f * Mathf.Sin(k * 12));
        }
        if (t < Land)
        {
            float k = (t - Drop) / (Land - Drop);
            // The fall starts from Close(12) with k squared for gravity-like acceleration and ends
            // exactly at fall when t reaches Land.
            return (Close(12) + (fall - Close(12)) * k * k, 0.15f * k);
        }
        float s = t - Land;
        if (_look.Light)
        {
            // the light form bounces and tips over
            float r = Close(10) * Math.Abs(Mathf.Sin(s * 13)) * Mathf.Exp(-s * 6);
            // The bounce height decays by e to the minus 6s, and the tilt grows from 0.15 to 2.75
            // over half a second; 2.75 is the lean the stage starts from for the light form.
            return (fall - r, 0.15f + 2.6f * SignatureArt.EaseOut(s / 0.5f));
        }
        // the heavy form settles a pixel and leans a little
        return (fall + Close(1) * Math.Min(1, s * 10f), 0.15f + 0.35f * SignatureArt.EaseOut(s / 0.25f));
    }

    /// <summary>The thud shakes the close view briefly on landing.</summary>
    public override Vector2I CloseView(float t)
    {
        float s = t - Land;
        // Returning (1,1) is the resting offset; the shake stays within one pixel of it for 0.12
        // seconds after Land.
        if (s < 0 || s >= 0.12f) return new Vector2I(1, 1);
        // Jolt's result is clamped to one pixel in either form.
        int amp = Jolt(_look.Light ? 1 : 2); if (amp > 1) amp = 1;
        return new Vector2I(1 + (SignatureArt.Step(t, 30) % 2 == 0 ? amp : -amp),
            1 + (SignatureArt.Step(t, 30) % 3 == 0 ? amp : 0));
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        int w1 = _v1.X + 2, h1 = _v1.Y + 2;
        var pen = Pen(c);
        float truck = Truck(t);
        c.DrawTexture(_sky1, new Vector2(-Mathf.Round(truck * 0.1f), 0));
        c.DrawTexture(_back1, new Vector2(-Mathf.Round(truck * 0.5f), 0));

        // dishes along the horizon
        for (int i = 0; i < 6; i++)
        {
            float sx = Close(30) + i * Close(110) - Mathf.Round(truck * 0.5f);
            if (sx < -Close(40) || sx > w1 + Close(40)) continue;
            DrawDish(pen, new Vector2(sx, _hz1 + Close(2)), Close(30),
                -1.3f - 0.3f * Mathf.Sin(i * 2.1f), t, i);
        }

        // the tufts, passing with the slide
        int yb = (int)(h1 * 0.88f);
        for (float x = -Mathf.PosMod(truck, Close(24)); x < w1; x += Close(24))
        {
            pen.Box(new Rect2(Mathf.Floor(x), yb + Close(2), Close(3), 1), Grass);
            pen.Box(new Rect2(Mathf.Floor(x + Close(9)), yb + Close(5), Close(2), 1), PlainLit);
        }

        // The frame advances at 14 per second while hovering and slows to 5 after the drop,
        // reading as lost power.
        int hoverFrame = t < Drop ? SignatureArt.Step(t, 14) : SignatureArt.Step(t, 5);
        Rect2 body = Sprite.Bounds(hoverFrame);
        float bob = h1 * 0.42f + Close(3) * Mathf.Sin(t * 5);
        // fall is the rise that puts the body's bottom on the tuft line yb plus one close pixel,
        // so landing height follows each frame's bounds.
        float fall = yb - (bob + body.End.Y - body.GetCenter().Y) + Close(1);
        var (rise, angle) = Sag(t, fall);
        var at = new Vector2(Mathf.Round(w1 * 0.46f - body.GetCenter().X),
            Mathf.Round(bob - body.GetCenter().Y + rise));
        var mid = at + body.GetCenter();

        float power = Power(t);
        float spent = Mathf.Clamp((t - Sputter) / Sputter, 0, 1);
        Glow(pen, mid, body.Size.X * 0.6f, power, yb);
        // The glow is drawn before the sprite so the sprite covers it.
        Sprite.DrawTurned(c, hoverFrame, at, Colors.White, angle, mid);   // the glow sits behind the body
        if (spent > 0)
            _drained.DrawTurned(c, hoverFrame, at, new Color(1, 1, 1, spent), angle, mid);

        // the lids droop as the power goes, and a little more on landing
        Lids(pen, hoverFrame, at, mid, angle, Mathf.Clamp((t - 0.5f) / 0.18f, 0, 1) * 0.6f
            + (t >= Land ? 0.25f : 0f));
        Vector2[] magnets = _magnets[Mathf.PosMod(hoverFrame, _magnets.Length)];
        // sparks from the magnets, flickering with the power
        for (int i = 0; i < magnets.Length; i++)
        {
            if (power <= 0 || SpeedFx.Hash(SignatureArt.Step(t, 12), i + 3) > 0.7f * power) continue;
            Vector2 from = Turn(at + magnets[i], mid, angle);
            Electric.Draw(c, Arc + (SignatureArt.Step(t, 12) + i) % 3, from.Floor(), 48, i % 2 == 1);
        }

        // a spark over the top while it falls
        if (t is >= 0.660f and < 0.820f)
            Electric.Draw(c, Zig + SignatureArt.Step(t, 14) % 2,
                (mid + new Vector2(0, -body.Size.Y * 0.5f)).Floor(), 48);

        // the landing: dust thrown both ways and a strike burst
        if (t >= Land)
        {
            float g = (t - Land) / 0.40f;
            var point = new Vector2(mid.X, yb);
            Puff(pen, point + new Vector2(-Close(12) * SignatureArt.EaseOut(g), -Close(2) * g),
                Close(_look.Light ? 4 : 7), g);
            Puff(pen, point + new Vector2(Close(12) * SignatureArt.EaseOut(g), -Close(3) * g),
                Close(_look.Light ? 4 : 7), g);
            if (t < 0.98f)
                StrikeSheet.Draw(c, Spark, (point + new Vector2(Close(6), -Close(4))).Floor(), 48);
        }
    }

    /// <summary>
    /// Up runs from Tilt down to 0 over half a second from StageFrom, easing both ways.
    /// </summary>
    private static float Up(float t) => Mathf.Round(Tilt * (1 - SignatureArt.EaseBoth((t - StageFrom) / 0.5f)));

    /// <summary>The stage shakes once for the heavy form, just after the last spark.</summary>
    public override Vector2I StageView(float t)
    {
        // The stage shake starts 0.12 after LastSpark and lasts 0.08, for the heavy form only.
        float s = t - LastSpark - 0.120f;
        if (_look.Light || s < 0 || s >= 0.08f) return Vector2I.Zero;
        return new Vector2I(0, Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        Vector2I o = _o2;
        var pen = Pen(c);
        float up = Up(t);
        c.DrawTexture(_sky2, new Vector2(0, up - Tilt));

        // twinkling stars
        for (int i = 0; i < 14; i++)
        {
            float life = Mathf.PosMod(t * 1.3f + i * 0.37f, 1);
            if (life > 0.4f) continue;
            var at = (new Vector2(SpeedFx.Hash(i, 31) * _width2,
                SpeedFx.Hash(i, 32) * (o.Y + Horizon - 20) + up - 8)).Floor();
            pen.Sparkle(at, life < 0.2f ? 1 : 2, Stars[i % Stars.Length]);
        }

        // a shooting star, once
        float mu = (t - Wish) / 0.45f;
        if (mu >= 0 && mu < 1)
        {
            var head = new Vector2(o.X + 250 - 150 * mu, o.Y + 14 + 40 * mu + up).Floor();
            for (int k = 0; k < 14; k++)
            {
                Color col = Meteor; col.A = (1 - k / 14f) * (1 - mu * 0.6f);
                pen.Dot(head + new Vector2(k * 2.2f, -k * 0.6f).Floor(), col);
            }
        }
        var flat = new Vector2(0, up);
        c.DrawTexture(_plain2, flat);

        // the dishes, each turning from its own time
        for (int k = 0; k < Dishes.Length; k++)
        {
            var (x, y, size, aimFrom, aimTo, turnAt) = Dishes[k];
            float turn = SignatureArt.EaseBoth((t - turnAt) / 0.7f);
            float aim = Mathf.Lerp(aimFrom, aimTo, turn);
            DrawDish(pen, (Vector2)o + flat + new Vector2(x, y), size, aim, t, k);
        }

        int body = SignatureArt.Step(t, 4);
        Rect2 mass = Sprite.Bounds(body);

        // the last jolt lifts the body up and back
        float extra = 0;
        // js is the jolt's progress, 0 to 1 over 0.14 seconds from LastSpark; later code reads it
        // up to 2.2 for the dust.
        float js = (t - LastSpark) / 0.140f;
        if (js >= 0 && js < 1) extra = (_look.Light ? 5 : 3) * Mathf.Sin(Mathf.Pi * js);
        // on exit the body rolls away, the light form bouncing as it goes
        float tip = t >= ExitFrom ? (_look.Light ? 14 : 8) * (t - ExitFrom)
            + (_look.Light ? 3 * Math.Abs(Mathf.Sin((t - ExitFrom) * 14f)) : 0) : 0;
        // the lean, unwinding on exit for the light form and rocking with the jolt
        float angleS = (_look.Light ? 2.75f : 0.5f)
            + (t >= ExitFrom && _look.Light ? -1.2f * (t - ExitFrom) : 0)
            + (js >= 0 && js < 1 ? -0.15f * Mathf.Sin(Mathf.Pi * js) : 0);
        var xy = (Vector2)o + flat + new Vector2(LieX + tip,
            Road - mass.Size.Y * 0.4f - extra + (_look.Light ? 0 : 3)
            - (t >= ExitFrom && _look.Light ? 2 * Math.Abs(Mathf.Sin((t - ExitFrom) * 14f)) : 0));
        var txy = (xy - mass.GetCenter()).Floor();
        var mid = txy + mass.GetCenter();
        pen.Oval(new Vector2(xy.X, o.Y + up + Road + 2).Floor(), new Vector2(mass.Size.X * 0.45f, 2), GravelDark);
        _drained.DrawTurned(c, body, txy, Colors.White, angleS, mid);
        Lids(pen, body, txy, mid, angleS, 0.85f - (js >= 0 && js < 1 ? 0.3f : 0f));

        // a last spark and glow during the jolt
        if (js >= 0 && js < 0.8f)
        {
            Vector2[] points = _magnets[Mathf.PosMod(body, _magnets.Length)];
            if (points.Length > 0)
                Electric.Draw(c, Arc + SignatureArt.Step(t, 14) % 3, Turn(txy + points[0], mid, angleS).Floor(), 48);
            Glow(pen, mid, mass.Size.X * 0.6f, 0.5f * (1f - js), o.Y + up + Road);
        }

        // dust puffs to both sides after the jolt
        if (js >= 0.8f && js < 2.2f)
        {
            float k = (js - 0.8f) / 1.4f;
            Puff(pen, new Vector2(xy.X - 8 - 6 * k, o.Y + up + Road), 3, k);
            Puff(pen, new Vector2(xy.X + 8 + 6 * k, o.Y + up + Road), 3, k);
        }

        // the rival walks past, the second pass stepping over the body
        for (int k = 0; k < Passes.Length; k++)
        {
            float age = t - Passes[k];
            // The rival crosses at 230 pixels a second and is already 0.65 seconds in at its pass
            // time.
            float bx = -4 + 230 * (age + 0.65f);
            // Only the second pass arcs over the body, lifting by half its height plus 8 with a
            // cosine within 26 pixels of LieX.
            float dip = k == 1 && Math.Abs(bx - LieX) < 26
                ? (mass.Size.Y * 0.5f + 8) * Mathf.Cos(Mathf.Pi / 2 * (bx - LieX) / 26f) : 0;
            var at = (Vector2)o + flat + new Vector2(bx, Road - 11 + (k == 2 ? 6 : -2) - dip);
            if (at.X < -30 || at.X > _width2 + 30) continue;
            DrawRival(pen, at, 1.15f, SignatureArt.Step(t, 12) % 2, dip > 0 ? 1 : 0);
            if (dip <= 0 && SignatureArt.Step(t, 10) % 2 == 0)
                Puff(pen, at + new Vector2(-12, 11), 2, Mathf.PosMod(t * 5 + k, 1));
        }
    }

    public override float Flash(float t) => t >= Land && t < 0.90f ? Bright(0.20f) : 0;

    /// <summary>The name card slides in, drops a little, then slides out on exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float s = t - CardFrom;
        // The card goes to 55% in 0.1 seconds, holds until 0.18, then finishes by 0.30.
        float e = s < 0.1f ? s / 0.1f * 0.55f : s < 0.18f ? 0.55f
            : s < 0.30f ? 0.55f + (s - 0.18f) / 0.12f * 0.45f : 1;
        float tx = (screen.X + 50) * (1 - SignatureArt.EaseOut(e));
        // At 2.30 the card drops 8 pixels over 0.2 seconds.
        float ty = t < 2.30f ? 0 : 8 * SignatureArt.EaseOut((t - 2.30f) / 0.20f);
        return new Vector2(Snap(tx + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.20f)), Snap(ty));
    }

    /// <summary>
    /// A radio dish on its mount: the mount up from <paramref name="foot"/>, the bowl opening along
    /// <paramref name="aim"/> (radians; straight up is -pi/2), its feed arm, and a beacon blinking on a beat of
    /// its own.
    /// </summary>
    private static void DrawDish(PixelPen pen, Vector2 foot, float size, float aim, float t, int seed)
    {
        var hub = foot - new Vector2(0, size * 0.45f);
        pen.Polygon([foot + new Vector2(-size * 0.2f, 0), foot + new Vector2(size * 0.2f, 0), hub + new Vector2(size * 0.06f, 0), hub - new Vector2(size * 0.06f, 0)], Mount);
        var dir = Vector2.Right.Rotated(aim);
        var side = dir.Orthogonal();
        var bowl = new Vector2[9];
        for (int i = 0; i < bowl.Length; i++)
        {
            float a = Mathf.Lerp(-Mathf.Pi / 2, Mathf.Pi / 2, i / 8f);
            bowl[i] = hub + side * Mathf.Sin(a) * size * 0.5f - dir * Mathf.Cos(a) * size * 0.2f;
        }
        pen.Polygon(bowl, Dish);
        pen.Line(hub - side * size * 0.5f, hub + side * size * 0.5f, DishShade);
        var feed = hub + dir * size * 0.35f;
        pen.Line(hub, feed, DishDark);
        if ((SignatureArt.Step(t, 2f) + seed) % 2 == 0) pen.Dot(feed, Beacon, 2);
    }
}
