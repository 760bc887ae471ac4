/*
 * Rebuilds the deck page of the career setup screen from the screen's state: the racer, the deck,
 * the slot count, the collection, the tab flags and the note. RefreshDeck rebuilds or updates
 * every control on the page, and the other methods build the pieces that it and the racer strip
 * use. Clicks on coverage tiles, the portrait and the racer buttons change state through
 * OpenPicker, RefreshPicker, RefreshAll or Changed rather than by editing controls. RacerStats
 * keeps the last growth row it drew, so a later rebuild for the same racer can pop the rates that
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
	/// <summary>
	/// Runs top to bottom on every refresh: strip, tabs, natures, goals, coverage, note, then one
	/// pass over the card slots, ending with the phone tabs.
	/// </summary>
	private void RefreshDeck()
	{
		// Rebuild the view of the page showing: the racer strip, the tabs, the
		// coverage row, the note and the deck's cards.
		Clear(_racerStrip);
		// The coach, aptitude and style tile lists are emptied first, so they hold only the tiles
		// that PhoneRacer builds for this racer.
		BuildRacerStrip(Sp(_racer));
		RefreshBagFits();
		_deckCount.Text = $"{_deck.Count}/{_slots}";

		// With no collection there are no boxes to choose from, so the NATURES,
		// ABILITIES and LOOKS pages do not exist.
		if (_collection == null) _naturesTab = _looksTab = _abilitiesTab = false;

		// The partners page is the fallback: it shows only while none of the five other tab flags
		// is set, so raising any flag hides the partner heads and the slot row.
		var partners = !_goalsTab && !_naturesTab && !_looksTab && !_abilitiesTab && !_trainerTab;
		LightTab(_partnersTab, partners);
		LightTab(_trainerTabButton, _trainerTab);
		_trainerBody.Visible = _trainerTab;
		LightTab(_naturesTabButton, _naturesTab);
		LightTab(_abilitiesTabButton, _abilitiesTab);
		LightTab(_looksTabButton, _looksTab);
		LightTab(_goalsTabButton, _goalsTab);
		foreach (var h in _partnerHead) h.Visible = partners;
		_slotRow.Visible = partners;
		_goalsHead.Visible = _goalsBody.Visible = _goalsTab;
		_naturesHead.Visible = _naturesBody.Visible = _naturesTab;
		_abilitiesHead.Visible = _abilitiesBody.Visible = _abilitiesTab;
		RefreshAbilities();
		_looksHead.Visible = _looksBody.Visible = _looksTab;
		RefreshLooks(Sp(_racer));

		var subjects = NatureSubjects();
		// The count always comes from the first subject's choices, not the one showing, and is
		// empty when there are no subjects.
		_naturesCount.Text = subjects.Count > 0 ? CareerSetupNatures.Choices(_content, subjects[0].Entry).Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
		Clear(_naturesTitles);
		Clear(_naturesBody);
		if (_naturesTab && subjects.Count > 0)
		{
			// The subject list can shrink between refreshes, so the stored index is pulled back
			// into range; with 3 subjects and an index of 5 it becomes 2.
			_natureShowing = Math.Clamp(_natureShowing, 0, subjects.Count - 1);
			var subject = subjects[_natureShowing];
			_naturesTitles.AddChild(CareerSetupNatures.Title(_content, subject));
			_naturesTitles.AddChild(HeadSub(CareerSetupNatures.Sub(CareerSetupNatures.Choices(_content, subject.Entry).Count)));
			_naturesBody.AddChild(CareerSetupNatures.For(_content, subjects, _natureShowing,
				i => { _natureShowing = i; RefreshAll(); },
				(id, nature) => {
					(var racer, var entry, _, _) = subjects[id];
					// A pick that ChangingTheNature flags is held for confirmation in
					// _natureConfirm instead of being applied. Otherwise it is routed by subject:
					// a subject with a racer, then id 0 to the flute, then everything else to a
					// catch. Every path ends in RefreshAll.
					if (ChangingTheNature(id)) { _natureConfirm = id; _natureNote = null; }
					else if (racer != null) SetRacerNature(id, nature);
					else if (id == 0) SetFluteNature(id, nature);
					else SetCatchNature(id, nature);
					RefreshAll();
				}));
		}

		Clear(_goalsBody);
		if (_goalsTab)
		{
			var rs = Sp(_racer);
			_goalsTitle.Text = CareerSetupGoals.Title(rs);
			CareerTheme.Fit(_goalsTitle, 640f, 24, 18);
			var opening = TorsaTec.Career.CareerSetup.IsFirstCareer(_content, _collection);
			_goalsSub.Text = CareerSetupGoals.Sub(_content, _pack, rs, Difficulty, opening);
			// The button says how many goals there are to show.
			var goalCount = _content.ForRacer(rs.Key).Scenario.Goals.Count();
			_goalsAllButton.Text = _goalsAll ? GameText.Get("career.goals.fewer") : GameText.Format("career.goals.all", new KeywordArgs().Set("count", goalCount.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			_goalsBody.AddChild(CareerSetupGoals.For(_content, _pack, rs, _goalsAll, Difficulty, opening));
		}

		Clear(_coverage);
		// covered holds one specialty per deck card, duplicates included, so FacilityTile can
		// count how many partners each facility has. fillable holds the specialties of species
		// still free to add.
		var covered = _deck.Select(c => _content.Specialty(Sp(c.Species))).ToList();
		var facilities = _content.Rules.Facilities;
		var fillable = FreeSpecies().Select(s => _content.Specialty(s)).ToHashSet();
		for (var f = 0; f < facilities.Length; f++)
			_coverage.AddChild(FacilityTile(f, facilities[f], covered, fillable));
		// A row wider than the page is rebuilt with tight tiles.
		var headGap = _headButtons?.GetThemeConstant("separation") ?? 0;
		// Only when the page width is known does an overflowing row get one rebuild with tight
		// tiles (padding 4 instead of 10). The width is not checked again afterwards.
		if (_pageWide > 0 && HeadButtonsWidth() > _pageWide)
		{
			Clear(_coverage);
			for (var f = 0; f < facilities.Length; f++)
				_coverage.AddChild(FacilityTile(f, facilities[f], covered, fillable, true));
		}
		// free is the width left beside the head buttons. On the partners page the default note is
		// hidden when less than Pt(60) remains, but a set note, or an unknown width, keeps it
		// visible.
		var free = _pageWide - HeadButtonsWidth() - headGap;
		// Only a set note on a known width reserves Pt(150); otherwise the label may shrink to 1.
		_noteLabel.CustomMinimumSize = new Vector2(_note != null && _pageWide > 0 ? Pt(150) : 1, 0);
		_noteLabel.Visible = partners && (_note != null || _pageWide <= 0 || free >= Pt(60));
		// With no set note, the checks run in order: deck full, no free species left, a fillable
		// specialty already covered, and otherwise the empty hint.
		_noteLabel.Text = _note
			?? (_deck.Count == _slots ? GameText.Get("setup.screen.deck.note-full")
			: !FreeSpecies().Any() ? GameText.Get("setup.screen.deck.note-all-in")
			: fillable.Any(f => covered.Contains(f)) ? GameText.Get("setup.screen.deck.note-grey")
			: GameText.Get("setup.screen.deck.note-empty"));
		// A set note is drawn in the warning colour; default hints are muted.
		_noteLabel.AddThemeColorOverride("font_color", _note != null ? CareerTheme.Readable(CareerTheme.Warn) : CareerTheme.Muted);
		// Text longer than 90 characters drops from size 15 to 13.
		_noteLabel.AddThemeFontSizeOverride("font_size", CareerTheme.Size(_noteLabel.Text.Length > 90 ? 13 : 15));
		_noteLabel.TooltipText = _noteLabel.Text;

		// Card i is filled while i is below the deck count; the remaining cards are open slots.
		for (var i = 0; i < _cards.Count; i++)
		{
			var filled = i < _deck.Count;
			// The same card a race shows for a companion: its bond, its Stars,
			// its nature.
			_cards[i].Info = filled ? Dressed(CompanionCardInfo.For(_content, Sp(_deck[i].Species), _deck[i].BondLevel, _deck[i].Loan?.Shiny ?? Shiny(_deck[i].Species), EntryOf(_deck[i]), _deck[i].Nature)) : null;
			// An open slot is clickable only while some species is still free to add.
			var canAdd = filled || FreeSpecies().Any();
			_cards[i].Clickable = canAdd;
			_cards[i].EmptyText = canAdd ? GameText.Get("setup.screen.deck.add-partner") : GameText.Get("setup.screen.deck.open-slot");
			_cards[i].TooltipText = filled ? GameText.Format("setup.screen.deck.swap-tip", new KeywordArgs().Set("name", GameText.Name(Sp(_deck[i].Species)))) : canAdd ? GameText.Get("setup.screen.deck.add-tip") : "";
			// Empty slots keep their controls in the layout but make them fully transparent and
			// disable their buttons.
			_slotControls[i].Modulate = filled ? Colors.White : new Color(1, 1, 1, 0);
			foreach (var b in _slotControls[i].GetChildren(false).OfType<Button>()) b.Disabled = !filled;

			if (filled)
			{
				var bond = _deck[i].BondLevel;
				var name = GameText.Name(Sp(_deck[i].Species));
				var entry = EntryOf(_deck[i]);
				// The top bond comes from the collection entry when there is one, and otherwise
				// from the global bond maximum.
				var top = entry != null ? TorsaTec.Career.CareerSetup.TopBond(_content, entry) : _content.Partners.BondLevelMax;
				var args = new KeywordArgs().Set("name", name).Set("lv", bond.ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("top", top.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if (_deck[i].Loan is { } borrowed) args.Set("owner", borrowed.Owner);
				// A borrowed card takes the friend wording first. Otherwise the plain wording is
				// used without a collection, and the "of" wording with one.
				_bondLabels[i].Text = _deck[i].Loan != null ? GameText.Format("setup.screen.deck.friend-bond", args) : _collection == null ? GameText.Format("setup.screen.deck.bond", args) : GameText.Format("setup.screen.deck.bond-of", args);
				_bondLabels[i].TooltipText = _deck[i].Loan != null ? GameText.Format("setup.screen.deck.friend-bond-tip", entry!.Stars, args) : entry != null ? GameText.Format("setup.screen.deck.bond-tip", entry.Stars, args) : $"{Sp(_deck[i].Species).Name}'s bond level: {bond} of {top} (dev: – and + set it).";
				// The slot's buttons are read in order as minus, plus and remove. Minus stops at
				// bond 1, and plus stops at the global maximum rather than at this entry's top.
				var minusPlus = _slotControls[i].GetChildren(false).OfType<Button>().ToArray();
				minusPlus[0].Disabled = bond <= 1;
				minusPlus[1].Disabled = bond >= _content.Partners.BondLevelMax;
				minusPlus[2].TooltipText = GameText.Format("setup.screen.deck.remove-tip", args);
			}
			else _bondLabels[i].TooltipText = "";
		}
		LightPhoneTabs();
	}

	// The coverage tile: a green one shows how many partners it has, an open
	// one is outlined and opens the partner picker on a click, a grey one has
	// nobody.
	private Control FacilityTile(int f, Facility facility, IReadOnlyList<int> covered, HashSet<int> fillable, bool tight = false)
	{
		var color = CareerTheme.StatColors[(int)facility.Stat];
		// n counts the deck cards whose specialty is this facility. A tile is open only when n is
		// 0, a slot is free, and some free species has this specialty. For example, with 3 of 4
		// slots used, no card on facility 2 and a free species specialising in it, tile 2 is open.
		var n = covered.Count(c => c == f);
		var open = n == 0 && _deck.Count < _slots && fillable.Contains(f);

		var tile = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(0, TapH) };
		// Covered tiles take the window fill; the others take the inset or mid frame colour
		// depending on the skin. Only open tiles get the accent outline.
		var box = CareerTheme.Box(n > 0 ? CareerTheme.WindowFill : CareerTheme.Skin.Light ? CareerTheme.Inset : CareerTheme.FrameMid, open ? CareerTheme.Accent : null, tight ? 4 : 10);
		// A covered tile is marked by a 6-pixel left border in its stat colour.
		if (n > 0)
		{
			box.BorderColor = color;
			box.BorderWidthLeft = 6;
		}
		tile.AddThemeStyleboxOverride("panel", box);

		var col = VBox(-3);
		col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		tile.AddChild(col);
		var nameColor = n > 0 ? CareerTheme.Readable(color) : CareerTheme.Muted;
		var name = CareerTheme.Text(CareerShown.Shown(facility).ToUpperInvariant(), CareerTheme.Label, 15, n > 0 || CareerTheme.Skin.Light ? CareerTheme.Ink : CareerTheme.Muted);
		name.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(name);
		var partners = CareerTheme.Text(n > 0 ? GameText.Format("setup.screen.deck.fac-partners", n) : open ? GameText.Get("setup.screen.deck.fac-find") : GameText.Get("setup.screen.deck.fac-nobody"), CareerTheme.Label, 12, n > 0 ? nameColor : open ? CareerTheme.AccentText : CareerTheme.Muted);
		partners.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(partners);

		var who = _deck.Where(c => _content.Specialty(Sp(c.Species)) == f).Select(c => GameText.Name(Sp(c.Species))).ToList();
		var stat = GameText.Term(CareerStatBlock.KeywordIds[(int)facility.Stat]);
		var factsArgs = new KeywordArgs().Set("who", GameText.List(who, false)).Set("facility", CareerShown.Shown(facility)).Set("stat", stat);
		// The tooltip falls through four cases: covered, open, deck full, and nobody to fill it.
		tile.TooltipText = n > 0 ? GameText.Format("setup.screen.deck.fac-tip", n, factsArgs) : open ? GameText.Format("setup.screen.deck.fac-tip-find", factsArgs) : _deck.Count >= _slots ? GameText.Format("setup.screen.deck.fac-tip-full", factsArgs) : GameText.Format("setup.screen.deck.fac-tip-none", factsArgs);

		if (open)
		{
			tile.MouseFilter = MouseFilterEnum.Stop;
			tile.MouseDefaultCursorShape = CursorShape.PointingHand;
			// A left press opens the partner picker for the next empty slot. The stat filter and
			// highlight are set after OpenPicker, so RefreshPicker runs again to show the picker
			// with them.
			tile.GuiInput += e =>
			{
				if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
				{
					OpenPicker(Mode.Partner, _deck.Count);
					_stat = facility.Stat;
					_highlight = null;
					RefreshPicker();
				}
			};
		}
		else CareerRankLook.TapShows(tile);
		return tile;
	}

	/// <summary>
	/// Resets the tile lists that the strip fills, then builds it through PhoneRacer.
	/// </summary>
	private void BuildRacerStrip(Species s)
	{
		_coachSlots.Clear();
		_aptTiles.Clear();
		_styleTiles.Clear();
		PhoneRacer(s);
	}

	// The racer's portrait, with its Stars when the racer has traits; a click
	// opens the racer picker.
	private Control RacerPortrait(Species s, int side)
	{
		var entry = RacerEntry;
		// Traits, and with them the Stars, exist only when there is a racer entry.
		var traits = entry != null ? TraitsFor(s.Key) : null;
		// The frame is tinted by the racer's first type.
		var tint = CareerTheme.TypeColor(s.Types[0]);
		var (portraitArt, portraitShiny) = Dressed(s);
		var panel = PortraitFrame(s, 3, tint, portraitShiny, side, portraitArt);
		panel.MouseFilter = MouseFilterEnum.Stop;
		panel.MouseDefaultCursorShape = CursorShape.PointingHand;
		panel.GuiInput += e =>
		{
			if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
				OpenPicker(Mode.Racer, 0);
		};
		var portraitTip = new KeywordArgs().Set("name", GameText.Name(s));
		panel.TooltipText = GameText.Format("setup.screen.racer.portrait-tip", portraitTip);
		if (traits != null)
		{
			var racerStars = CareerTraitsLook.Stars(traits.Stars, _content.Individual.MaxStars, 18);
			racerStars.Backing = true;
			racerStars.Gap = 1;
			racerStars.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
			racerStars.SizeFlagsVertical = SizeFlags.ShrinkEnd;
			panel.AddChild(racerStars);
			// When Stars are drawn, the plain tooltip is replaced by one that also gives the Stars
			// and the maximum.
			panel.TooltipText = GameText.Format("setup.screen.racer.portrait-stars-tip", portraitTip.Set("stars", traits.Stars.ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("max", _content.Individual.MaxStars.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}
		return panel;
	}

	// The racer's words: the caption, name, type(s) with the ability, and
	// change racer / next racer.
	private VBoxContainer RacerWho(Species s, int nameSize, float nameWidth, float minWidth)
	{
		var entry = RacerEntry;
		var traits = entry != null ? TraitsFor(s.Key) : null;
		var name = new KeywordArgs().Set("name", GameText.Name(s));
		var who = VBox(4);
		who.CustomMinimumSize = new Vector2(minWidth, 0);
		who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var caption = VBox(0);
		who.AddChild(caption);
		caption.AddChild(CareerTheme.Text(GameText.Get("setup.screen.racer.caption"), CareerTheme.Label, 14, CareerTheme.Readable(CareerTheme.Accent)));
		caption.AddChild(NameLabel(s, nameSize, nameWidth));
		var typeRow = TypeRow(s);
		who.AddChild(typeRow);
		if (traits != null)
		{
			var dot = CareerTheme.Text("·", CareerTheme.Label, 15, CareerTheme.Muted);
			dot.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			typeRow.AddChild(dot);
			var ability = CareerTraitsLook.AbilityLabel(s, traits.Ability, 15);
			ability.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			typeRow.AddChild(ability);
		}
		var pair = HBox(6);
		who.AddChild(pair);
		// kin lists the collection's entries for this species and exists only when the racer has
		// traits. More than one entry changes the button wording and adds a next button.
		var kin = traits != null ? _collection.Of(s.Key) : null;
		var change = TapButton(kin is { Count: > 1 } ? GameText.Get("setup.screen.racer.change") : GameText.Get("setup.screen.racer.change-racer"), GameText.Get("setup.screen.racer.change-tip"), 16);
		change.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		change.Pressed += () => OpenPicker(Mode.Racer, 0);
		pair.AddChild(change);
		if (kin is { Count: > 1 })
		{
			// at is the current entry's position. Next wraps around, so with 3 entries and at 2,
			// (2+1)%3 gives 0 and returns to the first.
			var at = kin.ToList().FindIndex(e => e.Id == entry!.Id);
			var nextArgs = name.Set("at", (at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("count", kin.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
			var next = TapButton(GameText.Format("setup.screen.racer.next", nextArgs), GameText.Format("setup.screen.racer.next-tip", nextArgs), 16);
			next.Pressed += () =>
			{
				_racerEntry = kin[(at + 1) % kin.Count].Id;
				// The nature and ability choices belong to the old entry, so they are dropped
				// before Changed rebuilds.
				_racerNature = null;
				_racerAbility = null;
				Changed();
			};
			pair.AddChild(next);
		}
		return who;
	}

	// The racer's five numbers, three cells each: the stat chip, the value
	// with its coaching bonus, and the growth rate, which pops when it changes.
	// The nature trails after the stats when the racer has one.
	private VBoxContainer RacerStats(Species s)
	{
		var entry = RacerEntry;
		var traits = entry != null ? TraitsFor(s.Key) : null;
		// start, caps and growth are indexed by stat, 0 to 4, and are shared by the cells and the
		// chip words below.
		var (start, caps, growth) = RacerNumbers(s);
		var coach = CoachCards();
		var coachLift = CoachLift.Of(_content.Coaches, coach);
		var sheet = VBox(6);
		sheet.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var stats = new GridContainer { Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
		stats.AddThemeConstantOverride("h_separation", 10);
		stats.AddThemeConstantOverride("v_separation", 4);
		sheet.AddChild(stats);
		// What coaching adds, held under the cap — worked out before the cells
		// are drawn, so the chips' words count it.
		var added = new int[5];
		// Coaching raises a stat only up to its cap and never lowers it. For example, start 40,
		// cap 50 and lift 15 gives min(50,55)=50 and an added 10; start 60 with cap 50 gives
		// max(60,50)-60=0.
		for (var i = 0; i < 5; i++) added[i] = coachLift.Stats[i] > 0 ? Math.Max(start[i], Math.Min(caps[i], start[i] + coachLift.Stats[i])) - start[i] : 0;
		for (var i = 0; i < 5; i++)
		{
			var chip = CareerTheme.Chip(CareerScreenWords.StatName(i), CareerTheme.StatColors[i], 14);
			chip.SizeFlagsHorizontal = SizeFlags.Fill;
			chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			CareerStatBlock.LinkChip(chip, i, id =>
			{
				// The skills-ready chance uses stat 4 with its coaching included.
				var ready = $"{SkillTriggers.ReadyChance(start[4] + added[4])}%";
				if (id == "skills-ready") return new KeywordArgs().Set("ready", ready, Tone.Good);
				// Other keyword ids map to a stat index through KeywordIds; an unknown id returns
				// null.
				var k = Array.IndexOf(CareerStatBlock.KeywordIds, id);
				if (k < 0) return null;
				var a = new KeywordArgs().Num(added[k] > 0 ? "career.setup.stat-num-coached" : "career.setup.stat-num").Set("value", (start[k] + added[k]).ToString()).Set("cap", caps[k].ToString()).Set("added", $"+{added[k]}", Tone.Good);
				// A growth of 0 is shown as a dimmed dash instead of a change.
				return growth[k] != 0 ? a.Change("growth", growth[k]) : a.Set("growth", "—", Tone.Dim);
			}, chip);
			stats.AddChild(chip);
			var valueCell = HBox(3);
			valueCell.Alignment = BoxContainer.AlignmentMode.End;
			stats.AddChild(valueCell);
			valueCell.AddChild(CareerTheme.Text((start[i] + added[i]).ToString(), CareerTheme.Data, 24));
			if (added[i] > 0)
			{
				var bonus = CareerTheme.Text($"+{added[i]}", CareerTheme.Data, 15, CareerTheme.Readable(CareerCoachLook.Pink));
				bonus.SizeFlagsVertical = SizeFlags.ShrinkCenter;
				valueCell.AddChild(bonus);
			}
			var rate = GrowthLabel(growth[i], 15);
			stats.AddChild(rate);
			// A rate pops only when the previous row belongs to the same racer and this value
			// differs, so switching racers never pops.
			if (_shownGrowth != null && _shownGrowthRacer == s.Key && _shownGrowth[i] != growth[i]) Pop(rate);
		}
		// The copy is taken after the loop, so the next rebuild compares against this one.
		_shownGrowth = [.. growth];
		_shownGrowthRacer = s.Key;
		// The nature, where the racer has one, at the foot of the stats it
		// changes.
		if (traits != null)
		{
			// The nature row needs both the nature rule's entry and a built doll; if either is
			// missing, nothing is added.
			var curNature = _content.Individual.Nature(traits.Nature);
			if (curNature != null)
			{
				var natureDoll = CareerTraitsLook.Nature(_content.Individual, traits.Nature, 14);
				if (natureDoll != null)
				{
					var nature = VBox(2);
					nature.MouseFilter = MouseFilterEnum.Pass;
					nature.TooltipText = CareerRankLook.Wrap(CareerTraitsLook.NatureTip(_content, _pack, traits.Nature));
					CareerRankLook.TapShows(nature);
					sheet.AddChild(nature);
					_natureRow = nature;
					var natureRow = HBox(8);
					nature.AddChild(natureRow);
					natureRow.AddChild(natureDoll);
					// The tooltip says what the nature does for this racer, with
					// the Star bonus and caps when it has more than one Star.
					var rule = _content.Individual;
					var changeWord = curNature.Neutral ? GameText.Get("setup.screen.racer.nature-neutral") : GameText.Format("setup.screen.racer.nature-growth", new KeywordArgs().Set("step", rule.NatureStep.ToString(System.Globalization.CultureInfo.InvariantCulture)));
					// With more than one Star, the words add the start bonus and the extra caps,
					// Caps × (Stars − 1); for example, Caps 5 at 3 Stars gives 10.
					var natureFacts = traits.Stars > 1 ? GameText.Format("setup.screen.racer.nature-stars", new KeywordArgs().Set("growth", changeWord).Set("bonus", rule.StartBonus(traits.Stars).ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("caps", (rule.StarRule.Caps * (traits.Stars - 1)).ToString(System.Globalization.CultureInfo.InvariantCulture))) : changeWord;
					// This replaces the tooltip set above, putting the racer-specific facts before
					// the general nature tip.
					nature.TooltipText = CareerRankLook.Wrap(natureFacts + "\n\n" + CareerTraitsLook.NatureTip(_content, _pack, traits.Nature));
					var race = CareerTraitsLook.RaceLine(_content, traits.Nature);
					if (race != null) nature.AddChild(race);
				}
			}
		}
		return sheet;
	}
}
