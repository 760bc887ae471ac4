/*
 * Lets the player pick a starter species in a Godot Control, then shows a welcome panel for the
 * resulting collection before handing off to career setup. Open stores the slot and a scripted
 * flag in a static field and defers a scene change; _Ready consumes that field, parses the user
 * command-line args, and either skips straight to setup when a saved collection already has a
 * racer or builds the UI. BuildUi rebuilds every child from scratch into one of three layouts: the
 * welcome once _chosen is set, the phone column, or the wide two-panel window. Select and Refresh
 * restyle the cards and redraw the detail for _selected; Choose writes the collection and rebuilds
 * into the welcome; GoOn leaves for setup. _Process runs the scripted demo timeline and a one-shot
 * screenshot, and viewport resizes rebuild whenever the phone layout is involved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// The starter pick, and the welcome that follows. `--starter-select`
/// highlights a card for the screenshot suite; `--starter-choose` takes it
/// without a click.
public partial class CareerStarterScreen : Control
{
    public const string Scene = "res://scenes/CareerStarter.tscn";

    /// <summary>
    /// Handoff from Open to the next instance's _Ready, which reads and clears it; null means the
    /// scene was loaded some other way and only the command-line args apply.
    /// </summary>
    static (string Slot, bool Scripted)? _opened;

    public static void Open(Node from, string slot, bool scripted)
    {
        _opened = (slot, scripted);
        // Deferred, so the scene swap runs at idle time rather than inside the caller's current
        // call.
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, Scene);
    }

    /// <summary>
    /// Save slot later passed to CareerLaunch.ToSetup: "current" unless --save-slot sets it, and
    /// Open's slot overrides both.
    /// </summary>
    string _slot = "current";
    /// <summary>
    /// Command-line options; _Ready wipes all of these when Open passes Scripted false, so an
    /// interactive open never selects, chooses, runs the demo or takes a screenshot.
    /// </summary>
    string _selectArg, _shotDir, _shotName;
    bool _chooseArg, _demoArg;

    ContentPack _pack;
    /// <summary>
    /// Cards by species key, refilled by every BuildUi; Refresh sets Hot on the selected one, and
    /// Tile(string) looks them up. Stages exist only for StageTile and PhoneTile cards.
    /// </summary>
    readonly Dictionary<string, CareerCard> _tiles = [];
    readonly Dictionary<string, StarterStage> _stages = [];
    CareerContent _content;
    CollectionRules _rules;
    /// <summary>
    /// Null means nothing is picked yet; it survives BuildUi, so a rebuild after a resize keeps the
    /// pick.
    /// </summary>
    string _selected;
    /// <summary>
    /// Once set, BuildUi shows the welcome and Choose becomes a no-op.
    /// </summary>
    CareerCollection _chosen;
    /// <summary>
    /// Seconds summed from _Process deltas; the demo beats and the screenshot delay are both
    /// measured on it.
    /// </summary>
    double _clock;
    bool _shotDone;
    /// <summary>
    /// Turns false once the demo enumerator is exhausted, which stops all further demo work.
    /// </summary>
    bool _demoMore = true;
    VBoxContainer _preview;
    VBoxContainer _foot;
    Control _startersWin;
    IEnumerator<(double At, Action Do)> _demo;
    /// <summary>
    /// Points per pixel, set by Margins before any P or F call in a build; floored there at 0.05 so
    /// the divisions in P and F stay finite.
    /// </summary>
    float _ppp = 1f;
    /// <summary>
    /// Viewport size the current layout was built or last checked for; Refit does nothing while the
    /// size matches.
    /// </summary>
    Vector2 _fitFor;

    /// <summary>
    /// Null for a key with no card, such as a common species, or before the UI is built, and after
    /// the welcome replaces the cards.
    /// </summary>
    public Control Tile(string key) => _tiles.GetValueOrDefault(key);

    public override void _Ready()
    {
        // Copied, then cleared, so one Open applies to one load only.
        var opened = _opened;
        _opened = null;
        // Args are parsed first so Open's values can override them: the slot always comes from
        // Open, and an unscripted open also clears the scripted options.
        ParseArgs();
        if (opened is { } o)
        {
            _slot = o.Slot;
            if (!o.Scripted)
            {
                _selectArg = _shotDir = _shotName = null;
                _chooseArg = _demoArg = false;
            }
        }
        // Made up front so the PNG written in _Process has a directory to land in.
        if (_shotDir != null) DirAccess.MakeDirRecursiveAbsolute(_shotDir);

        _pack = GameContent.LoadPack();
        var already = CareerFiles.ReadCollection();
        // A non-empty default racer means the saved collection already has a starter, so the pick
        // is skipped. Processing is turned off so no demo or screenshot fires while leaving, and
        // _content stays null, which _ExitTree and Refit take to mean the UI was never built.
        if (already != null && CareerSetup.DefaultRacer(_pack, already) != "")
        {
            SetProcess(false);
            SetProcessUnhandledInput(false);
            CareerLaunch.ToSetup(this, _slot);
            return;
        }
        CareerTheme.UseWindow(this);
        _content = CareerFiles.LoadContent();
        _rules = CareerFiles.LoadCollectionRules();
        // Rule errors are only reported; the screen still builds with whatever the rules hold.
        foreach (var error in _rules.Check(_pack, _content)) GD.PushError($"collection.json: {error}");
        // --starter-select counts only for a key the rules list as a starter; anything else leaves
        // nothing selected, which also makes --starter-choose do nothing.
        if (_selectArg != null && _rules.IsStarter(_selectArg)) _selected = _selectArg;
        BuildUi();
        // Subscribed only on this path; _ExitTree unsubscribes under the same _content != null
        // test.
        GetViewport().SizeChanged += OnViewportResized;
        // A valid preselection with --starter-choose is taken at once and skips the tip; otherwise
        // the tip is deferred until after _Ready returns.
        if (_chooseArg && _selected != null)
            Choose();
        else
            Callable.From(GuideTip).CallDeferred();
    }

    /// Chansey's first tip, pointed at the starters; a screenshot or demo run
    /// lets it close on its own.
    void GuideTip()
    {
        // Bail out if the node has left the tree, a pick was already taken, or no starters
        // container exists to point at.
        if (!IsInsideTree() || _chosen != null || _startersWin == null) return;
        // Whether the tip is due is judged against the collection currently on disk.
        if (!CareerGuide.TipDue("starter", CareerFiles.ReadCollection())) return;
        CareerGuide.Say("starter");
        var win = _startersWin;
        // The target is a lambda over the captured container, so it tracks later layout. AutoAfter
        // stays null in interactive runs, leaving the tip up until dismissed, and is 4 under a
        // screenshot or demo run. First throws if the pack has no species with the guide's key.
        AddChild(new ChanseyLine
        {
            Key = "starter",
            Text = GameText.Get("guide.tip.starter"),
            Mood = "Happy",
            Chansey = _pack.AllSpecies.First(s => s.Key == "chansey"),
            Target = () => ChanseyLine.At(win),
            AutoAfter = _shotDir == null && !_demoArg ? null : 4,
        });
    }

    public override void _ExitTree()
    {
        // Only unhook when _Ready got far enough to hook, which is exactly when _content is set.
        if (_content != null)
            GetViewport().SizeChanged -= OnViewportResized;
        // The skin is an app setting (see CareerSkins); put back whatever this
        // process was launched with.
        CareerTheme.Restore(default);
    }

    void ParseArgs()
    {
        var args = OS.GetCmdlineUserArgs();
        int i = 0;
        // Next moves i past the value it returns, so a value is never read as a flag; a flag given
        // last gets "", e.g. a trailing --save-slot sets _slot to "". Unknown args are ignored.
        string Next() => i + 1 < args.Length ? args[++i] : "";
        for (; i < args.Length; i++)
        {
            string a = args[i];
            switch (a)
            {
                // The skin is applied during parsing, so BuildUi's theme and the phone check
                // already see it.
                case "--skin": CareerTheme.Use(CareerSkins.Get(Next())); break;
                case "--save-slot": _slot = Next(); break;
                case "--starter-select": _selectArg = Next(); break;
                case "--starter-choose": _chooseArg = true; break;
                case "--starter-demo": _demoArg = true; break;
                case "--screenshot": _shotDir = Next(); break;
                case "--shot-name": _shotName = Next(); break;
            }
        }
    }

    Species Sp(string key) => _pack.GetSpecies(key);

    void BuildUi()
    {
        // Each child is detached before being queued for freeing, so the old tree is out of layout
        // at once while the new one is built this frame. _preview, _foot and _startersWin point at
        // freed nodes until the rebuild replaces them.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
        _tiles.Clear();
        _stages.Clear();
        // Cleared so RefreshPhone does not touch a freed foot when this build turns out not to be
        // the phone layout.
        _phoneFoot = null;
        Theme = CareerTheme.Build();
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());

        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Margins(margin);
        AddChild(margin);

        var page = CareerSetupScreen.VBox(10);
        margin.AddChild(page);

        // The welcome returns before Refresh, leaving _tiles and _stages empty.
        if (_chosen != null) { page.AddChild(BuildWelcome(_chosen)); return; }

        // The phone layout builds its own detail and foot and calls Refresh itself.
        if (CareerTheme.Phone) { BuildPhone(page); return; }

        page.AddChild(BuildTopBar());

        var body = CareerSetupScreen.HBox(10);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        page.AddChild(body);
        body.AddChild(BuildStarters());
        var window = CareerSetupScreen.Window(16, 12);
        // On the wide window two panels share the space, so narrow the one
        // being read; the phone fits them side by side and wants the width.
        window.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(400, 520), 0);
        // Right-hand panel: a scrolling preview above a fixed foot that holds the choose button.
        body.AddChild(window);
        var detail = CareerSetupScreen.VBox(8);
        window.AddChild(detail);

        // A pick's numbers run past a short window on the wide one, so they
        // keep to this scroll and the call stays pinned at the foot.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        detail.AddChild(scroll);
        // Refresh clears and refills _preview and _foot each time; BuildUi only creates the
        // containers.
        _preview = CareerSetupScreen.VBox(8);
        _preview.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _preview.SizeFlagsVertical = SizeFlags.ExpandFill;
        scroll.AddChild(_preview);
        _foot = CareerSetupScreen.VBox(0);
        detail.AddChild(_foot);

        // Fills the detail for whatever _selected already holds, e.g. the preselection from
        // --starter-select.
        Refresh();
    }

    Control BuildTopBar()
    {
        // Title block, subtitle and the commons that come along with any starter, in one row. Each
        // common's portrait is framed in its first type's color, so every species needs at least
        // one type.
        var window = CareerSetupScreen.Window(18, 8);
        var row = CareerSetupScreen.HBox(16);
        window.AddChild(row);

        var title = CareerSetupScreen.VBox();
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(title);
        title.AddChild(CareerTheme.Text(GameText.Get("starter.eyebrow"), CareerTheme.Label, 16, CareerTheme.Readable(CareerTheme.Accent)));
        title.AddChild(CareerTheme.Text(GameText.Get("starter.title"), CareerTheme.Display, 34));
        var sub = CareerSetupScreen.Caption(GameText.Get("starter.sub"), 16);
        sub.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(sub);

        row.AddChild(CareerSetupScreen.Spacer());
        var with = CareerSetupScreen.VBox(2);
        with.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(with);
        with.AddChild(CareerSetupScreen.Caption(GameText.Get("starter.also"), 15));
        var commons = CareerSetupScreen.HBox(10);
        with.AddChild(commons);
        foreach (string key in _rules.Commons)
        {
            var s = Sp(key);
            var pair = CareerSetupScreen.HBox(6);
            commons.AddChild(pair);
            pair.AddChild(CareerSetupScreen.PortraitFrame(s, 1, CareerTheme.TypeColor(s.Types[0])));
            var name = CareerTheme.Text(CareerSetupText.Name(s, CareerTheme.LabelSemi), CareerTheme.LabelSemi, 17);
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            pair.AddChild(name);
        }
        return window;
    }

    Control BuildStarters()
    {
        var window = CareerSetupScreen.Window(14, 10);
        // Kept as the guide tip's target in the wide layout.
        _startersWin = window;
        window.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var col = CareerSetupScreen.VBox(6);
        window.AddChild(col);
        // One caption and one row of cards per region, in the rules' order.
        foreach (var region in _rules.Starters)
        {
            var name = CareerSetupScreen.Caption(CareerShown.Shown(region).ToUpperInvariant(), 16);
            var row = CareerSetupScreen.HBox(10);
            row.SizeFlagsVertical = SizeFlags.ExpandFill;
            if (CareerTheme.Phone)
            {
                // Beside the cards: up here it doubles as the card's label.
                name.CustomMinimumSize = new Vector2(96, 0);
                name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                row.AddChild(name);
            }
            else col.AddChild(name);
            col.AddChild(row);
            // A single region, outside the phone, gets the taller stage cards; several regions get
            // the compact cards so their rows fit.
            bool one = _rules.Starters.Count() == 1 && !CareerTheme.Phone;
            foreach (string key in region.Species) row.AddChild(one ? StageTile(Sp(key)) : Tile(Sp(key)));
        }
        return window;
    }

    /// A starter with the stage up where the art is. Only a lone region can
    /// spare the height; several lines share the window.
    CareerCard StageTile(Species s)
    {
        // Stretch ratio 1 on every card makes the cards of a row share its width equally.
        var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1 };
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var (side, top) in new[] { ("left", 12), ("right", 12), ("top", 10), ("bottom", 14) })
            pad.AddThemeConstantOverride($"margin_{side}", top);
        card.AddChild(pad);
        var page = CareerSetupScreen.VBox(6);
        pad.AddChild(page);

        var stage = new StarterStage { Species = s, SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 150) };
        page.AddChild(stage);
        // Registered so Refresh can set Picked on the selected species' stage.
        _stages[s.Key] = stage;

        var name = CareerSetupScreen.NameLabel(s, 30, 230);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        page.AddChild(name);

        var types = CareerSetupScreen.HBox(4);
        types.Alignment = BoxContainer.AlignmentMode.Center;
        page.AddChild(types);
        foreach (var t in s.Types)
        {
            var tint = CareerTheme.TypeColor(t);
            types.AddChild(CareerTheme.Chip(GameText.TypeName(t).ToUpperInvariant(), tint, 15,
                CareerTheme.TextOn(tint)));
        }

        // The best stat, as an int, indexes both the stat names and StatColors, so the line is
        // tinted in that stat's color.
        int best = (int)CareerSetup.BestStat(s);
        var strong = CareerTheme.Text(GameText.Format("starter.best-at", new KeywordArgs()
            .Set("stat", CareerScreenWords.StatName(best))), CareerTheme.Label, 16,
            CareerTheme.Readable(CareerTheme.StatColors[best]));
        strong.HorizontalAlignment = HorizontalAlignment.Center;
        page.AddChild(strong);

        // A click only selects; taking the starter needs the choose button or Enter.
        card.Chosen += () => Select(s.Key);
        _tiles[s.Key] = card;
        return card;
    }

    CareerCard Tile(Species s)
    {
        // Compact card: portrait on the left, name, type chips and best stat stacked on the right.
        var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1 };
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Short, not square: two lines fit one card.
        foreach (var (side, top) in new[] { ("left", 10), ("right", 10), ("top", 6), ("bottom", 6) })
            pad.AddThemeConstantOverride($"margin_{side}", top);
        card.AddChild(pad);
        var row = CareerSetupScreen.HBox(10);
        pad.AddChild(row);
        row.AddChild(CareerSetupScreen.PortraitFrame(s, 2, CareerTheme.TypeColor(s.Types[0])));
        var col = CareerSetupScreen.VBox(4);
        col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The name column is the row's stretchy child, so the line reads across
        // that width; without it each name is wrapped to the column's minimum.
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(col);

        col.AddChild(CareerSetupScreen.NameLabel(s, 24, 150));
        var types = CareerSetupScreen.HBox(4);
        col.AddChild(types);
        foreach (var t in s.Types)
        {
            var tint = CareerTheme.TypeColor(t);
            types.AddChild(CareerTheme.Chip(GameText.TypeName(t).ToUpperInvariant(), tint, 14,
                CareerTheme.TextOn(tint)));
        }
        int best = (int)CareerSetup.BestStat(s);
        col.AddChild(CareerTheme.Text(GameText.Format("starter.best-at", new KeywordArgs()
            .Set("stat", CareerScreenWords.StatName(best))), CareerTheme.Label, 15,
            CareerTheme.Readable(CareerTheme.StatColors[best])));
        // Same wiring as the stage card: select on click, register under the species key.
        card.Chosen += () => Select(s.Key);
        _tiles[s.Key] = card;
        return card;
    }

    void Select(string key)
    {
        _selected = key;
        Refresh();
    }

    void Refresh()
    {
        // Exactly one card is hot and one stage picked, or none when _selected is null.
        foreach (var (key, card) in _tiles) card.Hot = key == _selected;
        foreach (var (key, stage) in _stages) stage.Picked = key == _selected;
        if (CareerTheme.Phone)
        {
            RefreshPhone();
            return;
        }
        // The wide layout rebuilds the preview and foot from scratch on each call.
        CareerSetupScreen.Clear(_preview);
        CareerSetupScreen.Clear(_foot);
        // Nothing picked: a heading, the hint, and a disabled button that keeps the foot at its
        // usual size.
        if (_selected == null)
        {
            _preview.AddChild(CareerTheme.Text(GameText.Get("starter.meet"), CareerTheme.Display, 26));
            var hint = CareerTheme.Text(GameText.Get("starter.hint"), CareerTheme.LabelSemi, 17, CareerTheme.Muted);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            hint.CustomMinimumSize = new Vector2(360, 0);
            _preview.AddChild(hint);
            var none = CareerSetupScreen.MakeButton(GameText.Get("starter.choose-none"), true, 22);
            none.CustomMinimumSize = new Vector2(360, CareerTheme.Tap(56));
            none.Disabled = true;
            _foot.AddChild(none);
            return;
        }

        var s = Sp(_selected);

        var head = CareerSetupScreen.HBox(14);
        _preview.AddChild(head);
        head.AddChild(CareerSetupScreen.PortraitFrame(s, 3, CareerTheme.TypeColor(s.Types[0])));
        var names = CareerSetupScreen.VBox(4);
        names.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(names);
        names.AddChild(CareerSetupScreen.NameLabel(s, 32, 220));
        names.AddChild(CareerSetupScreen.TypeRow(s));

        // The numbers come from beginning a career run for this species with seed 0; its starting
        // stats, growth and signature level fill the preview.
        var sim = CareerRun.Begin(_content, _pack, new CareerStart(s.Key, Seed: 0));
        _preview.AddChild(CareerSetupScreen.Caption(GameText.Get("starter.as-racer"), 15));
        var stats = new GridContainer { Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
        stats.AddThemeConstantOverride("h_separation", 12);
        stats.AddThemeConstantOverride("v_separation", 3);
        _preview.AddChild(stats);
        // Five stats, one grid row each across the three columns: colored tag, right-aligned
        // value, growth label.
        for (int stat = 0; stat < 5; stat++)
        {
            var tag = CareerTheme.Chip(CareerScreenWords.StatShort(stat), CareerTheme.StatColors[stat], 15, Colors.White);
            tag.CustomMinimumSize = new Vector2(56, 0);
            stats.AddChild(tag);
            // Invariant culture keeps the digits the same under any locale.
            var value = CareerTheme.Text(sim.State.Stats[stat].ToString(CultureInfo.InvariantCulture), CareerTheme.Data, 24);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.CustomMinimumSize = new Vector2(44, 0);
            stats.AddChild(value);
            stats.AddChild(CareerSetupScreen.GrowthLabel(sim.Growth[stat], 16));
        }

        _preview.AddChild(CareerSetupScreen.Aptitudes(s, true, pack: _pack,
            grades: _content.GradesFor(_pack)));
        // A signature level is passed only when the run has signature levels switched on;
        // otherwise null.
        SignatureLook.AddPreview(_preview, _pack, s, _content.Scenario.Rules, width: 360,
            captionSize: 15, nameSize: 22, textSize: 16,
            level: sim.SignatureLevelsOn ? sim.SignatureLevel : null);

        // The facility this species trains as a companion at the rules' bond level; the line is
        // tinted with that facility stat's color.
        var facility = CompanionCardInfo.For(_content, s, _rules.BondLevel).Facility;
        var line = CareerTheme.Text(GameText.Format("starter.trains", new KeywordArgs()
            .Set("facility", CareerShown.Shown(facility))), CareerTheme.Label, 17,
            CareerTheme.Readable(CareerTheme.StatColors[(int)facility.Stat]));
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.CustomMinimumSize = new Vector2(360, 0);
        _preview.AddChild(line);

        var go = CareerSetupScreen.MakeButton(GameText.Format("starter.choose", new KeywordArgs()
            .Set("name", CareerSetupText.Name(s).ToUpperInvariant())), true, 24);
        go.CustomMinimumSize = new Vector2(360, CareerTheme.Tap(56));
        go.Pressed += Choose;
        _foot.AddChild(go);
    }

    void Choose()
    {
        // A collection that already has a racer was saved meanwhile: keep it.
        if (_selected == null || _chosen != null) return;
        // The collection is re-read from disk, not taken from _Ready, since it may have been
        // written in between. Three cases: it has a racer and is adopted unchanged; it exists
        // without one and the starter plus commons are added to it; or none exists and a new one
        // is started.
        var existing = CareerFiles.ReadCollection();
        if (existing != null && CareerSetup.DefaultRacer(_pack, existing) != "")
        {
            GD.PushWarning($"{CareerFiles.CollectionPath} appeared meanwhile; keeping it.");
            _chosen = existing;
        }
        else if (existing != null)
        {
            // Cleared progress, same account: the companions stay, the new
            // starter joins them.
            existing.Add(_selected, EntryOrigin.Starter, _rules.BondLevel, traits: _rules.StarterTraits);
            // Indexed so CommonTraits(i) gives each common its own traits, all at the rules' bond
            // level.
            for (int i = 0; i < _rules.Commons.Length; i++)
                existing.Add(_rules.Commons[i], EntryOrigin.Random, _rules.BondLevel, traits: _rules.CommonTraits(i));
            CareerFiles.WriteCollection(existing);
            _chosen = existing;
        }
        else
        {
            _chosen = CareerCollection.Start(_rules, _pack, _selected);
            CareerFiles.WriteCollection(_chosen);
            GD.Print($"New collection {CareerFiles.CollectionName}: " +
                $"{string.Join(", ", _chosen.Entries.Select(e => $"{e.Species} ({e.Origin})"))}");
        }
        // With _chosen now set, the rebuild shows the welcome in place of the pick.
        BuildUi();
    }

    Control BuildWelcome(CareerCollection collection)
    {
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ExpandFill };
        var window = CareerSetupScreen.Window(28, 20);
        center.AddChild(window);
        var page = CareerSetupScreen.VBox(14);
        window.AddChild(page);

        // Falls back to the first entry when the collection marks no starter.
        var starter = collection.Starter ?? collection.Entries[0];
        var chosen = Sp(starter.Species);
        var eyebrow = CareerTheme.Text(GameText.Get("starter.welcome"), CareerTheme.Label, 16,
            CareerTheme.Readable(CareerTheme.Accent));
        eyebrow.HorizontalAlignment = HorizontalAlignment.Center;
        page.AddChild(eyebrow);
        var title = CareerTheme.Text(GameText.Get("starter.collection"), CareerTheme.Display, 40);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        page.AddChild(title);

        var deck = CareerSetupScreen.HBox(18);
        deck.Alignment = BoxContainer.AlignmentMode.Center;
        page.AddChild(deck);
        // Only the species the pack ships.
        var raceable = collection.Entries.Where(e => _pack.Species.Any(s => s.Key == e.Species));
        foreach (var entry in raceable)
        {
            var s = Sp(entry.Species);
            // Compared by Id, not species, so the starter stands out even if a companion shares
            // its species.
            bool isStarter = entry.Id == starter.Id;
            var col = CareerSetupScreen.VBox(6);
            col.SizeFlagsVertical = SizeFlags.ShrinkEnd;
            deck.AddChild(col);
            // The starter's portrait is drawn at size 4 and companions at size 2, and a shiny
            // entry is passed through to the frame.
            var frame = CareerSetupScreen.PortraitFrame(s, isStarter ? 4 : 2, CareerTheme.TypeColor(s.Types[0]), shiny: entry.Shiny);
            frame.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            col.AddChild(frame);
            var name = CareerSetupScreen.NameLabel(s, isStarter ? 30 : 22, isStarter ? 200 : 130);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            col.AddChild(name);
            var role = isStarter
                ? CareerTheme.Chip(GameText.Get("starter.role-starter"), CareerTheme.Accent, 14,
                    CareerTheme.OnAccent, 8)
                : CareerTheme.Chip(GameText.Get("starter.role-companion"),
                    CareerTheme.Skin.Light ? CareerTheme.Inset : CareerTheme.FrameMid, 14, CareerTheme.Muted, 8);
            role.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            col.AddChild(role);
        }

        // Names of every entry except the starter; their count picks the message, e.g. two commons
        // give "starter.welcome-deck" formatted with 2, while none gives "starter.welcome-alone".
        var others = collection.Entries
            .Where(e => e.Id != starter.Id)
            .Select(e => CareerSetupText.Name(Sp(e.Species), CareerTheme.LabelSemi)).ToArray();
        var args = new KeywordArgs()
            .Set("starter", CareerSetupText.Name(chosen, CareerTheme.LabelSemi))
            .Set("others", GameText.List(others, or: false));
        var beside = CareerTheme.Text(others.Length == 0
            ? GameText.Format("starter.welcome-alone", args)
            : GameText.Format("starter.welcome-deck", others.Length, args),
            CareerTheme.LabelSemi, 18, CareerTheme.Muted);
        beside.HorizontalAlignment = HorizontalAlignment.Center;
        beside.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        beside.CustomMinimumSize = new Vector2(640, 0);
        page.AddChild(beside);

        var go = CareerSetupScreen.MakeButton(GameText.Get("starter.to-setup"), true, 26);
        go.CustomMinimumSize = new Vector2(320, CareerTheme.Tap(60));
        go.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        go.Pressed += GoOn;
        page.AddChild(go);
        return center;
    }

    void GoOn()
    {
        // Nothing to go on with until a collection exists.
        if (_chosen == null) return;
        // Processing stops so no demo beat or screenshot fires during the handoff.
        SetProcess(false);
        CareerLaunch.ToSetup(this, _slot);
    }

    /// The demo's beats: pick around the strip, linger on Piplup, take it,
    /// go on to setup.
    IEnumerable<(double At, Action Do)> Demo()
    {
        // First beat at 1.6 s; later selections come 1 s apart, 1.4 s after the fourth key.
        // Traced: selects at 1.6, 2.6, 3.6, 4.6 and 6.0, at ends at 7.0, Choose at 8.2 and GoOn at
        // 11.6. Each lambda captures its own key from the foreach.
        double at = 1.6;
        foreach (var key in new[] { "bulbasaur", "cyndaquil", "mudkip", "piplup", "charmander" })
        {
            yield return (at, () => Select(key));
            at += key == "piplup" ? 1.4 : 1;
        }
        yield return (at + 1.2, Choose);
        yield return (at + 4.6, GoOn);
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        if (_demoArg && _demoMore)
        {
            // Created lazily on the first demo frame.
            _demo ??= Demo().GetEnumerator();
            // Before the first MoveNext an iterator's Current is the default tuple, whose Do is
            // null; that is the cue to load the first beat.
            if (_demo.Current.Do == null)
                _demoMore = _demo.MoveNext();
            // Runs every beat whose time has passed, so one long frame can fire several;
            // Do?.Invoke skips the null action of a default tuple.
            while (_demoMore && _clock >= _demo.Current.At)
            {
                _demo.Current.Do?.Invoke();
                _demoMore = _demo.MoveNext();
            }
        }
        // One shot only, taken once 1.2 s have passed.
        if (_shotDir == null || _shotDone || _clock < 1.2) return;
        _shotDone = true;
        // Named by --shot-name, else by what is showing, e.g. skin key "k" on the pick gives
        // starter-k-pick.png.
        string name = _shotName ?? (_chosen != null ? "welcome" : "pick");
        string path = $"{_shotDir}/starter-{CareerTheme.Skin.Key}-{name}.png";
        ((Texture2D)GetViewport().GetTexture()).GetImage().SavePng(path);
        GD.Print($"Saved {path}");
        CareerMeasure.Still(this, path);
        // The screenshot run ends the process once the image is saved.
        GetTree().Quit();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only a fresh key press counts; releases and key repeats are ignored.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            // Enter goes on from the welcome, otherwise tries to choose; Choose ignores it with
            // nothing selected, yet the event is still consumed.
            if (_chosen != null) GoOn();
            else Choose();
            AcceptEvent();
        }
    }

    // Points to whole pixels at the screen's pixel ratio.
    float P(float points) => Mathf.Round(points / _ppp);
    /// <summary>
    /// Same rounding as P, as an int for font sizes, e.g. _ppp 0.5 turns F(11) into 22.
    /// </summary>
    int F(float points) => (int)Mathf.Round(points / _ppp);

    void OnViewportResized()
    {
        // Deferred so the refit runs once the resize has settled, not inside the signal.
        Callable.From(Refit).CallDeferred();
    }

    void Refit()
    {
        // Skipped once out of the tree, or when _Ready went straight to setup and no UI was built.
        if (!IsInsideTree() || _content == null) return;
        var size = GetViewportRect().Size;
        if (size == _fitFor) return;
        // UseWindow can flip the phone flag; a resize that stays wide just records the size, since
        // containers re-lay themselves, while any phone case rebuilds the whole UI.
        bool wasPhone = CareerTheme.Phone;
        CareerTheme.UseWindow(this);
        if (!wasPhone && !CareerTheme.Phone) { _fitFor = size; return; }
        BuildUi();
    }

    /// Edges clear of the system bars the portrait overlays - the status bar up
    /// top, the gesture strip at the foot - plus the usual margin.
    void Margins(MarginContainer margin)
    {
        // Records the size and pixel ratio first: every P and F in this build depends on _ppp.
        _fitFor = GetViewportRect().Size;
        _ppp = Mathf.Max(0.05f, CareerTheme.PointsPerPixel(this));
        // The phone adds the safe-area insets plus P(8); the wide window uses a flat 12 on each
        // side. E.g. a top inset of 24 with _ppp 0.5 gives margin_top 24 + 16 = 40.
        var (left, top, right, bottom) = CareerTheme.Phone ? PhoneScreen.SafeArea(this) : (0f, 0f, 0f, 0f);
        float pad = CareerTheme.Phone ? P(8) : 12;
        margin.AddThemeConstantOverride("margin_left", (int)(left + pad));
        margin.AddThemeConstantOverride("margin_top", (int)(top + pad));
        margin.AddThemeConstantOverride("margin_right", (int)(right + pad));
        margin.AddThemeConstantOverride("margin_bottom", (int)(bottom + pad));
    }

    // --- Phone layout: one column, pick above read. ---

    readonly Dictionary<string, Control> _phoneDetails = [];
    /// <summary>
    /// Per-species detail panels and their aptitude grids, filled by PhoneTile and PhoneDetails and
    /// cleared by BuildPhone.
    /// </summary>
    readonly Dictionary<string, GridContainer> _phoneAptitudes = [];
    /// <summary>
    /// Foot row holding the facility line and the choose button; null outside the phone layout,
    /// which tells RefreshPhone to skip it.
    /// </summary>
    HBoxContainer _phoneFoot;

    /// Portrait: the strip of starters, the detail for whoever leads beside its
    /// card, one decision at the foot - the wide window's order, top to bottom.
    void BuildPhone(VBoxContainer page)
    {
        // BuildUi does not clear these maps, so the phone build does it itself.
        _phoneDetails.Clear();
        _phoneAptitudes.Clear();
        page.AddThemeConstantOverride("separation", (int)P(8));
        page.AddChild(PhoneTopBar());

        var groups = _rules.StarterKeys;
        var body = CareerSetupScreen.HBox((int)P(8));
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        // Three come in a row that shares the width; more can take more than
        // fit at a legible size, so those scroll sideways instead.
        if (groups.Count <= 3)
        {
            body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            page.AddChild(body);
        }
        else
        {
            var scroll = new ScrollContainer
            {
                SizeFlagsVertical = SizeFlags.ExpandFill,
                VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
                MouseFilter = MouseFilterEnum.Pass,
            };
            page.AddChild(scroll);
            scroll.AddChild(body);
        }
        // The strip of cards, not a window, is the guide tip's target on the phone.
        _startersWin = body;
        foreach (var key in groups)
        {
            // Cards in a shared row stretch freely; in the scrolling strip each gets a minimum
            // width of P(170) instead.
            var card = PhoneTile(Sp(key), wide: groups.Count <= 3);
            body.AddChild(card);
        }
        // Where the cards and a detail outgrow the screen, that detail's
        // aptitudes drop their captions.
        if (groups.Count <= 3)
        {
            // Measured with every card's minimum width and the widest detail's: when strip plus
            // detail plus P(10) would exceed the safe width, that detail's aptitude captions are
            // dropped.
            float width = PhoneScreen.SafeRect(this, 8).Size.X;
            float cardWith = body.GetCombinedMinimumSize().X;
            foreach (var (key, detail) in _phoneDetails)
            {
                if (cardWith + detail.GetCombinedMinimumSize().X + P(10) > width &&
                    _phoneAptitudes.TryGetValue(key, out var aptitudes))
                    CareerSetupScreen.DropAptitudeCaptions(aptitudes);
            }
        }

        _phoneFoot = CareerSetupScreen.HBox((int)P(14));
        // The foot is at least P(56) tall and never below the theme's tap floor.
        _phoneFoot.CustomMinimumSize = new Vector2(0, Mathf.Max(P(56), CareerTheme.TapFloor));
        page.AddChild(_phoneFoot);

        // Refresh routes to RefreshPhone, which shows the selected detail and fills the foot.
        Refresh();
    }

    Control PhoneTopBar()
    {
        // A flow container, so title, subtitle and commons wrap onto new lines when the width runs
        // out.
        var row = CareerSetupScreen.Flow((int)P(14), (int)P(4));
        // Negative separation pulls the eyebrow and title closer together.
        var title = CareerSetupScreen.VBox(-(int)P(2));
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(title);
        title.AddChild(CareerTheme.Text(GameText.Get("starter.eyebrow"), CareerTheme.Label, F(11), CareerTheme.Readable(CareerTheme.Accent)));
        title.AddChild(CareerTheme.Text(GameText.Get("starter.title"), CareerTheme.Display, F(22)));
        // Beside the title, wrapped to two lines at most.
        var sub = CareerSetupScreen.Caption(GameText.Get("starter.sub"), F(12));
        sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sub.MaxLinesVisible = 2;
        sub.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        sub.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        sub.CustomMinimumSize = new Vector2(P(180), 0);
        row.AddChild(sub);
        // The commons that come along, as on the wide window's top bar.
        var with = CareerSetupScreen.VBox((int)P(2));
        with.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(with);
        with.AddChild(CareerSetupScreen.Caption(GameText.Get("starter.also"), F(11)));
        var commons = CareerSetupScreen.HBox((int)P(8));
        with.AddChild(commons);
        foreach (string key in _rules.Commons)
        {
            var s = Sp(key);
            var pair = CareerSetupScreen.HBox((int)P(4));
            commons.AddChild(pair);
            // A fixed portrait size, so the bar stays compact.
            pair.AddChild(CareerSetupScreen.PortraitFrame(s, 1, CareerTheme.TypeColor(s.Types[0]), side: (int)P(24)));
            var name = CareerTheme.Text(CareerSetupText.Name(s, CareerTheme.LabelSemi), CareerTheme.LabelSemi, F(12));
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            pair.AddChild(name);
        }
        return row;
    }

    CareerCard PhoneTile(Species s, bool wide)
    {
        // Each card holds its text column and, to its right, a hidden detail panel that shows
        // while the card is selected.
        var card = new CareerCard { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1 };
        if (!wide) card.CustomMinimumSize = new Vector2(P(170), 0);
        var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var (side, points) in new[] { ("left", 10), ("right", 10), ("top", 6), ("bottom", 10) })
            pad.AddThemeConstantOverride($"margin_{side}", (int)P(points));
        card.AddChild(pad);
        var col = CareerSetupScreen.HBox((int)P(10));
        pad.AddChild(col);

        // The text column takes the spare width.
        var text = CareerSetupScreen.VBox((int)P(3));
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        col.AddChild(text);

        var stage = new StarterStage { Species = s, SizeFlagsVertical = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(P(130), P(90)) };
        text.AddChild(stage);
        _stages[s.Key] = stage;

        var name = CareerSetupScreen.NameLabel(s, F(20), P(150));
        name.HorizontalAlignment = HorizontalAlignment.Center;
        text.AddChild(name);
        var types = CareerSetupScreen.HBox((int)P(4));
        types.Alignment = BoxContainer.AlignmentMode.Center;
        text.AddChild(types);
        foreach (var t in s.Types)
        {
            var tint = CareerTheme.TypeColor(t);
            types.AddChild(CareerTheme.Chip(GameText.TypeName(t).ToUpperInvariant(), tint, F(11),
                CareerTheme.TextOn(tint), (int)P(4)));
        }
        int best = (int)CareerSetup.BestStat(s);
        var strong = CareerTheme.Text(GameText.Format("starter.best-at", new KeywordArgs()
            .Set("stat", CareerScreenWords.StatName(best))), CareerTheme.Label, F(12),
            CareerTheme.Readable(CareerTheme.StatColors[best]));
        strong.HorizontalAlignment = HorizontalAlignment.Center;
        text.AddChild(strong);

        // Every card's detail is built once up front; selection only toggles visibility, where the
        // wide layout rebuilds its preview on each Refresh.
        var detail = PhoneDetails(s);
        detail.Visible = false;
        col.AddChild(detail);
        _phoneDetails[s.Key] = detail;
        card.Chosen += () => Select(s.Key);
        _tiles[s.Key] = card;
        return card;
    }

    /// One starter's numbers, shown beside its card while it leads. Scrolls
    /// inside itself while the card stays.
    Control PhoneDetails(Species s)
    {
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        var col = CareerSetupScreen.VBox((int)P(5));
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(col);

        // Same numbers as the wide preview, from a seed-0 run of this species, at phone sizes
        // scaled by P and F.
        var sim = CareerRun.Begin(_content, _pack, new CareerStart(s.Key, Seed: 0));
        col.AddChild(CareerSetupScreen.Caption(GameText.Get("starter.as-racer"), F(11)));
        var stats = new GridContainer { Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
        stats.AddThemeConstantOverride("h_separation", (int)P(6));
        stats.AddThemeConstantOverride("v_separation", (int)P(2));
        col.AddChild(stats);
        for (int stat = 0; stat < 5; stat++)
        {
            var tag = CareerTheme.Chip(CareerScreenWords.StatShort(stat), CareerTheme.StatColors[stat], F(11), Colors.White, (int)P(4));
            tag.CustomMinimumSize = new Vector2(P(36), 0);
            stats.AddChild(tag);
            var value = CareerTheme.Text(sim.State.Stats[stat].ToString(CultureInfo.InvariantCulture), CareerTheme.Data, F(15));
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.CustomMinimumSize = new Vector2(P(26), 0);
            stats.AddChild(value);
            stats.AddChild(CareerSetupScreen.GrowthLabel(sim.Growth[stat], F(11)));
        }
        var aptitudes = CareerSetupScreen.Aptitudes(s, true, pack: _pack,
            grades: _content.GradesFor(_pack));
        col.AddChild(aptitudes);
        // Kept so BuildPhone can drop the captions when this detail does not fit beside the cards.
        _phoneAptitudes[s.Key] = aptitudes;
        SignatureLook.AddPreview(col, _pack, s, _content.Scenario.Rules, width: 1,
            captionSize: F(11), nameSize: F(15), textSize: F(12),
            level: sim.SignatureLevelsOn ? sim.SignatureLevel : null);
        return scroll;
    }

    void RefreshPhone()
    {
        // Exactly the selected species' detail is visible, or none.
        foreach (var (key, detail) in _phoneDetails) detail.Visible = key == _selected;
        if (_phoneFoot == null) return;
        // The foot is rebuilt on each refresh: hint or facility line, then the button.
        CareerSetupScreen.Clear(_phoneFoot);
        Label line;
        if (_selected == null)
        {
            line = CareerTheme.Text(GameText.Get("starter.hint"), CareerTheme.LabelSemi, F(13), CareerTheme.Muted);
        }
        else
        {
            var s = Sp(_selected);
            var facility = CompanionCardInfo.For(_content, s, _rules.BondLevel).Facility;
            line = CareerTheme.Text(GameText.Format("starter.trains", new KeywordArgs()
                .Set("facility", CareerShown.Shown(facility))), CareerTheme.Label, F(13),
                CareerTheme.Readable(CareerTheme.StatColors[(int)facility.Stat]));
        }
        // Either line wraps to at most two lines and takes the width the button leaves.
        line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        line.MaxLinesVisible = 2;
        line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _phoneFoot.AddChild(line);

        var go = _selected == null
            ? CareerSetupScreen.MakeButton(GameText.Get("starter.choose-none"), true, F(18))
            : CareerSetupScreen.MakeButton(GameText.Format("starter.choose", new KeywordArgs()
                .Set("name", CareerSetupText.Name(Sp(_selected)).ToUpperInvariant())), true, F(18));
        go.CustomMinimumSize = new Vector2(P(230), Mathf.Max(P(56), CareerTheme.TapFloor));
        go.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        // With nothing picked the button stays disabled and unwired; otherwise it takes the
        // starter.
        if (_selected == null) go.Disabled = true;
        else go.Pressed += Choose;
        _phoneFoot.AddChild(go);
    }
}
