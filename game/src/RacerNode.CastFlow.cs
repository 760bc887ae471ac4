using Godot;

namespace TorsaTec.Game;

/// <summary>A racer at the track: the pet's portrait fresh out of generation, boundary-flooded onto a white card with a
/// drifting wash of its own colour, then lacquered black, gold and type colour; gimped rides slumped and droops with
/// an X for an eye. The same pet draws identically everywhere it appears because generation and processing are both
/// fixed functions of the pet.</summary>
public partial class RacerNode : Node2D
{
    /// <summary>A cast's geometry from its actual pose: the negation of motion is the charge (always just before the
    /// figure), the feet stand at Offset, and the overlay is sized off that same torso. Everything the straight-ahead
    /// cast drew at ±offset, ±torso is this, at identity.</summary>
    private (Vector2 Offset, float Unit, Vector2 Charge) CastFrame(float h, float body)
        => (new Vector2(0, _footY - body * 0.5f), Mathf.Max(h, 0.8f * _sprites.HalfWidth * 2f * h / Mathf.Clamp(body * 0.5f, 14f, 34f)), -_motion);

    /// <summary>One pass of a flow motif. Flowing art goes behind the figure and pokes through the pixel art's own
    /// ground and legs; clinging art goes in front; lobbed art travels discretely through the air; radiating art stays
    /// on the spot. Figures always face the direction of motion, so "ahead" and "behind" are whichever end <paramref
    /// name="cast"/>'s reach names and everything is clockwise about the curve's centre.</summary>
    private void DrawFlow(CanvasItem canvas, bool front, SignatureMotifs.Motif motif, SignatureCast cast, float age,
        float fade, float h, float body, int seed, int count = 0, bool head = false)
    {
        // Offset is the torso centre, half a body above the feet; Unit is never below h; Charge is
        // the negated motion, so it always points behind the figure.
        var (center, unit, charge) = CastFrame(h, body);
        var tint = TypeColor(cast.Skill.Type);
        // Charge negated again, so this angle points along the motion and aligned motifs face
        // ahead.
        float angle = (-charge).Angle();
        switch (motif.Flow)
        {
            case SignatureMotifs.Flow.Stream:
            case SignatureMotifs.Flow.Ground:
            {
                bool ground = motif.Flow == SignatureMotifs.Flow.Ground;
                int n = count > 0 ? count : 6;
                float life = ground ? 0.6f : 0.9f;
                for (int i = 0; i < n; i++)
                {
                    // i % 3 == 0 is compared to front before the negation, so indices 0, 3, 6 …
                    // draw only in the front pass and the rest only in the back pass.
                    if (i % 3 == 0 != front) continue;   // mostly behind, a third in front (grass over the pet)
                    // Each particle is offset by i/n of a cycle, so the n particles are spread
                    // evenly along the path and it never empties.
                    float t = (age / life + (float)i / n) % 1f;
                    // The generation goes up by one each time a particle wraps. Feeding it to the
                    // hash gives every new particle a fresh lane and look, so the stream doesn't
                    // repeat.
                    int generation = (int)Mathf.Floor((age / life + (float)i / n));
                    // Ground lanes are fully random in -1..1. Stream lanes step through i * 5 mod
                    // n, with up to ±0.2 of hashed jitter, clamped to -1..1. With n = 1 the Max(1,
                    // n - 1) guard keeps the divisor at 1.
                    float lane = ground ? SpeedFx.Hash(seed + i, generation) * 2 - 1
                        : Mathf.Clamp((float)(i * 5 % n) / Mathf.Max(1, n - 1) * 2 - 1 + (SpeedFx.Hash(seed + i, generation) - 0.5f) * 0.4f, -1, 1);
                    // Ground particles run back from just above the feet and hop in a half-sine
                    // arc. Outer lanes hop higher, up to the full h against 0.6h on the centre
                    // lane, and sit up to 4 px lower.
                    var p = ground
                        ? new Vector2(0, _footY - 2) + charge * (body * 0.4f + t * h * 2.6f) + Vector2.Up * (Mathf.Sin(Mathf.Pi * t) * h * (0.6f + 0.4f * Mathf.Abs(lane))) + Vector2.Down * lane * 4
                        : center + charge * (unit * 0.5f + t * h * 5f) + Vector2.Up * lane * body * 0.3f;
                    // Particles shrink to 60% of their size by the end of their life.
                    float s = h * (ground ? 0.45f : 0.5f) * (1 - 0.4f * t);
                    // Aligned motifs point along the motion, turned half a turn when Back is set.
                    // Unaligned ones wobble within ±0.35 rad.
                    float a = motif.Aligned ? angle + (motif.Back ? Mathf.Pi : 0) : 0.35f * Mathf.Sin(i * 2.1f + t * 4);
                    // The alpha is full until the last quarter of the life, then falls linearly to
                    // 0 at t = 1.
                    SignatureMotifs.Draw(canvas, motif, p, s, a, seed + i + generation, tint,
                        fade * Mathf.Min(1, (1 - t) / 0.25f), head);
                }
                break;
            }
            case SignatureMotifs.Flow.Rise:
                // Count is used directly here, with no default. At count 0 the loop draws nothing;
                // it never divides by zero.
                if (head)
                {
                    if (!front) break;   // smoke fans rise above rather than hiding in feet
                    for (int i = 0; i < count; i++)
                    {
                        // Puffs cycle every 1.2 s. Each one drifts backwards as it climbs up to
                        // 2.2h above the head, widening from 0.7 to 1.2 of its base size.
                        float t = ((age / 1.2f + (float)i / count) % 1f);
                        var p = new Vector2(charge.X * unit * (0.25f + 0.5f * t) + 3 * Mathf.Sin(t * 6 + i), _headY - 2 - t * h * 2.2f);
                        SignatureMotifs.Draw(canvas, motif, p, h * 0.6f * (0.7f + 0.5f * t), 0.3f * Mathf.Sin(t * 4 + i),
                            seed + i, tint, fade * Mathf.Min(1, (1 - t) / 0.25f), true);
                    }
                }
                else
                {
                    int n = count > 0 ? count : 5;
                    for (int i = 0; i < n; i++)
                    {
                        // i % 4 < 2 draws indices 0, 1, 4, 5 … in front and 2, 3, 6, 7 … behind.
                        if (i % 4 < 2 != front) continue;   // half in front, half behind the legs
                        float t = (age / 1.3f + (float)i / n) % 1f;
                        // The hash key is the same floor of the cycle position used for the wrap,
                        // so the jitter changes only when a puff restarts.
                        float jitter = SpeedFx.Hash(seed + i, (int)(age / 1.3f + (float)i / n));
                        float side = i % 2 == 0 ? 1 : -1;
                        // Even indices rise on one side of the body and odd ones on the other,
                        // each about one unit out from the centre.
                        var p = new Vector2(side * unit * (1 + 0.15f * jitter) + 3 * Mathf.Sin(t * 6 + i), _footY - 4 - t * (body + h * 1.2f));
                        float s = h * TrailSeconds * (0.6f + 0.4f * Mathf.Sin(Mathf.Pi * Mathf.Min(1, t * 1.4f)));
                        // 2·sin(πt), clamped to 1, fades each puff in over the first sixth of its
                        // life and out over the last sixth.
                        SignatureMotifs.Draw(canvas, motif, p, s, 0.3f * Mathf.Sin(t * 5 + i), seed + i, tint,
                            fade * Mathf.Clamp(2 * Mathf.Sin(Mathf.Pi * t), 0, 1), false);
                    }
                }
                break;
            case SignatureMotifs.Flow.Orbit:
            {
                int n = count > 0 ? count : 6;
                var ring = new Vector2(0, _footY - body * 0.35f);
                for (int i = 0; i < n; i++)
                {
                    // The ring turns at 3 rad/s, with the n motifs spaced evenly around it.
                    float a = age * 3 + i * Mathf.Tau / n;
                    // sin(a) > 0 is the lower half in screen space, where +Y is down, so that half
                    // goes in the front pass.
                    if ((Mathf.Sin(a) > 0) != front) continue;            // behind in the top half, in front in the bottom
                    // The orbit is a flat ellipse, 1.25 units wide and 0.2 body tall. Alternate
                    // motifs sit 0.08 body above or below it so they don't overlap.
                    var p = ring + new Vector2(Mathf.Cos(a) * unit * 1.25f,
                        Mathf.Sin(a) * body * 0.2f + (i % 2 == 0 ? -1 : 1) * body * 0.08f);
                    bool ringed = motif.Extra == SignatureMotifs.Extra.Ring;   // the rings sit up in the circuit, seen edge-on
                    SignatureMotifs.Draw(canvas, motif, p, h * (ringed ? 0.42f : TrailSeconds), a * 0.5f,
                        seed + i, tint, fade, head || ringed);
                }
                break;
            }
            case SignatureMotifs.Flow.Pulse:
            {
                // The skill may have no Reach. A null side gives the radiating form: rings growing
                // on the spot.
                var reach = cast.Skill.Reach?.Side;
                int n = count > 0 ? count : 3;
                for (int i = 0; i < n; i++)
                {
                    float t = (age / 0.9f + (float)i / n) % 1f;
                    // The on-spot rings draw only in the back pass and all share one seed. Their
                    // size grows from 0.6h to 2h and they fade out over the second half of each
                    // 0.9 s cycle.
                    if (reach == null) { if (!front) SignatureMotifs.Draw(canvas, motif, center, h * (0.6f + 1.4f * t), 0, seed, tint, fade * Mathf.Min(1, (1 - t) * 2), false); }
                    else if (front)
                    {
                        // "ahead" sends the pulse along the motion. Any other non-null side sends
                        // it behind.
                        var side = reach == "ahead" ? -charge : charge;
                        var p = center + side * (unit * 0.6f + t * h * 4f) + Vector2.Up * Mathf.Sin(t * Mathf.Tau + i) * body * 0.15f;
                        SignatureMotifs.Draw(canvas, motif, p, h * (0.45f + 0.35f * t), 0, seed, tint,
                            fade * Mathf.Min(1, (1 - t) * 3), false);
                    }
                }
                break;
            }
            case SignatureMotifs.Flow.Face:
                if (front)
                {
                    // Blinks on 2 of every 7 steps, tilting the face 0.3 rad.
                    bool blink = (int)(age * StepRate) % 7 < 2;
                    var p = new Vector2(-charge.X * unit * WaveSeconds, _headY + body * 0.38f);
                    float a = angle + (blink ? -0.3f : 0);
                    SignatureMotifs.Draw(canvas, motif, p, h * 0.6f, a, seed, tint, fade, false);
                }
                break;
        }
    }

    /// <summary>A figure's own pose. Crackle is the Amplified tell, kept off the stride so it reads as a charge; Blaze
    /// radiates from the top of the body; Ring is the mirror (and the Powerful tell); Afterimage is drawn at the
    /// sprite's own transform and only ahead of the body.</summary>
    private void DrawExtra(CanvasItem canvas, bool front, SignatureMotifs.Motif motif, SignatureCast cast,
        float age, float fade, float h, float body)
    {
        var (_, unit, charge) = CastFrame(h, body);
        // Step counts whole frames at StepRate. The cases below key their flicker and seeds to it,
        // so all of them switch on the same frames.
        int step = (int)(age * StepRate);
        switch (motif.Extra)
        {
            case SignatureMotifs.Extra.Crackle:
                // Also hidden once the fade is below half, so the bolt cuts out instead of
                // dimming.
                if (!front || step % 3 == 2 || fade < 0.5f) break;   // jagged arcs, two frames in three
                // Runs once. The i term only changes the bolt seed.
                for (int i = 0; i < 1; i++)
                {
                    // The bolt's start swaps sides every step and ends on the opposite side, lower
                    // down, so it zigzags across the torso.
                    float side = (step % 2 == 0 ? 1 : -1) * unit * 0.85f;
                    var pts = SignatureArt.Bolt(new Vector2(side, _headY + body * 0.2f),
                        new Vector2(-side * 0.6f, _footY - body * 0.1f), h * 0.3f, h * 0.3f, step * 7 + i + Info.Index);
                    // Three strokes, 9, 5 and 2 px wide, give an inked outline, a coloured body
                    // and a white core.
                    canvas.DrawPolyline(pts, SignatureMotifs.Ink, 9);
                    canvas.DrawPolyline(pts, motif.Fill ?? Colors.Yellow, 5);
                    canvas.DrawPolyline(pts, Colors.White, 2);
                }
                break;
            case SignatureMotifs.Extra.Blaze:
                if (front) break;
                for (int i = 0; i < 3; i++)   // a fast shimmer down the back (posed figures face the other way)
                {
                    // Three flames step down the back and further behind, each smaller than the
                    // last, with their flicker seeded per racer.
                    var p = new Vector2(0, _headY + body * (0.3f + 0.12f * i)) + charge * unit * (0.15f + 0.3f * i);
                    float s = h * (0.75f - 0.12f * i) * SignatureArt.Flicker(Info.Index * 5 + i, age, 0.18f);
                    SignatureMotifs.Draw(canvas, motif, p, s, charge.X < 0 ? -0.6f : 0.6f, step + i,
                        TypeColor(cast.Skill.Type), fade, false);
                }
                break;
            case SignatureMotifs.Extra.Ring:
            {
                var center = new Vector2(0, _footY - body * 0.4f);
                float rx = unit * 1.35f, ry = rx * 0.32f;
                // The front pass draws the angles 0..π, the lower half since +Y is down. The back
                // pass draws π..τ.
                float lo = front ? 0 : Mathf.Pi, hi = front ? Mathf.Pi : Mathf.Tau;   // behind the back arc, in front of the belly arc
                var col = motif.Fill ?? TypeColor(cast.Skill.Type);
                DrawEllipse(canvas, center, rx, ry, new Color(SignatureMotifs.Ink, fade), 11, lo, hi);
                DrawEllipse(canvas, center, rx, ry, new Color(col.Darkened(0.5f), fade), 8, lo, hi);
                DrawEllipse(canvas, center, rx - 2, ry - 1, new Color(col, fade), 3, lo, hi);
                for (int i = 0; i < 5; i++)   // sparks deal around the circuit (clockwise for this curve)
                {
                    // Sparks cover 0.45 rad each and travel at 5 rad/s. One that would cross a
                    // pass boundary is skipped, so a spark never splits across two passes.
                    float b = Mathf.PosMod(age * 5 + i * Mathf.Tau / 5, Mathf.Tau);
                    if (b >= lo && b + 0.45f <= hi)
                        DrawEllipse(canvas, center, rx + 1, ry + 1, new Color(Colors.White, fade), 3, b, b + 0.45f);
                }
                break;
            }
            case SignatureMotifs.Extra.Afterimage:
                // Skipped head-on. The region and offset below rely on the sprite having a texture
                // and being visible.
                if (front || _sprite.Texture == null || !_sprite.Visible || SpeedFx.HeadOn) break;
                var region = _sprite.RegionRect;   // behind the body only: a ghost in front of the sprite loses its hue to its dark pixels
                // The farther copy is drawn first and fainter, at 0.35 against 0.6 alpha.
                for (int i = 2; i >= 1; i--)
                {
                    // Rounded offsets keep the pixel art on whole pixels. The sprite's scale is
                    // copied so the copies match it.
                    canvas.DrawSetTransform(_sprite.Position + (charge * unit * 0.75f * i).Round(), 0, _sprite.Scale);
                    canvas.DrawTextureRectRegion(_sprite.Texture, new Rect2(_sprite.Offset, region.Size), region,
                        new Color(motif.Light.Lightened(0.4f), fade * (i == 1 ? 0.6f : 0.35f)), false, true);
                }
                // Reset the transform, or every later draw on this canvas would inherit it.
                canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                break;
        }
    }

    /// <summary>Jabs: the fist punches out and back, once per hit. ×5 is this same figure repeated, and Hyper Beam's
    /// pose is the same paw again.</summary>
    private void DrawShove(CanvasItem canvas, bool front, SignatureCast cast, float age, float fade, float h, float body)
    {
        var (_, unit, charge) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        // The fist starts 0.8 units in front of the belly.
        var paw = new Vector2(0, _footY - body * 0.3f) - charge * unit * 0.8f;   // by the belly: stubby arms, no paws or shoulders
        for (int i = 0; i < 4; i++)   // two fists, two phases, each a two-frame punch (the head swap reads the strike)
        {
            float side = i % 2 == 0 ? -1 : 1;
            if ((side > 0) != front) continue;   // off hand in front, near hand behind the torso
            // Each fist runs a 0.5 s cycle, a quarter cycle apart from the next.
            float t = (age / 0.5f + (float)i / 4) % 1f;
            var p = paw + Vector2.Down * side * t * body * WaveSeconds + charge * t * h * 1.2f
                + Vector2.Up * Mathf.Sin(Mathf.Pi * t) * h * 0.5f;
            // The seed steps up each cycle, so every jab redraws fresh.
            SignatureMotifs.Draw(canvas, motif, p, h * 0.5f * (1 - 0.4f * t), t * 3 + i, i + (int)(age / 0.5f + (float)i / 4),
                TypeColor(cast.Skill.Type), fade * Mathf.Min(1, (1 - t) / 0.3f), false);
        }
    }

    /// <summary>A sweep through the rear bank: grit kicked back off the heels from a wide plume, then a ring of debris
    /// riding the curve and dying at the strike site. Scratch passes the feet like a handful of flung sand.</summary>
    private void DrawSweep(CanvasItem canvas, bool front, SignatureCast cast, float age, float fade,
        float h, float body)
    {
        var (center, unit, charge) = CastFrame(h, body);
        var reach = cast.Skill.Reach?.Side;
        var motif = cast.Look.Motif;
        // Sand runs as one merged cloud in the front pass, and also keeps the scattered grit
        // below.
        if (front && cast.Look.MotifName == "sand")
        {
            // Sand Tomb's dust is its own motif, drawn as one cloud.
            var smoke = SignatureMotifs.For("dust-cloud");
            var side = reach == "ahead" ? -charge : charge;
            // The cloud eases out along its reach over the first 0.4 s.
            float appear = SignatureArt.EaseOut(age / 0.4f);
            var parts = new (SignatureMotifs.Motif, Vector2, float, float)[6];
            for (int i = 0; i < parts.Length; i++)
            {
                // s runs 0..1 across the parts. This needs parts.Length ≥ 2 to avoid dividing by
                // zero; there are 6.
                float s = (float)i / (parts.Length - 1);
                var p = new Vector2(0, _footY - body * (0.2f + 0.35f * (i % 3) / 2f)) + side * (unit * WaveSeconds + s * h * 3.4f * appear)
                        + Vector2.Up * Mathf.Sin(age * 3 + i * 1.3f) * 3;
                parts[i] = (smoke, p, h * (0.65f + 0.25f * Mathf.Sin(age * 4 + i)) * (0.5f + 0.5f * appear) * (1 - 0.25f * s), i);
            }
            SignatureMotifs.DrawCloud(canvas, parts, TypeColor(cast.Skill.Type), 0.85f * fade);
        }
        for (int i = 0; i < 6; i++)
        {
            // With no reach, even and odd grains alternate between the two directions.
            var dir = reach == "behind" ? charge : reach == "ahead" ? -charge : (i % 2 == 0 ? charge : -charge);
            float lane = (i % 3 - 1) * 0.6f;
            // Lanes are -0.6, 0 and 0.6. The 0 and 0.6 lanes draw in front, so two thirds of the
            // grains are in front.
            if ((lane >= 0) != front) continue;
            float t = (age / 0.8f + (float)i / 6) % 1f;
            var p = center + dir * (unit * 0.6f + t * h * 3f) + Vector2.Down * lane * body * t
                    + Vector2.Up * Mathf.Sin(t * 7 + i) * 4;
            // Alpha ramps in over the first fifth of the cycle and out over the last 0.3.
            SignatureMotifs.Draw(canvas, motif, p, h * 0.6f, motif.Aligned ? dir.Angle() : 0.3f * Mathf.Sin(t * 5 + i),
                i + (int)(age / 0.8f + (float)i / 6), TypeColor(cast.Skill.Type), fade * Mathf.Min(1, (1 - t) / 0.3f) * Mathf.Min(1, t * 5),
                cast.Look.MotifName == "sand");
        }
    }

    /// <summary>The blast's whole envelope inside its presented window: a bright ball, then a cloud that grows huge in
    /// fat frames, rock-hard yellow in the middle, while the ground ring fades out. Stone chips fly and fall.</summary>
    private void DrawBlast(CanvasItem canvas, bool front, SignatureCast cast, float a, float h, float body)
    {
        var fire = SignatureMotifs.For("fire");
        var smoke = SignatureMotifs.For("smoke");
        var (center, unit, _) = CastFrame(h, body);
        var type = TypeColor(cast.Skill.Type);
        // The back pass draws only the ground ring and returns. Everything after this is front
        // only.
        if (!front)   // the shock underneath the pet
        {
            // The ground ring spreads from 1 to 5 units over 0.6 s while fading out.
            float t = a / 0.6f;
            if (t < 1)
            {
                float r = unit * (1 + 4 * t);
                DrawEllipse(canvas, new Vector2(0, _footY), r, r * 0.38f, new Color(SignatureMotifs.Ink, 1 - t), 8, 0, Mathf.Tau);
                DrawEllipse(canvas, new Vector2(0, _footY), r, r * 0.38f, new Color(Colors.White, 1 - t), 4, 0, Mathf.Tau);
            }
            return;
        }
        // The white ball shows only for the first ninth of the tag time.
        if (a < SkillTagSeconds / 9)   // the flare before the charge: a white ball
        {
            canvas.DrawCircle(center, unit * 2, Colors.White);
            canvas.DrawArc(center, unit * 2, 0, Mathf.Tau, 32, SignatureMotifs.Ink, 6);
        }
        float grow = SignatureArt.EaseOut(a / 0.5f);
        var blast = center + Vector2.Up * a * h;   // the cloud rides out over its own back
        var parts = new (SignatureMotifs.Motif, Vector2, float, float)[10];
        for (int i = 0; i < parts.Length; i++)
        {
            // Both hashes are keyed to the racer index, so the same racer always gets the same
            // cloud shape.
            float jitter = SpeedFx.Hash(Info.Index * 13 + i, 1), phase = SpeedFx.Hash(Info.Index * 13 + i, 2);
            float angle = i * Mathf.Tau / parts.Length + jitter;
            var p = blast + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.8f) * unit * (0.2f + (0.6f + 0.7f * phase) * grow);
            // Parts grow in from 0.3 size to full over the first 0.056 s, then shrink as a goes
            // on.
            float size = h * (0.6f + 0.45f * jitter) * (1.25f - 0.6f * a / 1.1f) * Mathf.Min(1, a / 0.08f + 0.3f);
            // Parts switch from fire to smoke between a = 0.45 and a = 0.65, each at its own
            // hashed phase.
            parts[i] = (a > 0.45f + 0.2f * phase ? smoke : fire, p, size, angle);
        }
        // The cloud is fully opaque until a = 0.75, then fades to nothing at a = 1.1.
        SignatureMotifs.DrawCloud(canvas, parts, type, Mathf.Min(1, (1.1f - a) / 0.35f));
        // The charge's own flash and ring.
        float core = Mathf.Min(1, a / 0.08f) * Mathf.Clamp((0.4f - a) / 0.12f, 0, 1);
        // The core ramps up over 0.08 s, holds, and is gone by a = 0.4. Below 0.05 it is skipped.
        if (core > 0.05f)
        {
            var burst = new Vector2[28];
            var inner = new Vector2[28];
            for (int i = 0; i < burst.Length; i++)
            {
                // Even points are the long spines, with hashed lengths. Odd points are the short
                // notches between them.
                float r = i % 2 == 0 ? unit * (1.1f + 0.8f * SpeedFx.Hash(Info.Index, i)) : unit * TrailSeconds;
                var dir = Vector2.Right.Rotated(i * Mathf.Tau / burst.Length + Info.Index);
                burst[i] = blast + dir * r * core;
                inner[i] = blast + dir * r * core * TrailSeconds;
            }
            var outline = new Vector2[burst.Length + 1];   // the spines polygon plus its first vertex, drawn as one closed line
            burst.CopyTo(outline, 0);
            outline[^1] = burst[0];
            canvas.DrawPolyline(outline, SignatureMotifs.Ink, 8);
            canvas.DrawColoredPolygon(burst, SignatureArt.Yellow);
            canvas.DrawColoredPolygon(inner, Colors.White);
        }
        // This ring spreads from 0.8 to 3.8 units over 0.6 s.
        var t2 = a / 0.6f;
        if (t2 < 1)
        {
            float r = unit * (0.8f + 3 * t2);
            canvas.DrawArc(center, r, 0, Mathf.Tau, 32, new Color(SignatureMotifs.Ink, 1 - t2), 7);
            canvas.DrawArc(center, r, 0, Mathf.Tau, 32, new Color(SignatureArt.Yellow, 1 - t2), 3);
        }
        var chip = SignatureMotifs.For("rock");
        for (int i = 0; i < 8; i++)
        {
            // Chips appear only for 0.08 < a < 0.9.
            if (a < 0.08f || a > 0.9f) break;
            var d = Vector2.Right.Rotated(i * Mathf.Tau / 8 + 0.2f + SpeedFx.Hash(Info.Index, i) * 0.5f);
            // The chips fly out and fall with constant gravity, the 0.5·g·a² term with g = 14h.
            var p = center + d * (unit * 0.9f + h * 5f * a) + Vector2.Down * (0.5f * h * 14 * a * a);
            SignatureMotifs.Draw(canvas, chip, p, h * 0.3f, a * 8 + i, i, type, Mathf.Min(1, (0.9f - a) / 0.2f), false);
        }
    }

    private void DrawSmoke(CanvasItem canvas, bool front, float age, float fade, float h, float body)
    {
        var (center, unit, charge) = CastFrame(h, body);
        var puff = SignatureMotifs.For("smoke");
        for (int i = 0; i < 3; i++)
        {
            if ((i == 0) != front) continue;   // the first puff over the head, the rest behind
            float t = (age / 1.5f + (float)i / 3) % 1f;
            var p = center + charge * (unit * 0.7f + t * h * 0.9f) + Vector2.Up * t * (body * 0.6f + h);
            SignatureMotifs.Draw(canvas, puff, p, h * (0.45f + 0.35f * t) * Mathf.Min(1, (1 - t) * 3), t * 2,
                i, Colors.Gray, fade, false);
        }
    }

    /// <summary>A throw: a fired ball per ledger unit from the pet's hands at its oldest eligible target, three frames
    /// at the lead mid-flight (the arc is made of them each), the burst halo on landing. Bounce sails out and lays an
    /// effect card with the burst still on it. Every throw it manages is drawn, so all of them land together and the
    /// spent mode is back on the skill before its burst draws the readout.</summary>
    private void DrawThrow(CanvasItem canvas, SignatureCast cast, float a, float h, float body)
    {
        // Guard for the modulo below. With no targets there is nothing to throw at.
        if (cast.Targets.Count == 0) return;
        var (center, unit, charge) = CastFrame(h, body);
        var motif = cast.Look.Motif;
        var color = TypeColor(cast.Skill.Type);
        var hand = center - charge * unit * 0.6f;
        for (int g = 0; g < cast.Thrown; g++)
        {
            // Throws beyond the number of targets wrap round and reuse them.
            var (rival, onCard) = cast.Targets[g % cast.Targets.Count];
            var (delay, duration) = cast.Throw(g);
            var anchor = rival.Position - Position + rival.Shield.Center;   // where the card sits now
            if (!onCard) anchor += rival.ShieldEdge(hand - anchor);   // off the card, towards the hand
            // Local is 0..1 during the flight. Before its delay a throw draws nothing.
            float local = (a - delay) / duration;
            if (local < 0) continue;
            float spin = motif.Returns ? a * 18 : motif.Aligned ? 0 : a * 4;
            if (local < 1)
            {
                float lift = cast.Lobs ? h * 3.5f : h;
                var p = hand.Lerp(anchor, local) + Vector2.Up * Mathf.Sin(local * Mathf.Pi) * lift;
                // The direction comes from a point 0.05 further along the same arc.
                if (motif.Aligned)   // pointed along the flight
                    spin = (hand.Lerp(anchor, local + 0.05f) + Vector2.Up * Mathf.Sin((local + 0.05f) * Mathf.Pi) * lift - p).Angle();
                SignatureMotifs.Draw(canvas, motif, p, h * 0.5f, spin, g, color, 1, true);
            }
            else
            {
                // The landing ring takes a fifth of the tag time.
                float b = (a - delay - duration) / (SkillTagSeconds / 5);   // the landing burst's ring
                if (b < 1)
                {
                    float r0 = h * (0.5f + 1.3f * b);
                    canvas.DrawArc(anchor, r0, 0, Mathf.Tau, 20, new Color(SignatureMotifs.Ink, 1 - b), 6);
                    canvas.DrawArc(anchor, r0, 0, Mathf.Tau, 20, new Color(motif.Light, 1 - b), 3);
                }
                if (motif.Returns && onCard)   // out, held, and back along the arc
                {
                    var backAt = cast.Returns;
                    // The return trip lasts at least the ring time, so the denominator can't reach
                    // zero even when backAt comes before landing.
                    float tb = (a - delay - duration) / Mathf.Max(SkillTagSeconds / 5, backAt - delay - duration);
                    if (tb < 1)
                        SignatureMotifs.Draw(canvas, motif, anchor.Lerp(hand, tb) + Vector2.Up * Mathf.Sin(tb * Mathf.Pi) * h * 2.5f,
                            h * 0.5f, spin, g, color, 1, true);
                    else if (a < backAt + SkillTagSeconds / 5)   // or a bounce off the shield, and the shield answers
                    {
                        float f = (a - backAt) / (SkillTagSeconds / 5);
                        canvas.DrawArc(hand, h * (0.4f + f), 0, Mathf.Tau, 16, new Color(SignatureMotifs.Ink, 1 - f), 5);
                        canvas.DrawArc(hand, h * (0.4f + f), 0, Mathf.Tau, 16, new Color(motif.Fill ?? color, 1 - f), 2.5f);
                    }
                }
            }
        }
    }

    /// <summary>The Gear-Up tell: two antenna bursts with gears spinning up on them, held on the posed figure.</summary>
    private void DrawClamp(CanvasItem canvas, bool front, SignatureCast cast, float age, float fade, float h, float body)
    {
        if (!front) return;
        var (center, unit, charge) = CastFrame(h, body);
        // The cast's own transform: the hard swap, then the figure settles back to neutral on every beat (half a
        // turn off-beat only), so the claws are contact for a beat per quaver, the synth's pulse exactly.
        float shift = Mathf.Min(1, age / 0.12f);
        // The spring-back kicks in on 2 of every 9 steps.
        float spring = (int)(age * StepRate) % 9 < 2 ? 0.12f : 0f;   // the beat's spring-back (the synth's is eased; a beat a quaver is coarse)
        // The figure swings in from -0.9 rad to neutral over the first 0.12 s.
        float angle = -(1 - shift) * 0.9f + spring;
        var motif = cast.Look.Motif;
        var color = TypeColor(cast.Skill.Type);
        var eyes = center + Vector2.Up * body * 0.1f;   // up where the antennae come from
        for (int side = -1; side <= 1; side += 2)   // each post slides in from its own direction, a beat apiece
        {
            // Mirroring in X makes the left post the reflection of the right.
            canvas.DrawSetTransform(eyes + new Vector2(side * unit * WaveSeconds, 0), 0, new Vector2(-side, 1));
            SignatureMotifs.Draw(canvas, motif, Vector2.Zero, h * 0.9f, angle, side, color, fade, true);
        }
        canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>The wave runs from behind the offered paw to the rival, where a bounce rebounds it as a blast and the
    /// escape refuses it for what it is: lapping against the escape curve's ring and rebounding like the limp.</summary>
    private void DrawWave(CanvasItem canvas, SignatureCast cast, RacerNode rival, float a, float h, float body)
    {
        var center = CastFrame(h, body).Offset;
        var motif = cast.Look.Motif;
        var color = TypeColor(cast.Skill.Type);
        var target = rival.Position - Position + rival.Shield.Center;
        for (int i = 0; i < 4; i++)   // a taller, lazier procession
        {
            // Four copies, each 0.06 s behind the last, each cross to the target in 0.35 s.
            float local = (a - i * 0.06f) / 0.35f;
            if (local < 0 || local > 1) continue;
            var p = center.Lerp(target, local) + Vector2.Up * Mathf.Sin(local * Mathf.Pi) * h * 0.6f;
            SignatureMotifs.Draw(canvas, motif, p, h * 0.6f * (1 - 0.12f * i),
                motif.Aligned ? (target - center).Angle() : local * 6 + i, i, color, 1, true);
        }
        // The impact ring starts as the lead copy lands and lasts 0.3 s.
        float b = (a - 0.35f) / 0.3f;
        if (b >= 0 && b < 1)
        {
            float r = h * (0.5f + 1.4f * b);
            canvas.DrawArc(target, r, 0, Mathf.Tau, 20, new Color(SignatureMotifs.Ink, 1 - b), 6);
            canvas.DrawArc(target, r, 0, Mathf.Tau, 20, new Color(motif.Fill ?? color, 1 - b), 3);
        }
    }

    /// <summary>The card as the synth's drawing reads at game scale, which is rounder than the white daisy arcs read:
    /// always a dome, only as wide as the body, and only ever as white as the pet.</summary>
    private static void DrawInked(CanvasItem canvas, Vector2[] points, float width, Color fill, float alpha, float rim = 2)
    {
        // A polyline needs at least two points. Near-transparent strokes are skipped.
        if (points.Length < 2 || alpha <= 0.05f) return;
        // The ink stroke is wider by the rim on both sides, so it shows as an outline around the
        // fill.
        canvas.DrawPolyline(points, new Color(SignatureMotifs.Ink, alpha), width + 2 * rim, false);
        canvas.DrawPolyline(points, new Color(fill, fill.A * alpha), width, false);
    }

    /// <summary>An upright dome across the middle of the body, standing feet in the ground: height and width are the
    /// synth's opposite-corner arises squared against each other (which for its ikedas breaks at the soft corners),
    /// threaded up over the crown so the pixel corners sit under where the eye goes.</summary>
    private static Vector2[] Dome(Vector2 foot, float rx, float ry)
    {
        // Eleven points trace a half-ellipse from -rx through the peak to +rx. The Max(1, ry)
        // keeps at least 1 px of height.
        var points = new Vector2[11];
        for (int i = 0; i < points.Length; i++)
            points[i] = (foot + new Vector2(-Mathf.Cos(Mathf.Pi * i / (points.Length - 1)) * rx,
                -Mathf.Sin(Mathf.Pi * i / (points.Length - 1)) * Mathf.Max(1, ry))).Round();
        return points;
    }

    /// <summary>The sprite drawn again in one tint, offset in the sprite's own space — for ghost afterimages.</summary>
    private void DrawGhost(CanvasItem canvas, Vector2 offset, Color tint)
    {
        if (_sprite.Texture == null || !_sprite.Visible || tint.A <= 0.05f) return;
        var region = _sprite.RegionRect;
        canvas.DrawSetTransform(_sprite.Position + offset.Round(), 0, _sprite.Scale);
        canvas.DrawTextureRectRegion(_sprite.Texture, new Rect2(_sprite.Offset, region.Size), region, tint, false, true);
        canvas.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
}
