/*
 * Builds the pre-race rival screen as two stacked layers under one full-screen Control. _Ready
 * first builds a hidden detailed layer from several window builders (top bar, stat card, rival
 * road, regulars or meetings, prizes, finale hook, Go button), then builds the visible calm card
 * on its own layer. ShowDetails swaps which layer shows, and both layers read the same Run and
 * Race, which must be set before the node enters the tree. Every way out (buttons, keys, the
 * optional auto timer) goes through Leave, which fades the screen out, raises Go or Back once, and
 * frees the node. Spots collects named controls so other code can point at them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Pd = TorsaTec.Sim;
using static TorsaTec.Game.GameText;
using static TorsaTec.Game.MenuStyle;
using Key = Godot.Key;

namespace TorsaTec.Game;

/// <summary>The rival screen before a race: who the rival is, how they compare, and the way into the race.</summary>
public partial class CareerRival : Control
{
    /// <summary>The career run being played.</summary>
    public required Career.CareerRun Run;

    /// <summary>The race it is about.</summary>
    public required Career.RacePreview Race;

    /// <summary>When set, the screen goes on to the race after this many seconds.</summary>
    public double? AutoAfter;

    /// <summary>
    /// Yellow marks the rival across the screen: the backdrop band, the legend swatch, portrait
    /// borders and glow, and the border and bar of the current race's prize tier.
    /// </summary>
    public static readonly Color Yellow = new("f2c200");
    public static readonly Color Teal = new("0f8fa8");
    /// <summary>
    /// Prizes looks these keys up in the scenario's tier list in this order. PrizeTile also checks
    /// membership here to decide whether a tier gets a ball icon before its name.
    /// </summary>
    public static readonly string[] PrizeTiers = { "poke", "great", "ultra", "master" };

    /// <summary>
    /// Geometry of the calm card on the fixed 1280x720 layout. The calm Go button's right edge (760
    /// + 330 = 1090) lines up with the card's right edge (190 + 900), and the back button starts at
    /// CalmX.
    /// </summary>
    const float CalmX = 190, CalmW = 900, CalmH = 300;
    /// <summary>
    /// On the phone skin the card sits at 20 instead of 72. The buttons under it follow, because
    /// their Y is derived from CalmY.
    /// </summary>
    static float CalmY => CareerTheme.Phone ? 20 : 72;

    /// <summary>
    /// The two layers. _Ready assigns both before any handler can read them, and ShowDetails always
    /// sets them to opposite visibility.
    /// </summary>
    Control _detail = null!;
    Control _calm = null!;

    /// <summary>
    /// Leave raises these after its fade-out and just before QueueFree: Go for the race, Back for
    /// the menu. Because of _left, at most one of them fires per screen.
    /// </summary>
    public event Action? Go;
    public event Action? Back;

    /// <summary>The one button of the resting channel - what runs next.</summary>
    public Button? GoButton { get; private set; }
    /// <summary>Back to the menu.</summary>
    public Button? BackButton { get; private set; }
    /// <summary>Named parts of the screen, so they can be pointed at.</summary>
    public readonly Dictionary<string, Control> Spots = [];

    /// <summary>
    /// Every builder reads the rival through this property, so Race.Rival must be non-null whenever
    /// the screen is built or a rival keyword card asks for context.
    /// </summary>
    Career.RivalCard Card => Race.Rival!;
    Color InkOn => CareerTheme.Ink;
    /// <summary>
    /// The first Leave call sets this. Later Leave calls, the auto timer and key presses then do
    /// nothing while the fade-out runs.
    /// </summary>
    bool _left;
    /// <summary>
    /// Numbers are formatted with the invariant culture, so digits and signs do not change with the
    /// player's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// A member-level Get lets the method group be passed to MoveWords.Line when move cards are
    /// built.
    /// </summary>
    static string Get(string key) => GameText.Get(key);

    /// <summary>Ready to race, and why. Two things on it, then the button.</summary>
    void Calm(Control ui)
    {
        var card = Card;
        // CardWindow runs earlier in _Ready and also writes Spots["card"]. This line overwrites
        // it, so after _Ready the key names the calm card.
        var win = Window(ui, new Vector2(CalmX, CalmY), new(CalmW, CalmH), 26, 16);
        Spots["card"] = win;
        var v = VBox(10);
        win.AddChild(v);

        // The race and what it asks for.
        var bar = HBox(12);
        v.AddChild(bar);
        var lbl = CareerTheme.Text(Career.CareerShown.Shown(Race.Race), CareerTheme.Display, 26, CareerTheme.Readable(CareerTheme.Accent));
        CareerTheme.Fit(lbl, 460, 26, 20);
        lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(lbl);
        var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        tag.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(new(CareerTheme.Skin.Light ? "fff3c9" : "3a3317"), null, 10, 4, true));
        // For a goal race, the {need} placeholder in the goal text is replaced with the race's
        // NeedText. Otherwise the first-race chip text is shown. Wrap is turned off so the chip
        // stays one line wide.
        var goalLine = KeywordLine.Of(Race.Race.Goal ? Get("rival.goal").Replace("{need}", Race.Race.NeedText) : Get("first.race.chip"),
            CareerTheme.Label, 17,
            CareerTheme.Skin.Light ? new Color("8a6400") : CareerTheme.Skin.First);
        goalLine.Wrap = false;
        tag.AddChild(goalLine);
        bar.AddChild(tag);

        // A 2-pixel rule separates the title row from the body. It ignores the mouse, so it never
        // swallows clicks.
        v.AddChild(new ColorRect { Color = TalkLook.Lip, CustomMinimumSize = new(0, 2), MouseFilter = MouseFilterEnum.Ignore });
        var body = HBox(24); body.SizeFlagsVertical = SizeFlags.ExpandFill; v.AddChild(body);
        // The portrait is 180 pixels, or 150 on phone, framed and without glow. The species comes
        // from the pack by the card's species key.
        var frame = Portrait(Run.Pack.GetSpecies(card.Species), card.Shiny, CareerTheme.Phone ? 150 : 180, frame: true, glow: false);
        frame.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(frame);
        var who = VBox(2);
        who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        body.AddChild(who);
        who.AddChild(KeywordLine.Of(Get("rival.label"), CareerTheme.Label, 17, CareerTheme.Muted, context: RivalContext));
        var nm = CareerTheme.Text(card.Name, CareerTheme.Display, 56);
        CareerTheme.Fit(nm, 380, 56, 34);
        who.AddChild(nm);
        who.AddChild(CareerTheme.Text(
            $"{GameText.SpeciesName(Run.Pack, card.Species)} · {Format("rival.level", new KeywordArgs().Set("level", card.Level.ToString(Inv)))}",
            CareerTheme.LabelSemi, 22, CareerTheme.Muted));
        who.AddChild(new Control { CustomMinimumSize = new(0, 8), MouseFilter = MouseFilterEnum.Ignore });
        // The first race gets its own tag text. CareerFirstRaceLook.IsFirst decides which key is
        // used, here and in CardWindow and RoadWindow.
        var tagLine = CareerTheme.Text(Get(CareerFirstRaceLook.IsFirst(Race) ? "first.race.tag" : "rival.tag"),
            CareerTheme.LabelSemi, 20, InkOn);
        tagLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // CalmH doubles as a 300-pixel minimum width here. Word-smart autowrap in a column that
        // shrinks to fit needs a minimum width to break lines against.
        tagLine.CustomMinimumSize = new(CalmH, 0);
        who.AddChild(tagLine);
        // Edge returns either the rival's biggest stat lead or a line saying the player leads
        // everywhere. See Edge for how the stat is picked.
        var edge = CareerTheme.Text(Edge(), CareerTheme.Label, 20, InkOn);
        edge.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        edge.CustomMinimumSize = new(CalmH, 0);
        who.AddChild(edge);

        // The record, and the way into the numbers under it.
        var rec = VBox(0);
        rec.SizeFlagsVertical = SizeFlags.Fill;
        body.AddChild(rec);
        var lb = CareerTheme.Text(Get("rival.record").ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted);
        lb.HorizontalAlignment = HorizontalAlignment.Right;
        rec.AddChild(lb);
        var line = HBox(4);
        line.Alignment = BoxContainer.AlignmentMode.End;
        rec.AddChild(line);
        line.AddChild(CareerTheme.Text(card.Wins.ToString(Inv), CareerTheme.Data, 40, CareerTheme.Readable(CareerTheme.Good)));
        line.AddChild(CareerTheme.Text("–", CareerTheme.Data, 40, CareerTheme.Muted));
        line.AddChild(CareerTheme.Text(card.Losses.ToString(Inv), CareerTheme.Data, 40, CareerTheme.Readable(CareerTheme.Bad)));
        // This expanding spacer pushes the details toggle to the bottom of the record column, so
        // it sits level with the bottom of the card body.
        rec.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The toggle is created with open false, so pressing it calls ShowDetails(true) and
        // reveals the detailed layer.
        var digOut = DetailsToggle(false);
        digOut.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        digOut.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        rec.AddChild(digOut);

        // The buttons below the card, kept under it when it resizes.
        float botY = CalmY + CalmH + 18;
        float backH = CareerTheme.Tap(68);
        var back = new Button
        {
            Text = Get("rival.back").ToUpperInvariant(),
            FocusMode = FocusModeEnum.None,
            Position = new(CalmX, botY + 2),
            Size = new(200, backH - 4)
        };
        back.AddThemeFontOverride("font", CareerTheme.Label);
        back.AddThemeFontSizeOverride("font_size", CareerTheme.Size(22));
        CareerPaddock.Outline(back, TalkLook.Paper, TalkLook.Slate, radius: 12, margin: 16, lip: true);
        back.Pressed += () => Leave(false);
        ui.AddChild(back); BackButton = back;

        var go = new Button
        {
            Text = Get("rival.go").ToUpperInvariant(),
            FocusMode = FocusModeEnum.None,
            Position = new(760, botY),
            Size = new(330, backH)
        };
        go.AddThemeFontOverride("font", CareerTheme.Display);
        go.AddThemeFontSizeOverride("font_size", CareerTheme.Size(32));
        go.AddThemeStyleboxOverride("normal", CareerTheme.Box(CareerTheme.AccentFill, shadow: 4));
        go.AddThemeStyleboxOverride("hover", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.07f), CareerTheme.FrameDark, shadow: 4));
        go.AddThemeStyleboxOverride("pressed", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.15f), shadow: 4));
        go.AddThemeColorOverride("font_color", CareerTheme.OnAccent);
        go.AddThemeColorOverride("font_hover_color", CareerTheme.OnAccent);
        go.AddThemeColorOverride("font_pressed_color", CareerTheme.OnAccent);
        go.Pressed += () => Leave(true);
        ui.AddChild(go); GoButton = go;
        // The PanelContainer grows when its content needs more than 300 pixels, and Resized then
        // moves both buttons to 16 pixels under the window's real bottom, with the back button
        // again 2 lower. Example: a window at Y 72 that grows to 340 high puts Go at 428 and back
        // at 430.
        void FitWindow()
        {
            float y = win.Position.Y + win.Size.Y + 16;
            back.Position = new(back.Position.X, y + 2);
            go.Position = new(go.Position.X, y);
        }
        win.Resized += FitWindow;
    }

    /// <summary>The stat where the rival leads the player most, or a line saying the player is ahead in all of them.</summary>
    string Edge()
    {
        // Example: mine {50,60,40,70,30} and theirs {55,58,52,60,35} give differences
        // 5,-2,12,-10,5. Index 2 is chosen with a lead of 12. Both arrays need at least five
        // entries.
        int[] mine = Run.State.Stats;
        var theirs = Card.Stats;
        // OrderByDescending is a stable sort, so on a tied difference the lower stat index wins.
        // The list always has five items, so First always finds one.
        int stat = Enumerable.Range(0, 5).OrderByDescending(i => theirs[i] - mine[i]).First();
        int lead = theirs[stat] - mine[stat];
        // If the largest difference is zero or negative, the rival leads in no stat, and the
        // "ahead" line replaces the edge line.
        if (lead <= 0) return Get("rival.calm.ahead");
        string word = CareerTheme.StatNames[stat];
        // The first character is kept as it is and the rest is lower-cased, so a name stored in
        // capitals reads as a capitalised word inside the sentence.
        word = word[..1] + word[1..].ToLowerInvariant();
        return Format("rival.calm.edge", new KeywordArgs().Set("stat", word).Set("n", lead.ToString(Inv)));
    }

    /// <summary>The button that opens or closes the detailed view.</summary>
    Button DetailsToggle(bool open)
    {
        var b = new Button
        {
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        CareerPaddock.Outline(b, TalkLook.Paper, TalkLook.Slate, radius: 10, margin: 14, lip: true);
        var row = HBox(8);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        b.AddChild(row);
        var words = CareerTheme.Text(Get("paddock.calm.details"), CareerTheme.Label, 17, TalkLook.Ink);
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(words);
        row.AddChild(new Chevron { Open = open, Color = TalkLook.Ink, CustomMinimumSize = new(12, 7), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        // A Button does not take its minimum size from child controls, so the width is measured.
        // It is the label's rendered width, plus 8 for the row gap, 12 for the chevron, and a
        // further 32.
        float innerW = words.GetThemeFont("font")
                               .GetStringSize(words.Text, fontSize: words.GetThemeFontSize("font_size"))
                               .X
                       + 8 + 12 + 32;
        // The width never goes below CareerTheme.TapFloor, and the height is the tap-scaled 44, so
        // the toggle stays a usable touch target.
        b.CustomMinimumSize = new(Math.Max(innerW, CareerTheme.TapFloor), CareerTheme.Tap(44));
        // The same method builds both toggles. The one made with open true (top bar) closes the
        // details, and the one made with false (calm card) opens them.
        b.Pressed += () => ShowDetails(!open);
        return b;
    }

    /// <summary>One way in and the way out, so what was on the card is open if asked: the numbers, the movepool, and what the race pays.</summary>
    public void ShowDetails(bool on)
    {
        // An open keyword card is closed first, so a card anchored in the layer being hidden is
        // not left floating over the other layer.
        KeywordCards.Close();
        _detail.Visible = on;
        _calm.Visible = !on;
    }

    /// <summary>Whether the detailed view is showing.</summary>
    public bool DetailsOpen => _detail.Visible;

    public override void _Ready()
    {
        // The screen fills its parent and stops the mouse, so clicks do not fall through to
        // whatever is under it.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        GuidebookToast.HoldFor(this);
        // The theme and keyword look are set before any child is built, so every label and button
        // created below picks them up.
        Theme = CareerTheme.Build();
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));

        var yellow = Yellow;
        // The backdrop is added first, so it draws under both layers. It is fixed at 1280x720,
        // like the layers.
        AddChild(new PaddockBackdrop { Title = Career.CareerShown.Shown(Race.Race).ToUpperInvariant(), Band = yellow, Size = new(1280, 720) });
        // The detailed layer starts hidden, so the screen opens on the calm card. The D key or the
        // details toggle swaps the layers.
        var ui = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = new(1280, 720), Visible = false };
        _detail = ui;
        AddChild(ui);
        TopBar(ui);
        CardWindow(ui);
        RoadWindow(ui);
        // The regulars window and the meetings window share the same rectangle, so only one of
        // them is built. Regulars take priority whenever the race lists any.
        if (Race.Regulars.Count > 0) RegularsWindow(ui); else MeetingsWindow(ui);
        Prizes(ui);
        Hook(ui);
        Buttons(ui);

        // The resting channel: the same numbers, set down as the reason to race - and the ONE button that runs it. The numbers sit
        // a tap away; a stopped child wants the reason, not the balance sheet. Reachable at every size; the numbers are offered, not forced.
        _calm = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = new(1280, 720) };
        AddChild(_calm);
        Calm(_calm);

        // FindSpecies is used here, where a missing species simply skips the cry. The builders use
        // GetSpecies for the same key.
        var species = Run.Pack.FindSpecies(Card.Species);
        if (species != null) CampSound.Cry(species, 1f, -3f);

        // The screen starts fully transparent and fades to opaque over 0.2 seconds. Leave fades it
        // back out over 0.15.
        Modulate = new(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1f, 0.2);

        // The auto timer runs Leave(true). If the player has already left, the _left and
        // IsInsideTree checks in Leave make the timer do nothing.
        if (AutoAfter is { } t)
            GetTree().CreateTimer(t).Timeout += () => Leave(true);
    }

    void TopBar(Control ui)
    {
        // The top bar is a fixed 1232-pixel strip at (24, 18). It spans the layout minus 24-pixel
        // margins, and the card window starts under it at Y 94.
        var bar = new PanelContainer { Position = new(24, 18), Size = new(1232, 60), MouseFilter = MouseFilterEnum.Stop };
        bar.AddThemeStyleboxOverride("panel", CareerTheme.Window(20, 6));
        ui.AddChild(bar);
        var row = HBox(12);
        bar.AddChild(row);
        var lbl = CareerTheme.Text(Career.CareerShown.Shown(Race.Race), CareerTheme.Display, 34, CareerTheme.Readable(CareerTheme.Accent));
        CareerTheme.Fit(lbl, 420, 34, 22);
        lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(lbl);
        // Each of these is a word in the card - a keyword with a short line under it.
        row.AddChild(LinkChip("race-tier", Career.CareerShown.Shown(Race.Tier), CareerTheme.Skin.Light ? new Color("2a2f3d") : CareerTheme.FrameDark, CareerTheme.Gem));
        row.AddChild(LinkChip("distance", CareerScreenWords.Distance(Race.Course.DistanceClass), CareerTheme.Inset, InkOn));
        var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        tag.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(new(CareerTheme.Skin.Light ? "fff3c9" : "3a3317"), null, 10, 4, true));
        // This is the same goal chip as on the calm card, with the same {need} substitution and
        // the same colours.
        var goalLine = KeywordLine.Of(Race.Race.Goal ? Get("rival.goal").Replace("{need}", Race.Race.NeedText) : Get("first.race.chip"),
            CareerTheme.Label, 17,
            CareerTheme.Skin.Light ? new Color("8a6400") : CareerTheme.Skin.First);
        goalLine.Wrap = false;
        tag.AddChild(goalLine);
        row.AddChild(tag);
        // An expanding spacer pushes the turn counter, details toggle and back button to the right
        // end of the bar.
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        // The shown turn is capped at the rules' turn count. For example, a race on turn 80 with
        // 72 turns shows turn 72 of 72.
        var turns = Run.Content.Rules.Turns;
        var when = CareerTheme.Text(
            Format("rival.turn", new KeywordArgs().Set("turn", Math.Min(Race.Race.Turn, turns).ToString(Inv)).Set("turns", turns.ToString(Inv))),
            CareerTheme.Label, 17, CareerTheme.Muted);
        when.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(when);
        // The toggle is built with open true, so on this layer it closes the details and brings
        // back the calm card.
        row.AddChild(DetailsToggle(true));
        var back = new Button { Text = Get("rival.back").ToUpperInvariant(), CustomMinimumSize = new(120, CareerTheme.Tap(44)), FocusMode = FocusModeEnum.None };
        back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        back.Pressed += () => Leave(false);
        CareerPaddock.Outline(back, TalkLook.Paper, TalkLook.Slate, radius: 10, margin: 12, lip: true);
        row.AddChild(back);
    }

    /// <summary>A word in the card: the word, on a small sheet fencing what it is. Used for the tier and the distance.</summary>
    static PanelContainer LinkChip(string id, string words, Color fill, Color ink)
    {
        // The chip passes the mouse on, so the KeywordLink inside it gets the hover and press
        // events for its keyword card.
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", CareerTheme.Box(fill, null, 10, 4, true));
        chip.AddChild(new KeywordLink { Id = id, Words = words, Upper = true, Style = KeywordStyle.OnChip,
            Font = CareerTheme.Label, FontSize = CareerTheme.Size(17), Ink = ink });
        return chip;
    }

    void CardWindow(Control ui)
    {
        var card = Card;
        // This is the main stat card of the detailed layer, at (24, 94) and 640x478, left of the
        // road and regulars windows.
        var win = Window(ui, new(24, 94), new(640, 478), 24, 16);
        Spots["card"] = win;
        var v = VBox(10);
        win.AddChild(v);

        var head = HBox(18);
        v.AddChild(head);
        head.AddChild(Portrait(Run.Pack.GetSpecies(card.Species), card.Shiny, 118, frame: true));
        var nameCol = VBox(0);
        nameCol.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        nameCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(nameCol);
        nameCol.AddChild(KeywordLine.Of(Get("rival.label"), CareerTheme.Label, 15, CareerTheme.Muted, context: RivalContext));
        var nm = CareerTheme.Text(card.Name, CareerTheme.Display, 48);
        CareerTheme.Fit(nm, 270, 48, 30);
        nameCol.AddChild(nm);
        var meta = $"{GameText.SpeciesName(Run.Pack, card.Species)} · {Format("rival.level", new KeywordArgs().Set("level", card.Level.ToString(Inv)))}";
        nameCol.AddChild(CareerTheme.Text(meta, CareerTheme.LabelSemi, 20, CareerTheme.Muted));
        var tag = CareerTheme.Text(Get(CareerFirstRaceLook.IsFirst(Race) ? "first.race.tag" : "rival.tag"),
            CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        tag.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tag.CustomMinimumSize = new(200, 0);
        nameCol.AddChild(tag);
        var rec = VBox(2);
        rec.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(rec);
        var lb = CareerTheme.Text(Get("rival.record").ToUpperInvariant(), CareerTheme.Label, 13, CareerTheme.Muted);
        lb.HorizontalAlignment = HorizontalAlignment.Right;
        rec.AddChild(lb);
        var line = HBox(4); line.Alignment = BoxContainer.AlignmentMode.End; rec.AddChild(line);
        line.AddChild(CareerTheme.Text(card.Wins.ToString(Inv), CareerTheme.Data, 34, CareerTheme.GoodText));
        line.AddChild(CareerTheme.Text("–", CareerTheme.Data, 34, CareerTheme.Muted));
        line.AddChild(CareerTheme.Text(card.Losses.ToString(Inv), CareerTheme.Data, 34, CareerTheme.BadText));
        // The run of meetings so far, when the regulars take the place of the meetings list.
        if (Race.Regulars.Count > 0 && card.Wins + card.Losses > 0) rec.AddChild(MeetingDots());

        var line2 = HBox(10);
        v.AddChild(line2);
        // The legend row starts with a "rival vs racer" caption. It then pairs the yellow swatch
        // with the rival's name, and the five-colour stat swatch with "you".
        line2.AddChild(Small(Format("rival.vs", new KeywordArgs().Set("rival", card.Name).Set("racer", GameText.Name(Run.Species)))));
        line2.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        line2.AddChild(Swatch(Yellow));
        line2.AddChild(Small(card.Name));
        line2.AddChild(StatSwatch());
        line2.AddChild(Small(Get("rival.you")));

        int[] mine = Run.State.Stats;
        // All ten bars share one scale, so they compare directly. The scale is the scenario's
        // StatMax, or the highest single stat on either side if that is higher. Example: StatMax
        // 1200 and a player speed of 1300 give 1300, so a 650 stat fills half a bar.
        int most = Math.Max(Run.Content.Scenario.Field.StatMax, Enumerable.Range(0, 5).Max(i => Math.Max(mine[i], card.Stats[i])));
        // The keyword ids follow the same index order as the stat arrays and
        // CareerTheme.StatColors, so row i always pairs a stat's word, colour and values.
        string[] keys = { "speed", "stamina", "power", "guts", "focus" };
        for (int i = 0; i < 5; i++)
        {
            var bar = HBox(12);
            bar.MouseFilter = MouseFilterEnum.Pass;
            v.AddChild(bar);
            // Each stat name is a KeywordLink for its own keyword. It sits in a fixed 96x26 box,
            // so all five bars start at the same X.
            var sw = new KeywordLink { Id = keys[i], Font = CareerTheme.Label, FontSize = CareerTheme.Size(18),
                Ink = CareerTheme.Readable(CareerTheme.StatColors[i]) };
            var box = new Control { CustomMinimumSize = new(96, 26), MouseFilter = MouseFilterEnum.Ignore };
            box.AddChild(sw);
            bar.AddChild(box);
            bar.AddChild(new DualBar
            {
                Theirs = (float)card.Stats[i] / most,
                Ours = (float)mine[i] / most,
                Color = CareerTheme.StatColors[i],
                CustomMinimumSize = new(0, 22),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter
            });
            // The difference is taken as player minus rival. Positive shows in the good colour,
            // negative in the bad colour, and zero in the muted colour. For example, 52 against 60
            // gives -8 in the bad colour.
            int d = mine[i] - card.Stats[i];
            var sign = CareerTheme.Text(CareerTheme.Signed(d), CareerTheme.Data, 20,
                d > 0 ? CareerTheme.GoodText : d < 0 ? CareerTheme.BadText : CareerTheme.Muted);
            sign.CustomMinimumSize = new(62, 0);
            sign.HorizontalAlignment = HorizontalAlignment.Right;
            bar.AddChild(sign);
            // Only the first stat row is registered, as the one row to point at.
            if (i == 0) Spots["stat"] = bar;
        }

        var movesLbl = Small(Get("rival.moves"));
        v.AddChild(movesLbl);
        var moves = HBox(8);
        v.AddChild(moves);
        // Moves appear in the card's order, and those also in NewMoves get a "new" tag.
        foreach (var key in card.Moves)
        {
            var node = MoveChip(key, card.NewMoves.Contains(key));
            moves.AddChild(node);
            // TryAdd keeps the first entry, so "move" names the first chip and "new" names the
            // first new move's chip. A card with no new moves never adds "new".
            Spots.TryAdd("move", node);
            if (card.NewMoves.Contains(key)) Spots.TryAdd("new", node);
        }
    }

    /// <summary>The rival's name and record, for the card of the rival keyword.</summary>
    KeywordArgs? RivalContext(string id) =>
        id == "rival" ? new KeywordArgs().Set("name", Card.Name).Set("wins", Card.Wins.ToString(Inv), Tone.Good).Set("losses", Card.Losses.ToString(Inv), Tone.Bad) : null;

    /// <summary>One move of the rival's, on a chip edged in the move's type colour that opens the move's card.</summary>
    Control MoveChip(string key, bool fresh)
    {
        // GetMove looks the key up in the pack. The move's type colour becomes the chip's left
        // border.
        var m = Run.Pack.GetMove(key);
        var accent = TypeColor(m.Type);
        var chip = new Button { FocusMode = FocusModeEnum.None, CustomMinimumSize = new(0, CareerTheme.Tap(36)), MouseFilter = MouseFilterEnum.Stop };
        var sb = new StyleBoxFlat
        {
            BgColor = CareerTheme.Inset, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6, BorderColor = accent, BorderWidthLeft = 5,
            ContentMarginLeft = 12, ContentMarginRight = 10, ContentMarginTop = 4, ContentMarginBottom = 4,
            AntiAliasing = true
        };
        // One style box serves all four states, so the chip looks the same when hovered, pressed
        // or focused. Feedback comes from the card it opens, not from the chip.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            chip.AddThemeStyleboxOverride(state, sb);
        var row = HBox(6);
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        row.OffsetLeft = 12; row.OffsetRight = -10;
        chip.AddChild(row);
        var name = GameText.Name(m);
        var word = CareerTheme.Text(name, CareerTheme.Label, 17, InkOn);
        word.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(word);
        // A Button does not size itself to child controls, so the width is measured from the
        // rendered name plus 26, then grows by the tag's text width plus 22 when the move is new.
        float w = CareerTheme.Label.GetStringSize(name, fontSize: CareerTheme.Size(17)).X + 26;
        if (fresh)
        {
            var tag = CareerTheme.Chip(Get("rival.new").ToUpperInvariant(), CareerTheme.Good, 12, Colors.White, 5);
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(tag);
            w += CareerTheme.Label.GetStringSize(Get("rival.new").ToUpperInvariant(), fontSize: CareerTheme.Size(12)).X + 22;
        }
        chip.CustomMinimumSize = new(w, chip.CustomMinimumSize.Y);
        // A press opens the card with stay true. Hover opens the same content after a delay, and
        // both build the card fresh each time.
        chip.Pressed += () => KeywordCards.OpenCard(chip, MoveCard(m), stay: true);
        Hover(chip, () => MoveCard(m));
        return chip;
    }

    /// <summary>The move's card, marked against the rival species' own types.</summary>
    KeywordCardContent MoveCard(Pd.MoveInfo m)
    {
        // The move is marked as the rival's own type when MoveWords.OwnType matches it against the
        // rival species' types. That choice picks the number-line text and the arguments.
        var types = Run.Pack.GetSpecies(Card.Species).Types;
        bool own = MoveWords.OwnType(m, types);
        return new KeywordCardContent(GameText.Name(m), TypeColor(m.Type),
            Get(own ? "moves.card.num-own" : "moves.card.num"),
            Get(MoveWords.AboutKey(m)),
            MoveWords.Line(m, Get), MoveWords.Args(m, own),
            new[] { "moves" }, "see-also");
    }

    /// <summary>Opens a card after it has been pointed at a moment, so passing over one never opens it.</summary>
    void Hover(Control c, Func<KeywordCardContent> card)
    {
        // The token counts hover attempts. Each timer remembers the token it started with, and any
        // later bump (leaving the control) makes that timer do nothing when it fires.
        ulong token = 0;
        bool waiting = false;
        c.GuiInput += e =>
        {
            // Only mouse motion counts. Motion whose device is -1, which Godot uses for input
            // emulated from another source such as touch, is ignored. While a timer is pending,
            // further motion starts no second timer.
            if ((e is not InputEventMouseMotion { Device: not -1 }) || waiting) return;
            waiting = true;
            // Example: motion sets token 1 and starts a timer. Leaving sets token 2. When the
            // timer fires, 1 differs from 2, so nothing opens.
            ulong mine = ++token;
            GetTree().CreateTimer(KeywordCards.HoverDelay).Timeout += () =>
            {
                waiting = false;
                // The card opens only if the pointer has not left since, the control still exists
                // and is visible (its layer may have been hidden), and no other keyword card is
                // already open.
                if (mine != token || !GodotObject.IsInstanceValid(c) || !c.IsVisibleInTree() || KeywordCards.IsOpen) return;
                KeywordCards.OpenCard(c, card());
            };
        };
        // Leaving invalidates any pending timer and clears waiting, so moving back in starts a
        // fresh delay.
        c.MouseExited += () => { token++; waiting = false; };
    }

    void RoadWindow(Control ui)
    {
        // The road window sits to the right of the card window, at (680, 94), 576 wide and 216
        // high.
        var win = Window(ui, new(680, 94), new(576, 216), 18, 12);
        Spots["road"] = win;
        var v = VBox(6);
        win.AddChild(v);
        v.AddChild(CareerTheme.Text(Format("rival.road", new KeywordArgs().Set("rival", Card.Name)), CareerTheme.Display, 22));
        var row = HBox(8);
        row.SizeFlagsVertical = SizeFlags.ExpandFill;
        v.AddChild(row);
        // RivalRoad returns the rival's stops up to the race's turn. Each stop is one year, with
        // its species, reached flag, growth turn, debut and stat total.
        var road = Run.RivalRoad(Race.Race.Turn);
        // The last scenario goal is the finale. Its rival stat total is the full length of every
        // growth bar, and a scenario without goals uses 1.
        var goal = Run.Content.Scenario.Goals.LastOrDefault();
        int target = goal == null
            ? 1
            : Sum(Run.RivalStats(goal.Turn, Run.Content.Scenario.GetTier(goal.Tier)));
        // The current year index uses integer division on zero-based turns. For example, with 24
        // turns per year, turns 1 to 24 give year 0 and turn 30 gives (30-1)/24 = 1. Both divisor
        // and turn are kept at least 1.
        int now = (Math.Max(1, Race.Race.Turn) - 1) / Math.Max(1, Run.Content.Rules.TurnsPerYear);
        foreach (var stop in road)
        {
            // The highlighted year is capped at the last stop, so once the run passes the road's
            // end the final stop stays highlighted. A stop not yet reached counts as later.
            bool here = stop.Year == Math.Min(now, road.Count - 1), later = !stop.Reached;
            var cell = VBox(4);
            cell.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            cell.Alignment = BoxContainer.AlignmentMode.Begin;
            row.AddChild(cell);
            var yearLbl = CareerTheme.Text(stop.YearName.ToUpperInvariant(), CareerTheme.Label, 13,
                here ? new Color("b88a00") : CareerTheme.Muted);
            yearLbl.HorizontalAlignment = HorizontalAlignment.Center;
            cell.AddChild(yearLbl);
            var icon = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }; cell.AddChild(icon);
            // A stop not yet reached shows the locked "?" circle instead of a portrait. The
            // current year's portrait glows.
            icon.AddChild(later ? Locked(60) : Portrait(Run.Pack.GetSpecies(stop.Species), Card.Shiny, 60, frame: false, glow: here));
            // The note is chosen in order. First comes growth that has already happened (evolved
            // or trained, with the half-month written in lower case). Then a stop not reached, or
            // growth still ahead, gets the "later" text. Then a debut record: debut-won when the
            // rival's placing number is below the player's, otherwise debut-lost. A debut with no
            // record yet gets the next-race text. Any other stop gets an empty note.
            string words = !later && stop.Grew > 0 && Race.Race.Turn >= stop.Grew
                ? (stop.Evolved
                    ? Format("rival.road.evolved", new KeywordArgs().Set("when", LowerFirst(Run.Content.HalfMonth(stop.Grew))).Set("form", GameText.Name(Run.Pack.GetSpecies(stop.Species))))
                    : Format("rival.road.trained", new KeywordArgs().Set("when", LowerFirst(Run.Content.HalfMonth(stop.Grew)))))
                : later ? Get("rival.road.later")
                : stop.Grew > 0 ? Get("rival.road.later")
                : stop.Debut != null
                    ? stop.DebutRecord is { Rival: { } theirs }
                        ? Get(theirs < stop.DebutRecord.Placing ? "rival.road.debut-won" : "rival.road.debut-lost")
                        : Get(CareerFirstRaceLook.IsFirst(Race) ? "rival.road.first-next" : "rival.road.debut-next")
                    : "";
            var note = CareerTheme.Text(words, CareerTheme.LabelSemi, 14, later ? CareerTheme.Muted : InkOn);
            note.HorizontalAlignment = HorizontalAlignment.Center;
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            note.CustomMinimumSize = new(160, 0);
            cell.AddChild(note);
            // Reached stops with a positive stat total also get a growth bar and the total,
            // written with thousands grouping.
            if (!later && stop.Total > 0)
            {
                var curve = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore }; cell.AddChild(curve);
                // The share is the stop's total over the finale total, clamped between 5% and
                // 100%. For example, 600 of 1500 gives 0.4, and a tiny total still shows a 5%
                // sliver.
                curve.AddChild(new GrowthBar { Share = Math.Clamp((float)stop.Total / Math.Max(1, target), 0.05f, 1), CustomMinimumSize = new(112, 7) });
                var stat = CareerTheme.Text(Format("rival.road.stats", new KeywordArgs().Set("total", stop.Total.ToString("N0", Inv))),
                    CareerTheme.Data, 13, CareerTheme.Muted);
                stat.HorizontalAlignment = HorizontalAlignment.Center;
                cell.AddChild(stat);
            }
        }
    }

    void MeetingsWindow(Control ui)
    {
        var win = Window(ui, new(680, 326), new(576, 246), 18, 12);
        Spots["meetings"] = win;
        var v = VBox(6);
        win.AddChild(v);
        var head = HBox(10);
        v.AddChild(head);
        head.AddChild(CareerTheme.Text(Get("rival.meetings"), CareerTheme.Display, 22));
        // Meetings are the run's recorded races that had the rival in them, in the order the run
        // stored them.
        var last = Run.State.Races.Where(r => r.Rival != null).ToList();
        if (last.Count == 0)
        {
            var none = CareerTheme.Text(Get("rival.meetings.none"), CareerTheme.LabelSemi, 17, CareerTheme.Muted);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            v.AddChild(none);
            return;
        }
        // Only the last six meetings are listed. For example, with nine meetings the first three
        // are skipped and the rest are shown oldest first.
        foreach (var r in last.Skip(Math.Max(0, last.Count - 6)))
        {
            // A lower placing number is a better finish, so the player won the meeting when their
            // placing is below the rival's.
            bool won = r.Placing < r.Rival!.Value;
            var row = HBox(10);
            v.AddChild(row);
            row.AddChild(Dot(won ? CareerTheme.Good : CareerTheme.Bad));
            // The race is shown by its scenario name when the scenario can find it by turn and
            // key. Otherwise the raw key is shown.
            string raceName = Run.Content.Scenario.Find(r.Turn, r.Key) is { } known
                ? Career.CareerShown.Shown(known)
                : r.Key;
            var what = CareerTheme.Text(raceName, CareerTheme.LabelSemi, 17, InkOn);
            what.CustomMinimumSize = new(250, 0); what.ClipText = true;
            row.AddChild(what);
            row.AddChild(CareerTheme.Text(
                Format("rival.meetings.row", new KeywordArgs().Set("you", Ordinal(r.Placing)).Set("rival", Card.Name).Set("theirs", Ordinal(r.Rival!.Value))),
                CareerTheme.Label, 17, won ? CareerTheme.Readable(CareerTheme.Good) : CareerTheme.Readable(CareerTheme.Bad)));
        }
    }

    /// <summary>What a win pays at each cup tier, cheapest first, with this race's tier picked out.</summary>
    void Prizes(Control ui)
    {
        // Tiers are taken in PrizeTiers order. FirstOrDefault yields null for a key the scenario
        // lacks, and OfType drops those nulls. With no cup tiers at all, no prize window is built.
        var tiers = PrizeTiers.Select(k => Run.Content.Scenario.Tiers.FirstOrDefault(t => t.Key == k)).OfType<Career.RaceTier>().ToList();
        if (tiers.Count == 0) return;
        // The race's own tier is always shown, even when it is not one of the cups.
        if (!tiers.Any(t => t.Key == Race.Tier.Key)) tiers.Insert(0, Race.Tier);
        var win = Window(ui, new(24, 588), new(640, 114), 14, 7);
        Spots["prizes"] = win;
        var v = VBox(5);
        win.AddChild(v);
        var head = HBox(10);
        v.AddChild(head);
        var title = KeywordLine.Of(Get("rival.prizes"), CareerTheme.Display, 19, InkOn);
        title.Wrap = false;
        title.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(title);
        var hint = CareerTheme.Text(Get("rival.prizes.win"), CareerTheme.LabelSemi, 14, CareerTheme.Muted);
        hint.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        hint.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        head.AddChild(hint);
        var rowPrizes = HBox(8);
        rowPrizes.SizeFlagsVertical = SizeFlags.ExpandFill;
        v.AddChild(rowPrizes);
        // The tile width splits the window's 612 inner pixels (640 minus two 14-pixel pads) into
        // equal tiles with 8-pixel gaps. For example, four tiers give floor((612-24)/4) = 147, and
        // five give 116.
        float wide = MathF.Floor((612 - 8 * (tiers.Count - 1)) / tiers.Count);
        int pay = Race.Pay;
        // The largest boost on offer, kept at least 1, is the full length of the prize bars. This
        // keeps the division in PrizeTile away from zero.
        int most = Math.Max(1, tiers.Max(t => Career.CardEffects.Boost(t.For(1).Stats, pay)));
        foreach (var tier in tiers)
            rowPrizes.AddChild(PrizeTile(tier, pay, most, tier.Key == Race.Tier.Key, wide));
    }

    /// <summary>One tier's win: its ball, its name, what it pays, and the stat boost it brings.</summary>
    Control PrizeTile(Career.RaceTier tier, int pay, int most, bool now, float wide)
    {
        // The tier is scaled with For(1), and its stats and this race's pay give the boost the
        // tile shows.
        var scaled = tier.For(1);
        int boost = Career.CardEffects.Boost(scaled.Stats, pay);
        // The minimum width is the computed tile width capped at 90, and tiles expand to share the
        // row.
        var box = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new(Math.Min(wide, 90), 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        bool light = CareerTheme.Skin.Light;
        // The current race's tier gets the pale-yellow or dark-yellow fill with a yellow border.
        // Other tiers use the plain inset fill and no border.
        var card = CareerTheme.Box(now ? new(light ? "fff3c9" : "3a3317") : CareerTheme.Inset, now ? Yellow : null, 9, 4, false);
        box.AddThemeStyleboxOverride("panel", card);
        var v = VBox(2); v.Alignment = BoxContainer.AlignmentMode.Center; box.AddChild(v);
        var ink = now && light ? new Color("2a2f3d") : InkOn;
        var row = HBox(5); v.AddChild(row);
        // Only tiers listed in PrizeTiers get a ball icon before their name. A non-cup race tier
        // inserted by Prizes shows its name alone.
        bool cup = Enumerable.Contains(PrizeTiers, tier.Key);
        if (cup)
            row.AddChild(new CareerBallIcon { Ball = tier.Key, CustomMinimumSize = new(16, 16), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var tn = CareerTheme.Text(Career.CareerShown.Shown(tier), CareerTheme.Display, 16, ink);
        tn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The name is fitted to what is left of the tile: the width minus 18, minus 21 when a ball
        // icon precedes it, and minus 23 more.
        CareerTheme.Fit(tn, wide - 18 - (cup ? 21 : 0) - 23, 16, 12);
        row.AddChild(tn);
        // What a win pays, as the reward itself: the ball for a Cup, the trophy for the Master Cup.
        if (scaled.Balls is { Count: > 0 } pays)
            row.AddChild(new CareerBallIcon { Ball = pays.Keys.First(), CustomMinimumSize = new(18, 18), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        else if (tier.Key == "master")
            row.AddChild(new CareerTrophyIcon { CustomMinimumSize = new(16, 18), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        var line = HBox(7); v.AddChild(line);
        // The boost in numbers, and a bar comparing it with the best boost on offer.
        var pr = CareerTheme.Text($"+{boost.ToString(Inv)}", CareerTheme.Data, 19, ink);
        pr.CustomMinimumSize = new(34, 0);
        line.AddChild(pr);
        // The bar shows the tier's boost as a share of the best boost in the row, so the best
        // tier's bar is full. The current tier's bar is filled yellow.
        line.AddChild(new PrizeBar { Share = (float)boost / most, Fill = now ? Yellow : CareerTheme.StatColors[0],
            Well = now ? new(light ? "efe2b0" : "5a4f20") : light ? new Color("dde3ee") : CareerTheme.FrameDark,
            CustomMinimumSize = new(0, 7), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter });
        return box;
    }

    void Hook(Control ui)
    {
        // The finale, and the rival in the form they will race it in.
        var hook = new PanelContainer { Position = new(680, 588), Size = new(370, 114), MouseFilter = MouseFilterEnum.Stop };
        var sh = new StyleBoxFlat
        {
            BgColor = new("1f2a44"), CornerRadiusTopLeft = 16, CornerRadiusTopRight = 16,
            CornerRadiusBottomLeft = 16, CornerRadiusBottomRight = 16,
            BorderColor = CareerTheme.Gem, BorderWidthLeft = 7,
            ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 8, ContentMarginBottom = 8,
            AntiAliasing = true, ShadowColor = new(0, 0, 0, 0.25f), ShadowSize = 6, ShadowOffset = new(0, 3)
        };
        hook.AddThemeStyleboxOverride("panel", sh);
        ui.AddChild(hook);
        Spots["hook"] = hook;
        var vh = HBox(12);
        hook.AddChild(vh);
        // The finale portrait shows the rival's form at the finale's step in the scenario's rival
        // schedule. A scenario without goals uses this race's turn instead.
        var rivalYear = Run.Content.Scenario.Rival;
        var finale = Run.Content.Scenario.Goals.LastOrDefault();
        var evo = Run.Pack.GetSpecies(Run.Rival.FormAt(rivalYear.StepAt(finale?.Turn ?? Race.Race.Turn)));
        vh.AddChild(Portrait(evo, Card.Shiny, 64, frame: false, glow: true));
        var words = VBox(2);
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        vh.AddChild(words);
        // The finale's name, as a keyword.
        var finalsLine = new Control { CustomMinimumSize = new(0, 22), MouseFilter = MouseFilterEnum.Ignore };
        // The finale's shown name is a keyword link, so hovering it opens the finals card.
        finalsLine.AddChild(new KeywordLink { Id = "finals", Words = Career.CareerShown.ShownFinale(Run.Content.Scenario),
            Upper = true, Font = CareerTheme.Label, FontSize = CareerTheme.Size(15), Ink = CareerTheme.Gem });
        words.AddChild(finalsLine);
        var msg = CareerTheme.Text(Format("rival.finals", new KeywordArgs().Set("rival", Card.Name)), CareerTheme.LabelSemi, 17, Colors.White);
        msg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Without a minimum width the label would not wrap.
        msg.CustomMinimumSize = new(200, 0);
        words.AddChild(msg);
    }

    void Buttons(Control ui)
    {
        // This is the detailed layer's Go button, in the bottom-right corner at (1066, 588). It
        // leaves through the same Leave(true) as the calm card's Go.
        var go = new Button
        {
            Text = Get("rival.go").ToUpperInvariant(),
            FocusMode = FocusModeEnum.None,
            Position = new(1066, 588), Size = new(190, 114),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        go.AddThemeFontOverride("font", CareerTheme.Display);
        go.AddThemeFontSizeOverride("font_size", 30);
        go.AddThemeStyleboxOverride("normal", CareerTheme.Box(CareerTheme.AccentFill, shadow: 4));
        go.AddThemeStyleboxOverride("hover", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.07f), CareerTheme.FrameDark, shadow: 4));
        go.AddThemeStyleboxOverride("pressed", CareerTheme.Box(CareerTheme.AccentFill.Darkened(0.15f), shadow: 4));
        go.AddThemeColorOverride("font_color", CareerTheme.OnAccent);
        go.AddThemeColorOverride("font_hover_color", CareerTheme.OnAccent);
        go.Pressed += () => Leave(true);
        ui.AddChild(go);
    }

    void Leave(bool go)
    {
        // A second call, or a call after the node has left the tree (such as a late auto timer),
        // does nothing.
        if (_left || !IsInsideTree()) return;
        _left = true;
        // The confirm or cancel sound plays right away and any keyword card is closed, so nothing
        // is left open over the fading screen.
        CampSound.Sfx(go ? "Confirm" : "Cancel", 1f, -4f, 0.03);
        KeywordCards.Close();
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0f, 0.15);
        // The event is raised only after the 0.15-second fade, and the node frees itself right
        // after. Listeners see the screen already invisible.
        t.TweenCallback(Callable.From(() => { if (go) Go?.Invoke(); else Back?.Invoke(); QueueFree(); }));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Keys are ignored after leaving, while a keyword card is open, and for releases and
        // auto-repeat echoes. So holding a key never fires twice.
        if (_left || KeywordCards.IsOpen || e is not InputEventKey { Pressed: true, Echo: false } key) return;
        switch (key.Keycode)
        {
            case Key.D: ShowDetails(!_detail.Visible); break;
            case Key.Escape: Leave(false); break;
            case Key.Enter or Key.KpEnter: Leave(true); break;
            // Other keys return without being marked handled, so they stay free for other nodes.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    // ----- shared bits ------------------------------------------------------

    static Control Portrait(Pd.Species species, bool shiny, int size, bool frame, bool glow = false)
    {
        // A non-shiny species first tries its battle portrait file. A shiny one skips it, and
        // either way CareerArt.Portrait is used when no texture was found.
        var tex = !shiny
            ? GameContent.Texture("pokemon/battle/portraits/" + species.Sprite + "/Determined.png")
            : null;
        // The pack's portrait is the fallback when the image is missing.
        tex ??= CareerArt.Portrait(species, shiny);
        var outer = new PanelContainer { CustomMinimumSize = new(size, size), MouseFilter = MouseFilterEnum.Ignore };
        // The framed style uses the themed yellow box. The unframed one is a white circle, since
        // each corner radius is half the size, with a yellow border.
        var sb = frame
            ? CareerTheme.Box(Yellow, null, 4, 4, true, 14)
            : new StyleBoxFlat
            {
                BgColor = Colors.White, BorderColor = Yellow,
                CornerRadiusTopLeft = size / 2, CornerRadiusTopRight = size / 2,
                CornerRadiusBottomLeft = size / 2, CornerRadiusBottomRight = size / 2,
                AntiAliasing = true, ContentMarginLeft = 3, ContentMarginRight = 3, ContentMarginTop = 3, ContentMarginBottom = 3
            };
        if (!frame)
        {
            // The unframed circle's border is 3 pixels, or 4 with glow. Glow adds a yellow shadow
            // at 45% alpha, 6 pixels wide.
            sb.SetBorderWidthAll(glow ? 4 : 3);
            if (glow)
            {
                sb.ShadowColor = new Color(Yellow, 0.45f);
                sb.ShadowSize = 6;
            }
        }
        outer.AddThemeStyleboxOverride("panel", sb);
        // A portrait with no texture at all stays as just the empty frame.
        if (tex != null)
            outer.AddChild(new TextureRect
            {
                Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore, ClipContents = true
            });
        return outer;
    }

    static Control Locked(int size)
    {
        var box = new PanelContainer { CustomMinimumSize = new(size, size), MouseFilter = MouseFilterEnum.Ignore };
        // The locked circle uses the same half-size corner radius trick as the unframed portrait,
        // with a grey border and a centred "?".
        var sb = new StyleBoxFlat
        {
            BgColor = CareerTheme.Inset, BorderColor = CareerTheme.Skin.Light ? new Color("d5dbe6") : CareerTheme.FrameMid,
            CornerRadiusTopLeft = size / 2, CornerRadiusTopRight = size / 2,
            CornerRadiusBottomLeft = size / 2, CornerRadiusBottomRight = size / 2, AntiAliasing = true
        };
        sb.SetBorderWidthAll(3);
        box.AddThemeStyleboxOverride("panel", sb);
        var q = CareerTheme.Text("?", CareerTheme.Display, 30, CareerTheme.Muted);
        q.HorizontalAlignment = HorizontalAlignment.Center;
        q.VerticalAlignment = VerticalAlignment.Center;
        box.AddChild(q);
        return box;
    }

    static PanelContainer Window(Control ui, Vector2 at, Vector2 size, int padX, int padY)
    {
        // Each window is added straight to the given layer at a fixed position and size. Its style
        // box gives the padding, and it stops the mouse so clicks do not reach the backdrop.
        var win = new PanelContainer { Position = at, Size = size, MouseFilter = MouseFilterEnum.Stop };
        win.AddThemeStyleboxOverride("panel", CareerTheme.Window(padX, padY));
        ui.AddChild(win);
        return win;
    }

    static Label Small(string text)
    {
        var lbl = CareerTheme.Text(text.ToUpperInvariant(), CareerTheme.Label, 14, CareerTheme.Muted);
        lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return lbl;
    }

    static Control Swatch(Color c) => new ColorRect
    {
        Color = c, CustomMinimumSize = new(14, 6),
        SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore
    };

    static Control StatSwatch()
    {
        // The five stat colours sit side by side as 3-pixel strips with no separation. The legend
        // shows them as one 15-pixel multicoloured swatch for the player's side.
        var bar = new HBoxContainer
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        bar.AddThemeConstantOverride("separation", 0);
        foreach (var c in CareerTheme.StatColors.Take(5))
            bar.AddChild(new ColorRect { Color = c, CustomMinimumSize = new(3, 6), MouseFilter = MouseFilterEnum.Ignore });
        return bar;
    }

    static Control Dot(Color c) => new ColorRect
    {
        Color = c, CustomMinimumSize = new(8, 8),
        SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore
    };

    /// <summary>
    /// The total adds the five stats in the same order as the stat rows.
    /// </summary>
    static int Sum(Pd.StatBlock s) => s.Speed + s.Stamina + s.Power + s.Guts + s.Focus;

    /// <summary>
    /// Only the first character is lower-cased, so the rest of a half-month name keeps its case
    /// when it goes into the middle of a sentence.
    /// </summary>
    static string LowerFirst(string s) => char.ToLowerInvariant(s[0]) + s[1..];

    static VBoxContainer VBox(int sep)
    {
        // Containers default to ignoring the mouse, so layout boxes never block hovers or clicks
        // meant for the controls inside them. Rows that need events set Pass themselves.
        var v = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation", sep);
        return v;
    }

    static HBoxContainer HBox(int sep)
    {
        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", sep);
        return h;
    }

    // ----- the regulars -----------------------------------------------------

    /// <summary>The regulars running this race, one row each, and the names of those sitting it out.</summary>
    void RegularsWindow(Control ui)
    {
        var win = Window(ui, new(680, 326), new(576, 246), 18, 12);
        Spots["regulars"] = win;
        var v = VBox(7);
        win.AddChild(v);
        v.AddChild(KeywordLine.Of(Get("rival.regulars"), CareerTheme.Display, 22, InkOn));
        foreach (var reg in Race.Regulars)
        {
            var row = RegularRow(reg);
            v.AddChild(row);
            Spots.TryAdd("regular", row);
        }
        // Regulars who sit this race out are those in the run whose slot matches no regular in
        // this race. Their names are joined by GameText.List into one small line, added only when
        // there is at least one.
        var away = Run.Regulars.Where(g => Race.Regulars.All(x => x.Slot != g.Slot)).Select(g => g.Pick.Name).ToArray();
        if (away.Length != 0)
            v.AddChild(Small(Format("rival.regulars.away", new KeywordArgs().Set("names", GameText.List(away, false)))));
    }

    /// <summary>One regular: portrait, name and species, how they have grown, and the player's record against them.</summary>
    Control RegularRow(Career.RegularCard r)
    {
        var row = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new(0, 58) };
        row.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = CareerTheme.Inset, CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
            ContentMarginLeft = 7, ContentMarginRight = 12, ContentMarginTop = 5, ContentMarginBottom = 5,
            AntiAliasing = true
        });
        var h = HBox(10);
        h.MouseFilter = MouseFilterEnum.Pass;
        row.AddChild(h);
        // The regular's portrait is a 46-pixel rounded square, smaller than the rival's round or
        // framed portraits.
        h.AddChild(RegularPortrait(Run.Pack.GetSpecies(r.Species), r.Shiny, 46));

        var who = VBox(1);
        who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        who.CustomMinimumSize = new(108, 0);
        h.AddChild(who);
        var name = new KeywordLink { Id = "regulars", Words = r.Name,
            Font = CareerTheme.Display, FontSize = CareerTheme.Size(22), Ink = InkOn,
            Context = key => key == "regulars"
                ? new KeywordArgs().Set("name", r.Name).Set("wins", r.Wins.ToString(Inv), Tone.Good).Set("losses", r.Losses.ToString(Inv), Tone.Bad)
                : null };
        var nameLine = new Control { CustomMinimumSize = new(0, 26), MouseFilter = MouseFilterEnum.Ignore };
        nameLine.AddChild(name);
        who.AddChild(nameLine);
        who.AddChild(CareerTheme.Text(GameText.SpeciesName(Run.Pack, r.Species).ToUpperInvariant(),
            CareerTheme.Label, 12, CareerTheme.Muted));

        var log = VBox(4);
        log.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        log.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        log.MouseFilter = MouseFilterEnum.Pass;
        h.AddChild(log);
        var doing = HBox(5);
        log.AddChild(doing);
        var mark = CareerTheme.Readable(Teal);
        doing.AddChild(new RegularIcon { Growth = r.Growth, Color = mark, CustomMinimumSize = new(16, 16), SizeFlagsVertical = SizeFlags.ShrinkCenter });
        // Tougher and Faster have their own text, and any other growth value falls to the tricks
        // text.
        string did = r.Growth switch { Career.RegularGrowth.Tougher => Get("rival.regulars.tougher"), Career.RegularGrowth.Faster => Get("rival.regulars.faster"), _ => Get("rival.regulars.tricks") };
        doing.AddChild(CareerTheme.Text(did, CareerTheme.Display, 17, mark));
        var sign = HBox(6);
        sign.MouseFilter = MouseFilterEnum.Pass;
        log.AddChild(sign);
        // Tricks shows at most two move chips, new moves first. For example, with NewMoves [a] and
        // Moves [b, a, c] the chips are a then b. Other growth values show the stats the regular
        // leans on, plus an evolved note when it applies.
        if (r.Growth == Career.RegularGrowth.Tricks)
            foreach (var key in r.NewMoves.Concat(r.Moves.Except(r.NewMoves)).Take(2))
            {
                var chip = SmallMoveChip(key, r.NewMoves.Contains(key));
                sign.AddChild(chip);
                Spots.TryAdd("trick", chip);
            }
        else
        {
            var stats = Career.RivalRules.StatKeys;
            foreach (int lean in r.Leans)
            {
                // The holder is as wide as the stat's word, so the link has its room in the row.
                var holder = new Control { CustomMinimumSize = new(0, 20), MouseFilter = MouseFilterEnum.Ignore };
                var word = new KeywordLink { Id = stats[lean], Font = CareerTheme.Label, FontSize = CareerTheme.Size(15),
                    Ink = CareerTheme.Readable(CareerTheme.StatColors[lean]) };
                holder.AddChild(word);
                // A KeywordLink inside a plain Control gives that Control no size, so the holder
                // takes the rendered width of the stat's keyword term plus 2. Each stat word then
                // gets its own room in the row.
                holder.CustomMinimumSize = new(CareerTheme.Label.GetStringSize(Get("kw." + stats[lean] + ".term"), fontSize: CareerTheme.Size(15)).X + 2, 20);
                sign.AddChild(holder);
            }
            if (r.Evolved)
                sign.AddChild(CareerTheme.Text(Get("rival.regulars.evolved"), CareerTheme.Label, 15, CareerTheme.Muted));
        }

        var rec = VBox(1);
        rec.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        h.AddChild(rec);
        var lb = CareerTheme.Text(Get("rival.you").ToUpperInvariant(), CareerTheme.Label, 12, CareerTheme.Muted);
        lb.HorizontalAlignment = HorizontalAlignment.Right;
        rec.AddChild(lb);
        var line = HBox(3);
        line.Alignment = BoxContainer.AlignmentMode.End;
        rec.AddChild(line);
        // The player's record against this regular: wins in the good colour, losses in the bad
        // colour.
        line.AddChild(CareerTheme.Text(r.Wins.ToString(Inv), CareerTheme.Data, 22, CareerTheme.GoodText));
        line.AddChild(CareerTheme.Text("–", CareerTheme.Data, 22, CareerTheme.Muted));
        line.AddChild(CareerTheme.Text(r.Losses.ToString(Inv), CareerTheme.Data, 22, CareerTheme.BadText));
        return row;
    }

    /// <summary>A regular's move, on a smaller chip than the rival's so two fit across a row.</summary>
    Control SmallMoveChip(string key, bool fresh)
    {
        var m = Run.Pack.GetMove(key);
        var chip = new Button { FocusMode = FocusModeEnum.None, CustomMinimumSize = new(0, CareerTheme.Tap(26)), MouseFilter = MouseFilterEnum.Stop };
        var sb = new StyleBoxFlat
        {
            BgColor = CareerTheme.WindowFill, CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5, BorderColor = TypeColor(m.Type), BorderWidthLeft = 4,
            AntiAliasing = true
        };
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            chip.AddThemeStyleboxOverride(state, sb);
        var row = HBox(5);
        row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        row.OffsetLeft = 9; row.OffsetRight = -7;
        chip.AddChild(row);
        var name = GameText.Name(m);
        var word = CareerTheme.Text(name, CareerTheme.Label, 14, InkOn);
        word.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(word);
        // As with the rival's chips, the width is measured by hand: the name plus 18, and the
        // "new" pill's text plus 16 when the move is new.
        float w = CareerTheme.Label.GetStringSize(name, fontSize: CareerTheme.Size(14)).X + 18;
        if (fresh)
        {
            var pill = Get("rival.new").ToUpperInvariant();
            var tag = CareerTheme.Chip(pill, CareerTheme.Good, 11, Colors.White, 4);
            tag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(tag);
            w += CareerTheme.Label.GetStringSize(pill, fontSize: CareerTheme.Size(11)).X + 16;
        }
        chip.CustomMinimumSize = new(w, chip.CustomMinimumSize.Y);
        // The card marks the move against the species of the regular who knows it.
        var regTypes = Run.Pack.GetSpecies(Race.Regulars.First(x => x.Moves.Contains(key)).Species).Types;
        // The types are looked up once when the chip is built, from the first regular in this race
        // whose Moves contain the key. If two regulars know the move, the card is marked against
        // the first one's types.
        chip.Pressed += () => KeywordCards.OpenCard(chip, MoveCardFor(m, regTypes), stay: true);
        Hover(chip, () => MoveCardFor(m, regTypes));
        return chip;
    }

    /// <summary>A move's card, marked against the given species types.</summary>
    static KeywordCardContent MoveCardFor(Pd.MoveInfo m, IReadOnlyList<string> types)
    {
        bool own = MoveWords.OwnType(m, types);
        return new KeywordCardContent(GameText.Name(m), TypeColor(m.Type),
            Get(own ? "moves.card.num-own" : "moves.card.num"),
            Get(MoveWords.AboutKey(m)),
            MoveWords.Line(m, Get), MoveWords.Args(m, own),
            new[] { "moves" }, "see-also");
    }

    /// <summary>A regular's portrait in a small rounded frame.</summary>
    static Control RegularPortrait(Pd.Species species, bool shiny, int size)
    {
        // This uses the same portrait lookup as Portrait: the battle portrait file for non-shiny
        // species, and CareerArt.Portrait for shiny ones or a missing file.
        var tex = !shiny ? GameContent.Texture("pokemon/battle/portraits/" + species.Sprite + "/Determined.png") : null;
        tex ??= CareerArt.Portrait(species, shiny);
        // Here the outer panel clips, so the covering texture is cut to the rounded square's
        // bounds.
        var outer = new PanelContainer { CustomMinimumSize = new(size, size), MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter, ClipContents = true };
        outer.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = Colors.White, CornerRadiusTopLeft = 7, CornerRadiusTopRight = 7, CornerRadiusBottomLeft = 7,
            CornerRadiusBottomRight = 7, AntiAliasing = true
        });
        if (tex != null)
            outer.AddChild(new TextureRect
            {
                Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = MouseFilterEnum.Ignore
            });
        return outer;
    }

    /// <summary>How the runs have gone. Already in order, so the sequence is the whole point.</summary>
    Control MeetingDots()
    {
        var dots = HBox(4);
        dots.Alignment = BoxContainer.AlignmentMode.End;
        // One dot per recorded meeting, in stored order. It is green when the player's placing
        // number was below the rival's, red otherwise.
        foreach (var r in Run.State.Races.Where(r => r.Rival.HasValue))
            dots.AddChild(new MeetingDot { Color = r.Placing < r.Rival!.Value ? CareerTheme.Good : CareerTheme.Bad, CustomMinimumSize = new(9, 9) });
        // MeetingDots is only built when the regulars window replaces MeetingsWindow, so this key
        // never collides with the meetings window's entry.
        Spots["meetings"] = dots;
        return dots;
    }
}
