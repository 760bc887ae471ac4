/*
 * Works out which control a touch or click lands on and, for small controls, which nearby marked
 * control should take it instead. Controls opt in through TouchTargets, which sets meta keys.
 * TouchHit.At orders the viewport's UI roots topmost first and finds the hit in the first root
 * that contains the point. It then searches that root and every root above it for a marked control
 * whose rect, enlarged to a minimum size, contains the point. The closest such control wins unless
 * it is the hit, an ancestor of the hit, or something tappable lies between them. Taps sorts press
 * and release events from touch or the left mouse button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Range = Godot.Range;
using TorsaTec.Career;

namespace TorsaTec.Game;

public static class TouchTargets
{
    /// <summary>
    /// Meta marks a control whose rect may be enlarged. InfoMeta marks one that grows only to the
    /// smaller info size when the hit is already tappable.
    /// </summary>
    internal const string Meta = "touch_target"; internal const string InfoMeta = "touch_target_info";
    public static T Grow<T>(T control) where T : Control
    {
        control.SetMeta(Meta, true);
        return control;
    }

    public static T GrowInfo<T>(T control) where T : Control
    {
        control.SetMeta(InfoMeta, true);
        return Grow(control);
    }

    /// <summary>
    /// Counts a control as tappable if it is a button, is marked, can take focus, or stops the
    /// mouse and also has a gui_input connection or a _GuiInput method.
    /// </summary>
    internal static bool Tapped(Control c) =>
        c is BaseButton || c.HasMeta(Meta) || c.FocusMode != Control.FocusModeEnum.None
        || (c.MouseFilter == Control.MouseFilterEnum.Stop && ((c.GetSignalConnectionList(Control.SignalName.GuiInput).Count > 0) || c.HasMethod(Control.MethodName._GuiInput)));
}

public static class TouchHit
{
    /// <summary>Topmost control under <paramref name="at"/>, and (on touch) the control its oversized rect belongs to.</summary>
    public static (Control Hit, Control Target) At(Viewport viewport, Vector2 at)
    {
        var roots = Roots(viewport);
        for (var i = 0; i < roots.Count; i++)
        {
            var hit = Find(roots[i], at);
            if (hit is null) { continue; }
            var ppp = TouchScroll.PointsPerPixel(viewport);
            // Sizes are in points and are converted to pixels here. For example, a ppp of 0.5
            // gives 44 / 0.5 = 88 pixels.
            var minSize = 44f / ppp;
            var infoSize = Heard(hit) ? 24f / ppp : minSize;
            Control? target = null; var best = float.MaxValue;
            // Only roots at or above the hit's root may claim the tap. The top callback repeats
            // the hit search across all roots, so occlusion is checked against everything drawn.
            for (var j = 0; j <= i; j++)
            {
                Grown(roots[j], at, minSize, infoSize, null, p => roots.Select(r => Find(r, p)).OfType<Control>().FirstOrDefault(), ref target, ref best);
            }
            // Drops the target when the hit already belongs to it or a nearer tappable control
            // sits in between, so enlargement never steals a tap.
            if (target is not null && (target == hit || target.IsAncestorOf(hit) || TappedAbove(hit, target)))
            {
                target = null;
            }
            return (hit, target);
        }
        // Nothing is under the point, so both values come back null.
        return (null!, null!);
    }

    /// Whether the hit, or a control above it up to the first one that stops input, is a tap target.
    internal static bool Heard(Control hit)
    {
        for (var c = hit; c is not null; c = c.GetParent() as Control)
        {
            // ScrollContainers are not counted as tappable themselves, but one that stops input
            // still ends the walk on the next line.
            if (c is not ScrollContainer && TouchTargets.Tapped(c)) { return true; }
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) { return false; }
        }
        return false;
    }

    /// Whether something tappable sits between the hit and the grown target.
    static bool TappedAbove(Control hit, Control grown)
    {
        // Climbs from the hit until it reaches the first node that contains the grown target. The
        // hit itself is checked too.
        for (Node? a = hit; a is not null && !a.IsAncestorOf(grown); a = a.GetParent())
        {
            if (a is not Control c || c is ScrollContainer) { continue; }
            if (TouchTargets.Tapped(c)) { return true; }
        }
        return false;
    }

    /// Closest grown rect wins; <paramref name="best"/> its distance from <paramref name="at"/>.
    static void Grown(CanvasItem item, Vector2 at, float minSize, float infoSize, Rect2? clip, Func<Vector2, Control?> top, ref Control? grown, ref float best)
    {
        if (!item.Visible) { return; }
        var c = item as Control;
        var childClip = clip;
        if (c is not null && c.IsClippingContents())
        {
            var r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
            // Nested clipping controls narrow the clip to the intersection of their rects.
            childClip = clip is { } k ? k.Intersection(r) : r;
        }
        // Children are searched before their parent, last child first. Because a later match must
        // be strictly closer, ties go to the control found first.
        for (var i = item.GetChildCount() - 1; i >= 0; i--)
        {
            if (item.GetChild(i) is CanvasItem child)
            {
                // Top-level children are not clipped by their parent, so the clip is reset for
                // them.
                Grown(child, at, minSize, infoSize, child.TopLevel ? null : childClip, top, ref grown, ref best);
            }
        }
        if (c is not { } t || !t.HasMeta(TouchTargets.Meta) || t is BaseButton { Disabled: true }) { return; }
        if (t.MouseFilter == Control.MouseFilterEnum.Ignore) { return; }
        var g = t.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, t.Size);
        // Inside a clip, the tap point itself must fall within the visible area.
        if (clip is { } k2 && (!k2.Intersects(g) || !k2.HasPoint(at))) { return; }
        if (!Grow(g, t.HasMeta(TouchTargets.InfoMeta) ? infoSize : minSize).HasPoint(at)) { return; }
        var d = Distance(t, at);
        if (d >= best) { return; }
        var on = top(g.GetCenter()); // the target must be what is on top at its own center
        // The target is accepted only if it, or one of its descendants, is the topmost hit at its
        // own center.
        if (on != t && (on is null || !t.IsAncestorOf(on))) { return; }
        best = d; grown = t;
    }

    public static Vector2 Center(Control c)
    {
        var r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
        return r.GetCenter();
    }

    static float Distance(Control c, Vector2 at)
    {
        var r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
        // Measures the gap outside the rect on each axis, which is zero when the point is inside.
        // For example, rect x from 0 to 10 with at.x = 14 gives 4 on x and 0 on y, so the distance
        // is 4.
        return new Vector2(Math.Max(0, Math.Max(r.Position.X - at.X, at.X - r.End.X)), Math.Max(0, Math.Max(r.Position.Y - at.Y, at.Y - r.End.Y))).Length();
    }

    /// Controls that handle drags themselves.
    public static bool Drags(Control c) => c is Range or LineEdit or TextEdit;

    /// Topmost first.
    internal static List<Control> Roots(Viewport viewport)
    {
        var found = new List<(Control Root, int Layer)>();
        void Walk(Node n, int layer)
        {
            foreach (var c in n.GetChildren())
            {
                switch (c)
                {
                    case Control { } ui:
                        // A visible Control becomes a root and is not descended into. Find and
                        // Grown walk its subtree later.
                        if (!ui.IsVisibleInTree()) { break; }
                        found.Add((ui, layer)); break;
                    case CanvasLayer { } cl:
                        if (!cl.Visible) { break; }
                        Walk(cl, cl.Layer); break;
                    // Nested viewports and 3D nodes are not walked.
                    case Viewport or Node3D: break; // another window's scene, or a 3D layer
                    default: Walk(c, layer); break;
                }
            }
        }

        Walk(viewport, 0); // the scene itself draws on layer 0
        // The walk stops at 3D nodes; visible CanvasLayers of this viewport beneath them are collected here.
        foreach (var n in viewport.FindChildren("*", "CanvasLayer", true, false))
        {
            if (n is CanvasLayer { Visible: true } cl && cl.GetViewport() == viewport && HasNode3DAbove(cl))
            {
                Walk(cl, cl.Layer);
            }
        }
        // Sorts higher layers first. Within a layer, the root later in tree order, which draws on
        // top, comes first.
        found.Sort((a, b) => a.Layer != b.Layer ? b.Layer.CompareTo(a.Layer) : a.Root.IsGreaterThan(b.Root) ? -1 : 1);
        return found.ConvertAll(f => f.Root);
    }

    static bool HasNode3DAbove(Node n)
    {
        for (var p = n.GetParent(); p is not null; p = p.GetParent()) { if (p is Node3D) { return true; } }
        return false;
    }

    static Control? Find(CanvasItem item, Vector2 at)
    {
        if (!item.Visible) { return null; }
        var c = item as Control;
        var r = default(Rect2);
        var inside = true;
        if (c is not null)
        {
            r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
            inside = r.HasPoint(at);
        }
        for (var i = item.GetChildCount() - 1; i >= 0; i--) // later siblings draw on top
        {
            if (item.GetChild(i) is not CanvasItem child) { continue; }
            // Children of a clipping control are searched only when the point lies inside it,
            // except top-level children.
            if (c is null || inside || !c.IsClippingContents() || child.TopLevel)
            {
                var hit = Find(child, at);
                if (hit is not null) { return hit; }
            }
        }
        // Controls that ignore the mouse, and non-Control canvas items, are passed through.
        if (c is null || c.MouseFilter == Control.MouseFilterEnum.Ignore || !inside) { return null; }
        return c;
    }

    static Rect2 Grow(Rect2 r, float min)
    {
        // Grows each axis symmetrically up to min and never shrinks it. For example, a 30×10 rect
        // with min 44 grows 7 on each side in x and 17 on each side in y, giving 44×44.
        var x = Math.Max(0, (min - r.Size.X) / 2);
        var y = Math.Max(0, (min - r.Size.Y) / 2);
        return r.GrowIndividual(x, y, x, y);
    }
}

public static class Taps
{
    public static bool Down(InputEvent e) => Is(e, true);
    public static bool Up(InputEvent e) => Is(e, false);
    /// <summary>
    /// Device -1 is Godot's id for emulated input, so a touch turned into a mouse click, or the
    /// reverse, is not counted twice.
    /// </summary>
    static bool Is(InputEvent e, bool pressed) =>
        e is InputEventScreenTouch { Pressed: var p, Canceled: false, Device: not -1 } && p == pressed
        || e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: var mp, Canceled: false, Device: not -1 } && mp == pressed;
}
