using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The race screen's HUD.
///
/// This is an overlay, not a screen: a CanvasLayer drawn over the race view.
/// </summary>
public partial class Hud : CanvasLayer
{
    // ---- Wiring ----------------------------------------------------------

    RaceView _view;
    RaceResult _result;

    // Fed by RaceView.
    Label _clock, _weather;
    CourseMap _map;
    SignatureCutIns _cutIns;
    AbilityCallouts _callouts;
    EffectBadges _badges;
    MoveCallout _move;
    ChargeCallout _charge;

    IReadOnlyList<RaceEffect> _effects = Array.Empty<RaceEffect>();
    bool[] _near = Array.Empty<bool>();
    /// <summary>
    /// Parallel arrays start empty instead of null, so code reading their Length before the first
    /// standings update gets zero rather than throwing.
    /// </summary>
    int[] _board = Array.Empty<int>();
    int[] _boardRank = Array.Empty<int>();

    /// <summary>Metres a car creeps forward once its race is run.</summary>
    const double PassMetres = 1.0;

    // The who's-who card.
    IntroCard _intro;

    /// <summary>The big standings card: every racer, tappable to follow.</summary>
    readonly List<StandingRow> _rows = new();
    // Controls node
    Control _standings;
    VBoxContainer _feed;
    ResultsPanel _results;
    PanelContainer _topBar, _standingsPanel, _feedPanel, _controls, _rulesPanel;
    /// <summary>Whether the post-race panel has already been put up.</summary>
    bool _resultsShown;
    // Controls node
    OptionButton _courses;
    LineEdit _seed;
    Button _pause, _rules, _camera, _restart, _followYours;
    HBoxContainer _speeds;
    // Rule toggles.
    CheckBox _duels, _latePacing, _moves, _skills, _items, _abilities,
        _corners, _struggles, _obstacles, _signatures, _plans, _terrains,
        _itemAbilities, _pressure, _cornerSkills, _fieldMoves,
        _regrowth, _itemClause;
    readonly List<(CheckBox shown, CheckBox was)> _ruleSwitches = new();
    readonly List<Button> _speedButtons = new();
    readonly bool _phone;
    int _tap = -1;
    int _text = -1;
    float _grow = 1f;
    Vector2 _fitFor;
    AudioControls _audio;
    Button _watchBack, _speedStep;
    // Setup panel
    PanelContainer _setupPanel;
    Control _root;
    PanelContainer _watchChip;
    HBoxContainer _watchWhat, _watchKey;
    readonly List<(Button thumb, bool named, float scale)> _thumbs = new();
    /// <summary>
    /// Playback multipliers, slowest first, so index 0 is normal speed.
    /// </summary>
    static readonly float[] Speeds = { 1f, 2f, 4f, 8f };
    public static readonly Color ShinyGold = new("f6e05e");
    /// <summary>
    /// A signature counts as shown only when the view shows it and the cutaway is not taking it; a
    /// null cutaway yields null, which is not true, so it never blocks.
    /// </summary>
    bool SignatureShown(int i) => _view.ShowsSignature(i) && _view.Cutaway?.Takes(i) != true;
    RecapMoment _watching;
    /// <summary>How long the held key has been down, for the hover card.</summary>
    double _heldFor = -1;
    Task<RaceResult> _ghostTask;
    RaceResult _without;
    static bool? _feedOn;
    string _tapShots;
    int _tapStep;
    double _tapFor;
    bool _statsArg;
    bool _toTheLine;
    int _followBefore = -1;
    int _tapArg = -1;

    const double WatchAfter = 6.0;
    const double LineSeconds = 6.0;
    const float LineSpeed = 16.0f;
    const double FinishHold = 2.0;
    const double TagSeconds = 4.0;
    const int SlimPad = 6;
    /// <summary>A button's height, with its text.</summary>
    const int FootButton = 26;
    /// <summary>The column's width on a wide screen, in logical pixels.</summary>
    const float FeedWidth = 400f;
    /// <summary>Height of the lane the big subtitle card floats over.</summary>
    const float SubtitleLane = 360f;
    const string SettingsPath = "user://settings.cfg";
    const double BadgeMetres = 20.0;
    const double StaminaMetres = 10.0;
    const double GainSeconds = 3.0;

    // Desk rows
    const int DeskRows = 4;
    Button _deskAll;
    bool _deskOpen;
    bool _deskSnap;

    // Mini standings
    const int MiniRows = 4;
    const float ColumnGap = 8f;
    (float Left, float Top, float Right, float Bottom) _safe;
    YouCard _you;
    Label _toGo;
    Button _allButton;
    ColorRect _dim;
    Control _cardShown;
    ColorRect _cardScrim;
    bool _allOpen;
    bool _snapRows;
    Rect2 _miniRect;

    // ---- Construction ----------------------------------------------------

    public Hud() {}

    public Hud(RaceView view)
    {
        _view = view;
        // Layer 10 draws this overlay above the race view on the default layer.
        Layer = 10; // over the race view, under nothing of its own
        // Phone floors are read only when the view is already in the scene tree; otherwise _phone,
        // _text and _tap keep their defaults and the desktop layout is used.
        if (_view.IsInsideTree()) (_phone, _text, _tap) = PhoneScreen.Floors(_view);
        // Text scale grows with the phone's text floor and never drops below 1. A floor of 18
        // gives 18 / 15 = 1.2; a floor of 12 stays at 1.
        if (_phone) _grow = Math.Max(1f, _text / 15f);
        // The hovered element is drawn 1.2 times the phone scale, so a grow of 1.2 makes it 1.44.
        if (_phone) _big = _grow * 1.2f; // the hovered one, held widest
        // Build runs after the phone scales are set, so every control it makes is sized with them.
        Build();
    }

    static StyleBox Panel(float alpha = 0.94f) => UiTheme.Window(alpha, 10, 6);

    static Label MakeLabel(string text, int size = 17, Color? color = null,
        Font font = null)
        => UiTheme.Text(text, font ?? UiTheme.LabelSemi, size, color);

    // ---- What the HUD needs the race to carry -----------------------------

    float _big = 1f;

    /// <summary>Tap a spot's centre from a feed script: "callout", "pill", "badge", "field" or "row-N".</summary>
    public void Tap(string what)
    {
        Vector2? spot;
        switch (what)
        {
            case "callout": spot = _move.Spot(false); break;
            case "pill": spot = _move.Spot(true); break;
            case "badge": spot = _badges.FirstBadge(); break;
            case "field": spot = _allButton?.GetGlobalRect().GetCenter(); break;
            default:
                // The text after "row-" must parse as an int; "row-x" or "row-" taps nothing.
                spot = what.StartsWith("row-", StringComparison.Ordinal)
                    && int.TryParse(what.Substring(4), out var racer)
                    && Row(racer) is Control row
                        ? row.GetGlobalRect().GetCenter()
                        : (Vector2?)null;
                break;
        }
        // Unknown names, a row index out of range, a hidden row or a missing field button all end
        // here with a log line and no input sent.
        if (spot is not Vector2 at)
        {
            GD.Print("Hud: nothing to tap for " + what);
            return;
        }
        // The spot is in canvas coordinates; the viewport's final transform maps it to screen
        // pixels, which is what injected mouse events carry.
        var screen = _root.GetViewport().GetFinalTransform() * at;
        // A press followed by a release at the same point, so controls that act on release see a
        // full click.
        foreach (var down in new[] { true, false })
        {
            var click = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down };
            click.Position = screen;
            // Both positions are set so handlers reading either one get the same point.
            click.GlobalPosition = screen;
            Input.ParseInputEvent(click);
        }
        GD.Print($"Hud: tapped {what} at {screen}");
    }

    /// <summary>Racer's standing row, for a tap to land on.</summary>
    public Control Row(int racer)
        => racer >= 0 && racer < _rows.Count && _rows[racer].IsVisibleInTree() ? _rows[racer] : null;

    /// <summary>Mark a racer's row as the rival.</summary>
    public void MarkRival(int racer, string name)
    {
        // Out-of-range racer indices are ignored rather than throwing.
        if (racer >= 0 && racer < _rows.Count) _rows[racer].MarkRival(name);
    }

    /// <summary>The post-race panel.</summary>
    public ResultsPanel Results => _results;

    int _standingsIndex = -1;

    /// <summary>Watch a recap moment back.</summary>
    public void WatchMoment(RecapMoment m) => Watch(m);

    /// <summary>Whether a moment is being watched back rather than run.</summary>
    public bool WatchingMoment => _watching != null;

    /// <summary>Leave watch mode, back to the results.</summary>
    public void BackFromMoment() => BackToResults();
}
