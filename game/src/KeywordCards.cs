namespace TorsaTec.Game;

using Godot;

/// <summary>The keyword cards -- a small card of a word's meaning, shown against the control that
/// named it. At most one card layer is up at a time.</summary>
public static class KeywordCards
{
    /// <summary>Raised with a keyword's id when its card is shown.</summary>
    public static event Action<string>? Shown;
    /// <summary>
    /// Layers call this so the event is raised from one place.
    /// </summary>
    internal static void ShownCard(string id) => Shown?.Invoke(id);

    /// <summary>The handler that opens a term in the guidebook, if one is set.</summary>
    public static Action<string>? Guidebook;

    private static KeywordCardLayer? _layer;
    /// <summary>
    /// A freed layer, or one taken out of the tree, counts as no layer, and the next open builds a
    /// fresh one.
    /// </summary>
    private static KeywordCardLayer? Layer =>
        _layer is { } layer && GodotObject.IsInstanceValid(layer) && layer.IsInsideTree() ? layer : null;

    /// <summary>The card on screen, or null.</summary>
    public static KeywordCard? Card => Layer?.Card;
    /// <summary>Whether a card is on screen.</summary>
    public static bool IsOpen => Card is not null;

    /// <summary>Opens the keyword's card against its anchor.</summary>
    public static void Open(
        Control anchor,
        string id,
        KeywordContext? context = null,
        bool stay = true,
        bool takeFocus = false)
    {
        // An unknown keyword or an anchor that is not in the tree opens nothing and creates no
        // layer.
        if (GameText.Keyword(id) is null || !anchor.IsInsideTree())
            return;

        var layer = Layer;
        if (layer is null)
        {
            // The stored field is replaced so a stale layer is never reused.
            layer = _layer = new KeywordCardLayer();
            // The layer goes under the tree's root, not under the anchor, so it is not clipped or
            // laid out by the anchor's parents.
            anchor.GetTree().Root.AddChild(layer);
        }
        layer.Open(anchor, id, context, stay, takeFocus);
    }

    /// <summary>Shows a card composed at the call (not a keyword's own) against its anchor; a
    /// keyword's card is <see cref="Open"/>.</summary>
    public static void OpenCard(
        Control anchor,
        KeywordCardContent content,
        bool stay = true,
        bool takeFocus = false)
    {
        if (!anchor.IsInsideTree())
            return;

        var layer = Layer;
        if (layer is null)
        {
            layer = _layer = new KeywordCardLayer();
            anchor.GetTree().Root.AddChild(layer);
        }
        layer.OpenCard(anchor, content, stay, takeFocus);
    }

    /// <summary>Whether the float (if any is up) shows the card for this anchor.</summary>
    public static bool ShowingFor(
        Control anchor) => Layer?.Showing(anchor) ?? false;

    /// <summary>How long a hover waits before the card appears.</summary>
    public static double HoverDelay = 0.3;
    /// <summary>Takes the keyword card down, if one is up.</summary>
    public static void Close() => Layer?.Shut();

    internal static void Hover(
        KeywordLink link)
    {
        // A hover on the link already shown, or on a link inside the open card, leaves the card as
        // it is.
        if (Layer is { } layer
            && (layer.Showing(link) || layer.Card is { } card && card.IsAncestorOf(link)))
            return;   // the card already shows this link, or the link sits inside the open card

        HoverLayer(link).Rest(link);
    }

    /// <summary>Takes this link's hover off -- the pointer left it.</summary>
    internal static void Leave(
        KeywordLink link) => Layer?.Left(link);

    /// <summary>A tap on a keyword link: inside the open card it follows the link; on the link whose
    /// card is showing it pins a resting card, or closes a pinned one when not by keys; elsewhere it
    /// opens the link's card.</summary>
    internal static void Tap(
        KeywordLink link,
        bool keys)
    {
        // The check for a link inside the card comes first, so a link inside the card follows even
        // if it is also the link being shown.
        if (Layer is { Card: { } card } layer && card.IsAncestorOf(link))
            layer.Follow(link.Id, keys);
        else if (Layer is { } open && open.Showing(link))
        {
            if (!open.Stays)   // a resting card is pinned by the tap
                open.Pin(keys);
            else if (!keys)
                open.Shut();
        }
        else
            Open(link, link.Id, link.Context, takeFocus: keys);
    }

    private static KeywordCardLayer HoverLayer(
        Control anchor)
    {
        if (Layer is { } layer)
            return layer;

        // The hover path also reuses one layer, so hovering never stacks a second one.
        var created = _layer = new KeywordCardLayer();
        anchor.GetTree().Root.AddChild(created);
        return created;
    }
}
