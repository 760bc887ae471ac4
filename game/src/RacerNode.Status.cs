/*
 * Draws the visual effects around a racer: status marks, stat-change arrows and the star clash
 * between two duelling racers. It also holds his bounds, his ghost outline, his name tag, and how
 * hard he pants after finishing. DrawStatus runs twice per frame, once behind his body and once in
 * front. Timing values come from _t, _statusAge and _statAge, and Info.Index staggers each racer's
 * animation. AddDuels runs once over a race result and fills each racer's Duels list. After that,
 * ShowDuels picks the duel under way at _t, and DrawClash draws that duel while _duel holds a
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class RacerNode : Node2D
{
    /// <summary>
    /// Called once with front false and once with front true. The same locals serve both passes, so
    /// the behind layer and the front layer stay in step.
    /// </summary>
    void DrawStatus(CanvasItem canvas, bool front)
    {
        const float pad = StatusTop;
        var at = new Vector2(0, _headY);
        // The body is treated as at least 16 tall. Size is half of that, clamped to 14..34: a body
        // 40 tall gives 20, one 80 tall gives 34.
        float bodyHeight = Mathf.Max(16, _footY - _headY);
        float size = Mathf.Clamp(bodyHeight * 0.5f, 14, 34);
        float age = Step(_statusAge);
        // Adding Info.Index * 0.37 shifts each racer's phase, so racers with the same status don't
        // animate in lockstep.
        float stepT = Step((float)_t) + Info.Index * 0.37f;
        // The mark fades in and reaches full opacity once age reaches 0.25.
        float alpha = Mathf.Min(1, age * 4);
        var color = StatusColor(_status);
        // Border is the status colour darkened by 70% and petal is lightened by 50%; the cases use
        // them for outlines and highlights.
        var border = color.Darkened(0.7f);
        var petal = color.Lightened(0.5f);
        // Behind the body: only the sparks crackling around a shaken racer.
        if (!front)
        {
            // Static discharge: the sparks crackling around head and legs.
            if (_status == RacerStatus.Paralysis)
            {
                // A flying racer gets five sparks that change 14 times per unit of stepT.
                // Otherwise he gets two that change 8 times.
                bool high = _action == RacerAction.Fly;
                // Churn is an integer, so each spark holds still until churn ticks over and then
                // jumps to a new noise-driven spot.
                int churn = (int)(stepT * (high ? 14 : 8));
                for (int i = 0; i < (high ? 5 : 2); i++)
                {
                    float n = Noise(churn * 7 + i * 13 + Info.Index * 31);
                    if (!high && n < 0.3f) continue;   // the legs skip a spark now and then
                    // Even-numbered sparks go on his right and odd ones on his left.
                    float side = i % 2 == 0 ? 1 : -1;
                    var spot = new Vector2(side * (size * 0.85f + 4 * n),
                        _headY + bodyHeight * (0.15f + 0.6f * Noise(churn * 3 + i)));
                    DrawBolt(canvas, spot, new Vector2(side, -0.4f + 0.8f * n).Normalized(),
                             pad - 12, new Color(color, alpha), new Color(border, alpha));
                }
            }
            // The behind pass ends here, so none of the switch below is drawn behind him.
            return;
        }
        // The front layer: everything that stays in front of his body, legs included.
        switch (_status)
        {
            case RacerStatus.Sleep:
            case RacerStatus.Drowsy:
            {
                // Sleep shows two z's half a cycle apart; Drowsy shows one.
                int symbols = _status == RacerStatus.Sleep ? 2 : 1;
                for (int i = 0; i < symbols; i++)
                {
                    // Rise loops from 0 to 1 at 0.7 per unit of age and drives the glyph up and to
                    // the right.
                    float rise = Mathf.PosMod(age * 0.7f + (float)i / symbols, 1);
                    // The glyph's half-size grows from 3.5 to 7.5 for Sleep and to 6 for Drowsy.
                    float glyph = _status == RacerStatus.Sleep ? 3.5f + rise * 4 : 3.5f + rise * 2.5f;
                    var mouth = at + new Vector2(6 + rise * 24, -4 - rise * 20);
                    // The glyph fades in over the first sixth of its rise and out over the last
                    // quarter. At rise 0.9 this gives alpha * 1 * 0.4.
                    float fade = alpha * Mathf.Min(1, rise * 6) * Mathf.Min(1, (1 - rise) * 4);
                    // A rising 'z' from the sprite sheet when there is one, drawn by hand otherwise.
                    if (PixelCanvas.On && PmdFx.Draw(canvas,
                        "Sleep_Z", _status == RacerStatus.Sleep && rise > 0.5f ? 1 : 0,
                        mouth.Round(), new Color(1, 1, 1, fade), 1, center: false)) continue;
                    // Top-left, top-right, bottom-left, bottom-right: joined in this order, the
                    // polyline traces a Z.
                    var points = new[]
                    {
                        mouth + new Vector2(-glyph, -glyph), mouth + new Vector2(glyph, -glyph),
                        mouth + new Vector2(-glyph, glyph), mouth + new Vector2(glyph, glyph),
                    };
                    // The wide dark stroke under the narrow light one makes the outline.
                    canvas.DrawPolyline(points, new Color("183060", fade), 6f);
                    canvas.DrawPolyline(points, new Color("f0f8ff", fade), 3f);
                }
                break;
            }
            // Bubbles rising from his head.
            case RacerStatus.Poison:
            {
                // Four bubbles start a quarter cycle apart, so one is always at each stage of its
                // rise.
                for (int i = 0; i < 4; i++)
                {
                    // Each phase runs from 0 to 1 and sets height, size and sprite frame.
                    float phase = Mathf.PosMod(stepT * 0.8f + i * 0.25f, 1);
                    // i / 2 is integer division, so bubbles 0 and 1 sit 4 out from centre and
                    // bubbles 2 and 3 sit 11 out, on alternate sides. A sine sways each one by up
                    // to 2.
                    var mark = at + new Vector2((i % 2 == 0 ? -1 : 1) * (4 + 7 * (i / 2))
                        + 2f * Mathf.Sin(phase * 8f + i), -3 - phase * 19);
                    float length = 3 + 3.5f * phase;
                    // When the sprite draws, the hand-drawn ring or ball below is skipped. Frame
                    // (int)(phase * 4) runs from 0 to 3.
                    if (!PixelCanvas.On || !PmdFx.Draw(canvas,
                        "Bubbles_Purple", (int)(phase * 4), mark.Round(),
                        new Color(1, 1, 1, alpha), 1, center: false))
                    // Near the top a bubble turns into a ring.
                    if (phase > 0.85f)
                    {
                        // The ring is a dark 4-wide arc under a light 2-wide one, using
                        // RareBurstStars as its segment count.
                        canvas.DrawArc(mark, length + 3, 0, Mathf.Tau, RareBurstStars,
                                       new Color(border, alpha), 4f);
                        canvas.DrawArc(mark, length + 3, 0, Mathf.Tau, RareBurstStars,
                                       new Color(petal, alpha), 2f);
                    }
                    else
                    {
                        // Ball in three layers: dark rim, coloured body, light glint up and to the
                        // left.
                        canvas.DrawCircle(mark, length + 2, new Color(border, alpha));
                        canvas.DrawCircle(mark, length, new Color(color, alpha));
                        canvas.DrawCircle(
                            mark + new Vector2(-length, -length) * 0.35f,
                            Mathf.Max(1.5f, length * 0.35f), new Color(petal, alpha));
                    }
                }
                break;
            }
            case RacerStatus.Burn:
                // The sprite path needs more than one Ember frame, because the frame index below
                // divides by the frame count minus one.
                if (PixelCanvas.On && PmdFx.Frames("Ember") > 1)
                {
                    // Two embers above his head, the second one mirrored.
                    for (int i = 0; i < 2; i++)
                    {
                        // Frame 0 is always skipped: with 5 frames, the modulo gives 0..3 and the
                        // + 1 makes it 1..4. The second ember is 4 frames ahead.
                        int spark = 1 + (int)(stepT * 12 + i * 4) % (PmdFx.Frames("Ember") - 1);
                        PmdFx.Draw(canvas, "Ember", spark,
                            at + new Vector2(i == 0 ? -8 : 7, i == 0 ? -10 : -14),
                            new Color(1, 1, 1, alpha), 1, mirror: i == 1, center: false);
                    }
                    // This break skips the hand-drawn flames and embers below.
                    break;
                }
                for (int i = 0; i < 2; i++)
                {
                    // Each flame's size wobbles between 85% and 100% of 6 or 7.5.
                    float flick = (i == 0 ? 6 : 7.5f) * (0.85f + 0.15f * Mathf.Sin(stepT * 19 + i * 2));
                    var spot = at + new Vector2(i == 0 ? -7 : 5, i == 0 ? -2 : -4);
                    // The same flame is drawn 2 larger in the border colour first, as its outline.
                    DrawFlame(canvas, spot, flick + 2, new Color(border, alpha), new Color(border, alpha));
                    DrawFlame(canvas, spot, flick, new Color(color, alpha),
                              new Color(TypeColor("electric"), alpha));
                }
                // Three embers start a third of a cycle apart. Each rises SpoutHeight over a
                // cycle, swaying sideways by up to StepRate, and fades linearly to nothing at the
                // top.
                for (int i = 0; i < 3; i++)
                {
                    // Embers drifting up off his head.
                    float trip = Mathf.PosMod(stepT * 1.3f + i / 3f, 1);
                    var mark = at + new Vector2(StepRate * Mathf.Sin(i * 2.1f + trip * 3), -6 - trip * SpoutHeight);
                    float fade = alpha * (1 - trip);
                    canvas.DrawRect(new Rect2(mark - new Vector2(3, 3), new Vector2(6, 6)),
                                    new Color(border, fade));
                    canvas.DrawRect(new Rect2(mark - new Vector2(1, 1), new Vector2(2, 2)),
                                    new Color(TypeColor("electric"), fade));
                }
                break;
            // Clad in ice - a translucent block of colour and texture around where he is drawn.
            case RacerStatus.Frozen:
            {
                // The block is 1.8 times his size wide and 8 taller than his body. Its bottom edge
                // sits 2 below _footY, and the block is rounded to whole pixels.
                float w = size * 1.8f;
                float h = bodyHeight + 8;
                var body = new Rect2(new Vector2(-w / 2f, _footY - h + 2).Round(),
                                     new Vector2(w, h).Round());
                // The top band is 14% of the block's height, never thinner than 4.
                float t = Mathf.Max(4f, Mathf.Round(h * 0.14f));
                float bx = body.Position.X, by = body.Position.Y;
                float ex = body.End.X, ey = body.End.Y;
                for (int i = 0; i < 3; i++)
                {
                    // Crystals jutting from the top, high on one.
                    float cx = bx + w * (0.22f + 0.28f * i);
                    // The middle crystal juts 9 and the outer ones 6, with 3 more on a racer
                    // larger than 24. The tips lean outward by 2 on each side.
                    float push = (i == 1 ? 9 : 6) + (size > 24 ? 3 : 0);
                    var tip = new Vector2(cx + (i - 1) * 2, by - push).Round();
                    var points = new[] { new Vector2(cx - 5, by + 1).Round(), tip, new Vector2(cx + 5, by + 1).Round() };
                    canvas.DrawColoredPolygon(points, new Color(IceTop, 0.85f * alpha));
                    canvas.DrawPolyline(new[] { points[0], tip, points[2] }, new Color(IceEdge, alpha), 2f);
                }
                // Layers go from back to front: translucent fill, top band, left highlight, right
                // and bottom shade, band line, then the outline over everything.
                canvas.DrawRect(body, new Color(IceBody, 0.5f * alpha));
                canvas.DrawRect(new Rect2(bx, by, w, t), new Color(IceTop, 0.8f * alpha));
                canvas.DrawRect(new Rect2(bx + 2, by + t, 3, h - t - 2), new Color(Colors.White, 0.45f * alpha));
                canvas.DrawRect(new Rect2(ex - 5, by + t, 3, h - t - 2), new Color(IceShade, 0.6f * alpha));
                canvas.DrawRect(new Rect2(bx + 2, ey - 5, w - 4, 3), new Color(IceShade, 0.6f * alpha));
                canvas.DrawLine(new Vector2(bx, by + t), new Vector2(ex, by + t), new Color(IceShade, 0.8f * alpha), 1f);
                canvas.DrawRect(body, new Color(IceEdge, alpha), false, 2f);
                // Highlight shards.
                var sh = new Vector2(bx + 7, by + t + 4).Round();
                canvas.DrawLine(sh, sh + new Vector2(5, -5), new Color(Colors.White, 0.9f * alpha), 2f);
                canvas.DrawLine(sh + new Vector2(0, 6), sh + new Vector2(3, 3), new Color(Colors.White, 0.7f * alpha), 2f);
                // Occasional gust lines sweeping across his back.
                float gust = Mathf.PosMod(stepT * 0.7f, 1.6f);
                // Gust loops over 1.6 but draws only while below 1, so the streak shows about 62%
                // of the time. It travels from 20% to 80% of the block's width.
                if (gust < 1f)
                {
                    var streak = new Vector2(bx + w * (0.2f + 0.6f * gust), by + t + 2).Round();
                    canvas.DrawLine(streak, streak + new Vector2(-6, 10), new Color(Colors.White, 0.85f * alpha), 2f);
                }
                // Frost motes drifting up off the block.
                for (int i = 0; i < 3; i++)
                {
                    // Three motes start a third of a cycle apart. They sit at the left edge, the
                    // right edge and above the middle, and each rises 8 as it fades over its last
                    // third.
                    float mote = Mathf.PosMod(stepT * 0.9f + i / 3f, 1);
                    var behind = body.Position;
                    float along = i == 0 ? 0 : i == 1 ? w : w * 0.5f;
                    var spot = (behind + new Vector2(along, i == 2 ? -6 : h * 0.3f)
                                         + new Vector2(0, -mote * 8)).Round();
                    float fade = alpha * Mathf.Min(1, (1 - mote) * 3);
                    // The sprite frame follows the mote's progress, so it plays once per rise.
                    if (!PixelCanvas.On || !PmdFx.Draw(canvas, "Icy_Wind_Particle",
                        (int)(mote * PmdFx.Frames("Icy_Wind_Particle")), spot,
                        new Color(1, 1, 1, fade), 1, center: false))
                    {
                        // A small cross drawn by hand.
                        canvas.DrawRect(new Rect2(spot - new Vector2(3, 1), new Vector2(6, 2)),
                                        new Color(Colors.White, fade));
                        canvas.DrawRect(new Rect2(spot - new Vector2(1, 3), new Vector2(2, 6)),
                                        new Color(Colors.White, fade));
                    }
                }
                break;
            }
            case RacerStatus.Paralysis:
                // A bolt striking down over his head, flashing on and off.
                if (Mathf.PosMod(stepT * DuelSeconds, 1) >= 0.4f) break;
                // The bolt's x jumps within ±8 of centre, to a new noise value each time stepT *
                // 2.5 reaches another integer.
                DrawBolt(canvas, at + new Vector2(-8 + 16 * Noise((int)(stepT * 2.5f)), -26),
                         new Vector2(0.3f, 1).Normalized(), pad - 12,
                         new Color(color, alpha), new Color(border, alpha));
                break;
            // Three electric orbs circling his head, each with a tail and a fiery tip.
            case RacerStatus.Confused:
            {
                // The orbit radius is 80% of his size, kept within 12..20. The vertical swing of
                // 4.5 flattens the circle into an ellipse above his head.
                float orbit = Mathf.Clamp(size * 0.8f, 12, 20);
                var core = TypeColor("electric");
                var edge = core.Darkened(0.7f);
                for (int i = 0; i < 3; i++)
                {
                    float turn = stepT * 4 + i * Mathf.Tau / 3;   // about once each 1.6 seconds
                    var bolt = at + new Vector2(Mathf.Cos(turn) * orbit,
                                                -13 + Mathf.Sin(turn) * 4.5f);
                    // The tail flips side as the orb passes between the front and back halves of
                    // its orbit, so it always trails the orb.
                    float step = Mathf.Sin(turn) > 0 ? -1 : 1;
                    var teardrop = bolt + new Vector2(step * 4, -2.5f);
                    var tip = bolt + new Vector2(-step * 5, -5 + 3 * Mathf.Sin(stepT * 30 + i));
                    // All dark outlines come before the cores so the cores cover them. The
                    // fire-coloured wedge sits between the two layers.
                    canvas.DrawCircle(bolt, 6, new Color(edge, alpha));
                    canvas.DrawCircle(teardrop, 4.5f, new Color(edge, alpha));
                    canvas.DrawColoredPolygon(new[]
                    {
                        teardrop + new Vector2(step * 2.5f, -2), teardrop + new Vector2(step * 7.5f, 0.5f),
                        teardrop + new Vector2(step * 2.5f, 2),
                    }, new Color(TypeColor("fire"), alpha));
                    canvas.DrawCircle(bolt, 4.5f, new Color(core, alpha));
                    canvas.DrawCircle(teardrop, 3, new Color(core, alpha));
                    canvas.DrawCircle(teardrop + new Vector2(step, -0.5f), 1, new Color(edge, alpha));
                    canvas.DrawLine(bolt + new Vector2(-step, -1.5f), tip, new Color(edge, alpha), 3);
                }
                break;
            }
        }
    }

    // A zigzag bolt from a point along a direction, outlined.
    static void DrawBolt(CanvasItem canvas, Vector2 at, Vector2 dir, float length, Color color, Color edge)
    {
        // The kinks swing 22% of the length out to each side, at 35% and 60% along the bolt.
        var side = dir.Orthogonal() * length * 0.22f;
        var points = new[]
        {
            at, at + dir * length * 0.35f + side, at + dir * length * 0.6f - side, at + dir * length,
        };
        // A 6-wide edge under a 3-wide colour gives the bolt its outline.
        canvas.DrawPolyline(points, edge, 6f);
        canvas.DrawPolyline(points, color, 3f);
    }

    // A repeatable pseudo-random value in [0, 1) for an integer.
    static float Noise(int n) => Mathf.PosMod(Mathf.Sin(n * 12.9898f) * 43758.547f, 1f);

    // A stat change: red arrows rising beside him for a rise, blue ones falling for a drop.
    void DrawStatChange()
    {
        // Only a stored true counts as a rise; false or null draws a drop.
        bool up = _statUp == true;
        float bodyHeight = Mathf.Max(16, _footY - _headY);
        float size = Mathf.Clamp(bodyHeight * 0.5f, 14, 34);
        // Red fill with a dark red outline for a rise, blue with dark blue for a drop.
        var gold = new Color(up ? "f85838" : "3890f8");
        var tone = new Color(up ? "601008" : "0c2460");
        // Flow flips the arrow shape and its direction of travel, so a rise points and moves up
        // and a drop points and moves down.
        float flow = up ? -1f : 1f;
        for (int i = 0; i < 6; i++)
        {
            // The six arrows start 0.08 apart and each lasts 0.5 of stepped age. At stepped age
            // 0.3, arrow 2 is at (0.3 - 0.16) / 0.5 = 0.28.
            float phase = (Step(_statAge) - i * 0.08f) / 0.5f;
            if (phase < 0 || phase > 1) continue;
            // Each arrow fades in over its first sixth and out over its last third.
            float alpha = Mathf.Min(1, phase * 6) * Mathf.Min(1, (1 - phase) * 3);
            // Arrows alternate sides, and each later pair sits 2 farther out. A rise travels up
            // from just above his feet; a drop travels down from his head.
            var at = new Vector2((i % 2 == 0 ? 1 : -1) * (size + 4 + (i / 2) * 2),
                up ? _footY - 6f - phase * (bodyHeight + 6) : _headY - 2 + phase * (bodyHeight + 4));
            var bolt = new[]
            {
                at + new Vector2(0, 8f * flow), at + new Vector2(7, 1f * flow),
                at + new Vector2(3, 1f * flow), at + new Vector2(3, -7f * flow),
                at + new Vector2(-3, -7f * flow), at + new Vector2(-3, 1f * flow),
                at + new Vector2(-7, 1f * flow), at + new Vector2(0, 8f * flow),
            };
            // The fill drops the repeated last point. The outline keeps it so the shape closes.
            // Both draw on _fx, not on a passed canvas.
            _fx.DrawColoredPolygon(bolt[..^1], new Color(gold, alpha));
            _fx.DrawPolyline(bolt, new Color(tone, alpha), 2f);
        }
    }

    // A star with the given number of points, filled, outlined or both.
    public static void DrawStar(CanvasItem canvas, Vector2 centre, float outer, float inner,
                                int points, float turn, Color? fill, Color? edge, float width = 4)
    {
        // A zero or negative outer radius draws nothing.
        if (outer <= 0) return;
        // Vertices alternate between the outer and inner radius, Pi / points apart. Four points
        // give eight vertices 45 degrees apart, starting at angle turn. The extra slot closes the
        // outline.
        var star = new Vector2[points * 2 + 1];
        for (int i = 0; i < points * 2; i++)
            star[i] = centre + Vector2.Right.Rotated(turn + i * Mathf.Pi / points)
                                 * (i % 2 == 0 ? outer : inner);
        star[^1] = star[0];
        // A null fill or null edge skips that part of the star.
        if (fill is { } f) canvas.DrawColoredPolygon(star[..^1], f);
        if (edge is { } e) canvas.DrawPolyline(star, e, width);
    }

    // One flame: a ball with a lick going up from it, the core drawn smaller inside it.
    public static void DrawFlame(CanvasItem canvas, Vector2 at, float size, Color outer, Color core)
    {
        // Each part is a circle with a triangle on it that rises 2.6 times the radius. The core is
        // half size and shifted 30% of the size down, so the outer colour shows around it.
        canvas.DrawCircle(at, size, outer);
        canvas.DrawColoredPolygon(new[]
        {
            at + new Vector2(-size, 0), at + new Vector2(0, -size * 2.6f), at + new Vector2(size, 0),
        }, outer);
        float inset = size * 0.5f;
        var flame = at + new Vector2(0, size * 0.3f);
        canvas.DrawCircle(flame, inset, core);
        canvas.DrawColoredPolygon(new[]
        {
            flame + new Vector2(-inset, 0), flame + new Vector2(0, -inset * 2.6f),
            flame + new Vector2(inset, 0),
        }, core);
    }

    // An ellipse outlined between two angles.
    public static void DrawEllipse(CanvasItem canvas, Vector2 centre, float rx, float ry,
                                   Color color, float width, float from = 0, float to = Mathf.Tau)
    {
        // A zero or negative radius on either axis draws nothing.
        if (rx <= 0 || ry <= 0) return;
        const int segments = 24;
        // The curve has 24 segments, so 25 points go from angle from to angle to. A full turn
        // closes on itself.
        var points = new Vector2[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            float turn = Mathf.Lerp(from, to, (float)i / segments);
            points[i] = centre + new Vector2(Mathf.Cos(turn) * rx, Mathf.Sin(turn) * ry);
        }
        canvas.DrawPolyline(points, color, width);
    }

    /// <summary>
    /// The box spans his width plus marks, from the highest mark above him down to 6 below his
    /// feet, in his own frame.
    /// </summary>
    public Rect2 Bounds
    {
        get
        {
            // The margin takes the larger of his artwork's width and how far out his badge sits.
            float margin = Mathf.Max(_sprites.HalfWidth * 2f, -Badge.X + RideHeight);
            // When selected the tag sets the top, otherwise the highest mark above him.
            float top = Selected ? _tag.Position.Y - 2 : _headY - Mathf.Max(
                _status != RacerStatus.None ? StatusTop : 6f, Mathf.Max(ItemTop, PlanTop));
            return new Rect2(-margin, top, 2 * margin, _footY + 6 - top);
        }
    }

    /// <summary>Where his battle badge sits in his own frame, sliding down toward the surface
    /// while he is under it.</summary>
    Vector2 Badge => _under > 0
        ? new Vector2(-24f, _footY - StatusTop).Lerp(new Vector2(-4, _footY - (Digging ? MoundHeight : 4f) - 8), _under)
        : new Vector2(-24f, _footY - StatusTop);

    // Pairs up the racers in each rare burst between two of them, giving each pair a colour
    // not in use by another clash at the same time, and adds the layers that draw them.
    public static void AddDuels(RaceResult result, IReadOnlyList<RacerNode> racers)
    {
        var bursts = new List<(double At, int Colour)>();
        foreach (var e in result.Events)
        {
            switch (e.Kind)
            {
                case RaceEventKind.Duel when e.Racer >= 0 && e.Target >= 0 && e.Target != e.Racer:
                {
                    // No two on screen at once on the same colour of star.
                    double at = e.Tick / 20.0;
                    int colour = 0;
                    while (colour < DuelColors.Length - 1
                           && bursts.Exists(s => s.Colour == colour && at - s.At < 2.5)) colour++;
                    bursts.Add((at, colour));
                    racers[e.Racer].Duels.Add((at, racers[e.Target], DuelColors[colour], true));
                    racers[e.Target].Duels.Add((at, racers[e.Racer], DuelColors[colour], false));
                    break;
                }
            }
        }
        foreach (var racer in racers)
        {
            if (racer.Duels.Count == 0) continue;
            racer._duelLayer = new DuelLayer { Racer = racer };
            racer.AddChild(racer._duelLayer);
            racer.MoveChild(racer._duelLayer, racer._sprite.GetIndex());
            if (racer.Duels.Exists(d => d.Clash))
            {
                racer._clashLayer = new ClashLayer { Racer = racer, ZAsRelative = false, ZIndex = 9 };
                racer.AddChild(racer._clashLayer);
            }
        }
    }

    // Picks the duel under way at this moment, if any, and redraws its layers.
    void ShowDuels()
    {
        _duel = null;
        foreach (var d in Duels)
        {
            if (_t < d.At || _t - d.At >= DuelSeconds) continue;
            _duel = d;
            _duelAge = (float)(_t - d.At);
        }
        _duelLayer?.QueueRedraw();
        _clashLayer?.QueueRedraw();   // and his share of any star clash going on right now
    }

    // The star clash between him and his foe: a burst at the midpoint on the first beat, then
    // six sparks thrown outward on every half-second beat.
    void DrawClash(CanvasItem canvas)
    {
        // Needs _duel to hold a value. ShowDuels sets it together with _duelAge, the seconds since
        // the duel began.
        var (_, foe, accent, _) = _duel.Value;
        float cs = _duelAge;
        // Step counts half-second beats, and u is the time into the current one. At 1.2 seconds,
        // step is 2 and u is 0.2. Nothing is drawn after the first 0.35 of a beat.
        int step = (int)(cs / 0.5f);
        float u = cs - step * 0.5f;
        if (u > 0.35f) return;
        var mine = Shield.Center;
        // The foe's shield centre is moved into his frame, so both ends of the clash share one
        // coordinate space.
        var theirs = foe.Position - Position + foe.Shield.Center;
        var midpoint = (mine + theirs) / 2;
        float range = Mathf.Clamp(Mathf.Max(16, _footY - _headY) * 0.5f, 14, 34);
        // The radius is half the gap plus the size his body height gives, capped at 60.
        float radius = Mathf.Min(mine.DistanceTo(theirs) / 2 + range, 60);
        float ease = u / 0.35f;
        var edge = accent.Darkened(0.7f);
        if (step == 0)
        {
            // The opening burst grows to full size within 0.06. It stays opaque for the first half
            // of the beat's visible time, then fades to nothing.
            float grow = Mathf.Min(1, u / 0.06f), dim = Mathf.Min(1, 2 - 2 * ease);
            DrawStar(canvas, midpoint, radius * 1.3f * grow, radius * 0.6f * grow, 8, 0,
                     new Color(Colors.White, dim), new Color(edge, dim));
            DrawStar(canvas, midpoint, radius * 0.85f * grow, radius * 0.4f * grow, 8, 0,
                     new Color(accent, dim), null);
        }
        for (int i = 0; i < 6; i++)
        {
            // The six sparks are spaced 60 degrees apart. Each is turned up to 0.9 radians by
            // noise that changes each beat and differs per racer.
            var direction = Vector2.Right.Rotated(i * Mathf.Tau / 6 + Noise(step * 7 + i + Info.Index * 13) * 0.9f);
            // Sparks fly from 0.4 to 1.5 of the radius and shrink from 9 to 4.5. Their fade, 1 -
            // ease², speeds up near the end.
            var star = (midpoint + direction * radius * (0.4f + 1.1f * ease)).Round();
            float size = 9 * (1 - 0.5f * ease);
            float fade = 1 - ease * ease;
            DrawStar(canvas, star, size + 3, (size + 3) * 0.35f, 4, -Mathf.Pi / 2,
                     new Color(edge, fade), null);
            DrawSparkle(canvas, star, size, new Color(accent.Lightened(0.3f), fade));
        }
    }

    float PantLevel()
    {
        // Panting needs a finish time, a place above zero and the Finished action.
        if (FinishedAt < 0 || Place <= 0 || _action != RacerAction.Finished) return 0;
        // Panting starts 0.8 after the finish and fades linearly to zero over PantSeconds.
        float from = (float)(_t - FinishedAt) - 0.8f;
        if (from < 0 || from >= PantSeconds) return 0;
        // A spent racer pants at full strength, places 1 and 2 at 0.55, any other place at 0.8.
        // Place 1 halfway through gives 0.5 * 0.55 = 0.275.
        return (1 - from / PantSeconds) * (Spent ? 1f : Place < 3 ? 0.55f : 0.8f);
    }
    /// <summary>
    /// True from 0.25 after finishing while speed is above 2 and below RideHeight.
    /// </summary>
    bool PullingUp => _action == RacerAction.Finished && FinishedAt >= 0 && _t - FinishedAt > 0.25
        && _speed > 2f && _speed < RideHeight;

    // Gives him the ghost shader, with a second sprite drawing his outline over his front legs.
    void Haunt()
    {
        var shader = GD.Load<Shader>("res://shaders/racer_ghost.gdshader");
        // The body and the outline each get their own ShaderMaterial on the same shader. That way,
        // setting "body" false changes only the outline.
        _sprite.Material = new ShaderMaterial { Shader = shader };
        var line = new ShaderMaterial { Shader = shader };
        line.SetShaderParameter("body", false);
        // The outline sprite at ZIndex 2 starts empty; TraceGhost gives it a texture and frame.
        _ghostLine = new Sprite2D
        {
            Material = line,
            TextureFilter = TextureFilterEnum.Nearest, Centered = false, RegionEnabled = true,
            ZIndex = 2,
        };
        AddChild(_ghostLine);
        // A ghost drops his front badge and round shadow.
        _front.Badge = false;
        RoundShadow = 0;
    }

    /// <summary>The ghost's line follows his drawn frame, whatever the sim flipped or offset.</summary>
    void TraceGhost()
    {
        // Does nothing until Haunt has made the outline sprite.
        if (_ghostLine == null) return;
        // Every property that changes where or how the frame is drawn is copied, including
        // visibility. The copy matches only if this runs after _sprite has its current frame.
        _ghostLine.Texture = _sprite.Texture;
        _ghostLine.RegionRect = _sprite.RegionRect;
        _ghostLine.Offset = _sprite.Offset;
        _ghostLine.Position = _sprite.Position;
        _ghostLine.Rotation = _sprite.Rotation;
        _ghostLine.Scale = _sprite.Scale;
        _ghostLine.Skew = _sprite.Skew;
        _ghostLine.FlipH = _sprite.FlipH;
        _ghostLine.Visible = _sprite.Visible;
    }

    public void Tag(string text, Color? fill = null)
    {
        // Repeated calls with the same text and fill leave the label untouched.
        if (text == _tagText && fill == _tagFill) return;
        _tagText = text;
        _tagFill = fill;
        // A null text falls back to his species' name.
        _tag.Text = text ?? GameText.Name(Info.Species);
        if (fill is Color f)
        {
            // A fill gets a box with 3-pixel corners and 5 by 1 margins, and the text outline is
            // turned off.
            var style = new StyleBoxFlat { BgColor = f };
            style.ContentMarginLeft = style.ContentMarginRight = 5;
            style.ContentMarginTop = style.ContentMarginBottom = 1;
            style.SetCornerRadiusAll(3);
            _tag.AddThemeStyleboxOverride("normal", style);
            _tag.AddThemeConstantOverride("outline_size", 0);
        }
        else
        {
            // Without a fill, the theme's box comes back and the text gets a 4-wide outline.
            _tag.RemoveThemeStyleboxOverride("normal");
            _tag.AddThemeConstantOverride("outline_size", 4);
        }
        // Resizes the label so it shrinks as well as grows to fit the new text.
        _tag.ResetSize();
    }

    // Moves his tag up by a number of screen pixels, whatever the canvas scale.
    public void LiftTag(float pixels)
    {
        // The vertical scale on screen turns pixels into local units: with scale 2, lifting 10
        // pixels moves the tag 5. A hidden tag or a scale of zero or less leaves it in place.
        float scale = _tag.GetGlobalTransformWithCanvas().Y.Y;
        if (_tag.Visible && scale > 0)
            _tag.Position -= new Vector2(0, pixels / scale);
    }
}
