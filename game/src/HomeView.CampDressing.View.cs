using Godot;
using System;
using TorsaTec.Art;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// A row of pips: filled up to the level, an empty ring for each step beyond it up to the top.
/// </summary>
public partial class CampPips : Control
{
    public int Level = 0;
    public int Top = 5;
    public Color Fill = Colors.Gray;
    public float Dot = 7f;                                         // diameter of a filled pip, the frame is the ring round it
    public float Gap = 3f;

    /// <summary>
    /// Width covers Top pips with a gap between each pair, e.g. Top 5, Dot 7, Gap 3 gives 5*7 + 4*3
    /// = 47. Height keeps any larger preset value.
    /// </summary>
    public override void _Ready() => CustomMinimumSize = new Vector2(Top * Dot + (Top - 1) * Gap, Mathf.Max(CustomMinimumSize.Y, Dot));

    public override void _Draw()
    {
        // Width is recomputed on every draw so a change to Top or Dot after _Ready still resizes
        // the row.
        CustomMinimumSize = new Vector2(Top * Dot + (Top - 1) * Gap, CustomMinimumSize.Y);
        float cy = Size.Y / 2f;
        var tone = CareerTheme.Readable(Fill);
        var ring = CareerTheme.Skin.Light ? new Color("8d97ab") : CareerTheme.FrameLight;
        for (int i = 0; i < Top; i++)
        {
            var c = new Vector2(Dot / 2f + i * (Dot + Gap), cy);
            // Pips below Level are filled, so Level 0 shows only rings and a Level above Top fills
            // every pip.
            if (i < Level) DrawCircle(c, Dot / 2f, tone);
            else DrawArc(c, Dot / 2f - 0.75f, 0, Mathf.Tau, 16, ring, 1.5f, true);
        }
    }
}

/// <summary>
/// A bolt drawn centred across the box at its full height, twelve seventeenths as wide as it is
/// high. Leave <see cref="Color"/> unset and it paints in the theme's good colour.
/// </summary>
public partial class CampBolt : Control
{
    public Color? Color = null;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// The bolt is Size.Y*12/17 wide, so the left edge is offset by half the spare width; a box
    /// narrower than that gives a negative offset and the bolt overflows both sides equally.
    /// </summary>
    public override void _Draw() => CampRowLook.Bolt(this,
        new Vector2((Size.X - Size.Y * 12f / 17f) / 2f, 0),
        Size.Y, Color ?? CareerTheme.Good);
}

/// <summary>
/// A row's face: the portrait under its own frame, with a bond bar along the foot and a tick
/// on it. It can cycle a rainbow ring round the face and bob an alert mark at its corner.
/// </summary>
public partial class CampRowFace : Control
{
    public Texture2D? Portrait;
    public float Bond;
    public bool Rainbow;
    public bool Hint;                                              // a bobbing alert mark at the face's top right corner
    public Color Frame = Colors.Gray;
    public float Mark = 0.8f;                                      // where the tick sits along the bond bar
    public Color BondFill = Colors.White;

    public int Face = 32;
    private float _t;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        TextureFilter = TextureFilterEnum.Nearest;
        // Four pixels of frame round the face, plus eight below for the bond bar (two of gap and
        // six of bar).
        CustomMinimumSize = new Vector2(Face + 4, Face + 4 + 8);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Process(double delta)
    {
        // Time only advances and redraws while something animates, so a still face costs no
        // per-frame redraw.
        if (!Rainbow && !Hint) return;
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var faceBox = new Rect2(0, 0, Face + 4, Face + 4);
        // The ring sits two pixels outside the face box and turns with negative time.
        if (Rainbow) CareerRainbowLook.DrawRing(this, faceBox.Grow(2f), 7f, 3, -_t * 0.5f, 1f, 6f);
        var box = new StyleBoxFlat { BgColor = CareerTheme.Inset, BorderColor = Frame, AntiAliasing = true };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(5);
        DrawStyleBox(box, faceBox);
        if (Portrait != null)
        {
            // a portrait is pixel art at its own size: drawn into the face, never stretched
            var psize = Portrait.GetSize();
            // Each side is capped at Face, so a larger portrait shows its centre crop and a
            // smaller one stays at its own size, centred.
            var show = new Vector2(Math.Min(psize.X, Face), Math.Min(psize.Y, Face));
            DrawTextureRectRegion(Portrait,
                new Rect2(2 + (Face - show.X) / 2f, 2 + (Face - show.Y) / 2f, show.X, show.Y),
                new Rect2((psize - show) / 2f, show));
        }
        // the bond bar under the face, filled by the bond, with its tick at the mark
        var bar = new Rect2(0, Face + 6, Face + 4, 6);
        var track = new StyleBoxFlat
        {
            BgColor = CareerTheme.Inset,
            BorderColor = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.12f) : CareerTheme.FrameDark,
            AntiAliasing = true,
        };
        track.SetBorderWidthAll(1);
        track.SetCornerRadiusAll(3);
        DrawStyleBox(track, bar);
        // The two pixel inset leaves the one pixel border clear on each side; Bond is clamped so
        // values outside 0 to 1 never overrun the track.
        float fill = (bar.Size.X - 2f) * Math.Clamp(Bond, 0f, 1f);
        // Fills under half a pixel are skipped rather than drawn as a sliver.
        if (fill > 0.5f)
        {
            var f = new StyleBoxFlat { BgColor = BondFill, AntiAliasing = true };
            f.SetCornerRadiusAll(2);
            DrawStyleBox(f, new Rect2(bar.Position + Vector2.One, new Vector2(fill, bar.Size.Y - 2f)));
        }
        // Rounded to a whole pixel so the two pixel tick stays crisp under nearest filtering; Mark
        // is not clamped.
        float mark = Mathf.Round(bar.Position.X + 1f + (bar.Size.X - 2f) * Mark);
        DrawRect(new Rect2(mark - 1f, bar.Position.Y - 2f, 2f, bar.Size.Y + 4f),
            CareerTheme.Skin.Light ? CareerTheme.FrameDark : Colors.White);

        if (Hint)
        {
            // The absolute sine keeps the mark bobbing only upward, up to two pixels, three
            // radians per second.
            float off = -2f * Mathf.Abs(Mathf.Sin(_t * 3f));
            var tip = new Vector2(Face + 2, 3f + off);
            DrawCircle(tip, 8f, Colors.White);
            DrawCircle(tip, 6.5f, new Color("e8384f"));
            DrawRect(new Rect2(tip + new Vector2(-1, -4.5f), new Vector2(2, 5)), Colors.White);
            DrawRect(new Rect2(tip + new Vector2(-1, 1.5f), new Vector2(2, 2)), Colors.White);
        }
    }
}

/// <summary>
/// A caught wild as a small badge: its ball and, if given, a line of text, framed and
/// coloured in its tier colour.
/// </summary>
public partial class CampWildBadge : PanelContainer
{
    public string Ball = "poke";
    public string Text = "";
    public Color Tier = Colors.Gray;
    public int FontSize = 14;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        TextureFilter = TextureFilterEnum.Linear;
        var style = CareerTheme.Box(CareerTheme.WindowFill, Tier, 6, 1, false, 99);
        style.SetBorderWidthAll(2);
        style.ShadowColor = new Color(0, 0, 0, 0.25f);
        style.ShadowSize = 3;
        AddThemeStyleboxOverride("panel", style);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        AddChild(row);
        row.AddChild(new CareerBallIcon
        {
            Ball = Ball,
            CustomMinimumSize = new Vector2(FontSize + 4, FontSize + 4),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        // An empty Text adds no label, leaving only the ball.
        if (Text != "") row.AddChild(CareerTheme.Text(Text, CareerTheme.Data, FontSize, CareerTheme.Readable(Tier)));
    }
}
