/*
 * Builds the pieces of the career setup screen's racer card (aptitude grid, portrait frame, name
 * plate, type row and growth label) and runs the species picker drawer. RacerAptitudes applies the
 * coach cards' stat lift to choose a running style, folds coached grades into the style grades,
 * and passes everything to Aptitudes. It then compares the result with the grades stored from the
 * previous build so that changed tiles can pop. OpenPicker resets the filter fields and refreshes;
 * RefreshPicker runs the roster search, keeps the highlight on a listed species and feeds the
 * grid, using WhyNot to grey out entries. The fields _mode, _pickSlot, _highlight, _text, _type
 * and _stat carry the picker state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerSetupScreen : Control
{
    /// <summary>
    /// Builds the live aptitude grid for the racer and records which grades it showed, so the next
    /// build for the same racer can animate changes.
    /// </summary>
    Godot.GridContainer RacerAptitudes(Species s)
    {
        var (good, cap, _) = RacerNumbers(s);
        var cards = CoachCards();
        var lift = CoachLift.Of(_content.Coaches, cards);
        var coached = CareerCoachLook.Preview(_content, _pack, s, cards);
        var grades = _content.GradesFor(_pack);
        // Lifted before picking: a coach slot that lifts a weak stat may change the running style.
        var lifted = new int[5];
        // A lift raises a stat only up to its cap and never below its own value. For example, good
        // 60, cap 80 and lift 30 give max(60, min(80, 90)) = 80. With good 70, cap 65 and lift 10
        // the cap is under the value, so max(70, 65) keeps 70.
        for (var i = 0; i < 5; i++) lifted[i] = lift.Stats[i] > 0
            ? Math.Max(good[i], Math.Min(cap[i], good[i] + lift.Stats[i]))
            : good[i];
        // The running style is chosen from the lifted stats with the scenario's style lean and a
        // zero final argument, so the preview follows the coach slots.
        var runs = CareerField.Style(new StatBlock(lifted[0], lifted[1], lifted[2],
            lifted[3], lifted[4]), _content.Scenario.Field.StyleLean, 0);
        var raised = Raised(grades.Styles(s), coached);
        // Raised returns null when there are no style grades, and then the lifted-stat style is
        // shown unchanged.
        var shown = raised?.Best(runs) ?? runs;
        var grid = Aptitudes(s, grades: grades, coached: coached, pack: _pack,
            cap: _content.Coaches.StartRules.Cap, tiles: _aptTiles, runs: shown, styleTiles: _styleTiles);
        grid.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // Only a grade that went up since the last build for the same racer pops.
        var grades2 = Apts.All.ToDictionary(a => a,
            a => coached.TryGetValue(a, out var c) ? c.To : grades.Of(s, a));
        // A new racer resets the baseline, so switching racers never pops. A tile pops only when
        // its new grade compares below the stored one.
        if (_shownGrades is not null && _shownRacer == s.Key)
            foreach (var (a, tile) in _aptTiles)
                if (grades2[a] < _shownGrades[a]) Pop(tile);
        // Stored after every build, so each comparison is against the previous build only.
        _shownGrades = grades2;
        _shownRacer = s.Key;
        return grid;
    }

    // A pop, not a wipe: transient emphasis, the stat bars' own motion language.
    static void Pop(Godot.Control tile)
    {
        // Keeps the pivot at the centre whenever the tile resizes, so the scale grows and shrinks
        // around the middle instead of the top-left corner.
        tile.Resized += () => tile.PivotOffset = tile.Size / 2;
        // Starts enlarged and over-bright (colour channels above 1), then both tweens ease back
        // together after a short delay; the Back transition overshoots slightly.
        tile.Scale = new Vector2(1.45f, 1.45f);
        tile.Modulate = new Color(1.6f, 1.1f, 1.4f);
        var tween = tile.CreateTween().SetParallel().SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Back);
        tween.TweenProperty(tile, "scale", Vector2.One, 0.55).SetDelay(0.15);
        tween.TweenProperty(tile, "modulate", Colors.White, 0.7).SetDelay(0.15);
    }

    internal static PanelContainer PortraitFrame(Species s, int scale, Color color,
        bool shiny = false, int side = 0, string skin = null)
    {
        var frame = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };
        frame.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, color, 2, 2, radius: 10));
        // An explicit side wins; otherwise the edge is 40 per scale step, e.g. scale 3 gives 120.
        var edge = side > 0 ? side : 40 * scale;
        frame.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(s, shiny, skin),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(edge, edge),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        return frame;
    }

    // Solid with a type-dark cast, unthemed: display letters are identity, not data, so they
    // must not recolor as the world changes. The trading-card name plate.
    internal static Label NameLabel(Species s, int size, float width)
    {
        var name = CareerTheme.Text(
            CareerSetupText.Name(s).ToUpperInvariant(), CareerTheme.Display, size);
        var type = CareerTheme.TypeColor(s.Types[0]);
        // On a light skin the shadow is the type colour at 35% alpha; on a dark skin it is the
        // type colour darkened by 20%.
        name.AddThemeColorOverride("font_shadow_color", CareerTheme.Skin.Light
            ? new Color(type, 0.35f) : type.Darkened(0.2f));
        name.AddThemeConstantOverride("shadow_offset_x", 0);
        name.AddThemeConstantOverride("shadow_offset_y", 2);
        // Fits the name into the width less 8, starting from the given size.
        CareerTheme.Fit(name, width - 8, size);
        return name;
    }

    internal static HBoxContainer TypeRow(Species s)
    {
        var row = HBox(4);
        foreach (var type in s.Types)
        {
            var color = CareerTheme.TypeColor(type);
            row.AddChild(CareerTheme.Chip(GameText.TypeName(type).ToUpperInvariant(), color, 13,
                CareerTheme.TextOn(color)));
        }
        // The species id is zero-padded to three digits with the invariant culture, e.g. 7 becomes
        // "007".
        var number = CareerTheme.Text(GameText.Format("setup.screen.racer.no",
            new KeywordArgs().Set("n", s.Id.ToString("000", CultureInfo.InvariantCulture))), CareerTheme.DataMedium, 15, CareerTheme.Muted);
        number.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(number);
        return row;
    }

    // Shape only. The number itself lives in the source's own text, per the facility's rule.
    internal static Label GrowthLabel(int growth, int size) =>
        CareerTheme.Text(growth == 0 ? GameText.Get("career.stat.no-growth")
                : GameText.Format("career.stat.growth", new KeywordArgs().Set("growth",
                    CareerTheme.Signed(growth) + "%")),
            CareerTheme.LabelSemi, size,
            growth > 0 ? CareerTheme.GoodText : growth < 0 ? CareerTheme.BadText : CareerTheme.Muted);

    /// <summary>
    /// Any grade outside S through F gets the fallback grey.
    /// </summary>
    internal static Color GradeColor(Grade g) => g switch
    {
        Grade.S => new Color("e8a800"), Grade.A => new Color("f08a1c"), Grade.B => new Color("e5559f"),
        Grade.C => new Color("2fae6b"), Grade.D => new Color("2f7cf6"), Grade.E => new Color("8b5cf6"),
        Grade.F => new Color("8a94aa"), _ => new Color("6b7280"),
    };

    /// <summary>
    /// Builds the grade grid; with a GradeSource that has style grades it also adds a running-style
    /// row and switches to the compact sizes.
    /// </summary>
    internal static GridContainer Aptitudes(Species s, bool captions = true,
        IReadOnlyDictionary<Apt, CoachedGrade> coached = null,
        ContentPack pack = null, Grade cap = Grade.A,
        Dictionary<Apt, Godot.Control> tiles = null, GradeSource grades = null,
        RunningStyle? runs = null, Dictionary<RunningStyle, Godot.Control> styleTiles = null)
    {
        var runStyles = Raised(grades?.Styles(s), coached);
        var compact = runStyles is not null;
        var letterSize = compact ? 22 : 24;
        var nameSize = compact ? 12 : 13;
        // With captions, the first column holds each row's caption, so a row of four cells plus
        // its caption fills one line of five.
        var grid = new GridContainer { Columns = captions ? 5 : 4, MouseFilter = MouseFilterEnum.Pass };
        void Row(string caption, Apt[] cells)
        {
            if (captions)
            {
                var label = Caption(caption);
                label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                grid.AddChild(label);
            }
            foreach (var a in cells)
            {
                // Without a GradeSource the species' own base aptitude is used.
                var g = grades?.Of(s, a) ?? Apts.Of(s, a);
                // A coached entry counts only when it is marked Raised; otherwise the plain letter
                // is drawn.
                var boosted = coached is not null && coached.TryGetValue(a, out var c) && c.Raised ? c : null;
                var cell = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(50, 0) };
                cell.AddThemeStyleboxOverride("panel",
                    CareerTheme.Box(CareerTheme.Inset, boosted is not null ? CareerCoachLook.Pink : null, 4, compact ? 1 : 2));
                var stack = VBox(compact ? -5 : -4);
                cell.AddChild(stack);
                var name = CareerTheme.Text(AptWord(a).ToUpperInvariant(), CareerTheme.LabelSemi, nameSize,
                    boosted is not null ? CareerTheme.Readable(CareerCoachLook.Pink) : CareerTheme.Muted);
                name.HorizontalAlignment = HorizontalAlignment.Center;
                stack.AddChild(name);
                if (boosted is not null)
                {
                    stack.AddChild(CareerCoachLook.Raised(boosted.From, boosted.To, letterSize));
                    cell.MouseFilter = MouseFilterEnum.Pass;
                    // A content pack gives the coach's own explanation; without one a generic
                    // from-to tooltip is formatted.
                    cell.TooltipText = CareerRankLook.Wrap(pack is not null ? boosted.Text(pack, cap)
                        : GameText.Format("setup.screen.apt.raised-tip", new KeywordArgs().Set("apt", AptWord(a))
                            .Set("from", boosted.From.ToString()).Set("to", boosted.To.ToString())));
                    CareerRankLook.TapShows(cell);
                }
                else
                {
                    var letter = CareerTheme.Text(g.ToString(), CareerTheme.Display, letterSize,
                        PaddockText.GradeInk(g));
                    letter.HorizontalAlignment = HorizontalAlignment.Center;
                    stack.AddChild(letter);
                }
                grid.AddChild(cell);
                // Records the cell so that RacerAptitudes can later pop it by aptitude.
                if (tiles is not null) tiles[a] = cell;
            }
        }
        grid.AddThemeConstantOverride("h_separation", 5);
        grid.AddThemeConstantOverride("v_separation", compact ? 4 : 6);
        grid.TooltipText = GameText.Format("setup.screen.apt.tip",
            new KeywordArgs().Set("name", GameText.Name(s)).Set("grid", compact ? CareerGridLook.GridWords : ""));
        CareerRankLook.TapShows(grid);
        Row(GameText.Get("setup.screen.apt.terrain"), Apts.Routes);
        Row(GameText.Get("setup.screen.apt.distance"), Apts.Distances);
        // The style row needs both the style grades and a pack, because each tooltip is built from
        // the pack.
        if (runStyles is not null && pack is not null)
        {
            if (captions)
            {
                var caption = Caption(GameText.Get("setup.screen.apt.style"));
                caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                grid.AddChild(caption);
            }
            // With no style passed in, the highlighted style is the best grade, with LateSurger
            // given as the argument to Best.
            var run = runs ?? runStyles.Best(RunningStyle.LateSurger);
            foreach (var st in CareerGridLook.Styles)
            {
                var g = runStyles.For(st);
                var chosen = st == run;
                // Coaching on a style is looked up through the aptitude that matches it.
                var boosted = coached is not null && coached.TryGetValue(Apts.Of(st), out var c) && c.Raised ? c : null;
                var cell = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(50, 0) };
                cell.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset,
                    chosen ? CareerTheme.Accent : boosted is not null ? CareerCoachLook.Pink : null, 4, 1));
                var stack = VBox(-5);
                cell.AddChild(stack);
                var name = CareerTheme.Text(PaddockText.StyleShort(st), CareerTheme.LabelSemi, nameSize,
                    chosen ? CareerTheme.Readable(CareerTheme.Accent)
                        : boosted is not null ? CareerTheme.Readable(CareerCoachLook.Pink) : CareerTheme.Muted);
                name.HorizontalAlignment = HorizontalAlignment.Center;
                stack.AddChild(name);
                if (boosted is not null) stack.AddChild(CareerCoachLook.Raised(boosted.From, boosted.To, letterSize));
                else
                {
                    var letter = CareerTheme.Text(g.ToString(), CareerTheme.Display, letterSize,
                        PaddockText.GradeInk(g));
                    letter.HorizontalAlignment = HorizontalAlignment.Center;
                    stack.AddChild(letter);
                }
                cell.TooltipText = CareerRankLook.Wrap(CareerGridLook.StyleTip(pack, runStyles, st, run)
                    + (boosted is not null ? " " + boosted.Text(pack, cap) : ""));
                CareerRankLook.TapShows(cell);
                grid.AddChild(cell);
                // The chosen tile is tagged with "runs" metadata so other code can find it in the
                // grid.
                if (chosen) cell.SetMeta("runs", true);
                if (styleTiles is not null) styleTiles[st] = cell;
            }
        }
        return grid;
    }

    /// <summary>
    /// Replaces each style grade with the coached target grade when one exists, whether or not it
    /// is flagged Raised. Null input of either kind returns the original grades unchanged.
    /// </summary>
    static StyleGrades Raised(StyleGrades own, IReadOnlyDictionary<Apt, CoachedGrade> coached)
    {
        if (own is null || coached is null) return own;
        Grade Of(Apt a) => coached.TryGetValue(a, out var c) ? c.To : own.For(Apts.StyleOf(a).Value);
        return new StyleGrades(Of(Apt.Front), Of(Apt.Pace), Of(Apt.Late), Of(Apt.End));
    }

    /// <summary>
    /// A style aptitude uses the short style name; otherwise the distance or terrain word is used,
    /// and any unlisted value reads as climb.
    /// </summary>
    internal static string AptWord(Apt a) => Apts.StyleOf(a) is { } s ? PaddockText.StyleShort(s) : a switch
    {
        Apt.Sprint => GameText.Get("race.distance.sprint"),
        Apt.Mile => GameText.Get("race.distance.mile"),
        Apt.Medium => GameText.Get("race.distance.medium"),
        Apt.Long => GameText.Get("race.distance.long"),
        Apt.Run => GameText.Get("paddock.kind.run"),
        Apt.Swim => GameText.Get("paddock.kind.swim"),
        Apt.Fly => GameText.Get("paddock.kind.fly"),
        _ => GameText.Get("paddock.kind.climb"),
    };

    // ----- picker -----
    void OpenPicker(Mode mode, int slot)
    {
        _mode = mode;
        // The slot is clamped to the deck size, so a slot equal to the count means adding a new
        // partner.
        _pickSlot = Math.Min(slot, _deck.Count);
        // Racer mode highlights the current racer, a swap highlights the partner being replaced,
        // and adding starts with no highlight.
        _highlight = mode == Mode.Racer ? _racer : _pickSlot < _deck.Count ? _deck[_pickSlot].Species : null;
        // Clears the text, type and stat filters and the search box before refreshing, so every
        // opening starts from the full roster.
        _text = "";
        _type = null;
        _stat = null;
        _search.Text = "";
        _note = null;
        RefreshAll();
        if (_highlight is not null) _grid.Reveal(_highlight);
        // Search focus is deferred until the refresh has settled, and is only taken when no
        // touchscreen is available.
        if (!DisplayServer.IsTouchscreenAvailable()) _search.CallDeferred(Control.MethodName.GrabFocus);
    }

    void ClosePicker()
    {
        // Returning to deck mode hides the drawer; RefreshAll then redraws the deck view.
        _mode = Mode.Deck;
        _drawer.Visible = false;
        RefreshAll();
    }

    void RefreshPicker()
    {
        var racer = _mode == Mode.Racer;
        // The title has three cases: picking the racer, swapping the named partner in this slot,
        // or adding partner n of the available slots.
        _pickTitle.Text = racer ? GameText.Get("setup.screen.pick.title-racer")
            : _pickSlot < _deck.Count
                ? GameText.Format("setup.screen.pick.title-swap",
                    new KeywordArgs().Set("name", CareerSetupText.Name(Sp(_deck[_pickSlot].Species)).ToUpperInvariant()))
                : GameText.Format("setup.screen.pick.title-add", new KeywordArgs()
                    .Set("n", (_deck.Count + 1).ToString(CultureInfo.InvariantCulture))
                    .Set("slots", _slots.ToString(CultureInfo.InvariantCulture)));
        // SetPressedNoSignal syncs the chips to the filter state without firing their toggle
        // handlers again.
        foreach (var (chip, s) in _statChips) chip.SetPressedNoSignal(s == _stat);
        foreach (var (chip, t) in _typeChips) chip.SetPressedNoSignal(t == _type);
        var shown = new[] { _type is null ? null : GameText.TypeName(_type).ToUpperInvariant(),
            _stat is { } sx ? CareerScreenWords.StatName((int)sx) : null }.Where(x => x is not null).ToList();
        // Active filters are joined with a middle dot, e.g. a type and a stat. With none, the
        // label names all racers or all partners and uses the muted colour.
        _filterWhat.Text = shown.Count > 0 ? string.Join(" · ", shown)
            : racer ? GameText.Get("setup.screen.filters.all-racers") : GameText.Get("setup.screen.filters.all-partners");
        _filterWhat.AddThemeColorOverride("font_color", shown.Count > 0
            ? CareerTheme.Readable(CareerTheme.Accent) : CareerTheme.Muted);
        // The search combines the typed text, type and stat filters over the roster, using StatOf
        // for the stat filter.
        var results = CareerSetup.Search(_roster, new RosterQuery(_text, _type, _stat), StatOf);
        var total = new KeywordArgs().Set("n", results.Count.ToString(CultureInfo.InvariantCulture))
            .Set("total", _roster.Count.ToString(CultureInfo.InvariantCulture));
        var all = results.Count == _roster.Count;
        // The wording depends on whether an owned collection is in use and whether the filters
        // removed anything.
        _pickCount.Text = _collection is not null
            ? all ? GameText.Format("setup.screen.pick.count-owned", total)
                  : GameText.Format("setup.screen.pick.count-owned-of", total)
            : all ? GameText.Format("setup.screen.pick.count-species", (long)results.Count, total)
                  : GameText.Format("setup.screen.pick.count-species-of", total);
        var count = new KeywordArgs().Set("count", _pickCount.Text);
        _drawerCount.Text = racer ? GameText.Format("setup.screen.filters.count-racer", count)
            : GameText.Format("setup.screen.filters.count-partner", count);
        // Every open populates; a dead highlight from another mode must not blank a narrowed
        // grid the player chipped away to a match.
        if (_highlight is null || results.All(s => s.Key != _highlight))
            _highlight = results.FirstOrDefault(s => WhyNot(s) == null)?.Key ?? results.FirstOrDefault()?.Key;
        // Each tile is coloured by its species' stat, and greyed out when WhyNot gives a reason.
        _grid.Show(results, s => CareerTheme.StatColors[(int)StatOf(s)], s => WhyNot(s) != null, _highlight);
        RefreshPreview();
    }

    // Why a species greys out in the picker: the partner check is the sim's, a racer may not be
    // legendary. Null is pickable.
    string WhyNot(Species s) => _mode == Mode.Partner
        ? CareerSetup.WhyNotPartner(_content, _racer, _deck, s, _pickSlot, _collection, _pack)
        : s.Legendary ? GameText.Format("setup.check.racer-legendary", new KeywordArgs().Set("name", GameText.Name(s))) : null;
}
