using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;
using static TorsaTec.Game.MenuStyle;

namespace TorsaTec.Game;

/// The play menu — five cards: the live race, team trials, free race,
/// friend races and the cup. Free race sits in the middle: it's the one
/// players expect first, and it works without an account.
public partial class RacePage : MenuPage
{
	SheetScale _s;
	MenuCard _free;
	MenuCard _cup;
	MenuCard _trials;
	MenuCard _friends;
	MenuCard? _course;
	MenuCard _live;

	int T(int size) => _s.T(size);

	public override void Build()
	{
		_s = Menu.PageScale;
		LoadHall();
		if (Menu.Rail)
		{
			BuildRail();
			return;
		}
		var row = _s.Wide ? (Container)MenuStyle.HBox(16) : MenuStyle.VBox(12);
		if (_s.Wide)
		{
			row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			AddChild(row);
		}
		else
		{
			_scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
			_scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			AddChild(_scroll);
			row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			row.SizeFlagsVertical = SizeFlags.ExpandFill;
			_scroll.AddChild(row);
		}
		_live = Card(row, LiveChosen);
		_trials = Card(row, () => Online(TrialsChosen));
		_free = Card(row, FreeChosen);
		_friends = Card(row, () => Online(() => OpenFriends()));
		_cup = Card(row, () => Online(CupChosen));
		// With the online sections locked, focus starts on the free race card.
		if (Locked) LastCard = Cards.IndexOf(_free);
		FillLive();
		FillTrials();
		FillFree();
		FillFriends();
		FillCup();
	}

	/// Every online section unlocks once the hall holds a racer.
	bool Locked => _hall.Count == 0;
	IReadOnlyList<HallEntry> _hall = Array.Empty<HallEntry>();
	public override void OnShow()
	{
		Menu.Backdrop(0.14f);
		Menu.ShowCourse(Menu.Featured.Key);
		// A problem kept from a failed load would otherwise show instead of the loading text on
		// the retry.
		if (_teamNow == null) _teamProblem = null;
		if (_cupNow == null) _cupProblem = null;
		if (TrialServer != null && !Locked)
		{
			if (_teamNow == null) LoadTeam();
			if (_cupNow == null) LoadCup();
			LoadFriends();
		}
		// The live card is fetched even with an empty hall; it only needs the account.
		if (TrialServer != null) LoadLive();
		var back = TrialLaunch.TakeBack();
		// Coming back from a trial launch, focus lands on the card that launched it: the cup for
		// "cup", Trials otherwise.
		if (back != null) (back == "cup" ? _cup : _trials).CallDeferred(Control.MethodName.GrabFocus);
		var live = LiveLaunch.TakeBack();
		if (live != null)
		{
			_live.CallDeferred(Control.MethodName.GrabFocus);
			// Deferred so the page is fully shown before the live sheet opens over it.
			Callable.From(() => OpenLive(live == "again")).CallDeferred();
		}
		if (FriendLaunch.TakeBack())
		{
			_friends.CallDeferred(Control.MethodName.GrabFocus);
			Callable.From(() => OpenFriends()).CallDeferred();
		}
	}

	public override void OnHide() => Menu.Backdrop(1f);

	protected override void OnFocused(MenuCard card)
	{
		// The cup card previews its own course; every other card the featured one.
		Menu.ShowCourse((card == _cup ? _cupNow?.Course : null) ?? Menu.Featured.Key);
		// Deferred so the scroll sees the card's settled position.
		if (_scroll != null)
			Callable.From(() => _scroll.EnsureControlVisible((Control)card)).CallDeferred();
	}

	double _tick;
	readonly List<(Godot.Label Label, Func<string> Text)> _clocks = new();
	public override void _Process(double delta)
	{
		TickLive(delta);
		_tick += delta;
		// The counter is reset to zero rather than reduced by one, so labels refresh about once a
		// second without catching up missed ticks.
		if (_tick < 1) return;
		_tick = 0;
		foreach (var (label, text) in _clocks)
			if (GodotObject.IsInstanceValid(label)) label.Text = text().ToUpperInvariant();
	}

	MenuCard Card(Container row, Action chosen)
	{
		var card = Track(new MenuCard
		{
			Alpha = 0.97f,
			PadX = _s.Wide ? 20 : 16,
			PadY = _s.Wide ? 20 : 14,
			Cursor = false,
		});
		card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		card.SizeFlagsStretchRatio = 1f;
		if (!_s.Wide) card.SizeFlagsVertical = SizeFlags.ExpandFill;
		// On the rail every card keeps at least the readable width.
		if (Menu.Rail) card.CustomMinimumSize = new Vector2(RailCard * _s.Px, 0);
		card.Chosen += chosen;
		row.AddChild(card);
		return card;
	}
	/// The narrowest a rail card starts out, before the row is measured.
	const float RailCard = 236;
	ScrollContainer? _scroll;
	MenuCard? _waiting;
	/// Each surface has its own shape — free race is a preview for a race
	/// this machine runs, Live is a count, Trials a team. The card has to say
	/// which.
	sealed class Face
	{
		public string Title = "";
		public string Tag = "";
		public Control? Picture;
		public readonly List<Control> Chips = new();
		public Control? Extra;
		public string? Button;
		public string? Foot;
		public Color? FootInk;
		public bool Locked;
	}
	void Lay(MenuCard card, Face f)
	{
		// Children are detached before QueueFree because freeing waits for the end of the frame;
		// left attached, the old content would share the layout with the new until then.
		foreach (var child in card.GetChildren())
		{
			card.RemoveChild(child);
			child.QueueFree();
		}
		// Countdown chips belong to the card that owned them — a rebuild
		// otherwise keeps ticking labels that are no longer on screen.
		_clocks.RemoveAll(c => !GodotObject.IsInstanceValid(c.Label)
			|| card.IsAncestorOf(c.Label) || c.Label.IsQueuedForDeletion());
		var outer = MenuStyle.VBox(_s.Wide ? 12 : 8);
		// Narrow tiles stack, so their content keeps its own height.
		if (!_s.Wide) outer.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		card.AddChild(outer);
		var head = MenuStyle.HBox(8);
		outer.AddChild(head);
		Control? chips = null;
		if (f.Chips.Count > 0)
		{
			var wrap = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
			wrap.AddThemeConstantOverride("h_separation", 6);
			wrap.AddThemeConstantOverride("v_separation", 6);
			foreach (var chip in f.Chips) wrap.AddChild(chip);
			chips = wrap;
		}
		var foot = f.Foot == null ? null : MenuStyle.Body(
			f.Foot, T(_s.Wide ? 15 : 13), f.FootInk ?? Ink);
		if (foot != null) foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		var lockIcon = f.Locked ? MenuStyle.IconRect("lock", Light, 22) : null;
		if (lockIcon != null) lockIcon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		if (_s.Wide)
		{
			var tag = MenuStyle.Caps(f.Tag, T(13));
			tag.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			head.AddChild(tag);
			if (lockIcon != null) head.AddChild(lockIcon);
			var heading = MenuStyle.Title(f.Title, 30);
			heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			outer.AddChild(heading);
			// The picture and the chips share the flexible region of the card.
			var stack = MenuStyle.VBox(12);
			stack.SizeFlagsVertical = SizeFlags.ExpandFill;
			// A locked section is dimmed behind its lock.
			if (f.Locked) stack.Modulate = new Color(1, 1, 1, 0.45f);
			outer.AddChild(stack);
			if (f.Picture != null) stack.AddChild(f.Picture);
			if (chips != null) stack.AddChild(chips);
			if (f.Extra != null) outer.AddChild(f.Extra);
			// A foot text takes the button's place; the card never shows both.
			if (foot != null) outer.AddChild(foot);
			else if (f.Button != null) outer.AddChild(Pill(f.Button));
		}
		else
		{
			// Below the wide breakpoint the mark and the name are the whole head.
			var title = Fit(MenuStyle.Title(f.Title, T(24)));
			title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			title.VerticalAlignment = VerticalAlignment.Center;
			head.AddChild(title);
			// The lock is the cue on a narrow tile, same as on a wide one.
			if (lockIcon != null) head.AddChild(lockIcon);
			else if (f.Button != null && foot == null) head.AddChild(Pill(f.Button));
			if (foot != null) outer.AddChild(foot);
			if (chips != null) outer.AddChild(chips);
			if (f.Extra != null) outer.AddChild(f.Extra);
			if (f.Picture != null)
			{
				// The narrow card dims only the picture, since there is no shared stack to dim.
				if (f.Locked) f.Picture.Modulate = new Color(1, 1, 1, 0.45f);
				outer.AddChild(f.Picture);
			}
		}
	}
	static Color Bad => MenuStyle.BadText;

	static Label Fit(Label l)
	{
		l.ClipText = true;
		l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		return l;
	}
	Control Pill(string text)
	{
		var pill = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		pill.CustomMinimumSize = new Vector2(0, _s.Wide ? 50 : 36);
		pill.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var style = new StyleBoxFlat { BgColor = AccentFill, AntiAliasing = true,
			ContentMarginLeft = 14, ContentMarginRight = 14 };
		style.SetCornerRadiusAll(10);
		pill.AddThemeStyleboxOverride("panel", style);
		var label = MenuStyle.Title(text, T(_s.Wide ? 20 : 15), OnAccent);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.VerticalAlignment = VerticalAlignment.Center;
		pill.AddChild(label);
		return pill;
	}
	/// Countdown chips carry a clock, so the text they show is refreshed
	/// every second while the page runs.
	Control Chip(string text, Color fill, Color ink, Func<string>? clock = null)
	{
		var chip = MenuStyle.Chip(text, fill, ink, T(_s.Wide ? 14 : 12), MenuStyle.Data);
		if (clock != null) _clocks.Add((chip.GetChild<Label>(0), clock));
		return chip;
	}
	Control Soft(string text, Func<string>? clock = null) => Chip(text, Inset, Ink, clock);
	/// Several portraits seen as a group. On a wide card they flow into the
	/// given number of columns; on a narrow one they sit in a single row at
	/// the upright size.
	Control Portraits(IEnumerable<(Species? species, bool shiny)> racers, int columns, int well, int upright)
	{
		// On a narrow card 99 columns keep every portrait in one row.
		var grid = new GridContainer { Columns = _s.Wide ? columns : 99, MouseFilter = Control.MouseFilterEnum.Ignore };
		grid.AddThemeConstantOverride("h_separation", _s.Wide ? 10 : 6);
		grid.AddThemeConstantOverride("v_separation", 10);
		var size = _s.Wide ? well : upright;
		foreach (var (species, shiny) in racers)
			grid.AddChild(Well(MenuStyle.Portrait(species, size * 4 / 5, shiny), size));
		return grid;
	}
	/// A centred glyph for the wide hero, and a small one for the narrow card.
	Control Big(string icon, Color color)
	{
		var holder = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
			CustomMinimumSize = new Vector2(0, _s.Wide ? 180 : 0) };
		if (!_s.Wide) holder.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		holder.AddChild(MenuStyle.IconRect(icon, color, _s.Wide ? 110 : 46));
		return holder;
	}
	static readonly Color Gold = new("f3b43a");

	// ---- Free race ----

	Face? Closed(string title, Control picture)
	{
		// An open section gets no closed face; a locked one asks for a racer, a signed-out one
		// asks for sign-in.
		if (!Locked && TeamOnline) return null;
		return new Face
		{
			Title = title, Tag = GameText.Get("menu.online"), Picture = picture,
			Locked = Locked,
			Foot = Locked ? GameText.Get("menu.race.locked") : GameText.Get("menu.race.sign-in"),
			FootInk = Locked ? null : MenuStyle.AccentText,
		};
	}
	void Online(Action open)
	{
		if (Locked) return;
		// Without the account or sample, any online card leads to Menu.OpenTrainer instead of its
		// section.
		if (!TeamOnline) Menu.OpenTrainer(true);
		else open();
	}
	void FillFree()
	{
		var c = Menu.Featured;
		var f = new Face { Tag = GameText.Get("menu.race.offline") };
		if (_hall.Count > 0)
		{
			f.Title = GameText.Get("free-race.title");
			f.Picture = Portraits(_hall.Take(_s.Wide ? 6 : 5)
				.Select(h => (Menu.Pack.FindSpecies(h.Species), h.Shiny)), 3, 78, 52);
			f.Button = GameText.Get("menu.race.go");
		}
		else
		{
			// No racers yet: the card offers to watch a free race instead.
			f.Title = GameText.Get("menu.race.watch-title");
			f.Picture = Big("race", Accent);
			f.Button = GameText.Get("menu.watch");
		}
		// What this machine will run: the course preview, which opens the
		// course picker. On the narrow card it is laid out as a single row.
		if (_course != null) Cards.Remove(_course);
		_course = new MenuCard { Stripe = false, Cursor = false, PadX = 12, PadY = 6,
			CustomMinimumSize = new Vector2(0, _s.H(44)) };
		var spin = Menu.Pack.Courses.FirstOrDefault(x => x.Key == c.Key);
		var thumb = spin == null ? null : new CourseThumb { Course = spin,
			Width = 1.6f, Pad = 2, Edge = Ink, Shadow = false,
			CustomMinimumSize = new Vector2(66, 40), SizeFlagsVertical = SizeFlags.ShrinkCenter };
		var chevron = MenuStyle.IconRect("swap", Accent, 20);
		chevron.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var info = MenuStyle.VBox(0);
		info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		info.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var detail = GameText.Format("menu.race.course", new KeywordArgs()
			.Set("course", c.Title, Tone.Plain)
			.Set("length", c.Length.ToString("N0", CultureInfo.InvariantCulture), Tone.Plain));
		Label line;
		if (_s.Wide)
		{
			// The wide card wraps to two lines; non-breaking spaces keep the
			// separator and the length's unit with the text before them.
			var top = MenuStyle.VBox(4);
			_course.AddChild(top);
			var head = MenuStyle.HBox(10);
			top.AddChild(head);
			if (thumb != null) head.AddChild(thumb);
			head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill,
				MouseFilter = Control.MouseFilterEnum.Ignore });
			head.AddChild(chevron);
			top.AddChild(info);
			var card = detail.Replace(" · ", "\u00a0· ");
			var sp = card.LastIndexOf(' ');
			// Only a last space that follows a digit is joined, so a detail not ending in a number
			// and unit is left as it is.
			if (sp > 0 && char.IsDigit(card[sp - 1])) card = card[..sp] + "\u00a0" + card[(sp + 1)..];
			line = MenuStyle.Body(card, T(15), Ink);
			line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			line.MaxLinesVisible = 2;
		}
		else
		{
			var body = MenuStyle.HBox(10);
			_course.AddChild(body);
			if (thumb != null) body.AddChild(thumb);
			body.AddChild(info);
			body.AddChild(chevron);
			// The text can shrink to fit the row but never below 11 or the scale's floor.
			line = MenuStyle.FitWidth(MenuStyle.Body(detail, T(15), Ink), Math.Max(11, _s.TextFloor));
			line.VerticalAlignment = VerticalAlignment.Center;
		}
		line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		info.AddChild(line);
		if (spin != null) info.AddChild(CoursePicker.TurnLine(spin, Math.Max(11, T(13)), CourseWords.Short(spin), null));
		_course.Chosen += OpenPicker;
		Cards.Add(_course);
		f.Extra = _course;
		Lay(_free, f);
	}

	void Watch() => Menu.WatchFreeRace(Menu.Featured);
	void FreeChosen()
	{
		if (_hall.Count > 0) OpenSetup();
		else Watch();
	}
	/// The course a player asked for — it becomes the featured one and is saved.
	public void OpenPicker()
	{
		var picker = new CoursePicker { Current = Menu.Featured,
			Close = Menu.CloseModal, Pack = Menu.Pack };
		picker.Picked += c =>
		{
			Menu.Featured = c;
			Menu.ShowCourse(c.Key);
			// Only the course changes; the rest of the saved free race settings are kept.
			FreeRaceFile.Save(FreeRaceFile.Load() with { Course = c.Key });
			MenuSheet.Dismiss(picker);
			FillFree();
			_free.CallDeferred(Control.MethodName.GrabFocus);
		};
		Menu.OpenModal(picker);
	}

	// ---- Online surfaces; each needs the account. ----

	CupNow? _cupNow;
	string? _cupProblem;
	bool _cupLoading;

	void FillCup()
	{
		var title = GameText.Get("cup.title");
		var picture = Big("trophy", Gold);
		var face = Closed(title, picture) ?? new Face { Title = title,
			Tag = GameText.Get("menu.online"), Picture = picture };
		// Closed returns null exactly when the section is open, i.e. the hall holds a racer and
		// the account or sample is online.
		if (Closed(title, picture) == null && _cupNow is { } now)
		{
			var runs = now.Runs;
			face.Chips.Add(Soft(CupIn(runs), () => CupIn(runs)));
			if (now.Place is { } place)
				face.Chips.Add(Soft(GameText.Format("menu.race.cup-place", new KeywordArgs()
					.Set("place", GameText.Ordinal(place), Tone.Plain)), null));
			var how = MenuStyle.Body(GameText.Format("menu.race.cup-how", new KeywordArgs()
				.Set("n", now.Field.ToString(CultureInfo.InvariantCulture), Tone.Plain)),
				T(_s.Wide ? 15 : 13), Light);
			how.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			face.Extra = how;
			// With a last cup race on record the card offers to watch it; otherwise it points at
			// setting the team.
			face.Button = now.Last != null ? GameText.Get("cup.watch-last")
				: GameText.Get("team-trials.set-team");
		}
		else if (Closed(title, picture) == null)
		{
			face.Foot = _cupProblem ?? GameText.Get("menu.loading");
			if (_cupProblem != null) face.FootInk = Bad;
		}
		Lay(_cup, face);
	}
	static string CupIn(DateTimeOffset at) => GameText.Format("menu.race.cup-in", new KeywordArgs()
		.Set("time", MenuWords.Countdown(at), Tone.Plain));
	async Task LoadCup()
	{
		// The sample blocks every server load, so staged data is never overwritten by a reply.
		if (_cupLoading || _teamSample) return;
		if (TrialServer is not { } service) return;
		_cupLoading = true;
		var (cup, problem) = await service.Cup();
		_cupLoading = false;
		// The page can be freed while the request is awaited, so nothing is touched after that.
		if (!GodotObject.IsInstanceValid(this)) return;
		(_cupNow, _cupProblem) = (cup, problem);
		FillCup();
		// The preview follows the cup only if the cup card still has focus when the reply arrives.
		if (_cup.HasFocus() && cup != null) Menu.ShowCourse(cup.Course);
	}
	void CupChosen()
	{
		// Without a last race the card opens the team sheet instead, and does nothing while no cup
		// has loaded.
		if (_cupNow?.Last is { } last) Menu.Leave(() => TrialLaunch.ToCup(Menu, last));
		else if (_cupNow != null) TrialsChosen();
	}

	FriendCodeInfo[]? _codes;
	FriendRaceInfo[]? _friendRaces;
	bool _friendsLoading;

	void FillFriends()
	{
		var title = GameText.Get("friends.title");
		var online = !Locked && TeamOnline;
		// The most recently updated code is the one shown.
		var card = online ? _codes?
			.OrderByDescending(c => c.Updated).FirstOrDefault()?.Code : null;
		var row = _s.Wide ? (Container)MenuStyle.VBox(12) : MenuStyle.HBox(10);
		// The dotted placeholder shows while offline or before the codes arrive; an empty list
		// once loaded reads as having no code.
		row.AddChild(CodeBox(card ?? (online && _codes != null
			? GameText.Get("menu.race.no-code") : "PD-····")));
		// Only races the player made with an id above the last one seen count as new; the sample
		// counts every race.
		var seen = _teamSample ? 0 : HomeSeen.FriendRace;
		var fresh = online ? _friendRaces?
			.Where(r => r.Maker && r.Id > seen).OrderByDescending(r => r.Id).ToList() : null;
		if (fresh is { Count: > 0 } raced)
		{
			var have = raced[0];
			var line = MenuStyle.HBox(10);
			line.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			var face = MenuStyle.Portrait(Menu.Pack.FindSpecies(have.OpponentSpecies), _s.Wide ? 46 : 36);
			face.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			line.AddChild(face);
			var name = Fit(MenuStyle.Body(GameText.Format("menu.race.raced", new KeywordArgs()
				.Set("friend", have.Opponent, Tone.Plain)), T(_s.Wide ? 16 : 13), Ink));
			name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			name.VerticalAlignment = VerticalAlignment.Center;
			line.AddChild(name);
			// The count chip appears only when more than one race is new.
			if (raced.Count > 1) line.AddChild(Soft(raced.Count.ToString(CultureInfo.InvariantCulture)));
			row.AddChild(line);
		}
		Lay(_friends, Closed(title, row) ?? new Face { Title = title,
			Tag = GameText.Get("menu.online"), Picture = row,
			Button = GameText.Get("friends.share") });
	}
	Control CodeBox(string code)
	{
		var box = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
			SizeFlagsVertical = SizeFlags.ShrinkCenter };
		var style = new StyleBoxFlat { BgColor = Inset, AntiAliasing = true };
		style.SetContentMarginAll(_s.Wide ? 16 : 8);
		style.SetCornerRadiusAll(12);
		box.AddThemeStyleboxOverride("panel", style);
		var stack = MenuStyle.VBox(4);
		box.AddChild(stack);
		if (_s.Wide)
		{
			var head = MenuStyle.Caps(GameText.Get("menu.race.your-code"), 12);
			head.HorizontalAlignment = HorizontalAlignment.Center;
			stack.AddChild(head);
		}
		var number = MenuStyle.Number(code, T(_s.Wide ? 32 : 18), Ink);
		number.HorizontalAlignment = HorizontalAlignment.Center;
		stack.AddChild(number);
		return box;
	}
	async Task LoadFriends()
	{
		if (_friendsLoading || _teamSample) return;
		if (TrialServer is not { } service) return;
		_friendsLoading = true;
		// Both lists are requested at once.
		var codesTask = service.MyFriendCodes();
		var racesTask = service.FriendRaceList();
		var (codes, _) = await codesTask;
		var (raced, _) = await racesTask;
		_friendsLoading = false;
		if (!GodotObject.IsInstanceValid(this)) return;
		// A failed request returns null and leaves the list held before in place.
		if (codes != null) _codes = codes;
		if (raced != null) _friendRaces = raced;
		FillFriends();
	}
	public void OpenFriends(string? fake = null)
	{
		var sheet = new RaceFriendSheet(Menu, _hall, fake);
		// Deferred so the sheet finishes raising the event before the setup opens; closing the
		// setup reopens the friends sheet with the same staging argument.
		sheet.ChangePicks += () => Callable.From(() =>
		{
			if (_hall.Count > 0) OpenSetup(closed: () => OpenFriends(fake));
		}).CallDeferred();
		sheet.TreeExited += () =>
		{
			// The sheet can outlive the page; a page that has left the tree is not rebuilt.
			if (!IsInsideTree()) return;
			FillFriends();
			LoadFriends(); // a race may have been used up from the sheet
		};
		Menu.OpenModal(sheet);
	}

	void LoadHall() => _hall = HallRacers.Racers(Menu.Pack, CareerFiles.ReadCollection());

	public void OpenSetup(int swap = -1, bool go = false, Action? closed = null)
	{
		// The setup needs at least one racer; with an empty hall it never opens.
		if (_hall.Count == 0) return;
		var sheet = new FreeRaceSheet(Menu, _hall, FreeRaceFile.Load()) { OpenSwap = swap, AutoGo = go };
		sheet.CourseChanged += c =>
		{
			// A course picked in the setup becomes the featured one but is not saved here.
			Menu.Featured = c;
			Menu.ShowCourse(c.Key);
		};
		sheet.TreeExited += () =>
		{
			// A setup opened on behalf of another sheet returns to it, unless a
			// race is starting; otherwise the free race card is refreshed.
			if (closed != null && IsInsideTree() && !sheet.Going)
				Callable.From(closed).CallDeferred();
			else if (IsInsideTree())
			{
				FillFree();
				if (IsVisibleInTree()) _free.CallDeferred(Control.MethodName.GrabFocus);
			}
		};
		Menu.OpenModal(sheet);
	}

	// ---- Live: join the race on the server's clock ----

	double _liveAge;
	const double LiveEvery = 20;
	LiveNow? _liveNow;
	string? _liveProblem;
	bool _liveLoading, _liveSample;

	void FillLive()
	{
		var title = GameText.Get("live.title");
		var picture = MenuStyle.VBox(_s.Wide ? 12 : 6);
		var flag = MenuStyle.HBox(8);
		flag.AddChild(LiveOverlay.LiveChip(T(11)));
		picture.AddChild(flag);
		if (!TeamOnline && !_liveSample)
		{
			Lay(_live, new Face { Title = title, Tag = GameText.Get("menu.online"), Picture = picture,
				Foot = GameText.Get("menu.race.sign-in"), FootInk = MenuStyle.AccentText });
			return;
		}
		if (_liveNow is { } now)
		{
			// The wide card shows how many are racing; both show the course.
			if (_s.Wide)
			{
				var well = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
				var wellStyle = new StyleBoxFlat { BgColor = Inset, AntiAliasing = true };
				wellStyle.SetContentMarginAll(12);
				wellStyle.SetCornerRadiusAll(10);
				well.AddThemeStyleboxOverride("panel", wellStyle);
				var wellBody = MenuStyle.VBox(0);
				wellBody.AddChild(MenuStyle.Number(now.Racing.ToString(CultureInfo.InvariantCulture),
					T(40), AccentText));
				var wellWord = MenuStyle.Body(GameText.Format("live.card.racing", now.Racing),
					T(14), Light);
				wellWord.AutowrapMode = TextServer.AutowrapMode.WordSmart;
				wellBody.AddChild(wellWord);
				well.AddChild(wellBody);
				picture.AddChild(well);
			}
			// An unknown course key is shown as the key itself.
			var course = CourseInfo.Get(now.Course)?.Title ?? now.Course;
			// A caption over what it names.
			var courseLine = MenuStyle.VBox(2);
			courseLine.AddChild(MenuStyle.Caps(GameText.Get("live.card.hour"), T(11)));
			var courseName = MenuStyle.Body(course, T(_s.Wide ? 17 : 14), Ink);
			courseName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			courseLine.AddChild(courseName);
			picture.AddChild(courseLine);
		}
		var face = new Face { Title = title, Tag = GameText.Get("menu.online"), Picture = picture,
			Button = GameText.Get("live.card.go") };
		if (_liveNow == null)
		{
			face.Foot = _liveProblem ?? GameText.Get("menu.loading");
			if (_liveProblem != null) face.FootInk = Bad;
		}
		// The chip starts with empty text and is filled by its clock on the next one-second tick,
		// so it can stay blank for up to a second after a rebuild.
		if (_liveNow is { GateCloses: > 0 } gate) face.Chips.Add(Soft("",
			() => LiveGate(gate)));
		Lay(_live, face);
	}
	string LiveGate(LiveNow now)
	{
		// GateCloses is in Unix milliseconds; the difference becomes seconds, e.g. a gate 24,000
		// ms ahead gives 24.0. Zero or less reads as closed.
		var left = (now.GateCloses - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0;
		return left > 0 ? GameText.Format("live.card.gate", new KeywordArgs()
			.Set("time", LiveSheet.Countdown(left), Tone.Plain)
			.Set("n", now.InGate.ToString(CultureInfo.InvariantCulture), Tone.Plain))
			: GameText.Get("live.card.gate-closed");
	}
	async Task LoadLive()
	{
		if (_liveLoading || _teamSample) return;
		if (TrialServer is not { } service) return;
		_liveLoading = true;
		var (now, problem) = await service.LiveNow();
		_liveLoading = false;
		// The age is reset whether or not the fetch worked, so a failed fetch also waits the full
		// LiveEvery seconds before the next try.
		_liveAge = 0;
		if (!GodotObject.IsInstanceValid(this)) return;
		// A failed refresh keeps the last good count on the card; the problem text only appears
		// while no count has ever arrived.
		if (now != null) _liveNow = now;
		_liveProblem = now == null ? problem : null;
		FillLive();
	}
	/// While the page is visible the live count is fetched again every
	/// LiveEvery seconds.
	void TickLive(double delta)
	{
		// Hidden or signed out, the age does not grow, so a page shown again waits a full interval
		// after its OnShow fetch.
		if (!IsVisibleInTree() || TrialServer == null) return;
		_liveAge += delta;
		// While a fetch is in flight the age keeps growing and LoadLive is called every frame, but
		// _liveLoading turns those calls away until the reply resets the age.
		if (_liveAge >= LiveEvery) LoadLive();
	}

	void LiveChosen()
	{
		if (!TeamOnline) Menu.OpenTrainer(true);
		else OpenLive();
	}
	public void OpenLive(bool again = false, bool repick = false, string? fake = null, string? join = null)
	{
		// "out" skips the staging and opens the sheet as normal.
		if (fake != null && fake != "out")
		{
			// A staged count on the featured course, without a server;
			// "card" stops at the card itself.
			_liveSample = true;
			// The staged gate closes 24 seconds from now, so the countdown chip has something to
			// count.
			_liveNow = new LiveNow(14, Menu.Featured.Key, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 24_000, 6, 23, 7);
			FillLive();
			if (fake == "card") return;
		}
		var sheet = new LiveSheet(Menu, _hall, again, repick, fake, join);
		sheet.ChangePicks += () => Callable.From(() =>
		{
			if (_hall.Count > 0) OpenSetup(closed: () => OpenLive(repick: true));
		}).CallDeferred();
		sheet.ChangeCourse += () => Callable.From(() =>
		{
			var picker = new CoursePicker { Current = Menu.Featured,
				Close = () => { Menu.CloseModal(); OpenLive(); },
				Pack = Menu.Pack };
			picker.Picked += c =>
			{
				// With no live line open the choice is not sent, but the sheet still reopens.
				LiveLine.Current?.Send(new LiveSetCourse(c.Key));
				MenuSheet.Dismiss(picker);
				OpenLive();
			};
			Menu.OpenModal(picker);
		}).CallDeferred();
		sheet.TreeExited += () => { if (IsInsideTree()) LoadLive(); };
		Menu.OpenModal(sheet);
	}

	// ---- Team Trials ----

	TeamTrialsNow? _teamNow;
	TeamRacer[]? _teamRacers;
	string? _teamProblem;
	bool _teamLoading;
	bool _teamSample;

	void BuildRail()
	{
		// Every section in one row, scrolling sideways when they don't all fit.
		_scroll = new ScrollContainer { VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Auto };
		_scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_scroll);
		var row = MenuStyle.HBox((int)Math.Round(10 * _s.Px));
		row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.SizeFlagsVertical = SizeFlags.ExpandFill;
		_scroll.AddChild(row);
		// Card widths depend on the scroll's width, so they are recomputed on every resize.
		_scroll.Resized += FitRailCards;
		_free = Card(row, FreeChosen);
		_live = Card(row, LiveChosen);
		if (Locked)
		{
			_trials = Unseen();
			_friends = Unseen();
			_cup = Unseen();
			_waiting = Waiting(row);
			LastCard = Cards.IndexOf(_free);
		}
		else
		{
			_trials = Card(row, () => Online(TrialsChosen));
			_friends = Card(row, () => Online(() => OpenFriends()));
			_cup = Card(row, () => Online(CupChosen));
		}
		FillLive();
		FillTrials();
		FillFree();
		FillFriends();
		FillCup();
	}
	/// Up to three visible cards share the rail's width; more than that
	/// scroll at two and a half cards to the screen.
	void FitRailCards()
	{
		if (_scroll == null || _scroll.GetChildCount() == 0
			|| _scroll.GetChild(0) is not HBoxContainer row) return;
		var cards = row.GetChildren(false).OfType<MenuCard>().Where(c => c.Visible).ToList();
		if (cards.Count == 0) return;
		float gap = row.GetThemeConstant("separation");
		// Up to three cards split the width, e.g. 3 cards, 1000 wide, gap 10: (1000 - 20) / 3 ≈
		// 326.7, never below 180 px scaled. More than three: (1000 - 20) / 2.5 = 392, clamped to
		// 200–280 px scaled.
		var width = cards.Count <= 3
			? Math.Max(180 * _s.Px, (_scroll.Size.X - (cards.Count - 1) * gap) / cards.Count)
			: Math.Clamp((_scroll.Size.X - 2 * gap) / 2.5f, 200 * _s.Px, 280 * _s.Px);
		foreach (var card in cards) card.CustomMinimumSize = new Vector2(width, 0);
	}
	/// A card for a section that is still locked: it exists for the code
	/// that refers to it, but is hidden and never takes focus.
	MenuCard Unseen()
	{
		var card = new MenuCard { Visible = false, FocusMode = Control.FocusModeEnum.None };
		AddChild(card);
		return card;
	}
	/// One dimmed card listing the locked sections, so they read as closed
	/// rather than missing.
	MenuCard Waiting(Container row)
	{
		var card = Card(row, () => { });
		card.Dim = true;
		var outer = MenuStyle.VBox((int)Math.Round(8 * _s.Px));
		card.AddChild(outer);
		outer.AddChild(MenuStyle.Caps(GameText.Get("menu.online"), T(13)));
		var foot = MenuStyle.Body(GameText.Get("menu.race.locked"), T(15), Ink);
		foot.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		outer.AddChild(foot);
		foreach (var key in new[] { "team-trials.title", "friends.title", "cup.title" })
		{
			var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
				CustomMinimumSize = new Vector2(0, 40 * _s.Px) };
			var box = new StyleBoxFlat { BgColor = Inset, AntiAliasing = true };
			box.ContentMarginLeft = 10 * _s.Px;
			box.ContentMarginRight = 10 * _s.Px;
			box.SetCornerRadiusAll((int)Math.Round(8 * _s.Px));
			chip.AddThemeStyleboxOverride("panel", box);
			var row2 = MenuStyle.HBox((int)Math.Round(8 * _s.Px));
			chip.AddChild(row2);
			var lockIcon = MenuStyle.IconRect("lock", Muted, (int)Math.Round(18 * _s.Px));
			lockIcon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row2.AddChild(lockIcon);
			var name = Fit(MenuStyle.Title(GameText.Get(key), T(15), Ink));
			name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			name.VerticalAlignment = VerticalAlignment.Center;
			row2.AddChild(name);
			outer.AddChild(chip);
		}
		return card;
	}
	public TeamTrialsNow? TeamNow => _teamNow;
	public IReadOnlyList<TeamRacer>? TeamRacersChecked => _teamRacers;
	public event Action? TeamChanged;
	/// The live service behind the account, or nothing when there isn't one.
	static OnlineService? TrialServer
	{
		get
		{
			var service = OnlineService.Instance;
			// The service counts only when it has a server and is signed in.
			return service is { HasServer: true, SignedIn: true } ? service : null;
		}
	}
	/// The sample counts as online, so previews open the sections without
	/// signing in.
	bool TeamOnline => _teamSample || TrialServer != null;
	void TeamLoaded()
	{
		FillTrials();
		TeamChanged?.Invoke();
	}
	/// Starts fetching the team unless it is already here or on its way.
	public void StartTeamLoad()
	{
		// A team already loaded or on its way is not requested twice.
		if (_teamNow != null || _teamLoading) return;
		_teamProblem = null;
		if (TrialServer != null) LoadTeam();
	}

	void FillTrials()
	{
		var title = GameText.Get("team-trials.title");
		// One portrait per distance; a distance without a racer shows an
		// empty well.
		var now = TeamOnline ? _teamNow : null;
		var picture = Portraits(TeamRacers.Distances.Select(d =>
		{
			// A distance is matched to a team slot by its key; no slot leaves the well empty.
			var slot = now?.Team.FirstOrDefault(s => s.Distance == TeamRacers.Key(d));
			return slot == null ? ((Species?)null, false) : (Menu.Pack.FindSpecies(slot.Species), slot.Shiny);
		}), 2, 120, 52);
		var face = Closed(title, picture) ?? new Face {
			Title = title, Tag = GameText.Get("menu.online"), Picture = picture };
		if (Closed(title, picture) == null && now is { } shown)
		{
			// The week placing and how far it moved since it was last seen;
			// without a placing, the week number.
			if (shown.Place is { } place)
			{
				face.Chips.Add(Chip(GameText.Ordinal(place), Accent, OnAccent));
				// A placing that did not move gets no arrow chip.
				if (Moved(shown) is int gained && gained != 0)
					face.Chips.Add(Chip(gained > 0 ? $"▲ {gained}" : $"▼ {-gained}",
						MenuWords.ToneColor(gained > 0 ? Tone.Good : Tone.Bad), Godot.Colors.White));
			}
			else face.Chips.Add(Soft(GameText.Format("team-trials.week",
				new KeywordArgs().Set("n", shown.Number.ToString(CultureInfo.InvariantCulture), Tone.Plain))));
			var next = shown.NextRace;
			face.Chips.Add(Soft(NextRace(next), () => NextRace(next)));
			face.Button = GameText.Get("team-trials.set-team");
		}
		else if (Closed(title, picture) == null)
		{
			face.Foot = _teamProblem ?? GameText.Get("menu.loading");
			if (_teamProblem != null) face.FootInk = Bad;
		}
		Lay(_trials, face);
	}
	static string NextRace(DateTimeOffset at) =>
		GameText.Format("menu.race.next-race", new KeywordArgs()
			.Set("time", MenuWords.Countdown(at), Tone.Plain));

	/// This week's place against the one acknowledged before the last night,
	/// or nothing when there is no night, no place, or it was already seen.
	int? Moved(TeamTrialsNow now)
	{
		// A positive result means the team climbed, e.g. 7th when last acknowledged and 4th now
		// gives 3.
		if (now.LastNight is null || now.Place is not { } place) return null;
		// The sample always shows a three-place climb so the preview has a movement chip.
		if (_teamSample) return 3; // the preview's week card
		// Once this night has been acknowledged the move is no longer shown.
		if (HomeSeen.TeamNight == HomeSeen.Night(now)) return null;
		// A stored placing from another week, or none stored, gives nothing to compare against.
		if (HomeSeen.TeamWeek != now.Week || HomeSeen.TeamPlace <= 0) return null;
		return HomeSeen.TeamPlace - place;
	}

	async Task LoadTeam()
	{
		if (_teamLoading || _teamSample) return;
		if (TrialServer is not { } service) return;
		_teamLoading = true;
		// Both requests go out at once; the racer list is fetched only once.
		var teamTask = service.TeamTrials();
		// The racer list is requested only on the first load; later loads keep the list already
		// held.
		var racersTask = _teamRacers == null ? service.TeamRacers() : null;
		var (now, problem) = await teamTask;
		// An error from the racer request is dropped; the team's own problem is what the card
		// shows.
		var racers = racersTask == null ? null : (await racersTask).Item1;
		_teamLoading = false;
		if (!GodotObject.IsInstanceValid(this)) return;
		(_teamNow, _teamProblem) = (now, problem);
		if (racers != null)
			_teamRacers = racers.Where(r => Menu.Pack.FindSpecies(r.Species) != null).ToArray();
		TeamLoaded();
	}
	void TrialsChosen()
	{
		// No team loaded, nothing to open.
		if (_teamNow is { }) OpenTeam();
	}
	/// Opens the team sheet for this week.
	public void OpenTeam(int slot = -1, ulong? prefer = null)
	{
		if (_teamNow is not { } now) return;
		// The sample is never recorded as seen.
		if (!_teamSample) HomeSeen.SawTeam(now);
		var sheet = new TeamTrialsSheet(Menu, now, _teamRacers, _teamSample)
			{ OpenSlot = slot, Prefer = prefer };
		sheet.Changed += (next, racers) =>
		{
			(_teamNow, _teamRacers) = (next, racers);
			// A changed team can change the cup entry, so the cup is fetched again.
			if (!_teamSample)
			{
				// Clearing the cup makes its card show loading until the new reply replaces it.
				_cupNow = null;
				LoadCup();
			}
			TeamLoaded();
		};
		sheet.TreeExited += () => { if (IsInsideTree())
		{
			FillTrials();
			if (IsVisibleInTree()) _trials.CallDeferred(Control.MethodName.GrabFocus);
		} };
		Menu.OpenModal(sheet);
	}

	/// Fills the online cards with a sample week, cup, friend code and
	/// friend race, for previews. The sample never talks to a server.
	public void UseTeamSample(bool focus = true, bool spare = false)
	{
		var (week, racers) = TeamTrialsSample.Make(Menu.Content, spare);
		(_teamNow, _teamRacers) = (week, racers);
		// The flag is set before TeamLoaded so every loader already returns early when the cards
		// refill.
		_teamSample = true;
		_teamProblem = null;
		var now = DateTimeOffset.UtcNow;
		_cupNow = new CupNow(week.Week, Menu.Featured.Key, Menu.Featured.Title,
			now.AddDays(2).AddHours(4), 12, week.Place, true, null, null);
		var first = _hall.FirstOrDefault();
		_codes = new[]
		{
			new FriendCodeInfo("PD-7K2Q", first?.Seed ?? 1ul, first?.Racer ?? "", first?.Species ?? "charizard",
				Array.Empty<string>(), "", Menu.Featured.Key, now),
		};
		_friendRaces = new[]
		{
			new FriendRaceInfo(4, "Juno", first?.Species ?? "charizard", "blastoise", 2, 3, "neck",
				Menu.Featured.Key, true, now.AddHours(-3)),
		};
		TeamLoaded();
		FillCup();
		FillFriends();
		if (focus) _trials.CallDeferred(Control.MethodName.GrabFocus);
	}
}
