using Godot;
using TorsaTec.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    // ==================================================================
    //  Signature cast: one animation per signature skill (with its art),
    //  with per-body variations, drawn over the racer in track-flat space.
    // ==================================================================

    /// Level-2 move: a blink flash on the rival (or intimidate on self).
    void DrawBlink(CanvasItem canvas, bool front, SignatureCast cast,
        float a, float h, float body)
    {
        // Both endpoints must be set; this cast only draws in the front pass.
        if (cast.From is not Vector2 from || cast.To is not Vector2 to || !front) return;
        var (center, s, away) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        var src = from - Position + center;
        var dst = to - Position + center;
        if (cast.Look.MotifName == "vine")
        {
            // Vine Whip: a tendril lashes out and around the rival: a thick
            // inked tendril with a leaf at its end
            var reach = dst - away * s * FlareSeconds;
            var tip = center - away * s * 0.6f;
            // Before the hit a runs from -0.25 to 0 and the tendril eases out to full reach; after
            // it, the reach shrinks back over the trail time.
            float sp = a < 0 ? SignatureArt.EaseOut(1 + a / 0.25f)
                                : 1f - a / TrailSeconds;
            if (sp > 0.02f)
            {
                var head2 = a < 0 ? tip.Lerp(reach, sp) : reach.Lerp(tip, 1f - sp);
                var pts = new Vector2[8];
                var lp = (head2 - tip).Orthogonal().Normalized();
                for (int i = 0; i < pts.Length; i++)
                {
                    float u = i / (float)(pts.Length - 1);
                    pts[i] = tip.Lerp(head2, u)
                        + lp * Mathf.Sin(u * Mathf.Tau + a * 20) * h * 0.18f * (1f - u * 0.5f);
                }
                DrawInked(canvas, pts, Mathf.Max(4f, h * 0.22f), motif.Fill ?? col, 1f, 2f);
                canvas.DrawPolyline(pts, new Color(motif.Light, 0.9f), 1.5f, false);
                SignatureMotifs.Draw(canvas, motif, head2, h * 0.5f,
                    (head2 - tip).Angle(), 1, col, 1f, false);
            }
            for (int i = 0; i < 5 && a >= 0; i++)       // wisps along the path
            {
                float w = a / TrailSeconds;
                var o = src.Lerp(dst, (i + 0.5f) / 5f)
                    + Vector2.Up * (w * h * (0.6f + 0.3f * (i % 2)))
                    + Vector2.Down * ((i % 3 - 1) * 5f);
                SignatureMotifs.Draw(canvas, motif, o, h * 0.32f, w * 4 + i, i, col,
                    1f - w, false);
            }
            return;
        }
        var spark = SignatureMotifs.For("sparkle");
        if (a < 0)
        {
            // u goes 0 to 1 over the 0.25s wind-up; e.g. a = -0.125 gives u = 0.5 and ring offsets
            // of 1.55s and 2.15s.
            float u = 1 + a / 0.25f;                     // wind-up at self
            for (int i = 0; i < 2; i++)
            {
                float o2 = s * (2.4f - 1.7f * u + 0.6f * i);
                SignatureMotifs.Draw(canvas, motif, center, o2 / 0.8f, 0, i, col,
                    Mathf.Min(1f, u * 2), true);
            }
            return;
        }
        float t = a / TrailSeconds;
        for (int i = 0; i < 6; i++)
        {
            var dir = Vector2.Right.Rotated(i * Mathf.Tau / 6 + 0.4f);
            var p = src + dir * s * (0.3f + 1.4f * t) * new Vector2(1f, 0.7f);
            SignatureMotifs.Draw(canvas, spark, p, h * 0.4f * (1 - 0.6f * t), 0,
                i, col, 1f - t * t, false);
        }
        SignatureMotifs.Draw(canvas, motif, center, s * (0.5f + 1.8f * t) / 0.8f,
            0, 0, col, 1f - t, true);
        for (int i = 0; i < 4; i++)             // spirals around him
        {
            var o = center + new Vector2((i % 2 == 0 ? -1 : 1) * s * (0.8f + 0.2f * i),
                (i < 2 ? -1f : 0.6f) * body * 0.4f);
            float phase = Mathf.Sin(Mathf.Pi * Mathf.Clamp(t * 2 - i * 0.15f, 0, 1));
            SignatureMotifs.Draw(canvas, spark, o, h * 0.45f * phase, 0, i, col, 1f,
                false);
        }
    }

    /// Real hops; Dig goes through ground at the racer's own position.
    void DrawJump(CanvasItem canvas, bool front, SignatureCast cast,
        float a, float h, float body)
    {
        if (cast.From is not Vector2 from || cast.To is not Vector2 to) return;
        var (center, _, _) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        var src = from - Position;
        var dst = to - Position;
        if (cast.Look.MotifName == "dig")
        {
            var (soil, mound, shade, _) = Soil(_ground);
            // The mounds sit on the ground in front of the racer, so the back pass has nothing to
            // add.
            if (!front) return;                              // ground is in front
            // earth burst around the hole as he goes down
            float b = a < 0 ? (a + 0.45f) / 0.6f : a / 0.6f;
            if (b is >= 0f and < 1f) DrawDigBurst(canvas, b, _ground);
            if (a < 0) return;                               // still above ground
            float u = a / 0.95f;                            // hole sealing behind
            const float moundEvery = 26f;
            // One mound per 26px of travel, kept between 2 and 6; e.g. 100px gives 3.
            int n = Mathf.Clamp((int)((dst - src).Length() / moundEvery), 2, 6);
            for (int i = 0; i < n; i++)
            {
                float t = (i + 0.5f) / n;
                // Mounds nearer the start (small t) stay up a little longer, so the hole seals
                // from the far end back.
                float alive = Mathf.Clamp(1 - u * 1.2f + (1 - t) * 0.2f, 0, 1);
                if (alive <= 0.05f) continue;
                var p = src.Lerp(dst, t) + new Vector2(0, _footY);
                float size = Mathf.Min(Mathf.Clamp(body * 0.35f, 10f, 18f), (dst - src).Length() / n * 0.38f);
                float h2 = size * 0.85f * alive;
                canvas.DrawColoredPolygon(Dome(p + Vector2.Down, size + 2, h2 + 2), shade);
                canvas.DrawColoredPolygon(Dome(p, size, h2), mound);
                canvas.DrawCircle(p + new Vector2(-size * 0.3f, -h2 * 0.55f), size * 0.25f,
                    new Color(soil, alive));                // lit cap
            }
            return;
        }
        // The hop effects only last the first 0.5s after the hit.
        if (a < 0 || a >= 0.5f) return;         // (ground shows in the back pass)
        float f = a / 0.5f;
        if (!front)                        // ghost trail beneath him
        {
            // Draws the far ghost first so the nearer, fainter one lands on top.
            for (int i = 2; i >= 1; i--)
            {
                DrawGhost(canvas, src.Lerp(dst, i / 3f),
                    new Color(motif.Light, (1 - f) * (i == 1 ? 0.35f : 0.55f)));
            }
            return;
        }
        var dir = (dst - src).Normalized();
        for (int i = 0; i < 4; i++)        // paw waves spreading after him
        {
            float t = (i + 1) / 5f;
            float p = Mathf.Clamp((f - i * 0.08f) / 0.7f, 0, 1);
            if (p <= 0 || p >= 1) continue;
            var o = (src + center).Lerp(dst + center, t)
                + dir.Orthogonal() * Mathf.Sin(t * Mathf.Pi) * h * 0.6f;
            SignatureMotifs.Draw(canvas, motif, o, h * (0.7f + 0.4f * p),
                dir.Angle(), i, col, 1f - p * p, true);
        }
    }

    /// Level-3 move: clone silhouettes around him with one during the cast.
    void DrawCopy(CanvasItem canvas, bool front, SignatureCast cast, float a,
        float h, float body)
    {
        if (!front) return;
        // The second age replays the burst at the cast's end: Until minus 0.16s maps to age zero,
        // so the clones reappear 0.16s before the cast closes and fade 0.24s after it; each age
        // only draws inside its 0.4s window.
        foreach (float age in new[] { a, (float)(_t - cast.Until) + 0.16f })
        {
            float u = age / 0.4f;
            // Ages outside 0 to 0.4s (before start or after the burst) draw nothing.
            if (u is < 0 or >= 1) continue;
            var (center, s, _) = CastFrame(Mathf.Max(h, 14), body);
            var copy = SignatureMotifs.For("copy");
            var clones = new (SignatureMotifs.Motif motif, Vector2 at, float size, float rotation)[7];
            for (int i = 0; i < clones.Length; i++)
            {
                float ang = i * Mathf.Tau / clones.Length + 0.3f;
                var at = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.8f)
                    * s * (0.35f + 0.8f * SignatureArt.EaseOut(u * 1.5f));
                clones[i] = (copy, at, h * (0.75f - 0.35f * u) * Mathf.Min(1, u * 6 + 0.3f), ang);
            }
            SignatureMotifs.DrawCloud(canvas, clones,
                TypeColor(cast.Skill.Type), Mathf.Min(1f, (1 - u) * DuelSeconds));
            var spark = SignatureMotifs.For("sparkle");
            for (int i = 0; i < 3; i++)
            {
                SignatureMotifs.Draw(canvas, spark, center
                    + new Vector2((i - 1) * s * 1.1f, (i % 2 == 0 ? -0.5f : 0.4f) * body),
                    h * 0.45f * Mathf.Sin(Mathf.Pi * u), 0, i, Colors.White, 1f, false);
            }
        }
    }

    /// Levels 5/6 duel hold: the focus charge goes down through the rival.
    void DrawHold(CanvasItem canvas, bool front, SignatureCast cast, float a,
        float h, float body)
    {
        if (!front) return;
        var (_, s, sAway) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        float dur = cast.Skill.Seconds + 0.3f;
        // show ramps in over 0.08s from 0.2 and out over the last 0.3s of the skill's seconds plus
        // 0.3.
        float show = Mathf.Min(1, (dur - a) / 0.3f) * Mathf.Min(1, a / 0.08f + 0.2f);
        var target = new Vector2(sAway.X * (s + h * 0.7f), _footY);
        if (cast.Rival is { } rival)
        {
            var head = rival.Position - Position
                + new Vector2(0, rival._footY)
                + sAway * -rival._sprites.HalfWidth * 2 * 0.7f;
            target = target.Lerp(head, 0.5f);   // through chest-back, not the head
            // The target is kept within three widths of the racer so a far rival cannot pull the
            // charge off screen.
            if (Mathf.Abs(target.X) > s * 3) target.X = Mathf.Sign(target.X) * s * 3;
        }
        float reach = Mathf.Max(body, h * 2) * 0.55f;
        var warp = target + Vector2.Up * reach;              // over the sprite
        // A miss shows the charge for 0.25s and then lets the pieces drop and fade over 0.4s.
        if (!cast.Landed && a > 0.25f)
        {
            // blocked: the pieces fall to the ground and fade
            float fade = (a - 0.25f) / 0.4f;
            if (fade >= 1) return;
            for (int i = 0; i < 5; i++)
            {
                var o = warp + new Vector2((i - 2) * reach * 0.15f,
                    (i % 3 - 1) * reach * 0.4f) + Vector2.Down * (fade * fade * reach);
                SignatureMotifs.Draw(canvas, motif, o, reach * 0.25f, 0, i, col,
                    1f - fade, false);
            }
            return;
        }
        SignatureMotifs.Draw(canvas, motif, warp, reach, 0, 0, col, show, true);
        float ring = (a - 0.1f) / 0.4f;
        if (ring > 0 && ring < 1)
        {
            canvas.DrawArc(warp, reach * (0.1f + 0.5f * ring),
                0, Mathf.Tau, 16, new Color(Colors.White, 1f - ring), 2);
            canvas.DrawArc(warp, reach * (0.05f + 0.25f * ring),
                0, Mathf.Tau, 12, new Color(motif.Light, 1f - ring), 1.5f);
        }
    }

    /// Grab moves: coins tossed up from beside the track, a tongue that
    /// reels an item in, or a fist swinging at the rival with a splash.
    void DrawGrab(CanvasItem canvas, bool front, SignatureCast cast, float a,
        float h, float body)
    {
        if (!front) return;
        var (center, s, sAway) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        // Grab time is counted from the grab moment when one is set (non-negative), otherwise from
        // the cast start, so a grab at At+0.2s makes g lag a by 0.2s.
        float g = a - (float)((cast.Grab >= 0 ? cast.Grab : cast.At) - cast.At);
        // Nothing draws before the grab or after 0.9s of it.
        if (g is < 0 or >= 0.9f) return;
        // Each grab lane moves the toss-up point 24px further down.
        var outside = new Vector2(-sAway.X * (s * 1.2f + h * 1.6f), _footY - 4 + cast.GrabLanes * 24);
        // the throw goes at his own side of the body so he has light to work with
        var target = new Vector2(-sAway.X * s * 0.75f, _headY + body * 0.38f);
        var spark = SignatureMotifs.For("sparkle");

        switch (cast.Look.MotifName)
        {
        case "coin":
        {
            if (g < 0.3f) SignatureMotifs.Draw(canvas, spark,
                outside + Vector2.Up * 6, h * (0.5f + 0.5f * Mathf.Sin(g / 0.3f * Mathf.Pi)),
                g * 2, 0, Colors.White, 1, false);
            for (int i = 0; i < 3; i++)
            {
                // The three coins leave 0.08s apart and each flies 0.65s.
                float flight = (g - 0.08f - i * 0.08f) / 0.65f;
                if (flight is < 0 or >= 1) continue;
                var coinAt = outside + new Vector2((i - 1) * s * 0.7f * flight,
                    -Mathf.Sin(flight * Mathf.Pi) * (body + h) - flight * body * 0.3f);
                SignatureMotifs.Draw(canvas, motif, coinAt, h * 0.5f,
                    g * 14 + i, i, col, Mathf.Min(1f, (1 - flight) * 4f), true);
            }
            return;
        }
        case "tongue":
        {
            // the tongue shoots out, holds, then reels back in with the item
            float wrap = g < 0.15f ? g / 0.15f
                : g < 0.35f ? 1f
                : Mathf.Max(0f, 1f - (g - 0.35f) / 0.35f);
            if (wrap <= 0) return;
            var tip = target.Lerp(outside, wrap);
            var last = new Vector2[6];
            for (int i = 0; i < last.Length; i++)
            {
                float r = (float)i / (last.Length - 1);
                last[i] = target.Lerp(tip, r) + Vector2.Up * Mathf.Sin(r * Mathf.Pi)
                    * h * 0.5f * wrap;
            }
            DrawInked(canvas, last, Mathf.Max(7f, h * 0.42f), motif.Fill ?? col, 1f, 3f);
            // The highlight skips the first and last points so it stays inside the inked ends.
            canvas.DrawPolyline(last[1..^1], new Color(motif.Light, 0.8f), 1.5f, false);
            SignatureMotifs.Draw(canvas, motif, tip, h * 0.8f, 0, 0, col, 1, true);
            if (g >= 0.15f && cast.Item is { } it
                && ItemIcon(it) is { } icon)    // the item, at the tongue's tip
            {
                canvas.DrawTextureRect(icon, new Rect2((tip - new Vector2(
                    icon.GetHeight() / 2f, icon.GetHeight() / 2f)).Round(),
                    new Vector2(icon.GetHeight(), icon.GetHeight())), false);
            }
            return;
        }
        default:
        {
            float t = g / 0.6f;
            // After 0.6s the swing is over; breaking lets the splash below draw.
            if (t >= 1) break;
            // a fist swings in from behind his head to the rival and back
            var fistStart = new Vector2(-sAway.X * (s + h * 0.6f), _headY - h * 1.2f);
            var fistAt = t < 0.5f ? target.Lerp(fistStart, SignatureArt.EaseOut(t / 0.5f))
                : fistStart.Lerp(target, (t - 0.5f) / 0.5f * ((t - 0.5f) / 0.5f));
            SignatureMotifs.Draw(canvas, motif, fistAt,
                h * 1 * (t < 0.5f ? Mathf.Min(1f, 0.4f + t * 4) : 1f - 0.5f * (t - 0.5f) / 0.5f),
                t * 6, 0, col, 1, true);
            break;
        }
        }
        // The splash only follows the fist: coin and tongue return earlier, so only the default
        // branch reaches here, and the fist's 0.6s swing hands over exactly when g reaches 0.6.
        if (g >= 0.6f)  // the splash, once the fist lands
        {
            float u = (g - 0.6f) / 0.3f;
            if (u is >= 0 and < 1)
            {
                canvas.DrawArc(target, h * (0.3f + 0.8f * u), 0, Mathf.Tau, 16,
                    new Color(SignatureMotifs.Ink, 1 - u), 6);
                canvas.DrawArc(target, h * (0.3f + 0.8f * u), 0, Mathf.Tau, 16,
                    new Color(Colors.White, 1 - u), 3);
                var trail = motif.TrailOf;
                for (int i = 0; i < 3; i++)     // motion lines flying off him
                {
                    SignatureMotifs.Draw(canvas, trail,
                        center + sAway * (s * 0.6f + u * h * 2.5f)
                        + Vector2.Up * (i - 1) * body * 0.25f,
                        h * 0.6f, (-sAway).Angle(), i, col, 1 - u, true);
                }
            }
        }
    }

    /// Big attacks: rotating star rays around the racer.
    void DrawRays(CanvasItem canvas, SignatureCast cast, float age, float fade,
        float h, float body, float size)
    {
        // Rays below 5% opacity are skipped.
        if (fade <= 0.05f) return;
        var (center, s, _) = CastFrame(h, body);
        var col = SignatureMotifs.For("sun").Fill ?? SignatureArt.Yellow;
        int n = 12;
        for (int i = 0; i < n; i++)
        {
            var dir = Vector2.Right.Rotated(age * 0.6f + i * Mathf.Tau / n);
            float r0 = s * 0.75f;
            float r1 = (s * 0.9f + h * (i % 2 == 0 ? 1.5f : 0.9f)) * size;
            var tangent = dir.Orthogonal() * Mathf.Max(3f, h * 0.15f) * Mathf.Sqrt(size);
            var pts = new[] { center + dir * r0 + tangent, center + dir * r1, center + dir * r0 - tangent };
            canvas.DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[0] },
                new Color(SignatureMotifs.Ink, fade), 4);
            canvas.DrawColoredPolygon(pts, new Color(i % 2 == 0 ? col : col.Lightened(0.5f),
                fade));
        }
    }

    /// Speed moves: gathering energy before the break, lightning tells after.
    void DrawCharge(CanvasItem canvas, bool front, SignatureCast cast, float a,
        float h, float body)
    {
        if (!front) return;
        var (center, s, sAway) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        var at = new Vector2(sAway.X * s * 0.3f, _headY + body * 0.2f);
        if (a >= 0)                        // the break: a bolt shoots out
        {
            // The bolt lasts 0.6s after the break.
            if (a >= 0.6f) return;
            float u = a / 0.6f;
            var tip = at + (sAway + Vector2.Up * 0.15f).Normalized() * h
                * (3 + 9 * SignatureArt.EaseOut(u * 3));
            float w = Mathf.Max(4f, h * 0.6f) * (1 - u * 0.7f);
            DrawInked(canvas, new[] { at, tip }, w, SignatureArt.Yellow, 1 - u * u, 2f);
            canvas.DrawLine(at, tip, new Color(Colors.White, 1 - u * u), w * 0.45f);
            SignatureMotifs.Draw(canvas, motif, at, h * 0.7f * (1 - u), a * 3, 0,
                col, 1 - u, true);
            return;
        }
        float amt = 0;
        // Charge is read as time-ordered steps: the last entry at or before the current time wins,
        // and the loop stops at the first future one, so an empty or all-future list leaves the
        // amount at zero and nothing is drawn.
        foreach (var (t, f) in cast.Charge) { if (t > _t) break; amt = f; }
        if (amt <= 0) return;
        // A full charge pulses its size by up to 15%.
        float pulse = amt >= 1 ? 1f + 0.15f * Mathf.Sin(-a * 12) : 1f;
        // Once full, the sparkles show only on even half-second slots of the wind-up, which gives
        // the ready blink; below full they draw every frame.
        if (amt < 1 || (int)(-a * 2) % 2 == 0)   // sparkles, blinking once it's ready
        {
            SignatureMotifs.Motif copy = SignatureMotifs.For("sparkle");
            for (int i = 0; i < 4; i++)
            {
                // Each sparkle loops every 0.8s, a quarter cycle apart, moving in toward the head
                // as u falls.
                float u = Mathf.PosMod(-a / 0.8f + i / 4f, 1f);
                var p = at + Vector2.Right.Rotated(i * 1.7f + 0.5f) * h * 2.2f * (1 - u);
                SignatureMotifs.Draw(canvas, copy, p, h * 0.3f * (0.5f + u), 0, i,
                    Colors.White, Mathf.Min(1, u * 3), false);
            }
        }
        SignatureMotifs.Draw(canvas, motif, at, h * (0.25f + 0.4f * amt) * pulse,
            -a * 0.8f, 0, col, 1f, false);
    }

    /// Recovery skills green, Speed Up Close orange, Debuffs purple, Speed
    /// Up Far sky blue - deliberately apart from the hazard reds and blues.
    public static Color SkillColor(SkillInfo s) => s.Kind switch
    {
        "speed" => new Color("4cc4ff"),
        "accel" => new Color("ff9430"),
        "recovery" => new Color("48e080"),
        "debuff" => SlowColor,
        _ => new Color("a8f0e8"),
    };
    /// The in-race "stat up" colour: gold rules, then the skill's effect type.
    static string StatColour(SkillInfo s) => s.Tier == "gold" ? "Yellow" : s.Kind switch
    {
        "speed" => "Blue", "accel" => "Red", "recovery" => "Green",
        "debuff" => "Purple", _ => "White",
    };
    /// Where the skill name sits: just above the nose, on the track edge.
    public Vector2 ScreenTop =>
        GetGlobalTransformWithCanvas() * new Vector2(0, Bounds.Position.Y);
    /// The floating name's box, for keeping other ones from landing on it.
    public Rect2? ScreenTag => _tag.Visible
        ? _tag.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, _tag.Size)
        : null;

    // ==================================================================
    //  Skills: flashes and stat boost tags
    // ==================================================================

    /// How many stat boost tags are up at the given time (two at most).
    public int SkillTagsShowing(double time)
    {
        int count = 0;
        // Walks newest uses first and stops at two; an age past the tag time ends the scan, which
        // relies on SkillUses being in time order. Uses with a future time are skipped, not
        // counted.
        for (int i = SkillUses.Count - 1; i >= 0 && count < 2; i--)
        {
            double age = time - SkillUses[i].T;
            if (age < 0) continue;
            if (age >= SkillTagSeconds) break;
            count++;
        }
        return count;
    }

    /// Skills under everything else: the layer is a child the racer adds first.
    void AddSkills()
    {
        _skillLayer = new SkillLayer { Racer = this, ZIndex = -1 };
        AddChild(_skillLayer);
        // Moved to index 0 so the layer draws before the racer's other children.
        MoveChild(_skillLayer, 0);
    }

    /// Brief colour flash when a boosted skill just triggered (like the old
    /// Bead Swirl) - gold skills and debuffs get their own colours.
    Color? SkillFlash()
    {
        if (!SpeedFx.Enabled) return null;
        // Only the newest use that has already started is flashed; the first one older than 0.45s
        // ends the search, again relying on time order.
        for (int i = SkillUses.Count - 1; i >= 0; i--)
        {
            float age = (float)(_t - SkillUses[i].T);
            if (age < 0) continue;
            if (age >= 0.45f) break;
            var s = SkillUses[i].What;
            return Flash(s.Tier == "gold" ? SkillGold : SkillColor(s),
                age, 0.45f, SpeedFx.Reduced ? 0 : 3);
        }
        // Skill flashes take priority: a slow only flashes when no skill flashed in its 0.45s
        // window.
        foreach (var (at, _) in Slowed)
        {
            float age = (float)(_t - at);
            if (age >= 0 && age < 0.4f)
                return Flash(SlowColor, age, 0.4f, SpeedFx.Reduced ? 0 : 3);
        }
        return null;
    }

    /// Stockpile pots (and Yawn/Future Sight): the racer touches his back
    /// footy 1s+ before the prompt and every 1s after; each touch sends the
    /// light away under the cartridge, along his side, and pops at the head,
    /// stronger every time.
    void DrawStacks(CanvasItem canvas, bool front, SignatureCast cast, float age,
        float h, float body)
    {
        var (center, s, sAway) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var col = TypeColor(cast.Skill.Type);
        // show counts the touches already reached, so lastHit is the newest past touch; with none,
        // -1 keeps touch large and the flash at zero.
        int show = cast.StacksAt(_t);
        double lastHit = show > 0 ? cast.Stacks[show - 1] : -1;   // touch behind us
        float touch = (float)(_t - lastHit);
        float flash = show > 0 && touch < 0.35f ? 1f - touch / 0.35f : 0;
        if (age < 0)          // unfold: the pots before the prompt
        {
            // The pots before the prompt only show once a touch has happened.
            if (show == 0 || !front) return;
            float r = h * (0.3f + 0.15f * show) * (1 + 0.6f * flash)
                * SignatureArt.Flicker(Info.Index * 3, -age, 0.12f);
            var foot = new Vector2(sAway.X * (s * 1.05f + r * 0.3f), _footY - body * 0.4f);
            SignatureMotifs.Draw(canvas, motif, foot, r,
                sAway.X < 0 ? -0.5f : 0.5f, (int)(-age * 12), col, 1, false);
            for (int i = 0; i < 3 && flash > 0; i++)  // sparks on every tap
                SignatureMotifs.Draw(canvas, motif,
                    foot + new Vector2((i - 1) * r * 0.7f, -(1 - flash) * h * 1.8f - r * 0.6f),
                    r * 0.45f * flash, 0, i, col, flash, false);
            return;
        }
        var grow = cast.Skill.Stack;
        // Only growing stacks keep a ring after the prompt, and it ends at BurstEnd; u fades it
        // over the last 0.5s, e.g. 0.25s left gives half alpha.
        if (grow == null || !grow.Grow || _t >= cast.BurstEnd) return;  // one pot
        float u = Mathf.Min(1f, (float)(cast.BurstEnd - _t) / 0.5f);
        var mouth = new Vector2(0, _footY - body * 0.45f);
        float rx = s * (1.05f + 0.12f * show);
        float ry = rx * 0.32f;
        // The front pass inks the lower half of the ellipse (0 to pi) and the back pass the upper
        // half (pi to tau), so the ring wraps around the body between the two passes.
        float inkA = front ? 0 : Mathf.Pi, inkB = front ? Mathf.Pi : Mathf.Tau;
        var inner = flash > 0 ? Colors.White : motif.Fill ?? col;
        DrawEllipse(canvas, mouth, rx, ry, new Color(SignatureMotifs.Ink, u), 7f, inkA, inkB);
        DrawEllipse(canvas, mouth, rx, ry, new Color(inner, u), 4f, inkA, inkB);
        if (flash > 0)
        {
            float wide = rx * (1 + 0.6f * (1 - flash));
            DrawEllipse(canvas, mouth, wide, wide * 0.32f,
                new Color(motif.Light, flash * u), 3f, inkA, inkB);
        }
        int tick = (int)(age * 12);        // sparkles, only over his body
        for (int i = 0; i < 2; i++)
        {
            float ang = SpeedFx.Hash(Info.Index * 7 + i, tick) * Mathf.Tau;
            // A sparkle on the lower half (positive sine, screen-down) shows in the front pass,
            // one on the upper half in the back pass, matching the ring halves.
            if (Mathf.Sin(ang) > 0 == front)
                SignatureMotifs.Draw(canvas, motif,
                    mouth + new Vector2(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * ry),
                    h * 0.35f, ang, tick + i, col, u, false);
        }
    }

}
