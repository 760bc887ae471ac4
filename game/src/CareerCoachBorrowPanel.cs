using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Borrow another player's coach: type their *code*, and the server sends back the coach, who is
/// shown here with the lessons they teach and the coaches mentoring them. <para/>
/// Built like the letter sheet (soft-dark scrim, then a quiet on-colour window, no chime until it
/// works). A badly formed code, a refusal, or a coach this pack doesn't know says so and lets them
/// try again.
/// </summary>
public partial class CareerCoachBorrowPanel : ColorRect
{
  /// <summary>The coach that was just borrowed.</summary>
  public event System.Action<CoachCard> Borrowed;

  /// <summary>The borrowed coach was sent back to its owner.</summary>
  public event System.Action SentBack;

  /// <summary>Back to the sheet, borrow or not.</summary>
  public event System.Action Closed;

  public ContentPack Pack;
  public CareerContent Content;

  private static string _lastCode = "";

  public LineEdit CodeField { get; private set; }
  public Button BorrowButton { get; private set; }
  public Button DoneButton { get; private set; }

  /// <summary>No server answering now is completely different from a bad code.</summary>
  private bool Online => Demo != null
    || OnlineService.Instance is { HasServer: true, SignedIn: true };

  public int Slot;
  public CoachCard Friend;
  /// <summary>Stands in for the server when set: a code in, a reply (or null) out.</summary>
  public System.Func<string, CoachLoanReply> Demo;
  private Label _status;
  private VBoxContainer _shown;
  private bool _asking;
  private bool _closing;

  public override void _Ready()
  {
    // The scrim is lighter on a light skin: 0.30 opacity against 0.55 on a dark one.
    Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.30f : 0.55f);
    // Stop keeps clicks from reaching the screen underneath and passes them to _GuiInput.
    MouseFilter = MouseFilterEnum.Stop;
    SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

    // Ignore lets clicks outside the window fall through to the scrim, so clicking there closes
    // the panel.
    CenterContainer center = new() { MouseFilter = MouseFilterEnum.Ignore };
    center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    AddChild(center);

    PanelContainer win = new()
    {
      // Wide enough for the code and the borrowed coach's row.
      CustomMinimumSize = new Vector2(760, 0),
    };
    win.AddThemeStyleboxOverride("panel", CareerTheme.Window(26, 18));
    center.AddChild(win);

    VBoxContainer column = CareerSetupScreen.VBox(14);
    win.AddChild(column);

    column.AddChild(CareerTheme.Text(GameText.Get("coachborrow.title"), CareerTheme.Display, 32));
    // Slot counts from zero, but the player sees it counting from one: slot 0 is shown as "1".
    column.AddChild(Line(GameText.Format("coachborrow.sub",
      new KeywordArgs().Set("slot", (this.Slot + 1).ToString(CultureInfo.InvariantCulture), Tone.Plain))));

    // The code, and how to get one into this sheet.
    HBoxContainer entry = CareerSetupScreen.HBox(12);
    column.AddChild(entry);
    LineEdit code = new()
    {
      PlaceholderText = GameText.Get("coachborrow.placeholder"),
      Text = _lastCode,
      MaxLength = 12,
      CaretBlink = true,
      CustomMinimumSize = new Vector2(300, CareerTheme.Tap(64)),
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      TooltipText = GameText.Get("coachborrow.field-tip"),
      Editable = Online,
    };
    code.AddThemeStyleboxOverride("normal",
      CareerTheme.Box(CareerTheme.Inset, CareerTheme.Skin.Light ? CareerTheme.FrameMid.Darkened(0.10f) : CareerTheme.FrameMid, 14, 4));
    code.AddThemeStyleboxOverride("focus",
      CareerTheme.Box(CareerTheme.Inset, CareerTheme.Accent, 14, 4));
    code.AddThemeFontOverride("font", CareerTheme.LabelSemi);
    code.AddThemeFontSizeOverride("font_size", CareerTheme.Size(24));
    code.AddThemeColorOverride("font_color", CareerTheme.Ink);
    code.AddThemeColorOverride("font_placeholder_color", CareerTheme.Muted);
    code.AddThemeColorOverride("caret_color", CareerTheme.Accent);
    // Pressing Enter borrows, the same as the button.
    code.TextSubmitted += _ => Borrow();
    entry.AddChild(code);
    CodeField = code;

    Button borrow = CareerSetupScreen.MakeButton(GameText.Get("coachborrow.borrow"), true, 22);
    borrow.CustomMinimumSize = new Vector2(190, CareerTheme.Tap(64));
    borrow.TooltipText = GameText.Get("coachborrow.borrow-tip");
    borrow.Disabled = !Online;
    borrow.Pressed += Borrow;
    entry.AddChild(borrow);
    BorrowButton = borrow;

    // What the exchange says, and the coach borrowed so far.
    _status = Line(Online ? "" : GameText.Get("coachborrow.sign-in"),
      Online ? null : CareerTheme.Readable(CareerTheme.Warn));
    column.AddChild(_status);
    _shown = CareerSetupScreen.VBox(8);
    column.AddChild(_shown);
    // A coach passed in before the panel was shown appears at once.
    ShowFriend(Friend);

    column.AddChild(Line(GameText.Get("coachborrow.rule")));

    HBoxContainer actions = CareerSetupScreen.HBox(12);
    column.AddChild(actions);
    actions.AddChild(CareerSetupScreen.Spacer());
    Button done = CareerSetupScreen.MakeButton(GameText.Get("lure.done"), false, 22);
    done.CustomMinimumSize = new Vector2(200, CareerTheme.Tap(64));
    done.Pressed += Close;
    actions.AddChild(done);
    DoneButton = done;

    // The pivot follows the window's size so the opening scale grows from the centre and not from
    // the top-left corner.
    win.Resized += () => win.PivotOffset = win.Size / 2f;
    win.Scale = new Vector2(0.94f, 0.94f);
    win.Modulate = new Color(1, 1, 1, 0);
    Tween tween = win.CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
    tween.TweenProperty(win, "scale", Vector2.One, 0.30);
    tween.TweenProperty(win, "modulate:a", 1.0, 0.18);

    // Straight into the box when a borrow can be asked for: this is what you came to do.
    if (Online) code.CallDeferred(Control.MethodName.GrabFocus);
  }

  private static Label Line(string text, Color? color = null)
  {
    Label label = CareerTheme.Text(text, CareerTheme.LabelSemi, 16, color ?? CareerTheme.Muted);
    label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    // Every line is at least 700 wide, which fits inside the 760 window minus its side margins.
    label.CustomMinimumSize = new Vector2(700, 0);
    return label;
  }

  /// <summary>Rebuilds the "borrowed coach" box from scratch; nothing is shown without a loan or
  /// a species this pack knows.</summary>
  private void ShowFriend(CoachCard card)
  {
    // QueueFree removes the old row only at the end of the frame, so the new row is added beside
    // it for that one frame.
    foreach (Node child in this._shown.GetChildren(false))
      child.QueueFree();
    CoachLoan loan = card?.Loan;
    Species species;
    // The assignment inside the condition runs only when a loan exists, so a card with no loan
    // never looks up its species.
    if (loan == null || (species = this.Pack.FindSpecies(card.Species)) == null) return;

    PanelContainer row = new();
    row.AddThemeStyleboxOverride("panel",
      CareerTheme.Box(CareerTheme.Inset, CareerTheme.Readable(CareerCoachLook.Pink), 14, 10, radius: CareerTheme.Skin.Radius));
    _shown.AddChild(row);
    HBoxContainer tile = CareerSetupScreen.HBox(14);
    row.AddChild(tile);

    tile.AddChild(new CareerWildFace
    {
      Portrait = CareerArt.Portrait(species, card.Shiny),
      Frame = CareerTheme.TypeColor(species.Types[0]),
      Shiny = card.Shiny,
      Face = 64,
      SizeFlagsVertical = SizeFlags.ShrinkCenter,
    });

    VBoxContainer words = CareerSetupScreen.VBox(4);
    words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
    tile.AddChild(words);
    KeywordArgs has = new KeywordArgs()
      .Set("owner", loan.Owner, Tone.Plain)
      .Set("name", GameText.Name(species), Tone.Plain);
    Label heading = CareerTheme.Text(GameText.Format("coachborrow.has", has), CareerTheme.Display, 24);
    heading.ClipText = true;
    words.AddChild(heading);
    // The lessons this coach teaches.
    words.AddChild(CareerCoachLook.Lessons(card.Teaches, 14));

    if (card.MentorList.Count > 0)
    {
      Label mentors = CareerTheme.Text(GameText.Format("coachborrow.mentors",
        new KeywordArgs()
          .Set("coaches", CoachGrades.Join(card.MentorList.Select(m => CareerCoachLook.Name(this.Pack, m.Species)).ToList()), Tone.Plain)),
        CareerTheme.LabelSemi, 15, CareerTheme.Muted);
      mentors.AutowrapMode = TextServer.AutowrapMode.WordSmart;
      words.AddChild(mentors);
    }
    // The tooltip is wrapped at 62 so it does not stretch across the screen.
    row.TooltipText = CareerRankLook.Wrap(CareerCoachLook.Tip(this.Pack, card), 62);

    Button back = CareerSetupScreen.MakeButton(GameText.Get("coachborrow.send-back"), false, 18);
    back.CustomMinimumSize = new Vector2(170, CareerTheme.Tap(64));
    back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
    back.TooltipText = GameText.Format("coachborrow.send-back-tip", has);
    // The order matters: Friend is cleared before SentBack fires, so listeners see no coach, and
    // the row is rebuilt last because this handler belongs to that row's own button.
    back.Pressed += () =>
    {
     Friend = null;
     SentBack?.Invoke();
     ShowFriend(null);
     Say("");
    };
    tile.AddChild(back);
  }

  private void Say(string text, bool problem = false)
  {
    this._status.Text = text;
    this._status.AddThemeColorOverride("font_color",
      problem ? CareerTheme.Readable(CareerTheme.Warn) : CareerTheme.Muted);
  }

  private async void Borrow()
  {
    // Returns at once while a request is in flight, when no server is answering, or before the
    // field exists, so Enter and the button together never send two requests.
    if (this._asking || !Online || CodeField == null) return;
    string code = CoachCodes.Clean(CodeField.Text);
    if (code == null) { Say(GameText.Get("server.coach-code-form"), problem: true); return; }

    // One question at a time: the button waits for the answer.
    this._asking = true;
    this.BorrowButton.Disabled = true;
    Say(GameText.Get("coachborrow.asking"));

    CoachLoanReply back;
    string refused;
    if (Demo != null)
      (back, refused) = (Demo(code), null);
    else
      (back, refused) = await OnlineService.Instance.BorrowCoach(code);

    // The panel may have closed while the server thought.
    if (!GodotObject.IsInstanceValid(this) || !this.IsInsideTree()) return;
    this._asking = false;
    this.BorrowButton.Disabled = false;
    // A refusal comes back with its own words; otherwise the general failure is said.
    if (back == null) { Say(refused ?? GameText.Get("coachborrow.failed"), problem: true); return; }
    // The cleaned code is remembered only after the server answers, and it is static, so the next
    // panel opens with the last code that reached a coach rather than a rejected one.
    _lastCode = code;
    CodeField.Text = code;

    CoachCard card = CoachLoans.Read(back.Card);
    Species species;
    // A reply the reader cannot parse and a species missing from this pack get the same message;
    // in both cases Friend keeps whatever coach was borrowed before.
    if (card == null || (species = this.Pack.FindSpecies(card.Species)) == null)
    {
      Say(GameText.Get("coachborrow.not-in-game"), problem: true);
      return;
    }
    // Friend is replaced before Borrowed fires, so a listener that reads the panel already sees
    // the new coach.
    Friend = CoachLoans.Take(card, back.Loan, back.Owner);
    Borrowed?.Invoke(Friend);
    CampSound.Sfx("Confirm");
    ShowFriend(Friend);
    Say(GameText.Format("coachborrow.joined",
      new KeywordArgs()
        .Set("owner", back.Owner, Tone.Plain)
        .Set("name", GameText.Name(species), Tone.Plain)
        .Set("slot", (this.Slot + 1).ToString(CultureInfo.InvariantCulture), Tone.Plain)));
  }

  public override void _UnhandledInput(InputEvent e)
  {
    if (!Controls.Back(e)) return;
    // The Back input is marked handled so the screen underneath does not also react to it.
    this.GetViewport().SetInputAsHandled();
    Close();
  }

  public override void _GuiInput(InputEvent e)
  {
    // This panel is the full-screen scrim and only receives clicks that fall outside the window's
    // controls, so a left click there closes it.
    if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
      Close();
  }

  private void Close()
  {
    // Escape and a click on the scrim can both arrive before QueueFree takes effect; the flag
    // keeps Closed from firing twice.
    if (this._closing) return;
    this._closing = true;
    Closed?.Invoke();
    QueueFree();
  }
}
