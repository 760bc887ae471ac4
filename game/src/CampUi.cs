using System;
using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game;

// The camp's HUD button with its tweened press, and the glyph drawn into it.

/// <summary>The HUD's button: highlights on hover and squashes when pressed.</summary>
public partial class CampHudButton : PanelContainer
{
    private bool _enabled = true;
    public bool Enabled { get => _enabled; set { _enabled = value; Restyle(); } }
    private bool _hot;
    public event Action Pressed;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        CustomMinimumSize = new Vector2(CustomMinimumSize.X, CareerTheme.Tap(0));
        // A disabled button still tracks hover, so its highlight is right the moment it is
        // re-enabled, but stays silent.
        MouseEntered += () => { _hot = true; Restyle(); if (_enabled) CampSound.Sfx("Select", 1f, -6, 0.03); };
        MouseExited += () => { _hot = false; Restyle(); };
        GuiInput += (e) =>
        {
            // Only left-button press events trigger; release and other buttons fall through
            // unaccepted.
            if (e is not InputEventMouseButton m || !m.Pressed || m.ButtonIndex != MouseButton.Left) return;
            AcceptEvent();
            Press();
        };
        Restyle();
    }
    public void Press()
    {
        if (!_enabled) return;
            // Pivot is set on each press, since Size may have changed since the last layout and
            // scaling must squash about the centre.
            PivotOffset = Size / 2;
        // A quick squash, then a springy return.
        Tween t = CreateTween();
        t.TweenProperty(this, "scale", new Vector2(0.94f, 0.94f), 0.05);
        t.TweenProperty(this, "scale", Vector2.One, 0.12).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // Handlers fire immediately, not after the squash tween ends.
        Pressed?.Invoke();
    }
    private void Restyle()
    {
        // A fresh style box is built on every restyle, so the hover border never lingers once the
        // pointer leaves.
        var box = CareerTheme.Window(12, 7, false);
        if (_hot && _enabled)
        {
            box.BorderColor = CareerTheme.Accent;
            box.SetBorderWidthAll(3);
        }
        AddThemeStyleboxOverride("panel", box);
        Modulate = _enabled ? Colors.White : new Color(1, 1, 1, 0.5f);
    }
}

/// <summary>A HUD button's glyph: three stacked bars, as drawn art.</summary>
public partial class CampMenuIcon : Control
{
    /// <summary>The colour the glyph is painted in.</summary>
    public Color Color = Colors.White;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(24, 20);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }
    public override void _Draw()
    {
        // Three bars: a ≡ drawn rather than shown as text.
        for (int i = 0; i < 3; i++)
            DrawRect(new Rect2(0, i * 8, Size.X, 4), Color);
    }
}
