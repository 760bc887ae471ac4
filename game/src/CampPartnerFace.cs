/*
 * Draws a square portrait badge Face+4 pixels wide, with a 2-pixel margin for the border around a
 * Face-sized picture. _Draw stacks its layers in a fixed order: optional gold glow, filled frame,
 * cropped portrait, role corner, gold inner lines, then the story star. Later layers paint over
 * earlier ones, so reordering the draw calls changes what stays visible.
 */
using System;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

// A partner/rival portrait, framed and wearing their role colour in the corner
public partial class CampPartnerFace : Control
{
    public Texture2D Portrait;
    public Color Frame = Colors.Gray;
    public int Face = 40;
    public string Role;
    public bool GoldFrame;
    // A small gold star in the lower right corner
    public bool StoryGold;
    public override void _Ready()
    {
        // Ignore lets clicks pass through to the controls underneath, and Nearest filtering keeps
        // the pixel-art portrait sharp when it is scaled.
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        // Face is read here only once, while _Draw reads it on every redraw.
        CustomMinimumSize = new(Face + 4, Face + 4);
    }
    public override void _Draw()
    {
        // All frame layers share this rectangle, while the portrait sits 2 pixels inside it.
        var rect = new Rect2(0, 0, Face + 4, Face + 4);
        // Gold frame: a soft gold glow behind, then a dark and a light inner line drawn last
        if (GoldFrame)
            DrawStyleBox(
                new StyleBoxFlat
                {
                    DrawCenter = false,
                    ShadowColor = new(CareerCardLook.Gold, 0.75f),
                    ShadowSize = 5
                }.Also(s => s.SetCornerRadiusAll(6)),
                rect);
        DrawStyleBox(
            new StyleBoxFlat
            {
                BgColor = CareerTheme.Inset,
                BorderColor = GoldFrame ? CareerCardLook.Gold : Frame,
                AntiAliasing = true
            }.Also(s => s.SetBorderWidthAll(GoldFrame ? 3 : 2))
             .Also(s => s.SetCornerRadiusAll(5)),
            rect);
        // Portraits larger than Face are centre-cropped and smaller ones are centred. For example,
        // with a 64x32 texture and Face 40, fit is 40x32, the source region starts at (12,0), and
        // the destination is at (2,6).
        if (Portrait != null)
        {
            var src = Portrait.GetSize();
            var fit = new Vector2(Math.Min(src.X, Face), Math.Min(src.Y, Face));
            DrawTextureRectRegion(
                Portrait,
                new Rect2(2 + (Face - fit.X) / 2, 2 + (Face - fit.Y) / 2, fit.X, fit.Y),
                new((src - fit) / 2, fit));
        }
        // The triangle's legs run from (2,2) to 15 on each axis, and it is drawn over the
        // portrait's top-left corner.
        if (Role != null)
            DrawColoredPolygon(
                new[] { new Vector2(2, 2), new Vector2(15, 2), new Vector2(2, 15) },
                CareerCardLook.RoleColor(Role));
        if (GoldFrame)
        {
            DrawStyleBox(
                new StyleBoxFlat
                {
                    DrawCenter = false,
                    BorderColor = CareerCardLook.GoldDeep,
                    AntiAliasing = true
                }.Also(s => s.SetBorderWidthAll(1))
                 .Also(s => s.SetCornerRadiusAll(5)),
                rect);
            DrawStyleBox(
                new StyleBoxFlat
                {
                    DrawCenter = false,
                    BorderColor = new Color(1f, 0.97f, 0.8f, 0.9f),
                    AntiAliasing = true
                }.Also(s => s.SetBorderWidthAll(1))
                 .Also(s => s.SetCornerRadiusAll(3)),
                rect.Grow(-3));
        }
        if (StoryGold)
        {
            // With Face 40 the rect ends at 44, so the star sits at (37,37).
            var star = new Vector2(rect.End.X - 8 + 1, rect.End.Y - 8 + 1);
            // The larger GoldInk star goes under the smaller Gold one, so a dark rim shows around
            // it.
            DrawColoredPolygon(CareerCardLook.Star(star, 10), CareerCardLook.GoldInk);
            DrawColoredPolygon(CareerCardLook.Star(star, 8), CareerCardLook.Gold);
        }
    }
}
