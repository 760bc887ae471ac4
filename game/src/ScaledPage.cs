using Godot;
using GC = System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// Page that zooms its visible children: each is placed at the origin with Scale <code>K</code>,
/// given the width that fills the page once scaled and its own minimum height, so the minimum size
/// reported to the parent is the scaled box. K == 1 is a no-op.
/// </summary>
public partial class ScaledPage : Container
{
    public float K = 1;

    public override void _Notification(int what)
    {
        // Only the sort pass places children; every other notification is left to the base
        // behaviour.
        if (what != NotificationSortChildren) return;
        foreach (var node in GetChildren())
            if (node is Control c && c.Visible)
            {
                c.Scale = new Vector2(K, K);
                c.Position = Vector2.Zero;
                // Width is divided by K so the child fills the page once scaled; with a page width
                // of 600 and K of 1.5 the child is laid out 400 wide. K of 0 would make this an
                // infinite width.
                c.Size = new Vector2(Size.X / K, c.GetCombinedMinimumSize().Y);
            }
    }

    public override Vector2 _GetMinimumSize()
    {
        Vector2 min = Vector2.Zero;
        foreach (var node in GetChildren())
            if (node is Control c && c.Visible) min = min.Max(c.GetCombinedMinimumSize() * K);
        return min;
    }
}

/// <summary>
/// Lays its children all at the stack's size, the <code>Shown</code> one in place and the rest
/// shifted past the right edge, off-screen.
/// </summary>
public partial class PageStack : Container
{
    private Control _shown;

    public Control Shown
    {
        get => _shown;
        // Changing the shown page changes the reported height and the positions, so both are
        // redone at once.
        set { _shown = value; UpdateMinimumSize(); QueueSort(); }
    }

    public float Tallest
    {
        get
        {
            float h = 0;
            foreach (var node in GetChildren())
                if (node is Control c) h = System.Math.Max(h, c.GetCombinedMinimumSize().Y);
            return h;
        }
    }

    public override void _Notification(int what)
    {
        if (what != NotificationSortChildren) return;
        foreach (var node in GetChildren())
            if (node is Control c)
            {
                // The extra 64 keeps hidden pages clear of the right edge rather than butting
                // against it.
                float off = c == _shown ? 0 : Size.X + 64;
                FitChildInRect(c, new Rect2(new Vector2(off, 0),
                    new Vector2(Size.X, System.Math.Max(Size.Y, c.GetCombinedMinimumSize().Y))));
            }
    }

    /// <summary>Widest child up, the shown one's height.</summary>
    public override Vector2 _GetMinimumSize()
    {
        float w = 0;
        foreach (var node in GetChildren())
            if (node is Control c) w = System.Math.Max(w, c.GetCombinedMinimumSize().X);
        // Width covers every page so switching never changes it; with nothing shown the height is
        // 0.
        return new Vector2(w, _shown?.GetCombinedMinimumSize().Y ?? 0);
    }
}
