/*
 * Builds a skin preview panel with three parts: a row of look pickers, a row of jump, pause and
 * new-race buttons with a status label, and a 16:9 sub-viewport that hosts one RaceView at a time.
 * Show stores the species, skin and wear and calls Build. Build frees any earlier view, makes a
 * new one for the picked course and the current seed, applies the pickers through SetLooks, and
 * adds it to the viewport. Later picks go through Relook, which reapplies SetLooks to the live
 * view. Jump and ShowStatus use the followed racer's index from the view to seek and to report its
 * placing. _seed is shared: New race and a successful win search change it, and Build races with
 * it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Design.Skins;
using Skin = TorsaTec.Design.Skins.Skin;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>Previews a skin on a running race: a course raced from the gates with the racer
/// wearing the skin, under looks picked above it (hour, weather, colour vision, who wears the
/// skin, or no skin at all). Hour, weather and wearers are applied to the race that is on;
/// vision is set on the view at once.
///
/// The jump row seeks to the moments a skin is seen at; WIN hunts for a race the racer wins
/// when it doesn't win this one.</summary>
public partial class SkinTrackView : VBoxContainer
{
    public OptionButton Hour => _hour;
    public OptionButton WeatherPicker => _weather;
    public OptionButton Sight => _vision;
    public OptionButton Wearing => _wearers;
    public CheckBox Without => _without;
    public Button JumpButton(string moment) => _jumps[moment];
    public Control Race => _viewport.GetParent<Control>();

    /// <summary>
    /// False whenever nothing is racing, since the panel starts with no view and Stop clears it.
    /// Otherwise it asks the view for the moment on the followed racer.
    /// </summary>
    public bool Has(string moment) => _view != null && _view.MomentAt(_view.Follow, moment) != null;

    private OptionButton _course, _hour, _weather, _vision, _wearers;
    private CheckBox _without;
    private Button _pause;
    private Label _status;
    private SubViewport _viewport;
    private RaceView _view;
    private IReadOnlyList<CourseInfo> _courses = System.Array.Empty<CourseInfo>();
    private IReadOnlyList<Species> _roster = System.Array.Empty<Species>();
    private readonly System.Collections.Generic.Dictionary<string, Button> _jumps = new();
    private Species _species;
    private Skin _skin;
    private string _wear;
    /// <summary>
    /// Stays at 15 until New race or a win search replaces it, so the first race on each course is
    /// the same race every time.
    /// </summary>
    private ulong _seed = 15;

    /// <summary>
    /// SetLooks treats item 1 as the "every racer it fits" choice, so this order must match that
    /// check.
    /// </summary>
    private static readonly string[] Wearers = { "This racer", "Every racer it fits" };

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 8);

        _courses = CourseInfo.All;
        var pickers = DesignerTheme.Flow(8);

        _course = Picker("The course to race on", _courses.Select(c => c.Name + " (" + c.RegionName + ")"),
            Build);
        // FindIndex gives -1 when no course has that key, and the picker then keeps item 0, which
        // Picker selected.
        var indigo = _courses.ToList().FindIndex(c => c.Key == "indigo-grand-prix");
        if (indigo >= 0) _course.Select(indigo);
        pickers.AddChild(_course);

        // Item 0 means no override. SetLooks subtracts 1, so item k maps to RaceView.Hours[k-1].
        _hour = Picker("The hour the course is raced at (the 3D view)",
            new[] { "Course's own hour" }.Concat(RaceView.Hours.Select(Title)), Relook);
        pickers.AddChild(_hour);

        // Items after the first follow Enum.GetNames order, and SetLooks indexes Enum.GetValues
        // with Selected - 1; both list the members in the same order.
        _weather = Picker("The weather all race long (the look only: the race runs as it was)",
            new[] { "Race's own weather" }.Concat(System.Enum.GetNames<Weather>()), Relook);
        pickers.AddChild(_weather);

        // This picker has no leading "own" item, so Selected indexes SkinVision.Kinds directly,
        // here and in SetLooks.
        _vision = Picker("How the race looks to players who see colour differently",
            SkinVision.Kinds.Select(k => k == "normal" ? "Normal sight" : SkinVision.Label(k) + " sight"),
            () =>
            {
                if (_view != null) _view.Vision = SkinVision.Kinds[_vision.Selected];
            });
        pickers.AddChild(_vision);

        _wearers = Picker("Who wears the skin", Wearers, Relook);
        pickers.AddChild(_wearers);

        _without = new CheckBox
        {
            Text = "Without the skin",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "The racer's own look in the same race, to compare",
        };
        _without.Toggled += _ => Relook();
        pickers.AddChild(_without);

        AddChild(pickers);

        var jumps = DesignerTheme.Flow(8);
        jumps.AddChild(DesignerTheme.Text("JUMP TO", DesignerTheme.Bold, 13, DesignerTheme.AccentInk));
        foreach (var m in RaceView.Moments)
        {
            var jump = new Button
            {
                Text = m == "gates" ? "Gates" : SkinMoments.Label(m),
                FocusMode = Control.FocusModeEnum.None,
                TooltipText = m switch
                {
                    "gates" => "The start of the race",
                    "win" => "The racer's win (finds a race it wins)",
                    _ => "A moment before the racer's " + SkinMoments.Label(m).ToLowerInvariant(),
                },
            };
            // Each button keeps its own moment, because a C# foreach variable is fresh on every
            // pass.
            jump.Pressed += () => Jump(m);
            _jumps[m] = jump;
            jumps.AddChild(jump);
        }

        _pause = new Button
        {
            Text = "Pause",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Stop or start the race",
        };
        _pause.Pressed += () =>
        {
            _view?.TogglePause();
            // The label is read after the toggle, so it names what the next press will do.
            _pause.Text = _view?.Paused == true ? "Play" : "Pause";
        };
        jumps.AddChild(_pause);

        var reroll = new Button
        {
            Text = "New race",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Another race on this course, with another field",
        };
        reroll.Pressed += () =>
        {
            // Picks a seed from 1 to 999999 (the upper bound is exclusive). Build then races again
            // from the gates with the same species, skin and looks.
            _seed = (ulong)System.Random.Shared.NextInt64(1, 1000000);
            Build();
        };
        jumps.AddChild(reroll);

        _status = DesignerTheme.Text("", DesignerTheme.Semi, 14, DesignerTheme.Soft);
        jumps.AddChild(_status);

        AddChild(jumps);

        var aspect = new AspectRatioContainer
        {
            Ratio = 16f / 9,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var container = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(480, 270) };
        // The race renders at 1280x720 in its own 3D world. The container stretches that image to
        // its size, but never below 480x270.
        _viewport = new SubViewport { OwnWorld3D = true, HandleInputLocally = false, Size = new Vector2I(1280, 720) };
        container.AddChild(_viewport);
        aspect.AddChild(container);
        AddChild(aspect);
    }

    /// <summary>Races the species in the given skin. Does nothing when that species, skin and
    /// wear are already racing, so it may be called again and again.</summary>
    public void Show(Species species, Skin skin, string wear, IReadOnlyList<Species> roster)
    {
        _roster = roster;
        // The roster is stored before the early return, so a later Relook with "every racer it
        // fits" sees the newest roster. The skin is compared by reference, so passing the same
        // object again never rebuilds the race.
        if (_view != null && _species?.Key == species.Key && _wear == wear && ReferenceEquals(_skin, skin))
            return;
        _species = species;
        _skin = skin;
        _wear = wear;
        Build();
    }

    public void Stop()
    {
        _view?.QueueFree();
        _view = null;
        // Clearing _species makes Build, Relook and Jump do nothing until Show is called. Because
        // _view is null, the next Show always rebuilds.
        _species = null;
    }

    /// <summary>Races again from the gates, with the picked course, the picked looks, and the
    /// skin on the racer.</summary>
    private void Build()
    {
        // Course picks or New race made before Show only change the stored choices; New race still
        // changes _seed.
        if (_species == null || _skin == null) return;
        _view?.QueueFree();
        _view = new RaceView
        {
            Attract = true,
            Quiet = true,
            Cutaways = true,
            Player = _species.Key,
            CourseKey = _courses.Count > 0 ? _courses[Math.Max(0, _course.Selected)].Key : "indigo-grand-prix",
            Seed = _seed,
            Field = new[] { _species.Key },
        };
        _view.UsePlaytest();
        SetLooks(_view);
        _viewport.AddChild(_view);
        _view.Following = _species.Name;
        _pause.Text = "Pause";
        ShowStatus();
    }

    private void SetLooks(RaceView view)
    {
        // For example, Selected 2 gives Hours[1], and Selected 0 gives null, which means the
        // course's own hour.
        view.HourLook = _hour.Selected > 0 ? RaceView.Hours[_hour.Selected - 1] : null;
        view.WeatherLook = _weather.Selected > 0
            ? System.Enum.GetValues<Weather>()[_weather.Selected - 1]
            : null;
        view.Vision = SkinVision.Kinds[Math.Max(0, _vision.Selected)];
        // A null Wear races everyone in their own look. Otherwise Wear maps species keys to the
        // wear: with item 1 every roster species whose Id the skin Fits gets it, and otherwise
        // only the followed species does.
        view.Wear = _without.ButtonPressed || _species == null
            ? null
            : _wearers.Selected == 1
                ? _roster.Where(s => _skin.Fits(s.Id)).ToDictionary(s => s.Key, _ => _wear)
                : new() { [_species.Key] = _wear };
    }

    /// <summary>A look changed on screen: it is applied to the race that is on, without a new
    /// seed.</summary>
    private void Relook()
    {
        // Picks made before the view is ready are skipped here, but SetLooks still reads them in
        // the next Build.
        if (_view == null || !_view.IsNodeReady()) return;
        SetLooks(_view);
        _view.Relook();
        _view.Following = _species?.Name;
        ShowStatus();
    }

    private void Jump(string moment)
    {
        if (_view == null || !_view.IsNodeReady() || _species == null) return;
        var to = _view.Follow;
        if (moment == "win" && _view.MomentAt(to, "win") == null)
        {
            // The racer doesn't win this race: look for a seed on this course where it does.
            var key = _species.Key;
            // The predicate is true when the racer at placing 0 is this species. The status text
            // below counts the 30 as races tried.
            var seed = _view.FindSeed(r => r.Racers[r.Placings[0]].Species.Key == key, 30);
            if (seed == null)
            {
                _status.Text = _species.Name + " won none of the next 30 races here: try another course.";
                return;
            }
            // Storing the seed in _seed as well means a later Build on this course repeats the
            // winning race. It also lets ShowStatus report the new seed through _view.Seed.
            _seed = _view.Seed = seed.Value;
            _view.StartRace(_view.CourseKey, seed.Value);
            _view.Following = _species.Name;
            // Follow is read again because the followed racer's index belongs to the new race.
            to = _view.Follow;
        }

        var when = _view.MomentAt(to, moment);
        if (when != null)
        {
            // ShowStatus brings back the placing line that an earlier failed jump may have
            // replaced.
            _view.Seek(when.Value);
            ShowStatus();
        }
        else
            _status.Text = moment switch
            {
                "signature" => _species.Name + " doesn't use a signature move in this race: New race tries another.",
                "overtake" => _species.Name + " doesn't overtake in this race: New race tries another.",
                _ => $"No {SkinMoments.Label(moment).ToLowerInvariant()} for {_species.Name} in this race: New race tries another.",
            };
    }

    private void ShowStatus()
    {
        if (_species == null || _view == null || _view.Follow < 0) return;
        // Placings lists racer indices in finishing order, so the position of the followed index
        // is the zero-based place. For example, position 2 prints "3rd".
        var at = System.Array.IndexOf(_view.Result.Placings, _view.Follow);
        _status.Text = $"Race {_view.Seed}: {_species.Name} finishes {Ordinal(at + 1)} of {_view.Result.Racers.Length}";
    }

    /// <summary>The place as an ordinal: 1st, 2nd, 3rd, 11th.</summary>
    private static string Ordinal(int n) =>
        n + (n % 100 is 11 or 12 or 13 ? "th" :
            (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });

    /// <summary>
    /// Item 0 is selected before the handler is attached, so building a picker never runs its
    /// callback. The callback ignores the index and reads Selected itself.
    /// </summary>
    private static OptionButton Picker(string tip, IEnumerable<string> items, System.Action picked)
    {
        var pick = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = tip };
        foreach (var item in items) pick.AddItem(item);
        pick.Select(0);
        pick.ItemSelected += _ => picked();
        return pick;
    }

    /// <summary>
    /// Expects a non-empty string, because s[0] is read without a check.
    /// </summary>
    private static string Title(string s) => char.ToUpperInvariant(s[0]) + s[1..];
}
