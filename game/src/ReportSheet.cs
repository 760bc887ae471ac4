using System;
using Godot;
using TorsaTec.Online;
namespace TorsaTec.Game;
/// <summary>
/// The report form: what went wrong or what we should change, and a screenshot. The card holds the
/// screenshot and an expandable list of what is sent.
/// </summary>
public partial class ReportSheet : Control
{
	// What was on the sheet last time. A report only makes sense with what happened before it, and
	// that is what we are asking about; a kid who closes it should not have to type all over again.
	// In memory only, like every other draft in the game.
	static int _draftKind;
	/// <summary>
	/// Kept in statics so the draft outlives the sheet: a new sheet starts from whatever the last
	/// one held, until a successful send clears it.
	/// </summary>
	static string _draft = "";
	/// <summary>
	/// Indexed by _kind, so the order must match AskFor and the three kind choices in BuildForm: 0
	/// bug, 1 idea, 2 other.
	/// </summary>
	static readonly string[] Kinds = { "bug", "idea", "other" };

	readonly string _place;
	/// <summary>
	/// Read once at construction, so a sheet already open keeps the crash it was opened with even
	/// if CrashWatch.Last changes behind it.
	/// </summary>
	readonly CrashWatch.LastRun _last = CrashWatch.Last;
	readonly Image _image;
	readonly byte[] _jpeg;
	/// <summary>
	/// Starts from the remembered kind; Ask writes it back on every change, so the static and the
	/// sheet stay in step.
	/// </summary>
	int _kind = _draftKind;
	bool _attach = true;
	bool _attachLast = true;
	bool _sending, _closing, _shown;
	Control _returnFocus;
	CenterContainer _center;
	PanelContainer _card;
	VBoxContainer _col;
	TextEdit _text;
	Label _ask, _count, _problem, _sendLabel;
	GridContainer _facts;
	TextureRect _thumb;
	Label _lastFact;

	// Wide enough for the screenshot and two columns of what is being sent.
	const float Width = 680f;

	public event Action Closed;

	/// <summary>
	/// The heading over the box, and what the empty box says it is asking for.
	/// </summary>
	static (string Ask, string Hint) AskFor(int kind) => kind switch
	{
		0 => (GameText.Get("report.bug.ask"), GameText.Get("report.bug.hint")),
		1 => (GameText.Get("report.idea.ask"), GameText.Get("report.idea.hint")),
		_ => (GameText.Get("report.other.ask"), GameText.Get("report.other.hint")),
	};

	/// <summary>
	/// Give it the screen behind it: the image already taken, and where that screen was called
	/// from. The capture itself lives in ReportFacts, next to the rest of what a report is made of.
	/// A crash's report opens as a bug, with its box already started.
	/// </summary>
	public static async System.Threading.Tasks.Task<ReportSheet> Make(Node from, string place, bool crash = false)
	{
		(Image image, byte[] jpeg) = await ReportFacts.Capture(from);
		return new ReportSheet(place, image, jpeg, crash);
	}
	ReportSheet(string place, Image image, byte[] jpeg, bool crash)
	{
		_place = place;
		_image = image;
		_jpeg = jpeg;
		// Only a crash report with a real last run is forced to a bug; a crash flag with no last
		// run opens like any other report.
		if (!crash || _last is null) return;
		_kind = 0;
		// A draft the kid already started wins over the crash text; only an empty or all-blank
		// draft is replaced.
		if (_draft.Trim().Length == 0)
			_draft = GameText.Get("report.crash.text") + " ";
	}
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;
		// The sheet lives in the tree root, above the whole world: pausing would stop our own
		// animations mid-open and leave the card half there.
		ProcessMode = ProcessModeEnum.Always;
		Theme = UiTheme.Build();
		// Taken before the sheet grabs focus for its own box, so Close can hand focus back to the
		// screen behind.
		_returnFocus = GetViewport().GuiGetFocusOwner();
		var dim = new ColorRect{ Color = new Color(MenuStyle.Navy, 0.6f), MouseFilter = MouseFilterEnum.Ignore };
		dim.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(dim);
		var center = _center = new CenterContainer{ MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(center);
		_card = new PanelContainer
		{
			MouseFilter = MouseFilterEnum.Stop,
			// The width is part of what this sheet is: big enough to hold a screenshot and two
			// columns of what is being sent.
			CustomMinimumSize = new Vector2(Width, 0),
		};
		_card.AddThemeStyleboxOverride("panel", MenuStyle.Card(1f, 26, 20));
		center.AddChild(_card);
		_col = MenuStyle.VBox(12);
		_card.AddChild(_col);
		BuildForm();
		_card.Scale = new Vector2(0.96f, 0.96f);
		_card.Modulate = new Color(1, 1, 1, 0);
		// While the card is small the whole thing is on screen either way; once it has grown past
		// that, centring the middle of it alone puts the title and the whole top of the form off
		// screen, so Fit shrinks it.
		_card.Resized += () => { _card.PivotOffset = _card.Size / 2f; if (_shown) Fit(); };
		dim.Modulate = new Color(1, 1, 1, 0);
		Tween tw = CreateTween().SetParallel();
		tw.TweenProperty(_card, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		tw.TweenProperty(_card, "modulate:a", 1f, 0.12);
		tw.TweenProperty(dim, "modulate:a", 1f, 0.14);
		// Fitting starts once the card has arrived; until then its size is still the opening's.
		tw.Finished += () => { _shown = true; Fit(); };
		MenuSound.Play("select");
	}

	/// <summary>
	/// Shrink the card to the screen when it is taller than the screen, instead of letting its middle
	/// stand in for it: a kid writing a report must be able to see its own box.
	/// </summary>
	void Fit()
	{
		// Leaves 24 pixels of room. For example, a 900 pixel card on a 720 pixel screen gives 696
		// / 900, about 0.77.
		float avail = GetViewportRect().Size.Y - 24f;
		float f = _card.Size.Y > avail ? avail / _card.Size.Y : 1f;
		// The whole centre container is scaled around its own middle, so the shrunk card stays
		// centred on screen.
		_center.PivotOffset = _center.Size / 2f;
		_center.Scale = Vector2.One * f;
		// Shrunk, it is filtered smoothly; at full size it goes back to what its parent uses.
		_center.TextureFilter = f < 1f ? TextureFilterEnum.Linear : TextureFilterEnum.ParentNode;
	}
	void BuildForm()
	{
		// What kind of report it is: three sentences that sound like the three things this is.
		var kinds = new[] { GameText.Get("report.kind.bug"), GameText.Get("report.kind.idea"), GameText.Get("report.kind.other") };
		_col.AddChild(Head("report", GameText.Get("report.title"), GameText.Get("report.sub")));
		_col.AddChild(new SettingRow(GameText.Get("report.kind"))
		{
			Choices = kinds,
			Get = () => _kind,
			Set = i => { _kind = i; Ask(); },
		});

		// The question the kid is answering, and a character count beside it so they can see what
		// they are using: the box is two thousand characters and what goes past that is cut.
		var ask = MenuStyle.HBox(8);
		_ask = MenuStyle.Caps("", 13);
		_ask.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_count = MenuStyle.Caps("", 13);
		ask.AddChild(_ask);
		ask.AddChild(_count);
		_col.AddChild(ask);
		_text = new TextEdit
		{
			Text = _draft,
			WrapMode = TextEdit.LineWrappingMode.Boundary,
			CustomMinimumSize = new Vector2(0, 124),
			ScrollFitContentHeight = false,
			ContextMenuEnabled = true,
		};
		Godot.Font semi = MenuStyle.Semi;
		_text.AddThemeFontOverride("font", semi);
		_text.AddThemeFontSizeOverride("font_size", 17);
		_text.AddThemeColorOverride("font_color", MenuStyle.Ink);
		_text.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
		_text.AddThemeColorOverride("caret_color", MenuStyle.Accent);
		_text.AddThemeColorOverride("selection_color", new Color(MenuStyle.Accent, 0.3f));
		// Its own field, with a border that shows when it is being typed in.
		_text.AddThemeStyleboxOverride("normal", Field(false));
		_text.AddThemeStyleboxOverride("focus", Field(true));
		_text.TextChanged += Typed;
		_text.GuiInput += TextKeys;
		_col.AddChild(_text);
		// The screenshot goes where the kid can see it, with the switch that leaves it behind.
		// The picture is taken before the form opens: once the sheet is showing there is nothing
		// behind it left to take.
		if (_image != null && _jpeg != null)
		{
			var shot = MenuStyle.HBox(12);
			_thumb = new TextureRect
			{
				Texture = ImageTexture.CreateFromImage(_image),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
				CustomMinimumSize = new Vector2(92, 52),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			shot.AddChild(_thumb);
			shot.AddChild(new SettingRow(GameText.Get("report.screenshot"))
			{
				Choices = new[] { GameText.Get("report.attach"), GameText.Get("report.leave-out") },
				Get = () => _attach ? 0 : 1,
				Set = i => { _attach = i == 0; _thumb.Modulate = new Color(1, 1, 1, _attach ? 1 : 0.35f); },
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			});
			_col.AddChild(shot);
		}
		// The file from the game's last crash, when there is one, with the same switch as the
		// screenshot.
		if (_last != null)
		{
			_col.AddChild(new SettingRow(GameText.Get("report.last-log"))
			{
				Choices = new[] { GameText.Get("report.attach"), GameText.Get("report.leave-out") },
				Get = () => _attachLast ? 0 : 1,
				Set = i => { _attachLast = i == 0; LastFact(); },
			});
		}
		// What is sent is listed, not hidden: a box that says what it does with the information is
		// worth more than a box that does not, because the point of asking is that the kid decides.
		var behind = MenuStyle.HBox(8);
		var note = MenuStyle.Para(GameText.Get("report.also"), 14);
		behind.AddChild(note);
		var more = new LinkButton{ Text = GameText.Get("report.whats-sent"), Underline = LinkButton.UnderlineMode.Always, FocusMode = FocusModeEnum.All,
			SizeFlagsVertical = SizeFlags.ShrinkCenter };
		more.AddThemeFontOverride("font", MenuStyle.Label);
		more.AddThemeFontSizeOverride("font_size", 14);
		foreach (string c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
			more.AddThemeColorOverride(c, MenuStyle.AccentText);
		// _facts is built further down, but this only runs when the link is pressed, long after
		// BuildForm has finished.
		more.Pressed += () => { _facts.Visible = !_facts.Visible; more.Text = _facts.Visible ? GameText.Get("report.hide") : GameText.Get("report.whats-sent"); };
		behind.AddChild(more);
		_col.AddChild(behind);
		// The community line, only where the game shows it.
		if (Community.Shown)
			_col.AddChild(Community.Line(new SheetScale(false, 0, 0, GetViewportRect().Size, 1f), GameText.Get("report.discord")));
		// Added after the link and the community line but still inside _col, so opening it pushes
		// the error line and the buttons down.
		_facts = new GridContainer{ Columns = 2, Visible = false };
		_facts.AddThemeConstantOverride("h_separation", 14);
		_facts.AddThemeConstantOverride("v_separation", 2);
		(string name, string value)[] items =
		{
			(GameText.Get("report.fact.version"), ReportFacts.Version),
			(GameText.Get("report.fact.system"), ReportFacts.Platform),
			(GameText.Get("report.fact.screen"), ReportFacts.Screen),
			(GameText.Get("report.fact.where"), _place),
			(GameText.Get("report.fact.trainer"), OnlineService.Instance is { SignedIn: true } ? GameText.Get("report.fact.trainer-in") : GameText.Get("report.fact.trainer-out")),
			(GameText.Get("report.fact.log"), GameText.Format("report.fact.log-lines", 300)),
		};
		foreach ((string name, string value) in items)
		{
			_facts.AddChild(MenuStyle.Caps(name, 12));
			// A long line is allowed to be long: the value wraps in its own column rather than
			// forcing the sheet wider, and a path at fourteen points still fits in the space left.
			var line = MenuStyle.Body(value, 14, MenuStyle.Ink);
			line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			line.CustomMinimumSize = new Vector2(500, 0);
			_facts.AddChild(line);
		}
		if (_last != null)
		{
			_facts.AddChild(MenuStyle.Caps(GameText.Get("report.fact.last-log"), 12));
			// When the last game's file is from, so the kid can tell it is theirs.
			_lastFact = MenuStyle.Body("", 14, MenuStyle.Ink);
			_lastFact.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_lastFact.CustomMinimumSize = new Vector2(500, 0);
			_facts.AddChild(_lastFact);
			// Filled at once so the line matches the switch's starting state.
			LastFact();
		}
		_col.AddChild(_facts);
		_problem = MenuStyle.Para("", 14, MenuStyle.BadText);
		_problem.Visible = false;
		_col.AddChild(_problem);
		var buttons = MenuStyle.HBox(12);
		buttons.Alignment = BoxContainer.AlignmentMode.End;
		var shortcuts = MenuStyle.Hints(
			("Tab", GameText.Get("report.hint.next")),
			("Esc", GameText.Get("report.cancel"))
		);
		shortcuts.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		buttons.AddChild(shortcuts);
		var cancel = Button(GameText.Get("report.cancel"), false, out _);
		cancel.Chosen += Close;
		buttons.AddChild(cancel);
		var send = Button(GameText.Get("report.send"), true, out _sendLabel);
		send.Chosen += Send;
		buttons.AddChild(send);
		_col.AddChild(buttons);
		// The question goes over the box and its hint into it, and the count starts.
		Ask();
		Typed();
		// Deferred because the sheet may not be settled in the tree yet while BuildForm runs from
		// _Ready.
		_text.CallDeferred(Control.MethodName.GrabFocus);
		// The caret starts at the end of what is already there.
		_text.SetCaretLine(_text.GetLineCount() - 1);
		_text.SetCaretColumn(_text.GetLine(_text.GetLineCount() - 1).Length);
	}
	static HBoxContainer Head(string icon, string title, string sub)
	{
		var row = MenuStyle.HBox(12);
		row.AddChild(MenuStyle.IconRect(icon, MenuStyle.Accent, 30));
		var texts = MenuStyle.VBox(0);
		texts.AddChild(MenuStyle.Title(title, 30));
		texts.AddChild(MenuStyle.Body(sub, 15));
		row.AddChild(texts);
		return row;
	}

	/// <summary>
	/// The box's field; the border is thicker and accented while it is being typed in.
	/// </summary>
	static StyleBoxFlat Field(bool focus)
	{
		var box = new StyleBoxFlat { BgColor = MenuStyle.Inset };
		box.BorderColor = focus ? MenuStyle.Accent : MenuStyle.Mid;
		box.AntiAliasing = true;
		box.ContentMarginLeft = box.ContentMarginRight = 12;
		box.ContentMarginTop = box.ContentMarginBottom = 8;
		box.SetBorderWidthAll(focus ? 3 : 2);
		box.SetCornerRadiusAll(10);
		return box;
	}

	/// <summary>
	/// The two buttons at the foot. The label comes back too because Send changes its word to
	/// "Sending" while it works, and the button is there to be read as much as pressed.
	/// </summary>
	static MenuCard Button(string text, bool accent, out Label label)
	{
		var card = new MenuCard { CustomMinimumSize = new Vector2(150, 54), Stripe = false, PadY = 8, Cursor = false };
		label = MenuStyle.Title(text, 22, accent ? MenuStyle.AccentText : MenuStyle.Ink);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		card.AddChild(label);
		return card;
	}

	/// <summary>The status of the last game's file, under the line that says the file is attached.</summary>
	void LastFact()
	{
		if (_lastFact == null || _last == null) return;
		_lastFact.Text = _attachLast
			? GameText.Format("report.fact.last-log-line", new KeywordArgs().Set("time", _last.StartedShown, Tone.Plain))
			: GameText.Get("report.fact.last-log-out");
	}

	void Ask()
	{
		(string ask, string hint) = AskFor(_kind);
		_ask.Text = ask.ToUpperInvariant();
		_text.PlaceholderText = hint;
		// Saved here, not only on send, so closing keeps the kind along with the text.
		_draftKind = _kind;
	}
	void Typed()
	{
		// Cut at two thousand characters, with the caret put back at the end.
		if (_text.Text.Length > 2000)
		{
			// Anything pasted past the limit is dropped. Wherever the caret was, it is put back at
			// the end.
			_text.Text = _text.Text.Substring(0, 2000);
			_text.SetCaretLine(_text.GetLineCount() - 1);
			_text.SetCaretColumn(_text.GetLine(_text.GetLineCount() - 1).Length);
		}
		// The count is of UTF-16 code units, the same measure the cut uses, so "2000 / 2000" is
		// the limit.
		_count.Text = $"{_text.Text.Length} / 2000";
		_draft = _text.Text;
		// The empty-box message clears as soon as there is something in the box besides
		// whitespace.
		if (_problem.Visible && _text.Text.Trim().Length > 0) _problem.Visible = false;
	}

	/// <summary>
	/// A pad cannot leave an edit box on its own, so it is done for it: Tab and the pad's up and
	/// down move out of the box rather than through it.
	/// </summary>
	void TextKeys(InputEvent e)
	{
		// Every path that moves focus ends at the shared code below; a null next lets the event
		// reach the box as usual.
		Control next = null;
		// Tab moves out of the editor rather than inserting a tab into the text. Cancel also
		// closes: the kid came here to send, and a box that swallows the key they reach for to get
		// away from it strands them with no way out that they were shown.
		if (e is InputEventKey k && k.Pressed && (Key)k.Keycode == Key.Tab)
			next = k.ShiftPressed ? _text.FindPrevValidFocus() : _text.FindNextValidFocus();
		else if (e is InputEventKey kk && kk.Pressed && !kk.Echo && (Key)kk.Keycode == Key.Escape)
		{
			// The event is accepted first, so Escape does not also reach _UnhandledInput and close
			// a second time.
			_text.AcceptEvent();
			Close();
			return;
		}
		else if (e is InputEventJoypadButton or InputEventJoypadMotion)
		{
			// When there is no neighbour on that side, the next or previous control in focus order
			// is used.
			if (e.IsActionPressed("ui_down")) next = _text.FindValidFocusNeighbor(Side.Bottom) ?? _text.FindNextValidFocus();
			else if (e.IsActionPressed("ui_up")) next = _text.FindValidFocusNeighbor(Side.Top) ?? _text.FindPrevValidFocus();
			else if (e.IsActionPressed("ui_cancel")) { _text.AcceptEvent(); Close(); return; }
		}
		if (next == null) return;
		_text.AcceptEvent();
		next.GrabFocus();
	}
	async void Send()
	{
		// Blocks a second press while the first send is still being awaited.
		if (_sending) return;
		if (_text.Text.Trim().Length == 0)
		{
			Problem(GameText.Get("report.problem.empty"));
			_text.GrabFocus();
			return;
		}
		_sending = true;
		string sendWas = _sendLabel.Text;
		_sendLabel.Text = GameText.Get("report.sending");
		// Each switch that is off sends a null in place of its attachment.
		var report = ReportFacts.Build(Kinds[_kind], _text.Text, _place,
			_attach ? _jpeg : null, _attachLast ? _last : null);
		// No service is no connection: the report is kept and sent on a later run, instead of the
		// form refusing to send because of something the kid cannot see and cannot do.
		OnlineService.ReportSent got = OnlineService.Instance is { } service
			? await service.SendReport(report)
			: Keep(report);
		// The sheet may have been freed while the send was awaited; nothing after this line may
		// touch its nodes.
		if (!IsInsideTree()) return;
		_sending = false;
		// On failure the draft stays and the button gets its word back, so the kid can press Send
		// again.
		if (got.Problem != null)
		{
			_sendLabel.Text = sendWas;
			Problem(got.Problem);
			return;
		}
		// Cleared only after success; a failed send keeps the draft for the next try.
		_draft = "";
		_draftKind = 0;
		// The one send that can come between two launches: a crash file sent now is told AS sent, so
		// the next run's sweep cannot send the same news again under another number.
		if (_last != null) CrashWatch.Sent();
		MenuSound.Play("select");
		Done(got.Number);
	}

	/// <summary>
	/// Queued instead of failed, with the same result shape as a send: null number and no problem is
	/// what the form's Done already books as "kept".
	/// </summary>
	static OnlineService.ReportSent Keep(ReportRequest report)
	{
		ReportOutbox.Keep(report);
		// A null number is what Done shows as saved rather than sent.
		return new OnlineService.ReportSent(null, true, null);
	}
	void Problem(string text)
	{
		_problem.Text = text;
		_problem.Visible = true;
		MenuSound.Play("back");
	}
	void Done(long? number)
	{
		// The card keeps its place and says what happened, instead of the kid being thrown back
		// to where they were with nothing to show for it.
		foreach (Node child in _col.GetChildren()) child.QueueFree();
		_col.AddChild(number is long n
			? Head("check", GameText.Get("report.sent.title"), GameText.Format("report.sent.line", new KeywordArgs().Set("n", n.ToString(), Tone.Plain)))
			: Head("check", GameText.Get("report.saved.title"), GameText.Get("report.saved.line")));
		var row = MenuStyle.HBox(12);
		var spacer = MenuStyle.Spacer(0, 0);
		spacer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(spacer);
		var back = Button(GameText.Get("report.back"), true, out _);
		back.CustomMinimumSize = new Vector2(260, 54);
		back.Chosen += Close;
		row.AddChild(back);
		_col.AddChild(row);
		back.CallDeferred(Control.MethodName.GrabFocus);
	}
	public override void _UnhandledInput(InputEvent e)
	{
		// Everything that reaches the sheet stops here, so the screen behind never sees the key;
		// cancel, Escape or the menu button close it.
		bool close = e.IsActionPressed("ui_cancel")
		    || (e is InputEventKey { Pressed: true, Echo: false } wk && (Key)wk.Keycode == Key.Escape)
		    || Controls.Pressed(e, "menu");
		// Marked handled even when it does not close, so nothing behind the sheet sees the input.
		GetViewport().SetInputAsHandled();
		if (close) Close();
	}
	public void Close()
	{
		// Close is refused while sending, so the await in Send always finds the sheet still in the
		// tree unless something else freed it.
		if (_closing || _sending) return;
		_closing = true;
		MenuSound.Play("back");
		Tween tw = CreateTween().SetParallel();
		tw.TweenProperty(this, "modulate:a", 0f, 0.12);
		tw.Chain().TweenCallback(Callable.From(() =>
		{
			// Back to where the kid was, not to nowhere: a pad with focus lost in a freed screen is
			// one the kid has to push every way to get out of.
			if (IsInstanceValid(_returnFocus) && _returnFocus.IsVisibleInTree())
				_returnFocus.GrabFocus();
			Closed?.Invoke();
			QueueFree();
		}));
	}
}
