/*
 * Draws a small item symbol that fills its own layout rectangle. _Ready makes the control ignore
 * the mouse and use nearest-neighbour filtering, and sets a 20 by 20 minimum size when none was
 * set. _Draw picks a shape from Kind and takes its colour from Item. Apart from the held sprite,
 * each shape is drawn in layers: a pale halo on dark skins, then a dark outline slightly larger
 * than the body, then the body with its highlights on top.
 */
using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// In-run symbol for a found item: a real sprite for the held item, otherwise a drawn berry,
/// stone, disc or, for every other kind, a faceted gem.
public partial class CareerItemIcon : Control
{
    public string Item = "";
    /// <summary>
    /// Selects the drawing in _Draw; any value other than held, berry, everstone or tm, including
    /// this default, is drawn as the gem.
    /// </summary>
    public string Kind = "stone";

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        if (CustomMinimumSize == Vector2.Zero)
            CustomMinimumSize = new Vector2(20f, 20f);
    }

    public override void _Draw()
    {
        if (Kind == "held")
        {
            var texture = GameContent.Texture("tiles/items/Herb_Blue.png");
            if (texture is not null)
            {
                var side = Math.Min(Size.X, Size.Y);
                // Draws a centred square whose side is the control's smaller dimension, so the
                // sprite keeps its aspect. For a 30 by 20 control the side is 20, placed at offset
                // (5, 0).
                DrawTextureRect(texture, new Rect2((Size - new Vector2(side, side)) / 2f, new Vector2(side, side)), false);
            }
            return;
        }

        // One pixel is held back so the outline drawn at r + 1 stays inside the box. A 20 by 20
        // control gives r = 9 around centre (10, 10).
        var r = Math.Min(Size.X, Size.Y) / 2f - 1f;
        var c = Size / 2f;
        var fill = CareerFindLook.Color(Item);
        var outline = new Color("1b1d24");
        // On dark skins every symbol gets a pale halo so it stands off the background.
        Color? halo = CareerTheme.Skin.Light ? null : new Color(1f, 1f, 1f, 0.7f);

        switch (Kind)
        {
            case "berry":
            {
                // The body sits slightly low to leave room above it for the stem and leaf. With r
                // = 9 its centre is about 1.1 below the middle and its radius is about 7.4.
                var body = c + new Vector2(0f, r * 0.12f);
                var radius = r * 0.82f;
                if (halo is { } berryHalo) DrawCircle(body, radius + 1.5f, berryHalo);
                DrawCircle(body, radius + 1f, outline);
                DrawCircle(body, radius - 0.5f, fill);
                DrawCircle(body + new Vector2(radius * 0.3f, radius * 0.25f), radius * 0.55f, fill.Darkened(0.12f));
                DrawCircle(body + new Vector2(-radius * 0.35f, -radius * 0.35f), Math.Max(1f, radius * 0.2f), new Color(1f, 1f, 1f, 0.6f));
                var top = body - new Vector2(0f, radius);
                DrawLine(top, top - new Vector2(0f, r * 0.28f), outline, Math.Max(1.5f, r * 0.12f));
                DrawColoredPolygon(new[]
                {
                    top - new Vector2(0f, r * 0.22f),
                    top + new Vector2(r * 0.55f, -r * 0.5f),
                    top + new Vector2(r * 0.25f, -r * 0.08f),
                }, new Color("4caf50"));
                return;
            }
            case "everstone":
            {
                var stone = Ellipse(c, r * 0.95f, r * 0.75f);
                if (halo is { } stoneHalo) DrawColoredPolygon(Ellipse(c, r * 0.95f + 1.5f, r * 0.75f + 1.5f), stoneHalo);
                DrawColoredPolygon(Ellipse(c, r * 0.95f + 1f, r * 0.75f + 1f), outline);
                DrawColoredPolygon(stone, fill);
                DrawColoredPolygon(Ellipse(c + new Vector2(r * 0.1f, r * 0.2f), r * 0.7f, r * 0.42f), fill.Darkened(0.12f));
                DrawLine(c + new Vector2(-r * 0.75f, -r * 0.12f), c + new Vector2(r * 0.75f, r * 0.12f), new Color(1f, 1f, 1f, 0.65f), Math.Max(1.5f, r * 0.16f));
                DrawCircle(c + new Vector2(-r * 0.45f, -r * 0.4f), Math.Max(1f, r * 0.12f), new Color(1f, 1f, 1f, 0.55f));
                return;
            }
            case "tm":
            {
                if (halo is { } discHalo) DrawCircle(c, r + 1.5f, discHalo);
                DrawCircle(c, r + 1f, outline);
                DrawCircle(c, r - 0.5f, fill.Darkened(0.18f));
                DrawCircle(c, r * 0.84f, fill);
                DrawArc(c, r * 0.58f, 0f, Mathf.Tau, 24, fill.Lightened(0.45f), Math.Max(1f, r * 0.1f), true);
                DrawCircle(c, r * 0.3f, fill.Lightened(0.3f));
                DrawCircle(c, r * 0.16f, outline);
                // The glint arc runs from about 189° to 261°, which is the upper left in Godot's
                // downward-y space.
                DrawArc(c, r * 0.72f, 3.2986722f, 4.55531f, 8, new Color(1f, 1f, 1f, 0.75f), Math.Max(1.2f, r * 0.12f), true);
                return;
            }
            default:
            {
                var gem = new Vector2[8];
                for (var i = 0; i < 8; i++)
                {
                    // Offsetting the corners by 22.5°, half a step, puts flat edges at the top,
                    // bottom and sides. Every other corner is pulled in to 0.92 of r to give a
                    // faceted edge.
                    var angle = Mathf.Tau * i / 8f + 0.3926991f;
                    var reach = i % 2 == 0 ? 0.92f : 1f;
                    gem[i] = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r * reach;
                }
                if (halo is { } gemHalo)
                    DrawColoredPolygon(gem.Select(p => c + (p - c) * (1f + 1.5f / r)).ToArray(), gemHalo);
                DrawColoredPolygon(gem.Select(p => c + (p - c) * (1f + 1f / r)).ToArray(), outline);
                DrawColoredPolygon(gem, fill);
                // Corners 3 to 5 face left and corners 7, 0 and 1 face right, giving one lit facet
                // and one shaded facet.
                DrawColoredPolygon(new[] { c, gem[3], gem[4], gem[5] }, fill.Lightened(0.35f));
                DrawColoredPolygon(new[] { c, gem[7], gem[0], gem[1] }, fill.Darkened(0.2f));
                DrawCircle(c, r * 0.26f, fill.Lightened(0.15f));
                DrawCircle(c + new Vector2(-r * 0.4f, -r * 0.45f), Math.Max(1f, r * 0.12f), new Color(1f, 1f, 1f, 0.7f));
                return;
            }
        }
    }

    /// <summary>
    /// Returns evenly spaced points around an axis-aligned ellipse as a polygon for
    /// DrawColoredPolygon.
    /// </summary>
    private static Vector2[] Ellipse(Vector2 c, float rx, float ry, int steps = 24)
    {
        var points = new Vector2[steps];
        for (var i = 0; i < steps; i++)
        {
            var angle = Mathf.Tau * i / steps;
            points[i] = c + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry);
        }
        return points;
    }
}
