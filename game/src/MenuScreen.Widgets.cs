using System;
using Godot;

namespace TorsaTec.Game;

public partial class MenuScreen : Node
{
}

/// <summary>
/// Contrast comes from the weight in front and the shapes behind, never from a photo.
/// </summary>
public partial class TitleLogo : Control
{
    private const float Lift = 18f;
    private const float BallSize = 128f;
    private const float BallX = 190f;

    public const float Height = 288f;

    public bool Anchored = true;

    public Control TaglineChip { get; private set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Anchored must be set before the node enters the tree, because _Ready reads it once. When
        // false, the parent container positions the logo, and only its size is fixed here.
        if (Anchored)
        {
            SetAnchorsPreset(LayoutPreset.BottomLeft);
            OffsetLeft = 64;
            // The top offset sits one full Height above the bottom offset. That gives a 640 x 288
            // box whose bottom edge is 60 px above the parent's bottom.
            OffsetTop = -60 - Height;
            OffsetRight = 704;
            OffsetBottom = -60;
        }
        else
        {
            Size = new Vector2(640f, Height);
        }

        var heavy = GD.Load<Font>("res://content/fonts/Kanit-BlackItalic.ttf");
        Color bg = MenuStyle.Stripe;

        // slanted chip with a pokéball nubbing the k, so the word reads as a
        // ball word first.
        var poke = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(16, Lift) };
        var chip = MenuStyle.ChipBox(bg, 18, 0, 8);
        chip.Skew = new Vector2(0.18f, 0f);
        chip.ShadowColor = MenuStyle.Navy;
        chip.ShadowSize = 1;
        chip.ShadowOffset = new Vector2(0, 6);
        poke.AddThemeStyleboxOverride("panel", chip);
        poke.AddChild(MenuStyle.Text("POKé", heavy, 44, Colors.White));
        AddChild(poke);

        // Added after the chip and before DERBY, so the ball draws over the chip and under the
        // word. Children draw in the order they are added.
        var ball = MenuStyle.Ball(BallSize);
        ball.Position = new Vector2(BallX, 0);
        AddChild(ball);

        var derby = MenuStyle.Text("DERBY", heavy, 156, Colors.White);
        derby.Position = new Vector2(0, 48);
        derby.AddThemeColorOverride("font_outline_color", MenuStyle.Navy);
        derby.AddThemeConstantOverride("outline_size", 20);
        derby.AddThemeColorOverride("font_shadow_color", bg);
        derby.AddThemeConstantOverride("shadow_offset_x", 10);
        derby.AddThemeConstantOverride("shadow_offset_y", 10);
        derby.AddThemeConstantOverride("shadow_outline_size", 20);
        // Outline and shadow outline share the same 20 px, so the offset stripe-coloured shadow
        // keeps the full heavy silhouette behind the navy outline.
        AddChild(derby);

        // tag chip, overlapped in the lower part of the D.
        var brand = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(24, 240) };
        var band = MenuStyle.ChipBox(Colors.White, 16, 2, 6);
        band.Skew = new Vector2(0.18f, 0.0f);
        band.ShadowColor = MenuStyle.Navy;
        band.ShadowSize = 1;
        band.ShadowOffset = new Vector2(0, 4);
        brand.AddThemeStyleboxOverride("panel", band);
        brand.AddChild(MenuStyle.Text(GameText.Get("menu.title.tagline"),
            MenuStyle.Tracked(GD.Load<Font>("res://content/fonts/Kanit-Bold.ttf"), 5), 18, new Color("1f2a44")));
        AddChild(brand);
        // Exposed so layout code can align other elements against the tagline chip after _Ready.
        TaglineChip = brand;
    }
}

/// <summary>The title's only instruction: an inverted chip that breathes until you press.</summary>
public partial class PressPrompt : PanelContainer
{
    private double _t;

    public int FontSize = 30;
    public int PadX = 34;
    public int PadY = 4;

    /// <summary>
    /// Widest the chip is allowed to grow to, in px, 0 to leave it unbounded. The chip
    /// pads (PadX/PadY) are a fixed margin AROUND whatever the text measures, so the
    /// font size is shrunk until the label fits inside the given footprint. When set
    /// to the wordmark's own width, this is what makes the prompt's right edge line up
    /// with the wordmark instead of floating off to one side.
    /// </summary>
    public float MaxWidth;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var heavy = GD.Load<Font>("res://content/fonts/Kanit-BlackItalic.ttf");
        var text = GameText.Get("menu.title.press-key");

        var box = MenuStyle.ChipBox(Colors.White, PadX, PadY, 10);
        box.Skew = new Vector2(0.18f, 0f);
        box.ShadowColor = new Color(0.12f, 0.16f, 0.27f, 1f);
        box.ShadowSize = 1;
        box.ShadowOffset = new Vector2(0, 6);
        AddThemeStyleboxOverride("panel", box);

        // the box is being sized by the label, not the other way around, so shrink here
        // is what fits the text INSIDE the box rather than letting the box push outward
        // past whatever you wanted it anchored at. FitSize hands back a whole pixel
        // that fits the single line -- full size first, only smaller if the line needs it.
        int fontSize = MaxWidth > 0f
            ? MenuStyle.FitSize(text, heavy, MaxWidth - 2 * PadX - 8f, FontSize, 16)
            : FontSize;
        var label = MenuStyle.Text(text, heavy, fontSize, MenuStyle.Stripe);
        AddChild(label);

        // scale from the element's CENTER (pivot kept at its own center whenever it
        // resizes) instead of from its top-left corner, so the breath wells up/down
        // around the middle rather than toward whichever corner the chip sits at.
        Resized += () => PivotOffset = Size / 2f;
    }

    public override void _Process(double delta)
    {
        _t += delta;
        // Cosine over a 1.4 s period gives b in [0, 1], starting at 1 when _t is 0. Alpha then
        // runs 0.72 to 1.0 and scale 0.97 to 1.0, so the chip is fully opaque and full size at the
        // peak of each breath.
        float b = 0.5f + 0.5f * Mathf.Cos((float)_t * Mathf.Tau / 1.4f);
        Modulate = new Color(1f, 1f, 1f, 0.72f + 0.28f * b);
        Scale = Vector2.One * (0.97f + 0.03f * b);
    }
}

/// <summary>
/// Pulsing light, never a glass readout.
/// </summary>
public partial class LiveDot : Control
{
    private double _t;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // There is no child content, so this minimum is what gives the 5 px radius dot its 10 px
        // footprint. Without it the control could collapse to zero and the dot would be drawn at
        // the origin.
        CustomMinimumSize = new Vector2(10, 10);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Process(double delta)
    {
        _t += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Blinks on a one-second cycle, full white for the first half and 25% alpha for the
        // second. Redrawing every frame in _Process keeps this phase current.
        DrawCircle(Size / 2f, 5f, new Color(1, 1, 1, _t % 1.0 < 0.5 ? 1.0f : 0.25f));
    }
}

/// <summary>Y keeps the element, N backs out. Same window everywhere.</summary>
public partial class ConfirmModal : Control
{
    public event Action Confirmed;

    // scripted node (no .tscn backing it), so initial content has to be a field and
    // be populated before _Ready runs.
    private readonly string _title;
    private readonly string _text;
    private readonly string _no;
    private readonly string _yes;

    public ConfirmModal(string title, string text, string no, string yes)
    {
        _title = title;
        _text = text;
        _no = no;
        _yes = yes;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop on the full-rect root swallows clicks anywhere on screen, so nothing beneath the
        // dialog reacts while it is open.
        MouseFilter = MouseFilterEnum.Stop;
        var shade = new ColorRect { Color = new Color(0, 0, 0, 0.4f), MouseFilter = MouseFilterEnum.Ignore };
        shade.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(shade);
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(520, 0) };
        box.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 30, 24, true));
        center.AddChild(box);
        var col = MenuStyle.VBox(14);
        box.AddChild(col);
        col.AddChild(MenuStyle.Title(_title, 34));
        col.AddChild(MenuStyle.Para(_text, 16));
        var row = MenuStyle.HBox(14);
        col.AddChild(row);

        MenuCard choice(string text, bool accent)
        {
            var c = new MenuCard
            {
                CustomMinimumSize = new Vector2(0, 58),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Stripe = false,
                PadY = 10,
                Cursor = false,
            };
            var label = MenuStyle.Title(text, 22, accent ? MenuStyle.AccentText : MenuStyle.Ink);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            c.AddChild(label);
            row.AddChild(c);
            return c;
        }

        var no = choice(_no, false);
        var yes = choice(_yes, true);
        // Only "no" dismisses here. Confirmed handlers decide what happens to the dialog after a
        // yes.
        no.Chosen += () => MenuSheet.Dismiss(this);
        yes.Chosen += () => Confirmed?.Invoke();
        // Deferred because the card has only just been added this frame. Focus on "no" by default
        // means a stray confirm key backs out rather than accepting.
        no.CallDeferred(Control.MethodName.GrabFocus);
        MenuSheet.Open(box, shade);
    }
}
