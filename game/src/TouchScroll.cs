using Godot;
using Range = Godot.Range;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>Lets a long list be scrolled by dragging with a finger or the mouse. Add it under whatever fills the screen, and drags that begin on a list start scrolling it.

/// It waits to see whether a press is really meant for a button sitting in the list, and if it turns out to be a tap, hands every touch it held back on to that button.

/// <para>A list that takes its own drags can opt out by setting the list's touch_own_drag metadata to true.</para></summary>
public partial class TouchScroll : Node
{
    /// <summary>How far the drag has to travel, regardless of resolution, before it counts as a drag and not a tap.</summary>
    public const float SlopPoints = 8.0f;
    /// <summary>How much of a gliding list's speed is still left after one second without any more drag.</summary>
    private const double GlideKeep = 0.135;
    /// <summary>How long the device can stay silent before its touch is given up as gone.</summary>
    private const ulong LostAfterMsec = 1000;

    enum State { Idle, Hold, Scroll, Pass }
    enum Kind { None, Down, Move, Up }

    private State _state = State.Idle;
    private readonly List<InputEvent> _held = new();
    private readonly List<ScrollContainer> _lists = new();
    private ScrollContainer _list;
    private Vector2 _from, _last, _shift;
    private Vector2 _velocity;
    private Vector2 _scrollFrom;
    private Vector2 _lastFrame;
    private double _still;
    private bool _mouseDown, _touchDown, _caught, _replaying;
    private int _touchIndex = -1;
    private ScrollContainer _glide;             // the list still gliding on after a list has been scrolled
    private Control _pressOn;
    private Vector2 _glideSpeed, _glidePos, _glideSet;
    private ulong _heard;
    private List<InputEvent> _again;            // once the touch has gone, the drag and its giving up are re-sent here in one breath

    internal const string OwnDragMeta = "touch_own_drag";
    public static void OwnDrag(ScrollContainer list) => list.SetMeta(OwnDragMeta, true);
    public ScrollContainer Moving => _state == State.Scroll ? _list : _glide;

    public override void _Ready()
    {
        // Input arrives from the last child to the first, so this keeps itself the last child of its parent,
        // to hear every press before the controls of the page do.
        ProcessMode = ProcessModeEnum.Always;
        ProcessPriority = -100;
        GetParent().ChildEnteredTree += (n) =>
        {
            // This is deferred because the child that just entered is not yet in its final place,
            // and moving a node during this signal is not allowed.
            if (n != this) Callable.From(StayLast).CallDeferred();
        };
    }

    // When the window or the application loses focus, a let-go may never arrive. Keep nothing in hand, so that nothing is pressed that nobody is touching.
    public override void _Notification(int what)
    {
        if (what == NotificationWMWindowFocusOut || what == NotificationApplicationFocusOut) Reset();
    }

    /// <summary>Lets go of anything in hand. Used when focus is lost, and when a touch has to be given up.</summary>
    private void Reset()
    {
        _held.Clear(); _lists.Clear(); _list = null; _pressOn = null; _glide = null;
        _mouseDown = _touchDown = false; _touchIndex = -1; _state = State.Idle;
    }

    /// <summary>How many points one pixel of the viewport is on the device's display.
    /// Godot measures where a press comes in at in pixels, the points are the same at every resolution, and this changes one into the other.</summary>
    internal static float PointsPerPixel(Node node)
    {
        var window = node.GetWindow();
        var view = node.GetViewport().GetVisibleRect().Size;
        if (view.X <= 0 || view.Y <= 0) return 1f;
        // With no visible area there is nothing to scale against, so one point per pixel is used,
        // which also avoids a division by zero.
        return Mathf.Min(window.Size.X / view.X, window.Size.Y / view.Y) / PhoneScreen.DevicePixels(window);
    }

    private void StayLast()
    {
        // A move of -1 puts the node last, which keeps it first in line for input.
        if (IsInsideTree() && GetIndex() != GetParent().GetChildCount() - 1) GetParent().MoveChild(this, -1);
    }

    /// <summary>Which part a press, a move or a let-go plays, where it was, and whether it came from a touch. Returns Kind.None when it has nothing to do with the drag.
    /// Mouse events are only heard when they were emulated or the touch debugging is on.</summary>
    private (Kind, Vector2, bool) Read(InputEvent e)
    {
        // Device -1 marks a mouse event emulated from touch. Real mouse input is only followed
        // while touch debugging is on.
        bool device = e.Device == -1 || TouchDevice.Debug;
        switch (e)
        {
            case InputEventScreenTouch t:
                // While a finger is down, touches from other fingers are ignored, so a second
                // finger neither starts nor ends the drag.
                if (_touchIndex >= 0 && t.Index != _touchIndex) break;
                return (t.Pressed ? Kind.Down : Kind.Up, t.Position, true);
            case InputEventScreenDrag d:
                // A drag from any finger but the one being followed is ignored, and so is every
                // drag when no finger is down, because the index is then -1.
                if (d.Index != _touchIndex) break;
                return (Kind.Move, d.Position, true);
            case InputEventMouseButton m when m.ButtonIndex == MouseButton.Left:
                if (!device) break;
                return (m.Pressed ? Kind.Down : Kind.Up, m.Position, false);
            case InputEventMouseMotion m when device && m.ButtonMask.HasFlag(MouseButtonMask.Left):
                return (Kind.Move, m.Position, false);
        }
        return (Kind.None, default, false);
    }

    public override void _Input(InputEvent e)
    {
        // What is held back is given out again from here, and must not be caught a second time on its way through.
        if (_replaying) return;
        // Collecting up the re-sending comes first, so that while it happens what is done currently in here cannot get in and be doubled.
        if (_again != null && e is InputEventScreenTouch or InputEventScreenDrag)
        {
            _again.Add(e);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (e is InputEventScreenTouch st && st.Pressed && _touchDown
            // a press while one of its touches is still in hand has to mean the let-go of the one before was missed
            && (st.Index == _touchIndex || Time.GetTicksMsec() - _heard >= LostAfterMsec)) { Recover(st); return; }

        var (kind, at, fromTouch) = Read(e);
        if (kind == Kind.None) return;
        // Only a press and a drag from a finger count as hearing from it.
        if (fromTouch && kind != Kind.Up) _heard = Time.GetTicksMsec();

        if (kind == Kind.Down)
        {
            // A second press coming in while the drag is still in hand means something got lost; what is still going is given up, rather than carrying on as though fine.
            if (fromTouch ? _touchDown : _mouseDown) Reset();
            if (fromTouch) { _touchDown = true; _touchIndex = ((InputEventScreenTouch)e).Index; }
            else _mouseDown = true;
            if (_state == State.Idle) Begin(at);
        }
        else
        {
            if (_state == State.Idle) return;
            if (kind == Kind.Up) { if (fromTouch) { _touchDown = false; _touchIndex = -1; } else _mouseDown = false; }
        }

        switch (_state)
        {
            // In Pass the events are never marked as handled, so they go on to the page shifted by
            // the same offset the press was given.
            case State.Pass: Shift(e, _shift); break;           // everything the button gets is the drag, just shifted onto it; the handling is done by the button itself
            case State.Hold: _held.Add(e); GetViewport().SetInputAsHandled(); if (kind == Kind.Move) Moved(at); break;
            case State.Scroll: GetViewport().SetInputAsHandled(); if (kind == Kind.Move) Drag(at); break;
        }
        // The drag ends only once neither the mouse nor a finger is still down.
        if (kind == Kind.Up && !_mouseDown && !_touchDown) End();
    }

    /// <summary>Gives up a touch whose let-go was missed, and goes on with the new press as though the old one had ended.</summary>
    private void Recover(InputEventScreenTouch press)
    {
        int lost = _touchIndex;
        Reset();                                                    // nothing that was pressed is pressed now, the same as it would have been on the let-go
        GetViewport().SetInputAsHandled();                          // the press that prompted it is held back rather than having the start of a new drag made of it
        // The lost touch is moved away and let go of, and then the new press and what followed it are given out again, in one breath.
        var away = new Vector2(-100000, -100000);
        // The press that prompted the recovery is kept first, and _Input adds whatever touches
        // arrive before the deferred call runs, so the order is kept.
        _again = new List<InputEvent> { press };
        var window = GetTree().Root;
        Callable.From(() =>
        {
            // _again is cleared before the events are sent, so the re-sent touches pass through
            // _Input normally and are not gathered up again.
            var held = _again; _again = null;
            if (held == null) return;
            // The lost index is dragged far off the screen before it is let go, so no control
            // under its last position takes the let-go for a tap. The let-go is marked Canceled
            // for the same reason.
            Input.ParseInputEvent(new InputEventScreenDrag { Index = lost, Position = away });
            Input.ParseInputEvent(new InputEventScreenTouch { Index = lost, Position = away, Pressed = false, Canceled = true });
            // The held events were read in viewport coordinates, while ParseInputEvent expects
            // window coordinates, so they are put back through the root's final transform before
            // being sent.
            foreach (var e in held) Input.ParseInputEvent(e.XformedBy(window.GetFinalTransform()));
        }).CallDeferred();
    }

    private void Begin(Vector2 at)
    {
        _from = _last = at;
        _held.Clear(); _lists.Clear(); _list = null; _caught = false;
        _velocity = Vector2.Zero;
        // A press on a button is aimed at its centre, and everything that follows is shifted the same way.
        var (control, button) = TouchHit.At(GetViewport(), at);
        _shift = button != null ? TouchHit.Center(button) - at : Vector2.Zero;
        // When a button is found, the control that gets the replay is the one at the button's
        // centre, which is where the held events are aimed.
        _pressOn = button != null ? TouchHit.At(GetViewport(), at + _shift).Item1 : control;

        // The lists are gathered from the innermost outward, so Moved picks the nearest list that
        // can scroll the way of the drag.
        if (control != null && !TouchHit.Drags(control))
            for (Node n = control; n != null; n = n.GetParent())
                if (n is ScrollContainer list && !list.HasMeta(OwnDragMeta) && list.IsVisibleInTree() && (CanScroll(list, true) || CanScroll(list, false)))
                    _lists.Add(list);

        // _caught is set only when the press lands on the list that is gliding, so a press
        // elsewhere stops the glide and can still be a tap.
        if (_glide != null) { _caught = _lists.Contains(_glide); _glide = null; }   // a press that stops a gliding list only stops it, and is not a tap
        _state = _lists.Count > 0 ? State.Hold : State.Pass;
    }

    /// <summary>Once the drag has carried far enough to be a drag, a list is picked up by its direction, and the touches that were on hold are dropped.</summary>
    private void Moved(Vector2 at)
    {
        var delta = at - _from;
        // The slop is measured per axis in points and changed into viewport pixels here. At 2
        // points per pixel, the press has to move 4 pixels on one axis.
        if (Mathf.Max(Mathf.Abs(delta.X), Mathf.Abs(delta.Y)) < SlopPoints / PointsPerPixel(this)) return;
        var vertical = Mathf.Abs(delta.Y) >= Mathf.Abs(delta.X);

        // A list that scrolls the way of the drag is preferred. Failing that, the first list that
        // scrolls the other way takes it.
        _list = _lists.Find((ScrollContainer l) => IsInstanceValid(l) && CanScroll(l, vertical))
             ?? _lists.Find((ScrollContainer l) => IsInstanceValid(l) && CanScroll(l, !vertical));
        // The held events are dropped once it becomes a scroll, so the buttons never see any part
        // of a drag.
        _held.Clear();
        _state = State.Scroll;
        if (_list != null) _scrollFrom = new Vector2(_list.ScrollHorizontal, _list.ScrollVertical);
        // The start point is moved to where the slop was crossed, so the list does not jump by the
        // slop distance.
        _from = _last = _lastFrame = at;
        _still = 0;
    }

    private void Drag(Vector2 at)
    {
        if (_list == null || !IsInstanceValid(_list) || !_list.IsVisibleInTree()) return;
        _last = at;
        ScrollTo(_list, _scrollFrom - (at - _from));
    }

    private void End()
    {
        switch (_state)
        {
            case State.Hold:                                        // the finger never carried far enough to be a drag, so it was a tap after all
                // A tap that only stopped a gliding list is thrown away and is not given to the
                // button.
                if (_caught) _held.Clear(); else Replay();
                break;
            case State.Scroll:
                // A list still moving when the finger leaves it goes on of its own, slowing to a stop: all that the drag left behind is its speed at that moment.
                // A pause before letting go, or no speed to speak of, comes to a stop in place instead.
                if (_list != null && IsInstanceValid(_list) && _list.IsVisibleInTree() && _still < 0.1 && _velocity.Length() > 60f)
                {
                    _glide = _list;
                    _glideSpeed = _velocity;
                    _glidePos = _glideSet = new Vector2(_list.ScrollHorizontal, _list.ScrollVertical);
                }
                break;
        }
        _state = State.Idle;
        _list = null; _lists.Clear(); _pressOn = null; _touchIndex = -1;
    }

    /// <summary>A press that never carried far enough to be a drag is given out again, shifted onto the button it was meant for.</summary>
    private void Replay()
    {
        if (_held.Count == 0) return;
        var events = _held.ToArray();
        var shift = _shift;
        var at = Position(events[0]) + shift;
        var on = _pressOn;
        _held.Clear();
        Callable.From(() =>
        {
            // If anything has shown up over the top of it since, or it has gone, the press is dropped.
            if (!IsInsideTree() || on == null || !IsInstanceValid(on) || !on.IsVisibleInTree() || TouchHit.At(GetViewport(), at).Item1 != on) return;
            // _replaying keeps _Input from taking the replayed events back as a new press.
            _replaying = true;
            try
            {
                foreach (var e in events)
                {
                    Shift(e, shift);
                    // Pushed in the viewport's own coordinates, as the positions were read.
                    GetViewport().PushInput(e, true);
                }
            }
            finally { _replaying = false; }
        }).CallDeferred();
    }

    private static Vector2 Position(InputEvent e) => e switch
    {
        InputEventMouse m => m.Position,
        InputEventScreenTouch t => t.Position,
        InputEventScreenDrag d => d.Position,
        _ => Vector2.Zero,
    };

    private static void Shift(InputEvent e, Vector2 by)
    {
        if (by == Vector2.Zero) return;
        switch (e)
        {
            case InputEventMouse m: m.Position += by; m.GlobalPosition += by; break;
            case InputEventScreenTouch t: t.Position += by; break;
            case InputEventScreenDrag d: d.Position += by; break;
        }
    }

    // Each frame the drag's speed is measured, and a list let go of while moving glides on.
    public override void _Process(double delta)
    {
        if (_state == State.Scroll && delta > 0)
        {
            var outpace = _last - _lastFrame;
            _lastFrame = _last;
            if (outpace == Vector2.Zero) _still += delta;
            else { _still = 0; _velocity = 0.5f * _velocity + 0.5f * (-outpace / (float)delta); }
        }

        // A list still moving from a drag goes on on its own, slowing down, until it has stopped or something else has taken it over.
        if (_glide == null) return;
        if (!IsInstanceValid(_glide) || !_glide.IsVisibleInTree()) { _glide = null; return; }
        var now = new Vector2(_glide.ScrollHorizontal, _glide.ScrollVertical);
        // The glide keeps the scroll position it last set and compares against it each frame. A
        // jump of more than 1.5 means something else moved the list, and the glide gives way to it
        // rather than fighting it.
        if ((now - _glideSet).Length() > 1.5f) { _glide = null; return; }           // it has been changed out from under it
        _glidePos += _glideSpeed * (float)delta;
        ScrollTo(_glide, _glidePos);
        _glideSet = new Vector2(_glide.ScrollHorizontal, _glide.ScrollVertical);
        // Decay scales with elapsed time so the glide slows the same at any frame rate: with
        // GlideKeep 0.135, a speed of 1000 falls to 135 after one second and about 367 after half
        // a second.
        _glideSpeed *= (float)Mathf.Pow(GlideKeep, delta);
        // The list clamps the scroll at either end, so a position unchanged from the start of the
        // frame means the glide has run into the end.
        if (_glideSpeed.Length() < 20 || new Vector2(_glide.ScrollHorizontal, _glide.ScrollVertical) == now) _glide = null;   // slow enough to have stopped, or at the end with nowhere left to go
    }

    public static bool CanScroll(ScrollContainer list, bool vertical)
    {
        if ((vertical ? list.VerticalScrollMode : list.HorizontalScrollMode) == ScrollContainer.ScrollMode.Disabled) return false;
        Range bar = vertical ? list.GetVScrollBar() : list.GetHScrollBar();
        // A list counts as scrollable only once more than half a pixel of its content is out of
        // view.
        return bar.MaxValue - bar.Page > 0.5;                       // something is hidden off that way
    }

    private static void ScrollTo(ScrollContainer list, Vector2 to)
    {
        if (CanScroll(list, false)) list.ScrollHorizontal = (int)System.Math.Round(to.X);
        if (CanScroll(list, true)) list.ScrollVertical = (int)System.Math.Round(to.Y);
    }
}
