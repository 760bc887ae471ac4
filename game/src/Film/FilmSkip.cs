using Godot;

namespace TorsaTec.Game.Film;
/// <summary>The ways to leave a movie early: a hint "press again to skip", an instant cut, and a quick fade to that same instant cut (asking for the same thing you asked for - a second press, or Escape - needn't be slow, but needs a beat).</summary>
public partial class FilmSkip : CanvasLayer
{
    /// <summary>The film is running (not still on the "press to begin" gate) and is cast; false to ignore it for now.</summary>
    public bool Started;
    /// <summary>Opaque from the first frame.</summary>
    public bool Cover;
    /// <summary>Raised when leaving is complete (the hold after any fade): skip the rest, carrying on like Esc.</summary>
    public event System.Action Out;

    PanelContainer _box;    // the little pill at the bottom right of the screen
    Label _text;
    ColorRect _fade;        // the black laid over the movie
    /// <summary>
    /// _hintAt is -1 while no hint is up. _now is the clock of this node's own frames, so paused
    /// frames don't count.
    /// </summary>
    double _now, _hintAt = -1, _leftAt;  // when the hint is shown / when leaving began
    string _note;           // a movie's own line in the pill while it runs, in place of the hint's skip wording
    const double HintIn = 0.15, HintHold = 2.6, HintOut = 0.4;  // fade up, stay, fade away
    const double LeaveFade = 0.35, LeaveHold = 0.12;            // a leave's fade; the beat after it

    /// <summary>A movie's own line in the pill while it runs; null puts the skip hint up.</summary>
    public string Note { get => _note; set { _note = value; if (value != null) _text.Text = value; } }

    /// <summary>Leaving: the pill's gone, the movie fading to black, the skip strip ignoring input.</summary>
    public bool Leaving => _leaving;
    bool _leaving;
    /// <summary>What the narrator's volume is worth now: 1 until leaving starts, then easing to zero over the fade.</summary>
    public float Gain => _leaving ? Mathf.Clamp(1 - (float)((_now - _leftAt) / LeaveFade), 0, 1) : 1;

    public override void _Ready()
    {
        Layer = 20;
        Input.MouseMode = Input.MouseModeEnum.Hidden;  // a movie has no cursor
        // The pill with the hint: hugs its content, reads over anything.
        _box = new PanelContainer { Modulate = new Color(1, 1, 1, 0), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _box.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(0.04f, 0.05f, 0.1f, 0.62f), BorderColor = new Color(1, 1, 1, 0.16f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1, CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12, CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12,
            ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 8, ContentMarginBottom = 10 });
        _text = new Label { Text = GameText.Get("intro.skip"), MouseFilter = Control.MouseFilterEnum.Ignore };
        _text.AddThemeFontOverride("font", GD.Load<Font>("res://content/fonts/Kanit-SemiBold.ttf"));
        _text.AddThemeColorOverride("font_color", new Color(1, 0.97f, 0.9f, 1));
        _box.AddChild(_text);
        AddChild(_box);
        _fade = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };  // transparent black until a cover or a leave
        _fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_fade);
    }
    /// <summary>The movie hid the mouse: hand it back.</summary>
    public override void _ExitTree() => Input.MouseMode = Input.MouseModeEnum.Visible;

    public override void _Input(InputEvent e)
    {
        bool touch = false;
        // Key repeats are dropped so that holding a key can't count as the second press.
        if (e is InputEventKey k) { if (!k.Pressed || k.Echo) return; }
        else if (e is InputEventJoypadButton jb) { if (!jb.Pressed) return; }
        else if (e is InputEventMouseButton m) { if (!m.Pressed) return; if (m.Device == -1 || m.ButtonIndex is >= MouseButton.WheelUp and <= MouseButton.WheelRight) return; }
        else if (e is InputEventScreenTouch st) { if (!st.Pressed) return; touch = true; }  // a phone player doesn't have Esc/Enter/ctrl: a tap skips too
        else return;
        // The press is consumed even before Started, so a press at the gate never reaches the
        // scene under the film.
        GetViewport().SetInputAsHandled();  // any key/mouse/pad press here is the skip's: consumed so nothing beneath it sees one
        if (Started) Press(touch);
    }

    /// <summary>One skip gesture: the hint when it isn't up (the pill wording matches the key pressed: "Press Esc again to skip" wouldn't fit as well as touching it), leaving when it is.</summary>
    public void Press(bool touch = false)
    {
        if (_leaving) return;
        // The window is the whole hint life, 0.15 + 2.6 + 0.4 = 3.15 s. A press at 3.0 s, while
        // the pill is fading, still leaves.
        if (_hintAt >= 0 && _now - _hintAt < HintIn + HintHold + HintOut) Leave(true); // the second press while the hint's up leaves, even as it fades
        else { _text.Text = GameText.Get(touch ? "intro.skip-tap" : "intro.skip"); _hintAt = _now; }
    }

    /// <summary>Carry on instead: with a fade, the screen goes to black and the voice fades with it before Out is raised; without, Out is raised at once. Idempotent.</summary>
    public void Leave(bool fade)
    {
        if (_leaving) return;
        _leaving = true; _leftAt = _now;
        // With a fade, Out waits for _Process to run out the fade and the hold. _hintAt stays set,
        // so the pill keeps fading along its own curve.
        if (fade) return;
        _hintAt = -1;
        Finish();
    }

    public override void _Process(double delta)
    {
        _now += delta;
        float v = 0;
        // A hint that was never shown gets MaxValue, so it is past every window below and falls
        // through to the note.
        var t = _hintAt >= 0 ? _now - _hintAt : double.MaxValue;
        // The hint ramps 0 to 1 over 0.15 s, holds for 2.6 s, then falls to 0 over 0.4 s. For
        // example, t = 2.95 gives 1 - 0.2/0.4 = 0.5.
        if (t < HintIn + HintHold + HintOut) v = t < HintIn ? (float)(t / HintIn) : t < HintIn + HintHold ? 1 : Mathf.Clamp(1 - (float)((t - HintIn - HintHold) / HintOut), 0, 1);
        else if (_note != null) { v = 1; _text.Text = _note; }   // skip notice faded away: a movie's own line stays under a hold (per-language, so set per frame)
        _box.Modulate = new Color(1, 1, 1, v);
        _box.Visible = v > 0;
        if (_box.Visible)
        {
            var view = GetViewport().GetVisibleRect().Size;
            // The font scales with the screen height with a floor of 16 px: a 1080-high view gives
            // 32 px.
            _text.AddThemeFontSizeOverride("font_size", System.Math.Max(16, (int)(view.Y * 0.03f)));
            _box.Size = Vector2.Zero;  // the pill has to hug each frame's label font size: a shrink-back to its minimum needs the size reset first
            float m = System.Math.Max(14, view.Y * 0.035f);
            // The pill sits bottom right, inset by a margin of at least 14 px, or 3.5% of the
            // height (about 38 px at 1080).
            _box.Position = view - _box.GetCombinedMinimumSize() - new Vector2(m, m);
        }
        // Cover keeps the screen fully black. Otherwise the alpha follows 1 - Gain, reaching full
        // black when Gain reaches 0 after 0.35 s.
        _fade.Color = new Color(0, 0, 0, Cover ? 1 : 1 - Gain);  // the black cover, or the fade to black while leaving
        // Out comes 0.35 + 0.12 = 0.47 s after a fading leave begins.
        if (_leaving && _now - _leftAt >= LeaveFade + LeaveHold) Finish();
    }

    /// <summary>
    /// This guard makes sure Out fires only once, whether Finish is reached from Leave or from
    /// _Process.
    /// </summary>
    bool _out;
    /// <summary>Raise Out once.</summary>
    void Finish()
    { if (_out) return; _out = true; Out?.Invoke(); }
}
