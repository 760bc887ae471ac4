/*
 * Builds and keeps current the designer page for one racer: a header, grade and stat rows, a trial
 * card, and cards for the racer's abilities, moves, signature and evolution, read from the bundled
 * content. Open either rebuilds every card for a new racer key or, for the same key, only pushes
 * new values into the rows it already built. Update is the one place that copies a racer's
 * current, imported and override state into the cached rows and labels. Every edit goes through
 * App.Try to RacerBook.Set or RacerBook.Reset on the workspace, and Refresh then re-reads the
 * racer from the book. The bundled content is loaded by LoadReference and cached against the
 * workspace version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design;
using TorsaTec.Design.Racers;
using TorsaTec.Sim;

namespace TorsaTec.Game.Designer;

/// <summary>
/// One racer as a page: everything judged, a try of it against the one before the edit, and every correction
/// saved the moment it's made. The folded and ungraded fields sit in the grade rows as themselves (a ring marks
/// where an import graded them differently), so the face and the maths both read the same.
/// </summary>
public partial class RacerDetail : ScrollContainer
{
    /// <summary>
    /// The owning tool supplies the app, the racer book, name lookups by key and selection of
    /// another racer.
    /// </summary>
    readonly RacersTool _tool;
    readonly VBoxContainer _body;
    /// <summary>
    /// Rows by field, filled while the page is built and cleared in Open, so Update only ever
    /// writes to rows of the current page.
    /// </summary>
    readonly Dictionary<RacerField, GradeRow> _grades = new();
    readonly Dictionary<RacerField, StatRow> _stats = new();
    /// <summary>
    /// Cards by heading title, plus "Header" for the header panel; CardFor reads this.
    /// </summary>
    readonly Dictionary<string, Control> _cards = new();
    /// <summary>
    /// These controls are created by Build and stay null until the first racer is opened, which is
    /// why Update checks each one before using it.
    /// </summary>
    Label _total;
    Label _editedNote;
    Button _reset;
    PanelContainer _staleBar;
    SpritePreview _sprite;
    RacerTrial _trial;
    ContentPack _pack;
    CareerContent _career;
    /// <summary>
    /// Set when the last content read threw; Build then shows one error card in place of the
    /// content-based cards.
    /// </summary>
    string _refError;
    /// <summary>
    /// Starts at -1, and because _pack and _refError both start null, the first LoadReference call
    /// always reads.
    /// </summary>
    int _refVersion = -1;

    public Racer Racer { get; private set; }
    public RacerTrial Trial => _trial;
    DesignerApp App => _tool.App;

    public RacerDetail(RacersTool tool)
    {
        _tool = tool;
        HorizontalScrollMode = ScrollMode.Disabled;
        SizeFlagsVertical = Control.SizeFlags.ExpandFill;

        var margin = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_left", 4);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_top", 2);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        AddChild(margin);

        _body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 12);
        margin.AddChild(_body);

        var hint = DesignerTheme.Text("Pick a racer from the table to see and change it.",
            DesignerTheme.Semi, 17, DesignerTheme.Muted);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        _body.AddChild(DesignerTheme.Gap(0, 120));
        _body.AddChild(hint);
    }

    /// <summary>The bundled content, re-read only when the workspace has changed since the last read.</summary>
    void LoadReference()
    {
        // Skips the read only when the version is unchanged and the last read left either a pack
        // or an error behind.
        if (_refVersion == App.Workspace.Version && (_pack is not null || _refError is not null))
            return;
        try
        {
            _pack = WorkspaceContent.Pack(App.Workspace, true);
            _career = WorkspaceContent.Career(App.Workspace);
            _refError = null;
        }
        catch (Exception e) { _refError = ContentCheck.Plain(e); }
        // Recorded after a failure too, so a workspace that fails to read is not read again until
        // its version changes.
        _refVersion = App.Workspace.Version;
    }

    /// <summary>Read lazily: the page needs it only once a racer is open.</summary>
    public ContentPack Pack
    {
        // Reading this property can trigger a re-read of the content when the workspace has
        // changed.
        get { LoadReference(); return _pack; }
    }

    /// <summary>Open a racer (or go back to the last one to re-read it). Rebuilds the page.</summary>
    public void Open(Racer racer)
    {
        // Reopening is decided by key alone; with nothing open, Racer?.Key is null and the page is
        // always built. The racer passed in must not be null.
        var reopened = Racer?.Key == racer.Key;
        Racer = racer;
        if (reopened)
        {
            // Same key: the built rows are kept and only refilled from the new racer object, so
            // the trial keeps running and the scroll position stays put.
            Update();
            return;
        }
        // Stops the old trial before it is freed with the rest of the page.
        _trial?.Cancel();
        foreach (Node child in _body.GetChildren())
        {
            // Removed right away so the new cards are the only children; QueueFree frees the old
            // nodes at the end of the frame.
            _body.RemoveChild(child);
            child.QueueFree();
        }
        // Cleared so Update, CardFor, GradeRowFor and StatRowFor never reach rows or cards of the
        // freed page.
        _grades.Clear();
        _stats.Clear();
        _cards.Clear();
        // Done before Build, which reads _pack, _career and _refError directly instead of through
        // Pack.
        LoadReference();
        Build(racer);
        Update();
        ScrollVertical = 0;
    }

    /// <summary>Re-read the open racer after a change or a reload.</summary>
    public void Refresh()
    {
        // Returns without change when nothing is open, there is no book, or the book no longer has
        // this key; the page then keeps its last values.
        if (Racer is null || _tool.Book?.Get(Racer.Key) is not { } racer)
            return;
        Racer = racer;
        Update();
    }

    /// <summary>Pull the page to the racer's current value and override records.</summary>
    void Update()
    {
        var racer = Racer;
        // Each row gets the current value, the imported value and whether an override is recorded,
        // which it needs to draw the ring on a differing import.
        foreach (var (f, row) in _grades)
            row.Set(racer.Value(f), racer.ImportedValue(f), racer.IsOverridden(f));
        foreach (var (f, row) in _stats)
            row.Set(racer.Value(f), racer.ImportedValue(f), racer.IsOverridden(f));

        if (_total is not null)
        {
            // For example, stats that sum to 500 now and 470 as imported read "Total 500
            // (imported 470, +30)"; equal sums show only the total.
            int sum = RacerFields.Stats.Sum(racer.Value), imported = RacerFields.Stats.Sum(racer.ImportedValue);
            _total.Text = sum == imported ? $"Total {sum}" : $"Total {sum}  (imported {imported}, {sum - imported:+0;-0})";
        }
        // A racer with no override record counts as zero corrections.
        int count = racer.Override?.Values.Count ?? 0;
        if (_editedNote is not null)
        {
            // One correction reads "1 hand correction", two or more take the plural.
            _editedNote.Text = count > 0 ? $"{count} hand correction{(count == 1 ? "" : "s")} in overrides.json"
                : "As imported from PokeAPI";
            _editedNote.AddThemeColorOverride("font_color", count == 0 ? DesignerTheme.Muted : DesignerTheme.AccentInk);
        }
        if (_reset is not null) _reset.Visible = count > 0;
        // A missing book makes the comparison null, and null == true is false, so the bar stays
        // hidden.
        if (_staleBar is not null) _staleBar.Visible = _tool.Book?.Stale().Any(s => s.Racer.Key == racer.Key) == true;
        // Keeps the trial on the same racer object the rows show.
        _trial?.SetRacer(racer);
    }

    // --- building ---

    /// <summary>One group of the page: a bordered card with a heading and the rows inside it.</summary>
    VBoxContainer Card(string title, string note = null)
    {
        var frame = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        frame.AddThemeStyleboxOverride("panel", DesignerTheme.Card());
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        frame.AddChild(box);
        // A later card with the same title replaces the earlier entry in the map, though both stay
        // on the page.
        _cards[title] = frame;
        box.AddChild(DesignerTheme.Heading(title));
        if (note is not null)
            box.AddChild(Wrap(note, DesignerTheme.Medium, 14, DesignerTheme.Soft));
        // Cards are appended in call order, so the order of calls in Build is the order of the
        // page.
        _body.AddChild(frame);
        return box;
    }

    /// <summary>A wrapping label that fills the width it's given.</summary>
    static Label Wrap(string text, Font font, int size, Color color)
    {
        var label = DesignerTheme.Text(text, font, size, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // Gives the wrapping label an 80 px width floor, so it can shrink inside a flow or box
        // without collapsing to nothing.
        label.CustomMinimumSize = new Vector2(80, 0);
        return label;
    }

    /// <summary>A flow row of chips and pieces, wrapping to the width it's given.</summary>
    static HFlowContainer Flow(int gap = 6)
    {
        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", gap);
        flow.AddThemeConstantOverride("v_separation", gap);
        return flow;
    }

    void Build(Racer r)
    {
        BuildHeader(r);
        BuildGrades(r);
        BuildStats(r);
        // Built before the content check, so the trial card shows even when the race content can't
        // be read.
        _trial = new RacerTrial(App, this);
        Card("Try it", "Race the edit: the same races, courses and rival fields on the content before and after it.")
            .AddChild(_trial);
        // Header, grades, stats and trial don't use the content pack; the remaining cards do, so
        // on a read error they are replaced by one error card.
        if (_refError is not null)
        {
            Card("Race content").AddChild(Wrap("Can't read the race content: " + _refError,
                DesignerTheme.Medium, 14, DesignerTheme.Bad));
            return;
        }
        BuildAbilities(r);
        BuildMoves(r);
        BuildSignature(r);
        BuildEvolution(r);
    }

    void BuildHeader(Racer r)
    {
        var s = r.Species;
        var frame = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        frame.AddThemeStyleboxOverride("panel", DesignerTheme.Card());
        _body.AddChild(frame);
        // Registered by hand because the header is not built through Card.
        _cards["Header"] = frame;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        frame.AddChild(box);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 12);
        box.AddChild(top);

        var identity = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        identity.AddThemeConstantOverride("separation", 4);
        top.AddChild(identity);
        var idline = new HBoxContainer();
        idline.AddThemeConstantOverride("separation", 10);
        // The portrait is added only when one is found for the sprite.
        if (RacersTool.Portrait(s.Sprite) is { } portrait)
            idline.AddChild(new TextureRect { Texture = portrait, CustomMinimumSize = new Vector2(52, 52),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest });
        var names = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        names.AddThemeConstantOverride("separation", 0);
        // Shrinks with the panel so a narrow window never widens the page instead.
        var name = DesignerTheme.Text(s.Name.ToUpperInvariant(), DesignerTheme.Display, 30);
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // A small minimum width together with the ellipsis lets a long name be cut rather than
        // forcing the card wider.
        name.CustomMinimumSize = new Vector2(60, 0);
        names.AddChild(name);
        // The id is padded to three digits, so 7 shows as "#007".
        names.AddChild(DesignerTheme.Text($"#{s.Id:000} · {r.Key}", DesignerTheme.Semi, 14, DesignerTheme.Muted));
        idline.AddChild(names);
        identity.AddChild(idline);

        var facts = Flow(5);
        foreach (string type in s.Types)
            facts.AddChild(DesignerTheme.Chip(type.ToUpperInvariant(), DesignerTheme.TypeColor(type), 12));
        if (s.Legendary)
            facts.AddChild(DesignerTheme.Chip("LEGENDARY", DesignerTheme.Gold, 12));
        identity.AddChild(facts);
        // Weight is in hectograms and height in decimetres; 905 and 6 become "90.5 kg" and "0.6
        // m", and the format drops a trailing ".0", so 60 becomes "6".
        identity.AddChild(Wrap($"{Humanize(s.Shape)} body · {s.WeightHg / 10.0:0.#} kg · {s.HeightDm / 10.0:0.#} m",
            DesignerTheme.Medium, 14, DesignerTheme.Soft));
        identity.AddChild(Wrap($"PokeAPI base: HP {s.Base.Hp} · Atk {s.Base.Attack} · Def {s.Base.Defense} · " +
            $"SpA {s.Base.SpecialAttack} · SpD {s.Base.SpecialDefense} · Spe {s.Base.Speed}",
            DesignerTheme.Medium, 13, DesignerTheme.Muted));

        var edited = new HBoxContainer();
        edited.AddThemeConstantOverride("separation", 8);
        _editedNote = DesignerTheme.Text("", DesignerTheme.Semi, 14);
        _editedNote.VerticalAlignment = VerticalAlignment.Center;
        edited.AddChild(_editedNote);
        _reset = new Button { Text = "Back to imported", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Drop every hand correction of this racer (undoable)" };
        // Captures the key of the racer this page was built for, which stays valid because another
        // key always rebuilds the page.
        _reset.Pressed += () => App.Try(() => RacerBook.Reset(App.Workspace, r.Key));
        edited.AddChild(_reset);

        // The portrait beside the facts, with its animations a row under it.
        var art = new VBoxContainer();
        art.AddThemeConstantOverride("separation", 4);
        top.AddChild(art);
        var frame2 = new PanelContainer { CustomMinimumSize = new Vector2(150, 120) };
        frame2.AddThemeStyleboxOverride("panel", DesignerTheme.Box(DesignerTheme.Well, 8, 0, 0, null, 1));
        _sprite = new SpritePreview { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _sprite.SetSprite(s.Sprite, "Walk");
        frame2.AddChild(_sprite);
        art.AddChild(frame2);
        var anims = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        anims.AddThemeConstantOverride("separation", 3);
        // Only animations the loaded sprite has get a button.
        foreach (string animation in new[] { "Walk", "Idle", "Hop", "Attack" }.Where(_sprite.Has))
        {
            var button = new Button { Text = animation, FocusMode = Control.FocusModeEnum.None };
            button.AddThemeFontSizeOverride("font_size", 12);
            button.AddThemeStyleboxOverride("normal", DesignerTheme.Box(DesignerTheme.Band, 4, 5, 1, null, 1));
            button.AddThemeStyleboxOverride("hover", DesignerTheme.Box(DesignerTheme.Band, 4, 5, 1, DesignerTheme.Accent, 1));
            button.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(DesignerTheme.Accent, 4, 5, 1, null, 1));
            button.Pressed += () => _sprite.Play(animation);
            anims.AddChild(button);
        }
        art.AddChild(anims);
        // The edit note and reset button sit under the identity and artwork row.
        box.AddChild(edited);

        _staleBar = new PanelContainer { Visible = false };
        Color warn = DesignerTheme.Warn;
        // Low alpha turns the warning colour into a faint tinted background.
        warn.A = 0.14f;
        _staleBar.AddThemeStyleboxOverride("panel", DesignerTheme.Box(warn, 6, 10, 6, null, 1));
        var stale = new HBoxContainer();
        stale.AddThemeConstantOverride("separation", 8);
        stale.AddChild(Wrap("species.json is behind overrides.json for this racer (overrides.json was edited by hand).",
            DesignerTheme.Semi, 14, DesignerTheme.Ink));
        var sync = new Button { Text = "Bring in line", FocusMode = Control.FocusModeEnum.None };
        // RacerBook.Sync takes only the workspace, and the toast reports the count it returns.
        sync.Pressed += () => App.Try(() =>
            App.Toast($"Brought {RacerBook.Sync(App.Workspace)} racer(s) in line with overrides.json."));
        stale.AddChild(sync);
        _staleBar.AddChild(stale);
        // Added hidden; Update shows it when the book lists this racer as stale.
        _body.AddChild(_staleBar);
    }

    void BuildGrades(Racer r)
    {
        // Every grade row is kept in _grades, so Update refreshes all of them.
        var box = Card("Grades", "S is best, G worst. A ring marks the PokeAPI import's grade when yours differs.");
        box.AddChild(DesignerTheme.Text("Movement: how it takes run, swim, fly and climb segments", DesignerTheme.Semi, 13, DesignerTheme.Soft));
        foreach (var f in RacerFields.Movement) AddGrade(box, r, f);
        box.AddChild(DesignerTheme.Gap(0, 2));
        box.AddChild(DesignerTheme.Text("Distance: sprint, mile, medium and long courses", DesignerTheme.Semi, 13, DesignerTheme.Soft));
        foreach (var f in RacerFields.Distance) AddGrade(box, r, f);
        box.AddChild(DesignerTheme.Gap(0, 2));
        box.AddChild(DesignerTheme.Text("Route: whether it runs, flies over or phases through", DesignerTheme.Semi, 13, DesignerTheme.Soft));
        AddGrade(box, r, RacerField.Route);
    }

    void AddGrade(VBoxContainer box, Racer r, RacerField f)
    {
        // Route has no grades of its own, so its cells are three equal names (ground, air, phase) in Soft.
        var row = f == RacerField.Route
            ? new GradeRow(RacerFields.Label(f), new[] { "ground", "air", "phase" }, _ => DesignerTheme.Soft, 64)
            : new GradeRow(RacerFields.Label(f), Enum.GetNames<Grade>(), v => DesignerTheme.GradeColor((Grade)v), 27);
        // Uses Racer.Key at the moment of the pick rather than the captured r, so the row follows
        // the racer that is open now.
        row.Picked += v => App.Try(() => RacerBook.Set(App.Workspace, Racer.Key, f, v));
        _grades[f] = row;
        box.AddChild(row);
    }

    void BuildStats(Racer r)
    {
        var box = Card("Race stats", "Stored as a shift on the imported value (\"+30\"), so a re-import keeps the correction. 100 to 1200.");
        for (int i = 0; i < RacerFields.Stats.Length; i++)
        {
            var f = RacerFields.Stats[i];
            // DesignerTheme.Stats is indexed in step with RacerFields.Stats, so it must have at
            // least as many colours as there are stat fields.
            var row = new StatRow(RacerFields.Label(f), DesignerTheme.Stats[i]);
            row.Changed += v => App.Try(() => RacerBook.Set(App.Workspace, Racer.Key, f, v));
            // Reset goes through the same Set call with the imported value instead of removing the
            // override directly.
            row.ResetPressed += () => App.Try(() => RacerBook.Set(App.Workspace, Racer.Key, f, Racer.ImportedValue(f)));
            _stats[f] = row;
            box.AddChild(row);
        }
        _total = DesignerTheme.Text("", DesignerTheme.Semi, 14, DesignerTheme.Soft);
        box.AddChild(_total);
    }

    /// <summary>
    /// Returns null for a title with no card.
    /// </summary>
    public Control CardFor(string title) => _cards.GetValueOrDefault(title);
    /// <summary>
    /// Throws for a field with no row, for example before any racer has been opened.
    /// </summary>
    public GradeRow GradeRowFor(RacerField f) => _grades[f];
    public StatRow StatRowFor(RacerField f) => _stats[f];

    void BuildAbilities(Racer r)
    {
        var box = Card("Abilities", "From PokeAPI; each folds into a race family, and reactions.json says what it does in a race.");
        foreach (var ability in r.Species.Abilities)
        {
            var line = Flow();
            line.AddChild(DesignerTheme.Text(ability.Name, DesignerTheme.Bold, 15));
            if (ability.Hidden)
                line.AddChild(DesignerTheme.Chip("hidden", DesignerTheme.Band, 11, DesignerTheme.Soft));
            line.AddChild(DesignerTheme.Chip(Humanize(ability.Family.ToString()), DesignerTheme.Ink, 11));
            if (ability.Weather != Weather.Clear)
                line.AddChild(DesignerTheme.Chip(Humanize(ability.Weather.ToString()), DesignerTheme.Band, 11, DesignerTheme.Soft));
            if (ability.Hazard != Hazard.None)
                line.AddChild(DesignerTheme.Chip(Humanize(ability.Hazard.ToString()), DesignerTheme.Band, 11, DesignerTheme.Soft));
            box.AddChild(line);
            // An ability with no entry in the reactions table gets an empty list and the fallback
            // line below.
            var reactions = _pack.Reactions.GetValueOrDefault(ability.Key) ?? Array.Empty<ReactionInfo>();
            if (reactions.Length == 0)
                box.AddChild(Wrap("No race reaction yet: the family's standing effect only.", DesignerTheme.Medium, 13, DesignerTheme.Muted));
            foreach (var reaction in reactions)
            {
                box.AddChild(Wrap("• " + Describe(reaction), DesignerTheme.Medium, 14, DesignerTheme.Ink));
                if (reaction.Text.Length > 0)
                    box.AddChild(Wrap("   “" + SafeFormat(reaction.Text, r.Species.Name, "a rival") + "”",
                        DesignerTheme.Medium, 13, DesignerTheme.Soft));
            }
        }
    }

    /// <summary>A one-line account of a reaction, in the words the book uses.</summary>
    public static string Describe(ReactionInfo x)
    {
        // For example, a HitByType trigger with type "fire" reads "When a Fire move hits it";
        // unlisted triggers fall back to the humanized enum name.
        string when = x.On switch
        {
            ReactionTrigger.Always => "Always",
            ReactionTrigger.Gate => "At the gate",
            ReactionTrigger.Contact => "When a rival runs up behind it",
            ReactionTrigger.HitByMove => x.Match.Length > 0 ? "When a " + x.Match + " move hits it" : "When a move hits it",
            ReactionTrigger.HitByType => "When a " + Cap(x.Type) + " move hits it",
            ReactionTrigger.HitSuper => "When a super-effective move hits it",
            ReactionTrigger.Intimidated => "When Intimidate reaches it",
            ReactionTrigger.Overtaken => "When a rival passes it",
            ReactionTrigger.Overtaking => "When it passes a rival",
            ReactionTrigger.Stumble => "When it stumbles",
            ReactionTrigger.InWeather => "Each second in " + Humanize(x.Weather.ToString()).ToLowerInvariant(),
            ReactionTrigger.Tick => "Each second",
            _ => Humanize(x.On.ToString()),
        };
        // For example, an effect named Boost on the Gate trigger with Amount 10, Seconds 3 and
        // Chance 100 reads "At the gate: boost +10% for 3 s".
        var parts = new List<string> { Humanize(x.Effect.ToString()).ToLowerInvariant() };
        if (x.Amount != 0) parts.Add($"{x.Amount:+0;-0}%");
        if (x.Status != StatusCondition.None) parts.Add(x.Status.ToString().ToLowerInvariant());
        // Weather and type are left out here when the trigger wording already names them.
        if (x.Weather != Weather.Clear && x.On != ReactionTrigger.InWeather) parts.Add(Humanize(x.Weather.ToString()).ToLowerInvariant());
        if (x.Type.Length > 0 && x.On != ReactionTrigger.HitByType) parts.Add(Cap(x.Type));
        if (x.Seconds > 0) parts.Add($"for {x.Seconds} s");
        if (x.Range > 0) parts.Add($"within {x.Range} m");
        // A 100% chance is the plain case and is not printed.
        if (x.Chance < 100) parts.Add($"({x.Chance}% chance)");
        return when + ": " + string.Join(" ", parts);
    }

    void BuildMoves(Racer r)
    {
        // A racer with no learnset entry gets an empty list and the "no race moves" note.
        var learned = _pack.Learnsets.GetValueOrDefault(r.Key) ?? Array.Empty<string>();
        var box = Card("Race moves", learned.Length == 0
            ? "No race moves: it races without moves."
            : $"{learned.Length} it can learn (moves.json); races give it four.");
        // ToDictionary throws if two moves in the pack share a key.
        var byKey = _pack.Moves.ToDictionary(m => m.Key);
        var flow = Flow(5);
        foreach (var key in learned)
        {
            if (!byKey.TryGetValue(key, out var move))
            {
                // A learnset key with no matching move shows as a chip with "?" in the Bad colour.
                flow.AddChild(DesignerTheme.Chip(key + "?", DesignerTheme.Bad, 13));
                continue;
            }
            var chip = DesignerTheme.Chip(move.Name, DesignerTheme.TypeColor(move.Type), 13);
            // The chip has to take mouse hover for its tooltip to show.
            chip.MouseFilter = Control.MouseFilterEnum.Pass;
            chip.TooltipText = $"{move.Name}: {Cap(move.Type)}, {Humanize(move.Family.ToString())}, {move.Uses} uses" +
                (move.Power > 0 ? $", power {move.Power}" : "") + (move.Note.Length > 0 ? "\n" + move.Note : "");
            flow.AddChild(chip);
        }
        box.AddChild(flow);
    }

    void BuildSignature(Racer r)
    {
        // The line's own signature is one whose species list holds this key and whose Kinds is
        // zero; failing that, the default of the racer's first type is used.
        var own = _pack.Signatures.FirstOrDefault(s => s.Species.Contains(r.Key) && s.Kinds == 0);
        var signature = own ?? _pack.TypeSignatures.FirstOrDefault(s => s.Type == r.Species.Types[0]);
        var box = Card("Signature", own is not null ? "Its line's own (signatures.json)." :
            "No line signature yet: it uses its type's default.");
        if (signature is null)
        {
            box.AddChild(Wrap("None.", DesignerTheme.Medium, 14, DesignerTheme.Muted));
            return;
        }
        var line = Flow();
        line.AddChild(DesignerTheme.Text(signature.Name, DesignerTheme.Bold, 15));
        line.AddChild(DesignerTheme.Chip(signature.Type.ToUpperInvariant(), DesignerTheme.TypeColor(signature.Type), 11));
        box.AddChild(line);
        var ways = new List<string>();
        if (signature.Speed != 0) ways.Add($"{signature.Speed:+0;-0}% speed");
        if (signature.Seconds > 0) ways.Add($"for {signature.Seconds} s");
        // 100% drain is the neutral value, so only a different drain is mentioned.
        if (signature.Drain != 100) ways.Add($"{signature.Drain}% stamina use");
        if (signature.Heal > 0) ways.Add($"{signature.Heal}% stamina back");
        // A negative heal is shown as a loss, so -20 reads "20% stamina lost".
        if (signature.Heal < 0) ways.Add($"{-signature.Heal}% stamina lost");
        if (signature.Slow > 0) ways.Add($"rivals within 6 m {signature.Slow}% slower");
        box.AddChild(Wrap($"When {signature.When}: {string.Join(", ", ways)}.", DesignerTheme.Medium, 14, DesignerTheme.Ink));
        if (own is not null)
            box.AddChild(Wrap("Line: " + string.Join(", ", own.Species.Select(k => _tool.Find(k)?.Species.Name ?? k)),
                DesignerTheme.Medium, 13, DesignerTheme.Soft));
        // A signature with a non-zero Kinds is listed separately from the line's own.
        var kinds = _pack.Signatures.FirstOrDefault(s => s.Species.Contains(r.Key) && s.Kinds != 0);
        if (kinds is not null)
            box.AddChild(Wrap($"Pokédex signature: {kinds.Name} ({kinds.Kinds.ToString().ToLowerInvariant()}), in play with its kinds switched on.",
                DesignerTheme.Medium, 13, DesignerTheme.Soft));
    }

    void BuildEvolution(Racer r)
    {
        // Without career content there is no evolution card at all.
        if (_career is null) return;
        // Into gives the step that leads into this racer and From the steps out of it, so a racer
        // may have one predecessor and several next forms.
        var from = _career.Evolutions.Into(r.Key);
        var into = _career.Evolutions.From(r.Key);
        var box = Card("Evolution and card");
        if (from is null && into.Count == 0)
            box.AddChild(Wrap("Doesn't evolve.", DesignerTheme.Medium, 14, DesignerTheme.Soft));
        if (from is not null) box.AddChild(EvolutionLine("From", from.From, from.Conditions));
        foreach (var step in into) box.AddChild(EvolutionLine("Into", step.To, step.Conditions));
        if (_career.Partners.Specialties.TryGetValue(r.Key, out string specialty))
            box.AddChild(Wrap("Companion Card specialty: " + Cap(specialty) + " (partners.json).",
                DesignerTheme.Medium, 14, DesignerTheme.Ink));
    }

    Control EvolutionLine(string word, string key, EvolutionCondition[] conditions)
    {
        var line = Flow();
        line.AddChild(DesignerTheme.Text(word, DesignerTheme.Semi, 14, DesignerTheme.Soft));
        var button = new LinkButton { Text = _tool.Find(key)?.Species.Name ?? _career.Evolutions.Name(key),
            FocusMode = Control.FocusModeEnum.None };
        button.AddThemeColorOverride("font_color", DesignerTheme.AccentInk);
        button.AddThemeFontOverride("font", DesignerTheme.Bold);
        // Disabled for a species not on the roster, whose name then comes from the career
        // evolution data.
        button.Disabled = _tool.Find(key) is null;
        button.TooltipText = button.Disabled ? "Not on the roster" : "Open this racer";
        button.Pressed += () => _tool.Select(key);
        line.AddChild(button);
        // The conditions of one step are alternatives, joined with "or".
        line.AddChild(DesignerTheme.Text(string.Join(" or ", conditions.Select(_career.Evolutions.Text)),
            DesignerTheme.Medium, 14));
        return line;
    }

    // --- text ---

    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>snake_case to "snake case", capitalised.</summary>
    public static string Humanize(string s) =>
        Cap(Regex.Replace(s.Replace('-', ' ').Replace('_', ' '), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant());

    /// <summary>A reaction line with the racer's name and a rival's filled in, without string.Format's throw.</summary>
    static string SafeFormat(string text, string holder, string rival)
    {
        // For example, "{0} passes {1}" becomes the species name followed by "passes a rival";
        // text with malformed braces throws FormatException and is shown unchanged.
        try { return string.Format(text, holder, rival); }
        catch (FormatException) { return text; }
    }
}
