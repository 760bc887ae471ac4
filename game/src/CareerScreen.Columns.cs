using Godot;
using System.Linq;
using TorsaTec.Art;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
///   The career: an active run. The home view has a left column with the
///   partner and bars, and a right column with the facility cards on top and
///   Rest, Picnic and Race arms below.
/// </summary>
public partial class CareerScreen : Control
{
    // -- data ----------------------------------------------------------------
    private CareerContent _content = null!;
    private CareerRun _run = null!;
    private TurnPreview? _preview;

    // -- home layout ---------------------------------------------------------

    // The left column: the partner panel, its bars and records, and under them
    // the challenge log. On the phone the column gets a scroller of its own.
    private Control BuildLeftColumn()
    {
        var col = VBox(10);
        col.CustomMinimumSize = new Vector2(CareerTheme.OnPhone(300, 400), 0);

        var partner = Window(14, 10);
        col.AddChild(partner);
        var inner = VBox(CareerTheme.OnPhone(8, 4));
        partner.AddChild(inner);

        var head = HBox(12);
        inner.AddChild(head);
        _portraitFrame = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        head.AddChild(_portraitFrame);
        _portrait = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(80, 80),
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _portraitFrame.AddChild(_portrait);
        var who = VBox(3);
        who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(who);
        _name = CareerTheme.Text("", CareerTheme.Display, 30);
        _name.ClipText = true;
        // The name is clipped, not wrapped, and refitted on every resize.
        _name.Resized += FitName;
        who.AddChild(_name);
        _types = HBox(4);
        who.AddChild(_types);
        var sp = HBox(6);
        who.AddChild(sp);
        sp.AddChild(Caption(GameText.Get("career.main.skill-points")));
        _skillPoints = CareerTheme.Text("", CareerTheme.Data, 18);
        sp.AddChild(_skillPoints);

        var energyRow = HBox(CareerTheme.OnPhone(6, 10));
        inner.AddChild(energyRow);
        energyRow.AddChild(Caption(GameText.Get("career.main.energy")));
        _energy = new CareerBar { CustomMinimumSize = new Vector2(0, 16), Ticks = 4 };
        // On the phone the bar shares the row with its caption and value, filling the width
        // between them.
        if (CareerTheme.Phone)
        {
            _energy.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _energy.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            energyRow.AddChild(_energy);
        }
        else
        {
            // landscape stretches the energy bar the width of the column
            energyRow.AddChild(Spacer());
        }
        _energyValue = CareerTheme.Text("", CareerTheme.Data, 19);
        energyRow.AddChild(_energyValue);

        // Off the phone the bar was not placed in the caption row, so it is added here on its own
        // line under the caption and value, spanning the column's width.
        if (!CareerTheme.Phone)
        {
            inner.AddChild(_energy);
        }

        var moodRow = HBox(8);
        inner.AddChild(moodRow);
        moodRow.AddChild(Caption(GameText.Get("career.main.mood")));
        _mood = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        moodRow.AddChild(_mood);
        _moodNote = CareerTheme.Text("", CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        moodRow.AddChild(_moodNote);

        // the trainer's nature
        _natureRow = HBox(8);
        _natureRow.MouseFilter = MouseFilterEnum.Pass;
        // Pass lets the row receive taps for its tip while still letting scrolling and the parent
        // see the input.
        CareerRankLook.TapShows(_natureRow);
        inner.AddChild(_natureRow);

        // the trainers brought along
        _coachedRow = HBox(8);
        inner.AddChild(_coachedRow);

        // balls on the left, the caught count pinned right
        var ballsRow = HBox(6);
        inner.AddChild(ballsRow);
        ballsRow.AddChild(Caption(GameText.Get("career.main.balls")));
        _balls = HBox(0);
        ballsRow.AddChild(_balls);
        ballsRow.AddChild(Spacer());
        ballsRow.AddChild(Caption(GameText.Get("career.main.caught")));
        _caught = CareerTheme.Text("", CareerTheme.Data, 18);
        ballsRow.AddChild(_caught);
        _bagRow = HBox(6);
        inner.AddChild(_bagRow);
        var bagLabel = Caption(GameText.Get("career.main.bag"));
        bagLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _bagRow.AddChild(bagLabel);
        _bag = HBox(0);
        _bag.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bag.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _bagRow.AddChild(_bag);
        // the item row: on the phone it joins the bag's line, elsewhere it sits
        // under the bag; its flow wraps the items down once a line fills
        _useRow = new HFlowContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        _useRow.AddThemeConstantOverride("h_separation", 6);
        _useRow.AddThemeConstantOverride("v_separation", 4);
        (CareerTheme.Phone ? (Control)_bagRow : inner).AddChild(_useRow);
        _eggRow = HBox(0);
        inner.AddChild(_eggRow);
        _noticeRow = VBox(0);
        inner.AddChild(_noticeRow);

        _conditionsRow = HBox(8);
        inner.AddChild(_conditionsRow);
        var condLabel = Caption(GameText.Get("career.main.conditions"));
        condLabel.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        _conditionsRow.AddChild(condLabel);
        _conditions = new HFlowContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _conditions.AddThemeConstantOverride("h_separation", 6);
        _conditions.AddThemeConstantOverride("v_separation", 4);
        _conditionsRow.AddChild(_conditions);

        inner.AddChild(Caption(GameText.Get("career.main.partners")));
        _deck = HBox(8);
        inner.AddChild(_deck);

        // the challenge log under the column, with whatever height is left; on
        // the phone the whole column goes into a scroller and the log settles
        // at a readable height of its own
        var logWin = Window(14, 10);
        logWin.SizeFlagsVertical = SizeFlags.ExpandFill;
        logWin.ClipContents = true;
        col.AddChild(logWin);
        _log = new CareerLogView();
        logWin.AddChild(_log);

        // Landscape returns the bare column, so the log window expands into the height left over.
        // The phone path below wraps the column in a scroller, so the log needs a fixed minimum
        // height there.
        if (!CareerTheme.Phone)
        {
            return col;
        }
        // Inside a scroller ExpandFill gives no extra height, so 150 keeps the log readable.
        logWin.CustomMinimumSize = new Vector2(0, 150);
        col.SizeFlagsVertical = SizeFlags.ExpandFill;
        var pane = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Pass,
        };
        pane.AddChild(col);
        return pane;
    }

    // The right column: the facility cards on top, Rest, Picnic and Race
    // underneath.
    private Control BuildRightColumn()
    {
        var col = VBox(10);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var top = HBox(10);
        top.SizeFlagsVertical = SizeFlags.ExpandFill;
        col.AddChild(top);
        foreach (var facility in _content.Rules.Facilities)
        {
            var card = new CareerFacilityCard
            {
                Facility = facility,
                StatColor = CareerTheme.StatColors[(int)facility.Stat],
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(172, 0),
            };
            // The action is captured per facility, so each card's handlers commit and preview its
            // own training.
            var action = CareerAction.Train(facility.Key);
            card.Chosen += () => Choose(action);
            // Hover-off passes null so the preview clears.
            card.Hovered += on => Hover(on ? action : null);
            top.AddChild(card);
            _cards.Add(card);
        }

        var arms = _actions = HBox(10);
        arms.CustomMinimumSize = new Vector2(0, CareerTheme.Tap(74));
        col.AddChild(arms);
        // rest and picnic sit at their fixed touch width; the race gets the rest
        (_rest, _restSub) = ActionCard(GameText.Get("career.main.rest"), CareerAction.Rest, 150, 1f);
        arms.AddChild(_rest);
        (_picnic, _picnicSub) = ActionCard(GameText.Get("career.main.picnic"), CareerAction.Picnic, 190, 1f);
        arms.AddChild(_picnic);
        // the race body, bespoke: the title and the race's name share the head
        // line, and the watch sits at the body's right
        _race = new CareerCard { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 2.6f };
        var raceBody = ActionBody(out _raceTitle, out _raceSub);
        _raceTitle.Text = GameText.Get("career.main.race");
        var head = HBox(12);
        // The race title is lifted out of the column built by ActionBody and re-added inside a
        // head row, which is then moved to index 0 so it stays above the sub line; without the
        // MoveChild the head would land below the sub.
        var raceCol = _raceTitle.GetParent();
        raceCol.RemoveChild(_raceTitle);
        raceCol.AddChild(head);
        raceCol.MoveChild(head, 0);
        head.AddChild(_raceTitle);
        _raceTitle.MouseDefaultCursorShape = CursorShape.Help;
        // A left click on the race title shows its tooltip on release and swallows both press and
        // release so the click never reaches the card and starts a race pick. With no tooltip text
        // the event passes through to the card.
        _raceTitle.GuiInput += (InputEvent e) =>
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left
                && !string.IsNullOrEmpty(_raceTitle.TooltipText))
            {
                if (!mb.Pressed)
                {
                    CareerRankLook.PopTip(_raceTitle);
                }
                _raceTitle.AcceptEvent();
            }
        };
        _raceName = CareerTheme.Text("", CareerTheme.Label, 20);
        _raceName.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _raceName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _raceName.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _raceName.Resized += FitRaceName;
        head.AddChild(_raceName);
        _raceSub.AddThemeFontSizeOverride("font_size", CareerTheme.Size(16));
        _raceKit = new CareerKitRow();
        raceCol.AddChild(_raceKit);
        // The watch must wrap the body before the body is added to the card, since WatchBeside
        // rebuilds the body's children.
        _raceWatch = WatchBeside(raceBody, _race);
        _race.AddChild(raceBody);
        _raceSavvy = new CareerSavvyTab();
        _race.AddChild(_raceSavvy);
        _raceMore = new CareerRaceCountTab();
        _race.AddChild(_raceMore);
        // Selecting the race card opens the race list instead of committing a race directly.
        _race.Chosen += OpenRaces;
        // The race card previews the same race it displays: the planned pick when the week offers
        // it, else the week's first race. It can preview nothing when the week has no race.
        _race.Hovered += on => Hover(on ? CardRace()?.Action : null);
        arms.AddChild(_race);

        return col;
    }

    // a fixed-width action card whose body is one title over one live sub line
    private (CareerCard Card, Label Sub) ActionCard(string title, CareerAction action, int width, float share)
    {
        var card = new CareerCard
        {
            CustomMinimumSize = new Vector2(width, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = share,
        };
        var body = ActionBody(out var cardTitle, out var sub);
        cardTitle.Text = title;
        card.AddChild(body);
        card.Chosen += () => Choose(action);
        card.Hovered += on => Hover(on ? action : null);
        return (card, sub);
    }

    private static Control ActionBody(out Label title, out Label sub)
    {
        var body = new MarginContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
        };
        body.AddThemeConstantOverride("margin_left", 18);
        body.AddThemeConstantOverride("margin_right", 14);
        body.AddThemeConstantOverride("margin_top", 6);
        body.AddThemeConstantOverride("margin_bottom", 6);
        var col = VBox(0);
        col.Alignment = BoxContainer.AlignmentMode.Center;
        body.AddChild(col);
        title = CareerTheme.Text("", CareerTheme.Display, 26);
        col.AddChild(title);
        sub = CareerTheme.Text("", CareerTheme.LabelSemi, 15, CareerTheme.Muted);
        sub.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // On the phone the sub line wraps at words and is never trimmed; elsewhere it stays on one
        // line ending in an ellipsis.
        if (CareerTheme.Phone)
        {
            sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            sub.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        }
        col.AddChild(sub);
        return body;
    }

    // The race card's watch sits at the right of the card's body, with the
    // body's lines to its left.
    private static CareerRaceWatch WatchBeside(Control body, CareerCard card)
    {
        // Child 0 is the VBox that ActionBody put inside the margin; it is detached and
        // re-parented into a row so the watch can sit to its right. This relies on the body having
        // exactly that one child at this point.
        var label = body.GetChild<Control>(0);
        body.RemoveChild(label);
        var row = HBox(10);
        body.AddChild(row);
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);
        var watch = new CareerRaceWatch { Card = card };
        row.AddChild(watch);
        return watch;
    }

    /// The race card's title line is the selected race's name, fitted to the
    /// width of the line.
    private void FitRaceName()
    {
        // Re-applied on every resize so the phone layout keeps wrapping even if something reset
        // the overrun behaviour.
        if (CareerTheme.Phone)
        {
            // on the phone the name wraps rather than being elided
            _raceName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _raceName.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        }
        // Resized can fire before layout gives the label a width; fitting to zero or less would be
        // meaningless. The 4 px trims a margin, and the size is fitted between 20 and 15.
        if (_raceName.Size.X > 0)
        {
            CareerTheme.Fit(_raceName, _raceName.Size.X - 4, 20, 15);
        }
    }

    // The week's race — the first one in the list.
    private OptionPreview? RaceOption() =>
        _preview?.Options.FirstOrDefault(o => o.Action.Kind == ActionKind.Race);

    // The race the card shows: the planned pick for the week when the week
    // offers it, else the week's first race.
    private OptionPreview? CardRace()
    {
        // A planned race is used only when this week's race list holds that key; otherwise the
        // card falls back to the first race option, which is null when the preview is missing or
        // offers no race.
        if (_preview is not null && _run.PlanFor(_preview.Turn) is { } planned)
        {
            var pick = _preview.Races.FirstOrDefault(o => o.Race.Race.Key == planned);
            if (pick is not null)
            {
                return pick;
            }
        }
        return RaceOption();
    }

    /// <summary>
    /// Training, rest and picnic count as the core choices; race is not among them.
    /// </summary>
    private static bool IsCore(ActionKind kind) =>
        kind is ActionKind.Train or ActionKind.Rest or ActionKind.Picnic;
}
