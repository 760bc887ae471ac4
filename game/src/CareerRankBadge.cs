using Godot;
using System;

namespace TorsaTec.Game;

/// <summary>
/// The shield-shaped rank insignia (5 / 4 / 3 / 2 / 1). Stateless glyph helpers live in
/// CareerRankLook; this control just paints one well.
/// </summary>
public partial class CareerRankBadge : Control
{
    public int Rank = 1;

    /// <summary>
    /// Clicks pass through to controls underneath.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        var fill = CareerRankLook.Color(Rank);
        var rim = fill.Darkened(0.42f);

        // Shield silhouette: flat top, straight sides, pointed bottom.
        Vector2[] ShieldPoints(float inset) => new[]
        {
            new Vector2(inset, inset * 0.8f), new Vector2(w - inset, inset * 0.8f),
            new Vector2(w - inset, h * 0.56f), new Vector2(w * 0.5f, h - inset * 0.9f),
            new Vector2(inset, h * 0.56f),
        };
        DrawColoredPolygon(ShieldPoints(0f), rim);
        // Inset scales with width but never drops below 1.5 px, so tiny badges keep a visible rim;
        // at 40 px wide it is 3.6 px.
        float ins = Math.Max(1.5f, w * 0.09f);
        DrawColoredPolygon(ShieldPoints(ins), fill);

        // A soft highlight on the upper-left face for depth.
        DrawColoredPolygon(new[]
        {
            new Vector2(ins, ins * 0.8f), new Vector2(w * 0.32f, ins * 0.8f),
            new Vector2(w * 0.32f, h * 0.62f), new Vector2(ins, h * 0.5f),
        }, new Color(1f, 1f, 1f, 0.22f));

        // The rank numeral, centred.
        var font = CareerTheme.Display;
        // Numeral is 62% of badge height with an 8 px floor; a 50 px badge uses size 31.
        int size = Math.Max(8, (int)(h * 0.62f));
        string glyph = Rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
        float asc = font.GetAscent(size), desc = font.GetDescent(size);
        // Centres the glyph's ascent-to-descent span on 46% of the height, slightly above middle
        // to suit the pointed bottom.
        float baseline = h * 0.46f + (asc - desc) / 2f;
        var ink = CareerTheme.TextOn(fill);
        // Offset shadow only when the ink is white.
        DrawString(font, new Vector2(0, baseline + 1), glyph, HorizontalAlignment.Center,
                   w, size, ink == Colors.White ? new Color(0, 0, 0, 0.35f) : new Color(0, 0, 0, 0));
        DrawString(font, new Vector2(0, baseline), glyph, HorizontalAlignment.Center, w, size, ink);
    }
}
