/*
 * Holds the state of CareerScreen: option defaults, int markers that start at -1, and readonly
 * collections of reports, answers, cards, stat blocks and popup controls that stay with the
 * instance.
 */
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerScreen : Control
{
    private string _deckArg = "auto";
    private int _bondArg = 1;
    private bool _rumorArg = true;
    private double _turnDelay = 1.2;
    private string _slot = "current";
    private float _raceSpeed = 1f;
    /// <summary>
    /// Starts as the shared empty array, so it is not null before it is first assigned.
    /// </summary>
    private double[] _raceShots = System.Array.Empty<double>();
    /// <summary>
    /// A one-element array holding 0, so element 0 exists from the start.
    /// </summary>
    private int[] _calendarAt = { 0 };
    private readonly HashSet<int> _calendarDemoDone = new();
    private int[] _goalsAt = { 0 };
    private readonly HashSet<int> _goalsDemoDone = new();
    private int _racesShotTurn = -1;
    private readonly List<TurnReport> _reports = new();
    private readonly List<EventResult> _answers = new();
    private int _shotIn = -1;
    private readonly List<CareerFacilityCard> _cards = new();
    private readonly List<CareerStatBlock> _stats = new();
    private double _bondAfterShot = -1;
    private readonly List<(CareerAction action, CareerCard card)> _extraCards = new();
    /// <summary>
    /// Starts at -1 rather than 0, so it never equals a first index of 0.
    /// </summary>
    private int _evolveSettled = -1;
    private int _shopSettled = -1;
    private int _useSettled = -1;
    private int _momentShotIn = -1;
    private string _momentShotName = "";
    private readonly HashSet<string> _momentShotsTaken = new();
    private readonly Dictionary<ulong, List<Control>> _popsAt = new();
}
