using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Race a friend: put in a friend’s code and race their racer once.
/// </summary>
public partial class RaceFriendSheet : Godot.Control
{
    private const int Bleed = 16;
    private const int Over = 4;
    private const int Under = 12;

    private static Color Bad => MenuStyle.BadText;

    /// <summary>Signed in here? That’s the one thing this needs; nothing to set up first.</summary>
    private bool SignedIn => _fake is null ? OnlineService.Instance is { HasServer: true } online && online.SignedIn : _fake != "out";

    /// <summary>Your controlled racer’s name, for the lines around the share and the noticeboard.</summary>
    private string RacerName => _racer is null ? "" : GameText.SpeciesName(_pack, _racer.Species);

    /// <summary>Your pick changed: the home screen picks again and this reloads under it.</summary>
    public event Action? ChangePicks;

    private readonly MenuScreen _menu;
    private readonly ContentPack _pack;

    /// <summary>The Hall of Fame and the saved picks, as the screen read them.</summary>
    private readonly IReadOnlyList<HallEntry> _hall;

    private readonly HallEntry? _racer;
    private readonly RunningStyle _style;
    private readonly string[] _moves = [];
    private readonly Course? _course;
    private readonly CourseInfo _courseInfo;
    private SheetScale _s;

    /// <summary>A saved answer standing in for the server, for the demo and the screenshots; in, out or cant.</summary>
    private readonly string? _fake;

    /// <summary>Your three answers: your online racers, the codes you have made, and your races.</summary>
    private FriendsNow? _now;

    /// <summary>The answer to those three: the reason shown where they belong instead, or null.</summary>
    private string? _loadProblem;

    private VBoxContainer _codeBox = null!, _raceList = null!;
    private Label _note = null!;
    private LineEdit _field = null!;
    private FreeChip _raceChip = null!;
    private ScrollContainer _scroll = null!;
    private Control _body = null!, _head = null!, _foot = null!;

    /// <summary>One thing on this sheet at a time.</summary>
    private bool _busy;

    /// <summary>Open focus on the code the racer sends. Picking the racer again throws this sheet away and opens a new one; without this that one came up with Race your friend in its hand, so the next ENTER raced a friend against a racer nobody was going to take.</summary>
    private bool _autoFocus = true;

    public RaceFriendSheet(MenuScreen menu, IReadOnlyList<HallEntry> hall, string? fake = null)
    {
        _menu = menu;
        _fake = fake;
        _pack = GameContent.LoadPack(true);
        // An empty Hall is swapped for the sample only in fake mode, so the demo always has a
        // racer; a real empty Hall stays empty and shows its line.
        _hall = hall.Count > 0 || fake is null ? hall : SampleHall(_pack);
        _courseInfo = menu.Featured;
        _course = _pack.Courses.FirstOrDefault(c => c.Key == _courseInfo.Key);
        FreeRaceMemory memory = FreeRaceFile.Load();
        _racer = memory.RacerIn(_hall);
        // Without a racer or course the style and moves keep their defaults and _Ready shows the
        // no-hall line instead of reading them.
        if (_racer is null || _course is null) return;
        RacerPick pick = memory.PickFor(_racer);
        // A saved style is used only when it parses to a defined value; anything else falls back
        // to the racer's own style.
        _style = Enum.TryParse(pick.Style, out RunningStyle style) && Enum.IsDefined(style) ? style : _racer.Style;
        Species racerSpecies = _pack.GetSpecies(_racer.Species);
        string[]? saved = pick.Moves;
        // Saved moves are kept only if they still fit the species under the friend rules;
        // otherwise defaults for this racer and course, so _moves always holds a legal set once a
        // racer and course exist.
        _moves = saved is not null && FriendRaces.MovesFit(_pack, racerSpecies, saved, FriendRaces.Rules)
            ? saved
            : HallRacers.DefaultMoves(_pack, _racer, _course, FriendRaces.Rules);
    }

    public override void _Ready()
    {
        AddToGroup("plays_upright");
        _s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        var scrim = new ColorRect
        {
            Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.3f : 0.5f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        scrim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(scrim);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        card.AddThemeStyleboxOverride("panel", MenuStyle.Card(padX: 22, padY: 22));
        center.AddChild(card);

        // The screen, less a little air each side: a card that fills the whole screen on a phone
        // is just the screen with a list in it, and the close is the sheet saying so.
        float width = _s.Canvas.X - 40;
        // Wide screens allow a broader card than narrow ones, phones more than either desktop
        // shape, as the two-column layout needs room.
        float cap = _s.Wide ? (_s.Phone ? 1180 : 960) : (_s.Phone ? 1000 : 560);
        float cardWidth = Math.Min(width, cap);
        var root = MenuStyle.VBox(Under);
        root.CustomMinimumSize = new Vector2(cardWidth, 0);
        card.AddChild(root);
        _head = MenuStyle.HBox(Under);
        root.AddChild(_head);
        var title = MenuStyle.Title(GameText.Get("friends.title"), _s.T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _head.AddChild(title);
        _head.AddChild(MenuStyle.Caps(GameText.Get("friends.share"), _s.T(14), MenuStyle.Light));
        _head.AddChild(MenuSheet.CloseButton(_s, _menu.CloseModal));
        // The share and the code and the races below it. All of it can need more room than the
        // screen has, so it scrolls, and the scroller brings the focused chip into view on its own.
        MarginContainer column = MenuStyle.Pad(-Bleed, -Over, -Bleed, -Under);
        root.AddChild(column);
        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
            MouseFilter = MouseFilterEnum.Pass,
        };
        column.AddChild(_scroll);
        var body = MenuStyle.Pad(Bleed, Over, Bleed, Under);
        body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(body);
        _body = body;
        var inner = MenuStyle.VBox(Under);
        inner.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        body.AddChild(inner);

        if (!SignedIn)
        {
            SignedOut(inner);
        }
        else if (_racer is null || _course is null)
        {
            // Unreadable save or an empty Hall; Home already said so on its own line.
            inner.AddChild(MenuStyle.Para(GameText.Get("friends.no-hall"), _s.T(17), MenuStyle.Ink));
        }
        else
        {
            var left = MenuStyle.VBox(10);
            VBoxContainer right = left;
            if (_s.Wide)
            {
                var pair = MenuStyle.HBox(28);
                inner.AddChild(pair);
                left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                pair.AddChild(left);
                right = MenuStyle.VBox(10);
                right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                pair.AddChild(right);
            }
            else
            {
                inner.AddChild(left);
            }
            left.AddChild(Racer());
            left.AddChild(MenuWords.Line(GameText.Get("friends.your-code"), _s.T(13), MenuStyle.Light,
                context: new KeywordContext(CodeNumbers), caps: true));
            _codeBox = MenuStyle.VBox(8);
            left.AddChild(_codeBox);
            if (Community.Shown) left.AddChild(Community.Line(_s, GameText.Get("friends.discord")));
            right.AddChild(MenuWords.Line(GameText.Get("friends.friend-code"), _s.T(13), MenuStyle.Light,
                context: new KeywordContext(CodeNumbers), caps: true));
            right.AddChild(FriendField());
            _note = MenuStyle.Para("", _s.T(15), Bad);
            _note.Visible = false;
            right.AddChild(_note);
            right.AddChild(MenuStyle.Caps(GameText.Get("friends.races"), _s.T(13)));
            _raceList = MenuStyle.VBox(6);
            right.AddChild(_raceList);
            ShowCode();
            ShowRaces();
            _ = Load();
        }
        var foot = MenuStyle.Body(GameText.Get("friends.foot"), _s.T(14), MenuStyle.Muted);
        foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(foot);
        _foot = foot;
        // The card’s cap if the pieces do not need it all (one racer, some races); the pieces
        // above that: a longer string or a text size up and there is a column again. The
        // minimum is recomputed after the frame that laid the column out.
        FitScroll();
        // Deferred, so it runs after ShowCode's own deferred grab when that one is skipped; the
        // race chip stays first only if nothing else took the focus.
        _raceChip?.CallDeferred(Control.MethodName.GrabFocus);
        MenuSheet.TapToClose(scrim, _menu.CloseModal);
        MenuSheet.Open(card, scrim);
    }

    /// <summary>Hand the scroller only what it needs, up to the part of the card the head and the foot keep.</summary>
    private async void FitScroll()
    {
        // Two frames, not one: the body's combined minimum is only settled after the frame that
        // laid the column out, so measuring any earlier reads the size before the text wrapped.
        for (int i = 0; i < 2; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The sheet can be closed or freed while the frames pass; touching the scroller after that
        // would act on a freed node.
        if (!IsInstanceValid(this) || !IsInsideTree() || !IsInstanceValid(_scroll)) return;
        // The canvas height less the card's air, the close and the head and foot, never under 160,
        // plus back the Over and Under the column's negative pad takes away. On a 900 tall canvas
        // with a 50 head and a 60 foot: max(160, 900-40-36-50-60-24) = 690, then 690+4+12 = 706.
        float cap = Math.Max(160, _s.Canvas.Y - 40 - 36 - _head.Size.Y - _foot.Size.Y - 24) + Over + Under;
        // The scroller asks only for what the body needs up to that cap, so a short list leaves a
        // short card and a long one scrolls.
        _scroll.CustomMinimumSize = new Vector2(0, Math.Min(_body.GetCombinedMinimumSize().Y, cap));
    }

    /// <summary>What you use this for, then taking you to sign in from here: no other way in.</summary>
    private void SignedOut(VBoxContainer body)
    {
        body.AddChild(MenuWords.Line(GameText.Get("friends.signed-out"), _s.T(17), MenuStyle.Ink, centered: true));
        FreeChip sign = Chip(GameText.Get("friends.sign-in"), true, 54, width: _s.Phone ? 320 : 220);
        sign.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        sign.Chosen += () => _menu.OpenAccount();
        body.AddChild(sign);
        sign.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>The controlled racer, named, with who they are and the moves they race on.</summary>
    private Control Racer()
    {
        var box = MenuStyle.VBox(8);
        var header = MenuStyle.HBox(8);
        box.AddChild(header);
        var label = MenuStyle.Caps(GameText.Get("friends.your-racer"), _s.T(13));
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        header.AddChild(label);
        // One tap out to pick again.
        var change = Chip(GameText.Get("friends.change"), false, 0, size: 13, padY: 2);
        change.TooltipText = GameText.Get("friends.change-tip");
        change.Chosen += () =>
        {
            // Freed before the event, so the handler's new sheet never sits beside this one.
            QueueFree();
            ChangePicks?.Invoke();
        };
        header.AddChild(change);
        // Racer is only built when _racer and _course are set, in _Ready's last branch.
        HallEntry racer = _racer!;
        Species species = _pack.FindSpecies(racer.Species)!;
        var who = MenuStyle.HBox(Under);
        box.AddChild(who);
        who.AddChild(MenuStyle.Portrait(species, _s.Phone ? Math.Max(56, _s.TapFloor) : 56, racer.Shiny));
        var words = MenuStyle.VBox(0);
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.AddChild(MenuStyle.Title(RacerName, _s.T(26), MenuStyle.Ink));
        // The style by name, the name taking its tooltip.
        words.AddChild(MenuWords.Line(GameText.Get("friends.racer-line"), _s.T(13), MenuStyle.Light,
            new KeywordArgs()
                .Set("grade", racer.Grade, Tone.Plain),
            caps: true,
            slots: [("style", MenuWords.StyleLink(_style, _s.T(13), caps: true))]));
        who.AddChild(words);
        var moves = new GridContainer { Columns = 2, MouseFilter = MouseFilterEnum.Ignore };
        moves.AddThemeConstantOverride("h_separation", 6);
        moves.AddThemeConstantOverride("v_separation", 6);
        box.AddChild(moves);
        foreach (string key in _moves)
        {
            // Every key came from MovesFit or DefaultMoves against this pack, so each is assumed
            // to resolve.
            MoveInfo move = _pack.GetMove(key)!;
            var slot = new PanelContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                TooltipText = GameText.Format("free-race.move-line",
                    new KeywordArgs().Set("move", GameText.Name(move), Tone.Plain)
                        .Set("what", PaddockText.Move(move), Tone.Plain)),
            };
            var back = new StyleBoxFlat { BgColor = MenuStyle.Inset };
            back.ContentMarginLeft = back.ContentMarginRight = 8;
            back.ContentMarginTop = back.ContentMarginBottom = 4;
            back.AntiAliasing = true;
            back.SetCornerRadiusAll(6);
            slot.AddThemeStyleboxOverride("panel", back);
            var row = MenuStyle.HBox(8);
            var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(5, 0), SizeFlagsVertical = SizeFlags.Fill };
            var tagBox = new StyleBoxFlat { BgColor = MenuStyle.TypeColor(move.Type), AntiAliasing = true };
            tagBox.SetCornerRadiusAll(2);
            tag.AddThemeStyleboxOverride("panel", tagBox);
            row.AddChild(tag);
            var moveName = MenuStyle.Body(GameText.Name(move), _s.T(15), MenuStyle.Ink);
            moveName.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            moveName.ClipText = true;
            moveName.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(moveName);
            slot.AddChild(row);
            moves.AddChild(slot);
        }
        HBoxContainer line = MenuStyle.HBox(10);
        box.AddChild(line);
        line.AddChild(MenuStyle.Caps(GameText.Get("friends.course"), _s.T(Under)));
        var course = MenuStyle.Body(GameText.Format("race.course-value",
                new KeywordArgs()
                    .Set("course", _courseInfo.Title, Tone.Plain)
                    .Set("length", _courseInfo.Length.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Tone.Plain)),
            _s.T(Bleed), MenuStyle.Ink);
        course.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        course.ClipText = true;
        course.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        line.AddChild(course);
        return box;
    }

    /// <summary>The friend code, in whatever shape it can be said today.</summary>
    private KeywordArgs? CodeNumbers(string id)
    {
        // Returns null for any other keyword and while no code is out, so the line shows without a
        // number until one is made.
        if (id != "friend-code" || Code is not { } code) return null;
        return new KeywordArgs().Set("value", code.Code, Tone.Plain);
    }

    /// <summary>The code this save has out for this racer, if it has made one and the server still has it.</summary>
    private FriendCodeInfo? Code => _racer is { } r
        ? _now?.Codes.FirstOrDefault(c => c.Seed == r.Seed && c.Start == r.Racer) : null;

    /// <summary>The server still knows this racer, the one thing a code from one is for.</summary>
    private bool OnServer => _racer is { } r
        && (_now?.Racers.Any(x => x.Seed == r.Seed && x.Start == r.Racer) ?? false);

    /// <summary>The code already out sends this racer over these moves and this course: the share can wait.</summary>
    private static bool Sends(FriendCodeInfo code, string[] moves, RunningStyle style, string course) =>
        code.Moves.SequenceEqual(moves)
            && code.Style == CareerAction.StyleKey(style)
            && code.Course == course;

    /// <summary>Your friend code and the share under it: make a code, copy it, or its reason.</summary>
    private void ShowCode()
    {
        Clear(_codeBox);
        if (_now is null)
        {
            _codeBox.AddChild(MenuStyle.Para(_loadProblem ?? GameText.Get("menu.loading"), _s.T(15),
                _loadProblem is not null ? Bad : MenuStyle.Light));
            return;
        }
        if (!OnServer)
        {
            _codeBox.AddChild(MenuStyle.Para(NotOnServer(), _s.T(Bleed), MenuStyle.Ink));
            return;
        }
        FriendCodeInfo? code = Code;
        var row = MenuStyle.HBox(10);
        _codeBox.AddChild(row);
        // Make one, copy one, or both: a code out of date with moves changed after is not yours
        // to mislead with. The button gets the focus, so the screen can be worked without the
        // mouse; what is ready to tap always is.
        Control button;
        if (code is null)
        {
            FreeChip make = Chip(GameText.Get("friends.make"), true, 56);
            make.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            make.Chosen += () => _ = MakeCode();
            row.AddChild(make);
            button = make;
        }
        else
        {
            var number = MenuStyle.Number(code.Code, _s.Phone ? Math.Max(44, _s.TextFloor * 5 / 2) : 44, MenuStyle.Ink);
            number.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            number.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            row.AddChild(number);
            FreeChip copy = Chip(GameText.Get("friends.copy"), false, 48, width: 96);
            copy.Chosen += () =>
            {
                DisplayServer.ClipboardSet(code.Code);
                Say(copy, GameText.Get("friends.copied"));
            };
            row.AddChild(copy);
            button = copy;
            // An out of date code keeps copy but adds update, which becomes the focused button.
            if (!Sends(code, _moves, _style, _course!.Key))
            {
                FreeChip update = Chip(GameText.Get("friends.update"), true, 48, width: 110);
                update.Chosen += () => _ = MakeCode();
                row.AddChild(update);
                button = update;
            }
        }
        _codeBox.AddChild(MenuStyle.Para(code is not null && !Sends(code, _moves, _style, _course!.Key)
            ? GameText.Get("friends.update-line")
            : GameText.Format("friends.sends", new KeywordArgs().Set("racer", RacerName, Tone.Plain)),
            _s.T(15)));
        // Not onto a code if the focus is already somewhere sensible: rebuilding this box would
        // otherwise steal the focus from the field.
        if (GetViewport()?.GuiGetFocusOwner() is null ||
            (GetViewport().GuiGetFocusOwner() == _raceChip && !_raceChip.IsQueuedForDeletion() && _autoFocus))
            button.CallDeferred(Control.MethodName.GrabFocus);
        // Cleared after the first build, whatever happened, so only the sheet's first code box may
        // claim the focus from the race chip.
        _autoFocus = false;
    }

    /// <summary>Why this save has nothing to send: its racer is not on the server.</summary>
    private string NotOnServer() => GameText.Format("friends.not-on-server",
        new KeywordArgs().Set("racer", RacerName, Tone.Plain));

    /// <summary>Make (or redo) the code for this save’s controlled racer.</summary>
    private async Task MakeCode()
    {
        if (_busy || _racer is not { } racer || _course is null) return;
        _busy = true;
        MenuSound.Play("select");
        string? problem = null;
        FriendCodeInfo? made;
        if (_fake is not null)
        {
            // The fake code carries the current moves, style and course, so in demo the update
            // never shows right after making.
            made = new FriendCodeInfo("PD-7K2Q", racer.Seed, racer.Racer, racer.Species, _moves,
                _style.ToString(), _course.Key, DateTimeOffset.UtcNow);
        }
        else if (OnlineService.Instance is { } online)
        {
            (made, problem) = await online.MakeFriendCode(new FriendCodeRequest(racer.Seed, racer.Racer,
                _moves, CareerAction.StyleKey(_style), _course.Key));
        }
        else made = null;
        // Cleared before the validity check so a failed or abandoned call never leaves the sheet
        // locked.
        _busy = false;
        // The await can outlast the sheet; past this point every step touches its nodes.
        if (!IsInstanceValid(this)) return;
        if (made is null)
        {
            Note(problem ?? GameText.Get("friends.note.code-failed"));
            return;
        }
        // Any earlier code with the same text is dropped and the new one put first, so Code, which
        // takes the first match for this racer, finds the one just made and not a stale one.
        _now = _now! with { Codes = _now.Codes.Where(c => c.Code != made.Code).Prepend(made).ToArray() };
        ShowCode();
        // The rebuilt row's first chip is copy when a code is out, so the focus lands on what the
        // player most likely wants next.
        _codeBox.GetChild(0, false).GetChildren(false).OfType<FreeChip>().FirstOrDefault()?.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>The box for a friend’s code, the paste, and the race that it names.</summary>
    private Control FriendField()
    {
        var row = MenuStyle.HBox(8);
        _field = new LineEdit
        {
            PlaceholderText = "PD-",
            MaxLength = 10,
            CustomMinimumSize = new Vector2(0, _s.H(56)),
            CaretBlink = true,
            Alignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _field.AddThemeFontOverride("font", MenuStyle.Data);
        _field.AddThemeFontSizeOverride("font_size", _s.T(30));
        _field.AddThemeColorOverride("font_color", MenuStyle.Ink);
        _field.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
        _field.AddThemeColorOverride("caret_color", MenuStyle.Accent);
        var normal = new StyleBoxFlat { BgColor = MenuStyle.Inset, BorderColor = MenuStyle.Mid };
        normal.ContentMarginLeft = normal.ContentMarginRight = 12;
        normal.AntiAliasing = true;
        normal.SetBorderWidthAll(2);
        normal.SetCornerRadiusAll(10);
        _field.AddThemeStyleboxOverride("normal", normal);
        var focus = (StyleBoxFlat)normal.Duplicate();
        focus.BorderColor = MenuStyle.Accent;
        focus.SetBorderWidthAll(3);
        _field.AddThemeStyleboxOverride("focus", focus);
        _field.GuiInput += e =>
        {
            // Either the cancel action or a bare Escape press closes; echoes are ignored so a held
            // key closes only once.
            if (!e.IsActionPressed("ui_cancel") &&
                !((e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape))) return;
            // Accepted so the line edit does not also handle the key.
            AcceptEvent();
            MenuSound.Play("back");
            // Deferred so the sheet is not freed inside its own field's input handler.
            Callable.From(QueueFree).CallDeferred();
        };
        _field.TextSubmitted += text => _ = Race();
        row.AddChild(_field);
        // No clipboard reads from a browser, so on the web you paste with the keyboard.
        if (!OS.HasFeature("web"))
        {
            FreeChip paste = Chip(GameText.Get("friends.paste"), false, 56, width: 92);
            paste.Chosen += () =>
            {
                // Only a paste that cleans into a code replaces the text; anything else keeps what
                // was typed and says why.
                if (FriendCodes.Clean(DisplayServer.ClipboardGet()) is { } code) _field.Text = code;
                else Note(GameText.Get("friends.note.copy-first"));
            };
            row.AddChild(paste);
        }
        _raceChip = Chip(GameText.Get("friends.race"), true, 56, width: 110);
        _raceChip.Chosen += () => _ = Race();
        row.AddChild(_raceChip);
        return row;
    }

    /// <summary>Race the friend whose code is in the box.</summary>
    private async Task Race()
    {
        if (_busy || _racer is not { } racer || _field is null) return;
        string? code = FriendCodes.Clean(_field.Text);
        // Focus goes back to the field so the code can be retyped at once.
        if (code is null) { Note(GameText.Get("friends.note.looks-like")); _field.GrabFocus(); return; }
        // Only checked once the answers are in; before then the server decides.
        if (_now is not null && !OnServer) { Note(NotOnServer()); return; }
        // Fake mode never reaches the server, so racing is refused with a line.
        if (_fake is not null) { Note(GameText.Get("friends.note.still")); return; }
        // No online service means nothing happens and nothing is said.
        if (OnlineService.Instance is not { } online) return;
        _busy = true;
        MenuSound.Play("select");
        Note(GameText.Get("friends.note.racing"), MenuStyle.Light);
        (FriendRaceReply? race, string? problem) = await online.RaceFriend(new FriendRaceRequest(
            code, racer.Seed, racer.Racer, _moves, CareerAction.StyleKey(_style)));
        // Cleared before the check, as in MakeCode, so a failed race never locks the sheet.
        _busy = false;
        if (!IsInstanceValid(this)) return;
        if (race is null) { Note(problem ?? GameText.Get("friends.note.race-failed")); return; }
        Play(race);
    }

    /// <summary>The race replayed over this screen.</summary>
    private void Play(FriendRaceReply race) =>
        _menu.Leave(() => FriendLaunch.ToRace(_menu, race, CourseInfo.Get(race.Race.Course)?.Title ?? race.Race.Course));

    /// <summary>A line for what just happened.</summary>
    private void Note(string text, Color? color = null)
    {
        _note.Text = text;
        _note.AddThemeColorOverride("font_color", color ?? Bad);
        _note.Visible = true;
    }

    /// <summary>Who you have raced, and who raced you back: the noticeboard, read from the server.</summary>
    private void ShowRaces()
    {
        Clear(_raceList);
        // A replay built on another build’s rules cannot be watched as returned: said here too.
        if (FriendLaunch.Differed)
            _raceList.AddChild(MenuStyle.Para(GameText.Get("menu.rules-differ"), _s.T(14), Bad));
        if (_now is null)
        {
            _raceList.AddChild(MenuStyle.Para(_loadProblem is null ? GameText.Get("menu.loading") : "", _s.T(15)));
            return;
        }
        if (_now.Races.Length == 0)
        {
            _raceList.AddChild(MenuStyle.Para(GameText.Get("friends.no-races"), _s.T(15)));
            return;
        }
        // The four most recent races; six on a phone’s single column.
        foreach (FriendRaceInfo race in _now.Races.Take(_s.Phone && !_s.Wide ? 6 : 4))
            _raceList.AddChild(RaceRow(race));
    }

    /// <summary>Your racer and theirs side by side with the gap between them, and who won.</summary>
    private Control RaceRow(FriendRaceInfo race)
    {
        var row = MenuStyle.HBox(10);
        // On a phone the portrait is 3/4 of the tap floor but never under 44; elsewhere 40.
        int size = _s.Phone ? Math.Max(44, _s.TapFloor * 3 / 4) : 40;
        row.AddChild(MenuStyle.Portrait(_pack.FindSpecies(race.Species), size));
        var vs = MenuStyle.Caps(GameText.Get("friends.vs"), _s.T(Under), MenuStyle.Muted);
        vs.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(vs);
        row.AddChild(MenuStyle.Portrait(_pack.FindSpecies(race.OpponentSpecies), size));
        var words = MenuStyle.VBox(0);
        words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var who = MenuStyle.Title(race.Opponent, _s.T(19), MenuStyle.Ink);
        who.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        who.ClipText = true;
        words.AddChild(who);
        var line = MenuStyle.Body(MarginLine(race.Place, race.OpponentPlace, race.Margin), _s.T(14),
            MenuWords.ToneColor(race.Won ? Tone.Good : Tone.Bad));
        line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        line.ClipText = true;
        words.AddChild(line);
        row.AddChild(words);
        row.TooltipText = GameText.Format("friends.race-tip",
            new KeywordArgs().Set("course", CourseInfo.Get(race.Course)?.Name ?? race.Course, Tone.Plain)
                .Set("mine", GameText.Ordinal(race.Place), Tone.Plain)
                .Set("opponent", race.Opponent, Tone.Plain)
                .Set("theirs", GameText.Ordinal(race.OpponentPlace), Tone.Plain));
        FreeChip watch = Chip(GameText.Get("menu.watch"), false, 44, width: 96, size: Bleed);
        watch.Chosen += () => _ = Watch(race.Id);
        row.AddChild(watch);
        return row;
    }

    /// <summary>Winning and losing said at the named short margins, then in lengths, then far.</summary>
    public static string MarginLine(int mine, int theirs, string margin) =>
        (mine < theirs) switch
        {
            true => margin switch
            {
                "nose" => GameText.Get("friends.line.won-nose"),
                "head" => GameText.Get("friends.line.won-head"),
                "neck" => GameText.Get("friends.line.won-neck"),
                "half" => GameText.Get("friends.line.won-half"),
                "1" => GameText.Get("friends.line.won-one"),
                _ when int.TryParse(margin, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) => GameText.Format("friends.line.won-lengths", n),
                _ => GameText.Get("friends.line.won-far"),
            },
            false => margin switch
            {
                "nose" => GameText.Get("friends.line.lost-nose"),
                "head" => GameText.Get("friends.line.lost-head"),
                "neck" => GameText.Get("friends.line.lost-neck"),
                "half" => GameText.Get("friends.line.lost-half"),
                "1" => GameText.Get("friends.line.lost-one"),
                _ when int.TryParse(margin, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) => GameText.Format("friends.line.lost-lengths", n),
                _ => GameText.Get("friends.line.lost-far"),
            },
        };

    /// <summary>Watch a race from the board again, by id.</summary>
    private async Task Watch(long id)
    {
        // One server call at a time: a second watch while busy is dropped, not queued.
        if (_busy) return;
        if (_fake is not null) { Note(GameText.Get("friends.note.still")); return; }
        if (OnlineService.Instance is not { } online) return;
        _busy = true;
        MenuSound.Play("select");
        (FriendRaceReply? race, string? problem) = await online.FriendRaceToWatch(id);
        _busy = false;
        if (!IsInstanceValid(this)) return;
        // The failure line is the server's reason when it gave one.
        if (race is null) Note(problem ?? GameText.Get("friends.note.watch-failed"));
        else Play(race);
    }

    /// <summary>Your codes, your racers and the races in one trip.</summary>
    private async Task Load()
    {
        if (_fake is not null)
        {
            _now = Sample();
            ShowCode();
            // Fake mode skips the seen mark, so the demo never moves the home board's count.
            ShowRaces();
            FitScroll();
            return;
        }
        if (OnlineService.Instance is { } online)
        {
            var racers = online.FriendRacers();
            var codes = online.MyFriendCodes();
            var races = online.FriendRaceList();
            // The three asks go out together and are waited on together, so the slowest sets the
            // wait, not their sum.
            await Task.WhenAll(racers, codes, races);
            if (!IsInstanceValid(this)) return;
            // The first problem of the three, in this order, is the one shown; one failing answer
            // leaves _now null for all three boxes.
            string? problem = racers.Result.Problem ?? codes.Result.Problem ?? races.Result.Problem;
            if (problem is not null) _loadProblem = problem;
            else
            {
                _now = new(racers.Result.Value!, codes.Result.Value!, races.Result.Value!);
                // Mark the newest of your races as seen for the home board.
                long fresh = _now.Races.Where(r => r.Maker).Select(r => r.Id).DefaultIfEmpty(0).Max();
                if (fresh > 0 && fresh > HomeSeen.FriendRace)
                    HomeSeen.FriendRace = fresh;
            }
        }
        ShowCode();
        ShowRaces();
        FitScroll();
    }

    /// <summary>A chip with its label centred: accent for the main action.</summary>
    private FreeChip Chip(string text, bool accent, int height, float width = 0, int size = 20, int padY = 6)
    {
        var chip = new FreeChip { Stripe = false, Cursor = false, PadX = Under, PadY = padY, Fill = accent ? 1 : 4, On = accent };
        chip.CustomMinimumSize = new Vector2(width, _s.H(height));
        var label = MenuStyle.Title(text, _s.T(size), accent ? MenuStyle.OnAccent : MenuStyle.Ink);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        chip.AddChild(label);
        return chip;
    }

    /// <summary>A button saying what just happened, then back to what it was.</summary>
    private void Say(FreeChip chip, string text)
    {
        var label = chip.GetChildOrNull<Label>(0);
        if (label is null) return;
        string was = label.Text;
        // Upper case to match the chip labels' caps.
        label.Text = text.ToUpperInvariant();
        // The label is checked because the chip can be freed, say by a code box rebuild, before
        // 1.4 seconds pass.
        GetTree().CreateTimer(1.4).Timeout += () => { if (IsInstanceValid(label)) label.Text = was; };
    }

    private static void Clear(Node n)
    {
        foreach (Node child in n.GetChildren(false))
        {
            // Removed at once and freed later, so a rebuild never finds the old children still
            // counted, as GetChild(0) in MakeCode needs.
            n.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>A Hall this screen can always offer a friend code from, so its screens can be shot without opening your own: a sample racer with seven wins.</summary>
    internal static IReadOnlyList<HallEntry> SampleHall(ContentPack pack)
    {
        // Falls back to the pack's first species, so the sample needs at least one species with an
        // ability.
        Species species = pack.FindSpecies("charizard") ?? pack.Species[0];
        return [new HallEntry(7, "charmander", species.Key, false, 1, Ability: species.Abilities[0].Key,
            Grade: "A", Score: 3420, StatTotal: 3310, Stats: [760, 690, 640, 620, 600], Style: RunningStyle.FrontRunner,
            BigWins: [.. Enumerable.Range(0, 7).Select(i => new HallWin(10 + i, $"race{i}", $"Cup {i}", "G1"))])];
    }

    /// <summary>A save that knows four friends’ races, what it has asked, and what happened with each.</summary>
    private FriendsNow Sample()
    {
        HallEntry entry = _racer!;
        // cant leaves the racer off the server, out is caught earlier as signed out, and in adds a
        // code and races.
        var racers = _fake == "cant" ? (FriendRacer[])[]
            : [new FriendRacer(entry.Seed, entry.Racer, entry.Species)];
        // Any value but in gets no code and no races.
        if (_fake != "in") return new FriendsNow(racers, [], []);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        FriendRaceInfo Row(long id, string who, string them, int mine, int theirs, string margin, bool maker) =>
            new(id, who, entry.Species, them, mine, theirs, margin, _course!.Key, maker,
                now.AddHours(-id * 5));
        var code = new FriendCodeInfo("PD-7K2Q", entry.Seed, entry.Racer, entry.Species,
            _moves, _style.ToString(), _course!.Key, now);
        return new FriendsNow(racers, [code],
        [
            Row(4, "Juno", "blastoise", 2, 3, "neck", true),
            Row(3, "Kaz", "jolteon", 5, 2, "6", false),
            Row(2, "Sable", "arcanine", 1, 9, "far", true),
            Row(1, "Mo", "lapras", 4, 6, "2", true)
        ]);
    }
}
