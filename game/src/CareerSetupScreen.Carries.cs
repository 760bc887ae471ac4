using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen
{
	// The carries row: a caption, then a button for the parked egg and one for the catch bag, each
	// shown only when there is something to carry. Null when there is nothing at all.
	private Godot.Control CarriesRow()
	{
		var shown = _collection;
		var egg = CarriedEgg;
		// The button depends on the count of carriable eggs, not on a parked egg, so a box with
		// eggs but nothing parked still shows the placeholder card.
		var eggs = shown.Carriable(_pack).Count;

		// What you'd take on a run: the balls that aren't unlimited and the kept finds, each only if
		// you have some.
		var balls = _content.WildRules.BallList.Where(b => !b.Unlimited && shown.Balls.GetValueOrDefault(b.Key) > 0)
				.Select(b => new BallCount(b.Key, CareerShown.Shown(b), shown.Balls[b.Key])).ToList();
		var items = _content.WildRules.FindRule.ItemList
				.Where(i => FindKinds.Kept(i.Kind) && shown.Items.GetValueOrDefault(i.Key) > 0)
				.Select(i => new ItemCount(i.Key, i.Shown, i.Kind, shown.Items[i.Key])).ToList();

		// With no egg, no limited balls and no kept finds, the whole row is left out instead of
		// showing a bare caption.
		if (eggs == 0 && balls.Count == 0 && items.Count == 0) return null;

		var eggColour = CareerTheme.Readable(CareerEggLook.Hatched);
		var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		row.AddThemeConstantOverride("separation", 8);
		var caption = CareerTheme.Text(GameText.Get("setup.screen.carries.caption"), CareerTheme.Label, 15, eggColour);
		caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(caption);
		if (eggs > 0) row.AddChild(EggButton(egg, eggs));
		if (balls.Count > 0 || items.Count > 0) row.AddChild(BagButton(balls, items));

		row.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.carries.tip", new KeywordArgs()
			.Set("list", string.Join(GameText.Get("setup.screen.carries.sep"),
				new[] { egg != null ? EggWords(egg) : eggs > 0 ? GameText.Get("setup.screen.carries.no-egg-words") : null,
					balls.Count > 0 ? GameText.List(balls.Select(x => $"{x.Name} ×{x.Count}").ToList(), false) : null,
					items.Count > 0 ? GameText.List(items.Select(x => $"{x.Name} ×{x.Count}").ToList(), false) : null }
				.Where(x => x != null)))), 62);
		// Set after the tooltip so the row gets hover and tap events while its children still get
		// their own clicks.
		row.MouseFilter = Control.MouseFilterEnum.Pass;
		CareerRankLook.TapShows(row);
		return row;
	}

	// The catch bag as one card: the ball icons, up to six find icons, and the count of finds the
	// current racer can use. Choosing it opens the trainer bag.
	private Control BagButton(List<BallCount> balls, List<ItemCount> items)
	{
		var card = new CareerCard { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, CareerTheme.Tap(34)) };
		var row = CardRow(card, 8);
		row.AddThemeConstantOverride("separation", 8);
		if (balls.Count > 0)
		{
			var icons = CareerWildLook.Balls(balls);
			icons.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			row.AddChild(icons);
		}
		if (items.Count > 0)
		{
			var icons = HBox(2);
			icons.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
			foreach (var i in items.Take(6))
				icons.AddChild(new CareerItemIcon { Item = i.Key, Kind = i.Kind, CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
			// Past six finds the rest collapse to a count: nine finds show six icons and "+3".
			if (items.Count > 6) icons.AddChild(CareerTheme.Text("+" + (items.Count - 6).ToString(CultureInfo.InvariantCulture), CareerTheme.Label, 14, CareerTheme.Muted));
			row.AddChild(icons);
		}
		// Kept in a field so RefreshBagFits can rebuild just the chip when the racer changes,
		// without rebuilding the card.
		_bagFits = HBox(0);
		_bagFits.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(_bagFits);
		card.Chosen += OpenTrainerBag;
		_bagButton = card;
		// Run last, once both _bagFits and _bagButton are set, since it returns early while either
		// is missing.
		RefreshBagFits();
		return card;
	}

	// The finds this racer could put to use: a chip with the count when there are any, and the
	// button's tooltip naming the racer.
	private void RefreshBagFits()
	{
		// Also reached when the racer changes, so it bails while the bag card has not been built
		// yet, and once the chip row has been freed with an old screen.
		if (_collection == null || _bagFits == null || !GodotObject.IsInstanceValid(_bagFits) || _bagButton == null) return;
		Clear(_bagFits);
		var name = GameText.SpeciesName(_pack, _racer);
		// Counts distinct find keys with at least one held, not the total held: two of one find
		// and one of another give a chip of 2.
		var fits = _collection.Items.Count(kv => kv.Value > 0 && BagFits.For(_content, _racer, kv.Key).Fits);
		if (fits > 0)
		{
			var count = CareerTheme.Chip(GameText.Format("setup.screen.carries.fits", fits), CareerTheme.FillFor(CareerTheme.Good, null), 13, Colors.White);
			_bagFits.AddChild(count);
		}
		_bagButton.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.carries.bag-tip", fits, new KeywordArgs().Set("racer", name, Tone.Plain)), 62);
	}

	// Opens the catch-bag sheet for the current racer, one at a time.
	private void OpenTrainerBag()
	{
		// Only one bag sheet at a time; the Closed handler clears the field so the next choice can
		// open a new sheet.
		if (_collection == null || _trainerBag != null) return;
		_trainerBag = CareerTrainerBag.Open(this, _pack, _content, _collection, _racer);
		// The handler only resets the field, so reopening works even if the sheet closes itself.
		_trainerBag.Closed += () => _trainerBag = null;
	}

	// The egg card: the parked egg (or a dimmed placeholder when none is picked), its inherited chips,
	// and how many eggs are boxed. Choosing it opens the egg box.
	private Control EggButton(CareerEgg egg, int boxed)
	{
		var hatched = CareerTheme.Readable(CareerEggLook.Hatched);
		var card = new CareerCard { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, CareerTheme.Tap(34)) };
		var row = CardRow(card, 4);
		row.AddThemeConstantOverride("separation", 6);
		// With no parked egg the plain look is drawn at half alpha, marking it as a placeholder.
		row.AddChild(new CareerEggIcon { Look = egg != null ? CareerEggLook.Of(_pack, egg.Species) : CareerEggLook.Plain, CustomMinimumSize = new Vector2(15, 18), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, Modulate = egg != null ? Colors.White : new Color(1, 1, 1, 0.5f) });
		var what = CareerTheme.Text(egg != null ? GameText.Format("setup.screen.carries.egg", new KeywordArgs().Set("species", GameText.SpeciesName(_pack, egg.Species).ToUpperInvariant())) : GameText.Get("setup.screen.carries.no-egg"), CareerTheme.Label, 15, egg != null ? hatched : CareerTheme.Muted);
		what.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(what);
		// The inherited chips follow the name, moved out of their flow container into a plain row.
		if (egg != null)
		{
			var gift = CareerEggLook.InheritChips(_content, egg, 13, true);
			if (gift != null)
			{
				var wrap = HBox(4);
				wrap.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
				// The list is copied before the loop because removing children while iterating the
				// live list would skip some. Every chip is detached before the container is freed,
				// so the chips survive and only the empty flow container goes.
				foreach (var c in gift.GetChildren(false).OfType<Control>().ToList()) { gift.RemoveChild(c); wrap.AddChild(c); }
				gift.Free();
				row.AddChild(wrap);
			}
		}
		var carried = CareerTheme.Text(GameText.Format("setup.screen.carries.box", new KeywordArgs().Set("n", boxed.ToString(CultureInfo.InvariantCulture))), CareerTheme.Label, 13, CareerTheme.Muted);
		carried.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(carried);
		card.TooltipText = CareerRankLook.Wrap(GameText.Format("setup.screen.carries.box-tip", new KeywordArgs()
			.Set("egg", egg != null ? EggWords(egg) : GameText.Get("setup.screen.carries.no-egg-words"))
			.Set("n", boxed.ToString(CultureInfo.InvariantCulture))), 62);
		card.Chosen += OpenEggBox;
		_eggButton = card;
		return card;
	}

	// The egg in words: its species, and, when it inherits, what it inherits and from which parent.
	private string EggWords(CareerEgg e)
	{
		var args = new KeywordArgs().Set("species", GameText.SpeciesName(_pack, e.Species));
		if (!e.Inherits) return GameText.Format("setup.screen.carries.egg-plain", args);
		args = args.Set("list", GameText.List(EggInheritance.Words(e, _content, _pack)));
		// A null parent means the inheritance has no named source, so the wording leaves out the
		// parent.
		return e.Parent == null ? GameText.Format("setup.screen.carries.egg-inherits", args) : GameText.Format("setup.screen.carries.egg-from", args.Set("parent", GameText.SpeciesName(_pack, e.Parent)));
	}

	// The card for going back to the saved run in this slot, or null when its racer is unknown or a
	// finished run has nothing left to offer.
	Control ContinueCard(CareerSave saved)
	{
		var mon = _pack.FindSpecies(saved.State.Species);
		if (mon == null) return null;
		var turns = _content.Rules.Turns;
		// A run counts as over either by passing the last turn or by an explicit end, whichever
		// comes first.
		var over = saved.State.Turn > turns || saved.State.Ended != null;
		// A finished run is only offered while there is a collection and its haul hasn't been recorded yet.
		if (over && (_collection == null || _collection.Hauls.Any(h => h.Seed == saved.Start.Seed && h.Racer == saved.Start.Species))) return null;
		// Clamped so a run past its last turn never reads as, say, 31 of 30.
		var turn = Math.Min(saved.State.Turn, turns).ToString(CultureInfo.InvariantCulture);
		var all = turns.ToString(CultureInfo.InvariantCulture);
		var turnsLabel = over ? GameText.Get("menu.career.over") : GameText.Format("setup.screen.continue.turn", new KeywordArgs()
			.Set("turn", turn).Set("turns", all));
		// The date the run left off at; empty once the run is over.
		var date = over ? "" : CareerScreenWords.Year(_content, saved.State.Turn);
		var card = new CareerCard { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, CustomMinimumSize = new Vector2(0, TapH) };
		var row = CardRow(card, 8, 16);
		// The racer's portrait, its first type's colour as the badge.
		row.AddChild(PortraitFrame(mon, 1, CareerTheme.TypeColor(mon.Types[0]), saved.Start.Shiny, 46));
		var text = VBox(0);
		text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		row.AddChild(text);
		text.AddChild(CareerTheme.Text(GameText.Get("setup.screen.continue.title"), CareerTheme.Display, 22));
		text.AddChild(CareerTheme.Text(CareerSetupText.Name(mon, CareerTheme.LabelSemi) + " · " + turnsLabel, CareerTheme.LabelSemi, 15, CareerTheme.Muted));
		// The tooltip says where the run is: over, at a dated turn, or at a turn.
		var where = new KeywordArgs().Set("racer", GameText.Name(mon)).Set("turn", turn).Set("turns", all).Set("date", date);
		card.TooltipText = over ? GameText.Format("setup.screen.continue.over-tip", where) : date.Length > 0 ? GameText.Format("setup.screen.continue.tip-date", where) : GameText.Format("setup.screen.continue.tip", where);
		// One click loads the save in this slot.
		card.Chosen += () => CareerLaunch.ToCareer(this, _slot);
		return card;
	}

	// The deck head's tabs: partners, natures, abilities, looks, goals and trainer, each showing its
	// own panel when pressed.
	void DeckTabs(Container head)
	{
		var hint = new KeywordArgs().Set("slots", _slots.ToString(CultureInfo.InvariantCulture));
		// The wording mentions rank when the slot count goes beyond the deck's base maximum,
		// meaning rank has added slots.
		_partnersTab = DeckTab(GameText.Get("career.goals.partners"), out _deckCount, _slots > _content.Partners.DeckMax ? GameText.Format("setup.screen.deck.tip-rank", hint) : GameText.Format("setup.screen.deck.tip", hint));
		_partnersTab.Pressed += () => ShowTab();
		head.AddChild(_partnersTab);
		_naturesTabButton = DeckTab(GameText.Get("career.natures.tab"), out _naturesCount, GameText.Get("career.natures.tip"));
		_naturesTabButton.Pressed += () => ShowTab(natures: true);
		// Natures, abilities and looks are drawn from the collection, so without one their tabs
		// stay hidden, while partners, goals and trainer always show.
		_naturesTabButton.Visible = _collection != null;
		head.AddChild(_naturesTabButton);
		_abilitiesTabButton = DeckTab(GameText.Get("career.abilities.tab"), out _abilitiesCount, GameText.Get("career.abilities.tip"));
		_abilitiesTabButton.Pressed += () => ShowTab(abilities: true);
		_abilitiesTabButton.Visible = _collection != null;
		head.AddChild(_abilitiesTabButton);
		// Looks: the trainer's outfit for this run; only with a collection.
		_looksTabButton = DeckTab(GameText.Get("looks.setup.tab").ToUpperInvariant(), out _looksCount, GameText.Get("looks.setup.tip"));
		_looksTabButton.Pressed += () => ShowTab(looks: true);
		_looksTabButton.Visible = _collection != null;
		head.AddChild(_looksTabButton);
		_goalsTabButton = DeckTab(GameText.Get("career.goals.tab"), out var goalsCount, GameText.Get("career.goals.tip"));
		goalsCount.Text = _content.Scenario.Goals.Count().ToString(CultureInfo.InvariantCulture);
		_goalsTabButton.Pressed += () => ShowTab(goals: true);
		head.AddChild(_goalsTabButton);
		// Last: the trainer's rank, its count shown only once there is a standing.
		_trainerTabButton = DeckTab(GameText.Get("setup.screen.trainer.tab"), out var trainerCount, GameText.Get("setup.screen.trainer.tip"));
		// The count label is emptied and hidden when there is no rank, so a stale number is never
		// left showing.
		trainerCount.Text = _rank?.Rank.Rank.ToString(CultureInfo.InvariantCulture) ?? "";
		trainerCount.Visible = _rank != null;
		_trainerTabButton.Pressed += () => ShowTab(trainer: true);
		head.AddChild(_trainerTabButton);
	}

	// The partner buttons: fill, clear, and, with a collection, the friend slot.
	void PartnerButtons(Container head)
	{
		var fill = TapButton(_collection != null ? GameText.Get("setup.screen.deck.fill") : GameText.Get("setup.screen.deck.fill-gaps"), _collection != null ? GameText.Get("setup.screen.deck.fill-tip") : GameText.Get("setup.screen.deck.fill-gaps-tip"), 17);
		fill.Pressed += FillGaps;
		head.AddChild(fill);
		var clear = TapButton(GameText.Get("setup.screen.deck.clear"), GameText.Get("setup.screen.deck.clear-tip"), 17);
		// Clearing the deck also drops the pending note so it does not outlive the deck it
		// described.
		clear.Pressed += () => { _deck.Clear(); _note = null; Changed(); };
		head.AddChild(clear);
		_partnerHead.Add(fill);
		_partnerHead.Add(clear);
		if (_collection != null)
		{
			var friend = TapButton(GameText.Get("setup.screen.deck.friend"), GameText.Get("setup.screen.deck.friend-tip"), 17);
			friend.Pressed += OpenFriendSlot;
			head.AddChild(friend);
			_partnerHead.Add(friend);
			_friendButton = friend;
		}
	}

	// A dimmed, wrapping caption under a tab's title.
	static Label HeadSub(string text)
	{
		var l = CareerTheme.Text(text, CareerTheme.LabelSemi, 15, CareerTheme.Muted);
		l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		// A minimum width of 1 lets the autowrapping label shrink inside its container instead of
		// holding the width of its longest line.
		l.CustomMinimumSize = new Vector2(1, 0);
		return l;
	}

	// The tabs' heads and bodies: each tab's title lines go into head and its list into body, for
	// goals, natures, abilities and looks.
	void TabHeads(Container head, Container body)
	{
		// The Goals tab's head: title and caption, and the button that switches to seeing all goals.
		var goalsHead = HBox(12);
		goalsHead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		head.AddChild(goalsHead);
		_goalsHead = goalsHead;
		// Negative spacing draws the caption tight under the title.
		var pieces = VBox(-2);
		pieces.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		pieces.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		goalsHead.AddChild(pieces);
		// The titles start empty and are filled in when the tab is shown.
		_goalsTitle = CareerTheme.Text("", CareerTheme.Display, 24);
		pieces.AddChild(_goalsTitle);
		_goalsSub = HeadSub("");
		pieces.AddChild(_goalsSub);
		// The all-goals button, right of the heading; each press redraws the deck.
		_goalsAllButton = TapButton("", GameText.Get("setup.screen.goals.all-tip"), 17);
		_goalsAllButton.Pressed += () => { _goalsAll = !_goalsAll; RefreshDeck(); };
		goalsHead.AddChild(_goalsAllButton);
		_goalsBody = VBox();
		_goalsBody.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		body.AddChild(_goalsBody);
		// The natures tab: its title column and its list.
		var naturesHead = HBox(12);
		naturesHead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		head.AddChild(naturesHead);
		_naturesHead = naturesHead;
		_naturesTitles = VBox();
		_naturesTitles.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		_naturesTitles.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		naturesHead.AddChild(_naturesTitles);
		_naturesBody = VBox();
		_naturesBody.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		body.AddChild(_naturesBody);
		// Abilities, laid out the same way as natures.
		var abilitiesHead = HBox(12);
		abilitiesHead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		head.AddChild(abilitiesHead);
		_abilitiesHead = abilitiesHead;
		_abilitiesTitles = VBox();
		_abilitiesTitles.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		_abilitiesTitles.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		abilitiesHead.AddChild(_abilitiesTitles);
		_abilitiesBody = VBox();
		_abilitiesBody.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		body.AddChild(_abilitiesBody);
		// Looks: title and caption, then its list.
		var looksHead = VBox(-2);
		looksHead.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		looksHead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		head.AddChild(looksHead);
		_looksHead = looksHead;
		_looksTitle = CareerTheme.Text("", CareerTheme.Display, 24);
		looksHead.AddChild(_looksTitle);
		_looksSub = HeadSub("");
		looksHead.AddChild(_looksSub);
		_looksBody = VBox();
		_looksBody.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		body.AddChild(_looksBody);
	}
}
