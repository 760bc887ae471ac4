/*
 * Builds the pre-race paddock screen for a career race as a full-screen Godot control. Everything
 * about the racer and the race comes from one Paddock value. Paddocks.OpenPaddock builds a new one
 * whenever the style, the loadout or the herb changes. Each change then calls Build, which frees
 * every widget under _ui and lays out the header, the shown tab's scrolled page and the footer
 * again from nothing. The tab, the details toggle and the loadout slot live in fields so they
 * survive those rebuilds. The role maps are refilled on every pass. At most one modal (the racer
 * sheet or a scout card) sits on top and blocks keys and racing. Race and Leave fade the screen
 * out and then raise Go or Back.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Art.People;
using TorsaTec.Career;
using TorsaTec.Sim;
using RacePlan = TorsaTec.Sim.RacePlan;

namespace TorsaTec.Game;

/// <summary>The paddock before a career race: the racer, the field, the course and
/// the loadout on four tabs, with the race button and the way back on every tab.</summary>
public partial class CareerPaddock : Control
{
    /// <summary>
    /// Every number shown on this screen is formatted with the invariant culture, so stats, prizes
    /// and counts never pick up local digit grouping or separators.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Whether the moves tab can open.</summary>
    public bool MovesOn = true;

    /// <summary>Whether the herb can be held.</summary>
    public bool ItemsOn = true;

    /// <summary>Handed on to the racer sheet.</summary>
    public bool SkillsOn = true;

    /// <summary>Handed on to the racer sheet.</summary>
    public bool CatchingOn = true;

    /// <summary>
    /// The career run everything is read from: the pack, the species, progress and loadout rules.
    /// It is required, so the object initializer must set it before _Ready runs and opens the first
    /// paddock.
    /// </summary>
    public required CareerRun Run;

    /// <summary>The race the paddock is preparing for.</summary>
    public required string RaceKey;

    /// <summary>The style asked for, if any.</summary>
    public RunningStyle? Pick;

    /// <summary>The loadout asked for; used only when it is a valid one.</summary>
    public IReadOnlyList<string>? Moves;

    /// <summary>
    /// The current paddock. It is never edited in place: SetStyle, SetMoves and SetHerb each
    /// replace it with a freshly opened one and then rebuild. It stays unset until _Ready.
    /// </summary>
    private Paddock _p = null!;
    /// <summary>
    /// The layer that holds every rebuilt widget. The backdrop is added beside it, not inside it,
    /// so Build can clear this layer without touching the backdrop.
    /// </summary>
    private Control _ui = null!;
    /// <summary>
    /// The sheet or scout card open over the paddock, or null. While it is set, Race, the keyboard
    /// shortcuts and a second OpenSheet are all refused. Each modal's Closed handler clears it
    /// again.
    /// </summary>
    private Control? _modal;
    /// <summary>
    /// Set once by whichever of Race or Leave starts first. After that, both of them, the key
    /// handler and Refit do nothing, so the fade-out and its event run only once.
    /// </summary>
    private bool _left;
    /// <summary>
    /// The loadout slot last picked in the moves tab. Rebuilding the tab creates a new picker,
    /// which is handed this value so the selection survives the rebuild.
    /// </summary>
    private int _slot;

    // Widgets by role, for pointing at. The tab bar is
    // `tab-racer`/`tab-field`/`tab-course`/`tab-moves`.
    public readonly Dictionary<RunningStyle, Control> StyleCards = new();
    /// <summary>
    /// Keyed by the runner's Index, not by its place in the list. Filled only while the field tab
    /// is shown.
    /// </summary>
    public readonly Dictionary<int, Control> FieldRows = new();
    /// <summary>
    /// Role name to widget. A key is present only when its widget was built on this pass. For
    /// example, "herb" is missing when items are off and fired up grants no ability.
    /// </summary>
    public readonly Dictionary<string, Control> Spots = new();
    /// <summary>
    /// Refilled by Header on every build. The moves entry exists only while HasMoves is true.
    /// </summary>
    public readonly Dictionary<PaddockTab, Button> TabButtons = new();

    /// <summary>Points per pixel on a desk; phones measure their own.</summary>
    private const float DeskPoints = 0.8f;

    /// <summary>
    /// Lifts the onlookers' feet above the stage floor in proportion to zoom. StandArea uses
    /// OnlookerBack * zoom / 3, so zoom 5 lifts them about 13.3 pixels more than the fixed 22.
    /// </summary>
    private const float OnlookerBack = 8f;

    /// <summary>
    /// Points per pixel, set at the top of each BuildTabs pass. P and F divide by it, so a desk
    /// value of 0.8 makes every point 1.25 pixels.
    /// </summary>
    private float _ppp = 1f;
    /// <summary>
    /// The tab on show. BuildTabs falls back to Racer if it is Moves while moves cannot be shown.
    /// </summary>
    private PaddockTab _tab = PaddockTab.Racer;
    /// <summary>
    /// Whether the details block under the style picker is open. Toggling it rebuilds the page.
    /// </summary>
    private bool _details;
    /// <summary>
    /// The viewport size the current layout was built for. Refit compares against it to skip
    /// rebuilds when only some other size event fired.
    /// </summary>
    private Vector2 _fitFor;

    /// <summary>
    /// Raised with the paddock's action once the race fade-out ends. Unlike Leave, Race does not
    /// queue this node for freeing.
    /// </summary>
    public event Action<CareerAction>? Go;
    /// <summary>
    /// Raised after the leave fade-out, just before the node queues itself for freeing.
    /// </summary>
    public event Action? Back;

    /// <summary>
    /// The declared order is the order Tab and Shift+Tab cycle through in StepTab.
    /// </summary>
    public enum PaddockTab
    {
        Racer,
        Field,
        Course,
        Moves
    }

    /// <summary>
    /// The footer's race button from the latest build. It is replaced on every rebuild.
    /// </summary>
    public Button? RaceButton { get; private set; }

    /// <summary>Another racer's card, when one is open.</summary>
    public ScoutCard? Scout => _modal as ScoutCard;

    /// <summary>The pack's race tuning.</summary>
    private RaceTuning Tune => Run.Pack.Tuning;

    /// <summary>The style the paddock is showing.</summary>
    public RunningStyle Style => _p.Style;

    /// <summary>
    /// The loadout picker when the moves tab is shown, else null. Build resets it before each pass.
    /// </summary>
    public LoadoutPicker? Picker { get; private set; }
    /// <summary>
    /// The style picker when the racer tab is shown, else null. Build resets it before each pass.
    /// </summary>
    public StylePicker? StyleRow { get; private set; }

    /// <summary>Whether the moves tab has anything to show. With the feature off or
    /// nothing learned it never opens.</summary>
    public bool HasMoves => _p.Learned.Count > 0 && MovesOn;

    /// <summary>
    /// Exposes the current paddock. Any call that changes style, moves or herb swaps it for a new
    /// instance, so a held reference goes stale.
    /// </summary>
    public Paddock Paddock => _p;

    /// <summary>
    /// Opens the first paddock, adds the backdrop and the widget layer, builds the page and hooks
    /// up resizing. The backdrop goes in before _ui so the widgets draw over it.
    /// </summary>
    public override void _Ready()
    {
        // Fills the parent and stops the mouse, so clicks never fall through to the screen
        // underneath.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        GuidebookToast.HoldFor(this);

        // The theme is built before any widget so the first Build measures text with the career
        // fonts.
        Theme = CareerTheme.Build();
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        // The loadout asked for is passed on only when it is non-null, the run learns moves at
        // all, and LoadoutProblem finds nothing wrong with it. Otherwise the paddock opens with no
        // loadout of its own. The herb always starts unheld here.
        _p = Paddocks.OpenPaddock(Run, RaceKey, Pick, null,
            Moves != null && Run.LearnsMoves && Run.LoadoutProblem(Moves) == null ? Moves : null);
        // The header band turns gold for a goal race and uses the theme accent otherwise. The
        // title is the course name in capitals.
        AddChild(new PaddockBackdrop
        {
            Title = GameText.Name(_p.Course).ToUpperInvariant(),
            Band = _p.Race.Race.Goal ? new Color("f2b600") : CareerTheme.Accent,
            Size = new Vector2(1280, 720),
        });
        // This layer ignores the mouse itself, so only the widgets on it take clicks.
        _ui = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(1280, 720) };
        AddChild(_ui);
        Build();
        // The refit is deferred so it runs after the resize has settled, not in the middle of the
        // viewport's signal.
        GetViewport().SizeChanged += () => Callable.From(Refit).CallDeferred();

        CampSound.Cry(Run.Species, 1f, -3f);
        // Starts fully transparent and fades in over 0.2 seconds.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1.0f, 0.2);
    }

    /// <summary>Ask for a style; the paddock rebuilds around it.</summary>
    public void SetStyle(RunningStyle style)
    {
        // Asking for the style already shown does nothing: no sound and no rebuild.
        if (style == _p.Style) return;
        // The new paddock keeps the current item and loadout and swaps only the style.
        _p = Paddocks.OpenPaddock(Run, RaceKey, style, _p.Item, _p.Moves);
        CampSound.Sfx("Select", db: -4.0f);
        Build();
    }

    /// <summary>Ask for a loadout. Refused for any reason, and nothing moves.</summary>
    public void SetMoves(IReadOnlyList<string> moves)
    {
        // && binds tighter than ||, so the call is refused when the loadout has any problem, or
        // when a loadout is already set and the new one has the same moves in the same order.
        // Reordered moves count as a change.
        if (Run.LoadoutProblem(moves) != null || _p.Moves != null && moves.SequenceEqual(_p.Moves))
            return;
        // A valid change reopens the paddock with the new moves, keeping the style and item, and
        // then rebuilds.
        _p = Paddocks.OpenPaddock(Run, RaceKey, _p.Style, _p.Item, moves);
        CampSound.Sfx("Confirm", db: -6.0f);
        Build();
    }

    /// <summary>
    /// True, or no moves to show, opens the course tab; false opens the moves tab. The M key passes
    /// "is the moves tab shown", so it swaps between the two.
    /// </summary>
    public void ShowCourse(bool course)
        => ShowTab(course || !HasMoves ? PaddockTab.Course : PaddockTab.Moves);

    /// <summary>
    /// Holds or drops the paddock's herb. It does nothing when the course offers no herb, or when
    /// the racer is already in the state asked for.
    /// </summary>
    public void SetHerb(bool hold)
    {
        var herb = _p.Herb;
        // hold == (_p.Item == herb) is true exactly when nothing would change: asking to hold
        // while the herb is held, or to drop while it is not.
        if (herb == null || hold == (_p.Item == herb)) return;
        // The herb is dropped by reopening with no item at all.
        _p = Paddocks.OpenPaddock(Run, RaceKey, _p.Style, hold ? herb : null, _p.Moves);
        CampSound.Sfx(hold ? "Confirm" : "Select", db: -4.0f);
        Build();
    }

    /// <summary>Queued frees, so a rebuild never lands on the old widgets.</summary>
    private void Build()
    {
        // QueueFree defers the frees to the end of the frame, so a handler still running on an old
        // widget (a button's Pressed that called Build) is not freed under itself.
        foreach (var child in _ui.GetChildren()) child.QueueFree();
        StyleCards.Clear();
        FieldRows.Clear();
        Spots.Clear();
        Picker = null;
        StyleRow = null;
        // Picker and StyleRow stay null unless the tab page built now sets them again.
        BuildTabs();
    }

    // --- parts --------------------------------------------------------------

    /// <summary>What the course is about, drawn from the content's own one line per
    /// course. Absent when there is nothing to say about it.</summary>
    private Label? CourseAbout(int size, int lines = 2)
    {
        var info = CourseInfo.Get(_p.Course.Key);
        // A race held at a venue names the venue and its region, using the region's translated
        // name when the tracks know that region and the raw region string otherwise. Without a
        // venue, a course with no info or a "showcase" region gets no place line; any other uses
        // its info's region name.
        var place = _p.Race.Venue?.Venue is { } v
            ? GameText.Format("paddock.screen.where", new KeywordArgs()
                .Set("venue", v.Name)
                .Set("region", Run.Content.Tracks.Region(v.Region) is { } r
                                   ? GameText.Content(ContentKeys.Key("region", r.Key, "name"), r.Name)
                                   : v.Region))
            : info == null || info.Region == "showcase" ? ""
            : info.RegionName;
        // Only non-empty parts are joined. A venue with no course blurb gives just the place;
        // neither gives nothing.
        var text = string.Join(" · ", new[] { place, info?.About ?? "" }.Where(t => t.Length > 0));
        if (text.Length == 0) return null;
        var label = Wrap(text, size, CareerTheme.Muted);
        label.MaxLinesVisible = lines;
        return label;
    }

    /// <summary>The facts, as chips: metres, the distance class, the kind of ground
    /// and how the course turns. Everything here says something about racing that day.</summary>
    private void CourseChips(Container chips, int metresSize, int size, int turnSize, int turnTap)
    {
        var c = _p.Course;
        var metres = CareerTheme.Chip(PaddockText.Kilo(c.Length) + " m", CareerTheme.FrameDark, metresSize, Colors.White, 9, CareerTheme.Data);
        chips.AddChild(metres);
        var word = CareerScreenWords.Distance(c.DistanceClass);
        var wordChip = CareerTheme.Chip(word.ToUpperInvariant(), CareerTheme.FrameMid, size, CareerTheme.Ink);
        chips.AddChild(wordChip);
        InfoTips.Attach(wordChip, GameText.Format("paddock.screen.distance-title", new KeywordArgs().Set("distance", word)), GameText.Format("paddock.screen.distance-tip", new KeywordArgs().Set("distance", word.ToLowerInvariant()).Set("range", PaddockText.DistanceRange(c.DistanceClass))));
        // The length tip passes the course's segment count as a plain count argument beside the
        // keyword arguments.
        InfoTips.Attach(metres, GameText.Get("paddock.screen.length-title"), GameText.Format("paddock.screen.length-tip", c.Segments.Length, new KeywordArgs().Set("length", PaddockText.Kilo(c.Length))));
        var kind = CareerField.AptitudeKind(c);
        // One set of kind words, plain and lower-cased, is shared by the kind chip's title and its
        // tip.
        var kW = new KeywordArgs().Set("kind", PaddockText.KindWord(kind)).Set("lower", PaddockText.KindWord(kind).ToLowerInvariant());
        // A course themed "mixed" gets its own chip, title and tip. Its colour still comes from
        // the single aptitude kind.
        var kindChip = CareerTheme.Chip(
            c.Theme == "mixed"
                ? GameText.Get("paddock.screen.mixed-chip")
                : GameText.Format("paddock.screen.kind-chip", new KeywordArgs().Set("kind", PaddockText.KindWord(kind).ToUpperInvariant())),
            CourseMap.KindColor(new Segment(kind, 1, default, null, "", 0, null, default, false, false)),
            size, Colors.White);
        chips.AddChild(kindChip);
        InfoTips.Attach(kindChip, c.Theme == "mixed" ? GameText.Get("paddock.screen.mixed-title") : GameText.Format("paddock.screen.kind-title", kW), c.Theme == "mixed" ? GameText.Get("paddock.screen.mixed-tip") : GameText.Format("paddock.screen.kind-tip", kW));
        TurnWords(c, chips, turnSize, turnTap);
    }

    /// <summary>The course's outline, drawn in a sunken well.</summary>
    private Control MapWell(float width, float line)
    {
        var well = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(width, 0) };
        well.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 4, 4));
        well.AddChild(new CourseThumb { Course = _p.Course, Width = line, Pad = 5, Edge = CareerTheme.FrameDark });
        Spots["map"] = well;
        return well;
    }

    /// <summary>
    /// The course's strip with only a minimum height set. Its width comes from the column.
    /// Registers Spots["strip"].
    /// </summary>
    private Control CourseStrip(float height)
    {
        var strip = new PaddockStrip { Course = _p.Course, CustomMinimumSize = new Vector2(0, height) };
        Spots["strip"] = strip;
        return strip;
    }

    /// <summary>Your kind, then the distance band, each with the racer's letter and
    /// the raise the coach gave it.</summary>
    private Control AptitudeRow(float tile, int caption, int letter)
    {
        var c = _p.Course;
        var kind = CareerField.AptitudeKind(c);
        var band = CareerScreenWords.Distance(c.DistanceClass);
        var row = HBox(8);
        var me = _p.Racer;
        // RaisedFrom returns the grade the letter had before the coach raised it, or null when the
        // coach did not raise it. That null is what picks a plain tile or a pink one in GradeTile.
        var letterInk = CareerCoachLook.RaisedFrom(Run, Apts.RouteOf(c), me.Terrain);
        var kindTile = GradeTile(PaddockText.KindWord(kind).ToUpperInvariant(),
            me.Terrain, letterInk, tile, caption, letter);
        row.AddChild(kindTile);
        // The tips are built lazily on hover, so they read the run at that moment.
        InfoTips.Attach(kindTile, () => PaddockText.TerrainGrade(Run, me.Terrain, kind));
        var distanceTile = GradeTile(band.ToUpperInvariant(),
            me.Distance, CareerCoachLook.RaisedFrom(Run, Apts.DistanceOf(c), me.Distance), tile, caption, letter);
        row.AddChild(distanceTile);
        InfoTips.Attach(distanceTile, () => PaddockText.DistanceGrade(Run, me.Distance, c.DistanceClass));
        // The spot points at the ground tile alone, not the whole row.
        Spots["aptitude"] = kindTile;
        return row;
    }

    /// <summary>What finishing well pays, before the run rather than after it.</summary>
    private void Prizes(VBoxContainer col, int size, float band)
    {
        var note = CareerDifficultyLook.PaidNote(Run, _p.Race.Pay);
        if (note != null) col.AddChild(note);
        var rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        rows.AddThemeConstantOverride("separation", 0);
        col.AddChild(rows);
        // from holds the last place of the previous band, so each band covers from+1 through UpTo.
        // Bands with UpTo 1, 3 and 5 read as place 1, places 2–3 and places 4–5.
        var from = 0;
        foreach (var reward in _p.Race.Tier.Rewards.Take(4))
        {
            var place = reward.UpTo == from + 1
                ? PaddockText.Ordinal(reward.UpTo)
                : PaddockText.Ordinal(from + 1) + "–" + PaddockText.Ordinal(reward.UpTo);
            var rw = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            rw.AddThemeConstantOverride("separation", 8);
            rows.AddChild(rw);
            // Only the first band (from still 0) gets the gold ink.
            var placeLabel = CareerTheme.Text(place, CareerTheme.Label, size, from == 0 ? CareerTheme.Readable(new Color("f2b600")) : CareerTheme.Ink);
            placeLabel.CustomMinimumSize = new Vector2(band, 0);
            rw.AddChild(placeLabel);
            rw.AddChild(CareerTheme.Text(
                GameText.Format("paddock.screen.prize", new KeywordArgs().Set("stats", reward.Stats.ToString(Inv)).Set("sp", reward.SkillPoints.ToString(Inv)).Set("fans", PaddockText.Kilo(reward.Fans))),
                CareerTheme.LabelSemi, size));
            // This assumes the tier's rewards are ordered by rising UpTo; each band starts right
            // after the one before it.
            from = reward.UpTo;
        }
    }

    /// <summary>How the course turns, in the game's own words: the arrow, the
    /// handedness, and each kind of corner with its count.</summary>
    private void TurnWords(Course course, Container into, int size, int tap)
    {
        var head = HBox(4);
        head.AddChild(CareerTurns.Arrow(course, size + 4));
        head.AddChild(new KeywordLink
        {
            Id = "handed",
            Words = CourseWords.Handed(course),
            Style = KeywordStyle.Pill,
            FontSize = CareerTheme.Size(size),
            MinHeight = CareerTheme.Tap(tap),
        });
        into.AddChild(head);
        Spots["handed"] = head;
        var turns = CourseTurns.Of(course);
        // The old "turn" spot is removed first, and TryAdd keeps only the first pill added. So
        // after each build the spot is the first corner kind present in enum order, not the last.
        Spots.Remove("turn");
        foreach (TurnKind kind in Enum.GetValues<TurnKind>())
        {
            var count = turns.Count(t => t.Kind == kind);
            // Kinds the course never uses get no pill.
            if (count == 0) continue;
            var link = new KeywordLink
            {
                Id = CourseWords.Keyword(kind),
                Words = CourseWords.Kind(kind, count),
                Style = KeywordStyle.Pill,
                FontSize = CareerTheme.Size(size),
                MinHeight = CareerTheme.Tap(tap),
            };
            into.AddChild(link);
            Spots.TryAdd("turn", link);
        }
    }

    /// <summary>A grade tile, in the coach's pink when the coach raised the letter.</summary>
    private PanelContainer GradeTile(string caption, Grade g, Grade? from, float width, int size, int letter)
    {
        var tile = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(width, 0) };
        tile.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, from == null ? null : CareerCoachLook.Pink, 10, 2));
        var row = HBox(8);
        tile.AddChild(row);
        var label = CareerTheme.Text(caption, CareerTheme.LabelSemi, size, from == null ? CareerTheme.Muted : CareerTheme.Readable(CareerCoachLook.Pink)); label.SizeFlagsHorizontal = SizeFlags.ExpandFill; label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(label);
        if (from is { } was)
            row.AddChild(CareerCoachLook.Raised(was, g, letter));
        else
            row.AddChild(CareerTheme.Text(g.ToString(), CareerTheme.Display, letter, PaddockText.GradeInk(g)));
        return tile;
    }

    /// <summary>The five bars, against the rivals' average and the field's best.</summary>
    private void StatRows(VBoxContainer stats, int chipSize, int valueSize, int vsSize,
        float chipWidth, float valueWidth, float vsWidth, float barHeight)
    {
        var me = _p.Racer;
        // The rivals are every runner that is not the racer. The average is taken over them alone,
        // while the best is taken over the whole field, racer included.
        var rivals = _p.Runners.Where(r => !r.Racer).ToList();
        for (var i = 0; i < 5; i++)
        {
            // A fresh copy of i for the lambdas below. The hover tip runs later, after the loop
            // has moved on.
            var stat = i;
            var value = me.Entry.Stats[i];
            var best = _p.Runners.Max(r => r.Entry.Stats[stat]);
            // The average is truncated to an int. Rivals of 550 and 563 average 556.5, shown as
            // 556; a racer value of 600 then reads +44. With no rivals the average is the racer's
            // own value, so the difference shows as even.
            var avg = rivals.Count == 0 ? value : (int)rivals.Average(r => r.Entry.Stats[stat]);
            var row = HBox(8);
            row.MouseFilter = MouseFilterEnum.Pass;
            stats.AddChild(row);
            var chip = CareerTheme.Chip(CareerScreenWords.StatShort(i), CareerTheme.FillFor(CareerTheme.StatColors[i], null, 4.5f), chipSize, Colors.White, 7);
            chip.CustomMinimumSize = new Vector2(chipWidth, 0);
            chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(chip);
            var numbers = CareerTheme.Text(value.ToString(Inv), CareerTheme.Data, valueSize);
            numbers.CustomMinimumSize = new Vector2(valueWidth, 0);
            numbers.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(numbers);
            // The bar is scaled to the field's best, so the strongest runner's value fills it, and
            // the rivals' average is marked on it.
            var bar = new CompareBar
            {
                Value = value, Max = best, Mark = avg,
                Fill = CareerTheme.StatColors[i],
                MarkColor = CareerTheme.FrameDark,
                CustomMinimumSize = new Vector2(0, barHeight),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            row.AddChild(bar);
            var diff = value - avg;
            var vs = CareerTheme.Text(
                diff == 0 ? GameText.Get("paddock.screen.avg")
                : GameText.Format("paddock.screen.avg-signed", new KeywordArgs().Set("diff", CareerTheme.Signed(diff))),
                CareerTheme.LabelSemi, vsSize,
                diff > 0 ? CareerTheme.GoodText : diff < 0 ? CareerTheme.BadText : CareerTheme.Muted);
            vs.CustomMinimumSize = new Vector2(vsWidth, 0);
            vs.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(vs);
            InfoTips.Attach(row, () => Tip.From(CampExplain.Stat(Run, stat),
                GameText.Format("paddock.screen.stat-tip", new KeywordArgs()
                    .Set("value", value.ToString(Inv))
                    .Set("avg", avg.ToString(Inv))
                    .Set("best", best.ToString(Inv)))));
            // Only the first stat's row is kept as the "stat" spot.
            if (i == 0) Spots["stat"] = row;
        }
    }

    /// <summary>The ability, with its meaning where the reader is already looking.</summary>
    private Control AbilityRow(int captionSize, int nameSize, int wordsSize)
    {
        var me = _p.Racer;
        // Uses the species ability whose key matches the racer's entry, falling back to the
        // species' first ability when none matches.
        var ability = Run.Species.Abilities.FirstOrDefault(a => a.Key == me.Entry.Ability)
            ?? Run.Species.Abilities[0];
        // The text is worked out once against the race's effective rules and shared by the row and
        // its tip.
        var words = RaceAbility.Text(Run.Pack, ability, _p.Setup.EffectiveRules,
            CampRacerSheet.AbilityText(ability, _p.Setup.EffectiveRules));
        var row = HBox(8);
        row.AddChild(CareerTheme.Text(GameText.Get("paddock.screen.ability"), CareerTheme.Label, captionSize, CareerTheme.Readable(CareerTheme.Accent)));
        var name = CareerTheme.Text(GameText.Name(ability), CareerTheme.Label, nameSize);
        row.AddChild(name);
        var desc = CareerTheme.Text(words, CareerTheme.LabelSemi, wordsSize, CareerTheme.Muted);
        Control body = row;
        // On a phone the meaning wraps under the name. On a desk it shares the line and is cut
        // with an ellipsis, which is why the hover is needed to read it whole.
        if (CareerTheme.Phone)
        {
            var stack = VBox(0);
            stack.AddChild(row);
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            stack.AddChild(desc);
            body = stack;
        }
        else
        {
            desc.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            desc.ClipText = true;
            desc.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(desc);
        }
        body.MouseFilter = MouseFilterEnum.Pass;
        InfoTips.Attach(body, () =>
        {
            var tip = CampExplain.Ability(Run, ability);
            // The tip keeps the explain entry's other fields but swaps its body for the
            // rules-aware text shown on the row.
            tip = tip with { Body = words };
            return Tip.From(tip, null);
        });
        Spots["ability"] = body;
        return body;
    }

    /// <summary>The picker's words for one style: its grade, its fit, what fired up
    /// does there, and whether running it calms the racer.</summary>
    public static StyleChoice Choice(PaddockStyle s) => new(s.Style, s.Grade, s.Fit,
        s.FiredUp, s.FiredMore, s.Places, s.Focus, s.Build)
    {
        Calm = s.Cost is { } f && FiredUp.Calmed(f.FiredUp) && f.FiredUp.Rolled > 0,
        Odds = s.Cost is { } cf && (cf.FiredUp.Rolled > 0 || FiredUp.Calmed(cf.FiredUp)),
    };

    /// <summary>The racer's nature tag, or null when temperament is off or has
    /// nothing to say about it.</summary>
    public HBoxContainer? NatureTag(PaddockRunner r, int size)
        => NatureTag(_p, r, size, Tune);

    /// <summary>One runner's nature tag: the nature's name and its short line, with
    /// the full word on hover.</summary>
    public static HBoxContainer? NatureTag(Paddock p, PaddockRunner r, int size, RaceTuning tune)
    {
        if (!p.Setup.EffectiveRules.Temperament
            || RaceTemperament.Short(r.Entry.Nature) is not { } note)
            return null;
        var tag = HBox(8);
        tag.MouseFilter = MouseFilterEnum.Pass;
        tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var name = CareerTheme.Chip(GameText.NatureName(r.Entry.Nature).ToUpperInvariant(),
            CareerTheme.FrameDark, size - 1, Colors.White, 7);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        tag.AddChild(name);
        var line = CareerTheme.Text(note, CareerTheme.LabelSemi, size, CareerTheme.Muted);
        line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        tag.AddChild(line);
        // The hover tip is built on demand from the same paddock and runner.
        InfoTips.Attach(tag, () => NatureTip(p, r, tune));
        return tag;
    }

    /// <summary>The nature tag's hover: what the temperament does, with a note for
    /// a rival's.</summary>
    public static Tip NatureTip(Paddock p, PaddockRunner r, RaceTuning tune)
    {
        var lines = RaceTemperament.Lines(r.Entry.Nature, p.Setup.EffectiveRules,
            tune.Temperament);
        return new Tip(GameText.Format("paddock.screen.nature-title", new KeywordArgs().Set("nature", GameText.NatureName(r.Entry.Nature))),
            string.Join("\n", lines),
            Foot: (r.Racer ? "" : GameText.Get("paddock.screen.nature-rival") + " ") + RaceTemperament.Weight);
    }

    // --- the sheet, the scout card and leaving ------------------------------

    /// <summary>The style's own colour.</summary>
    public static Color StyleColor(RunningStyle s) => new(s switch
    {
        RunningStyle.FrontRunner => "e2484f",
        RunningStyle.PaceChaser => "f08a1c",
        RunningStyle.LateSurger => "2f7cf6",
        _ => "8b5cf6",
    });

    /// <summary>
    /// Opens the player's racer sheet. It does nothing if any modal is already open, and the
    /// sheet's Closed event frees the slot again.
    /// </summary>
    private void OpenSheet()
    {
        if (_modal != null) return;
        var sheet = new CampRacerSheet
        {
            Run = Run,
            BackText = GameText.Get("paddock.screen.back"),
            SkillsOn = SkillsOn,
            CatchingOn = CatchingOn,
        };
        sheet.Closed += () => _modal = null;
        _modal = sheet;
        AddChild(sheet);
    }

    /// <summary>Another racer's card over the paddock; an open card switches to the
    /// new runner instead of opening a second one.</summary>
    public void OpenScout(int index)
    {
        // Does nothing if a racer sheet is open. With nothing open, or a scout card open, it goes
        // on.
        if (_modal is not (null or ScoutCard)) return;
        CampSound.Sfx("Select", db: -6.0f);
        // An open card is told to show the new runner instead, so two cards never stack.
        if (_modal is ScoutCard open) { open.ShowRunner(index); return; }
        var card = new ScoutCard { Run = Run, Paddock = _p, Pack = Run.Pack, Index = index };
        card.Closed += () => _modal = null;
        _modal = card;
        AddChild(card);
    }

    /// <summary>
    /// Closes whichever modal is open. Each modal's own Closed handler clears _modal.
    /// </summary>
    public void CloseModal()
    {
        if (_modal is ScoutCard card) { card.Close(); return; }
        if (_modal is CampRacerSheet sheet) sheet.Close();
    }

    /// <summary>Off to the race: fades out and hands the paddock's action on.</summary>
    public void Race()
    {
        if (_left || _modal != null) return;
        _left = true;
        CampSound.Sfx("Confirm");
        var tweenIn = CreateTween();
        tweenIn.TweenProperty(this, "modulate:a", 0.0f, 0.18);
        // The action is read from _p when the callback fires, not when the tween is made, though
        // nothing can change _p once _left is set.
        tweenIn.TweenCallback(Callable.From(() => Go?.Invoke(_p.Action)));
    }

    /// <summary>Back to whatever the caller was showing.</summary>
    private void Leave()
    {
        if (_left) return;
        _left = true;
        CampSound.Sfx("Cancel", db: -4.0f);
        var tweenOut = CreateTween();
        tweenOut.TweenProperty(this, "modulate:a", 0.0f, 0.15);
        tweenOut.TweenCallback(Callable.From(() => { Back?.Invoke(); QueueFree(); }));
    }

    /// <summary>
    /// Keyboard shortcuts. Only fresh key presses count, not repeats, and none work while a modal
    /// is open or after leaving.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (_left || _modal != null || e is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode)
        {
            case Key.Key1: case Key.Key2: case Key.Key3: case Key.Key4:
                // Keys 1 to 4 give indices 0 to 3 into BackToFront, so the number keys follow that
                // list's order, not the enum's.
                SetStyle(PaddockText.BackToFront[(int)key.Keycode - (int)Key.Key1]); break;
            // Tab steps forward and Shift+Tab steps back, wrapping at both ends.
            case Key.Tab: StepTab(key.ShiftPressed ? -1 : 1); break;
            // H only works when a herb exists and items are on. It holds the herb when nothing is
            // held and drops it otherwise.
            case Key.H when _p.Herb != null && ItemsOn: SetHerb(_p.Item == null); break;
            // M swaps between the moves and course tabs, or opens the course when moves cannot be
            // shown.
            case Key.M: ShowCourse(_tab == PaddockTab.Moves); break;
            case Key.Escape: Leave(); break;
            case Key.Enter: case Key.KpEnter: Race(); break;
            // Keys not listed return before the event is marked handled, so other nodes still
            // receive them.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    // --- helpers ------------------------------------------------------------

    /// <summary>The heading over a block: the words, an optional note, and a rule
    /// running on to the edge.</summary>
    private static Control Section(string title, string? note = null)
    {
        var head = HBox(10);
        head.AddChild(CareerTheme.Text(title, CareerTheme.Label, 15, CareerTheme.Readable(CareerTheme.Accent)));
        if (note != null)
        {
            var hint = CareerTheme.Text(note, CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            head.AddChild(hint);
        }
        head.AddChild(new ColorRect
        {
            Color = CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid.Darkened(0.2f),
            CustomMinimumSize = new Vector2(0, 2),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        return head;
    }

    /// <summary>
    /// A wrapped label in the semibold face. Callers that need a cap set their own maximum lines.
    /// </summary>
    private static Label Wrap(string text, int size, Color color)
    {
        var label = CareerTheme.Text(text, CareerTheme.LabelSemi, size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    /// <summary>
    /// A vertical box with its own separation that never takes the mouse itself. Its children still
    /// can.
    /// </summary>
    private static VBoxContainer VBox(int sep)
    {
        var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    /// <summary>
    /// The horizontal counterpart of VBox; the same mouse rule holds.
    /// </summary>
    private static HBoxContainer HBox(int sep)
    {
        var box = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    /// <summary>The signature row: its name and level, its line, and - when this
    /// course holds it back - the words that say why. The hover is the signature's
    /// own note.</summary>
    private Control? SignatureRow(int captionSize, int nameSize, int wordsSize)
    {
        var rules = _p.Setup.EffectiveRules;
        var leveled = Run.SignatureLevelsOn;
        // With signature levels on, the level comes from the first setup entry and counts as 1
        // when that entry has none. With levels off there is no level and no badge.
        int? level = leveled ? _p.Setup.Entries[0].SignatureLevel ?? 1 : null;
        var sig = SignatureLook.For(Run.Pack, Run.Species, rules, level);
        if (sig == null) return null;
        // Here describes how the signature behaves on this course, or is null. "Held" means it is
        // present and does not fire.
        var here = SignatureLook.Here(sig, _p.Course);
        var held = here is { Fires: false };
        var row = HBox(8);
        row.AddChild(CareerTheme.Text(GameText.Get("signature.short"), CareerTheme.Label, captionSize,
            CareerTheme.Readable(SignatureLook.Gold)));
        row.AddChild(CareerTheme.Text(GameText.Name(sig), CareerTheme.Label, nameSize));
        if (level is { } lv)
        {
            var badge = SignatureLook.Level(lv, Mathf.Max(11, captionSize - 1));
            badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(badge);
        }
        Control body = row;
        // On a phone the line wraps under the name, followed by this course's note in good or bad
        // ink depending on whether it fires. On a desk there is room for one clipped line only,
        // and a held signature's reason takes that line.
        if (CareerTheme.Phone)
        {
            var stack = VBox(0);
            stack.AddChild(row);
            var line = CareerTheme.Text(SignatureLook.Line(sig, rules), CareerTheme.LabelSemi,
                wordsSize, CareerTheme.Muted);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            stack.AddChild(line);
            if (here is { } h)
                stack.AddChild(CareerTheme.Text(h.Label, CareerTheme.LabelSemi, wordsSize,
                    h.Fires ? CareerTheme.GoodText : CareerTheme.BadText));
            body = stack;
        }
        else
        {
            // held already implies here is present, so the null-forgiving access cannot meet a
            // null.
            var words = CareerTheme.Text(held ? here!.Value.Label : SignatureLook.Line(sig, rules),
                CareerTheme.LabelSemi, wordsSize, held ? CareerTheme.BadText : CareerTheme.Muted);
            words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            words.ClipText = true;
            words.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(words);
        }
        body.MouseFilter = MouseFilterEnum.Pass;
        // The tip gets the course's reason when it has one, else the course note's label, else
        // nothing.
        var also = here is { Why: { } a } ? a : here?.Label;
        InfoTips.Attach(body, () => Tip.From(SignatureLook.Tip(sig, rules, Run.Pack, also, leveled), null));
        Spots["signature"] = body;
        return body;
    }

    /// <summary>The signature as a small chip: the warning sign when this course
    /// holds it back, its name, and its level. The hover is the same note the row
    /// tips. Null when there is no signature here.</summary>
    private Control? SignatureChip(int size)
    {
        var rules = _p.Setup.EffectiveRules;
        var leveled = Run.SignatureLevelsOn;
        int? level = leveled ? _p.Setup.Entries[0].SignatureLevel ?? 1 : null;
        var sig = SignatureLook.For(Run.Pack, Run.Species, rules, level);
        if (sig == null) return null;
        var here = SignatureLook.Here(sig, _p.Course);
        var chip = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(TalkLook.Paper, TalkLook.KeyRim,
            (int)P(6), 1, radius: (int)P(6)));
        var row = HBox((int)P(6));
        chip.AddChild(row);
        // A held signature gets a warning sign ahead of its name, and the name turns muted.
        var held = here is { Fires: false };
        if (held)
            row.AddChild(new WarnSign
            {
                CustomMinimumSize = new Vector2(P(12), P(11)),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
        row.AddChild(CareerTheme.Text(GameText.Name(sig), CareerTheme.Label, size,
            held ? TalkLook.Muted : TalkLook.Ink));
        if (level is { } lv)
        {
            // The level badge never drops below size 11, even when the chip's text is smaller.
            var badge = CareerTheme.Chip(SignatureLook.LevelText(lv),
                SignatureLook.Gold, Mathf.Max(11, size - 1), TalkLook.Ink, (int)P(5));
            badge.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(badge);
        }
        var also = here is { Why: { } a } ? a : here?.Label;
        InfoTips.Attach(chip, () => Tip.From(SignatureLook.Tip(sig, rules, Run.Pack, also, leveled), null));
        Spots["signature-chip"] = chip;
        return chip;
    }

    // --- the tabs ---

    /// <summary>The tab on show.</summary>
    public PaddockTab ShownTab => _tab;

    /// <summary>Whether the detail sheet is open or tucked away.</summary>
    public bool DetailsOpen => _details;

    /// <summary>
    /// Does nothing for the tab already shown, or for the moves tab while moves cannot be shown.
    /// Otherwise it plays the select sound and rebuilds.
    /// </summary>
    public void ShowTab(PaddockTab tab)
    {
        if (tab == _tab || tab == PaddockTab.Moves && !HasMoves) return;
        _tab = tab;
        CampSound.Sfx("Select", db: -6.0f);
        Build();
    }

    /// <summary>
    /// Cycles through the tabs that can open, in enum order. C#'s % can go negative, hence the
    /// second modulo. With Racer, Field and Course only, stepping back from Racer gives (0 - 1) % 3
    /// = -1, then (-1 + 3) % 3 = 2, which is Course.
    /// </summary>
    private void StepTab(int by)
    {
        var tabs = Enum.GetValues<PaddockTab>().Where(t => t != PaddockTab.Moves || HasMoves).ToList();
        ShowTab(tabs[((tabs.IndexOf(_tab) + by) % tabs.Count + tabs.Count) % tabs.Count]);
    }

    /// <summary>
    /// Opens or closes the details block. A request that matches the current state does nothing.
    /// </summary>
    public void ShowDetails(bool open)
    {
        if (open == _details) return;
        _details = open;
        CampSound.Sfx("Select", db: -6.0f);
        Build();
    }

    /// <summary>Opens the moves tab.</summary>
    public void OpenMoves() => ShowTab(PaddockTab.Moves);

    // --- tuned layout --------------------------------------------------------

    /// <summary>Points to pixels on the screen this is showing on.</summary>
    private float P(float points) => Mathf.Round(points / _ppp);

    /// <summary>
    /// The same conversion, as an int for font sizes and theme constants.
    /// </summary>
    private int F(float points) => (int)Mathf.Round(points / _ppp);

    /// <summary>
    /// Chooses between a desk value and a phone value. The result is still in points until P
    /// converts it.
    /// </summary>
    private static float D(float desk, float phone) => CareerTheme.Phone ? phone : desk;

    /// <summary>Where the content goes. Phones stay inside the safe area; a desk
    /// keeps the margins the camp was drawn with.</summary>
    private Rect2 Area()
    {
        if (CareerTheme.Phone) return PhoneScreen.SafeRect(this, 8f);
        // Falls back to the viewport's size while this control has not been sized yet. On a
        // 1280×720 desk the content area is 16,12 with size 1248×696.
        var size = Size is { X: > 0, Y: > 0 } ? Size : GetViewportRect().Size;
        return new Rect2(16f, 12f, size.X - 32f, size.Y - 24f);
    }

    /// <summary>
    /// Runs deferred after a viewport resize. It re-reads the window metrics, rebuilds the theme,
    /// closes any open modal, and lays the page out again.
    /// </summary>
    private void Refit()
    {
        if (!IsInsideTree() || _left) return;
        // Nothing to do when the size matches the one the current layout was built for.
        if (GetViewportRect().Size == _fitFor) return;
        CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        // An open modal was laid out for the old size, so it is closed rather than left misplaced.
        if (_modal is CampRacerSheet sheet) sheet.Close();
        else if (_modal is ScoutCard card) card.Close();
        Build();
    }

    // --- the page ---

    /// <summary>Lays out the header, the current tab's page in a scroll, and the footer.</summary>
    private void BuildTabs()
    {
        var phone = CareerTheme.Phone;
        // Phones measure their own points per pixel, floored at 0.05 so P never divides by zero or
        // a tiny value.
        _ppp = phone ? Math.Max(0.05f, CareerTheme.PointsPerPixel(this)) : DeskPoints;
        _fitFor = GetViewportRect().Size;
        // Covers a loadout change that leaves nothing learned, or moves being switched off, while
        // the moves tab was shown.
        if (_tab == PaddockTab.Moves && !HasMoves) _tab = PaddockTab.Racer;
        var area = Area();
        // The header is 84 pixels on a desk. On a phone it is 44 points, but never below the tap
        // floor.
        var head = phone ? Math.Max(P(44), CareerTheme.TapFloor) : 84f;
        var bar = phone ? P(56) : D(56, 56);
        var gap = phone ? P(10) : 12;
        Header(area, head);
        // The page fills the height between header and footer, less a gap on each side. On a
        // 720-pixel desk that is 696 − 84 − 56 − 24 = 532 pixels high, starting at y = 108.
        var page = new ScrollContainer
        {
            Position = new Vector2(area.Position.X - P(4), area.Position.Y + head + gap),
            Size = new Vector2(area.Size.X + P(8), area.Size.Y - head - bar - 2 * gap),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _ui.AddChild(page);
        // The scroll is widened by P(4) on each side, and this padding takes those P(4) back, so
        // the content lines up with the area's edges.
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var m in new[] { "left", "right", "top", "bottom" })
            pad.AddThemeConstantOverride($"margin_{m}", (int)P(4));
        page.AddChild(pad);
        var col = VBox((int)P(10));
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        pad.AddChild(col);
        switch (_tab)
        {
            case PaddockTab.Racer: RacerTab(col); break;
            case PaddockTab.Field: FieldTab(col); break;
            case PaddockTab.Course: CourseTab(col); break;
            case PaddockTab.Moves: MovesTab(col); break;
        }
        Footer(area, bar);
    }

    /// <summary>The header: BACK on a phone, the tabs, and the race's grade or goal
    /// with its name.</summary>
    private void Header(Rect2 area, float height)
    {
        var phone = CareerTheme.Phone;
        var x = area.Position.X;
        if (phone)
        {
            // The phone back button is square, with each side at least the tap floor. The title
            // block then starts P(10) to its right.
            var bsize = Math.Max(P(44), CareerTheme.TapFloor);
            var back = Plain("‹", bsize, F(26), bsize, CareerTheme.Display);
            back.Position = area.Position;
            back.Pressed += Leave;
            _ui.AddChild(back);
            Spots["back"] = back;
            InfoTips.Attach(back, GameText.Get("paddock.screen.back-title"), GameText.Get("paddock.screen.back-tip"));
            x += bsize + P(10);
        }
        var barH = phone ? height : 52f;
        var tabsBox = HBox((int)P(6));
        _ui.AddChild(tabsBox);
        // The field tab's detail is the runner count, and the moves tab's is the size of the
        // current loadout, falling back to the run's equipped moves.
        var tabs = new List<(PaddockTab Tab, string Name, string? Detail)> {
            (PaddockTab.Racer, GameText.Get("paddock.screen.your-pokemon"), null),
            (PaddockTab.Field, GameText.Get("paddock.screen.field"), _p.Runners.Count.ToString(Inv)),
            (PaddockTab.Course, GameText.Get("moves.tab.course").ToUpperInvariant(), null),
        };
        if (HasMoves) tabs.Add((PaddockTab.Moves, GameText.Get("moves.tab.moves").ToUpperInvariant(),
                                (_p.Moves ?? Run.EquippedMoves).Count.ToString(Inv)));
        TabButtons.Clear();
        var tabSize = F(14);
        foreach (var (t, name, detail) in tabs)
        {
            var here = t == _tab;
            var b = new Button { FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
            Rimmed(b, here ? TalkLook.Ink : TalkLook.Paper, here ? TalkLook.Ink : TalkLook.Slate, (int)P(10), lip: !here);
            var content = HBox((int)P(5));
            content.Alignment = BoxContainer.AlignmentMode.Center;
            content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            content.MouseFilter = MouseFilterEnum.Ignore;
            b.AddChild(content);
            content.AddChild(CareerTheme.Text(name, CareerTheme.Label, tabSize, here ? Colors.White : TalkLook.Ink));
            if (detail != null)
                content.AddChild(CareerTheme.Text(detail, CareerTheme.Data, tabSize, here ? TalkLook.TabInk : TalkLook.Muted));
            // Each tab's width is estimated before layout: a base padding, plus P(5) when there is
            // a detail, plus the measured width of each label in its own font and size.
            var w = P(phone ? 28 : 34) + (detail != null ? P(5) : 0);
            foreach (var lbl in content.GetChildren().OfType<Label>())
            {
                lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                w += lbl.GetThemeFont("font").GetStringSize(lbl.Text, HorizontalAlignment.Left, -1, lbl.GetThemeFontSize("font_size")).X;
            }
            // Heights never drop below the tap floor, whatever the bar height.
            b.CustomMinimumSize = new Vector2(Mathf.Ceil(w), Math.Max(barH, CareerTheme.TapFloor));
            // A per-iteration copy for the press handler.
            var show = t;
            b.Pressed += () => ShowTab(show);
            tabsBox.AddChild(b);
            TabButtons[t] = b;
            Spots[t switch {
                PaddockTab.Course => "tab-course", PaddockTab.Moves => "tab-moves",
                PaddockTab.Field => "tab-field", _ => "tab-racer",
            }] = b;
        }
        // The tab row's width is the sum of its buttons plus the P(6) gaps between them. The row
        // is then placed so it ends at the area's right edge.
        float tw = TabButtons.Values.Sum(t => t.CustomMinimumSize.X) + P(6) * (TabButtons.Count - 1);
        // On a desk the 52-pixel row is centred in the 84-pixel header, so it sits (84 − 52) / 2 =
        // 16 pixels down.
        tabsBox.Position = new Vector2(area.End.X - tw, area.Position.Y + (phone ? 0 : (height - barH) / 2));
        tabsBox.Size = new Vector2(tw, barH);
        var race = _p.Race.Race;
        var info = VBox(phone ? 0 : 2);
        info.Position = new Vector2(x, area.Position.Y - P(1));
        _ui.AddChild(info);
        var chipSize = F(phone ? 11 : 12);
        // A goal race shows a gold chip with what the goal needs; any other race shows its tier
        // name on ink.
        var gradeChip = race.Goal
            ? CareerTheme.Chip(GameText.Format("paddock.screen.goal-chip", new KeywordArgs().Set("need", race.NeedText.ToUpperInvariant())), new Color("f2b600"), chipSize, TalkLook.Ink, padX: (int)P(6))
            : CareerTheme.Chip(CareerShown.Shown(_p.Race.Tier).ToUpperInvariant(), TalkLook.Ink, chipSize, Colors.White, padX: (int)P(6));
        gradeChip.MouseFilter = MouseFilterEnum.Pass;
        gradeChip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        info.AddChild(gradeChip);
        InfoTips.Attach(gradeChip, race.Goal
            ? () => new Tip(GameText.Get("paddock.screen.goal-title"), GameText.Format("paddock.screen.goal-tip", new KeywordArgs().Set("need", race.NeedText)), new Color("f2b600"))
            : () => new Tip(GameText.Format("paddock.screen.tier-title", new KeywordArgs().Set("tier", CareerShown.Shown(_p.Race.Tier))), GameText.Format("paddock.screen.tier-tip", new KeywordArgs().Set("tier", CareerShown.Shown(_p.Race.Tier)).Set("strength", _p.Race.Tier.Strength.ToString(Inv)))));
        // The title gets whatever width is left between its left edge and the tabs, less P(14),
        // but never less than P(80). It is also clipped with an ellipsis.
        var titleWidth = Math.Max(P(80), tabsBox.Position.X - x - P(14));
        var titleSize = F(phone ? 22 : 36);
        var title = CareerTheme.Text(CareerShown.Shown(race).ToUpperInvariant(), CareerTheme.Display, titleSize);
        CareerTheme.Fit(title, titleWidth, titleSize, F(phone ? 15 : 24));
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        title.CustomMinimumSize = new Vector2(titleWidth, 0);
        info.AddChild(title);
    }

    /// <summary>The footer: RACE, BACK on a desk, and the weather, for every tab, so
    /// the decision never falls off a scrolled page.</summary>
    private void Footer(Rect2 area, float height)
    {
        var phone = CareerTheme.Phone;
        var raceW = phone ? P(190) : 260f;
        var race = new Button
        {
            Text = GameText.Get("paddock.screen.race"),
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(raceW, Math.Max(height, CareerTheme.TapFloor)),
        };
        race.AddThemeFontOverride("font", CareerTheme.Display);
        // Phone sizes go through F; the desk uses a fixed 30.
        race.AddThemeFontSizeOverride("font_size", CareerTheme.Size(phone ? F(26) : 30));
        var radius = (int)P(10);
        var normalBox = CareerTheme.Box(CareerTheme.AccentFill, null, 14, 0, true, radius);
        Shadow(normalBox);
        race.AddThemeStyleboxOverride("normal", normalBox);
        race.AddThemeStyleboxOverride("hover", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.07f), TalkLook.Ink, 14, 0, true, radius));
        race.AddThemeStyleboxOverride("pressed", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.15f), null, 14, 0, true, radius));
        race.AddThemeStyleboxOverride("hover_pressed", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.15f), null, 14, 0, true, radius));
        // Every text state uses the on-accent colour, so hover and press never change the label's
        // ink.
        foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
            race.AddThemeColorOverride(c, CareerTheme.OnAccent);
        // Sits flush with the area's bottom right corner.
        race.Position = new Vector2(area.End.X - raceW, area.End.Y - race.CustomMinimumSize.Y);
        race.Pressed += Race;
        _ui.AddChild(race);
        RaceButton = race;
        var x = area.Position.X;
        // Desk only: the back button takes 150 pixels, and the pill starts 16 pixels after it.
        if (!phone)
        {
            var back = Plain(GameText.Get("paddock.screen.back"), 52f, 18, 150f);
            back.Position = new Vector2(x, area.End.Y - 52);
            back.Pressed += Leave;
            _ui.AddChild(back);
            Spots["back"] = back;
            InfoTips.Attach(back, GameText.Get("paddock.screen.back-title"), GameText.Get("paddock.screen.back-tip"));
            x += 166;
        }
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var forecastBox = new StyleBoxFlat { BgColor = new Color(TalkLook.Paper, 0.94f), AntiAliasing = true };
        forecastBox.ContentMarginLeft = P(10);
        forecastBox.ContentMarginRight = P(14);
        forecastBox.ContentMarginTop = P(4);
        forecastBox.ContentMarginBottom = P(4);
        var style = forecastBox;
        // A radius far beyond the pill's height rounds its ends fully.
        style.SetCornerRadiusAll((int)P(99));
        panel.AddThemeStyleboxOverride("panel", style);
        _ui.AddChild(panel);
        var content = HBox((int)P(10));
        panel.AddChild(content);
        var gate = _p.GateWeather;
        // The runner whose Index matches the weather setter, if any. With a setter, the pill names
        // the species that brought the weather; otherwise it says whether the weather shifts.
        var setter = _p.Runners.FirstOrDefault(r => r.Index == _p.WeatherSetter);
        var setterName = setter == null ? null : GameText.Name(setter.Species);
        var shifts = _p.Setup.EffectiveRules.WeatherShifts;
        var weatherBox = HBox((int)P(6));
        weatherBox.MouseFilter = MouseFilterEnum.Pass;
        content.AddChild(weatherBox);
        weatherBox.AddChild(new WeatherIcon
        {
            Weather = gate,
            CustomMinimumSize = new Vector2(P(24), P(24)),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var wSize = F(13);
        var weather = CareerTheme.Text(PaddockText.WeatherName(gate), CareerTheme.Label, wSize, TalkLook.Ink);
        weather.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        weatherBox.AddChild(weather);
        var why = CareerTheme.Text(setterName != null
            ? GameText.Format("paddock.screen.weather-brought", new KeywordArgs().Set("racer", setterName))
            : GameText.Get(shifts ? "paddock.screen.weather-shifts" : "paddock.screen.weather-all"),
            CareerTheme.LabelSemi, wSize, TalkLook.Muted);
        why.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        weatherBox.AddChild(why);
        InfoTips.Attach(weatherBox, () => PaddockText.Weather(gate, shifts, setterName));
        Spots["weather"] = weatherBox;
        // A mood risk above zero adds a warning note with its percentage in the tip.
        if (_p.Race.MoodRisk > 0)
        {
            var tells = new KeywordArgs().Set("pct", _p.Race.MoodRisk.ToString(Inv));
            var note = HBox((int)P(6));
            note.MouseFilter = MouseFilterEnum.Pass;
            content.AddChild(note);
            note.AddChild(new WarnSign
            {
                Color = CareerTheme.WarnText,
                CustomMinimumSize = new Vector2(P(14), P(14)),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
            var label = CareerTheme.Text(GameText.Get("paddock.calm.mood-risk"), CareerTheme.LabelSemi, wSize, CareerTheme.WarnText);
            label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            note.AddChild(label);
            InfoTips.Attach(note, GameText.Get("paddock.screen.mood-risk-title"), GameText.Format("paddock.screen.mood-risk-tip", tells), CareerTheme.Warn);
            Spots["mood-risk"] = note;
        }
        // The room is the gap from the pill's start to the race button, less P(16).
        float room = race.Position.X - x - P(16);
        // When the pill's natural width does not fit, the reason text becomes shrinkable and
        // ellipsised, so the pill can be capped at the room without pushing into the race button.
        if (panel.GetCombinedMinimumSize().X > room)
        {
            why.ClipText = true;
            why.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            why.CustomMinimumSize = new Vector2(1, 0);
            why.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            weatherBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }
        // The pill is capped at the room and is at least P(36) tall. It is centred on the footer's
        // midline: y = area bottom − height / 2 − pill height / 2.
        var fw = Math.Min(room, panel.GetCombinedMinimumSize().X);
        var fh = Math.Max(P(36), panel.GetCombinedMinimumSize().Y);
        panel.Position = new Vector2(x, area.End.Y - height / 2 - fh / 2);
        panel.Size = new Vector2(fw, fh);
    }

    // --- the tabs' pages ---

    /// <summary>Your racer: who it is, how it handles, and every style you could run.</summary>
    private void RacerTab(VBoxContainer page)
    {
        var phone = CareerTheme.Phone;
        var me = _p.Racer;
        var head = HBox((int)P(phone ? 12 : 16));
        page.AddChild(head);
        VBoxContainer left;
        // On a phone the left block sits in a card 244 points wide. On a desk it is a bare
        // 420-pixel column on the backdrop.
        if (phone)
        {
            var colWidth = P(244);
            var card = Card(14, 10);
            card.CustomMinimumSize = new Vector2(colWidth, 0);
            head.AddChild(card);
            left = VBox((int)P(3));
            card.AddChild(left);
        }
        else
        {
            left = VBox(6);
            left.CustomMinimumSize = new Vector2(420, 0);
            head.AddChild(left);
        }
        var nameSize = F(phone ? 24 : 34);
        var name = CareerTheme.Text(CareerSetupText.Name(Run.Species, null).ToUpperInvariant(), CareerTheme.Display, nameSize);
        CareerTheme.Fit(name, phone ? P(212) : 420, nameSize, F(phone ? 17 : 24));
        left.AddChild(name);
        var meta = HBox((int)P(6));
        left.AddChild(meta);
        var chipSize = F(phone ? 11 : 12);
        var level = CareerTheme.Chip(GameText.Format("paddock.screen.level", new KeywordArgs().Set("level", Run.Progress.Level.ToString(Inv))), TalkLook.Ink, chipSize, Colors.White, padX: (int)P(6));
        level.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        meta.AddChild(level);
        var mood = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        mood.AddThemeStyleboxOverride("panel", CareerTheme.Box(TalkLook.Paper, TalkLook.KeyRim,
            (int)P(6), 1, radius: (int)P(6)));
        var moodBox = HBox((int)P(5));
        mood.AddChild(moodBox);
        moodBox.AddChild(new Dot { Color = CareerTheme.MoodColor(_p.Race.Mood), CustomMinimumSize = new Vector2(P(9), P(9)), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        moodBox.AddChild(CareerTheme.Text(GameText.Format("paddock.screen.mood", new KeywordArgs().Set("mood", Hud.MoodName(_p.Race.Mood).ToUpperInvariant())), CareerTheme.Label, chipSize, TalkLook.Ink));
        meta.AddChild(mood);
        InfoTips.Attach(mood, () => PaddockText.Mood(_p.Race.Mood, Tune.MoodStep));
        Spots["mood"] = mood;
        // A shiny start adds a star chip after the mood.
        if (Run.Start.Shiny) meta.AddChild(CareerTheme.Chip("★", CareerTheme.Gem, chipSize, TalkLook.Ink, padX: (int)P(4)));
        // The sheet button is built once here, then placed by device: after the meta chips on a
        // desk, and beside the stand on a phone.
        var sheet = Plain(GameText.Get("paddock.screen.sheet"), phone ? Math.Max(P(44), CareerTheme.TapFloor) : 36f, F(phone ? 13 : 12), phone ? Math.Max(P(64), CareerTheme.TapFloor) : 0f);
        sheet.Pressed += OpenSheet;
        Spots["sheet"] = sheet;
        if (!phone)
        {
            meta.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0), MouseFilter = MouseFilterEnum.Ignore });
            sheet.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            meta.AddChild(sheet);
        }
        // The signature chip is left out when there is no signature. On a phone it is given a
        // little extra space.
        if (SignatureChip(F(phone ? 12 : 14)) is { } sigChip)
            left.AddChild(CareerRankLook.Aired(sigChip, phone ? (int)P(3) : 0));
        // The favourite's place, in its mark's colour while in the top three.
        var foot = HBox((int)P(8));
        foot.MouseFilter = MouseFilterEnum.Pass;
        left.AddChild(foot);
        var favInk = CareerTheme.Readable(PaddockText.MarkColor(me.Mark));
        // Only places 1 to 3 take the mark's colour. On a desk the block sits straight on the
        // backdrop, so the colour is adjusted against both backdrop ends. On a phone it sits on
        // the card and is used as it is.
        var favOnPaper = me.Favourite > 3 ? CareerTheme.Ink
            : phone ? favInk
            : CareerTheme.LegibleOn(favInk, 4.5f, CareerTheme.Skin.Light, new[] { CareerTheme.BackdropTop, CareerTheme.BackdropBottom });
        foot.AddChild(new MarkIcon
        {
            Mark = me.Mark,
            Ink = me.Favourite <= 3 ? favOnPaper : CareerTheme.Muted,
            CustomMinimumSize = new Vector2(P(phone ? 20 : 24), P(phone ? 20 : 24)),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var favSize = F(phone ? 18 : 24);
        // Languages written without spaces between words use the plainer label face instead of the
        // display face.
        var favLabel = CareerTheme.Text(GameText.Format("paddock.favourite.title", new KeywordArgs().Set("place", PaddockText.Ordinal(me.Favourite))).ToUpperInvariant(),
            Spaced ? CareerTheme.Display : CareerTheme.Label, favSize, favOnPaper);
        favLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        foot.AddChild(favLabel);
        // The body changes wording when the race counts skills, and passes that count along with
        // the runner count.
        InfoTips.Attach(foot, () => new Tip(GameText.Format("paddock.screen.fav-title", new KeywordArgs().Set("place", PaddockText.Ordinal(me.Favourite)).Set("rating", PaddockText.Kilo(me.Rating))),
            _p.Race.Skills == 0 ? GameText.Format("paddock.screen.fav-body", new KeywordArgs().Set("runners", _p.Runners.Count.ToString(Inv))) : GameText.Format("paddock.screen.fav-body-skills", _p.Race.Skills, new KeywordArgs().Set("runners", _p.Runners.Count.ToString(Inv))),
            PaddockText.MarkColor(me.Mark)));
        Spots["favourite"] = foot;

        if (phone)
        {
            // The stand and the sheet button share a line on a phone.
            var row = HBox(0);
            row.SizeFlagsVertical = SizeFlags.ExpandFill;
            left.AddChild(row);
            // The phone stand is small, at zoom 4 and without onlookers. The desk stand is 420×260
            // at zoom 5 with onlookers.
            row.AddChild(StandArea(new Vector2(P(140), P(92)), 4, 150f, onlookers: false));
            sheet.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            row.AddChild(sheet);
        }
        else
        {
            left.AddChild(StandArea(new Vector2(420, 260), 5, 300f, onlookers: true));
        }
        VBoxContainer right;
        // On a phone the right block is a plain column. On a desk it sits in its own card that
        // does not stretch down.
        if (phone)
        {
            right = VBox((int)P(8));
            right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            head.AddChild(right);
        }
        else
        {
            var card = Card(16, 12);
            card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            card.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            head.AddChild(card);
            right = VBox(12);
            card.AddChild(right);
        }
        var heading = HBox((int)P(8));
        right.AddChild(heading);
        var stylesTitle = CareerTheme.Text(GameText.Get("styles.title").ToUpperInvariant(),
            CareerTheme.Label, F(12),
            CareerTheme.AccentText);
        stylesTitle.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        heading.AddChild(stylesTitle);
        if (PhoneScreen.KeysShown)
        {
            var hint = CareerTheme.Text(GameText.Get("styles.keys"),
                CareerTheme.LabelSemi, F(11), CareerTheme.Muted);
            hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            heading.AddChild(hint);
        }
        // Each style entry also carries the grade it had before the coach raised it, when it has a
        // grade at all.
        var card2 = new StylePicker
        {
            Choices = _p.Styles.Select(s => Choice(s) with
            {
                Was = s.Grade is { } g
                    ? CareerCoachLook.RaisedFrom(Run, Apts.Of(s.Style), g) : null,
            }).ToArray(),
            Picked = _p.Style,
            TileHeight = (int)P(phone ? 98 : 124),
            TextFloor = CareerTheme.TextFloor,
            TapFloor = CareerTheme.TapFloor,
            NameSize = F(phone ? 15 : 17),
            GradeSize = F(phone ? 34 : 50),
            FootSize = F(12),
            LineSize = F(12),
        };
        card2.Changed += SetStyle;
        right.AddChild(card2);
        StyleRow = card2;
        // The hover tips are attached here, not by the picker. Each tip reads its style's rating,
        // grade and build match, and adds the fired-up note whenever the paddock has a fired-up
        // cost.
        foreach (var (style, tile) in card2.Tiles)
        {
            // Found by style, so this assumes every tile the picker makes comes from _p.Styles.
            var s = _p.Styles.First(x => x.Style == style);
            StyleCards[style] = tile;
            InfoTips.Attach(tile, () =>
            {
                var word = CampExplain.Style(Run, s.Style);
                var body = GameText.Format("paddock.screen.style-in", (long)s.Skills, new KeywordArgs().Set("place", PaddockText.Ordinal(s.Favourite)).Set("rating", PaddockText.Kilo(s.Rating)))
                            + " "
                            + (s.Grade is { } g ? CareerGridLook.Paddock(Run.Pack, g) + CareerCoachLook.From(Run, Apts.Of(s.Style)) + " " : "")
                            + (s.Build ? GameText.Get("paddock.screen.style-build") : GameText.Format("paddock.screen.style-other", new KeywordArgs().Set("style", PaddockText.StyleName(_p.BuildStyle))))
                            + (_p.FiredUp != null ? " " + GameText.Get("paddock.calm.fired-tip") : "");
                return Tip.From(word, body);
            });
        }
        // The spot exists only when the picker shows a warning line.
        if (card2.Warning != null) Spots["style-line"] = card2.Warning;
        var learn = HBox((int)P(10));
        right.AddChild(learn);
        HerbPart(learn);
        // The spacer pushes the details toggle to the row's right end.
        learn.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var disclosure = Disclosure(phone ? Math.Max(P(44), CareerTheme.TapFloor) : 40f);
        disclosure.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        learn.AddChild(disclosure);
        Spots["details"] = disclosure;
        if (_details)
        {
            // On a phone the details become a second card under the racer, scrolled
            // into view once laid out.
            if (phone)
            {
                var card = Card(14, 10);
                page.AddChild(card);
                card.AddChild(Details());
                // Deferred so the card has been laid out before it is scrolled to. A rebuild in
                // between may have freed it, hence the validity check. The walk up the parents
                // finds the nearest scroll container.
                Callable.From(() =>
                {
                    if (!GodotObject.IsInstanceValid(card)) return;
                    for (var up = card.GetParent(); up != null; up = up.GetParent())
                        if (up is ScrollContainer scroll)
                        {
                            scroll.EnsureControlVisible(card);
                            return;
                        }
                }).CallDeferred();
            }
            else
            {
                right.AddChild(new ColorRect
                {
                    Color = CareerTheme.FrameMid,
                    CustomMinimumSize = new Vector2(0, 2),
                    MouseFilter = MouseFilterEnum.Ignore,
                });
                right.AddChild(Details());
            }
        }
    }

    /// <summary>The detail sheet: the five stats against the field, the favourite
    /// line, the ability, the signature, the nature and the race plan.</summary>
    private Control Details()
    {
        var phone = CareerTheme.Phone;
        var me = _p.Racer;
        var lead = HBox((int)P(18));
        var cols = VBox((int)P(2));
        cols.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The stats column is stretched 1.1 against the info column's 1, so it gets slightly more
        // of the width.
        cols.SizeFlagsStretchRatio = 1.1f;
        lead.AddChild(cols);
        // Phone sizes are in points; the desk set is fixed pixels.
        if (phone)
            StatRows(cols, F(11), F(15), F(12), P(44), P(36), P(70), P(7));
        else
            StatRows(cols, 13, 17, 13, 50, 42, 74, 8);
        var info = VBox((int)P(6));
        info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        lead.AddChild(info);
        info.AddChild(CareerTheme.Text(GameText.Format("paddock.screen.fav-line", (long)_p.Race.Skills, new KeywordArgs().Set("rating", PaddockText.Kilo(me.Rating))), CareerTheme.LabelSemi, F(12), CareerTheme.Muted));
        if (phone)
        {
            info.AddChild(AbilityRow(F(12), F(15), F(13)));
            if (SignatureRow(F(12), F(15), F(13)) is { } sig) info.AddChild(sig);
        }
        else
        {
            info.AddChild(AbilityRow(13, 16, 13));
            if (SignatureRow(13, 16, 13) is { } sig) info.AddChild(sig);
        }

        var flow = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        flow.AddThemeConstantOverride("h_separation", (int)P(8));
        flow.AddThemeConstantOverride("v_separation", (int)P(6));
        // The nature tag and the plan chip share one flowing row. Either may be missing.
        if (NatureTag(me, F(12)) is { } tag)
        {
            flow.AddChild(tag);
            Spots["nature"] = tag;
        }
        // The race plan, when it isn't the balanced one.
        var plan = me.Entry.Plan;
        // The balanced plan, RacePlan.None, gets no chip.
        if (plan != RacePlan.None)
        {
            var chip = CareerKitLook.PaddockChip(PaddockText.PlanChip + " · " + RaceKit.PlanName(plan),
                CareerKitLook.PlanWords(Run, plan), CareerKitLook.PlanFoot, F(11));
            flow.AddChild(chip);
            Spots["plan"] = chip;
        }

        if (flow.GetChildCount() > 0)
        {
            info.AddChild(flow);
            return lead;
        }
        // An empty flow was never added to the tree, so it is freed at once instead of queued.
        flow.Free();

        return lead;
    }

    /// <summary>The herb toggle, or - when fired up hands the racer an ability
    /// instead - a line naming that ability.</summary>
    private void HerbPart(HBoxContainer into)
    {
        var phone = CareerTheme.Phone;
        // Without a fired-up cost, nothing is added at all, not even the herb button.
        if (_p.FiredUp is not { } cost) return;
        // When fired up gives an ability, the row shows that ability in good ink instead of the
        // herb button. This holds even when items are off.
        if (FiredUp.AbilityName(Run.Pack, cost) is { } ability)
        {
            var gets = CareerTheme.Text(GameText.Format("paddock.fired-up.foot-ability", new KeywordArgs().Set("ability", ability)), CareerTheme.LabelSemi, F(12),
                CareerTheme.GoodText);
            gets.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            gets.MouseFilter = MouseFilterEnum.Pass;
            InfoTips.Attach(gets, () => PaddockText.CalmAbility(ability));
            into.AddChild(gets);
            Spots["herb"] = gets;
            return;
        }
        if (!ItemsOn) return;
        var herb = _p.Herb;
        // The button is still shown when the course has no herb, but disabled, with the
        // out-of-stock wording and a muted rim.
        var held = herb != null && _p.Item == herb;
        var herbName = herb != null ? GameText.Name("item", herb, RaceKit.ItemName(Run.Pack, herb)) : PaddockText.HerbWord;
        var button = new Button
        {
            FocusMode = FocusModeEnum.None,
            Disabled = herb == null,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(phone ? P(210) : 260, Math.Max(phone ? P(46) : 54, CareerTheme.TapFloor)),
        };
        if (held)
            Rimmed(button, TalkLook.Gold, TalkLook.GoldLip, (int)P(10), lipColor: TalkLook.GoldLip);
        else
            Rimmed(button, TalkLook.Paper, herb == null ? TalkLook.KeyRim : TalkLook.Slate, (int)P(10));
        var body = VBox(-(int)P(2));
        body.Alignment = BoxContainer.AlignmentMode.Center;
        body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        body.OffsetLeft = P(12);
        body.OffsetRight = -P(10);
        button.AddChild(body);
        var nameSize = F(13);
        var herbLabel = CareerTheme.Text(herb == null ? GameText.Format("paddock.calm.herb-out", new KeywordArgs().Set("item", herbName)) : GameText.Format(held ? "paddock.calm.herb-held" : "paddock.calm.herb-hold", new KeywordArgs().Set("item", herbName)),
            CareerTheme.Label, nameSize, herb == null ? TalkLook.Muted : TalkLook.Ink);
        herbLabel.ClipText = true;
        herbLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        body.AddChild(herbLabel);
        var herbSub = CareerTheme.Text(herb == null ? GameText.Get("paddock.herb.none") : GameText.Get(held ? "paddock.calm.herb-held-does" : "paddock.calm.herb-does"),
            CareerTheme.LabelSemi, F(11), held ? TalkLook.Ink : TalkLook.Muted);
        herbSub.ClipText = true;
        herbSub.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        body.AddChild(herbSub);
        if (herb != null)
            button.Pressed += () => SetHerb(!held);
        // The tip gets the number of that herb the run holds, or 0 when there is no herb.
        InfoTips.Attach(button, () => PaddockText.Herb(Run.Pack, herb, herb != null ? Run.HeldCount(herb) : 0, held));
        into.AddChild(button);
        Spots["herb"] = button;
    }

    /// <summary>The details label with its chevron, ink on paper so it stays readable
    /// in dark mode too.</summary>
    private Button Disclosure(float height)
    {
        var b = new Button { FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        Rimmed(b, TalkLook.Paper, TalkLook.Slate, (int)P(10));
        var content = HBox((int)P(6));
        content.Alignment = BoxContainer.AlignmentMode.Center;
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        b.AddChild(content);
        var label = CareerTheme.Text(GameText.Get("paddock.calm.details"), CareerTheme.Label, F(12), TalkLook.Ink);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        content.AddChild(label);
        content.AddChild(new Chevron { Open = _details, Color = TalkLook.Ink, CustomMinimumSize = new Vector2(P(10), P(6)), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var w = label.GetThemeFont("font").GetStringSize(label.Text, HorizontalAlignment.Left, -1, label.GetThemeFontSize("font_size")).X + P(10) + P(6) + P(30);
        b.CustomMinimumSize = new Vector2(Math.Max(w, CareerTheme.TapFloor), Math.Max(height, CareerTheme.TapFloor));
        b.Pressed += () => ShowDetails(!_details);
        return b;
    }

    // --- the other tabs ---

    /// <summary>Every runner in the race, two to a line, each row opening its scout card.</summary>
    private void FieldTab(VBoxContainer page)
    {
        var rows = new GridContainer
        {
            Columns = 2,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        rows.AddThemeConstantOverride("h_separation", (int)P(D(12, 8)));
        rows.AddThemeConstantOverride("v_separation", (int)P(D(8, 6)));
        page.AddChild(rows);
        foreach (var r in _p.Runners)
        {
            var card = FieldRow(r);
            card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            rows.AddChild(card);
            FieldRows[r.Index] = card;
        }
        Spots["marks"] = rows;
    }

    /// <summary>Whether the language sets spaces between words; the CJK languages
    /// get the plainer face.</summary>
    private static bool Spaced => GameText.Language.Code is not ("ja" or "ko" or "zh-Hans" or "zh-Hant");

    /// <summary>The rival's name for a named seat that isn't a regular; null for the
    /// racer's own seat and any seat without one.</summary>
    private string? RivalName(PaddockRunner r)
        => r.Index is > 0 and var i && i - 1 < _p.Race.Rivals.Count
            && _p.Race.Rivals[i - 1] is { Named: { } name, Regular: null } ? name : null;

    /// <summary>One runner as a button: gate, portrait, name and tag, the favourite
    /// place with its mark, and the running style.</summary>
    private Control FieldRow(PaddockRunner r)
    {
        var phone = CareerTheme.Phone;
        var row = new Button
        {
            CustomMinimumSize = new Vector2(0, Math.Max(P(46), CareerTheme.TapFloor)),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        var pad = (int)P(10);
        // The player's own row uses the hover fill and an ink rim so it stands out in the list.
        var fill = r.Racer ? TalkLook.Hover : TalkLook.Paper;
        var normal = CareerTheme.Box(fill, r.Racer ? TalkLook.Ink : null, 4, 0, false, pad);
        Shadow(normal);
        row.AddThemeStyleboxOverride("normal", normal);
        row.AddThemeStyleboxOverride("hover", CareerTheme.Box(fill, TalkLook.Slate, 4, 0, false, pad));
        row.AddThemeStyleboxOverride("pressed", CareerTheme.Box(TalkLook.Lip, TalkLook.Ink, 4, 0, false, pad));
        // Uses the runner's Index, the same key as FieldRows.
        row.Pressed += () => OpenScout(r.Index);
        var line = HBox((int)P(8));
        line.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        line.OffsetLeft = P(8);
        line.OffsetRight = -P(10);
        line.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(line);
        line.AddChild(GateColors.Chip(r.Gate, _p.Runners.Count, (int)P(phone ? 20 : 22)));
        line.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(r.Species, r.Entry.Shiny, null),
            CustomMinimumSize = new Vector2(P(32), P(32)),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });
        var text = VBox(-(int)P(3));
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.AddChild(text);
        var top = HBox((int)P(6));
        text.AddChild(top);
        var name = CareerTheme.Text(CareerSetupText.Name(r.Species, CareerTheme.Label) + (r.Entry.Shiny ? " ★" : ""), CareerTheme.Label, F(15), TalkLook.Ink);
        top.AddChild(name);
        var tagSize = F(11);
        if (r.Racer)
        {
            var you = CareerTheme.Chip(GameText.Get("paddock.screen.you"), TalkLook.Ink, tagSize, Colors.White, (int)P(5));
            you.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            top.AddChild(you);
        }
        else if (RivalName(r) is { } rival)
        {
            var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            tag.AddThemeStyleboxOverride("panel", CareerTheme.Box(TalkLook.Paper, TalkLook.Ink, (int)P(6), 0, false, (int)P(6)));
            tag.AddChild(CareerTheme.Text(GameText.Format("paddock.calm.rival", new KeywordArgs().Set("name", rival)), CareerTheme.Label, tagSize, TalkLook.Ink));
            top.AddChild(tag);
            // Each named rival's row overwrites this spot, so it ends as the last one in runner
            // order.
            Spots["rival"] = row;
        }
        // A name with no tag takes all the spare width and is ellipsised. On a phone, a name
        // beside a tag is held to the smaller of its natural width (plus 2) and P(90), so the tag
        // stays visible.
        if (top.GetChildCount() == 1 || phone)
        {
            var natural = Mathf.Ceil(name.GetThemeFont("font").GetStringSize(name.Text, HorizontalAlignment.Left, -1, name.GetThemeFontSize("font_size")).X) + 2;
            name.ClipText = true;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            name.CustomMinimumSize = new Vector2(1, 0);
            if (top.GetChildCount() == 1)
                name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            else
                name.CustomMinimumSize = new Vector2(Math.Min(natural, P(90)), 0);
        }
        var foot = HBox((int)P(4));
        text.AddChild(foot);
        // Places 1 to 3 take a darkened mark colour, adjusted to read on both the plain and the
        // racer's row fill.
        var ink = r.Favourite <= 3
            ? CareerTheme.LegibleOn(PaddockText.MarkColor(r.Mark).Darkened(0.25f), 4.5f, true, new[] { TalkLook.Paper, TalkLook.Hover })
            : TalkLook.Muted;
        // The default mark draws no icon; the place text still shows.
        if (r.Mark != default)
            foot.AddChild(new MarkIcon
            {
                Mark = r.Mark,
                Ink = ink,
                CustomMinimumSize = new Vector2(P(14), P(14)),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
        foot.AddChild(CareerTheme.Text(GameText.Format("paddock.favourite.title", new KeywordArgs().Set("place", PaddockText.Ordinal(r.Favourite))), CareerTheme.LabelSemi, F(12), ink));
        var styleChip = CareerTheme.Chip(PaddockText.StyleShort(r.Entry.Style), CareerTheme.FillFor(StyleColor(r.Entry.Style), null, 4.5f), F(11), Colors.White, (int)P(5));
        styleChip.CustomMinimumSize = new Vector2(P(54), 0);
        styleChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        line.AddChild(styleChip);
        return row;
    }

    /// <summary>The course: its name, what it is about, the chips, the strip and your
    /// aptitude on the left; the map and the prizes on the right.</summary>
    private void CourseTab(VBoxContainer page)
    {
        var card = Card(16, 12);
        page.AddChild(card);
        var cols = HBox((int)P(18));
        card.AddChild(cols);
        var left = VBox((int)P(8));
        left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        left.SizeFlagsStretchRatio = 1.25f;
        cols.AddChild(left);
        var name = CareerTheme.Text(GameText.Name(_p.Course), CareerTheme.Display, F(22));
        CareerTheme.Fit(name, P(380), F(22), F(16));
        left.AddChild(name);
        // -1 lifts the blurb's line cap on this tab.
        if (CourseAbout(F(13), -1) is { } about) left.AddChild(about);
        var chips = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        chips.AddThemeConstantOverride("h_separation", (int)P(6));
        chips.AddThemeConstantOverride("v_separation", (int)P(6));
        left.AddChild(chips);
        CourseChips(chips, F(13), F(12), F(13), (int)Math.Max(P(30), 0f));
        left.AddChild(CourseStrip(P(26)));
        left.AddChild(Section(GameText.Get("paddock.screen.your-aptitude")));
        left.AddChild(AptitudeRow(P(130), F(13), F(24)));
        var right = VBox((int)P(8));
        right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        cols.AddChild(right);
        var map = MapWell(0, 2.6f);
        map.CustomMinimumSize = new Vector2(0, P(118));
        right.AddChild(map);
        right.AddChild(Section(GameText.Get("paddock.screen.prizes")));
        Prizes(right, F(13), P(64));
    }

    /// <summary>The loadout picker, remembering the slot last picked.</summary>
    private void MovesTab(VBoxContainer page)
    {
        var card = Card(14, 10);
        page.AddChild(card);
        var next = Run.NextMove;
        var picker = new LoadoutPicker
        {
            Pack = Run.Pack,
            Learned = _p.Learned,
            Equipped = _p.Moves ?? Run.EquippedMoves,
            Types = Run.Species.Types,
            Selected = _slot,
            Next = next != null ? (next.Key, next.Level) : null,
            TextFloor = CareerTheme.TextFloor,
            TapFloor = CareerTheme.TapFloor,
            OwnScroll = false,
            Wide = true,
        };
        // Slot picks are only remembered. Loadout changes go through SetMoves, which may refuse
        // them.
        picker.Picked += i => _slot = i;
        picker.Changed += SetMoves;
        card.AddChild(picker);
        Picker = picker;
        Spots["moves"] = picker;
    }

    /// <summary>
    /// A window-styled panel with padding in points. It ignores the mouse so the widgets inside
    /// take it.
    /// </summary>
    private PanelContainer Card(float padX, float padY)
    {
        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        card.AddThemeStyleboxOverride("panel", CareerTheme.Window((int)P(padX), (int)P(padY), true));
        return card;
    }

    /// <summary>The racer on its stage, with a couple of onlookers beside it on a desk.</summary>
    private Control StandArea(Vector2 min, int zoom, float most, bool onlookers)
    {
        var area = new Control
        {
            CustomMinimumSize = min,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // The onlooker scale is zoom − 2, never below 2, so zoom 5 gives 3.
        var people = onlookers ? Onlookers(Math.Max(2, zoom - 2)) : new List<Node2D>();
        foreach (var person in people) area.AddChild(person);
        var stage = new MonStage
        {
            Species = Run.Species,
            Shiny = Run.Start.Shiny,
            Zoom = zoom,
            Glow = CareerTheme.TypeColor(Run.Species.Types[0]),
        };
        area.AddChild(stage);
        area.Resized += () =>
        {
            // A 420-pixel desk area with most = 300 gives P(300) = 375, so the stage is 375 wide,
            // starts at 22.5, and the onlookers stand 127.5 either side of the centre.
            var width = Math.Min(area.Size.X, P(most));
            stage.Position = new Vector2((area.Size.X - width) / 2, 0);
            stage.Size = new Vector2(width, area.Size.Y);
            var feet = new Vector2(area.Size.X / 2, area.Size.Y - 22f - OnlookerBack * zoom / 3f);
            for (var i = 0; i < people.Count; i++)
                people[i].Position = feet + new Vector2((i == 0 ? -1 : 1) * width * 0.34f, 0);
        };
        return area;
    }

    /// <summary>
    /// A paper-coloured rimmed button. A width of 0 leaves the width to the text, and the height
    /// never drops below the tap floor.
    /// </summary>
    private Button Plain(string text, float height, int size, float width = 0f, Font? font = null)
    {
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.CustomMinimumSize = new Vector2(width, Math.Max(height, CareerTheme.TapFloor));
        b.AddThemeFontOverride("font", font ?? CareerTheme.Label);
        b.AddThemeFontSizeOverride("font_size", CareerTheme.Size(size));
        Rimmed(b, TalkLook.Paper, TalkLook.Slate, (int)P(10));
        return b;
    }

    /// <summary>
    /// Outline with this screen's P(12) side margins.
    /// </summary>
    private void Rimmed(Button b, Color fill, Color rim, int radius, bool lip = true, Color? lipColor = null)
        => Outline(b, fill, rim, radius, P(12), lip, lipColor);

    /// <summary>A rimmed button in every state, with a lip under it unless pressed.</summary>
    internal static void Outline(Button b, Color fill, Color rim, int radius, float margin, bool lip = true, Color? lipColor = null)
    {
        var dark = CareerTheme.Luminance(fill) < 0.2f;
        var paper = fill == TalkLook.Paper;
        foreach (var (state, color) in new[]
        {
            ("normal", fill),
            ("hover", dark ? fill.Lightened(0.08f) : paper ? TalkLook.Hover : fill.Darkened(0.05f)),
            ("pressed", dark ? fill : paper ? TalkLook.Lip : fill.Darkened(0.12f)),
            ("hover_pressed", dark ? fill : paper ? TalkLook.Lip : fill.Darkened(0.12f)),
            ("disabled", fill),
        })
        {
            var box = new StyleBoxFlat { BgColor = color, BorderColor = rim, AntiAliasing = true };
            box.ContentMarginLeft = margin;
            box.ContentMarginRight = margin;
            box.ContentMarginTop = 2;
            box.ContentMarginBottom = 2;
            box.SetBorderWidthAll(2);
            box.SetCornerRadiusAll(radius);
            // The lip is a shadow three pixels down, left off the pressed states so the button
            // looks pushed in.
            if (lip && !state.Contains("pressed"))
            {
                box.ShadowColor = lipColor ?? TalkLook.Lip;
                box.ShadowOffset = new Vector2(0, 3);
                box.ShadowSize = 1;
            }
            b.AddThemeStyleboxOverride(state, box);
        }
        var ink = dark ? Colors.White : TalkLook.Ink;
        foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(c, ink);
        b.AddThemeColorOverride("font_disabled_color", TalkLook.Muted);
    }

    private void Shadow(StyleBoxFlat s)
    {
        // A dark skin gets a much stronger shadow (0.45 alpha against 0.16) so it stays visible.
        s.ShadowColor = new Color(0.07f, 0.11f, 0.2f, CareerTheme.Skin.Light ? 0.16f : 0.45f);
        s.ShadowSize = (int)P(5);
        s.ShadowOffset = new Vector2(0, P(2));
    }

    /// <summary>A photographer, when the book has one, and one more calm figure in
    /// the racer's colour, seeded by the run.</summary>
    private List<Node2D> Onlookers(int scale)
    {
        var figures = new List<Node2D>();
        var book = PeopleKit.Book();
        if (book == null) return figures;
        var tint = PeopleKit.Rgba(RacerNode.TypeColor(Run.Species.Types[0]));
        // Seeded from the run's start seed (reduced below long.MaxValue so the cast stays in
        // range), so every rebuild of the same run draws the same onlookers.
        var rng = new TorsaTec.Art.Rng((long)(Run.Start.Seed % (ulong)long.MaxValue) ^ 39645L);
        var people = new List<Person>();
        var photographer = book.Folks.FirstOrDefault(f => f.Name == "Photographer");
        if (photographer != null)
            people.Add(PeoplePainter.Dress(book, photographer, rng, new[] { "calm" }) with { Posture = "standing" });
        people.Add(PeoplePainter.Pick(book, rng, tint, new[] { "calm" }) with { Posture = "standing" });
        for (var i = 0; i < people.Count; i++)
            figures.Add((Node2D)PeopleFigure.Make(book, people[i], scale, 0.4 * i));
        return figures;
    }
}
