using System.Globalization;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Game.Film;
using TorsaTec.Online;

namespace TorsaTec.Game;

/// <summary>Your trainer card: the portrait, the name, the rank and dex title, and the way back out.
/// Tap the name and type a new one.</summary>
public partial class TrainerSheet : Control
{
    private readonly MenuScreen _menu;
    private SheetScale _s;

    // The body is rebuilt for the main page and each sub-page; the name field survives,
    // so renaming does not drop the keyboard.
    private VBoxContainer _body;
    private MenuCard _nameCard;
    private LineEdit _rename;
    private Label _renameHint;
    private bool _page;

    // The Online section: who is signed in, and the buttons. Rebuilt on every
    // change of state, so it must live off the rebuilt body.
    private VBoxContainer _onlineBox;
    private readonly System.Collections.Generic.List<MenuCard> _online = new();
    // A line for the server that is not an error of the write - the name the server still
    // holds after a rejection, read from its own answer.
    private string _onlineNote;

    /// <summary>Open with the focus on the sign-in button of the Online section.</summary>
    public bool SignIn;

    private static bool DesignerHere => OS.IsDebugBuild() && ResourceLoader.Exists("res://scenes/Designer.tscn");

    public TrainerSheet(MenuScreen menu) => _menu = menu;

    public override void _Ready()
    {
        // The modal overlay turns the device upright with the rest of the chrome on web.
        AddToGroup("plays_upright");
        _s = SheetScale.For(this);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        var dim = new ColorRect
        {
            Color = new Color(0f, 0f, 0f, MenuStyle.Skin.Light ? 0.30f : 0.5f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var safe = MenuSheet.KeepSafe(center, this, _s);

        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(padX: 26, padY: 20));
        center.AddChild(panel);

        _body = MenuStyle.VBox(sep: 12);
        // The width is the canvas less margins and the safe inset, capped per layout. For example,
        // a 1280 canvas with a safe X of 40 gives Min(1200, 1000) = 1000 on a single-column
        // non-wide sheet.
        _body.CustomMinimumSize = new Vector2(Mathf.Min(_s.Canvas.X - 40f - safe.X,
                    TwoColumns ? 1180 : (_s.Wide ? 680 : 1000)), 0);
        panel.AddChild(_body);

        // SignIn is read before the build, which clears it.
        bool signIn = SignIn;
        ShowMain();
        if (!signIn) _nameCard?.CallDeferred(Godot.Control.MethodName.GrabFocus);

        // The account changing while the card is up is the whole reason to listen.
        OnlineService online = OnlineService.Instance;
        // This is paired with the unsubscribe in _ExitTree. Without that removal the service would
        // keep calling into a sheet whose nodes have been freed.
        if (online != null) online.Changed += OnOnlineChanged;

        MenuSheet.TapToClose(dim, _menu.CloseModal);
        MenuSheet.Open(panel, dim);
    }

    public override void _ExitTree()
    {
        OnlineService online = OnlineService.Instance;
        if (online != null) online.Changed -= OnOnlineChanged;
    }

    private int T(int size) => _s.T(size);
    private bool TwoColumns => _s.Phone && _s.Wide;

    private void Clear()
    {
        foreach (Node child in _body.GetChildren(false))
        {
            // Children are detached at once and not only queued for freeing. Until the frame ends,
            // they would otherwise still count among the body's children and take up layout.
            _body.RemoveChild(child);
            child.QueueFree();
        }
        _online.Clear();
        // These references pointed into the body that was just freed. Nulling them lets the guards
        // elsewhere tell "not built" apart from a stale node.
        _onlineBox = null;
        _nameCard = null;
    }

    private void ShowMain()
    {
        _page = false;
        Clear();

        // On a wide phone the same content is split into two columns: yourself on the left,
        // the links and the buttons on the right. Elsewhere it stays one column.
        CareerCollection all = CareerFiles.ReadCollection();
        BoxContainer left = _body;
        BoxContainer right = _body;
        if (TwoColumns)
        {
            var row = MenuStyle.HBox((int)(16 * _s.Px));
            _body.AddChild(row);
            left = MenuStyle.VBox(12);
            right = MenuStyle.VBox(12);

            left.SizeFlagsHorizontal = right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(left);
            row.AddChild(right);
        }

        var identity = MenuStyle.HBox(18);
        left.AddChild(identity);
        // The player's own face, larger on a phone.
        identity.AddChild(MenuStyle.Portrait(_menu.FavouriteSpecies(),
            _s.Phone ? Mathf.Max(96, _s.TapFloor) : 96));

        var names = MenuStyle.VBox(6);
        names.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        names.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        identity.AddChild(names);

        // While renaming, the field takes the place of the name card, rank row and account line.
        // The hint is rebuilt each time, but the field itself is kept.
        if (_rename != null)
        {
            _renameHint = MenuStyle.Caps(GameText.Get("menu.trainer.rename-hint"), T(12));
            _renameHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            names.AddChild(_renameHint);
            names.AddChild(_rename);
            names.AddChild(MenuStyle.Hints(("↵", GameText.Get("menu.trainer.hint-save")), ("Esc", GameText.Get("menu.trainer.hint-cancel"))));
        }
        else
        {
            // Tap the name to change it.
            _nameCard = new MenuCard { Stripe = false, Cursor = false, PadX = 10, PadY = 2,
                SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            var nameRow = MenuStyle.HBox(12);
            _nameCard.AddChild(nameRow);
            nameRow.AddChild(MenuStyle.Title(Profile.Shown, T(34)));
            var action = MenuStyle.HBox(6);
            action.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            action.AddChild(MenuStyle.Key("↵"));
            action.AddChild(MenuStyle.Caps(GameText.Get("menu.trainer.rename"), T(12)));
            nameRow.AddChild(action);
            _nameCard.Chosen += StartRename;
            names.AddChild(_nameCard);

            // Two wrapping rows on a phone rather than a strip that runs off the edge.
            var marks = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
            marks.AddThemeConstantOverride("h_separation", 8);
            marks.AddThemeConstantOverride("v_separation", 4);
            // The rank, the dex-title chip and the live record, each one chip; an empty
            // row hidden outright.
            TrainerStanding standing = TrainerRank.Standing(_menu.Content, all);
            if (standing != null)
            {
                // The rank badge and its name, with the rank's tooltip on tap.
                var standingRow = MenuStyle.HBox(8);
                standingRow.MouseFilter = MouseFilterEnum.Pass;
                standingRow.TooltipText = CareerRankLook.Tooltip(_menu.Content, standing);
                CareerRankLook.TapShows(standingRow);
                standingRow.AddChild(new CareerRankBadge { Rank = standing.Rank.Rank, CustomMinimumSize = new Vector2(30, 34),
                        SizeFlagsVertical = SizeFlags.ShrinkCenter });
                standingRow.AddChild(MenuStyle.Chip(CareerShown.Shown(standing.Rank), MenuStyle.Inset,
                        MenuStyle.Ink, T(14)));
                marks.AddChild(standingRow);
            }
            RacingDex dex = CareerFiles.ReadDex(_menu.Pack, _menu.Content, all);
            if (dex.Title is { } title)
            {
                marks.AddChild(DexTitleChip(title, dex));
            }
            // The row is hidden when neither the rank nor the dex title produced a chip. The live
            // record may show it later.
            marks.Visible = marks.GetChildCount() > 0;          // every line may hide
            names.AddChild(marks);

            // Only when there is a server and a signed-in account.
            if (OnlineService.Instance is { HasServer: true, SignedIn: true } signedIn)
            {
                // This is not awaited: the chip arrives whenever the server answers, or never.
                _ = LiveRecord(signedIn, marks);
            }

            // A signed-in account without a trainer id falls through to the account line.
            if (OnlineService.Instance is { HasServer: true, SignedIn: true } trainer
                && trainer.TrainerId is { } trainerId)
            {
                var id = MenuStyle.Caps(GameText.Format("menu.trainer.id", new KeywordArgs().Set("id", trainerId.ToString())), T(12));
                id.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                names.AddChild(id);
            }
            else
            {
                // The account line for anyone without a trainer id to show.
                var id = MenuStyle.Caps(OnlineService.AccountLine, T(12));
                id.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                names.AddChild(id);
            }
        }

        // Closing belongs with the things an open sheet can do, not alone over on the identity side.
        var close = MenuSheet.CloseButton(_s, _menu.CloseModal);
        close.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        if (TwoColumns)
        {
            var closeRow = MenuStyle.HBox(0);
            closeRow.Alignment = BoxContainer.AlignmentMode.End;
            closeRow.AddChild(close);
            right.AddChild(closeRow);
        }
        else
        {
            identity.AddChild(close);
        }

        _onlineBox = MenuStyle.VBox(10);
        left.AddChild(_onlineBox);
        FillOnline();

        // The remaining buttons in one column, and NEWS kept apart below as its own quiet way in.
        var actions = MenuStyle.VBox(6);
        right.AddChild(actions);
        Row(actions, "gear", GameText.Get("menu.trainer.settings-title"), () => _menu.OpenSettings());
        Row(actions, "report", GameText.Get("menu.trainer.report"), _menu.OpenReport);
        if (Community.Shown) Row(actions, "chat", GameText.Get("menu.trainer.discord"), () => Community.Open(true));
        Row(actions, "star", GameText.Get("menu.trainer.credits-title"), ShowCredits);
        if (FilmLaunch.Here) Row(actions, "film", GameText.Get("menu.trainer.film"), () => _menu.Leave(() => FilmLaunch.Replay(_menu)));
        if (DesignerHere) Row(actions, "plus", "Designer", () => _menu.Leave(() => GetTree().ChangeSceneToFile("res://scenes/Designer.tscn")));
        if (!GameSettings.InBrowser)
        {
            Row(actions, "exit", GameText.Get("menu.quit.name"), _menu.AskQuit);
        }

        // The news pill is always added to the left column, which is the body itself outside the
        // two-column layout.
        MenuCard news = WhatsNew.Pill(_s, ShowNews);
        news.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        left.AddChild(news);
    }

    private async Task LiveRecord(OnlineService online, HFlowContainer marks)
    {
        (LiveNow now, _) = await online.LiveNow();
        // The sheet may have been rebuilt or closed while the request was out. The marks row
        // passed in can be freed or queued for freeing by then, and adding to it would touch a
        // dead node.
        if (now == null || now.Races <= 0
            || !GodotObject.IsInstanceValid(marks) || marks.IsQueuedForDeletion())
        {
            return;
        }
        PanelContainer chip = MenuStyle.Chip(GameText.Format("menu.trainer.live", new KeywordArgs().Set("races", now.Races.ToString(CultureInfo.InvariantCulture)).Set("wins", now.Wins.ToString(CultureInfo.InvariantCulture))),
                MenuStyle.Inset, MenuStyle.Ink, T(14));
        chip.TooltipText = GameText.Get("menu.trainer.live-tip");
        marks.AddChild(chip);
        // The row was hidden at build time if it had no chips, so the first chip added late has to
        // show it again.
        marks.Visible = true;                       // the row hides itself when empty
    }

    private void Row(BoxContainer into, string icon, string text, System.Action chosen)
    {
        var card = new MenuCard { Stripe = false, Cursor = false,
            PadX = 14, PadY = 4, CustomMinimumSize = new Vector2(0, _s.H(50)) };
        var row = MenuStyle.HBox(14);
        card.AddChild(row);
        row.AddChild(MenuStyle.IconRect(icon, MenuStyle.Accent, Mathf.Max(24, T(20))));
        var label = MenuStyle.Title(text, T(20), MenuStyle.Ink);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(label);
        card.Chosen += chosen;
        into.AddChild(card);
    }

    private MenuCard Button(string text, bool accent)
    {
        var b = new MenuCard { Stripe = false, PadX = 18, PadY = 8,
            Cursor = false, CustomMinimumSize = new Vector2(0, _s.H(48)) };
        var row = MenuStyle.HBox(8);
        row.Alignment = BoxContainer.AlignmentMode.Center;
        b.AddChild(row);
        row.AddChild(MenuStyle.Title(text, T(20), accent ? MenuStyle.AccentText : MenuStyle.Ink));
        return b;
    }

    /// <summary>The dex title beside the player's name - a gold chip with the dex badge, the
    /// title drawn in dark ink on the gold, and the title's numbers carried by the link.</summary>
    private PanelContainer DexTitleChip(DexTitle title, RacingDex dex)
    {
        var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        chip.AddThemeStyleboxOverride("panel", MenuStyle.ChipBox(DexBadgeMark.Gold, 12, 3));
        var row = MenuStyle.HBox(8);
        // The dex's brass badge, about its own height.
        row.AddChild(new DexBadgeMark(22f, false));
        // The title ink is a fixed dark color so it reads on the gold chip in both light and dark
        // skins.
        row.AddChild(MenuWords.Link("dex-title", T(15), CareerShown.Shown(title), true,
                null, new Color("5a3e00"), CareerDexLook.Numbers(dex, title)));
        chip.AddChild(row);
        return chip;
    }

    /// <summary>Rebuilds the online box on a change of state - but not while the name field or
    /// a sub-page is up, when the box is not on screen.</summary>
    private void OnOnlineChanged()
    {
        // The Online box is not in the tree while the name field or a sub-page is up, so a rebuild
        // then would fill a box that is about to be freed. The next ShowMain rebuilds it from the
        // current state anyway.
        if (_rename != null || _page || _onlineBox == null || !GodotObject.IsInstanceValid(_onlineBox)) return;
        FillOnline();
    }

    /// <summary>The Online box's own part: who the account is, the buttons, and the note about
    /// it. Filled again when the state changes.</summary>
    private void FillOnline()
    {
        if (_onlineBox == null) return;
        // What the player was on - rebuilt under them, focus would otherwise fall off the
        // card and the pad would sit on a node that is freed a frame later.
        int had = _online.FindIndex(b => b.HasFocus());
        _online.Clear();
        foreach (Node child in _onlineBox.GetChildren(false))
        {
            _onlineBox.RemoveChild(child);
            child.QueueFree();
        }

        OnlineService online = OnlineService.Instance;
        bool signed = online is { HasServer: true, SignedIn: true };

        // A panel around the whole block, so it belongs on the sheet rather than loose in it.
        var frame = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var frameBox = new StyleBoxFlat
        {
            BgColor = MenuStyle.Inset,
            AntiAliasing = true,
            ContentMarginLeft = 12, ContentMarginRight = 12,
            ContentMarginTop = 8, ContentMarginBottom = 8,
        };
        frameBox.SetCornerRadiusAll(12);
        frame.AddThemeStyleboxOverride("panel", frameBox);
        _onlineBox.AddChild(frame);

        HBoxContainer row = MenuStyle.HBox(10);
        frame.AddChild(row);

        // A row of small actions beside the identity.
        void AddOnlineButton(string text, bool accent, System.Action chosen)
        {
            MenuCard b = Button(text, accent);
            b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            b.Chosen += chosen;
            _online.Add(b);
            row.AddChild(b);
        }

        // A problem of its own - the name in use, or a sign-in that did not go through - not a
        // detail that happened to come back empty: it stays until the state changes.
        bool offline = _onlineNote != null
            || online?.State is OnlineState.Offline or OnlineState.Problem;
        // The local note always wins. Otherwise the service's detail shows only when offline,
        // signed in or serverless. A signed-out player with a server gets no detail line, and a
        // null detail becomes "" so Length is safe.
        string normal = _onlineNote ?? ((offline || signed || online is not { HasServer: true })
                    ? online?.Detail : "") ?? "";

        var info = MenuStyle.VBox(0);
        info.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The player's own card says the name Profile resolves to, not the saved one.
        var who = MenuStyle.Title(signed ? Profile.Show(online.Account?.Name ?? Profile.Name)
                    : GameText.Get("menu.online"), T(20), MenuStyle.Ink);
        // The name is not allowed to size the card: a long stored name would push the
        // section off the sheet. Clipped to the column.
        who.ClipText = true;
        who.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        info.AddChild(who);
        if (normal.Length > 0)
        {
            var detail = MenuStyle.Body(normal, T(14), offline ? MenuStyle.BadText : MenuStyle.Light);
            detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            info.AddChild(detail);
        }

        if (signed)
        {
            // The identity row opens the player's account; the buttons stay their own pills.
            var identity = new MenuCard { Stripe = false, Cursor = false, PadX = 4, PadY = 0,
                SizeFlagsHorizontal = SizeFlags.ExpandFill };
            identity.AddChild(info);
            identity.Chosen += _menu.OpenAccount;
            _online.Add(identity);
            row.AddChild(identity);
        }
        else
        {
            // Or expand, so the sign-in button lands at the column edge.
            info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(info);
        }

        // Without a server the box shows only the label and detail, with no buttons.
        if (online is { HasServer: true })
        {
            if (!signed)
            {
                AddOnlineButton(GameText.Get("menu.trainer.sign-in"), true, _menu.OpenAccount);
            }
            else
            {
                AddOnlineButton(GameText.Get("menu.trainer.sync"), false, () => _ = SyncNow());
                AddOnlineButton(GameText.Get("menu.trainer.sign-out"), false, AskSignOut);
            }
        }

        // The server's own word on the Career file: the two are stored apart.
        if (_menu.Career != null
            && online?.Career is { Owned: "no" })
        {
            _onlineBox.AddChild(MenuStyle.Para(GameText.Get("menu.trainer.online-no-count"), T(14), MenuStyle.Muted));
        }
        else if (_menu.Career != null
            && online?.Career is { Rewound: true })
        {
            _onlineBox.AddChild(MenuStyle.Para(GameText.Get("menu.trainer.online-rewound"), T(14), MenuStyle.Muted));
        }

        // Focus where the player was, or on the last button when the card opened for sign-in;
        // otherwise left untouched.
        int regrab = had >= 0 ? had : (SignIn ? _online.Count - 1 : -1);
        if (regrab >= 0 && _online.Count > 0)
        {
            // The index is clamped because the new state can have fewer buttons. For example,
            // focus on Sign out (index 2 of identity, Sync, Sign out) followed by a sign-out
            // leaves only Sign in, so the index becomes Min(2, 0) = 0.
            _online[Mathf.Min(regrab, _online.Count - 1)].CallDeferred(Godot.Control.MethodName.GrabFocus);
        }
        // Cleared after the first fill, so later rebuilds on a state change restore the player's
        // own focus instead of jumping to the last button.
        SignIn = false;
    }

    /// <summary>The one on-demand fetch.</summary>
    private async Task SyncNow()
    {
        OnlineService online = OnlineService.Instance;
        if (online == null) return;
        MenuSound.Play("select");
        // A stale refusal note is cleared before syncing, so the state that comes back is what the
        // box shows.
        _onlineNote = null;
        await online.SyncNow();
    }

    /// <summary>Asks before signing out.</summary>
    private void AskSignOut()
    {
        var confirm = new ConfirmModal(GameText.Get("menu.trainer.sign-out-title"), GameText.Get("menu.trainer.sign-out-text"),
            GameText.Get("menu.trainer.sign-out-stay"), GameText.Get("menu.trainer.sign-out"));
        confirm.Confirmed += () =>
        {
            // The modal is freed only on confirm. The stay choice is left to ConfirmModal.
            confirm.QueueFree();
            OnlineService.Instance?.SignOut();
        };
        _menu.OpenModal(confirm);
    }

    /// <summary>Swap the sheet for one that is that name only and a back button - turning the
    /// whole card into a page, so a list has the room it needs.</summary>
    private void ShowPage(string name, System.Action fill)
    {
        Clear();
        // _page is set after Clear so that any Online change arriving from here on is ignored
        // until the page closes.
        _page = true;

        var header = MenuStyle.HBox(sep: 12);
        _body.AddChild(header);
        var title = MenuStyle.Title(name, T(30));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        // The close button labelled "back": it returns to the card, not out of it.
        MenuCard back = MenuSheet.CloseButton(_s, ClosePage, GameText.Get("menu.hint.back"));
        header.AddChild(back);

        // The page content is filled in after the header, so Back always sits at the top.
        fill();

        // The keyboard and the pad should land on Back when the page opens, not wander
        // down into the text.
        back.FocusMode = Control.FocusModeEnum.All;
        back.CallDeferred(Godot.Control.MethodName.GrabFocus);
    }

    /// <summary>What has been added since the player last read the news.</summary>
    private void ShowNews() => ShowPage(GameText.Get("menu.news.title"), () => WhatsNew.FillSheet(_body, _s));

    // Words only, one entry per credit: what it is, then who.
    private void ShowCredits() => ShowPage(GameText.Get("menu.trainer.credits-title"), () =>
        {
            _body.AddChild(MenuStyle.Para(GameText.Get("menu.credits.intro"), T(15)));
            Entry(GameText.Get("menu.credits.sprites-what"), GameText.Get("menu.credits.sprites-who"));
            Entry(GameText.Get("menu.credits.art-what"), GameText.Get("menu.credits.art-who"));
            Entry(GameText.Get("menu.credits.moves-what"), GameText.Get("menu.credits.moves-who"));
            Entry(GameText.Get("menu.credits.music-what"), GameText.Get("menu.credits.music-who"));
            Entry(GameText.Get("menu.credits.original-what"), GameText.Get("menu.credits.original-who"));
            Entry(GameText.Get("menu.credits.voice-what"), GameText.Get("menu.credits.voice-who"));
            // The commentary credit appears only when at least one announcer language is present.
            if (Announcer.Languages.Count > 0)
            {
                Entry(GameText.Get("menu.credits.commentary-what"), GameText.Get("menu.credits.commentary-who"));
            }
            Entry(GameText.Get("menu.credits.fx-what"), GameText.Get("menu.credits.fx-who"));
            Entry(GameText.Get("menu.credits.data-what"), "PokeAPI");
            Entry(GameText.Get("menu.credits.fonts-what"), GameText.Get("menu.credits.fonts-who"));
            Entry(GameText.Get("menu.credits.engine-what"), GameText.Get("menu.credits.engine-who"));
            Entry(GameText.Get("menu.credits.licences-what"), GameSettings.InBrowser ? GameText.Get("menu.credits.licences-who-browser") : GameText.Get("menu.credits.licences-who"));
        });

    private void Entry(string what, string who)
    {
        var entry = MenuStyle.VBox(sep: 0);
        entry.AddChild(MenuStyle.Caps(what, T(12)));
        entry.AddChild(MenuStyle.Para(who, T(15), MenuStyle.Ink));
        _body.AddChild(entry);
    }

    private void ClosePage()
    {
        ShowMain();
        _nameCard?.CallDeferred(Godot.Control.MethodName.GrabFocus);
    }

    private void StartRename()
    {
        // A second Chosen while the field is already open would build a second field and lose the
        // first.
        if (_rename != null) return;

        // A name locked to the account cannot simply be changed here - say so in the
        // Online box instead of opening the field.
        var online = OnlineService.Instance;
        if (online is { HasServer: true, SignedIn: true } signedIn)
        {
            AccountInfo account = signedIn.Account;
            if (account != null && account.NameLocked)
            {
                MenuSound.Play("back");
                // The note survives rebuilds until a sync clears it, so the reason stays visible
                // under the card.
                _onlineNote = GameText.Get("menu.trainer.name-locked");
                FillOnline();
                return;
            }
        }

        _rename = new LineEdit
        {
            Text = Profile.HasName ? Profile.Name : "",
            PlaceholderText = Profile.DefaultName,
            MaxLength = 12,
            SelectAllOnFocus = true,
            CustomMinimumSize = new Vector2(320, _s.H(56)),
            CaretBlink = true,
        };
        _rename.AddThemeFontOverride("font", MenuStyle.Display);
        _rename.AddThemeFontSizeOverride("font_size", T(30));
        _rename.AddThemeColorOverride("font_color", MenuStyle.Ink);
        _rename.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
        _rename.AddThemeColorOverride("caret_color", MenuStyle.Accent);
        var box = new StyleBoxFlat
        {
            BgColor = MenuStyle.Inset,
            BorderColor = MenuStyle.Accent,
            ContentMarginLeft = 14, ContentMarginRight = 14,
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(3);
        box.SetCornerRadiusAll(10);
        _rename.AddThemeStyleboxOverride("normal", box);
        // An empty focus style keeps the normal bordered box drawn while the field has focus.
        _rename.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // A text field swallows B and Escape - back has to be wired by hand,
        // or the sheet cannot be left from inside the field.
        _rename.GuiInput += (@event) =>
        {
            // The _rename null check covers events that arrive after EndRename has been queued but
            // before it runs.
            if (_rename != null && (@event.IsActionPressed("ui_cancel") || (@event is InputEventKey key && key.Pressed
                && !key.Echo && key.Keycode == Key.Escape)))
            {
                // AcceptEvent keeps the same press from reaching _UnhandledInput, which would
                // otherwise end the rename a second time.
                _rename.AcceptEvent();
                MenuSound.Play("back");
                // Back cancels the rename; the card stays open.
                Callable.From(EndRename).CallDeferred();
            }
        };
        _rename.TextSubmitted += (text) =>
        {
            // A name the rules refuse stays in the field, with the reason in the hint.
            if (text.Trim().Length > 0 && !NameRules.Allowed(text))
            {
                MenuSound.Play("back");
                if (_renameHint != null)
                {
                    // The refusal replaces the hint text and turns it red. It stays until the
                    // field is rebuilt.
                    _renameHint.Text = GameText.Get("menu.trainer.name-not-allowed").ToUpperInvariant();
                    _renameHint.AddThemeColorOverride("font_color", MenuStyle.BadText);
                }
                return;
            }
            Profile.Name = text;
            // The value Profile holds after the assignment is what goes to the server, not the raw
            // text.
            _ = RenameOnline(Profile.Name);
            MenuSound.Play("select");
            // The field is closed before the menu refresh is asked for, so the refresh sees the
            // new name on the main page.
            EndRename();
            _menu.RefreshSoon();
        };
        // This rebuild is what puts the new field into the names column in place of the name card,
        // because _rename is now non-null.
        ShowMain();
        _rename.CallDeferred(Godot.Control.MethodName.GrabFocus);
    }

    /// <summary>The name follows the account - whatever the server would not have is the
    /// server's word back, handed to the Online box under the player's own card rather than
    /// left to find out on a sync.</summary>
    private async Task RenameOnline(string name)
    {
        OnlineService online = OnlineService.Instance;
        string problem = online == null ? null : await online.Rename(name);
        // The sheet may have closed while the server answered. After the await, this object has to
        // be checked before any of its fields are touched.
        if (problem == null || !GodotObject.IsInstanceValid(this)) return;
        _onlineNote = problem;
        // The server refused - show its answer on the main page if that is what is up.
        if (_rename == null && !_page)
        {
            // Rebuilding moves focus off the freed card, so it is put back on the new one.
            ShowMain();
            _nameCard?.CallDeferred(Godot.Control.MethodName.GrabFocus);
        }
        _menu.RefreshSoon();
    }

    private void EndRename()
    {
        // This returns early if the rename has already ended, because both the field's own handler
        // and _UnhandledInput can lead here.
        if (_rename == null) return;
        // _rename is nulled before ShowMain, so the rebuild shows the name card again and the old
        // field is freed with the cleared body.
        _rename = null;
        _renameHint = null;
        ShowMain();
        _nameCard?.CallDeferred(Godot.Control.MethodName.GrabFocus);
    }

    /// <summary>Escape or ui_cancel leaves a sub-page, or else ends the rename.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // Both the raw Escape key and the ui_cancel action count, which covers a keyboard and a
        // pad.
        bool escape = (@event is InputEventKey key && key.Pressed && !key.Echo
            && key.Keycode == Key.Escape) || @event.IsActionPressed("ui_cancel");
        if (!escape) return;
        // A sub-page is left before a rename is considered, although the two are not both up,
        // because ShowPage does not open the field.
        if (_page)
        {
            GetViewport().SetInputAsHandled();
            MenuSound.Play("back");
            ClosePage();
        }
        else if (_rename != null)
        {
            GetViewport().SetInputAsHandled();
            MenuSound.Play("back");
            EndRename();
        }
    }
}
