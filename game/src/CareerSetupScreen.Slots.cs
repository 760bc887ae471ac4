/*
 * Builds the two halves of the setup screen and switches between them: the deck's row of starting
 * slots, the picker with search, roster grid and preview, and the filter drawer laid over the
 * picker. SlotRow adds one column per owned slot, plus a locked card for the next rank that opens
 * a slot, and resizes all of them from the row's Sized event. The picker's search, grid and drawer
 * chips write the filter and highlight state, then call RefreshPicker or RefreshPreview. _mode
 * decides what is visible: RefreshAll shows the deck or the picker, and ShowDrawer only lets the
 * drawer open outside Deck mode.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using TorsaTec.Art;

namespace TorsaTec.Game;

// PokéDerby — choose your partner(s) and rivals before the run. Two screens: a
// DECK (your starting slots, with next rank's slot locked) and a PICKER, a
// roster grid with a preview beside it. The roster is filtered by tapping a
// FACT — a stat or a type — in a drawer, so there is no panel of dropdowns.
//
// `_text` is the search's contents.
/// <summary>
/// Career setup screen: choose partners/rivals before a run from the roster via the picker, filtered by stat and type.
/// </summary>
public partial class CareerSetupScreen : Control
{
    /// <summary>
    /// Columns are added in slot order, so _cards[i], _bondLabels[i] and _slotControls[i] all
    /// belong to slot i, and the handlers below use that index.
    /// </summary>
    void SlotRow(Container body)
    {
        // The count includes the locked preview card. For example, 5 slots plus a next rank gives
        // 6 cards, which is over 5, so the gap tightens from 16 to 12.
        int cards = _slots + (NextSlotRank() == null ? 0 : 1);
        _slotRow = new CareerCardRow
        {
            Gap = cards > 5 ? 12 : 16,
            // The one-tap affordances live below the cards.
            Under = TapH + 6,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        if (CareerTheme.Phone)
        {
            // On phones the row keeps room for a 270-high card plus the strip of buttons under it.
            _slotRow.MinHeight = 270 + _slotRow.Under;
        }
        // The locked card never joins `_cards`.
        CareerCompanionCard locked = null;
        // These are set further down only when a next slot rank exists. The Sized handler captures
        // them, so it skips them while they are still null.
        Control lockedUnder = null;
        // Each time the row raises Sized, every slot card and the locked card take the size it
        // reports. Each strip under a card takes the same width but stays TapH tall.
        _slotRow.Sized += size =>
        {
            foreach (var q in _cards)
            {
                q.CustomMinimumSize = size;
            }
            foreach (var m in _slotControls)
            {
                m.CustomMinimumSize = new Vector2(size.X, TapH);
            }
            if (locked != null)
            {
                locked.CustomMinimumSize = size;
            }
            if (lockedUnder != null)
            {
                lockedUnder.CustomMinimumSize = new Vector2(size.X, TapH);
            }
        };
        body.AddChild(_slotRow);
        for (int i = 0; i < _slots; i++)
        {
            // A for loop shares one variable across all iterations, so each closure gets its own
            // copy here. Without it, every card and button would act on slot _slots.
            int index = i;
            var col = VBox(6);
            col.MouseFilter = MouseFilterEnum.Ignore;
            _slotRow.AddChild(col);
            var card = new CareerCompanionCard
            {
                CustomMinimumSize = new Vector2(190, 270),
                Clickable = true,
                CompactWhenSmall = true,
                Phase = i * 37,
                SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            };
            // Tapping a slot's card opens the picker in Partner mode for that slot.
            card.Pressed += () => OpenPicker(Mode.Partner, index);
            col.AddChild(card);
            _cards.Add(card);
            // Bond level under the card: it belongs to this partner alone, so
            // it sits in this column rather than on a bar across the row.
            var row = HBox(6);
            row.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            row.CustomMinimumSize = new Vector2(190, TapH);
            col.AddChild(row);
            var down = MakeButton("–", false, 22);
            down.CustomMinimumSize = new Vector2(48, TapH);
            down.TooltipText = "Bond level down (dev)";
            down.Pressed += () => Bond(index, -1);
            // The bond buttons are shown only when there is no collection. With a collection, only
            // the name label and the remove button stay in the row.
            down.Visible = _collection == null;
            row.AddChild(down);
            var nameLabel = CareerTheme.Text("", CareerTheme.Label, 17);
            nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            nameLabel.SizeFlagsVertical = SizeFlags.Fill;
            nameLabel.MouseFilter = MouseFilterEnum.Pass;
            CareerRankLook.TapShows(nameLabel);
            row.AddChild(nameLabel);
            // The label is stored by slot index, so bond text can be written into it later without
            // searching the tree.
            _bondLabels.Add(nameLabel);
            var up = MakeButton("+", false, 22);
            up.CustomMinimumSize = new Vector2(48, TapH);
            up.TooltipText = "Bond level up (dev)";
            up.Pressed += () => Bond(index, 1);
            up.Visible = _collection == null;
            row.AddChild(up);
            var x = TouchTargets.Grow(MakeButton("×", false, 28));
            // The remove button is as wide as the larger of Tap and TapH on phones. Elsewhere it
            // is 48, matching the bond buttons, when there is no collection, and Tap when there is
            // one.
            x.CustomMinimumSize = new Vector2(CareerTheme.Phone ? Math.Max(Tap, TapH) : _collection == null ? 48 : Tap, TapH);
            // Remove is told the slot index, not the card.
            x.Pressed += () => Remove(index);
            row.AddChild(x);
            _slotControls.Add(row);
        }
        // Next in the row after however many you have.
        TrainerRankRule next = NextSlotRank();
        if (next != null)
        {
            var col = VBox(6);
            col.MouseFilter = MouseFilterEnum.Ignore;
            _slotRow.AddChild(col);
            // Points still needed for the next rank, clamped at zero. For example, a next rank at
            // 300 with the current rank at 250 gives 50, and a current total already past it gives
            // 0.
            int more = Math.Max(0, next.Points - _rank.Points);
            locked = new CareerCompanionCard
            {
                CustomMinimumSize = new Vector2(190, 270),
                SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
                Locked = new LockedSlot(
                    GameText.Get("setup.screen.deck.locked-at"),
                    CareerShown.Shown(next).ToUpperInvariant(),
                    GameText.Format("setup.screen.deck.locked-more", more),
                    CareerRankLook.Color(next.Rank)),
                TooltipText = CareerRankLook.Wrap(GameText.Get("setup.screen.deck.locked-tip") + " "
                    + GameText.Format("career.rank.end-tip-more",
                        new KeywordArgs()
                            .Set("more", more.ToString(CultureInfo.InvariantCulture), Tone.Plain)
                            .Set("title", CareerShown.Shown(next), Tone.Plain)
                            .Set("opens", TrainerRank.OpensText(_content, next), Tone.Plain))
                        + " " + GameText.Format("career.rank.end-tip-earns",
                            new KeywordArgs().Set("points", TrainerRank.PointsText(_content), Tone.Plain)), 62),
            };
            // The locked card is also kept in _lockedSlot and is never added to _cards.
            CareerRankLook.TapShows(locked);
            col.AddChild(_lockedSlot = locked);
            // Under the locked card, where the bond buttons sit on a runner's column.
            lockedUnder = new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(190, TapH) };
            col.AddChild(lockedUnder);
        }
    }

    /// <summary>The next rank that opens a slot; none without a collection, a rank, or ranks switched on.</summary>
    TrainerRankRule NextSlotRank() =>
        _collection == null || _rank == null || !_content.Ranks.On
            ? null
            : _content.Ranks.Ranks.FirstOrDefault(r => r.Slots > 0 && r.Rank > _rank.Rank.Rank);

    // ---- picker view (screen 2) ---------------------------------------

    Control BuildPickView()
    {
        // Screen 2 is a header (back, title and count, search, filter button) above a grid with
        // the preview to its right. The panel is returned for the caller to place.
        var panel = Window(14, 10);
        var body = VBox(10);
        panel.AddChild(body);
        var header = HBox(12);
        header.CustomMinimumSize = new Vector2(0, TapH);
        body.AddChild(header);
        var back = TapButton(GameText.Get("setup.screen.pick.back"),
            GameText.Get("setup.screen.pick.back-tip"), 18);
        back.CustomMinimumSize = new Vector2(120, TapH);
        // Back goes through ClosePicker rather than changing _mode directly.
        back.Pressed += ClosePicker;
        header.AddChild(back);
        var titles = VBox(-2);
        titles.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(titles);
        _pickTitle = CareerTheme.Text("", CareerTheme.Display, 28);
        _pickTitle.ClipText = true;
        titles.AddChild(_pickTitle);
        _pickCount = Caption("", 16);
        titles.AddChild(_pickCount);
        _search = new LineEdit
        {
            PlaceholderText = GameText.Get("setup.screen.pick.search"),
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(300, TapH),
            CaretBlink = true,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            TooltipText = GameText.Get("setup.screen.pick.search-tip"),
        };
        _search.AddThemeStyleboxOverride("normal", CareerTheme.Box(
            CareerTheme.Inset, CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.1f) : CareerTheme.FrameMid, 14, 4));
        _search.AddThemeStyleboxOverride("focus", CareerTheme.Box(CareerTheme.Inset, CareerTheme.Accent, 14, 4));
        _search.AddThemeFontOverride("font", CareerTheme.LabelSemi);
        _search.AddThemeFontSizeOverride("font_size", 21);
        _search.AddThemeColorOverride("font_color", CareerTheme.Ink);
        _search.AddThemeColorOverride("font_placeholder_color", CareerTheme.Muted);
        _search.AddThemeColorOverride("caret_color", CareerTheme.Accent);
        // Each edit stores the text in _text and refreshes the picker at once. Pressing Enter
        // picks whatever is highlighted.
        _search.TextChanged += t => { _text = t; RefreshPicker(); };
        _search.TextSubmitted += _ => ChooseHighlight();
        header.AddChild(_search);
        // One button says what the picker is filtered by and opens the drawer.
        _filterButton = new CareerCard
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(190, TapH),
        };
        var row = CardRow(_filterButton, 14, 14);
        row.AddChild(new CareerFilterIcon { CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var text = VBox(-3);
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(text);
        text.AddChild(CareerTheme.Text(GameText.Get("setup.screen.filters.title"), CareerTheme.Display, 20));
        _filterWhat = CareerTheme.Text("", CareerTheme.Label, 15, CareerTheme.Muted);
        _filterWhat.ClipText = true;
        // Held at the longer of the two phrasings, so a filter turning on and
        // off does not resize the button.
        float wide = new[] { "setup.screen.filters.all-racers", "setup.screen.filters.all-partners" }
            .Max(key => CareerTheme.Label.GetStringSize(GameText.Get(key), HorizontalAlignment.Left, -1, CareerTheme.Size(15)).X);
        // Width is at least 140, otherwise the longer measured phrase rounded up plus 2 pixels.
        // For example, a measured 151.3 becomes 154.
        _filterWhat.CustomMinimumSize = new Vector2(Math.Max(140, Mathf.Ceil(wide) + 2), 0);
        text.AddChild(_filterWhat);
        _filterButton.TooltipText = GameText.Get("setup.screen.filters.tip");
        // The filter button's only job is to open the drawer.
        _filterButton.Chosen += () => ShowDrawer(true);
        header.AddChild(_filterButton);
        var lower = HBox(14);
        lower.SizeFlagsVertical = SizeFlags.ExpandFill;
        body.AddChild(lower);
        _grid = new CareerRosterGrid { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A single pick moves the highlight and the preview but does not choose. Chosen also
        // records the highlight and then commits through Choose.
        _grid.Picked += s => { _highlight = s.Key; _grid.Select(s.Key); RefreshPreview(); };
        _grid.Chosen += s => { _highlight = s.Key; Choose(s); };
        lower.AddChild(_grid);
        // The grid is filled from _roster once, here, when the view is built.
        _grid.Fill(_roster);
        lower.AddChild(Rule());
        _preview = VBox(8);
        _preview.CustomMinimumSize = new Vector2(290, 0);
        lower.AddChild(_preview);
        return panel;
    }

    /// <summary>
    /// The drawer is a full-screen veil, hidden at first, holding one card anchored to its right
    /// edge. The card lists stat chips, then type chips, and each chip sets one filter and closes
    /// the drawer.
    /// </summary>
    Control BuildDrawer()
    {
        // A veil you can click away, with a card against its right edge.
        // Dismissing is tapping outside or Done.
        var veil = new ColorRect
        {
            Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.18f : 0.4f),
            MouseFilter = MouseFilterEnum.Stop,
            Visible = false,
        };
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        veil.GuiInput += e =>
        {
            // Only a left-button press or a touch-down on the veil itself closes the drawer.
            // AcceptEvent keeps that press from also reaching controls underneath.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
                or InputEventScreenTouch { Pressed: true })
            {
                ShowDrawer(false);
                AcceptEvent();
            }
        };
        // The card stops the mouse, so clicks inside it land on its own controls and do not close
        // the drawer.
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", CareerTheme.Window(20, 14, true));
        card.AnchorLeft = 1;
        card.AnchorRight = 1;
        card.AnchorTop = 0;
        card.AnchorBottom = 1;
        // Anchored at the right edge, the offsets make the card 714 wide with 10 pixels of margin
        // on the right and 8 above and below.
        card.OffsetLeft = -(714 + 10);
        card.OffsetRight = -10;
        card.OffsetTop = 8;
        card.OffsetBottom = -8;
        veil.AddChild(card);
        var body = VBox(10);
        card.AddChild(body);
        var header = HBox(10);
        body.AddChild(header);
        var titles = VBox(-2);
        titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        titles.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        header.AddChild(titles);
        titles.AddChild(CareerTheme.Text(GameText.Get("setup.screen.filters.title"), CareerTheme.Display, 28));
        _drawerCount = Caption("", 16);
        titles.AddChild(_drawerCount);
        var clear = TapButton(GameText.Get("setup.screen.filters.clear"),
            GameText.Get("setup.screen.filters.clear-tip"), 17);
        // Clear resets both the stat and the type filter but leaves the drawer open, unlike the
        // chips.
        clear.Pressed += () => { SetStat(null); SetType(null); };
        header.AddChild(clear);
        var done = TapButton(GameText.Get("setup.screen.filters.done"),
            GameText.Get("setup.screen.filters.done-tip"), 22, true);
        done.CustomMinimumSize = new Vector2(140, TapH);
        done.Pressed += () => ShowDrawer(false);
        header.AddChild(done);
        // Sections beneath each other rather than side by side.
        Control Section(string title, string tip)
        {
            // Each section is a header followed by a wrapping row of chips, stacked down the body.
            body.AddChild(CareerSectionHeader.Make(title, tip));
            var wrap = new HFlowContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            wrap.AddThemeConstantOverride("h_separation", 8);
            wrap.AddThemeConstantOverride("v_separation", 8);
            body.AddChild(wrap);
            return wrap;
        }
        var byStat = Section(GameText.Get("setup.screen.filters.best"),
            GameText.Get("setup.screen.filters.best-tip"));
        // Null comes first and means any stat. The other values are cast to int to index both the
        // stat names and CareerTheme.StatColors.
        foreach (Stat? stat in new Stat?[] { null,
            Stat.Speed, Stat.Stamina, Stat.Power, Stat.Guts, Stat.Focus })
        {
            string label = stat is Stat s ? CareerScreenWords.StatName((int)s) : GameText.Get("setup.screen.filters.any");
            Color edge = stat is Stat t ? CareerTheme.StatColors[(int)t] : CareerTheme.FrameDark;
            var chip = FilterChip(label, edge);
            // Tapping a chip applies that filter and closes the drawer.
            chip.Pressed += () => { SetStat(stat); ShowDrawer(false); };
            byStat.AddChild(chip);
            // Each chip is stored with its value, so the selected one can be found later.
            _statChips.Add((chip, stat));
        }
        // Any first, then the types the roster accepts.
        var byType = Section(GameText.Get("setup.screen.filters.type"),
            GameText.Get("setup.screen.filters.type-tip"));
        // Null again stands for any. The types follow in TypeOrder's order, keeping only those
        // AcceptsType lets through.
        foreach (string type in new[] { (string)null }.Concat(TypeOrder.Where(AcceptsType)))
        {
            string t = type;
            string label = t == null ? GameText.Get("setup.screen.filters.any")
                : GameText.TypeName(t).ToUpperInvariant();
            var chip = FilterChip(label, t == null ? CareerTheme.FrameDark : CareerTheme.TypeColor(t));
            chip.Pressed += () => { SetType(t); ShowDrawer(false); };
            byType.AddChild(chip);
            _typeChips.Add((chip, t));
        }
        return veil;
    }

    /// <summary>Opens or closes the filter drawer; it only opens over the picker.</summary>
    void ShowDrawer(bool open)
    {
        // Asking for the state the drawer is already in does nothing, so a second open does not
        // replay the fade.
        if (_drawer.Visible == open)
        {
            return;
        }
        // In Deck mode an open request still leaves the drawer hidden, and the method returns
        // below.
        _drawer.Visible = open && _mode != Mode.Deck;
        if (!_drawer.Visible)
        {
            return;
        }
        // Child 0 is the card BuildDrawer put inside the veil. Its alpha goes from 0 to 1 over
        // 0.15 seconds with a cubic ease-out.
        var card = _drawer.GetChild<Control>(0);
        card.Modulate = new Color(1, 1, 1, 0);
        card.CreateTween().SetParallel(true).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic)
            .TweenProperty(card, "modulate:a", 1f, 0.15);
        // The picker is refreshed each time the drawer opens.
        RefreshPicker();
    }

    /// <summary>
    /// Applies _mode to every view. In Deck mode the deck, top bar and phone footer show, and in
    /// any other mode the picker does. The deck is always refreshed and the picker only when it is
    /// showing.
    /// </summary>
    void RefreshAll()
    {
        _deckView.Visible = _mode == Mode.Deck;
        _pickView.Visible = _mode != Mode.Deck;
        _topBar.Visible = _mode == Mode.Deck;
        // _phoneFoot may be null, so its visibility is set only when it exists.
        if (_phoneFoot != null)
        {
            _phoneFoot.Visible = _mode == Mode.Deck;
        }
        // The drawer only belongs to the picker.
        if (_mode == Mode.Deck)
        {
            // Set directly here instead of through ShowDrawer, so that leaving the picker always
            // hides the drawer.
            _drawer.Visible = false;
        }
        RefreshDeck();
        if (_mode != Mode.Deck)
        {
            RefreshPicker();
        }
    }
}
