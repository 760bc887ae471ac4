/*
 * Three small camp widgets. CampThinBar draws a rounded track, then a lighter preview up to value
 * plus gain, then the solid fill on top. CampGainPill stays hidden until a positive gain arrives.
 * CampGoalCard fills its labels from a GoalCheck and takes a stamina task that may still be
 * running. It polls that task each frame and rebuilds its flag row once the task finishes. Both
 * Show methods depend on children that are built in _Ready.
 */
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>The camp's thin carry bar — flat colour with rounded ends, no border, since the
/// whole point is that it stays out of the way.</summary>
public partial class CampThinBar : Control {
    public float Value, Gain, Max = 1f;
    public Color Fill = Colors.Gray;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(float value, float max, Color fill, float gain = 0f) {
        Value = value;
        // Max is floored at 1 so the ratios in _Draw never divide by zero or by a tiny value.
        Max = System.Math.Max(1f, max);
        Fill = fill;
        Gain = gain;
        QueueRedraw();
    }

    public override void _Draw() {
        float height = Size.Y;
        void Pill(float x0, float x1, Color col) {
            var box = new StyleBoxFlat { BgColor = col, AntiAliasing = true };
            // A corner radius of half the height gives fully round ends at any bar thickness.
            box.SetCornerRadiusAll((int)System.Math.Ceiling(height / 2));
            DrawStyleBox(box, new Rect2(x0, 0, x1 - x0, height));
        }
        float width = Size.X;
        // The unfilled part is drawn as a track on both skins, so a low bar still reads.
        var track  = CareerTheme.Skin.Light ? new Color("e4e9f2") : CareerTheme.FrameDark;
        Pill(0, width, track);
        float fill = System.Math.Clamp(Value / Max, 0f, 1f);
        // Worked example: Value 3, Gain 4, Max 10 on a 200px bar gives fill 0.3 (60px) and preview
        // 0.7 (140px). The lighter segment shows from 60 to 140 beneath the solid fill.
        float preview = System.Math.Clamp((Value + Gain) / Max, 0f, 1f);
        // Each segment is at least one height wide so its rounded ends never collapse. The preview
        // is drawn first so the solid fill covers its left part.
        if (preview > fill) Pill(0, System.Math.Max(height, preview * width), Fill.Lightened(0.45f));
        if (fill > 0)       Pill(0, System.Math.Max(height, fill * width), Fill);
    }
}

/// <summary>The little pill that says what doing something will gain — "+12", white on a
/// green tray, or rainbow text on the window fill where rainbow is asked for. Hidden until
/// there is something to show, so a quiet day's cards are quiet.</summary>
public partial class CampGainPill : PanelContainer {
    public int FontSize = 14;
    private CareerRainbowText _text;

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _text = new CareerRainbowText {
            Font = CareerTheme.Data, FontSize = CareerTheme.Size(FontSize), OutlineSize = 0,
            Solid = Colors.White, SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        AddChild(_text);
        Visible = false;
    }

    /// <summary>Show what a turn here would gain. Zero hides — no "+0" pill on a quiet card.</summary>
    public void Show(int gain, bool rainbow) {
        // A call that arrives before _Ready leaves visibility unchanged.
        if (_text == null) return;           // before _Ready has run; nothing to paint into
        // Any gain of zero or less hides the pill and skips restyling.
        Visible = gain > 0;
        if (!Visible) return;
        var tray = rainbow ? CareerTheme.WindowFill : CareerTheme.FillFor(CareerTheme.Good);
        var border = rainbow ? (Color?)CareerTheme.GoodText : null;
        AddThemeStyleboxOverride("panel", CareerTheme.Box(tray, border, 5, radius: 6));
        // Rainbow mode clears the solid colour; otherwise the text is plain white on the green
        // tray.
        _text.Solid = rainbow ? null : Colors.White;
        _text.Set(CareerTheme.Signed(gain));
    }
}

/// <summary>The camp's goal card: the race ahead, the favourite's standing, how many turns
/// away it is, and flags for whatever falls short. Tapping it raises <see cref="Tapped"/>.</summary>
public partial class CampGoalCard : PanelContainer {
    public static readonly Color Gold = new Color("e8a400");
    public event System.Action Tapped;
    public GoalCheck Check { get; private set; }
    /// <summary>
    /// This is null while the task is pending, after it has failed, or when no task was given.
    /// Callers can only tell those cases apart through Checking.
    /// </summary>
    public StaminaCheck Stamina => _stamina is { IsCompletedSuccessfully: true } t ? t.Result : null;
    public bool Checking => _stamina is { IsCompleted: false };

    private VBoxContainer _col;
    private Label _sub, _favourite, _line;
    private HBoxContainer _flags;
    private Task<StaminaCheck> _stamina;
    private bool _hot, _waiting;

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        TooltipText = GameText.Get("camp.goal.tip");
        _col = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _col.AddThemeConstantOverride("separation", 4);
        AddChild(_col);
        _sub = CareerTheme.Text("", CareerTheme.Label, 13, CareerTheme.Readable(Gold));
        _col.AddChild(_sub);
        _favourite = CareerTheme.Text("", CareerTheme.Display, 19);
        _col.AddChild(_favourite);
        _line = CareerTheme.Text("", CareerTheme.LabelSemi, 14, CareerTheme.Muted);
        _col.AddChild(_line);
        _flags = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _flags.AddThemeConstantOverride("separation", 6);
        _col.AddChild(_flags);
        MouseEntered += () => { _hot = true; Restyle(); };
        MouseExited += () => { _hot = false; Restyle(); };
        Restyle();
    }

    private void Restyle() {
        var box = CareerTheme.Box(CareerTheme.WindowFill, radius: 10, padX: 12, padY: 9);
        box.BorderWidthLeft = 5;
        box.BorderColor = Gold;
        // Only the first statement depends on _hot. Hovering widens the other sides to 2px, and
        // the next statement puts the left accent back to 5px either way.
        if (_hot) box.SetBorderWidthAll(2); box.BorderWidthLeft = 5;
        box.ShadowColor = new Color(0, 0, 0, 0.22f);
        box.ShadowSize = 6;
        box.ShadowOffset = new Vector2(0, 3);
        AddThemeStyleboxOverride("panel", box);
    }

    public void Show(GoalCheck check, Task<StaminaCheck> stamina) {
        Check = check;
        _stamina = stamina;
        _sub.Text = GameText.Format("camp.goal.sub",
            new KeywordArgs().Set("goal", CareerShown.Shown(check.Race), Tone.Plain)).ToUpperInvariant();
        _favourite.Text = Favourite(check).ToUpperInvariant();
        _line.Text = GameText.Format("camp.goal.line", check.TurnsAway, new KeywordArgs()
            .Set("need", CareerText.Cap(check.Race.NeedText), Tone.Plain)
            .Set("n", check.TurnsAway.ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain));
        Flags();
    }

    /// <summary>
    /// Any rank of 1 or below, zero included, uses the "first" wording. Higher ranks get an
    /// ordinal.
    /// </summary>
    public static string Favourite(GoalCheck c) => c.Favourite > 1
        ? GameText.Format("camp.goal.favourite",
            new KeywordArgs().Set("rank", GameText.Ordinal(c.Favourite), Tone.Plain))
        : GameText.Get("camp.goal.favourite-first");

    private void Flags() {
        // Children are detached before being freed so the old flags leave the layout at once, not
        // at the end of the frame.
        foreach (var child in _flags.GetChildren()) { _flags.RemoveChild(child); child.QueueFree(); }
        if (Check == null) return;
        var stamina = Stamina;
        // The _Process poll only runs while _waiting is set. This recomputation turns it off once
        // the task has finished.
        _waiting = _stamina is { IsCompleted: false };
        bool flagged = false;
        if (stamina is { Short: true }) { _flags.AddChild(Flag(GameText.Get("camp.goal.flag.stamina"), CareerTheme.Bad)); flagged = true; }
        if (Check.FocusShort)           { _flags.AddChild(Flag(GameText.Get("camp.goal.flag.focus"), CareerTheme.Bad)); flagged = true; }
        // A pending check with nothing flagged shows "checking" instead of the all-clear, so a
        // pass is never claimed early. If flags already exist, they show without the note, and the
        // rebuild after completion may add the stamina flag.
        if (_waiting && !flagged)       { _flags.AddChild(CareerTheme.Text(GameText.Get("camp.goal.checking"), CareerTheme.Label, 13, CareerTheme.Muted)); return; }
        if (!flagged)                   _flags.AddChild(Flag(GameText.Get("camp.goal.flag.none"), CareerTheme.Good));
    }

    public static Control Flag(string words, Color color) {
        var pill = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        pill.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerTheme.WindowFill.Lerp(color, 0.14f), radius: 5, padX: 8, padY: 3));
        pill.AddChild(CareerTheme.Text(words.ToUpperInvariant(), CareerTheme.Label, 13, CareerTheme.Readable(color)));
        return pill;
    }

    public override void _Process(double delta) {
        if (!_waiting || _stamina == null || !_stamina.IsCompleted) return;
        // A failed task logs one warning and leaves no stamina flag. The following Flags call
        // clears _waiting, so the warning does not repeat.
        if (!_stamina.IsCompletedSuccessfully) Godot.GD.PushWarning(
            "Goal check: the stamina runs failed: " + _stamina.Exception?.GetBaseException().Message);
        Flags();
    }

    /// <summary>
    /// A tap fires only on a left release inside the card, so pressing and then dragging out
    /// cancels it. Every left-button event is accepted so it does not reach parent controls.
    /// </summary>
    public override void _GuiInput(InputEvent e) {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } up
            && new Rect2(Vector2.Zero, Size).HasPoint(up.Position)) {
            AcceptEvent();
            Tapped?.Invoke();
        } else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left }) AcceptEvent();
    }
}
