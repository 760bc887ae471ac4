/*
 * Builds a modal sheet for starting a free race: a pageable strip of Hall racer cards, a name line
 * and build panel for the picked racer, course and field rows, and a Race button. The constructor
 * restores the last racer and field from a FreeRaceMemory, and _Ready builds the layout before
 * Pick fills it. Each change of racer, build, course or field goes through Remember, which folds
 * the current choices into the memory record and saves it. Go saves once more and hands a
 * HallLineup and the featured course to the menu. Escape is handled here only to shut an open swap
 * menu or course picker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// The Race tab's sheet: the Hall racer line-up with the one you race pinned,
/// the course with its field, and a big Race when you're set. Remembered, so
/// each visit opens where you left it.
public partial class FreeRaceSheet : Control
{
    /// <summary>
    /// Invariant culture, so counts format the same in every locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly MenuScreen _menu;
    private readonly ContentPack _pack;
    private readonly IReadOnlyList<HallEntry> _racers;
    /// <summary>
    /// Cards are added in _racers order, and Pick matches them by index, so the two lists must stay
    /// aligned.
    /// </summary>
    private readonly List<FreeChip> _cards = [];
    /// <summary>
    /// An immutable record: Remember replaces it with a changed copy each time rather than editing
    /// it.
    /// </summary>
    private FreeRaceMemory _memory;
    private HallEntry _racer;
    private string _field; // "random" | "hall"

    private SheetScale _s;
    private Label _name;
    private Label _courseValue;
    private Label _fieldValue;
    private TurnArrow _courseArrow;
    private CourseThumb _courseThumb;
    /// Who's racing: grade and cups, same words as the racer cards.
    private HBoxContainer _sub;
    private Control _who;
    private FreeRacerBuild _build;
    private FreeChip _race;
    private FreeChip _courseRow;
    private FreeChip _fieldRow;
    private CoursePicker _picker;
    private ScrollContainer _strip;
    /// <summary>
    /// Set once Go runs and never cleared, so a second tap can't start a second race.
    /// </summary>
    private bool _going;

    /// A swap step to open on the build once the sheet is up.
    public int OpenSwap = -1;
    /// Go on its own once the sheet is up, so the dev viewer can be asked for
    /// the whole race screen.
    public bool AutoGo;
    public bool Going => _going;

    public FreeRaceSheet(MenuScreen menu, IReadOnlyList<HallEntry> racers, FreeRaceMemory memory)
    {
        _menu = menu;
        _pack = menu.Pack;
        _racers = racers;
        _memory = memory;
        // Only the choices are restored here; no controls exist until _Ready builds them.
        _racer = memory.RacerIn(racers);
        _field = memory.Field;
    }

    /// The chosen course at hand — the first one when the pick is off it,
    /// so a stale savefile still loads a race.
    Course CourseNow => _pack.Courses.FirstOrDefault(c => c.Key == _menu.Featured.Key) ?? _pack.Courses[0];

    /// How many Hall racers join you; 12 lanes, the CPU takes the rest.
    int Others => Math.Min(_racers.Count - 1, 11);

    public override void _Ready()
    {
        AddToGroup("plays_upright"); // built in canvas units from the start
        _s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        // The backdrop is darker on dark skins, and it stops the mouse so clicks can't reach the
        // menu underneath.
        var dim = new ColorRect { Color = new(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var keep = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        keep.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(keep);
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1, 22, 22, shadow: true));
        keep.AddChild(panel);

        Vector2 keepSafe = MenuSheet.KeepSafe(keep, this, _s);
        // Usable width is the canvas less a 40-unit margin and the safe-area inset.
        float fit = _s.Canvas.X - 40 - keepSafe.X;
        bool wide = _s.Wide && _s.Phone;
        // For example, with fit at 1300 a wide phone gets 1180, while a desktop with fit at 900
        // gets 560.
        float body = wide ? Math.Min(fit, 1180) : Math.Min(fit, _s.Phone ? 1000 : 560);
        var stack = MenuStyle.VBox(10);
        stack.CustomMinimumSize = new(body, 0);
        panel.AddChild(stack);

        var head = MenuStyle.HBox(12);
        stack.AddChild(head);
        var titleLabel = MenuStyle.Title(GameText.Get("free-race.title"), _s.T(30));
        titleLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(titleLabel);
        head.AddChild(MenuStyle.Caps(GameText.Get("free-race.hall"), _s.T(14), MenuStyle.Light));
        head.AddChild(MenuSheet.CloseButton(_s, _menu.CloseModal));

        // Wide: the racer strip, who and build on the left, course, field and
        // Race beside them; otherwise it all stacks in one column.
        var left = MenuStyle.VBox(10);
        // Unless wide, right is the same box as left, so the course, field and Race rows stack
        // under the build.
        var right = left;
        if (wide)
        {
            var columns = MenuStyle.HBox(24);
            stack.AddChild(columns);
            left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            left.SizeFlagsStretchRatio = 1.5f;
            columns.AddChild(left);
            right = MenuStyle.VBox(10);
            right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            right.Alignment = BoxContainer.AlignmentMode.End; // the rows sit at the foot of the column
            columns.AddChild(right);
        }
        else
        {
            stack.AddChild(left);
        }

        left.AddChild(RacerStrip());
        left.AddChild(Who());
        _build = new(_s, _pack, this);
        // Every edit in the build panel is saved straight away.
        _build.Changed += Remember;
        left.AddChild(_build);

        var chips = MenuStyle.HBox(6);
        chips.MouseFilter = MouseFilterEnum.Ignore;
        chips.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _courseArrow = new() { Ink = MenuStyle.Accent, CustomMinimumSize = new(_s.T(18), _s.T(18)) };
        _courseThumb = new() { Width = 1.6f, Pad = 2, Edge = MenuStyle.Ink, Shadow = false, CustomMinimumSize = new(_s.T(60), _s.T(34)) };
        chips.AddChild(_courseArrow);
        chips.AddChild(_courseThumb);
        _courseRow = Row(GameText.Get("free-race.course"), out _courseValue, chips);
        _courseRow.Chosen += OpenCourses;
        right.AddChild(_courseRow);
        // With no other Hall racer there is no field row; Refresh returns early in the same case,
        // so _fieldRow and _fieldValue are touched only when they exist.
        if (Others > 0)
        {
            _fieldRow = Row(GameText.Get("free-race.field"), out _fieldValue);
            _fieldRow.Chosen += ToggleField;
            right.AddChild(_fieldRow);
        }
        right.AddChild(RaceButton());

        // Must come after every control is built, since Pick writes to the cards, name, build and
        // rows; with first set it calls Refresh instead of Remember, so merely opening the sheet
        // writes no file.
        Pick(_racer, first: true);
        _race.CallDeferred(Control.MethodName.GrabFocus);
        // Deferred so the build panel has finished its own setup before a swap step opens on it.
        if (OpenSwap >= 0) Callable.From(() => _build.OpenSwaps(OpenSwap)).CallDeferred();
        // The IsInsideTree check covers the sheet being closed during the 1.5-second wait.
        if (AutoGo) GetTree().CreateTimer(1.5).Timeout += () => { if (IsInsideTree()) _race.Choose(); };

        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(panel, dim);
    }

    /// The whole line-up side by side on one line, with arrows to page it
    /// once the cards don't fit.
    Control RacerStrip()
    {
        var row = MenuStyle.HBox(6);
        var arrowL = Arrow("‹", -1);
        var arrowR = Arrow("›", 1);
        _strip = new()
        {
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            FollowFocus = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Cards follow the canvas: a physical floor would hang them off the
        // strip's clip at high phone scales.
        int size = _s.Phone ? Math.Max(52, _s.TapFloor - 14) : 52;
        // The strip is as tall as a card plus 28 units for the padding around it.
        _strip.CustomMinimumSize = new(0, size + 28);
        var hold = MenuStyle.HBox(6);
        var pad = MenuStyle.Pad(4, 6, 4, 6);
        pad.AddChild(hold);
        _strip.AddChild(pad);
        // The arrows show only once the cards overflow the strip.
        bool Overflows() => pad.GetCombinedMinimumSize().X > _strip.Size.X + 1;
        void Arrows()
        {
            arrowL.Visible = arrowR.Visible = Overflows();
        }
        foreach (var h in _racers)
        {
            var sp = _pack.FindSpecies(h.Species);
            var card = new FreeChip { Stripe = false, Cursor = false, PadX = 8, PadY = 8, Fill = 3 };
            card.AddChild(MenuStyle.Portrait(sp, size, h.Shiny));
            card.TooltipText = GameText.Format("free-race.racer-tip", new KeywordArgs()
                .Set("racer", GameText.SpeciesName(_pack, h.Species))
                .Set("grade", h.Grade)
                .Set("cups", MenuWords.Cups(MenuWords.CupCount(h, _menu.Content))));
            var entry = h;
            // Each card's handler picks its own line-up entry.
            card.Chosen += () => Pick(entry);
            hold.AddChild(card);
            _cards.Add(card);
        }
        row.AddChild(arrowL);
        row.AddChild(_strip);
        row.AddChild(arrowR);
        // Deferred because the strip has no width until it has been laid out.
        Callable.From(Arrows).CallDeferred();
        return row;
    }

    FreeChip Arrow(string glyph, int dir)
    {
        var chip = new FreeChip { Stripe = false, Cursor = false, PadX = 8, PadY = 2, Visible = false, CustomMinimumSize = new(_s.H(34), 0) };
        chip.AddChild(MenuStyle.Title(glyph, _s.T(26), MenuStyle.Muted));
        // Each tap pages by 80% of the strip's width in the arrow's direction: a 600-unit strip
        // moves 480.
        chip.Chosen += () => _strip.ScrollHorizontal += (int)(_strip.Size.X * 0.8f) * dir;
        return chip;
    }

    /// Name, then the same grade-and-cups line the cards show at a glance.
    Control Who()
    {
        _who = MenuStyle.HBox(12);
        _who.MouseFilter = MouseFilterEnum.Pass;
        _name = MenuStyle.Title("", _s.T(26), MenuStyle.Ink);
        _sub = MenuStyle.HBox(0);
        _sub.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _who.AddChild(_name);
        _who.AddChild(_sub);
        // Tap the name to see its Hall line.
        CareerRankLook.TapShows(_who);
        return _who;
    }

    void Pick(HallEntry h, bool first = false)
    {
        _racer = h;
        for (int i = 0; i < _cards.Count; i++)
            _cards[i].On = _racers[i] == h;
        _name.Text = GameText.SpeciesName(_pack, h.Species).ToUpperInvariant();
        ShowSub(h);
        _who.TooltipText = CareerRankLook.Wrap(
            HallOfFame.Line(h, _menu.Content, _pack), 62);
        var pick = _memory.PickFor(h);
        // A saved style counts only if it parses and names a defined RunningStyle; a null pick
        // fails TryParse, and a numeric string such as "99" parses but fails IsDefined, so either
        // case falls back to the racer's Hall style.
        bool own = Enum.TryParse(pick.Style, out RunningStyle st) && Enum.IsDefined(st);
        _build.Show(h, own ? st : h.Style, pick.Moves, CourseNow);
        if (!first) Remember(); else Refresh();
    }

    /// Who's racing, as the cards say it: grade and cups won.
    void ShowSub(HallEntry h)
    {
        foreach (var c in _sub.GetChildren())
        {
            // The old line is detached before being freed, so it leaves the layout at once and
            // repeated picks never stack lines.
            _sub.RemoveChild(c);
            c.QueueFree();
        }
        int cups = MenuWords.CupCount(h, _menu.Content);
        // N0 with invariant culture groups thousands, so 1234 cups reads "1,234".
        var words = new KeywordArgs().Set("grade", h.Grade).Set("n", cups.ToString("N0", Inv));
        _sub.AddChild(MenuWords.Line(GameText.Get("free-race.who-line", cups), _s.T(14), MenuStyle.Light,
            words, new KeywordContext(id => id == "cup" ? new KeywordArgs().Set("value", cups.ToString("N0", Inv)) : null)));
    }

    /// <summary>
    /// Builds a tappable row: a caps key, a value label handed back through value for Refresh to
    /// fill, an optional extra control, and a chevron.
    /// </summary>
    FreeChip Row(string label, out Label value, Control extra = null)
    {
        var row = new FreeChip
        {
            Stripe = false, Cursor = false, PadX = 14, PadY = 6,
            CustomMinimumSize = new(0, _s.H(48)), SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var line = MenuStyle.HBox(12);
        var key = MenuStyle.Caps(label, _s.T(12));
        // A fixed key width keeps the values of stacked rows lined up.
        key.CustomMinimumSize = new(_s.Phone ? 110 : 62, 0);
        key.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.AddChild(key);
        value = MenuStyle.Body("", _s.T(16), MenuStyle.Ink);
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        value.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Long values trim with an ellipsis rather than widening the row.
        value.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        value.ClipText = true;
        line.AddChild(value);
        if (extra != null) line.AddChild(extra);
        line.AddChild(MenuStyle.Title("›", _s.T(26), MenuStyle.Muted));
        row.AddChild(line);
        return row;
    }

    FreeChip RaceButton()
    {
        // Lit and filled from the start, so the button always stands out as the main action.
        _race = new FreeChip
        {
            Stripe = false, Cursor = false, PadX = 18, PadY = 8,
            Fill = 1, On = true,
            CustomMinimumSize = new(0, _s.H(58)), SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var l = MenuStyle.Title(GameText.Get("free-race.race"), _s.T(28), MenuStyle.OnAccent);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _race.AddChild(l);
        _race.Chosen += Go;
        return _race;
    }

    void Refresh()
    {
        var c = _menu.Featured;
        // The text comes from _menu.Featured itself, while the arrow, thumbnail and tooltip use
        // CourseNow, which falls back to the first course.
        _courseValue.Text = GameText.Format("race.course-value",
            new KeywordArgs().Set("course", c.Title).Set("length", c.Length.ToString("N0", Inv)));
        var course = CourseNow;
        _courseArrow.Handed = course.Handed;
        _courseThumb.Course = course;
        _courseRow.TooltipText = CourseWords.Line(course);
        if (Others <= 0) return;
        // With 4 other Hall racers this gives size 12, racers 5 and cpu 7; at 11 others the cpu
        // count is 0 and the all-Hall wording is used.
        var args = new KeywordArgs()
            .Set("size", 12.ToString(Inv))
            .Set("racers", (Others + 1).ToString(Inv))
            .Set("cpu", (12 - Others - 1).ToString(Inv));
        _fieldValue.Text = _field == "random" ? GameText.Format("free-race.field-random", args)
            : Others >= 11 ? GameText.Format("free-race.field-hall", args)
            : GameText.Format("free-race.field-hall-cpu", args);
        _fieldRow.TooltipText = _field == "random" ? GameText.Get("free-race.field-tip-random") : GameText.Get("free-race.field-tip-hall");
    }

    void OpenCourses()
    {
        // The picker closes either through Close (CloseCourses) or through Picked below.
        _picker = new() { Current = _menu.Featured, Close = CloseCourses, Pack = _pack };
        _picker.Picked += c =>
        {
            if (_picker != null) MenuSheet.Dismiss(_picker);
            _picker = null;
            // Nothing here sets _menu.Featured; Refresh and Remember read it after this event, so
            // they see the new course only once the event's handlers have run.
            CourseChanged?.Invoke(c);
            _build.CourseChanged(CourseNow);
            Refresh();
            Remember();
            // Deferred so focus returns to the course row after the picker has gone.
            _courseRow.CallDeferred(Control.MethodName.GrabFocus);
        };
        AddChild(_picker);
    }
    public event System.Action<CourseInfo> CourseChanged;

    void ToggleField()
    {
        // Flips between the two values; any other stored value becomes "random".
        _field = _field == "random" ? "hall" : "random";
        Refresh();
        Remember();
    }

    void Remember()
    {
        // Moves are stored only when customised and the style only when it differs from the Hall
        // style; null means use the racer's own.
        var pick = new RacerPick(
            _build.Custom ? _build.Moves : null,
            _build.Style == _racer.Style ? null : _build.Style.ToString());
        // The overall choices are set first, then the per-racer pick is merged in by With.
        _memory = _memory with { Racer = FreeRaceMemory.KeyOf(_racer), Course = _menu.Featured.Key, Field = _field };
        _memory = _memory.With(_racer, pick);
        FreeRaceFile.Save(_memory);
    }

    void Go()
    {
        // Guards against a second Chosen before the race screen takes over.
        if (_going) return;
        _going = true;
        // Saved before leaving, so the next visit reopens on this setup.
        Remember();
        // An all-Hall field takes the first 11 other racers in line-up order; a random field
        // passes no rivals.
        var rivals = _field == "hall"
            ? _racers.Where(h => h != _racer).Take(11).ToArray()
            : [];
        var racer = new HallLineup(_racer, _build.Style, _build.Custom ? _build.Moves : null,
            rivals);
        _menu.RaceHall(_menu.Featured, racer);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape or ui_cancel shuts the deepest open step: a swap menu first, then the course
        // picker; with neither open the event is left unhandled.
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }
            || e.IsActionPressed("ui_cancel"))
        {
            if (_build.SwapsOpen) // a swap menu before the sheet
            {
                GetViewport().SetInputAsHandled();
                MenuSound.Play("back");
                _build.CloseSwaps(); // stays open — Escape only shuts the deeper step
                return;
            }
            if (_picker != null && GodotObject.IsInstanceValid(_picker)) // the picker before the sheet
            {
                GetViewport().SetInputAsHandled();
                MenuSound.Play("back");
                CloseCourses();
            }
        }
    }

    void CloseCourses()
    {
        // Already null when Picked has dismissed the picker, so a later Escape or Close does
        // nothing.
        if (_picker == null) return;
        MenuSheet.Dismiss(_picker);
        _picker = null;
        _courseRow.CallDeferred(Control.MethodName.GrabFocus);
    }
}
