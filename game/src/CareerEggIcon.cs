using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>A hatching egg, in a given look. Drawn in code (its dark outline included), or painted from the
/// hatch-art sheet (<see cref="CareerEggArt"/>) when the look has a cell and a scale of it fits.</summary>
public partial class CareerEggIcon : Control
{
    /// <summary>The egg's look — its spots and hatch-art cell (<see cref="CareerEggLook"/>).</summary>
    public EggLook Look { get => _look ??= CareerEggLook.Plain; set { _look = value; QueueRedraw(); } }
    EggLook? _look;

    /// <summary>How far the shell is cracked (0 = whole, 1 = a full crack): a zigzag seam across the drawn
    /// egg. Passed on as it is to the painted shell.</summary>
    public float Crack;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        if (CustomMinimumSize == Vector2.Zero) CustomMinimumSize = new(20, 24);
        Resized += () => PivotOffset = new Vector2(Size.X / 2, Size.Y * 0.9f);
        PivotOffset = new(Size.X / 2, Size.Y * 0.9f);   // rock pivots near the base, like an egg on the ground
    }

    public override void _Draw()
    {
        // The look's cell is only painted when CareerEggArt.Fit finds a scale for this size;
        // otherwise, or with a negative cell, the egg is drawn in code.
        if (Look.Cell >= 0 && CareerEggArt.Fit(Size) is (var sheet, var k)) { DrawArt(sheet, k); return; }
        var ry = Size.Y / 2 - 1.5f;
        // Width is capped at 0.8 of the half-height so a wide control still gets a tall egg; e.g.
        // 20x24 gives ry 10.5, rx 8.4.
        var rx = Math.Min(Size.X / 2 - 1.5f, ry * 0.8f);
        var c = Size / 2;
        var outline = new Color("3a3226");
        // On the dark skin a pale halo goes under the outline so the egg stands out from the
        // background.
        if (!CareerTheme.Skin.Light)
            DrawPolygon(EggRing(1.6f), new[] { new Color(1, 1, 1, 0.75f) });
        // Layers are painted back to front: halo, outline, then the shell shrunk by 0.4 so a rim
        // of outline shows.
        DrawPolygon(EggRing(CareerTheme.Skin.Light ? 1.2f : 0.6f), new[] { outline });
        DrawPolygon(EggRing(-0.4f), new[] { CareerEggLook.Shell });
        foreach (var (dx, dy, size) in new[] { (-0.42f, 0.05f, 0.24f), (0.36f, 0.32f, 0.2f), (0.12f, -0.5f, 0.2f) })
            DrawCircle(c + new Vector2(dx * rx, dy * ry), size * rx, Look.Spots);
        DrawCircle(c + new Vector2(-rx * 0.38f, -ry * 0.55f), Math.Max(1f, rx * 0.14f), new(1, 1, 1, 0.7f));
        if (Crack > 0)   // a zigzag crack across the shell
        {
            var segs = 6;
            // The crack widens with Crack, clamped to 0..1, up to 1.8 rx; at 0.5 and rx 8.4 it
            // spans about 7.6 px.
            var w = rx * 1.8f * Math.Clamp(Crack, 0, 1);
            var pts = new Vector2[segs + 1];
            for (var i = 0; i <= segs; i++)
                pts[i] = c + new Vector2(-w / 2 + w * i / segs, (i % 2 == 0 ? -1 : 1) * ry * 0.09f - ry * 0.08f);
            DrawPolyline(pts, outline, Math.Max(1.5f, rx * 0.09f), true);
        }

        // Drawn parametrically: an ellipse pinched towards the top and nudged down a little, grown or shrunk
        // by `grow`. Tweaked to just about read as an egg shape, at sprite resolution.
        Vector2[] EggRing(float grow)
        {
            var ring = new Vector2[40];
            for (var j = 0; j < ring.Length; j++)
            {
                var t = j * Mathf.Tau / ring.Length;
                ring[j] = c + new Vector2(Mathf.Sin(t) * (rx + grow) * (1 - 0.14f * Mathf.Cos(t)), -Mathf.Cos(t) * (ry + grow) + ry * 0.06f);
            }
            return ring;
        }
    }

    // The egg painted instead (the look's cell of the hatch-art sheet): its frame scaled by k and centred,
    // handed to the art with the crack and whether the dark skin is on.
    void DrawArt(CareerEggArt.Sheet sheet, int k)
    {
        var art = new Vector2(sheet.Cell.X, sheet.Cell.Y) * k;
        // Rounded to whole pixels so the nearest-filtered art stays crisp.
        var pos = new Vector2(Mathf.Round((Size.X - art.X) / 2), Mathf.Round((Size.Y - art.Y) / 2));
        CareerEggArt.Draw(this, sheet, Look.Cell, pos, k, Crack, !CareerTheme.Skin.Light);
    }
}
