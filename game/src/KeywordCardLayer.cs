using Godot;
using System;
using System.Collections.Generic;

namespace TorsaTec.Game;

/// <summary>
/// Keyword cards over the whole screen. Each one belonged to the surface it was
/// hovered on, so a link inside a panel or a popup came out clipped or behind
/// it and the line dimmed under the mouse, and the card for the word a card was
/// opened from clung to that word instead of standing clear. This layer owns
/// one card at a time, above everything, placed clear of the anchor.
///
/// Hover and keyboard focus show it and moving away or off shuts it. <b>Stay</b>
/// is for moving INTO it: hovering a second time does nothing (a panned minimap
/// kept jumping to the spot the re-show drifted under the cursor), and pressing
/// it shows the same card without moving it, so the click that opened it
/// advances the action under it exactly as a second click does. A stayed card
/// closes on any press outside it or <kbd>Esc</kbd>, and its links open the
/// next card over it with a back link to come back.
///
/// Every open doubles as an interaction with that word.
/// </summary>
public partial class KeywordCardLayer : CanvasLayer
{
    private Control _catcher = null!;
    private KeywordCard? _card;
    private Control? _anchor;
    private KeywordContext? _context;
    /// <summary>The words stayed on, oldest first, one link back each.</summary>
    private readonly List<(string Id, KeywordCardContent? Content)> _trail = [];
    /// <summary>
    /// A link the mouse is resting on: the card opens after the window passes,
    /// and only if the mouse stayed. Any other link coming to rest first takes
    /// over, so a card blocking the next link never opens it by accident.
    /// </summary>
    private KeywordLink? _resting;
    private double _restFor;
    private double _awayFor;
    private Control? _returnFocus;
    private bool _stays;

    /// <summary>The open card, or null.</summary>
    public KeywordCard? Card => _card != null && IsInstanceValid(_card) && _card.Visible ? _card : null;

    /// <summary>True while the open card is staying rather than following the cursor.</summary>
    public bool Stays => _stays;

    /// <summary>True while a card for this anchor is open.</summary>
    public bool Showing(Control? anchor) => Card != null && _anchor == anchor;

    public override void _Ready()
    {
        Layer = 95;
        // Keeps timing while the tree is paused, same as the quit card.
        ProcessMode = ProcessModeEnum.Always;
        _catcher = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _catcher.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The first press outside a stayed card CLOSES it and goes no further, so
        // a card still open after the cursor left this screen (a dialog holding it
        // in place) can never press on, or drag, whatever is underneath.
        _catcher.GuiInput += e =>
        {
            if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex is MouseButton.Left or MouseButton.Right)
            {
                Shut();
            }
            // Every press on the catcher is consumed there, so nothing under a
            // stayed card reads it and a panned map can't be dragged through it.
            if (e is InputEventMouseButton)
            {
                _catcher.AcceptEvent();
            }
        };
        AddChild(_catcher);
    }

    public void Open(Control anchor, string id, KeywordContext? context, bool stay, bool takeFocus)
    {
        _resting = null;
        _anchor = anchor;
        _context = context;
        _trail.Clear();
        _trail.Add((id, null));
        _returnFocus = takeFocus ? anchor : null;
        Show(stay, takeFocus);
    }

    /// <summary>
    /// Opens an ad-hoc card belonging to <paramref name="anchor"/>. Used by
    /// hovers that want the same popup chrome but carry their own content
    /// (battle effect tooltips) rather than a keyword entry.
    /// </summary>
    public void OpenCard(Control anchor, KeywordCardContent content, bool stay, bool takeFocus)
    {
        _resting = null;
        _anchor = anchor;
        _context = null;
        _trail.Clear();
        _trail.Add(("", content));
        _returnFocus = takeFocus ? anchor : null;
        Show(stay, takeFocus);
    }

    /// <summary>Stays on a linked word: its card replaces the current one, with a back link.</summary>
    public void Follow(string id, bool keys)
    {
        if (GameText.Keyword(id) == null)
        {
            return;
        }
        // Follow skips the anchor reset, so the trail grows and each back link returns to the
        // previous word.
        _trail.Add((id, null));
        Show(true, keys);
    }

    /// <summary>Goes back one card in the trail, staying open. The last card closes normally.</summary>
    private void Back(bool keys)
    {
        // A single entry has nothing to go back to; closing the last card is left to Shut.
        if (_trail.Count < 2)
        {
            return;
        }
        _trail.RemoveAt(_trail.Count - 1);
        Show(true, keys);
    }

    private void Show(bool stay, bool takeFocus)
    {
        // The anchor can be freed between a dwell starting and the open, so an invalid anchor
        // closes everything instead of placing against a dead rect.
        if (_anchor == null || !IsInstanceValid(_anchor))
        {
            Shut();
            return;
        }
        _stays = stay;
        _awayFor = 0;
        // Stop only while staying: the full-screen catcher then eats outside presses, while a
        // hover card lets the cursor keep working underneath.
        _catcher.MouseFilter = stay ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        if (_card != null && IsInstanceValid(_card))
        {
            // QueueFree defers removal, so the old card can still exist this frame; _card is
            // replaced at once so nothing keeps talking to the old one.
            _card.QueueFree();
        }
        var top = _trail[^1];
        var (id, content) = top;
        var (_, portraitDepth, textWidth) = KeywordLook.Floors(_anchor);
        // Content cards carry their own text; keyword cards are built from the id and the optional
        // context. A back link appears only when there is a previous entry in the trail.
        _card = content != null
            ? new KeywordCard(content, _trail.Count > 1, portraitDepth, textWidth)
            : new KeywordCard(id, _context?.Invoke(id), _trail.Count > 1, portraitDepth, textWidth);
        // Back and Shut are wired per card, and each new card gets fresh handlers, so a freed
        // card's events never reach this layer.
        _card.BackPressed += Back;
        _card.ClosePressed += Shut;
        AddChild(_card);
        Place();
        if (takeFocus)
        {
            _card.FocusFirst();
        }
        // Every keyword card is an interaction with that word: hovering it for a
        // moment or opening it with a press reads the same. A content card has no
        // entry id and counts as nothing.
        if (content == null)
        {
            KeywordCards.ShownCard(id);
        }
    }

    /// <summary>Turns the open card into one that stays, optionally taking keyboard focus.</summary>
    public void Pin(bool takeFocus)
    {
        if (_card == null)
        {
            return;
        }
        _stays = true;
        _catcher.MouseFilter = Control.MouseFilterEnum.Stop;
        if (takeFocus)
        {
            _returnFocus = _anchor;
            _card.FocusFirst();
        }
    }

    private void Place()
    {
        if (_card == null || _anchor == null || !IsInstanceValid(_anchor))
        {
            return;
        }
        // The card grows for a multi-line description, so its height comes from
        // the wrapped label rather than a constant per size. Settle the size
        // snugly around it: a Panel otherwise keeps the first laid-out size when
        // the content shrinks, which left the odd-looking hang under cards whose
        // body fits on one line. What's then checked for fit is real.
        var fit = _card.GetCombinedMinimumSize();
        // Compared with slack: a third button wraps about a pixel past the old
        // width, and fighting that was releasing the height because it could not
        // hold the width.
        if (_card.Size.Y > fit.Y + 0.5f || _card.Size.X > fit.X + 0.5f)
        {
            _card.Size = fit;
        }
        var view = _anchor.GetViewportRect().Size;
        var rect = _anchor.GetGlobalRect();
        // Below when it fits, otherwise above, otherwise whichever side has more
        // room, clamped into view. Never on top of the anchor.
        var below = view.Y - rect.End.Y;
        var above = rect.Position.Y;
        // Needs the card height plus 16 of room: 8 gap from the anchor and 8 margin from the edge.
        // Example: anchor ending at 500 in a 720-high view with a 150-high card leaves 220 below,
        // so the card goes at 508.
        var y = fit.Y + 16 <= below
            ? rect.End.Y + 8
            : fit.Y + 16 <= above ? rect.Position.Y - fit.Y - 8 : below >= above ? view.Y - fit.Y - 8 : 8;
        // Math.Max keeps the upper bound at least 8, so a card wider than the view still has a
        // valid clamp range and pins to the left margin instead of throwing.
        var x = Math.Clamp(rect.Position.X, 8, Math.Max(8, view.X - fit.X - 8));
        _card.Position = new Vector2(x, Math.Clamp(y, 8f, Math.Max(8, view.Y - fit.Y - 8)));
    }

    public void Shut()
    {
        _resting = null;
        _restFor = 0;
        if (_card != null && IsInstanceValid(_card))
        {
            // Focus is checked before freeing, so focus returns to the anchor only when keyboard
            // use actually moved it into the card, never stealing it from elsewhere.
            var inside = _card.HasFocusInside();
            _card.QueueFree();
            if (inside && _returnFocus != null && IsInstanceValid(_returnFocus) && _returnFocus.IsVisibleInTree())
            {
                _returnFocus.GrabFocus();
            }
        }
        _card = null;
        _anchor = null;
        _trail.Clear();
        _returnFocus = null;
        // Back to Ignore so clicks reach the game again once no card stays.
        _catcher.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Called by every keyword control: the mouse came to rest on it. Schedules
    /// an open after the dwell; the timer stops if it moves off or another link
    /// rests instead. A stayed card takes no dwell opens at all, so you can sit
    /// on other links reading one card while it stays.
    /// </summary>
    public void Rest(KeywordLink link)
    {
        // The same link resting again must not restart the timer, or repeated mouse motion would
        // keep postponing the open.
        if (_resting == link)
        {
            return;
        }
        // A stayed card takes no new dwell opens.
        if (Card != null && _stays)
        {
            return;
        }
        _resting = link;
        _restFor = 0;
    }

    public void Left(KeywordLink link)
    {
        if (_resting == link)
        {
            _resting = null;
        }
    }

    public override void _Process(double delta)
    {
        if (_resting != null)
        {
            // A link hidden or freed mid-dwell is dropped so the timed open never anchors to
            // something off screen.
            if (!IsInstanceValid(_resting) || !_resting.IsVisibleInTree())
            {
                _resting = null;
            }
            else if ((_restFor += delta) >= KeywordCards.HoverDelay)
            {
                // Cleared before Open so a stale rest cannot fire a second time; Open clears it
                // too.
                var link = _resting;
                _resting = null;
                // Unstayed: moving on simply lets the card go.
                Open(link, link.Id, link.Context, false, false);
            }
        }
        var card = Card;
        if (card == null)
        {
            return;
        }
        if (_anchor == null || !IsInstanceValid(_anchor) || !_anchor.IsVisibleInTree())
        {
            Shut();
            return;
        }
        Place();
        // A stayed card ignores where the mouse is and closes only through the catcher, Escape or
        // its own buttons.
        if (_stays)
        {
            return;
        }
        var mouse = card.GetViewport().GetMousePosition();
        // The 6-pixel grow bridges the 8-pixel gap Place leaves between anchor and card, so
        // crossing from one to the other rarely counts as away; 0.25 seconds away is needed before
        // closing.
        bool inside = card.GetGlobalRect().Grow(6).HasPoint(mouse)
            || _anchor.GetGlobalRect().Grow(6).HasPoint(mouse);
        _awayFor = inside ? 0 : _awayFor + delta;
        if (_awayFor > 0.25)
        {
            Shut();
        }
    }

    public override void _Input(InputEvent e)
    {
        if (Card == null)
        {
            return;
        }
        // Either the cancel action or a raw Escape or Back key closes; echoes are skipped so
        // holding the key does not act twice, and the event is marked handled so nothing else also
        // reacts to it.
        if (e.IsActionPressed("ui_cancel") || e is InputEventKey k && k.Pressed && !k.Echo
            && (k.Keycode == Key.Escape || k.Keycode == Key.Back))
        {
            GetViewport().SetInputAsHandled();
            Shut();
        }
    }
}
