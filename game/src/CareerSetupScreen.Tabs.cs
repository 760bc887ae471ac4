/*
 * Builds and restyles the career setup screen's buttons and deck tabs, and fills the abilities,
 * natures and looks tabs. ShowTab records which tab is open and then calls RefreshDeck.
 * RefreshAbilities and RefreshLooks write their tab's count before checking whether that tab is
 * open, and build titles and body content only while it is. PickAbility and PickNature check a key
 * against the collection entry, store null when the key equals the entry's own value, and call
 * Changed unless remember is false. BuildUi frees every child, clears the cached controls,
 * rebuilds the theme and then builds the phone layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
    // ---- Buttons and tabs ---------------------------------------------------

    /// <summary>Gives a button the accent fill, or takes it away again.</summary>
    internal static void Brighten(Button b, bool on = true)
    {
        // Switching off removes the overrides named in BrightBoxes and BrightInks plus the font,
        // so the button falls back to the theme; any name the on branch sets but those arrays lack
        // would stay.
        if (!on)
        {
            foreach (var box in BrightBoxes) b.RemoveThemeStyleboxOverride(box);
            b.RemoveThemeFontOverride("font");
            foreach (var ink in BrightInks) b.RemoveThemeColorOverride(ink);
            return;
        }
        var fill = CareerTheme.AccentFill;
        // All three states share the accent fill, with hover darkened by 7% and pressed by 12%, so
        // pressing reads deeper than hovering.
        b.AddThemeStyleboxOverride("normal", CareerTheme.Box(fill, null, 22, 8, true));
        b.AddThemeStyleboxOverride("hover", CareerTheme.Box(fill.Darkened(0.07f), null, 22, 8, true));
        b.AddThemeStyleboxOverride("pressed", CareerTheme.Box(fill.Darkened(0.12f), null, 22, 8, true));
        b.AddThemeFontOverride("font", CareerTheme.Display);
        foreach (var ink in BrightInks) b.AddThemeColorOverride(ink, CareerTheme.OnAccent);
    }

    private static Button FilterChip(string text, Color color)
    {
        var chip = new Button { Text = text, ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(100, TapH) };
        // Light skins use the inset fill for the unpressed chip and other skins the mid frame
        // fill; the chip's colour shows only as the hover style's second Box argument and as the
        // pressed fill.
        var box = CareerTheme.Skin.Light ? CareerTheme.Inset : CareerTheme.FrameMid;
        chip.AddThemeStyleboxOverride("normal", CareerTheme.Box(box, null, 12, 2, true));
        chip.AddThemeStyleboxOverride("hover", CareerTheme.Box(box, color, 12, 2, true));
        chip.AddThemeStyleboxOverride("pressed", CareerTheme.Box(color, null, 12, 2, true));
        chip.AddThemeStyleboxOverride("hover_pressed", CareerTheme.Box(color, null, 12, 2, true));
        chip.AddThemeFontOverride("font", CareerTheme.Label);
        chip.AddThemeFontSizeOverride("font_size", CareerTheme.Size(17));
        // Step the ink until it reads against the unpressed fill.
        var ink = color;
        // At most 8 steps of 15%: a light skin darkens the ink while its luminance is above 0.38,
        // other skins lighten it while it is below DeskPoints. Example: on a light skin, luminance
        // 0.5 becomes 0.425 and then about 0.361, so the loop stops after two steps.
        for (int step = 0; step < 8
            && (CareerTheme.Skin.Light ? ink.Luminance > 0.38f : ink.Luminance < DeskPoints); step++)
            ink = CareerTheme.Skin.Light ? ink.Darkened(0.15f) : ink.Lightened(0.15f);
        chip.AddThemeColorOverride("font_color", ink);
        chip.AddThemeColorOverride("font_hover_color", ink);
        // Pressed text sits on the chip colour itself, so its ink comes from TextOn(color) rather
        // than from the stepped ink.
        chip.AddThemeColorOverride("font_pressed_color", CareerTheme.TextOn(color));
        chip.AddThemeColorOverride("font_hover_pressed_color", CareerTheme.TextOn(color));
        return chip;
    }

    private static Button TapButton(string text, string tooltip, int fontSize = 17, bool main = false)
    {
        var button = MakeButton(text, main, fontSize);
        // The button is at least TapH square, and ShrinkCenter keeps it from stretching to the
        // height of its row.
        button.CustomMinimumSize = new Vector2(TapH, TapH);
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.TooltipText = tooltip;
        return button;
    }

    /// <summary>A deck tab: its caption over a count the caller fills in.</summary>
    private static Button DeckTab(string caption, out Label number, string tooltip)
    {
        // The width is the caption measured in the Label font at Size(15), plus 20 px, but never
        // below OnPhone(132, 96). Example: a 150 px caption gives 170 whenever the floor is lower.
        float textWidth = CareerTheme.Label.GetStringSize(caption, HorizontalAlignment.Left, -1,
            CareerTheme.Size(15)).X;
        var tab = new Button { FocusMode = Control.FocusModeEnum.None, TooltipText = tooltip,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(
                Math.Max((float)CareerTheme.OnPhone(132, 96), Mathf.Ceil(textWidth) + 20), TapH) };
        var stack = VBox(-4);
        // The stack ignores the mouse so clicks reach the tab button beneath it; it fills the
        // button and centres both labels vertically.
        stack.MouseFilter = Control.MouseFilterEnum.Ignore;
        stack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        stack.Alignment = BoxContainer.AlignmentMode.Center;
        tab.AddChild(stack);
        var title = Caption(caption, 15);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(title);
        // The count starts empty; the caller receives this label through number and writes the
        // figure later.
        number = CareerTheme.Text("", CareerTheme.Data, 24);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(number);
        return tab;
    }

    private static void LightTab(Button tab, bool on)
    {
        var fill = on ? CareerTheme.WindowFill : CareerTheme.Inset;
        // A lit tab gets the window fill and only a 4 px accent line along its bottom. An unlit
        // tab gets the inset fill with no border colour. Hover on either shows an accent border
        // over the fill darkened by 4%.
        var box = CareerTheme.Box(fill, on ? CareerTheme.Accent : (Color?)null, 10, 2, false, 8);
        if (on)
        {
            box.SetBorderWidthAll(0);
            box.BorderWidthBottom = 4;
            box.BorderColor = CareerTheme.Accent;
        }
        tab.AddThemeStyleboxOverride("normal", box);
        tab.AddThemeStyleboxOverride("hover",
            CareerTheme.Box(fill.Darkened(0.04f), CareerTheme.Accent, 10, 2, false, 8));
        tab.AddThemeStyleboxOverride("pressed", box);
        // Searches every descendant label, including ones the tab does not own, so nested caption
        // and count labels are both restyled.
        foreach (var label in tab.FindChildren("*", "Label", true, false).OfType<Label>())
        {
            // The label's own ink is kept once so a lit tab can restore it.
            if (!label.HasMeta("ink")) label.SetMeta("ink", label.GetThemeColor("font_color"));
            // Modulate is reset to white so only the font colour decides the look: an unlit tab
            // turns every label Muted, and a lit tab restores the stored ink.
            label.Modulate = Colors.White;
            label.AddThemeColorOverride("font_color",
                on ? label.GetMeta("ink").AsColor() : CareerTheme.Muted);
        }
    }

    private void ShowTab(bool goals = false, bool natures = false, bool looks = false,
        bool abilities = false, bool trainer = false)
    {
        // Returns early when nothing would change, which avoids a needless RefreshDeck. With every
        // argument left at false, the call closes all tabs.
        if (_goalsTab == goals && _naturesTab == natures && _looksTab == looks
            && _abilitiesTab == abilities && _trainerTab == trainer) return;
        _trainerTab = trainer;
        _goalsTab = goals;
        // Natures, looks and abilities open only while a collection is loaded, so ShowTab(natures:
        // true) without one leaves every flag false.
        _naturesTab = natures && _collection != null;
        _looksTab = looks && _collection != null;
        _abilitiesTab = abilities && _collection != null;
        RefreshDeck();
    }

    // ---- Abilities tab ------------------------------------------------------

    private void RefreshAbilities()
    {
        // Both containers are emptied first so repeated refreshes never stack old content. Without
        // a racer entry the count is blanked and nothing else is built.
        CareerSetupScreen.Clear(_abilitiesTitles);
        CareerSetupScreen.Clear(_abilitiesBody);
        var s = Sp(_racer);
        CollectionEntry cm = _collection != null ? RacerEntry : null;
        if (cm is null) { _abilitiesCount.Text = ""; return; }
        var choices = CareerSetupAbilities.Choices(s, cm);
        _abilitiesCount.Text = choices.Count.ToString(CultureInfo.InvariantCulture);
        // The count above is kept current even while the tab is closed; titles and body are built
        // only while the tab is open.
        if (!_abilitiesTab) return;
        _abilitiesTitles.AddChild(CareerSetupAbilities.Title(s));
        _abilitiesTitles.AddChild(CareerSetupScreen.HeadSub(CareerSetupAbilities.Sub(choices.Count)));
        _abilitiesBody.AddChild(CareerSetupAbilities.For(
            _content, _pack, s, cm, RacerAbilityShown, key => PickAbility(key)));
    }

    /// <summary>Picks the racer's ability. Picking the species' own ability
    /// again clears the choice.</summary>
    private void PickAbility(string key, bool remember = true)
    {
        var s = Sp(_racer);
        // Keys outside AbilityChoices for this species and entry are ignored. The own ability is
        // OwnAbility, or CareerField.Ability(s) when that is null; picking it stores null instead
        // of the key.
        if (_collection is null || RacerEntry is not { } cm
            || !CareerSetup.AbilityChoices(s, cm).Contains(key)) return;
        var own = CareerSetup.OwnAbility(s, cm) ?? CareerField.Ability(s);
        _racerAbility = key == own ? null : key;
        // Passing remember as false applies the pick without calling Changed.
        if (remember) Changed();
    }

    // ---- Natures tab --------------------------------------------------------

    /// <summary>Who and which nature the tab shows – the racer first, then the
    /// deck in order.</summary>
    private List<NatureSubject> NatureSubjects()
    {
        var list = new List<NatureSubject>();
        // The list is empty without a collection or racer entry. The racer sits at index 0 and
        // deck pick i at index i + 1, the same indexing PickNature uses for at.
        if (_collection is null || RacerEntry is not { } cm) return list;
        list.Add(new NatureSubject(Sp(_racer), cm, RacerNature ?? cm.Nature, Racer: true));
        foreach (var pick in _deck)
        {
            var pm = _collection.Best(pick.Species);
            // A deck species with no Best entry gets a freshly built placeholder entry and a null
            // nature.
            list.Add(pm is not null
                ? new NatureSubject(Sp(pick.Species), pm, pick.Nature ?? pm.Nature, false)
                : new NatureSubject(Sp(pick.Species),
                    new CollectionEntry(0, pick.Species, 1, false, EntryOrigin.Given), null, false));
        }
        return list;
    }

    private void PickNature(int at, string key, bool remember = true)
    {
        // Keys that _content.Individual.Nature does not know are ignored for every slot.
        if (_collection is null || _content.Individual.Nature(key) == null) return;
        if (at == 0)
        {
            // Only a nature this catch can race with may lead the team;
            // picking its own original again clears the choice.
            var rm = RacerEntry;
            if (rm is null || !rm.CanRaceWith(key)) return;
            _racerNature = key == rm.Nature ? null : key;
        }
        else
        {
            // Indexes past the deck are ignored: with two deck cards, at = 3 gives 2 >= 2 and
            // returns.
            if (at - 1 >= _deck.Count) return;
            var card = CareerSetup.Card(_collection, _deck[at - 1].Species, key);
            // The deck slot is replaced only when Card returns a card carrying exactly the
            // requested nature; otherwise the deck is left unchanged.
            if (card is null || card.Nature != key) return;
            _deck[at - 1] = card;
        }
        if (remember) Changed();
    }

    // ---- Looks tab ----------------------------------------------------------

    private void RefreshLooks(Species s)
    {
        CareerSetupScreen.Clear(_looksBody);
        if (_collection is null) return;
        var all = SkinWardrobe.Looks(_pack, s);
        // owned drives the tiles and the tab count, while left leaves out Shared looks and drives
        // the have and all figures of the subtitle.
        var owned = all.Where(l => l.Owned).ToArray();
        var left = all.Where(l => l.Kind != LookKind.Shared).ToArray();
        _looksCount.Text = owned.Length.ToString(CultureInfo.InvariantCulture);
        if (!_looksTab) return;
        _looksTitle.Text = GameText.Format("looks.setup.title",
            new KeywordArgs().Set("racer", CareerSetupText.Name(s), Tone.Plain)).ToUpperInvariant();
        CareerTheme.Fit(_looksTitle, 640f, 24, 18);
        _looksSub.Text = GameText.Format("looks.setup.sub",
            new KeywordArgs().Set("have", left.Count(l => l.Owned).ToString(CultureInfo.InvariantCulture), Tone.Plain)
                .Set("all", left.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain));

        var content = HBox(28);
        content.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _looksBody.AddChild(content);

        var row = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        row.AddThemeConstantOverride("h_separation", 10);
        row.AddThemeConstantOverride("v_separation", 10);
        content.AddChild(row);
        var worn = WornLook(s);
        var shiny = Shiny(s.Key);
        foreach (var look in owned)
        {
            // A tile is marked On when its look is the one currently worn.
            var tile = new NatureRow { On = look.Key == worn.Key, Tile = true };
            var (sprite, revealed) = RacerLooks.Shows(look, shiny);
            tile.TooltipText = LookName(look);
            var cell = VBox(2);
            tile.AddChild(cell);
            var frame = PortraitFrame(s, 1, CareerTheme.TypeColor(s.Types[0]), revealed, 76, sprite);
            frame.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            cell.AddChild(frame);
            var name = CareerTheme.Text(LookShort(look).ToUpperInvariant(), CareerTheme.Label, 13,
                look.Key == worn.Key ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            float w = name.GetThemeFont("font").GetStringSize(name.Text,
                HorizontalAlignment.Left, -1, name.GetThemeFontSize("font_size")).X + 2;
            // The name gets its measured width plus 2 px, clamped between 80 and 140: a 60 px name
            // reserves 80, and a 170 px name gets 140 and is trimmed with an ellipsis.
            name.CustomMinimumSize = new Vector2(Math.Clamp(w, 80f, 140f), 0);
            name.ClipText = true;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            cell.AddChild(name);
            tile.Picked += () =>
            {
                // Picking the look already worn does nothing. Any other pick wears the look and
                // runs RefreshDeck, which redraws the tiles with the new On state.
                if (look.Key == WornLook(s).Key) return;
                SkinWardrobe.Wear(s.Key, look.Key);
                RefreshDeck();
            };
            row.AddChild(tile);
        }
        var wins = RacerLooks.CountsToward(all, s.Id, shiny, SkinArt.Book.Events,
            DateOnly.FromDateTime(DateTime.UtcNow), 2);
        var list = VBox(8);
        list.CustomMinimumSize = new Vector2(440, 0);
        list.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        content.AddChild(list);
        list.AddChild(CareerTheme.Text(GameText.Get("looks.setup.counts").ToUpperInvariant(),
            CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        if (wins.Count == 0)
            list.AddChild(CareerTheme.Text(GameText.Get("looks.setup.none"),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        foreach (var win in wins)
            list.AddChild(GoalBar(win.Progress, LookName(win), null));
    }

    /// <summary>One wardrobe goal: its caption and count above a progress bar.</summary>
    internal static Control GoalBar(SkinProgress p, string name, string amount = null)
    {
        var col = VBox(3);
        // Pass lets the column receive the mouse for its tooltip while still handing events on to
        // its parents.
        col.MouseFilter = Control.MouseFilterEnum.Pass;
        col.TooltipText = GameText.Unlock(p.Skin) ?? "";
        var counting = HBox(10);
        col.AddChild(counting);
        var caption = CareerTheme.Text(GameText.Format("skins.next.who",
            new KeywordArgs().Set("racer", name, Tone.Plain)
                .Set("goal", GameText.Unlock(p.Skin) ?? "", Tone.Plain)),
            CareerTheme.LabelSemi, 15);
        caption.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        counting.AddChild(caption);
        // The default amount clamps have to need, so Have 7 with Need 5 reads "5 / 5". The bar
        // uses the same clamp so it never overfills.
        counting.AddChild(CareerTheme.Text(amount ?? $"{Math.Min(p.Have, p.Need)} / {p.Need}",
            CareerTheme.Data, 18));
        var bar = new CareerBar { CustomMinimumSize = new Vector2(0, 10) };
        bar.Set(Math.Min(p.Have, p.Need), p.Need, CareerTheme.Accent);
        col.AddChild(bar);
        return col;
    }

    /// <summary>
    /// Normal and Shiny looks get fixed texts; every other kind is named from its skin and the
    /// variant of its progress, if any.
    /// </summary>
    internal static string LookName(RacerLook look) => look.Kind switch
    {
        LookKind.Normal => GameText.Get("looks.normal"),
        LookKind.Shiny => GameText.Get("looks.shiny"),
        _ => GameText.Name(look.Skin, look.Progress?.Variant),
    };

    /// <summary>
    /// Special looks show one star per tier, so tier 3 gives "★★★" and tier 0 an empty string.
    /// Other kinds fall back to the full LookName.
    /// </summary>
    private static string LookShort(RacerLook look) => look.Kind switch
    {
        LookKind.RareShiny => GameText.Get("looks.rare-short"),
        LookKind.Special => new string('★', look.Tier),
        _ => LookName(look),
    };

    /// <summary>A card's content inside a margin.
    /// <paramref name="right"/> is looser where a right-aligned button waits.</summary>
    private static HBoxContainer CardRow(CareerCard card, int left = 10, int right = 16)
    {
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Only the left and right margins vary; top and bottom stay at 4 px.
        foreach (var (edge, px) in new[] { ("left", left), ("right", right), ("top", 4), ("bottom", 4) })
            margin.AddThemeConstantOverride("margin_" + edge, px);
        card.AddChild(margin);
        var row = HBox(10);
        margin.AddChild(row);
        return row;
    }

    // ---- Build / refresh ----------------------------------------------------

    /// <summary>Everything is built in code; the reused screen's children are
    /// discarded first, so a re-activation never doubles the layout.</summary>
    private void BuildUi()
    {
        // QueueFree deletes the old children only at the end of the frame, so the cached lists and
        // references are cleared at once to keep them from pointing at controls that are about to
        // be freed.
        foreach (var child in GetChildren(false)) child.QueueFree();
        _cards.Clear(); _bondLabels.Clear(); _slotControls.Clear();
        _lockedSlot = null;
        _statChips.Clear(); _typeChips.Clear();
        _rankRow = null; _natureRow = null; _difficultyTiles.Clear();
        CareerTheme.UseWindow(this);
        if (!CareerTheme.Phone)
            CareerTheme.Restore((false, 18, 0));
        Theme = CareerTheme.Build();
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());
        // The phone tab, body and popup references are reset so that BuildPhone fills them from
        // scratch.
        _phoneTabs.Clear();
        _phoneBodies.Clear();
        _phoneFoot = null;
        _phoneCoaches = null;
        _difficultyPop = null;
        BuildPhone();
    }

    /// <summary>The scenario line shown under the heading.</summary>
    private string ScenarioWords() => GameText.Format("setup.screen.top.scenario-tip",
        new KeywordArgs().Set("name", CareerShown.ShownName(_content.Scenario), Tone.Plain)
            .Set("turns", _content.Rules.Turns.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("years", _content.Rules.Years.Length.ToString(CultureInfo.InvariantCulture), Tone.Plain)
            .Set("slots", _slots.ToString(CultureInfo.InvariantCulture), Tone.Plain));

    // ---- Hall of fame -------------------------------------------------------

    private void OpenHall()
    {
        // At most one hall screen is open at a time. The Closed handler clears _hall so the hall
        // can be opened again.
        if (_collection is null || _hall is not null) return;
        _hall = CareerHallScreen.Open(this, _pack, _content, _collection);
        _hall.Closed += () => _hall = null;
    }
}
