using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game.Designer;

/// Conversions between skin JSON and Godot widgets, plus the shared row layout. Kept separate from
/// the tool panel so other surfaces (mark editors) can reuse the same vocabulary.
public static class SkinControls
{
    public static Color Colour(uint rgb) => new(SkinColour.Hex(rgb));
    public static string Hex(Color c) => "#" + c.ToHtml(false).ToLowerInvariant();

    /// <summary>
    /// Only scalar values are read. Objects, arrays and strings that don't parse as numbers give
    /// null, and so does a missing node.
    /// </summary>
    public static double? Num(JsonNode node) =>
        node is JsonValue && double.TryParse(node.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// JSON literals round to the slider's precision. Whole numbers are written as integers, so
    /// a `step: 10` doesn't become `10.000000002`.
    public static JsonNode Number(double v, double step = 1)
    {
        // Decimal places follow the step: a step of 0.1 gives 1, 0.05 gives 2 and 0.001 gives 3,
        // capped at 6. The small epsilon keeps 0.1 from reaching 2 through floating-point error in
        // the logarithm.
        int dp = step >= 1 ? 0 : Math.Clamp((int)Math.Ceiling(-Math.Log10(step) - 1e-9), 0, 6);
        double r = Math.Round(v, dp);
        // A rounded whole value under a billion is written as a long, so 10.0 becomes the JSON
        // literal 10. Larger whole values stay doubles and never reach the long cast.
        if (r == Math.Floor(r) && Math.Abs(r) < 1e9) return (long)r;
        return r;
    }

    /// Any ramp node — string, array, or object — as a ramp, or null when the node can't be read
    /// as one (a `@ref` the palettes table doesn't have, say).
    public static SkinRamp? Ramp(JsonNode? node, IReadOnlyDictionary<string, SkinRamp> palettes)
    {
        if (node is null) return null;
        try
        {
            // A bare colour string is a one-stop ramp. Strings starting with '@' go through Read,
            // which looks the name up in the palettes table.
            if (node is JsonValue v && v.TryGetValue<string>(out var s) && !s.StartsWith('@')) return SkinRamp.Parse(new[] { s });
            // Read wants a JsonElement, so the node is serialised and parsed again. Any parse or
            // read failure lands in the catch and yields null.
            using var doc = JsonDocument.Parse(node.ToJsonString());
            return SkinRamp.Read(doc.RootElement, palettes);
        }
        catch (Exception) { return null; }
    }

    /// A colour array as hex JSON.
    public static JsonArray Plain(IEnumerable<uint> colours) =>
        new(colours.Select(c => (JsonNode)JsonValue.Create(SkinColour.Hex(c))).ToArray());
    public static JsonArray Plain(params string[] hex) =>
        new(hex.Select(h => (JsonNode)JsonValue.Create(h)).ToArray());

    /// A labelled row. Every control passes through here, so a width or gap changes once.
    public static VBoxContainer Row(string label, string tip, Control control, int labelWidth = 128)
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 1);
        if (labelWidth == 0)
        {
            // No fixed column (stacked definitions): the label sits above its notes, and the
            // control fills the row.
            var lab = DesignerTheme.Text(label, DesignerTheme.Semi);
            lab.TooltipText = tip;
            lab.MouseFilter = Control.MouseFilterEnum.Stop;
            col.AddChild(lab);
            // An empty tip adds no note line, so a row with no tip stays compact.
            if (tip.Length > 0) col.AddChild(Note(tip));
            control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            col.AddChild(control);
            return col;
        }
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var text = DesignerTheme.Text(label, DesignerTheme.Semi);
        text.CustomMinimumSize = new Vector2(labelWidth, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.MouseFilter = Control.MouseFilterEnum.Stop;
        text.TooltipText = tip;
        row.AddChild(text);
        control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(control);
        col.AddChild(row);
        if (tip.Length > 0)
        {
            var note = new MarginContainer();
            // The note is indented by the label width plus the row's 8-pixel gap, so it lines up
            // under the control and not under the label.
            note.AddThemeConstantOverride("margin_left", labelWidth + 8);
            note.AddChild(Note(tip));
            col.AddChild(note);
        }
        return col;
    }

    /// A definition note, shared by every tool that prints one under a field.
    public static Label Note(string text) =>
        DesignerTheme.Wrap(text, DesignerTheme.Medium, 12, DesignerTheme.Muted);

    /// Controls in a row — a slider with its number box, a colour with its hex.
    public static HBoxContainer Line(int gap = 6, params Control[] children)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", gap);
        foreach (var c in children) row.AddChild(c);
        return row;
    }

    /// Slider and number box kept in step: the number box owns typing, the slider owns dragging.
    public static HBoxContainer Slider(double min, double max, double step, double value,
        System.Action<double> set, out HSlider slider)
    {
        slider = new HSlider { MinValue = min, MaxValue = max, Step = step, Value = value,
            FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(120, 0) };
        var box = new SpinBox { MinValue = min, MaxValue = max, Step = step,
            CustomMinimumSize = new Vector2(92, 0), Alignment = HorizontalAlignment.Right, SelectAllOnFocus = true };
        // Share links the box to the slider's range. The value is set again afterwards so both
        // controls show it before the change handler is attached.
        box.Share(slider);
        slider.Value = value;
        // Only the slider reports changes. Typed values reach set through the shared range, and
        // because the handler is attached after line 115, building the control never calls set.
        slider.ValueChanged += v => set(v);
        return Line(6, slider, box);
    }

    public static ColorPickerButton Picker(uint rgb, System.Action<string> set)
    {
        var b = new ColorPickerButton { Color = Colour(rgb), EditAlpha = false,
            CustomMinimumSize = new Vector2(64, 28), FocusMode = Control.FocusModeEnum.None };
        b.ColorChanged += c => set(Hex(c));
        return b;
    }

    public static CheckBox Toggle(bool on, string tip) => new()
    {
        ButtonPressed = on, FocusMode = Control.FocusModeEnum.None, TooltipText = tip,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
    };

    public static Button Small(string text, string tip, System.Action pressed)
    {
        var b = new Button { Text = text, TooltipText = tip, FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(28, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        b.Pressed += () => pressed();
        return b;
    }

    /// A palette as a little strip image, for previews that aren't the row editor itself.
    public static ImageTexture Strip(SkinRamp ramp, int w = 64, int h = 14)
    {
        var img = Image.CreateEmpty(w, h, false, Image.Format.Rgb8);
        for (int x = 0; x < w; x++)
        {
            // The stops are spread evenly from 0 to 1: at w = 64, column 0 samples 0 and column 63
            // samples 1. A width of 1 divides by zero.
            var c = Colour(ramp.Colour((double)x / (w - 1)));
            for (int y = 0; y < h; y++) img.SetPixel(x, y, c);
        }
        return ImageTexture.CreateFromImage(img);
    }
}
