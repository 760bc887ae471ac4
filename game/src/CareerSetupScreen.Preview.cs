using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game
{
    public partial class CareerSetupScreen : Control
    {
        // The preview of the highlighted pick: the partner's card or the racer's sheet,
        // why the rules refuse it if they do, and the button that chooses it.
        private void RefreshPreview()
        {
            Clear(_preview);
            if (_highlight == null)
            {
                _preview.AddChild(CareerTheme.Text(GameText.Get("setup.screen.pick.nobody"), CareerTheme.LabelSemi, 17, CareerTheme.Muted));
                return;
            }

            Species s = Sp(_highlight);
            // Worked out once, before anything is built, so the refusal label, the tooltip and the
            // disabled state all agree.
            string blocked = WhyNot(s);
            VBoxContainer column = _preview;

            ScrollContainer scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Pass };
            column.AddChild(scroll);
            VBoxContainer content = VBox(8);
            content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            scroll.AddChild(content);
            // From here the two previews and the refusal add to the scrolled content, because they
            // write to _preview. The finally block puts the outer column back even if a preview
            // throws. That way the next refresh clears the whole column, and the choose button
            // below lands under the scroll area, not inside it.
            _preview = content;
            try
            {
                if (_mode == Mode.Partner) PartnerPreview(s);
                else RacerPreview(s);

                if (blocked != null)
                {
                    Label refused = CareerTheme.Text(blocked, CareerTheme.LabelSemi, 15, CareerTheme.Readable(CareerTheme.Bad));
                    refused.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    refused.CustomMinimumSize = new Vector2(250, 0);
                    _preview.AddChild(refused);
                }
            }
            finally { _preview = column; }

            // The column is as wide as its content plus the scroll bar, never under 290.
            column.CustomMinimumSize = new Vector2(Mathf.Max(290.0f, scroll.GetVScrollBar().GetCombinedMinimumSize().X + content.GetCombinedMinimumSize().X), 0);

            // Choose at the bottom, its label and tip after the mode and the slot.
            KeywordArgs item = new KeywordArgs().Set("name", GameText.Name(s), Tone.Plain);
            string label;
            string tip;
            // A slot already holding a different species offers a swap. A slot past the deck's end
            // offers an add. A slot holding this same species offers a keep. Racer mode always
            // takes the last branch.
            if (_mode != Mode.Racer && _pickSlot < _deck.Count && _deck[_pickSlot].Species != s.Key)
            {
                label = GameText.Get("setup.screen.pick.swap-in");
                tip = GameText.Format("setup.screen.pick.swap-in-tip", item);
            }
            else if (_mode != Mode.Racer && _pickSlot >= _deck.Count)
            {
                label = GameText.Get("setup.screen.pick.add");
                tip = GameText.Format("setup.screen.pick.add-tip", item);
            }
            else if (_mode != Mode.Racer)
            {
                label = GameText.Get("setup.screen.pick.keep");
                tip = GameText.Format("setup.screen.pick.keep-tip", item);
            }
            else
            {
                label = GameText.Get("setup.screen.pick.choose-racer");
                tip = GameText.Format("setup.screen.pick.choose-racer-tip", item);
            }
            Button choose = (Button)MakeButton(label, true, 24);
            choose.CustomMinimumSize = new Vector2(250, TapH + 4);
            // A refused pick shows its reason in place of the usual tip.
            choose.TooltipText = blocked ?? tip;  // why a disabled pick is refused (mechanics 3)
            choose.Disabled = blocked != null;
            choose.Pressed += () => Choose(s);
            _preview.AddChild(choose);
        }

        // A partner as its roster card, with the facility it trains, its tags and the play
        // sheet with its bond.
        private void PartnerPreview(Species s)
        {
            // The bond the partner would join at — an open partner has no card yet.
            int existing = _collection != null ? CardFor(s.Key, 1).BondLevel
                : (_pickSlot < _deck.Count ? _deck[_pickSlot].BondLevel : _bondArg);
            CollectionEntry best = _collection?.Best(s.Key);
            // The shiny look applies only when the partner is not the racer's own species. best is
            // null without a collection.
            CompanionCardInfo info = Dressed(CompanionCardInfo.For(_content, s, existing, s.Key != _racer && Shiny(s.Key), best));
            HBoxContainer row = HBox(12);
            _preview.AddChild(row);
            // The card and its lines in a column, the play sheet beside them.
            VBoxContainer info_column = VBox(6);
            row.AddChild(info_column);
            CareerCompanionCard card = new CareerCompanionCard { Info = info, CompactWhenSmall = true,
                CustomMinimumSize = new Vector2(240, 340), SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            info_column.AddChild(card);
            Label trains = CareerTheme.Text(GameText.Format("setup.screen.pick.trains", new KeywordArgs().Set("facility", CareerShown.Shown(info.Facility), Tone.Plain)), CareerTheme.Label, 17, CareerTheme.Readable(CareerTheme.StatColors[(int)info.Facility.Stat]));
            trains.CustomMinimumSize = new Vector2(240, 0);
            trains.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            info_column.AddChild(trains);
            // The species' types and nature as tags, when the text floor is raised.
            if (CareerTheme.TextFloor > 0)
            {
                HFlowContainer tags = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(240, 0) };
                tags.AddThemeConstantOverride("h_separation", 6);
                tags.AddThemeConstantOverride("v_separation", 4);
                tags.AddChild(TypeRow(s));
                Control nature_tag = CareerTraitsLook.Nature(_content.Individual, info.Nature, 14);
                if (nature_tag != null) tags.AddChild(nature_tag);
                info_column.AddChild(tags);
            }
            _sheet = new CareerCardSheet { Card = info.Card, Pack = _pack, Content = _content,
                CustomMinimumSize = new Vector2(340, 0),
                BondText = best != null ? GameText.Format("setup.screen.pick.bond-of", new KeywordArgs().Set("bond", existing.ToString(CultureInfo.InvariantCulture), Tone.Plain).Set("top", info.TopBond.ToString(CultureInfo.InvariantCulture), Tone.Plain))
                    : GameText.Format("setup.screen.pick.bond", new KeywordArgs().Set("bond", existing.ToString(CultureInfo.InvariantCulture), Tone.Plain)) };
            row.AddChild(_sheet);
        }

        // The play sheet's row for the hovered slot (_hoverArg reads mode:slot), else the
        // fifth row or the last.
        private Control SheetRow()
        {
            // The sheet may already be freed by a rebuild, so a stale reference yields null rather
            // than a crash.
            if (_sheet == null || !GodotObject.IsInstanceValid(_sheet) || _sheet.Rows.Count == 0) return null;
            string[] bits = _hoverArg?.Split(':');
            // A hover argument like "deck:2" points at row 2. With no argument, or no colon, it
            // falls back to row 4, or to the last row when the sheet is shorter. The clamp also
            // keeps an out-of-range slot such as 9 on the last row.
            int slot = bits != null && bits.Length > 1 ? int.Parse(bits[1], CultureInfo.InvariantCulture) : Math.Min(4, _sheet.Rows.Count - 1);
            return _sheet.Rows[Math.Clamp(slot, 0, _sheet.Rows.Count - 1)];
        }

        // The racer's sheet: portrait, name and types, the entry's stars and nature, then the
        // five stats with their growths, the aptitudes, the signature and the facts line.
        private void RacerPreview(Species s)
        {
            HBoxContainer row = HBox(12);
            _preview.AddChild(row);
            (string Banner, bool Shiny) dress = Dressed(s);
            // The frame takes its color from the species' first type.
            row.AddChild(PortraitFrame(s, 2, CareerTheme.TypeColor(s.Types[0]), dress.Shiny, 0, dress.Banner));
            VBoxContainer stack = VBox(4);
            stack.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(stack);
            stack.AddChild(NameLabel(s, 28, 150));
            stack.AddChild(TypeRow(s));
            // The stars and nature line appears only when there is an owned entry for this racer.
            if (EntryFor(s.Key) != null)
            {
                Traits traits = TraitsFor(s.Key);
                HBoxContainer race_line = HBox(6);
                race_line.AddChild(CareerTraitsLook.Stars(traits.Stars, _content.Individual.MaxStars, 15));
                Control nature_chip = CareerTraitsLook.Nature(_content.Individual, traits.Nature, 13);
                if (nature_chip != null) race_line.AddChild(nature_chip);
                _preview.AddChild(race_line);
                // The nature's tip as the row's tooltip, and its race line below it when
                // there is a tip.
                string tip = CareerTraitsLook.NatureTip(_content, _pack, traits.Nature);
                if (!string.IsNullOrEmpty(tip))
                {
                    race_line.MouseFilter = MouseFilterEnum.Pass;
                    race_line.TooltipText = CareerRankLook.Wrap(tip, 62);
                    CareerRankLook.TapShows(race_line);
                    // Kept so other code can reach the nature row that has a tip.
                    _natureRow = race_line;
                    HBoxContainer consequence = CareerTraitsLook.RaceLine(_content, traits.Nature, 13);
                    if (consequence != null)
                    {
                        consequence.MouseFilter = MouseFilterEnum.Pass; consequence.TooltipText = race_line.TooltipText;
                        CareerRankLook.TapShows(consequence);
                        _preview.AddChild(consequence);
                    }
                }
            }

            var (start, caps, growths) = RacerNumbers(s);
            GridContainer grid = new GridContainer { Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
            grid.AddThemeConstantOverride("h_separation", 10);
            grid.AddThemeConstantOverride("v_separation", 4);
            _preview.AddChild(grid);
            // Each of the five stats fills one grid row of three cells: chip, starting value,
            // growth.
            for (int stat = 0; stat < 5; stat++)
            {
                PanelContainer chip = CareerTheme.Chip(CareerScreenWords.StatShort(stat), CareerTheme.StatColors[stat], 13, Colors.White, 6);
                chip.CustomMinimumSize = new Vector2(50, 0);
                grid.AddChild(chip);
                Label value = CareerTheme.Text(start[stat].ToString(), CareerTheme.Data, 20);
                value.HorizontalAlignment = HorizontalAlignment.Right;
                value.CustomMinimumSize = new Vector2(40, 0);
                grid.AddChild(value);
                grid.AddChild(GrowthLabel(growths[stat], 14));
            }
            // The full aptitude sheet, with this pack's grades.
            _preview.AddChild(Aptitudes(s, true, null, _pack, Grade.G, null, _content.GradesFor(_pack)));
            // The signature, at the level this entry starts with.
            SignatureLook.AddPreview(_preview, _pack, s, _content.Scenario.Rules, 250, 14, 20, 15,
                SignatureLook.StartLevel(_content, EntryFor(s.Key) != null ? TraitsFor(s.Key).Stars : 1));
            // Without a collection the count is 0, which selects the singular text keys. Only more
            // than one owned entry picks the "owned" wording.
            int races = _collection?.Of(s.Key).Count ?? 0;
            CollectionEntry own = EntryFor(s.Key);
            (string Name, bool Hidden) ability = own != null ? CareerTraitsLook.Ability(s, own.Ability) : default;
            string facts;
            if (ability.Name != null)
            {
                // The entry's own ability, by its shown name where the species lists it.
                AbilityInfo named = s.Abilities.FirstOrDefault(a => a.Name == ability.Name);
                KeywordArgs args = new KeywordArgs()
                    .Set("ability", named != null ? GameText.Name("ability", named.Key, named.Name) : ability.Name, Tone.Plain)
                    .Set("n", races.ToString(CultureInfo.InvariantCulture), Tone.Plain);
                facts = GameText.Format(ability.Hidden
                    ? (races > 1 ? "setup.screen.pick.races-hidden-owned" : "setup.screen.pick.races-hidden")
                    : (races > 1 ? "setup.screen.pick.races-owned" : "setup.screen.pick.races"), args);
            }
            else
            {
                // With no entry ability, every ability the species has is listed, hidden ones
                // marked.
                facts = GameText.Format("setup.screen.pick.abilities", new KeywordArgs().Set("list", GameText.List(s.Abilities.Select(a => a.Hidden
                    ? GameText.Format("setup.screen.pick.ability-hidden", new KeywordArgs().Set("ability", GameText.Name("ability", a.Key, a.Name), Tone.Plain))
                    : GameText.Name("ability", a.Key, a.Name)).ToList(), false), Tone.Plain));
            }
            // Caps use thousands grouping with the invariant culture, so 1200 reads "1,200"
            // whatever the locale.
            Label meta = CareerTheme.Text(GameText.Format("setup.screen.pick.facts", new KeywordArgs().Set("start", start.Sum().ToString(CultureInfo.InvariantCulture), Tone.Plain).Set("caps", caps.Sum().ToString("N0", CultureInfo.InvariantCulture), Tone.Plain).Set("rest", facts, Tone.Plain)),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            meta.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            meta.CustomMinimumSize = new Vector2(250, 0);
            _preview.AddChild(meta);
        }

        // Confirm the highlighted pick.
        private void ChooseHighlight()
        {
            // With nothing highlighted, confirming does nothing.
            if (_highlight != null) Choose(Sp(_highlight));
        }

        // The pick: as the racer it takes the entry (reset when the racer changes) and leaves
        // the deck; as a partner it fills the slot, keeping that slot's bond. A pick the rules
        // refuse is only highlighted, its preview saying why.
        private void Choose(Species s)
        {
            // A refused pick changes nothing in the draft. It only moves the highlight and grid
            // selection to it, so its preview can show the reason.
            if (WhyNot(s) != null) { _highlight = s.Key; _grid.Select(s.Key); RefreshPreview(); return; }
            _note = null;
            if (_mode == Mode.Racer)
            {
                // The entry, nature and ability belong to the old racer, so they reset before the
                // new key is stored. Re-picking the same racer keeps them.
                if (_racer != s.Key) { _racerEntry = 0; _racerNature = null; _racerAbility = null; }
                _racer = s.Key;
                int before = _deck.Count;
                // A racer leaves the deck it was in, with a note saying so.
                _deck.RemoveAll(c => c.Species == s.Key);
                if (_deck.Count < before)
                    _note = GameText.Format("setup.screen.pick.left-deck", new KeywordArgs().Set("name", CareerSetupText.Name(s), Tone.Plain));
            }
            else if (_pickSlot < _deck.Count) _deck[_pickSlot] = CardFor(s.Key, _deck[_pickSlot].BondLevel);
            else _deck.Add(CardFor(s.Key, _bondArg));
            // Every accepted pick returns to deck mode, and Changed then revalidates, saves the
            // draft and redraws.
            _mode = Mode.Deck;
            Changed();
        }

        // ---------------- deck operations ----------------

        // One step of a card's bond, kept between 1 and the cap.
        private void Bond(int slot, int step)
        {
            // A slot past the deck's end does nothing.
            if (slot >= _deck.Count || _collection != null) return;   // catalogue cards' bonds are the catalogue's (team.md §3.3)
            PartnerCard card = _deck[slot];
            // With the cap at 5, a card at 5 stepped +1 stays at 5, and a card at 1 stepped −1
            // stays at 1. The record's with-copy replaces the card rather than editing it in
            // place.
            _deck[slot] = card with { BondLevel = Math.Clamp(card.BondLevel + step, 1, _content.Partners.BondLevelMax) };
            Changed();
        }

        private void Remove(int slot)
        {
            if (slot >= _deck.Count) return;
            _deck.RemoveAt(slot);
            _note = null;
            Changed();
        }

        private void FillGaps()
        {
            // The new deck is computed from the current one before _deck is cleared, so clearing
            // first would feed it an empty deck.
            var deck = _collection != null
                ? CareerSetup.FillDeck(_content, _pack, _racer, _deck, _collection)
                : CareerSetup.FillGaps(_content, _pack, _racer, _deck, _bondArg);
            // A grown deck needs no note. An unchanged one explains why: full, every owned card
            // already in, or every gap covered.
            _note = deck.Length > _deck.Count ? null
                  : _collection != null
                      ? (_deck.Count == _slots ? GameText.Get("setup.screen.deck.note-is-full") : GameText.Get("setup.screen.deck.note-all-in"))
                      : GameText.Get("setup.screen.deck.note-covered");
            _deck.Clear();
            _deck.AddRange(deck);
            Changed();
        }

        // After any edit: the coaches checked, the draft remembered, the screen redrawn.
        private void Changed() { ValidateCoaches(); Remember(); RefreshAll(); }

        // Start, or refuse to: CareerSetup's checks are read and the first problem becomes
        // the note, with no dialog.
        private void StartCareer()
        {
            var problems = CareerSetup.Check(_content, _pack, _racer, _deck, _collection, RacerNature, _racerEntry, Difficulty, RacerAbility);
            // Only the first problem is shown. Nothing is saved or spent when any check fails.
            if (problems.Count > 0) { _note = problems[0]; _mode = Mode.Deck; RefreshAll(); return; }
            // The run's seed: the argument's, else the online handoff's, else a new one.
            ulong seed = _seedArg ?? (ulong?)OnlineService.TakeSeed() ?? NewSeed();
            // A Lure no longer on offer, or with none left to spend, is dropped before Start.
            if (_lure != null && (CareerNotices.Offer(_content, _collection).All(f => f.Species != _lure)
                    || (_collection is { Lures: < 1 })))
                _lure = null;
            // Coaches are revalidated here too, so a stale coach never reaches the lesson step or
            // Start.
            ValidateCoaches();
            // A coach with no lesson yet is taught its pick now, and the collection written,
            // before Start.
            if (CoachesOn && _coaches.Any(h => h != null && h.Teaches == null))
            {
                for (int c = 0; c < _coaches.Length; c++)
                {
                    HallEntry entry = _coaches[c];
                    if (entry is { Teaches: null })
                    {
                        CoachLessons lessons = CoachPicks.Lessons(_content, entry, _pack);
                        if (lessons != null)
                            _coaches[c] = HallOfFame.Teach(_collection, _content, _pack, entry.Key, lessons.Stat, lessons.Aptitude, lessons.Favourite) ?? entry;
                    }
                }
                // Lessons are written to the collection file before the run is built from it.
                CareerFiles.WriteCollection(_collection);
            }
            CareerStart start = CareerNotices.Post(CareerSetup.Start(_racer, seed, _deck, _collection,
                _collection != null ? CareerFiles.CollectionName : null, _pack, _racerEntry, _content,
                CoachesOn ? _coaches : null, RacerNature, Difficulty, RacerAbility, EggPick,
                CoachesOn && _friendCoach is { } friend ? (friend.Slot, friend.Card) : null), _content, _pack, _collection, _lure, true);
            CareerRun run = CareerRun.Begin(_content, _pack, start);
            // The lure is spent only when Start actually carried one into the run, and only for a
            // collection. The lure and egg picks are then cleared so they do not carry into the
            // next setup.
            if (start.Lure != null && _collection != null)
            {
                _collection.Lures--;   // the sending spends it — Lures counts the lures still wild (career.md §9.2a)
                CareerFiles.WriteCollection(_collection);
            }
            _lure = null;
            _egg = null;
            // The run is saved before the draft is trimmed, so the borrowed partner stays part of
            // the saved run.
            CareerFiles.WriteSave(_slot, run.Save());
            // The borrowed partner and friend coach are dropped before the draft is remembered, so
            // the next setup starts without the loan.
            _deck.RemoveAll(FriendSlot.Borrowed);   // a borrowed partner goes back
            _friendCoach = null;
            Remember();
            GD.Print($"New career from the setup: {run.Species.Name}, seed {seed}, {_deck.Count} partners ({string.Join(", ", _deck)}), {run.Start.Stars} stars, nature {run.Start.Nature ?? "none"}, ability {run.Start.Ability ?? "default"}, entry {run.Start.Entry}{(run.Start.Egg is { } carried ? $", the {carried.Species} Egg ({carried.Id})" : "")}{(run.Start.Lure is { } lure ? $", a Lure for {lure.Species} (turns {lure.From}-{lure.To})" : "")}{(run.Start.Rumor is { } rumor ? $", rumor {rumor.Species} at the {rumor.Facility} (turns {rumor.From}-{rumor.To})" : "")}{(run.Coaches.Count > 0 ? ", coaches " + string.Join(" and ", run.Coaches.Select(c => c.Species + " (" + c.Teaches.Text + ")")) : "")}{(run.Difficulty != null ? ", difficulty " + run.Difficulty.Name : "")}");
            // Leaving the screen comes last, after every file write.
            CareerLaunch.ToCareer(this, _slot);
        }
        // The Inheritance pick, off the box: _egg is the player's pick — unset until they open
        // the box, then the Egg they chose (0 = none), carried only while they own it.
        // Set → honoured; unset → the run picks on its own (CareerSetup.Start).
        private int? EggPick => _egg is { } id && _collection != null
            && (id == 0 || _collection.Carriable(_pack).Any(e => e.Id == id)) ? id : null;

        // The Egg the box shows chosen — the saved character's starter until the player picks
        // one, then theirs (a stale pick of an Egg left home reads as the starter).
        private CareerEgg CarriedEgg => _collection == null ? null
            : EggPick is { } id ? _collection.Carriable(_pack).FirstOrDefault(e => e.Id == id) : _collection.DefaultEgg(_pack);

        // ---------------- friend slot (rivalling.md §3) ----------------

        // The borrowed friend's panel over the setup: a card taken goes into the deck, a card
        // sent back leaves it.
        private void OpenFriendSlot()
        {
            // Only one friend panel at a time, and none without a collection.
            if (_collection == null || _friendPanel != null) return;
            _friendPanel = new CareerFriendPanel { Pack = _pack, Content = _content, Friend = FriendSlot.Friend(_deck), Racer = _racer, Demo = _friendDemo };
            _friendPanel.Borrowed += card =>
            {
                List<PartnerCard> deck = FriendSlot.Take(_deck, card, _slots, _racer, _content);
                // A null result means the take was refused, and the deck stays untouched.
                if (deck == null) return;
                _deck.Clear();
                _deck.AddRange(deck);
                _note = null;
                Changed();
            };
            _friendPanel.SentBack += () => { _deck.RemoveAll(FriendSlot.Borrowed); _note = null; Changed(); };
            // Clearing the field lets the panel be opened again.
            _friendPanel.Closed += () => { _friendPanel = null; };
            AddChild(_friendPanel);
        }

        // A card's entry, shaped as the collection's: a loan from what its lender sent, else
        // the best owned one.
        private CollectionEntry EntryOf(PartnerCard card) => card.Loan is { } loan
            ? new CollectionEntry(0, card.Species, card.BondLevel, loan.Shiny, EntryOrigin.Loan,
                loan.Stars, card.Nature)
            : _collection?.Best(card.Species);

        // The Egg picker, as its own panel over the setup: a new pick rebuilds the screen, and
        // picking the starter clears the player's own pick.
        private void OpenEggBox()
        {
            // One egg box at a time, and none without a collection.
            if (_collection == null || _eggBox != null) return;
            // Chosen shows the carried Egg — the starter until the player's own.
            _eggBox = new CareerEggBoxPanel { Pack = _pack, Content = _content, Collection = _collection, Chosen = CarriedEgg?.Id ?? 0 };
            // Picking the Egg already shown changes nothing. Picking the starter stores null
            // rather than its id, so the box keeps following the starter. Any other choice,
            // including 0 for none, is stored, and the screen is rebuilt.
            _eggBox.Picked += id => { _eggBox = null; if (id != (CarriedEgg?.Id ?? 0)) { _egg = id != 0 && id == _collection.DefaultEgg(_pack)?.Id ? null : (int?)id; BuildUi(); RefreshAll(); } };
            AddChild(_eggBox);
        }

        // The Lure picker (career.md §9.2a): one pick carried to Start.
        private void OpenLures()
        {
            CareerLurePanel panel = new CareerLurePanel { Pack = _pack, Content = _content, Collection = _collection, Chosen = _lure };
            panel.Picked += species => { _lure = species; BuildUi(); RefreshAll(); };
            AddChild(panel);
        }
    }
}
