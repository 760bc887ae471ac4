/*
 * Computes integer trigger values for one racer at one tick of a recorded race, and draws two
 * sprite highlight effects. Of reads the racer's state from Frames[t] and returns 0/1 flags for
 * segment kind, weather and ground, counts of nearby racers, or values such as progress percent,
 * stamina and lane. Rank changes and bumps are judged against a window of Tps ticks before t. The
 * shine and twinkle layers both read Racer.Glint and draw their effect only while its progress is
 * non-negative.
 */
using System;

namespace TorsaTec.Game;

using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

public partial class RacerNode : Node2D
{
    private sealed partial class PassiveTrack
    {
        // Counts the racers that are inside the slipstream range of another on the same straight-running segment:
        // ahead of this racer, or, when drafted, behind it.
        private int Slips(RacerFrame[] f, int i, bool drafted)
        {
            int count = 0;
            for (int j = 0; j < f.Length; j++)
            {
                // If this racer has finished, every pair is skipped, so the count is zero.
                if (j == i || f[j].Action == RacerAction.Finished || f[i].Action == RacerAction.Finished) continue;
                // When drafted is true the roles swap: this racer becomes the front and each other
                // racer is tested as the one following it.
                RacerFrame back = drafted ? f[j] : f[i], front = drafted ? f[i] : f[j];
                if (back.Segment != front.Segment || back.OnAlt != front.OnAlt) continue;
                if (Kind(back) is not (SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)) continue;
                // A positive gap means the front racer really is ahead; a negative or zero gap
                // never counts.
                double gap = (front.Pos - back.Pos).ToDouble();
                // The 0.5 lower bound skips racers level with each other. Example: back at 10.0
                // and front at 12.0 in lanes 4 and 5 count when _draftRange is above 2.0.
                if (gap > 0.5 && gap < _draftRange && Math.Abs((front.Lane - back.Lane).ToDouble()) < 1.5) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the value of trigger variable v for racer i at tick t, which must index
        /// _r.Frames; unknown variables give 0.
        /// </summary>
        public int Of(int t, int i, Trigger.Var v)
        {
            Frame frame = _r.Frames[t];
            RacerFrame[] f = frame.Racers;
            RacerFrame me = f[i];
            double pos = me.Pos.ToDouble();

            // Counts other unfinished racers on the same segment and route whose signed gap
            // (positive means ahead of this racer) satisfies the predicate.
            int Near(Func<RacerFrame, double, bool> near)
            {
                int count = 0;
                for (int j = 0; j < f.Length; j++)
                    if (j != i && f[j].Action != RacerAction.Finished && f[j].Segment == me.Segment && f[j].OnAlt == me.OnAlt
                        && near(f[j], (f[j].Pos - me.Pos).ToDouble()))
                        count++;
                return count;
            }

            int Corner()
            {
                // Corners count only when enabled, on the main route and on a running-type
                // segment; otherwise the bend strength is 0.
                if (!_corners || me.OnAlt || Kind(me) is not (SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)) return 0;
                return Math.Abs(_r.Course.Segments[(int)me.Segment].Bend);
            }

            switch (v)
            {
                case Trigger.Var.Start:
                    return t == 0 ? 1 : 0;
                case Trigger.Var.Phase:
                    // Splits the course into thirds. With _total 900, pos 250 gives 0 and pos 400
                    // gives 1, since 1200 is at least 900 but below 1800.
                    return pos * 3d < _total ? 0 : pos * 3d < _total * 2d ? 1 : 2;
                case Trigger.Var.Progress:
                    // Floors the percentage and clamps it to 0–100. Example: pos 450 of 900 gives
                    // 50.
                    return (int)Math.Clamp(Math.Floor(pos * 100d / _total), 0d, 100d);
                case Trigger.Var.Run:
                    return Kind(me) == SegmentKind.Run ? 1 : 0;
                case Trigger.Var.Climb:
                    return Kind(me) == SegmentKind.Climb ? 1 : 0;
                case Trigger.Var.Hazard:
                    return Kind(me) == SegmentKind.Hazard ? 1 : 0;
                case Trigger.Var.Swim:
                    return Kind(me) == SegmentKind.Swim ? 1 : 0;
                case Trigger.Var.Fly:
                    return Kind(me) == SegmentKind.Fly ? 1 : 0;
                case Trigger.Var.Final:
                    return Kind(me) == SegmentKind.Final ? 1 : 0;
                case Trigger.Var.Chased:
                    // Chased means a faster racer is behind within 3 units.
                    return Near((o, gap) => gap < 0d && gap >= -3d && o.Speed > me.Speed) > 0 ? 1 : 0;
                case Trigger.Var.Blocked:
                    // Blocked means a slower racer is ahead within 2.5 units and less than one
                    // lane away.
                    return Near((o, gap) => gap > 0d && gap < 2.5 && Math.Abs((o.Lane - me.Lane).ToDouble()) < 1d && o.Speed < me.Speed) > 0 ? 1 : 0;
                case Trigger.Var.Near:
                    // Returns the count of racers within 3 units either way, not a flag.
                    return Near((_, gap) => Math.Abs(gap) <= 3d);
                case Trigger.Var.Overtaking:
                    // Compares the rank with the frame Tps ticks earlier; before tick Tps there is
                    // no such frame, so 0 is returned.
                    return t < Tps || me.Rank >= _r.Frames[t - Tps].Racers[i].Rank ? 0 : 1;
                case Trigger.Var.Overtaken:
                    return t < Tps || me.Rank <= _r.Frames[t - Tps].Racers[i].Rank ? 0 : 1;
                case Trigger.Var.BumpedHard:
                case Trigger.Var.Bumped:
                    // Both bump variables use the same test: a recorded touch in the window (t -
                    // Tps, t].
                    return _touchTicks[i].Exists(x => x <= t && x > t - Tps) ? 1 : 0;
                case Trigger.Var.Stamina:
                    return me.StaminaPercent;
                case Trigger.Var.Bend:
                    return Corner();
                case Trigger.Var.BendRight:
                    // Needs a live corner and a positive bend sign; BendLeft below mirrors this
                    // with a negative sign.
                    return Corner() <= 0 || _r.Course.Segments[(int)me.Segment].Bend <= 0 ? 0 : 1;
                case Trigger.Var.BendLeft:
                    return Corner() <= 0 || _r.Course.Segments[(int)me.Segment].Bend >= 0 ? 0 : 1;
                case Trigger.Var.Banked:
                    return Corner() <= 0 || !_r.Course.Segments[(int)me.Segment].Banked ? 0 : 1;
                case Trigger.Var.LeftHanded:
                    return _handed < 0 ? 1 : 0;
                case Trigger.Var.RightHanded:
                    return _handed > 0 ? 1 : 0;
                case Trigger.Var.Lane:
                {
                    double lane = me.Lane.ToDouble();
                    // Lane is measured from the rail side: a non-negative rail direction flips it
                    // as 11 - lane. The segment index is clamped into the array. Example: lane 3.4
                    // on such a segment gives 7.6, which rounds to 8.
                    double fromRail = _railDirs[Math.Clamp((int)me.Segment, 0, _railDirs.Length - 1)] >= 0 ? 11d - lane : lane;
                    return (int)Math.Clamp(Math.Floor(fromRail + 0.5), 0d, 11d);
                }
                case Trigger.Var.Duel:
                    // A duel is active over the half-open tick range [Item1, Item2).
                    return _duels[i].Exists(d => t >= d.Item1 && t < d.Item2) ? 1 : 0;
                case Trigger.Var.Clear:
                    return frame.Weather == Weather.Clear ? 1 : 0;
                case Trigger.Var.Rain:
                    return frame.Weather == Weather.Rain ? 1 : 0;
                case Trigger.Var.Sun:
                    return frame.Weather == Weather.Sun ? 1 : 0;
                case Trigger.Var.Sandstorm:
                    return frame.Weather == Weather.Sandstorm ? 1 : 0;
                case Trigger.Var.Snow:
                    return frame.Weather == Weather.Snow ? 1 : 0;
                case Trigger.Var.ToxicMarsh:
                    return Ground(me) == Hazard.ToxicMarsh ? 1 : 0;
                case Trigger.Var.Mud:
                    return Ground(me) == Hazard.Mud ? 1 : 0;
                case Trigger.Var.TallGrass:
                    return Ground(me) == Hazard.TallGrass ? 1 : 0;
                case Trigger.Var.Embers:
                    return Ground(me) == Hazard.Embers ? 1 : 0;
                case Trigger.Var.Ice:
                    return Ground(me) == Hazard.Ice ? 1 : 0;
                case Trigger.Var.Sand:
                    return Ground(me) == Hazard.Sand ? 1 : 0;
                case Trigger.Var.Downhill:
                    return me.OnAlt || !_r.Course.Segments[(int)me.Segment].Downhill ? 0 : 1;
                case Trigger.Var.Drafting:
                    return Slips(f, i, false) > 0 ? 1 : 0;
                case Trigger.Var.Drafted:
                    // Unlike Drafting, this returns how many racers are drafting behind this one.
                    return Slips(f, i, true);
                default:
                    return 0;
            }
        }
    }

    private partial class OwnLayer : Node2D { public RacerNode Racer; public override void _Draw() { Racer._fx = this; Racer.DrawOwn(); } }
    /// <summary>
    /// Column bounds of the visible frame, with a per-column top row in Tops; a negative entry
    /// marks a column the twinkle search passes over.
    /// </summary>
    private sealed record FrameShape(int Left, int Top, int Right, int Bottom, int[] Tops);
    private partial class ShineLayer : Node2D
    {
        public RacerNode Racer;
        private ShaderMaterial _material;

        /// <summary>
        /// Lights a diagonal band where band - x - y falls in [0,5) at alpha 0.9, with a thinner
        /// trailing stripe in [6,8) at 0.6. Only texels with alpha of at least 0.5 are lit, and the
        /// vertex colour tints the result.
        /// </summary>
        private static readonly Shader Sweep = new()
        {
            Code = "shader_type canvas_item;\nuniform vec2 origin;\nuniform float band;\nvarying vec4 tint;\nvoid vertex() { tint = COLOR; }\nvoid fragment() {\n"
                + "  vec2 texel = floor(UV / TEXTURE_PIXEL_SIZE) - origin;\n"
                + "  float d = band - texel.x - texel.y;\n"
                + "  float a = d >= 0.0 && d < 5.0 ? 0.9 : d >= 6.0 && d < 8.0 ? 0.6 : 0.0;\n"
                + "  COLOR = vec4(tint.rgb, tint.a * a * step(0.5, texture(TEXTURE, UV).a));\n}",
        };

        public override void _Ready()
        {
            // Each layer gets its own material, so its origin and band parameters do not leak to
            // other racers sharing the shader.
            _material = new ShaderMaterial { Shader = Sweep };
            Material = _material;
            TextureFilter = TextureFilterEnum.Nearest;
        }

        public override void _Draw()
        {
            RacerNode r = Racer;
            Sprite2D sprite = r._sprite;
            var (progress, stretch) = r.Glint;
            // The shine occupies only the first 0.3 of glint progress.
            if (progress < 0f || progress >= 0.3f || !sprite.Visible || sprite.Texture == null) return;
            Rect2I region = r.SpriteRegion;
            FrameShape shape = ShapeOf(sprite.Texture, region);
            if (shape == null) return;
            // The sweep starts just before the frame's first diagonal and ends 9 past its last, so
            // the trailing stripe also clears the sprite. Example: bounds 2,3,20,30 give 4 to 59;
            // at progress 0.15 the band is 31.
            float from = shape.Left + shape.Top - 1, to = shape.Right + shape.Bottom + 9;
            // The origin makes texel coordinates relative to the frame's region within the atlas.
            _material.SetShaderParameter("origin", (Vector2)region.Position);
            _material.SetShaderParameter("band", Mathf.Floor(Mathf.Lerp(from, to, progress / 0.3f)));
            DrawSetTransform(sprite.Position, 0f, sprite.Scale);
            // Rare racers cycle through Prism by stretch, lightened 30% toward white.
            Color tint = r._rare ? Prism[stretch % Prism.Length].Lerp(Colors.White, 0.3f) : new Color("fffbe8");
            DrawTextureRectRegion(sprite.Texture, new Rect2(sprite.Offset, sprite.RegionRect.Size), sprite.RegionRect, tint);
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }
    private partial class GlintLayer : Node2D
    {
        public RacerNode Racer;
        public override void _Draw()
        {
            RacerNode r = Racer;
            Sprite2D sprite = r._sprite;
            (float progress, int stretch) = r.Glint;
            if (progress < 0f || !sprite.Visible || sprite.Texture == null) return;
            FrameShape shape = ShapeOf(sprite.Texture, r.SpriteRegion);
            if (shape == null) return;
            // Places the drawing origin at the sprite's region corner, so shape coordinates map
            // directly to texels.
            DrawSetTransform(sprite.Position + sprite.Offset * sprite.Scale, 0f, sprite.Scale);
            // lastX starts far off so the first twinkle is never nudged.
            int width = shape.Right - shape.Left + 1, lastX = -100;
            for (int k = 0; k < Twinkles.Length; k++)
            {
                // The first twinkle keeps its spread within 0.15 + 0.4 times the noise value;
                // later ones use the raw noise.
                float spread = k == 0 ? 0.15f + 0.4f * Noise(stretch * 5 + r.Info.Index) : Noise(stretch * 5 + k + r.Info.Index * 3);
                int offsetX = shape.Left + (int)(width * spread);
                // Twinkles closer than 4 columns are pushed 5 columns apart, clamped to the frame.
                if (Mathf.Abs(offsetX - lastX) < 4) offsetX = Mathf.Clamp(offsetX + (offsetX < lastX ? -5 : 5), shape.Left, shape.Right);
                lastX = offsetX;
                // Each twinkle starts at its own offset and lasts 0.4 of glint progress.
                float twinkleProgress = (progress - Twinkles[k].Item1) / 0.4f;
                if (twinkleProgress is < 0f or >= 1f) continue;
                int column = offsetX, step = 1;
                while (shape.Tops[column] < 0)
                {
                    // Searches outward in alternating steps of +1, -1, +2, -2 until it finds a
                    // column with a top.
                    column = Mathf.Clamp(offsetX + (step % 2 == 1 ? (step + 1) / 2 : -step / 2), shape.Left, shape.Right);
                    step++;
                }
                // Drawn one row below the column's top; rare racers get a per-twinkle Prism
                // colour.
                DrawTwinkle(this, new Vector2I(column, shape.Tops[column] + 1), TwinkleReach(Twinkles[k].Item2, twinkleProgress), r._rare ? (Color?)Prism[(stretch * Twinkles.Length + k) % Prism.Length] : null);
            }
            // Resets the transform so later drawing on this layer is unscaled.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }
    private partial class BurstLayer : Node2D
    {
        public RacerNode Racer;
    }
}
