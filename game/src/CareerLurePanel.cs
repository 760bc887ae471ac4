using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using Colors = Godot.Colors;

namespace TorsaTec.Game;

/// <summary>The lure icon in the panel's header; dimmed when no lure can be spent.</summary>
public partial class CareerLureIcon : Control
{
    public bool Dim;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }
}

/// <summary>The "lure one for tomorrow" overlay on the Hub: one card per featured Pokémon of the current offer
/// (<see cref="CareerNotices.Offer"/>), a you-own note on each, and a card for keeping the wild. Picking is instant and
/// commits when the player closes the panel — backing out still keeps whatever was chosen.</summary>
public partial class CareerLurePanel : ColorRect
{
	public ContentPack Pack;
	public CareerContent Content;
	public CareerCollection Collection;
	public string Chosen;          // null = the wild
	private bool _closing;
	private readonly List<(CareerCard Card, string Species)> _cards = new();

	public event Action<string> Picked;

	/// <summary>
	/// With no collection (dev mode) the count is unbounded, so CanChoose stays true and the title
	/// still formats a number.
	/// </summary>
	private int Lures => Collection?.Lures ?? int.MaxValue;
	private bool CanChoose => Collection == null || Collection.Lures > 0;  // the adventure hub lets you spend a lure; dev mode is consequence-free

	public override void _Ready()
	{
		Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.3f : 0.55f);
		// Stops clicks reaching the Hub underneath while the overlay is open.
		MouseFilter = MouseFilterEnum.Stop;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(center);

		var win = new PanelContainer { CustomMinimumSize = new Vector2(860, 0) };
		win.AddThemeStyleboxOverride("panel", CareerTheme.Window(26, 18));
		center.AddChild(win);
		var col = CareerSetupScreen.VBox(14);
		win.AddChild(col);

		// Header: the lure icon beside the title and the subtitle.
		var head = CareerSetupScreen.HBox(12);
		col.AddChild(head);
		head.AddChild(new CareerLureIcon { CustomMinimumSize = new Vector2(44, 44), SizeFlagsVertical = SizeFlags.ShrinkCenter, Dim = !CanChoose });
		var titles = CareerSetupScreen.VBox(0);
		titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		head.AddChild(titles);
		titles.AddChild(CareerTheme.Text(Collection == null ? GameText.Get("lure.title.dev") : GameText.Format("lure.title", CareerTheme.Args(("n", Lures.ToString(CultureInfo.InvariantCulture)))), CareerTheme.Display, 32));
		titles.AddChild(CareerTheme.Text(Collection == null ? GameText.Get("lure.panel.sub.dev") : CanChoose ? GameText.Get("lure.panel.sub.spend") : GameText.Get("lure.panel.sub.none"), CareerTheme.LabelSemi, 16, CareerTheme.Muted));

		// The offer: the cards of this season's rotation (CareerNotices.Offer).
		var featured = CareerNotices.Offer(Content, Collection);
		var row = CareerSetupScreen.HBox(12);
		col.AddChild(row);
		foreach (var f in featured)
		{
			row.AddChild(Card(f));
		}

		row.AddChild(NoneCard());

		// The season line, then what rotates in next.
		var period = Content.Lures;
		col.AddChild(Line(GameText.Format("lure.panel.season", (long)period.Stay)));
		var nexts = Next(featured);
		if (nexts.Count > 0)
		{
			col.AddChild(Line(GameText.Format("lure.panel.next", CareerTheme.Args(("names", GameText.List(nexts)))), CareerTheme.Muted));
		}

		// Done: commits the choice.
		var actions = CareerSetupScreen.HBox(12);
		col.AddChild(actions);
		actions.AddChild(CareerSetupScreen.Spacer());
		var done = CareerSetupScreen.MakeButton(GameText.Get("lure.done"), true, 24);
		done.CustomMinimumSize = new Vector2(220, CareerTheme.Tap(64));
		done.TooltipText = GameText.Get("lure.done-tip");
		done.Pressed += Close;
		actions.AddChild(done);

		// Runs after every card is in _cards, so the initial Chosen value (null by default) is
		// highlighted on open.
		Restyle();

		// Opens slightly larger (overshoot) with a fade-in.
		win.Resized += () => win.PivotOffset = win.Size / 2;
		win.Scale = new Vector2(0.94f, 0.94f);
		win.Modulate = new Color(1, 1, 1, 0);
		var intro = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
		intro.TweenProperty(win, "scale", Vector2.One, 0.30);
		intro.TweenProperty(win, "modulate:a", 1.0, 0.18);
	}

	private static Label Line(string text, Color? color = null)
	{
		var label = CareerTheme.Text(text, CareerTheme.LabelSemi, 16, color);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.CustomMinimumSize = new Vector2(800, 0);
		return label;
	}

	private List<string> Next(IReadOnlyList<FeaturedPokemon> now)
	{
		var all = Content.Lures.FeaturedList;
		// When the whole list already fits in the current offer, nothing new rotates in, so no
		// "next" line is shown.
		if (all.Length <= now.Count)
		{
			return [];
		}

		// The next show in the rotation.
		var size = Math.Clamp(Content.Lures.Offer, 1, all.Length);
		// The next offer starts one rotation step past the current one: with 3 hauls, an offer of
		// 3 and 10 featured, start = (3 + 1) * 3 % 10 = 2. The product is taken in long so a large
		// haul count cannot overflow before the modulo.
		var start = (int)((long)((Collection?.Hauls.Count ?? 0) + 1) * size % all.Length);
		return Enumerable.Range(0, size).Select(i => all[(start + i) % all.Length]).Select(f => GameText.SpeciesName(Pack, f.Species)).ToList();
	}

	// A lure card: portrait, name, where it is, and the tier chip beside a new/owned note (dev games not counted).
	private CareerCard Card(FeaturedPokemon f)
	{
		var species = Pack.Species.FirstOrDefault(s => s.Key == f.Species);
		var card = new CareerCard { Enabled = CanChoose, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
		foreach (var s in new[] { "left", "right", "top", "bottom" })
		{
			pad.AddThemeConstantOverride("margin_" + s, 10);
		}

		card.AddChild(pad);
		var col = CareerSetupScreen.VBox(4);
		pad.AddChild(col);
		var stage = CareerSetupScreen.HBox(0);
		stage.Alignment = BoxContainer.AlignmentMode.Center;
		col.AddChild(stage);
		stage.AddChild(new CareerWildFace { Portrait = species != null ? CareerArt.Portrait(species, shiny: false) : null, Frame = CareerLureLook.Lure, Face = 84 });
		var name = CareerTheme.Text(SpeciesName(f).ToUpperInvariant(), CareerTheme.Display, 22);
		name.HorizontalAlignment = HorizontalAlignment.Center;
		name.ClipText = true;
		col.AddChild(name);
		var where = CareerTheme.Text(GameText.Format("lure.card.at", CareerTheme.Args(("facility", CareerShown.Shown(Content.GetFacility(f.Facility)).ToUpperInvariant()))), CareerTheme.Label, 14, CareerTheme.Muted);
		where.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(where);

		var notes = CareerSetupScreen.HBox(6);
		notes.Alignment = BoxContainer.AlignmentMode.Center;
		col.AddChild(notes);
		var entry = Content.WildRegion?.For(f.Facility).FirstOrDefault(e => e.Species == f.Species);
		// A species missing from the facility's wild table falls back to the "rare" tier.
		var rarity = entry?.Rarity ?? "rare";
		var tier = CareerWildLook.Tier(rarity);
		notes.AddChild(CareerTheme.Chip(CareerWildLook.TierName(Content.WildRules.Tier(rarity)?.Name ?? rarity, rarity).ToUpperInvariant(), tier, 12, CareerTheme.TextOn(tier)));
		// Owned counts are only shown for a real collection; dev games show no new/owned chip.
		var owned = Collection?.Of(f.Species).Count ?? 0;
		if (Collection != null)
		{
			notes.AddChild(owned == 0 ? CareerTheme.Chip(GameText.Get("lure.card.new"), CareerEggLook.New, 12, Colors.White)
				: CareerTheme.Chip(GameText.Format("lure.card.owned", CareerTheme.Args(("n", owned.ToString(CultureInfo.InvariantCulture)))), CareerTheme.Skin.Light ? CareerTheme.Inset.Darkened(0.1f) : CareerTheme.FrameMid, 12, CareerTheme.Muted));
		}

		card.TooltipText = GameText.Format("lure.card.tip", CareerTheme.Args(("name", SpeciesName(f)), ("facility", CareerShown.Shown(Content.GetFacility(f.Facility)))));
		card.Chosen += () => Choose(f.Species);
		_cards.Add((card, f.Species));
		return card;
	}

	private string SpeciesName(FeaturedPokemon f)
	{
		return GameText.SpeciesName(Pack, f.Species);
	}

	// The last card: keep the wild.
	private CareerCard NoneCard()
	{
		var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ShrinkBegin, CustomMinimumSize = new Vector2(150, 0) };
		var col = CareerSetupScreen.VBox(4);
		col.Alignment = BoxContainer.AlignmentMode.Center;
		card.AddChild(col);
		var name = CareerTheme.Text(GameText.Get("lure.none.title"), CareerTheme.Display, 22);
		name.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(name);
		var note = CareerTheme.Text(Collection == null ? GameText.Get("lure.none.dev") : GameText.Get("lure.none.keep"), CareerTheme.Label, 14, CareerTheme.Muted);
		note.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(note);
		card.Chosen += () => Choose(null);
		_cards.Add((card, (string)null));  // null = keep the wild
		return card;
	}

	private void Choose(string species)
	{
		// Keeping the wild (null) is always allowed, even with no lures left; only a featured pick
		// needs a lure.
		if (species != null && !CanChoose)
		{
			return;
		}

		Chosen = species;
		Restyle();
	}

	// The chosen card warms on the lure palette; the unchosen ones rest on the inset, un-glowing.
	private void Restyle()
	{
		foreach (var (card, species) in _cards)
		{
			// The wild card is stored with a null species, so it matches when Chosen is null;
			// exactly one card is highlighted at a time.
			var picked = species == Chosen;
			card.AddThemeStyleboxOverride("panel", CareerTheme.Box(picked ? new Color(CareerLureLook.Lure, CareerTheme.Skin.Light ? 0.16f : 0.22f) : CareerTheme.Inset, picked ? CareerLureLook.Lure : null, radius: CareerTheme.Skin.Radius));
			// Featured cards are faded when no lure can be spent; the wild card always stays at
			// full strength.
			card.Modulate = species != null && !CanChoose ? new Color(1, 1, 1, 0.55f) : Colors.White;
		}
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Back declines too — the choice is already down.
		if (Controls.Back(e) || Controls.Accept(e))
		{
			// Marks the input handled first so the Hub behind the overlay does not also act on the
			// same Back or Accept.
			GetViewport().SetInputAsHandled();
			Close();
		}
	}

	// The choice is reported once, right here, so a closed panel — Done, Back/Esc, or any other route — has always made it.
	private void Close()
	{
		// Done and Back/Accept can both reach here in the same frame, and QueueFree only frees at
		// frame end; the flag keeps Picked from firing twice.
		if (_closing)
		{
			return;
		}

		_closing = true;
		// Picked is raised with whatever is chosen at close time, null meaning the wild, so
		// backing out still reports the current pick.
		Picked?.Invoke(Chosen);
		QueueFree();
	}
}
