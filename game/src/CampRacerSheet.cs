/*
 * Builds a full-screen racer sheet for a career run as a Godot Control, filling every part of it
 * from the CareerRun when _Ready runs and then fading and scaling it in. _Ready lays out a header,
 * a left column of stats, aptitudes and style, and a right column of ability, signature,
 * evolution, skills, bag, conditions, partners, coaches and catches. On a phone the partner and
 * catch sections move into the left column and both columns scroll as one. Most section methods
 * append their controls to the box they are given, attach CampTip explanations and record controls
 * in Marks. Close fades out, raises Closed and frees the node, and a guard keeps it from running
 * twice.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The racer in detail: stats against their caps, aptitudes, style, ability, signature, evolution, skills,
/// bag, conditions, partners, coaches and catches. Back or I closes.
/// </summary>
public partial class CampRacerSheet : Control
{
    /// <summary>The sheet's own buttons, Back first.</summary>
    public Control Actions { get; private set; }

    /// <summary>
    /// The run that every section reads from. It must be set before the node enters the tree,
    /// because _Ready builds all content from it in one pass and no method here rebuilds it
    /// afterwards.
    /// </summary>
    public required CareerRun Run;

    /// <summary>The Back button's word.</summary>
    public string BackText = GameText.Get(CareerTheme.Phone ? "camp.picker.back" : "camp.sheet.back");

    /// <summary>Whether the use-time rows lift anything. False at the menu, where nothing has run.</summary>
    public bool CanUse = true;

    /// <summary>Whether the learned skills section shows.</summary>
    public bool SkillsOn = true;

    /// <summary>Whether the caught-racers section shows.</summary>
    public bool CatchingOn = true;

    /// <summary>Each readable element by name, so the walk-through can point a card at the thing it explains.</summary>
    public readonly Dictionary<string, Control> Marks = new();
    private bool _closing;
    /// <summary>
    /// Holds the partner sheet that is open, if any. While it is non-null, OpenPartner will not
    /// stack a second sheet; the sheet's Closed handler sets it back to null.
    /// </summary>
    private CampPartnerSheet _partner;

    /// <summary>
    /// Raised once, at the end of the fade-out in Close, just before the node is queued for
    /// freeing.
    /// </summary>
    public event System.Action Closed;
    /// <summary>
    /// Bag reads this while _Ready runs, so subscribers must be attached before the node enters the
    /// tree. With no subscriber the open-bag button is left out; with one, the button invokes it
    /// and then closes the sheet.
    /// </summary>
    public event System.Action OpenBag;

    /// <summary>
    /// Invariant culture for number formatting, so stat values and the zero-padded species number
    /// print the same digits in any locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the whole sheet at once. Sections are appended in call order, so the order of calls
    /// below is the order on screen. The header goes above the two columns, and a hairline
    /// separates the columns.
    /// </summary>
    public override void _Ready()
    {
        // Covers the full rect and stops the mouse, so clicks end at this sheet instead of passing
        // to controls behind it. The tinted backdrop ignores the mouse, so the stop happens at
        // this node.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        AddChild(CampLayout.Bleed(new ColorRect { Color = new Color(0.03f, 0.05f, 0.14f, 0.62f), MouseFilter = MouseFilterEnum.Ignore }));

        bool phone = CareerTheme.Phone;
        // On desktop the panel is a fixed rectangle at (24, 14), 1232 by 692 pixels. On a phone
        // the rect comes from CampLayout.PhoneSheet for this control.
        var full = phone ? CampLayout.PhoneSheet(this) : new Rect2(24, 14, 1212 + 20, 678 + 14);
        var panel = new PanelContainer { Position = full.Position, Size = full.Size, MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", CareerTheme.Window(24, 16, true));
        AddChild(panel);

        var outer = VBox(12);
        panel.AddChild(outer);
        outer.AddChild(Head());

        var columns = HBox(26);
        columns.SizeFlagsVertical = SizeFlags.ExpandFill;
        // On a phone both columns sit inside one vertical scroll with horizontal scrolling off, so
        // the whole body scrolls as one; Pass lets mouse events continue up to parents. On desktop
        // the columns sit directly in the panel and only the right column scrolls.
        if (phone)
        {
            var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                MouseFilter = MouseFilterEnum.Pass };
            outer.AddChild(scroll);
            columns.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            scroll.AddChild(columns);
        }
        else outer.AddChild(columns);

        var left = VBox(12);
        left.CustomMinimumSize = new Vector2(540, 0);
        columns.AddChild(left);
        Stats(left);
        Aptitudes(left);
        // This callback runs inside Style, after the style line and before the spacer and hint
        // chip. On a phone, partners and catches therefore land in the left column under the
        // style. On desktop the callback is null and those sections go to the right column, so
        // each shows once in either layout.
        Style(left, phone ? into =>
        {
            Partners(into);
            if (CatchingOn) Catching(into);
        } : null);
        // A two-pixel vertical hairline between the columns, in the same colour as the section
        // rules.
        columns.AddChild(new ColorRect { Color = Hairline, CustomMinimumSize = new Vector2(2, 0), MouseFilter = MouseFilterEnum.Ignore });
        var right = VBox(12);
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // On a phone the right column needs no scroll of its own, because the shared scroll above
        // already holds it.
        if (phone) columns.AddChild(right);
        else
        {
            var scrollRight = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            columns.AddChild(scrollRight);
            scrollRight.AddChild(right);
        }

        // These calls run top to bottom in display order. Partners and Catching are skipped here
        // on a phone because the Style callback already placed them.
        Ability(right);
        Signature(right);
        Evolution(right);
        if (SkillsOn) Skills(right);
        Bag(right);
        Conditions(right);
        if (!phone) Partners(right);
        Coaches(right);
        if (CatchingOn && !phone) Catching(right);

        // The sheet starts fully transparent at 97% scale. The parallel tween fades it in over
        // 0.15 s while the panel returns to full size over 0.18 s with a Back transition, which
        // overshoots slightly. Setting the pivot at the panel's centre makes the scale grow from
        // the middle, not the top-left corner.
        Modulate = new Color(1, 1, 1, 0);
        panel.PivotOffset = panel.Size / 2;
        panel.Scale = new Vector2(0.97f, 0.97f);
        var t = CreateTween().SetParallel();
        t.TweenProperty(this, "modulate:a", 1.0f, 0.15);
        t.TweenProperty(panel, "scale", Vector2.One, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Fades out over 0.14 s, then raises Closed and queues the node for freeing from the tween
    /// callback. Listeners therefore hear of the close only after the fade ends, while the node
    /// still exists.
    /// </summary>
    public void Close()
    {
        if (_closing) return;
        _closing = true;
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0.0f, 0.14);
        t.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Closes on the shared Back input or a fresh press of I. Echo false ignores key repeat
        // from a held I. Marking the event handled keeps other nodes in the viewport from also
        // acting on it. Because this is unhandled input, a control that consumes the event first
        // keeps it.
        if (Controls.Back(e) || e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.I })
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Builds the header row from left to right. It holds a portrait framed in the type colour, the
    /// kind line, the name, type badges with the species number, stars and nature, then level,
    /// experience bar, record and fans. The row ends with the column holding Back, which becomes
    /// Actions.
    /// </summary>
    private Control Head()
    {
        var sp = Run.Species;
        var s = Run.State;
        var row = HBox(18);
        // The portrait frame and the name shadow use the colour of the species' first type, so
        // Types must hold at least one entry.
        var typeColor = CareerTheme.TypeColor(sp.Types[0]);
        var portrait = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        portrait.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, typeColor, 3, 3, false, 10));
        portrait.AddChild(new TextureRect { Texture = CareerArt.Portrait(sp, Run.Start.Shiny), CustomMinimumSize = new Vector2(100, 100),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore });
        row.AddChild(portrait);

        var lead = VBox(0);
        lead.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        lead.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(lead);

        var kind = HBox(8);
        lead.AddChild(kind);
        kind.AddChild(CareerTheme.Text(GameText.Get("camp.sheet.your-racer"), CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        if (Run.Start.Shiny) kind.AddChild(CareerTheme.Chip(GameText.Get("camp.sheet.shiny"), CareerTheme.Gem, 13, new Color("1f2a44"), 6));

        var name = CareerTheme.Text(CareerSetupText.Name(sp).ToUpperInvariant(), CareerTheme.Display, 44);
        // Light skins get the type colour at 35% alpha as the name shadow; dark skins get the
        // solid type colour darkened by 20%. The zero x and 2-pixel y offsets drop the shadow
        // straight below the letters.
        name.AddThemeColorOverride("font_shadow_color", CareerTheme.Skin.Light ? new Color(typeColor, 0.35f) : typeColor.Darkened(0.2f));
        name.AddThemeConstantOverride("shadow_offset_x", 0);
        name.AddThemeConstantOverride("shadow_offset_y", 2);
        CareerTheme.Fit(name, 380, 44, 24);
        lead.AddChild(name);

        var badges = HBox(5);
        lead.AddChild(badges);
        foreach (var type in sp.Types)
        {
            var color = CareerTheme.TypeColor(type);
            badges.AddChild(CareerTheme.Chip(GameText.TypeName(type).ToUpperInvariant(), color, 13, CareerTheme.TextOn(color), 6));
        }
        // The species id is zero-padded to three invariant digits, so id 7 shows as 007 and id 152
        // as 152.
        var dex = CareerTheme.Text(GameText.Format("camp.sheet.dex-no", CampExplain.Args(("number", sp.Id.ToString("000", Inv)))), CareerTheme.DataMedium, 15, CareerTheme.Muted);
        dex.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        badges.AddChild(dex);

        var rules = Run.Content.Individual;
        // A stored star count below 1 is drawn as one star. The maximum comes from the content's
        // individual rules.
        var stars = CareerTraitsLook.Stars(System.Math.Max(1, Run.Start.Stars), rules.MaxStars);
        stars.MouseFilter = MouseFilterEnum.Pass;
        CampTip.Attach(stars, () => CampExplain.Stars(Run));
        badges.AddChild(stars);
        Marks["stars"] = stars;
        var nature = CareerTraitsLook.Nature(rules, Run.Start.Nature);
        if (nature != null)
        {
            // The nature widget's own tooltip is blanked so that only the CampTip explanation
            // appears over it. The same is done later for the chemistry chip, the egg row and
            // notice rows.
            nature.TooltipText = "";
            CampTip.Attach(nature, () => CampExplain.Nature(Run));
            badges.AddChild(nature);
            Marks["nature"] = nature;
        }

        var progress = Run.Progress;
        // At or past the maximum level, the bar is filled 1 of 1 and the top-level text replaces
        // the experience-to-next line.
        bool top = progress.Level >= progress.MaxLevel;
        var trail = VBox(2);
        trail.CustomMinimumSize = new Vector2(400, 0);
        trail.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(trail);
        var levelRow = HBox(10);
        trail.AddChild(levelRow);
        CampTip.Attach(levelRow, () => CampExplain.Level(Run));
        levelRow.AddChild(CareerTheme.Text(GameText.Format("camp.sheet.level", CampExplain.Args(("level", progress.Level))), CareerTheme.Display, 30));
        var bar = new CareerBar { CustomMinimumSize = new Vector2(0, 10), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        levelRow.AddChild(bar);
        // Below the top level, the bar shows progress within the current level. With Exp 150,
        // LevelExp 100 and NextExp 200 it reads 50 of 100. Max(1, …) keeps the span at least 1
        // when NextExp equals LevelExp.
        bar.Set(top ? 1 : progress.Exp - progress.LevelExp, top ? 1 : System.Math.Max(1, progress.NextExp - progress.LevelExp), CareerTheme.Accent);
        trail.AddChild(CareerTheme.Text(top ? GameText.Get("camp.sheet.level-top")
            : GameText.Format("camp.sheet.level-next", CampExplain.Args(("exp", progress.ToNext), ("level", progress.Level + 1))), CareerTheme.LabelSemi, 15, CareerTheme.Muted));
        {
            // Races counts every race record and wins counts those placed first. The goal total
            // counts every scenario goal, shown beside Run.GoalsCleared.
            int races = s.Races.Length;
            int wins = s.Races.Count(r => r.Placing == 1);
            int goalsTotal = Run.Content.Scenario.Goals.Count();
            var record = CareerTheme.Text(GameText.Format("camp.sheet.record", CampExplain.Args(
                ("races", GameText.Format("camp.sheet.races", races)), ("wins", GameText.Format("camp.sheet.wins", wins)),
                ("cleared", Run.GoalsCleared), ("goals", goalsTotal))), CareerTheme.LabelSemi, 15);
            CampTip.Attach(record, () => CampExplain.Record(Run));
            var ledger = CareerRankLook.Spaced(VBox(2));
            trail.AddChild(ledger);
            ledger.AddChild(record);
            var fans = CareerTheme.Text(GameText.Format("camp.sheet.fans-score", s.Fans, CampExplain.Args(("n", s.Fans), ("score", Run.Score()))), CareerTheme.LabelSemi, 15);
            CampTip.Attach(fans, () => CampExplain.Score(Run));
            ledger.AddChild(fans);
        }

        // FocusMode None means the button never takes keyboard focus. Its tap size comes from
        // CareerTheme.Tap.
        var back = new Button { Text = BackText, CustomMinimumSize = new Vector2(CareerTheme.Tap(0), CareerTheme.Tap(48)), SizeFlagsVertical = SizeFlags.ShrinkCenter, FocusMode = FocusModeEnum.None };
        back.Pressed += Close;
        var keys = VBox(4);
        keys.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        keys.AddChild(back);
        var keyRow = CareerTheme.Text(GameText.Get("camp.sheet.keys"), CareerTheme.LabelSemi, 13, CareerTheme.Muted);
        keyRow.HorizontalAlignment = HorizontalAlignment.Center;
        // The key legend under Back is hidden on phones.
        keyRow.Visible = !CareerTheme.Phone;
        keys.AddChild(keyRow);
        row.AddChild(keys);
        // Actions points at the small column holding Back and the key legend, not at the whole
        // header row.
        Actions = keys;
        return row;
    }

    /// <summary>
    /// Draws one row for each stat index from 0 to 4. Each row has a coloured chip, the current
    /// value, its cap, a bar of value against cap, and the growth percentage. The section note
    /// compares the stat total with the sum of all caps.
    /// </summary>
    private void Stats(VBoxContainer into)
    {
        var s = Run.State;
        into.AddChild(Section(GameText.Get("camp.sheet.stats"), GameText.Format("camp.sheet.stats-note", CampExplain.Args(("total", s.StatTotal), ("caps", Run.Caps.Sum())))));
        var flush = CareerRankLook.Spaced(VBox(4));
        into.AddChild(flush);
        for (int j = 0; j < 5; j++)
        {
            var line = HBox(10);
            flush.AddChild(line);
            // The loop index is copied because a C# for-loop variable is shared by every lambda
            // that captures it. Without the copy, every row's tip would see j as 5 once the loop
            // ends.
            int stat = j;
            CampTip.Attach(line, () => CampExplain.Stat(Run, stat));
            var chip = CareerTheme.Chip(CampExplain.StatWord(j).ToUpperInvariant(), CareerTheme.StatColors[j], 15, Colors.White);
            chip.CustomMinimumSize = new Vector2(96, 0);
            chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(chip);
            var power = CareerTheme.Text(s.Stats[j].ToString(Inv), CareerTheme.Data, 28);
            power.CustomMinimumSize = new Vector2(62, 0);
            power.HorizontalAlignment = HorizontalAlignment.Right;
            line.AddChild(power);
            var cap = CareerTheme.Text($"/ {Run.Caps[j]}", CareerTheme.DataMedium, 15, CareerTheme.Muted);
            cap.CustomMinimumSize = new Vector2(62, 0);
            cap.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(cap);
            var bar = new CareerBar { CustomMinimumSize = new Vector2(0, 10), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            line.AddChild(bar);
            bar.Set(s.Stats[j], Run.Caps[j], CareerTheme.StatColors[j]);
            // Growth reads as a signed percentage such as +10%. It is drawn in the good colour
            // above zero and the bad colour below zero; exactly zero shows a muted no-growth word
            // instead.
            int g = Run.Growth[j];
            var word = CareerTheme.Text(g == 0 ? GameText.Get("career.stat.no-growth")
                : GameText.Format("career.stat.growth", new KeywordArgs().Set("growth", CareerTheme.Signed(g) + "%")), CareerTheme.LabelSemi, 15, g > 0 ? CareerTheme.GoodText : g < 0 ? CareerTheme.BadText : CareerTheme.Muted);
            word.CustomMinimumSize = new Vector2(100, 0);
            word.HorizontalAlignment = HorizontalAlignment.Right;
            word.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(word);
        }
        into.AddChild(Note(GameText.Get("camp.sheet.stats-hint")));
    }

    /// <summary>
    /// Fills a five-column grid, so a caption plus four grade cells fill one grid row. The rows are
    /// terrain, then distance, then running style when the run has style grades.
    /// </summary>
    private void Aptitudes(VBoxContainer into)
    {
        var sp = Run.Species;
        into.AddChild(Section(GameText.Get("camp.sheet.aptitude"), GameText.Get("camp.sheet.aptitude-note")));
        var grid = new GridContainer { Columns = 5, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        into.AddChild(grid);
        // Adds a caption label and then its cells to the grid, in order. A cell with Shown set is
        // framed pink with tighter padding and draws the raised grade through
        // CareerCoachLook.Raised. Without Shown, a cell draws the plain grade letter in that
        // grade's ink.
        void Row(string caption, System.Func<CampTipText> captionTip, params (string Text, Grade Grade, System.Func<CampTipText> Tip, Grade? Shown)[] cells)
        {
            var head = CareerTheme.Text(caption, CareerTheme.Label, 14, CareerTheme.Muted);
            head.CustomMinimumSize = new Vector2(96, 0);
            head.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            CampTip.Attach(head, captionTip);
            grid.AddChild(head);
            foreach (var (text, grade, tip, shown) in cells)
            {
                var cell = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(104, 0) };
                CampTip.Attach(cell, tip);
                cell.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, shown.HasValue ? CareerCoachLook.Pink : (Color?)null, shown.HasValue ? 7 : 10, 3));
                var line = HBox(shown.HasValue ? 4 : 8);
                cell.AddChild(line);
                var kind = CareerTheme.Text(text, CareerTheme.LabelSemi, 14, shown.HasValue ? CareerTheme.Readable(CareerCoachLook.Pink) : CareerTheme.Muted);
                kind.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                kind.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                line.AddChild(kind);
                if (shown.HasValue) line.AddChild(CareerCoachLook.Raised(shown.GetValueOrDefault(), grade, 26));
                else line.AddChild(CareerTheme.Text(grade.ToString(), CareerTheme.Display, 26, PaddockText.GradeInk(grade)));
                grid.AddChild(cell);
            }
        }
        (string Text, Grade Grade, System.Func<CampTipText> Tip, Grade? Shown) Terrain(string doing, Apt a)
            => (CampExplain.TerrainLabel(a).ToUpperInvariant(), Run.GradeOf(a), () => CampExplain.Terrain(Run, CampExplain.TerrainLabel(a).ToUpperInvariant(), doing, Run.GradeOf(a)), CareerCoachLook.RaisedFrom(Run, a, Run.GradeOf(a)));
        (string Text, Grade Grade, System.Func<CampTipText> Tip, Grade? Shown) Length(DistanceClass c)
            => (Hud.DistanceName(c).ToUpperInvariant(), Run.GradeOf(Apts.Of(c)), () => CampExplain.Distance(Run, "", c, Run.GradeOf(Apts.Of(c))), CareerCoachLook.RaisedFrom(Run, Apts.Of(c), Run.GradeOf(Apts.Of(c))));
        // Terrain cells pass a verb to the explanation, while distance cells pass an empty string.
        // Both look the grade up through Run.GradeOf and ask CareerCoachLook.RaisedFrom for a
        // raised-from grade; a non-null result gives the pink look in Row.
        Row(GameText.Get("camp.sheet.row.terrain"), CampExplain.TerrainCaption,
            Terrain("running", Apt.Run), Terrain("swimming", Apt.Swim), Terrain("flying", Apt.Fly), Terrain("climbing", Apt.Climb));
        Row(GameText.Get("camp.sheet.row.distance"), CampExplain.DistanceCaption,
            Length(DistanceClass.Sprint), Length(DistanceClass.Mile), Length(DistanceClass.Medium), Length(DistanceClass.Long));
        // A null StyleGrades leaves the style row out. Otherwise its cells follow
        // PaddockText.BackToFront order, and each tip adds the coach line for that style's
        // aptitude after the grid tip.
        var styles = Run.StyleGrades;
        if (styles != null)
        {
            Row(GameText.Get("styles.sheet.row").ToUpperInvariant(), () => new(GameText.Get("styles.sheet.row").ToUpperInvariant(), GameText.Get("kw.grade.line"), GameText.Get("styles.sheet.runs")),
                PaddockText.BackToFront.Select(st => (PaddockText.StyleShort(st), styles.For(st), (System.Func<CampTipText>)(() => new CampTipText(Hud.StyleName(st).ToUpperInvariant(),
                    CareerGridLook.StyleTip(Run.Pack, styles, st, Run.BuildStyle) + CareerCoachLook.From(Run, Apts.Of(st)))),
                    CareerCoachLook.RaisedFrom(Run, Apts.Of(st), styles.For(st)))).ToArray());
        }
    }

    /// <summary>
    /// Shows the build style chip, with its grade appended after a middle dot when one is known,
    /// then a one-line description chosen by style; a style not matched above falls to the
    /// end-closer text. A null grade adds the build note. The optional callback runs next, then an
    /// expanding spacer pushes the hint chip to the bottom of the column.
    /// </summary>
    private void Style(VBoxContainer into, System.Action<VBoxContainer> more = null)
    {
        RunningStyle style = Run.BuildStyle;
        Grade? grade = Run.StyleGradeOf(style);
        into.AddChild(Section(GameText.Get("camp.sheet.style")));
        var line = HBox(10);
        into.AddChild(line);
        CampTip.Attach(line, () => CampExplain.Style(Run, style));
        string badge = Hud.StyleName(style).ToUpperInvariant() + (grade is Grade e ? $" · {e}" : "");
        var chip = CareerTheme.Chip(badge, CareerTheme.Accent, 16, CareerTheme.OnAccent, 10);
        chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.AddChild(chip);
        line.AddChild(CareerTheme.Text(style switch
        {
            RunningStyle.FrontRunner => GameText.Get("camp.sheet.style.front-runner"),
            RunningStyle.PaceChaser => GameText.Get("camp.sheet.style.pace-chaser"),
            RunningStyle.LateSurger => GameText.Get("camp.sheet.style.late-surger"),
            _ => GameText.Get("camp.sheet.style.end-closer"),
        }, CareerTheme.LabelSemi, 16));
        if (grade is null) into.AddChild(Note(GameText.Get("camp.sheet.style-build")));
        more?.Invoke(into);
        into.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var hint = CareerTheme.Chip(GameText.Get(CareerTheme.Phone ? "camp.sheet.tap-hint" : "camp.sheet.point-hint"), CareerTheme.Inset, 15, CareerTheme.Ink,
            10, CareerTheme.LabelSemi);
        hint.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        into.AddChild(hint);
    }

    /// <summary>
    /// Picks the species ability whose key matches Run.Ability and falls back to the first ability,
    /// so Abilities must not be empty. The section note appears only when the species has more than
    /// one ability. A hidden ability gets a purple chip, and a family known to FamilyName gets a
    /// tag.
    /// </summary>
    private void Ability(VBoxContainer into)
    {
        var sp = Run.Species;
        string key = Run.Ability;
        var ability = sp.Abilities.FirstOrDefault(x => x.Key == key) ?? sp.Abilities[0];
        into.AddChild(Section(GameText.Get("camp.sheet.ability"), sp.Abilities.Length > 1 ? GameText.Get("camp.sheet.ability-note") : null));
        var tip = HBox(10);
        into.AddChild(tip);
        CampTip.Attach(tip, () => CampExplain.Ability(Run, ability));
        tip.AddChild(CareerTheme.Text(GameText.Name(ability), CareerTheme.Display, 26));
        if (ability.Hidden)
        {
            var badge = CareerTheme.Chip(GameText.Get("camp.sheet.hidden"), new Color("8b5cf6"), 13, Colors.White, 6);
            badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            tip.AddChild(badge);
        }
        if (FamilyName(ability.Family) is { } fam)
        {
            var tag = CareerTheme.Chip(fam, CareerTheme.FrameMid, 13, CareerTheme.Ink, 6);
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            tip.AddChild(tag);
        }
        // The body text comes from AbilityWords, which starts from the bare family sentence built
        // by AbilityText.
        into.AddChild(Wrap(AbilityWords(Run, ability)));
    }

    /// <summary>
    /// Leaves the whole section out when SignatureLook.For returns null. The signature level is
    /// passed only when signature levels are on; otherwise null goes in and the progress line is
    /// skipped. A last-fired row, when present, gets its own HBox. The block is recorded in Marks.
    /// </summary>
    private void Signature(VBoxContainer into)
    {
        var rules = Run.Content.Scenario.Rules;
        bool levelsOn = Run.SignatureLevelsOn;
        var bloom = SignatureLook.For(Run.Pack, Run.Species, rules,
            levelsOn ? Run.SignatureLevel : (int?)null);
        if (bloom is null) return;

        into.AddChild(Section(GameText.Get("signature.title"), GameText.Get("signature.note")));
        var block = SignatureLook.Block(bloom, rules, Run.Pack, true, 0, 26, 16, levelsOn);
        into.AddChild(block);
        var last = SignatureLook.FiredLast(Run);
        if (last != null)
        {
            var row = HBox(6);
            row.AddChild(last);
            into.AddChild(row);
        }
        if (levelsOn) into.AddChild(SignatureLook.Progress(Run));
        Marks["signature"] = block;
    }

    /// <summary>
    /// Lists the evolution targets of this species whose species exist in the pack. With none, the
    /// text reads final when some entry evolves into this species, and none otherwise. Up to three
    /// targets are drawn, each with a small portrait and a sentence for its leading condition.
    /// </summary>
    private void Evolution(VBoxContainer into)
    {
        var sp = Run.Species;
        var evo = Run.Content.Evolutions;
        into.AddChild(Section(GameText.Get("camp.sheet.evolution")));
        var options = evo.From(sp.Key).Select(e => (To: Run.Pack.FindSpecies(e.To), e.Conditions))
            .Where(x => x.To != null).ToList();
        if (options.Count == 0)
            into.AddChild(Wrap(evo.Into(sp.Key) != null ? GameText.Get("camp.sheet.evo.final")
                : GameText.Get("camp.sheet.evo.none")));
        foreach (var (to, conditions) in options.Take(3))
        {
            // Lead with the condition the racer is working toward — a level target when there is one, an
            // event otherwise — so the number you are meant to act on reads first.
            var c = conditions.FirstOrDefault(x => x.FiresOnLevel)
                ?? conditions.FirstOrDefault(x => x.Kind is "item" or "held-item" or "trade" or "friendship") ?? conditions[0];
            // The condition fallback uses conditions[0], so every evolution entry must carry at
            // least one condition.
            var line = HBox(10);
            into.AddChild(line);
            string toName = CareerSetupText.Name(to, CareerTheme.LabelSemi);
            CampTip.Attach(line, () => CampExplain.Evolution(toName, c));
            line.AddChild(new TextureRect { Texture = CareerArt.Portrait(to, Run.Start.Shiny), CustomMinimumSize = new Vector2(36, 36),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore });
            var args = CampExplain.Args(("to", toName), ("condition", evo.Text(c)));
            // The wording depends on the condition. A level still ahead gives the levels to go:
            // target 16 at level 12 gives 4. A level reached or passed gives the plain level text.
            // Item, held-item, trade and friendship kinds give the event text, and anything else
            // gives the later text.
            string how = c.FiresOnLevel ? c.Level > Run.State.Level
                    ? GameText.Format("camp.sheet.evo.level-to-go", c.Level - Run.State.Level, args)
                    : GameText.Format("camp.sheet.evo.level", args)
                : c.Kind is "item" or "held-item" or "trade" or "friendship" ? GameText.Format("camp.sheet.evo.event", args)
                : GameText.Format("camp.sheet.evo.later", args);
            var howText = Wrap(how);
            howText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            howText.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(howText);
        }
        // With five targets, three are drawn and this note reports 2 more.
        if (options.Count > 3) into.AddChild(Note(GameText.Format("camp.sheet.evo.more", options.Count - 3)));
        var lines = new System.Collections.Generic.List<string>();
        // The newest evolution record into the current species that was not cancelled supplies the
        // from-species and the turn.
        var taken = Run.State.Evolutions.LastOrDefault(e => !e.Cancelled && e.To == sp.Key);
        if (taken != null) lines.Add(GameText.Format("camp.sheet.evo.from", CampExplain.Args(("from", GameText.SpeciesName(Run.Pack, taken.From)), ("turn", taken.Turn))));
        // Friendship, out of the events' maximum, is shown only when it is zero or more and some
        // listed target has a friendship condition. Both lines are joined into one muted note.
        if (Run.State.Friendship >= 0 && options.Any(o => o.Conditions.Any(c => c.Kind == "friendship")))
            lines.Add(GameText.Format("camp.sheet.evo.friendship", CampExplain.Args(("n", Run.State.Friendship), ("max", Run.Content.Events.Friendship.Max))));
        if (lines.Count > 0) into.AddChild(Note(string.Join(" ", lines)));
    }

    /// <summary>
    /// Learned skill keys missing from the pack's skill table map to null and are dropped by
    /// OfType. The learned count in the note therefore counts only skills the pack knows. With no
    /// skills, one line replaces the chip flow. Gold-tier skills get a gold chip with dark text;
    /// others use the frame colour.
    /// </summary>
    private void Skills(VBoxContainer into)
    {
        var skills = Run.State.Skills.Select(k => Run.Pack.Skills.TryGetValue(k, out var s) ? s : null).OfType<SkillInfo>().ToList();
        into.AddChild(Section(GameText.Get("camp.sheet.skills"), GameText.Format("camp.sheet.skills-note", Run.State.SkillPoints, CampExplain.Args(("learned", skills.Count)))));
        if (skills.Count == 0) { into.AddChild(Wrap(GameText.Get("camp.sheet.skills-none"))); return; }
        var grid = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        into.AddChild(grid);
        var gold = new Color("ffc83d");
        foreach (var s in skills)
        {
            var chip = s.Tier == "gold"
                ? CareerTheme.Chip(GameText.Name(s), gold, 15, new Color("1f2a44"))
                : CareerTheme.Chip(GameText.Name(s), CareerTheme.FrameMid, 15, CareerTheme.Ink);
            CampTip.Attach(chip, () => CampExplain.Skill(Run, s));
            grid.AddChild(chip);
        }
    }

    /// <summary>
    /// Leaves the whole section out, title included, when the run has no conditions. Each row pairs
    /// a tag in the good or bad colour with wrapped text. The tag shrinks to the top, so it stays
    /// level with the first line when the text wraps.
    /// </summary>
    private void Conditions(VBoxContainer into)
    {
        var conditions = Run.Conditions;
        if (conditions.Count == 0) return;
        into.AddChild(Section(GameText.Get("camp.sheet.conditions")));
        foreach (var c in conditions)
        {
            var line = HBox(10);
            into.AddChild(line);
            CampTip.Attach(line, () => CampExplain.Condition(c));
            var tag = CareerTheme.Chip(CareerShown.Shown(c).ToUpperInvariant(), c.Good ? CareerTheme.Good : CareerTheme.Bad, 14, Colors.White, 7);
            tag.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            line.AddChild(tag);
            var word = Wrap(CareerShown.ShownText(c), 15);
            word.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            line.AddChild(word);
        }
    }

    /// <summary>
    /// Draws nothing for an empty deck. The note gives the bond value at which bond training
    /// starts. State.Bonds is read with the same index as the deck, so it must be at least as long.
    /// </summary>
    private void Partners(VBoxContainer into)
    {
        if (Run.Deck.Count == 0) return;
        var bond = Run.Content.Partners.Bond;
        into.AddChild(Section(GameText.Get("camp.sheet.partners"), GameText.Format("camp.sheet.partners-note", CampExplain.Args(("n", bond.BondTrainingAt)))));
        // Up to five partners on desktop, or three on a phone, share one row; more partners wrap
        // into three columns. Desktop with 4 partners gives 4 columns, desktop with 6 gives 3
        // columns in two rows, and a phone with 4 gives 3 columns.
        var grid = new GridContainer { Columns = Run.Deck.Count > (CareerTheme.Phone ? 3 : 5) ? 3 : Run.Deck.Count, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        into.AddChild(grid);
        for (int i = 0; i < Run.Deck.Count; i++)
        {
            var sp = Run.Partner(i);
            int gauge = Run.State.Bonds[i];
            var cell = VBox(1);
            cell.CustomMinimumSize = new Vector2(108, 0);
            cell.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            grid.AddChild(cell);
            int index = i;
            // On a phone a tap opens that partner's own sheet; on desktop the cell gets a hover
            // explanation instead. index is copied for the same closure reason as in Stats.
            if (CareerTheme.Phone) Opens(cell, () => OpenPartner(index));
            else CampTip.Attach(cell, () => CampExplain.Partner(Run, index));
            var card = Run.PartnerCard(i);
            var specialty = Run.PartnerSpecialty(i);
            var row = HBox(5);
            cell.AddChild(row);
            // The frame takes the specialty stat's colour. The role shows only for the player's
            // own card. StoryGold turns on when any entry from StoryGiven for this partner is
            // gold.
            var face = new CampPartnerFace
            {
                Portrait = CareerArt.Portrait(sp),
                Frame = CareerTheme.StatColors[(int)specialty.Stat],
                Role = card.Own ? card.Role : null,
                GoldFrame = card.GoldFrame,
                StoryGold = Run.StoryGiven(i).Any(h => h.Gold),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            row.AddChild(face);
            Marks[$"partner{i}"] = cell;
            var words = VBox(-2);
            words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(words);
            if (card.Own)
            {
                var tag = CampCards.RoleTag(card.Role, 13);
                tag.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
                words.AddChild(tag);
            }
            var who = CareerTheme.Text(CareerSetupText.Name(sp, CareerTheme.Label), CareerTheme.Label, 14);
            CareerTheme.Fit(who, 59, 14, 10);
            words.AddChild(who);
            words.AddChild(CareerTheme.Text(CampExplain.StatShort((int)specialty.Stat), CareerTheme.Label, 12, CareerTheme.Readable(CareerTheme.StatColors[(int)specialty.Stat])));
            var gauge_ = new CareerBar { CustomMinimumSize = new Vector2(0, 7) };
            cell.AddChild(gauge_);
            // The bond bar runs from 0 to the bond maximum. Its colour is chosen from the gauge
            // measured against the bond-training value and the maximum.
            gauge_.Set(gauge, bond.Max, CareerTheme.BondColor(gauge, bond.BondTrainingAt, bond.Max));
            var read = HBox(4);
            cell.AddChild(read);
            read.AddChild(CareerTheme.Text(GameText.Format("camp.sheet.partner-bond", CampExplain.Args(("gauge", gauge))), CareerTheme.LabelSemi, 12, CareerTheme.Muted));
            var nature = Run.PartnerNature(i);
            // A nature that is not neutral adds a +stat tag for the stat it raises. Up must have a
            // value whenever Neutral is false.
            if (nature is not null && !nature.Neutral)
                read.AddChild(CareerTheme.Text("+" + CampExplain.StatShort((int)nature.Up.Value), CareerTheme.Label, 12, CareerTheme.Readable(CareerTheme.Good)));
        }
    }

    /// <summary>
    /// Makes a cell clickable: it stops the mouse, shows the hand cursor, and opens on release of
    /// the left button, not on press. AcceptEvent keeps that release from reaching other controls.
    /// </summary>
    private static void Opens(Control cell, System.Action open)
    {
        cell.MouseFilter = MouseFilterEnum.Stop;
        cell.MouseDefaultCursorShape = CursorShape.PointingHand;
        cell.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) return;
            cell.AcceptEvent();
            open();
        };
    }

    /// <summary>
    /// Does nothing while the sheet is closing, while a partner sheet is already open, or for an
    /// index outside the deck. Otherwise it closes any open tip, plays the confirm sound and adds
    /// the partner sheet as a child, drawn over this sheet. The sheet's Closed handler plays the
    /// cancel sound and clears _partner, so another can open.
    /// </summary>
    public void OpenPartner(int j)
    {
        if (_closing || _partner != null || j < 0 || j >= Run.Deck.Count) return;
        CampTip.Close(false);
        CampSound.Sfx("Confirm");
        _partner = new CampPartnerSheet { Run = Run, Index = j };
        _partner.Closed += () => { CampSound.Sfx("Cancel"); _partner = null; };
        AddChild(_partner);
    }

    /// <summary>
    /// Leaves the section out when there are no coach members or the coach rules are off. The note
    /// is null once the run is over. Otherwise it gives the date of the next visit, or a last-visit
    /// note when visit turns exist but none is next, or nothing when there are no visit turns.
    /// </summary>
    private void Coaches(VBoxContainer into)
    {
        var members = CoachLift.MembersOf(Run.Coaches);
        var rules = Run.CoachRules;
        if (members.Count == 0 || !rules.On) return;
        string when = Run.IsOver ? null
            : Run.NextCoachVisit is int day ? GameText.Format("camp.sheet.coaches-note", CampExplain.Args(("date", Run.Date(day))))
            : Run.CoachVisitTurns.Count > 0 ? GameText.Get("camp.sheet.coaches-note-last") : null;
        into.AddChild(Section(GameText.Get("setup.screen.coaches.caption"), when));
        // Null visit records are treated as an empty array, which also hides the visits trail for
        // every coach.
        var visits = Run.State.CoachVisits ?? System.Array.Empty<CoachVisitRecord>();
        string racer = GameText.Name(Run.Species);
        for (int i = 0; i < members.Count; i++)
        {
            var m = members[i];
            var cell = HBox(8);
            cell.MouseFilter = MouseFilterEnum.Pass;
            into.AddChild(cell);
            Marks[$"coach{i}"] = cell;
            // A coach species missing from the pack still gets a face, with no portrait and a
            // muted frame.
            var card = Run.Pack.FindSpecies(m.Card.Species);
            cell.AddChild(new CareerWildFace
            {
                Portrait = card != null ? CareerArt.Portrait(card, m.Card.Shiny) : null,
                Frame = card != null ? CareerTheme.TypeColor(card.Types[0]) : CareerTheme.Muted,
                Shiny = m.Card.Shiny, Face = 44, SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
            var words = VBox(-1);
            words.CustomMinimumSize = new Vector2(CareerTheme.Phone ? 128 : 146, 0);
            words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cell.AddChild(words);
            var nameRow = HBox(5);
            words.AddChild(nameRow);
            string name = CareerCoachLook.Name(Run.Pack, m.Card.Species);
            var who = CareerTheme.Text(name.ToUpperInvariant(), CareerTheme.Label, 15);
            CareerTheme.Fit(who, 110, 15, 11);
            who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            nameRow.AddChild(who);
            // Chemistry is matched by coach place. The chip's own tooltip is cleared and it
            // ignores the mouse, so the row's tip covers it.
            var chem = Run.Chemistry.FirstOrDefault(c => c.Place == m.Place);
            if (chem != null)
            {
                var bond = CareerChemistryLook.Chip(Run.Content, racer, chem, m.Mentor, 12);
                bond.TooltipText = "";
                bond.MouseFilter = MouseFilterEnum.Ignore;
                nameRow.AddChild(bond);
            }
            // Mentors name the member they mentor. Others are numbered from their place as Place /
            // 3 + 1, so places 0 to 2 read 1 and places 3 to 5 read 2.
            words.AddChild(CareerTheme.Text(m.Mentor ? GameText.Format("flow.coach-visit.mentor-of", CampExplain.Args(("name", CareerCoachLook.Name(Run.Pack, m.Of.Species).ToUpperInvariant())))
                : GameText.Format("coach.picker.coach-n", CampExplain.Args(("n", m.Place / 3 + 1))), CareerTheme.Label, 12, CareerTheme.Muted));
            // What the coach teaches, kept on the row: the lessons, the spark counts, the starting give and
            // the sparks that landed on visits.
            var teaches = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter };
            teaches.AddThemeConstantOverride("h_separation", 5);
            teaches.AddThemeConstantOverride("v_separation", 4);
            cell.AddChild(teaches);
            teaches.AddChild(CareerCoachLook.Lessons(m.Card.Teaches, 13));
            var sparks = CoachSparks.Of(Run.Content, Run.Pack, m, Run.Chemistry, Run.CoachRules, Run.Start.Species);
            var mix = CareerSparkLook.Counts(sparks, 12);
            if (mix != null) teaches.AddChild(mix);
            // The starting give comes from the card's stat stars through the start rules. A value
            // of zero or less hides that line.
            int start = rules.StartRules.StatFor(m.Card.Teaches.StatStars);
            if (start > 0)
            {
                var giveLine = HBox(4);
                teaches.AddChild(giveLine);
                giveLine.AddChild(Small(GameText.Get("camp.sheet.coach-start")));
                int s = (int)m.Card.Teaches.Stat;
                var gain = CareerTheme.Chip(GameText.Format("flow.stat-gain", CampExplain.Args(("n", start), ("stat", CampExplain.StatShort(s)))),
                    CareerTheme.StatColors[s], 13, Colors.White, 6);
                gain.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                giveLine.AddChild(gain);
            }
            if (visits.Length != 0)
            {
                var trail = HBox(4);
                teaches.AddChild(trail);
                trail.AddChild(Small(GameText.Get("camp.sheet.coach-visits")));
                // Landed sparks are gathered from every visit and filtered to this coach's place.
                // The first goes beside the visits label and the rest flow straight into the
                // teaches container. With none, a none-yet label shows.
                var landed = visits.SelectMany(v => v.Landed).Where(l => l.Place == m.Place).ToList();
                if (landed.Count == 0) trail.AddChild(Small(GameText.Get("camp.sheet.coach-none-yet"), CareerTheme.LabelSemi));
                for (int k = 0; k < landed.Count; k++) (k == 0 ? trail : (Container)teaches).AddChild(CareerSparkLook.Landed(Run, landed[k]));
            }
            // The row tip is titled with the coach's name. Its body is the chemistry tip when
            // chemistry exists and the lesson words otherwise, and it passes a builder for the
            // pink sparks card.
            CampTip.Attach(cell, () => new(name, chem != null ? CareerChemistryLook.Tip(Run.Content, racer, chem, m.Mentor) : CareerCoachLook.Words(m.Card.Teaches),
                GameText.Format("coach.spark.chances", CampExplain.Args(("racer", racer))),
                CareerCoachLook.Pink, () => CareerSparkLook.Card(Run.Content, Run.Pack, sparks, 13, 6, 4, true, 330)));
        }
    }

    /// <summary>
    /// A 12-point muted label, centred vertically, in the label font unless another font is given.
    /// </summary>
    private static Label Small(string text, Font font = null)
    {
        var label = CareerTheme.Text(text, font ?? CareerTheme.Label, 12, CareerTheme.Muted);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return label;
    }

    /// <summary>
    /// Lists balls, then carried items, then held item keys, all in one wrapping flow. The
    /// ready-count note is dropped once the run is over, because ready is forced to 0 then.
    /// </summary>
    private void Bag(VBoxContainer into)
    {
        var balls = Run.Balls;
        var items = Run.Items;
        var held = Run.HeldItems;
        int ready = Run.IsOver ? 0 : Run.BagReady;
        into.AddChild(Section(GameText.Get("camp.sheet.bag"), ready > 0 ? GameText.Format("camp.sheet.bag-ready", ready) : null));
        var line = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("h_separation", 16);
        line.AddThemeConstantOverride("v_separation", 6);
        into.AddChild(line);
        foreach (var ball in balls)
        {
            var cell = HBox(4);
            CampTip.Attach(cell, () => CampExplain.Ball(Run, ball));
            // TryAdd keeps the first ball cell as the mark, so later balls never replace it. Items
            // do the same for their tm and item marks.
            Marks.TryAdd("ball", cell);
            cell.AddChild(new CareerBallIcon { Ball = ball.Key, CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            // A negative ball count shows ∞. A count of zero shows ×0 in the muted colour.
            var count = ball.Count >= 0
                ? CareerTheme.Text($"×{ball.Count}", CareerTheme.Data, 18, ball.Count == 0 ? CareerTheme.Muted : null)
                : CareerTheme.Text("∞", CareerTheme.Label, 20);
            count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cell.AddChild(count);
            line.AddChild(cell);
        }
        foreach (var item in items)
        {
            var cell = HBox(4);
            CampTip.Attach(cell, () => CampExplain.Item(Run, item));
            Marks.TryAdd(item.Kind == "tm" ? "tm" : "item", cell);
            cell.AddChild(new CareerItemIcon { Item = item.Key, Kind = item.Kind, CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            // TM names are shown as stored. Other items go through the item name lookup, with the
            // stored name passed along.
            string itemName = item.Kind == "tm" ? item.Name : GameText.Name("item", item.Key, item.Name);
            // A held item shows a held word in its find colour instead of its name. Other items
            // show their name, with ×count only when there is more than one.
            var name = item.Held ? CareerTheme.Text(GameText.Get("camp.sheet.held"), CareerTheme.Label, 15, CareerTheme.Readable(CareerFindLook.Color(item.Key)))
                : CareerTheme.Text(item.Count > 1 ? $"{itemName} ×{item.Count}" : itemName, CareerTheme.LabelSemi, 16);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cell.AddChild(name);
            line.AddChild(cell);
        }
        // Held keys get neither a tip nor a mark. Their stack size comes from HeldCount, with ×n
        // shown only above one.
        foreach (string key in held)
        {
            var cell = HBox(4);
            cell.AddChild(new CareerItemIcon { Item = key, Kind = "held", CustomMinimumSize = new Vector2(24, 24), SizeFlagsVertical = SizeFlags.ShrinkCenter });
            int stack = Run.HeldCount(key);
            string itemName = GameText.Name("item", key, RaceKit.ItemName(Run.Pack, key));
            var name = CareerTheme.Text(stack > 1 ? $"{itemName} ×{stack}" : itemName, CareerTheme.LabelSemi, 16);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            cell.AddChild(name);
            line.AddChild(cell);
        }
        if (OpenBag == null) return;
        var open = new CampHudButton();
        // The button raises OpenBag before Close starts the fade, so subscribers act while the
        // sheet is still on screen.
        open.Pressed += () => { OpenBag?.Invoke(); Close(); };
        Marks["bag"] = open;
        var row = HBox(8);
        open.AddChild(row);
        row.AddChild(new CampBagIcon { CustomMinimumSize = new Vector2(26, 26), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        row.AddChild(CareerTheme.Text(GameText.Get("camp.sheet.bag-open"), CareerTheme.Display, 20, CareerTheme.Readable(CareerTheme.Accent)));
        into.AddChild(open);
        open.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    }

    /// <summary>
    /// The note reads none met when Met is zero, and caught out of met otherwise. With no catches,
    /// one wrapped line carries the explanation tip. Otherwise each catch gets a face and a level
    /// label, or the egg word when its How is egg.
    /// </summary>
    private void Catching(VBoxContainer into)
    {
        var caught = Run.Catches;
        int met = Run.Met;
        into.AddChild(Section(GameText.Get("camp.tip.caught.title"),
            met == 0 ? GameText.Get("camp.sheet.caught-note-none")
                : GameText.Format("camp.sheet.caught-note", CampExplain.Args(("caught", caught.Count), ("met", met)))));
        if (caught.Count == 0)
        {
            var quiet = Wrap(GameText.Get("camp.sheet.caught-none"));
            CampTip.Attach(quiet, () => CampExplain.Caught(Run));
            into.AddChild(quiet);
        }
        else
        {
            var line = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("h_separation", 6);
            line.AddThemeConstantOverride("v_separation", 6);
            into.AddChild(line);
            foreach (var c in caught)
            {
                var sp = Run.Pack.FindSpecies(c.Species);
                var cell = VBox(1);
                CampTip.Attach(cell, () => CampExplain.Catch(Run, c));
                Marks.TryAdd("catch", cell);
                bool egg = c.How == "egg";
                // Egg frames use the gem colour when shiny and the hatched colour otherwise. Other
                // catches take a tier colour from their rarity and shininess.
                cell.AddChild(new CareerWildFace
                {
                    Portrait = sp != null ? CareerArt.Portrait(sp, c.Shiny) : null,
                    Frame = egg ? c.Shiny ? CareerTheme.Gem : CareerEggLook.Hatched
                        : CareerWildLook.Tier(CareerVisitLook.Rarity(Run, c), c.Shiny),
                    Shiny = c.Shiny, Face = 40,
                });
                var level = CareerTheme.Text(egg ? GameText.Get("camp.sheet.egg") : GameText.Format("camp.sheet.level",
                    CampExplain.Args(("level", c.Level))), CareerTheme.Data, 13, CareerTheme.Muted);
                level.HorizontalAlignment = HorizontalAlignment.Center;
                cell.AddChild(level);
                line.AddChild(cell);
            }
        }
        // The egg in progress and each notice come after the catches. Their own tooltips are
        // cleared in favour of CampTip.
        var egging = Run.Egg;
        if (egging != null)
        {
            var row = CareerEggLook.Row(Run, egging);
            row.TooltipText = "";
            CampTip.Attach(row, () => CampExplain.Egg(Run, egging));
            Marks["egg"] = row;
            into.AddChild(row);
        }
        foreach (var notice in Run.Notices)
        {
            var row = CareerLureLook.NoticeRow(Run, notice, 28);
            row.TooltipText = "";
            CampTip.Attach(row, () => CampExplain.Notice(Run, notice));
            Marks.TryAdd("notice", row);
            into.AddChild(row);
        }
    }

    /// <summary>
    /// Builds a header row: the accent title, an optional muted note, then an expanding two-pixel
    /// rule that fills the rest of the width.
    /// </summary>
    private static Control Section(string title, string note = null)
    {
        var head = HBox(10);
        var name = CareerTheme.Text(title, CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent));
        head.AddChild(name);
        Label right = null;
        if (note != null)
        {
            right = CareerTheme.Text(note, CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            right.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(right);
        }
        var rule = new ColorRect { Color = Hairline, CustomMinimumSize = new Vector2(0, 2), SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        head.AddChild(rule);
        // On a phone with a note, the fit is checked once the header is ready. If title and note
        // together are wider than PhoneNoteRoom, the note wraps and takes the spare width, the
        // title pins to the top and the rule is hidden. The 1-pixel minimum width lets the
        // wrapping note shrink below its one-line width.
        if (right != null && CareerTheme.Phone) head.Ready += () =>
        {
            if (name.GetMinimumSize().X + right.GetMinimumSize().X <= PhoneNoteRoom) return;
            right.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            right.CustomMinimumSize = new Vector2(1, 0);
            right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            rule.Visible = false;
        };
        return head;
    }

    /// <summary>
    /// Note is Wrap at 14 points in the muted colour. Wrap defaults to 16 points in the ink colour
    /// and breaks lines on word boundaries.
    /// </summary>
    private static Label Note(string text) => Wrap(text, 14, CareerTheme.Muted);
    private static Label Wrap(string text, int size = 16, Color? color = null)
    {
        var label = CareerTheme.Text(text, CareerTheme.LabelSemi, size, color ?? CareerTheme.Ink);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    /// <summary>On a phone, past this width a section's title and note no longer share a line: the note wraps
    /// beneath and the rule is dropped.</summary>
    private const float PhoneNoteRoom = 520;

    /// <summary>
    /// The colour of the section rules and the column divider. Light skins use the frame colour as
    /// is; dark skins darken it by 20%.
    /// </summary>
    private static Color Hairline => CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid.Darkened(0.2f);

    /// <summary>
    /// These boxes ignore the mouse, so they never block tips or taps on the controls inside them.
    /// The separation argument sets the gap, and the negative values some callers pass pull lines
    /// closer together.
    /// </summary>
    private static VBoxContainer VBox(int sep)
    {
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    private static HBoxContainer HBox(int sep)
    {
        var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    /// <summary>The passive ability in words, with the race's own wording laid over the bare sentence.</summary>
    public static string AbilityWords(CareerRun run, AbilityInfo a) => RaceAbility.Text(run.Pack, a, run.Content.Scenario.Rules, AbilityText(a, run.Content.Scenario.Rules));

    /// <summary>The bare ability sentence, worded by the ability's family, weather and hazard.</summary>
    public static string AbilityText(AbilityInfo a, RaceRules rules)
    {
        // The weather word used by the formatted sentences. Any weather other than rain, sun,
        // sandstorm and snow shares the other-weather word.
        string weather = a.Weather switch
        {
            Weather.Rain => GameText.Get("abilities.weather.rain"),
            Weather.Sun => GameText.Get("abilities.weather.sun"),
            Weather.Sandstorm => GameText.Get("abilities.weather.sandstorm"),
            Weather.Snow => GameText.Get("abilities.weather.snow"),
            _ => GameText.Get("camp.sheet.ability.weather-other"),
        };
        var weatherArgs = new KeywordArgs().Set("weather", weather);
        // The family picks the sentence. Under late pacing, weather riders get fixed sentences for
        // rain, sandstorm and snow, while any other weather, sun included, uses the late template.
        // Without late pacing, every rider uses the plain rider template. Momentum and rhythm
        // single out specific keys, and an unlisted family gives the none sentence.
        return a.Family switch
        {
            AbilityFamily.WeatherRider => rules.LatePacing
                ? a.Weather switch
                {
                    Weather.Rain => GameText.Get("camp.sheet.ability.rider-rain"),
                    Weather.Sandstorm => GameText.Get("camp.sheet.ability.rider-sandstorm"),
                    Weather.Snow => GameText.Get("camp.sheet.ability.rider-snow"),
                    _ => GameText.Format("camp.sheet.ability.rider-late", weatherArgs),
                }
                : GameText.Format("camp.sheet.ability.rider", weatherArgs),
            AbilityFamily.WeatherSetter => GameText.Format("camp.sheet.ability.setter", weatherArgs),
            AbilityFamily.Momentum => a.Key == "moody" ? GameText.Get("camp.sheet.ability.moody")
                : GameText.Get("camp.sheet.ability.momentum"),
            AbilityFamily.Comeback => GameText.Get("camp.sheet.ability.comeback"),
            AbilityFamily.Fade => GameText.Get("camp.sheet.ability.fade"),
            AbilityFamily.Aura => GameText.Get("camp.sheet.ability.aura"),
            AbilityFamily.HazardImmunity => a.Hazard switch
            {
                Hazard.Ice => GameText.Get("camp.sheet.ability.hazard-ice"),
                Hazard.Mud => GameText.Get("camp.sheet.ability.hazard-mud"),
                Hazard.Sand => GameText.Get("camp.sheet.ability.hazard-sand"),
                Hazard.Embers => GameText.Get("camp.sheet.ability.hazard-embers"),
                Hazard.TallGrass => GameText.Get("camp.sheet.ability.hazard-tall-grass"),
                Hazard.ToxicMarsh => GameText.Get("camp.sheet.ability.hazard-toxic-marsh"),
                _ => GameText.Get("camp.sheet.ability.hazard-other"),
            },
            AbilityFamily.Durability => GameText.Get("camp.sheet.ability.durability"),
            AbilityFamily.Items => GameText.Get("camp.sheet.ability.items"),
            AbilityFamily.Rhythm => a.Key switch
            {
                "truant" => GameText.Get("camp.sheet.ability.truant"),
                "slow-start" => GameText.Get("camp.sheet.ability.slow-start"),
                _ => GameText.Get("camp.sheet.ability.rhythm"),
            },
            _ => GameText.Get("camp.sheet.ability.none"),
        };
    }

    /// <summary>
    /// Gives the tag text for each listed family. Any other family returns null, which Ability
    /// takes as no tag.
    /// </summary>
    public static string FamilyName(AbilityFamily f) => f switch
    {
        AbilityFamily.WeatherRider => GameText.Get("camp.sheet.family.weather-rider"),
        AbilityFamily.WeatherSetter => GameText.Get("camp.sheet.family.weather-setter"),
        AbilityFamily.Momentum => GameText.Get("camp.sheet.family.momentum"),
        AbilityFamily.Comeback => GameText.Get("camp.sheet.family.comeback"),
        AbilityFamily.Fade => GameText.Get("camp.sheet.family.fade"),
        AbilityFamily.Aura => GameText.Get("camp.sheet.family.aura"),
        AbilityFamily.HazardImmunity => GameText.Get("camp.sheet.family.hazard-immunity"),
        AbilityFamily.Durability => GameText.Get("camp.sheet.family.durability"),
        AbilityFamily.Items => GameText.Get("camp.sheet.family.items"),
        AbilityFamily.Rhythm => GameText.Get("camp.sheet.family.rhythm"),
        _ => null,
    };
}
