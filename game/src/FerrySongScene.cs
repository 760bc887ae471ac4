using Godot;

namespace TorsaTec.Game;

/// Lapras's cutaway plays out two cuts. The first is a close-up at sea level
/// under a dawn sky, wading and singing, with rings and notes off its mouth.
/// The second is the stage pass along the water below snow-capped cliffs:
/// the panel drifts, the sea runs in bands, and at the high call the body
/// brightens, rings go out and ice glints rise off it before it leaves.
///
/// Painted pixel art over a dawn horizon of snow-caps: nothing snaps
/// off-grid and nothing is animated by a tween.
public sealed class FerrySongScene : CutawayScene
{
    static readonly MoveSheet Notes = new("PRAS-Sound");
    static readonly MoveSheet Water = new("PRAS-Water");
    static readonly MoveSheet Ice = new("PRAS-Ice");

    const float High = 1.35f;        // the high call
    // Stage geometry on the shared 320x144 panel.
    const int Horizon = 82;
    const int Waterline = 124;
    const int FromX = 108, ToX = 168;
    const int Rows = 55;             // the front of the board, for the back-feet ripples
    // Frames into the note sheet.
    const int WhiteNote = 22;
    const int GoldNote = 30;
    // Frames into the water sheets.
    const int Spray = 19;
    const int Glint = 21;

    static readonly Color Foam = SignatureArt.Rgb(236, 248, 255);
    static readonly Color Shallow = SignatureArt.Rgb(150, 200, 236);

    ImageTexture _back1, _sky, _cliffs, _sea;
    Vector2I _o2;
    Vector2I _cells1;
    Vector2 _at1;
    SignatureArt.Embers _snow1, _snow2;
    Color _ring;

    protected override bool Load()
    {
        // Only the ring colour changes for the shiny variant.
        if (Species != "lapras" || Notes.Sheet == null || Water.Sheet == null
            || Ice.Sheet == null)
            return false;
        _ring = Shiny ? SignatureArt.Rgb(206, 173, 255) : SignatureArt.Rgb(115, 197, 247);
        return true;
    }

    public override int CloseTexel => 8;
    public override Color NameEdge => SignatureArt.Rgb(16, 58, 102);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0f,                  "DUN_Surf", 0.6f),
        // The song, the mist and the tail on the way in; the bell and the
        // cry at the high call; the card; the song again and the close.
        CutawayCue.Sound(0.3f,                "DUN_Sing", 0.8f),
        CutawayCue.Sound(0.8f,                "DUN_Mist", 0.4f),
        CutawayCue.Sound(1.07f,               "DUN_Aqua_Tail", 0.4f),
        CutawayCue.Sound(1.3f,                "DUN_Heal_Bell", 0.8f),
        CutawayCue.Cry(High, 1f),
        CutawayCue.Sound(CardFrom,            "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(2.20f,               "DUN_Sing", 0.55f),
        CutawayCue.Sound(2.90f,               "DUN_Waterfall", 0.8f),
    };

    /// Where the last solid pixel of the little twirl nub sits <c>y</c> on a
    /// walk frame: the nub leans out from the flank, so the note-trail arcs off
    /// its tip, not the body's edge.
    Vector2 Mouth(int frame)
    {
        var bound = Sprite.Bounds(frame);
        int top = (int)bound.Position.Y, from = -1, row = top + 20;
        // The inner loop walks from the right edge leftwards and stops at the current best column,
        // so each row can only push the tip further right.
        for (int y = top + 16; y <= top + 24; y++)
        for (int x = (int)bound.End.X - 1; x > from; x--)
            if (Sprite.Solid(frame, x, y)) { from = x; row = y; break; }
        // from stays -1 when no solid pixel is found in rows top+16..top+24, so the point falls
        // back to x 0 at row top+20. Once a row hits, later rows only scan right of that column,
        // so the rightmost pixel across the band wins.
        return new Vector2(from + 1, row);
    }

    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage sprites keep their own size; the rect above them and the
        // strip below them are dressed with whatever is left over.
        int w2 = cells.X + 4, h2 = cells.Y + 4;
        // The close-up: a dawn sky over the sea.
        var b1 = new SignatureArt.Bake(_cells1.X, _cells1.Y + 24);
        int hz1 = (int)(_cells1.Y * 0.78f);
        Dawn(b1, hz1, new Vector2I((int)(_cells1.X * 0.22f), hz1 - 12), 20, 2);
        Sea(b1, hz1, b1.Height, (int)(_cells1.X * 0.22f), 2);
        _back1 = b1.Texture();
        // Rows is subtracted so that row Rows of the sprite lands four pixels below the close-up
        // horizon.
        _at1 = new Vector2(Mathf.Floor(_cells1.X * 0.55f - Sprite.Size.X / 2f),
                           hz1 + 4 - Rows);
        _snow1 = new SignatureArt.Embers(26, new Rect2(0, 0, _cells1.X,
            _cells1.Y + 24), 15, -14, -6, new[] { Foam, Colors.White, Shallow });
        // The stage, pre-extended so the layers can drift past the right edge,
        // and pre-split at the horizon: sky, cliffs and sea each move at their
        // own rate.
        var b2 = new SignatureArt.Bake(w2 + 20, _o2.Y + Horizon + 1);
        Dawn(b2, _o2.Y + Horizon, _o2 + new Vector2I(214, Horizon), 17, 1);
        _sky = b2.Texture();
        var b3 = new SignatureArt.Bake(w2 + 40, _o2.Y + Horizon + 1);
        Cliffs(b3, _o2.Y + Horizon);
        _cliffs = b3.Texture();
        // The sea bake starts at the horizon, so its rows run from 0, and its height fills the
        // rest of the panel.
        var b4 = new SignatureArt.Bake(w2 + 80, h2 - _o2.Y - Horizon);
        // Here the sun x is in bake coordinates, matching the sun's x in the sky bake.
        Sea(b4, 0, b4.Height, _o2.X + 214, 1);
        _sea = b4.Texture();
        // The snowfall over the whole stage.
        _snow2 = new SignatureArt.Embers(50, new Rect2(0, 0, w2, h2), 16,
            -20, -8, new[] { Foam, Colors.White, Shallow });
    }

    // --- the bakes ---------------------------------------------------------

    /// A dawn sky: rose bands over a pale apricot horizon, and a sun with a
    /// ring of its own.
    static void Dawn(SignatureArt.Bake b, int horizon, Vector2I sun, int r, int scale)
    {
        b.Gradient(0, horizon, new[] { SignatureArt.Rgb(34, 50, 108),
            SignatureArt.Rgb(84, 90, 158), SignatureArt.Rgb(176, 132, 172),
            SignatureArt.Rgb(244, 178, 156), SignatureArt.Rgb(255, 222, 168) });
        b.Oval(sun.X - r - 3, sun.Y - r - 3, sun.X + r + 3, sun.Y + r + 3,
            SignatureArt.Rgb(255, 214, 160));
        b.Oval(sun.X - r, sun.Y - r, sun.X + r, sun.Y + r,
            SignatureArt.Rgb(255, 244, 206));
        // Soft clouds over the middle of the sky, a run of dabs each so
        // neither the close-up nor the deep backdrop reads as empty.
        var rng = new System.Random(4);
        // One cloud per GoldNote*scale pixels of width, plus two; at scale 2 a 320-wide bake gets
        // 320/60+2 = 7 clouds.
        for (int i = 0; i < b.Width / (GoldNote * scale) + 2; i++)
        {
            int x = rng.Next(b.Width), y = (int)(horizon * (0.35f + (float)rng.NextDouble() * 0.35f));
            int hw = (14 + rng.Next(20)) * scale;
            b.Oval(x - hw, y - scale, x + hw, y + scale, SignatureArt.Rgb(232, 160, 168));
            b.Oval(x - hw + 4 * scale, y - 2 * scale, x + hw / 2, y - scale,
                SignatureArt.Rgb(250, 196, 184));
        }
    }

    /// The snow-capped teeth across the whole horizon: a pale face, a darker
    /// side, and a light line along each crest.
    static void Cliffs(SignatureArt.Bake b, int horizon)
    {
        var rng = new System.Random(11);
        // x0 is a float only so the polygon points can take fractions of w; the step is 40..89
        // pixels.
        for (float x0 = 6; x0 < b.Width; x0 += 40 + rng.Next(50))
        {
            int w = 22 + rng.Next(30), h = 8 + rng.Next(12);
            b.Polygon(new[]
            {
                new Vector2(x0, horizon + 1), new Vector2(x0 + 4, horizon - h),
                new Vector2(x0 + w - 6, horizon - h - 2), new Vector2(x0 + w, horizon + 1),
            }, SignatureArt.Rgb(206, 214, 240));
            b.Polygon(new[]
            {
                new Vector2(x0 + w * 0.55f, horizon + 1), new Vector2(x0 + w * 0.6f, horizon - h),
                new Vector2(x0 + w - 6, horizon - h - 2), new Vector2(x0 + w, horizon + 1),
            }, SignatureArt.Rgb(150, 162, 210));
            for (int x = (int)x0 + 4; x < x0 + w - 6; x++)
                b.Put(x, horizon - h - (x > x0 + w - 9 ? 2 : 0), SignatureArt.Rgb(250, 250, 255));
        }
    }

    /// The broad sea below the horizon: warm glare right off the sun bleeding
    /// into a deep navy, with low hatching toned to match, so the flat water
    /// never reads as a flat rectangle.
    static void Sea(SignatureArt.Bake b, int y0, int y1, int sunX, int scale)
    {
        b.Gradient(y0, y1, new[] { SignatureArt.Rgb(226, 176, 176), SignatureArt.Rgb(120, 140, 196),
            SignatureArt.Rgb(52, 98, 160), SignatureArt.Rgb(26, 60, 116) });
        var rng = new System.Random(13);
        for (int n = 0; n < b.Width * (y1 - y0) / 90; n++)
        {
            // Max(1, ...) keeps Next from getting a zero or negative bound when the band is two
            // rows or fewer deep.
            int y = y0 + 2 + rng.Next(System.Math.Max(1, y1 - y0 - 2));
            int x = rng.Next(b.Width), len = (2 + rng.Next(6)) * scale *
                (1 + (y - y0) * 2 / System.Math.Max(1, y1 - y0));
            var col = rng.Next(3) == 0 ? SignatureArt.Rgb(186, 210, 240) : SignatureArt.Rgb(70, 116, 176);
            // The wrap by width means runs that start near the right edge carry on at the left
            // instead of being cut.
            for (int i = 0; i < len; i++) b.Put((x + i) % b.Width, y, col);
        }
        // The path of gold laid under the sun on every other row, widening
        // downwards, brighter near the horizon.
        for (int y = y0 + 1; y < y1; y += 2)
        {
            float half = (4f + (y - y0) * 0.4f) * scale;
            for (int k = 0; k < 2; k++)
            {
                // This reuses the hatching rng, so the gold path depends on how many hatch runs
                // came first; changing that count moves the path.
                int x = sunX + (int)((rng.NextDouble() * 2 - 1) * half);
                // Only the random part is scaled, so wide is 2, 2+scale, 2+2*scale or 2+3*scale
                // pixels.
                int wide = 2 + rng.Next(4) * scale;
                for (int i = 0; i < wide; i++)
                    b.Put(x + i, y, y < y0 + 20 * scale ? SignatureArt.Rgb(255, 236, 190)
                        : SignatureArt.Rgb(250, 200, 150));
            }
        }
    }

    // --- the scenes --------------------------------------------------------

    public override Vector2I CloseView(float t) =>
        new(0, Mathf.RoundToInt(24f * (1f - Smooth((t - CloseFrom) / 0.7f))));

    /// <summary>
    /// This is smoothstep: 0 below 0, 1 above 1, and it eases in between; at x=0.5 it gives 0.5.
    /// </summary>
    static float Smooth(float x) { float c = Mathf.Clamp(x, 0f, 1f); return c * c * (3f - 2f * c); }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);
        int f = SignatureArt.Step(t, 9f);
        // This must match hz1 in Bake, or the sprite's rest line and the ripples will not meet the
        // baked horizon.
        int hz = (int)(_cells1.Y * 0.78f);
        // Wading in place with a gentle bob.
        var nub = _at1 + new Vector2(0, Mathf.Round(Mathf.Sin(t * 4f) * 0.8f));
        Sprite.Draw(c, f, nub, Colors.White, yRest: hz - (int)nub.Y);
        Ripples(pen, nub.X + Sprite.Bounds(f).Position.X,
            nub.X + Sprite.Bounds(f).End.X, hz, t, 2);
        // The rings and the notes off the mouth.
        var mouth = nub + Mouth(f);
        if (t >= 0.32f) Rings(pen, mouth, t - 0.32f, 3, 1.2f);
        Song(c, mouth, t, 0.30f, 2.6f, 0.8f);
        _snow1.Draw(c, t);
    }

    /// Arcs spreading off the mouth one after another, white at first and
    /// the ring colour as they fade; <c>since</c> counts from the first.
    void Rings(PixelPen pen, Vector2 at, float since, int count, float scale)
    {
        for (int i = 0; i < count; i++)
        {
            // Each ring starts 0.30s after the one before and lives 0.6s; with three rings the
            // last is gone 1.2s after since.
            float u = (since - i * 0.30f) / 0.6f;
            if (u < 0f || u >= 1f) continue;
            var half = new Vector2((3f + 24f * u) * scale, (4f + 14f * u) * scale);
            var col = u < 0.6f ? Colors.White : _ring;
            var prev = Vector2.Zero;
            for (int k = 0; k <= 8; k++)
            {
                // The arc covers -1..1 radians, about 115 degrees, opening to the right of the
                // mouth.
                float a = Mathf.Lerp(-1f, 1f, k / 8f);
                var at2 = (at + new Vector2(Mathf.Cos(a) * half.X,
                    Mathf.Sin(a) * half.Y)).Floor();
                if (k > 0) pen.Line(prev, at2, col);
                prev = at2;
            }
        }
    }

    /// The little gold/white notes climbing off the mouth, each on its own
    /// sway while it lasts.
    static void Song(CanvasItem c, Vector2 mouth, float t, float from,
        float drift, float every, float life = 1.1f)
    {
        for (int i = 0; i < 12; i++)
        {
            // Up to twelve notes. A note is skipped before its birth and after life, so later
            // notes past twelve never appear.
            float born = from + i * every, age = t - born;
            if (age < 0 || age >= life) continue;
            var at = mouth + new Vector2(4 + drift * 10 * age +
                Mathf.Sin(age * 7 + i) * 3, -4 - 26 * age);
            // Every third note is gold.
            bool gold = i % 3 == 1;
            // Gold notes cycle through six frames from GoldNote, and white notes through the even
            // offsets 0, 2, 4 and 6 from WhiteNote.
            int note = gold ? GoldNote + i % 6 : WhiteNote + (i * 2) % 8;
            if (gold) Notes.Draw(c, note, (at + new Vector2(26, 0)).Floor(), Glint);
            else Notes.Draw(c, note, (at - new Vector2(5, 0)).Floor(), 54);
        }
    }

    /// Small shifting runs of water either side of the wading body, and a
    /// shallow line under it.
    static void Ripples(PixelPen pen, float left, float right, int y, float t, int size)
    {
        for (int i = 0; i < 4; i++)
        {
            // k cycles 0..3 at 12 steps per second, staggered per run, so the runs creep outward
            // and snap back.
            int k = (SignatureArt.Step(t, 12f) + i) % 4;
            pen.Row((int)left - 2 - i * 4 * size - k, y + i % 2, 2 * size + k % 2, Foam);
            pen.Row((int)right + i * 4 * size + k, y + i % 2, 2 * size, Foam);
        }
        pen.Row((int)left - 1, y, (int)(right - left) + 2, Shallow);
    }

    /// The panel drifts forty pixels across the whole 1.9s pass, eased at
    /// both ends.
    static float Drift(float t) => Mathf.Round(40f *
        Smooth((t - StageFrom) / 1.9f));

    /// How far the sprite has come along the pass, and then off it at speed.
    static float Along(float t) => Mathf.Lerp(FromX, ToX, (t - StageFrom) /
          1.9f) + 340f * SignatureArt.EaseIn((t - ExitFrom) / (0.40f));

    public override void PaintStage(CanvasItem c, float t)
    {
        float drift = Drift(t);
        // The sky and cliffs move at a tenth and three tenths of the drift, giving parallax
        // against the sea at the full drift.
        c.DrawTexture(_sky, new Vector2(-Mathf.Floor(drift * 0.1f), 0));
        c.DrawTexture(_cliffs, new Vector2(-Mathf.Floor(drift * 0.3f), 0));
        int horizon = _o2.Y + Horizon, waterY = _o2.Y + Waterline;
        // The banded sea drifts with the panel and wraps a slow extra ~20px.
        c.DrawTexture(_sea, new Vector2(-Mathf.Floor(drift +
            Mathf.PosMod(t * 6f, 20f)), horizon));
        // Glimmers over the water under the sun, spreading wider after the
        // high call.
        var pen = Pen(c);
        float stageX = _o2.X - drift;
        for (int i = 0; i < 14; i++)
        {
            int slot = SignatureArt.Step(t, 12f) + i * 5;
            // The hash is re-rolled every three steps (a quarter second), and about 45% of slots
            // show a glimmer.
            if (SpeedFx.Hash(i, slot / 3) < 0.55f) continue;
            // The spread widens from ±30 to ±150 pixels over 0.8s after High.
            float slide = t >= High ? 30f + 120f * SignatureArt.EaseOut((t - High) / 0.8f) : 30f;
            var at = new Vector2(_o2.X + 214 - drift * 0.6f +
                (SpeedFx.Hash(i * 7, slot / 3) * 2 - 1) * slide, horizon + 4 +
                SpeedFx.Hash(i * 3, slot / 3) * 60f);
            pen.Sparkle(at.Floor(), 1 + (int)(SpeedFx.Hash(i, slot) * 2),
                Colors.White, SignatureArt.Rgb(255, 240, 200));
        }
        // Shallow flats drifting across the sea, faster the nearer they are;
        // the fourth is left out where it would cross the body.
        for (int layer = 0; layer < 5; layer++)
        {
            float speed = 0.35f + layer * 0.16f;
            float y = horizon + 6 + layer * 13;
            // Each flat wraps over 420 pixels and is shifted by 50 so it enters from off the left
            // edge.
            float x = Mathf.PosMod(layer * 97 + 40 - drift * speed * 2.4f -
                t * 6f * speed, 420f) - 50;
            float rise = 10f + 14f * speed;
            // The skip window is 50 pixels either side of the sprite's centre on the pass.
            if (layer == 3 && Mathf.Abs(x - (stageX + Along(t))) < 50f) continue;
            pen.Polygon(new[] { new Vector2(x, y), new Vector2(x + rise, y),
                new Vector2(x + rise - 2, y + 3 * speed + 1),
                new Vector2(x + 1, y + 3 * speed + 1) }, Shallow);
            pen.Polygon(new[] { new Vector2(x + 1, y - 2 * speed - 1),
                new Vector2(x + rise - 2, y - 2 * speed - 1), new Vector2(x + rise, y),
                new Vector2(x, y) }, Foam);
        }
        int spriteFrame = SignatureArt.Step(t, 12f);
        var bound = Sprite.Bounds(spriteFrame);
        float at2 = stageX + Along(t);
        // This stays 0 until ExitFrom; the same easing drives the exit speed-up in Along, the wake
        // length, the trail and the spray.
        float up = SignatureArt.EaseIn((t - ExitFrom) / 0.4f);
        var anchor = new Vector2(Mathf.Floor(at2 - bound.GetCenter().X), waterY - Rows +
            Mathf.Round(Mathf.Sin(t * 4.5f) * 1f));
        var back = new Vector2(anchor.X + bound.Position.X + 6, waterY + 2);
        float wakeLen = 50f + 60f * up;
        for (int i = 0; i < 4; i++)
        {
            // The four wake segments are spaced evenly and wrap over wakeLen, so the pattern
            // scrolls backward without a gap.
            float d = Mathf.PosMod(i * wakeLen / 4f + t * 30f, wakeLen);
            // The segment end is clamped at wakeLen so the wake does not pass its current length.
            float e = System.Math.Min(wakeLen, d + 9f);
            pen.Line(back + new Vector2(-d, d * 0.14f), back + new Vector2(-e, e * 0.14f),
                i % 2 == 0 ? Foam : Shallow);
            pen.Line(back + new Vector2(-d, -d * 0.06f), back + new Vector2(-e, -e * 0.06f),
                Shallow);
        }
        // On the way out, a fading trail of three copies behind the body.
        for (int i = 3; i >= 1 && up > 0; i--)
            Sprite.Draw(c, spriteFrame, anchor - new Vector2(i * 16, 0),
                new Color(1, 1, 1, (4 - i) / 7f), yRest: waterY - (int)anchor.Y);
        Sprite.Draw(c, spriteFrame, anchor, Colors.White, yRest: waterY - (int)anchor.Y);
        // A single 0.08s flash at the high call, drawn over the normal sprite.
        if (t >= High && t < High + 0.08f)
            Sprite.Draw(c, spriteFrame, anchor, new Color(1, 1, 1, Bright(0.50f)), true, yRest: waterY - (int)anchor.Y);
        Ripples(pen, anchor.X + bound.Position.X, anchor.X + bound.End.X, waterY, t, 1);
        var mouth = anchor + Mouth(spriteFrame);
        // The notes all the way along, quicker than in the close-up.
        Song(c, mouth, t, 1.10f, 1.6f, 0.22f, 1.3f);
        if (t >= High)
        {
            // The rings at the high call, and ice glints rising off the body
            // above the water.
            Rings(pen, mouth, t - High, 3, 1f);
            for (int i = 0; i < 8; i++)
            {
                // A glint is held back until its own start time; after that it rises 50px every
                // 0.9s and repeats.
                float u = Mathf.PosMod(t - High - i * 0.12f, 0.9f);
                if (t - High < i * 0.12f) continue;
                var bit = anchor + new Vector2(bound.Position.X +
                    SpeedFx.Hash(i, 3) * bound.Size.X, bound.End.Y - 8 - 50 * u);
                // A glint is only drawn while it is above the waterline.
                if (bit.Y < waterY)
                    Ice.Draw(c, Glint + (SignatureArt.Step(t, 12f) + i) % 2, bit.Floor(), 48);
            }
        }
        if (t >= High && t < High + 0.25f)
            pen.Sparkle((mouth + new Vector2(3, -3)).Floor(), 4 -
                SignatureArt.Step(t - High, 12f) % 2, Colors.White, SignatureArt.Rgb(255, 250, 220));
        if (up > 0)
            Water.Draw(c, Spray + SignatureArt.Step(t, 12f) % 5, new Vector2(
                anchor.X + bound.End.X + 6, waterY - 6), 48, additive: true);
        // The falling snow.
        _snow2.Draw(c, t, Vector2.Zero, 10f);
    }

    /// The card slides in from the left and leaves off to the right.
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // This term runs from -(screen.X+50), fully off the left, to 0 over 0.4s. The second term
        // then pushes the card a full screen width to the right over 0.3s from ExitFrom.
        return new Vector2(Snap(-(screen.X + 50f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.4f)) +
            screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.3f)), 0);
    }
}
