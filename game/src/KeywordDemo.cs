using System;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Keyword-card self-test: a spec of ">"-chained ids hovers the keyword link with the
/// first <c>id</c>, then clicks it and, 0.4 s apart, each following <c>id</c> on the card
/// then shown. A single id only hovers, for one hover delay. <c>keys:</c> takes
/// comma-separated ui-action names (minus the ui_) and presses them instead. Stepped on
/// the engine's SceneTree timers.
/// </summary>
public static class KeywordDemo
{
    public static bool Busy { get; private set; }

    /// <summary>A keyword link's click target: the first one with the id that is visible
    /// in the tree.</summary>
    public static KeywordLink? Find(Node root, string id) =>
        root.FindChildren("*", recursive: true, owned: false)
            .OfType<KeywordLink>()
            .FirstOrDefault(l => l.Id == id && l.IsVisibleInTree());

    public static bool Run(Node root, string spec)
    {
        // Key specs never touch the mouse, so they need no link to be found first.
        if (spec.StartsWith("keys:", StringComparison.Ordinal))
            return Keys(root, spec[5..]);
        string[] ids = spec.Split('>');
        KeywordLink? link = Find(root, ids[0]);
        // Nothing has been scheduled yet, so a failed lookup leaves Busy unchanged.
        if (link is null) return false;
        Busy = true;
        Viewport view = root.GetViewport();
        SceneTree tree = root.GetTree();
        Vector2 over = link.GetGlobalRect().GetCenter();
        Point(view, over);
        if (ids.Length == 1)
        {
            // Busy stays set until the hover delay has passed, with 0.4 s to spare, so the card
            // has time to open.
            tree.CreateTimer(KeywordCards.HoverDelay + 0.4).Timeout += () => Busy = false;
            return true;
        }
        Click(view, over);
        double at = 0.4;
        // Ids after the first fire at 0.4, 0.8 and so on after the opening click; an id missing
        // from the card shown at that moment is skipped quietly.
        foreach (string id in ids.Skip(1))
        {
            // Looked up when the step fires: the card the previous click turned to is
            // only shown by then.
            tree.CreateTimer(at).Timeout += () =>
            {
                KeywordLink? next = KeywordCards.Card?.Links.FirstOrDefault(l => l.Id == id);
                if (next is null) return;
                Vector2 spot = next.GetGlobalRect().GetCenter();
                Point(view, spot);
                Click(view, spot);
            };
            at += 0.4;
        }
        // The last step fires at at - 0.4, so Busy clears 0.6 s after it.
        tree.CreateTimer(at + 0.2).Timeout += () => Busy = false;
        return true;
    }

    /// <summary>Presses some ui_ actions: for keyboard navigation, where the mouse stays put.</summary>
    private static bool Keys(Node root, string steps)
    {
        Busy = true;
        SceneTree tree = root.GetTree();
        double at = 0.1;
        foreach (string step in steps.Split(','))
        {
            string action = $"ui_{step.Trim()}";
            tree.CreateTimer(at).Timeout += () =>
            {
                // Press and release are sent together, so each action counts as a single tap.
                foreach (bool pressed in new[] { true, false })
                    Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });
            };
            // Focus is logged 0.2 s after each press, before the next step 0.3 s later, so it
            // reflects only that key.
            tree.CreateTimer(at + 0.2).Timeout += () =>
            {
                Control? focus = root.GetViewport().GuiGetFocusOwner();
                GD.Print($"Keyword keys: {action} -> focus " + (focus is KeywordLink l ? $"link {l.Id}" : focus?.GetType().Name ?? "none")
                    + $", card {KeywordCards.Card?.Id ?? "none"}");
            };
            at += 0.3;
        }
        tree.CreateTimer(at).Timeout += () => Busy = false;
        return true;
    }

    private static void Point(Viewport view, Vector2 at)
    {
        view.WarpMouse(at);
        // The event is built in window coordinates: the viewport point is passed through the
        // viewport's final transform first, so it still lands on target when the viewport is
        // scaled or offset.
        Vector2 global = view.GetFinalTransform() * at;
        Input.ParseInputEvent(new InputEventMouseMotion { Position = global, GlobalPosition = global });
    }

    /// <summary>A left press and release.</summary>
    private static void Click(Viewport view, Vector2 at)
    {
        Vector2 global = view.GetFinalTransform() * at;
        foreach (bool pressed in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton
            {
                Position = global, GlobalPosition = global, ButtonIndex = MouseButton.Left,
                Pressed = pressed,
            });
    }
}
