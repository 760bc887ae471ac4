using Godot;
using System;

namespace TorsaTec.Game;

/// <summary>
/// The rotate-your-phone prompt. When the device is held upright it covers every screen
/// with a card asking the player to turn it sideways, and waits.
///
/// It's an overlay on its own top canvas layer, so it draws over everything else and
/// keeps running while the tree is paused. It checks again whenever the window resizes,
/// and polls a few times a second as well.
/// </summary>
public partial class SidewaysPrompt : CanvasLayer
{
    public bool Showing => _cover.Visible;

    private Control _cover;
    private Label _title;
    private Label _line;
    private double _checkIn;

    /// <summary>
    /// A node in this group, or anything under it, may be shown on an upright device
    /// without the prompt covering it.
    /// </summary>
    public const string PlaysUpright = "plays_upright";

    public override void _Ready()
    {
        // Layer 127 is above any ordinary canvas layer, so the cover draws over every screen, and
        // Always keeps Check and the animation running while the tree is paused.
        Layer = 127;
        ProcessMode = ProcessModeEnum.Always;

        // Stop swallows input, so nothing under the prompt can be touched while it shows.
        _cover = new Control
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false,
        };
        _cover.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_cover);

        var wall = new ColorRect { Color = MenuStyle.Navy, MouseFilter = Control.MouseFilterEnum.Ignore };
        wall.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _cover.AddChild(wall);

        var sized = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        sized.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _cover.AddChild(sized);

        var card = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(900, 0),
        };
        card.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 56, 56, radius: 40));
        sized.AddChild(card);

        var stack = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        stack.AddThemeConstantOverride("separation", 22);
        card.AddChild(stack);

        stack.AddChild(new TurningPhone { CustomMinimumSize = new Vector2(0, 260) });

        _title = MenuStyle.Title("", 72, MenuStyle.Accent);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(_title);

        _line = MenuStyle.Para("", 40, MenuStyle.Ink);
        _line.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(_line);

        // Deferred so the check runs after the resize has settled, not mid-change.
        GetTree().Root.SizeChanged += () => Callable.From(Check).CallDeferred();
        // The orientation override changes `size` on Android without always raising
        // SizeChanged there, which is how this checked once and then never again.
        Check();
    }

    public override void _Process(double delta)
    {
        // Polling every 0.2 seconds is what catches the orientation changes that never raise
        // SizeChanged.
        _checkIn -= delta;
        if (_checkIn > 0) return;
        _checkIn = 0.2;
        Check();
    }

    public void Check()
    {
        bool show = TouchDevice.Upright(GetTree().Root)
            && !UprightOnTop(GetViewport(), this);
        // Returns early when nothing changed, so the text is only fetched again when the prompt is
        // about to appear.
        if (show == _cover.Visible) return;

        if (show)
        {
            // Text is looked up on each showing rather than once in _Ready, so a language change
            // since the last showing is picked up.
            _title.Text = GameText.Get("touch.sideways.title").ToUpperInvariant();
            _line.Text = GameText.Get("touch.sideways.line");
        }
        _cover.Visible = show;
    }

    /// <summary>Whether the control covering the whole view on top is one that may be
    /// played upright - it, or a node above it, is in <see cref="PlaysUpright"/>.
    ///
    /// A tree under <paramref name="skip"/> doesn't count, so the prompt never finds
    /// itself covering the screen.</summary>
    public static bool UprightOnTop(Viewport viewport, Node skip = null)
    {
        // Shrinking the view by 2 pixels lets a control that misses the edge by a rounding pixel
        // still count as covering it.
        var view = viewport.GetVisibleRect().Grow(-2);
        foreach (Control root in TouchHit.Roots(viewport))
        {
            // The prompt's own cover fills the view too, and would otherwise be found here.
            if (skip != null && skip.IsAncestorOf(root)) continue;
            Control covering = Top(root, view);
            if (covering == null) continue;
            // A screen that's expecting this device upright answered it by being in the
            // group - the TV's root is Stop, and would read as a hole here without that.
            for (Node n = covering; n != null; n = n.GetParent())
                if (n.IsInGroup(PlaysUpright)) return true;
            // Only the first root that covers the view is judged, since it decides what is on top.
            return false;
        }
        return false;
    }

    /// <summary>The topmost visible control under <paramref name="c"/> that covers the
    /// whole view, children last drawn first.</summary>
    private static Control Top(Control c, Rect2 view)
    {
        // A hidden control, or one that doesn't cover the whole view, covers nothing.
        if (!c.Visible || !(c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size))
                .Encloses(view))
            return null;
        // Children are walked last to first because the last child draws on top.
        for (int i = c.GetChildCount() - 1; i >= 0; i--)
            if (c.GetChild(i) is Control k && Top(k, view) is { } hit) return hit;
        // A control that ignores the mouse is see-through for this test unless it is in the group,
        // so a purely decorative full-screen node doesn't hide the screen beneath.
        return c.MouseFilter == Control.MouseFilterEnum.Ignore
            && !c.IsInGroup(PlaysUpright) ? null : c;
    }

    /// <summary>
    /// A phone quarter-turning to landscape, with its screen lighting as it does - a looped
    /// animation, easing in and holding after.
    /// </summary>
    private partial class TurningPhone : Control
    {
        private readonly StyleBoxFlat _body = new() { AntiAliasing = true };
        private double _t;

        public override void _Ready()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore;
            _body.SetBorderWidthAll(8);
            _body.SetCornerRadiusAll(22);
        }

        public override void _Process(double delta)
        {
            if (!IsVisibleInTree()) return;
            // The loop is 2.4 seconds: 0.6 upright, 0.8 turning, 1.0 holding landscape.
            _t = (_t + delta) % 2.4;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Upright for a beat, then eases over to landscape and holds.
            float turn = (float)Math.Clamp((_t - 0.6) / 0.8, 0, 1);
            // Smoothstep eases both ends, e.g. 0.5 stays 0.5 while 0.25 becomes 0.156.
            turn = turn * turn * (3 - 2 * turn);
            // A quarter turn anticlockwise, to -π/2 at the end.
            float a = -Mathf.Pi / 2 * turn;
            Vector2 mid = Size / 2;
            _body.BgColor = MenuStyle.Inset;
            _body.BorderColor = MenuStyle.Ink;

            // The phone, turning about its own middle.
            DrawSetTransform(mid, a);
            var rect = new Rect2(-62, -112, 124, 224);
            DrawStyleBox(_body, rect);
            // The screen brightens from 0.25 to 0.8 alpha as the turn completes.
            DrawRect(new Rect2(-46, -92, 92, 172), MenuStyle.Accent with { A = 0.25f + 0.55f * turn });
            DrawCircle(new Vector2(0, 100), 6, MenuStyle.Ink);
            // Resets the transform so the arrow is drawn unrotated.
            DrawSetTransform(Vector2.Zero);

            // The arrow says which way.
            Vector2 arc = mid + new Vector2(150, -30);
            DrawArc(arc, 52, -Mathf.Pi * 0.85f, -Mathf.Pi * 0.15f, 24, MenuStyle.Accent, 10, true);
            // The arrowhead sits on the arc's end angle, at the same radius of 52.
            Vector2 tip = arc + new Vector2(Mathf.Cos(-Mathf.Pi * 0.15f), Mathf.Sin(-Mathf.Pi * 0.15f)) * 52;
            DrawColoredPolygon([tip + new Vector2(-6, -22), tip + new Vector2(20, 4), tip + new Vector2(-16, 14)], MenuStyle.Accent);
        }
    }
}
