using System;
using System.Collections.Generic;
using Godot;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>
/// Aura-read cutaway. First a close-up of the racer sensing in a dark, aura-lit vision, with
/// drifting haze and stalks that glide past in parallax. Then a panned stage where the vision
/// gives way to the real trackside and the racer breaks away from the rivals.
/// </summary>
public sealed class AuraReadScene : CutawayScene
{
    private const float Glint = 0.8f;
    private const float PanFrom = 1.15f;
    private const float PanTo = 1.85f;
    private const float Found = 1.95f;
    private const float Clear = 2.35f;
    private const int Pan = 120;
    private const int Feet = 112;
    private const int RacerX = 72;
    private const int NearSweep = 36;

    private static readonly MoveSheet Detect = new("PRAS-Detect");
    /// <summary>Haze colour of the drifting banks.</summary>
    private static readonly Color Fog = Rgb(176, 192, 214);
    /// <summary>Dark of the vision and of the close's fade.</summary>
    private static readonly Color Night = Rgb(8, 12, 30);

    private sealed record Look(int Texel, uint[] Eye, uint[] ShinyEye, bool Sputters);

    /// <summary>Per species: the close's texel, the eye colours (normal and shiny) used to
    /// find his eye in each frame, and whether his aura sputters.</summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["riolu"] = new Look(10, [0xDE4242u, 0xA53131u], [0xDE528Bu, 0xA43A62u], true),
        ["lucario"] = new Look(8, [0xDE4242u, 0xA53131u], [0xDE528Cu, 0xA53A63u], false),
    };

    private static readonly Color[] Blue = [Rgb(16, 74, 123), Rgb(41, 115, 156), Rgb(74, 156, 239), Rgb(170, 220, 255), Godot.Colors.White];
    private static readonly Color[] Gold = [Rgb(115, 106, 32), Rgb(172, 164, 41), Rgb(230, 238, 123), Rgb(252, 252, 206), Godot.Colors.White];

    private Look _look;
    private Color[] _aura = Blue;

    private ImageTexture _sky1;
    private ImageTexture _far1;
    private ImageTexture _near1;
    private ImageTexture _real;
    private ImageTexture _vision;
    private Vector2I _o2;
    private Vector2I _cells1;
    private Rect2?[] _eyes = Array.Empty<Rect2?>();
    private Embers _sparks1;
    private Embers _sparks2;

    protected override bool Load()
    {
        // Without a look for this species or a loaded glint sheet the cutaway can't be built, so
        // it reports failure.
        if (!Looks.TryGetValue(Species, out var look) || Detect.Sheet == null) return false;
        _look = look;
        _aura = Shiny ? Gold : Blue;
        // Only the top half of the sheet is searched, and the shiny look uses its own eye colours,
        // so the glint follows the colours actually drawn.
        _eyes = Sprite.Find(new HashSet<uint>(Shiny ? look.ShinyEye : look.Eye),
            new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y / 2), true);
        return true;
    }

    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => Rgb(16, 40, 112);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.00f, "DUN_Focus_Energy", 0.7f),
        CutawayCue.Sound(0.30f, "DUN_Identify", 0.6f),
        CutawayCue.Sound(0.78f, "DUN_Leer", 0.6f),
        CutawayCue.Sound(1.07f, "DUN_Mean_Look", 0.5f),
        CutawayCue.Cry(1.35f, 0.9f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(Found, "DUN_Lock-On", 0.7f),
        CutawayCue.Sound(2.38f, "DUN_Speed_Up", 0.7f),
        CutawayCue.Sound(2.90f, "DUN_Aerial_Ace", 0.6f),
    };

    /// <summary>
    /// Sizes are written for texel 8 and scaled by 8/texel, so at texel 10 a 40 becomes 32 and at
    /// texel 8 it stays 40.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel); // texel-8 units at this look's texel

    private Vector2 Eye(int frame)
    {
        // PosMod wraps frames past the found eyes; a frame whose eye wasn't found falls back to
        // the bounds guess below.
        if (_eyes.Length > 0 && _eyes[Mathf.PosMod(frame, _eyes.Length)] is { } eye) return eye.GetCenter().Floor();
        var b = Sprite.Bounds(frame); // no eye found: near the upper right of his bounds
        return new Vector2(b.End.X - 6, b.Position.Y + 14);
    }

    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        int w0 = cells.X + 4, h0 = cells.Y + 4;
        int farHorizon = (int)(_cells1.Y * Glint);

        // The close: a sky over dark ground, and far stalks wider than the view for the
        // orbit's parallax (seeded: recolouring must shift nothing).
        var sky1 = new Bake(_cells1.X, _cells1.Y);
        sky1.Gradient(0, farHorizon,
            [Rgb(22, 32, 74), Rgb(42, 62, 112), Rgb(84, 104, 150), Rgb(140, 158, 188)]);
        sky1.Gradient(farHorizon, _cells1.Y, [Rgb(54, 70, 84), Rgb(34, 48, 58)]);
        _sky1 = sky1.Texture();

        // Wider by Close(40) because the far layer is shifted by Close(20) plus up to Close(20)
        // either way; the near layer below uses Close(NearSweep) on each side the same way.
        var far1 = new Bake(_cells1.X + Close(40), _cells1.Y);
        Stalks(far1, farHorizon, Close(3), Close(9), Rgb(96, 118, 150), Rgb(116, 136, 166), 3);
        _far1 = far1.Texture();

        // Four near stalks framing him in the foreground.
        var near1 = new Bake(_cells1.X + 2 * Close(NearSweep), _cells1.Y);
        int cx = _cells1.X / 2;
        foreach (var (x, w) in new[] { (cx - Close(78), Close(7)), (cx - Close(50), Close(20)), (cx + Close(104), Close(24)), (cx + Close(140), Close(8)) })
            Stalk(near1, x, w, 0, 8 * w / 3 + 11, _cells1.Y, Rgb(18, 34, 36), Rgb(30, 52, 50), 4);
        _near1 = near1.Texture();

        // Embers around him in the close.
        _sparks1 = new Embers(24, new Rect2(_cells1.X * 0.3f, 0, _cells1.X * 0.4f, _cells1.Y),
            33, 10, 22, new[] { _aura[2], _aura[3], Godot.Colors.White });

        // The stage: real daylight, stalks, and a flagstone path under his feet.
        int x1 = w0 + Pan + 2, horizon = _o2.Y + 84;
        var real = new Bake(x1, h0);
        real.Gradient(0, horizon, [Rgb(28, 40, 86), Rgb(54, 74, 122), Rgb(110, 130, 168), Rgb(160, 176, 200)]);
        Stalks(real, horizon + 6, 2, 3, Rgb(110, 128, 160), Rgb(126, 144, 174), 5);
        real.Gradient(horizon, h0, [Rgb(120, 136, 156), Rgb(70, 92, 96), Rgb(48, 68, 70), Rgb(36, 52, 56)]);
        Stalks(real, horizon + 16, 3, 6, Rgb(66, 90, 104), Rgb(84, 108, 120), 6);
        Path(real, _o2.Y + Feet - 6, _o2.Y + Feet + 6, Rgb(88, 102, 108), Rgb(70, 84, 92));
        _real = real.Texture();

        var vision = new Bake(x1, h0);
        vision.Gradient(0, h0, [Rgb(4, 6, 18), Night, Rgb(12, 18, 44)]);
        Outlines(vision, horizon + 16, _aura[0]); // the aura hue baked in
        for (int x = 0; x < x1; x += 3) // dotted edges of the path in the vision
        {
            // The two dotted edges are offset by a pixel so their dots alternate.
            vision.Put(x, _o2.Y + Feet - 6, Mix(Night, _aura[1], 0.5f));
            vision.Put(x + 1, _o2.Y + Feet + 6, Mix(Night, _aura[1], 0.5f));
        }
        _vision = vision.Texture();

        _sparks2 = new Embers(40, new Rect2(0, 0, w0, h0), 34,
            6, 20, new[] { _aura[2], _aura[3] });
    }

    /// <summary>Rows of stalks from the top down to `foot`, each with its own width, lean and
    /// joint rings; seeded, so they never shift.</summary>
    private static void Stalks(Bake bake, int foot, int thin, int thick, Color color, Color light, int seed)
    {
        var rng = new Random(seed);
        int x = rng.Next(thick * 2);
        while (x < bake.Width)
        {
            // Max(1, …) keeps the range above zero when thick is less than thin, so the width then
            // stays at thin.
            int w = thin + rng.Next(Math.Max(1, thick - thin + 1));
            int lean = rng.Next(3) - 1;
            int joint = 8 * w + rng.Next(10);
            Stalk(bake, x, w, lean, joint, foot, color, light, seed);
            // The step is at least thick, so the loop always moves forward and ends past the
            // width.
            x += thick + rng.Next(thick * 4 + 4);
        }
    }

    private static void Stalk(Bake bake, int x, int w, int lean, int joint, int foot, Color color, Color light, int seed)
    {
        for (int up = 0; up < foot; up++)
        {
            // The lean shifts the top of the stalk by lean·foot/(foot/2), about two pixels either
            // way, and nothing at the foot; Max(1, …) guards a foot of 0 or 1.
            int cx = x + lean * (foot - up) / Math.Max(1, foot / 2);
            // Adding seed·7 puts each seeded row's rings at a different height; a ring is w/3 rows
            // tall, at least one, so for w = 9 and joint = 75 it is 3 of every 75 rows.
            bool ring = (up + seed * 7) % joint < Math.Max(1, w / 3); // each stalk its own joints
            for (int dx = 0; dx < w; dx++)
                bake.Put(cx + dx, up, ring || dx < w / 3 ? light : color);
        }
    }

    /// <summary>Thin stalk sides in the vision.</summary>
    private static void Outlines(Bake bake, int foot, Color color)
    {
        var meet = new Random(6); // fixed seed: the same outlines every bake
        int x = meet.Next(12);
        while (x < bake.Width)
        {
            int w = 3 + meet.Next(4);
            for (int up = 0; up < foot; up++)
            {
                bake.Put(x, up, color);
                bake.Put(x + w, up, color);
            }
            x += 6 + meet.Next(28);
        }
    }

    /// <summary>A path of flagstones — the floor under his feet.</summary>
    private static void Path(Bake bake, int y0, int y1, Color stone, Color edge)
    {
        var meet = new Random(9); // fixed seed: recolouring shifts nothing
        for (int x = 0; x < bake.Width; x += 7 + meet.Next(5))
        {
            int w = 5 + meet.Next(4);
            int top = y0 + meet.Next(3), bottom = y1 - meet.Next(3);
            for (int y = top; y <= bottom; y++)
                for (int dx = 0; dx < w; dx++)
                    bake.Put(x + dx, y, y == top || y == bottom || dx == 0 || dx == w - 1 ? edge : stone);
        }
    }

    /// <summary>The close's camera orbit, from -1 to 1.</summary>
    private static float Orbit(float t) => EaseBoth((t - CloseFrom) / 0.98f) * 2 - 1;

    /// <summary>Whether his aura shows in the close: from 0.15 on; a sputtering look only
    /// in bursts until 0.5.</summary>
    private bool Burning(float t)
    {
        if (t < 0.15f) return false;
        if (!_look.Sputters) return true;
        // A sputtering look flickers on two of every five steps at 24 per second until 0.5 s, then
        // stays lit.
        return t >= 0.5f || Step(t, 24) % 5 <= 1;
    }

    /// <summary>His aura: flame tongues rising along his frame.</summary>
    private void Aura(PixelPen pen, Vector2 at, Rect2 box, float t, float h, float w)
    {
        // Below one pixel of height the tongues are skipped.
        if (h < 1) return;
        Color[] palette = { _aura[1] with { A = Glint }, _aura[2], _aura[3], Godot.Colors.White };
        const int n = 9;
        for (int i = 0; i < n; i++)
        {
            float u = (float)i / (n - 1);
            float x = at.X + box.Position.X + box.Size.X * (0.05f + 0.9f * u);
            // Tongues sit higher at the middle of the frame and lower toward the edges; the middle
            // ones are also up to 1.2 times taller.
            float y = at.Y + box.Position.Y + box.Size.Y * (0.25f + 0.55f * Mathf.Abs(u - 0.5f) * 2) + 2;
            Tongue(pen, x, y, h * (0.7f + 0.5f * (1 - Mathf.Abs(u - 0.5f) * 2)) * Flicker(70 + i, t, 0.25f), w, (u - 0.5f) * 4, 1, palette);
        }
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        float a = Orbit(t);
        c.DrawTexture(_sky1, Vector2.Zero);
        // Far and near stalks slide opposite ways: the orbit reads through parallax alone.
        c.DrawTexture(_far1, new Vector2(-Close(20) + Mathf.Round(-a * Close(20)), 0));
        PixelPen pen = Pen(c);

        Banks(pen, t, _cells1.X, _cells1.Y * 0.55f, _cells1.Y * 0.25f, Close(1));

        // Aura under the sprite, its outline over it.
        int frame = Step(t, 14);
        Rect2 box = Sprite.Bounds(frame);
        var at = new Vector2(Mathf.Floor(_cells1.X * 0.5f - box.GetCenter().X), _cells1.Y + Close(6) - box.End.Y);
        bool burning = Burning(t);
        // A sputtering look grows only to Glint of the full height.
        float build = EaseOut((t - 0.15f) / 0.4f) * (_look.Sputters ? Glint : 1f);
        if (burning) Aura(pen, at, box, t, Close(12) * build, Close(6) * build);
        Sprite.Draw(c, frame, at);
        if (burning) Sprite.Draw(c, frame, at, _aura[3] with { A = 0.25f + 0.1f * Mathf.Sin(t * 20) }, outline: true);
        if (burning) _sparks1.Draw(c, t);

        // Rings spreading from his chest.
        Vector2 eye = at + box.GetCenter() - new Vector2(0, box.Size.Y * 0.15f);
        for (int i = 0; i < 3; i++)
        {
            float u = (t - 0.35f - i * 0.2f) / 0.5f;
            if (u < 0 || u >= 1) continue;
            Vector2 center = eye.Floor();
            var size = new Vector2(Close(10) + Close(70) * u, Close(8) + Close(46) * u);
            pen.Ring(center, size, (u < 0.5f ? _aura[3] : _aura[2]) with { A = 1 - u * 0.7f }, 1, 0);
        }

        // This offset must stay in step with NearSweep, which sizes the near texture, or an edge
        // shows at the end of the orbit.
        c.DrawTexture(_near1, new Vector2(-Close(36) + Mathf.Round(a * Close(36)), 0));

        // The detect glint at his eye, once.
        int glintFrame = Step(t - Glint, 12);
        // The glint plays its five frames once, starting at Glint, at 12 per second.
        if (t >= Glint && glintFrame < 5) Detect.Draw(c, glintFrame, (at + Eye(frame)).Floor(), to: 48);

        // The close darkens to 60% night over 0.17 s from 0.88 s.
        float cover = Mathf.Clamp((t - 0.88f) / 0.17f, 0, 1);
        if (cover > 0) pen.Box(new Rect2(0, 0, _cells1.X, _cells1.Y), Night with { A = 0.6f * cover });
    }

    /// <summary>Haze banks drifting across, alternate ones in opposite directions.</summary>
    private static void Banks(PixelPen pen, float t, float width, float y, float spread, int scale)
    {
        for (int i = 0; i < 6; i++)
        {
            float top = Mathf.Floor(y + (SpeedFx.Hash(i, 51) * 2 - 1) * spread);
            float w = width * (0.30f + 0.40f * SpeedFx.Hash(i, 52));
            float dir = i % 2 == 0 ? 6f : -6f;
            // The wrap runs over width + w, so a bank leaves fully on one side before coming back
            // on the other.
            float x = Mathf.Floor(Mathf.PosMod(SpeedFx.Hash(i, 53) * width + t * dir, width + w) - w);
            pen.Box(new Rect2(x, top, w, 2 * scale), Fog with { A = 0.22f }); // the bank, with a thinner crest above
            pen.Box(new Rect2(x + w * 0.15f, top - scale, w * 0.6f, scale), Fog with { A = 0.16f });
        }
    }

    /// <summary>The four rivals on the stage: foot position and flame colours.</summary>
    private static readonly (Vector2, Color[])[] Rivals =
    [
        (new Vector2(268, 96), [Rgb(110, 20, 30), Rgb(220, 60, 60), Rgb(255, 150, 130), Godot.Colors.White]),
        (new Vector2(340, 88), [Rgb(70, 30, 110), Rgb(150, 80, 220), Rgb(210, 170, 255), Godot.Colors.White]),
        (new Vector2(296, 127), [Rgb(20, 90, 40), Rgb(70, 190, 90), Rgb(170, 250, 160), Godot.Colors.White]),
        (new Vector2(372, 124), [Rgb(130, 60, 10), Rgb(240, 140, 40), Rgb(255, 210, 130), Godot.Colors.White]),
    ];

    /// <summary>Pan offset at `t`, rounded to whole pixels.</summary>
    private static float Panned(float t) => Mathf.Round(Pan * EaseBoth((t - PanFrom) / (PanTo - PanFrom)));

    /// <summary>
    /// One 0.06 s flash marks the moment the vision clears.
    /// </summary>
    public override float Flash(float t) => t >= Clear && t < Clear + 0.06f ? Bright(0.4f) : 0;

    /// <summary>The card slides in from the right, and out to the right at the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
        => new(Snap(Mathf.Lerp(screen.X + 50, 0, EaseOut((t - CardFrom) / 0.12f))
            + screen.X * EaseIn((t - ExitFrom) / 0.18f)), 0);

    public override void PaintStage(CanvasItem c, float t)
    {
        float pan = Panned(t);
        // clear is true while the vision still holds, before Clear.
        bool clear = t < Clear;
        // The stage pans with its texture; the rivals and he move with it.
        c.DrawTexture(clear ? _vision : _real, new Vector2(-pan, 0));
        PixelPen pen = Pen(c);
        var o = (Vector2)_o2 - new Vector2(pan, 0);

        // The breakaway distance starts at 0 at Clear and grows with power 1.6, slow first, up to
        // 420 pixels after 0.9 s; the trailing lines lengthen with it.
        float found = t >= Clear ? Mathf.Pow(Mathf.Clamp((t - Clear) / 0.9f, 0, 1), 1.6f) * 420 : 0;
        int frame = Step(t, clear ? 12 : 24);
        Rect2 box = Sprite.Bounds(frame);
        Vector2 at = (o + new Vector2(RacerX - box.GetCenter().X + found, Feet - box.End.Y)).Floor();

        static void Rival(PixelPen pen, Vector2 foot, Color[] colors, float t, bool vision, int seed)
        {
            foot = foot.Floor();
            // Out of the vision a rival is only a faint shadow oval.
            if (!vision) { pen.Oval(foot - new Vector2(0, 11), new Vector2(9, 12), Rgb(70, 84, 104) with { A = 0.45f }); return; }
            float length = 26 + (seed % 2) * 6;
            Tongue(pen, foot.X - 6, foot.Y, length * 0.7f * Flicker(80 + seed, t, 0.2f), 12, -3, 1, colors);
            Tongue(pen, foot.X + 6, foot.Y, length * 0.7f * Flicker(84 + seed, t, 0.2f), 12, 3, 1, colors);
            Tongue(pen, foot.X, foot.Y, length * Flicker(88 + seed, t, 0.2f), 16, 0, 1, colors);
            if ((Step(t, 12) + seed) % 9 != 0) // the eyes, blinking now and then
            {
                pen.Row((int)foot.X - 3, (int)(foot.Y - length * 0.55f), 2, Godot.Colors.White);
                pen.Row((int)foot.X + 2, (int)(foot.Y - length * 0.55f), 2, Godot.Colors.White);
            }
        }

        // Rivals with feet above his are drawn before him and the rest after, so the depth order
        // follows the feet.
        for (int i = 0; i < Rivals.Length; i++) // the rivals behind him first
            if (Rivals[i].Item1.Y < Feet) Rival(pen, o + Rivals[i].Item1, Rivals[i].Item2, t, clear, i);

        // A dotted trail runs ahead of him, and at the found moment the detect glint marks its end.
        if (clear && t >= 1.2f)
        {
            // The trail grows to 360 pixels, eased over 0.9 s from 0.15 s after the stage starts;
            // it is dimmer until Found.
            float grow = EaseOut((t - StageFrom - 0.15f) / 0.9f);
            float show = t >= Found ? 1f : 0.6f;
            float x0 = o.X + RacerX + 16;
            for (float x = x0; x < x0 + grow * 360; x += 4)
                pen.Box(new Rect2(Mathf.Floor(x), o.Y + Feet - 1, 3, 2), ((int)((x - x0) / 4 + Step(t, 16)) % 3 != 0 ? _aura[3] : _aura[2]) with { A = show });

            if (t >= Found)
            {
                // This spot sits near the first rival's foot.
                Vector2 foot = (o + new Vector2(284, 94)).Floor();
                int footFrame = Step(t - Found, 12);
                if (footFrame < 5) Detect.Draw(c, footFrame, foot, to: 48);
                else pen.Sparkle(foot, 2 + Step(t, 12) % 2, _aura[3], Godot.Colors.White);
            }
        }

        // In the vision his aura burns; once reality returns he streaks off with trailing lines.
        if (clear)
        {
            Aura(pen, at, box, t, 10, 6);
            Sprite.Draw(c, frame, at);
            Sprite.Draw(c, frame, at, _aura[2] with { A = 0.35f }, outline: true);
        }
        else
        {
            for (int i = 1; i <= 4; i++)
            {
                float y = at.Y + box.Position.Y + box.Size.Y * (0.25f + i * 0.13f);
                // The product comes first here: 30·i % 3 is always 0, so the length is 20 plus the
                // breakaway share.
                float length = 20 + 30 * i % 3 + found * 0.1f;
                pen.Box(new Rect2(at.X + box.Position.X - length, Mathf.Floor(y), length, 2), _aura[i % 2 == 0 ? 2 : 3] with { A = 0.75f });
            }
            // Afterimages trail 14 pixels apart, fainter the farther they lag: 1/7, 2/7 and 3/7.
            for (int i = 3; i >= 1; i--) Sprite.Draw(c, frame, at - new Vector2(i * 14, 0), _aura[2] with { A = (4 - i) / 7f }, outline: true);
            Sprite.Draw(c, frame, at);
        }

        for (int i = 0; i < Rivals.Length; i++) if (Rivals[i].Item1.Y >= Feet)
            Rival(pen, o + Rivals[i].Item1, Rivals[i].Item2, t, clear, i);

        if (clear) _sparks2.Draw(c, t, Vector2.Zero, 4);
        else Banks(pen, t, _o2.X * 2 + Layout.X, _o2.Y + 100, 30, 1);
    }
}
