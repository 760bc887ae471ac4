using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
///     The trainer card's calendar: every year the run covers, every turn of it, with the races
///     you've planned picked out — a calendar to plan a career on, not just to look back at. It
///     opens over the rank screen, which stands dimmed behind it; back (the corner, or Esc)
///     returns there.
/// </summary>
public partial class CareerCalendarPanel : CareerMoment
{
    /// <summary>
    ///     Raised when the player's plan changes, so the screen behind can refresh.
    /// </summary>
    public event Action PlansChanged;

    private IReadOnlyList<CalendarTurn> _turns = Array.Empty<CalendarTurn>();
    private readonly Dictionary<int, CalendarRow> _rows = new();

    /// <summary>
    ///     The start of each year and the band that opens it, in order — what the year-jump
    ///     buttons scroll between.
    /// </summary>
    private readonly List<(int Year, Control Band)> _bands = [];

    private readonly List<CareerCalendarTile> _tiles = [];

    private ScrollContainer _scroll;
    private VBoxContainer _list;
    private Button _filter;
    private Button _back;
    private Label _note;

    /// <summary>
    ///     Screenshot rig (see <see cref="Demo" />): when set, the next rendered frame is lifted
    ///     and named, then the name is cleared.
    /// </summary>
    public string PendingShot;

    /// <summary>The suits-you filter is on: only races that suit the racer, goals, plans and results stay drawn.</summary>
    private bool _suitsOnly;

    /// <summary>
    ///     The run's title standings, keyed by turn and race. Built once, on first read.
    /// </summary>
    private IReadOnlyDictionary<(int Turn, string Key), IReadOnlyList<TitleStanding>> _titleMarks;
    /// <summary>True once the pointer has moved far enough with a press down to count as a drag.</summary>
    public bool Dragged { get; private set; }
    private bool _pressing;
    private Vector2 _pressAt;
    private Vector2 _lastAt;
    private float _scrollAt;
    private float _pos;
    private float _glide;
    private ulong _lastMoveUs;
    private int _home = 2;

    /// <summary>
    ///     The title standings marked on a race, if any.
    /// </summary>
    public IReadOnlyList<TitleStanding> TitlesAt(CalendarRace race)
    {
        _titleMarks ??= Run.TitleMarks();
        return _titleMarks.TryGetValue((race.Turn, race.Key), out var titles) ? titles : [];
    }

    /// <summary>Finger for the screenshot rig: the panel shows the finger drags and taps summon.</summary>
    private CareerFinger _finger;

    /// <summary>
    ///     A tap stop's height: the theme's floor on a phone, 48 elsewhere.
    /// </summary>
    private static int TapHeight => CareerTheme.Phone ? (int)Math.Ceiling((double)CareerTheme.TapFloor) : 48;

    protected override float Width => Math.Min(GetViewportRect().Size.X - 32, CareerTheme.OnPhone<float>(1240f, 1520f));

    protected override void Build(VBoxContainer col)
    {
        // Over the rank screen, which stands dimmed behind the calendar when opened from it.
        ZIndex = 10;
        var screen = GetViewportRect().Size;
        Window.CustomMinimumSize = new Vector2(Width, screen.Y - CareerTheme.OnPhone(28, 24));
        col.AddThemeConstantOverride("separation", CareerTheme.OnPhone(10, 8));

        var header = Box(true, 14);
        col.AddChild(header);
        header.AddChild(CareerTheme.Text(GameText.Get("calendar.title"), CareerTheme.Display, 32));
        var now = CareerTheme.Text(
            Run.IsOver
                ? GameText.Get("calendar.over")
                : GameText.Format("calendar.now", new KeywordArgs().Set("turn", Run.State.Turn.ToString(CultureInfo.InvariantCulture), Tone.Plain).Set("date", CareerScreenWords.Words(Run.Content, Run.State.Turn).ToUpperInvariant(), Tone.Plain)),
            CareerTheme.Label, 15, CareerTheme.Muted);
        now.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        header.AddChild(now);

        _note = CareerTheme.Text("", CareerTheme.LabelSemi, 16, CareerTheme.Readable(CareerTheme.Accent));
        _note.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _note.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _note.ClipText = true;
        header.AddChild(_note);

        _filter = new Button { Text = GameText.Get("calendar.suits"), ToggleMode = true, CustomMinimumSize = new Vector2(0, TapHeight), FocusMode = FocusModeEnum.None, TooltipText = CareerRankLook.Wrap(GameText.Format("calendar.suits-tip", new KeywordArgs().Set("racer", GameText.Name(Run.Species), Tone.Plain)), 62) };
        _filter.Toggled += on => SetFilter(on);
        header.AddChild(_filter);
        _back = new Button { Text = GameText.Get("calendar.back"), CustomMinimumSize = new Vector2(CareerTheme.OnPhone(130, 170), TapHeight), FocusMode = FocusModeEnum.None, TooltipText = GameText.Get("calendar.back-tip") };
        _back.Pressed += Close;
        header.AddChild(_back);

        _scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            // A tile with keyboard focus scrolls itself into view.
            FollowFocus = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        col.AddChild(_scroll);
        // Owns drags like every other modal scroller.
        TouchScroll.OwnDrag(_scroll);

        _list = (VBoxContainer)Box(false, CareerTheme.OnPhone(8, 10));
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(_list);

        Fill();
        Say("");
    }

    /// <summary>
    ///     The calendar whole: a band for each year, then one row per turn whether its races are
    ///     drawn or not; <see cref="Apply" /> hides the tiles per the filter.
    /// </summary>
    private void Fill()
    {
        _turns = Run.Calendar();
        var year = -1;
        VBoxContainer cluster = null;
        foreach (var t in _turns)
        {
            if (t.Year != year)
            {
                year = t.Year;
                var band = Box(true, 12);
                var date = CareerTheme.Text(CareerScreenWords.Year(Run.Content, t.Turn).ToUpperInvariant(), CareerTheme.Display, 24, CareerTheme.Readable(CareerTheme.Accent));
                band.AddChild(date);
                var trail = new ColorRect { Color = CareerTheme.FrameMid, CustomMinimumSize = new Vector2(0, 2), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
                band.AddChild(trail);
                _list.AddChild(band);
                _bands.Add((year, band));
                cluster = null;
            }

            // A late turn joins the shelf before it; every other turn opens a shelf of its own.
            var late = CareerScreenWords.IsLate(Run.Content, t.Turn);
            if (cluster == null || !late)
            {
                var shelf = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
                shelf.AddThemeStyleboxOverride("panel", CareerTheme.Box(new Color(CareerTheme.Inset, CareerTheme.Skin.Light ? 0.75f : 0.6f), null, 8, 6, false, CareerTheme.Skin.Radius - 2));
                _list.AddChild(shelf);
                cluster = (VBoxContainer)Box(false, 4);
                shelf.AddChild(cluster);
            }
            cluster.AddChild(Row(t));
        }

        Apply();
    }

    /// <summary>
    ///     A turn's row: its date, turn number and marks at the left, then every race that week in
    ///     its own tile — the calendar is how a career is planned, so seeing a collision coming is
    ///     the point.
    /// </summary>
    private Control Row(CalendarTurn t)
    {
        var row = new CalendarRow { Box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore } };
        var inner = Box(true, 10);
        row.Box.AddChild(inner);

        var head = (VBoxContainer)Box(false, 0);
        head.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(132, 142), 0);
        head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        inner.AddChild(head);
        head.AddChild(CareerTheme.Text(CareerScreenWords.Short(Run.Content, t.Turn), CareerTheme.Label, 17));
        head.AddChild(CareerTheme.Text(GameText.Format("calendar.turn", new KeywordArgs().Set("turn", t.Turn.ToString(CultureInfo.InvariantCulture), Tone.Plain)), CareerTheme.DataMedium, 15, CareerTheme.Muted));
        row.Marks = (HBoxContainer)Box(true, 6);
        head.AddChild(row.Marks);

        row.Tiles = (HBoxContainer)Box(true, CareerTheme.OnPhone(8, 10));
        row.Tiles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        inner.AddChild(row.Tiles);
        foreach (var race in t.Races)
        {
            var tile = new CareerCalendarTile { Calendar = this, Turn = t, Slot = race, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            tile.Tapped += Tapped;
            row.Tiles.AddChild(tile);
            row.List.Add(tile);
            _tiles.Add(tile);
        }
        // A row whose races the filter hides says why it's bare rather than just going blank.
        row.Empty = CareerTheme.Text("", CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        row.Empty.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.Tiles.AddChild(row.Empty);
        row.Filler = new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.Tiles.AddChild(row.Filler);

        _rows[t.Turn] = row;
        return row.Box;
    }

    /// <summary>
    ///     Repaints the whole grid from the career — called on open and after each change. Every
    ///     turn keeps its own house and the filter hides the tiles inside that don't suit.
    /// </summary>
    private void Apply()
    {
        _turns = Run.Calendar();
        var from = Run.Content.Scenario.Streak.From;
        foreach (var t in _turns)
        {
            var row = _rows[t.Turn];
            // One house a week: the now week's is filled and ringed, the others bare.
            var house = new StyleBoxFlat { DrawCenter = t.Now, BgColor = new Color(CareerTheme.Accent, 0.1f), BorderColor = CareerTheme.Accent, AntiAliasing = true };
            house.SetCornerRadiusAll(Math.Max(4, CareerTheme.Skin.Radius - 4));
            house.SetContentMarginAll(t.Now ? 6 : 4);
            if (t.Now)
            {
                house.SetBorderWidthAll(3);
            }
            row.Box.AddThemeStyleboxOverride("panel", house);
            // A past week dims as a whole, its races kept visible.
            row.Box.Modulate = t.Past ? new Color(1, 1, 1, 0.45f) : Colors.White;

            // The marks are rebuilt: a chip for now, a warning for a streak at risk.
            foreach (var child in row.Marks.GetChildren(false)) { child.QueueFree(); }
            if (t.Now)
            {
                row.Marks.AddChild(CareerTheme.Chip(GameText.Get("calendar.now-chip"), CareerTheme.Accent, 14, CareerTheme.OnAccent, 8));
            }
            if (t.StreakRisk)
            {
                var badge = Info(CareerTheme.Chip(GameText.Format("calendar.streak-chip", t.Streak).ToUpperInvariant(), CareerTheme.Warn, 13, null, 7), GameText.Format("calendar.streak-tip", new KeywordArgs().Set("n", t.Streak.ToString(CultureInfo.InvariantCulture), Tone.Plain).Set("from", from.ToString(CultureInfo.InvariantCulture), Tone.Plain).Set("chance", Run.Content.Scenario.Streak.MoodDropChance.ToString(CultureInfo.InvariantCulture), Tone.Plain)));
                row.Marks.AddChild(badge);
            }

            var shown = 0;
            foreach (var tile in row.List)
            {
                // Tiles are matched to races by key, not position, because Calendar() is rebuilt
                // on each Apply. First throws if a key has vanished from the turn.
                var candidate = t.Races.First(x => x.Race.Key == tile.Slot.Race.Key);
                tile.Turn = t;
                // A tile is rebound only when its slot changed or it was never built, so unchanged
                // tiles keep their state.
                if (tile.Slot != candidate || !tile.Built)
                {
                    tile.Slot = candidate;
                    tile.Bind();
                }
                // Goals, plans and results always stay drawn under the filter, so it never hides a
                // commitment.
                tile.Visible = !_suitsOnly || candidate.Suits || candidate.Race.Goal || candidate.Planned || candidate.Ran != null;
                if (tile.Visible)
                {
                    shown++;
                }
            }
            // The empty text tells apart filtered-out races, camp weeks and plain training weeks.
            row.Empty.Text = shown > 0 ? "" : t.Races.Count > 0 ? GameText.Get("calendar.empty-none") : t.Camp ? GameText.Get("calendar.empty-camp") : GameText.Get("calendar.empty-training");
            row.Empty.Visible = shown == 0;
            // The invisible filler takes up (4 − shown) shares, so one to three tiles keep roughly
            // a quarter width each instead of stretching across the row.
            row.Filler.Visible = shown > 0 && shown < 4;
            row.Filler.SizeFlagsStretchRatio = Math.Max(1, 4 - shown);
        }
    }

    private void Say(string text)
    {
        _note.Text = text.Length > 0 ? text : _suitsOnly ? GameText.Format("calendar.say-suits", new KeywordArgs().Set("racer", GameText.Name(Run.Species), Tone.Plain)) : CareerTheme.Phone ? GameText.Get("calendar.say-tap") : GameText.Get("calendar.say-click");
        _note.AddThemeColorOverride("font_color", text.Length > 0 ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
    }

    private void SetFilter(bool on)
    {
        // SetPressedNoSignal keeps a keyboard toggle from firing Toggled back into this method.
        if (_filter.ButtonPressed != on) { _filter.SetPressedNoSignal(on); }
        _suitsOnly = on;
        // The top turn is read before Apply changes row heights. The scroll back waits a frame so
        // the layout has settled first.
        var top = TopTurn();
        Apply();
        Say("");
        Callable.From(() => { if (IsInsideTree()) { ScrollToTurn(top, smooth: false); } }).CallDeferred();
    }

    /// <summary>
    ///     A press on a race tile says what it means in the line instead of cluttering the tile
    ///     itself: a goal explains itself, a week already run says it's gone, and an open race
    ///     toggles the career's plan for it — tap again to drop a plan you've made.
    /// </summary>
    private void Tapped(CareerCalendarTile tile)
    {
        // A panel that isn't interactive ignores taps, except those the screenshot rig drives
        // through its finger.
        if (!Interactive && _finger == null)
        {
            return;
        }

        var race = tile.Slot.Race;
        if (race.Goal)
        {
            var args = new KeywordArgs().Set("race", CareerShown.Shown(race), Tone.Plain);
            Say(race.Own != null ? GameText.Format("calendar.say-own-goal", args.Set("mark", OwnGoalWords.Mark(GameText.Name(Run.Species)), Tone.Plain)) : GameText.Format("calendar.say-goal", args));
            return;
        }

        // A week already run is done — nothing to plan into it now.
        if (tile.Turn.Past || Run.IsOver)
        {
            Say(GameText.Get("calendar.say-gone"));
            return;
        }

        // Tapping the race that's already planned for its turn drops the plan, so the same tap
        // undoes itself.
        if (Run.PlanFor(race.Turn) == race.Key)
        {
            Run.Unplan(race.Turn);
            Say(GameText.Format("calendar.say-dropped", new KeywordArgs().Set("race", CareerShown.Shown(race), Tone.Plain)));
        }
        else if (Run.Plan(race.Turn, race.Key))
        {
            // Planning from inside the streak strip names what the plan would cost.
            var streak = Run.StreakAt(race.Turn);
            var args = new KeywordArgs().Set("race", CareerShown.Shown(race), Tone.Plain).Set("date", CareerScreenWords.Words(Run.Content, race.Turn), Tone.Plain).Set("n", streak.ToString(CultureInfo.InvariantCulture), Tone.Plain);
            Say(streak >= Run.Content.Scenario.Streak.From ? GameText.Format("calendar.say-planned-streak", args) : GameText.Format("calendar.say-planned", args));
        }
        else
        {
            Say(GameText.Format("calendar.say-cant", new KeywordArgs().Set("race", CareerShown.Shown(race), Tone.Plain)));
            // No change was made, so there's nothing to refresh and no flash.
            return;
        }
        // Listeners hear of the change before the grid repaints, and the tile flashes only after
        // it has been rebound.
        PlansChanged?.Invoke();
        Apply();
        tile.Flash();
    }

    /// <summary>
    ///     Makes a piece of chrome answer pointing with its pop-up. The piece is its own help, so
    ///     it swallows the press.
    /// </summary>
    public Control Info(Control piece, string words)
    {
        piece.TooltipText = CareerRankLook.Wrap(words, 62);
        piece.MouseFilter = MouseFilterEnum.Stop;
        piece.MouseDefaultCursorShape = CursorShape.Help;
        piece.GuiInput += e =>
        {
            if (e is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
            {
                // A press that turns into a drag isn't the tap it started as — so no pop-up
                // chasing the scroll.
                if (!button.Pressed && !Dragged)
                {
                    CareerRankLook.PopTip(piece);
                }
                // Both the press and the release are consumed, so a tap on the chip never reaches
                // what's beneath it.
                piece.AcceptEvent();
            }
        };
        return piece;
    }

    /// <summary>
    /// Zero when the list fits, so every clamp then pins the scroll at 0.
    /// </summary>
    private float MaxScroll => Math.Max(0, _list.Size.Y - _scroll.Size.Y);

    /// <summary>Own scroll: Godot's is eased in, jittering the drag.</summary>
    private void ScrollTo(float y)
    {
        _pos = Math.Clamp(y, 0, MaxScroll);
        // The container only takes whole pixels. The float _pos keeps the fraction, so slow glides
        // still add up to movement.
        _scroll.ScrollVertical = (int)Math.Round(_pos);
    }

    /// <summary>A control's top edge in the list, summed up through its parents.</summary>
    private float YInList(Control c)
    {
        var y = 0f;
        // Position is relative to the parent, so summing up to _list gives the offset in the list.
        // The walk stops at the root if the control isn't inside _list.
        for (Node n = c; n != null && n != _list; n = n.GetParent())
        {
            if (n is Control nc)
            {
                y += nc.Position.Y;
            }
        }
        return y;
    }

    /// <summary>
    ///     Scrolls to the shelf holding the given turn — the filter keeps its place by it, and the
    ///     calendar opens on the run's now.
    /// </summary>
    private void ScrollToTurn(int turn, bool smooth)
    {
        if (!_rows.TryGetValue(turn, out var row))
        {
            return;
        }
        // The row sits in a VBox, which sits in its shelf, so two parents up is the shelf, and a
        // late turn scrolls to the shelf it shares. The 6 px gap keeps the shelf's edge in sight.
        var to = YInList(row.Box.GetParent<Control>().GetParent<Control>()) - 6;
        if (!smooth)
        {
            ScrollTo(to);
            return;
        }
        // The tween runs from the current _pos, so ScrollTo is only fed in-range values. The end
        // is clamped in advance because ScrollTo would clamp it anyway.
        CreateTween().TweenMethod(Callable.From<float>(ScrollTo), _pos, Math.Clamp(to, 0, MaxScroll), 0.35).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>The first turn whose row still reaches the viewport's top edge.</summary>
    private int TopTurn()
    {
        // _pos is reset from the container first, in case something other than ScrollTo has moved
        // the scroll.
        _pos = _scroll.ScrollVertical;
        var top = _turns.Count > 0 ? _turns[0].Turn : 1;
        foreach (var (turn, row) in _rows.OrderBy(r => r.Key))
        {
            // The 4 px slack skips a row that only peeks in by a sliver at the top.
            if (YInList(row.Box) + row.Box.Size.Y > _pos + 4) { return turn; }
            top = turn;
        }
        // Nothing reached the top edge: the last turn is taken, and with no rows at all the first
        // turn, or 1 when the calendar is empty.
        return top;
    }

    /// <summary>
    ///     Jumps to the start of the year a step from the one the viewport's top is in.
    /// </summary>
    private void JumpYear(int step)
    {
        // TopTurn is called once per item inside the predicate. If no turn matches, the year
        // becomes 0 + step, and the clamp then pins it to the first year.
        var cur = _turns.FirstOrDefault(t => t.Turn == TopTurn());
        var target = (cur?.Year ?? 0) + step;
        // Clamped to the years that have bands, so paging past either end stays on the first or
        // last year. This needs at least one band to exist.
        var year = Math.Clamp(target, _bands[0].Year, _bands[^1].Year);
        var band = _bands.First(b => b.Year == year).Band;
        CreateTween().TweenMethod(Callable.From<float>(ScrollTo), _pos, Math.Clamp(YInList(band) - 4, 0, MaxScroll), 0.35).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    private bool OverList(Vector2 at) => _scroll.GetGlobalRect().HasPoint(at);

    public override void _Input(InputEvent e)
    {
        // _Input sees events before the GUI does, so the hidden check keeps the panel from eating
        // input while it's not shown.
        if (!IsVisibleInTree()) { return; }
        InputEvent seen = e;
        if (seen is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
        {
            // Only when over the races; elsewhere the wheel passes on.
            if (!OverList(wheel.Position)) { return; }
            _glide = 0;
            // Each wheel notch moves 110 px, scaled by Factor but never below one notch, for
            // devices that report fractions.
            ScrollTo(_scroll.ScrollVertical + (wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1) * 110 * Math.Max(1, wheel.Factor));
            GetViewport().SetInputAsHandled();
            return;
        }
        if (seen is InputEventMouseButton { ButtonIndex: MouseButton.Left } b)
        {
            // Recorded wherever it landed; only a press over the list starts a drag.
            if (b.Pressed)
            {
                // A press outside the list still resets the drag state, so a stale Dragged can't
                // block a later tap's pop-up.
                _pressing = OverList(b.Position);
                Dragged = false;
                _lastAt = _pressAt = b.Position;
                _scrollAt = _pos = _scroll.ScrollVertical;
                _glide = 0;
                _lastMoveUs = Time.GetTicksUsec();
            }
            else
            {
                _pressing = false;
                // A tap, or a drag released cold, carries no inertia.
                if (!Dragged || Time.GetTicksUsec() - _lastMoveUs > 100_000)
                {
                    _glide = 0;
                }
            }
            _finger?.Press(b.Position, b.Pressed);
            return;
        }
        if (e is InputEventMouseMotion m)
        {
            // The rig shows a drag the mouse's way: summon on the press, track, drop.
            _finger?.Move(m.Position);
            if (!_pressing) { return; }
            // The drag threshold is 24 px on a phone and 10 px elsewhere, so finger jitter still
            // counts as a tap.
            if (!Dragged && (m.Position - _pressAt).Length() > (CareerTheme.Phone ? 24 : 10))
            {
                Dragged = true;
            }
            if (Dragged)
            {
                // The flick the release carries: speed recent enough to still be the finger's.
                var now = Time.GetTicksUsec();
                // Floored at a millisecond so two motion events in the same microsecond tick can't
                // divide by zero and fling the list.
                var dt = Math.Max(0.001f, (now - _lastMoveUs) / 1_000_000f);
                // Release speed in pixels per second, smoothed so the newest motion weighs 30% and
                // the running value 70%. Dragging up 12 px in 10 ms adds 0.3 × 1200 = 360 to a
                // glide that started at 0. The sign is flipped because moving the finger up
                // scrolls the list down.
                _glide = _glide * 0.7f + (-(m.Position.Y - _lastAt.Y) / dt) * 0.3f;
                _lastMoveUs = now;
                // Scroll is measured from the press, not added up motion by motion, so dropped or
                // merged motion events can't make the list drift off the finger.
                ScrollTo(_scrollAt - (m.Position.Y - _pressAt.Y));
                GetViewport().SetInputAsHandled();
            }
            _lastAt = m.Position;
        }
    }

    public override void _Process(double delta)
    {
        // A couple of frames in, once the layout has its sizes, open on the turn now.
        if (_home > 0 && --_home == 0 && !Run.IsOver)
        {
            ScrollToTurn(Run.State.Turn, smooth: false);
        }

        // Inertia: the scroll coasts at the flick's speed and decays to a stop.
        if (_pressing || Math.Abs(_glide) < 30)
        {
            return;
        }
        ScrollTo(_pos + _glide * (float)delta);
        // Decay is tied to time, not frames: 0.05 raised to delta keeps 5% of the speed per second
        // whatever the frame rate. A glide of 2000 px/s drops to 100 after one second and falls
        // under 30 in about 1.4 seconds.
        _glide *= (float)Math.Pow(0.05, delta);
        // Hitting either end stops the glide, so it can't keep pressing against the clamp.
        if (Math.Abs(_glide) < 30 || _pos <= 0 || _pos >= MaxScroll)
        {
            _glide = 0;
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive) { return; }
        if (Controls.Back(e) || e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.B })
        {
            GetViewport().SetInputAsHandled();
            Close();
        }
        else if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F } or InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.Y })
        {
            GetViewport().SetInputAsHandled();
            SetFilter(!_suitsOnly);
        }
        else if (e is InputEventKey { Pressed: true, Keycode: Key.Pagedown or Key.Pageup } page)
        {
            GetViewport().SetInputAsHandled();
            JumpYear(page.Keycode == Key.Pagedown ? 1 : -1);
        }
        else if (Controls.Pressed(e, "tab-prev") || Controls.Pressed(e, "tab-next"))
        {
            GetViewport().SetInputAsHandled();
            JumpYear(Controls.Pressed(e, "tab-prev") ? -1 : 1);
        }
        else if (GetViewport().GuiGetFocusOwner() is CareerCalendarTile focused && (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.I } or InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.X }))
        {
            GetViewport().SetInputAsHandled();
            CareerRankLook.PopTip(focused);
        }
        else if (GetViewport().GuiGetFocusOwner() == null && (e.IsActionPressed("ui_down") || e.IsActionPressed("ui_up") || e.IsActionPressed("ui_left") || e.IsActionPressed("ui_right")))
        {
            // Arrow keys with nothing focused hand the cursor to the grid: the first shown tile
            // from now on, else the first shown at all.
            GetViewport().SetInputAsHandled();
            // The turn is capped at the rule's last turn, so when the run is past its end the
            // focus search still starts from a real turn.
            var tile = _tiles.FirstOrDefault(t => t.Visible && t.Turn.Turn >= Math.Min(Run.State.Turn, Run.Content.Rules.Turns)) ?? _tiles.FirstOrDefault(t => t.Visible);
            tile?.GrabFocus();
        }
    }

    /// <summary>
    ///     Screenshot rig: shoots the calendar as it opens, drags into a later stretch, shoots
    ///     the suits-you filter, then plans the target race, shoots the result and goes back.
    /// </summary>
    public async void Demo(CalendarRace target)
    {
        _finger = new CareerFinger { ZIndex = 50 };
        AddChild(_finger);
        if (!await Wait(1.1)) { return; }
        if (!await Shot("calendar")) { return; }
        // The drag's stop: a way past now, or past the target, capped at the run's end.
        var now = Math.Min(Run.State.Turn, Run.Content.Rules.Turns);
        // The stop is 14 turns past whichever is later, now or the target, and never past the
        // final turn.
        var target_turn = Math.Min(Run.Content.Rules.Turns, Math.Max(now, target?.Turn ?? now) + 14);
        if (!await DragTo(target_turn, swipes: 3)) { return; }
        if (!await Wait(0.5)) { return; }
        if (!await TapOn(_filter)) { return; }
        if (!await Wait(1.0)) { return; }
        if (!await Shot("calendar-suits")) { return; }
        if (!await TapOn(_filter)) { return; }
        if (!await Wait(0.5)) { return; }
        // The deciding shot: the target race, planned with a tap on its tile.
        if (target != null)
        {
            if (!await DragTo(target.Turn, swipes: 8)) { return; }
            if (!await Wait(0.4)) { return; }
            // The tap is skipped if the target's tile is hidden or missing, and the rig goes on.
            if (_tiles.FirstOrDefault(t => t.Slot.Race.Turn == target.Turn && t.Slot.Race.Key == target.Key && t.Visible) is { } tile && !await TapOn(tile)) { return; }
            if (!await Wait(1.2)) { return; }
            if (!await Shot("calendar-planned")) { return; }
        }
        if (!await Wait(0.6)) { return; }
        await TapOn(_back);
    }

    private async Task<bool> Wait(double seconds)
    {
        if (!IsInsideTree()) { return false; }
        await ToSignal(GetTree().CreateTimer(seconds, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        // The await can outlast the panel, so both the node and its place in the tree are checked
        // again after it.
        return GodotObject.IsInstanceValid(this) && IsInsideTree();
    }

    private async Task<bool> Frame()
    {
        if (!IsInsideTree()) { return false; }
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return GodotObject.IsInstanceValid(this) && IsInsideTree();
    }

    private async Task<bool> Shot(string name)
    {
        PendingShot = name;
        // Whatever takes the shot clears PendingShot. Until then this polls once per frame, and it
        // gives up if the panel leaves the tree.
        while (PendingShot != null)
        {
            if (!await Frame()) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Fed in as real, local input, so _Input and the GUI both see it.
    /// </summary>
    private void Push(InputEvent e) => GetViewport().PushInput(e, true);

    /// <summary>A pointer at a point — the mouse the panel already reads.</summary>
    private void Point(Vector2 at, bool down, bool button)
    {
        if (button)
        {
            Push(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = MouseButton.Left, Pressed = down, ButtonMask = down ? MouseButtonMask.Left : 0 });
        }
        else
        {
            // Relative is measured from _lastAt, the last position the panel recorded, which is
            // close enough for a replayed drag.
            Push(new InputEventMouseMotion { Position = at, GlobalPosition = at, Relative = at - _lastAt, ButtonMask = down ? MouseButtonMask.Left : 0 });
        }
    }

    private async Task<bool> TapOn(Control c)
    {
        var at = c.GetGlobalRect().GetCenter();
        Point(at, false, false);
        if (!await Wait(0.25)) { return false; }
        Point(at, true, true);
        if (!await Wait(0.12)) { return false; }
        Point(at, false, true);
        return await Wait(0.2);
    }

    /// <summary>
    ///     A drag inside the frame: each swipe covers a share of the frame towards the target
    ///     turn's shelf — capped, so a far turn takes every swipe and a near one doesn't jump —
    ///     until the shelf is close enough.
    /// </summary>
    private async Task<bool> DragTo(int turn, int swipes)
    {
        if (!_rows.TryGetValue(turn, out var row)) { return true; }
        _pos = _scroll.ScrollVertical;
        var area = _scroll.GetGlobalRect();
        for (var swipe = 0; swipe < swipes; swipe++)
        {
            // The aim is a shelf 12% down the frame. The loop stops when within 12% of the frame's
            // height.
            var to = Math.Clamp(YInList(row.Box.GetParent<Control>().GetParent<Control>()) - area.Size.Y * 0.12f, 0, MaxScroll) - _pos;
            if (Math.Abs(to) < area.Size.Y * 0.12f) { return true; }
            // A swipe moves at most 62% of the frame. It starts low (82%) to scroll down and high
            // (18%) to scroll up, so the finger stays inside.
            var reach = Math.Clamp(to, -area.Size.Y * 0.62f, area.Size.Y * 0.62f);
            var start = new Vector2(area.Position.X + area.Size.X * 0.62f, area.Position.Y + area.Size.Y * (reach > 0 ? 0.82f : 0.18f));
            Point(start, false, false);
            if (!await Wait(0.15)) { return false; }
            Point(start, true, true);
            const int frames = 16;
            for (var i = 1; i <= frames; i++)
            {
                if (!await Frame()) { return false; }
                var d = i / (float)frames;
                // Ease-out: the offset is reach × (1 − (1 − d)²). Halfway through (d = 0.5) that's
                // already 75% of the reach.
                Point(start - new Vector2(0, reach * (1 - (1 - d) * (1 - d))), true, false);
            }
            Point(start - new Vector2(0, reach), false, true);
            // The rig cancels any fling, so each swipe lands where it aimed.
            _glide = 0;
            if (!await Wait(0.3)) { return false; }
        }
        return true;
    }

    private sealed class CalendarRow
    {
        public PanelContainer Box;
        public readonly List<CareerCalendarTile> List = [];
        public HBoxContainer Tiles;
        public Label Empty;
        public Control Filler;
        public HBoxContainer Marks;
    }
}
