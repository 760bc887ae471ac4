using Godot;
using System;

namespace TorsaTec.Game;

// CampTip: a rich tip card for a control, shown on hover in place of the built-in
// tooltip.
//
// On a touch screen Godot never shows a hover tooltip, so the same card opens on
// a tap (GuiInput) and closes on the next tap.
public static class CampTip
{
    public const string Meta = "camp_tip";

    static CampTipCard _card;

    // Set just after a touch has closed a card: that same touch would otherwise
    // reopen the card or reach the page beneath it. The card also sets it
    // throughout a gesture that began on it.
    static ulong _quietUntil;

    static Control _owner;

    public static void Attach(Control target, Func<CampTipText> text)
    {
        target.SetMeta(Meta, true);
        // Touch: a bigger bound so a small control can be picked, and a roomy
        // height. A button keeps its own size.
        if (target is not BaseButton)
        {
            TouchTargets.GrowInfo(target);
            CareerRankLook.Roomy(target);
        }
        // A control that ignores the mouse never sees hover or a tap, so let it
        // pass events instead; a control that chose otherwise keeps its own filter.
        if (target.MouseFilter == Control.MouseFilterEnum.Ignore) target.MouseFilter = Control.MouseFilterEnum.Pass;
        // A node not yet ready may have its filter set in its own setup, so check again once it is
        // ready.
        if (!target.IsNodeReady()) target.Ready += () =>
        {
            if (target.MouseFilter == Control.MouseFilterEnum.Ignore) target.MouseFilter = Control.MouseFilterEnum.Pass;
        };

        target.MouseEntered += () => Show(target, text());
        // A touch turns the mouse into the hover signal too, so on a phone leaving
        // says nothing: the card is there to be read, and ends on the next touch.
        target.MouseExited += () => { if (!TouchDevice.Touch) Hide(target); };
        target.GuiInput += (InputEvent e) =>
        {
            if (!TouchDevice.Touch) return;
            // Only a press on a control that doesn't own the card opens it. A second tap on the
            // owner is left to the card's _Input, which closes the card.
            if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left
                && _owner != target)
                Show(target, text());
        };
        target.TreeExiting += () => Hide(target);
    }

    public static void Show(Control target, CampTipText text)
    {
        // A tip on a node that has left the tree has nothing to place itself by.
        if (!target.IsInsideTree()) return;
        var scene = target.GetTree().CurrentScene;
        if (scene is null) return;
        // Inside a quiet window every request to show is dropped, mouse hover included.
        if (Time.GetTicksMsec() < _quietUntil) return;
        // One card, built once into the scene and then kept and moved to the top.
        if (_card is null || !GodotObject.IsInstanceValid(_card) || !_card.IsInsideTree())
        {
            _card = new CampTipCard();
            // The card lives under the current scene. When that scene is freed, the checks above
            // build a new card.
            scene.AddChild(_card);
        }
        else
        {
            // Being the last child keeps the card above siblings that were added later.
            scene.MoveChild(_card, -1);
        }
        _owner = target;
        _card.Open(target, text);
    }

    // A touch that closed a card shouldn't also reopen it, or reach the page under
    // the finger.
    public static void Quiet(int msec = 300) => _quietUntil = Time.GetTicksMsec() + (ulong)msec;

    // Closes the open card without knowing which control owns it.
    public static void Close(bool quiet = false)
    {
        // Hide does nothing when no card is open.
        if (_owner is not null) Hide(_owner);
        if (quiet) Quiet();
    }

    public static void Hide(Control target)
    {
        // A stale exit or tree-exit from a control that no longer owns the card leaves the current
        // card alone.
        if (_owner != target) return;
        _owner = null;
        if (_card is not null && GodotObject.IsInstanceValid(_card)) _card.Shut();
    }
}

// The card itself: a panel holding a title, a body, an optional extra control and
// a foot note. One card is kept and refilled for each tip, so an empty line simply
// hides its label.
public partial class CampTipCard : PanelContainer
{
    Control _target;
    Label _title, _body, _foot;
    VBoxContainer _extra;
    CampTipText _text;
    Tween _fade;

    // When the card opened, and where the tip's control was then; if the control
    // moves away (a scroll) the card closes.
    ulong _opened;
    Vector2 _openedAt;

    // A touch began on the card, so its moves and release belong to the card.
    bool _mine;

    public override void _Ready()
    {
        // The card only shows; touches are read in _Input. TopLevel keeps it
        // floating above the panel it sits in.
        MouseFilter = MouseFilterEnum.Ignore;
        TopLevel = true;
        ZIndex = 50;
        TextureFilter = TextureFilterEnum.Linear;

        var col = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 3);
        AddChild(col);

        _title = CareerTheme.Text("", CareerTheme.Display, 20);
        col.AddChild(_title);
        _body = CareerTheme.Text("", CareerTheme.LabelSemi, 15);
        _body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _body.CustomMinimumSize = new Vector2(330, 0);
        col.AddChild(_body);
        _extra = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        col.AddChild(_extra);
        _foot = CareerTheme.Text("", CareerTheme.LabelSemi, 14, CareerTheme.Muted);
        _foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _foot.CustomMinimumSize = new Vector2(330, 0);
        col.AddChild(_foot);

        Visible = false;
    }

    public void Open(Control target, CampTipText text)
    {
        _target = target;
        _text = text;
        // A tip shown while the scene is still building, before _Ready has run,
        // has no labels yet: wait a frame for it to be there.
        if (_title is null) { CallDeferred(MethodName.OpenLater); return; }
        OpenLater();
    }

    void OpenLater()
    {
        if (_target is null) return;
        string title = _text.Title, body = _text.Body, foot = _text.Foot ?? "";
        Color accent = _text.Accent ?? CareerTheme.Accent;

        // Clear the previous tip's extra content before adding this one's.
        foreach (Node child in _extra.GetChildren(false))
        {
            _extra.RemoveChild(child);
            child.QueueFree();
        }
        // The previous extra control was freed, so Extra has to build a new control for each
        // opening.
        Control extra = _text.Extra?.Invoke();
        if (extra is not null) _extra.AddChild(extra);
        _extra.Visible = _extra.GetChildCount(false) > 0;

        AddThemeStyleboxOverride("panel", CareerTheme.Window(14, 10, true));

        _title.Text = title;
        _title.AddThemeColorOverride("font_color", CareerTheme.Readable(accent));
        _body.Text = body;
        _body.Visible = body.Length > 0;
        _body.AddThemeColorOverride("font_color", CareerTheme.Ink);
        _foot.Text = foot;
        _foot.AddThemeColorOverride("font_color", CareerTheme.Muted);
        _foot.Visible = foot.Length > 0;

        // A recycled card kept the size it had from wider text; let it shrink.
        Size = Vector2.Zero;
        Visible = true;
        // On touch the card takes the taps aimed at it; otherwise it lets the
        // mouse through.
        MouseFilter = TouchDevice.Touch ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        _opened = Time.GetTicksMsec();
        _openedAt = _target.GlobalPosition;
        Place();

        _fade?.Kill();
        // Each opening fades in again from fully transparent over 0.08 s, cutting off any earlier
        // fade.
        Modulate = new Color(1, 1, 1, 0);
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 1f, 0.08);
    }

    public void Shut()
    {
        // A null target stops Place, and _Process stops once the card is hidden.
        _target = null;
        _fade?.Kill();
        Visible = false;
    }

    // On touch the card takes the presses aimed at it, so they don't reach the
    // control beneath.
    public override void _GuiInput(InputEvent e)
    {
        if (TouchDevice.Touch && e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
            AcceptEvent();
    }

    // On touch, a press anywhere closes the card. A press on the card itself is
    // kept from the scene, and so are its moves and its release.
    public override void _Input(InputEvent e)
    {
        if (!TouchDevice.Touch) return;

        // A touch that began on the card stays the card's until it lifts.
        if (_mine && (e is InputEventMouseMotion || e is InputEventScreenDrag))
        {
            // Each move renews the 300 ms quiet window, so it lasts through the whole drag and
            // keeps any control under the finger from opening a new tip.
            CampTip.Quiet();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (e is not InputEventMouseButton b || b.ButtonIndex != MouseButton.Left) return;
        if (!b.Pressed)
        {
            if (!_mine) return;
            _mine = false;
            // The release also starts a quiet window, so the lift cannot reopen a tip or press
            // what lies under the card.
            CampTip.Quiet();
            GetViewport().SetInputAsHandled();
            return;
        }
        // The touch that opened the card can land here just after it appears;
        // ignore a press that close to the opening.
        if (!Visible || Time.GetTicksMsec() - _opened < 350) return;
        // Read the press point before closing. A press on the card swallows it and marks the
        // gesture as the card's; a press elsewhere closes the card and still reaches the scene.
        bool onButton = GetGlobalRect().HasPoint(b.Position);
        // A press on the tip's own control closes the card and must not reopen it.
        bool onOwner = _target is not null && GodotObject.IsInstanceValid(_target)
            && _target.GetGlobalRect().HasPoint(b.Position);
        CampTip.Close(onOwner);
        Shut();
        if (!onButton) return;
        _mine = true;
        CampTip.Quiet();
        GetViewport().SetInputAsHandled();
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        if (_target is null || !GodotObject.IsInstanceValid(_target) || !_target.IsVisibleInTree())
        {
            Shut();
            return;
        }

        // 36 is 6 pixels squared, so a move of more than 6 px, such as a scroll, closes the card
        // and clears the owner.
        if (TouchDevice.Touch && _target.GlobalPosition.DistanceSquaredTo(_openedAt) > 36.0f)
        {
            CampTip.Close();
            Shut();
            return;
        }

        // If the card is taller than its content needs, let it shrink back.
        if (Size.Y > GetCombinedMinimumSize().Y + 0.5f)
        {
            Size = Vector2.Zero;
        }

        // Track the target, in case the camp rebuilds under it.
        Place();
    }

    void Place()
    {
        if (_target is null) return;
        var rect = _target.GetGlobalRect();
        var view = GetViewportRect().Size;
        var size = Size;
        // Below the control, or above it when there is no room; on a phone kept
        // inside the screen's safe area.
        float left, top, right, bottom;
        if (CareerTheme.Phone)
        {
            (left, top, right, bottom) = PhoneScreen.SafeArea(this);
        }
        else (left, top, right, bottom) = (0f, 0f, 0f, 0f);
        // The upper bound is at least the lower one, so Clamp keeps a valid range on a narrow
        // view. With a view of 400, a card of 500 and no insets, the bounds are 8 and max(8, -108)
        // = 8, so the card sits at x = 8.
        float x = Mathf.Clamp(rect.Position.X, 8 + left, Mathf.Max(8 + left, view.X - size.X - 8 - right));
        float y = rect.End.Y + 8;
        // If the card won't fit below the control, it goes above it. Line 294 still keeps the
        // card's top at least 8 px below the top inset.
        if (y + size.Y > view.Y - 8 - bottom) y = rect.Position.Y - size.Y - 8;
        GlobalPosition = new Vector2(x, Mathf.Max(8 + top, y));
    }
}
