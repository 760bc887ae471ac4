using Godot;

namespace TorsaTec.Game;

/// <summary>The booklet's training-and-chance table: one stat on the training ground. The chip is
/// tappable, the figure sits over its bar with its cap read beside it, and the growth rating
/// colours good, neutral grey and bad — the terminal's outcome vocabulary carried into
/// the booklet.</summary>
public partial class CareerStatBlock : PanelContainer
{
    public int Stat;
    public KeywordContext Keywords;

    public Label ValueLabel => _value;
    public Label CapLabel => _cap;
    public int Shown => _shown;
    public int Cap => _max;
    KeywordLink _link;
    /// <summary>The stat's guide word, so a keyword panel and a dimmed-chip tooltip always agree.</summary>
    public KeywordLink Link => _link;
    /// <summary>
    /// Indexed by Stat, so the order must match the stat numbering and CareerTheme.StatColors.
    /// </summary>
    public static readonly string[] KeywordIds = ["speed", "stamina", "power", "guts", "focus"];

    internal static KeywordLink LinkChip(PanelContainer chip, int stat, KeywordContext context, Control area)
    {
        var label = chip.GetChild<Label>(0, false);
        var link = new KeywordLink
        {
            Id = KeywordIds[stat],
            Upper = true,
            Style = KeywordStyle.OnChip,
            Font = CareerTheme.Label,
            FontSize = label.GetThemeFontSize("font_size"),
            Ink = Colors.White,
            Context = context,
        };
        // The chip's plain label is swapped for a keyword link that keeps its font size; it must
        // be read before being freed, since the link takes over the label's slot.
        chip.RemoveChild(label);
        label.QueueFree();
        chip.AddChild(link);
        // The whole card, not just the chip, becomes the click target, which is why every inner
        // container ignores the mouse.
        area.MouseFilter = MouseFilterEnum.Stop;
        area.MouseDefaultCursorShape = CursorShape.PointingHand;
        area.GuiInput += e =>
        {
            if (e is not InputEventMouseButton b || b.ButtonIndex != MouseButton.Left)
                return;
            // The guide opens on release, not press, while both halves of the left click are
            // accepted so neither reaches the panel behind.
            if (!b.Pressed) link.Open();
            area.AcceptEvent();
        };
        return link;
    }

    Label _value, _cap, _growth, _preview;
    CareerBar _bar;
    int _shown, _max;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", CareerTheme.Window(12, 8));
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        // The chip and the rating share the head — how it trains sits with the thing it trains.
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        column.AddChild(head);
        var chip = CareerTheme.Chip(CareerScreenWords.StatName(Stat), CareerTheme.StatColors[Stat], 15,
            Colors.White, 10);
        // Without a keyword context the chip keeps its plain label and Link stays null, so callers
        // must check before using it.
        if (Keywords != null) _link = LinkChip(chip, Stat, Keywords, this);
        head.AddChild(chip);
        head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _growth = CareerTheme.Text("", CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        head.AddChild(_growth);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 4);
        column.AddChild(row);
        _value = CareerTheme.Text("", CareerTheme.Data, 32);
        row.AddChild(_value);
        _cap = CareerTheme.Text("", CareerTheme.DataMedium, 16, CareerTheme.Muted);
        _cap.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        row.AddChild(_cap);
        // The value and its cap sit free on the left; the what-if answer stands alone on the right,
        // set off rather than crowded into the cap line.
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _preview = CareerTheme.Text("", CareerTheme.Data, 24, CareerTheme.Readable(CareerTheme.StatColors[Stat]));
        _preview.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_preview);

        _bar = new CareerBar { CustomMinimumSize = new Vector2(0, 10) };
        column.AddChild(_bar);
    }

    /// <summary>Reads the same model readiness() reads; the preview answer arrives separately, from
    /// PlanView.Resolve, so there is one predicted figure however the fit changes.</summary>
    public void Bind(int value, int cap, int growth)
    {
        // Kept so ShowPreview can clip gains against the figures currently on the card.
        _shown = value;
        _max = cap;
        _value.Text = value.ToString();
        _cap.Text = GameText.Format("career.stat.cap", new KeywordArgs().Set("cap", cap.ToString()));
        // A zero-growth stat does not train at all this line, whatever its cap — so it reads as not
        // growing, not as a flat 0% that the chip colour then contradicted.
        _growth.Text = growth == 0
            ? GameText.Get("career.stat.no-growth")
            : GameText.Format("career.stat.growth", new KeywordArgs().Set("growth", CareerTheme.Signed(growth) + "%"));
        _growth.AddThemeColorOverride("font_color",
            growth > 0 ? CareerTheme.GoodText : growth < 0 ? CareerTheme.BadText : CareerTheme.Muted);
        // Binding clears any earlier preview, so a stale gain never outlives a value or cap
        // change.
        ShowPreview(0);
    }

    /// <summary>The weighed share against the cap: the rising rule visibly stops at the guide line,
    /// and the answer beside the value carries the same verdict.</summary>
    public void ShowPreview(int gain)
    {
        // The gain is clipped to the room left under the cap, never below zero: at 480 of 500 a
        // gain of 35 previews as +20, and a stat already at or over its cap previews nothing.
        gain = Mathf.Min(gain, Mathf.Max(0, _max - _shown));
        _preview.Text = gain > 0 ? $"+{gain}" : "";
        _bar.Set(_shown, _max, CareerTheme.StatColors[Stat], gain);
    }
}
