using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// One lane of a field obstacle, drawn on its ground band: the standing block that shakes and sheds
/// debris while racers push against it, the way it breaks, and the whirlpool on water.
public partial class ObstacleProp : Node2D
{
    public TrackRenderer Track;
    public FieldObstacle Obstacle;
    public int Lane;
    public double Time;

    public const float BreakSeconds = 0.6f;
    public const float GrowSeconds = 0.3f;  // the block comes up out of the shadow under it
    public const float ShakeSeconds = 0.35f;
    public const float WhirlX = 34f;         // where the whirlpool sits, along the course

    const float Reach = 24f;                 // one lane, across

    public const float WhirlRadius = 38f;

    PixelPen Pen => new(this, 2f, Vector2.Zero, true);

    /// Snaps to whole 2px pixels in pixel mode.
    static float Whole(float units) => PixelCanvas.On ? Mathf.Round(units / 2f) * 2f : units;

    public override void _Draw()
    {
        var o = Obstacle;
        var (up, how, pusher, age) = o.At(Time);
        // Each lane away from the pushing racer breaks a beat later, so the block goes lane by lane.
        if (!up && pusher >= 0 && Lane >= 0) age -= System.Math.Abs(Lane - pusher) * 0.03f;
        // A lane the break has not reached yet is drawn as still standing. Its age becomes
        // float.MaxValue so the grow-in and the shake both stay off. For example, two lanes from
        // the pusher the break starts 0.06 s later.
        if (!up && age < 0) { age = float.MaxValue; up = true; }

        if (o.Obstacle.Kind == ObstacleKind.Whirlpool)
        {
            DrawWhirlpool(up, age);
            return;
        }
        DrawStanding(up, how, age);
    }

    /// Each lane's ground line, one Reach apart, under the obstacle's column.
    private float Ground(float lane) => Track.Geometry.SurfaceY(Obstacle.X, true) + lane * Reach;

    private void DrawStanding(bool up, string how, float age)
    {
        if (TrackRenderer.SetPieces && Obstacle.Obstacle.Label.Contains("Snorlax", System.StringComparison.OrdinalIgnoreCase))
        {
            DrawSnorlax(up, age);
            return;
        }
        // If the theme has no tiles for this kind, nothing is drawn for the block.
        if (!Track.Theme.Obstacles.TryGetValue(Obstacle.Obstacle.Kind, out var tiles)) return;
        var tex = tiles.Lone();

        // t is the block's side in units. Every offset and piece size below is scaled from it.
        var t = 48f;
        // The block's foot stands a few pixels below the drawn ground.
        var box = new Rect2(Obstacle.Extent(Lane).Left, Ground(Lane) + 6f - t, t, t);

        bool pop = PixelCanvas.On;
        if (!up)
        {
            // Once the break has played out, the lane draws nothing.
            if (age >= BreakSeconds) return;
            age = PixelCanvas.Step(age);
            float k = 1f - age / BreakSeconds;
            var dust = Track.Theme.Looks[Obstacle.Segment].Dust;
            for (int i = 0; i < 5; i++)
            {
                var d = Mathf.Min(1f, age / 0.4f);
                var at = new Vector2(box.GetCenter().X + (i - 2) * 10 * (1f + d), box.End.Y - 6 - d * 6 * (i % 2));
                if (pop)
                {
                    // In pixel mode each puff is a dark disc under a lighter one.
                    var r = Whole(5 + 9 * d);
                    var pen = Pen;
                    pen.Disc(at + new Vector2(0, 2f), r, new Color(dust.Darkened(0.25f), 1.2f * (1f - d)));
                    pen = Pen;
                    pen.Disc(at, r - 2, new Color(dust.Lightened(0.15f), 1.2f * (1f - d)));
                }
                else
                    DrawCircle(at, 5 + 9 * d, new Color(dust, 0.7f * (1f - d)));
            }
            // A punch bursts as a star at the block's middle (10 spikes).
            if ((how is "smash" or "strength" or "rock-smash") && age < 0.2f)
            {
                if (pop)
                {
                    // In pixel mode the star is full size for the first 0.12 s, then drawn at
                    // BreakSeconds scale, stepping instead of fading.
                    float phase = age < 0.12f ? 1f : BreakSeconds;
                    var star = Pen;
                    star.Star(box.GetCenter(), t * 0.75f * phase, t * ShakeSeconds * phase,
                        10, GrowSeconds, Colors.White, new Color(0.2f, 0.2f, 0.2f, 1f));
                }
                else
                    RacerNode.DrawStar(this, box.GetCenter(), t * 0.75f, t * ShakeSeconds, 10, GrowSeconds,
                        new Color(Colors.White, 1f - age / 0.2f), new Color(0.2f, 0.2f, 0.2f, 1f - age / 0.2f));
            }

            // In the fire tint the alpha k runs from 1 down to 0 across BreakSeconds.
            var tint = how == "fire" ? new Color(0.55f, GrowSeconds, 0.2f, k) : new Color(1, 1, 1, k);
            // Colour values above 1 overbrighten the pieces, giving a white flash.
            if (age < 0.08f) tint = new Color(2.5f, 2.5f, 2.5f, 1f); // the hit frame
            // The block's four quarters fly apart and fall.
            for (int s = 0; s < 4; s++)
            {
                int sx = s % 2, sy = s / 2;
                var spot = new Vector2((sx == 0 ? -1 : 1) * (50 + 40 * sy), -150 + 70 * sy);
                var at = box.Position + new Vector2(sx, sy) * t / 2 + spot * age
                    + new Vector2(0, 700f * age * age);
                if (pop)
                    at = new Vector2(Whole(at.X), Whole(at.Y));
                DrawTextureRectRegion(tex, new Rect2(at, new Vector2(t / 2, t / 2)),
                    new Rect2(sx * 24 / 2.0f, sy * 24 / 2.0f, 12, 12), tint);
            }

            // A cut slashes across the block, corner to corner.
            if (how == "cut" && age < 0.2f)
            {
                // In pixel mode the slash starts one twelfth of a second ahead and is complete at
                // about 0.037 s. In smooth mode it takes 0.06 s.
                var phase = Mathf.Min(1f, (pop ? age + 1f / 12f : age) / (pop ? 0.12f : 0.06f));
                var a = 1 - age / 0.2f;
                var from = box.Position + new Vector2(t + 6, -6);
                var to = from.Lerp(box.Position + new Vector2(-6, t + 6), phase);
                if (pop)
                {
                    var slash = Pen;
                    slash.Line(from, to, new Color(0.15f, 0.15f, 0.2f, a > 0.5f ? 1 : 0.5f), 4);
                    slash = Pen;
                    slash.Line(from, to, new Color(Colors.White, a > 0.5f ? 1 : 0.5f), 2);
                }
                else
                {
                    DrawLine(from, to, new Color(0.15f, 0.15f, 0.2f, a), 7);
                    DrawLine(from, to, new Color(Colors.White, a), 3);
                }
            }
            if (how == "fire")
            {
                if (pop && PmdFx.Frames("Ember") > 1)
                    // In pixel mode the block burns off as ember frames; otherwise as drawn flames.
                    for (int i = 0; i < 2; i++)
                        PmdFx.Draw(this, "Ember", 1 + ((int)(age * 12 + i * 3) % (PmdFx.Frames("Ember") - 1)),
                            new Vector2(box.Position.X + 14 + i * 20, box.End.Y - 22 - Whole(age * 30)),
                            new Color(1, 1, 1, (k > 0.5f ? 1f : 0.5f)));
                else
                for (int i = 0; i < 3; i++)
                    RacerNode.DrawFlame(this, new Vector2(box.Position.X + 10 + i * 14, box.End.Y - 10 - age * 30),
                        9 * k, new Color(RacerNode.TypeColor("fire"), k), new Color(RacerNode.TypeColor("electric"), k));
            }
        }
        else
        {
            // How hard racers in this lane are pushing into the block, and since when.
            float push = 0f, since = float.MaxValue;
            foreach (var (from, until, racer) in Obstacle.Stuck)
            {
                if (Time < from || Time >= until || Mathf.RoundToInt(racer.Lane) != Lane) continue;
                // p is the racer's place across a window that starts one Reach before the block's
                // left edge and spans t + 48 (96 units). Outside 0..1 the racer adds no push. The
                // sine makes the push strongest at the middle of the window, e.g. p = 0.5 gives
                // push 1.
                float p = (racer.Position.X - box.Position.X + Reach) / (t + 48f);
                if (p <= 0f || p >= 1f) continue;
                push = Mathf.Max(push, Mathf.Sin(Mathf.Pi * p));
                // since keeps the earliest contact among the racers pushing now, so the shake and
                // debris timing follow the first pusher.
                since = Mathf.Min(since, (float)(Time - from));
            }
            // The shake is a 70 rad/s sine, 3 units wide, that decays linearly to zero at
            // ShakeSeconds.
            if (since < ShakeSeconds)
                box.Position += new Vector2(Whole(3f * Mathf.Sin(PixelCanvas.Step(since) * 70f) * (1f - since / ShakeSeconds)), 0f);
            if (age < GrowSeconds)
            {
                // The block pops up, overshoots a little and settles.
                float q = PixelCanvas.Step(age) / GrowSeconds;
                // This is the overshoot curve. q = 0.5 gives 0.625, q = 0.9 gives 1.12 (capped
                // from 1.125), and q = 1 gives 1.12 - 0.12 = 1.0. The block therefore ends exactly
                // at full size when GrowSeconds ends.
                float scale = Mathf.Min(1.12f, q * 1.25f) - Mathf.Max(0f, q - 0.9f) * 1.2f;
                float size = Whole(t * scale);
                // The block is resized about its foot, so it grows upward from the ground rather
                // than from its corner.
                box = new Rect2(box.GetCenter().X - size / 2f, box.End.Y - size, size, size);
            }
            // The shadow under the block.
            DrawSetTransform(new Vector2(box.GetCenter().X, box.End.Y - 5f), 0f, new Vector2(1f, 0.38f));
            DrawCircle(Vector2.Zero, box.Size.X * 0.45f, new Color(0, 0, 0, 0.3f));
            // The block leans about its foot while pushed; grass bends further than the rest.
            var foot = new Vector2(box.GetCenter().X, box.End.Y - 4f);
            DrawSetTransform(foot, push * (Obstacle.Obstacle.Kind == ObstacleKind.Tree ? 0.45f : 0.12f), Vector2.One);
            // The rect is placed relative to the foot because the transform origin is the foot, so
            // the lean rotates about that point.
            var drawn = new Rect2(box.Position - foot, box.Size);
            Vector2 At(float x, float y) => drawn.Position + new Vector2(x, y) * box.Size.X / t;
            DrawTextureRect(tex, drawn, false);
            if (Obstacle.Obstacle.Kind == ObstacleKind.Rock)
            {
                // The crack across the rock.
                var crack = new Color(0.1f, 0.06f, 0.08f, 1f);
                if (PixelCanvas.On)
                {
                    var pen = new PixelPen(this, 2f, drawn.Position, true);
                    var line = new[] { At(24, 6), At(18, 16), At(26, 24), At(20, 34), At(26, 42) };
                    for (int i = 1; i < line.Length; i++) pen.Line(line[i - 1], line[i], crack, 1);
                    pen.Line(At(26, 24), At(36, 28), crack, 1);
                }
                else
                {
                    DrawPolyline(new[] { At(24, 6), At(18, 16), At(26, 24), At(20, 34), At(26, 42) }, crack, 2f);
                    DrawLine(At(26, 24), At(36, 28), crack, 2f);
                }
            }
            // The transform is reset before the debris so the bits do not lean with the block.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            if (push > 0f) DrawDebris(box, push, since);
        }
    }

    /// The sleeping Snorlax set piece blocking the course: a breathing two-frame sprite over a dark
    /// oval shadow, with 'Z's drifting up and out to the right while it sleeps, fading as it leaves.
    private void DrawSnorlax(bool up, float age)
    {
        var o = Obstacle;
        // Integer division picks the middle lane, e.g. lanes 1 to 4 give lane 2. Every other lane
        // returns and draws nothing.
        if (Lane != (o.FirstLane + o.LastLane) / 2) return;             // painted once, by the middle lane
        var sheet = GameContent.Texture("pokemon/sprites/0143/Sleep-Anim.png");
        if (sheet == null) return;

        // After the break, the set piece fades out over BreakSeconds. The Zs stop at once.
        float k = up ? 1f : Mathf.Max(0f, 1f - age / BreakSeconds);
        if (k <= 0f) return;
        // The breath cycle is 1.1 s long: frame 0 for the first 0.5 s, then frame 1.
        int phase = Mathf.PosMod(Time, 1.1) < 0.5 ? 0 : 1;             // the repeating breath
        float h = (o.LastLane - o.FirstLane) * Reach;
        var ground = new Vector2(o.X + 48f, Ground(Lane) + 10f);

        DrawSetTransform(ground + new Vector2(0f, -6f), 0f, new Vector2(1f, 0.35f));
        // GrowSeconds (0.3) doubles as the shadow's opacity, scaled by k as it fades.
        DrawCircle(Vector2.Zero, 81f, new Color(0, 0, 0, GrowSeconds * k)); // the 30%-opacity oval
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        float s = Mathf.Max(108f, h * 0.9f);
        // The sheet frames are 40 by 24, so the width keeps that ratio. At the minimum height of
        // 108 the width is 180.
        float w = s / 24f * 40f;
        DrawTextureRectRegion(sheet, new Rect2(ground.X - w / 2, ground.Y - s, w, s),
            new Rect2(phase * 40, 0, 40, 24), new Color(1, 1, 1, k), false, true);

        if (!up) return;
        var font = ThemeDB.FallbackFont;
        for (int i = 0; i < 3; i++)
        {
            // The three Zs are a third of a cycle apart. One rise takes 2.5 s (1 / 0.4).
            var t = Mathf.PosMod(PixelCanvas.Step((float)Time) * 0.4f + i / 3f, 1f);
            if (PixelCanvas.On)
            {
                var spot = new Vector2(ground.X + w * 0.2f + t * 40, ground.Y - s - t * 70);
                if (PmdFx.Draw(this, "Sleep_Z", t > 0.5f ? 1 : 0, new Vector2(Whole(spot.X), Whole(spot.Y)),
                        new Color(1, 1, 1, Mathf.Sin(Mathf.Pi * t) > 0.4f ? 1 : 0.5f)))
                    continue;                                           // without the effect sheet the drawn 'Z' holds
            }
            DrawString(font, new Vector2(ground.X + w * 0.2f + t * 40, ground.Y - s - t * 70), "Z",
                HorizontalAlignment.Left, -1, (int)(18 + 14 * t), new Color(1, 1, 1, Mathf.Sin(Mathf.Pi * t)));
        }
    }

    /// Bits flung up and out of the block while it is pushed: leaves off a grass block, squares in
    /// the segment's dust colour off any other, each with a darker outline, faded by the push.
    private void DrawDebris(Rect2 box, float push, float since)
    {
        bool grass = Obstacle.Obstacle.Kind == ObstacleKind.Tree;
        var tone = grass ? RacerNode.TypeColor("grass").Lightened(0.35f) : Track.Theme.Looks[Obstacle.Segment].Dust;
        var core = (grass ? RacerNode.TypeColor("grass") : tone).Darkened(0.7f);
        for (int i = 0; i < 6; i++)
        {
            // Each bit loops every 0.4 s, with the six bits spread a sixth of a loop apart. The
            // fade starts halfway through each loop.
            var t = Mathf.PosMod(PixelCanvas.Step(since) * 2.5f + i / 6f, 1f);
            var fade = push * Mathf.Min(1f, (1f - t) * 2f);
            // Bits rise with an initial upward speed of 80 to 100 and fall back under the 90·t²
            // term.
            var at = new Vector2(box.Position.X + box.Size.X * (.4f + .1f * i), box.Position.Y + box.Size.Y * (grass ? .2f : .5f))
                + new Vector2(20 + 10 * (i % 3), -80 - 20 * (i % 2)) * t + new Vector2(0, 90 * t * t);
            if (PixelCanvas.On)
            {
                // In pixel mode each bit is a box over a larger outline box; a leaf flips between
                // wide and tall as it turns.
                var pen = Pen;
                // The flip uses the same angle as the smooth-mode leaf rotation, so both styles
                // turn at the same rate.
                bool flip = Mathf.Sin(since * 9f + i * 1.3f) > 0;
                var size = grass ? new Vector2(flip ? 6 : 4, flip ? 4 : 6)
                    : new Vector2(4 + 2 * (i % 2), 4 + 2 * (i % 2));
                at = new Vector2(Whole(at.X), Whole(at.Y));
                // The outline box is 2 units larger on every side. Its alpha is raised by 1.5 and
                // capped at 1.
                pen.Box(new Rect2(at - Vector2.One * 2, size + Vector2.One * 4), new Color(core, Mathf.Min(1f, fade * 1.5f)));
                pen.Box(new Rect2(at, size), new Color(tone, Mathf.Min(1f, fade * 1.5f)));
            }
            else if (grass)
            {
                // A turning leaf: a filled diamond with an outline.
                var d = Vector2.Up.Rotated(since * 9f + i * 1.3f) * 7;
                var n = d.Orthogonal() * .45f;
                var leaf = new[] { at + d, at + n, at - d, at - n, at + d };
                DrawColoredPolygon(leaf[..4], new Color(tone, fade));
                DrawPolyline(leaf, new Color(core, fade), 2);
            }
            else
            {
                var s = 3 + i % 2;
                DrawRect(new Rect2(at - new Vector2(s + 1, s + 1), new Vector2(2 * s + 2, 2 * s + 2)), new Color(core, fade));
                DrawRect(new Rect2(at - new Vector2(s, s), new Vector2(2 * s, 2 * s)), new Color(tone, fade));
            }
        }
    }

    /// The whirlpool: a dark core with three spirals turning around it, one pool per pair of lanes.
    /// It opens out of nothing and, when it goes, swells, spins faster and fades away.
    private void DrawWhirlpool(bool up, float age)
    {
        // Without a secondary tone for the segment, a fixed blue is used.
        var tone = Track.Theme.Looks[Obstacle.Segment].Secondary?.SecondaryTone ?? new Color("3a7bd5");
        var dark = tone.Darkened(0.5f);
        bool pop = PixelCanvas.On;
        if (pop) age = PixelCanvas.Step(age);
        float grow = 1f, fade = 1f;
        float rotation = PixelCanvas.Step((float)Time) * 5f;
        // While it opens, the pool grows and fades in together from zero over GrowSeconds.
        if (up && age < GrowSeconds) { grow = age / GrowSeconds; fade = age / GrowSeconds; }
        if (!up)
        {
            if (age >= BreakSeconds) return;
            fade = 1f - age / BreakSeconds;
            // At the end of the drain (0.6 s) the pool is 1.6 times its size, and the extra spin
            // has reached 7.2 radians.
            grow = 1f + age;                                 // the core swells as it empties
            rotation += age * age * 20;                      // and the spiral quickens while it drains
        }

        // Lanes are taken in pairs, so a pool covers two lanes.
        for (int lane = Obstacle.FirstLane; lane <= Obstacle.LastLane; lane += 2)
        {
            // The pool sits midway between the pair. When the last pair has only one lane, it is
            // clamped to that lane.
            var mid = new Vector2(Obstacle.X + WhirlX, Ground(System.Math.Min(lane + 0.5f, Obstacle.LastLane)));
            float rx = WhirlRadius * grow, ry = 20 * grow;       // narrowed for the view tilt
            if (pop)
            {
                // In pixel mode the fade steps through three opacity levels.
                var pen = Pen;
                // For example, fade 0.5 gives 0.5 opacity, and anything at or below 0.33 gives
                // 0.25.
                float step = fade > 0.66f ? 1 : fade > 0.33f ? 0.5f : 0.25f;
                if (!up) pen.Ring(mid, new Vector2(rx * 1.3f, ry * 1.3f), new Color(Colors.White, step), 2, 0);
                pen.Oval(mid, new Vector2(rx * 0.85f, ry * 0.85f), new Color(dark, 0.5f * step));
                pen.Oval(mid, new Vector2(rx * 0.4f, ry * 0.4f), new Color(dark, step));
                for (int i = 0; i < 3; i++)
                {
                    var pts = new Vector2[10];
                    for (int s = 0; s < pts.Length; s++)
                    {
                        // The pixel spiral uses 10 points instead of 16 but the same arc and
                        // shrink as the smooth one.
                        float arc = s / (float)(pts.Length - 1) * Mathf.Pi * 1.5f;
                        float sh = 1 - arc / (Mathf.Pi * 1.8f);
                        float a = rotation + i * Mathf.Tau / 3 + arc;
                        pts[s] = mid + new Vector2(Mathf.Cos(a) * rx * sh, Mathf.Sin(a) * ry * sh);
                    }
                    for (int s = 1; s < pts.Length; s++) pen.Line(pts[s - 1], pts[s], new Color(dark, step), 3);
                    for (int s = 1; s < pts.Length; s++) pen.Line(pts[s - 1], pts[s], new Color(Colors.White, step), 1);
                }
                // The smooth drawing below is skipped in pixel mode.
                continue;
            }
            // While it drains a white ring spreads around it, fading with the core.
            if (!up) RacerNode.DrawEllipse(this, mid, rx * 1.3f, ry * 1.3f, new Color(Colors.White, fade), 3);
            // Scaling y by ry / rx (20 / 38 at full size) flattens the circles into ovals matching
            // the spirals.
            DrawSetTransform(mid, 0, new Vector2(1, ry / rx));
            DrawCircle(Vector2.Zero, rx * 0.85f, new Color(dark, 0.35f * fade));     // the 35% opacity outer ring
            DrawCircle(Vector2.Zero, rx * 0.4f, new Color(dark, 0.6f * fade));       // the 60% opacity core
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            // Each spiral is a 16-point polyline turning with the clock, its radius shrinking
            // toward the tip (1 - arc/(1.8 pi)).
            for (int i = 0; i < 3; i++)
            {
                var pts = new Vector2[16];
                for (int s = 0; s < pts.Length; s++)
                {
                    float arc = s / (float)(pts.Length - 1) * Mathf.Pi * 1.5f;   // 1.5 half-turns
                    float sh = 1 - arc / (Mathf.Pi * 1.8f);                      // the shrinking radius
                    float a = rotation + i * Mathf.Tau / 3 + arc;                // spiral idx * 2pi/3
                    pts[s] = mid + new Vector2(Mathf.Cos(a) * rx * sh, Mathf.Sin(a) * ry * sh);
                }
                DrawPolyline(pts, new Color(dark, fade), 6);                    // the dark stroke under the white
                DrawPolyline(pts, new Color(Colors.White, 0.85f * fade), 2.5f);
            }
        }
    }
}
