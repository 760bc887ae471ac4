/*
 * Plays a two-part sleep cutaway over time `t`: a close-up of a spotlit singer, then a wide stage
 * where an audience dozes off and eyelids close over the view. `Load` must succeed first: it picks
 * the species' `Look` and finds per-frame eye boxes. `Bake` must run before either paint method,
 * because it fills `_cells1`, `_o2`, both backdrop textures and both ember sets. `PaintClose` and
 * `PaintStage` then draw sprites and effects over those textures. The time constants below set
 * when each effect begins.
 */
using System;
using System.Collections.Generic;

using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Sing: a lullaby rises from a spotlit singer whose eyes sparkle as notes drift out, then
/// on the stage the audience nods off one by one and eyelids close over the screen.
/// </summary>
public sealed class SingScene : CutawayScene
{
    /// <summary>
    /// Times in the same units as `t`; `Eyes` also serves as a lid fraction inside `Shut`.
    /// </summary>
    private const float Spot = 0.22f, Eyes = 0.42f, Song = 0.58f;
    private const float Lids = 1.45f, Blink = 2f;
    private const int Feet = 118, SingerX = 128;
    /// <summary>
    /// `Note` is the first note frame in the `Notes` sheet, and `NoteKinds` is how many note frames
    /// are cycled through. In the bell frame formula `10 - (int)(p * NoteKinds)`, it makes frames
    /// count down from 10 to 5.
    /// </summary>
    private const int Note = 8, NoteKinds = 6, Ring = 5, Rings = 6;
    /// <summary>
    /// Frames in the `Status` sheet for the small and large sleep marks.
    /// </summary>
    private const int SmallZ = 17, BigZ = 18;
    private const int Twinkle = 24, Cough = 21;
    private const int NoteHalf = 7;   // half a note's width
    /// <summary>
    /// The species' extra touch. `Cracks` gives fewer, wobbling notes and a strike burst, `Shines`
    /// gives larger eye sparkles, and `Breathes` gives inward strokes before the song.
    /// </summary>
    private enum Touch { Cracks, Shines, Breathes }
    /// <summary>
    /// `Texel` scales close-up lengths through `Close`; `Eye` and `ShinyEye` are the colours
    /// searched for to find eye patches.
    /// </summary>
    private sealed record Look(int Texel, uint[] Eye, uint[] ShinyEye, Touch Touch);

    private static readonly MoveSheet Notes = new("PRAS-Sound"), Bell = new("PRAS-HealBell"),
        Status = new("PRAS-Status"), Strike = new("PRAS-Strike");
    /// <summary>
    /// Keyed by `Species`; a species missing here makes `Load` return false, so the scene is not
    /// played.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["igglybuff"] = new Look(12, [0xe62910, 0xbd0000, 0x630000], [0xe62910, 0xbd0000, 0x630000], Touch.Cracks),
        ["jigglypuff"] = new Look(10, [0x104a8c, 0x1973c5, 0x10b5ef, 0xceefff],
            [0x297b31, 0x19ad4a, 0x19dea5, 0xceffbd], Touch.Shines),
        ["wigglytuff"] = new Look(7, [0x215a63, 0x52a58c], [0x4aa531, 0x8cd663], Touch.Breathes),
    };

    private static readonly Color Dark = SignatureArt.Rgb(0x08, 0x04, 0x0e), Light = SignatureArt.Rgb(0xff, 0xf4, 0xc8);
    private static readonly Color Gold = SignatureArt.Rgb(0xe8, 0xb8, 0x48), GoldDark = SignatureArt.Rgb(0x96, 0x64, 0x24);
    private static readonly Color[] Velvet = [SignatureArt.Rgb(0x40, 0x08, 0x16), SignatureArt.Rgb(0x60, 0x0e, 0x20),
        SignatureArt.Rgb(0x84, 0x18, 0x2c), SignatureArt.Rgb(0xaa, 0x28, 0x38)];
    private static readonly Color Board = SignatureArt.Rgb(0x7a, 0x4e, 0x2c), BoardDark = SignatureArt.Rgb(0x56, 0x34, 0x20),
        BoardLight = SignatureArt.Rgb(0x9c, 0x68, 0x3c);
    private static readonly Color Head = SignatureArt.Rgb(0x12, 0x0c, 0x1a), HeadRim = SignatureArt.Rgb(0x96, 0x5a, 0x46);
    private static readonly Color Lid = SignatureArt.Rgb(0x0a, 0x06, 0x0c), LidEdge = SignatureArt.Rgb(0x2e, 0x16, 0x1e);

    /// <summary>
    /// Per audience head: x offset, head size (also passed as `size` to `Rival`), and a shape kind.
    /// Kind 4 matches no case in `Rival`, so that head has nothing drawn above it.
    /// </summary>
    private static readonly (int X, int Y, int Kind)[] Audience =
        [(20, 15, 0), (66, 12, 3), (104, 17, 1), (160, 13, 2), (206, 16, 4), (252, 14, 0), (300, 17, 3)];

    private Look _look = null!;
    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o2;
    private Vector2I _cells1;
    private SignatureArt.Embers _dust1 = null!, _dust2 = null!;
    private Rect2[][] _eyes = [];

    protected override bool Load()
    {
        // Fails when the species has no look or any of the four sheets is missing.
        if (!Looks.TryGetValue(Species, out var look) || Notes.Sheet is null || Bell.Sheet is null || Status.Sheet is null || Strike.Sheet is null) return false;
        _look = look;
        // The two largest eye patches of each frame, read left to right.
        _eyes = [.. Array.ConvertAll(Sprite.Patches([.. (Shiny ? look.ShinyEye : look.Eye)],
            new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y * 2 / 3)), boxes =>
        {
            // Per frame, keep the two largest patches by area, then reorder them by x. If a frame
            // yields one patch or none, fewer boxes are kept and `Mouth` falls back to the body.
            var byArea = new System.Collections.Generic.List<Rect2>(boxes);
            byArea.Sort((a, b) => b.Area.CompareTo(a.Area));
            byArea = byArea.GetRange(0, Math.Min(2, byArea.Count));
            byArea.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
            return byArea.ToArray();
        })];
        return true;
    }
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(0x70, 0x1a, 0x48);
    public override CutawayCue[] Cues => [
        CutawayCue.Sound(0.21f, "DUN_Equip", 0.8f),
        CutawayCue.Sound(Eyes, "DUN_Moonlight", 0.6f),
        CutawayCue.Sound(Song, "DUN_Sing", 0.9f),
        CutawayCue.Cry(Song + 0.53f, 0.8f),
        CutawayCue.Sound(1.5f, "DUN_Sing", 0.6f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2.15f, "DUN_Sleep", 0.6f),
        CutawayCue.Sound(ExitFrom, "DUN_Bounced", 0.6f),
        CutawayCue.Sound(3.15f, "DUN_Bounced", 0.5f),
    ];

    /// <summary>
    /// Scales a length authored for an 8-texel close-up to this look's texel. For example, with
    /// `Texel` 10, 12 becomes round(9.6) = 10; with `Texel` 7, 12 becomes round(13.71) = 14.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    private Vector2[] EyesIn(int frame)
    {
        // With no eye data, callers get no sparkles, and `Mouth` uses its body-based fallback.
        if (_eyes.Length == 0) return [];
        // The eyes of the frame being drawn, each at its patch's own centre.
        var boxes = _eyes[Mathf.PosMod(frame, _eyes.Length)];
        // `PosMod` wraps any frame number onto the stored frames; `Floor` snaps each centre to a
        // whole pixel.
        return Array.ConvertAll(boxes, e => e.GetCenter().Floor());
    }

    /// <summary>Between the eyes and below — the mouth the song comes from.</summary>
    private Vector2 Mouth(int frame)
    {
        // Result is sprite-local, so callers add the draw position. With two eyes, the mouth sits
        // below their midpoint by 0.55 of the eye spacing, at least 3. Eyes at (10,20) and (20,20)
        // give (15,20) + (0,5.5), floored to (15,25).
        var eyes = EyesIn(frame);
        var body = Sprite.Bounds(frame);
        return eyes.Length == 2
            ? ((eyes[0] + eyes[1]) / 2 + new Vector2(0, Math.Max(3, (float)(eyes[1].X - eyes[0].X) * 0.55f))).Floor()
            : new Vector2(body.GetCenter().X + body.Size.X * 0.1f, body.Position.Y + body.Size.Y * 0.45f).Floor();
    }

    public override void Bake(Vector2I cells)
    {
        // The close-up covers `_cells1`; the stage texture is 4 cells larger than `cells` each way
        // and is offset by `_o2`.
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        int w2 = cells.X + 4, h2 = cells.Y + 4, w1 = _cells1.X, h1 = _cells1.Y;
        var near = new SignatureArt.Bake(w1, h1);
        // The curtain fills the top 80% of the close-up, and boards fill the rest; `PaintClose`
        // uses the same 0.8 row as the floor line.
        int curtainTop = (int)(h1 * 0.8f);
        Curtain(near, 0, w1, 0, curtainTop, Close(12f));
        Boards(near, curtainTop, h1, Close(1f));
        _back1 = near.Texture();
        // Dust motes cover the middle half of the width and the top 85% of the height, where the
        // spotlight falls.
        _dust1 = new SignatureArt.Embers(26, new Rect2(w1 * 0.25f, 0, w1 * 0.5f, h1 * 0.85f), 41, arc: 2, lift: 6f, [Light, SignatureArt.Rgb(0xff, 0xe6, 0xaa)]);

        // The stage, large enough for a whole crowd: the singer is small in its middle.
        var far = new SignatureArt.Bake(w2, h2);
        // `gy` is the layout's top edge within the stage texture. The back curtain ends 104 rows
        // below it, and `fx`, the stage lip row, lies 128 rows below it.
        int gy = _o2.Y, curtTop = gy + 104, fx = gy + SingerX;
        far.Gradient(0, h2, [Dark, Dark]);
        Curtain(far, 0, w2, 0, curtTop, 10, 0.55f);
        Boards(far, curtTop, fx, 1);
        // A light row marks the lip, with four dark rows under it for the front of the stage.
        for (int x = 0; x < w2; x++) { far.Put(x, fx, BoardLight); for (int y = fx + 1; y < fx + 5; y++) far.Put(x, y, SignatureArt.Rgb(0x28, 0x16, 0x14)); }
        // Footlights along the stage's lip, warm and close: fourteen texels apart.
        for (int x = _o2.X + 6; x < w2; x += 14) { far.Oval(x - 2, fx - 3, x + 2, fx, SignatureArt.Rgb(0xff, 0xd6, 0x78)); far.Put(x, fx - 2, Colors.White); }
        // The stage's own side curtains, and the swag across the top.
        Curtain(far, 0, _o2.X + 34, 0, fx + 4, 9);
        // The right side curtain starts 286 texels into the layout; the left one ends 34 texels
        // in.
        Curtain(far, _o2.X + 286, w2, 0, fx + 4, 9);
        Swag(far, gy + 22, w2);
        _back2 = far.Texture();
        _dust2 = new SignatureArt.Embers(30, new Rect2(_o2.X + SingerX - 40, gy, 80, 110), 42, arc: 3, lift: 8f, [Light, SignatureArt.Rgb(0xff, 0xe6, 0xaa)]);
    }

    /// <summary>
    /// `fold` is the period of one pleat in columns, and `dim` darkens the whole drape.
    /// </summary>
    private static void Curtain(SignatureArt.Bake b, int x0, int x1, int y0, int y1, int fold, float dim = 1)
    {
        for (int x = x0; x < x1; x++)
        {
            // `fall` is the column's phase within its pleat, from 0 to 1. The cosine makes `depth`
            // 1 at each fold edge and 0 at mid-fold.
            float fall = (float)Mathf.PosMod(x - x0, fold) / fold;
            float depth = 0.5f + 0.5f * Mathf.Cos(fall * Mathf.Tau);
            for (int y = Math.Max(0, y0); y < y1; y++)
            {
                // A ±0.08 checkerboard dither softens the bands. The 0.999 cap keeps the index
                // below `Velvet.Length`: depth 1 + 0.08 clamps to index 3, and depth 0.5 − 0.08 =
                // 0.42 gives index 1.
                float shade = Mathf.Clamp(depth * dim + ((x + y) % 2 == 0 ? 0.08f : -0.08f), 0, 0.999f);
                b.Put(x, y, Velvet[(int)(shade * Velvet.Length)]);
            }
        }
    }

    /// <summary>
    /// Fills rows `y0` up to `y1` across the full bake width; `scale` thickens every line.
    /// </summary>
    private static void Boards(SignatureArt.Bake b, int y0, int y1, int scale)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                // Alternating plank courses, the side offset staggered like any wood-joint pattern.
                int course = (y - y0) / (3 * scale + 1);
                // Each course is `3*scale+1` rows tall, and its last row is a dark seam. Vertical
                // joints are `scale` columns wide every 41, shifted 23 per course. With scale 1,
                // rows 3, 7, 11… are seams.
                bool joint = (y - y0) % (3 * scale + 1) == 3 * scale || (x + course * 23) % 41 < scale;
                b.Put(x, y, joint ? BoardDark : (y - y0) < scale ? BoardLight : Board);
            }
    }

    /// <summary>
    /// Draws velvet from the top down to a gold-fringed edge that sags 6 rows at the middle of each
    /// 64-column span.
    /// </summary>
    private static void Swag(SignatureArt.Bake b, int y, int width)
    {
        for (int x = 0; x < width; x++)
        {
            float sag = Mathf.PosMod(x, 64) / 64f;
            int drop = y - 4 + (int)(6 * Mathf.Sin(sag * Mathf.Pi));
            // The three rows just above the edge use a lighter velvet; above them, a sparse
            // pattern mixes the two brightest velvet shades.
            for (int yy = 0; yy < drop; yy++) b.Put(x, yy, Velvet[yy > drop - 4 ? 1 : 2 + (x / 3 + yy / 5) % 2 * (yy % 7 == 0 ? 1 : 0)]);
            b.Put(x, drop, Gold); b.Put(x, drop + 1, x % 3 == 0 ? Gold : GoldDark);
            if (x % 3 == 0) b.Put(x, drop + 2, GoldDark);
        }
    }

    /// <summary>
    /// Order matters: backdrop, floor glow, singer, darkness mask, beam, then bells with the singer
    /// redrawn, and effects last.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        int w = _cells1.X, h = _cells1.Y;
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);
        int f = SignatureArt.Step(t, 12);
        var body = Sprite.Bounds(f);
        int fy = (int)(h * 0.8f);
        // The sprite is centred horizontally, and its feet land `Close(6)` below the floor line.
        Vector2 at = new(Mathf.Floor(w * 0.5f - body.GetCenter().X), fy + Close(6) - body.End.Y);
        Vector2 sing = new(Mathf.Floor(w * 0.5f), Mathf.Floor(at.Y + body.GetCenter().Y));
        bool lit = t >= Spot;
        if (lit) pen.Oval(new Vector2(sing.X, fy + Close(5)), new Vector2(body.Size.X * 0.75f, Close(5)), Light with { A = 0.35f });
        Sprite.Draw(c, f, at);
        // The spotlight widens as it reaches its mark; around it the stage and house drop away.
        float bow = lit ? Mathf.Max(body.Size.Y * 0.62f, body.Size.Length() * 0.5f + 1) * (0.85f + 0.15f * SignatureArt.EaseOut((t - Spot) / 0.06f)) : 0;
        float area = bow;
        // Per row, the dark mask is drawn only outside a circle of radius `area` around `sing`.
        // Its half-width is `area * sqrt(1 - dy²)`; rows beyond the circle, or every row while
        // unlit, are fully dark.
        for (int y = 0; y < h; y++)
        {
            float dy = (y + 0.5f - sing.Y) / area;
            float half = lit && Mathf.Abs(dy) < 1 ? area * Mathf.Sqrt(1 - dy * dy) : 0;
            if (half <= 0) { pen.Box(new Rect2(0, y, w, 1), Dark with { A = 0.86f }); continue; }
            pen.Box(new Rect2(0, y, Mathf.Round(sing.X - half), 1), Dark with { A = 0.86f });
            pen.Box(new Rect2(Mathf.Round(sing.X + half), y, w, 1), Dark with { A = 0.86f });
        }
        if (lit)
        {   // the beam of light, and motes in it
            // The beam is a trapezoid, `2*Close(6)` wide at the top and widening to the spot's
            // diameter at the singer's centre row.
            pen.Polygon(new ReadOnlySpan<Vector2>([new(sing.X - Close(6), 0), new(sing.X + Close(6), 0), new(sing.X + area, sing.Y), new(sing.X - area, sing.Y)]), Light with { A = 0.08f });
            _dust1.Draw(c, t, Vector2.Zero, 2);
        }
        var mouth = (at + Mouth(f)).Floor();
        // Bells rise from the mouth, and the singer is drawn again over them.
        if (t >= Song)
        {
            // Three bells start 0.16 apart and each lives 0.3. The frame steps from 10 down to 5,
            // and the alpha falls from 1 to 0.5.
            for (int i = 0; i < 3; i++)
            {
                float p = (t - Song - i * 0.16f) / 0.3f;
                if (p >= 0 && p < 1) Bell.Draw(c, 10 - (int)(p * NoteKinds), mouth, 48, false, 0, 96, new Color(1, 1, 1, 1 - p * 0.5f));
            }
            Sprite.Draw(c, f, at);
        }
        if (_look.Touch == Touch.Breathes && t >= 0.32f && t < Song)
        {   // five short strokes fanned across the upper half, drawing in on the mouth
            // `arcFade` runs from 0 at t = 0.32 to 1 at `Song`, so the strokes slide from
            // `Close(40)` out to the mouth. The angles span −0.1π to −0.9π, which points upward.
            float arcFade = (t - Eyes + 0.1f) / 0.26f;
            for (int i = 0; i < 5; i++)
            {
                var dir = Vector2.Right.Rotated(-Mathf.Pi * (0.1f + 0.2f * i));
                var tip = mouth + dir * Close(40) * (1 - arcFade);
                var inner = tip.Floor();
                pen.Line(inner, (tip - dir * Close(8)).Floor(), Colors.White with { A = 0.7f });
            }
        }
        var eyes = EyesIn(f);
        if (t >= Eyes)
        {   // sparkles at the eyes, then notes drifting out to either side of the singer
            // Sparkles grow in over 0.15, then pulse between 80% and 100% of their size, never
            // below 1 pixel.
            float sparkleIn = Mathf.Clamp((t - Eyes) / 0.15f, 0, 1);
            int sparkle = _look.Touch == Touch.Shines ? Close(9) : Close(6);
            foreach (var e in eyes) { var at2 = (at + e).Floor(); pen.Sparkle(at2, Math.Max(1, (int)(sparkle * sparkleIn * (0.8f + 0.2f * Mathf.Sin(t * 25)))), Colors.White, Light); }
            bool cracks = _look.Touch == Touch.Cracks;
            // Notes start 0.06 apart from `Song`, even sides going right and odd sides left. Each
            // starts just outside the body edge and drifts `Close(50)` sideways and `Close(70)` up
            // per unit of time.
            for (int i = 0; i < (cracks ? 5 : 8); i++)
            {
                float start = Song + i * 0.06f, local = t - start;
                if (local < 0) continue;
                int side = i % 2 == 0 ? 1 : -1;
                float wave = cracks ? Close(3) * Mathf.Sin(local * 40 + i) : 0;
                float ex = side > 0 ? at.X + body.End.X + Close(4) : at.X + body.Position.X - Close(4);
                var s = new Vector2(ex + side * local * Close(50) + Close(6) * Mathf.Sin(local * 8 + i) + wave, mouth.Y - Close(4) - local * Close(70));
                // Notes are shifted left by `NoteHalf` so the computed point is their horizontal
                // centre.
                Notes.Draw(c, Note + i % NoteKinds, (s - new Vector2(NoteHalf, 0)).Floor(), 54);
            }
            if (cracks && t >= Song + 0.26f && t < Song + 0.40f)   // after the wave finishes
                Strike.Draw(c, Cough, (mouth + new Vector2(Close(5), 0)).Floor(), 48, fade: new Color(1, 1, 1, 0.85f));
        }
    }

    /// <summary>
    /// A brief bright flash runs from `Spot` until 0.26.
    /// </summary>
    public override float Flash(float t)
        => t >= Spot && t < 0.26f ? Bright(0.25f) : 0;

    /// <summary>
    /// Lid closure, from 0 (open) to 1 (shut). It eases to 0.42 by `Blink`, snaps to 0.92 within
    /// 0.06, reopens to 0.08 within 0.08, drifts to 0.6 by `ExitFrom`, and closes fully over 0.35.
    /// At t = 2.03 it is lerp(0.42, 0.92, 0.5) = 0.67.
    /// </summary>
    private static float Shut(float t) => t < Lids ? 0
        : t < Blink ? Eyes * SignatureArt.EaseBoth((t - Lids) / (Blink - Lids))
        : t < Blink + 0.06f ? Mathf.Lerp(Eyes, 0.92f, (t - Blink) / 0.06f)
        : t < Blink + 0.08f + 0.06f ? Mathf.Lerp(0.92f, 0.08f, SignatureArt.EaseOut((t - Blink - 0.06f) / 0.08f))
        : t < ExitFrom ? Mathf.Lerp(0.08f, 0.6f, SignatureArt.EaseBoth((t - Blink - 0.14f) / (ExitFrom - Blink - 0.14f)))
        : Mathf.Lerp(0.6f, 1, SignatureArt.EaseIn((t - ExitFrom) / 0.35f));

    /// <summary>
    /// A horizontal sway whose amplitude grows from 0 at t = 1.3 to 2 pixels at t = 2.3, rounded
    /// before `Jolt`.
    /// </summary>
    public override Vector2I StageView(float t) =>
        new(Jolt(Mathf.RoundToInt(2 * Mathf.Clamp((t - 1.3f) / 1f, 0, 1) * Mathf.Sin((t - 1.3f) * 3.2f))), 0);

    /// <summary>The card swings in from above and settles, then slides off at the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // After `CardFrom`, x rings with a decaying 40-pixel swing, and y settles from half a
        // screen up. After `ExitFrom`, it adds a slide by the screen width.
        float land = t - CardFrom, p = SignatureArt.EaseOut(land / 0.45f);
        return new(Snap((land > 0 ? 40 * (1 - p) * Mathf.Sin(land * 12) : 0) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)),
            Snap(-screen.Y * 0.5f * (1 - p)));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        var pen = Pen(c);
        var o = _o2;
        int w = o.X * 2 + Layout.X, h = o.Y * 2 + Layout.Y;
        const int feet = 118;
        // `exit` runs 0 to 1 over 0.45 after `ExitFrom`.
        float exit = Mathf.Clamp((t - ExitFrom) / 0.45f, 0, 1);
        int f = SignatureArt.Step(t, 14);            // a singer at work sings
        var body = Sprite.Bounds(f);
        // During exit, the singer hops on `|sin|` over 2.5π, reaching 22 pixels at the end while
        // moving 200 pixels right.
        float round = exit > 0 ? Mathf.Abs(Mathf.Sin(exit * Mathf.Pi * 2.5f)) * 22 : 0;
        var at = (Vector2)o + new Vector2(SingerX - body.GetCenter().X + exit * 200, feet - body.End.Y - round);
        var sing = at.Floor();
        // `at` is reused for the fixed spot centre. The glow and beam stay put while `sing`, the
        // singer's draw position, leaves.
        at = (Vector2)o + new Vector2(SingerX, feet - body.Size.Y * 0.5f);
        var centre = at.Floor();
        float area = body.Size.Y * 0.62f + 6;
        // The glow disc is clipped at the back curtain's foot, 104 rows below the layout top.
        for (int stageY = (int)(centre.Y - area); stageY < o.Y + 104; stageY++)
        {
            float dy = (stageY + 0.5f - centre.Y) / area;
            if (Mathf.Abs(dy) >= 1) continue;
            float span = Mathf.Round(area * Mathf.Sqrt(1 - dy * dy));
            pen.Box(new Rect2(centre.X - span, stageY, span * 2, 1), SignatureArt.Rgb(0xff, 0xc8, 0x96) with { A = 0.12f });
        }
        pen.Oval((Vector2)o + new Vector2(SingerX, feet + 2), new Vector2(area * 0.9f, 4), Light with { A = 0.3f });
        pen.Polygon(new ReadOnlySpan<Vector2>([new(centre.X - 6, 0), new(centre.X + 6, 0), new(centre.X + area, centre.Y), new(centre.X - area, centre.Y)]), Light with { A = CloseFrom });
        _dust2.Draw(c, t);

        var mouth = (sing + Mouth(f)).Floor();
        // Each of five bells loops every 1.5, shows for the first 0.5 of its loop, and is
        // staggered by 0.3. No bells appear once the exit starts.
        for (int i = 0; i < 5 && exit <= 0; i++)   // bells while the singer holds the stage
        {
            float p = Mathf.PosMod(t - StageFrom - i * 0.3f, 1.5f) / 0.5f;
            if (p < 1) Bell.Draw(c, 10 - (int)(p * NoteKinds), mouth, 48, false, 0, 96, new Color(1, 1, 1, 1 - p * 0.6f));
        }
        Sprite.Draw(c, f, sing);
        for (int i = 0; i < 14; i++)   // fills the room
        {
            // Fourteen notes share a 1.6 period with evenly spread phases. A note is skipped when
            // its current cycle began more than 0.2 before `StageFrom`, so none appear mid-flight
            // at the start.
            float period = 1.6f, local = Mathf.PosMod(t - StageFrom + i * period / 14, period);
            if (t - StageFrom - local < -0.2f) continue;
            // `sx` lies between −1 and 1 and picks the side and how far the note spreads. For i =
            // 1, 37 % 7 = 2 gives −1/3, a left-side note.
            float sx = ((i * 37) % 7 - 3) / 3f, frac = local / period;
            float ox = sx < 0 ? sing.X + body.Position.X - 3 : sing.X + body.End.X + 3;
            // Each note rises up to 30 pixels at mid-cycle, while the `60*frac²` term drags it
            // down, so it arcs over and falls.
            var s = new Vector2(ox + sx * 150 * frac + 8 * Mathf.Sin(local * 5 + i), mouth.Y - 10 * Mathf.Sin(Mathf.Pi * frac) * 3 + 60 * frac * frac);
            if (_look.Touch == Touch.Cracks) s += new Vector2(2 * Mathf.Sin(local * 30 + i), 0);   // a wavering voice
            Notes.Draw(c, Note + i % NoteKinds, (s - new Vector2(NoteHalf, 0)).Floor(), 54);
        }
        for (int i = 0; i < Audience.Length; i++)
        {
            var (bx, by, kind) = Audience[i];
            // Heads nod off 0.13 apart from t = 1.35, each taking 0.5. `sleepSway` then dips the
            // head 2 to 5 pixels.
            float opened = Mathf.Clamp((t - 1.35f - i * 0.13f) / 0.5f, 0, 1);
            float sleepSway = opened * (2 + Mathf.Max(0, Mathf.Sin((t - i * 0.4f) * 3)) * 3);
            // Heads sit 30 rows above the layout's bottom, with alternate heads 6 rows lower.
            var pos = (Vector2)o + new Vector2(bx + 2 * Mathf.Sin(t * 1.2f + i), h - o.Y - 30 + i % 2 * 6 + sleepSway);
            var head = pos.Floor();
            Rival(pen, head, by, kind);
            if (opened >= 1)   // the sleep marks start only once they've nodded off
            {
                // Each head's mark cycles once per 1/0.9 time units: small for the first half,
                // large for the second, while drifting up and right.
                float z = Mathf.PosMod(t * 0.9f + i * 0.37f, 1);
                Status.Draw(c, z < 0.5f ? SmallZ : BigZ, (head + new Vector2(by * 0.6f + z * 10, -by - z * 26)).Floor(), 48);
            }
        }
        float shut = Shut(t);
        if (shut > 0)
        {
            // A dim wash deepens with `shut` before both lids are drawn.
            pen.Box(new Rect2(0, 0, w, h), Lid with { A = 0.35f * shut });
            Eyelid(pen, w, h, shut, top: true);
            Eyelid(pen, w, h, shut, top: false);
        }
    }

    private static void Rival(PixelPen pen, Vector2 at, int size, int kind)
    {
        // `s` is the top of the head circle, where the kind-specific shape is attached.
        var s = at - new Vector2(0, size);
        // The shape above the head, behind it: ears, a spike, long ears, horns.
        switch (kind)
        {
            case 0: pen.Polygon([s + new Vector2(-size * 0.8f, 2), s + new Vector2(-size * 0.5f, -size * 0.6f), s + new Vector2(-size * 0.1f, 0)], Head);
                pen.Polygon([s + new Vector2(size * 0.8f, 2), s + new Vector2(size * 0.5f, -size * 0.6f), s + new Vector2(size * 0.1f, 0)], Head); break;
            case 1: pen.Polygon([s + new Vector2(-4, 2), s + new Vector2(2, -size * 0.7f), s + new Vector2(6, 2)], Head); break;
            case 2: pen.Oval(s + new Vector2(-size * 0.4f, -size * 0.7f), new(size * 0.18f, size * 0.8f), Head);
                pen.Oval(s + new Vector2(size * 0.4f, -size * 0.7f), new(size * 0.18f, size * 0.8f), Head); break;
            case 3: pen.Line(s + new Vector2(-size * 0.5f, 2), s + new Vector2(-size * 0.9f, -size * 0.5f), Head, 2);
                pen.Line(s + new Vector2(size * 0.5f, 2), s + new Vector2(size * 0.9f, -size * 0.5f), Head, 2); break;
        }
        // The rim oval is drawn first; the head oval drawn 1 pixel lower leaves only the rim's top
        // edge showing.
        pen.Oval(at - new Vector2(0, size * 0.1f), new Vector2(size, size), HeadRim);   // a rim, so overlapping heads read
        pen.Oval(at - new Vector2(0, size * 0.1f) + new Vector2(0, 1), new Vector2(size, size), Head);
        pen.Box(new Rect2(at.X - size * 1.4f, at.Y + size * 0.6f, size * 2.8f, 40), Head);
    }

    private static void Eyelid(PixelPen pen, int width, int height, float shut, bool top)
    {
        // The lid closes in a shallow curve, furthest at the middle, with a lash every few columns.
        float lid = height * (top ? 0.6f : 0.4f) * shut + 2;
        for (int x = 0; x < width; x += 2)
        {
            float dist = (float)x / width * 2 - 1;   // -1..1 across
            // The lid reaches full depth at the middle and 75% at the edges: at x = 0, `dist` is
            // −1, giving a factor of 0.75. Once `shut` reaches 0.999, a full height is added so
            // both lids cover the screen.
            float caught = Mathf.Floor(lid * (1 - 0.25f * dist * dist) + (shut >= 0.999f ? height : 0));
            if (caught <= 0) continue;
            // A lash hangs every 8 columns, 4 rows on the top lid and 2 on the bottom.
            int lash = x % 8 == 0 ? (top ? 4 : 2) : 0;
            if (top)
            {
                pen.Box(new(x, 0, 2, caught), Lid);
                pen.Box(new(x, caught, 2, 1), LidEdge);
                if (lash > 0) pen.Box(new(x + 1, caught, 1, lash), Lid);   // a lash
            }
            else
            {
                pen.Box(new(x, height - caught, 2, caught), Lid);
                pen.Box(new(x, height - caught - 1, 2, 1), LidEdge);
                if (lash > 0) pen.Box(new(x + 1, height - caught - lash, 1, lash), Lid);
            }
        }
    }
}
