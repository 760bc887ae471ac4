/*
 * Holds the fixed screen points, gate positions and lookup tables that CareerCamp uses, plus its
 * per-run bookkeeping fields, several of which start at -1. A demo helper polls the newest
 * dialogue for a visible evolve button, clicks it and then quits, or quits once polling gives up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;
using Godot;

namespace TorsaTec.Game;

public partial class CareerCamp : Control
{
	static readonly Vector2 Nurse = new(552, 134);
	static readonly Vector2[] CoachSpots =
	{
		new(266, 196), new(240, 184), new(234, 210),
		new(398, 196), new(424, 184), new(430, 210),
	};
	static readonly Vector2 WestGate = new(-18, 178);
	static readonly Vector2 EastGate = new(668, 206);
	static readonly Rect2 Screen = new(0, 0, 1280, 720);
	static readonly string[] MonthNames =
		{ "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
	/// <summary>
	/// Four thresholds, the same count as the four FanSpots.
	/// </summary>
	static readonly int[] FanSteps = { 1000, 5000, 15000, 40000 };
	static readonly Vector2[] FanSpots = { new(296, 124), new(366, 126), new(316, 140), new(386, 146) };
	static readonly Vector2 Stall = new(398, 70);

	int _useSettled = -1, _teachSettled = -1, _coachVisitShown = -1;
	string _deckArg = "auto";
	int _bondArg = 1;
	bool _rumorArg = true;
	double _turnDelay = 1.2;
	string _slot = "current";
	float _raceSpeed = 2f;
	double[] _raceShots = Array.Empty<double>();
	readonly List<TurnReport> _reports = new();
	int _shotIn = -1;
	readonly List<CampMon> _partners = new();
	readonly List<CampStat> _stats = new();
	int _shopSettled = -1, _evolutionShown = -1;
	readonly List<PeopleFigure> _fans = new();
	int _guideTurn = -1, _tourRaceAfter = -1, _demoPaddock = -1;
	(int Turn, IReadOnlyList<string>? Moves) _paddockMoves = (-1, null);
	int _demoCardOnly = -1;
	string _demoCardMark = "partner";
	int _demoRaces = -1, _botTo = -1;
	readonly List<CampRowSpot> _spots = new();
	readonly List<(Control Tile, CampRowChoice Choice)> _places = new();
	IReadOnlyList<CampSpot> _rowSpots = Array.Empty<CampSpot>();
	IReadOnlyList<CampRowChoice> _rowOrder = Array.Empty<CampRowChoice>();
	int _viewTurn = -1, _signatureShown = -1;

	/// <summary>
	/// Re-polls every 0.2 s; starting from tries 0, calls 0 through 40 each reschedule, so it gives
	/// up after about 8.2 s, at tries 41.
	/// </summary>
	void WaitForEvolveButton(int tries)
	{
		// Only direct children of _fx are checked, and the most recently added dialogue wins.
		var picked = _fx.GetChildren(false).OfType<CampDialogue>().LastOrDefault();
		// Searches all descendants, compares trimmed text with the localized label and skips
		// hidden buttons; a missing dialogue leaves this null.
		var evolve = picked?.FindChildren("*", "Button", true, false)
			.OfType<Button>().FirstOrDefault(b => b.Text.Trim() == GameText.Get("camp.bag.evolve") && b.IsVisibleInTree());
		if (evolve is not null) { DemoAfter(0.8, () => DemoClick(evolve, 9.5, () => GetTree().Quit())); return; }
		if (tries > 40) { GetTree().Quit(); return; }
		DemoAfter(0.2, () => WaitForEvolveButton(tries + 1));
	}
	void QuitNow() => GetTree().Quit();
	/// <summary>
	/// Uses a one-shot SceneTree timer, so the action runs once after s seconds.
	/// </summary>
	void AfterSeconds(double s, Action a) { GetTree().CreateTimer(s).Timeout += a; }

}
