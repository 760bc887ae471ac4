using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

// The free-race roster's build editor: a grid of move cards, and a row of
// style cards over the running styles. A swap opens a panel over the moves
// this species may take in that slot. The host receives the result: the move
// keys and the style pick. Swapping a move leaves the style alone; the reset
// restores the default moves.
public partial class FreeRacerBuild : VBoxContainer {
    public string[] Moves { get; private set; } = Array.Empty<string>();
    public RunningStyle Style { get; private set; }
    public bool Custom => _custom;

    // Raised after every change of either pick made here.
    public event Action Changed;

    private readonly RaceRules Rules;
    private readonly SheetScale _s;
    private readonly ContentPack _pack;
    private readonly Control _host;
    /// <summary>
    /// Until Show runs, the defaults give an empty set, so a course change then builds no move
    /// grid.
    /// </summary>
    private Func<Course, string[]> _defaults = _ => Array.Empty<string>();
    private RunningStyle _ownStyle;
    private Species _species;
    private bool _custom;
    private int _focusMove = -1;
    private int _focusStyle = -1;
    private Label _caption;
    private Course _course;
    private readonly List<FreeChip> _moveChips = new();
    private readonly List<FreeChip> _styleChips = new();

    public FreeRacerBuild(SheetScale scale, ContentPack pack, Control host, RaceRules rules = null) {
        _s = scale;
        _pack = pack;
        _host = host;
        // With no rules given, the playtest rules apply. Fits, Swaps and the hall defaults are all
        // judged against them.
        Rules = rules ?? RaceRules.Playtest;
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 8);
    }

    // A hall racer: its defaults come from HallRacers.DefaultMoves, and they
    // are what a lapsed custom moveset snaps back to.
    public void Show(HallEntry racer, RunningStyle style, string[] moves, Course course) =>
        Show(_pack.GetSpecies(racer.Species), racer.Style, style, moves, course,
            c => HallRacers.DefaultMoves(_pack, racer, c, Rules));

    // Any species: the defaults come from the caller.
    public void Show(Species species, RunningStyle ownStyle, RunningStyle style, string[] moves,
        Course course, Func<Course, string[]> defaults) {
        _species = species;
        _ownStyle = ownStyle;
        _defaults = defaults;
        Style = style;
        // A field that changed since may no longer be eligible: Fits rules it
        // a lapsed custom.
        _custom = moves != null && HallRacers.Fits(_pack, _species, moves, Rules);
        Moves = _custom ? moves : defaults(course);
        _course = course;
        Rebuild();
    }

    // The host's course (re)pointed. Default moves re-cut against it;
    // player-chosen moves are left alone.
    public void CourseChanged(Course course) {
        _course = course;
        // Custom moves never re-cut here. Only the stored course is updated, so a later reset cuts
        // the defaults against the newest course.
        if (_custom) {
            return;
        }
        Moves = _defaults(course);
        Rebuild();
    }

    // The card's type bar: a slim type-coloured panel down its left edge.
    private Control TypeBar(string type) {
        Control bar = new PanelContainer {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(6, 0),
            SizeFlagsVertical = SizeFlags.Fill
        };
        bar.AddThemeStyleboxOverride("panel", Bar(MenuStyle.TypeColor(type)));
        return bar;
    }

    // A card chip: the given padding, a minimum height and an expanding width.
    private static FreeChip Chip(int padX, int padY, int height) => new() {
        Stripe = false, Cursor = false, PadX = padX, PadY = padY,
        CustomMinimumSize = new Vector2(0, height),
        SizeFlagsHorizontal = SizeFlags.ExpandFill
    };

    private void Rebuild() {
        _moveChips.Clear();
        _styleChips.Clear();
        // Out of the tree at once: the deferred freeing is not quick enough for
        // the refocus below.
        foreach (Node child in GetChildren()) {
            RemoveChild(child);
            child.QueueFree();
        }
        _caption = null;
        if (Moves.Length > 0) {
            AddMoves();
        }
        AddStyles();
        // The refocus's landing spot: the chip just changed.
        if (_focusMove >= 0 || _focusStyle >= 0) {
            // Focus lands on the chip just changed. A move index wins over a style index, and
            // ElementAtOrDefault yields null when the index is past the rebuilt list, so the grab
            // is then skipped.
            _ = (_focusMove >= 0 ? _moveChips.ElementAtOrDefault(_focusMove) : _styleChips.ElementAtOrDefault(_focusStyle))
                ?.CallDeferred(Control.MethodName.GrabFocus);
            // Both indices reset after one use, so a later rebuild from a course change keeps
            // focus where the player left it.
            _focusMove = _focusStyle = -1;
        }
    }

    // The move grid: a card per move, its type bar beside the name, tapped to
    // swap. The caption below explains the focused move.
    private void AddMoves() {
        HBoxContainer head = MenuStyle.HBox(10);
        AddChild(head);
        Label movesTitle = MenuStyle.Caps(GameText.Get("free-race.moves"), _s.T(13));
        movesTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(movesTitle);
        // The reset chip exists only while the moves are custom. The defaults have nothing to
        // reset.
        if (_custom) {
            FreeChip reset = Chip(10, 2, _s.H(0));
            reset.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            reset.AddChild(MenuStyle.Caps(GameText.Get("free-race.reset"), _s.T(12), MenuStyle.AccentText));
            reset.Chosen += () => {
                // The reset clears custom before re-cutting, so later course changes re-cut the
                // moves again. Focus goes back to the first move card.
                _custom = false;
                Moves = _defaults(_course);
                _focusMove = 0;
                Rebuild();
                Changed?.Invoke();
            };
            head.AddChild(reset);
        }
        head.AddChild(MenuStyle.Body(GameText.Get("free-race.swap-hint"), _s.T(13), MenuStyle.Muted));
        GridContainer moveList = new GridContainer { Columns = 2, MouseFilter = MouseFilterEnum.Ignore };
        moveList.AddThemeConstantOverride("h_separation", 6);
        moveList.AddThemeConstantOverride("v_separation", 6);
        AddChild(moveList);
        for (int i = 0; i < Moves.Length; i++) {
            int slot = i;
            MoveInfo move = _pack.GetMove(Moves[i]);
            FreeChip card = Chip(10, 6, _s.H(44));
            HBoxContainer row = MenuStyle.HBox(8);
            row.AddChild(TypeBar(move.Type));
            Label name = MenuStyle.Body(GameText.Name(move), _s.T(17), MenuStyle.Ink);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            name.ClipText = true;
            row.AddChild(name);
            card.AddChild(row);
            card.TooltipText = MoveLine(move);
            card.Focused += () => Explain(move);
            card.Chosen += () => OpenSwaps(slot);
            moveList.AddChild(card);
            _moveChips.Add(card);
        }
        _caption = MenuStyle.Body("", _s.T(14));
        // Moves is non-empty here, since AddMoves runs only when Moves.Length is above zero. The
        // caption opens on the first move until a card takes focus.
        Explain(_pack.GetMove(Moves[0]));
        _caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _caption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _caption.CustomMinimumSize = new Vector2(0, _s.T(14) * 1.4f);
        AddChild(_caption);
    }

    private static string MoveLine(MoveInfo move) => GameText.Format("free-race.move-line", new KeywordArgs()
        .Set("move", GameText.Name(move), Tone.Plain)
        .Set("what", PaddockText.Move(move), Tone.Plain));

    private void Explain(MoveInfo move) {
        if (_caption != null) {
            _caption.Text = MoveLine(move);
        }
    }

    // A game panel over every move this creature may take in the slot, under
    // a dim taking every tap outside the card. Its layer lives on _host.
    public void OpenSwaps(int slot) {
        // An index outside the current moves opens nothing.
        if (slot < 0 || slot >= Moves.Length) {
            return;
        }
        IReadOnlyList<MoveInfo> opts = HallRacers.Swaps(_pack, _species, Moves, slot, Rules);
        Control layer = new Control { MouseFilter = MouseFilterEnum.Stop };
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The "swaps" meta is how SwapsOpen and CloseSwaps find this layer among the host's
        // children.
        layer.SetMeta("swaps", true);
        ColorRect dim = new ColorRect {
            Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f),
            MouseFilter = MouseFilterEnum.Stop
        };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        // Any mouse press on the dim closes the panel. The panel itself stops the mouse, so
        // presses inside it never reach the dim.
        dim.GuiInput += e => {
            if (e is InputEventMouseButton { Pressed: true }) {
                CloseSwaps(slot);
            }
        };
        layer.AddChild(dim);
        CenterContainer center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        layer.AddChild(center);
        PanelContainer panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1.0f, 20, 20));
        center.AddChild(panel);
        VBoxContainer col = MenuStyle.VBox(8);
        panel.AddChild(col);
        HBoxContainer titleRow = MenuStyle.HBox(12);
        col.AddChild(titleRow);
        Label title = MenuStyle.Title(GameText.Format("free-race.swap-title", new KeywordArgs()
            .Set("move", GameText.Name(_pack.GetMove(Moves[slot])))), _s.T(26));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        titleRow.AddChild(title);
        titleRow.AddChild(MenuSheet.CloseButton(_s, () => CloseSwaps(slot), GameText.Get("menu.hint.back")));
        // One column on a portrait screen, three otherwise: each card holds a
        // name and its class.
        int columns = _host.GetViewportRect().Size.X < _host.GetViewportRect().Size.Y ? 1 : 3;
        int chipH = _s.H(46);
        GridContainer list = new GridContainer { Columns = columns, MouseFilter = MouseFilterEnum.Ignore };
        list.AddThemeConstantOverride("h_separation", 6);
        list.AddThemeConstantOverride("v_separation", 6);
        // A full learnset taller than the viewport would push the panel off
        // the screen.
        ScrollContainer scroll = new ScrollContainer {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true
        };
        // Each column is 330 wide on a phone and 220 otherwise, plus 6 for each gap and 24 of
        // padding, capped at the viewport width less 40. For example, 3 columns off a phone give 3
        // * 220 + 2 * 6 + 24 = 696.
        float width = Math.Min(columns * (_s.Phone ? 330f : 220f) + (columns - 1) * 6 + 24,
            _host.GetViewportRect().Size.X - 40);
        // This is a ceiling division. For example, 7 options in 3 columns give (7 + 2) / 3 = 3
        // rows.
        int rows = (opts.Count + columns - 1) / columns;
        // The height is each row's chip plus its 6 gap, plus 8, capped at the viewport height less
        // 220, which leaves room for the title row and the panel padding.
        scroll.CustomMinimumSize = new Vector2(width,
            Math.Min(rows * (chipH + 6) + 8, _host.GetViewportRect().Size.Y - 220));
        col.AddChild(scroll);
        MarginContainer cardPad = MenuStyle.Pad(2, 4, 8, 4);
        cardPad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(cardPad);
        cardPad.AddChild(list);
        FreeChip focus = null;
        foreach (MoveInfo option in opts) {
            FreeChip card = Chip(10, 4, chipH);
            bool current = option.Key == Moves[slot];
            card.On = current;
            HBoxContainer cardRow = MenuStyle.HBox(8);
            cardRow.AddChild(TypeBar(option.Type));
            VBoxContainer texts = MenuStyle.VBox(0);
            texts.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            texts.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            Color ink = current ? MenuStyle.OnAccent : MenuStyle.Ink;
            Label name = MenuStyle.Body(GameText.Name(option), _s.T(16), ink);
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            name.ClipText = true;
            texts.AddChild(name);
            texts.AddChild(MenuStyle.Body(Kind(option), _s.T(12), current ? MenuStyle.OnAccent : MenuStyle.Muted));
            cardRow.AddChild(texts);
            card.AddChild(cardRow);
            card.TooltipText = PaddockText.Move(option);
            card.Chosen += () => {
                // The layer is freed at once and not dismissed through MenuSheet, so a pick skips
                // the closing animation.
                layer.QueueFree();
                // Picking the move already in the slot only closes the panel and refocuses. It
                // does not mark the build custom and does not raise Changed.
                if (option.Key == Moves[slot]) {
                    _focusMove = slot;
                    Rebuild();
                    return;
                }
                // The new array is a copy. Writing into Moves in place would also change the array
                // the caller handed to Show when that array was kept as a custom set.
                string[] moves = Moves.ToArray();
                moves[slot] = option.Key;
                Moves = moves;
                // Any real swap makes the set custom. From then on CourseChanged leaves the moves
                // alone, and the reset chip appears.
                _custom = true;
                _focusMove = slot;
                Rebuild();
                Changed?.Invoke();
            };
            list.AddChild(card);
            if (current) {
                focus = card;
            }
        }
        _host.AddChild(layer);
        // The panel opens like every menu panel, and the move sounds hush
        // under it.
        MenuSheet.Open(panel, dim);
        MenuSound.HushMoves();
        // The current move's card, or the first: the keyboard's landing spot.
        (focus ?? list.GetChildOrNull<Control>(0))?.CallDeferred(Control.MethodName.GrabFocus);
    }

    // Whether a swap panel is already up over the host (the panel still
    // animating away counts gone).
    public bool SwapsOpen =>
        _host.GetChildren().OfType<Control>().Any(c =>
            c.HasMeta("swaps") && !c.HasMeta("closing") && !c.IsQueuedForDeletion());

    // Fades the swap panel away through MenuSheet.Dismiss and refocuses the
    // slot's move card, or the first.
    public void CloseSwaps(int slot = -1) {
        // Every swap layer on the host is dismissed, not only the newest one.
        foreach (Control layer in _host.GetChildren().OfType<Control>().Where(c => c.HasMeta("swaps"))) {
            MenuSheet.Dismiss(layer);
        }
        // A slot past the rebuilt move list leaves focus unchanged, because ElementAtOrDefault
        // yields null.
        if (slot >= 0) {
            _moveChips.ElementAtOrDefault(slot)?.CallDeferred(Control.MethodName.GrabFocus);
        } else {
            _moveChips.FirstOrDefault()?.CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    /// <summary>
    /// Any family not listed here falls back to the "for-show" label.
    /// </summary>
    private static string Kind(MoveInfo m) => m.Family switch {
        MoveFamily.Dash => GameText.Get("free-race.kind.dash"),
        MoveFamily.Finisher => GameText.Get("free-race.kind.finisher"),
        MoveFamily.Boost => GameText.Get("free-race.kind.boost"),
        MoveFamily.Recover => GameText.Get("free-race.kind.recover"),
        MoveFamily.Drain => GameText.Get("free-race.kind.drain"),
        MoveFamily.Slow => GameText.Get("free-race.kind.slow"),
        MoveFamily.Status => GameText.Get("free-race.kind.status"),
        MoveFamily.Guard => GameText.Get("free-race.kind.guard"),
        MoveFamily.Weather => GameText.Get("free-race.kind.weather"),
        MoveFamily.Tailwind => GameText.Get("free-race.kind.tailwind"),
        MoveFamily.Traverse => GameText.Get("free-race.kind.field-move"),
        MoveFamily.HazardLay => GameText.Get("free-race.kind.hazard"),
        MoveFamily.Comeback => GameText.Get("free-race.kind.comeback"),
        MoveFamily.Terrain => GameText.Get("free-race.kind.terrain"),
        MoveFamily.Strike => GameText.Get("free-race.kind.strike"),
        MoveFamily.Trick => GameText.Get("free-race.kind.trick"),
        _ => GameText.Get("free-race.kind.for-show")
    };

    // The running-style row: a card per style, tapped to pick it. The chosen
    // style inverts; each card shows the species' grade for that style.
    private string StyleTip(RunningStyle s, Grade g) =>
        s == _ownStyle
            ? GameText.Format("free-race.style-tip-own", new KeywordArgs()
                .Set("style", MenuWords.StyleName(s)).Set("grade", g.ToString()))
            : GameText.Format("free-race.style-tip", new KeywordArgs()
                .Set("style", MenuWords.StyleName(s)).Set("grade", g.ToString()));

    private void AddStyles() {
        AddChild(MenuStyle.Caps(GameText.Get("free-race.style"), _s.T(13)));
        HBoxContainer row = MenuStyle.HBox(6);
        AddChild(row);
        // A species with no aptitude leaves grades null. Each style card then shows only its name,
        // without a grade or grade tooltip.
        StyleGrades grades = _pack.AptitudeFor(_species)?.Styles;
        foreach (RunningStyle s in PaddockText.BackToFront) {
            bool current = s == Style;
            FreeChip card = Chip(4, 6, _s.H(58));
            card.On = current;
            VBoxContainer col = MenuStyle.VBox(1);
            col.Alignment = BoxContainer.AlignmentMode.Center;
            Label label = MenuStyle.Caps(MenuWords.StyleName(s), _s.T(12),
                current ? MenuStyle.OnAccent : MenuStyle.Muted);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(label);
            if (grades?.For(s) is { } grade) {
                Label gradeLabel = MenuStyle.Title(grade.ToString(), _s.T(24),
                    current ? MenuStyle.OnAccent : PaddockText.GradeInk(grade));
                gradeLabel.HorizontalAlignment = HorizontalAlignment.Center;
                col.AddChild(gradeLabel);
            }
            card.AddChild(col);
            card.TooltipText = grades?.For(s) is { } g ? StyleTip(s, g) : MenuWords.StyleName(s);
            card.Chosen += () => {
                // Picking the style already chosen changes nothing and raises no event.
                if (Style == s) {
                    return;
                }
                Style = s;
                // The focus index is the style's place in BackToFront, which is the same order the
                // style chips were added.
                _focusStyle = Array.IndexOf(PaddockText.BackToFront, s);
                Rebuild();
                Changed?.Invoke();
            };
            row.AddChild(card);
            _styleChips.Add(card);
        }
    }

    private static StyleBoxFlat Bar(Color color) {
        StyleBoxFlat box = new StyleBoxFlat { BgColor = color, AntiAliasing = true };
        box.SetCornerRadiusAll(3);
        return box;
    }
}
