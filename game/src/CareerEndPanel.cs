using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The panel the game shows when a career ends. It shows the racer and how the run ended,
/// the run's tally, its grade, the build it finished with, the titles it earned and
/// everything it kept. It ends with buttons to go home or start a new career.
/// </summary>
public partial class CareerEndPanel : ColorRect
{
	public CareerRun Run;

	/// <summary>The run's haul, paid out once, so building the panel again shows the same
	/// haul rather than paying it a second time.
	/// </summary>
	public HaulPaid Paid;

	public event System.Action NewCareer;

	public Button HomeButton { get; private set; }

	private Button _again;
	private ScrollContainer _scroll;
	private Control _titles;
	private CareerTeachesRow _teaches;

	private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>Lights Home as the primary choice and dims the new career button.
	/// </summary>
	public void BrightHome()
	{
		if (HomeButton == null || _again == null)
			return;
		CareerSetupScreen.Brighten(_again, false);
		CareerSetupScreen.Brighten(HomeButton, true);
	}

	public override void _Ready()
	{
		var res = Run.Result();
		Color = new Color(0, 0, 0, CareerTheme.Skin.Light ? 0.3f : 0.55f);
		MouseFilter = MouseFilterEnum.Stop;
		CampLayout.Bleed(this);

		var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(center);

		float safeL = 0f, safeT = 0f, safeR = 0f, safeB = 0f;
		if (CareerTheme.Phone)
			(safeL, safeT, safeR, safeB) = PhoneScreen.SafeArea(this);
		center.OffsetLeft += safeL;
		center.OffsetTop += safeT;
		center.OffsetRight -= safeR;
		center.OffsetBottom -= safeB;
		float width = Mathf.Clamp(GetViewportRect().Size.X - 40 - safeL - safeR, 880, CareerTheme.OnPhone(1220, 1500));

		var win = new PanelContainer { CustomMinimumSize = new Vector2(width, 0) };
		win.AddThemeStyleboxOverride(
			"panel", CareerTheme.Window(26, 14));
		center.AddChild(win);
		var col = Box(false, 9);
		// The narrow phone layout scrolls its middle and keeps the buttons on a footer.
		float safeT2 = safeT, safeB2 = safeB;
		BoxContainer root = null;
		ScrollContainer scroll = null;
		if (CareerTheme.Phone)
		{
			root = Box(false, 9);
			win.AddChild(root);
			scroll = new ScrollContainer
			{
				HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
				VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
				MouseFilter = MouseFilterEnum.Pass,
			};
			root.AddChild(scroll);
			_scroll = scroll;
			col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			scroll.AddChild(col);
		}
		else
		win.AddChild(col);

		bool fallen = !res.Completed;
		var hero = Box(true, 18);
		col.AddChild(hero);

		var species = Run.Species;
		var accent = CareerTheme.TypeColor(species.Types[0]);
		var art = CareerArt.Portrait(species, Run.Start.Shiny);
		var frame = new PanelContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		frame.AddThemeStyleboxOverride(
			"panel", CareerTheme.Box(CareerTheme.Inset, accent, 3, 3, false, 10));
		frame.AddChild(new TextureRect
		{
			Texture = art,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(120, 120),
			TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
			MouseFilter = MouseFilterEnum.Ignore,
		});
		hero.AddChild(frame);

		var info = Box(false, 3);
		info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		info.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		hero.AddChild(info);

		var banner = Box(true, 12);
		info.AddChild(banner);
		var outcome = fallen ? CareerTheme.Bad : CareerTheme.Accent;
		var chip = CareerTheme.Chip(
			fallen ? GameText.Get("career.main.over") : GameText.Get("career.main.complete"),
			outcome, 17, fallen ? Colors.White : CareerTheme.OnAccent, 12);
		chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		banner.AddChild(chip);
		var ending = CareerTheme.Text(
			CareerScreenWords.Ending(Run, res), CareerTheme.LabelSemi, 17,
			fallen ? CareerTheme.Readable(CareerTheme.Bad) : CareerTheme.Muted);
		ending.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		ending.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		ending.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		banner.AddChild(ending);
		var racer = Box(true, 14);
		info.AddChild(racer);
		var nameText = (Run.Start.Shiny ? CareerScreenWords.ShinyName(GameText.Name(species)) : GameText.Name(species)).ToUpperInvariant();
		var name = CareerTheme.Text(nameText, CareerTheme.Display, 42);
		name.AddThemeColorOverride("font_shadow_color",
			CareerTheme.Skin.Light ? new Color(accent, 0.35f) : accent.Darkened(0.2f));
		name.AddThemeConstantOverride("shadow_offset_x", 0);
		name.AddThemeConstantOverride("shadow_offset_y", 2);
		racer.AddChild(name);
		foreach (var type in species.Types)
		{
			var typeColor = CareerTheme.TypeColor(type);
			var typeChip = CareerTheme.Chip(GameText.TypeName(type).ToUpperInvariant(),
				typeColor, 15, CareerTheme.TextOn(typeColor));
			typeChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			racer.AddChild(typeChip);
		}

		var tally = Box(true, 22);
		info.AddChild(tally);
		void Stat(string caption, string value)
		{
			var s = Box(true, 6);
			var c = CareerTheme.Text(caption, CareerTheme.Label, 15, CareerTheme.Muted);
			c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			s.AddChild(c);
			s.AddChild(CareerTheme.Text(value, CareerTheme.Data, 22));
			tally.AddChild(s);
		}
		Stat(GameText.Get("career.screen.goals"), $"{res.GoalsCleared}/{res.Goals}");
		Stat(GameText.Get("career.screen.races"), res.Races.ToString(Inv));
		Stat(GameText.Get("career.screen.wins"), res.Wins.ToString(Inv));
		Stat(GameText.Get("career.screen.fans"), res.Fans.ToString("N0", Inv));

		// The badge: the letter to memorise a run by, and the number behind it.
		var badge = new PanelContainer
		{
			MouseFilter = MouseFilterEnum.Pass,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
			CustomMinimumSize = new Vector2(170, 0),
		};
		badge.AddThemeStyleboxOverride(
			"panel", CareerTheme.Box(CareerTheme.Inset, CareerTheme.Skin.First, 20, 4, false, 12));
		int bonus = res.Score - res.StatTotal;   // the part the ladder added on top of the numbers
		badge.TooltipText = GameText.Format("career.end.grade-tip", bonus,
			new KeywordArgs().Set("grade", res.Grade, Tone.Plain)
				.Set("score", res.Score.ToString("N0", Inv), Tone.Plain)
				.Set("total", res.StatTotal.ToString("N0", Inv), Tone.Plain));
		hero.AddChild(badge);
		var badgeCol = Box(false, -4);
		badgeCol.Alignment = BoxContainer.AlignmentMode.Center;
		badge.AddChild(badgeCol);
		var word = CareerTheme.Text(GameText.Get("career.end.grade"), CareerTheme.Label, 16, CareerTheme.Muted);
		word.HorizontalAlignment = HorizontalAlignment.Center;
		badgeCol.AddChild(word);
		var letter = CareerTheme.Text(res.Grade, CareerTheme.Display, 70,
			CareerTheme.LegibleOnCard(CareerTheme.Skin.First, 3f));
		letter.HorizontalAlignment = HorizontalAlignment.Center;
		badgeCol.AddChild(letter);
		var points = CareerTheme.Text(GameText.Format("career.screen.score", new KeywordArgs().Set("score", res.Score.ToString("N0", Inv), Tone.Plain)), CareerTheme.Data, 18);
		points.HorizontalAlignment = HorizontalAlignment.Center;
		badgeCol.AddChild(points);
		var how = CareerTheme.Text(GameText.Format("career.end.how", new KeywordArgs().Set("stats", res.StatTotal.ToString("N0", Inv), Tone.Plain).Set("goals", bonus.ToString(), Tone.Plain)), CareerTheme.LabelSemi, 14, CareerTheme.Muted);
		how.HorizontalAlignment = HorizontalAlignment.Center;
		badgeCol.AddChild(how);

		var build = Box(true, 10);
		col.AddChild(build);
		var builds = Box(false, -2);
		builds.CustomMinimumSize = new Vector2(120, 0);
		builds.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		build.AddChild(builds);
		builds.AddChild(CareerTheme.Text(GameText.Get("career.end.build"),
			CareerTheme.Label, 15, CareerTheme.Muted));

		// The build: the style and ability the run raced with, then each stat against its cap.
		var ability = System.Linq.Enumerable.FirstOrDefault(species.Abilities, a => a.Key == res.Entry.Ability);
		var abilityName = ability != null ? GameText.Name(ability) : res.Entry.Ability;
		builds.AddChild(CareerTheme.Text(Hud.StyleName(res.Entry.Style),
			CareerTheme.LabelSemi, 17));
		builds.AddChild(CareerTheme.Text(abilityName,
			CareerTheme.LabelSemi, 15, CareerTheme.Muted));
		var stats = res.Entry.Stats;
		for (int i = 0; i < 5; i++)
		{
			var card = new PanelContainer
			{
				MouseFilter = MouseFilterEnum.Pass,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			card.AddThemeStyleboxOverride(
				"panel", CareerTheme.Box(CareerTheme.Inset, null, 10, 6));
			int fromTitles = System.Linq.Enumerable.Sum(res.Titles, t => t.Paid[i]);
			var statWord = GameText.Term(CareerStatBlock.KeywordIds[i]);
			card.TooltipText = fromTitles > 0
				? GameText.Format("career.end.stat-tip-titles",
					new KeywordArgs().Set("stat", statWord, Tone.Plain)
						.Set("value", stats[i].ToString(Inv), Tone.Plain)
						.Set("cap", Run.Caps[i].ToString(Inv), Tone.Plain)
						.Set("titles", fromTitles.ToString(Inv), Tone.Plain))
				: GameText.Format("career.end.stat-tip",
					new KeywordArgs().Set("stat", statWord, Tone.Plain)
						.Set("value", stats[i].ToString(Inv), Tone.Plain)
						.Set("cap", Run.Caps[i].ToString(Inv), Tone.Plain));
			build.AddChild(card);
			var statCol = Box(false, 4);
			card.AddChild(statCol);
			var top = Box(true, 6);
			statCol.AddChild(top);
			top.AddChild(CareerTheme.Chip(CareerScreenWords.StatShort(i),
				CareerTheme.StatColors[i], 14, Colors.White));
			top.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
			top.AddChild(CareerTheme.Text(stats[i].ToString(Inv), CareerTheme.Data, 26));
			var cap = CareerTheme.Text($"/{Run.Caps[i]}", CareerTheme.DataMedium, 15, CareerTheme.Muted);
			cap.SizeFlagsVertical = SizeFlags.ShrinkEnd;
			top.AddChild(cap);
			var bar = new CareerBar { CustomMinimumSize = new Vector2(0, 10) };
			bar.Set(stats[i], Run.Caps[i], CareerTheme.StatColors[i]);
			statCol.AddChild(bar);
		}

		var titleRow = CareerTitleLook.EndRow(Run);
		if (titleRow != null)
			col.AddChild(_titles = titleRow);

		// The haul: a colour-block tray with the egg, the paid Pokemon, the house balls and the
		// items in the bag order the in-race bag menu uses. It is paid once; a rebuild reuses it.
		var paid = Paid ?? (Paid = CareerFiles.PayHaul(Run));
		CareerHallLook.Joins(info, Run, paid);
		// The teaches row, when the run earned one.
		if (CareerCoachLook.TeachesRow(Run, paid) is CareerTeachesRow teaches)
			col.AddChild(_teaches = teaches);
		// The tray wraps to the width the window leaves it, beside the strip next to it,
		// across two rows.
		int boxWidth = Mathf.Max(8, (int)((width - 52 - 340 - 18 + 8) /
			CareerTheme.OnPhone(66, 96)));
		col.AddChild(CareerEggLook.Haul(Run, paid.Haul, paid.Kept,
			boxWidth, 2, false, 340));
		// The lures the run earned, when the pack features any.
		if (Run.Content.Lures.FeaturedList.Length > 0)
			col.AddChild(CareerLureLook.Earned(Run, paid.Haul, paid.Kept));
		// The bonds the haul raised, when it raised any.
		if (CareerBondLook.Row(Run, paid.Haul, paid.Kept) is Control bondRow)
			col.AddChild(bondRow);
		// The looks the run moved and the shinies it kept, when there are any.
		if (LooksRow(paid) is Control looksRow)
			col.AddChild(looksRow);
		if (CareerRankLook.EndRow(Run, paid.Haul, paid.Kept) is Control rankRow)
			col.AddChild(rankRow);
		var foot = Box(true, 12);
		(root ?? col).AddChild(foot);
		// What the run kept, or the note on why nothing was kept.
		string kept = paid.Kept
			? KeptText(paid.Haul)
			: (paid.Note ?? "");
		var keptLabel = CareerTheme.Text(kept, CareerTheme.LabelSemi, 15, CareerTheme.Muted);
		keptLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		keptLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		keptLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		foot.AddChild(keptLabel);

		// Home, then a new career.
		HomeButton = new Button
		{
			Text = GameText.Get("career.end.home"),
			CustomMinimumSize = new Vector2(170, CareerTheme.Tap(68)),
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
			TooltipText = GameText.Get("career.end.home-tip"),
		};
		HomeButton.AddThemeFontSizeOverride("font_size", CareerTheme.Size(20));
		HomeButton.Pressed += () => MenuLaunch.ToHome(this, "home");
		foot.AddChild(HomeButton);

		_again = new Button
		{
			Text = GameText.Get("career.end.new"),
			CustomMinimumSize = new Vector2(260, CareerTheme.Tap(68)),
			SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
			TooltipText = GameText.Get("career.end.new-tip"),
		};
		_again.AddThemeFontSizeOverride("font_size", CareerTheme.Size(20));
		_again.Pressed += () => NewCareer?.Invoke();
		foot.AddChild(_again);
		CareerSetupScreen.Brighten(_again, true);   // the new career starts as the lit choice

		CareerRankLook.TapAll(win);

		// Centred however much the haul grew. On the phone the scroll takes the height the
		// footer leaves; elsewhere the whole panel shrinks only as far as the viewport forces it.
		win.Resized += () => win.PivotOffset = win.Size / 2;
		if (scroll != null)
		{
			void FitWindow()
			{
				float room = GetViewportRect().Size.Y - 16 - safeT2 - safeB2 -
					win.GetThemeStylebox("panel").GetMinimumSize().Y -
					foot.GetCombinedMinimumSize().Y - 9;
				scroll.CustomMinimumSize = new Vector2(0,
					Mathf.Min(col.GetCombinedMinimumSize().Y, Mathf.Max(120f, room)));
			}
			col.MinimumSizeChanged += FitWindow;
			foot.MinimumSizeChanged += FitWindow;
			Resized += FitWindow;
			FitWindow();
		}
		else
		{
			center.GrowHorizontal = GrowDirection.Both;
			center.GrowVertical = GrowDirection.Both;
			void Tighten()
			{
				var view = GetViewportRect().Size - new Vector2(8, 8);
				center.PivotOffset = center.Size / 2;
				center.Scale = Vector2.One * Mathf.Min(1f, Mathf.Min(
					view.X / Mathf.Max(1, win.Size.X), view.Y / Mathf.Max(1, win.Size.Y)));
			}
			center.Resized += Tighten;
			win.Resized += Tighten;
			Resized += Tighten;
			Tighten();
		}

		win.Scale = new Vector2(0.94f, 0.94f);
		win.Modulate = new Color(1, 1, 1, 0f);
		var tween = win.CreateTween().SetParallel()
			.SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Back);
		tween.TweenProperty(win, "scale", Vector2.One, 0.3);
		tween.TweenProperty(win, "modulate:a", 1f, 0.18);
		CampSound.Fanfare(res.Completed ? "Promotion" : "LevelDown");
	}


	/// <summary>Every title seal on the row, taken as the control two levels above each
	/// title icon (so a tutorial point and the demo finger land on the chip itself).
	/// Empty when the run earned none.
	/// </summary>
	public IReadOnlyList<Control> TitleChips() =>
		_titles is { } ? Under(_titles).OfType<CareerTitleIcon>().Select(i => i.GetParent().GetParent<Control>()).ToList() : Array.Empty<Control>();

	private static IEnumerable<Node> Under(Node n) => n.GetChildren().SelectMany(c => Under(c).Prepend(c));

	private int TitlesScroll() => RowScroll(_titles);

	/// <summary>The scroll that brings a row (Titles, Teaches) into view. A row already in
	/// view leaves the scroll where it is; otherwise the row lands a third of the way down.
	/// The value is read from the scroll's own column, without waiting a frame for layout.
	/// </summary>
	private int RowScroll(Control row)
	{
		if (_scroll == null || row == null)
			return 0;
		float top = row.GetGlobalRect().Position.Y - _scroll.GetGlobalRect().Position.Y +
			_scroll.ScrollVertical;
		if (top >= _scroll.ScrollVertical && top + row.Size.Y <=
				_scroll.ScrollVertical + _scroll.Size.Y)
			return _scroll.ScrollVertical;
		float max = Mathf.Max(0f,
			_scroll.GetChild<Control>(0).Size.Y - _scroll.Size.Y);
		return (int)Math.Clamp(top - _scroll.Size.Y * 0.3f, 0f, max);
	}

	/// <summary>The Teaches tray's tutorial point. "teaches" is the whole row. "teach-fav"
	/// shows the favourites. "teach-fav-hover" aims at the favourites chip, and "teach-stat:Key"
	/// aims at that stat's toggle. "teach-tap..." also presses the chip it aims at. Returns
	/// false when the run earned no tray or that chip is not on it.
	/// </summary>
	public bool PointAtTeaches(string arg)
	{
		if (_teaches == null)
			return false;
		if (_scroll != null)
			_scroll.ScrollVertical = RowScroll(_teaches);
		if (arg == "teaches")
			return true;
		if (arg == "teach-fav")
		{
			// A beat later, the row shows its favourites.
			GetTree().CreateTimer(0.1).Timeout += () =>
			{
				if (IsInstanceValid(_teaches))
					_teaches.Choices.ShowFavourites();
			};
			return _teaches.Choices.FavouriteChip != null;
		}
		var f = arg.Split(':');
		string key = f.Length > 1 ? f[1] : "";
		int which = Array.FindIndex(CareerTheme.StatShort,
			x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
		var toggle = arg == "teach-fav-hover" ? _teaches.Choices.FavouriteChip
			: _teaches.Choices.Toggle(which >= 0 ? (Stat?)which : null,
				Apts.Parse(key));   // ("teach-tap:SpD" = that stat's toggle)
		if (toggle == null)
			return false;
		bool tap = arg.StartsWith("teach-tap", StringComparison.Ordinal);
		GetTree().CreateTimer(0.1).Timeout += () =>
		{
			if (!IsInstanceValid(toggle))
				return;
			var c = toggle.GetGlobalRect().GetCenter();
			if (tap)
				foreach (bool press in new[] { true, false })
				{
					var b = new InputEventMouseButton();
					b.Position = b.GlobalPosition = c;
					b.ButtonIndex = MouseButton.Left;
					b.Pressed = press;
					b.ButtonMask = press ? MouseButtonMask.Left : 0;
					GetViewport().PushInput(b);
				}
			GetViewport().WarpMouse(c);
			var m = new InputEventMouseMotion();
			m.Position = m.GlobalPosition = c;
			GetViewport().PushInput(m);
		};
		return true;
	}

	/// <summary>Tutorial point at one title seal. "titles" stops at the row, "title:N" aims at
	/// the Nth seal and "title-tap:N" presses it. Returns false when the run earned none.
	/// </summary>
	public bool PointAtTitle(string arg)
	{
		var chips = TitleChips();
		if (chips.Count == 0)
			return false;
		if (_scroll != null)
			_scroll.ScrollVertical = TitlesScroll();
		if (arg == "titles")
			return true;
		int i = arg.Split(':') is var f && f.Length > 1 &&
			int.TryParse(f[1], System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int at) ? at : 0;
		var chip = chips[Math.Clamp(i, 0, chips.Count - 1)];
		bool tap = arg.StartsWith("title-tap", StringComparison.Ordinal);
		GetTree().CreateTimer(0.1).Timeout += () =>
		{
			if (!IsInstanceValid(chip))
				return;
			var c = chip.GetGlobalRect().GetCenter();
			if (tap)
				foreach (bool press in new[] { true, false })
				{
					var b = new InputEventMouseButton();
					b.Position = b.GlobalPosition = c;
					b.ButtonIndex = MouseButton.Left;
					b.Pressed = press;
					b.ButtonMask = press ? MouseButtonMask.Left : 0;
					GetViewport().PushInput(b);
				}
			else
			{
				GetViewport().WarpMouse(c);
				var m = new InputEventMouseMotion();
				m.Position = m.GlobalPosition = c;
				GetViewport().PushInput(m);
			}
		};
		return true;
	}

	/// <summary>A demo of the title seals for the tutorial. The column glides to the row, then a
	/// finger taps the first two seals in turn and closes any popup each one opens.
	/// It earns nothing.
	/// </summary>
	public async void TitleDemo()
	{
		var chips = TitleChips();
		if (chips.Count == 0)
			return;
		var finger = new CareerFinger { ZIndex = 50 };
		AddChild(finger);
		if (!await Wait(2.2))
			return;
		if (_scroll != null)
		{
			CreateTween().SetEase(Tween.EaseType.InOut).SetTrans(Tween.TransitionType.Cubic)
				.TweenProperty(_scroll, "scroll_vertical", TitlesScroll(), 0.8);
			if (!await Wait(1.1))
				return;
		}
		foreach (var chip in chips.Take(2))
		{
			var at = chip.GetGlobalRect().GetCenter();
			finger.Move(at);
			if (!await Wait(0.3))
				return;
			foreach (bool push in new[] { true, false })
			{
				finger.Press(at, push);
				var b = new InputEventMouseButton();
				b.Position = b.GlobalPosition = at;
				b.ButtonIndex = MouseButton.Left;
				b.Pressed = push;
				b.ButtonMask = push ? MouseButtonMask.Left : 0;
				GetViewport().PushInput(b);
				if (!await Wait(push ? 0.12 : 2.8))   // a short press, then time to read what it opened
					return;
			}
			foreach (var popup in Under(this).OfType<PopupPanel>().ToList())
				popup.Hide();   // close whatever the tap opened
			if (!await Wait(0.5))
				return;
		}
		finger.Visible = false;
	}

	private async Task<bool> Wait(double seconds)
	{
		if (!IsInsideTree())
			return false;
		await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
		return IsInstanceValid(this) && IsInsideTree();
	}

	/// <summary>The looks the run moved and the shinies it kept. The row shows up to four looks
	/// whose progress the run advanced, new ones first. It then shows one shiny per line, with a
	/// rare shiny before a plain one. It returns nothing when the run kept nothing, raced outside
	/// the collection, or has no looks and no shinies to show.
	/// </summary>
	private Control LooksRow(HaulPaid paid)
	{
		if (!paid.Kept || Run.Start.Collection != CareerFiles.CollectionName)
			return null;
		var collection = CareerFiles.ReadCollection();
		if (collection == null)
			return null;
		var entry = HallOfFame.Joined(collection, Run);
		if (entry == null)
			return null;
		var pack = Run.Pack;
		var species = Run.Species;
		var looks = SkinWardrobe.Looks(pack, species);
		var moved = SkinWardrobe.Moved(pack, entry)
			.Select(m => (Move: m, Look: looks.FirstOrDefault(l => l.Skin?.Key == m.After.Skin.Key)))
			.Where(t => t.Look != null)
			.OrderByDescending(t => t.Move.New)
			.ThenBy(t => t.Look.Kind != LookKind.Special)
			.ThenByDescending(t => (double)t.Move.After.Have / t.Move.After.Need)
			.Take(4)
			.ToList();
		// One shiny per line, a rare one before a plain one.
		var shinies = paid.Haul.Pokemon
			.Where(p => p.Shiny)
			.GroupBy(p => SkinWardrobe.LineOf(p.Species))
			.Select(g => g.OrderByDescending(p => p.RareShiny).First())
			.ToList();
		if (moved.Count == 0 && shinies.Count == 0)
			return null;
		var row = Box(true, 10);
		var label = Box(false, -2);
		label.CustomMinimumSize = new Vector2(90, 0);
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(label);
		label.AddChild(CareerTheme.Text(GameText.Get("looks.end.title").ToUpperInvariant(), CareerTheme.Label, 15, CareerTheme.Muted));
		int newPicks = moved.Count(t => t.Move.New);
		if (newPicks > 0)
			label.AddChild(CareerTheme.Text("+" + newPicks.ToString(Inv), CareerTheme.Data, 18, CareerTheme.Readable(CareerTheme.Accent)));
		var body = Box(false, 8);
		body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(body);
		if (moved.Count > 0)
		{
			var strip = new GridContainer
			{
				Columns = 2, MouseFilter = MouseFilterEnum.Ignore,
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			strip.AddThemeConstantOverride("h_separation", 24);
			strip.AddThemeConstantOverride("v_separation", 8);
			body.AddChild(strip);
			foreach (var (move, look) in moved)
				strip.AddChild(MovedGoal(move, look));
		}
		foreach (var s in shinies)
		{
			var racer = pack.FindSpecies(s.Species);
			if (racer == null)
				continue;
			var line = pack.FindSpecies(SkinWardrobe.LineOf(s.Species)) ?? racer;
			var rare = s.RareShiny
				? SkinWardrobe.Looks(pack, racer).FirstOrDefault(l => l.Kind == LookKind.Shiny)
				: null;
			var shinyRow = Box(true, 10);
			body.AddChild(shinyRow);
			shinyRow.AddChild(CareerSetupScreen.PortraitFrame(racer, 1, CareerHallLook.Gold, true, 40, rare?.Wear));
			var text = CareerTheme.Text(
				GameText.Format(rare != null
					? "looks.end.rare" : "looks.end.shiny", new KeywordArgs()
					.Set("racer", CareerSetupText.Name(racer), Tone.Plain)
					.Set("line", CareerSetupText.Name(line), Tone.Plain)),
				CareerTheme.LabelSemi, 15);
			text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			text.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			shinyRow.AddChild(text);
		}
		return row;
	}

	private Control MovedGoal(SkinMove move, RacerLook look)
	{
		var racer = Run.Species;
		var after = move.After;
		var row = Box(true, 10);
		row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		var (art, shiny) = RacerLooks.Shows(look, Run.Start.Shiny);
		row.AddChild(CareerSetupScreen.PortraitFrame(racer, 1,
			CareerTheme.TypeColor(racer.Types[0]), shiny, 48, art));
		// The progress before and after the run, each capped at the need.
		string fraction = GameText.Format("looks.end.moved", new KeywordArgs()
			.Set("from", Math.Min(move.Before.Have, move.Before.Need).ToString(Inv), Tone.Plain)
			.Set("to", Math.Min(after.Have, after.Need).ToString(Inv), Tone.Plain)
			.Set("need", after.Need.ToString(Inv), Tone.Plain));
		// The bar is named for the look.
		var bar = CareerSetupScreen.GoalBar(after, CareerSetupScreen.LookName(look), fraction);
		bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(bar);
		if (!move.New)
			return row;
		var chip = CareerTheme.Chip(GameText.Get("looks.new").ToUpperInvariant(), CareerTheme.Accent, 13, CareerTheme.OnAccent, 7);
		chip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(chip);
		// A new look is one tap away from being worn.
		bool wearing() => SkinWardrobe.Pick(racer.Key) == look.Key;
		var wear = new Button
		{
			Text = GameText.Get(wearing() ? "looks.wearing" : "looks.end.wear").ToUpperInvariant(),
			Disabled = wearing(),
			CustomMinimumSize = new Vector2(0, CareerTheme.Tap(64)),
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		wear.AddThemeFontSizeOverride("font_size", CareerTheme.Size(16));
		wear.Pressed += () =>
		{
			SkinWardrobe.Wear(racer.Key, look.Key);
			wear.Text = GameText.Get("looks.wearing").ToUpperInvariant();
			wear.Disabled = true;
		};
		row.AddChild(wear);
		return row;
	}

	/// <summary>What the run kept, named by kind: the Pokemon, the egg, balls, stones, TMs and
	/// lures. When nothing was kept it says so, and a kept egg gets its own wording.
	/// </summary>
	private static string KeptText(CareerHaul haul)
	{
		var bits = new List<string>();
		if (haul.Pokemon.Count > 0)
			bits.Add(GameText.Format("career.end.kept-pokemon", haul.Pokemon.Count));
		if (haul.Egg != null)
			bits.Add(GameText.Get("career.end.kept-egg"));
		if (haul.Bag.Any(b => b.Count > 0) || haul.ResearchBalls.Count > 0)
			bits.Add(GameText.Get("career.end.kept-balls"));
		if (haul.Items.Any(i => i.Kind != "tm"))
			bits.Add(GameText.Get("career.end.kept-stones"));
		if (haul.Items.Any(i => i.Kind == "tm"))
			bits.Add(GameText.Get("career.end.kept-tms"));
		if (haul.AllLures > 0)
			bits.Add(CareerLureLook.Count(haul.AllLures));
		// Nothing kept.
		if (bits.Count == 0)
			return GameText.Get("career.end.kept-none");
		var list = new KeywordArgs().Set("list", GameText.List(bits), Tone.Plain);
		return haul.Egg != null ? GameText.Format("career.end.kept-egg-next", list) : GameText.Format("career.end.kept", list);
	}

	private static BoxContainer Box(bool horizontal, int separation)
	{
		var b = horizontal ? (BoxContainer)new HBoxContainer() : new VBoxContainer();
		b.MouseFilter = MouseFilterEnum.Ignore;
		b.AddThemeConstantOverride("separation", separation);
		return b;
	}
}
