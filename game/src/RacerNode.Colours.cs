using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// The per-racer node. This part holds its colours, its pixel art and the
/// overlay layers drawn above the mon.
public partial class RacerNode : Node2D
{
    // The game's own twelve racer tints.
    public static readonly Color[] Palette = new[]
    {
        new Color("e53e3e"), new Color("dd6b20"), new Color("d69e2e"), new Color("38a169"),
        new Color("319795"), new Color("3182ce"), new Color("5a67d8"), new Color("805ad5"),
        new Color("d53f8c"), new Color("718096"), new Color("2d3748"), new Color("f6e05e")
    };

    private static readonly Color WindShade = new Color("5a6f8f");
    private static readonly Color PhaseColor = new(1.5f, 1.35f, 1.9f, 0.55f);
    private static readonly Color SpurtColor = new Color("a8e0f8");
    private static readonly string[] Roulette =
        { "fire", "water", "grass", "electric", "ice", "psychic", "fighting",
          "poison", "ground", "flying", "bug", "rock", "ghost", "dragon", "fairy", "normal" };
    private static readonly Color StarInk = new Color("181828");
    private static readonly Color ProtectColor = new Color("90f0b8");
    private static readonly Color FrozenTint = new Color("b4dcff");

    // The frozen body: a sky-blue fill with a pale top band and a darker
    // shaded base under a navy outline.
    private static readonly Color IceBody = new Color("a8e4f6");
    private static readonly Color IceTop = new Color("e8fbff");
    private static readonly Color IceShade = new Color("4f9fd0");
    private static readonly Color IceEdge = new Color("1d5a8c");
    private static readonly Color FiredColor = new Color("f85830");

    // Four contestant tints for tournament duels.
    private static readonly Color[] DuelColors =
        { new Color("f858a8"), new Color("48b8f8"), new Color("a8e048"), new Color("f8a830") };
    public static readonly Color GhostPink = new Color("f0457a");

    /// Held-item icon names by item id; OutlinedIcons caches their outlined
    /// textures.
    private static readonly Dictionary<string, string> ItemIcons = new()
    {
        ["sitrus-berry"] = "Berry_Sitrus", ["salac-berry"] = "Berry_Salac",
        ["lum-berry"] = "Berry_Lum", ["quick-claw"] = "Claw_White",
        ["power-herb"] = "Herb_Red", ["mental-herb"] = "Herb_Blue",
        ["focus-sash"] = "Belt_White", ["weakness-policy"] = "Tag_White",
        ["kings-rock"] = "Crown_Yellow",
    };
    /// <summary>
    /// OutlinedIcons is static, so built icon textures are shared by all racers for the whole run.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> OutlinedIcons = new();

    /// Pixel art for the balloon: '#' outline, 'r' body, 'w' highlight,
    /// 's' shade.
    private static readonly string[] BalloonArt =
    {
        "...#####...",
        ".##rrrrr##.",
        "#rwwrrrrrs#",
        "#rwrrrrrrs#",
        "#rrrrrrrrs#",
        "#rrrrrrrrs#",
        "#rrrrrrrss#",
        ".#rrrrrss#.",
        "..#rrsss#..",
        "...##s##...",
        "....###....",
        "...#rrr#...",
        "...#####..."
    };
    private static readonly string[] ShockArt =
    {
        "...###########...",
        "..#wwwwwwwwwws#..",
        ".#wwwwwwwwwwwws#.",
        "#wwwrrdwwrrdwwws#",
        "#wwwrrdwrdwrdwws#",
        "#wwwrrdwwwwrdwws#",
        "#wwwrrdwwwrdwwws#",
        "#wwwwrdwwwrdwwws#",
        "#wwwwwwwwwwwwwws#",
        "#swwrrdwwwrdwwws#",
        ".#swrrdwwwrdwws#.",
        "..#sssssssssss#..",
        "...#ww########...",
        "..#ws#...........",
        "..#w#............",
        "...#............."
    };
    /// <summary>
    /// A fixed rectangle 960 pixels wide centred on the node, leaving room for drawing far beyond
    /// the mon.
    /// </summary>
    private static readonly Rect2 OverReach =
        new Rect2(-480, -480, 960, 960);

    /// Pixel art for the emote: a white speech bubble with a red
    /// exclamation mark, its tail hanging off the lower left.
    private static readonly string[] EmoteArt =
    {
        "...#######...",
        "..#wwwwwws#..",
        ".#wwwwwwwws#.",
        "#wwwwrrdwwws#",
        "#wwwwrrdwwws#",
        "#wwwwrrdwwws#",
        "#wwwwrrdwwws#",
        "#wwwwwrdwwws#",
        "#wwwwwwwwwws#",
        "#swwwrrdwwws#",
        ".#swwrrdwws#.",
        "..#sssssss#..",
        "...#ww####...",
        "..#ws#.......",
        "..#w#........",
        "...#........."
    };

    /// Where the bubble's tail ends in EmoteArt.
    private static readonly Vector2 EmoteTail = new Vector2(3, 15);
    private static readonly Color EmoteDark = new Color("182030");
    /// <summary>
    /// Each twinkle is a pair of a float and an int.
    /// </summary>
    private static readonly (float, int)[] Twinkles = { (0.05f, 6), (0.20f, 4), (0.35f, 3) };
    private static readonly Color ShinyRim = new Color("5a3c00");
    public static readonly Color[] Prism =
    {
        new Color("ff6b8b"), new Color("ffb347"), new Color("ffe95a"), new Color("6bf08f"), new Color("5ad7ff"), new Color("b48cff")
    };
    /// <summary>
    /// Sheet pixel data and frame shapes are cached per texture and region. Each sheet is read back
    /// only once however many racers use it.
    /// </summary>
    private static readonly Dictionary<Texture2D, (byte[] Pixels, int Width)> SheetPixels = new();
    private static readonly Dictionary<(Texture2D sheet, Rect2I region), FrameShape> FrameShapes = new();

    /// Cached star art per radius and rim colour: the coloured pixels and
    /// the dot positions.
    private static readonly Dictionary<(int R, Color? Rim), ((Vector2I P, Color C)[] Art, Vector2I[] Dots)> StarArt = new();
    private static readonly Vector2I[] Sides =
        { Vector2I.Right, Vector2I.Left, Vector2I.Down, Vector2I.Up };
    private static readonly Color HealGreen = new Color("58d878");
    private static readonly Color CopyTint = new(0.94f, 0.86f, 1f);
    public static readonly Color SkillGold = new Color("f8c838");
    private static readonly Color SlowColor = new Color("b45cff");
    private static readonly Color AirCore = new Color("f4fcff");
    private static readonly Color PuddleEdge = new Color("2c4a68");
    private static readonly Color PuddleDrop = new Color("eef8ff");
    private static readonly Color MarshFoam = new Color("e0b0e8");
    private static readonly Color EmberRim = new Color("6a1c04");
    private static readonly Color EmberLit = new Color("fff0a0");
    private static readonly Color EmberGlow = new Color("ff8a30");
    /// One of the mon's own move uses: when, which move, the targets with
    /// their outcome, and the move it called, if any.
    public sealed record MoveUse(
        double At, MoveInfo Move,
        (RacerNode Target, Outcome Out)[] Targets, MoveInfo Called = null);
    private readonly record struct GlidePose(int Frame, int Top, float Ride, float Wind);
    /// The layer drawn above the mon: status, item, hazard and wind effects,
    /// the position badge and the submerged ripple.
    private partial class FrontLayer : Node2D
    {
        public RacerNode Racer;

        /// Toggles for the effects and the position badge.
        public bool Fx = true;
        public bool Badge = true;
        private int _badgeRank = -1;
        private string _badgeText = "";

        private Font _font;
        private float _badgeWidth;

        public override void _Draw()
        {
            var r = Racer;
            if (Fx)
            {
                // Each effect draws only while its state is set, so an idle racer costs nothing on
                // this layer.
                if (r._status != RacerStatus.None) r.DrawStatus(this, front: true);
                if (r._item != null) r.DrawItem(this, front: true);
                if (r._hazard != null) r.DrawHazard(this, front: true);
                if (r._wind > 0) r.DrawWind(this, front: true);
            }
            if (Badge) DrawBadge();
            // No ripple is drawn while digging, even if the racer is still flagged as submerged.
            if (Fx && r._submerged > 0 && !r.Digging)
            {
                // Submerged ripple: a flattened ring that bobs around the mon while it is under water.
                float radius = Mathf.Clamp(r._sprites.BodyHeight * 1.2f, 14f, 30f);
                // Bobs by SkillTagSeconds pixels. Adding Info.Index to the phase puts racers under
                // water side by side out of step with each other.
                float rise = SkillTagSeconds * Mathf.Sin((float)r._t * 6 + r.Info.Index);
                // The Y scale of 0.3 squashes the ring into an ellipse that lies on the water.
                // Rise is passed as the translation, so the ring moves without changing shape.
                DrawSetTransform(new Vector2(0, rise), 0, new Vector2(1, 0.3f));
                DrawArc(Vector2.Zero, radius, 0, Mathf.Tau, 24, new Color(1, 1, 1, 0.75f), 3);
                // The transform is reset so later draws on this layer are not offset or squashed.
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }

        /// The position ring and number badge above the head, split off the
        /// modulate-tweened root (a translucency pulse must not bleach the
        /// status colour to white).
        private void DrawBadge()
        {
            var r = Racer;
            var at = r.Badge;
            CircleBatch.Stamp(this, at, 9f, r.Color);
            // A selected racer gets a thicker white ring, and the others get a thin translucent
            // black one.
            CircleBatch.StampRing(this, at, 9f, 20, r.Selected ? 3f : SkillTagSeconds,
                r.Selected ? Colors.White : new Color(0, 0, 0, 0.8f));
            _font ??= ThemeDB.FallbackFont;
            // The label text and its measured width are cached per rank. They are rebuilt only
            // when the rank changes, so a steady race does no string work per frame. _badgeRank
            // starts at -1, which no rank equals, so the first draw always fills the cache.
            if (r._rank != _badgeRank)
            {
                _badgeRank = r._rank;
                // Rank is zero-based and the badge shows one-based, so rank 0 prints "1".
                _badgeText = (r._rank + 1).ToString();
                _badgeWidth = _font.GetStringSize(_badgeText, HorizontalAlignment.Left, -1, 11).X;
            }
            // The string is centred by shifting left half its measured width. The +4 drops the
            // baseline so 11-pixel digits sit roughly mid-circle.
            DrawString(_font, at + new Vector2(-_badgeWidth / 2f, 4), _badgeText,
                HorizontalAlignment.Left, -1, 11, Colors.White);
            // Shiny tell: the same twinkle the live field uses, small, kept
            // clear of the number badge's own ring.
            if (r.Info.Entry.Shiny)
                DrawSparkle(this, at + new Vector2(-10, -9), 7,
                    r._rare ? Prism[(int)(r._t / 1.2f) % Prism.Length] : Hud.ShinyGold);
        }
    }

    /// The overdrive aura, drawn on its own layer with its own shader material.
    private partial class AuraLayer : Node2D
    {
        public RacerNode Racer;
        public override void _Ready()
        {
            // The aura uses its own material, so it is not affected by shading set on the racer
            // root.
            Material = new ShaderMaterial { Shader = Flat };
            TextureFilter = TextureFilterEnum.Nearest;
        }
        public override void _Draw()
        {
            var r = Racer;
            var d = r._sprite;
            // A negative _fired means no boost is active. The aura also needs a visible, textured
            // sprite to copy its silhouette from.
            if (r._fired < 0 || !d.Visible || d.Texture == null) return;
            // Strength g ramps in over the first 0.2 seconds of the boost and fades as _calm rises
            // toward 1. For the first 0.6 seconds it also swells by a sine bump that peaks at 0.3
            // seconds. For example, at _fired = 0.1 the ramp is 0.5. The bump adds a further
            // factor of 1 + WaveSeconds·sin(π/6).
            float g = Mathf.Min(1, r._fired / 0.2f)
                * (1 - r._calm)
                * (r._fired < 0.6f
                    ? 1 + WaveSeconds * Mathf.Sin(r._fired / 0.6f * Mathf.Pi)
                    : 1);
            // Once _calm reaches 1, g is zero or less and nothing is drawn.
            if (g <= 0) return;
            // A per-racer phase offset keeps neighbouring auras from wiggling in sync.
            float ph = (float)r._t + r.Info.Index * 0.37f;
            var region = d.RegionRect;
            var quad = new Rect2(d.Offset, region.Size);
            for (int ri = 0; ri < Rings.Length; ri++)
                for (int i = 0; i < Spread.Length; i++)
                {
                    var dir = Spread[i];
                    float wig = 1 + 0.5f * Mathf.Sin(ph * 15 + i * 2.1f + ri * 1.3f);
                    // Subtracting 0.35 from X biases every copy backward. Vertical spread is
                    // stretched by the wiggle, so the glow flickers taller and shorter.
                    var off = new Vector2(dir.X - 0.35f, dir.Y * (1.2f + 0.8f * wig))
                        * Rings[ri].Item1 * g;
                    // Offsets are rounded to whole pixels so the nearest-filtered copies stay on
                    // the pixel grid and do not shimmer.
                    DrawSetTransform(d.Position + off.Round(), 0, d.Scale);
                    // Each ring stamps the sprite's current frame region, tinted with that ring's
                    // colour. Together the copies form the glow outline.
                    DrawTextureRectRegion(d.Texture, quad, region, Rings[ri].Item2);
                }
            // The transform is reset so nothing drawn after this inherits the last copy's offset.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
    }
}
