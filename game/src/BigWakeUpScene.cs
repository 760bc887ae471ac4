using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The cutaway for the big sleepers. The close-up is a nap by a road at night.
/// On the stage, by day, the racer pops awake, yawns and hops. It lands with a
/// thud that shakes berries and leaves loose, then rolls away.
/// </summary>
public sealed class BigWakeUpScene : CutawayScene
{
    /// <summary>
    /// Times in seconds from the start of the stage shot.
    /// </summary>
    private const float Pop = 1.35f, Yawn = 1.42f, Hop = 2.05f, Thud = 2.32f;
    // The road the racer lies on, and the sheet frames for Zs, stars, the burst and the leaves.
    private const int Horizon = 86, RoadTop = 106, RoadBottom = 128, Feet = 124, RacerX = 112, SmallZ = 17, BigZ = 18, Twinkle = 24, Burst = 21, Leaf = 8, Leaves = 9;
    private static readonly MoveSheet Status = new("PRAS-Status"), Puff = new("PRAS-Yawn"), Strike = new("PRAS-Strike"), Grass = new("PRAS-Grass");
    private static readonly Color Bubble = SignatureArt.Rgb(176, 220, 255), Moon = SignatureArt.Rgb(250, 244, 206), Dust = SignatureArt.Rgb(250, 242, 222);
    private static readonly Color[] BerryColors = { SignatureArt.Rgb(232, 56, 64), SignatureArt.Rgb(70, 120, 232), SignatureArt.Rgb(250, 168, 40) };

    /// <param name="Texel">The pose's own pixel, in source pixels - the same standing figure gets tiny for one and small for the other.</param>
    /// <param name="SleepTo">The last breathing frame before it stirs.</param>
    /// <param name="WakeFrom">The first frame of the same figure yawning.</param>
    /// <param name="WakeTo">The last of that yawn, before it's walking.</param>
    /// <param name="WakeFps">The frame rate of the yawn.</param>
    /// <param name="Mouth">Where the mouth sits, from the top centre of the frame's bounds.</param>
    /// <param name="Nose">Where the nose sits, from the mouth, for the bubble to come out of.</param>
    /// <param name="Weight">How hard it lands.</param>
    private sealed record Look(int Texel, int SleepTo, int WakeFrom, int WakeTo, float WakeFps, Vector2 Mouth, Vector2 Nose, int Weight);
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["munchlax"] = new Look(10, 130, 150, 186, 40f, new Vector2(4, 19), new Vector2(8, 0), 1),
        ["snorlax"] = new Look(8, 128, 138, 159, 30f, new Vector2(1, 20), new Vector2(3, -2), 2),
    };

    private Look _look;
    private Rect2[][] _eyes = Array.Empty<Rect2[]>();
    private Color _skin;
    private ImageTexture _back1;

    protected override bool Load()
    {
        // The scene refuses to load for any species without a Look entry, or when any of the four
        // move sheets failed to load.
        if (!Looks.TryGetValue(Species, out var look) || Status.Sheet == null || Puff.Sheet == null || Strike.Sheet == null || Grass.Sheet == null) return false;
        _look = look;
        _skin = Sprite.Commonest;
        // The eyes: the two biggest light patches in the top rows of each
        // frame, left to right.
        if (Species == "munchlax")
            _eyes = Array.ConvertAll(Sprite.Patches(new HashSet<uint> { 0xffffff, 0xcecece }, new Rect2I(0, 0, Sprite.Size.X, 30)), boxes =>
            {
                var word = new List<Rect2>(boxes);
                word.Sort((a, b) => b.Area.CompareTo(a.Area));
                // GetRange copes with frames that have fewer than two patches, keeping whatever is
                // there.
                word = word.GetRange(0, Math.Min(2, word.Count));
                word.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
                return word.ToArray();
            });
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(70, 50, 24);

    /// <summary>
    /// Builds a new array on every access.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0f, "DUN_Sleep", 0.7f),
        CutawayCue.Sound(0.66f, "DUN_Sleep", 0.5f), // the second snore
        CutawayCue.Sound(Pop - 0.28f, "DUN_Morning_Sun", 0.5f),
        CutawayCue.Sound(Thud - 0.98f, "DUN_Bounced", 0.9f),
        CutawayCue.Cry(Yawn, 0.95f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
        CutawayCue.Sound(Hop, "DUN_Equip", 0.6f),
        CutawayCue.Sound(Thud - 0.01f, "DUN_Stomp", 1f),
        CutawayCue.Sound(Thud + 0.12f, "DUN_Berry", 0.5f),
        CutawayCue.Sound(ExitFrom, "DUN_Rollout", 0.7f),
        CutawayCue.Sound(3.17f, "DUN_Rollout", 0.6f),
    };

    /// <summary>
    /// Turns a size given in stage pixels into close-up pixels at this pose's texel. For Snorlax
    /// (texel 8) it leaves the size unchanged; for Munchlax (texel 10) Close(10) is 8.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
    private Vector2 Mouth(int frame) { var s = Sprite.Bounds(frame); return new Vector2(Mathf.Floor(s.GetCenter().X) + _look.Mouth.X, s.Position.Y + _look.Mouth.Y); }

    // One breath every 1.3 seconds.
    private static float Breath(float t) => Mathf.Sin(t * (Mathf.Pi * 2) / 1.3f);

    public override void Bake(Vector2I cells)
    {
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The close-up is the road by night; the stage, a little bigger than
        // the room, is the same road by day.
        int width = _width = cells.X + 4, height = cells.Y + 4;
        var back = new SignatureArt.Bake(_cells1.X, _cells1.Y + 2);
        // The horizon sits at 64% of the close-up's height.
        int far = (int)(_cells1.Y * 0.64f);
        back.Gradient(0, far, new[] { SignatureArt.Rgb(10, 14, 40), SignatureArt.Rgb(22, 30, 72), SignatureArt.Rgb(40, 52, 108), SignatureArt.Rgb(66, 76, 130) });
        Stars(back, far, 1);
        Crescent(back, new Vector2I((int)(_cells1.X * 0.8f), (int)(_cells1.Y * 0.24f)), Close(8));
        Ridge(back, far, Close(5), SignatureArt.Rgb(26, 34, 64), 3);
        back.Gradient(far, back.Height, new[] { SignatureArt.Rgb(30, 54, 62), SignatureArt.Rgb(22, 40, 50), SignatureArt.Rgb(16, 30, 40) });
        Road(back, far + Close(8), back.Height, SignatureArt.Rgb(70, 66, 86), SignatureArt.Rgb(56, 52, 72), Close(1));
        Tree(back, new Vector2I((int)(_cells1.X * 0.1f), far + Close(10)), Close(1), true);
        _back1 = back.Texture();
        var s = Sprite.Bounds(0);
        // Centres the sleeper at 55% of the width, with its feet 5 scaled pixels below the
        // close-up's bottom.
        _at1 = new Vector2(Mathf.Floor(_cells1.X * 0.55f - s.GetCenter().X), _cells1.Y + 1 + Close(5) - Sprite.Size.Y);
        _flies = new SignatureArt.Embers(16, new Rect2(0, _cells1.Y * 0.3f, _cells1.X, _cells1.Y * 0.6f), 23, 2, 6, new[] { SignatureArt.Rgb(220, 255, 120), SignatureArt.Rgb(180, 240, 90) });
        var sky = new SignatureArt.Bake(width, height);
        int dawn = _o2.Y + Horizon;
        sky.Gradient(0, dawn, new[] { SignatureArt.Rgb(100, 164, 232), SignatureArt.Rgb(146, 196, 240), SignatureArt.Rgb(212, 228, 236), SignatureArt.Rgb(255, 234, 196) });
        var sun = _o2 + new Vector2I(52, 70);
        sky.Oval(sun.X - SmallZ, sun.Y - SmallZ, sun.X + SmallZ, sun.Y + SmallZ, SignatureArt.Rgb(255, 236, 186));
        sky.Oval(sun.X - 13, sun.Y - 13, sun.X + 13, sun.Y + 13, SignatureArt.Rgb(255, 246, 216));
        sky.Oval(sun.X - 10, sun.Y - 10, sun.X + 10, sun.Y + 10, SignatureArt.Rgb(255, 254, 240));
        Ridge(sky, dawn - 4, 12, SignatureArt.Rgb(160, 182, 206), 5);
        Ridge(sky, dawn + 2, 7, SignatureArt.Rgb(120, 168, 132), 6);
        Ridge(sky, dawn + 5, 3, SignatureArt.Rgb(214, 228, 222), 7);
        sky.Gradient(dawn + 6, height, new[] { SignatureArt.Rgb(136, 202, 104), SignatureArt.Rgb(108, 182, 86), SignatureArt.Rgb(84, 160, 72), SignatureArt.Rgb(66, 138, 62) });
        Flowers(sky, dawn + 8, height);
        Fence(sky, _o2.Y + RoadTop - 1);
        Road(sky, _o2.Y + RoadTop, _o2.Y + RoadBottom, SignatureArt.Rgb(214, 186, 136), SignatureArt.Rgb(184, 152, 106), 1);
        Sign(sky, _o2 + new Vector2I(262, 104));
        Tree(sky, _o2 + new Vector2I(40, 110), 1, false);
        _sky = sky.Texture();
        var canopy = new SignatureArt.Bake(160, 90);
        Canopy(canopy, new Vector2I(70, 44), 1, false);
        _canopy = canopy.Texture();
    }

    private static void Stars(SignatureArt.Bake b, int bottom, int seed)
    {
        // A fixed seed gives the same stars on every bake.
        var r = new Random(seed);
        for (int i = 0; i < b.Width * bottom / 70; i++)
            b.Put(r.Next(b.Width), r.Next(Math.Max(1, bottom - 4)), r.Next(4) == 0 ? Colors.White : SignatureArt.Rgb(150, 160, 210));
    }

    private static void Crescent(SignatureArt.Bake b, Vector2I at, int r)
    {
        b.Oval(at.X - r - 2, at.Y - r - 2, at.X + r + 2, at.Y + r + 2, SignatureArt.Rgb(40, 50, 100));
        b.Oval(at.X - r, at.Y - r, at.X + r, at.Y + r, Moon);
        // The bite out of the moon is at least 2 px, so a small moon still reads as a crescent.
        int cut = Math.Max(2, r * 2 / 3);
        b.Oval(at.X - r + cut, at.Y - r - cut / 2, at.X + r + cut, at.Y + r - cut / 2, SignatureArt.Rgb(28, 38, 84));
    }

    private static void Ridge(SignatureArt.Bake b, int y, int rise, Color color, int seed)
    {
        var r = new Random(seed);
        float p = (float)r.NextDouble() * Mathf.Pi * 2, scale = 30 + r.Next(30);
        var pts = new List<Vector2> { new(0, b.Height) };
        for (int x = 0; x <= b.Width; x += 2)
            pts.Add(new Vector2(x, y - rise * (0.6f + 0.4f * Mathf.Sin(x / scale + p) * Mathf.Cos(x / (scale * 2.3f)))));
        pts.Add(new Vector2(b.Width, b.Height));
        b.Polygon(pts, color);
    }

    // A road: darker edges, two broken wheel ruts and a scatter of stones.
    private static void Road(SignatureArt.Bake b, int y0, int y1, Color color, Color dark, int scale)
    {
        for (int y = y0; y < Math.Min(b.Height, y1); y++)
            for (int x = 0; x < b.Width; x++)
                b.Put(x, y, y < y0 + scale || y >= y1 - scale ? dark : color);
        // A fixed seed keeps the ruts and stones the same on every bake and at both scales.
        var r = new Random(17);
        int mid = (y0 + y1) / 2;
        for (int x = 0; x < b.Width; x += 2 + r.Next(4))
        {
            b.Put(x, mid - 3 * scale, dark);
            b.Put(x + 1, mid + 3 * scale, dark);
        }
        for (int i = 0; i < b.Width / (12 * scale); i++)
        {
            int px = r.Next(b.Width), py = y0 + 2 * scale + r.Next(Math.Max(1, y1 - y0 - 4 * scale));
            for (int dx = 0; dx < scale; dx++) b.Put(px + dx, py, dark);
        }
    }

    private static void Flowers(SignatureArt.Bake b, int y0, int y1)
    {
        var r = new Random(19);
        var petal = new[] { Colors.White, SignatureArt.Rgb(255, 214, 70), SignatureArt.Rgb(240, 120, 150) };
        for (int i = 0; i < b.Width * (y1 - y0) / 70; i++)
        {
            int x = r.Next(b.Width), y = y0 + r.Next(Math.Max(1, y1 - y0));
            b.Put(x, y, i % 3 == 0 ? petal[r.Next(petal.Length)] : SignatureArt.Rgb(70, 146, 64));
            if (i % 3 != 0) b.Put(x, y - 1, SignatureArt.Rgb(70, 146, 64));
        }
    }

    private static void Fence(SignatureArt.Bake b, int y)
    {
        for (int x = 0; x < b.Width; x++)
        {
            b.Put(x, y - 7, SignatureArt.Rgb(168, 120, 78));
            b.Put(x, y - 3, SignatureArt.Rgb(168, 120, 78));
            b.Put(x, y - 6, SignatureArt.Rgb(120, 82, 52));
            b.Put(x, y - 2, SignatureArt.Rgb(120, 82, 52));
        }
        for (int x = 6; x < b.Width; x += 26)
            for (int ty = y - 10; ty <= y; ty++)
            {
                b.Put(x, ty, SignatureArt.Rgb(186, 136, 90));
                b.Put(x + 1, ty, SignatureArt.Rgb(140, 98, 62));
                b.Put(x + 2, ty, SignatureArt.Rgb(100, 68, 44));
            }
    }

    // A wooden trail sign on a post, with a dashed line of lettering.
    private static void Sign(SignatureArt.Bake b, Vector2I foot)
    {
        // The post stands Twinkle (24) px tall, with the board drawn above it.
        for (int y = foot.Y - Twinkle; y <= foot.Y; y++)
        {
            b.Put(foot.X, y, SignatureArt.Rgb(150, 104, 64));
            b.Put(foot.X + 1, y, SignatureArt.Rgb(112, 76, 46));
        }
        for (int y = foot.Y - Twinkle - 10; y <= foot.Y - Twinkle + 2; y++)
            for (int x = foot.X - 14; x <= foot.X + 15; x++)
            {
                bool edge = y == foot.Y - Twinkle - 10 || y == foot.Y - Twinkle + 2 || x == foot.X - 14 || x == foot.X + 15;
                b.Put(x, y, edge ? SignatureArt.Rgb(96, 64, 40) : (y - foot.Y) % 4 == 0 ? SignatureArt.Rgb(176, 128, 82) : SignatureArt.Rgb(204, 156, 102));
            }
        for (int x = foot.X - 9; x <= foot.X + 10; x++)
            if (x % 5 != 0) b.Put(x, foot.Y - 28, SignatureArt.Rgb(96, 64, 40));
    }

    private static void Tree(SignatureArt.Bake b, Vector2I foot, int scale, bool night)
    {
        int half = 7 * scale;
        var wood = night ? SignatureArt.Rgb(20, 22, 36) : SignatureArt.Rgb(116, 78, 52);
        var dark = night ? SignatureArt.Rgb(14, 16, 28) : SignatureArt.Rgb(84, 56, 38);
        for (int y = 0; y <= foot.Y; y++)
            for (int x = foot.X - half; x <= foot.X + half; x++)
            {
                // The trunk flares out over its lowest 4·scale rows.
                int widen = y > foot.Y - 4 * scale ? y - (foot.Y - 4 * scale) : 0;
                if (Math.Abs(x - foot.X) <= half + widen) b.Put(x, y, x > foot.X + half / 3 ? dark : wood);
            }
        if (night) Canopy(b, new Vector2I(foot.X + 4 * scale, 6 * scale), scale, true);
    }

    // A leafy crown in three passes of ovals, dotted with berries: soft
    // greens by day, near-black at night.
    private static void Canopy(SignatureArt.Bake b, Vector2I at, int scale, bool night)
    {
        var green = night
            ? new[] { SignatureArt.Rgb(12, 26, 34), SignatureArt.Rgb(18, 36, 44), SignatureArt.Rgb(24, 44, 52) }
            : new[] { SignatureArt.Rgb(44, 110, 52), SignatureArt.Rgb(66, 142, 62), SignatureArt.Rgb(98, 172, 76) };
        // A fixed seed keeps the crown and its berries the same on every bake.
        var r = new Random(29);
        for (int pass = 0; pass < 3; pass++)
        {
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * Mathf.Pi * 2 + pass;
                int x = at.X + (int)(Mathf.Cos(a) * (40 - pass * 12) * scale), y = at.Y + (int)(Mathf.Sin(a) * (20 - pass * 6) * scale) - pass * 3 * scale;
                int rx = (16 + r.Next(8)) * scale, ry = (11 + r.Next(5)) * scale;
                b.Oval(x - rx, y - ry, x + rx, y + ry, green[pass]);
            }
        }
        var dotty = new[] { SignatureArt.Rgb(232, 56, 64), SignatureArt.Rgb(70, 120, 232), SignatureArt.Rgb(250, 168, 40) };
        for (int i = 0; i < 18; i++)
        {
            int x = at.X + (r.Next(80) - 40) * scale, y = at.Y + (r.Next(40) - 16) * scale;
            var color = night ? SignatureArt.Rgb(90, 30, 48) : dotty[i % dotty.Length];
            for (int dy = 0; dy < 2 * scale; dy++)
                for (int dx = 0; dx < 2 * scale; dx++) b.Put(x + dx, y + dy, color);
            if (!night) b.Put(x, y, Colors.White);
        }
    }

    /// <summary>
    /// Breath lies in −1..1, so the close-up rises and falls between y = 0 and y = 2.
    /// </summary>
    public override Vector2I CloseView(float t) => new(0, 1 - Mathf.RoundToInt(Breath(t)));

    // The breathing frames, looped at 10 fps.
    private int Asleep(float t) => SignatureArt.Step(t, 10f) % (_look.SleepTo + 1);

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);
        // The stars against last night's sky: each picks its own moment to
        // wink, so they come alight one or two at a time.
        for (int i = 0; i < 6; i++)
        {
            int phase = SignatureArt.Step(t, 12) + i * 3;
            // At 12 steps a second each star shows for 2 of every 8 steps. The offsets of 3
            // stagger them.
            if (phase % 8 < 2)
                pen.Sparkle(new Vector2(Mathf.Floor(SpeedFx.Hash(i, 61) * _cells1.X), Mathf.Floor(SpeedFx.Hash(i, 62) * _cells1.Y * 0.45f)), 1, Colors.White);
        }
        _flies.Draw(c, t, Vector2.Zero, 2f);
        int frame = Asleep(t);
        var asleep = new Color(0.62f, 0.68f, 0.94f);
        Sprite.Draw(c, frame, _at1, asleep);
        CloseEyes(pen, frame, _at1, asleep);
        var face = _at1 + Mouth(frame);
        // The Zs drift up from beside the face.
        Zs(c, face + new Vector2(Close(10), -Close(12)), t, 0.1f, 1f);
        // The bubble at the nose, swelling with every breath.
        SleepBubble(pen, face + _look.Nose, Close(3) + Close(2.5f) * (0.5f + 0.5f * Breath(t)));
    }

    /// <summary>
    /// Paints each eye shut: a skin-coloured patch over it and a dark lid
    /// line with raised corners.
    /// </summary>
    private void CloseEyes(PixelPen pen, int frame, Vector2 at, Color light)
    {
        // Only Munchlax fills _eyes; for any other species the eyes are left as drawn.
        if (_eyes.Length == 0) return;
        // PosMod wraps the frame index, so any frame number maps onto a list of eye boxes.
        foreach (var box in _eyes[Mathf.PosMod(frame, _eyes.Length)])
        {
            var slit = new Rect2(at + box.Position - new Vector2(1, 0), box.Size + new Vector2(3, 1));
            pen.Box(slit, _skin * light);
            int lid = (int)slit.End.Y - 2, left = (int)slit.Position.X, right = (int)slit.End.X - 1;
            pen.Row(left + 1, lid, right - left - 1, SignatureArt.Rgb(10, 10, 16));
            pen.Row(left, lid - 1, 1, SignatureArt.Rgb(10, 10, 16));
            pen.Row(right, lid - 1, 1, SignatureArt.Rgb(10, 10, 16));
        }
    }

    private static void Zs(CanvasItem c, Vector2 from, float t, float start, float until)
    {
        for (int i = 0; i < 10; i++)
        {
            float z = start + i * 0.4f, life = t - z;
            // A Z starts every 0.4 s from start and lives 1.1 s. Once z passes until, no new ones
            // start. On the stage (0.75 to 1.15) that makes two Zs; in the close-up (0.1 to 1.0)
            // it makes three.
            if (life < 0 || life >= 1.1f || z > until) continue;
            var p = (from + new Vector2(life * 14 + Mathf.Sin(life * 6 + i) * 2, -life * 22)).Floor();
            Status.Draw(c, i % 2 == 0 ? BigZ : SmallZ, p);
        }
    }

    /// <summary>
    /// One breath out: a blue bubble swelling from the muzzle, round, with
    /// a white highlight.
    /// </summary>
    private static void SleepBubble(PixelPen pen, Vector2 nose, float r)
    {
        if (r < 1) return;
        var at = (nose + new Vector2(r * 0.9f, -r * 0.3f)).Floor();
        pen.Disc(at, r, Bubble with { A = 0.35f });
        pen.Ring(at, r, Bubble);
        pen.Row((int)(at.X - r * 0.45f), (int)(at.Y - r * 0.45f), Math.Max(1, (int)(r * 0.35f)), Colors.White);
        pen.Row((int)(at.X - r * 0.55f), (int)(at.Y - r * 0.2f), 1, Colors.White);
    }

    // The stage shakes with the thud, harder for the heavier one, and once
    // more as each roll lands.
    public override Vector2I StageView(float t)
    {
        int w = _look.Weight;
        if (t is >= Thud and < Thud + 0.3f)
        {
            // At 20 steps a second the 0.3 s window spans six steps, one per table entry. The Min
            // keeps the index at 5 on the window's last instant.
            var jolts = w > 1 ? new[] { 2, -2, 1, -1, 1, 0 } : new[] { 1, -1, 1, 0, 0, 0 };
            return new Vector2I(0, Jolt(jolts[Math.Min(5, SignatureArt.Step(t - Thud, 20))]));
        }
        for (int i = 0; i < 2; i++)
        {
            float due = Landing(i);
            // Each roll's landing gives a single 1 px jolt lasting 0.05 s.
            if (t >= due && t < due + 0.05f) return new Vector2I(0, Jolt(1));
        }
        return Vector2I.Zero;
    }

    private Vector2 _at1;
    private SignatureArt.Embers _flies = null!;
    private ImageTexture _canopy;
    private ImageTexture _sky;
    private Vector2I _cells1;
    private Vector2I _o2;
    private int _width;

    // The moments the rolls on the way out touch down, and how far along the
    // road the racer has gone.
    private static float Landing(int k) => ExitFrom + (k + 1) * 0.22f;
    /// <summary>
    /// Distance rolled g seconds into the exit, speeding up as it goes. At g = 0.22 it is 66 +
    /// 29.04 ≈ 95 px.
    /// </summary>
    private static float Away(float g) => g * 300f + g * g * 600f;

    public override void PaintStage(CanvasItem c, float t)
    {
        // The tree shakes 0.05 s longer than the stage does.
        bool thudding = t is >= Thud and < Thud + 0.35f;
        c.DrawTexture(_sky, Vector2.Zero);
        // The landing shakes the tree from side to side.
        c.DrawTexture(_canopy, _o2 + new Vector2I(-30 + (thudding ? (SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1) * _look.Weight : 0), -20));
        var pen = Pen(c);
        bool body = t >= Pop;
        // Height off the road: one arc for the hop, then a shrinking bounce
        // for each roll on the way out.
        float wings = t is >= Hop and < Thud ? Mathf.Sin(Mathf.Pi * (t - Hop) / (Thud - Hop)) * 20 : 0;
        float away = 0;
        if (t >= ExitFrom)
        {
            float life = t - ExitFrom;
            // Three rolls of 0.22 s each. The roll index stops at 2 and amp is clamped, so the
            // height is 0 from 0.66 s on. Peak heights are 14, 11 and 8 px.
            int hop = Math.Min(2, (int)(life / 0.22f));
            float amp = (life - hop * 0.22f) / 0.22f;
            away = Away(life);
            wings = Mathf.Sin(Mathf.Pi * Mathf.Clamp(amp, 0, 1)) * (14 - hop * 3);
        }
        // Breathing until the pop, the first frame until the yawn, the yawn,
        // then the walk cycle.
        int frame = !body ? SignatureArt.Step(t, 10) % (_look.SleepTo + 1)
            : t < Yawn ? 0 : t < Hop ? Math.Min(_look.WakeTo, _look.WakeFrom + SignatureArt.Step(t - Yawn, _look.WakeFps)) : SignatureArt.Step(t, 24) % (_look.SleepTo + 1);
        var foot = _o2 + new Vector2(RacerX - Sprite.Size.X / 2 + Mathf.Round(away), Feet - Sprite.Size.Y - Mathf.Round(wings));
        var face = foot + Mouth(frame);
        // The shadow on the road thins as the figure lifts off it.
        float shadow = Sprite.Bounds(frame).Size.X * 0.42f * (1 - wings / 40);
        pen.Oval(new Vector2(foot.X + Sprite.Bounds(frame).GetCenter().X, _o2.Y + Feet - 1), new Vector2(shadow, 2.5f), SignatureArt.Rgb(170, 136, 96));
        // Berries are painted before the figure, so a Munchlax's berries start out behind its
        // body.
        if (t >= Thud) Berries(pen, t, foot + Sprite.Bounds(frame).GetCenter());
        Sprite.Draw(c, frame, foot);
        if (!body) CloseEyes(pen, frame, foot, Colors.White);
        // A flash over the figure as it pops awake.
        if (t >= Pop && t < Pop + 0.06f)
            Sprite.Draw(c, frame, foot, new Color(1, 1, 1, Bright(0.6f)), true);
        // Asleep: the Zs and the swelling bubble. Just awake: the bubble
        // bursts into a ring of droplets.
        if (!body)
        {
            Zs(c, face + new Vector2(10, -12), t, 0.75f, 1.15f);
            // Over the last 0.15 s before Pop the bubble swells by up to 6 px more, faster near
            // the end, so it is at its largest when it bursts.
            var wake = Mathf.Clamp((t - 1.2f) / 0.15f, 0, 1);
            SleepBubble(pen, face + _look.Nose, 4 + 2f * (0.5f + 0.5f * Breath(t)) + 6 * wake * wake);
        }
        else if (t < Pop + 0.2f)
        {
            var around = (face + _look.Nose + new Vector2(10, -3)).Floor();
            Strike.Draw(c, Burst, around);
            float grow = (t - Pop) / 0.2f;
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.Pi * 2 / 6 + 0.3f;
                pen.Dot(around + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (6 + 12 * grow), Bubble, grow < 0.5f ? 2 : 1);
            }
        }
        // An exclamation mark over the head from the pop until the card
        // comes in, jumping a little as it appears.
        if (body && t < CardFrom)
            Exclaim(pen, foot + new Vector2(Sprite.Bounds(frame).GetCenter().X + 10, Sprite.Bounds(frame).Position.Y - 8 - (t < Pop + 0.08f ? 3 : 0)));
        // Three puffs of breath out of the mouth with the yawn, one after another.
        for (int i = 0; i < 3 && t >= Yawn; i++)
        {
            float life = t - Yawn - 0.12f - i * 0.16f;
            if (life < 0 || life >= 0.6f) continue;
            // The puff's frame advances every 0.12 s and holds on the last frame from 0.36 s. It
            // fades out over its 0.6 s life.
            Puff.Draw(c, Math.Min(3, (int)(life / 0.12f)), (face + new Vector2(6 + life * 30, -4 - life * 24)).Floor(), 48, false, 0, 96, new Color(1, 1, 1, 1 - SignatureArt.EaseIn(life / 0.6f)));
        }
        // The thud: dust puffs out on both sides of the feet, bigger for the
        // heavier one; leaves drift down from the tree, and stars circle the
        // head until the exit.
        if (t >= Thud)
        {
            float dust = (t - Thud) / 0.45f;
            if (dust < 1)
            {
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < 3; i++)
                        pen.Disc(new Vector2(foot.X + Sprite.Bounds(frame).GetCenter().X + side * (Sprite.Bounds(frame).Size.X * 0.4f + (8 + i * 7) * SignatureArt.EaseOut(dust)), _o2.Y + Feet - 3 - i * 2 - 4 * dust).Floor(), (4 + i) * (1 - dust * 0.5f) * (_look.Weight > 1 ? 1.4f : 1), Dust with { A = 1 - dust });
            }
            for (int i = 0; i < 8; i++)
            {
                // Leaves come loose one every 0.05 s after the thud and fall 50 px a second.
                float local = t - Thud - i * 0.05f;
                if (local < 0) continue;
                var point = new Vector2(_o2.X + 8 + SpeedFx.Hash(i, 71) * 90 + Mathf.Sin(local * 5 + i) * 6, _o2.Y + 24 + SpeedFx.Hash(i, 72) * 30 + local * 50).Floor();
                Grass.Draw(c, Leaf + (SignatureArt.Step(t, 12) + i) % Leaves, point);
            }
            if (t < ExitFrom)
                for (int i = 0; i < 3; i++)
                {
                    int phase = SignatureArt.Step(t, 12) + i * 2;
                    // Each star is hidden for 2 of every 6 steps, so the ring flickers.
                    if (phase % 6 >= 4) continue;
                    Status.Draw(c, Twinkle + (i + SignatureArt.Step(t, 12) / 2) % 2, (foot + new Vector2(Sprite.Bounds(frame).GetCenter().X + (i - 1) * Sprite.Bounds(frame).Size.X * 0.45f, Sprite.Bounds(frame).Position.Y + 2 + i % 2 * 8)).Floor());
                }
        }
        // A puff of dust as each roll lands.
        for (int i = 0; i < 2; i++)
        {
            float life = (t - Landing(i)) / 0.3f;
            if (life is < 0 or >= 1) continue;
            // Each landing's dust sits where the racer was at that landing, then drifts back and
            // up as it fades over 0.3 s.
            var at = new Vector2(_o2.X + RacerX + Away(Landing(i) - ExitFrom) - 10 - 10 * life, _o2.Y + Feet - 3 - 3 * life);
            pen.Disc(at.Floor(), 4 * (1 - life * 0.5f), Dust with { A = 1 - life });
        }
    }

    /// <summary>
    /// An exclamation mark - line, gap, point - with a dark outline, its
    /// coordinates floored.
    /// </summary>
    private static void Exclaim(PixelPen pen, Vector2 at)
    {
        var p = at.Floor();
        pen.Box(new Rect2(p.X - 1, p.Y - 1, 5, 10), SignatureArt.Rgb(16, 16, 20));
        pen.Box(new Rect2(p.X - 1, p.Y + 10, 5, 5), SignatureArt.Rgb(16, 16, 20));
        pen.Box(new Rect2(p.X, p.Y, 3, 8), Colors.White);
        pen.Box(new Rect2(p.X, p.Y + 11, 3, 3), Colors.White);
    }

    /// <summary>
    /// The berries the thud knocks loose: for a Snorlax they fall out of the
    /// tree, for a Munchlax they fly up off the figure. Each falls to the
    /// road and bounces.
    /// </summary>
    private void Berries(PixelPen pen, float t, Vector2 middle)
    {
        bool snorlax = Species == "snorlax";
        for (int i = 0; i < (snorlax ? 7 : 4); i++)
        {
            // A Snorlax's berries leave the tree 0.05 s after the thud and then 0.04 s apart. A
            // Munchlax's fly off 0.02 s apart.
            float local = t - Thud - (snorlax ? 0.05f + i * 0.04f : 0.02f * i);
            if (local < 0) continue;
            Vector2 start, drift;
            if (snorlax)
            {
                start = _o2 + new Vector2(12 + SpeedFx.Hash(i, 81) * 80, 20 + SpeedFx.Hash(i, 82) * 26);
                drift = new Vector2(SpeedFx.Hash(i, 83) * 20 - 6, 0);
            }
            else
            {
                start = middle + new Vector2((i - 1.5f) * 4, 4);
                drift = new Vector2(-20 - 30 * SpeedFx.Hash(i, 84), -70 - 30 * SpeedFx.Hash(i, 85));
            }
            // % binds tighter than +, so each berry's floor is 6 + (3i mod 14) px below the road
            // top; i = 5 gives 1. Sideways drift stops after 0.8 s while the fall keeps going.
            float floor = _o2.Y + RoadTop + 6 + i * 3 % 14, x = start.X + drift.X * Mathf.Min(local, 0.8f), yy = start.Y + drift.Y * local + 300 * local * local;
            if (yy > floor)
            {
                // Solves start.Y + drift.Y·t + 300t² = floor for t, so this is the moment the
                // berry first reaches its floor. The 1200 and 600 are 4·300 and 2·300.
                float apex = (-drift.Y + Mathf.Sqrt(Math.Max(0, drift.Y * drift.Y + 1200 * (floor - start.Y)))) / 600f;
                float after = local - apex;
                // A single small bounce. It leaves the floor at 50 px/s, tops out near 2 px at
                // after = 1/12 s, and is back at the floor by 1/6 s. Max(0, …) holds it on the
                // floor from then on.
                yy = floor - Math.Max(0, 50 * after - 300 * after * after);
            }
            Berry(pen, new Vector2(x, yy).Floor(), BerryColors[i % BerryColors.Length]);
        }
    }

    private static void Berry(PixelPen pen, Vector2 at, Color color)
    {
        pen.Box(new Rect2(at.X - 1, at.Y - 1, 3, 3), color);
        pen.Row((int)at.X - 2, (int)at.Y, 1, color);
        pen.Row((int)at.X + 2, (int)at.Y, 1, color);
        pen.Row((int)at.X, (int)at.Y + 2, 1, color);
        pen.Row((int)at.X - 1, (int)at.Y - 1, 1, Colors.White);
        pen.Row((int)at.X, (int)at.Y - 2, 1, SignatureArt.Rgb(60, 140, 50));
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card springs up into place at CardFrom, with a little
        // overshoot, and drops away again on the exit.
        float raw = Mathf.Clamp((t - CardFrom) / 0.32f, 0, 1);
        // Eases from 0 at raw 0 to 1 at raw 1 and rises past 1 on the way. At raw 0.8 it gives 1 −
        // 0.0232 + 0.076 ≈ 1.053, so the card sits about 14 px above its rest before settling
        // back.
        float progress = 1 + 2.9f * Mathf.Pow(raw - 1, 3) + 1.9f * Mathf.Pow(raw - 1, 2);
        return new Vector2(0, Snap(260 * (1 - progress) + 260 * SignatureArt.EaseIn((t - ExitFrom) / 0.22f)));
    }
}
