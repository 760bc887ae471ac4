using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Bond-ladder pips: a filled diamond for each bond point, an outlined diamond up to the top,
/// and a faint dot beyond it. Bespoke draw: a diamond is a diamond.
/// </summary>
public partial class CareerBondPips : Control
{
    public int Bond;
    public int Top;
    public int Max = 10;
    public Color Fill = CareerPostcardLook.Gold;
    private const float Pip = 17f, Gap = 4f;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Width fits exactly Max pips with Gap between them: Max 10 gives 10*17 + 9*4 = 206 by 17.
        // Max must be set before the node enters the tree, since later changes don't resize it.
        CustomMinimumSize = new Vector2(Max * Pip + (Max - 1) * Gap, Pip);
    }
    public override void _Draw()
    {
        for (int i = 0; i < Max; i++)
        {
            // Pip i centres at i*21 + 8.5, so pip 0 sits at x 8.5 and pip 9 at 197.5, matching the
            // minimum width.
            Vector2 c = new(i * (Pip + Gap) + Pip / 2f, Pip / 2f);
            float r = Pip / 2f;
            Vector2[] d = [c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0)];
            // Bond wins over Top: pips below Bond are filled even if Bond exceeds Top, and Top at
            // or below Bond leaves no outlined pips.
            if (i < Bond) { DrawColoredPolygon(d, Fill); DrawPolyline([.. d, d[0]], Fill.Darkened(0.3f), 1.5f, true); }
            else if (i < Top) DrawPolyline([.. d, d[0]], CareerPostcardLook.Muted, 2f, true); // still to reach
            else DrawCircle(c, 2.2f, new Color(CareerPostcardLook.Muted, 0.45f));              // beyond his top
        }
    }
}

/// <summary>
/// A circular post-mark: two rings, the NUMBER big and the WORD written under it -
/// "13 Miles", "96 Days", "8 Years".
/// </summary>
public partial class CareerPostmark : Control
{
    public int Count;
    public string Word = "";
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
    public override void _Draw()
    {
        Color col = new(CareerPostcardLook.Ink, 0.55f);
        Vector2 c = Size / 2f;
        // The 2-pixel inset keeps the 2.5-wide outer ring inside the control's rect.
        float r = Math.Min(Size.X, Size.Y) / 2f - 2f;
        DrawArc(c, r, 0, Mathf.Pi * 2, 48, col, 2.5f, true);
        DrawArc(c, r - 6f, 0, Mathf.Pi * 2, 48, col, 1.2f, true);
        Font big = CareerTheme.Data, small = CareerTheme.Label;
        string num = Count.ToString(CultureInfo.InvariantCulture);
        int fNum = 26, fWord = Math.Max(11, CareerTheme.Size(11));
        float nw = big.GetStringSize(num, HorizontalAlignment.Left, -1, fNum).X;
        // Baseline 6 below centre sits the number roughly on the middle; the word's baseline goes
        // a further font size plus 4 below.
        DrawString(big, new Vector2(c.X - nw / 2f, c.Y + 6f), num, HorizontalAlignment.Left, -1, fNum, col);
        float ww = small.GetStringSize(Word, HorizontalAlignment.Left, -1, fWord).X;
        float avail = (r - 8f) * 2f;                       // the ring's chord at the word's line
        int fW = fWord;                                     // shrink a long word so it ALWAYS fits the ring
        while (ww > avail && fW > 8) ww = small.GetStringSize(Word, HorizontalAlignment.Left, -1, --fW).X;
        DrawString(small, new Vector2(c.X - ww / 2f, c.Y + 6f + fW + 4f), Word, HorizontalAlignment.Left, -1, fW, col);
    }
}

/// <summary>
/// A round push-pin: flat disc, soft shadow, one bright highlight.
/// </summary>
public partial class CareerPin : Control
{
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
    public override void _Draw()
    {
        Vector2 c = Size / 2f;
        // Shadow is the same disc moved 1.5 down; Size.X alone sets the radius, so a non-square
        // pin uses its width.
        DrawCircle(c + new Vector2(0, 1.5f), Size.X / 2f, new Color(0, 0, 0, 0.25f));
        DrawCircle(c, Size.X / 2f, CareerPostcardLook.Pin);
        DrawCircle(c - new Vector2(Size.X * 0.15f, Size.X * 0.15f), Size.X * 0.14f,  // upper-left light
            new Color(1, 1, 1, 0.7f));
    }
}
