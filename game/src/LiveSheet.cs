using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Race live — see docs/features/16-live-racing.md. Three faces over one screen:
/// the quick queue (pick, go, get seated), a private room (make a room, share the code, start when
/// trainers are there), and the seat you've sat in until the sim is ready. A join code brings someone
/// straight to the second one: the same link shared on every surface, one face to every answer.
/// </summary>
public partial class LiveSheet : Control
{
    /// <summary>The fill insets a seat's chips take: the plain one and the accent one.</summary>
    enum GameState { Easy = 3, Idle = 4 }

    /// <summary>The sheet closes for a change of picks, or (the host) of the course:</summary>
    public event Action ChangePicks;
    public event Action ChangeCourse;

    // Layout — these mirror the roles of the other screens: a head, a one-finger bleed between the rows
    // and the frame, and the same breath between stacked things.
    private const int Bleed = 16, Over = 4, Under = 12;
    private const int FullRoom = 12;   // seats in a room
    private const double FakeEpoch = 1800000000000.0;
    private static Color Bad => MenuStyle.BadText;

    readonly MenuScreen _menu;
    readonly ContentPack _pack;

    /// <summary>The hall racer you race as, and the style you enter under:</summary>
    readonly HallEntry _racer;
    readonly RunningStyle _style;
    readonly string[] _moves = [];
    readonly LiveLine _line;
    readonly string _fake;        // a fabricated face to dress without a server
    readonly double _fakeFrom = Time.GetTicksMsec();
    string _join;                 // a code to fill and take on the face the sheet opens to
    SheetScale _s;
    bool _again;                  // race again: join the quick queue once the pick face is up
    bool _repick;                 // once you're seated in the room, send the pick
    LiveNow _now;                 // the latest probe: the gate, the box, the courses it runs
    LiveRaceInfo[] _races;        // your last races (nothing until the first answer)
    bool _busy;
    bool _keep;                   // hand the line over to the race that follows
    VBoxContainer _body;
    Label _title, _sub, _note;
    Control _liveChip, _head, _foot, _pad;
    LineEdit _codeField;
    ScrollContainer _scroll;

    readonly List<(Label Label, Func<string> Line)> _clocks = [];   // readouts ticked in _Process
    double _tick;
    string _shown = "";

    public LiveSheet(MenuScreen menu, IReadOnlyList<HallEntry> hall, bool again = false, bool repick = false,
        string fake = null, string join = null)
    {
        _menu = menu; _again = again; _repick = repick; _fake = fake; _join = join;
        _pack = GameContent.LoadPack(true);
        // A fake face never opens a line, so every _line use below tolerates null.
        _line = fake == null ? LiveLine.Get() : null;
        // A fake face with an empty hall borrows the sample hall so it still has a racer to show.
        if (fake != null && hall.Count == 0) hall = RaceFriendSheet.SampleHall(_pack);
        var memory = FreeRaceFile.Load();
        _racer = memory.RacerIn(hall);
        var course = _pack.Courses.FirstOrDefault(c => c.Key == menu.Featured.Key);
        // With no racer or no featured course in the pack, style stays default and moves stay
        // empty, and Pick is null when there is no racer.
        if (_racer == null || course == null) return;
        var pick = memory.PickFor(_racer);
        // A stored style that fails to parse or is not a defined member falls back to the racer's
        // own style.
        _style = Enum.TryParse<RunningStyle>(pick.Style, out var style) && Enum.IsDefined(style) ? style : _racer.Style;
        var species = _pack.GetSpecies(_racer.Species);
        var moves = pick.Moves;
        // Stored moves are used only if they still fit the species under the friend-race rules;
        // otherwise the racer's defaults for the featured course.
        _moves = moves != null && FriendRaces.MovesFit(_pack, species, moves, FriendRaces.Rules)
            ? moves : HallRacers.DefaultMoves(_pack, _racer, course, FriendRaces.Rules);
    }

    static bool SignedIn => OnlineService.Instance is { HasServer: true, SignedIn: true } o && o.SignedIn;

    /// <summary>The pick to race under — the hall racer with the chosen style and moves:</summary>
    private LivePick Pick => _racer == null ? null : new LivePick(_racer.Seed, _racer.Racer, _moves, CareerAction.StyleKey(_style));

    /// <summary>Your account, which is how the server knows the host and which seat is yours:</summary>
    private long MyAccount => _fake == null ? _line?.Me?.Account ?? 0 : 1;

    private string MyName => _fake == null ? _line?.Me?.Name ?? "" : Profile.Shown;

    /// <summary>What the line last said about your room (null when you're not in one):</summary>
    private LiveRoom Room => _fake == null ? _line?.Room : FakeRoom();

    /// <summary>The server's clock in millis — over the line's offset, a fabricated one for a fake face:</summary>
    private double ServerNow => _fake == null ? _line?.ServerNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : FakeNow;

    public override void _Ready()
    {
        AddToGroup("plays_upright");          // the dressed face stands upright whatever the screen turns to
        _s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;         // the taps around the card stop at the sheet

        // A dim scrim behind the card, lighter on a light skin:
        var dim = new ColorRect { Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var sheet = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        sheet.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(sheet);
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", MenuStyle.Card(1, 22, 18, true));
        sheet.AddChild(card);

        float max = _s.Canvas.X - 40;
        float width = _s.Wide ? Math.Min(max, _s.Phone ? 1180 : 1040) : Math.Min(max, _s.Phone ? 1000 : 560);
        var col = MenuStyle.VBox(Under);
        col.CustomMinimumSize = new Vector2(width, 0);
        card.AddChild(col);

        // The head the other sheets wear: big type, an action on the right, and the close that's always there.
        var row = MenuStyle.HBox(Under);
        _head = row;
        col.AddChild(row);
        _title = MenuStyle.Title(GameText.Get("live.title"), _s.T(30));
        row.AddChild(_title);
        _liveChip = LiveOverlay.LiveChip(_s.T(Under));       // while a race is yours, a live chip sits on every face
        _liveChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_liveChip);
        _sub = MenuStyle.Body("", _s.T(15), MenuStyle.Light);
        _sub.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _sub.VerticalAlignment = VerticalAlignment.Center;
        _sub.ClipText = true;
        _sub.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        row.AddChild(_sub);
        row.AddChild(MenuSheet.CloseButton(_s, _menu.CloseModal));

        // The stage is the scroll over the bleed, so nothing that loads pushes the head off:
        var pad = MenuStyle.Pad(-Bleed, -4, -Bleed, -Under);
        col.AddChild(pad);
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true, MouseFilter = MouseFilterEnum.Pass };
        pad.AddChild(_scroll);
        var inner = MenuStyle.Pad(Bleed, 4, Bleed, Under);
        inner.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(inner);
        _pad = inner;
        _body = MenuStyle.VBox(Under);
        _body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        inner.AddChild(_body);

        _note = MenuStyle.Para("", _s.T(15), Bad);
        _note.Visible = false;
        col.AddChild(_note);
        var foot = MenuStyle.Body(GameText.Get("live.foot"), _s.T(14), MenuStyle.Muted);
        foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(foot);
        _foot = foot;

        // A fake face dresses itself; otherwise the line opens and the probe starts before the first face:
        if (_fake != null)
        {
            // The fabricated gate closes 24 seconds after the sheet opened, on the same fake clock
            // as FakeNow.
            _now = new LiveNow(14, _menu.Featured.Key, (long)(_fakeFrom + FakeEpoch + 24000), 6, 23, 7);
            _races = FakeRaces();
        }
        else if (_line != null && SignedIn)
        {
            // Events are wired before Open so nothing the line says on opening is missed.
            _line.Changed += Refresh;
            _line.RaceSent += Go;
            _line.Refused += Refused;
            _line.Open();
            // Load is not awaited: the first face is built now and the probe's answer refreshes it
            // later.
            Load();
        }
        Refresh();

        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(card, dim);
    }

    public override void _ExitTree()
    {
        if (_line == null) return;
        // Handlers are detached first so a late line event cannot reach a freed sheet.
        _line.Changed -= Refresh; _line.RaceSent -= Go; _line.Refused -= Refused;
        // Closing shuts the line unless a race or a change of picks/course is taking it over,
        // which set _keep.
        if (!_keep) _line.Shut();
    }

    public override void _Process(double delta)
    {
        _tick += delta;
        // Readouts refresh four times a second rather than every frame.
        if (_tick < 0.25) return;
        _tick = 0;
        foreach (var (label, line) in _clocks)
            if (GodotObject.IsInstanceValid(label)) label.Text = line();
    }

    // ═══ the face ═══

    /// <summary>Which face to show, from the line's state (docs/features/16-live-racing.md):</summary>
    private string View()
    {
        // The fake faces map straight to views: "host" dresses the room face, anything else is
        // used as the view name itself.
        if (_fake != null) return _fake == "host" ? "room" : _fake == "out" ? "out" : _fake;
        if (!SignedIn || _line == null) return "out";
        // A dropped line is checked before the not-yet-on states, so a line that fell reads as
        // dropped rather than as still opening.
        if (_line.State == LiveLine.LineState.Dropped) return "dropped";   // before the wanting, or the line that just dropped reads "still getting ready":
        if (_line.State != LiveLine.LineState.On) return "opening";
        var race = _line.Race;
        // A race counts as on only until its end on the server's clock; after that the room (if
        // any) decides the face.
        if (race != null && _line.ServerNow < race.EndsAt) return "on";
        var room = _line.Room;
        if (room == null) return "pick";
        // Any room kind other than "quick" shows as a private room.
        return room.Kind == "quick" ? "gate" : "room";
    }

    private void Refresh()
    {
        if (!IsInsideTree()) return;
        var view = View();
        // A pending join code is sent once, the first time the pick face comes up, as a watcher;
        // clearing it keeps later refreshes from sending it again.
        if (_join != null && view == "pick") { _line.Send(new LiveJoin(_join, Watch: true)); _join = null; }
        // Race-again waits for the pick face and a pick; the flag clears before Quick so the next
        // refresh cannot queue twice, and the return skips building a face the queue answer will
        // replace.
        if (_again && view == "pick" && Pick != null)
        {
            _again = false;
            Quick();
            return;
        }
        // The pick can only be sent once the server lists your account in a seat; until then the
        // flag stays set and each refresh checks again.
        if (_repick && view == "room")
        {
            var mine = _line?.Room;
            if (mine != null && mine.Seats.Any(s => s.Account == MyAccount))
            {
                // The flag clears only when a pick exists to send, so a missing racer leaves it
                // pending.
                if (Pick is { } pick) { _repick = false; _line.Send(new LiveSetPick(pick)); }
            }
        }
        // Readouts are rebuilt with the face; clearing first stops _Process from ticking labels of
        // the torn-down face.
        _clocks.Clear();
        // RemoveChild before QueueFree takes the old nodes out of the layout at once, since
        // QueueFree alone frees them only at the end of the frame.
        foreach (var node in _body.GetChildren(false)) { _body.RemoveChild(node); node.QueueFree(); }
        _liveChip.Visible = view == "gate" || view == "room" || view == "on";
        switch (view)
        {
            case "out": SignedOut(); break;
            case "opening": Heading(GameText.Get("live.title"), ""); _body.AddChild(MenuStyle.Para(GameText.Get("live.note.opening"), _s.T(17), MenuStyle.Ink)); break;
            case "dropped": Dropped(); break;
            case "on": RaceOn(); break;
            case "pick": PickView(); break;
            case "gate": GateView(Room); break;
            case "room": RoomView(Room); break;
        }
        // A new face puts the focus on its first control, once it's built:
        if (view != _shown) CallDeferred(MethodName.FocusFirst);
        _shown = view;
        FitScroll();
    }

    private void FocusFirst()
    {
        // The code field gets focus only on the pick face when there is no racer, since joining to
        // watch is then the one thing to do.
        if (_codeField != null && GodotObject.IsInstanceValid(_codeField) && _shown == "pick" && Pick == null) _codeField.GrabFocus();
        else FindFirst<FreeChip>(_body)?.GrabFocus();
    }

    private static T FindFirst<T>(Node n) where T : Node
    {
        foreach (var child in n.GetChildren(false))
        {
            // A hidden control is passed over, though its children are still searched.
            if (child is T t && (child is not Control c || c.Visible)) return t;   // a hidden control steals nothing
            if (FindFirst<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    private void Heading(string title, string sub)
    {
        _title.Text = title.ToUpperInvariant();
        _sub.Text = sub;
    }

    /// <summary>
    /// The card keeps to the screen, and a tall column scrolls inside its bleed (the game-sheets rule).
    /// The sizes settle two frames behind, so it waits for them.
    /// </summary>
    private async void FitScroll()  // scroll room, not size_flags: a flag steals the column's height
    {
        // Control sizes settle a frame or two after a rebuild, so measuring earlier would read
        // stale heights.
        for (int i = 0; i < 2; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The await may outlive the sheet or its scroll, so both are checked before touching them.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || !GodotObject.IsInstanceValid(_scroll)) return;
        // The room left for the scroll is the canvas less the card margins, head, foot and a shown
        // note, never under 160; e.g. a 900 canvas with a 60 head, 40 foot and no note gives
        // 900-40-36-60-40-24 = 700.
        float room = Math.Max(160, _s.Canvas.Y - 40 - 36 - _head.Size.Y - _foot.Size.Y - (_note.Visible ? _note.Size.Y : 0) - 24);
        // The scroll is as tall as its content up to the room left, with the inner pad's top and
        // bottom margins added back.
        _scroll.CustomMinimumSize = new Vector2(0, Math.Min(_pad.GetCombinedMinimumSize().Y, room + Over + Under));
    }

    // ═══ the faces ═══

    /// <summary>Signed out: one thing to say (docs/features/16-live-racing.md — a face that cannot answer stays quiet):</summary>
    private void SignedOut()
    {
        Heading(GameText.Get("live.title"), "");
        _body.AddChild(MenuWords.Line(GameText.Get("live.signed-out"), _s.T(17), MenuStyle.Ink, null, null, false, true));
        var chip = Chip(GameText.Get("friends.sign-in"), accent: true, height: 54, width: _s.Phone ? 320 : 220);
        chip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        chip.Chosen += () => _menu.OpenAccount();
        _body.AddChild(chip);
    }

    /// <summary>The line dropped: say Race live couldn't finish getting ready, and give the way back in:</summary>
    private void Dropped()
    {
        Heading(GameText.Get("live.title"), "");
        _body.AddChild(MenuStyle.Para(_line?.Problem ?? GameText.Get("live.note.dropped"), _s.T(17), MenuStyle.Ink));
        bool update = _line is { NeedsUpdate: true } && Launcher.UpdatesHere;
        var retry = Chip(GameText.Get(update ? "home.update.update" : "live.try-again"), accent: true, height: 54, width: _s.Phone ? 320 : 220);
        retry.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        retry.Chosen += () => { if (update) Launcher.OpenFromGame(GetTree()); else _line?.Retry(); };
        _body.AddChild(retry);
    }

    /// <summary>Your race is on (docs/features/16-live-racing.md): watch it live:</summary>
    private void RaceOn()
    {
        var room = _line.Room;
        Heading(room?.Kind == "room" ? GameText.Format("live.room.title", new KeywordArgs().Set("code", room.Code ?? "")) : GameText.Get("live.quick.title"),
            CourseLine(room?.Course));
        _body.AddChild(MenuStyle.Para(GameText.Get("live.race-on"), _s.T(17), MenuStyle.Ink));
        var row = MenuStyle.HBox(10);
        var watch = Chip(GameText.Get("live.watch-now"), accent: true, height: 54, width: _s.Phone ? 320 : 220);
        watch.Chosen += () => { if (_line.Race is { } race) Go(race); };
        row.AddChild(watch);
        row.AddChild(LeaveChip());
        _body.AddChild(row);
    }

    // ═══ the pick screen ═══

    /// <summary>Pick or create (docs/features/16-live-racing.md): who you race as, what you race for, and how you get in:</summary>
    private void PickView()
    {
        Heading(GameText.Get("live.title"), "");

        // Wide, the racer sits beside what to do with it — the way the other sheets spend the wider screen;
        // on the phone they stack.
        _codeField = null;
        VBoxContainer left = MenuStyle.VBox(Under), right = left;
        if (_s.Wide)
        {
            var split = MenuStyle.HBox(28);
            _body.AddChild(split);
            left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            split.AddChild(left);
            right = MenuStyle.VBox(Under);
            right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            split.AddChild(right);
        }
        else _body.AddChild(left);
        left.AddChild(Racer());
        left.AddChild(QuickBox());
        right.AddChild(RoomBox());

        right.AddChild(MenuStyle.Caps(GameText.Get("live.races"), _s.T(13)));
        var races = MenuStyle.VBox(6);
        right.AddChild(races);
        if (LiveLaunch.Differed) races.AddChild(MenuStyle.Para(GameText.Get("menu.rules-differ"), _s.T(14), Bad));
        if (_races == null) races.AddChild(MenuStyle.Para(GameText.Get("menu.loading"), _s.T(15)));
        else if (_races.Length == 0) races.AddChild(MenuStyle.Para(GameText.Get("live.no-races"), _s.T(15)));
        else foreach (var race in _races.Take(_s.Phone && !_s.Wide ? 5 : 3)) races.AddChild(RaceRow(race));
    }

    /// <summary>Your racer up top (the hall — the boxed one the career can race under):</summary>
    private Control Racer()
    {
        var box = MenuStyle.VBox(8);
        var head = MenuStyle.HBox(8);
        box.AddChild(head);
        var label = MenuStyle.Caps(GameText.Get("friends.your-racer"), _s.T(13));
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(label);
        if (_racer == null)
        {
            // The boxed racer is the career's: no hall, no racer. Say what earns one, and what else there is to do:
            box.AddChild(MenuStyle.Para(GameText.Get("live.no-hall"), _s.T(16), MenuStyle.Ink));
            return box;
        }

        var change = Chip(GameText.Get("friends.change"), accent: false, height: 0, size: 13, padY: 2);
        change.TooltipText = GameText.Get("live.change-tip");
        change.Chosen += () => { _keep = true; QueueFree(); ChangePicks?.Invoke(); };
        head.AddChild(change);

        var row = MenuStyle.HBox(Under);
        box.AddChild(row);
        row.AddChild(MenuStyle.Portrait(_pack.FindSpecies(_racer.Species), _s.Phone ? Math.Max(56, _s.TapFloor) : 56, _racer.Shiny));
        var text = MenuStyle.VBox(0);
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.AddChild(MenuStyle.Title(GameText.SpeciesName(_pack, _racer.Species), _s.T(26), MenuStyle.Ink));
        text.AddChild(MenuWords.Line(GameText.Get("friends.racer-line"), _s.T(13), MenuStyle.Light,
            new KeywordArgs().Set("grade", _racer.Grade), null, true, false, null, null, ("style", MenuWords.StyleLink(_style, _s.T(13), true))));
        var moveLine = MenuStyle.Body(string.Join(" · ", _moves.Select(k => GameText.Name(_pack.GetMove(k)))), _s.T(14), MenuStyle.Light);
        moveLine.ClipText = true;
        moveLine.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(moveLine);
        row.AddChild(text);
        return box;
    }

    /// <summary>The quick queue's face: one tap, what the houses last said, and seated whenever a dozen are (docs/features/16-live-racing.md):</summary>
    private Control QuickBox()
    {
        var box = Well();
        var col = MenuStyle.VBox(6);
        box.AddChild(col);
        col.AddChild(MenuStyle.Caps(GameText.Get("live.quick.title"), _s.T(13)));
        col.AddChild(MenuStyle.Body(GameText.Get("live.quick.what"), _s.T(14), MenuStyle.Light));
        if (_now is { } now)
        {
            var course = MenuStyle.Title(CourseInfo.Get(now.Course)?.Title ?? now.Course, _s.T(20), MenuStyle.Ink);
            course.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(course);
            var gate = MenuStyle.Body("", _s.T(14), MenuStyle.Light);
            Clock(gate, () => GateLine(_now));
            col.AddChild(gate);
        }
        var go = Chip(GameText.Get("live.quick.go"), accent: true, height: 54);
        go.Chosen += () => Quick();
        // The button stays tappable when dimmed; Quick itself answers with the no-racer note.
        if (Pick == null) go.Modulate = new Color(1, 1, 1, 0.45f);   // dim, as any button without its action
        col.AddChild(go);
        return box;
    }

    /// <summary>What the gate reads (docs/features/16-live-racing.md): counting out, how many are racing, or first in:</summary>
    private string GateLine(LiveNow now)
    {
        if (now == null) return "";
        if (now.GateCloses > 0)
        {
            // Seconds left are clamped at zero; once the gate has closed the line falls through to
            // the racing count or first-in text.
            double left = Math.Max(0, (now.GateCloses - ServerNow) / 1000);
            if (left > 0)
                return GameText.Format("live.quick.gate", new KeywordArgs().Set("n", now.InGate.ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("time", Countdown(left)));
        }
        return now.Racing > 0 ? GameText.Format("live.quick.racing", now.Racing) : GameText.Get("live.quick.first");
    }

    /// <summary>The private room's face: make one, or take the code someone sent (docs/features/16-live-racing.md):</summary>
    private Control RoomBox()
    {
        var box = Well();
        var col = MenuStyle.VBox(8);
        box.AddChild(col);
        col.AddChild(MenuStyle.Caps(GameText.Get("live.room.label"), _s.T(13)));
        col.AddChild(MenuStyle.Body(GameText.Format("live.room.what", new KeywordArgs().Set("course", _menu.Featured.Title)), _s.T(14), MenuStyle.Light));
        var make = Chip(GameText.Get("live.room.make"), accent: false, height: 50);
        make.Chosen += () => Make();
        col.AddChild(make);
        col.AddChild(MenuStyle.Caps(GameText.Get("live.room.join-label"), _s.T(Under)));
        var fields = MenuStyle.HBox(8);
        _codeField = new LineEdit
        {
            PlaceholderText = "48213", MaxLength = 7, CustomMinimumSize = new Vector2(0, _s.H(54)),
            CaretBlink = true, Alignment = HorizontalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
        };
        _codeField.AddThemeFontOverride("font", MenuStyle.Data);
        _codeField.AddThemeFontSizeOverride("font_size", _s.T(28));
        _codeField.AddThemeColorOverride("font_color", MenuStyle.Ink);
        _codeField.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
        _codeField.AddThemeColorOverride("caret_color", MenuStyle.Accent);
        var fieldStyle = new StyleBoxFlat { BgColor = MenuStyle.Card(1, Bleed, Under, true).BgColor, BorderColor = MenuStyle.Mid, ContentMarginLeft = 12, ContentMarginRight = 12, AntiAliasing = true };
        fieldStyle.SetBorderWidthAll(2); fieldStyle.SetCornerRadiusAll(10);
        _codeField.AddThemeStyleboxOverride("normal", fieldStyle);
        var focus = (StyleBoxFlat)fieldStyle.Duplicate();
        focus.BorderColor = MenuStyle.Accent; focus.SetBorderWidthAll(3);
        _codeField.AddThemeStyleboxOverride("focus", focus);
        _codeField.GuiInput += e =>
        {
            // Escape in the field would otherwise be eaten by the edit; it is accepted here and
            // closes the sheet.
            if (e.IsActionPressed("ui_cancel") || e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
            { _codeField.AcceptEvent(); MenuSound.Play("back"); _menu.CloseModal(); }
        };
        // Enter in the field plays when you have a racer and watches when you don't.
        _codeField.TextSubmitted += _ => Join(watch: Pick == null);
        fields.AddChild(_codeField);
        var takePlay = Chip(GameText.Get("live.room.join"), accent: true, height: 54, width: 96);
        takePlay.Chosen += () => Join(false);
        if (Pick == null) takePlay.Modulate = new Color(1, 1, 1, 0.45f);   // playing needs your racer
        fields.AddChild(takePlay);
        var watchIt = Chip(GameText.Get("live.room.watch"), accent: false, height: 54, width: 96);
        watchIt.Chosen += () => Join(true);
        fields.AddChild(watchIt);
        col.AddChild(fields);
        return box;
    }

    /// <summary>One of your last races, and the way to watch it again:</summary>
    private Control RaceRow(LiveRaceInfo r)
    {
        var row = MenuStyle.HBox(10);
        // On a phone the portrait is three quarters of the tap floor but not under 44.
        int size = _s.Phone ? Math.Max(44, _s.TapFloor * 3 / 4) : 40;
        row.AddChild(MenuStyle.Portrait(_pack.FindSpecies(r.Species), size));
        var text = MenuStyle.VBox(0);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var title = MenuStyle.Title(CourseInfo.Get(r.Course)?.Name ?? r.Course, _s.T(17), MenuStyle.Ink);
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(title);
        // A place of zero or less means you watched rather than raced.
        string result = r.Place <= 0 ? GameText.Get("live.race.watched") : GameText.Format("live.race.place", r.Trainers, new KeywordArgs().Set("place", GameText.Ordinal(r.Place)));
        var line = MenuStyle.Body(r.Won ? GameText.Format("live.race.won", new KeywordArgs().Set("line", result)) : result, _s.T(14), r.Won ? MenuWords.ToneColor(Tone.Good) : MenuStyle.Light);
        line.ClipText = true;
        line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(line);
        row.AddChild(text);
        var watch = Chip(GameText.Get("menu.watch"), accent: false, height: 44, width: 96, size: 16);
        watch.Chosen += () => WatchAgain(r.Id);
        row.AddChild(watch);
        return row;
    }

    // ═══ the faces ═══

    /// <summary>
    /// Your seat in the quick queue (docs/features/16-live-racing.md): the gate, counting out.
    /// </summary>
    private void GateView(LiveRoom room)
    {
        Heading(GameText.Get("live.quick.title"), CourseLine(room.Course));
        // Wide, the gate sits beside the seats; narrow, they stack:
        Container row = _s.Wide ? MenuStyle.HBox(24) : MenuStyle.VBox(Under);
        _body.AddChild(row);
        var left = MenuStyle.VBox(10);
        left.SizeFlagsHorizontal = _s.Wide ? SizeFlags.Fill : SizeFlags.ShrinkCenter;
        left.CustomMinimumSize = new Vector2(_s.Wide ? 240 : 0, 0);
        row.AddChild(left);
        var ring = new GateRing
        {
            Left = () => room.GateCloses > 0 ? Math.Max(0, (room.GateCloses - ServerNow) / 1000) : 30,
            CustomMinimumSize = new Vector2(_s.Wide ? 180 : 150, _s.Wide ? 180 : 150),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        left.AddChild(ring);
        var count = MenuStyle.Title(GameText.Format("live.quick.count", new KeywordArgs().Set("n", room.Seats.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("seats", FullRoom.ToString(System.Globalization.CultureInfo.InvariantCulture))), _s.T(19), MenuStyle.Ink);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        left.AddChild(count);
        var how = MenuStyle.Para(GameText.Get("live.quick.how"), _s.T(14), MenuStyle.Light);
        how.HorizontalAlignment = HorizontalAlignment.Center;
        left.AddChild(how);
        var leave = LeaveChip();
        leave.SizeFlagsHorizontal = SizeFlags.Fill;
        left.AddChild(leave);
        var seats = Seats(room, false);
        seats.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(seats);
    }

    /// <summary>The private room (docs/features/16-live-racing.md): its code, whether you're in it, and starting it:</summary>
    private void RoomView(LiveRoom room)
    {
        // Host is decided by account, so the host controls show only on the host's own client.
        bool host = room.Host == MyAccount;
        var mine = room.Seats.FirstOrDefault(s => s.Account == MyAccount);
        // The header names who runs the room, as it stands:
        string hostName = room.Seats.FirstOrDefault(s => s.Account == room.Host)?.Name ?? (host ? MyName : "");
        Heading(GameText.Format("live.room.title", new KeywordArgs().Set("code", room.Code ?? "")),
            hostName.Length > 0 ? GameText.Format("live.room.host", new KeywordArgs().Set("name", hostName)) : "");
        Container row = _s.Wide ? MenuStyle.HBox(24) : MenuStyle.VBox(Under);
        _body.AddChild(row);

        var left = MenuStyle.VBox(10);
        left.CustomMinimumSize = new Vector2(_s.Wide ? 300 : 0, 0);
        row.AddChild(left);
        var code = MenuStyle.HBox(8);
        var digits = MenuStyle.Number(room.Code ?? "", _s.T(40), MenuStyle.Ink);
        digits.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        code.AddChild(digits);
        var copy = Chip(GameText.Get("live.room.copy"), accent: false, height: 44, width: 92, size: 15, padY: 6);
        copy.Chosen += () => { DisplayServer.ClipboardSet(room.Code ?? ""); Say(copy, GameText.Get("live.room.copied")); };
        code.AddChild(copy);
        left.AddChild(code);
        left.AddChild(MenuStyle.Para(GameText.Format("live.room.share", new KeywordArgs().Set("code", room.Code ?? "")), _s.T(14), MenuStyle.Light));
        var detail = Well();
        var dcol = MenuStyle.VBox(2);
        detail.AddChild(dcol);
        var courseRow = MenuStyle.HBox(8);
        var courseLabel = MenuStyle.Caps(GameText.Get("friends.course"), _s.T(Under));
        courseLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        courseRow.AddChild(courseLabel);
        if (host)
        {
            var change = Chip(GameText.Get("friends.change"), accent: false, height: 0, size: 13, padY: 2);
            change.Chosen += () => { _keep = true; QueueFree(); ChangeCourse?.Invoke(); };
            courseRow.AddChild(change);
        }
        dcol.AddChild(courseRow);
        var info = CourseInfo.Get(room.Course);
        var course = MenuStyle.Title(info?.Title ?? room.Course, _s.T(20), MenuStyle.Ink);
        course.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        dcol.AddChild(course);
        if (info != null) dcol.AddChild(MenuStyle.Body(GameText.Format("live.length", new KeywordArgs().Set("length", info.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))), _s.T(14), MenuStyle.Light));
        left.AddChild(detail);

        int ready = room.Seats.Count(s => s.Ready), gone = room.Seats.Length;
        // Not seated but with a pick: sending it takes a seat, accented for guests and plain for
        // the host beside Start.
        if (mine == null && Pick != null)
        {
            var send = Chip(GameText.Get("live.room.race-mine"), accent: !host, height: 50);
            send.Chosen += () => _line?.Send(new LiveSetPick(Pick));
            left.AddChild(send);
        }
        else if (mine != null && !host)
        {
            var ready0 = Chip(GameText.Get(mine.Ready ? "live.room.not-ready" : "live.room.ready"), accent: !mine.Ready, height: 54);
            // The button sends the opposite of the readiness it was built with; a refresh rebuilds
            // it with the new state.
            ready0.Chosen += () => _line?.Send(new LiveReady(!mine.Ready));
            left.AddChild(ready0);
        }
        if (host)
        {
            var start = Chip(GameText.Get("live.room.start"), accent: true, height: 54);
            start.Chosen += () => _line?.Send(new LiveStart());
            left.AddChild(start);
        }
        if (mine != null)
        {
            var step = Chip(GameText.Get("live.room.watch-instead"), accent: false, height: 42, size: 16, padY: 6);
            // A null pick gives up the seat and stays on as a watcher.
            step.Chosen += () => _line?.Send(new LiveSetPick(null));
            left.AddChild(step);
        }
        var count = MenuStyle.Para(GameText.Format("live.room.ready-line", new KeywordArgs().Set("ready", ready.ToString(System.Globalization.CultureInfo.InvariantCulture)).Set("n", gone.ToString(System.Globalization.CultureInfo.InvariantCulture))), _s.T(14), MenuStyle.Light);
        left.AddChild(count);
        if (room.Watching > 0) left.AddChild(MenuStyle.Body(GameText.Format("live.room.watching", room.Watching), _s.T(14), MenuStyle.Light));
        left.AddChild(LeaveChip());

        var seats = Seats(room, host);
        seats.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(seats);
    }

    private Control Seats(LiveRoom room, bool host)
    {
        var grid = new GridContainer { Columns = _s.Wide ? 3 : 2, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        foreach (var seat in room.Seats) grid.AddChild(Seat(seat, room, host));
        // Empty seats fill the grid up to twelve; a room over twelve gets none.
        for (int i = room.Seats.Length; i < FullRoom; i++) grid.AddChild(EmptySeat(room.Kind == "quick"));
        return grid;
    }

    private Control Seat(LiveSeat seat, LiveRoom room, bool host)
    {
        bool mine = seat.Account == MyAccount;
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var style = new StyleBoxFlat { BgColor = MenuStyle.Inset, ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6, AntiAliasing = true };
        style.SetCornerRadiusAll(10);
        if (mine) { style.BorderColor = MenuStyle.Accent; style.SetBorderWidthAll(2); }
        panel.AddThemeStyleboxOverride("panel", style);
        var row = MenuStyle.HBox(8);
        panel.AddChild(row);
        var species = seat.Species is { } key ? _pack.FindSpecies(key) : null;
        row.AddChild(MenuStyle.Portrait(species, 40));
        var text = MenuStyle.VBox(0);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var name = MenuStyle.Title(species != null ? GameText.SpeciesName(_pack, seat.Species) : GameText.Get("live.seat.picking"), _s.T(16), MenuStyle.Ink);
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(name);
        // The host tag shows only in private rooms; in the quick queue the host's seat reads as
        // any other.
        var who = MenuStyle.Body(seat.Account == room.Host && room.Kind == "room" ? GameText.Format("live.seat.host", new KeywordArgs().Set("name", seat.Name)) : mine ? GameText.Format("live.seat.you", new KeywordArgs().Set("name", seat.Name)) : seat.Name, _s.T(13), MenuStyle.Light);
        who.ClipText = true;
        who.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        text.AddChild(who);
        if (TeamRacers.ParseStyle(seat.Style) is { } style2)
        {
            var styleLine = MenuStyle.Caps(MenuWords.StyleName(style2), _s.T(11), MenuStyle.Muted);
            styleLine.ClipText = true;
            text.AddChild(styleLine);
        }
        row.AddChild(text);
        if (room.Kind == "room" && seat.Ready)
        {
            var ready = MenuStyle.IconRect("check", MenuWords.ToneColor(Tone.Good), 20);
            ready.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            ready.TooltipText = GameText.Get("live.seat.ready");
            row.AddChild(ready);
        }
        // The host may remove any seat but their own:
        if (host && !mine)
        {
            var drop = new FreeChip { Stripe = false, Cursor = false, PadX = 0, PadY = 0, Fill = (int)GameState.Easy, CustomMinimumSize = new Vector2(_s.H(34), _s.H(34)), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            var glyph = MenuStyle.IconRect("close", MenuStyle.Ink, _s.T(16));
            glyph.SizeFlagsHorizontal = glyph.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            drop.AddChild(glyph);
            // The host's own seat never gets a remove button.
            drop.TooltipText = GameText.Format("live.seat.remove", new KeywordArgs().Set("name", seat.Name));
            drop.Chosen += () => _line?.Send(new LiveRemove(seat.Account));
            row.AddChild(drop);
        }
        return panel;
    }

    /// <summary>A seat nobody's in yet: quiet, where one in the queue says what it's waiting for:</summary>
    private Control EmptySeat(bool quick)
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 52) };
        var style = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), BorderColor = MenuStyle.Mid, ContentMarginLeft = 10, ContentMarginRight = 8, ContentMarginTop = 6, ContentMarginBottom = 6, AntiAliasing = true };
        style.SetBorderWidthAll(2); style.SetCornerRadiusAll(10);
        panel.AddThemeStyleboxOverride("panel", style);
        var col = MenuStyle.VBox(0);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        col.AddChild(MenuStyle.Body(GameText.Get(quick ? "live.seat.waiting" : "live.seat.house"), _s.T(14), MenuStyle.Light));
        var hint = MenuStyle.Body(GameText.Get(quick ? "live.seat.waiting-line" : "live.seat.house-line"), _s.T(Under), MenuStyle.Muted);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(hint);
        panel.AddChild(col);
        return panel;
    }

    private FreeChip LeaveChip()
    {
        var chip = Chip(GameText.Get("live.leave"), accent: false, height: 50, width: _s.Phone ? 200 : 140);
        chip.Chosen += () => _line?.Leave();
        return chip;
    }

    // ═══ wants ═══

    /// <summary>Into the quick queue under your pick:</summary>
    private async Task Quick()
    {
        // _busy keeps a second tap from sending again while the looks upload is awaited.
        if (_busy || _line == null) return;
        if (Pick is not { } pick) { Note(GameText.Get("live.no-hall"), Bad); return; }
        _busy = true;
        MenuSound.Play("select");
        // Looks before the wanting: your recorded portraits have to be there for the racers who don't own them:
        if (OnlineService.Instance is { } online) await online.SendLooks();
        _busy = false;
        // Don't send once the sheet is gone:
        if (!GodotObject.IsInstanceValid(this)) return;
        _line.Send(new LiveQuick(pick));
    }

    private async Task Make()
    {
        if (_busy || _line == null) return;
        _busy = true;
        MenuSound.Play("select");
        // Looks are sent only with a pick, since a room made to watch needs no portrait.
        if (OnlineService.Instance is { } online && Pick != null) await online.SendLooks();
        _busy = false;
        if (!GodotObject.IsInstanceValid(this)) return;
        // A null pick makes the room without seating you.
        _line.Send(new LiveMake(_menu.Featured.Key, Pick));
    }

    private void Join(bool watch)
    {
        if (_line == null || _codeField == null) return;
        string code = Live.CleanCode(_codeField.Text);
        // An unreadable code keeps focus in the field for another try.
        if (code == null) { Note(GameText.Get("server.live-code-form"), null); _codeField.GrabFocus(); return; }
        if (!watch && Pick == null) { Note(GameText.Get("live.no-hall"), null); return; }
        MenuSound.Play("select");
        _line.Send(new LiveJoin(code, watch));
        if (!watch && Pick is { } pick)
        {
            // The looks upload is not awaited here, so join and pick go out right away.
            OnlineService.Instance?.SendLooks();
            _line.Send(new LiveSetPick(pick));
        }
    }

    /// <summary>Watch a race again: one probe, then the race's setup, routed exactly as a seat's start is:</summary>
    private async Task WatchAgain(long id)
    {
        if (_busy || OnlineService.Instance is not { } online) return;
        _busy = true;
        MenuSound.Play("select");
        var (race, problem) = await online.LiveRaceToWatch(id);
        _busy = false;
        if (!GodotObject.IsInstanceValid(this)) return;
        if (race == null) { Note(problem ?? GameText.Get("live.note.watch-failed"), null); return; }
        // A replay hands no live line over, so the line is shut when the sheet leaves.
        _keep = false;
        var start = new LiveRaceStart(race.Race.Id, race.Setup, race.Hash, 0, 0, race.Trainers, race.Yours);
        _menu.Leave(() => LiveLaunch.ToRace(_menu, start, true));
    }

    /// <summary>A live race is ready in the room you're in — watch it through the shared route (docs/security.md):</summary>
    private void Go(LiveRaceStart race)
    {
        // The line is kept for the race that follows.
        _keep = true;
        _menu.Leave(() => LiveLaunch.ToRace(_menu, race));
    }

    private void Refused(string words) => Note(words);
    private void Note(string text, Color? color = null) { _note.Text = text; _note.AddThemeColorOverride("font_color", color ?? Bad); _note.Visible = true; FitScroll(); }

    // ═══ the probe ═══

    private async Task Load()
    {
        if (OnlineService.Instance is not { } online) return;
        var now = online.LiveNow();
        var races = online.LiveRaceList();
        await Task.WhenAll(now, races);
        if (!GodotObject.IsInstanceValid(this)) return;
        // Each probe's result is stored even when the other failed; a missing race list shows as
        // none.
        _now = now.Result.Value;
        _races = races.Result.Value ?? [];
        // A note appears only when the status probe failed with no value.
        if (now.Result.Problem != null && _now == null) Note(now.Result.Problem);
        // Only the pick face shows probe data, so other faces are not rebuilt for it.
        if (_shown == "pick") Refresh();   // the first answer lands on the face that's already up
    }

    // ═══ the canned responses ═══

    private double FakeNow => Time.GetTicksMsec() + FakeEpoch;

    private static LiveSeat Other(long id, string name, string species, string style, bool ready) =>
        new(id, name, species, style, ready);

    /// <summary>A made-up room for the fake face: a private one with a host and friends, or the quick queue's gate counting out:</summary>
    private LiveRoom FakeRoom()
    {
        var course = _menu.Featured.Key;
        var mine = _racer is { } r ? new LiveSeat(1, MyName, r.Species, CareerAction.StyleKey(_style), _fake == "host") : null;
        var friends = new[] { Other(2, "Nova", "jolteon", "front-runner", true), Other(3, "Kenji", "gengar", "pace-chaser", false),
            Other(4, "Sora", "lapras", "end-closer", true), Other(5, "Lucía", "arcanine", "late-surger", true), Other(6, "Tomás", "dragonite", "pace-chaser", true) };
        // The gate's screen: counting out (as for the queue) with the seats filling — so the ring and the portraits
        // sit the way they do when it's you counting out:
        if (_fake == "gate")
            return new LiveRoom("quick", null, course, 0, "lobby", (long)(_fakeFrom + FakeEpoch + 24000),
                mine == null ? friends : [mine, ..friends], 0, false);
        // Seat 3 has no species or style so the fake room shows a seat still picking.
        var seats = friends.Take(4).Select(o => o.Account == 3 ? o with { Species = null, Style = null } : o).ToList();   // Kenji still choosing
        // As host your seat goes first and your account matches Host 1; otherwise you sit second
        // under host 2.
        if (mine != null) seats.Insert(_fake == "host" ? 0 : 1, mine);
        return new LiveRoom("room", "48213", course, _fake == "host" ? 1 : 2, "lobby", 0,
            [.. seats], Watching: 3, false);
    }

    private LiveRaceInfo[] FakeRaces()
    {
        var now = DateTimeOffset.UtcNow;
        var species = _racer?.Species ?? "charizard";
        return
        [
            new LiveRaceInfo(4, "room", _menu.Featured.Key, species, 1, 5, true, now.AddMinutes(-12)),
            new LiveRaceInfo(3, "quick", _menu.Featured.Key, species, 3, 7, false, now.AddHours(-2)),
            new LiveRaceInfo(2, "quick", _menu.Featured.Key, species, 2, 4, false, now.AddHours(-3)),
        ];
    }

    private string CourseLine(string key)
    {
        var course = key == null ? null : CourseInfo.Get(key);
        return course == null ? key ?? ""
            : GameText.Format("race.course-value", new KeywordArgs().Set("course", course.Title).Set("length", course.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>A seconds count as minutes and seconds — the counter the gate rules read:</summary>
    public static string Countdown(double seconds) { int all = (int)Math.Ceiling(Math.Max(0, seconds)); return $"{all / 60}:{all % 60:00}"; }

    /// <summary>A readout set now and kept ticking by _Process.</summary>
    private void Clock(Label label, Func<string> line) { label.Text = line(); _clocks.Add((label, line)); }

    private PanelContainer Well()
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var style = new StyleBoxFlat { BgColor = MenuStyle.Inset, AntiAliasing = true };
        style.SetContentMarginAll(_s.Wide ? Bleed : Under);
        style.SetCornerRadiusAll(Under);
        panel.AddThemeStyleboxOverride("panel", style);
        return panel;
    }

    /// <summary>A button: accent or plain, <c>height</c> tall; <c>width</c> &gt; 0 is a fixed-width button.</summary>
    private FreeChip Chip(string text, bool accent, int height, float width = 0, int size = 20, int padY = 6)
    {
        var chip = new FreeChip { Stripe = false, Cursor = false, PadX = Under, PadY = padY };
        chip.Fill = (int)(accent ? GameState.Idle : GameState.Easy);
        chip.On = accent;
        chip.CustomMinimumSize = new Vector2(width, _s.H(height));
        var label = MenuStyle.Title(text, _s.T(size), accent ? MenuStyle.OnAccent : MenuStyle.Ink);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        chip.AddChild(label);
        return chip;
    }

    private void Say(FreeChip chip, string text)
    {
        var label = chip.GetChildOrNull<Label>(0);
        if (label == null) return;
        string was = label.Text;
        label.Text = text.ToUpperInvariant();
        // After 1.4 seconds the chip's old text returns, if the label still exists.
        GetTree().CreateTimer(1.4, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(label)) label.Text = was;
        };
    }
}
