/*
 * Plays a two-part "run for it" cutaway, a close-up and then a wide stage, for one species only.
 * Load finds the egg in each sprite frame and integrates the stage speed into a travel table. Bake
 * then draws every static layer once into textures for the given cell size. PaintClose and
 * PaintStage redraw each frame from the clip time t, scrolling those textures and drawing the
 * racer, chasers, balls and effects over them. Load must run before Bake, because BakeStage sizes
 * its far layer from the travel table, and Bake must run before either paint method uses the
 * textures.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game;

/// "Run for it!" — a racer in the short grass of the savanna. A ball arcs in
/// and lands, and the racer bolts off. On the stage the chasers fall behind
/// while a second ball bounces away.
public sealed class RunForItScene : CutawayScene
{
    private const float Throw = 0.2f;          // the safari ball arcs over
    private const float Lands = 0.42f;         // and lands in the grass
    private const float Hugs = 0.52f;          // glow and a heart around the egg
    private const float Bolts = 0.7f;          // the racer bolts
    private const float Throw2 = 1.3f;         // the second ball, on the stage
    private const float Lands2 = 1.56f;
    private const int Horizon = 84;            // the stage's horizon row
    private const int Road = 118;              // the racers' feet
    private const int FieldPeriod = 160;       // the field texture's repeat
    private const int FrontPeriod = 220;       // the front stalks' repeat
    private const float FarRate = 0.12f;       // how fast the far layer pans
    private const float FrontRate = 1.6f;      // how fast the front stalks pan
    private const int PanSteps = 240;          // pan table samples per second

    private Color _glow;                       // warm glow around the racer
    private Color _heart;                      // bubble and emote pink

    /// <summary>
    /// Close-up textures end in 1 and stage textures in 2; each is null until Bake has run.
    /// </summary>
    private Texture2D? _back1, _grass1, _far2, _field2, _front2;
    /// <summary>
    /// _v1 is the close-up size in cells, and _o2 is the stage layout origin that every stage
    /// coordinate is offset by.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;

    // The length of the whole clip.
    private const float FullSeconds = 3.4f;

    /// <summary>
    /// An entry may be null for a frame where no egg was found, and Egg falls back for those.
    /// </summary>
    private Rect2? [] _egg = [];               // the egg's box in each frame
    /// <summary>
    /// Cumulative stage travel in pixels, one entry per 1/240 s of stage time; entry 0 is zero
    /// travel.
    /// </summary>
    private float[] _pan = [];

    protected override bool Load()
    {
        // Any other species declines the scene, leaving _pan empty so PanAt returns 0.
        if (Species != "chansey")
            return false;
        // The search box starts a third of the way down the sprite, so only colours in the lower
        // part count as egg.
        _egg = Sprite.Find(
            new HashSet<uint>
            {
                0xfffaee,                                            // the shell body
                0xffffff,                                            // its catchlights
                0xe6debd,
                0x736b4a,
            },
            new Rect2I(0, Sprite.Size.Y / 3, Sprite.Size.X, Sprite.Size.Y), true);
        // Both tints take the sprite's lightest colour and move it 35% toward white and toward
        // pink.
        _glow = SignatureArt.Mix(Sprite.Lightest, Colors.White, 0.35f);
        _heart = SignatureArt.Mix(Sprite.Lightest, SignatureArt.Rgb(240, 70, 110), 0.35f);
        // Integrate the speed once into a table of travel.
        _pan = new float[566];
        float v = 0;
        float d = 0;
        // Starting at 1 leaves _pan[0] at zero, and each step adds speed/240 (a rectangle rule).
        // At a steady 250 px/s, entry 120 (0.5 s) holds 120·250/240 = 125 px.
        for (int f = 1; f < _pan.Length; f++)
        {
            v = Speed(f / (float)PanSteps);
            d += v / PanSteps;
            _pan[f] = d;
        }
        return true;
    }

    public override int CloseTexel => 9;
    public override Color NameEdge => SignatureArt.Rgb(150, 50, 80);

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.02f, "DUN_Tile_Step", 0.35f),       // the clop as it pulls away
        CutawayCue.Sound(Throw, "DUN_Throw_Spike", 0.6f),      // the ball is thrown
        CutawayCue.Sound(Lands, "DUN_Bounced", 0.6f),          // it lands
        CutawayCue.Cry(0.45999998f, 0.9f),
        CutawayCue.Sound(Hugs, "DUN_Softboiled", 0.7f),
        CutawayCue.Sound(Bolts, "DUN_Speed_Up", 0.7f),
        CutawayCue.Sound(0.74f, "DUN_Tailwind", 0.55f),        // off into the grass
        CutawayCue.Sound(1.0899999f, "DUN_Tailwind", 0.45f),
        CutawayCue.Sound(Throw2, "DUN_Throw_Spike", 0.5f),
        CutawayCue.Sound(Lands2, "DUN_Bounced", 0.5f),
        CutawayCue.Sound(1.6199999f, "DUN_Miss", 0.6f),
        CutawayCue.Sound(1.6999999f, "DUN_Speed_Up", 0.55f),
        CutawayCue.Sound(1.81f, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2.93f, "DUN_Tailwind", 0.5f),
    ];

    // The egg's centre in a frame, or a point low on the body when no egg was found.
    private Vector2 Egg(int frame)
    {
        // Egg returns sprite-local coordinates; callers add the draw offset to place it on screen.
        Rect2 whole = Sprite.Bounds(frame);
        Rect2 own = _egg.Length == 0
            ? default
            : _egg[Mathf.PosMod(frame, _egg.Length)] ?? default;
        // A found box 3 pixels wide or less is treated as not found. The fallback is centred
        // horizontally and 60% down the frame's bounds.
        return own.Size.X > 3
            ? own.GetCenter().Floor()
            : new Vector2(whole.GetCenter().X, whole.Position.Y + whole.Size.Y * 0.6f).Floor();
    }

    public override void Bake(Vector2I cells)
    {
        // These fields must be set first, because BakeClose and BakeStage read them and the paint
        // methods read them again later.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage is baked and painted 4 pixels wider and taller than the cells.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();
    }

    // The horizon, road and seat rows in the close-up.
    private (int Horizon, int Road, int Seat) CloseRows()
    {
        // For example, a close-up 48 cells tall gives 50 rows: horizon 25, road 42 and seat 37.
        int rows = _v1.Y + 2;
        return ((int)(rows * 0.5f), (int)(rows * 0.84f), (int)(rows * 0.74f));
    }

    private static void Tree(SignatureArt.Bake b, int x, int foot, int size)
    {
        // The trunk rises two thirds of the size, bending left at mid-height and right at the top,
        // with one branch to the left. The dark crown oval sits on top, and a smaller lit oval
        // covers its upper left.
        int rise = size * 2 / 3;
        b.Line([new(x, foot), new Vector2(x - 1, foot - rise / 2), new Vector2(x + 2, foot - rise)], Trunk);
        b.Line([new Vector2(x - 1, foot - rise / 2), new Vector2(x - size / 4, foot - rise + 1)], Trunk);
        b.Oval(x - size / 2, foot - rise - Math.Max(2, size / 6), x + size / 2, foot - rise + 1, Acacia);
        b.Oval(x - size / 2 + 1, foot - rise - Math.Max(2, size / 6), x + size / 3, foot - rise - 1, AcaciaLit);
    }

    // A low range of rounded hills along the horizon.
    private static void Kopjes(SignatureArt.Bake b, int foot, int rise, int seed)
    {
        // A fixed seed gives the same hills on every bake.
        var rng = new Random(seed);
        int x = rng.Next(30);
        while (x < b.Width)
        {
            // Each cluster is 18–43 columns wide and between half and all of `rise` high. Clusters
            // start 50–129 columns apart until the bake's width is passed.
            int width = 18 + rng.Next(26);
            int high = rise / 2 + rng.Next(rise / 2 + 1);
            for (int k = 0; k < 3; k++)
            {
                int cx = x + k * width / 3 - width / 6;
                // The middle of the three humps (k = 1) is the full height, and the outer two are
                // a third lower.
                int h = high - Math.Abs(k - 1) * high / 3;
                b.Oval(cx - width / 4, foot - h, cx + width / 4, foot + 2, Kopje);
                b.Oval(cx, foot - h, cx + width / 4, foot - h / 3, KopjeLit);
            }
            x += 50 + rng.Next(80);
        }
    }

    // Stalks along a foot line, each with its own lean; repeated every
    // `period` columns when the period is positive.
    private static void Stalks(SignatureArt.Bake b, int x0, int x1, int foot, int tall, int period, int seed, int every = 2)
    {
        var rng = new Random(seed);
        // Columns advance 1 to `every` at a time, so a larger `every` gives sparser stalks.
        for (int x = x0; x < x1; x += 1 + rng.Next(every))
        {
            // Heights fall between a third of `tall` and `tall`.
            int h = tall / 3 + rng.Next(tall * 2 / 3 + 1);
            // Each blade leans randomly by up to a quarter of its height either way, plus a steady
            // rightward lean of 0.12 of its height.
            float lean = (float)(rng.NextDouble() * 2 - 1) * h * 0.25f + h * FarRate;
            // About a third of the blades are the lit colour; the rest split evenly between the
            // mid and dark straw.
            Color blade = rng.Next(3) == 0 ? StrawLit : rng.Next(2) == 0 ? Straw : StrawDark;
            // With a positive period the same blade is copied every `period` columns to the edge,
            // so a strip baked over one period tiles seamlessly. Otherwise it is drawn once.
            for (int k = x; k < b.Width; k += period > 0 ? period : int.MaxValue)
            {
                b.Line([new(k, foot), new(k + lean, foot - h)], blade);
                b.Put((int)(k + lean), foot - h, StrawLit);
                if (period <= 0)
                    break;
            }
        }
    }

    private void BakeClose()
    {
        int width = _v1.X + 2;
        int height = _v1.Y + 2;
        var (horizon, road, seatRow) = CloseRows();

        var far = new SignatureArt.Bake(width, height);
        far.Gradient(0, horizon, Sky);
        // Sun and halo sit at 78% of the width and 18% of the height, with radii 7 and 5.
        far.Oval((int)(width * 0.78f) - 7, (int)(height * 0.18f) - 7, (int)(width * 0.78f) + 7, (int)(height * 0.18f) + 7, SunHalo);
        far.Oval((int)(width * 0.78f) - 5, (int)(height * 0.18f) - 5, (int)(width * 0.78f) + 5, (int)(height * 0.18f) + 5, Sun);
        Kopjes(far, horizon, (int)(height * 0.14f), seed: 3);
        // The tree stands a fifth of the way across the width.
        Tree(far, (int)(width * Throw), horizon + 1, (int)(height * 0.3f));
        for (int y = horizon; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float f = (float)(y - horizon) / (height - horizon);
                // The horizon row is a lit line. Below it, dark speckles grow from about 20% to
                // 40% toward the bottom. The base colour steps toward dark straw in eighths, at
                // most halfway.
                far.Put(x, y, y == horizon ? StrawLit
                    : SpeedFx.Hash(x, y) < 0.2f + 0.2f * f ? StrawDark
                    : SignatureArt.Mix(Straw, StrawDark, Mathf.Round(f * 4) / 8));
            }
        // One loose band of stalks, drawn once, stands midway between horizon and road and is a
        // third of that gap tall.
        Stalks(far, 0, width, horizon + (road - horizon) / 2, (road - horizon) / 3, 0, seed: 4, every: 3);
        _back1 = far.Texture();

        // The near strip of grass, from the seat row to the window foot.
        var grass = new SignatureArt.Bake(width + 8, height - seatRow + 2);
        var bake = grass;
        Stalks(bake, 0, width + 8, bake.Height, bake.Height, 0, seed: 5);
        for (int y = bake.Height - 3; y < bake.Height; y++)
            for (int x = 0; x < bake.Width; x++)
                bake.Put(x, y, StrawDeep);
        _grass1 = bake.Texture();
    }

    private void BakeStage()
    {
        // Row maps a stage layout y to a row of the field texture, which starts at the horizon. Y
        // maps it to a canvas row.
        int Row(float ly) => (int)(ly - Horizon);
        var o = _o2;
        int Y(float ly) => (int)(o.Y + ly);
        int width = _width2;
        int height = _height2;

        // Far edge: sky, sun, hills, trees, a hut and the herd. It slides at
        // FarRate, so it is widened by the whole clip's pan.
        var far = new SignatureArt.Bake(width + (int)(PanAt(FullSeconds) * FarRate) + 4, Y(Horizon) + 2);
        far.Gradient(0, far.Height, Sky);
        // Three rings of radius 16, 11 and 8 make the sun, centred 250 columns in and on layout
        // row 36.
        far.Oval(o.X + 250 - 16, Y(36) - 16, o.X + 250 + 16, Y(36) + 16, SignatureArt.Mix(SunHalo, Sky[2], 0.5f));
        far.Oval(o.X + 250 - 11, Y(36) - 11, o.X + 250 + 11, Y(36) + 11, SunHalo);
        far.Oval(o.X + 250 - 8, Y(36) - 8, o.X + 250 + 8, Y(36) + 8, Sun);
        Kopjes(far, Y(Horizon), 26, seed: 11);
        // From layout row 80 the ground blends from haze to straw over about 6 rows.
        for (int y = Y(80); y < far.Height; y++)
            for (int x = 0; x < far.Width; x++)
                far.Put(x, y, SignatureArt.Mix(Haze, Straw, (y - Y(80)) / 6f));
        // This generator also jitters the herd below, so the trees and herd both come out the same
        // on every bake.
        var rng = new Random(12);
        for (int x = 20; x < far.Width; x += 40 + rng.Next(60))
            Tree(far, x, Y(Horizon), 12 + rng.Next(10));
        int fx = o.X + 150;
        for (int y = Y(44); y < Y(Horizon); y++)
        {
            far.Put(fx, y, Timber);
            far.Put(fx + 10, y, Timber);
            // The difference is never positive here, so rails fall on rows 8, 16 and so on above
            // the horizon.
            if ((y - Y(Horizon)) % 8 == 0)
                for (int x = fx; x <= fx + 10; x++)
                    far.Put(x, y, Timber);
        }
        for (int x = fx - 2; x <= fx + 12; x++)
        {
            far.Put(x, Y(44), TimberLit);
            far.Put(x, Y(45), Timber);
        }
        // The thatch triangle spans layout rows 30–38, and short eave posts join it to the lintel
        // at row 44.
        far.Polygon([new(fx - 4, Y(38)), new(fx + 5, Y(30)), new(fx + 15, Y(38))], Thatch);
        for (int y = Y(38); y < Y(44); y++)
        {
            far.Put(fx - 1, y, Timber);
            far.Put(fx + 11, y, Timber);
        }
        // The watching herd, small against the horizon.
        for (int k = 0; k < 9; k++)
        {
            // Nine small figures stand 9 columns apart with 0–4 columns of jitter, on layout row
            // 83 or one row higher.
            int x = o.X + 40 + k * 9 + rng.Next(5);
            int y = Y(83) - rng.Next(2);
            for (int i = 0; i < 4; i++)
                far.Put(x + i, y - 1, Herd);
            far.Put(x, y, Herd);
            far.Put(x + 3, y, Herd);
            far.Put(x - 1, y - 2, Herd);
        }
        _far2 = far.Texture();

        // The field: grass, the earth road, grass; one period repeated wide
        // enough to cover the window.
        int period = FieldPeriod * Copies(FieldPeriod, width);
        var field = new SignatureArt.Bake(period, height - Y(Horizon));
        for (int y = 0; y < field.Height; y++)
            for (int x = 0; x < period; x++)
            {
                // Noise is keyed on the column within the period, so every copy is identical and
                // the wrap at 160 columns has no seam.
                int k = x % FieldPeriod;
                // Three bands, with Row(111) = 27 and Row(124) = 40. Above the road is grass that
                // darkens lower down. The road's first row is dark, and its rows 4 and 9 carry
                // dark rut marks. Below the road is grass with dark and deep speckles.
                field.Put(x, y,
                    y < Row(111) ? (SpeedFx.Hash(k, y) < 0.15f + 0.25f * (y / (float)Row(111))
                        ? StrawDark : SpeedFx.Hash(k * 3, y) < 0.08f ? StrawLit : Straw)
                    : y < Row(124) ? ((y - Row(111)) == 0 ? StrawDark
                        : SpeedFx.Hash(k, y * 7) < CloseFrom ? EarthLit
                        : ((y - Row(111)) is 4 or 9) && SpeedFx.Hash(k / 3, y - Row(111)) < 0.6f ? EarthDark : Earth)
                    : SpeedFx.Hash(k, y) < 0.3f ? StrawDark
                    : SpeedFx.Hash(k, y * 5) < 0.1f ? StrawDeep : Straw);
            }
        // The three rows of stalks stand at the road's top edge, at layout row 130 and at the
        // texture's foot. Each is repeated every period so they tile with the field.
        Stalks(field, 0, FieldPeriod, Row(111), 8, FieldPeriod, seed: 13, every: 3);
        Stalks(field, 0, FieldPeriod, Row(130), 10, FieldPeriod, seed: 14, every: 2);
        Stalks(field, 0, FieldPeriod, field.Height, 30, FieldPeriod, seed: 15, every: 1);
        _field2 = field.Texture();

        // The front edge: tufts of stalks that slide at FrontRate, repeated
        // every FrontPeriod columns.
        var front = new SignatureArt.Bake(FrontPeriod * Copies(FrontPeriod, width), height - Y(88));
        foreach (var (bx, tall, wide) in new[] { (20, 40, 26), (110, 22, 40), (170, 30, 16) })
            Stalks(front, bx, bx + wide, front.Height, tall + (height - Y(128)), FrontPeriod, seed: 20 + bx, every: 1);
        _front2 = front.Texture();
    }

    /// <summary>
    /// Copies returns (period + width)/period + 1, whole-number division plus one, to give a strip
    /// at least one period plus one width long.
    /// </summary>
    private static int Copies(int period, int width) => (period + width) / period + 1;

    private static void SafariBall(PixelPen pen, Vector2 at, float r, float turn)
    {
        // A dark disc one pixel larger makes the outline, and the white disc fills it.
        pen.Disc(at, r + 1, BallBand);
        pen.Disc(at, r, BallWhite);
        var pts = new Vector2[13];
        // The 13 points run half a turn, from turn+π to turn+2π. With turn = 0 they cover the
        // upper half, since y grows downward, and `turn` spins the green cap with the ball.
        for (int i = 0; i < pts.Length; i++)
            pts[i] = at + Vector2.FromAngle(turn + Mathf.Pi * (1 + i / 12f)) * (r + 0.5f);
        pen.Polygon(pts, BallGreen);
        pen.Disc(at + Vector2.FromAngle(turn + Mathf.Pi * 1.35f) * r * 0.55f, Math.Max(1, r * 0.22f), BallSpot);
        pen.Disc(at + Vector2.FromAngle(turn + Mathf.Pi * 1.7f) * r * 0.6f, Math.Max(1, r * 0.18f), BallSpot);
        // A dark band across the diameter and a dark button with a white centre finish the ball.
        pen.Line(at + Vector2.FromAngle(turn + Mathf.Pi) * r, at + Vector2.FromAngle(turn) * r, BallBand);
        pen.Disc(at, Math.Max(1, r * 0.28f), BallBand);
        pen.Dot(at, BallWhite);
    }

    private static void Heart(PixelPen pen, Vector2 at, float size, Color color)
    {
        // Two lobes of radius 0.28·size sit either side of centre over a triangle that points down
        // 0.7·size. Size 7 gives lobes about 2 pixels across each side.
        float d = size * 0.28f;
        pen.Disc(at + new Vector2(-d, 0), d, color);
        pen.Disc(at + new Vector2(d, 0), d, color);
        pen.Polygon([at + new Vector2(-size * 0.55f, d * 0.4f), at + new Vector2(size * 0.55f, d * 0.4f), at + new Vector2(0, size * 0.7f)], color);
    }

    // ---- the close-up -------------------------------------------------------

    public override void PaintClose(CanvasItem c, float t)
    {
        int width = _v1.X + 2;
        int height = _v1.Y + 2;
        var (horizon, road, seatRow) = CloseRows();
        // Layers are painted back to front: baked backdrop, dust, afterimages, racer, effects,
        // ball, and the near grass last so it covers feet and ball.
        var pen = Pen(c);
        c.DrawTexture(_back1!, Vector2.Zero);

        // The racer: a trot, a hop as the ball lands, then the bolt off the
        // right edge with a forward lean.
        int step = t < Bolts ? SignatureArt.Step(t, 8)
                 : SignatureArt.Step(t, 16);
        Rect2 box = Sprite.Bounds(step);
        // The racer drifts right at 10 px/s from 36% of the width, so at Lands it has moved 4.2
        // pixels.
        float x = width * 0.36f + t * 10;
        float leap = 0;
        float lean = 0;
        if (t < Lands)
            leap = Mathf.Abs(Mathf.Sin(t * 9)) * 1.5f;
        else if (t < 0.56f)
            leap = 7 * Mathf.Sin(Mathf.Pi * (t - Lands) / 0.14f);
        if (t >= Bolts)
        {
            float lt = t - Bolts;
            // For example, 0.3 s into the bolt adds 9 + 63 = 72 pixels.
            x += 30 * lt + 700 * lt * lt;           // easing in
            lean = 0.18f;
            leap = Mathf.Abs(Mathf.Sin(t * 30)) * 2;
        }
        // Subtracting half the frame height from the road row puts the feet on the road.
        Vector2 spot = new(x, road - box.Size.Y / 2 - leap);
        Vector2 at = spot.Floor();
        // The draw offset is the screen point minus the frame's centre, so adding Egg's
        // sprite-local point to it gives the egg on screen.
        Vector2 rel = at - box.GetCenter();
        Vector2 center = rel.Floor();
        Vector2 egg = center + Egg(step);

        if (t >= Bolts)                             // dust behind the bolt
            for (int k = 0; k < 8; k++)
            {
                // Each of the 8 puffs starts 0.02 s after the one before and lives 0.4 s. It grows
                // from radius 3 to 10 and fades as it rises and drifts left.
                float u = (t - Bolts - k * 0.02f) / 0.4f;
                if (u < 0 || u >= 1)
                    continue;
                Vector2 p = new Vector2(width * 0.36f + 7 + k * 5 - u * 16, road - 4 - u * 10 - k % 3 * 3).Floor();
                Color dust = Dust;
                dust.A = 0.9f * (1 - u);
                pen.Disc(p, 3 + u * 7, dust);
            }
        if (t >= Bolts && t < 1f)
            for (int k = 3; k >= 1; k--)
                Sprite.Draw(c, step, center - new Vector2(k * 10, 0), _glow with { A = (4 - k) / 9f });
        if (at.X - box.Size.X < width + 4)          // until it has left the frame
            Sprite.DrawTurned(c, step, center, Colors.White, lean, at, false);

        // Glow, a sparkle and a heart around the egg.
        if (t >= Hugs && t < 0.8f)
        {
            // The window lasts 0.28 s, so u runs to about 1.56. The ring's alpha falls to about
            // 0.07 and the heart's to about 0.22 while the ring grows from radius 6 to about 12.
            float u = (t - Hugs) / 0.18f;
            Vector2 b = egg;
            float r = 6 + u * 4;
            Color g = _glow;
            g.A = 1 - u * 0.6f;
            pen.Ring(b, r, g, 2);
            pen.Sparkle(egg + new Vector2(-3, -3), 2 + SignatureArt.Step(t, 12) % 2, Colors.White);
            Color c1 = _heart;
            c1.A = 1 - u * 0.5f;
            Heart(pen, (at + new Vector2(-box.Size.X * 0.35f, -box.Size.Y * 0.45f - u * 10)).Floor(), 7, c1);
        }

        // Strain lines and a bead of sweat.
        if (t >= Lands && t < Bolts)
        {
            Vector2 head = at + new Vector2(0, -box.Size.Y / 2 - 3);
            for (int k = -1; k <= 1; k++)
            {
                // Three strokes fan out above the head, straight up and 0.6 rad to either side,
                // each from 4 to 9 pixels out.
                Vector2 d = Vector2.FromAngle(-Mathf.Pi / 2 + k * 0.6f);
                pen.Line((head + d * 4).Floor(), (head + d * 9).Floor(), Shock, 2);
            }
            // The sweat bead sits 0.42 of the frame width right of the racer's centre and slides
            // down 20 px/s.
            Vector2 s = at + new Vector2(box.Size.X * Lands, -box.Size.Y * 0.25f + (t - Lands) * 20);
            pen.Polygon([new(s.X, s.Y - 4), new(s.X + 2, s.Y), new(s.X, s.Y + 2), new(s.X - 2, s.Y)], Sweat);
        }

        // The safari ball arcs in from the left and bounces in the grass.
        float tilt = Math.Max(3, box.Size.Y * 0.13f);
        if (t >= Throw)
        {
            var pan0 = new Vector2(-6, height * 0.1f);
            // The 4.2 is the racer's drift at Lands, so the ball lands just left of where the
            // racer then stands.
            var aim = new Vector2(width * 0.36f + 4.2f - box.Size.X * 0.58f, road - tilt);
            Vector2 pos;
            float turn;
            if (t < Lands)
            {
                float a = (t - Throw) / (Lands - Throw);
                // The ball moves straight from just off the left edge to the aim point, lifted by
                // a 26-pixel arch that peaks mid-flight, and spins 9 rad.
                pos = pan0.Lerp(aim, a) - new Vector2(0, 26 * Mathf.Sin(Mathf.Pi * a));
                turn = a * 9;
            }
            else
            {
                float u = t - Lands;
                // After landing the ball eases up to 8 pixels back to the left. Its bounces shrink
                // to nothing by about 0.45 s, and a small rocking starts after 0.4 s.
                pos = aim + new Vector2(-8 * SignatureArt.EaseOut(u / 0.5f),
                    -Mathf.Abs(Mathf.Sin(u * 12)) * 9 * Math.Max(0, 1 - u * 2.2f));
                turn = 9 + u * 6 + (u > 0.4f ? 0.3f * Mathf.Sin(u * 25) : 0);
            }
            SafariBall(pen, pos.Floor(), tilt, turn);
        }
        // The grass shakes up to 2 pixels at the bolt and settles to still within a third of a
        // second.
        float shake = t >= Bolts ? Mathf.Sin((t - Bolts) * 25) * 2 * Math.Max(0, 1 - (t - Bolts) * 3) : 0;
        c.DrawTexture(_grass1!, new Vector2(-4 + Mathf.Round(Mathf.Sin(t * 3) + shake), seatRow));
    }

    // ---- the stage ----------------------------------------------------------

    private static float Speed(float s)
    {
        // Speed holds 250 px/s until 0.51 s of stage time, then rises linearly to 380 by 0.91 s
        // (315 at 0.71 s). From 1.9 s it falls linearly to 0 at 2.2 s.
        float go = Mathf.Lerp(250, 380, Mathf.Clamp((s - 0.51f) / 0.4f, 0, 1));
        const float fall = 1.9000001f;
        return s >= fall ? go * Math.Max(0, 1 - (s - fall) / 0.3f) : go;
    }

    // The stage's travel at time t, read from the tabulated pan.
    private float PanAt(float t)
    {
        if (_pan.Length == 0)
            return 0;
        // Time is relative to StageFrom and clamped into the table, so it returns 0 before the
        // stage starts and the last travel after it. The result is rounded to whole pixels.
        float u = Mathf.Clamp((t - StageFrom) * PanSteps, 0, _pan.Length - 1);
        return Mathf.Round(_pan[(int)u]);
    }

    // Where the racer (screen x) is at time t: it runs in, eases forward
    // after the ball lands, then accelerates off the right edge. Never wraps:
    // the racer crosses the line and is gone.
    private static float RacerX(float t)
    {
        float s = t - StageFrom;
        // The racer eases in from x = −30 to 104 over 0.35 s of stage time. It gains 40 pixels
        // more across the 0.6 s after Lands2. From ExitFrom a quadratic plus a linear term carry
        // it off the right edge.
        return Mathf.Lerp(-30f, 104f, SignatureArt.EaseOut(s / 0.35f))
             + 40 * SignatureArt.EaseBoth((t - Lands2) / 0.6f)
             + 1100 * Mathf.Pow(Math.Max(0, t - ExitFrom), 2)          // off, easing in
             + 300 * Math.Max(0, t - ExitFrom);
    }

    // The two chasers behind: how far they trail the racer, their row, and
    // when they start to fall back.
    private static readonly (float X, int Y, float Lead)[] Chasers = [(54, 116, 1.5f), (92, 121, 1.38f)];

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        float u = t - CardFrom;
        // The card slides from 50 pixels past the right edge to 0 over 0.16 s after CardFrom, and
        // slides a full screen width right over 0.18 s after ExitFrom.
        float x = Mathf.Lerp(screen.X + 50, 0, SignatureArt.EaseOut(u / 0.16f)) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.18f);
        // Between 0.16 s and 0.36 s after CardFrom it makes one 24-pixel hop upward.
        float y = u is > 0.16f and < 0.36f ? -24 * Mathf.Sin(Mathf.Pi * (u - 0.16f) / 0.2f) : 0;
        return new Vector2(Snap(x), Snap(y));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        int Y(float ly) => (int)(o.Y + ly);
        var pen = Pen(c);
        int width = _width2;
        int height = _height2;
        float pan = PanAt(t);
        c.DrawTexture(_far2!, new Vector2(-Mathf.Round(pan * FarRate), 0));
        // The source window starts at the pan modulo the period, shifted by the layout origin so
        // the pattern stays anchored to the layout. Because the texture holds one period plus a
        // view, the window never runs past its end.
        c.DrawTextureRectRegion(_field2!, new Rect2(0, Y(Horizon), width, height - Y(Horizon)),
            new Rect2(Mathf.PosMod(pan - o.X, FieldPeriod), 0, width, height - Y(Horizon)));

        float racer = RacerX(t);

        // The chasers, behind on the same line — drawn first, under the racer.
        for (int k = Chasers.Length - 1; k >= 0; k--)
        {
            // The second element of the tuple is a layout row; it is used below as the chaser's
            // row.
            var (x, seatRow, lead) = Chasers[k];
            // Falling back grows as 220·(seconds past Lead)^1.6. Half a second past gives about
            // 220·0.33 ≈ 72 pixels.
            float slip = 220 * Mathf.Pow(Math.Max(0, t - lead), FrontRate);
            // Using the racer's x capped at 104 makes the chasers follow the entry run but not the
            // later surge. The sine adds a 4-pixel jostle, phased per chaser.
            float screenX = Math.Min(racer, 104f) - x - slip + 4 * Mathf.Sin(t * 6 + k);
            // Slip only grows once a chaser starts falling back and the capped racer x never
            // drops, so one that has passed −40 stays off screen.
            if (screenX < -40)
                continue;                     // past the cut, for good
            var spot = new Vector2(o.X + screenX, Y(seatRow) - 10).Floor();
            int step = SignatureArt.Step(t + k * 0.1f, 12) % 2;
            // The rim colour is drawn one pixel higher first, so only a lit top edge shows around
            // the dark shape.
            Chaser(pen, spot + new Vector2(0, -1), k, step, Rim);
            Chaser(pen, spot, k, step, Shape);
            for (int m = 0; m < 3; m++)               // puffs behind them
            {
                // Three puffs per chaser cycle three times a second, each drifting 20 pixels back
                // and fading.
                float age = Mathf.PosMod(t * 3 + m / 3f + k * 0.2f, 1);
                Vector2 p = spot + new Vector2(-10 - age * 20, 9 - age * 5);
                Color dust = Dust;
                dust.A = 0.6f * (1 - age);
                pen.Disc(p.Floor(), 1 + age * 4, dust);
            }
        }

        // The racer, bobbing as it runs.
        int frame = SignatureArt.Step(t, 18);
        Rect2 box = Sprite.Bounds(frame);
        // The racer bobs up to 3 pixels, a full bob every π/26 ≈ 0.12 s.
        float leap = Mathf.Abs(Mathf.Sin(t * 26)) * 3;
        Vector2 poseAt = new(o.X + racer, Y(Road) - box.Size.Y / 2 - leap);
        Vector2 at = poseAt.Floor();
        Vector2 rel = at - box.GetCenter();
        Vector2 center = rel.Floor();
        for (int k = 0; k < 7; k++)                   // dust kicked up behind
        {
            // Seven puffs cycle four times a second, each trailing up to 50 pixels back and 12
            // pixels up as it fades.
            float age = Mathf.PosMod(t * 4 + k / 7f, 1);
            Vector2 d = new Vector2(at.X - box.Size.X * 0.4f - age * 50, Y(Road) - 2 - age * 12 - k % 3 * 2).Floor();
            Color dust = Dust;
            dust.A = 0.85f * (1 - age);
            pen.Disc(d, 2 + age * 7, dust);
        }
        // `fade` climbs over the 0.2 s after the second landing. It spreads the afterimages from 8
        // to 14 pixels apart per copy and raises the lean from 0.12 to 0.18 rad.
        float fade = SignatureArt.EaseOut((t - Lands2) / 0.2f);
        if (fade > 0)
            for (int k = 3; k >= 1; k--)
                Sprite.DrawTurned(c, frame, center - new Vector2(k * (8 + 6 * fade), 0), _glow with { A = (4 - k) / 10f }, 0.16f, at - new Vector2(k * 10, 0), true);
        Sprite.DrawTurned(c, frame, center, Colors.White, 0.12f + 0.06f * fade, at, false);

        // The egg offset is rotated by the same lean as the drawn sprite, so the sparkle and heart
        // stay on the turned egg.
        Vector2 egg = at + (Egg(frame) - box.GetCenter()).Rotated(0.12f + 0.06f * fade);
        if (SignatureArt.Step(t, 6) % 2 == 0)         // twinkles
        {
            Vector2 s = egg + new Vector2(-3, -3);
            pen.Sparkle(s.Floor(), 2, Colors.White);
        }
        for (int k = 0; k < 6; k++)                   // speed streaks
        {
            float age = Mathf.PosMod(t * 5 + k * 0.37f, 1);
            // Six streaks are spaced across 0.8 of the frame height, centred on the racer. They
            // cycle five times a second, and each drifts 60 pixels back as it fades.
            float y = at.Y - box.Size.Y * 0.4f + k * box.Size.Y * 0.16f;
            float streakX = at.X - box.Size.X * 0.55f - age * 60;
            Vector2 tip = new Vector2(streakX, y);
            Vector2 tail = new Vector2(streakX - 10 - k % 3 * 6, y);
            Color blade = StrawLit;
            blade.A = 1 - age;
            pen.Line(tip, tail, blade);
        }

        // The second ball comes in from the left edge, bounces and is away.
        if (t >= Throw2)
        {
            float tilt = Math.Max(3, box.Size.Y * 0.12f);
            // The ball aims at where the racer will be at Lands2, 0.45 of a frame width behind its
            // centre.
            float aim = RacerX(Lands2) - box.Size.X * 0.45f;
            Vector2 pos;
            if (t < Lands2)
            {
                float a = (t - Throw2) / (Lands2 - Throw2);
                // It flies from layout (−10, 20) down to resting height on the road row (118),
                // with a 40-pixel arch.
                pos = new Vector2(Mathf.Lerp(-10, aim, a), Mathf.Lerp(20f, 118f - tilt, a) - 40 * Mathf.Sin(Mathf.Pi * a));
            }
            else
            {
                float u = t - Lands2;
                // After landing, the travel gained since Lands2 is subtracted, so the ball stays
                // on the scrolling ground. It rolls 40 px/s on top of that, and its bounces shrink
                // to nothing after 2/3 s.
                pos = new Vector2(aim - (pan - PanAt(Lands2)) + u * 40, 118f - tilt - Mathf.Abs(Mathf.Sin(u * 9)) * 16 * Math.Max(0, 1 - u * 1.5f));
            }
            if (pos.X > -20)
                SafariBall(pen, new Vector2(o.X + pos.X, o.Y + pos.Y).Floor(), tilt, t * 12);
            if (t >= Lands2 && t < Lands2 + 0.3f)
                for (int k = 0; k < 5; k++)
                {
                    float u = (t - Lands2) / 0.3f;
                    // The dust burst uses the same ground-anchored x as the ball and lasts 0.3 s,
                    // spreading its five puffs as they rise.
                    Vector2 p = new Vector2(o.X + aim - (pan - PanAt(Lands2)) + (k - 2) * 6 * (0.5f + u), Y(Road) - 2 - u * 10).Floor();
                    Color dust = Dust;
                    dust.A = 1 - u;
                    pen.Disc(p, 2 + u * 3, dust);
                }
            if (t >= Lands2 && t < Lands2 + 0.4f)
            {
                float u = (t - Lands2) / 0.4f;
                // For 0.4 s after the second landing the racer shows strain strokes, a rising
                // heart and a growing ring at the egg.
                Vector2 head = at + new Vector2(2, -box.Size.Y / 2 - 3);
                for (int k = -1; k <= 1; k++)
                {
                    Vector2 d = Vector2.FromAngle(-Mathf.Pi / 2 + k * 0.6f);
                    pen.Line((head + d * 3).Floor(), (head + d * 7).Floor(), Shock);
                }
                Vector2 heartAt = egg + new Vector2(-6, -10 - u * 14);
                Color c2 = _heart;
                c2.A = 1 - u;
                Heart(pen, heartAt.Floor(), 6, c2);
                Color clash = _glow;
                clash.A = 1 - u;
                pen.Ring(egg, 4 + u * 6, clash);
            }
        }

        // The front stalks scroll at 1.6 times the pan, faster than the field, and wrap every
        // FrontPeriod columns.
        int foot = Y(88);
        c.DrawTextureRectRegion(_front2!, new Rect2(0, foot, width, height - foot),
            new Rect2(Mathf.PosMod(Mathf.Round(pan * FrontRate), FrontPeriod), 0, width, height - foot));
    }

    // A chaser in silhouette: shape 0 is a four-legged runner, any other a
    // round one with pointed ears.
    private static void Chaser(PixelPen pen, Vector2 mid, int shape, int step, Color c)
    {
        // Every part is placed relative to `mid`. `step` 0 or 1 swaps which legs reach forward, so
        // alternating it animates a gallop.
        Vector2 Px(float x, float y) => mid + new Vector2(x, y);
        if (shape == 0)
        {
            pen.Oval(mid, new Vector2(12, 6), c);           // body
            pen.Line(Px(8, -3), Px(14, -10), c, 3);         // neck
            pen.Oval(Px(16, -11), new Vector2(5, 3), c);    // head
            pen.Line(Px(15, -14), Px(12, -20), c);          // ears
            pen.Line(Px(18, -14), Px(19, -20), c);
            pen.Line(Px(-11, -2), Px(-17, -6), c, 2);       // tail up
            foreach (var (dx, phase) in new (float, int)[] { (-8, 0), (-4, 1), (6, 1), (9, 0) })   // legs, alternating
            {
                // Legs whose phase plus step is even reach 4 pixels forward and the others 3 back,
                // so the pairs alternate.
                pen.Line(Px(dx, 4), Px(dx + ((phase + step) % 2 == 0 ? 4 : -3), 13), c, 2);
            }
        }
        else
        {
            pen.Disc(mid, 9, c);                            // body
            pen.Polygon([Px(-6, -6), Px(-8, -16), Px(-2, -8)], c);   // ears
            pen.Polygon([Px(2, -8), Px(5, -17), Px(7, -5)], c);
            // The round runner's two legs and its tail flip between two poses on `step`.
            pen.Line(Px(-3, 7), Px(step == 0 ? -6 : 0, 13), c, 3);
            pen.Line(Px(3, 7), Px(step == 0 ? 5 : 1, 13), c, 3);
            pen.Line(Px(7, 0), Px(12, step == 0 ? -2 : 3), c, 2);     // tail
        }
    }

    /// <summary>
    /// The brighten lasts only from the first landing until 0.45 s, a 0.03 s flash.
    /// </summary>
    public override float Flash(float t)
        => t >= Lands && t < 0.45f
            ? Bright(0.15f)
            : 0;

    /// <summary>
    /// The four sky colours are passed to Gradient for both skies, and the third also tints the
    /// stage sun's outer halo.
    /// </summary>
    private static readonly Color[] Sky =
    [
        SignatureArt.Rgb(110, 150, 206),
        SignatureArt.Rgb(170, 186, 210),
        SignatureArt.Rgb(236, 210, 170),
        SignatureArt.Rgb(250, 196, 120),
    ];
    private static readonly Color Sun = SignatureArt.Rgb(255, 244, 210);
    private static readonly Color SunHalo = SignatureArt.Rgb(255, 222, 150);
    private static readonly Color Kopje = SignatureArt.Rgb(150, 116, 110);
    private static readonly Color KopjeLit = SignatureArt.Rgb(196, 150, 120);
    private static readonly Color Haze = SignatureArt.Rgb(214, 170, 140);
    private static readonly Color Acacia = SignatureArt.Rgb(70, 74, 50);
    private static readonly Color AcaciaLit = SignatureArt.Rgb(110, 110, 64);
    private static readonly Color Trunk = SignatureArt.Rgb(70, 52, 40);
    private static readonly Color Herd = SignatureArt.Rgb(110, 86, 70);
    private static readonly Color Straw = SignatureArt.Rgb(222, 180, 96);
    private static readonly Color StrawLit = SignatureArt.Rgb(246, 214, 130);
    private static readonly Color StrawDark = SignatureArt.Rgb(170, 128, 64);
    private static readonly Color StrawDeep = SignatureArt.Rgb(128, 92, 50);
    private static readonly Color Earth = SignatureArt.Rgb(190, 112, 70);
    private static readonly Color EarthLit = SignatureArt.Rgb(220, 146, 96);
    private static readonly Color EarthDark = SignatureArt.Rgb(150, 84, 54);
    private static readonly Color Dust = SignatureArt.Rgb(232, 196, 150);
    private static readonly Color Timber = SignatureArt.Rgb(110, 76, 52);
    private static readonly Color TimberLit = SignatureArt.Rgb(150, 108, 72);
    private static readonly Color Thatch = SignatureArt.Rgb(190, 150, 80);
    private static readonly Color BallGreen = SignatureArt.Rgb(96, 156, 64);
    private static readonly Color BallSpot = SignatureArt.Rgb(52, 104, 44);
    private static readonly Color BallBand = SignatureArt.Rgb(30, 30, 30);
    private static readonly Color BallWhite = SignatureArt.Rgb(244, 244, 236);
    private static readonly Color Shape = SignatureArt.Rgb(84, 60, 52);
    private static readonly Color Rim = SignatureArt.Rgb(255, 222, 160);
    private static readonly Color Shock = SignatureArt.Rgb(60, 40, 40);
    private static readonly Color Sweat = SignatureArt.Rgb(140, 200, 250);
}
