using System;
using System.Globalization;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A read-only partner card opened from the story screen. It shows the card the pick screen shows, the
/// partner's turns-up line and its bond in plain words. It is a modal child of the story screen and changes no
/// state. Back or the close button closes it.</summary>
public partial class CampPartnerSheet : Control
{
    public required CareerRun Run;
    public required int Index;
    public event Action Closed;
    private bool _closing;

    public CareerCardSheet Card { get; private set; }

    public override void _Ready()
    {
        // A dimming backdrop over the story screen; the sheet stops input from reaching it.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop on the full-rect sheet swallows clicks that miss the panel, so nothing on the story
        // screen can be pressed while the sheet is open.
        MouseFilter = MouseFilterEnum.Stop;
        // The backdrop ignores the mouse so clicks fall through to the sheet itself, which stops
        // them.
        AddChild(CampLayout.Bleed(new ColorRect { Color = new Color(0.03f, 0.05f, 0.14f, 0.62f), MouseFilter = MouseFilterEnum.Ignore }));

        bool phone = CareerTheme.Phone;
        Rect2 box = phone ? CampLayout.PhoneSheet(this) : new Rect2(140f, 60f, 1000f, 600f);
        PanelContainer panel = new()
        {
            Position = box.Position,
            Size = box.Size,
            MouseFilter = MouseFilterEnum.Stop,
        };
        panel.AddThemeStyleboxOverride("panel", CareerTheme.Window(phone ? 18 : 24, phone ? 12 : 16));
        AddChild(panel);

        VBoxContainer root = VBox(phone ? 8 : 12);
        panel.AddChild(root);

        // The head row on top; below it the bond column and the scrolling card side by side.
        CampExplain.PartnerWords words = CampExplain.PartnerLines(Run, Index);
        root.AddChild(Head(words));
        HBoxContainer body = new() { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", phone ? 18 : 24);
        root.AddChild(body);
        body.AddChild(Bond(words));
        body.AddChild(new ColorRect { Color = Hairline, CustomMinimumSize = new Vector2(2f, 0f), MouseFilter = MouseFilterEnum.Ignore });
        ScrollContainer deck = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1.25f,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        body.AddChild(deck);
        CardView view = Run.PartnerCard(Index);
        Card = new CareerCardSheet
        {
            Card = view,
            Pack = Run.Pack,
            Content = Run.Content,
            Given = Run.StoryGiven(Index),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            BondText = GameText.Format("setup.screen.pick.bond", new KeywordArgs()
                .Set("bond", Run.Deck[Index].BondLevel.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
        };
        deck.AddChild(Card);

        // Fade in while the panel scales up, both at once.
        Modulate = new Color(1f, 1f, 1f, 0f);
        // Scaling is about the pivot, so centring it makes the panel grow from its middle rather
        // than from its top-left corner.
        panel.PivotOffset = panel.Size / 2f;
        panel.Scale = new Vector2(0.97f, 0.97f);
        // SetParallel runs the fade and the scale together; without it the scale would only start
        // after the 0.15 second fade.
        Tween open = CreateTween().SetParallel(true);
        open.TweenProperty(this, "modulate:a", 1f, 0.15);
        // The Back transition overshoots slightly past full size before settling, so the panel
        // pops in from 0.97.
        open.TweenProperty(panel, "scale", Vector2.One, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    public void Close()
    {
        // A second Back press or button click during the fade would start another tween and raise
        // Closed twice; the flag makes Close run once.
        if (_closing) return;
        _closing = true;
        Tween fade = CreateTween();
        fade.TweenProperty(this, "modulate:a", 0f, 0.14);
        // Closed fires only after the fade ends, so the story screen sees the sheet go when it is
        // fully transparent, and the node frees itself right after.
        fade.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Controls.Back(e)) return;
        Close();
        // Marking the event handled stops the same Back press from also reaching the story screen
        // underneath and closing it too.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Portrait in a ring coloured by the specialty (gold for a gold-framed card), the name and turns-up
    /// line beside it, and the close button on the right.</summary>
    private Control Head(CampExplain.PartnerWords words)
    {
        Species species = Run.Partner(Index);
        Facility specialty = Run.PartnerSpecialty(Index);
        CardView card = Run.PartnerCard(Index);
        HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 16);
        PanelContainer ring = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // A gold-framed card overrides the specialty colour; otherwise the ring takes the colour
        // at the specialty stat's index in StatColors.
        ring.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, card.GoldFrame ? CareerCardLook.Gold : CareerTheme.StatColors[(int)specialty.Stat], 3, 3, false, 8));
        ring.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(species, false),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(80f, 80f),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        row.AddChild(ring);
        VBoxContainer words2 = VBox(0);
        words2.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words2.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(words2);
        words2.AddChild(CareerTheme.Text(CareerSetupText.Name(species, CareerTheme.Display).ToUpperInvariant(),
            CareerTheme.Display, CareerTheme.Phone ? 34 : 40));
        Label turnsUp = CareerTheme.Text(words.TurnsUp, CareerTheme.LabelSemi, 16, CareerTheme.Muted);
        turnsUp.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        words2.AddChild(turnsUp);
        Button close = new()
        {
            Text = GameText.Get("camp.picker.back"),
            CustomMinimumSize = new Vector2(CareerTheme.Tap(120), CareerTheme.Tap(48)),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            FocusMode = Control.FocusModeEnum.None,
        };
        close.Pressed += Close;
        row.AddChild(close);
        return row;
    }

    /// <summary>The bond column: the partner's words, the bond bar coloured by its training threshold, then the
    /// bond line and what it adds.</summary>
    private Control Bond(CampExplain.PartnerWords words)
    {
        BondRules rules = Run.Content.Partners.Bond;
        int current = Run.State.Bonds[Index];
        VBoxContainer col = VBox(8);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.Alignment = BoxContainer.AlignmentMode.Begin;
        // Wrapping with a tiny minimum width keeps the sentence inside the pane instead of widening it.
        Label foot = CareerTheme.Text(words.Foot, CareerTheme.Label, 18, CareerTheme.Ink);
        foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A one-pixel minimum width lets the label shrink with the column; left at zero width, a
        // wrapping label can report a tall size.
        foot.CustomMinimumSize = new Vector2(1f, 0f);
        col.AddChild(foot);
        CareerBar bar = new() { CustomMinimumSize = new Vector2(0f, 12f) };
        col.AddChild(bar);
        // The bar runs from zero to the bond maximum, and its colour is picked from where the
        // current bond sits against the training threshold.
        bar.Set(current, rules.Max, CareerTheme.BondColor(current, rules.BondTrainingAt, rules.Max));
        col.AddChild(Line(words.Bond, CareerTheme.Ink));
        col.AddChild(Line(words.Adds, CareerTheme.Muted));
        return col;
    }

    private static Label Line(string text, Color ink)
    {
        Label label = CareerTheme.Text(text, CareerTheme.LabelSemi, 16, ink);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(1f, 0f);
        return label;
    }

    /// <summary>
    /// On a dark skin the divider is darkened by a fifth so it stays subtle against the panel.
    /// </summary>
    private static Color Hairline => CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid.Darkened(0.2f);

    private static VBoxContainer VBox(int sep)
    {
        VBoxContainer box = new() { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }
}
