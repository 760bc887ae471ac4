using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game.Designer;

/// <summary>
/// A strip you edit by hand. Drag a handle left or right to move it, click one for its colour picker, double-click
/// the strip to put another colour in, right-click a colour to take it out. The little ticks along the top count
/// the shades this racer's points land on - when no racer is picked there are no ticks and you set it by eye.
/// </summary>
public partial class SkinRampEditor : Control
{
    private const float TickH = 12, BarY = 16, BarH = 22, HandleY = 42, HandleH = 13, Pad = 8;

    private static readonly IReadOnlyList<(double At, int Count)> NoTicks = Array.Empty<(double At, int Count)>();

    private SkinRamp _ramp = SkinRamp.Even(new uint[] { 0x000000, 0xFFFFFF });
    private IReadOnlyList<(double At, int Count)> _ticks = NoTicks;
    private int _drag = -1, _picking = -1;
    private bool _moved;
    private float _pressX;
    private PopupPanel _popup;
    private ColorPicker _picker;

    public event Action<SkinRamp> Changed;

    /// <summary>No colours added, taken out or changed - only their places move.</summary>
    public bool LockColours { get; set; }
    /// <summary>Handles can't be dragged - the places stay as they are.</summary>
    public bool LockPlaces { get; set; }

    /// <summary>How the colours themselves come out.
    /// <see cref="Smooth"/> mixes between neighbours, <see cref="Hard"/> jumps on the spot, <see cref="Steps"/> keeps every colour on its own shade.</summary>
    public enum Look { Smooth, Hard, Steps }

    private Look _look = Look.Smooth;
    public Look Style
    {
        get => _look;
        set { _look = value; TooltipText = value switch {
            Look.Hard => "Drag a handle to move where its colour starts. Click a handle to change its colour,"
                       + " double-click to add one, right-click to take one out. Ticks show where this racer's shades land.",
            Look.Steps => "Click a colour to change it. Double-click to add a step, right-click a colour to take it out."
               + " Ticks show where this racer's shades land.",
            _ => "Drag a colour to move it along. Click it to change it, double-click the bar to add one,"
                         + " right-click a colour to take it out. Ticks show where this racer's shades land.",
        }; QueueRedraw(); }
    }

    public SkinRamp Ramp { get => _ramp; set { _ramp = value; QueueRedraw(); } }

    /// <summary>How many shades of one racer's colours land at each point along the bar - nothing here gets changed, it's a guide.</summary>
    public IReadOnlyList<(double At, int Count)> Ticks { get => _ticks; set { _ticks = value; QueueRedraw(); } }

    public SkinRampEditor()
    {
        CustomMinimumSize = new Vector2(200, 58);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        Style = Look.Smooth;
    }

    private float BarWidth => Mathf.Max(1, Size.X - BarY);
    private float X(double t) => Pad + (float)Math.Clamp(t, 0, 1) * BarWidth;
    private double T(float x) => Math.Clamp((x - Pad) / BarWidth, 0, 1);

    /// <summary>Where one handle is along the strip. Smooth and Hard keep their own value; Steps puts every colour at the middle of its own shade.</summary>
    public double HandleT(int i) => _look == Look.Steps ? (i + 0.5) / _ramp.Length : _ramp.At[i];
    public Vector2 HandlePoint(int i) => new(X(HandleT(i)), HandleY + HandleH / 2);
    public Vector2 BarPoint(double t) => new(X(t), BarY + BarH / 2);

    /// <summary>
    /// Hard shows the colour of the last handle at or before t; before the first handle it falls
    /// back to index 0, so the first colour also covers the start of the bar.
    /// </summary>
    private uint ColourAt(double t) => _look switch {
        Look.Steps => _ramp.Step(t),
        Look.Smooth => _ramp.Colour(t),
        _ => _ramp.Colours[_ramp.At.Select((at, i) => (at, i)).Where(h => h.at <= t).DefaultIfEmpty((0, 0)).Last().i],
    };

    public override void _Draw()
    {
        if (_ramp.Length == 0) { return; }

        if (_ticks.Count > 0)
        {
            // Ticks pile up at one pixel - sum them, then size each by the square root of its share of the tallest
            var byX = new Dictionary<int, int>();
            foreach (var (t, count) in _ticks) { int x = (int)Mathf.Round(X(t)); byX[x] = byX.GetValueOrDefault(x) + count; }
            float top = byX.Values.Max();
            foreach (var (x, n) in byX)
            {
                // Height runs 4 to 12 px on a square-root scale, so a tick with a quarter of the
                // tallest count gets 4 + 8 * 0.5 = 8 px. The tallest is always at least one entry,
                // so top is never zero unless every count is zero.
                float h = 4 + 8 * Mathf.Sqrt(n / top);
                DrawRect(new Rect2(x - 1, TickH + 2 - h, 3, h), DesignerTheme.Ink with { A = 0.8f });
            }
        }

        int px = (int)BarWidth;
        for (int i = 0; i < px; i++)
        {
            // Dividing by px - 1 makes the last pixel column land exactly on t = 1. The Max guards
            // a bar one pixel wide.
            DrawRect(new Rect2(Pad + i, BarY, 1, BarH), SkinControls.Colour(ColourAt(i / (double)Math.Max(1, px - 1))));
        }
        DrawRect(new Rect2(Pad, BarY, px, BarH), DesignerTheme.Line, filled: false, width: 1);

        for (int i = 0; i < _ramp.Length; i++) { DrawHandle(i); }
    }

    private void DrawHandle(int i)
    {
        float x = Mathf.Round(X(HandleT(i)));
        bool held = i == _drag || i == _picking;
        bool locked = !CanMove(i);
        // A little house pointing up at the bar - anchored to its colour rather than floating over the bar
        var points = new[]
        {
            new Vector2(x, HandleY - 5),
            new Vector2(x + 6, HandleY + 1),
            new Vector2(x + 6, HandleY + HandleH),
            new Vector2(x - 6, HandleY + HandleH),
            new Vector2(x - 6, HandleY + 1),
        };
        DrawColoredPolygon(points, SkinControls.Colour(_ramp.Colours[i]));
        var ring = held ? DesignerTheme.Accent : locked ? DesignerTheme.Muted : DesignerTheme.Ink;
        DrawPolyline(points.Append(points[0]).ToArray(), ring, held ? 2 : 1);
        // A line from it back to its own colour on the bar - only Smooth and Hard hold their point where it was put
        if (_look != Look.Steps) { DrawLine(new Vector2(x, BarY), new Vector2(x, HandleY - 4), ring with { A = 0.6f }); }
    }

    /// <summary>Steps and locked places never move; in Hard the first handle stays at the bottom of the bar.</summary>
    private bool CanMove(int i) => _look != Look.Steps && !LockPlaces && !(_look == Look.Hard && i == 0);

    private int Hit(float x)
    {
        int best = -1; float reach = Pad;
        for (int i = 0; i < _ramp.Length; i++)
        {
            float d = Mathf.Abs(X(HandleT(i)) - x);
            // Using <= with a shrinking reach means the nearest handle wins, and on a tie the
            // later index wins. Nothing farther than Pad from a handle counts as a hit.
            if (d <= reach) { reach = d; best = i; }
        }
        return best;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
        {
            // A release that didn't start on a handle is left for others to handle.
            if (_drag < 0) { return; }
            int i = _drag; _drag = -1;
            // A press and release with no drag counts as a click, which opens the picker.
            if (!_moved) { Pick(i); }
            QueueRedraw();
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion && _drag >= 0 && CanMove(_drag))
        {
            // A press only turns into a drag after 3 px of travel, so a slightly shaky click still
            // opens the picker on release.
            if (!_moved && Mathf.Abs(((InputEventMouse)e).Position.X - _pressX) < 3) { return; }
            _moved = true;
            Move(_drag, T(((InputEventMouse)e).Position.X));
            AcceptEvent();
        }
        else if (e is InputEventMouseButton { Pressed: true } d)
        {
            int hit = Hit(d.Position.X);
            if (d.ButtonIndex == MouseButton.Right && hit >= 0) { Remove(hit); AcceptEvent(); }
            else if (d.ButtonIndex == MouseButton.Left && d.DoubleClick && hit < 0) { Add(T(d.Position.X)); AcceptEvent(); }
            else if (d.ButtonIndex == MouseButton.Left && hit >= 0) { _drag = hit; _moved = false; _pressX = d.Position.X; QueueRedraw(); AcceptEvent(); }
        }
    }

    private void Set(uint[] colours, double[] at)
    {
        // Steps spreads its colours evenly; the other two keep the places they were given
        _ramp = new SkinRamp(colours, _look == Look.Steps ? SkinRamp.Spread(colours.Length) : at);
        QueueRedraw();
        Changed?.Invoke(_ramp);
    }

    public void Move(int i, double t)
    {
        if (!CanMove(i)) { return; }
        var at = _ramp.At.ToArray();
        // Never cross a neighbour - the ramp has to climb
        double low = i > 0 ? at[i - 1] : 0, high = i < at.Length - 1 ? at[i + 1] : 1;
        // Neighbours are the bounds, so handles can end up sharing a place but never swap order.
        // Rounding to 3 places keeps stored values such as 0.4127 at 0.413.
        at[i] = Math.Round(Math.Clamp(t, low, high), 3);
        Set(_ramp.Colours.ToArray(), at);
    }

    public void Add(double t)
    {
        if (LockColours) { return; }
        var colours = _ramp.Colours.ToList(); var at = _ramp.At.ToList();
        int i = 0;
        // Slot it in after every handle at or before the click
        while (i < at.Count && (_look == Look.Steps ? HandleT(i) : at[i]) <= t) { i++; }
        // The new handle starts with the colour already shown at that point, so adding one leaves
        // the look of the bar the same until it is changed.
        colours.Insert(i, ColourAt(t));
        at.Insert(i, Math.Round(t, 3));
        Set(colours.ToArray(), at.ToArray());
        // Opening the picker right away lets the new colour be set at once. Pick returns early
        // under LockColours, but Add has already returned by then.
        Pick(i);
    }

    public void Remove(int i)
    {
        // Removing a handle at a bad index leaves the arrays unchanged in length, because Where
        // just filters nothing out.
        if (LockColours || _ramp.Length <= 2) { return; }    // Two left - the ends are what a bar is
        var colours = _ramp.Colours.Where((_, k) => k != i).ToArray();
        var at = _ramp.At.Where((_, k) => k != i).ToArray();
        // Hard's first point is the bottom of the bar always
        if (_look == Look.Hard) { at[0] = 0; }
        Set(colours, at);
    }

    public void SetColour(int i, uint rgb) { var c = _ramp.Colours.ToArray(); c[i] = rgb; Set(c, _ramp.At.ToArray()); }

    /// <summary>Opens the colour picker on one handle.</summary>
    public void Pick(int i)
    {
        if (LockColours || i < 0 || i >= _ramp.Length) { return; }
        _picking = i;
        if (_popup is null)
        {
            _popup = new PopupPanel();
            _picker = new ColorPicker { EditAlpha = false, PresetsVisible = false, CustomMinimumSize = new Vector2(280, 0) };
            // The index is checked again because the ramp can shrink while the popup is open, for
            // example through a right-click remove.
            _picker.ColorChanged += c => { if (_picking >= 0 && _picking < _ramp.Length) { SetColour(_picking, SkinColour.Parse(SkinControls.Hex(c))); } };
            _popup.AddChild(_picker);
            // Hiding the popup in any way clears the held ring on the handle.
            _popup.PopupHide += () => { _picking = -1; QueueRedraw(); };
            AddChild(_popup);
        }
        _picker.Color = SkinControls.Colour(_ramp.Colours[i]);
        // The popup is placed about centred on the handle, assuming it is about 280 px wide (150
        // to the left). ResetSize must run before the height check so Size reflects the picker.
        var pos = GetScreenPosition() + new Vector2(X(HandleT(i)) - 150, HandleY + HandleH + 6);
        _popup.ResetSize();
        // If the popup would run off the bottom of the viewport, it opens above the strip instead.
        if (pos.Y + _popup.Size.Y > GetViewportRect().Size.Y) { pos.Y = GetScreenPosition().Y - _popup.Size.Y - 4; }
        _popup.Popup(new Rect2I((Vector2I)pos.Round(), Vector2I.Zero));
        QueueRedraw();
    }

    /// <summary>Closes the colour picker if it is open.</summary>
    public void ClosePicker() => _popup?.Hide();

    public void PickColour(Color c)
    {
        if (_picker is null || _picking < 0) { return; }
        // Setting the picker's own colour doesn't echo ColorChanged back - it has to go through ours first
        _picker.Color = c;
        SetColour(_picking, SkinColour.Parse(SkinControls.Hex(c)));
    }
}
