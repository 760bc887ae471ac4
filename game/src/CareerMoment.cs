using System.Collections.Generic;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// A career beat the player reads, decides, and confirms - a window held over a dimmed screen.
/// Subclasses supply the body and record the choice on <see cref="Run"/> before calling <see cref="Close"/>.
/// </summary>
public abstract partial class CareerMoment : ColorRect
{
    public CareerRun Run = null!;
    protected PanelContainer Window = null!;
    private bool _closing;

    public bool Interactive = true;

    /// <summary>The window's minimum width.</summary>
    protected abstract float Width { get; }

    /// <summary>
    /// On a phone layout the width floor grows by a fifth, so 500 becomes 600. Other layouts keep
    /// the width they pass in.
    /// </summary>
    protected static float Wide(float width) => CareerTheme.Phone ? width * 1.2f : width;

    /// <summary>Says the moment is over, so the screen behind it can take the player on to what the run was
    /// about to show them.</summary>
    public event System.Action? Closed;

    protected abstract void Build(VBoxContainer col);

    public override void _Ready()
    {
        // Light skins get a lighter veil; the others a darker one.
        Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.3f : 0.55f);
        // The veil covers the full rect and stops input, so nothing under the moment can be
        // clicked while it is open.
        MouseFilter = MouseFilterEnum.Stop;                 // swallows clicks that miss the window
        // The raised ZIndex draws the moment above siblings that sit at the default index.
        ZIndex = 2;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // A CenterContainer pins the window to the screen's center.
        var wrap = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        wrap.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(wrap);

        // The height is left at 0 so the window grows to fit whatever Build puts in it. Only the
        // width is held at the floor.
        Window = new PanelContainer { CustomMinimumSize = new Vector2(Width, 0) };
        Window.AddThemeStyleboxOverride("panel", CareerTheme.Window(26, 18));
        wrap.AddChild(Window);

        // The cast holds because Box with horizontal false always creates a VBoxContainer.
        var col = (VBoxContainer)Box(false, 14);
        Window.AddChild(col);
        Build(col);

        // A scale tween anchored at the top-left would shuffle the window across the screen as it opens, so it
        // pivots on its own center - and holds that center through a resize that came after the pivot was set.
        Window.Resized += () => Window.PivotOffset = Window.Size / 2;

        // The pop-in is the window's own alone - 0.94 to full over 0.3s, overshooting once on the way - so a
        // window arrives as its own event rather than blooming out of the screen with the dimming veil.
        Window.Scale = new Vector2(0.94f, 0.94f);
        // The window starts fully transparent, so a body built this frame never shows at full size
        // before the pop-in begins.
        Window.Modulate = new Color(1, 1, 1, 0);
        // SetParallel makes both tracks start together. The fade finishes at 0.18s while the scale
        // is still settling toward 0.3s. The Back transition is what gives the single overshoot
        // past full size.
        Tween tw = Window.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        tw.TweenProperty(Window, "scale", Vector2.One, 0.30);
        tw.TweenProperty(Window, "modulate:a", 1.0, 0.18);
    }

    /// <summary>Ends the moment, once only - two buttons firing at once could otherwise raise
    /// <see cref="Closed"/> twice.</summary>
    public void Close()
    {
        // The guard makes a second call do nothing at all. Closed fires at most once, and
        // QueueFree is never queued twice for the same node.
        if (_closing) return;
        _closing = true;
        // Listeners hear Closed before the node is freed. QueueFree only frees at the end of the
        // frame, so a handler can still read Run and the choice recorded on it.
        Closed?.Invoke();
        // Nothing resets _closing, so a freed moment can't be reopened. The next beat needs a new
        // instance.
        QueueFree();
    }

    // --- helpers the bodies share -------------------------------------------------------------

    protected static BoxContainer Box(bool horizontal, int separation)
    {
        BoxContainer box = horizontal ? new HBoxContainer() : new VBoxContainer();
        // A container never takes the cursor from the controls inside it.
        box.MouseFilter = MouseFilterEnum.Ignore;
        box.AddThemeConstantOverride("separation", separation);
        return box;
    }

    /// <summary>The selected art set in a heavy framed square - made to read as the one figure a scene has.</summary>
    protected static PanelContainer Portrait(Texture2D art, Color frame, int size)
    {
        var panel = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        panel.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerTheme.Inset, frame, 3, 3, false, radius: 10));
        // Nearest filtering keeps pixel art sharp when it is scaled up to the square.
        // KeepAspectCentered letterboxes art that is not square.
        panel.AddChild(new TextureRect
        {
            Texture = art,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore
        });
        return panel;
    }

    protected static Label Para(string text, Font font, int size, Color? color = null)
    {
        Label label = CareerTheme.Text(text, font, size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    /// <summary>A line of BBCode with its emphasis in bold, rendered at its own natural height.</summary>
    protected static RichTextLabel Rich(string bbcode, int size, Color? color = null)
    {
        var text = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,              // a label never takes the cursor from what is under it
            Text = bbcode
        };
        text.AddThemeFontOverride("normal_font", CareerTheme.LabelSemi);
        text.AddThemeFontOverride("bold_font", CareerTheme.Label);
        text.AddThemeFontSizeOverride("normal_font_size", CareerTheme.Size(size));
        text.AddThemeFontSizeOverride("bold_font_size", CareerTheme.Size(size));
        text.AddThemeColorOverride("default_color", color ?? CareerTheme.Ink);
        return text;
    }

    /// <summary>Wraps a span in a hex colour for BBCode.</summary>
    protected static string C(Color c, string s) => $"[color=#{c.ToHtml(false)}]{s}[/color]";

    protected Species? Find(string key) => Run.Pack.FindSpecies(key);

    /// <summary>A condition's chip: its shown name on a good or bad plate, with what it means as the tooltip.</summary>
    public static Control ConditionChip(ConditionInfo c, int size = 15)
    {
        Color fill = c.Good ? CareerTheme.Good : CareerTheme.Bad;
        Control chip = CareerTheme.Chip(CareerShown.Shown(c).ToUpperInvariant(), fill, size, CareerTheme.TextOn(fill));
        chip.TooltipText = CareerShown.ShownText(c);
        // Pass, rather than Ignore, lets the chip receive hover so its tooltip can show. The event
        // still goes on to the parent.
        chip.MouseFilter = MouseFilterEnum.Pass;
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return chip;
    }

    /// <summary>The run's conditions with what each one means.</summary>
    protected Control Conditions()
    {
        var row = Box(true, 12);
        Label title = CareerTheme.Text(GameText.Get("moment.conditions"), CareerTheme.Label, 15, CareerTheme.Muted);
        title.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // The 26px floor matches the chip line height, so the title centres level with the first
        // condition.
        title.CustomMinimumSize = new Vector2(0, 26);
        title.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(title);

        var list = Box(false, 6);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(list);
        // With no conditions, a single muted "none" line fills the list, so the row keeps its
        // height. The loop below then adds nothing.
        if (Run.Conditions.Count == 0)
        {
            Label none = CareerTheme.Text(GameText.Get("moment.none"), CareerTheme.LabelSemi, 18, CareerTheme.Muted);
            none.CustomMinimumSize = new Vector2(0, 26);
            none.VerticalAlignment = VerticalAlignment.Center;
            list.AddChild(none);
        }
        foreach (ConditionInfo condition in Run.Conditions)
        {
            var line = Box(true, 10);
            list.AddChild(line);
            line.AddChild(ConditionChip(condition));
            Label what = Para(CareerShown.ShownText(condition), CareerTheme.LabelSemi, 18, CareerTheme.FrameLight);
            what.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(what);
        }
        return row;
    }

    /// <summary>A Gold plate for a named stat and its levels - a star glyph on a distinct filled plate, so it
    /// reads apart from the stat chips.</summary>
    protected static Control GoldChip(string name, int levels)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerCardLook.Gold, CareerCardLook.GoldDeep, radius: 10, padX: 3));
        var box = Box(true, 6);
        chip.AddChild(box);
        box.AddChild(new CareerGoldStar { Fill = CareerCardLook.GoldDeep, CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        Label caption = CareerTheme.Text(GameText.Get("moment.gold"), CareerTheme.Label, 16, CareerCardLook.GoldInk);
        caption.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(caption);
        box.AddChild(CareerTheme.Text($"{name.ToUpperInvariant()} +{levels}", CareerTheme.Data, 20, CareerCardLook.GoldInk));
        return chip;
    }

    /// <summary>A change plate: a small caption beside a bold value, on a solid fill. The caption can be empty,
    /// in which case only the value is shown.</summary>
    protected static Control ChangeChip(string caption, string value, Color fill, Color? ink = null)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        // When no ink is passed, the text colour is picked to contrast with the fill.
        Color text = ink ?? CareerTheme.TextOn(fill);
        // The fill colour is adjusted against the chosen ink, so a caller's ink still reads on its
        // plate.
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.FillFor(fill, text), null, radius: 10, padX: 3));
        var column = Box(true, 6);
        chip.AddChild(column);
        // An empty caption is skipped entirely rather than added as a blank label. Otherwise the
        // 6px separation would leave a gap before the value.
        if (caption.Length > 0)
        {
            Label label = CareerTheme.Text(caption, CareerTheme.Label, 16, text);
            label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            column.AddChild(label);
        }
        column.AddChild(CareerTheme.Text(value, CareerTheme.Data, 20, text));
        return chip;
    }

    /// <summary>An unearned value's plate - outlined in its colour rather than filled.</summary>
    protected static Control OutlineChip(string caption, string value, Godot.Color color)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, color, radius: 10, padX: 3));
        var box = Box(true, 6);
        chip.AddChild(box);
        // A text drawn in the chip's own colour can disappear against the inset it sits on in another theme,
        // so it reads in a readable variant of that colour.
        Color readable = CareerTheme.Readable(color);
        Label name = CareerTheme.Text(caption, CareerTheme.Label, 16, readable);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(name);
        box.AddChild(CareerTheme.Text(value, CareerTheme.Data, 20, readable));
        return chip;
    }

    // --- stat totals & the debut jump ----------------------------------------------------------

    /// <summary>A stat block's summed total across all five stats.</summary>
    public static int Total(StatBlock s) => s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;

    /// <summary>The result with the debut jump removed, or the result as it is when there is no jump.</summary>
    public static StatBlock WithoutJump(StatBlock change, StatBlock? jump) =>
        jump is { } j
            ? new StatBlock(change.Speed - j.Speed, change.Stamina - j.Stamina, change.Power - j.Power,
                            change.Guts - j.Guts, change.Focus - j.Focus)
            : change;

    /// <summary>The debut jump's chips: its total first, then each non-zero stat in its own colour.</summary>
    public static IEnumerable<Control> JumpChips(StatBlock jump, bool happened)
    {
        // The total chip is always yielded, even when every stat is zero. The per-stat chips after
        // it appear only for non-zero stats, in index order 0 to 4.
        yield return ChipFor(GameText.Get("moment.stat-jump"), Total(jump), CareerTheme.Accent, CareerTheme.OnAccent, happened);
        for (int i = 0; i < 5; i++)
            if (jump[i] != 0) yield return ChipFor(CareerTheme.StatShort[i], jump[i], CareerTheme.StatColors[i], Godot.Colors.White, happened);
    }

    /// <summary>The jump's chips laid out as one flowing row.</summary>
    public static HFlowContainer JumpRow(StatBlock jump, bool happened)
    {
        var fresh = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        fresh.AddThemeConstantOverride("h_separation", 8);
        fresh.AddThemeConstantOverride("v_separation", 8);
        // JumpChips is lazy, so a new set of chips is built on every enumeration. This row
        // enumerates it once.
        foreach (Control chip in JumpChips(jump, happened)) fresh.AddChild(chip);
        return fresh;
    }

    /// <summary>
    /// A jump that happened gets filled plates. One that did not gets outlined plates, which use
    /// the same signed value and colour.
    /// </summary>
    private static Control ChipFor(string caption, int n, Godot.Color fill, Godot.Color ink, bool happened) =>
        happened ? ChangeChip(caption, CareerTheme.Signed(n), fill, ink) : OutlineChip(caption, CareerTheme.Signed(n), fill);
}
