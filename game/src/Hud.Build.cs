using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The race HUD: a course map and running clock top-left with the standings under it,
/// the live feed at the bottom right, the controls along the foot, and the setup and rules
/// panels beside them.</summary>
public partial class Hud : CanvasLayer
{
    /// <summary>Builds the whole HUD under one themed root, so every label, button and panel
    /// shares the same theme. The data face belongs to the readouts only.</summary>
    private void Build()
    {
        _root = new Control { Theme = UiTheme.Build(), TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The root lets clicks pass through, so the empty middle of the screen never blocks input
        // to the race.
        _root.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_root);
        _badges = new EffectBadges(_view) { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _badges.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_badges);

        // TOP-LEFT: the course map and the run's clock, leaving the middle of the screen to the
        // racing.
        _topBar = new PanelContainer();
        var top = _topBar;
        top.AddThemeStyleboxOverride("panel", UiTheme.Window(0.93f, _phone ? 8 : 6, 2));
        top.SetAnchorsPreset(Control.LayoutPreset.TopLeft);

        top.OffsetLeft = 8;
        top.OffsetTop = 6;
        if (_phone) top.Scale = new Vector2(_big, _big);
        _root.AddChild(top);

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 12);
        top.AddChild(bar);

        var course = _phone ? CourseMap.Inside : CourseMap.Slim;
        float barWidth = _phone ? 334 : 307;
        var info = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(barWidth - course.X - 12, 0f),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        info.AddThemeConstantOverride("separation", 0);
        bar.AddChild(info);

        _clock = MakeLabel("0:00.0", 22, UiTheme.Readable(UiTheme.Gold), UiTheme.Data);
        info.AddChild(_clock);
        _weather = MakeLabel("", 15, UiTheme.Ink, UiTheme.Label);
        _weather.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.AddChild(_weather);
        // Only a phone adds this third line; on a desk _toGo stays unset.
        if (_phone) { _toGo = MakeLabel("", 15, UiTheme.FrameLight, UiTheme.Label); info.AddChild(_toGo); }

        _map = new CourseMap(course);
        bar.AddChild(_map);

        // UNDER THE MAP: the order and the field. Desk games get a panel that can stand every
        // row to itself; phones keep the floating list.
        _standingsPanel = new PanelContainer();
        var st = _standingsPanel;
        st.AddThemeStyleboxOverride("panel",
            _phone ? Panel(0.93f) : UiTheme.Window(0.93f, 6, 3));
        // A fixed spot under the map: 6 from the top plus the top bar's height must stay within
        // 112, or the two overlap.
        st.Position = new Vector2(8, 112); // under the map
        _root.AddChild(st);
        _standings = new Control();
        if (_phone) BuildPhoneStandings(st);
        else BuildDeskStandings(st);

        // BOTTOM-RIGHT: the live feed, so the moment a change happens there is a sentence
        // about it.
        _feedPanel = new PanelContainer { Visible = FeedOn };
        var feedPanel = _feedPanel;
        feedPanel.AddThemeStyleboxOverride("panel",
            _phone ? Panel(0.93f) : UiTheme.Window(0.93f, 6, 3));
        feedPanel.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        feedPanel.GrowHorizontal = Control.GrowDirection.Begin;
        feedPanel.GrowVertical = Control.GrowDirection.Begin;

        // The feed and the rules panel share this spot above the controls strip; -58 clears a
        // strip at -8 about 50 high.
        feedPanel.OffsetRight = -8;    // above the controls strip
        feedPanel.OffsetBottom = -58;
        feedPanel.CustomMinimumSize = new Vector2(_phone ? 500 : FeedWidth, 0);
        _root.AddChild(feedPanel);
        _feed = new VBoxContainer();
        feedPanel.AddChild(_feed);

        // BOTTOM: the controls for RUNNING this race. The setup is its own panel, bottom-right,
        // and most of it sits behind the dev flag, so a player's screen has none of it.
        _controls = new PanelContainer();
        var bottom = _controls;
        bottom.AddThemeStyleboxOverride("panel", FootPanel());
        // On a desk the slim theme replaces the root's button theme for this strip only; a phone
        // keeps the root's full-size buttons.
        if (!_phone) bottom.Theme = SlimButtons();
        bottom.SetAnchorsPreset(_phone ? Control.LayoutPreset.BottomRight : Control.LayoutPreset.BottomLeft);
        bottom.GrowVertical = Control.GrowDirection.Begin;
        if (_phone) { bottom.GrowHorizontal = Control.GrowDirection.Begin; bottom.OffsetRight = -8; }
        else bottom.OffsetLeft = 8;
        bottom.OffsetBottom = -8;
        _root.AddChild(bottom);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", _phone ? 6 : 4);
        bottom.AddChild(row);

        // RESTART THE RACE.
        _restart = new Button
        {
            Icon = UiTheme.Icon("restart"),
            TooltipText = GameText.Get("race.hud.restart-tip"),
            CustomMinimumSize = _phone ? new Vector2(40, 0) : Slim(30),
            IconAlignment = HorizontalAlignment.Center,
        };
        _restart.Pressed += () => _view.Restart();
        row.AddChild(Thumb(_restart));

        // THE PAUSE, after RESTART on both bars.
        _pause = new Button
        {
            Icon = UiTheme.Icon("pause"),
            TooltipText = Controls.Tip(GameText.Get("race.hud.pause"), "race-pause"),
            CustomMinimumSize = _phone ? new Vector2(48, 0) : Slim(36),
            IconAlignment = HorizontalAlignment.Center,
        };
        _pause.Pressed += () => _view.TogglePause();
        row.AddChild(Thumb(_pause));

        // THE SPEED STEP's TEXT is the CURRENT SPEED, so a player reads which speed is on
        // rather than a glyph to decode. Phones only.
        if (_phone)
        {
            _speedStep = Thumb(new Button(), iconOnly: false);
            _speedStep.AddThemeFontOverride("font", UiTheme.Data);
            SizeSpeedStep();
            // The step cycles 1→2→4→8 and wraps; any speed outside those four, as read from _span,
            // steps back to 1.
            _speedStep.Pressed += () => _view.SetSpeed(_view.PlaybackSpeed switch { 1 => 2, 2 => 4, 4 => 8, _ => 1 });
            row.AddChild(_speedStep);
            ShowSpeed();
        }

        // THE SPEED ROW: 1×/2×/4×/8× buttons to choose a speed outright. On a phone the step
        // above is the control and this row stays hidden.
        _speeds = new HBoxContainer { Visible = !_phone };
        var speedBar = _speeds;
        speedBar.AddThemeConstantOverride("separation", 0);
        row.AddChild(speedBar);
        // Counted beside the speeds, so the four buttons get keys 1, 2, 3 and 4 while their
        // numbers read 1, 2, 4 and 8.
        int key = 1; // the key line: "1"/"2"/"4"/"8", read beside each button's number
        foreach (var s in new[] { 1f, 2, 4, 8 })
        {
            // The speeds are floats, so ToString gives "1", "2", "4" and "8" with no decimal part
            // for these whole values.
            var args = new KeywordArgs().Set("n", s.ToString(), Tone.Plain).Set("key", (key++).ToString(), Tone.Plain);
            var b = new Button
            {
                Text = GameText.Format("race.hud.speed", args),
                ToggleMode = true,
                TooltipText = GameText.Format("race.hud.speed-tip", args),
                CustomMinimumSize = _phone ? new Vector2(40, 0) : Slim(28),
            };
            b.AddThemeFontOverride("font", UiTheme.Data); // the number is data
            b.AddThemeFontSizeOverride("font_size", _phone ? 15 : 14);

            // Each pass has its own s, so every button sets the speed it shows rather than the
            // last one in the loop.
            b.Pressed += () => _view.SetSpeed(s);
            TouchTargets.Grow(b);
            _speedButtons.Add(b);
            speedBar.AddChild(b);
        }

        // The sound controls, so the volume can be set without leaving the race.
        _audio = new AudioControls { Tap = _phone ? _tap : 0, Slim = !_phone };
        row.AddChild(_audio);

        // THE SETUP PANEL, bottom-right: the course, the seed and running one by hand do not
        // belong in a player's race, so they show only behind the dev flag.
        bool dev = GameSettings.Dev;
        _setupPanel = new PanelContainer();
        var slot = _setupPanel;
        slot.AddThemeStyleboxOverride("panel", FootPanel());
        if (!_phone) slot.Theme = SlimButtons();
        slot.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        slot.GrowHorizontal = Control.GrowDirection.Begin;
        slot.GrowVertical = Control.GrowDirection.Begin;
        slot.OffsetRight = -8;
        slot.OffsetBottom = -8;
        // The setup panel is hidden whenever a handover exists or the view hides the "setup" part,
        // whatever the dev flag says.
        slot.Visible = _view.Handover is null && !_view.HidesPart("setup");
        _root.AddChild(slot);

        var setupRow = new HBoxContainer();
        setupRow.AddThemeConstantOverride("separation", _phone ? 6 : 4);
        slot.AddChild(setupRow);

        // THE COURSE picker.
        _courses = new OptionButton { TooltipText = GameText.Get("race.hud.course-tip"), Visible = dev };
        foreach (var c in _view.Courses) _courses.AddItem(GameText.Name(c));
        setupRow.AddChild(_courses);

        // THE SEED: optional — typing one runs that exact race.
        var seedLabel = MakeLabel(GameText.Get("race.hud.seed"), 15, UiTheme.FrameLight, UiTheme.Label);
        seedLabel.Visible = dev;
        setupRow.AddChild(seedLabel);
        _seed = new LineEdit
        {
            CustomMinimumSize = new Vector2(72, 0),
            TooltipText = GameText.Get("race.hud.seed-tip"),
            Visible = dev,
        };
        setupRow.AddChild(_seed);
        var run = new Button
        {
            Text = GameText.Get("race.hud.run"),
            Icon = UiTheme.Icon("flag"),
            TooltipText = GameText.Get("race.hud.run-tip"),
            Visible = dev,
        };
        run.Pressed += () => _view.StartRace(_view.CourseKey, _view.Seed);
        setupRow.AddChild(run);

        var dice = new Button
        {
            Icon = UiTheme.Icon("dice"),
            TooltipText = GameText.Get("race.hud.new-race-tip"),
            CustomMinimumSize = _phone ? new Vector2(40, 0) : Slim(30),
            IconAlignment = HorizontalAlignment.Center,
        };
        dice.Pressed += () => _view.NewRace();
        setupRow.AddChild(Thumb(dice));

        // The separator follows the dev flag, so a player's setup row shows no divider before the
        // rules button.
        setupRow.AddChild(new VSeparator { Visible = dev });

        // THE RULES PANEL: three columns above the control strip.
        _rules = new Button
        {
            ToggleMode = true,
            TooltipText = GameText.Get("race.hud.rules-tip"),
            Visible = dev,
        };
        // Opening the rules pauses the race so a rule is never changed under a running race;
        // closing them does not resume it.
        _rules.Toggled += on => { _rulesPanel.Visible = on; if (on && !_view.Paused) _view.TogglePause(); };
        setupRow.AddChild(_rules);

        _camera = new Button { Icon = UiTheme.Icon("camera") };
        _camera.Pressed += () => { _view.CycleCamera(); OnCameraChanged(); };
        // Thumb sets ExpandIcon only for icon-only buttons, so passing iconOnly false keeps the
        // angle's text readable beside the icon.
        setupRow.AddChild(Thumb(_camera, iconOnly: false)); // its TEXT is the current angle, read once: Thumb re-seats an icon-only button, never a named one
        if (_phone) _camera.AddThemeFontSizeOverride("font_size", _text);
        else _camera.CustomMinimumSize = Slim(0); // width rides the text
        OnCameraChanged();

        _followYours = new Button
        {
            Icon = UiTheme.Icon("follow"),
            ToggleMode = true,
            Visible = false,
            Text = _phone ? "" : GameText.Get("race.hud.follow").ToUpperInvariant(),
        };
        _followYours.Toggled += on => _view.Follow = on ? _view.Yours : -1;
        // The follow button carries text on a desk, so it is sized like the camera button rather
        // than given a fixed width.
        if (!_phone) _followYours.CustomMinimumSize = Slim(0); // ditto: width rides the text
        setupRow.AddChild(Thumb(_followYours));

        _rulesPanel = new PanelContainer { Visible = false };
        _rulesPanel.AddThemeStyleboxOverride("panel", Panel(0.94f));
        _rulesPanel.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _rulesPanel.GrowHorizontal = Control.GrowDirection.Begin;
        _rulesPanel.GrowVertical = Control.GrowDirection.Begin;
        _rulesPanel.OffsetRight = -8;    // above the control strip
        _rulesPanel.OffsetBottom = -58;
        _root.AddChild(_rulesPanel);

        var groupBoxes = new List<CheckBox>();
        _duels = new CheckBox { Text = GameText.Get("race.rules.duels"), ButtonPressed = true,
            TooltipText = GameText.Get("race.rules.duels-tip") };
        _duels.Toggled += _ => ApplyRules();
        groupBoxes.Add(_duels);
        _latePacing = new CheckBox { Text = GameText.Get("race.rules.late-pacing"),
            TooltipText = GameText.Get("race.rules.late-pacing-tip") };
        _latePacing.Toggled += _ => ApplyRules();
        groupBoxes.Add(_latePacing);
        _moves = new CheckBox { Text = GameText.Get("race.rules.moves"), TooltipText = GameText.Get("race.rules.moves-tip") };
        _moves.Toggled += _ => ApplyRules();
        groupBoxes.Add(_moves);
        _skills = new CheckBox { Text = GameText.Get("race.rules.skills"), TooltipText = GameText.Get("race.rules.skills-tip") };
        _skills.Toggled += _ => ApplyRules();
        groupBoxes.Add(_skills);
        _items = new CheckBox { Text = GameText.Get("race.rules.items"), TooltipText = GameText.Get("race.rules.items-tip") };
        _items.Toggled += _ => ApplyRules();
        groupBoxes.Add(_items);
        _abilities = new CheckBox { Text = GameText.Get("race.rules.abilities"), TooltipText = GameText.Get("race.rules.abilities-tip") };
        _abilities.Toggled += _ => ApplyRules();
        groupBoxes.Add(_abilities);
        _corners = new CheckBox { Text = GameText.Get("race.rules.corners"), TooltipText = GameText.Get("race.rules.corners-tip") };
        _corners.Toggled += _ => ApplyRules();
        groupBoxes.Add(_corners);
        _struggles = new CheckBox { Text = GameText.Get("race.rules.struggles"), TooltipText = GameText.Get("race.rules.struggles-tip") };
        _struggles.Toggled += _ => ApplyRules();
        groupBoxes.Add(_struggles);
        _obstacles = new CheckBox { Text = GameText.Get("race.rules.obstacles"), TooltipText = GameText.Get("race.rules.obstacles-tip") };
        _obstacles.Toggled += _ => ApplyRules();
        groupBoxes.Add(_obstacles);
        _signatures = new CheckBox { Text = GameText.Get("race.rules.signatures"), TooltipText = GameText.Get("race.rules.signatures-tip") };
        _signatures.Toggled += _ => ApplyRules();
        groupBoxes.Add(_signatures);
        _plans = new CheckBox { Text = GameText.Get("race.rules.plans"), TooltipText = GameText.Get("race.rules.plans-tip") };
        _plans.Toggled += _ => ApplyRules();
        groupBoxes.Add(_plans);
        _terrains = new CheckBox { Text = GameText.Get("race.rules.terrains"), TooltipText = GameText.Get("race.rules.terrains-tip") };
        _terrains.Toggled += _ => ApplyRules();
        groupBoxes.Add(_terrains);
        _itemAbilities = new CheckBox { Text = GameText.Get("race.rules.item-abilities"), TooltipText = GameText.Get("race.rules.item-abilities-tip") };
        _itemAbilities.Toggled += _ => ApplyRules();
        groupBoxes.Add(_itemAbilities);
        _pressure = new CheckBox { Text = GameText.Get("race.rules.pressure"), TooltipText = GameText.Get("race.rules.pressure-tip") };
        _pressure.Toggled += _ => ApplyRules();
        groupBoxes.Add(_pressure);
        _cornerSkills = new CheckBox { Text = GameText.Get("race.rules.corner-skills"), TooltipText = GameText.Get("race.rules.corner-skills-tip") };
        _cornerSkills.Toggled += _ => ApplyRules();
        groupBoxes.Add(_cornerSkills);
        _fieldMoves = new CheckBox { Text = GameText.Get("race.rules.field-moves"), TooltipText = GameText.Get("race.rules.field-moves-tip") };
        _fieldMoves.Toggled += _ => ApplyRules();
        groupBoxes.Add(_fieldMoves);
        _regrowth = new CheckBox { Text = GameText.Get("race.rules.regrowth"), TooltipText = GameText.Get("race.rules.regrowth-tip") };
        _regrowth.Toggled += _ => ApplyRules();
        groupBoxes.Add(_regrowth);
        _itemClause = new CheckBox { Text = GameText.Get("race.rules.item-clause"), TooltipText = GameText.Get("race.rules.item-clause-tip") };
        _itemClause.Toggled += _ => ApplyRules();
        groupBoxes.Add(_itemClause);
        var rulesColumn = new VBoxContainer();
        rulesColumn.AddThemeConstantOverride("separation", 4);
        _rulesPanel.AddChild(rulesColumn);

        // THE HEADING, on top of the columns.
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 12);
        rulesColumn.AddChild(head);
        head.AddChild(MakeLabel(GameText.Get("race.rules.title"), 24, UiTheme.Legible(UiTheme.Gold, 4.5f), UiTheme.Display));
        var note = MakeLabel(GameText.Get("race.rules.note"), 15, UiTheme.Muted);
        note.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        head.AddChild(note);

        // THREE COLUMNS side by side: one column had grown past any window's full height.
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 18);
        rulesColumn.AddChild(columns);
        // One column of the panel: its heading over its boxes.
        VBoxContainer Column(string title)
        {
            var col = new VBoxContainer();
            col.AddThemeConstantOverride("separation", 4);
            columns.AddChild(col);
            col.AddChild(MakeLabel(title, 16, UiTheme.Legible(UiTheme.Gold, 4.5f), UiTheme.Label));
            return col;
        }
        var race = Column(GameText.Get("race.rules.col-race"));
        Fill(race, _duels);
        Fill(race, _latePacing);
        Fill(race, _moves);
        // The third argument names the box this one depends on, so skills and pressure sit under
        // moves in the race column.
        Fill(race, _skills, _moves);
        Fill(race, _pressure, _moves);
        var depth = Column(GameText.Get("race.rules.col-depth"));
        Fill(depth, _items);
        Fill(depth, _itemAbilities, _items);
        Fill(depth, _itemClause, _items);
        Fill(depth, _abilities);
        Fill(depth, _corners);
        Fill(depth, _cornerSkills, _corners);
        var courseColumn = Column(GameText.Get("race.rules.col-course"));
        Fill(courseColumn, _obstacles);
        Fill(courseColumn, _fieldMoves, _obstacles);
        Fill(courseColumn, _regrowth, _obstacles);
        Fill(courseColumn, _struggles);
        Fill(courseColumn, _signatures);
        Fill(courseColumn, _plans);
        Fill(courseColumn, _terrains);

        _intro = new IntroCard { MouseFilter = Control.MouseFilterEnum.Ignore };
        _intro.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_intro);

        // Cut-ins and callouts, last among the world's own decorations: the results overlay
        // opens over them.
        _cutIns = new SignatureCutIns { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _cutIns.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_cutIns);
        _callouts = new AbilityCallouts { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _callouts.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_callouts);
        _move = new MoveCallout { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _move.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_move);
        _charge = new ChargeCallout { MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        _charge.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_charge);

        // THE WHOLE HUD grows on a phone: every overlay band is scaled up here, before the
        // results panel joins.
        if (_phone)
            foreach (Control band in Overlays)
            {
                band.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
                band.Scale = new Vector2(_grow, _grow);
            }

        // With a handover the results panel leaves through the handover's own action and text;
        // without one it offers a new race instead.
        _results = _view.Handover is { } to
            ? new ResultsPanel(() => _view.Restart(), to.Leave, to.LeaveText)
            : new ResultsPanel(() => _view.Restart(), () => _view.NewRace());
        if (_phone) _results.FitPhone(_text, _tap);
        // The field's changes and the training point follow the handover, if there is one.
        _results.Changes = _view.Handover?.Changes;
        _results.TrainAt = _view.Handover?.TrainAt;
        // WATCH leaves the results screen to replay a moment and comes back when it is over.
        _results.WatchMoment += Watch;
        _root.AddChild(_results);

        _watchChip = new PanelContainer { Visible = false };
        _watchChip.AddThemeStyleboxOverride("panel", UiTheme.Window(0.94f, 10, 4));
        _root.AddChild(_watchChip);
        var chip = new HBoxContainer();
        chip.AddThemeConstantOverride("separation", 10);
        _watchChip.AddChild(chip);
        // Two caption rows: what is playing, and its key.
        var captions = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        captions.AddThemeConstantOverride("separation", 2);
        chip.AddChild(captions);
        _watchWhat = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _watchWhat.AddThemeConstantOverride("separation", 8);
        captions.AddChild(_watchWhat);
        _watchKey = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _watchKey.AddThemeConstantOverride("separation", 6);
        captions.AddChild(_watchKey);
        _watchBack = new Button
        {
            Text = GameText.Get("recap.back").ToUpperInvariant(),
            // WHERE IT LEADS: back to the results screen.
            TooltipText = GameText.Get("recap.back-tip"),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        _watchBack.Pressed += BackToResults;
        chip.AddChild(_watchBack);
        // The chip grows as a whole; its back button alone must match the grown touch target by hand.
        if (_phone) { _watchChip.Scale = new Vector2(_grow, _grow); _watchBack.CustomMinimumSize = new Vector2(0, MathF.Ceiling(_tap / _grow)); }

        // The recap arguments are read only once the results panel and the watch chip exist, since
        // a recap can open straight into them.
        ParseRecapArgs();
    }

    /// <summary>A slim strip control's size: the given width at the strip's height.</summary>
    private static Vector2 Slim(float width) => new Vector2(width, 26);

    /// <summary>A control-strip panel: the stone window on a desk, the plain panel on a phone.</summary>
    private StyleBox FootPanel()
        => _phone ? (StyleBox)Panel(0.93f) : UiTheme.Window(0.93f, 6, 2);

    /// <summary>Slim control strip buttons: the stone theme with slimmer padding and a smaller
    /// face. A phone keeps the catalog's own face and touch target.</summary>
    private static Theme SlimButtons()
    {
        var src = UiTheme.Build();
        var theme = new Theme();
        foreach (var box in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            // Each stylebox is duplicated so the margin changes stay on this theme and leave the
            // built theme's boxes as they were.
            var sb = (StyleBox)src.GetStylebox(box, "Button").Duplicate();
            sb.ContentMarginLeft = sb.ContentMarginRight = 6;
            sb.ContentMarginTop = sb.ContentMarginBottom = 2;
            theme.SetStylebox(box, "Button", sb);
        }
        // The size goes through UiTheme.Sized so the strip's 15 follows the same scaling as the
        // rest of the theme.
        theme.SetFontSize("font_size", "Button", UiTheme.Sized(15));
        return theme;
    }

    /// <summary>Grow a strip control to a touch target, and on a phone keep it on the phone's own
    /// recipe for icon buttons: the glyph expands across the whole target.</summary>
    private T Thumb<T>(T b, bool iconOnly = true) where T : Button
    {
        TouchTargets.Grow(b);
        // On a desk the button only gains the touch target; the icon expansion and the stored
        // sizing are for phones.
        if (!_phone) return b;
        // The button's width is stored as it stands now, so SizeThumb can size it again later from
        // that base width.
        _thumbs.Add((b, iconOnly, b.CustomMinimumSize.X));
        b.ExpandIcon = iconOnly;
        SizeThumb(b, iconOnly, b.CustomMinimumSize.X);
        return b;
    }
}
