using System;
using System.Linq;
using Godot;
using TorsaTec.Online;

namespace TorsaTec.Game;

public partial class MenuScreen : Node
{
	// The title page: its foot, the bug, and on a fresh install the welcome card.
	private Control BuildTitleFront()
	{
		var s = SheetScale.For(this).InPoints();
		var canvas = PointsLayer(s);
		float side = s.Wide ? 24 : 16;

		// The foot holds the what's-new pill and the legal line.
		var welcome = WhatsNew.Pill(s, OpenWhatsNew);
		var legal = MenuStyle.Text(GameText.Get("menu.title.legal"),
			MenuStyle.DataMedium, s.T(12), new Color(1, 1, 1, 0.92f));
		legal.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
		legal.AddThemeConstantOverride("shadow_offset_y", 1);
		Control foot = null;
		if (s.Wide)
		{
			// The pill and the legal text sit in opposite bottom corners.
			welcome.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
			welcome.GrowVertical = Control.GrowDirection.Begin;
			welcome.OffsetLeft = side;
			welcome.OffsetBottom = -16;
			legal.HorizontalAlignment = HorizontalAlignment.Right;
			legal.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
			legal.GrowHorizontal = Control.GrowDirection.Begin;
			legal.GrowVertical = Control.GrowDirection.Begin;
			legal.OffsetRight = -28;
			legal.OffsetBottom = -22;
			canvas.AddChild(legal);
			canvas.AddChild(welcome);
		}
		else
		{
			// In portrait the pill sits above the legal line rather than beside it,
			// so a wrapped legal line cannot run behind the pill.
			var foot_box = MenuStyle.VBox(8);
			foot_box.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
			foot_box.GrowVertical = Control.GrowDirection.Begin;
			foot_box.OffsetLeft = side;
			foot_box.OffsetRight = -side;
			foot_box.OffsetBottom = -16;
			welcome.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
			legal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			foot_box.AddChild(welcome);
			foot_box.AddChild(legal);
			canvas.AddChild(foot_box);
			foot = foot_box;
		}

		// The notice sits in the top corner.
		canvas.AddChild(BuildBug(s, side));

		// The upright prompt is only for portrait without the welcome.
		if (!s.Wide && !_welcome)
			BuildUprightPrompt(canvas, s, side);

		// Cleared before the early return so a page without the welcome holds no play chip from a
		// previous build.
		_play = null;
		if (!_welcome)
			return canvas;

		// A fresh install meets the welcome, not an empty page: what the game is, its
		// parts, and the way in.
		MenuCard language = null;
		if (GameText.Choosable)
		{
			// The language card names the current language and opens settings on it.
			language = new MenuCard
			{
				Alpha = 0.94f, Stripe = false, Cursor = false,
				PadX = 12, PadY = 4, CustomMinimumSize = new Vector2(0, s.H(44)),
				Position = new Vector2(side, 20),
			};
			var row = MenuStyle.HBox(8);
			language.AddChild(row);
			row.AddChild(MenuStyle.IconRect("globe", MenuStyle.Accent, 22));
			var name = MenuStyle.Title(GameText.Language.Name, s.T(16), MenuStyle.Ink);
			name.VerticalAlignment = VerticalAlignment.Center;
			row.AddChild(name);
			language.Chosen += () => OpenSettings("language");
			canvas.AddChild(language);
		}
		// Set even when null, so the fit never measures a language card from a former page.
		_bugLang = language;

		// Stops mouse input from reaching the title behind the card.
		var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
		card.AddThemeStyleboxOverride("panel", MenuStyle.Card());
		var column = MenuStyle.VBox(0);
		card.AddChild(column);

		// The header names the screen.
		var head = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		var head_style = new StyleBoxFlat
		{
			BgColor = MenuStyle.AccentFill, AntiAliasing = true,
			ContentMarginLeft = 24, ContentMarginRight = 24, ContentMarginTop = 16, ContentMarginBottom = 16,
		};
		head_style.CornerRadiusTopLeft = head_style.CornerRadiusTopRight = MenuStyle.Radius;
		head.AddThemeStyleboxOverride("panel", head_style);
		var heading = MenuStyle.Title(GameText.Get("menu.welcome.title"),
			s.T(s.Wide ? 30 : 24), MenuStyle.OnAccent);
		// Wraps so a long translated title stays inside the card width.
		heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		head.AddChild(heading);
		column.AddChild(head);

		var body = s.Wide ? MenuStyle.Pad(24, 20, 24, 20) : MenuStyle.Pad(18, 16, 18, 16);
		column.AddChild(body);
		var box = MenuStyle.VBox(s.Wide ? 10 : 8);
		body.AddChild(box);

		// What the game is, in three lines; the online wording when there is a server.
		var online = OnlineService.Instance;
		var lead = online != null && online.HasServer
			? new[] { ("race", GameText.Get("menu.welcome.now")),
					  ("home", GameText.Get("menu.welcome.saves-online")),
					  ("account", GameText.Get("menu.welcome.devices")) }
			: new[] { ("race", GameText.Get("menu.welcome.now")),
					  ("home", GameText.Get("menu.welcome.saves")),
					  ("account", GameText.Get("menu.welcome.online")) };
		for (int i = 0; i < lead.Length; i++)
		{
			var (icon, line) = lead[i];
			var row = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			var row_style = new StyleBoxFlat
			{
				BgColor = MenuStyle.Inset, AntiAliasing = true,
				ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 9, ContentMarginBottom = 9,
			};
			row_style.SetCornerRadiusAll(10);
			row.AddThemeStyleboxOverride("panel", row_style);
			var h = MenuStyle.HBox(12);
			row.AddChild(h);
			h.AddChild(MenuStyle.IconRect(icon, MenuStyle.Accent, 20));
			var l = MenuStyle.Para(line, s.T(s.Wide ? 17 : 15), MenuStyle.Ink);
			l.VerticalAlignment = VerticalAlignment.Center;
			h.AddChild(l);
			box.AddChild(row);
		}

		box.AddChild(MenuStyle.Spacer(0, 6));
		box.AddChild(NameField(s));

		// The welcome's play is the one large thing on the page, so it reads as the
		// way in.
		_play = new FreeChip
		{
			Stripe = false, Cursor = false, PadX = 20, PadY = 6,
			Fill = 4, On = true, CustomMinimumSize = new Vector2(0, s.H(s.Wide ? 76 : 68)),
		};
		var playLabel = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		playLabel.AddChild(MenuStyle.Title(GameText.Get("menu.welcome.play"),
			s.T(s.Wide ? 36 : 30), MenuStyle.OnAccent));
		_play.AddChild(playLabel);
		_play.Chosen += PlayAsGuest;
		box.AddChild(_play);

		box.AddChild(MenuStyle.Spacer(0, 2));

		// The account row: a short line and the sign-in word.
		var access = new MenuCard
		{
			Stripe = false, Cursor = false, PadX = 12, PadY = 4, CustomMinimumSize = new Vector2(0, s.H(44)),
		};
		var saves = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		saves.Alignment = FlowContainer.AlignmentMode.Center;
		saves.AddThemeConstantOverride("h_separation", 8);
		saves.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		access.AddChild(saves);
		var saves_mark = MenuStyle.Body(GameText.Get("menu.welcome.account"),
			s.T(s.Wide ? 16 : 14), MenuStyle.Muted);
		var sign_word = MenuStyle.Title(GameText.Get("menu.trainer.sign-in"),
			s.T(s.Wide ? 18 : 16), MenuStyle.AccentText);
		foreach (var part in new[] { saves_mark, sign_word })
		{
			part.VerticalAlignment = VerticalAlignment.Center;
			saves.AddChild(part);
		}
		access.Chosen += OpenWelcomeAccount;
		box.AddChild(access);

		canvas.AddChild(card);

		if (s.Wide)
		{
			// On landscape the card sits at the right, centred vertically.
			card.CustomMinimumSize = new Vector2(470, 0);
			card.SetAnchorsPreset(Control.LayoutPreset.CenterRight);
			card.GrowHorizontal = Control.GrowDirection.Begin;
			card.GrowVertical = Control.GrowDirection.Both;
			card.OffsetRight = -74;
			card.OffsetTop = card.OffsetBottom = -10;

			// The card's real position is not final at build, so the bug is fitted
			// again whenever the card moves.
			_bugCard = card;
			// Deferred so the fit reads sizes after the layout pass that moved the card.
			card.ItemRectChanged += () => Callable.From(FitBug).CallDeferred();
		}
		else
		{
			// In portrait the card rides above the foot with a gap, so a two-line
			// legal block cannot be stepped on by the account row.
			card.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
			card.GrowVertical = Control.GrowDirection.Begin;
			card.OffsetLeft = side;
			card.OffsetRight = -side;
			card.OffsetBottom = -144;
			// The gap is the foot's 16 bottom offset, its height, and 20 more; 144 stands until
			// the foot's first resize.
			foot.Resized += () => card.OffsetBottom = -(16 + foot.Size.Y + 20);
			var logo = new TitleLogo { Anchored = false };
			canvas.AddChild(logo);
			card.ItemRectChanged += () => PlaceLogo(logo, side, card.Position.Y);
		}
		return canvas;
	}

	private Control BuildBug(SheetScale s, float side)
	{
		var bug = MenuStyle.HBox(0);
		bug.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		bug.GrowHorizontal = Control.GrowDirection.Begin;
		bug.OffsetRight = s.Wide ? -28 : -side;
		bug.OffsetTop = s.Wide ? 24 : 20;

		int live_size = s.T(s.Wide ? 15 : 11);
		var live = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		live.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = CareerTheme.FillFor(new Color("#E0414F"), Colors.White, 4.55f),
			ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 5, ContentMarginBottom = 5,
			CornerRadiusTopLeft = 8, CornerRadiusBottomLeft = 8,
		});
		var dot = new LiveDot();
		var row = MenuStyle.HBox(8);
		row.AddChild(dot);
		row.AddChild(MenuStyle.Text(GameText.Get("menu.title.on-now"),
			MenuStyle.Tracked(MenuStyle.Label, 1), live_size, Colors.White));
		live.AddChild(row);
		bug.AddChild(live);

		_bug = MenuStyle.Text("", MenuStyle.Tracked(MenuStyle.Label, 1), s.T(s.Wide ? 15 : 11), new Color("#1f2a44"));
		var message = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		message.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = new Color("#FFFFFF"), ContentMarginLeft = 14, ContentMarginRight = 14,
			ContentMarginTop = 5, ContentMarginBottom = 5,
			CornerRadiusTopRight = 8, CornerRadiusBottomRight = 8,
		});
		message.AddChild(_bug);
		bug.AddChild(message);
		_bugBox = bug;

		_bugLang = null;
		_bugCard = null;
		// Cleared here so a rebuilt title page without the welcome never fits against a card from
		// an earlier page.
		_bugRoom = s.Wide ? float.MaxValue : s.Canvas.X - 2 * side;
		_bugRight = bug.OffsetRight;
		return bug;
	}

	// Keeps the bug clear of the welcome card and the language card: where it would
	// meet the card it moves left of it, and it hides when there is no room left.
	private void FitBug()
	{
		if (_bugBox == null || !GodotObject.IsInstanceValid(_bugBox))
			return;
		if (_bugCard != null && GodotObject.IsInstanceValid(_bugCard))
		{
			var parent = _bugBox.GetParent() as Control;
			// Before the first layout the parent or card can still have no size, and fitting then
			// would place the bug against zero widths; the deferred refit after the card moves
			// covers it.
			if (parent == null || parent.Size.X <= 0 || _bugCard.Size.Y <= 0)
				return;
			var size = _bugBox.GetCombinedMinimumSize();
			var r = _bugCard.GetRect();
			// Meets when the card's top edge is less than 8 units below the bug's bottom; a card
			// lower down leaves the bug at its usual place.
			bool meets = r.Position.Y < _bugBox.OffsetTop + size.Y + 8;
			// OffsetRight is measured from the parent's right edge, so a card at X 600 in a parent
			// 1000 wide gives 600 - 12 - 1000 = -412: the bug ends 12 left of the card.
			float right = meets ? r.Position.X - 12 - parent.Size.X : _bugRight;
			_bugBox.OffsetLeft = _bugBox.OffsetRight = right;
			// Room is the bug's left edge in parent space: the right end at parent width plus the
			// negative offset, less its width.
			float room = parent.Size.X + right - size.X;
			// The bug has to clear the language card's right edge by 12; without a language card
			// it keeps 24 from the left edge.
			float needed = _bugLang != null && GodotObject.IsInstanceValid(_bugLang)
				? _bugLang.GetRect().End.X + 12 : 24;
			// A bug that does not meet the card always shows, whatever the room; only a moved bug
			// can hide.
			_bugBox.Visible = !meets || room >= needed;
			return;
		}
		// Portrait: the room set at build is the canvas width less both sides, shared with the
		// language card and its 8 gap; landscape room is float.MaxValue, so the bug always shows
		// there.
		float avail = _bugRoom
			- (_bugLang != null && GodotObject.IsInstanceValid(_bugLang)
				? _bugLang.GetCombinedMinimumSize().X + 8
				: 0);
		_bugBox.Visible = _bugBox.GetCombinedMinimumSize().X <= avail;
	}

	private Control NameField(SheetScale s)
	{
		// Subdued at rest; accented and heavier once focused.
		StyleBoxFlat Box(Color border, int width)
		{
			var b = new StyleBoxFlat
			{
				BgColor = MenuStyle.Inset, BorderColor = border,
				ContentMarginLeft = 14, ContentMarginRight = 14, AntiAliasing = true,
			};
			b.SetBorderWidthAll(width);
			b.SetCornerRadiusAll(10);
			return b;
		}

		var h = MenuStyle.VBox(4);
		_nameHint = MenuStyle.Caps(GameText.Get("menu.welcome.name"), s.T(12));
		h.AddChild(_nameHint);
		_nameField = new LineEdit
		{
			Text = Profile.HasName ? Profile.Name : "",
			PlaceholderText = Profile.DefaultName,
			MaxLength = 12,
			SelectAllOnFocus = true,
			CustomMinimumSize = new Vector2(0, s.H(s.Wide ? 52 : 48)),
			CaretBlink = true,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		_nameField.AddThemeFontOverride("font", MenuStyle.Display);
		_nameField.AddThemeFontSizeOverride("font_size", s.T(s.Wide ? 24 : 21));
		_nameField.AddThemeColorOverride("font_color", MenuStyle.Ink);
		_nameField.AddThemeColorOverride("font_placeholder_color", MenuStyle.Muted);
		_nameField.AddThemeColorOverride("caret_color", MenuStyle.Accent);
		_nameField.AddThemeStyleboxOverride("normal", Box(new Color(MenuStyle.Muted, 0.35f), 2));
		_nameField.AddThemeStyleboxOverride("focus", Box(MenuStyle.Accent, 3));
		// Submitting the field plays, and the name is taken then too.
		_nameField.TextSubmitted += _ => PlayAsGuest();
		// Any edit clears a standing refusal.
		_nameField.TextChanged += _ => NameHint(null);
		h.AddChild(_nameField);
		return h;
	}

	// The hint shows a refusal in its place; no text sets it back to the usual word.
	private void NameHint(string problem)
	{
		if (_nameHint == null || !GodotObject.IsInstanceValid(_nameHint))
			return;
		// Null brings back the usual label and drops the bad-text colour; any text is shown in
		// capitals in the refusal colour.
		_nameHint.Text = (problem ?? GameText.Get("menu.welcome.name")).ToUpperInvariant();
		if (problem != null)
			_nameHint.AddThemeColorOverride("font_color", MenuStyle.BadText);
		else
			_nameHint.RemoveThemeColorOverride("font_color");
	}

	// Reads only what the field holds. True is "no objection, move on", which an
	// empty field is even when there is no name at all yet: the default name is then
	// what the trainer is. A refusal keeps the trainer on the screen.
	private bool TakeWelcomeName()
	{
		if (_nameField == null || !GodotObject.IsInstanceValid(_nameField))
			return true;
		var name = _nameField.Text.Trim();
		// Trimmed empty input and the unchanged current name pass without a rules check, a write
		// or a rename.
		if (name.Length == 0 || Profile.HasName && name == Profile.Name)
			return true;
		if (!NameRules.Allowed(name))
		{
			MenuSound.Play("back");
			NameHint(GameText.Get("menu.trainer.name-not-allowed"));
			_nameField.GrabFocus();
			return false;
		}
		Profile.Name = name;
		// Pushed now rather than at sign-in: signing in afterwards takes the name
		// off the account, and this one would never have reached it.
		var online = OnlineService.Instance;
		// Only with a server and a signed-in session; otherwise the name stays local.
		if (online != null && online.HasServer && online.SignedIn)
			online.Rename(Profile.Name);
		RefreshChip();
		return true;
	}

	// Welcome's Play takes the name and enters the game. The first time through the
	// install is marked as welcomed, and that mark stays, so the welcome does not
	// come back.
	private void PlayAsGuest()
	{
		if (!_atTitle)
			return;
		// Read before the name is taken, because taking it can change what counts as a first
		// launch.
		bool first = FirstLaunch;
		// A refused name returns before the welcomed mark, so the welcome stays until a name is
		// accepted or the field is left empty.
		if (!TakeWelcomeName())
			return;
		if (first)
			Profile.Write("welcomed", true, "trainer");
		// The first page opens on its first card after the welcome.
		if (_pages.Count > 0)
			_pages[0].LastCard = 0;
		StartFromTitle();
	}

	// The welcome's sign-in: notes who is signed in and whether the account is kept,
	// so a change can be recognised once the account page is done.
	private void OpenWelcomeAccount()
	{
		// The snapshot is compared later by WelcomeSignedIn; opening the account page again
		// replaces it.
		_welcomeBefore = (WelcomeTrainer(), WelcomeKept());
		OpenAccount();
	}

	private static string WelcomeTrainer()
	{
		var online = OnlineService.Instance;
		return online != null && online.HasServer && online.SignedIn ? online.TrainerId : null;
	}

	private static bool WelcomeKept()
	{
		var online = OnlineService.Instance;
		if (online != null && online.HasServer && online.SignedIn
			&& online.Account is { } a)
			return a.Linked.Any(p => p == "password" || Providers.All.Contains(p));
		return false;
	}

	// Whether the welcome's sign-in has brought a kept account or a different
	// trainer; if so the title is finished once, deferred.
	private bool WelcomeSignedIn()
	{
		// Only a pending snapshot counts, and it is cleared before the deferred finish, so a
		// single sign-in finishes the title at most once.
		if (!_atTitle || !_welcome || _leaving || _welcomeBefore is not { } before)
			return false;
		var trainer = WelcomeTrainer();
		if (trainer == null)
			return false;
		// A keep counts only as a change from not kept to kept.
		bool account_arrived = !before.kept && WelcomeKept();
		// A different trainer counts only when someone was signed in before; signing in from
		// nobody is caught by the kept check alone.
		bool restored = before.trainer != null && trainer != before.trainer;
		if (!account_arrived && !restored)
			return false;
		_welcomeBefore = null;
		Callable.From(FinishWelcomeSignIn).CallDeferred();
		return true;
	}

	private void FinishWelcomeSignIn()
	{
		// Rechecked because the page may have left, opened a modal or left the tree between
		// scheduling and this call.
		if (!_atTitle || _leaving || _modal != null || !IsInsideTree())
			return;

		// Another device may have saved while this title stayed open, so refresh
		// before going on.
		if (_refreshWanted)
			RefreshHome();

		bool first = FirstLaunch;
		var account = OnlineService.Instance?.Account;
		// A real account name wins over the field, and is taken only when the profile has no name
		// of its own; a default account name falls back to the field, whose refusal halts here.
		if (account != null && !Profile.IsDefault(account.Name))
		{
			if (!Profile.HasName)
			{
				Profile.TakeServerName(account.Name);
				RefreshChip();
			}
		}
		else if (!TakeWelcomeName())
		{
			return;
		}

		if (first)
			Profile.Write("welcomed", true, "trainer");
		if (_pages.Count > 0)
			_pages[0].LastCard = 0;
		StartFromTitle();
	}

	// What's new, from the title's pill.
	public void OpenWhatsNew()
	{
		// A second what's-new sheet is never stacked, and none opens while the page is leaving.
		if (_modal is WhatsNewSheet || _leaving)
			return;
		OpenModal(new WhatsNewSheet(this));
	}
}
