using Godot;

namespace TorsaTec.Game;

/// <summary>
/// How a sheet opens and goes away: a small grow about its centre with a
/// fade in, and a fade out before it is freed.
/// </summary>
public static class MenuSheet {
    public const double OpenTime = 0.16;
    public const double CloseTime = 0.1;

    /// <summary>
    /// Grow the panel about its centre from a slightly smaller size while it
    /// fades in, and fade in the dim behind it if one is given.
    /// </summary>
    public static void Open(Control panel, CanvasItem dim = null) {
        panel.Scale = new Vector2(0.94f, 0.94f);
        panel.Modulate = new Color(1, 1, 1, 0);
        // Scale grows about the pivot, so it must sit at the centre before the tween; the Resized
        // hook keeps it centred if layout changes the size later.
        panel.PivotOffset = panel.Size / 2;
        panel.Resized += () => panel.PivotOffset = panel.Size / 2;
        // Parallel so the grow and the fade run together rather than one after the other.
        var t = panel.CreateTween().SetParallel();
        t.TweenProperty(panel, "scale", Vector2.One, OpenTime)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // The fade ends at 0.12 seconds, ahead of the 0.16 second grow, so the panel is fully
        // opaque while the Back ease overshoots.
        t.TweenProperty(panel, "modulate:a", 1.0, 0.12);
        if (dim != null) {
            dim.Modulate = new Color(1, 1, 1, 0);
            t.TweenProperty(dim, "modulate:a", 1.0, 0.14);
        }
    }

    /// <summary>
    /// Fade then free. Tweened on the tree so it runs even while the tree is
    /// paused, and further Dismiss calls while it runs do nothing.
    /// </summary>
    public static void Dismiss(Control sheet) {
        // A freed, already queued or already closing sheet is left alone, so repeated calls start
        // no second fade.
        if (!GodotObject.IsInstanceValid(sheet) || sheet.IsQueuedForDeletion()
            || sheet.HasMeta("closing")) return;
        // A sheet outside the tree has no tree to tween on, so it is freed at once.
        if (!sheet.IsInsideTree()) { sheet.QueueFree(); return; }
        sheet.SetMeta("closing", true);
        // Always and a Process pause mode keep the fade running while the game is paused.
        sheet.ProcessMode = Node.ProcessModeEnum.Always;
        // Ignoring the mouse lets clicks pass through while the sheet fades.
        sheet.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Bound to the parent, the tween stops if the parent is freed first, so the callback never
        // touches a freed sheet.
        var t = sheet.GetTree().CreateTween().BindNode(sheet.GetParent())
            .SetPauseMode(Tween.TweenPauseMode.Process);
        t.TweenProperty(sheet, "modulate:a", 0.0, CloseTime);
        t.TweenCallback(Callable.From(sheet.QueueFree));
    }

    /// <summary>
    /// A layer the size of the sheet's canvas, scaled by its
    /// <see cref="SheetScale"/> factor, holding the given control.
    /// </summary>
    public static Control PointsLayer(SheetScale points, Control inside) {
        // The layer ignores the mouse so it never blocks input meant for its children.
        var c = new Control {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Size = points.Canvas,
            Scale = new Vector2(points.Px, points.Px),
            OversamplingWithScale = CanvasItem.OversamplingWithScaleEnum.Enabled,
        };
        c.AddChild(inside);
        return c;
    }

    /// <summary>
    /// What a phone's safe area takes in along its left, top, right and
    /// bottom edges, plus a small margin. None unless on a wide phone.
    /// </summary>
    public static (float left, float top, float right, float bottom) PhoneEdges(
        Control sheet, SheetScale s) {
        // On a desktop, or a phone not in a wide layout, nothing is inset.
        if (!s.Phone || !s.Wide) return (0, 0, 0, 0);
        var (l, t, r, b) = PhoneScreen.SafeArea(sheet);
        // Each edge gets 8 units scaled by Px; with Px 2 an inset of 30 becomes 46.
        return (l + 8 * s.Px, t + 8 * s.Px, r + 8 * s.Px, b + 8 * s.Px);
    }

    /// <summary>
    /// Inset the center's offsets by the phone's edges and return the total
    /// width and height taken away.
    /// </summary>
    public static Vector2 KeepSafe(Control center, Control sheet, SheetScale s) {
        var (l, t, r, b) = PhoneEdges(sheet, s);
        center.OffsetLeft = l;
        center.OffsetTop = t;
        // Right and bottom offsets count inward as negatives, so they are flipped.
        center.OffsetRight = -r;
        center.OffsetBottom = -b;
        // With edges 46, 20, 46 and 24 this returns 92 by 44.
        return new Vector2(l + r, t + b);
    }

    /// <summary>
    /// A left click on the dim closes the sheet.
    /// </summary>
    public static void TapToClose(Control dim, System.Action close) {
        dim.MouseFilter = Control.MouseFilterEnum.Stop;
        dim.GuiInput += e => {
            if (e is InputEventMouseButton m && m.Pressed
                && m.ButtonIndex == MouseButton.Left) {
                dim.AcceptEvent();
                close();
            }
        };
    }

    /// <summary>
    /// The close button on a sheet: a close icon, or the Esc key when keys
    /// are shown, followed by the close word.
    /// </summary>
    public static MenuCard CloseButton(SheetScale s, System.Action close,
        string word = null) {
        var btn = new MenuCard { Stripe = false, Cursor = false,
            Quiet = true, PadX = 12, PadY = 4, FocusMode = Control.FocusModeEnum.Click };
        // On a phone the height goes through H scaling; elsewhere it is a flat 34.
        btn.CustomMinimumSize = new Vector2(0, s.Phone ? s.H(40) : 34);
        btn.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        btn.TooltipText = "";
        TouchTargets.Grow(btn);
        var h = MenuStyle.HBox(6);
        h.Alignment = BoxContainer.AlignmentMode.Center;
        btn.AddChild(h);
        // The Esc key is shown only off a phone and only when keys are shown.
        if (s.Phone || !PhoneScreen.KeysShown) {
            h.AddChild(MenuStyle.IconRect("close", MenuStyle.Ink, s.T(18)));
        } else {
            h.AddChild(MenuStyle.Key("Esc"));
        }
        var hint = MenuStyle.Caps(word ?? GameText.Get("menu.hint.close"),
            s.T(13), MenuStyle.Ink);
        hint.VerticalAlignment = VerticalAlignment.Center;
        h.AddChild(hint);
        btn.Chosen += () => { MenuSound.Play("back"); close(); };
        return btn;
    }
}
