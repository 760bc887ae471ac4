using Godot;
using static TorsaTec.Game.CareerTheme;

namespace TorsaTec.Game;

/// <summary>Text drawn glyph by glyph in rainbow colours: each glyph's hue steps with its
/// position and drifts with time, over a dark outline — or one solid colour when
/// <see cref="Solid"/> is set. Ignores the mouse.</summary>
public partial class CareerRainbowText : Control
{
    public string Text = "";
    /// <summary>Null → the UI text face.</summary>
    public Godot.Font Font;
    public int FontSize = 20;
    /// <summary>Outline size in px behind the glyphs (0 = none).</summary>
    public int OutlineSize = 6;
    /// <summary>Hue spacing per glyph.</summary>
    public float Step = 1f / 9f;
    public float Speed = 0.45f;
    /// <summary>One colour for every glyph instead of the rainbow.</summary>
    public Color? Solid;

    private float _t;
    private Godot.Font F => Font ?? CareerTheme.Label;
    private int S => CareerTheme.Size(FontSize);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Fit();
    }

    /// <summary>Changes the text and, optionally, the size; refits the minimum size and
    /// redraws.</summary>
    public void Set(string text, int? size = null)
    {
        Text = text;
        if (size is int n) FontSize = n;
        Fit();
        QueueRedraw();
    }

    private void Fit()
    {
        var f = F;
        var dims = f.GetStringSize(Text, HorizontalAlignment.Left, -1f, S);
        // Width includes one full outline, since half of it sits on each side. Height uses ascent
        // and descent, not the text, so an empty string still reserves a line's height.
        CustomMinimumSize = new Vector2(dims.X + OutlineSize, f.GetAscent(S) + f.GetDescent(S) + OutlineSize / 2f);
    }

    public override void _Process(double delta)
    {
        // Time keeps running whether the control is shown or hidden, and a redraw is queued every
        // frame.
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var f = F;
        int s = S;
        float w = f.GetStringSize(Text, HorizontalAlignment.Left, -1f, s).X;
        float x = (Size.X - w) / 2f;
        // This centres the line box vertically. The baseline ends up half the ascent-minus-descent
        // below the control's midline.
        float y = (Size.Y + f.GetAscent(s) - f.GetDescent(s)) / 2f;
        if (OutlineSize > 0)
            DrawStringOutline(f, new Vector2(x, y), Text, HorizontalAlignment.Left, -1f, s, OutlineSize, CareerRainbowLook.Outline);
        float advance = 0f;
        for (int i = 0; i < Text.Length; i++)
        {
            string c = Text.Substring(i, 1);
            // Subtracting time makes the colours flow towards higher indices as time goes on. With
            // a step of 1/9, nine glyphs span one full hue cycle.
            var color = Solid ?? CareerRainbowLook.At(i * Step - _t * Speed);
            DrawChar(f, new Vector2(x + advance, y), c, s, color);
            // Each advance is measured from the whole prefix rather than summed per glyph, so
            // kerning and shaping across neighbours are kept. This costs one measure per
            // character, so long strings grow quadratic in cost.
            advance = f.GetStringSize(Text[..(i + 1)], HorizontalAlignment.Left, -1f, s).X;
        }
    }
}
