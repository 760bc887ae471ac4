using System;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// The modal's trophy hall: portrait spotlights, podium cards, and the field list.
public partial class ResultsPanel : PanelContainer
{
    private const float Face = 64f, Row = 32f;
    private readonly Label _course;
    private readonly VBoxContainer _left, _right;
    private readonly Button _all;
    // Moments/Stats tabs own the body's right half once you've raced: the thing
    // you just did asks first, the numbers ask second.
    private readonly HBoxContainer _tabs;
    private readonly Button _momentsTab, _statsTab;
    private RecapView _recap;
    private StatsView _stats;
    private Control _field;
    private RaceResult _shown;
    private bool _onStats;
    private readonly Button[] _buttons;
    private int _phoneTap;

    // Bench plumbing from the battle room: whether training would prove a miss,
    // and which skill a stat row grinds when clicked.
    public Func<string, bool> Changes;
    public Func<int, string> TrainAt;

    public RecapView Recap { get { return _recap; } }
    public Button StatsTab { get { return _statsTab; } }
    public StatsView Stats { get { return _stats; } }
    public event System.Action<RecapMoment> WatchMoment;

    // A centered modal: title and course on top, spotlight and podium on the
    // left, the tabbed body or the field on the right, and the action row below.
    public ResultsPanel(System.Action watchAgain, System.Action newRace, string nextText = null)
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", UiTheme.Window(1f, 16, 10));
        SetAnchorsPreset(LayoutPreset.Center);
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.Both;
        CustomMinimumSize = new Vector2(980, 0);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);
        var top = new HBoxContainer();
        column.AddChild(top);
        top.AddChild(UiTheme.Text(GameText.Get("results.title").ToUpperInvariant(), UiTheme.Display, 34,
            UiTheme.Legible(UiTheme.Gold, 4.5f)));
        _course = UiTheme.Text("", UiTheme.Label, 18, UiTheme.FrameLight);
        _course.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _course.HorizontalAlignment = HorizontalAlignment.Right;
        _course.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        top.AddChild(_course);
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 18);
        column.AddChild(body);
        _left = new VBoxContainer { CustomMinimumSize = new Vector2(244, 0) };
        _left.AddThemeConstantOverride("separation", 6);
        body.AddChild(_left);
        body.AddChild(new VSeparator());
        _right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(680, 0) };
        _right.AddThemeConstantOverride("separation", 8);
        body.AddChild(_right);
        _all = new Button { ToggleMode = true, SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            TooltipText = GameText.Get("results.all-tip") };
        _all.Toggled += on => ShowField(on);
        _tabs = new HBoxContainer();
        _tabs.AddThemeConstantOverride("separation", 6);
        var group = new ButtonGroup();
        _momentsTab = Tab(GameText.Get("recap.title"), group);
        _statsTab = Tab(GameText.Get("results.stats.tab"), group);
        _momentsTab.Pressed += () => ShowTab(false);
        _statsTab.Pressed += () => ShowTab(true);
        _tabs.AddChild(_momentsTab);
        _tabs.AddChild(_statsTab);
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 8);
        column.AddChild(actions);
        var close = new Button { Text = GameText.Get("results.close").ToUpperInvariant(),
            TooltipText = GameText.Get("results.close-tip") };
        close.Pressed += () => Visible = false;
        actions.AddChild(close);
        var again = new Button { Text = GameText.Get("results.watch-again").ToUpperInvariant(),
            TooltipText = GameText.Get("results.watch-again-tip") };
        again.Pressed += watchAgain;
        actions.AddChild(again);
        var next = new Button { Text = nextText ?? GameText.Get("results.new-race").ToUpperInvariant(),
            TooltipText = nextText == null ? GameText.Get("results.new-race-tip") : "" };
        next.Pressed += newRace;
        UiTheme.Accent(next);
        actions.AddChild(next);
        _buttons = new[] { close, again, next };
        foreach (var button in _buttons) TouchTargets.Grow(button);
    }

    // Phone sizing: the action row gets the phone's text size, the main action
    // a wider pad, and the whole modal scales up into the safe area on every
    // resize so the buttons land at a finger's tap height.
    public void FitPhone(int text, int tap)
    {
        // A positive tap height means the handlers are already hooked up, so a second call only
        // refits and never subscribes Grow twice.
        bool fitted = _phoneTap > 0;
        _phoneTap = tap;
        foreach (var button in _buttons)
            button.AddThemeFontSizeOverride("font_size", System.Math.Max(17, text - 2));
        if (fitted) { Grow(); return; }
        // The last button is the main action, since _buttons is built as close, again, next.
        var main = _buttons[_buttons.Length - 1];
        main.CustomMinimumSize = new Vector2(System.Math.Max(main.CustomMinimumSize.X, 220), main.CustomMinimumSize.Y);
        Resized += Grow;
        VisibilityChanged += Grow;
    }

    private void Grow()
    {
        // Nothing to fit until FitPhone has set a tap height and the panel has been laid out
        // inside the tree; a zero size would divide by zero in the scale below.
        if (_phoneTap <= 0 || Size.X < 1 || Size.Y < 1 || !IsInsideTree()) return;
        var screen = GetViewportRect().Size;
        var (left, top, right, bottom) = PhoneScreen.SafeArea(this);
        var room = new Vector2(screen.X - left - right, screen.Y - top - bottom);
        // The modal fills at most 96% of the safe width and 94% of the safe height, never shrinks
        // below its own size and never grows past 1.6x. Example: a 1000x600 panel in a 2400x1080
        // safe area gives min(2.30, 1.69), so 1.6.
        float scale = Mathf.Clamp(Mathf.Min(room.X * 0.96f / Size.X, room.Y * 0.94f / Size.Y), 1f, 1.6f);
        // Scaled up, a button this tall reaches the tap height on screen.
        int height = (int)MathF.Ceiling(_phoneTap / scale);
        foreach (var button in _buttons)
        {
            // The height is only written when it changes: setting the minimum size can resize the
            // panel and fire Resized, which calls Grow again.
            if ((int)button.CustomMinimumSize.Y != height)
                button.CustomMinimumSize = new Vector2(button.CustomMinimumSize.X, height);
        }
        // Scaling turns on the pivot, so the scaled panel grows from its center; the position then
        // centers its unscaled rect in the safe area.
        PivotOffset = Size / 2;
        Scale = new Vector2(scale, scale);
        Position = new Vector2(left + (room.X - Size.X) / 2, top + (room.Y - Size.Y) / 2);
    }

    public static Color PlaceColor(int place)
    {
        return place switch
        {
            0 => UiTheme.First,
            1 => UiTheme.Silver,
            2 => UiTheme.Bronze,
            _ => UiTheme.FrameLight,
        };
    }

    public static void Prepare(Node view, ContentPack pack, RaceResult r, int yours)
    {
        if (yours >= 0 && yours < r.Racers.Length) RecapView.Work(view, pack, r, yours);
    }

    // Build once per race (the Hall reopens the same headline on every lap
    // change), with the portrait spotlight for the winner or your own place.
    // The Moments|Stats switcher only shows when there's an outcome to read from
    // the body itself: not an all-AI race, where a Watched headline's "my place"
    // means nothing to anyone.
    public void Open(RaceResult r, ContentPack pack, int yours, bool watched = false)
    {
        // The same result object reopening an already built panel just shows it again, keeping the
        // tab, the toggle and the animations as they were.
        if (ReferenceEquals(_shown, r) && _left.GetChildCount() > 0) { Visible = true; return; }
        _shown = r;
        KeywordLook.Use(UiTheme.Skin);
        // The Hall reopens this on every lap change: build into empty columns,
        // never on top of the old build.
        foreach (var child in _left.GetChildren()) { if (child != _all) { _left.RemoveChild(child); child.QueueFree(); } }
        foreach (var child in _right.GetChildren())
        {
            // The tab row is kept and reused across races; it gets detached below along with the
            // toggle.
            if (child != _tabs) { _right.RemoveChild(child); child.QueueFree(); }
        }
        // The toggle and the tabs go back in only for your own run, so they come out first and an
        // AI-only result never shows them.
        if (_all.GetParent() != null) _all.GetParent().RemoveChild(_all);
        if (_tabs.GetParent() != null) _tabs.GetParent().RemoveChild(_tabs);
        _recap = null;
        _stats = null;
        _field = null;
        _onStats = false;
        // The height floor from ShowTab is reset so one race's tallest tab doesn't size the next
        // race's body.
        _right.CustomMinimumSize = new Vector2(_right.CustomMinimumSize.X, 0f);
        _course.Text = GameText.Format("race.results.course", new KeywordArgs()
            .Set("course", GameText.Name(r.Course)).Set("length", r.Course.Length.ToString()));

        // Your row gets the spotlight when you finished; otherwise it's the
        // result itself, winner in the column's frame.
        bool yourRun = yours >= 0 && yours < r.Racers.Length;
        // Without a run of your own the spotlight is first place. With one, spot is your finishing
        // position, which indexes the placings array.
        int spot = yourRun ? System.Array.IndexOf(r.Placings, yours) : 0;
        var hand = new HBoxContainer();
        hand.AddThemeConstantOverride("separation", 12);
        _left.AddChild(hand);
        hand.AddChild(Portrait(r, r.Placings[spot], Face, PlaceColor(spot)));
        var who = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        who.AddThemeConstantOverride("separation", -6);
        hand.AddChild(who);
        string place = yourRun
            ? (watched ? GameText.Format("results.racer-place",
                new KeywordArgs().Set("name", GameText.Name(r.Racers[yours].Species)))
                : GameText.Get("results.your-place"))
            : GameText.Get("results.winner");
        who.AddChild(UiTheme.Text(place.ToUpperInvariant(), UiTheme.Label, 14, UiTheme.Muted));
        string headline = yourRun ? GameText.Ordinal(spot + 1).ToUpperInvariant()
            : GameText.Name(r.Racers[r.Placings[0]].Species).ToUpperInvariant();
        // Your place is shown as a large ordinal; the winner's species name is set smaller so a
        // long name still fits the column.
        who.AddChild(UiTheme.Text(headline, UiTheme.Display, yourRun ? 56 : 34, UiTheme.Legible(PlaceColor(spot), 3f)));
        Pop(hand);

        var winner = r.FinishTimes[r.Placings[0]];
        // With fewer than three racers the podium shows only as many rows as there are placings.
        int shown = System.Math.Min(3, r.Placings.Length);
        for (int p = 0; p < shown; p++)
        {
            // The winner's row carries the full clock; the rows below it carry only the gap behind
            // the winner.
            var row = PodiumRow(r, p, p == 0 ? Hud.Clock(winner.ToDouble()) : Behind(r.FinishTimes[r.Placings[p]], winner), yourRun && r.Placings[p] == yours);
            _left.AddChild(row);
            Pop(row, 0.1f + 0.08f * p);
        }
        _all.Text = GameText.Format("results.all", new KeywordArgs().Set("n", r.Placings.Length.ToString())).ToUpperInvariant();
        // SetPressedNoSignal keeps Toggled from firing ShowField while the body is still being
        // built.
        _all.SetPressedNoSignal(false);
        if (yourRun)
        {
            _left.AddChild(_all);
            _right.AddChild(_tabs);
            _momentsTab.SetPressedNoSignal(true);
            _statsTab.SetPressedNoSignal(false);
            _recap = new RecapView { SizeFlagsHorizontal = SizeFlags.ExpandFill,
                Changes = Changes, Tips = !watched, ShowHeading = false, ShowNotes = false };
            _recap.Watch += m => WatchMoment?.Invoke(m);
            _right.AddChild(_recap);
            _recap.Run(pack, r, yours);
            _stats = new StatsView { SizeFlagsHorizontal = SizeFlags.ExpandFill,
                TrainAt = watched ? null : TrainAt, Visible = false };
            _right.AddChild(_stats);
            _stats.Show(r, yours);
        }
        // An AI-only race opens straight on the field, since there's no tabbed body to show.
        ShowField(!yourRun);
        Visible = true;
    }

    // Tab switch without wiping the modal the way Open does: the body is all
    // already built, so flipping between Moments and Stats shouldn't cost the
    // panel its rebuild. The column's height so far is the floor: Stats' rows
    // can run taller than Moments' and they share the column, so it never
    // squeezes nor flaps between tabs. Once a tab has stretched the panel past
    // that floor, the floor rises to match it.
    public void ShowTab(bool stats)
    {
        // Without a run of your own neither view exists, so the tabs do nothing.
        if (_recap == null || _stats == null) return;
        // The floor is taken from the column's current height before the switch, while the
        // outgoing tab still sizes it.
        _right.CustomMinimumSize = new Vector2(_right.CustomMinimumSize.X,
            System.Math.Max(_right.CustomMinimumSize.Y, _right.Size.Y));
        _onStats = stats;
        _momentsTab.SetPressedNoSignal(!stats);
        _statsTab.SetPressedNoSignal(stats);
        _recap.Visible = !stats;
        _stats.Visible = stats;
    }

    // One row of the tab switcher: the Hall's crowd-tab words so the two read as a family.
    private static Button Tab(string text, ButtonGroup group)
    {
        var b = new Button
        {
            Text = text.ToUpperInvariant(), ToggleMode = true, ButtonGroup = group,
            FocusMode = Control.FocusModeEnum.All, MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        var empty = new Color(UiTheme.Inset, 0.85f);
        // The gold ring is the focus too, with no stock focus outline drawn on
        // top: at this width that outline cut the letters.
        b.AddThemeStyleboxOverride("normal", UiTheme.Box(empty, UiTheme.Inset, UiTheme.FrameMid, 12, 4));
        b.AddThemeStyleboxOverride("hover", UiTheme.Box(empty, UiTheme.Inset, UiTheme.Gold, 12, 4));
        b.AddThemeStyleboxOverride("focus", UiTheme.Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), UiTheme.Gold, 12, 4));
        var on = UiTheme.Box(UiTheme.AccentFill, UiTheme.Gold.Lightened(0.3f), UiTheme.AccentFill, 12, 4);
        b.AddThemeStyleboxOverride("pressed", on);
        b.AddThemeStyleboxOverride("hover_pressed", on);
        b.AddThemeFontOverride("font", UiTheme.Label);
        // One size smaller than the Hall's tabs, which can spend row height:
        // two together got close to touching the roster's own tab row.
        b.AddThemeFontSizeOverride("font_size", 16);
        b.AddThemeColorOverride("font_color", UiTheme.FrameLight);
        b.AddThemeColorOverride("font_hover_color", UiTheme.Ink);
        b.AddThemeColorOverride("font_focus_color", UiTheme.Ink);
        b.AddThemeColorOverride("font_pressed_color", UiTheme.OnAccent);
        b.AddThemeColorOverride("font_hover_pressed_color", UiTheme.OnAccent);
        return b;
    }

    // The right column shows either the full field or the tabbed body; the
    // toggle's label names what it switches to.
    private void ShowField(bool on)
    {
        if (_shown == null) return;
        _tabs.Visible = !on;
        // Hiding the field brings back whichever tab was last chosen, not always Moments.
        if (_recap != null) _recap.Visible = !on && !_onStats;
        if (_stats != null) _stats.Visible = !on && _onStats;
        // The field grid is built the first time it's asked for and kept until the next Open
        // clears it.
        if (on && _field == null) { _field = Field(_shown); _right.AddChild(_field); }
        if (_field != null) _field.Visible = on;
        // The toggle's label names the view it switches to: the active tab while the field is up,
        // and the field count otherwise.
        _all.Text = (on ? GameText.Get(_onStats ? "results.stats.tab" : "results.moments")
            : GameText.Format("results.all", new KeywordArgs().Set("n", _shown.Placings.Length.ToString()))).ToUpperInvariant();
    }

    // The full finish list, every placing and the time behind the winner.
    internal static Control Field(RaceResult r)
    {
        var grid = new GridContainer { Columns = 6 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 0);
        var winner = r.FinishTimes[r.Placings[0]];
        for (int p = 0; p < r.Placings.Length; p++)
        {
            int i = r.Placings[p];
            var info = r.Racers[i];
            // A racer keeps the same palette swatch here, in the portrait frames and on the track,
            // because the swatch is picked by racer index, not by place.
            var swatch = RacerNode.Palette[i % RacerNode.Palette.Length];
            string display = info.Entry.Shiny
                ? GameText.Format("race.results.shiny", new KeywordArgs().Set("racer", GameText.Name(info.Species)))
                : GameText.Name(info.Species);
            string trainer = info.Entry.Trainer;
            // A null or empty trainer leaves the name on its own.
            if (trainer != null && trainer.Length > 0) display = GameText.Format("race.results.with-trainer",
                new KeywordArgs().Set("name", display).Set("trainer", trainer));
            var name = UiTheme.Text(display, UiTheme.Label, 17, UiTheme.Readable(swatch));
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.ClipText = true;
            name.CustomMinimumSize = new Vector2(150, 0);
            var cells = new Control[] {
                UiTheme.Text(GameText.Ordinal(p + 1), UiTheme.Data, 15, UiTheme.Legible(PlaceColor(p))),
                name,
                UiTheme.Text(Hud.Clock(r.FinishTimes[i].ToDouble()), UiTheme.DataMedium, 15),
                UiTheme.Text(p == 0 ? "" : Behind(r.FinishTimes[i], winner), UiTheme.DataMedium, 15, UiTheme.Muted),
                new KeywordLink { Id = StyleKeyword(info.Entry.Style), Font = UiTheme.LabelSemi, FontSize = 16 },
                UiTheme.Text(GameText.Name(info.Ability), UiTheme.LabelSemi, 16, UiTheme.FrameLight),
            };
            foreach (var cell in cells)
            {
                cell.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                grid.AddChild(cell);
                cell.Modulate = new Color(1, 1, 1, 0);
                // Each row fades in 30 ms after the one above it, so the list cascades down by
                // place.
                cell.CreateTween().TweenProperty(cell, "modulate:a", 1.0, 0.2).SetDelay(0.03 * p);
            }
        }
        return grid;
    }

    private static string Behind(Fix time, Fix winner)
    {
        double gap = (time - winner).ToDouble();
        // Gaps under 0.005 s would round to 0.00, so they read as a nose instead.
        return gap >= 0.005 ? GameText.Format("race.results.gap", new KeywordArgs().Set("seconds", gap.ToString("0.00"))) : GameText.Get("race.results.gap-nose");
    }

    /// <summary>
    /// Any style other than the first three maps to end-closer.
    /// </summary>
    public static string StyleKeyword(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => "front-runner",
        RunningStyle.PaceChaser => "pace-chaser",
        RunningStyle.LateSurger => "late-surger",
        _ => "end-closer",
    };

    private static Control PodiumRow(RaceResult r, int place, string time, bool yours)
    {
        int i = r.Placings[place];
        var info = r.Racers[i];
        var gold = PlaceColor(place);
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Box(
            new Color(UiTheme.Inset, yours ? 1f : 0.7f), UiTheme.Inset, yours ? UiTheme.Gold : null, 6, 3));
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        panel.AddChild(box);
        var medal = new PanelContainer { CustomMinimumSize = new Vector2(26, Row - 8), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        medal.AddThemeStyleboxOverride("panel", UiTheme.Box(gold, gold.Lightened(0.5f)));
        var spot = UiTheme.Text((place + 1).ToString(), UiTheme.Data, 15, UiTheme.FrameDark);
        spot.HorizontalAlignment = HorizontalAlignment.Center;
        medal.AddChild(spot);
        box.AddChild(medal);
        box.AddChild(Portrait(r, i, Row, null));
        var names = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        names.AddThemeConstantOverride("separation", -4);
        box.AddChild(names);
        var label = UiTheme.Text(GameText.Name(info.Species), UiTheme.Label, 18, yours ? UiTheme.Readable(UiTheme.Gold) : UiTheme.Ink);
        label.ClipText = true;
        names.AddChild(label);
        string trainer = info.Entry.Trainer;
        if (trainer != null && trainer.Length > 0) names.AddChild(UiTheme.Text(trainer, UiTheme.Label, 13, UiTheme.Muted));
        var clock = UiTheme.Text(time, UiTheme.DataMedium, 14, place == 0 ? UiTheme.Ink : UiTheme.Muted);
        clock.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(clock);
        return panel;
    }

    // A bust in the podium's own frame palette, so your run and the winner are
    // recognizable at a glance; missing art leaves the frame empty.
    private static Control Portrait(RaceResult r, int i, float size, Color? frame)
    {
        var info = r.Racers[i];
        var box = new PanelContainer
        {
            CustomMinimumSize = new Vector2(size + 6, size + 6),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        box.AddThemeStyleboxOverride("panel", UiTheme.Box(UiTheme.Inset, UiTheme.Inset,
            frame ?? RacerNode.Palette[i % RacerNode.Palette.Length], 2, 2));
        var texture = SpriteSet.For(info).Portrait;
        if (texture != null)
        {
            var rect = new TextureRect { Texture = texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(size, size) };
            if (info.Entry.Shiny) rect.AddChild(new ShinyMark { Position = new Vector2(size - 14, -4),
                Size = new Vector2(18, 18) });
            box.AddChild(rect);
        }
        return box;
    }

    // The standings landing on top of the race they summarize: cards breathe
    // in one after another instead of appearing fully formed. The pop chime is
    // the modal's own punctuation.
    private static void Pop(Control c, float delay = 0f)
    {
        c.Modulate = new Color(1, 1, 1, 0);
        var tween = c.CreateTween().SetParallel();
        tween.TweenProperty(c, "modulate:a", 1.0, 0.15).SetDelay(delay);
        // Only cards with no delay play the chime, so the staggered podium rows fade in without
        // stacking more sounds.
        if (delay == 0f) tween.TweenCallback(Callable.From(() => MenuSound.Play("pop"))).SetDelay(delay);
    }
}
