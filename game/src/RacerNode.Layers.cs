/*
 * Nested Node2D layers each keep a reference to their RacerNode and, in _Draw, read its state to
 * decide what to paint over or around the racer. Some layers hand the drawing to the racer's own
 * draw helpers, passing themselves as the canvas. The trail and duel layers instead redraw the
 * racer's sprite region, shifted and tinted, and then reset the transform. Racer is dereferenced
 * without a null check, so it must be set before any layer draws. TrailLayer reads its flags in
 * _Ready, so they must be set before it enters the tree.
 */
using System;
using System.Linq;
using Godot;
using TorsaTec.Art;

namespace TorsaTec.Game;

public partial class RacerNode
{
    private partial class AuraLayer : Node2D
    {
        /// <summary>
        /// Paints the texture as a flat silhouette: the vertex colour's RGB, with the texture's
        /// alpha scaled by the colour's alpha. DuelLayer uses it for its outlines.
        /// </summary>
        internal static readonly Shader Flat = new() { Code = "shader_type canvas_item;\n"
            + "void fragment() { COLOR = vec4(COLOR.rgb, texture(TEXTURE, UV).a * COLOR.a); }" };

        // The eight ways a copy of the sprite is pushed out; the aura's edge is their union.
        private static readonly Vector2[] Spread =
        [
            new(1f, 0f), new(-1f, 0f), new(0f, 1f), new(0f, -1f),
            new(0.7f, 0.7f), new(-0.7f, 0.7f), new(0.7f, -0.7f), new(-0.7f, -0.7f),
        ];
        // Reach in pixels and colour, outermost first so each nearer ring lands over the last:
        // the fired-up red fading out, orange, then a hot yellow edge.
        private static readonly (float, Color)[] Rings =
        [
            (5f, new Color("f85830", 0.35f)),
            (3f, new Color("ff9a3c", 0.6f)),
            (1.5f, new Color("ffe08a", 0.85f)),
        ];
    }

    private partial class TrailLayer : Node2D
    {
        /// <summary>
        /// Pushes the texture's colours 40% toward the draw colour and multiplies its alpha by the
        /// colour's alpha.
        /// </summary>
        private static readonly Shader Wash = new() { Code = "shader_type canvas_item;\n"
            + "varying vec4 tint;\n"
            + "void vertex() { tint = COLOR; }\n"
            + "void fragment() { vec4 c = texture(TEXTURE, UV); COLOR = vec4(mix(c.rgb, tint.rgb, 0.4), c.a * tint.a); }" };

        public RacerNode Racer;
        public bool Afterimages;
        public bool Kicks;

        public override void _Ready()
        {
            // The tinting material is only applied when afterimages are drawn, so the speed-line
            // and kick modes draw untinted.
            if (Afterimages)
                Material = new ShaderMaterial { Shader = Wash };
            TextureFilter = TextureFilterEnum.Nearest;
        }

        /// <summary>
        /// Kicks overrides every other mode. Otherwise nothing is drawn unless the spurt is moving,
        /// and SpeedFx.HeadOn suppresses only the afterimages, not the speed lines.
        /// </summary>
        public override void _Draw()
        {
            RacerNode racer = Racer;
            if (Kicks)
            {
                racer.DrawKicks(this);
                return;
            }
            if (!racer.SpurtMoving)
                return;
            if (!Afterimages)
            {
                racer.DrawSpeedLines(this);
                return;
            }
            if (SpeedFx.HeadOn)
                return;
            Sprite2D sprite = racer._sprite;
            Rect2 region = sprite.RegionRect;
            // The farther copy, at step 2, is drawn first so the nearer copy lands over it. With
            // _motion (1,0) and a SpurtGap of 3, the copies sit 6 px and 3 px behind the sprite,
            // rounded to whole pixels.
            for (int step = 2; step >= 1; step--)
            {
                DrawSetTransform(sprite.Position - (racer._motion * racer.SpurtGap * step).Round(), 0f, sprite.Scale);
                DrawTextureRectRegion(sprite.Texture, new Rect2(sprite.Offset, region.Size), region,
                    new Color(racer.SpurtTint.Lightened(0.3f), step == 1 ? WaveSeconds : 0.4f), false, true);
            }
            // Restores the identity transform so later draw calls on this canvas are not offset.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    private partial class FlareLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            if (racer._flare >= 0f)
                racer.DrawAbility(this, true);
            if (racer._spell != null)
                racer.DrawSpell(this, true);
            if (racer._signature != null)
                racer.DrawSignature(this, true);
            // DrawCasts has no guard of its own here, unlike the other calls.
            racer.DrawCasts(this, true);
            if (racer._move != null)
                racer.DrawMove(this, true);
            if (racer._plan >= 0f)
                racer.DrawEmote(this);
        }
    }

    private partial class DuelLayer : Node2D
    {
        // The eight neighbours of a pixel; the first five leave out the three below.
        private static readonly Vector2[] Around =
        [
            new(-1f, 0f), new(1f, 0f), new(0f, -1f), new(-1f, -1f),
            new(1f, -1f), new(0f, 1f), new(-1f, 1f), new(1f, 1f),
        ];

        public RacerNode Racer;

        public override void _Ready()
        {
            Material = new ShaderMaterial { Shader = AuraLayer.Flat };
            TextureFilter = TextureFilterEnum.Nearest;
        }

        public override void _Draw()
        {
            RacerNode racer = Racer;
            Sprite2D sprite = racer._sprite;
            if (racer._duel is not { } duel || !sprite.Visible || sprite.Texture == null)
                return;
            float age = racer._duelAge;
            // Near either end of the duel the outline thins. Within 0.08 s of the start or end it
            // has one ring, and within 0.16 s it has two. At age 0.1, for example, rings is 2.
            int rings = age < 0.08f || DuelSeconds - age < 0.08f ? 1
                : age < 0.16f || DuelSeconds - age < 0.16f ? 2 : 3;
            // For the first 0.1 s of every 0.5 s the middle ring flashes 60% of the way toward
            // white.
            Color pulse = age % 0.5f < 0.1f ? duel.Item3.Lerp(Colors.White, 0.6f) : duel.Item3;
            (float Width, Color Colour)[] outline =
            [
                (6f, duel.Item3.Darkened(0.75f)),
                (4f, pulse),
                (2f, Colors.White),
            ];
            Rect2 region = sprite.RegionRect;
            var rect = new Rect2(sprite.Offset, region.Size);
            // While submerged, only the first five offsets are used, leaving out those pointing
            // below the sprite.
            int sides = racer._submerged > 0f ? 5 : Around.Length;
            // Starting at 3 - rings keeps the innermost rings. One ring draws only the 2 px white
            // edge, and wider rings are drawn first so narrower ones cover them.
            for (int ring = 3 - rings; ring < outline.Length; ring++)
                for (int side = 0; side < sides; side++)
                {
                    DrawSetTransform(sprite.Position + Around[side] * outline[ring].Width, 0f, sprite.Scale);
                    DrawTextureRectRegion(sprite.Texture, rect, region, outline[ring].Colour, false, true);
                }
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    private partial class ClashLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            // The clash effect is drawn only while a duel exists and its Item4 flag is set.
            if (Racer._duel is { } duel && duel.Item4)
                Racer.DrawClash(this);
        }
    }

    private partial class BalloonLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            if (!racer._balloon)
                return;
            Vector2 at = racer.BalloonAt;
            Vector2 knot = at + new Vector2(0f, 15f);
            // Body height is at least 16. A height of 40 puts the hand 10 px left of the racer and
            // 16 px below _headY.
            float height = Mathf.Max(16f, racer._footY - racer._headY);
            var hand = new Vector2(-Mathf.Clamp(height * 0.25f, 6f, 16f), racer._headY + height * 0.4f);
            // The string's midpoint sways by at most 2 whole pixels. The racer's index shifts the
            // phase, so different racers sway out of step.
            float sway = Mathf.Round(2f * Mathf.Sin((float)racer._t * 5f + racer.Info.Index));
            DrawPolyline([knot, knot.Lerp(hand, 0.5f) + new Vector2(sway, 0f), hand], new Color("f0f0f0"), 2f);
            // The 22×26 balloon is drawn from 11 px up and left of BalloonAt, so the knot 15 px
            // below the anchor sits near its lower edge.
            DrawTextureRect(BalloonTexture(), new Rect2(at - new Vector2(11f, 11f), new Vector2(22f, 26f)), false);
        }
    }

    private partial class MarkLayer : Node2D
    {
        public RacerNode Racer;

        public override void _Draw()
        {
            RacerNode racer = Racer;
            // Each mark is checked on its own, so several can show at once.
            if (racer._angry >= 0f)
                racer.DrawAngry(this);
            if (racer._gap >= 0f)
                racer.DrawGap(this);
            if (racer.ShockShowing)
                racer.DrawShock(this);
        }
    }
}
