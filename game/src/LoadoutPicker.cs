using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Sim;
using Array = System.Array;

namespace TorsaTec.Game
{
/// The move-loadout chooser: a real dashboard, not a flat list. The same
/// component is the free tinker menu and the career's level-up decision.
///
/// One bound row of medium cards. The whole row picks or equips, and a card's
/// detail opens on a second push: a hover for a few seconds, or the click the
/// row already takes for the pick.
public partial class LoadoutPicker : VBoxContainer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public required ContentPack Pack;
    public IReadOnlyList<string> Learned = Array.Empty<string>();
    public IReadOnlyList<string> Equipped = Array.Empty<string>();
    public IReadOnlyList<string> Types = Array.Empty<string>();
    /// (move, level) still to be learned; null when none.
    public (string, int)? Next;
    public int Selected;

    /// The learned cards scroll in their own box; off, they sit on the page and
    /// the menu's own scroll moves them.
    public bool OwnScroll = true;
    public int TextFloor;
    public int TapFloor;
    /// Slots beside the list in two columns, instead of above it.
    public bool Wide;

    public readonly List<Control> SlotRows = new();
    /// Every learned move's card, by key.
    public readonly Dictionary<string, Control> Tiles = new();
    /// Every move card's name label, by key — a hover gets one move's words.
    public readonly Dictionary<string, Control> Names = new();

    private string[] _slots = Array.Empty<string>();

    /// A font size, never below the floor.
    private int TextSize(int size) => Math.Max(size, TextFloor);

    /// How many slots this pokemon's loadout holds: up to four, never more than its
    /// whole learned set. Even level 1 owns several moves and has to pick four, so
    /// the loadout is a real subset and the choice makes sense.
    public int SlotCount => Math.Min(4, Learned.Count);

    public IReadOnlyList<string> Loadout => _slots.Where(k => k != "").ToArray();

    public Control? LearnedList { get; private set; } // its cards (a sibling on the wide layout)
    public Control? NextCard { get; private set; }    // the level-up offer, held out of the scan
    public Control? LearnedArea { get; private set; } // the learned column, scrolling on its own when asked
    public event System.Action<IReadOnlyList<string>>? Changed;
    public event System.Action<int>? Picked; // a slot taps open — the menu scrolls it into view

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 6);
        // Slots are rebuilt from Equipped on every ready. Entries past SlotCount are dropped, and
        // missing ones become "" (empty). Equipped with six keys and four learned gives the first
        // four.
        _slots = Enumerable.Range(0, SlotCount).Select(i => i < Equipped.Count ? Equipped[i] : "").ToArray();
        // With no learned moves SlotCount is 0, and the clamp keeps Selected at 0 rather than -1;
        // PickSlot and Equip then return early on the empty slot array.
        Selected = Math.Clamp(Selected, 0, Math.Max(0, SlotCount - 1));
        Build();
    }

    /// One tap of a slot, by its own box (input is driven by the menu's reach
    /// beam, not Godot's hover). A different slot opens; the SELECTED slot's
    /// second tap opens the move's card instead — the explicit palette answer.
    public void PickSlot(int slot, bool keys = false)
    {
        if (slot < 0 || slot >= _slots.Length) return;
        // Only a second tap of the already selected, filled slot opens its card, and only when
        // that slot's name label exists in Names. Otherwise the tap just selects and rebuilds.
        if (slot == Selected && _slots[slot] is { Length: > 0 } k
            && Names.TryGetValue(k, out Control anchor))
        {
            OpenCard(k, anchor, keys);
            return;
        }
        Selected = slot;
        // Picked fires before Build, so a listener sees the new Selected while the old rows still
        // stand.
        Picked?.Invoke(slot);
        Build();
    }

    /// One tap of a LEARNED move: equip it into the selected slot, if it isn't
    /// already equipped somewhere (a single learned pool, one current loadout).
    public void Equip(string key)
    {
        // A key already in some slot or absent from Learned is ignored, so the same move can never
        // fill two slots.
        if (_slots.Length == 0 || _slots.Contains(key) || !Learned.Contains(key)) return;
        // The selected slot's old move is simply overwritten; it returns to the free list on the
        // rebuild, because that list is Learned minus the slots.
        _slots[Selected] = key;      // the open slot fills — no advancing, no highlight
        Build();
        // Changed fires after Build with the non-empty slots only, in slot order, so an empty slot
        // in the middle shortens the list rather than leaving a gap.
        Changed?.Invoke(Loadout);
    }

    /// A move's card for this chooser: its name in the type's colour, its
    /// numbers (the own-type wording when the pokemon gets that bonus), the
    /// about text, the behavior line and its values.
    public KeywordCardContent Card(string key)
    {
        var m = Pack.GetMove(key);
        bool own = MoveWords.OwnType(m, Types);
        return new(GameText.Name(m), TypeColor(m.Type),
            GameText.Get(own ? "moves.card.num-own" : "moves.card.num"),
            GameText.Get(MoveWords.AboutKey(m)),
            MoveWords.Line(m, GameText.Get),
            MoveWords.Args(m, own, GameText.Find),
            new[] { "moves" }, "see-also");
    }

    /// Opens a move's card at the given anchor.
    public void OpenCard(string key, Control anchor, bool keys = false) =>
        KeywordCards.OpenCard(anchor, Card(key), takeFocus: keys);

    private static Color TypeColor(string type) => MenuStyle.TypeColor(type);

    // --- build: purely a function of the loadout, drawn from the title skin ---------------

    private void Build()
    {
        // QueueFree defers the removal, so the old children stay in the tree until the frame ends.
        // The lookups are cleared at once so nothing points at a card that is going away.
        foreach (var child in GetChildren()) child.QueueFree();
        SlotRows.Clear();
        Tiles.Clear();
        Names.Clear();
        LearnedArea = null;
        NextCard = null;
        LearnedList = null;

        // Next + SLOTS hold still as the learned CARDS scroll past them, and a wheel
        // over the menu outside that column moves nothing at all.
        Container page = this;
        var slotsCol = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        slotsCol.AddThemeConstantOverride("separation", 5);
        if (Wide)
        {
            var split = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            split.AddThemeConstantOverride("separation", 14);
            AddChild(split);
            slotsCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            split.AddChild(slotsCol);

            var rest = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            rest.AddThemeConstantOverride("separation", 6);
            split.AddChild(rest);
            page = rest;
        }
        else
        {
            AddChild(slotsCol);
        }

        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = Slot(i);
            slotsCol.AddChild(slot);
            SlotRows.Add(slot);
        }

        var learned = Learned.Where(k => !_slots.Contains(k)).ToList();
        // The offer is dropped once its move is already learned, so a stale Next never shows a
        // move twice.
        var next = Next is (string nk, int nl) && !Learned.Contains(nk) ? (nk, nl) : ((string, int)?)null;
        // When every learned move is equipped, the page shows the count line and, if there is one,
        // the offer, but no heading and no list; LearnedArea and LearnedList stay null.
        if (learned.Count == 0)
        {
            page.AddChild(Muted(GameText.Format("moves.all-equipped",
                new KeywordArgs().Set("count", Learned.Count.ToString(Inv), Tone.Plain))));
            if (next is (string move, int level)) // keep learning visible when nothing is left free
            {
                // In the narrow layout a filler pushes the offer to the bottom; in the wide one it
                // sits right under the count line.
                if (!Wide) page.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
                page.AddChild(NextCard = NextRow(move, level));
            }
            return;
        }

        // Selected can point at an empty slot, and then the heading asks to fill it instead of
        // naming a move to swap.
        string selName = Selected < _slots.Length && _slots[Selected] is { Length: > 0 } k0
            ? GameText.Name(Pack.GetMove(k0)) : "";
        string sub = selName.Length > 0
            ? GameText.Format("moves.learned-swap", new KeywordArgs().Set("move", selName, Tone.Plain))
            : GameText.Get("moves.learned-fill");
        page.AddChild(Heading(
            GameText.Format("moves.learned", new KeywordArgs().Set("count", learned.Count.ToString(Inv), Tone.Plain)), sub));
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        list.AddThemeConstantOverride("separation", 5);
        if (OwnScroll)
        {
            // The parent scroll stays catchable, or the empty band under a short
            // list can't pass its drags along.
            var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                MouseFilter = MouseFilterEnum.Pass };
            page.AddChild(scroll);
            scroll.AddChild(list);
            LearnedArea = scroll;
        }
        else
        {
            page.AddChild(list);                  // the submenu's cards land on the page itself
            LearnedArea = list;
        }
        // LearnedList is always the card column, while LearnedArea is the scroll box when
        // OwnScroll is on.
        LearnedList = list;                   // the scan points at the cards, not the column
        foreach (var key in learned)
        {
            var row = MoveCard(key, Kind.Learned, false);
            Tap(row, _ => Equip(key));        // click or Enter equips into the selected slot
            list.AddChild(row);
            Tiles[key] = row;
        }

        if (next is (string lvMove, int lvLevel))
            page.AddChild(NextCard = NextRow(lvMove, lvLevel));
    }

    /// The level-up offer before it is learned: outside the learned list entirely,
    /// a quiet row naming the move and the level it comes at.
    private Control NextRow(string key, int level)
    {
        var skin = KeywordLook.Skin;
        var m = Pack.GetMove(key);
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        var style = KeywordLook.Box(new Color(skin.Light ? skin.Inset : skin.FrameMid.Darkened(0.15f), 0.5f),
            radius: 10, padX: 12, padY: 5);
        style.SetBorderWidthAll(2);
        style.BorderColor = new Color(skin.Muted, 0.30f);
        box.AddThemeStyleboxOverride("panel", style);
        var row = Row(8);
        box.AddChild(row);
        var words = Text(GameText.Format("moves.next", new KeywordArgs().Set("move", GameText.Name(m), Tone.Plain).Set("level", level.ToString(Inv), Tone.Plain)),
            KeywordLook.LabelSemi, TextSize(14), skin.Muted);
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        words.ClipText = true;
        words.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // The label keeps Pass so its own hover timer still runs, and the press still reaches the
        // box behind for the tap.
        words.MouseFilter = MouseFilterEnum.Pass; // hovers reach the words, presses pass on to the box
        row.AddChild(words);
        row.AddChild(TypePill(m.Type));
        Hover(words, key);
        Tap(box, keys => OpenCard(key, words, keys));
        if (TapFloor > 0) box.CustomMinimumSize = new Vector2(0, TapFloor);
        return box;
    }

    private Control Heading(string title, string? sub)
    {
        var skin = KeywordLook.Skin;
        var head = Row(10);
        head.AddChild(Text(title.ToUpperInvariant(), KeywordLook.Label, TextSize(14), skin.Ink));
        if (sub == null) return head;
        var hint = Text(sub, KeywordLook.LabelSemi, TextSize(14), skin.Muted);
        hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hint.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // With a text floor set, the hint wraps onto more lines instead of being cut off, because
        // larger text would otherwise be trimmed.
        if (TextFloor > 0)
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        else
        {
            hint.ClipText = true;
            hint.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        }
        head.AddChild(hint);
        return head;
    }

    // --- cards -----------------------------------------------------------------------------

    /// A neutral line with the card floor, wrapping on words.
    private Label Muted(string text)
    {
        var l = Text(text, KeywordLook.LabelSemi, TextSize(14), KeywordLook.Skin.Muted);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return l;
    }

    /// One slot, by its content: a filled slot is the move's card, an empty one the
    /// framed placeholder. Each is still its own box — picking never reads
    /// the container, it reads this box.
    private Control Slot(int i)
    {
        string key = _slots[i];
        Control box = key == "" ? EmptySlot(i == Selected) : MoveCard(key, Kind.Slot, i == Selected);
        int slot = i;
        Tap(box, keys => PickSlot(slot, keys));
        return box;
    }

    private Control EmptySlot(bool on)
    {
        var skin = KeywordLook.Skin;
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
        var style = CardStyle(Kind.Slot, on);
        box.AddThemeStyleboxOverride("panel", style);
        box.AddChild(Text(GameText.Get("moves.empty"), KeywordLook.Display, TextSize(18), skin.Muted));
        if (TapFloor > 0) box.CustomMinimumSize = new Vector2(0, TapFloor);
        return box;
    }

    private enum Kind { Slot, Learned }

    /// The one move card, by tone: a slot is taller and in the accent frame, the
    /// equipped or unequipped list is quiet until it's hovered.
    private PanelContainer MoveCard(string key, Kind kind, bool on)
    {
        var skin = KeywordLook.Skin;
        var m = Pack.GetMove(key);
        bool slot = kind == Kind.Slot;
        // Slot cards stop the pointer, while learned rows pass it on so drags over them can reach
        // the scroll behind.
        var box = new PanelContainer { MouseFilter = slot ? MouseFilterEnum.Stop : MouseFilterEnum.Pass,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseDefaultCursorShape = CursorShape.PointingHand };
        var style = CardStyle(kind, on);
        box.AddThemeStyleboxOverride("panel", style);
        // The selected slot keeps its accent frame; only the other cards brighten toward the
        // accent while hovered and return to their resting colour on leaving.
        if (!on) // the quiet rows' box is still its own target
        {
            Color rest = style.BorderColor;
            box.MouseEntered += () => { style.BorderColor = skin.Accent.Lerp(rest, 0.45f); box.QueueRedraw(); };
            box.MouseExited += () => { style.BorderColor = rest; box.QueueRedraw(); };
        }
        var inner = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 1);
        box.AddChild(inner);

        var row = Row(8);
        inner.AddChild(row);
        var name = Text(GameText.Name(m), KeywordLook.Display, TextSize(slot ? 19 : 17), skin.Ink);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        name.MouseFilter = MouseFilterEnum.Pass; // the card behind reads this press
        row.AddChild(name);
        row.AddChild(TypePill(m.Type));
        row.AddChild(new UsePips { Uses = m.Uses, Ink = skin.Light ? skin.FrameDark : skin.Ink, SizeFlagsVertical = SizeFlags.ShrinkCenter });

        int size = TextSize(slot ? 14 : 13);
        inner.AddChild(Line(MoveWords.WhenLine(m, GameText.Get), m, size, skin.Muted));
        inner.AddChild(Line(MoveWords.WhatLine(m, GameText.Get), m, size, skin.Ink));
        // Names holds the slot or learned card built last for a key; PickSlot needs it to anchor
        // the card.
        Names[key] = name;
        Hover(name, key);
        if (TapFloor > 0) box.CustomMinimumSize = new Vector2(0, TapFloor);
        return box;
    }

    /// The card frame, by tone. A slot has the thicker frame, in the accent when
    /// it is the current one; a learned row keeps a quieter edge.
    private static StyleBoxFlat CardStyle(Kind kind, bool on)
    {
        var skin = KeywordLook.Skin;
        // Light skins keep the paper: slots, rows and the empty placeholder share
        // the page's surface, told apart by the frame, not a dark fill.
        Color paper = skin.Light ? Colors.White : skin.FrameMid;
        Color equipped = skin.Light ? skin.Inset : skin.FrameMid.Darkened(0.15f);
        Color fill = kind == Kind.Slot ? (on ? paper : equipped)
            : skin.Light ? Colors.White : skin.Inset;
        var style = KeywordLook.Box(fill, radius: 10, padX: 12, padY: 5);
        style.SetBorderWidthAll(kind == Kind.Slot ? 3 : 2);
        // An unselected slot's border matches its fill, so only the selected slot shows a visible
        // frame.
        style.BorderColor = kind == Kind.Slot ? (on ? skin.Accent : fill)
            : (skin.Light ? skin.FrameMid : skin.FrameMid.Darkened(0.10f));
        return style;
    }

    /// A move's type as a pill in its own colour.
    private Control TypePill(string type)
    {
        Color c = TypeColor(type);
        var ink = CareerTheme.TextOn(c);
        // The pill fill is adjusted against its text colour with a 4.5 target, the usual contrast
        // ratio for body text.
        var fill = CareerTheme.FillFor(c, ink, 4.5f);
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        box.AddThemeStyleboxOverride("panel", KeywordLook.Box(fill, radius: 5, padX: 6, padY: 1));
        box.AddChild(Text((GameText.Find("type." + type) ?? MoveWords.TypeName(type)).ToUpperInvariant(), KeywordLook.Label, TextSize(11), ink));
        return box;
    }

    /// One behavior line of a move card, its values read off the move.
    private KeywordLine Line(string markup, MoveInfo m, int size, Color ink)
    {
        var line = KeywordLine.Of(markup, KeywordLook.LabelSemi, size, ink,
            MoveWords.Args(m, MoveWords.OwnType(m, Types)), valueFont: KeywordLook.Data);
        line.LineGap = 0;
        return line;
    }

    /// Any click on a tappable box: a short press with no drag, or the accept key.
    private static void Tap(Control box, Action<bool> act)
    {
        Vector2? down = null;
        box.GuiInput += e =>
        {
            if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left)
            {
                if (m.Pressed)
                {
                    down = m.Position;
                    return;
                }
                // A release only counts when this box saw the press. A release that arrives after
                // a press elsewhere falls through untouched, and never counts as a tap.
                if (down is Vector2 p)
                {
                    down = null;
                    // The press and release must land within 12 pixels of each other; a longer
                    // travel is a drag for the scroll behind, and the release is still swallowed.
                    if (p.DistanceTo(m.Position) < 12) act(false); // a release, not a drag
                    box.AcceptEvent();
                    return;
                }
            }
            // The accept key calls the action with true, so the card it opens knows it came from
            // keys rather than a pointer.
            if (e.IsActionPressed("ui_accept"))
            {
                act(true);
                box.AcceptEvent();
            }
        };
    }

    /// Hover a move's name for a moment to open its card; leaving the name
    /// cancels the wait.
    private void Hover(Control name, string key)
    {
        ulong token = 0;
        bool waiting = false;
        name.GuiInput += e =>
        {
            // Synthetic motion (device -1) doesn't count: only a real mouse opens a card.
            if (e is not InputEventMouseMotion { Device: not -1 } || waiting) return;
            waiting = true;
            // Each wait takes a fresh token; leaving the name bumps the token, so a timer that
            // fires after the pointer left sees a mismatch and does nothing.
            ulong mine = ++token;
            GetTree().CreateTimer(KeywordCards.HoverDelay).Timeout += () =>
            {
                waiting = false;
                // The timer outlives a rebuild: Build frees every card, so the label may be gone
                // or hidden by the time it fires. An already open card also blocks a second one.
                if (mine != token || !GodotObject.IsInstanceValid(name) || !name.IsVisibleInTree()
                    || KeywordCards.IsOpen) return;
                KeywordCards.OpenCard(name, Card(key));
            };
        };
        name.MouseExited += () => { token++; waiting = false; };
    }

    private static HBoxContainer Row(int sep)
    {
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", sep);
        return row;
    }

    private static Label Text(string text, Font font, int size, Color color)
    {
        var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// Uses as pips: one dot per use.
    private sealed partial class UsePips : Control
    {
        private const float Dot = 7f, Gap = 4f;
        public int Uses = 1;
        public Color Ink = Colors.White;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            // Width covers Uses dots with gaps between but not after: 3 uses give 3*11-4 = 29
            // pixels. Zero or negative uses still draw one dot.
            CustomMinimumSize = new Vector2(Math.Max(1, Uses) * (Dot + Gap) - Gap, Dot);
        }

        public override void _Draw()
        {
            for (int i = 0; i < Math.Max(1, Uses); i++)
                DrawCircle(new Vector2(3.5f + i * (Dot + Gap), Size.Y / 2f), Dot / 2f, Ink, true, -1f, true);
        }
    }
}
}
