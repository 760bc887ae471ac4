using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// The racing dex — a card for every species a racer can be, drawn even before it is
/// won — with the player's career titles alongside it (the page's trophy cabinet).
/// Landscape is the titles beside the dex; portrait is the title strip above a grid,
/// with the detail card under it — the same stacking test the hall uses.
///
/// The title ladder is the primary chrome; the grid beside or under it shows where the
/// player stands: won cards in full tone with a golden mark, the rest dimmed.
public partial class CareerDexScreen : Control
{
    public ContentPack Pack;
    public CareerContent Content;
    public RacingDex Dex;
    /// Land on this racer's detail card. Null: the first one matching the opening tab,
    /// else the first in the register. Pass the species id to return to the same card.
    public string Pick;
    /// "won" / "todo" open on that tab; anything else opens on all.
    public string Filter;
    /// (reduced, mask, colour-blind) the window had before this screen re-skinned it.
    private (bool, int, int) _floorsBefore;
    private bool _stacked;
    private bool _closing;
    private int _cellW;
    private int _face;
    private int _cellH;
    private Show _show;

    private readonly List<(DexRacer, Button)> _cells = [];
    private DexRacer _picked;
    private ScrollContainer _scroll;
    private Control _empty;
    private KeywordLine _emptyWon;
    private KeywordLine _emptyTodo;
    private KeywordLine _dHow;
    private Label _dNumber, _dName, _dLine, _dChipText;
    private PanelContainer _dChip;
    /// The golden badge mark of the selection, shown only for a won racer.
    private Control _dMark;

    public static CareerDexScreen Open(Node parent, ContentPack pack, CareerContent content,
                                       RacingDex dex, string pick = null)
    {
        CareerDexScreen s = new()
        {
            Pack = pack,
            Content = content,
            Dex = dex,
            Pick = pick,
        };
        parent.AddChild(s);
        return s;
    }

    public override void _Ready()
    {
        // The desaturation rules and the colour-blind grade are the player's choice of
        // skin, not of room; both floors are restored when the window leaves.
        _floorsBefore = CareerTheme.UseWindow(this);
        Theme = CareerTheme.Build();
        KeywordLook.Use(UiSkins.Get(CareerTheme.Skin.Key));
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new CareerBackdrop());
        Vector2 vp = GetViewport().GetVisibleRect().Size;
        _stacked = vp.Y > vp.X;
        // The cell is sized once at the authored scale: a square portrait on top and a
        // two-line caption under it.
        _cellW = Math.Max(96, (int)(CareerTheme.Size(15) * 6.4f));
        // Rounds the portrait side down to a multiple of 4 after taking three fifths of the cell
        // width. Example: _cellW 96 gives 96*3/5 = 57, then 57/4*4 = 56.
        _face = _cellW * 3 / 5 / 4 * 4;
        // The cell height is the face plus two caption lines at 1.3 times their font sizes, plus
        // 20 for padding and spacing.
        _cellH = (int)(_face + (CareerTheme.Size(13) + CareerTheme.Size(15)) * 1.3f + 20);

        MarginContainer margin = new() { MouseFilter = MouseFilterEnum.Ignore };
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        foreach (string side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 12);
        if (CareerTheme.Phone)
        {
            (float pl, float pt, float pr, float pb) = PhoneScreen.SafeArea(this);
            margin.OffsetLeft = pl;
            margin.OffsetTop = pt;
            margin.OffsetRight = -pr;
            margin.OffsetBottom = -pb;
        }
        AddChild(margin);
        VBoxContainer col = CareerSetupScreen.VBox(10);
        margin.AddChild(col);
        col.AddChild(Header());

        // Filter is read here, after Open has returned and the caller has had its chance to set
        // it.
        _show = Filter switch { "won" => Show.Won, "todo" => Show.Todo, _ => Show.All };
        _picked = Dex.Racers.FirstOrDefault(r => r.Species == Pick)
                  ?? Dex.Racers.FirstOrDefault(r => _show != Show.Todo ? r.Won : !r.Won)
                  ?? Dex.Racers.FirstOrDefault();
        // Portrait stacks the strip, the grid and a full detail card in one column. Landscape puts
        // the title ladder beside the grid and carries the detail inline above the cells.
        if (_stacked)
        {
            col.AddChild(Strip());
            Control grid = GridWindow(false);
            grid.SizeFlagsVertical = SizeFlags.ExpandFill;
            col.AddChild(grid);
            col.AddChild(Detail(false));
        }
        else
        {
            HBoxContainer both = CareerSetupScreen.HBox(10);
            both.SizeFlagsVertical = SizeFlags.ExpandFill;
            col.AddChild(both);
            VBoxContainer side = CareerSetupScreen.VBox(10);
            side.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(340, 420), 0);
            both.AddChild(side);
            side.AddChild(Milestones());
            Control grid = GridWindow(true); grid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            both.AddChild(grid);
        }

        // Apply must run after GridWindow has filled _cells and Detail has built its labels. It
        // may re-pick the racer if the pick is hidden by the opening tab.
        Apply();
        // Select runs again even though Apply may already have called it. This way the detail card
        // and the cell rings always reflect _picked, including when Apply kept the original pick.
        Select(_picked);
        FocusPicked();
    }

    /// <summary>
    /// Restores the window floors captured in _Ready. This runs however the screen leaves the tree,
    /// not only through Close.
    /// </summary>
    public override void _ExitTree() => CareerTheme.Restore(_floorsBefore);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// The prose slots cover the dex's stats, so the page can NAME what they mean.
    private KeywordContext Numbers(DexTitle title = null) => CareerDexLook.Numbers(Dex, title);

    private string RacerName(DexRacer r) => GameText.SpeciesName(Pack, r.Species);

    private Control Header()
    {
        PanelContainer panel = CareerSetupScreen.Window(18, 8);
        HBoxContainer head = CareerSetupScreen.HBox(14);
        panel.AddChild(head);
        DexBadgeMark mark = new(CareerTheme.OnPhone(52, 60), false);
        head.AddChild(mark);
        VBoxContainer words = CareerSetupScreen.VBox(2);
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(words);
        HBoxContainer top = CareerSetupScreen.HBox(14);
        words.AddChild(top);
        top.AddChild(CareerDexLook.Link("badge", Dex.Rules.Label, _stacked ? 28 : 32, CareerTheme.Ink, Numbers()));
        Control spacer = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        top.AddChild(spacer);
        // The fraction is the page's whole promise: how much of the dex you have WON.
        Label tally = CareerTheme.Text(Dex.Won.ToString(Inv) + " / " + Dex.Total.ToString(Inv),
            CareerTheme.Data, 28);
        tally.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        top.AddChild(tally);
        HBoxContainer bar = CareerSetupScreen.HBox(10);
        words.AddChild(bar);
        // Total is floored at 1, so an empty dex draws an empty bar instead of dividing by zero.
        bar.AddChild(MenuStyle.Bar(Dex.Won, Math.Max(1, Dex.Total), CareerDexLook.Bar));
        // The cups won, named in the hall's gold, made readable on the active sheet.
        KeywordArgs bits = new KeywordArgs().Set("n", Dex.Cups.ToString(Inv), Tone.Plain);
        KeywordLine cups = CareerDexLook.Words(
            Dex.Cups == 0 ? GameText.Get("dex.no-cups") : Dex.Cups == 1
                ? GameText.Get("dex.cups-won-one") : GameText.Get("dex.cups-won"), 15,
            CareerTheme.Label, CareerTheme.Readable(CareerHallLook.Gold), bits, Numbers(), true, false);
        cups.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bar.AddChild(cups);
        Button back = CareerSetupScreen.MakeButton(GameText.Get("menu.back").ToUpperInvariant(), false, 18);
        back.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(150, 170), CareerTheme.Tap(64));
        back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        back.FocusMode = FocusModeEnum.All;
        back.AddThemeStyleboxOverride("focus", Ring(CareerTheme.Skin.Radius));
        back.Pressed += Close;
        head.AddChild(back);
        return panel;
    }

    /// The focus ring: an accent border with no fill. The per-skin radius, capped at 12,
    /// so the ring fits the button it rings.
    private static StyleBoxFlat Ring(int radius, int width = 3)
    {
        StyleBoxFlat b = new() { DrawCenter = false, BorderColor = CareerTheme.Accent, AntiAliasing = true };
        b.SetBorderWidthAll(width);
        b.SetCornerRadiusAll(Math.Min(radius, 12));
        return b;
    }

    // The fill of a held title's row, per skin.
    private static Color GotFill => CareerTheme.Skin.Light ? new Color("fff6d6") : new Color("3a331c");

    /// The title ladder, from the player's saved titles. A held title's row is filled
    /// and ringed in gold; the next title to earn is drawn in full ink and owns the
    /// progress bar.
    private Control Milestones()
    {
        PanelContainer panel = CareerSetupScreen.Window(14, 10);
        VBoxContainer col = CareerSetupScreen.VBox(6);
        panel.AddChild(col);
        col.AddChild(CareerTheme.Text(GameText.Get("dex.titles").ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted));
        if (Dex.Titles.Count == 0)
            col.AddChild(CareerTheme.Text(GameText.Get("dex.no-titles"), CareerTheme.LabelSemi, 16, CareerTheme.Muted));
        foreach (DexTitle t in Dex.Titles)
        {
            // Only the title equal to Dex.Next counts as "selected". It alone gets full-ink cup
            // text and the progress bar.
            bool selected = Dex.Next == t;
            PanelContainer frame = new() { MouseFilter = MouseFilterEnum.Ignore };
            frame.AddThemeStyleboxOverride("panel", CareerTheme.Box(t.Got ? GotFill : CareerTheme.Inset,
                t.Got ? DexBadgeMark.Gold : null, 10, 6, false, 10));
            HBoxContainer row = CareerSetupScreen.HBox(10);
            frame.AddChild(row);
            row.AddChild(new DexBadgeMark(CareerTheme.OnPhone(26, 32), !t.Got));
            VBoxContainer words = CareerSetupScreen.VBox(3);
            words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(words);
            HBoxContainer line = CareerSetupScreen.HBox(8);
            words.AddChild(line);
            line.AddChild(CareerDexLook.TitleLink(t.Shown(), 20,
                t.Got || selected ? CareerTheme.Ink : CareerTheme.Muted, Numbers(t)));
            line.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
            Label count = CareerTheme.Text(CareerDexLook.Cups(t, Dex), CareerTheme.Data, 15,
                selected ? CareerTheme.Ink : CareerTheme.Muted);
            count.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            line.AddChild(count);
            if (selected)
                words.AddChild(MenuStyle.Bar(Dex.Won, t.Cups, CareerDexLook.Bar, height: 6));
            col.AddChild(frame);
        }
        return panel;
    }

    /// Portrait: the current title and your progress toward the next one, in the one
    /// strip the stack affords.
    private Control Strip()
    {
        PanelContainer panel = CareerSetupScreen.Window(16, 8);
        HBoxContainer head = CareerSetupScreen.HBox(14);
        panel.AddChild(head);
        DexTitle cur = Dex.Title;
        // The badge is drawn dimmed when no title is held yet.
        head.AddChild(new DexBadgeMark(CareerTheme.OnPhone(30, 40), cur == null));
        VBoxContainer words = CareerSetupScreen.VBox(0);
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(words);
        words.AddChild(cur != null
            ? CareerDexLook.TitleLink(cur.Shown(), 22, CareerTheme.Ink, Numbers(cur))
            : CareerTheme.Text(GameText.Get("dex.no-title").ToUpperInvariant(), CareerTheme.Display, 22, CareerTheme.Muted));
        // When there is a next title, the strip shows progress toward it. Otherwise, if a title is
        // held, the player is at the top of the ladder. With neither, only the no-title text
        // shows.
        if (Dex.Next is { } next)
        {
            words.AddChild(CareerTheme.Text(GameText.Format("dex.next", new KeywordArgs().Set("title", next.Shown(), Tone.Plain)).ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted));
            HBoxContainer bar = CareerSetupScreen.HBox(10);
            words.AddChild(bar);
            bar.AddChild(MenuStyle.Bar(Dex.Won, next.Cups, CareerDexLook.Bar, height: 8));
            bar.AddChild(CareerTheme.Text(CareerDexLook.Cups(next, Dex), CareerTheme.Data, 16));
        }
        else if (cur != null)
            words.AddChild(CareerTheme.Text(GameText.Get("dex.top-title").ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted));
        return panel;
    }

    private Control GridWindow(bool inlineDetail)
    {
        PanelContainer panel = CareerSetupScreen.Window(14, 10);
        VBoxContainer col = CareerSetupScreen.VBox(8);
        panel.AddChild(col);
        // The filter tabs: a single-select picker sharing a ButtonGroup.
        HBoxContainer tabs = CareerSetupScreen.HBox(8);
        col.AddChild(tabs);
        // The shared ButtonGroup keeps exactly one tab pressed. The pressed state alone does not
        // change the view; the Pressed handler sets _show and re-applies the filter.
        ButtonGroup group = new();
        foreach ((Show key, string label) in new[] { (Show.All, GameText.Get("dex.tab.all").ToUpperInvariant()),
                                                     (Show.Won, GameText.Get("dex.cup-won").ToUpperInvariant()),
                                                     (Show.Todo, GameText.Get("dex.to-do").ToUpperInvariant()) })
        {
            Button t = Tab(label);
            t.ButtonGroup = group;
            t.ButtonPressed = key == _show;
            // The key is copied into its own local so that each handler keeps its own tab's value.
            Show captured = key;
            t.Pressed += () => { _show = captured; Apply(); };
            tabs.AddChild(t);
        }
        // The inline detail sits between the tabs and the scroll list, so it stays in view while
        // the cells scroll.
        if (inlineDetail) col.AddChild(Detail(true));
        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,
            FollowFocus = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        col.AddChild(_scroll);
        HFlowContainer flow = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        flow.AddThemeConstantOverride("h_separation", 8);
        flow.AddThemeConstantOverride("v_separation", 8);
        _scroll.AddChild(flow);
        // Every racer gets a cell once, in register order. Filtering only toggles visibility, so
        // _cells stays index-aligned with the register.
        foreach (DexRacer r in Dex.Racers)
        {
            Button cell = Cell(r);
            flow.AddChild(cell);
            _cells.Add((r, cell));
        }
        _empty = new CenterContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _emptyWon = CareerDexLook.Words(GameText.Get("dex.empty.won"), 18, CareerTheme.LabelSemi, CareerTheme.Muted, null, Numbers(), false, false);
        _emptyTodo = CareerDexLook.Words(GameText.Get("dex.empty.todo"), 18, CareerTheme.LabelSemi, CareerTheme.Muted, null, Numbers(), false, false);
        // Both empty messages live in one container. Apply shows exactly one of them when no cell
        // is visible.
        _empty.AddChild(_emptyWon);
        _empty.AddChild(_emptyTodo);
        col.AddChild(_empty);
        return panel;
    }

    /// A filter tab — an outline pill resting, solid accent fill with inverse ink when
    /// on. Hover rings it in accent.
    private static Button Tab(string text)
    {
        Button t = new()
        {
            Text = text,
            ToggleMode = true,
            FocusMode = FocusModeEnum.All,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(0, CareerTheme.Tap(52)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // The light skin's pill resting is the sheet, not the frame-mid fill the dark
        // skin uses.
        Color rest = CareerTheme.Skin.Light ? CareerTheme.Inset : CareerTheme.FrameMid;
        Color accent = CareerTheme.AccentFill;
        t.AddThemeStyleboxOverride("normal", CareerTheme.Box(rest, null, 12, 2, true));
        t.AddThemeStyleboxOverride("hover", CareerTheme.Box(rest, accent, 12, 2, true));
        t.AddThemeStyleboxOverride("pressed", CareerTheme.Box(accent, null, 12, 2, true));
        t.AddThemeStyleboxOverride("hover_pressed", CareerTheme.Box(accent, null, 12, 2, true));
        t.AddThemeStyleboxOverride("focus", Ring(CareerTheme.Skin.Radius));
        t.AddThemeFontOverride("font", CareerTheme.Label);
        t.AddThemeFontSizeOverride("font_size", CareerTheme.Size(17));
        t.AddThemeColorOverride("font_color", CareerTheme.Ink);
        t.AddThemeColorOverride("font_hover_color", CareerTheme.Ink);
        t.AddThemeColorOverride("font_focus_color", CareerTheme.Ink);
        t.AddThemeColorOverride("font_pressed_color", CareerTheme.OnAccent);
        t.AddThemeColorOverride("font_hover_pressed_color", CareerTheme.OnAccent);
        return t;
    }

    /// One dex cell: portrait on top, numeral/name under it. A cell is a button in a
    /// scroll list; focusing or pressing it selects the racer, and the full name rides
    /// the tooltip for the one the clip trims. Won: full tone and a golden mark; todo,
    /// desaturate-by-transparency.
    private Button Cell(DexRacer r)
    {
        // A species missing from the pack still gets a cell, but with no portrait texture.
        Species sp = Pack.FindSpecies(r.Species);
        Button cell = new()
        {
            FocusMode = FocusModeEnum.All,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            CustomMinimumSize = new Vector2(_cellW, _cellH),
            TooltipText = r.Won
                ? GameText.Format("dex.cell-tip-won", new KeywordArgs().Set("number", CareerDexLook.Number(r), Tone.Plain).Set("name", RacerName(r), Tone.Plain).Set("cup", CareerDexLook.CupLine(r), Tone.Plain))
                : GameText.Format("dex.cell-tip-todo", new KeywordArgs().Set("number", CareerDexLook.Number(r), Tone.Plain).Set("name", RacerName(r), Tone.Plain).Set("cup", CareerDexLook.CupLine(r), Tone.Plain)),
        };
        Rest(cell, false);
        cell.AddThemeStyleboxOverride("focus", Ring(10));
        VBoxContainer col = CareerSetupScreen.VBox(1);
        col.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        cell.AddChild(col);

        Control faceFrame = new() { CustomMinimumSize = new Vector2(_face, _face), SizeFlagsHorizontal = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        col.AddChild(faceFrame);
        TextureRect face = new()
        {
            Texture = sp != null ? CareerArt.Portrait(sp) : null,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = r.Won ? Colors.White : new Color(1, 1, 1, 0.42f),
        };
        face.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        faceFrame.AddChild(face);
        if (r.Won)
        {
            // The won mark is 38% of the face, never smaller than 18 pixels. It is anchored
            // bottom-right and pushed 4 pixels past the corner.
            float m = Math.Max(18, _face * 0.38f);
            DexBadgeMark mark = new(m, false);
            mark.SetAnchorsPreset(LayoutPreset.BottomRight);
            mark.OffsetLeft = -m + 4;
            mark.OffsetTop = -m + 4; // hugs the corner
            mark.OffsetRight = 4;
            mark.OffsetBottom = 4;
            faceFrame.AddChild(mark);
        }

        Label num = CareerTheme.Text(CareerDexLook.Number(r), CareerTheme.DataMedium, 13,
            r.Won ? CareerTheme.Readable(CareerHallLook.Gold) : CareerTheme.Muted);
        num.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(num);
        Label name = CareerTheme.Text(RacerName(r), CareerTheme.LabelSemi, 15, r.Won ? CareerTheme.Ink : CareerTheme.Muted);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        // Long names are clipped with an ellipsis. The full name remains available in the tooltip.
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        col.AddChild(name);

        // Focus and press both select, so keyboard or pad navigation updates the detail card as
        // well as clicks do.
        cell.FocusEntered += () => Select(r);
        cell.Pressed += () => Select(r);
        return cell;
    }

    private static void Rest(Button cell, bool selected)
    {
        // Cell surface from the active skin; off the light skin the card is lifted one
        // notch off the page. The selected cell is ringed in accent; hover rings the rest.
        Color surface = CareerTheme.Skin.Light ? CareerTheme.Inset : CareerTheme.Inset.Lightened(0.04f);
        // Normal, pressed and hover_pressed share one box, so a press does not visibly change the
        // cell. Only hover differs for unselected cells.
        StyleBoxFlat idle = CareerTheme.Box(surface, selected ? CareerTheme.Accent : null, 4, 4, false, 10);
        cell.AddThemeStyleboxOverride("normal", idle);
        cell.AddThemeStyleboxOverride("pressed", idle);
        cell.AddThemeStyleboxOverride("hover", CareerTheme.Box(surface, selected ? CareerTheme.Accent : CareerTheme.FrameLight, 4, 4, false, 10));
        cell.AddThemeStyleboxOverride("hover_pressed", idle);
    }

    private void Apply()
    {
        int shown = 0;
        foreach ((DexRacer r, Button c) in _cells)
        {
            bool visible = _show switch { Show.Won => r.Won, Show.Todo => !r.Won, _ => true };
            c.Visible = visible;
            if (c.Visible) shown++;
        }
        _empty.Visible = shown == 0;
        _scroll.Visible = shown > 0;
        if (shown == 0)
        {
            _emptyWon.Visible = _show == Show.Won;
            _emptyTodo.Visible = _show != Show.Won;
        }
        else if (_picked == null || !_cells.First(c => c.Item1 == _picked).Item2.Visible)
            Select(_cells.First(c => c.Item2.Visible).Item1);
        // Every filter change returns the list to the top.
        _scroll.ScrollVertical = 0;
    }

    private Control Detail(bool inline)
    {
        _dNumber = CareerTheme.Text("", CareerTheme.Data, 18, CareerTheme.Muted);
        _dNumber.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _dName = CareerTheme.Text("", CareerTheme.Display, 26);
        _dName.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _dMark = new DexBadgeMark(CareerTheme.OnPhone(26, 32), false);
        _dChip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _dChipText = CareerTheme.Text("", CareerTheme.Label, 14);
        _dChip.AddChild(_dChipText);
        // The detail card reads the same cup line the cell tooltip does.
        _dLine = CareerTheme.Text("", CareerTheme.LabelSemi, 16, CareerTheme.Muted);
        _dLine.MouseFilter = MouseFilterEnum.Pass;
        // The last flag differs between the inline and card forms, matching the layout each one
        // gets.
        _dHow = CareerDexLook.Words(GameText.Get("dex.how"), 16, CareerTheme.LabelSemi, CareerTheme.Muted, null, Numbers(), false, !inline);
        _dHow.Visible = false;

        if (inline)
        {
            PanelContainer panel = new() { MouseFilter = MouseFilterEnum.Ignore };
            panel.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 14, 8, false, 10));
            HBoxContainer row = CareerSetupScreen.HBox(12);
            panel.AddChild(row);
            row.AddChild(_dNumber); row.AddChild(_dName); row.AddChild(_dMark); row.AddChild(_dChip);
            _dLine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _dLine.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _dLine.ClipText = true; _dLine.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(_dLine);
            _dHow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _dHow.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(_dHow);
            return panel;
        }

        PanelContainer card = CareerSetupScreen.Window(14, 10);
        VBoxContainer col = CareerSetupScreen.VBox(4);
        card.AddChild(col);
        HBoxContainer head = CareerSetupScreen.HBox(10);
        col.AddChild(head);
        head.AddChild(_dNumber);
        _dName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _dName.ClipText = true;
        head.AddChild(_dName);
        head.AddChild(_dMark);
        head.AddChild(_dChip);
        _dLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_dLine);
        col.AddChild(_dHow);
        return card;
    }

    private void Select(DexRacer r)
    {
        _picked = r;
        foreach ((DexRacer dr, Button c) in _cells)
            Rest(c, dr == r);
        // Cell rings are updated before this guard, so they follow the pick even if the detail
        // labels are not built yet.
        if (r == null || _dName == null) return;
        _dNumber.Text = CareerDexLook.Number(r);
        _dName.Text = RacerName(r).ToUpperInvariant();
        _dMark.Visible = r.Won;
        Color chipFill = r.Won ? DexBadgeMark.Gold : (CareerTheme.Skin.Light ? CareerTheme.FrameMid : CareerTheme.FrameMid.Lightened(0.10f));
        _dChip.AddThemeStyleboxOverride("panel", CareerTheme.Box(chipFill, null, 8, 2, true));
        _dChipText.Text = (r.Won ? GameText.Get("dex.cup-won") : GameText.Get("dex.to-do")).ToUpperInvariant();
        // Won chips use a fixed dark ink on the gold fill, independent of the skin.
        _dChipText.AddThemeColorOverride("font_color", r.Won ? new Color("5a3e00") : CareerTheme.Muted);
        _dLine.Text = r.Won ? CareerDexLook.CupLine(r) : "";
        _dLine.Visible = r.Won;
        _dHow.Visible = !r.Won;
        _dLine.AddThemeColorOverride("font_color", CareerTheme.Ink);
        // The tooltip lists one line per won cup: title, season, and the day when
        // CareerHallLook.Day yields one.
        _dLine.TooltipText = r.Won ? string.Join("\n", r.Cups.Select(c =>
            c.Shown() + ", " + c.Season + (CareerHallLook.Day(c.Date) is { } d ? ", " + d : ""))) : "";
    }

    /// Land focus on the picked card once the tree is up.
    private async void FocusPicked()
    {
        if (_picked == null) return;
        Button cell = _cells.First(c => c.Item1 == _picked).Item2;
        // Waits two frames so containers have laid out the cells. Grabbing focus or scrolling
        // earlier would use unsized positions.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The screen may have closed during the wait, so the cell is checked before it is focused.
        if (!IsInstanceValid(cell) || !cell.IsInsideTree()) return;
        // Focusing the cell fires FocusEntered, which selects the same racer again.
        cell.GrabFocus();
        _scroll.EnsureControlVisible(cell);
    }

    private void Close()
    {
        // Guards against a second Closed event, for example from a repeated press before the
        // queued free happens.
        if (_closing) return;
        _closing = true;
        Closed?.Invoke();
        QueueFree();
    }

    public event Action Closed;

    private enum Show
    {
        All,
        Won,
        Todo,
    }
}
