/*
 * Draws a full-screen skill shop for a career run and sends purchases back to the run. `_Ready`
 * builds a fixed frame: header, next-race panel, column heads, a scrolling list of rows and a
 * footer. `Judge` then asks `ShopRace`, `ShopJudge` and `ShopWorth` about the next race and the
 * one after, and `Fill` rebuilds one row per judgement. The replay jobs report worth numbers over
 * time. `_Process` pumps them each frame, patches worth cells as numbers arrive, and calls `Fill`
 * again once the next-race job finishes so the list can sort. `Current` points at the live shop
 * from `_Ready` to `_ExitTree`; `Close` fades out, raises `Closed` and frees the node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// The skill shop. It covers the whole screen, fades in over the camp and fades out again when
// closed.
//
// UI only. ShopRace/ShopJudge/ShopWorth/SkillReady do the thinking; this draws it.
public partial class CampShop : Control
{
    /// <summary>
    /// Name colour for gold skills on a dark skin; `Row` picks a darker gold for light skins.
    /// </summary>
    static readonly Color Gold = new("ffc83d");

    /// <summary>
    /// Every part of the screen reads from this run: its state, content pack, shop offers and the
    /// purchase call.
    /// </summary>
    public required CareerRun Run;
    /// <summary>
    /// The racer shown on the header plate; its first type sets the plate's ring colour, so `Types`
    /// must not be empty.
    /// </summary>
    public required Species Keeper;
    /// <summary>
    /// Raised after each purchase, before the shop rejudges and rebuilds its rows.
    /// </summary>
    public event System.Action<SkillPurchase>? Bought;
    /// <summary>
    /// Raised once, at the end of the fade-out, just before the node is queued for freeing.
    /// </summary>
    public event System.Action? Closed;

    // The open shop. Null while the shop is closed; a fresh one sets it in _Ready.
    public static CampShop? Current { get; private set; }

    /// <summary>
    /// The shopkeeper line in the header; `RoomForLine` may move it under the title, and `Buy`
    /// rewrites it.
    /// </summary>
    Label _line = null!;
    Label _points = null!;
    Label _learned = null!;
    VBoxContainer _rows = null!;
    ScrollContainer _scroll = null!;
    HBoxContainer _status = null!;
    PanelContainer _context = null!;
    /// <summary>
    /// Set once by `Close`; it blocks a second close and ends `RoomForLine`'s wait early.
    /// </summary>
    bool _closing;

    (bool Windowed, int Width, int Height) _floors;
    /// <summary>
    /// The next race and its replay job; both are null when `ShopRace.For` finds no race.
    /// </summary>
    ShopRace? _race;
    SkillWorthJob? _job;
    /// <summary>
    /// The race after the next one and its replay job, judged separately from `_race`.
    /// </summary>
    ShopRace? _after;
    SkillWorthJob? _afterJob;
    /// <summary>
    /// Rows in the order last drawn; `_Process` walks this list and merges in new worth numbers.
    /// </summary>
    IReadOnlyList<ShopJudgement> _judged = [];
    /// <summary>
    /// After-race judgements keyed by skill key; `ToDictionary` needs each key to be unique.
    /// </summary>
    System.Collections.Generic.Dictionary<string, ShopJudgement> _afterJudged = new();
    /// <summary>
    /// Keys whose after-race cell already shows a final result, either never used or a number, so
    /// `_Process` stops refilling them.
    /// </summary>
    readonly System.Collections.Generic.HashSet<string> _afterShown = [];
    /// <summary>
    /// The `Done` count `Status` last drew; -1 makes the next `Status` call redraw whatever the job
    /// reports.
    /// </summary>
    int _shownDone = -1;
    /// <summary>
    /// True once `Fill` has sorted with every count in; `_Process` uses it to run the sorting
    /// rebuild exactly once.
    /// </summary>
    bool _sorted;
    /// <summary>
    /// Skill keys in the last sorted order, used to keep rows still while replays are running.
    /// </summary>
    List<string> _order = [];
    /// <summary>
    /// These lookups are cleared and refilled by every `Fill`, so they only hold widgets from the
    /// current rebuild.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, VBoxContainer> _worthCells = new();
    readonly System.Collections.Generic.Dictionary<string, Control> _rowPanels = new();
    readonly System.Collections.Generic.Dictionary<string, Button> _buys = new();
    readonly List<CanvasItem> _dots = [];
    /// <summary>
    /// Font size of the next-race worth number; `RoomForLine` also uses it as the smallest size a
    /// shrunk title may take.
    /// </summary>
    const int WorthSize = 26;
    const int AfterSize = 19;
    /// <summary>
    /// Seconds since the shop started processing; it drives the pulse of the loading dots.
    /// </summary>
    double _clock;
    /// <summary>
    /// `Build` replaces this with a new stretched array and never writes into it, so `Columns`
    /// keeps the base widths that `WhenChip` measures against.
    /// </summary>
    int[] _cols = Columns;
    public bool Sorted => _sorted;
    public ShopRace? Race => _race;
    public IReadOnlyList<ShopJudgement> Judged => _judged;

    // Which skills are on this screen and where they are, so other screens can point at a row.
    public Control? RowOf(string key)
    {
        // Returns null for an unknown key or for a row already freed by a rebuild.
        return _rowPanels.TryGetValue(key, out Control row) && GodotObject.IsInstanceValid(row) ? row : null;
    }

    public void ShowRow(string key)
    {
        // Scrolls the list so the row is visible; does nothing when the row isn't there.
        if (RowOf(key) is { } row) _scroll.EnsureControlVisible(row);
    }

    /// <summary>
    /// Base widths in index order: skill, when, fit, worth, ready, price, matching the heads in
    /// `ColumnHeads`.
    /// </summary>
    static readonly int[] Columns = [260, 222, 266, 166, 72, 154];
    // How the width a phone gives beyond Columns is shared out, in percent per column.
    static readonly int[] Stretch = [25, 15, 25, 35, 0, 0];
    /// <summary>
    /// Space between cells; the rows and the column heads both use it, so they line up.
    /// </summary>
    static int Gap => CareerTheme.Phone ? 8 : 12;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds a skill's one-line summary from up to three sources: effect bits joined pairwise, a
    /// list of conditions, and extra lines for uses, upgrades, partner and inherited signature. The
    /// result joins them with " · ". Only fields that differ from neutral add text: `Speed` 0,
    /// `Heal` 0, `Slow` 0 and `Drain` 100 add nothing.
    /// </summary>
    public static string Describe(SkillInfo s, ContentPack pack)
    {
        // Signed percent text, so a positive value and a negative one read differently.
        static string Pct(int o)
        {
            return CareerTheme.Signed(o);
        }

        List<string> bits = [];
        if (s.Passive)
        {
            // A passive's speed reads as all-race when `When` is empty, and as a late-race bonus
            // otherwise.
            if (s.Speed != 0) bits.Add(GameText.Format(s.When == "" ? "camp.shop.describe.speed-all" : "camp.shop.describe.speed-late", new KeywordArgs().Set("pct", Pct(s.Speed))));
            // Passive drain shows as a change from 100: `Drain` 80 passes -20 to `Signed`.
            if (s.Drain != 100) bits.Add(GameText.Format("camp.shop.describe.drain-all", new KeywordArgs().Set("pct", Pct(s.Drain - 100))));
        }
        else
        {
            // Seconds use the invariant culture, so "1.5" never becomes "1,5"; a null conversion
            // becomes empty text.
            string secs = Convert.ToString(s.Seconds, CultureInfo.InvariantCulture) ?? "";
            if (s.Speed != 0) bits.Add(GameText.Format("camp.shop.describe.speed-for", new KeywordArgs().Set("pct", Pct(s.Speed)).Set("seconds", secs)));
            if (s.Heal != 0) bits.Add(GameText.Format("camp.shop.describe.heals", new KeywordArgs().Set("pct", s.Heal.ToString(Inv))));
            if (s.Slow != 0) bits.Add(GameText.Format("camp.shop.describe.slows", new KeywordArgs().Set("range", Convert.ToString(s.Range, CultureInfo.InvariantCulture) ?? "").Set("pct", s.Slow.ToString(Inv)).Set("seconds", secs)));
            // An active's drain note appears only when it also changes speed, and it shows the raw
            // `Drain` value rather than the change from 100.
            if (s.Drain != 100 && s.Speed != 0) bits.Add(GameText.Format("camp.shop.describe.drain-meanwhile", new KeywordArgs().Set("pct", s.Drain.ToString(Inv))));
        }

        List<string> only = [];
        // Known style codes map to text keys; an unknown code falls through and is shown as it is.
        if (s.Style != null) only.Add(s.Style switch { "frontRunner" => GameText.Get("camp.shop.only.front-runner"), "paceChaser" => GameText.Get("camp.shop.only.pace-chaser"), "lateSurger" => GameText.Get("camp.shop.only.late-surger"), "endCloser" => GameText.Get("camp.shop.only.end-closer"), _ => s.Style });
        if (s.Distance != null) only.Add(s.Distance switch { "sprint" => GameText.Get("camp.shop.only.sprint"), "mile" => GameText.Get("camp.shop.only.mile"), "medium" => GameText.Get("camp.shop.only.medium"), "long" => GameText.Get("camp.shop.only.long"), _ => s.Distance });
        if (s.Weather != null) only.Add(s.Weather switch { "rain" => GameText.Get("camp.shop.only.rain"), "sun" => GameText.Get("camp.shop.only.sun"), "sandstorm" => GameText.Get("camp.shop.only.sandstorm"), "snow" => GameText.Get("camp.shop.only.snow"), _ => s.Weather });
        // Handedness is matched without regard to case; other values are shown raw.
        if (s.Handed != null) only.Add(s.Handed.ToLowerInvariant() switch { "left" => GameText.Get("camp.shop.only.left-handed"), "right" => GameText.Get("camp.shop.only.right-handed"), _ => s.Handed });
        // The venue name comes from a key built from the venue code, inside a venue sentence.
        if (s.Venue != null) only.Add(GameText.Format("camp.shop.only.venue", new KeywordArgs().Set("venue", GameText.Get("shop.venue." + s.Venue))));

        // `Aggregate` folds from the left, so bits a, b, c become join(join(a, b), c); no bits
        // gives an empty string.
        string joined = bits.Count == 0 ? "" : bits.Aggregate((a, b) => GameText.Format("camp.shop.describe.join", new KeywordArgs().Set("a", a).Set("b", b)));
        // Capitalises the first letter of the joined sentence; the length check guards the empty
        // case.
        if (joined.Length > 0) joined = char.ToUpperInvariant(joined[0]) + joined[1..];

        List<string> lines = [];
        if (joined.Length > 0) lines.Add(joined);
        if (only.Count > 0) lines.Add(GameText.Format("camp.shop.describe.only", new KeywordArgs().Set("list", GameText.List(only, false))));
        // Only actives with more than one use get a uses line; passives never do.
        if (!s.Passive && s.Uses > 1) lines.Add(GameText.Format("camp.shop.describe.uses", new KeywordArgs().Set("n", s.Uses.ToString(Inv))));
        // The replaces line appears only when the upgraded skill exists in the pack; an unknown
        // key adds nothing.
        if (s.Upgrades != null && pack.Skills.TryGetValue(s.Upgrades, out SkillInfo replaced)) lines.Add(GameText.Format("camp.shop.describe.replaces", new KeywordArgs().Set("skill", GameText.Name(replaced))));
        if (s.Partner != null) lines.Add(GameText.Format("camp.shop.describe.star", new KeywordArgs().Set("partner", GameText.SpeciesName(pack, s.Partner))));
        // Falls back to `InheritsName`, then to the raw key, when the signature has no text entry.
        if (s.Inherits != null) lines.Add(GameText.Format("camp.shop.describe.inherited", new KeywordArgs().Set("signature", GameText.Content(ContentKeys.Key("signature", s.Inherits, "name"), s.InheritsName ?? s.Inherits))));
        // Joins the lines with " · "; a skill with nothing to say returns an empty string.
        return string.Join(" · ", lines);
    }

    /// <summary>
    /// Loads a font from the content fonts folder by file name.
    /// </summary>
    static Font F(string file) => GD.Load<Font>("res://content/fonts/" + file);

    /// <summary>
    /// The order matters. The window settings and theme are applied before `Build`, so widgets
    /// measure under them. `Build` creates `_line`, `_context` and `_rows` before anything writes
    /// to them. `Judge` runs last because it fills the context panel and the rows.
    /// </summary>
    public override void _Ready()
    {
        // Set first, so other screens can find this shop as soon as it is ready.
        Current = this;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        _floors = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        Build();

        int points = Run.State.SkillPoints;
        // The cheapest offer still open, neither learned nor replaced; null when every offer is
        // taken.
        ShopSkill affordable = Run.Shop().Where(s => !s.Learned && !s.Replaced).OrderBy(s => s.Price).FirstOrDefault();
        // Picks the greeting. With 0 points it is the broke line. If the cheapest open offer costs
        // more than the points, it is the save line naming that price: 3 points and a cheapest
        // price of 5 gives the save line with 5. Otherwise, including when nothing is left to buy,
        // it is the plain welcome.
        _line.Text = points <= 0 ? GameText.Get("camp.shop.welcome-broke") : affordable != null && affordable.Price > points
            ? GameText.Format("camp.shop.welcome-save", new KeywordArgs().Set("price", GameText.Format("camp.shop.price", new KeywordArgs().Set("price", affordable.Price.ToString(Inv)))))
            : GameText.Get("camp.shop.welcome");

        Judge();
        // Starts fully transparent and tweens alpha to 1 over 0.15 seconds.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1f, 0.15);
    }


    /// <summary>
    /// Clears `Current` only if it still points here, so a newer shop that already took over is not
    /// cleared.
    /// </summary>
    public override void _ExitTree()
    {
        if (Current == this) Current = null;
        CareerTheme.Restore(_floors);
    }
    /// <summary>
    /// Children draw in the order added: backdrop first, then the faint watermark, then the frame
    /// holding all the content.
    /// </summary>
    void Build()
    {
        TextureRect back = new()
        {
            Texture = new GradientTexture2D
            {
                Gradient = new Gradient { Colors = [CareerTheme.BackdropTop, CareerTheme.BackdropBottom], Offsets = [0f, 1f] },
                FillFrom = new Vector2(0, 0),
                FillTo = new Vector2(0, 1),
                Width = 4,
                Height = 64,
            },
            StretchMode = TextureRect.StretchModeEnum.Scale,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The gradient backdrop goes through `CampLayout.Bleed` and ignores the mouse, so clicks
        // reach the content above.
        AddChild(CampLayout.Bleed(back));

        // The watermark is ink at very low alpha, slightly lower on light skins.
        Label watermark = CareerTheme.Text(GameText.Get("camp.shop.watermark"), CareerTheme.Display, 230,
            new Color(CareerTheme.Ink, CareerTheme.Skin.Light ? 0.045f : 0.06f));
        watermark.Position = new Vector2(560, 470);
        AddChild(watermark);

        MarginContainer frame = new() { MouseFilter = MouseFilterEnum.Ignore };
        frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // On a phone the frame keeps to the safe area, and any width beyond the frame is shared
        // out among the columns by Stretch.
        float overTop = 0f;
        float overBottom = 0f;
        if (CareerTheme.Phone)
        {
            Rect2 safe = PhoneScreen.SafeRect(this, 0);
            Rect2 window = CampLayout.ScreenIn(this);
            // How far the safe area sits inside the window at top and bottom, clamped so an
            // overhang never goes negative.
            float top = Mathf.Max(0, safe.Position.Y - window.Position.Y);
            float bottom = Mathf.Max(0, window.End.Y - safe.End.Y);
            overTop = top;
            overBottom = bottom;
            // The width the safe area has beyond the frame's design width; this can be negative on
            // a narrow screen.
            int extra = Mathf.FloorToInt(safe.Size.X - CampLayout.FrameSize.X);
            // The frame moves into the safe area if there is spare width, or if the safe area is
            // narrower than the window. Only spare width stretches the columns.
            if (extra > 0 || safe.Size.X < window.Size.X)
            {
                frame.OffsetLeft = Mathf.Round(safe.Position.X);
                frame.OffsetRight = Mathf.Round(safe.End.X - CampLayout.FrameSize.X);
                // Each column gains its `Stretch` share of the extra width, cut down to whole
                // pixels. With 100 spare pixels the widths become 285, 237, 291, 201, 72 and 154.
                _cols = Columns.Select((w, i) => w + (int)(extra * Stretch[i] / 100f)).ToArray();
            }
        }
        // Top and bottom margins grow by the safe-area overhang, rounded up, so content stays
        // clear of notches and bars.
        foreach ((string side, int pad) in new[] { ("left", 18), ("right", 18), ("top", 12 + Mathf.CeilToInt(overTop)), ("bottom", 10 + Mathf.CeilToInt(overBottom)) })
        {
            frame.AddThemeConstantOverride("margin_" + side, pad);
        }
        AddChild(frame);

        VBoxContainer stack = VBox(8);
        frame.AddChild(stack);

        stack.AddChild(Header());

        _context = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        _context.AddThemeStyleboxOverride("panel", CareerTheme.Window(12, 6));
        // What the next race asks for is the first thing under the header.
        stack.AddChild(_context);

        stack.AddChild(ColumnHeads());

        // Only vertical scrolling; rows must fit the width, which is why wide text wraps rather
        // than widening a cell.
        _scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        stack.AddChild(_scroll);

        _rows = VBox(8);
        _rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(_rows);

        // The footer holds the learned list on the left and the replay status on the right;
        // `FootFit` can change their shares.
        HBoxContainer footer = HBox(12);
        stack.AddChild(footer);
        _learned = CareerTheme.Text("", CareerTheme.LabelSemi, 17, CareerTheme.Ink);
        _learned.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _learned.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _learned.VerticalAlignment = VerticalAlignment.Center;
        footer.AddChild(_learned);
        _status = HBox(10);
        _status.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // On a phone the status takes two shares of the footer width to the learned list's one.
        if (CareerTheme.Phone) (_status.SizeFlagsHorizontal, _status.SizeFlagsStretchRatio) = (SizeFlags.ExpandFill, 2f);
        footer.AddChild(_status);
    }

    /// <summary>
    /// Lays out, left to right: the racer plate, eyebrow and title, the shopkeeper line box, the
    /// points wallet and the close button.
    /// </summary>
    Control Header()
    {
        HBoxContainer bar = HBox(16);
        bar.CustomMinimumSize = new Vector2(0, 84);

        // The racer you're buying skills for, on a plate ringed in its type colour.
        PanelContainer plate = new()
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Ring colour comes from the keeper's first type; the face colour is fixed.
        var face = CareerTheme.Box(new Color("d9f2c7"), CareerTheme.TypeColor(Keeper.Types[0]), 3, 3, radius: 14);
        face.SetBorderWidthAll(3);
        plate.AddThemeStyleboxOverride("panel", face);
        plate.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(Keeper),
            CustomMinimumSize = new Vector2(74, 74),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspect,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        bar.AddChild(plate);

        VBoxContainer titles = VBox(0);
        titles.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(titles);
        Label eyebrow = CareerTheme.Text(GameText.Get("shop.eyebrow").ToUpperInvariant(), CareerTheme.Label, 17, CareerTheme.Readable(CareerTheme.Accent));
        titles.AddChild(eyebrow);
        Label name = CareerTheme.Text(GameText.Get("shop.title").ToUpperInvariant(), CareerTheme.Display, CareerTheme.Phone ? 36 : 44, CareerTheme.Ink);
        titles.AddChild(name);

        PanelContainer reply = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        reply.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 14, 8, radius: 10));
        bar.AddChild(reply);
        // The shopkeeper line uses its own pixel font at the smaller worth size, and wraps inside
        // the reply box.
        _line = CareerTheme.Text("", F("DotGothic16-Regular.ttf"), AfterSize, CareerTheme.Ink);
        _line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        reply.AddChild(_line);

        // We can't tell whether the line fits until it's laid out with the rest of the header,
        // so RoomForLine checks once the frames have passed.
        if (!CareerTheme.Phone)
        {
            // On desktop the reply box's final width is checked after layout; phones keep the line
            // where it is.
            RoomForLine(reply, titles, eyebrow, name);
        }

        PanelContainer points = new()
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        points.AddThemeStyleboxOverride("panel", CareerTheme.Window(16, 8));
        bar.AddChild(points);
        HBoxContainer wallet = HBox(10);
        points.AddChild(wallet);
        KeywordLine pointsLabel = Line(GameText.Get("shop.points"), CareerTheme.Label, 17, CareerTheme.Muted);
        pointsLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        wallet.AddChild(pointsLabel);
        Color gold = CareerTheme.GoldText;
        // The points figure starts empty; `Fill` writes it on every rebuild.
        _points = CareerTheme.Text("", CareerTheme.Data, 38, gold);
        wallet.AddChild(_points);
        Label unit = CareerTheme.Text(GameText.Get("camp.shop.sp"), CareerTheme.Label, 18, gold);
        unit.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        wallet.AddChild(unit);

        // The close button uses a different text key on phones, and it runs `Close`.
        Button shut = ShopButton(GameText.Get(CareerTheme.Phone ? "camp.picker.back" : "camp.sheet.back"), CareerTheme.WindowFill, CareerTheme.Ink, 18);
        shut.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        shut.Pressed += Close;
        bar.AddChild(shut);
        return bar;
    }

    // Waits two frames for the header to lay out. If the reply box is left narrower than 260px,
    // the line moves under the title instead and the eyebrow makes room for it.
    async void RoomForLine(Control say, BoxContainer title, Control eyebrow, Label name)
    {
        for (int i = 0; i < 2; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // Stops if the shop is closing, freed, out of the tree, or the reply box is gone,
            // since touching freed nodes would throw.
            if (_closing || !GodotObject.IsInstanceValid(this) || !IsInsideTree() || !GodotObject.IsInstanceValid(say)) return;
        }

        // At 260 pixels or wider the line stays where it is.
        if (say.Size.X >= 260) return;

        // Moves `_line` under the title, hides the empty reply box and the eyebrow, and lets the
        // title column take the freed width.
        say.RemoveChild(_line);
        say.Visible = false;
        eyebrow.Visible = false;
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.AddChild(_line);

        // A title that doesn't fit the column gets smaller instead of overflowing.
        name.ClipText = true;
        // Refits the title whenever the column resizes, between 44 and `WorthSize`; a width of 1
        // or less is skipped because it is not laid out yet.
        title.Resized += () =>
        {
            if (title.Size.X > 1) CareerTheme.Fit(name, title.Size.X, 44, WorthSize);
        };
    }

    // Who is racing, how ready their skills are, and what the next race is.
    void FillContext()
    {
        foreach (Node child in _context.GetChildren(false))
        {
            child.QueueFree();
        }

        HBoxContainer cell = HBox(12);
        _context.AddChild(cell);
        PanelContainer badge = new()
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        badge.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 2, 2, radius: 8));
        // Shows the run's own species, shiny if the run started shiny; it can differ from the
        // header's `Keeper`.
        badge.AddChild(new TextureRect
        {
            Texture = CareerArt.Portrait(Run.Species, Run.Start.Shiny),
            CustomMinimumSize = new Vector2(42, 42),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspect,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        cell.AddChild(badge);
        Label racer = CareerTheme.Text(GameText.Name(Run.Species), CareerTheme.Display, 22, CareerTheme.Ink);
        racer.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cell.AddChild(racer);
        ShopRace race = _race;
        // With no next race the panel stops at the badge and the name.
        if (race == null) return;

        // The running style the racer would use in this race, at index 0, shown as a keyword chip.
        RunningStyle style = SkillReady.RacedStyle(Run.Pack, race.Setup, 0);
        cell.AddChild(KeywordChip(RaceSimulator.StyleKey(style), null, true));

        // Focus and the chance it gives each skill to be ready.
        int ready = SkillTriggers.ReadyChance(SkillReady.Focus(Run.Pack, race.Setup, 0));
        // The fifth stat is shown as the focus value; the keyword context also answers the focus
        // and skills-ready help cards with the same numbers.
        KeywordArgs focusArgs = new KeywordArgs().Set("focus", Run.State.Stats[4].ToString(Inv));
        KeywordLine focus = Line(GameText.Get("shop.focus"), CareerTheme.LabelSemi, 18, CareerTheme.Muted, focusArgs, new KeywordContext(id => id switch
        {
            "focus" => new KeywordArgs().Set("value", Run.State.Stats[4].ToString(Inv)).Set("ready", $"{ready}%", Tone.Good),
            "skills-ready" => new KeywordArgs().Set("ready", $"{ready}%", Tone.Good),
            _ => null,
        }));
        focus.Wrap = false;
        focus.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cell.AddChild(focus);

        cell.AddChild(new VSeparator { MouseFilter = MouseFilterEnum.Ignore });

        // A goal race gets an accent tag; a non-goal race gets a warning tag, plus the no-goal
        // line at the end.
        cell.AddChild(Tag(GameText.Get(race.Goal ? "shop.next-goal" : "shop.next-race").ToUpperInvariant(), race.Goal ? CareerTheme.Accent : CareerTheme.Warn));

        VBoxContainer said = VBox(0);
        said.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        said.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        cell.AddChild(said);
        said.AddChild(CareerTheme.Text(CareerShown.Shown(race.Race), CareerTheme.Display, 22, CareerTheme.Ink));

        // One quiet line of what it will run with: the turn, the length and distance class, how
        // many bends and hazards there are, how long the final stretch is, and the weather.
        Course course = Run.Pack.GetCourse(race.Setup.CourseKey);
        KeywordArgs args = new KeywordArgs()
            .Set("turn", race.Race.Turn.ToString(Inv))
            .Set("metres", course.Length.ToString(Inv))
            .Set("distance", GameText.Get("race.distance." + course.DistanceClass.ToString().ToLowerInvariant()))
            .Set("bends", course.Segments.Count(g => g.Bend != 0 && g.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final).ToString(Inv))
            .Set("hazards", course.Segments.Count(g => g.Kind == SegmentKind.Hazard).ToString(Inv))
            .Set("final", course.Segments.Where(g => g.Kind == SegmentKind.Final).Sum(g => g.Length).ToString(Inv))
            .Set("weather", GameText.Get("shop.weather." + race.Setup.Weather.ToString().ToLowerInvariant()));
        var facts = Line(GameText.Get("shop.race.facts"), CareerTheme.LabelSemi, 16, CareerTheme.Muted, args);
        facts.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        said.AddChild(facts);
        if (!race.Goal) said.AddChild(CareerTheme.Text(GameText.Get("shop.no-goal"), CareerTheme.LabelSemi, 16, CareerTheme.Readable(CareerTheme.Warn)));
    }

    // One header per column, laid out on the same cells as the rows.
    Control ColumnHeads()
    {
        HBoxContainer bar = HBox(Gap);
        MarginContainer inset = new() { MouseFilter = MouseFilterEnum.Ignore };
        inset.AddThemeConstantOverride("margin_left", 22);
        inset.AddThemeConstantOverride("margin_right", 24);
        inset.AddChild(bar);

        string[] names = ["shop.col.skill", "shop.col.when", "shop.col.fit", "shop.col.worth", "shop.col.ready", "shop.col.price"];
        for (int i = 0; i < names.Length; i++)
        {
            string text = GameText.Get(names[i]);

            // A header whose text is a keyword becomes a link to that keyword's help.
            Control head;
            // A keyword head uses the first markup piece for its id and words, drawn as a link in
            // capitals.
            if (ShopWords.IsChip(text))
            {
                MarkupPiece piece = GameTextMarkup.Parse(text.Trim())[0];
                head = new KeywordLink { Id = piece.Value!, Words = piece.Words, Upper = true, Font = CareerTheme.Label, FontSize = CareerTheme.Size(15) };
            }
            else
            {
                head = CareerTheme.Text(text.ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted);
            }

            MarginContainer cell = Cell(i);

            // On a phone a plain header wraps inside its column instead of widening it.
            if (CareerTheme.Phone && i < 5 && head is Label phoneHead)
            {
                phoneHead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                phoneHead.CustomMinimumSize = new Vector2(1, 0);
            }

            // The price head sits at the right end of a cell that expands, as `Cell(5)` does for
            // the rows.
            if (i == 5)
            {
                head.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
                cell.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            }
            cell.AddChild(head);
            bar.AddChild(cell);
        }

        return inset;
    }

    // Judges the offers against the next race and the one after, and starts the replays that
    // measure what each skill is worth there.
    void Judge()
    {
        _race = ShopRace.For(Run);
        _judged = _race == null ? [] : ShopJudge.Rows(Run, _race);
        // Starts a worth replay for the skills `ToReplay` picks from the judged rows.
        _job = _race == null ? null : ShopWorth.For(Run, _race, ShopJudge.ToReplay(_judged).ToArray());
        _after = ShopRace.After(Run);
        IReadOnlyList<ShopJudgement> afterJudged = _after == null ? [] : ShopJudge.Rows(Run, _after);
        _afterJudged = afterJudged.ToDictionary(r => r.Item.Key);
        _afterJob = _after == null ? null : ShopWorth.ForAfter(Run, _after, ShopJudge.ToReplay(afterJudged).ToArray());
        // Cleared so the next finished job triggers a sorting rebuild; `Fill` sets it again at
        // once if the job is absent or already done.
        _sorted = false;
        FillContext();
        Fill();
    }

    /// <summary>
    /// Rebuilds every row from `_judged` and the job's current counts, keeping focus and scroll,
    /// then refreshes the points, the learned list and the status.
    /// </summary>
    void Fill()
    {
        _points.Text = $"{Run.State.SkillPoints}";

        // Keep focus and scroll where they were across the rebuild.
        string? grab = _buys.FirstOrDefault(kv => GodotObject.IsInstanceValid(kv.Value) && kv.Value.HasFocus()).Key;
        float scroll = _scroll.ScrollVertical;
        foreach (Node child in _rows.GetChildren(false))
        {
            child.QueueFree();
        }

        _worthCells.Clear();
        _afterShown.Clear();
        _rowPanels.Clear();
        _buys.Clear();
        _dots.Clear();

        // Merges whatever worth the job has counted so far into the judged rows.
        IReadOnlyList<ShopJudgement> rows = ShopJudge.WithWorth(_judged, _job);

        // While the replays run, the rows keep the last sorted order (new ones after it), so
        // nothing jumps around as counts come in. Once every count is in, the list sorts on what
        // Worth now knows.
        if (_job == null || _job.Finished)
        {
            // The final order: a full sort with worth included, remembered in `_order` for the
            // next rebuild.
            rows = ShopJudge.Sort(rows);
            _order = rows.Select(r => r.Item.Key).ToList();
            _sorted = true;
        }
        else
        {
            // Sorts with worth removed, then places each known key at its old position and new
            // keys after all of them, in sorted order. With `_order` [a, b] and sorted rows [c, b,
            // a], a gets 0, b gets 1 and c gets 2 + 0 = 2.
            rows = ShopJudge
                .Sort(rows.Select(r => r with { Worth = null, Effect = null }))
                .Select((r, i) => (row: r, i))
                .OrderBy(x => { int at = _order.IndexOf(x.row.Item.Key); return at < 0 ? _order.Count + x.i : at; })
                .Select(x => x.row)
                .ToArray();
        }

        // Keeps the rows in displayed order so `_Process` patches against what is on screen.
        _judged = rows;

        Button? firstEnabled = null;
        foreach (ShopJudgement r in rows)
        {
            Button? bought = Row(r);
            // The fallback focus target is the first buyable row whose skill does get used in the
            // next race.
            if (bought != null && r.Item.CanBuy && !r.Never && firstEnabled == null) firstEnabled = bought;
        }

        // The stock note goes after all the rows, centred.
        if (Run.SkillGate)
        {
            Label note = CareerTheme.Text(GameText.Format("camp.shop.stock-note", new KeywordArgs().Set("racer", GameText.Name(Run.Species))), CareerTheme.LabelSemi, 16, CareerTheme.Muted);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            _rows.AddChild(note);
        }

        // Focus returns to the same skill's button if it still exists and is enabled, otherwise to
        // the fallback. Both focus and scroll are applied deferred, once this rebuild has
        // returned.
        Control? grabTarget = grab != null && _buys.TryGetValue(grab, out Button held) && !held.Disabled
            ? held : firstEnabled;
        grabTarget?.CallDeferred(Control.MethodName.GrabFocus);
        if (scroll > 0) Callable.From(() => _scroll.ScrollVertical = (int)scroll).CallDeferred();

        // Names come from the pack; a key missing from the pack is shown raw.
        List<string> learned = Run.State.Skills.Select(k => Run.Pack.Skills.TryGetValue(k, out SkillInfo s) ? GameText.Name(s) : k).ToList();
        _learned.Text = learned.Count == 0 ? GameText.Get("camp.shop.none-learned") : GameText.Format("camp.shop.learned-list", new KeywordArgs().Set("skills", string.Join("  ·  ", learned)));
        // Forces `Status` to redraw even when the job's count hasn't moved.
        _shownDone = -1;
        Status();
    }

    /// <summary>
    /// Adds one row panel with six cells and registers it. Returns the Buy button, or null for a
    /// learned skill, which shows a learned tag instead.
    /// </summary>
    Button? Row(ShopJudgement j)
    {
        ShopSkill s = j.Item;
        bool gold = s.Gold;
        // Passed means the judge says the skill is never used next race and it isn't learned yet;
        // such rows are dimmed and greyed.
        bool passed = j.Never && !s.Learned;
        bool light = CareerTheme.Skin.Light;

        PanelContainer row = new() { MouseFilter = MouseFilterEnum.Pass };
        // Fill priority: passed first, then gold, then the plain window fill; light and dark skins
        // differ for the first two.
        StyleBoxFlat box = CareerTheme.Box(
            passed ? (light ? new Color("eceef3") : CareerTheme.Inset)
                : gold ? (light ? new Color("fff7dc") : new Color("2a2616"))
                : CareerTheme.WindowFill,
            null, 12, 8, radius: 12);
        // Learned is a solid ring in the progress colour.
        box.BorderColor = s.Learned ? CareerTheme.Good : passed ? CareerTheme.FrameMid : gold ? new Color("e2b23a") : light ? new Color("c3cbd9") : CareerTheme.FrameMid;
        // A learned ring is 3 pixels wide; the left edge is then set to 8 for every row, which
        // makes a thick stripe.
        if (s.Learned) box.SetBorderWidthAll(3);
        box.BorderWidthLeft = 8;
        box.ContentMarginLeft = 14;
        // Passed rows get no shadow, so they sit flatter than live offers.
        if (!passed && CareerTheme.Skin.Shadow > 0)
        {
            box.ShadowColor = new Color(0, 0, 0, light ? 0.10f : 0.35f);
            box.ShadowSize = 4;
            box.ShadowOffset = new Vector2(0, 2);
        }
        row.AddThemeStyleboxOverride("panel", box);
        _rows.AddChild(row);
        _rowPanels[s.Key] = row;

        HBoxContainer cells = HBox(Gap);
        row.AddChild(cells);

        // A skill that never gets used in the next race reads as spent.
        float dim = passed ? 0.5f : 1f;

        MarginContainer skillCell = Cell(0);
        VBoxContainer skill = VBox(4);
        skillCell.AddChild(skill);

        Label name = CareerTheme.Text(GameText.Name(s.Skill), CareerTheme.Display, 22, gold ? (light ? new Color("a77a00") : Gold) : CareerTheme.Ink);
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        skill.AddChild(name);

        // The badges: kind, tier, own skill, inherited, and any hint discount.
        HFlowContainer chips = new() { MouseFilter = MouseFilterEnum.Ignore };
        chips.AddThemeConstantOverride("h_separation", 6);
        chips.AddThemeConstantOverride("v_separation", 4);
        skill.AddChild(chips);
        // Kind tag, tier chip, then optional own, inherited and hint chips; the hint chip shows
        // the level and the discount.
        chips.AddChild(Tag(KindName(s.Skill.Kind), KindColor(s.Skill.Kind)));
        chips.AddChild(KeywordChip(gold ? "gold-skill" : "white-skill", GameText.Get(gold ? "shop.tier.gold" : "shop.tier.white"), true, gold ? new Color("e2b23a") : light ? new Color("8a94aa") : CareerTheme.FrameMid));
        if (Run.IsOwnSkill(s.Key)) chips.AddChild(Tag(GameText.Get("camp.shop.own-chip"), new Color("7fd4a8")));
        if (s.Skill.Inherited) chips.AddChild(Tag(GameText.Get("camp.shop.inherited-chip"), CareerSparkLook.Green));
        if (s.HintLevel > 0)
        {
            chips.AddChild(Tag(GameText.Format("camp.shop.hint-chip", new KeywordArgs().Set("level", s.HintLevel.ToString(Inv)).Set("discount", s.Discount.ToString(Inv))), new Color("ff8fb0")));
        }

        // The whole effect in plain words.
        Label effect = CareerTheme.Text(Describe(s.Skill, Run.Pack), CareerTheme.DataMedium, 16, CareerTheme.Muted);
        effect.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        skill.AddChild(effect);
        Dim(skill, dim);
        cells.AddChild(skillCell);

        // When - how the skill is triggered. Each group is an alternative, joined by "or".
        MarginContainer whenCell = Cell(1);
        HFlowContainer when = new() { MouseFilter = MouseFilterEnum.Ignore };
        when.AddThemeConstantOverride("h_separation", 6);
        when.AddThemeConstantOverride("v_separation", 6);
        whenCell.AddChild(when);
        // `When` holds groups of words; chips within a group sit side by side, and an "or" label
        // separates groups.
        for (int i = 0; i < j.When.Count; i++)
        {
            if (i > 0) when.AddChild(CareerTheme.Text(GameText.Get("shop.when.or"), CareerTheme.LabelSemi, 16, CareerTheme.Muted));
            foreach (WhenWord w in j.When[i])
            {
                // On a phone the chip gets the column width to wrap against; on desktop 0 means it
                // checks itself once ready.
                when.AddChild(WhenChip(w, CareerTheme.Phone ? _cols[1] : 0));
            }
        }
        Dim(when, dim);
        cells.AddChild(whenCell);

        // Fit - whether this is the right kind of skill for the next race, line by line.
        MarginContainer fitCell = Cell(2);
        VBoxContainer fit = VBox(5);
        fitCell.AddChild(fit);
        // The next race's shown name fills the fit lines; it is empty when there is no race.
        string racedAs = _race != null ? CareerShown.Shown(_race.Race) : "";
        foreach (FitLine line in j.Fit.Lines)
        {
            HBoxContainer bits = HBox(7);
            // Top, not centered: the chip sits against the first line of the explanation.
            PanelContainer chip = Tag(GameText.Get(ShopWords.TagKey(line, _race?.Goal ?? true)).ToUpperInvariant(), MarkColor(line.Mark), 13);
            chip.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            bits.AddChild(chip);
            // A Never mark turns the explanation red; the others use plain ink.
            KeywordLine said = Line(ShopWords.Markup(GameText.Get(ShopWords.FitKey(line)), ShopWords.FitLinks(line)), CareerTheme.LabelSemi, 17,
                line.Mark == FitMark.Never ? CareerTheme.Readable(CareerTheme.Bad) : CareerTheme.Ink, ShopWords.FitArgs(line, racedAs, GameText.Get));
            said.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            bits.AddChild(said);
            fit.AddChild(bits);
        }
        cells.AddChild(fitCell);

        // Worth - what this skill actually does in a race, as a number a player can compare two
        // skills by.
        MarginContainer worthCell = Cell(3);
        VBoxContainer worth = VBox(0);
        worthCell.AddChild(worth);
        // Registered so `_Process` can refill just this cell when a number arrives.
        _worthCells[s.Key] = worth;
        FillWorth(j, worth);
        cells.AddChild(worthCell);

        // Ready - the chance the skill is ready; a passive doesn't roll, and says so.
        MarginContainer readyCell = Cell(4);
        VBoxContainer readyCol = VBox(0);
        readyCell.AddChild(readyCol);
        // A learned skill leaves the ready cell empty.
        if (!s.Learned)
        {
            readyCol.AddChild(CareerTheme.Text($"{j.Ready}%", CareerTheme.Data, 22, passed ? CareerTheme.Muted : CareerTheme.Ink));

            if (s.Skill.Passive && !passed)
            {
                Label note = CareerTheme.Text(GameText.Get("shop.ready.no-roll"), CareerTheme.Label, 13, CareerTheme.Muted);
                // The no-roll note wraps on a phone, or when its natural width exceeds the ready
                // column.
                if (CareerTheme.Phone || note.GetCombinedMinimumSize().X > _cols[4]) { note.AutowrapMode = TextServer.AutowrapMode.WordSmart; note.CustomMinimumSize = new Vector2(1, 0); }
                readyCol.AddChild(note);
            }
        }
        cells.AddChild(readyCell);

        // Cost, then the action. A learned skill shows its tag instead.
        MarginContainer actionCell = Cell(5);
        // Tight stacks price over button. Phones always do; on desktop only unlearned rows do, and
        // only when `PriceOver` reports that the pair won't fit side by side.
        bool tight = CareerTheme.Phone || !s.Learned && PriceOver();
        BoxContainer column = CareerTheme.Phone ? VBox(4) : HBox(10);
        // The unused `HBox` is freed at once, since it was never added to the tree.
        if (tight && !CareerTheme.Phone) { column.Free(); column = VBox(4); }
        column.Alignment = tight ? BoxContainer.AlignmentMode.Center : BoxContainer.AlignmentMode.End;
        actionCell.AddChild(column);
        cells.AddChild(actionCell);

        if (s.Learned)
        {
            column.AddChild(CareerTheme.Text(GameText.Get("camp.shop.learned-tag"), CareerTheme.Display, 20, CareerTheme.Readable(CareerTheme.Good)));
            return null;
        }

        // The price turns red when it costs more than the points in hand.
        Label price = CareerTheme.Text(GameText.Format("camp.shop.price", new KeywordArgs().Set("price", s.Price.ToString(Inv))), CareerTheme.Data, AfterSize, s.Price <= Run.State.SkillPoints ? CareerTheme.Ink : CareerTheme.Readable(CareerTheme.Bad));
        price.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        if (tight) price.HorizontalAlignment = HorizontalAlignment.Right;
        Dim(price, dim);
        column.AddChild(price);

        // A buyable but passed skill gets a muted button. Otherwise the button is accent when
        // buyable and inset when not.
        Button buy = passed && s.CanBuy ? ShopButton(GameText.Get("camp.shop.buy"), CareerTheme.FrameMid, CareerTheme.Ink, 18)
            : ShopButton(GameText.Get("camp.shop.buy"), s.CanBuy ? CareerTheme.AccentFill : CareerTheme.Inset, s.CanBuy ? CareerTheme.OnAccent : CareerTheme.Muted, 18);
        buy.Disabled = !s.CanBuy;
        buy.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        if (tight && !CareerTheme.Phone) buy.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        // A disabled button explains why in its tooltip when the offer gives a reason.
        if (!s.CanBuy && s.Why != null) buy.TooltipText = s.Why;
        buy.Pressed += () => Buy(s);
        column.AddChild(buy);
        _buys[s.Key] = buy;
        return buy;
    }

    // True when Row() would put Buy UNDER the price. Measures a three-digit price and the Buy
    // button against the price column, once, so every row gets the same layout.
    bool? _priceOver;

    bool PriceOver()
    {
        if (_priceOver is { } cached) return cached;

        // The sample label and button are added as children so they measure under this control's
        // theme, then removed and freed at once.
        Label label = CareerTheme.Text(GameText.Format("camp.shop.price", new KeywordArgs().Set("price", "888")), CareerTheme.Data, AfterSize, CareerTheme.Ink);
        Button check = ShopButton(GameText.Get("camp.shop.buy"), CareerTheme.AccentFill, CareerTheme.OnAccent, 18);
        AddChild(label);
        AddChild(check);
        // The 10 is the price-to-button separation of the desktop `HBox` in `Row`. A 70-pixel
        // price plus 10 plus a 90-pixel button is 170, which overflows a 154-pixel column.
        bool over = label.GetCombinedMinimumSize().X + 10 + check.GetCombinedMinimumSize().X > _cols[5];
        RemoveChild(label);
        RemoveChild(check);
        label.Free();
        check.Free();

        _priceOver = over;
        return over;
    }

    // The Worth cell: what the skill does in the next race, then in the race after it. A
    // learned skill's cell stays empty.
    void FillWorth(ShopJudgement j, VBoxContainer cell)
    {
        foreach (Node child in cell.GetChildren(false))
        {
            child.QueueFree();
        }

        ShopSkill s = j.Item;
        if (s.Learned) return;

        FillNextWorth(j, cell);
        FillAfterWorth(s.Key, cell);
    }

    // The number you buy for: what the skill does at the next race. The Worth keyword card
    // gets its arguments through the link's context.
    void FillNextWorth(ShopJudgement j, VBoxContainer cell)
    {
        string racedAs = _race != null ? CareerShown.Shown(_race.Race) : "";

        if (j.Never)
        {
            // Never-used rows show the own-effect wording for zero worth.
            cell.AddChild(CareerTheme.Text(GameText.Get(ShopWords.WorthNumberKey(0, EffectWay.Own)), CareerTheme.Data, WorthSize, CareerTheme.Muted));
            Label note = CareerTheme.Text(GameText.Get("shop.worth.never"), CareerTheme.Label, 14, CareerTheme.Muted);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            note.CustomMinimumSize = new Vector2(1, 0);
            cell.AddChild(note);
            return;
        }

        int? h = j.Hundredths;
        // No number yet means the replay hasn't reported this skill, so the cell shows a working
        // state.
        if (h is not { } worthValue)
        {
            // Working: three pulsing dots and a word while the replay is still running.
            HBoxContainer loading = HBox(5);
            loading.CustomMinimumSize = new Vector2(0, 36);
            for (int d = 0; d < 3; d++)
            {
                Panel dot = new() { CustomMinimumSize = new Vector2(10, 10), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
                dot.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Muted, radius: 5));
                loading.AddChild(dot);
                // Registered so `_Process` can pulse the dots; `Fill` clears the list on each
                // rebuild.
                _dots.Add(dot);
            }
            cell.AddChild(loading);
            Label pending = CareerTheme.Text(GameText.Get("shop.working.row"), CareerTheme.Label, 14, CareerTheme.Muted);
            pending.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            cell.AddChild(pending);
            return;
        }

        // Green for a gain, red for a loss, muted for exactly zero.
        Color worthColor = worthValue > 0 ? CareerTheme.Readable(CareerTheme.Good) : worthValue < 0 ? CareerTheme.Readable(CareerTheme.Bad) : CareerTheme.Muted;

        // Worded from this row's own effect, so each way of helping says what it does.
        EffectWay way = j.Effect?.Way ?? EffectWay.Own;
        KeywordArgs args = ShopWords.WorthArgs(worthValue, j.Effect, racedAs, j.Item.Skill.Speed);
        // The link's context answers only the worth id, passing this row's numbers to its help
        // card.
        cell.AddChild(new KeywordLink { Id = "worth", Words = GameText.Format(ShopWords.WorthNumberKey(worthValue, way), args), Ink = worthColor, Font = CareerTheme.Data, FontSize = CareerTheme.Size(WorthSize), Context = new KeywordContext(id => id == "worth" ? args : null) });
        Label words = CareerTheme.Text(GameText.Format(ShopWords.WorthWordsKey(worthValue, way), args), CareerTheme.Label, 14, CareerTheme.Muted);
        words.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        cell.AddChild(words);
    }

    // The race after the next one, headed by which race it is so the number isn't left
    // unexplained.
    void FillAfterWorth(string key, VBoxContainer cell)
    {
        ShopRace after = _after;
        if (after == null || !_afterJudged.TryGetValue(key, out ShopJudgement afterJudgement)) return;

        cell.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6), MouseFilter = MouseFilterEnum.Ignore });
        KeywordArgs shown = new KeywordArgs().Set("race", CareerShown.Shown(after.Race));

        if (afterJudgement.Never)
        {
            _afterShown.Add(key);
            Label also = CareerTheme.Text(GameText.Format("shop.worth.never-in", shown), CareerTheme.Label, 13, CareerTheme.Muted);
            also.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            cell.AddChild(also);
            return;
        }

        SkillEffectWorth? effect = _afterJob?.EffectOf(key);
        if (effect == null)
        {
            Label also = CareerTheme.Text(GameText.Format("shop.worth.after-working", shown), CareerTheme.Label, 13, CareerTheme.Muted);
            also.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            cell.AddChild(also);
            return;
        }

        _afterShown.Add(key);
        // Converts the effect's seconds to hundredths the way the judge does for the next race.
        int worthValue = ShopJudge.Hundredths(effect.Seconds);
        Color direction = worthValue > 0 ? CareerTheme.Readable(CareerTheme.Good) : worthValue < 0 ? CareerTheme.Readable(CareerTheme.Bad) : CareerTheme.Muted;
        KeywordArgs worthArgs = ShopWords.WorthArgs(worthValue, effect, CareerShown.Shown(after.Race), afterJudgement.Item.Skill.Speed);
        cell.AddChild(new KeywordLink { Id = "worth", Words = GameText.Format(ShopWords.WorthNumberKey(worthValue, effect.Way), worthArgs), Ink = direction, Font = CareerTheme.Data, FontSize = CareerTheme.Size(AfterSize), Context = new KeywordContext(id => id == "worth" ? worthArgs : null) });
        Label words = CareerTheme.Text(GameText.Format(ShopWords.WorthWordsKey(worthValue, effect.Way), worthArgs), CareerTheme.Label, 13, CareerTheme.Muted);
        words.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        cell.AddChild(words);
    }

    // A When word: a keyword becomes a chip that opens its help, anything else a plain pill
    // that wraps when it outgrows the column.
    static Control WhenChip(WhenWord w, float room = 0f)
    {
        string text = GameText.Get(ShopWords.WhenKey(w));
        if (ShopWords.IsChip(text))
        {
            MarkupPiece piece = GameTextMarkup.Parse(text.Trim())[0];
            return KeywordChip(piece.Value, piece.Words, false);
        }
        PanelContainer label = new() { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        label.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 10, 4, radius: 14));
        KeywordLine line = Line(text, CareerTheme.Label, 16, CareerTheme.Ink, ShopWords.WhenArgs(w));

        line.Wrap = false;
        if (room > 0 && line.GetCombinedMinimumSize().X + 20 > room)
        {
            line.Wrap = true;
            line.CustomMinimumSize = new Vector2(room - 20, 0);
        }
        label.AddChild(line);

        // Without a given room the width isn't known until the chip is ready: check once then,
        // against the column's base width.
        if (room <= 0 && !CareerTheme.Phone)
        {
            // On desktop with no room given, wrapping waits until the chip is ready, and allows 10
            // pixels of slack over the base when width.
            label.Ready += () =>
            {
                if (line.GetCombinedMinimumSize().X + 20 <= Columns[1] + 10) return;

                line.Wrap = true;
                line.CustomMinimumSize = new Vector2(Columns[1] - 20, 0);
                line.UpdateMinimumSize();
            };
        }
        return label;
    }

    /// <summary>
    /// Fill colour comes from the argument, else from the keyword's role, else accent; the ink is
    /// picked to read on it.
    /// </summary>
    static PanelContainer KeywordChip(string id, string? words, bool upper, Color? fill = null)
    {
        // Caps read smaller than plain words on a chip.
        Color ink;
        Color role = fill ?? KeywordLook.RoleColor(GameText.Keyword(id)?.Role ?? "accent");
        ink = CareerTheme.TextOn(role);
        PanelContainer chip = new() { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.FillFor(role, ink, 4.55f), null, 10, 3, radius: 14));

        // If the words are themselves chip markup, only their inner words are shown.
        chip.AddChild(new KeywordLink { Id = id, Words = words is not null && ShopWords.IsChip(words) ? GameTextMarkup.Parse(words.Trim())[0].Words : words, Upper = upper, Style = KeywordStyle.OnChip, Ink = ink, Font = CareerTheme.Label, FontSize = CareerTheme.Size(upper ? 14 : 16) });

        return chip;
    }

    static Color MarkColor(FitMark m) => m switch
    {
        FitMark.Good => new Color("1f9a5a"),
        FitMark.Maybe => new Color("d98a00"),
        FitMark.Never => new Color("d33a44"),
        _ => new Color("8a94aa"),
    };

    /// <summary>
    /// Only changes `Modulate` when dimming, so full-strength items keep whatever they had.
    /// </summary>
    static void Dim(CanvasItem item, float alpha)
    {
        if (alpha < 1f) item.Modulate = new Color(1, 1, 1, alpha);
    }

    /// <summary>
    /// Each cell's minimum width comes from `_cols`; the price cell also expands to take leftover
    /// width.
    /// </summary>
    MarginContainer Cell(int column)
    {
        MarginContainer cell = new() { CustomMinimumSize = new Vector2(_cols[column], 0), MouseFilter = MouseFilterEnum.Ignore };
        if (column == 5) cell.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        cell.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return cell;
    }

    /// <summary>
    /// Each frame this pumps the replays, pulses the dots and, the first time the job reports
    /// finished, rebuilds for the sort. Otherwise, when the count moves, it patches only the
    /// missing numbers, and then fills race-after cells whose numbers have arrived.
    /// </summary>
    public override void _Process(double delta)
    {
        _clock += delta;
        ShopWorth.Pump();
        for (int i = 0; i < _dots.Count; i++)
        {
            if (!GodotObject.IsInstanceValid(_dots[i])) continue;
            // Alpha swings between 0.3 and 1.0; each of the three dots lags the one before by 0.9
            // radians, so the pulse travels across them.
            _dots[i].Modulate = new Color(1, 1, 1, 0.3f + 0.7f * (0.5f + 0.5f * Mathf.Sin((float)(_clock * 5 - (i % 3) * 0.9))));
        }
        if (_job != null && !_sorted && _job.Finished)
        {
            // A full rebuild sorts the list and sets `_sorted`; returning skips patching cells
            // that `Fill` has just replaced.
            Fill();
            return;
        }
        if (_job != null && _job.Done != _shownDone)
        {
            foreach (ShopJudgement j in _judged)
            {
                if (j.Never || j.Item.Learned) continue;

                // Fill in what's missing; a number already on screen stays as it is.
                if (j.Worth == null && _job.EffectOf(j.Item.Key) is { } effect && _worthCells.TryGetValue(j.Item.Key, out VBoxContainer? worthCell))
                {
                    // Draws from a copy of the row with the new effect; `_judged` itself is
                    // updated just below.
                    FillWorth(j with { Worth = effect.Seconds, Effect = effect, Runs = _job.Runs }, worthCell);
                }
            }
            // Merging the counts into `_judged` means the next pass sees `Worth` set and skips
            // these rows.
            _judged = ShopJudge.WithWorth(_judged, _job);
            Status();
        }

        // The race after: refill each cell once its number has come in.
        if (_afterJob != null)
        {
            foreach (ShopJudgement j in _judged)
            {
                // Skips learned rows, cells already final, and skills with no race-after number
                // yet.
                if (j.Item.Learned || _afterShown.Contains(j.Item.Key) || _afterJob.EffectOf(j.Item.Key) == null) continue;

                if (_worthCells.TryGetValue(j.Item.Key, out VBoxContainer? worthCell))
                    FillWorth(j, worthCell);
            }
        }
    }

    // Says how far the replays have got, with a progress bar, or that the list is sorted.
    void Status()
    {
        if (_job != null && _shownDone == _job.Done) return;
        _shownDone = _job?.Done ?? 0;

        foreach (Node child in _status.GetChildren(false))
        {
            child.QueueFree();
        }

        // On desktop the status goes back to its normal share; `FootFit` may widen it again below.
        if (!CareerTheme.Phone)
        {
            _status.SizeFlagsHorizontal = SizeFlags.Fill;
            _status.SizeFlagsStretchRatio = 1f;
        }

        // No race leaves the status empty.
        if (_race == null) return;

        if (_job != null && !_job.Finished)
        {
            KeywordArgs shown = new KeywordArgs().Set("race", CareerShown.Shown(_race.Race)).Set("runs", _job.Runs.ToString(Inv));
            KeywordLine line = Line(GameText.Get("shop.working"), CareerTheme.LabelSemi, 16, CareerTheme.Muted, shown);
            line.Wrap = CareerTheme.Phone;
            if (CareerTheme.Phone) line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            line.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _status.AddChild(line);
            // The 130 leaves room for the 120-pixel bar and the 10-pixel separation.
            FootFit(line, beside: 130);

            ProgressBar bar = new() { MinValue = 0, MaxValue = _job.Total, Value = _job.Done, ShowPercentage = false, CustomMinimumSize = new Vector2(120, 10), SizeFlagsVertical = SizeFlags.ShrinkCenter };
            bar.AddThemeStyleboxOverride("background", CareerTheme.Box(CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.Inset, radius: 5));
            bar.AddThemeStyleboxOverride("fill", CareerTheme.Box(CareerTheme.Accent, radius: 5));
            _status.AddChild(bar);
            return;
        }

        // Shows the sorted line, with 3 as the run count when there is no job.
        KeywordLine done = Line(GameText.Get("shop.sorted"), CareerTheme.LabelSemi, 16, CareerTheme.Muted, new KeywordArgs().Set("race", CareerShown.Shown(_race.Race)).Set("runs", (_job?.Runs ?? 3).ToString(Inv)));
        done.Wrap = CareerTheme.Phone;
        if (CareerTheme.Phone) done.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        done.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _status.AddChild(done);
        FootFit(done);
    }

    // A footer line that doesn't fit beside the learned list wraps and takes more of the footer.
    void FootFit(KeywordLine line, float beside = 0)
    {
        if (CareerTheme.Phone || line.GetCombinedMinimumSize().X + beside <= CampLayout.FrameSize.X - 36 - 12 - 300)
        {
            return;
        }

        line.Wrap = true;
        line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.UpdateMinimumSize();
        _status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _status.SizeFlagsStretchRatio = 2f;
    }


    /// <summary>
    /// Order matters. The run pays first, then the sounds play and the line updates. `Bought` is
    /// raised before `Judge`, which re-reads the new state, restarts the replays and rebuilds every
    /// row; the points flash comes last.
    /// </summary>
    void Buy(ShopSkill s)
    {
        SkillPurchase paid = Run.Buy(s.Key);
        CampSound.Sfx("DUN_Money", 1f, 0f, 0.03);
        CampSound.Fanfare("LearnSkill", -2f);
        // Uses the pack's name when the key is known, otherwise the name the purchase carries.
        string name = Run.Pack.Skills.TryGetValue(paid.Key, out SkillInfo si) ? GameText.Name(si) : paid.Name;
        // When the purchase replaced a skill, the line names that skill too; `paid.With` must be a
        // key in the pack, since the indexer is used.
        _line.Text = paid.With != null
            ? GameText.Format("camp.shop.bought-with", new KeywordArgs().Set("skill", name).Set("with", GameText.Name(Run.Pack.Skills[paid.With])))
            : GameText.Format("camp.shop.bought", new KeywordArgs().Set("skill", name));
        Bought?.Invoke(paid);
        Judge();

        // a subtle counter flash on what you spent
        Tween tween = _points.CreateTween();
        tween.TweenProperty(_points, "modulate", new Color(1.8f, 1.8f, 1.8f), 0.06);
        tween.TweenProperty(_points, "modulate", Colors.White, 0.25);
    }

    /// <summary>
    /// Can be called more than once; only the first call fades and frees the shop. `_ExitTree` then
    /// clears `Current`.
    /// </summary>
    public void Close()
    {
        if (_closing) return;
        _closing = true;

        KeywordCards.Close();
        Tween tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0f, 0.15);
        tween.TweenCallback(Callable.From(() =>
        {
            Closed?.Invoke();
            QueueFree();
        }));
    }

    /// <summary>
    /// S or Escape closes the shop; held-key repeats are ignored and the event is marked handled.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey k && k.Pressed && !k.Echo && (k.Keycode == Key.S || k.Keycode == Key.Escape))
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Known kinds map to text keys; any other kind is shown in capitals.
    /// </summary>
    static string KindName(string kind) => kind switch
    {
        "speed" => GameText.Get("camp.shop.kind.speed"),
        "accel" => GameText.Get("camp.shop.kind.accel"),
        "recovery" => GameText.Get("camp.shop.kind.recovery"),
        "debuff" => GameText.Get("camp.shop.kind.debuff"),
        "passive" => GameText.Get("camp.shop.kind.passive"),
        _ => kind.ToUpperInvariant(),
    };

    /// <summary>
    /// Passive and unknown kinds share the neutral grey.
    /// </summary>
    static Color KindColor(string kind) => kind switch
    {
        "speed" => CareerTheme.StatColors[0],
        "accel" => CareerTheme.StatColors[2],
        "recovery" => CareerTheme.StatColors[4],
        "debuff" => CareerTheme.StatColors[1],
        _ => new Color("8a94aa"),
    };

    /// <summary>
    /// A small rounded label whose ink is chosen to read on the given fill.
    /// </summary>
    static PanelContainer Tag(string text, Color fill, int size = 14)
    {
        PanelContainer chip = new() { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        Color ink = CareerTheme.TextOn(fill);
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.FillFor(fill, ink, 4.55f), null, 7, 2, radius: 6));
        Label label = CareerTheme.Text(text, CareerTheme.Label, size, ink);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        chip.AddChild(label);
        return chip;
    }

    /// <summary>
    /// Sizes go through `CareerTheme.Size` before the markup line is built.
    /// </summary>
    static KeywordLine Line(string markup, Font font, int size, Color ink, KeywordArgs? args = null, KeywordContext? context = null)
        => KeywordLine.Of(markup, font, CareerTheme.Size(size), ink, args, context);

    /// <summary>
    /// Hover and focus darken the fill when the ink is lighter than the fill, and lighten it
    /// otherwise. Only the focus box gets an ink border. Every state uses the same ink, so a
    /// disabled button is told apart by its fill.
    /// </summary>
    static Button ShopButton(string text, Color fill, Color ink, int size)
    {
        Button button = new() { Text = text, CustomMinimumSize = new Vector2(0, CareerTheme.Tap(46)), FocusMode = FocusModeEnum.All };
        button.AddThemeFontOverride("font", CareerTheme.Display);
        button.AddThemeFontSizeOverride("font_size", CareerTheme.Size(size));
        Color hover = CareerTheme.Luminance(ink) > CareerTheme.Luminance(fill) ? fill.Darkened(0.07f) : fill.Lightened(0.12f);
        foreach ((string state, Color face) in new[] { ("normal", fill), ("hover", hover), ("focus", hover), ("pressed", fill.Darkened(0.15f)), ("disabled", fill) })
        {
            StyleBoxFlat box = CareerTheme.Box(face, state == "focus" ? CareerTheme.Ink : null, 16, 4, true, 10);
            // Only the normal state of a window-filled button on a light skin gets a drop shadow.
            if (state == "normal" && CareerTheme.Skin.Light && fill == CareerTheme.WindowFill)
            {
                box.ShadowColor = new Color(0, 0, 0, 0.12f);
                box.ShadowSize = 5;
                box.ShadowOffset = new Vector2(0, 2);
            }
            button.AddThemeStyleboxOverride(state, box);
        }
        foreach (string k in new[] { "font_color", "font_hover_color", "font_focus_color", "font_pressed_color", "font_disabled_color" })
        {
            button.AddThemeColorOverride(k, ink);
        }

        return button;
    }

    /// <summary>
    /// Layout boxes ignore the mouse, so clicks pass through to the buttons and links inside them.
    /// </summary>
    static VBoxContainer VBox(int sep)
    {
        VBoxContainer box = new() { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

    static HBoxContainer HBox(int sep)
    {
        HBoxContainer box = new() { MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", sep);
        return box;
    }

}
