using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Skins;
using TorsaTec.Online;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The setup screen's coaches - the slots, their picker and the loan panel - and the small
/// helpers the rest of the screen shares.
/// </summary>
public partial class CareerSetupScreen
{
    // -- the settings ---------------------------------------------------------

    /// <summary>Keep the chosen coaches valid as the racer and collection change: a friend's slot is left clear, and a coach no longer owned or allowed is dropped.</summary>
    void ValidateCoaches()
    {
        // With coaches off, the whole row and the loan are cleared, so nothing left over can reach
        // the race if they are turned back on.
        if (!CoachesOn) { System.Array.Clear(_coaches); _friendCoach = null; return; }
        // A friend's coach holds its slot; the rest are checked the way the start does.
        if (_friendCoach is not null) _coaches[_friendCoach.Slot] = null;
        for (var i = 0; i < _coaches.Length; i++)
        {
            var made = _coaches[i];
            if (made is not null)
            {
                // The rest must still be owned, and sit legally beside the racer and each other.
                var now = _collection.Hall.FirstOrDefault(made.Key.Is);
                if (now is null
                    || CoachPicks.WhyNot(_content, now, CoachRacerEntry, _coaches, i, _pack) is not null)
                    _coaches[i] = null;
            }
            // Keep the row's copy current with the hall's entry.
            if (_coaches[i] is not null)
                _coaches[i] = _collection.Hall.First(_coaches[i].Key.Is);
        }
    }

    /// <summary>The coaches to sit for the race, blank slots left out.</summary>
    IReadOnlyList<CoachCard> CoachCards()
    {
        if (!CoachesOn) return System.Array.Empty<CoachCard>();
        return _coaches.Select((h, i) =>
        {
            // The friend's card fills its own slot even though _coaches holds null there, so it is
            // kept here while the empty slots are dropped by OfType.
            if (_friendCoach is not null && _friendCoach.Slot == i) return _friendCoach.Card;
            return h is null ? null : CoachPicks.Card(_content, h, _pack, true);
        }).OfType<CoachCard>().ToArray();
    }

    // -- the picker -----------------------------------------------------------

    /// <summary>Show coach <paramref name="slot"/>'s picker, one at a time.</summary>
    void OpenCoachPicker(int slot)
    {
        // Only one picker opens at a time; Closed clears the field, which lets the next one open.
        if (!CoachesOn || _coachPicker is not null) return;
        // The picker gets a copy of the row, so anything it changes stays out of the screen's own
        // state until Chosen or Auto runs.
        var picker = new CareerCoachPicker
        {
            Pack = _pack,
            Content = _content,
            Collection = _collection,
            Racer = _racer,
            RacerEntry = CoachRacerEntry,
            Slot = slot,
            Picked = (HallEntry[])_coaches.Clone(),
            Borrowed = _friendCoach is null ? null : (_friendCoach.Slot, _friendCoach.Card),
        };
        picker.Chosen += (h, lessons) => SetCoach(slot, h, lessons);
        picker.Auto += picked =>
        {
            // Rebuild the row from the coaches the picker chose, the rest reset.
            System.Array.Clear(_coaches);
            // The friend's slot is skipped, so the picker's list fills the other slots in order;
            // with four slots and the loan in slot 1, picks go to 0, 2 and 3.
            var free = Enumerable.Range(0, _coaches.Length).Where(i => _friendCoach?.Slot != i).ToArray();
            // Extra picks beyond the free slots are dropped, and if the list is short the
            // remaining slots stay empty.
            for (var i = 0; i < System.Math.Min(picked.Count, free.Length); i++)
                _coaches[free[i]] = picked[i];
            Changed();
        };
        picker.BorrowAsked += () => OpenCoachBorrow(slot);
        picker.Closed += () => _coachPicker = null;
        AddChild(picker);
        _coachPicker = picker;
    }

    /// <summary>Sit <paramref name="h"/> in coach <paramref name="slot"/>, the lessons the picker worked out riding along; null empties it. A coach still untaught gets those lessons taught now, and the collection is saved.</summary>
    void SetCoach(int slot, HallEntry h, CoachLessons lessons)
    {
        // Lessons are taught just once, to a coach that has none yet; without a collection the
        // coach is sat as it is, still untaught.
        if (h is not null && h.Teaches is null && _collection is not null)
        {
            // The picker's lessons are used when it sends them; otherwise they are worked out
            // again here.
            var taught = lessons ?? CoachPicks.Lessons(_content, h, _pack);
            var after = HallOfFame.Teach(_collection, _content, _pack, h.Key, taught.Stat, taught.Aptitude, taught.Favourite);
            // The file is written only when teaching returns an entry, and the slot then takes
            // that taught entry in place of the old copy.
            if (after is not null) { CareerFiles.WriteCollection(_collection); h = after; }
        }
        _coaches[slot] = h;
        // Once an own coach takes the friend's slot, the loan must go, or CoachCards would keep
        // drawing the friend's card over this coach.
        if (_friendCoach?.Slot == slot) _friendCoach = null; // Putting one's own coach in the slot settles the loan
        Changed();
    }

    // -- the borrow -----------------------------------------------------------

    /// <summary>Show the borrow panel for coach <paramref name="slot"/>, one at a time: a friend's coach taken into the slot, or sent back.</summary>
    void OpenCoachBorrow(int slot)
    {
        // Only one borrow panel opens at a time; its Closed handler clears the field again.
        if (!CoachesOn || _coachBorrow != null) return;
        _coachBorrow = new CareerCoachBorrowPanel { Pack = _pack, Content = _content, Slot = slot, Friend = _friendCoach?.Card, Demo = _coachDemo };
        _coachBorrow.Borrowed += card =>
        {
            _friendCoach = new CoachBorrowed(slot, card);
            _coaches[slot] = null;        // A friend's coach is sat in the slot, not a recruit
            // Borrowing into a slot clears the owned coach there, so a slot never holds both a
            // friend's card and an own coach.
            _note = null;
            Changed();
        };
        _coachBorrow.SentBack += () => { _friendCoach = null; _note = null; Changed(); };
        _coachBorrow.Closed += () => _coachBorrow = null;
        AddChild(_coachBorrow);
    }

    /// <summary>The coaches block: a caption carrying the rules as its tip, and one slot per coach.</summary>
    Control CoachesBlock()
    {
        var col = VBox(4);
        _coachesBlock = col;
        col.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var head = Caption(GameText.Get("setup.screen.coaches.caption"), 14);
        head.MouseFilter = Control.MouseFilterEnum.Pass;
        head.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.coaches.tip",
            FirstStepCount, new KeywordArgs().Set("step", FirstStep(), Tone.Plain).Set("cap", _content.Coaches.StartRules.Cap.ToString(), Tone.Plain)), 62);
        CareerRankLook.TapShows(head);
        col.AddChild(head);
        for (var i = 0; i < _coaches.Length; i++) col.AddChild(CoachSlot(i));
        return col;
    }

    /// <summary>The coach row's first step count, as the prose words it.</summary>
    string FirstStep() => FirstStepCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The first step count, one for a pack that does not say.</summary>
    int FirstStepCount => _content.Coaches.StartRules.Steps is { Length: > 0 } st
        ? st[0]
        : 1;

    /// <summary>The fill behind the "a friend's coach" tag: the coaches' pink, darker on the dark skin.</summary>
    static Color FriendTagFill => CareerTheme.Skin.Light
        ? CareerCoachLook.Pink
        : CareerCoachLook.Pink.Darkened(0.45f);

    /// <summary>One coach slot: a friend's coach on loan, an own coach with its lessons, or an empty slot waiting for one.</summary>
    Control CoachSlot(int slot)
    {
        var h = _coaches[slot];
        // At 1450 pixels or wider the row is drawn wide: 200-pixel cards, bigger faces, stars on
        // the chips and numbered empty slots.
        var wideRow = GetViewport().GetVisibleRect().Size.X >= 1450f;
        var card = new CareerCard { CustomMinimumSize = new Vector2(wideRow ? 200 : 0, TapH) };
        var box = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        foreach (var (side, v) in new[] { ("left", 6), ("right", 8), ("top", 3), ("bottom", 3) })
            box.AddThemeConstantOverride("margin_" + side, v);
        card.AddChild(box);
        var row = HBox(6);
        box.AddChild(row);
        // A friend's coach in the slot reads like one - portrait, the sent-out tag, what it teaches.
        if (_friendCoach is { } fr && fr.Slot == slot && fr.Card.Loan is { } loan)
        {
            var card1 = fr.Card;
            var s = _pack.FindSpecies(card1.Species);
            var face = wideRow ? 54 : 44;
            // The face, with its chip hung at the bottom centre.
            var face1 = new Control { CustomMinimumSize = new Vector2(face + 6, face + 6), MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            face1.AddChild(new CareerWildFace { Portrait = s is null ? null : CareerArt.Portrait(s, card1.Shiny), Frame = s is null ? CareerTheme.Muted : CareerTheme.TypeColor(s.Types[0]), Shiny = card1.Shiny, Face = face });
            var chip = CareerTheme.Chip(GameText.Get("setup.screen.coaches.friend"), FriendTagFill, 11, Colors.White, 4);
            chip.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
            chip.GrowHorizontal = Control.GrowDirection.Both;
            chip.GrowVertical = Control.GrowDirection.Begin;
            // The chip is anchored bottom-centre and grows upwards, so an offset of 4 lets it
            // overhang the face by 4 pixels.
            chip.OffsetTop = chip.OffsetBottom = 4f;
            face1.AddChild(chip);
            row.AddChild(face1);
            var words = CoachWords(row, s, card1.Species);
            words.AddChild(CareerCoachLook.StatChip(card1.Teaches.Stat, wideRow ? card1.Teaches.StatStars : 0, 12));
            if (card1.Teaches.Aptitude is { } fa)
                words.AddChild(CareerCoachLook.AptChip(fa, wideRow ? card1.Teaches.AptitudeStars : 0, 12));
            card.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.coaches.slot-friend", new KeywordArgs()
                .Set("owner", loan.Owner, Tone.Plain)
                .Set("tip", CareerCoachLook.Tip(_pack, card1), Tone.Plain)), 62);
        }
        else if (h is not null && CoachPicks.Lessons(_content, h, _pack) is { } lessons)
        {
            var species = _pack.FindSpecies(h.Species);
            row.AddChild(new CareerWildFace { Portrait = species is null ? null : CareerArt.Portrait(species, h.Shiny), Frame = species is null ? CareerTheme.Muted : CareerTheme.TypeColor(species.Types[0]), Shiny = h.Shiny, Face = wideRow ? 54 : 44, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
            var words = CoachWords(row, species, h.Species);
            words.AddChild(CareerCoachLook.StatChip(lessons.Stat, wideRow ? lessons.StatStars : 0, 12));
            if (lessons.Aptitude is { } fa)
                words.AddChild(CareerCoachLook.AptChip(fa, wideRow ? lessons.AptitudeStars : 0, 12));
            card.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.coaches.slot-change", new KeywordArgs()
                .Set("tip", CareerCoachLook.Tip(_pack, CoachPicks.Card(_content, h, _pack, true)), Tone.Plain)), 62);
        }
        else
        {
            var idle = CareerTheme.Text(wideRow ? GameText.Format("setup.screen.coaches.add-numbered", new KeywordArgs().Set("n", (slot + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)) : GameText.Get("setup.screen.coaches.add"), CareerTheme.Label, 15, CareerTheme.Muted);
            idle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            idle.HorizontalAlignment = HorizontalAlignment.Center;
            idle.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(idle);
            card.TooltipText = GameText.Get("setup.screen.coaches.slot-empty");
        }
        card.Chosen += () => OpenCoachPicker(slot);
        card.Hovered += hot => card.Hot = hot;
        // Every slot card is added to _coachSlots; making the same slot again adds another entry.
        _coachSlots.Add(card);
        return card;
    }

    /// <summary>The coach card's words: the name on one line and a row for the chips under it, which is returned.</summary>
    static HBoxContainer CoachWords(Container row, Species species, string key)
    {
        var col = VBox(1);
        col.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        col.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(col);
        var name = CareerTheme.Text((species is null ? key : CareerSetupText.Name(species, CareerTheme.Display)).ToUpperInvariant(), CareerTheme.Display, 18);
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        col.AddChild(name);
        var chips = HBox(6);
        col.AddChild(chips);
        return chips;
    }

    // -- the card every list and roster draws ---------------------------------

    /// <summary>The companion's look the cards draw with: the skin and shiny look it wears, rare where its best record is a rare shiny.</summary>
    CompanionCardInfo Dressed(CompanionCardInfo info)
    {
        // The rare look is asked for only on a shiny card whose best record is a rare shiny; with
        // no collection it is false.
        var (skin, look) = SkinWardrobe.WearFor(_pack, info.Species, info.Shiny, info.Shiny && _collection?.Best(info.Species.Key)?.RareShiny == true);
        return info with { Skin = skin, ShinyLook = look };
    }

    /// <summary>The look this species is worn in here, out of the looks that fit it and the last pick.</summary>
    RacerLook WornLook(Species s) => RacerLooks.Worn(
        SkinWardrobe.Looks(_pack, s), SkinWardrobe.Pick(s.Key), s.Id, Shiny(s.Key), EntryFor(s.Key)?.RareShiny ?? false);

    /// <summary>Its skin and shininess; without a collection, no skin.</summary>
    (string Skin, bool Shiny) Dressed(Species s) => _collection is null
        ? (null, Shiny(s.Key))
        : RacerLooks.Shows(WornLook(s), Shiny(s.Key));

    /// <summary>Whether this species shows shiny: the racer's own record, else the best catch.</summary>
    bool Shiny(string key) => (key == _racer ? RacerEntry?.Shiny : null)
        ?? _collection?.Best(key)?.Shiny ?? false;

    /// <summary>The racer's own record: the entry the run takes its level and gear from, shown by every card of it.</summary>
    CollectionEntry RacerEntry => _collection is null ? null : CareerSetup.RacerEntry(_collection, _racer, _racerEntry);

    /// <summary>The record behind a key: the racer's, or the best record of the species.</summary>
    CollectionEntry EntryFor(string key) => key == _racer ? RacerEntry : _collection?.Best(key);

    /// <summary>A caught record's traits; plain ones without a record.</summary>
    Traits TraitsOf(CollectionEntry e) => e is null ? Traits.Plain : Traits.Of(e, _pack.Species.FirstOrDefault(s => s.Key == e.Species));

    /// <summary>The companion's own traits, the racer's picked nature and ability laid over them.</summary>
    Traits TraitsFor(string key)
    {
        var e = EntryFor(key);
        if (e is null) return Traits.Plain;
        var t = TraitsOf(e);
        // Only the racer gets the picked nature and ability laid over; any other species keeps the
        // traits of its record.
        if (key != _racer) return t;
        if (RacerNature is { } n) t = t with { Nature = n };
        // Hidden is taken from the species' own ability list; an ability missing from that list
        // counts as not hidden.
        if (RacerAbility is { } a) t = t with { Ability = a, Hidden = Sp(key).Abilities.FirstOrDefault(x => x.Key == a)?.Hidden ?? false };
        return t;
    }

    /// <summary>The nature picked for the racer, where its record may race with it and the pack knows it; else null.</summary>
    string RacerNature => _racerNature is not null && RacerEntry is { } e && e.CanRaceWith(_racerNature)
        && _content.Individual.Nature(_racerNature) is not null ? _racerNature : null;

    /// <summary>The ability picked for the racer, where it can race with it and it differs from the record's own; else null.</summary>
    string RacerAbility => _racerAbility is not null && RacerEntry is { } e
        && CareerSetup.RacedAbility(Sp(_racer), e, _racerAbility) is { } a
        && a == _racerAbility && a != CareerSetup.OwnAbility(Sp(_racer), e) ? a : null;

    /// <summary>The ability the racer shows: the picking, the catch's own, the species' default.</summary>
    string RacerAbilityShown => RacerAbility ?? CareerSetup.OwnAbility(Sp(_racer), RacerEntry) ?? CareerField.Ability(Sp(_racer));

    /// <summary>One partner's card: the collection's, else a plain one at that bond.</summary>
    PartnerCard CardFor(string key, int bond) => _collection is null
        ? new PartnerCard(key, bond)
        : CareerSetup.Card(_collection, key, null) ?? new PartnerCard(key, bond);

    // -- small helpers shared across the screen -------------------------------

    /// <summary>Every species that is not legendary, not the racer, and not of a line already in the deck.</summary>
    IEnumerable<Species> FreeSpecies()
        => _roster.Where(s => !s.Legendary && s.Key != _racer && CareerSetup.SameLine(_content, _deck, s.Key) is null);

    /// <summary>A seed from the clock, so every run is a different draw by default.</summary>
    static ulong NewSeed() => (ulong)(Time.GetUnixTimeFromSystem() * 1000) % 1_000_000_000UL;

    /// <summary>The in-progress run in this slot's save file; null when there is none or it cannot be read.</summary>
    CareerSave ReadSaved()
    {
        var json = CareerFiles.ReadSave(_slot);
        if (json is null) return null;
        // Any read failure, bad JSON included, counts the same as no save at all.
        try { return JsonSerializer.Deserialize<CareerSave>(json, CareerRun.SaveOptions); }
        catch (Exception) { return null; }
    }

    /// <summary>The species behind a key.</summary>
    Species Sp(string key) => _pack.GetSpecies(key);

    /// <summary>The racer's starting stats, caps and growth as a run begun with its stars and nature would have them; kept per species and traits.</summary>
    (int[] Stats, int[] Caps, int[] Growth) RacerNumbers(Species s)
    {
        // The cache key holds the traits as well, so a change of nature or stars leads to a fresh
        // run and not a stale result.
        var t = TraitsFor(s.Key);
        if (_racerNumbers.TryGetValue((s.Key, t), out var cached)) return cached;
        var run = CareerRun.Begin(_content, _pack, new CareerStart(s.Key, 0)
        {
            Stars = Math.Clamp(t.Stars, 1, _content.Individual.MaxStars),
            Nature = _content.Individual.Nature(t.Nature) is not null ? t.Nature : null,
        });
        return _racerNumbers[(s.Key, t)] = (run.State.Stats.ToArray(), run.Caps.ToArray(), run.Growth.ToArray());
    }

    /// <summary>Which stat a species is shown by: the partner stat on the partner page, else its own strongest.</summary>
    Stat StatOf(Species s) => _mode == Mode.Partner
        ? CareerSetup.PartnerStat(_content, s)
        : CareerSetup.BestStat(s);

    // Small builders the rest of the screen and its panels share.
    internal static VBoxContainer VBox(int separation = 4)
    {
        var c = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        c.AddThemeConstantOverride("separation", separation);
        return c;
    }

    internal static HBoxContainer HBox(int separation)
    {
        var c = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        c.AddThemeConstantOverride("separation", separation);
        return c;
    }

    /// <summary>A flow row with its horizontal and vertical gaps set.</summary>
    internal static HFlowContainer Flow(int separation, int lines = 4)
    {
        var f = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        f.AddThemeConstantOverride("h_separation", separation);
        f.AddThemeConstantOverride("v_separation", lines);
        return f;
    }

    /// <summary>Take the caption labels out of an aptitude grid, leaving it four columns wide.</summary>
    internal static void DropAptitudeCaptions(GridContainer grid)
    {
        // The labels are listed before anything is removed, so the child list doesn't change in
        // the middle of the loop.
        foreach (var child in grid.GetChildren(false).OfType<Label>().ToList())
        { grid.RemoveChild(child); child.QueueFree(); }
        grid.Columns = 4;
    }

    /// <summary>Clear a container now but free later: detached children leave the layout this frame (so the next rebuild starts from a clean slate), yet none is freed while it's still drawn.</summary>
    internal static void Clear(Node n)
    {
        foreach (var child in n.GetChildren(false))
        {
            // A child is detached at once but freed only at frame end, so the rebuild sees an
            // empty container while a node still being drawn stays valid.
            n.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>A blank filler that eats the extra width of a spread-out container.</summary>
    internal static Control Spacer() => new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };

    /// <summary>A framed panel to build a block's content into.</summary>
    internal static PanelContainer Window(int padX = 14, int padY = 10)
    {
        var w = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        w.AddThemeStyleboxOverride("panel", CareerTheme.Window(padX, padY));
        return w;
    }

    /// <summary>Block subtitle/label text in the muted grey, on the shared <see cref="CareerTheme.Text"/>.</summary>
    internal static Label Caption(string text, int size = 15) => CareerTheme.Text(text, CareerTheme.Label, size, CareerTheme.Muted);

    /// <summary>A thin vertical divider bar in the frame colour, a little darker on the light skin.</summary>
    internal static Control Rule() => new ColorRect
    {
        Color = CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.05f) : CareerTheme.FrameMid,
        CustomMinimumSize = new Vector2(2, 0),
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>A button at a given font size that never takes keyboard focus; a main one is brightened.</summary>
    internal static Button MakeButton(string text, bool main = false, int fontSize = 17)
    {
        // With no focus the button never takes keyboard focus.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        b.AddThemeFontSizeOverride("font_size", CareerTheme.Size(fontSize));
        if (main) Brighten(b);
        return b;
    }
}
