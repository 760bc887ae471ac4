using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>The trainer's own bag of held items: a rack of shelves, one per pocket.
/// <para>With a <see cref="Species"/> each held thing is read from that build's seat: what it
/// is for, toward which form, at which level or with which move. Without one, each held thing
/// names who among the trainer's species it fits.</para></summary>
public partial class CareerTrainerBag : Control
{
    public ContentPack Pack;
    public CareerContent Content;
    public CareerCollection Collection;
    /// <summary>The build asking (the register's own key, lowercase). Null: the trainer's bag.</summary>
    public string Species;

    private (bool W, int H, int O) _floorsBefore;
    private ScrollContainer _scroll;
    private bool _closing;

    public event Action Closed;
    public Control DoneButton { get; private set; }

    public static CareerTrainerBag Open(Node parent, ContentPack pack, CareerContent content,
        CareerCollection collection, string species)
    {
        var bag = new CareerTrainerBag { Pack = pack, Content = content, Collection = collection, Species = species };
        parent.AddChild(bag);
        return bag;
    }

    public override void _Ready()
    {
        // The floors in force before the bag opened are kept so that leaving the tree puts them
        // back, whichever way the bag is closed.
        _floorsBefore = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var veil = new ColorRect
        {
            Color = new Color(0.03f, 0.05f, 0.14f, 0.62f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(veil);

        bool phone = CareerTheme.Phone;
        var screen = GetViewportRect().Size;
        var margins = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        margins.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // On a wide screen the side inset grows to centre a window about 1080 wide, never under
        // 24: at 1920 across it is (1920 - 1080) / 2 = 420 each side.
        int inset = phone ? 10 : (int)Math.Max(24f, (screen.X - 1080f) / 2f);
        int vInset = phone ? 8 : 24;
        PhoneScreen.SafeMargins(margins, this, inset, vInset, inset, vInset);
        AddChild(margins);

        var win = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        win.AddThemeStyleboxOverride("panel", CareerTheme.Window(phone ? 18 : 24, phone ? 12 : 16));
        margins.AddChild(win);

        var page = VBox(phone ? 8 : 12);
        win.AddChild(page);
        page.AddChild(Head());

        // TM names must be known before the kept list is read, since rows and their moves are
        // drawn from it.
        CareerFindLook.KnowTms(Content, Pack);
        var kept = BagFits.Kept(Content, Collection, Species);

        _scroll = new ScrollContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
        };
        page.AddChild(_scroll);
        var shelves = VBox(phone ? 10 : 14);
        shelves.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _scroll.AddChild(shelves);

        // With nothing kept, one centred line stands in the scroll area in place of shelves.
        if (kept.Count == 0)
        {
            var none = Wrap(GameText.Get("bag.trainer.empty"), 18, CareerTheme.Muted);
            none.HorizontalAlignment = HorizontalAlignment.Center;
            none.CustomMinimumSize = new Vector2(0, 160);
            none.VerticalAlignment = VerticalAlignment.Center;
            shelves.AddChild(none);
        }

        // Two boxes across when the window is wide enough, one otherwise, so the names do not
        // wrap letter-by-letter.
        int columns = screen.X - 2 * inset >= 860 ? 2 : 1;
        // The owned list is built only for the trainer's view; a build's view reads each line from
        // its own seat and never looks at it.
        var owned = Species != null ? Array.Empty<string>() : Owned();
        foreach (var group in kept.GroupBy(k => k.Pocket))
        {
            shelves.AddChild(CareerTheme.Text(GameText.Get("camp.bag.pocket." + PocketKey(group.Key)),
                CareerTheme.Label, 15, CareerTheme.AccentText));
            var grid = new GridContainer
            {
                Columns = columns,
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            grid.AddThemeConstantOverride("h_separation", 10);
            grid.AddThemeConstantOverride("v_separation", 8);
            shelves.AddChild(grid);
            // The build's view reads in the order of what fits him soonest, so the thing doing
            // the work is the thing he sees first.
            var shelf = Species != null ? group.OrderBy(i => FitRank(i.Fit)) : group.AsEnumerable();
            foreach (var item in shelf)
                grid.AddChild(Row(item, owned));
        }

        var eval = Content.HaulRules;
        // The foot shows the largest per-ball allowance, or 0 when the rules list no balls, since
        // Max on an empty set would throw.
        int balls = eval.Bag is { Count: > 0 } bag ? eval.Bag.Values.Max() : 0;
        page.AddChild(Wrap(GameText.Format("camp.bag.foot", CareerTheme.Args(
            ("items", N(eval.Items)), ("balls", N(balls)))), 14, CareerTheme.Muted));

        // The bag starts fully clear and a little shrunk, and the tween in parallel fades it in
        // while the window springs to full size.
        Modulate = new Color(1f, 1f, 1f, 0f);
        // The window scales about its centre only if the pivot follows its size; the size is not
        // final until layout, so the pivot is reset on every resize rather than once here.
        win.Resized += () => win.PivotOffset = win.Size / 2f;
        win.Scale = new Vector2(0.97f, 0.97f);
        var tw = CreateTween().SetParallel();
        tw.TweenProperty(this, "modulate:a", 1.0, 0.15);
        tw.TweenProperty(win, "scale", Vector2.One, 0.18)
          .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    public override void _ExitTree() => CareerTheme.Restore(_floorsBefore);

    public override void _UnhandledInput(InputEvent e)
    {
        // Once closing has begun, input is ignored so a second press cannot start another fade or
        // free the node twice.
        if (_closing) return;
        if (Controls.Back(e) || Controls.Accept(e) || (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.B))
        { Close(); GetViewport().SetInputAsHandled(); return; }
        // Only up and down are claimed here; any other input is returned unhandled so others may
        // take it.
        if (Controls.Pressed(e, "up") || Controls.Pressed(e, "down"))
        { _scroll.ScrollVertical += Controls.Pressed(e, "up") ? -80 : 80; }
        else return;
        // A close marks the input handled itself and returns before this; here a scroll does.
        GetViewport().SetInputAsHandled();
    }

    public void Close()
    {
        // Close can come from the Done button and from a key in one frame; the flag makes it run
        // once, and Closed fires once, just before the node is freed.
        if (_closing) return;
        _closing = true;
        var tw = CreateTween();
        tw.TweenProperty(this, "modulate:a", 0.0, 0.14);
        // Closed is raised only after the fade ends, so listeners see the bag gone from view
        // before it leaves the tree.
        tw.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }

    // --- the head: its icon, its title, the Done button at the eye line ---------------

    private Control Head()
    {
        var row = HBox(16);
        row.AddChild(new CampBagIcon
        {
            CustomMinimumSize = new Vector2(52, 52),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });

        var words = VBox(0);
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(words);
        words.AddChild(CareerTheme.Text(GameText.Get("bag.trainer.title"),
            CareerTheme.Display, CareerTheme.Phone ? 30 : 36));
        words.AddChild(Wrap(Species != null
            ? GameText.Format("bag.trainer.sub-racer", CareerTheme.Args(("racer", GameText.SpeciesName(Pack, Species))))
            : GameText.Get("bag.trainer.sub"), 16, CareerTheme.Muted));

        var done = CareerSetupScreen.MakeButton(GameText.Get("lure.done"), main: true, fontSize: 22);
        done.CustomMinimumSize = new Vector2(170, CareerTheme.Tap(64));
        done.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        done.Pressed += Close;
        row.AddChild(done);
        DoneButton = done;
        return row;
    }

    // --- one held thing: its icon, what it is, what it is for -------------------------

    /// <summary>One thing held, at a glance: its icon, its name and count, and a line on what it
    /// is for: from the build's seat when there is a build, otherwise who among the trainer's
    /// species it fits.</summary>
    private Control Row(KeptItem item, IReadOnlyList<string> owned)
    {
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeStyleboxOverride("panel", CareerTheme.Box(
            CareerTheme.Skin.Light ? new Color(CareerTheme.Inset, 0.55f) : new Color(CareerTheme.Inset, 0.60f),
            padX: 12, padY: 8, radius: 10));
        var row = HBox(12);
        box.AddChild(row);

        // Balls draw their own icon from the ball key; every other kind shares the item icon, told
        // apart by kind.
        var icon = item.Kind == "ball"
            ? (Control)new CareerBallIcon { Ball = CareerWildLook.BallKey(item.Key) }
            : new CareerItemIcon { Item = item.Key, Kind = item.Kind };
        icon.CustomMinimumSize = new Vector2(40, 40);
        icon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(icon);

        var words = VBox(2);
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        words.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(words);
        var name = HBox(8);
        words.AddChild(name);
        var title = CareerTheme.Text(ItemName(item), CareerTheme.Label, 18, CareerTheme.Ink);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // A long name is cut with an ellipsis so the count beside it is never pushed off the row.
        title.ClipText = true;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        name.AddChild(title);
        name.AddChild(CareerTheme.Text(GameText.Format("camp.bag.count",
            CareerTheme.Args(("n", N(item.Count)))), CareerTheme.Label, 18, CareerTheme.Ink));
        var (line, good) = Species != null ? FitLine(item) : WhoLine(item, owned);
        words.AddChild(Wrap(line, 15, good ? CareerTheme.GoodText : CareerTheme.Muted));
        return box;
    }

    /// <summary>What the held thing is for, from THIS build's seat: a stone toward its form, a
    /// TM toward its move, the everstone against the change. <c>Fits</c> is whether the line
    /// is drawn in the good ink.</summary>
    private (string Line, bool Fits) FitLine(KeptItem item)
    {
        var size = GameText.SpeciesName(Pack, Species);
        if (item.Kind == "ball")
            return (GameText.Get("bag.trainer.fit.ball"), false);
        // A thing with no fit reads as none, so the keys below fall through to their none lines.
        var fit = item.Fit ?? BagFit.None;
        var args = CareerTheme.Args(
            ("racer", size), ("to", SpeciesName(fit.To)), ("via", SpeciesName(fit.Via)),
            ("level", N(fit.Level)), ("move", MoveName(item)));
        string key;
        // The order of tests matters: a fit now wins over a fit through another form, and anything
        // neither ball, stone nor TM falls to the everstone lines.
        if (item.Kind == "stone" && fit.When == BagWhen.Now)
            key = "bag.trainer.fit.stone-now";
        else if (item.Kind == "stone" && fit.Via != null)
            key = "bag.trainer.fit.stone-via";
        else if (item.Kind == "stone")
            key = "bag.trainer.fit.stone-none";
        else if (item.Kind == "tm" && fit.When == BagWhen.Now)
            key = "bag.trainer.fit.tm-now";
        else if (item.Kind == "tm" && fit.Via != null)
            key = "bag.trainer.fit.tm-via";
        else if (item.Kind == "tm")
            key = "bag.trainer.fit.tm-none";
        else if (item.Kind == "everstone" && fit.When == BagWhen.Later)
            key = "bag.trainer.fit.everstone";
        else
            key = "bag.trainer.fit.everstone-none";
        // The ink follows the fit's own verdict, not which line was chosen.
        return (GameText.Format(key, args), fit.Fits);
    }

    /// <summary>Who among the trainer's species this thing fits: those it fits directly first,
    /// then those it fits through another form; three named, and how many more.</summary>
    private (string Line, bool Fits) WhoLine(KeptItem item, IReadOnlyList<string> owned)
    {
        if (item.Kind == "ball")
            return (GameText.Get("bag.trainer.fit.ball"), false);
        if (item.Kind == "everstone")
            return (GameText.Get("bag.trainer.who-everstone"), false);
        var fits = owned.Select(s => (Key: s, Fit: BagFits.For(Content, s, item.Key)))
            .Where(x => x.Fit.Fits)
            .OrderBy(x => x.Fit.Via != null ? 1 : 0)
            .ToList();
        if (fits.Count == 0)
            return (GameText.Get("bag.trainer.who-none"), false);
        string List(IEnumerable<(string Key, BagFit Fit)> xs) => GameText.List(xs.Select(x =>
            x.Fit.Via == null
                ? GameText.SpeciesName(Pack, x.Key)
                : GameText.Format("bag.trainer.who-as", CareerTheme.Args(
                    ("racer", GameText.SpeciesName(Pack, x.Key)),
                    ("via", GameText.SpeciesName(Pack, x.Fit.Via))))).ToList());
        string line;
        // Three or fewer are all named; with five fits the line names three and says 2 more.
        if (fits.Count <= 3)
            line = List(fits.Take(3));
        else
        {
            // More than three do not fit beside a name and a count: three, and how many more.
            line = GameText.Format("bag.trainer.who-more", CareerTheme.Args(
                ("list", List(fits.Take(3))), ("n", N(fits.Count - 3))));
        }
        return (GameText.Format("bag.trainer.who",
            CareerTheme.Args(("list", line))), true);
    }

    /// <summary>Every species this career has taken, that the content pack still knows.</summary>
    private IReadOnlyList<string> Owned() => Collection.Shown(Pack).Select(e => e.Species)
        .Distinct().Where(s => Pack.FindSpecies(s) != null).ToArray();

    /// <summary>A ball by its label, a TM by its own name, anything else by its item name.</summary>
    private static string ItemName(KeptItem i)
    {
        if (i.Kind == "ball") return CareerWildLook.BallLabel(i.Name, i.Key);
        if (i.Kind == "tm") return i.Name;
        return GameText.Name("item", i.Key, i.Name);
    }

    /// <summary>A TM's move, from the content pack (the rules file names the move's own key).
    /// Empty when the pack has no such move.</summary>
    private string MoveName(KeptItem i)
    {
        var move = Content.WildRules.FindRule.Item(i.Key)?.Move;
        // A TM whose rule names no move, or a move the pack lacks, yields an empty name rather
        // than a failure.
        var found = move == null ? null : Pack.Moves.FirstOrDefault(m => m.Key == move);
        return found == null ? "" : GameText.Name(found);
    }

    /// <summary>A species the content pack knows, by its own name; empty for none.</summary>
    private string SpeciesName(string key) => key == null ? "" : GameText.SpeciesName(Pack, key);

    /// <summary>A held thing's standing for the build: fits now, then later, then through
    /// another form, then the rest.</summary>
    private static int FitRank(BagFit fit) => fit switch
    {
        { When: BagWhen.Now } => 0,
        { When: BagWhen.Later } => 1,
        { Via: not null } => 2,
        _ => 3,
    };

    /// <summary>Which shelf an item sits on, as the dictionary keys it.</summary>
    private static string PocketKey(BagPocket p) => p switch
    {
        BagPocket.Evolution => "evolution",
        BagPocket.Tms => "tms",
        BagPocket.Held => "held",
        _ => "balls",
    };

    /// <summary>
    /// Counts are written in the invariant culture so digits do not change with the player's
    /// locale.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    // --- small layout kits ------------------------------------------------------------

    private static Label Wrap(string text, int size, Color color)
    {
        var l = CareerTheme.Text(text, CareerTheme.Label, size, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }
    private static VBoxContainer VBox(int sep) { var b = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; b.AddThemeConstantOverride("separation", sep); return b; }
    private static HBoxContainer HBox(int sep) { var b = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; b.AddThemeConstantOverride("separation", sep); return b; }
}
