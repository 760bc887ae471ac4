/*
 * Holds the state of the career setup screen: the chosen slot, racer, partner deck, two coach
 * picks, tile and chip controls keyed by the option they show, and cached per-racer numbers. It
 * also has helpers that filter species and cards against the chosen racer, and tab handlers that
 * route to ShowTab. `_racer` ties them together: the filters compare each species key to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen : Control
{
	private string _slot = "current";
	private int _bondArg = 1;
	private readonly List<System.ValueTuple<int, string>> _partnerNatureArgs = new();
	private readonly Dictionary<string, Control> _difficultyTiles = new();
	private string _racer = "";
	private readonly List<TorsaTec.Career.PartnerCard> _deck = new();
	private int _slots = 5;
	/// <summary>
	/// Fixed at two entries; an empty coach pick stays null.
	/// </summary>
	private readonly TorsaTec.Career.HallEntry[] _coaches = new TorsaTec.Career.HallEntry[2];
	private readonly Dictionary<TorsaTec.Career.Apt, Control> _aptTiles = new();
	private readonly Dictionary<TorsaTec.Sim.RunningStyle, Control> _styleTiles = new();
	private string _shownRacer = "";
	private string _text = "";
	private readonly List<Control> _partnerHead = new();
	private string _shownGrowthRacer = "";
	private readonly List<CareerCompanionCard> _cards = new();
	private readonly List<Label> _bondLabels = new();
	private readonly List<Control> _slotControls = new();
	private readonly List<System.ValueTuple<Button, TorsaTec.Career.Stat?>> _statChips = new();
	private readonly List<System.ValueTuple<Button, string>> _typeChips = new();
	/// <summary>
	/// Results are cached by species key plus traits, so each pair keeps one set of three arrays.
	/// </summary>
	private readonly Dictionary<System.ValueTuple<string, TorsaTec.Career.Traits>, System.ValueTuple<int[], int[], int[]>> _racerNumbers = new();
	private readonly List<CareerCard> _coachSlots = new();
	private bool _demoMore = true;
	private readonly Dictionary<PhoneTab, Button> _phoneTabs = new();
	private readonly Dictionary<PhoneTab, Control> _phoneBodies = new();
	private float _ppp = 1f;

	private static readonly string[] TypeOrder = { "normal", "fire", "water", "electric", "grass", "ice", "fighting", "poison", "ground", "flying", "psychic", "bug", "rock", "ghost", "dragon", "dark", "steel", "fairy" };
	/// <summary>
	/// These are Godot Button theme stylebox names.
	/// </summary>
	private static readonly string[] BrightBoxes = { "normal", "hover", "pressed" };
	/// <summary>
	/// These are Godot Button theme font color names.
	/// </summary>
	private static readonly string[] BrightInks = { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" };

	private string DefaultLead()
	{
		// With no collection loaded, the lead comes from the pack alone, using a seed from
		// NewSeed. Otherwise the collection decides the lead.
		if (_collection == null)
			return TorsaTec.Career.CareerHistory.DefaultSpecies(_pack, NewSeed());
		return TorsaTec.Career.CareerSetup.DefaultRacer(_pack, _collection);
	}

	private bool IsOtherSpecies(TorsaTec.Sim.Species s)
	{
		return s.Key != _racer;
	}

	private bool InPack(TorsaTec.Career.PartnerCard c)
	{
		// Returns false when the pack has no species with the card's key, including when the
		// pack's species list is empty.
		return _pack.Species.Any(s => s.Key == c.Species);
	}

	private TorsaTec.Career.PartnerCard FromCollection(TorsaTec.Career.PartnerCard c)
	{
		return TorsaTec.Career.CareerSetup.Card(_collection, c.Species, c.Nature);
	}

	private bool IsOtherCard(TorsaTec.Career.PartnerCard c)
	{
		// Returns true for any card whose species differs from the chosen racer, so the racer's
		// own card is dropped when filtering.
		return c.Species != _racer;
	}

	private bool IsOtherPick(TorsaTec.Career.PartnerCard c)
	{
		return c.Species != _racer;
	}

	private void OnPartnersTab()
	{
		// Partners passes every flag false. Each other tab sets exactly one flag in its own
		// position.
		ShowTab(false, false, false, false, false);
	}

	private void OnNaturesTab()
	{
		ShowTab(false, true, false, false, false);
	}

	private void OnTrainerTab()
	{
		ShowTab(false, false, false, true, false);
	}

	private void OnAbilitiesTab()
	{
		ShowTab(false, false, true, false, false);
	}

	private void OnGoalsTab()
	{
		ShowTab(true, false, false, false, false);
	}

	private void OnLooksTab()
	{
		ShowTab(false, false, false, false, true);
	}
}
