// Picking a coach for one racer slot from the Hall of Fame Best.
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;
using Color = Godot.Color;

namespace TorsaTec.Game;

public partial class CareerCoachPicker : Control
{
    // Format in English, always.
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Species id of the racer being coached. It feeds RacerName, the chemistry and spark readers,
    /// and Pack.GetSpecies for the team preview. When it is empty, RacerKey passes null to the
    /// spark readers.
    /// </summary>
    public string Racer = "";
    /// <summary>
    /// Resolved on every read, so it follows later changes to Racer or Pack.
    /// </summary>
    private string RacerName => CareerCoachLook.Name(Pack, Racer);
    /// <summary>Route racer entry.</summary>
    public int RacerEntry;
    /// <summary>Which slot is being filled.</summary>
    public int Slot;
    /// <summary>What is already in each slot.</summary>
    public HallEntry[] Picked = new HallEntry[2];
    /// <summary>A borrowed coach standing in for the given slot.</summary>
    public (int, CoachCard)? Borrowed;
    /// <summary>
    /// Pack, Content and Collection must be set before the node enters the tree. _Ready reads
    /// Collection to build the ledger, and every row and preview build calls into Pack and Content.
    /// </summary>
    public ContentPack Pack;
    public CareerContent Content;
    public CareerCollection Collection;
    /// <summary>Stable route key; empty means none.</summary>
    string RacerKey => Racer is { Length: > 0 } racer ? racer : null;

    /// <summary>
    /// Chosen carries the picked entry with the lessons set in the preview. The None button raises
    /// it with two nulls to mean an empty slot. Auto carries the list CoachPicks.Auto returns.
    /// Every handler runs after Close has already queued this node for freeing.
    /// </summary>
    public event System.Action<HallEntry, CoachLessons> Chosen;
    public event System.Action<System.Collections.Generic.IReadOnlyList<HallEntry>> Auto;
    /// <summary>Asks for a saved coach to borrow.</summary>
    public event System.Action BorrowAsked;
    /// <summary>Emitted on every exit, pick or not.</summary>
    public event System.Action Closed;
    /// <summary>
    /// Set when the top bar is built in _Ready, and null before that.
    /// </summary>
    public Button BorrowButton { get; private set; }

    /// <summary>
    /// Returns null when h may fill Slot, otherwise the reason text shown on the row and in the
    /// preview. The verdict depends on Picked and Slot as they stand at the time of the call.
    /// </summary>
    string WhyNot(HallEntry h) => CoachPicks.WhyNot(Content, h, RacerEntry,
        Picked, Slot, Pack);

    // —— Build ——

    public override void _Ready()
    {
        // Keeps what UseWindow hands back, so Close or _ExitTree can pass it to
        // CareerTheme.Restore when the picker goes away.
        _floorsBefore = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        // Stop keeps clicks from reaching the screen underneath the picker.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());
        var body = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        body.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        PhoneScreen.SafeMargins(body, this, 10, 8, 10, 8);
        AddChild(body);
        var vb = CareerSetupScreen.VBox(8); body.AddChild(vb);
        vb.AddChild(TopBar());

        // Hall of Fame Best.
        var split = CareerSetupScreen.HBox(8);
        // The split takes all the height left under the top bar: the ledger on the left takes
        // spare width, and the preview column on the right keeps its minimum width.
        split.SizeFlagsVertical = SizeFlags.ExpandFill;
        vb.AddChild(split);
        var list = CareerSetupScreen.Window(12, 10);
        list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        split.AddChild(list);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass };
        list.AddChild(scroll);
        var rows = CareerSetupScreen.VBox(8);
        rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(rows);

        // Rows are added in ranking order, so place n is _rows[n-1]. HighlightPlace and RowAt
        // depend on that alignment.
        var best = HallOfFame.Best(Collection);
        int i = 0;
        foreach (var h in best) rows.AddChild(Row(h, ++i));
        // With an empty Hall of Fame the ledger holds only this note, and the initial Highlight
        // below gets null.
        if (best.Count == 0) rows.AddChild(CareerTheme.Text(GameText.Get("coach.picker.empty"),
            CareerTheme.LabelSemi, 17, CareerTheme.Muted));

        var side = CareerSetupScreen.Window(16, 12);
        // Fixed minimum width for the preview column, smaller on phone. The ledger gets whatever
        // width is left.
        side.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(600, 470), 0);
        split.AddChild(side);
        var svb = CareerSetupScreen.VBox(8); side.AddChild(svb);

        // Scrolls vertically with no visible bar, so a long preview stays reachable while the
        // Choose button below it stays in place.
        var sideScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever, MouseFilter = MouseFilterEnum.Pass,
            SizeFlagsVertical = SizeFlags.ExpandFill };
        svb.AddChild(sideScroll);
        // _preview is cleared and refilled by ShowPreview on every highlight or lesson change.
        _preview = CareerSetupScreen.VBox(CareerTheme.OnPhone(10, 8));
        _preview.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        sideScroll.AddChild(_preview);

        // The button is created before the first Highlight, so ShowPreview can set its Disabled
        // state on the first build.
        _choose = CareerSetupScreen.MakeButton(GameText.Get("coach.picker.choose"), true, 22);
        _choose.CustomMinimumSize = new Vector2(0, CareerTheme.Tap(64));
        _choose.Pressed += Choose;
        svb.AddChild(_choose);

        // Honour the state the picker was opened in; otherwise the first row
        // that may be picked.
        Highlight(Picked[Slot] ?? _rows.FirstOrDefault(r => WhyNot(r.Item1) == null).Item1);
        // Applies to the first preview build. ShowPreview repeats this call at the end of each
        // later rebuild.
        CareerRankLook.TapAll(_preview);
    }

    /// <summary>
    /// Builds the title block and four buttons: Auto, Borrow, None and Back. Each button calls
    /// Close before raising its own event, so the theme floors are restored before any listener
    /// runs.
    /// </summary>
    Control TopBar()
    {
        var bar = CareerSetupScreen.Window(16, 8);
        var row = CareerSetupScreen.HBox(12);
        bar.AddChild(row);

        Button MenuButton(string text, string tip, System.Action pressed, bool main = false)
        {
            var b = CareerSetupScreen.MakeButton(text, main, 18);
            // Buttons keep a tap-sized height and a fixed minimum width, and are centred
            // vertically against the title block.
            b.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(150, 130), CareerTheme.Tap(64));
            b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            b.TooltipText = tip;
            b.Pressed += pressed;
            row.AddChild(b);
            return b;
        }

        var titles = CareerSetupScreen.VBox(0);
        titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        titles.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(titles);
        // Slot is zero-based but shown one-based, so Slot 0 reads as 1.
        titles.AddChild(CareerTheme.Text(GameText.Format("coach.picker.title", CareerTheme.Args(
            ("slot", (Slot + 1).ToString(Inv)), ("racer", RacerName.ToUpperInvariant()))),
            CareerTheme.Display, 30));
        var subtitle = CareerTheme.Text(GameText.Get("coach.picker.sub"), CareerTheme.Label, 15,
            CareerTheme.Readable(CareerCoachLook.Pink));
        subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A 1 px minimum width lets the wrapping subtitle narrow with the row instead of holding
        // the bar at its full text width.
        subtitle.CustomMinimumSize = new Vector2(1, 0);
        titles.AddChild(subtitle);
        MenuButton(GameText.Get("coach.picker.auto"), GameText.Format("coach.picker.auto-tip",
            CareerTheme.Args(("racer", RacerName))), () =>
            {
                // Auto works from a fresh HallOfFame.Best with the racer and route entry only. It
                // does not use the current highlight, the chosen lessons or Picked.
                var auto = CoachPicks.Auto(Content, Pack, HallOfFame.Best(Collection),
                    Racer, RacerEntry);
                // Close comes first, so the picker is already queued for freeing when Auto
                // listeners see the list.
                Close();
                Auto?.Invoke(auto);
            }, main: false);
        BorrowButton = MenuButton(GameText.Get("coach.picker.borrow"), GameText.Format("coach.picker.borrow-tip",
            CareerTheme.Args(("slot", (Slot + 1).ToString(Inv)))), () => { Close(); BorrowAsked?.Invoke(); });
        // Leaves this slot without a coach.
        MenuButton(GameText.Get("coach.picker.none"), GameText.Format("coach.picker.none-tip",
            CareerTheme.Args(("slot", (Slot + 1).ToString(Inv)))), () =>
        {
            Close();
            // A null entry with null lessons tells the listener to clear this slot.
            Chosen?.Invoke(null, null);
        }, main: false);
        MenuButton(GameText.Get("coach.picker.back"), GameText.Get("coach.picker.back-tip"), Close, main: false);
        return bar;
    }

    /// <summary>
    /// Both are replaced by the latest ShowPreview. ChemistryChip is null when the highlighted
    /// coach has no chemistry marks. TotalsRow is null when the totals reader returns nothing.
    /// </summary>
    public Control ChemistryChip { get; private set; }
    public Control TotalsRow { get; private set; }
    /// <summary>Scroll the live-lifts row into view.</summary>
    public void ShowTotals()
    {
        // Walks up from the totals row to the nearest ScrollContainer ancestor and asks it to
        // bring the row into view. Nothing happens before a preview exists or when no scroll
        // container encloses it.
        if (TotalsRow == null) return;
        for (var n = TotalsRow.GetParent(); n != null; n = n.GetParent())
            if (n is ScrollContainer sc) { sc.EnsureControlVisible(TotalsRow); return; }
    }


    // The same verdict every other ledger card shows, worked out once and
    // cached. Keyed on the row: the ledger is immutable while the picker is open.
    readonly System.Collections.Generic.Dictionary<HallEntry,
        System.Collections.Generic.IReadOnlyList<CoachChemistry>> _chemistry
        = new System.Collections.Generic.Dictionary<HallEntry,
            System.Collections.Generic.IReadOnlyList<CoachChemistry>>();

    /// <summary>
    /// The first call for an entry computes the list and stores it. Later calls from the row build
    /// and from each preview rebuild reuse that same list.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<CoachChemistry> Chemistry(HallEntry h)
        => _chemistry.TryGetValue(h, out var v) ? v
            : _chemistry[h] = CareerChemistryLook.OfEntry(Content, Pack,
                Racer, CoachPicks.Card(Content, h, Pack));

    /// <summary>
    /// Builds one ledger card for the 1-based rank place. Rows that fail WhyNot are dimmed and
    /// carry the reason, but they are still added to _rows, so place numbering stays aligned with
    /// HallOfFame.Best.
    /// </summary>
    Control Row(HallEntry h, int place)
    {
        var species = Pack.FindSpecies(h.Species);
        var card = new CareerCard { CustomMinimumSize = new Vector2(0, CareerTheme.Tap(64)) };
        var y = CareerRankLook.Edge(5, 26);
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var (side, v) in new[] { ("left", 10), ("right", 12), ("top", y), ("bottom", y) })
            pad.AddThemeConstantOverride("margin_" + side, v);
        card.AddChild(pad);
        var row = CareerSetupScreen.HBox(10);
        pad.AddChild(row);
        // The place, as a medal.
        var n = CareerTheme.Chip(place.ToString(Inv), CareerHallLook.Medal(place), 16,
            CareerHallLook.MedalInk(place), 8, CareerTheme.Data);
        n.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(n);
        // TYPE frame colour is the species mark.
        row.AddChild(new CareerWildFace
        {
            Portrait = species != null ? CareerArt.Portrait(species, h.Shiny) : null,
            Frame = species != null ? CareerTheme.TypeColor(species.Types[0]) : CareerTheme.Muted,
            Shiny = h.Shiny, Face = CareerTheme.OnPhone(60, 52),
            SizeFlagsVertical = SizeFlags.ShrinkCenter });

        var text = CareerSetupScreen.VBox(2);
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;      // sweeps the rest of the row
        text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(text);
        // The species takes the primary voice and grade/score is the subline.
        var named = CareerSetupScreen.HBox(8);
        text.AddChild(named);
        // A shiny entry has its species name passed through ShinyName before it is upper-cased.
        var shinyText = h.Shiny ? CareerScreenWords.ShinyName(CareerCoachLook.Name(Pack, h.Species)) : CareerCoachLook.Name(Pack, h.Species);
        var title = CareerTheme.Text(shinyText.ToUpperInvariant(), CareerTheme.Display, 22);
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        named.AddChild(title);
        // Shows the grade, then goals cleared over goals; for example, 3 of 5 cleared reads 3/5.
        var meta = CareerTheme.Text($"{h.Grade} · {h.GoalsCleared}/{h.Goals}",
            CareerTheme.Label, 14, CareerTheme.Muted);
        meta.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        named.AddChild(meta);
        var marks = Chemistry(h);
        // Only the first chemistry mark fits on the ledger row. The preview shows the mentors'
        // marks as well.
        if (marks != null && marks.Count > 0)
            // Compact on the ledger; the full preflight owns the long prose.
            named.AddChild(CareerChemistryLook.Chip(Content, RacerName, marks[0], false, 13, true));

        // The row shows the entry's default lessons. Lesson choices made in the preview do not
        // change the ledger.
        var teaches = CoachPicks.Lessons(Content, h, Pack);
        var lessons = CareerSetupScreen.Flow(8, 2);
        text.AddChild(lessons);
        lessons.AddChild(CareerCoachLook.Lessons(teaches, 14));

        // Spark counts appear only on rows that may be picked. They are read at Fair chemistry
        // rather than at the row's own mark.
        if (WhyNot(h) == null)
        {
            var counts = CareerSparkLook.Counts(CoachSparks.Of(Content, Pack,
                CoachPicks.Card(Content, h, Pack), false, ChemistryMark.Fair, null, RacerKey), 13);
            if (counts != null) lessons.AddChild(counts);
        }
        // Names the entry's own coaches after a plus sign, for example "+ NAME, NAME".
        if (h.CoachList.Count > 0)
        {
            var others = CareerTheme.Text("+ " + string.Join(", ",
                h.CoachList.Select(c => CareerCoachLook.Name(Pack, c.Species).ToUpperInvariant())),
                CareerTheme.Label, 14, CareerTheme.Muted);
            others.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            others.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // ClipText, not autowrap: these are leaf labels in width-grown rows.
            others.ClipText = true;
            lessons.AddChild(others);
        }

        // A blocked row gets dimmed children and its reason. A pickable row that already sits in a
        // slot gets a chip naming that slot instead.
        var why = WhyNot(h);
        {
            if (why != null)
            {
                // Marks the card disabled before its children are dimmed below.
                card.SetEnabled(false);
                foreach (var item in row.GetChildren(false).OfType<CanvasItem>())
                    // Readability is carried by state copy below; opacity is flat chrome.
                    item.Modulate = new Color(1, 1, 1, 0.55f);
                // The reason text wraps within a fixed minimum width, so long reasons grow the row
                // taller rather than wider.
                var note = CareerTheme.Text(why, CareerTheme.LabelSemi, 14, CareerTheme.BadText);
                note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                note.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(170, 130), 0);
                row.AddChild(note);
            }
            else if (Picked.Any(p => p != null && p.Seed == h.Seed && p.Racer == h.Racer))
            {
                // The number is the 1-based index of the first slot whose entry has the same Seed
                // and Racer as this row; for example, a match in Picked[1] reads 2. Matching is by
                // those fields, not by reference.
                var taken = CareerTheme.Chip(GameText.Format("coach.picker.coach-n", CareerTheme.Args(("n",
                    (System.Array.FindIndex(Picked, p => p != null && p.Seed == h.Seed && p.Racer == h.Racer) + 1).ToString(Inv)))),
                    CareerTheme.Accent, 14, CareerTheme.OnAccent, 7, null);
                taken.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                row.AddChild(taken);
            }
            // Tapping a card only highlights it. Choosing always goes through the Choose button,
            // which applies WhyNot again.
            card.Chosen += () => Highlight(h);
            // Hover lights the card. On hover-out it stays lit only if it is the highlighted row.
            card.Hovered += hot => card.Hot = hot || _highlight == h;
            card.TooltipText = CareerRankLook.Wrap(CareerCoachLook.Tip(Pack,
                CoachPicks.Card(Content, h, Pack)), 62);
            // Registered in build order, which is what keeps place n at index n-1.
            _rows.Add((h, card));
            return card;
        }
    }

    /// <summary>
    /// Lessons reset to the entry's defaults only when the highlight moves to a different entry.
    /// Highlighting the same coach again keeps lessons picked in the preview. A null entry unlights
    /// every row and makes the preview show the pick prompt.
    /// </summary>
    public void Highlight(HallEntry h)
    {
        if (h != null && _highlight != h)
            _lessons = CoachPicks.Lessons(Content, h, Pack);
        _highlight = h;
        foreach (var (r, c) in _rows) c.Hot = r == h;
        ShowPreview();
    }
    /// <summary>Highlight by rank position in HallOfFame.Best (1..10).</summary>
    public void HighlightPlace(int place)
    {
        // Places outside 1 to the number of rows are ignored.
        if (place >= 1 && place <= _rows.Count) Highlight(_rows[place - 1].row);
    }
    /// <summary>Ledger card for a rank position.</summary>
    public Control RowAt(int place)
    {
        // Returns null for a place outside the built rows.
        return place < 1 || place > _rows.Count ? null : _rows[place - 1].card;
    }
    public Control ChooseButton => _choose;
    /// <summary>
    /// Pairs each ledger entry with its card, in rank order.
    /// </summary>
    readonly System.Collections.Generic.List<(HallEntry row, CareerCard card)> _rows
        = new System.Collections.Generic.List<(HallEntry, CareerCard)>();

    /// <summary>
    /// Throws away and rebuilds the whole preview from _highlight and _lessons. It runs after each
    /// Highlight and again whenever the teach choices change.
    /// </summary>
    void ShowPreview()
    {
        CareerSetupScreen.Clear(_preview);
        var h = _highlight;
        if (h == null || _lessons == null)
        {
            _preview.AddChild(CareerTheme.Text(GameText.Get("coach.picker.pick"),
                CareerTheme.LabelSemi, 17, CareerTheme.Muted));
            // The guard covers a Highlight call made before _Ready has created the button.
            if (_choose != null) _choose.Disabled = true;
            return;
        }

        var species = Pack.FindSpecies(h.Species);
        var body = CareerSetupScreen.HBox(12);
        _preview.AddChild(body);
        body.AddChild(new CareerWildFace
        {
            Portrait = species != null ? CareerArt.Portrait(species, h.Shiny) : null,
            Frame = species != null ? CareerTheme.TypeColor(species.Types[0]) : CareerTheme.Muted,
            Shiny = h.Shiny, Face = CareerTheme.OnPhone(76, 64),
            SizeFlagsVertical = SizeFlags.ShrinkCenter });

        var named = CareerSetupScreen.VBox(0);
        named.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(named);
        named.AddChild(CareerTheme.Text(CareerCoachLook.Name(Pack, h.Species).ToUpperInvariant(),
            CareerTheme.Display, 28));
        var row = CareerSetupScreen.HBox(8);
        named.AddChild(row);
        var meta = CareerTheme.Text(GameText.Format("coach.picker.grade-score",
                CareerTheme.Args(("grade", h.Grade.ToString()), ("score", h.Score.ToString("N0", Inv)))),
            CareerTheme.Label, 14, CareerTheme.Muted);
        meta.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(meta);
        var marks = Chemistry(h);
        // Replaced on every rebuild, so ChemistryChip always refers to the chip of the coach
        // currently shown.
        ChemistryChip = marks.Count > 0 ? CareerChemistryLook.Chip(Content, RacerName, marks[0], false, 14, true)
            : null;
        if (ChemistryChip != null) row.AddChild(ChemistryChip);

        // The card takes the lessons picked here in place of its own, so the spark card and team
        // totals reflect what choosing would deliver.
        var card = CoachPicks.Card(Content, h, Pack) with { Teaches = _lessons };
        // The same reader the run applies, so the ledger cannot promise a
        // spark the run does not deliver.
        var sparks = CoachSparks.Of(Content, Pack, card, false,
            marks.Count > 0 ? marks[0].Mark : ChemistryMark.Fair, null, RacerKey);
        // An entry with no fixed Teaches shows the one-time teach caption and an editable chooser.
        // Otherwise the plain caption appears.
        _preview.AddChild(CareerSetupScreen.Caption(
            h.Teaches == null ? GameText.Get("coach.picker.teaches-once") : GameText.Get("coach.teaches"), 14));
        if (h.Teaches == null)
        {
            var teachChoices = new CareerTeachChoices { Content = Content, Pack = Pack,
                Entry = h, Editable = true, Selected = _lessons };
            // A pick replaces _lessons and rebuilds the preview, which also discards and recreates
            // this chooser.
            teachChoices.Picked += pick => { _lessons = pick; ShowPreview(); };
            _preview.AddChild(teachChoices);
        }
        // The pick screen is where the player is choosing spark odds, so the
        // full readout sits here.
        _preview.AddChild(CareerSparkLook.Card(Content, Pack, sparks, 14, 6, 4,
            h.Teaches != null, 0f));
        // The chances line names the racer and wraps inside the preview column.
        var multiple = CareerTheme.Text(GameText.Format("coach.spark.chances",
                CareerTheme.Args(("racer", RacerName))),
            CareerTheme.LabelSemi, 13, CareerTheme.Muted);
        multiple.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _preview.AddChild(multiple);
        // Each mentor line shows a small portrait, the mentor's name, its lessons, its chemistry
        // mark if there is one, and its own spark.
        if (card.MentorList.Count > 0)
        {
            _preview.AddChild(CareerSetupScreen.Caption(GameText.Get("coach.picker.its-coaches"), 14));
            foreach (var m in card.MentorList)
            {
                var line = CareerSetupScreen.HBox(8);
                _preview.AddChild(line);
                var ms = Pack.FindSpecies(m.Species);
                line.AddChild(new CareerWildFace
                {
                    Portrait = ms != null ? CareerArt.Portrait(ms, m.Shiny) : null,
                    Frame = ms != null ? CareerTheme.TypeColor(ms.Types[0]) : CareerTheme.Muted,
                    Shiny = m.Shiny, Face = CareerTheme.OnPhone(40, 34),
                    SizeFlagsVertical = SizeFlags.ShrinkCenter });
                var who = CareerTheme.Text(CareerCoachLook.Name(Pack, m.Species).ToUpperInvariant(),
                    CareerTheme.Label, 15);
                who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                who.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(130, 100), 0);
                line.AddChild(who);
                // One wrapping flow groups the mentor's own gift.
                var mlist = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    SizeFlagsVertical = SizeFlags.ShrinkCenter };
                mlist.AddThemeConstantOverride("h_separation", 6);
                mlist.AddThemeConstantOverride("v_separation", 4);
                line.AddChild(mlist);
                mlist.AddChild(CareerCoachLook.Lessons(m.Teaches, 13));
                // Marks after the first belong to mentors. A mark with Place n matches the mentor
                // at index n-1; for example, Place 2 pairs with the second mentor.
                var mChem = marks.Skip(1).FirstOrDefault(c => c.Place == 1 + card.MentorList.ToList().IndexOf(m));
                if (mChem != null) mlist.AddChild(CareerChemistryLook.Chip(Content, RacerName, mChem, true, 13, false));
                // The mentor's own spark, as an inline value.
                var msp = CareerSparkLook.Counts(CoachSparks.Of(Content, Pack, m, true, ChemistryMark.Fair, null, RacerKey), 12);
                if (msp != null) mlist.AddChild(msp);
            }
        }

        // Preview the whole team; a borrowed coach stands in for its slot.
        var existing = Picked.Select((p, i) => i == Slot ? null
            : Borrowed is { Item1: var bi } && bi == i ? Borrowed.Value.Item2
            : p == null ? null
            : CoachPicks.Card(Content, p, Pack)).OfType<CoachCard>().ToList();
        // existing holds the other slots' cards. The current slot is skipped, a borrowed coach
        // replaces the entry in its slot, and empty slots drop out. The candidate is placed first
        // for Slot 0 and last otherwise; for example, Slot 1 with Picked[0] set gives [Picked[0]'s
        // card, candidate].
        var team = Slot == 0 ? existing.Prepend(card).ToList() : existing.Append(card).ToList();
        // The racer species and the grade source are the inputs for judging which aptitudes the
        // team raises.
        var racer = Pack.GetSpecies(Racer); var source = Content.GradesFor(Pack);
        // Only aptitudes the whole team would actually raise become chips.
        var marked = CoachGrades.Preview(Content.Coaches, source, racer, team).Where(g => g.Raised).ToList();
        var lift = CoachLift.Of(Content.Coaches, team);
        // n names the other slot, counted from 1: it is 2 when filling Slot 0, otherwise 1.
        _preview.AddChild(CareerSetupScreen.Caption(existing.Count > 0
            ? GameText.Format("coach.picker.for-with", CareerTheme.Args(("racer",
                RacerName.ToUpperInvariant()), ("n", (Slot == 0 ? 2 : 1).ToString(Inv))))
            : GameText.Format("coach.picker.for", CareerTheme.Args(("racer",
                RacerName.ToUpperInvariant()))), 14));
        var glances = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        glances.AddThemeConstantOverride("h_separation", 8);
        glances.AddThemeConstantOverride("v_separation", 6);
        _preview.AddChild(glances);
        foreach (var g in marked)
        {
            var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
            chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset,
                CareerCoachLook.Pink, 8, 2, false, 6));
            var rowc = CareerSetupScreen.HBox(6);
            chip.AddChild(rowc);
            var name = CareerTheme.Text(CareerCoachLook.AptName(g.Aptitude).ToUpperInvariant(),
                CareerTheme.Label, 15);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            rowc.AddChild(name);
            rowc.AddChild(CareerCoachLook.Raised(g.From, g.To, 24));
            // The tooltip text receives the starting cap from StartRules.
            chip.TooltipText = g.Text(Pack, Content.Coaches.StartRules.Cap);
            glances.AddChild(chip);
        }
        // Non-aptitude stat bonuses have no chip grammar of their own, so the
        // plain "SPD +2" pill stays for those alone.
        for (var i = 0; i < 5; i++)
            if (lift.Stats[i] != 0)
            {
                // Stats are walked by index into StatShort and StatColors. Only nonzero lifts get
                // a pill; for example, a lift of 2 shows the stat's short name followed by "+2".
                var chip = CareerTheme.Chip(CareerTheme.StatShort[i] + " +" + lift.Stats[i].ToString(Inv),
                    CareerTheme.StatColors[i], 15, Colors.White, 8, null);
                chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                glances.AddChild(chip);
            }
        // When nothing is raised, one line explains why. With no aptitude lifts at all, it shows
        // the no-move text. If some lift has zero steps on an aptitude where the racer's grade is
        // above the start cap, it shows the few-steps text. Otherwise it names the cap.
        if (marked.Count == 0)
        {
            var start = Content.Coaches.StartRules;
            bool any = lift.Aptitudes.Any(a => a.Steps == 0 && source.Of(racer, a.Aptitude) > start.Cap);
            // Falls back to 1 when StartRules.Steps is null or empty.
            var nm = start.Steps is { Length: > 0 } ss ? ss[0] : 1;
            var starting = CareerTheme.Text(lift.Aptitudes.Count == 0 ? GameText.Get("coach.picker.no-move")
                : any ? GameText.Format("coach.picker.no-move-few", nm)
                : GameText.Format("coach.picker.no-move-cap", CareerTheme.Args(("racer",
                    RacerName), ("cap", start.Cap.ToString()))),
                CareerTheme.LabelSemi, 15, CareerTheme.Muted);
            starting.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _preview.AddChild(starting);
        }
        // Totals cover the whole team, candidate included, keyed to the racer.
        TotalsRow = CareerSparkLook.Totals(CoachSparks.Totals(Content, Pack, team, RacerKey), 14);
        if (TotalsRow != null) _preview.AddChild(TotalsRow);
        // The final verdict drives the Choose button, so a blocked coach can be previewed but not
        // chosen.
        var why = WhyNot(h);
        if (why != null) _preview.AddChild(CareerTheme.Text(why, CareerTheme.LabelSemi, 15, CareerTheme.BadText));
        if (_choose != null) _choose.Disabled = why != null;
        CareerRankLook.TapAll(_preview);
    }
    // The highlit coach. Asking holds it for you — the spark and the talking
    // point you were looking at are the ones you get.
    HallEntry _highlight = null;
    /// <summary>
    /// Lessons for the highlighted entry. Highlight resets them when the entry changes, and the
    /// teach chooser replaces them.
    /// </summary>
    CoachLessons _lessons = null;
    VBoxContainer _preview;
    Button _choose;
    /// <summary>
    /// Does nothing with no highlight or a blocked one. Otherwise it copies the entry and lessons
    /// before Close, then raises Chosen with them.
    /// </summary>
    public void Choose()
    {
        if (_highlight == null || WhyNot(_highlight) != null) return;
        var h = _highlight;
        var lessons = _lessons;
        Close();
        Chosen?.Invoke(h, lessons);
    }
    // Restoring on close is transactional; if scene exit beats Close to the
    // handoff, restore on tree exit too. A repeat is idempotent.
    bool _closing;
    // Captured in _Ready.
    (bool, int, int) _floorsBefore;
    /// <summary>
    /// Restores the theme floors when the node leaves the tree without Close. After Close the flag
    /// prevents a second restore.
    /// </summary>
    public override void _ExitTree() { if (!_closing) CareerTheme.Restore(_floorsBefore); }
    public override void _UnhandledInput(InputEvent e)
    {
        // Only a fresh Escape press closes; key-repeat echoes are ignored. The event is marked
        // handled so nodes behind the picker do not also react.
        if (e is InputEventKey { Pressed: true, Echo: false } k && k.Keycode == Key.Escape)
        { GetViewport().SetInputAsHandled(); Close(); }
    }
    public void Close()
    {
        if (_closing) return;   // ESC and the button can both land on one frame
        // Set before the restore and the Closed event, so a listener that calls Close again
        // returns at once.
        _closing = true;
        CareerTheme.Restore(_floorsBefore);
        Closed?.Invoke();
        // The node is freed at the end of the frame. _ExitTree then sees _closing set and skips
        // its restore.
        QueueFree();
    }
}
