using System.Globalization;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Meeting a friend before the run starts. Off the map on purpose - the map is
/// played for its fights, and a friend idling on a node you do not fight on would
/// be a node with nothing on it (tiz-3299). Until you take one, its spot is the
/// starting one: the one node you always begin on, so never a gap on the map.
///
/// You never meet one yourself. You take a code somebody else read out, if you
/// want their friend on your path. Nobody on the internet ships anything.
///
/// Asking goes through the server WITH YOUR LOGIN - which is why the panel asks
/// you to sign in before it lets you borrow. The demand is "is this a
/// real friend?", and it gets a clear no-server answer (offline admits nobody).
/// </summary>
public partial class CareerFriendPanel : ColorRect
{
    /// <summary>
    /// Read in ShowFriend and Borrow to look up species; must be set before the panel enters the
    /// tree.
    /// </summary>
    public ContentPack Pack;
    public CareerContent Content;

    /// <summary>The hired racer - left so a pick here can never be them.</summary>
    public string Racer = "";

    /// <summary>Who is in the run now - shown as who you would leave without.</summary>
    public PartnerCard Friend;

    /// <summary>Demo hook. A card instead of a server (tiz-3476): the booth screens
    /// run with no server at all, same as the mystery gift's. Null in the game.</summary>
    public System.Func<string, PartnerLoanReply> Demo = null;

    public LineEdit CodeField { get; private set; }
    public Button BorrowButton { get; private set; }
    public Button DoneButton { get; private set; }
    private Label _status;
    private VBoxContainer _shown;

    /// <summary>The last +code tried this sitting - remembered, since borrowing a
    /// different friend means going in and putting the new code in anyway.</summary>
    private static string _lastCode = "";

    /// <summary>
    /// Set for the whole await in Borrow so a second submit or press cannot start another request.
    /// </summary>
    private bool _asking;
    /// <summary>
    /// Close can be reached from the back input, a backdrop click and the Done button in one frame;
    /// this keeps Closed raised once.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// The panel counts as online with a demo hook alone, or with a server that is reachable and
    /// signed in; every control that borrows is gated on this.
    /// </summary>
    private bool Online => Demo != null || (OnlineService.Instance is { HasServer: true, SignedIn: true });

    /// <summary>The server's answer, as the card the run keeps (tiz-3299: the
    /// server checked, but the card stayed behind, so a reload came back with
    /// NOBODY while "friend at the start" still said there was somebody). Public
    /// so the test that proves the card is the same one tested above can tell.</summary>
    public static PartnerCard Card(PartnerLoanReply r) => new(r.Species, r.BondLevel, r.Nature)
        { Loan = new PartnerLoan(r.Loan, r.Owner, r.Stars, r.Shiny) };

    public event System.Action<PartnerCard> Borrowed;
    public event System.Action SentBack;
    public event System.Action Closed;

    public override void _Ready()
    {
        // A lighter dim on the light skin, so the backdrop still reads as a veil without blacking
        // the screen.
        Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.30f : 0.55f);
        // Stop makes this full-screen rect take clicks, which is what lets _GuiInput close on a
        // backdrop click.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Ignore lets clicks outside the window fall through the centre container to this rect's
        // own handler.
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var win = new PanelContainer { CustomMinimumSize = new Vector2(760, 0) };
        win.AddThemeStyleboxOverride("panel", CareerTheme.Window(26, 18));
        center.AddChild(win);

        var col = CareerSetupScreen.VBox(14);
        win.AddChild(col);

        col.AddChild(CareerTheme.Text(GameText.Get("friendslot.title"), CareerTheme.Display, 32));
        col.AddChild(Line(GameText.Get("friendslot.sub")));

        var row = CareerSetupScreen.HBox(12);
        col.AddChild(row);

        // The field starts with the last code tried this sitting, so a retry needs no retyping.
        var field = new LineEdit
        {
            PlaceholderText = GameText.Get("friendslot.placeholder"),
            Text = _lastCode,
            MaxLength = 12,
            CaretBlink = true,
            CustomMinimumSize = new Vector2(300, CareerTheme.Tap(64)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = GameText.Get("friendslot.field-tip"),
            Editable = Online,
        };
        field.AddThemeStyleboxOverride("normal", CareerTheme.Box(CareerTheme.Inset,
            CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.1f) : CareerTheme.FrameMid, 14, 4));
        field.AddThemeStyleboxOverride("focus", CareerTheme.Box(CareerTheme.Inset, CareerTheme.Accent, 14, 4));
        field.AddThemeFontOverride("font", CareerTheme.LabelSemi);
        field.AddThemeFontSizeOverride("font_size", CareerTheme.Size(24));
        field.AddThemeColorOverride("font_color", CareerTheme.Ink);
        field.AddThemeColorOverride("font_placeholder_color", CareerTheme.Muted);
        field.AddThemeColorOverride("caret_color", CareerTheme.Accent);
        // Enter in the field borrows like the button does; Borrow's own guards stop a double
        // request.
        field.TextSubmitted += _ => Borrow();
        row.AddChild(field);
        CodeField = field;

        var go = CareerSetupScreen.MakeButton(GameText.Get("friendslot.borrow"), main: true, fontSize: 22);
        go.CustomMinimumSize = new Vector2(190, CareerTheme.Tap(64));
        go.TooltipText = GameText.Get("friendslot.borrow-tip");
        go.Disabled = !Online;
        go.Pressed += Borrow;
        row.AddChild(go);
        BorrowButton = go;

        // Offline, the status line starts with the sign-in warning in the warning colour; online
        // it starts empty.
        _status = Line(Online ? "" : GameText.Get("friendslot.sign-in"),
            Online ? null : CareerTheme.Readable(CareerTheme.Warn));
        col.AddChild(_status);

        _shown = CareerSetupScreen.VBox(8);
        col.AddChild(_shown);
        // Friend may be null or a card without a loan; ShowFriend then leaves the list empty.
        ShowFriend(Friend);

        col.AddChild(Line(GameText.Get("friendslot.rule")));

        var bottom = CareerSetupScreen.HBox(12);
        col.AddChild(bottom);
        bottom.AddChild(CareerSetupScreen.Spacer());
        var done = CareerSetupScreen.MakeButton(GameText.Get("lure.done"), main: false, fontSize: 22);
        done.CustomMinimumSize = new Vector2(200, CareerTheme.Tap(64));
        done.Pressed += Close;
        bottom.AddChild(done);
        DoneButton = done;

        // The pivot is kept at the centre so the scale-in grows from the middle, not the top-left
        // corner.
        win.Resized += () => win.PivotOffset = win.Size / 2f;
        win.Scale = new Vector2(0.94f, 0.94f);
        win.Modulate = new Color(1, 1, 1, 0);
        var tw = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
        tw.TweenProperty(win, "scale", Vector2.One, 0.30f);
        tw.TweenProperty(win, "modulate:a", 1.0, 0.18f);

        // Deferred because the field cannot take focus until it is inside the tree and laid out.
        if (Online) field.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Invariant culture so the bond level never picks up locale digit grouping.
    /// </summary>
    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static Label Line(string text, Color? color = null)
    {
        var label = CareerTheme.Text(text, CareerTheme.LabelSemi, 16, color ?? CareerTheme.Muted);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(700, 0);
        return label;
    }

    /// <summary>Who is in the run right now, and a way to send them back.</summary>
    private void ShowFriend(PartnerCard card)
    {
        // QueueFree removes old rows at frame end, so a rebuild in the same frame briefly has
        // both; nothing here reads the count.
        foreach (var kid in _shown.GetChildren(includeInternal: false)) kid.QueueFree();
        var loan = card?.Loan;
        var who = loan == null ? null : Pack.FindSpecies(card.Species);
        // No row is drawn for a card without a loan or for a species this pack does not have.
        if (loan == null || who == null) return;

        var row = new PanelContainer();
        row.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, CareerTheme.Accent, 14, 10,
            radius: CareerTheme.Skin.Radius));
        _shown.AddChild(row);

        var inRow = CareerSetupScreen.HBox(14);
        row.AddChild(inRow);

        var words = CareerSetupScreen.VBox(2);
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        inRow.AddChild(words);
        var facts = new KeywordArgs().Set("owner", loan.Owner).Set("name", GameText.Name(who)).Set("lv", N(card.BondLevel));
        words.AddChild(CareerTheme.Text(GameText.Format("friendslot.has", facts), CareerTheme.Display, 24));
        words.AddChild(CareerTheme.Text(GameText.Format("friendslot.has-facts",
            loan.Stars, facts), CareerTheme.LabelSemi, 16, CareerTheme.Muted));

        var leave = CareerSetupScreen.MakeButton(GameText.Get("friendslot.send-back"), main: false, fontSize: 18);
        leave.CustomMinimumSize = new Vector2(170, CareerTheme.Tap(64));
        leave.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        leave.TooltipText = GameText.Format("friendslot.send-back-tip", facts);
        // Order matters: Friend is cleared before SentBack is raised, so listeners that read the
        // panel see nobody.
        leave.Pressed += () => { Friend = null; SentBack?.Invoke(); ShowFriend(null); Say(""); };
        inRow.AddChild(leave);
    }

    private void Say(string text, bool problem = false)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color",
            problem ? CareerTheme.Readable(CareerTheme.Warn) : CareerTheme.Muted);
    }

    /// <summary>Ask the server. The server is the one that has been told "who is
    /// YOURS" by a TRAINED body (tiz-3134) - it checks there, then KEEPS that
    /// answer and lends it to this run with your login. This box never types a
    /// name; whoever you ask borrows as THEMSELVES.</summary>
    private async void Borrow()
    {
        // Ignored while a request is in flight, when offline, or before _Ready has built the
        // field.
        if (_asking || !Online || CodeField == null) return;
        var code = PartnerCodes.Clean(CodeField.Text);
        // Clean returns null for a malformed code; that is reported without any request being
        // made.
        if (code == null) { Say(GameText.Get("server.partner-code-form"), problem: true); return; }

        _asking = true;
        BorrowButton.Disabled = true;
        Say(GameText.Get("friendslot.asking"));

        // The booth screens ask a card (tiz-3476); the game asks the server.
        PartnerLoanReply r;
        string error;
        if (Demo != null) { r = Demo(code); error = null; }
        else (r, error) = await OnlineService.Instance.BorrowPartner(code);
        // The await can finish after the panel was freed; touching its controls then would hit
        // disposed nodes.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;   // they left while we asked: nothing to say on

        _asking = false;
        BorrowButton.Disabled = false;

        // A null reply is a failure; the server's own error text wins over the generic one.
        if (r == null) { Say(error ?? GameText.Get("friendslot.failed"), problem: true); return; }

        // The code is remembered only once a reply came back, even if the species check below then
        // refuses it.
        _lastCode = code;
        CodeField.Text = code;

        var who = Pack.FindSpecies(r.Species);
        if (who == null) { Say(GameText.Get("friendslot.not-in-game"), problem: true); return; }
        // The hired racer cannot also be the borrowed friend; such a reply is refused and Friend
        // stays as it was.
        if (who.Key == Racer) { Say(GameText.Format("friendslot.is-racer", new KeywordArgs().Set("name", GameText.Name(who))), problem: true); return; }

        // Card is built from the reply so the run keeps the same loan details the server returned.
        Friend = Card(r);
        Borrowed?.Invoke(Friend);
        CampSound.Sfx("Confirm", 1.0f, 0, 0.03);
        ShowFriend(Friend);
        Say(GameText.Format("friendslot.joined",
            new KeywordArgs().Set("owner", r.Owner).Set("name", GameText.Name(who))));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Controls.Back(e)) return;
        // Marked handled first so the back input does not also reach screens underneath once this
        // panel is gone.
        GetViewport().SetInputAsHandled();
        Close();
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only clicks on the backdrop arrive here; clicks inside the window are taken by its
        // controls.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) Close();
    }

    private void Close()
    {
        if (_closing) return; _closing = true;
        Closed?.Invoke();
        QueueFree();
    }
}
