/*
 * A Godot dialogue box that types out one line at a time and then either offers choice buttons
 * (Ask), shows chips and waits to be dismissed (Say), or just leaves the line on screen (Tell).
 * The public fields are read in _Ready and Ask, so callers set them before adding the node to the
 * tree. After that they call one of the three methods and listen to Chosen, Asking, Said and
 * Closed. Taps and the accept key skip typing or dismiss the box, keys 1–4 pick choices, and
 * AutoAfter arms timers that pick or close on their own. Close fades the box out and frees it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CampDialogue : Control
{
    /// <summary>
    /// Raised by Pick with the zero-based index into _buttons, which follows the order of the
    /// choices passed to Ask.
    /// </summary>
    public event Action<int>? Chosen;
    /// <summary>
    /// Raised once typing ends and the choices are made visible, just before any auto-pick timer
    /// starts.
    /// </summary>
    public event Action? Asking;
    /// <summary>
    /// Raised at the end of the fade-out, right before QueueFree.
    /// </summary>
    public event Action? Closed;
    public event Action? Said;

    /// <summary>
    /// Both report false once Close has begun, even though the underlying flags are not cleared.
    /// </summary>
    public bool WaitingForChoice => _waitingForChoice && !_closing;
    public Control? Panel => _panel;
    public bool WaitingToClose => _waitingToClose && !_closing;

    public const string Fonts = "res://content/fonts";

    /// <summary>
    /// May stay null: _Ready then builds no portrait, and Ask skips the 124 px portrait allowance
    /// in its width sums.
    /// </summary>
    public Species Speaker = null!;
    /// <summary>
    /// The name tab shows when this is non-empty, when Role is set, or on phone when a portrait
    /// exists.
    /// </summary>
    public string Name0 = "";
    public Color Color = new Color("a8c4ff");
    /// <summary>
    /// When true, the line is wrapped in curly quotes both when measured (Lines) and when typed
    /// (Type), so the two always agree.
    /// </summary>
    public bool Spoken;
    public bool Shiny;
    /// <summary>
    /// Seconds to wait after typing before acting alone: Pick(AutoChoice) when choices are shown,
    /// otherwise Close.
    /// </summary>
    public double? AutoAfter;
    /// <summary>
    /// Clamped into the valid button range before use, so out-of-range values pick the first or
    /// last choice.
    /// </summary>
    public int AutoChoice;
    public string? Detail;
    public string? Title;
    public string TopsLabel = "";
    /// <summary>
    /// Read on each Ask; a non-empty list builds a control that is shown together with the choices.
    /// </summary>
    public IReadOnlyList<CampChip>? Tops;
    public string? Role;
    public bool Gold;

    VBoxContainer _lineBox = null!;
    KeywordLine? _line;
    HFlowContainer _chips = null!;
    VBoxContainer _side = null!;
    GridContainer _row = null!;
    /// <summary>
    /// Indices in this list are the indices that Pick accepts and Chosen reports.
    /// </summary>
    readonly List<Button> _buttons = [];
    Control _tab = null!, _tops = null!;
    TalkMore _more = null!;
    Tween? _typing;
    bool _waitingForChoice, _waitingToClose, _closing;
    /// <summary>
    /// The most recent timer; each timeout callback acts only if this still refers to it, so
    /// nulling or replacing it cancels earlier timers.
    /// </summary>
    SceneTreeTimer? _auto;
    PanelContainer _panel = null!;
    /// <summary>
    /// Number of words already revealed, used by _Process to play one sound per new word.
    /// </summary>
    int _spoken;
    /// <summary>
    /// Set by a long press so the Pressed event that follows shows the tooltip instead of picking.
    /// </summary>
    bool _held;

    /// <summary>
    /// Builds panel &gt; body &gt; row, where row holds the optional portrait, the text column and
    /// the side column. The text column holds the line box, detail, chips, choice grid and the
    /// "more" marker.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Pass;
        var phone = CareerTheme.Phone;
        // On phone the portrait goes into the name tab instead of the row.
        Texture2D? port = Speaker == null ? null : CareerArt.Portrait(Speaker, Shiny);
        var faceBack = TalkLook.FaceBack(Color);

        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
        _panel.AddThemeStyleboxOverride("panel", TalkLook.Panel());
        _panel.GuiInput += e => { if (Tapped(e)) Tap(); };
        AddChild(_panel);
        var body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", phone ? 10 : 14);
        _panel.AddChild(body);
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 16);
        body.AddChild(row);
        if (port != null && !phone) row.AddChild(TalkLook.Portrait(port, faceBack, Gold));
        var text = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        text.AddThemeConstantOverride("separation", 10);
        row.AddChild(text);
        _lineBox = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        text.AddChild(_lineBox);
        if (Detail != null)
        {
            var row0 = TalkLook.Text(Detail, TalkLook.Body, CareerTheme.Size(CareerTheme.OnPhone(18, 22)), TalkLook.Muted);
            row0.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row0.CustomMinimumSize = new Vector2(160, 0);
            text.AddChild(row0);
        }
        _chips = new HFlowContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _chips.AddThemeConstantOverride("h_separation", 8);
        _chips.AddThemeConstantOverride("v_separation", 8);
        text.AddChild(_chips);
        _more = new TalkMore { Visible = false, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        text.AddChild(_more);
        _side = new VBoxContainer { Visible = false, SizeFlagsVertical = SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(318, 0), MouseFilter = MouseFilterEnum.Ignore };
        _side.AddThemeConstantOverride("separation", 8);
        row.AddChild(_side);
        _row = new GridContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _row.AddThemeConstantOverride("h_separation", phone ? 10 : 12);
        _row.AddThemeConstantOverride("v_separation", 10);
        text.AddChild(_row);
        // _row was added after _more, so moving it to _more's index places the choice grid just
        // above the "more" marker.
        text.MoveChild(_row, _more.GetIndex());

        _tab = TalkLook.Tab(Name0, port, faceBack, Role, Title);
        _tab.Visible = Name0 != "" || Role != null || (port != null && phone);
        AddChild(_tab);
        // Starts transparent and fades in over 0.15 s, mirroring the fade-out in Close.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1f, .15);
        Place();
    }

    public override void _Process(double delta)
    {
        Place();
        // While the line is typing, counts word nodes whose alpha is past 0.5; each change in that
        // count plays one "Speak" sound.
        if (_typing is { } typing && typing.IsRunning() && _line != null)
        {
            var spoken = _line.GetChildren().Count(c => c is CanvasItem item && item.SelfModulate.A > .5f);
            if (spoken != _spoken) CampSound.Sfx("Speak", 1, -8, .04);
            _spoken = spoken;
        }
        else { _spoken = 0; }
    }

    void Place()
    {
        // Also false before _Ready has assigned the panel, so early calls do nothing.
        if (!GodotObject.IsInstanceValid(_panel)) return;
        var rect = TalkLook.Place(this);
        // Setting height 0 lets Godot clamp it to the minimum height, and the bottom is anchored
        // to rect.End.Y so the box grows upward. Example: End.Y 700 with minimum height 200 puts Y
        // at 500.
        _panel.Size = new Vector2(rect.Size.X, 0);
        _panel.Position = new Vector2(rect.Position.X, rect.End.Y - _panel.Size.Y);
        _tab.Size = Vector2.Zero;
        // The tab sits 22 px in from the left and overlaps the panel's top edge by 12 px.
        _tab.Position = new Vector2(_panel.Position.X + 22, _panel.Position.Y - _tab.Size.Y + 12);
        if (_tops != null)
        {
            _tops.Size = Vector2.Zero;
            // Right-aligned 18 px in from the panel's right edge and centred vertically on its top
            // edge.
            _tops.Position = new Vector2(_panel.Position.X + _panel.Size.X - 18 - _tops.Size.X, _panel.Position.Y - _tops.Size.Y / 2);
        }
    }

    public void Ask(string line, IReadOnlyList<CampChoice> choices)
    {
        // QueueFree is deferred, so _buttons is cleared separately to stop Pick from reaching
        // dying buttons.
        foreach (var child in _side.GetChildren().Concat(_row.GetChildren())) child.QueueFree();
        _buttons.Clear();
        _tops?.QueueFree(); _tops = null!;
        if (Tops is { Count: > 0 })
        {
            _tops = TalkLook.Tops(TopsLabel, Tops);
            _tops.Visible = false;
            AddChild(_tops);
        }
        // The side-column layout needs at most two choices, desktop, every label fitting the 318
        // px column, and the line wrapping to three lines or fewer. Example: width 1200 with a
        // speaker leaves 1200-7-36-124-318-16 = 699 px for the text.
        var beside = choices.Count <= 2 && !CareerTheme.Phone && choices.All(c => OneLine(c, 318))
            && Lines(line, TalkLook.Place(this).Size.X - 7 - 36 - (Speaker != null ? 124 : 0) - 318 - 16) <= 3;
        // Four choices form a 2×2 grid, any other count one row; Max keeps zero choices at one
        // column.
        _row.Columns = choices.Count == 4 ? 2 : Math.Max(1, choices.Count);
        // Example: width 1200, desktop, a speaker and 3 columns gives (1200-43-124-24)/3 ≈ 336 px
        // per button.
        var width = (TalkLook.Place(this).Size.X - 7 - 36 - (Speaker != null && !CareerTheme.Phone ? 124 : 0) - (_row.Columns - 1) * 12) / _row.Columns;
        for (var i = 0; i < choices.Count; i++)
        {
            var index = i;
            // Only grid buttons whose content overflows stack their headline pill under the label.
            var button = ChoiceButton(choices[i], i, !beside && !OneLine(choices[i], width));
            // _held is cleared after every press, so a long press swallows exactly one pick.
            button.Pressed += () => { if (!_held) Pick(index); _held = false; };
            (beside ? (Node)_side : _row).AddChild(button);
            _buttons.Add(button);
        }
        _chips.Visible = false;
        Type(line, () =>
        {
            // With no choices the box behaves like Say without chips.
            if (choices.Count == 0) { WaitToClose(); return; }
            (beside ? (CanvasItem)_side : _row).Visible = true;
            if (_tops != null) _tops.Visible = true;
            _waitingForChoice = true;
            if (AutoAfter is { } autoAfter && _buttons.Count > 0)
                _buttons[Math.Clamp(AutoChoice, 0, _buttons.Count - 1)].GrabFocus();
            Asking?.Invoke();
            if (AutoAfter is { } delay)
            {
                // Unreachable for zero choices because of the early return above.
                Auto(delay, () => Pick(Math.Clamp(AutoChoice, 0, choices.Count - 1)));
            }
        });
    }

    static bool OneLine(CampChoice c, float width)
    {
        // Label width plus fixed padding allowances; a headline pill adds its own text width and
        // padding.
        var w = TalkLook.LabelFont.GetStringSize(c.Label, HorizontalAlignment.Left, -1, TalkLook.LabelSize).X + 30 + 20 + 12;
        if (c.Headline is { } tag) w += TalkLook.PillFont.GetStringSize(tag.Text, HorizontalAlignment.Left, -1, TalkLook.PillSize).X + 18 + 10;
        return w <= width;
    }

    int Lines(string line, float width)
    {
        var font = TalkLook.Body;
        var size = TalkLook.BodySize;
        var spoken = Spoken ? $"“{line}”" : line;
        // Measured height divided by one line's height, rounded. Width is floored at 80 and line
        // height at 1, so it never divides by zero.
        var lines = font.GetMultilineStringSize(spoken, width: Math.Max(80, width), fontSize: size).Y / Math.Max(1, font.GetHeight(size));
        return Mathf.RoundToInt(lines);
    }

    /// <summary>
    /// No completion action is passed, so after typing the box neither waits to close nor shows the
    /// marker; a tap then does nothing until the caller acts.
    /// </summary>
    public void Tell(string line)
    {
        HideChoices();
        _chips.Visible = false;
        Type(line, () => { });
    }

    public void Say(string line, IReadOnlyList<CampChip>? chips = null)
    {
        HideChoices();
        // Chips from an earlier Say are dropped before the new ones are added.
        foreach (var child in _chips.GetChildren()) child.QueueFree();
        if (chips != null)
            foreach (var chip in chips)
            {
                Control pill = TalkLook.Pill(chip);
                if (chip.Spark is { } spark)
                {
                    var both = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
                    both.AddThemeConstantOverride("separation", 4);
                    // The spark mark is sized at 1.1× the pill text size, rounded.
                    both.AddChild(CareerSparkLook.Mark(spark, Mathf.Round(TalkLook.PillSize * 1.1f)));
                    both.AddChild(pill);
                    pill = both;
                }
                _chips.AddChild(pill);
            }
        _chips.Visible = false;
        // Chips stay hidden while typing and appear only if at least one was given.
        Type(line, () => { _chips.Visible = chips != null && chips.Count > 0; WaitToClose(); Said?.Invoke(); });
    }

    void HideChoices()
    {
        CampTip.Close();
        _side.Visible = _row.Visible = false;
        if (_tops != null) _tops.Visible = false;
    }

    void Type(string line, Action then)
    {
        // Starting a new line clears the close state and cancels any pending auto timer. Killing
        // the old tween keeps its completion callback from firing for a replaced line.
        _waitingToClose = false;
        _auto = null;
        _more.Visible = false;
        _typing?.Kill();
        // Removed at once rather than only freed, so the old words leave the box in the same
        // frame.
        if (_line != null) { _lineBox.RemoveChild(_line); _line.QueueFree(); }
        var spoken = Spoken ? $"“{line}”" : line;
        _line = KeywordLine.Of(spoken, TalkLook.Body, TalkLook.BodySize, TalkLook.Ink);
        _line.LineGap = 0;
        _line.CustomMinimumSize = new Vector2(160, 0);
        _lineBox.AddChild(_line);
        _typing = TalkLook.TypeWords(_line, spoken);
        // Appended after the word reveal, so it runs when typing ends, including when Tap jumps
        // ahead.
        _typing.TweenCallback(Callable.From(then));
    }

    void WaitToClose()
    {
        _waitingToClose = true;
        _more.Visible = true;
        if (AutoAfter is { } delay) Auto(delay, Close);
    }

    void Auto(double seconds, Action then)
    {
        _auto = GetTree().CreateTimer(seconds);
        var mine = _auto;
        _auto.Timeout += () => { if (_auto == mine) then(); };
    }

    void Pick(int index)
    {
        // Ignores picks after one was made and indices with no button, such as key 4 when only
        // three choices exist.
        if (!_waitingForChoice || index < 0 || index >= _buttons.Count) return;
        _waitingForChoice = false;
        _auto = null;
        CampTip.Close();
        Flash(_buttons[index]);
        CampSound.Sfx("Confirm", 1, 0, .03);
        Chosen?.Invoke(index);
    }

    void Tap()
    {
        // Stepping the tween 10 s ahead finishes lines that take less than that and runs their
        // completion callback; a tap during typing never closes the box.
        if (_typing != null && _typing.IsRunning()) { _typing.CustomStep(10); return; }
        // Taps while choices are showing do nothing; only the waiting-to-close state dismisses the
        // box.
        if (_waitingToClose) { CampSound.Sfx("Click", 1, -4, .03); Close(); }
    }

    public void Close()
    {
        // Makes repeated calls harmless, so Closed fires only once.
        if (_closing) return;
        _closing = true;
        _auto = null;
        CampTip.Close();
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0f, .15);
        tween.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    public override void _GuiInput(InputEvent e) { if (Tapped(e)) Tap(); }

    public override void _UnhandledInput(InputEvent e)
    {
        // Keys 1–4 map to indices 0–3; non-echo presses only.
        if (_waitingForChoice && e is InputEventKey key && key.Pressed && !key.Echo && key.Keycode >= Key.Key1 && key.Keycode <= Key.Key4)
        {
            Pick((int)(key.Keycode - Key.Key1));
        }
        else if (_waitingForChoice && Controls.Accept(e) && _buttons.FirstOrDefault(b => b.HasFocus()) is { } focused)
        {
            // Accept confirms whichever choice button has keyboard focus.
            Pick(_buttons.IndexOf(focused));
        }
        else if (_waitingForChoice && _buttons.Count > 0 && !_buttons.Any(b => b.HasFocus()) &&
                 (Controls.Accept(e) || e.IsActionPressed("ui_down") || e.IsActionPressed("ui_right") || e.IsActionPressed("ui_up") || e.IsActionPressed("ui_left") || e.IsActionPressed("ui_focus_next")))
        {
            // The first navigation or accept press with nothing focused only focuses the first
            // button; it picks nothing.
            _buttons[0].GrabFocus();
        }
        else if (!_waitingForChoice && Controls.Accept(e)) Tap();
        else return;
        // Reached only when a branch acted; other events stay unhandled for other nodes.
        GetViewport().SetInputAsHandled();
    }

    static bool Tapped(InputEvent e)
        => Taps.Down(e);

    Button ChoiceButton(CampChoice c, int i, bool stack = false)
    {
        var phone = CareerTheme.Phone;
        var button = new Button
        {
            FocusMode = FocusModeEnum.All,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        TalkLook.Style(button);
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        pad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        pad.AddThemeConstantOverride("margin_left", phone ? 12 : 10);
        pad.AddThemeConstantOverride("margin_right", 10);
        pad.AddThemeConstantOverride("margin_top", 6);
        pad.AddThemeConstantOverride("margin_bottom", 8);
        button.AddChild(pad);
        var body = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 10);
        pad.AddChild(body);
        // The numbered key hint matches the 1–4 shortcuts and is left out on phone.
        if (!phone)
        {
            var key = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            var keyStyle = new StyleBoxFlat { DrawCenter = false, BorderColor = TalkLook.KeyRim,
                ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 1, ContentMarginBottom = 1 };
            keyStyle.SetBorderWidthAll(2);
            keyStyle.SetCornerRadiusAll(5);
            key.AddThemeStyleboxOverride("panel", keyStyle);
            key.AddChild(TalkLook.Text($"{i + 1}", TalkLook.PillFont, CareerTheme.Size(14), TalkLook.Muted));
            body.AddChild(key);
        }
        var copy = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        copy.AddThemeConstantOverride("separation", 0);
        body.AddChild(copy);
        var text = TalkLook.Text(c.Label, TalkLook.LabelFont, TalkLook.LabelSize, TalkLook.Ink);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.CustomMinimumSize = new Vector2(70, 0);
        copy.AddChild(text);
        // Cost takes precedence over Note, so at most one sub-line is shown.
        if ((c.Cost ?? c.Note) is { } note)
        {
            var sub = TalkLook.Text(note, TalkLook.Body, TalkLook.SmallSize, TalkLook.Muted);
            sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            sub.CustomMinimumSize = new Vector2(70, 0);
            copy.AddChild(sub);
        }
        if (c.Headline is { } chip)
        {
            var tag = TalkLook.Pill(chip);
            if (stack)
            {
                tag.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
                copy.AddChild(tag);
                // Index 1 puts the pill between the label and the sub-line.
                copy.MoveChild(tag, 1);
                copy.AddThemeConstantOverride("separation", 4);
            }
            else body.AddChild(tag);
        }
        // Button height follows the content's minimum height but never drops below ButtonHeight.
        pad.MinimumSizeChanged += () => button.CustomMinimumSize = new Vector2(0, Math.Max(TalkLook.ButtonHeight, pad.GetCombinedMinimumSize().Y));
        button.CustomMinimumSize = new Vector2(0, TalkLook.ButtonHeight);

        var detail = c.Detail;
        if (detail != null)
        {
            CampTipText what() => new(c.Label, "", null, TalkLook.Ink, detail);
            button.MouseEntered += () => CampTip.Show(_panel, what());
            button.MouseExited += () => CampTip.Hide(_panel);
            // Keyboard focus shows the tooltip only without AutoAfter, because Ask focuses a
            // button itself when AutoAfter is set.
            button.FocusEntered += () => { if (AutoAfter == null) CampTip.Show(_panel, what()); };
            button.FocusExited += () => CampTip.Hide(_panel);

            SceneTreeTimer? press = null;
            button.GuiInput += e =>
            {
                if (e is InputEventScreenTouch { Pressed: true } or InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    _held = false;
                    // Holding for 0.45 s shows the tooltip and marks the press as held.
                    var mine = press = GetTree().CreateTimer(.45);
                    mine.Timeout += () =>
                    {
                        // Acts only if this is still the current press; a release or a newer press
                        // replaces the press value.
                        if (press == mine) { _held = true; CampTip.Show(_panel, what()); }
                    };
                }
                else if (e is InputEventScreenTouch { Pressed: false } or InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
                {
                    press = null;
                }
            };
        }
        return button;
    }

    void Flash(Control c)
    {
        var tween = c.CreateTween();
        // Tints the button briefly, then returns it to white over 0.18 s.
        tween.TweenProperty(c, "modulate", new Color(.8f, .85f, 1), .06);
        tween.TweenProperty(c, "modulate", Colors.White, .18);
    }
}
