/*
 * Builds a full-screen Godot page for one hall entry of a finished career run. The top bar shows
 * the placing, the racer, its grade and score, and a back button. Below it, a scrolling two-column
 * body holds the outcome, coach lending and big wins on the left, and the build and skills, the
 * egg and the partners on the right. _Ready reads Pack, Content, Collection, Entry and Place, so
 * they must be set before the node enters the tree. Theme state is saved in _Ready and restored in
 * _ExitTree. The back button, Escape and ui_cancel all go through Close, which raises Closed once
 * and frees the node.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class CareerHallPage : Control
{
	/// <summary>
	/// _Ready and the section builders read these four directly, with no null check on them, so
	/// each must be assigned before the page is added to the tree.
	/// </summary>
	public ContentPack Pack;
	public CareerContent Content;
	public CareerCollection Collection;
	public HallEntry Entry;
	/// <summary>
	/// Placing drawn on the medal badge. At 10 or more, the number drops from font size 30 to 24 so
	/// two digits fit the 56-pixel badge.
	/// </summary>
	public int Place = 1;

	(bool dark, int h, int v) _floorsBefore;
	/// <summary>
	/// Set on the first Close, so a back press and an Escape arriving together raise Closed and
	/// queue the free only once.
	/// </summary>
	bool _closing;
	/// <summary>
	/// Kept so _UnhandledInput can move the body with ui_up and ui_down.
	/// </summary>
	ScrollContainer _scroll;
	public event System.Action Closed;
	/// <summary>
	/// With the invariant culture, numbers look the same in every locale; for example, N0 turns
	/// 12345 into "12,345".
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// When set, the lending row shows even without a signed-in service, and the lent count comes
	/// from label. The code button also presses itself after 0.4 seconds, and MakeCode builds the
	/// code from path instead of asking the service. Because the field is static, the setting holds
	/// for every page.
	/// </summary>
	public static (string path, int label)? Demo;

	public override void _Ready()
	{
		// Runs before anything else is built, so the state captured is the one from before this
		// page.
		_floorsBefore = CareerTheme.UseWindow(this);
		Theme = CareerTheme.Build();
		// Stop keeps clicks from reaching the screen the page covers.
		MouseFilter = MouseFilterEnum.Stop;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		AddChild(new CareerBackdrop());

		var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
		margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		PhoneScreen.SafeMargins(margin, this, 12, 12, 12, 12);
		AddChild(margin);

		var column = CareerSetupScreen.VBox(10);
		margin.AddChild(column);

		// The run at the top, with the button that closes the page.
		var sp0 = Pack.FindSpecies(Entry.Species);
		// sp0 is null when the pack does not know the species. TopBar then draws no portrait and a
		// muted frame.
		column.AddChild(TopBar(sp0));

		// Nothing here needs the whole width: the run on the
		// left, the skills and the occasions on the right, so
		// a phone in portrait reads as two columns rather
		// than one long list.
		_scroll = new ScrollContainer
		{
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			MouseFilter = MouseFilterEnum.Pass,
		};
		var scroll = _scroll;
		// ExpandFill lets the scroll area take all the height left under the top bar; because
		// horizontal scrolling is disabled, content must fit the width.
		scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
		column.AddChild(scroll);

		var row = CareerSetupScreen.HBox(10);
		row.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		scroll.AddChild(row);

		// Both columns share the width evenly; the gap between
		// the cards comes from the separation.
		var left = CareerSetupScreen.VBox(10);
		var right = CareerSetupScreen.VBox(10);
		foreach (var u in new[] { left, right })
		{
			u.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			// An equal stretch ratio of 1 on both columns gives each half of the row.
			u.SizeFlagsStretchRatio = 1f;
			row.AddChild(u);
		}

		left.AddChild(Ended());
		// AsCoach returns null when there is nothing to lend or teach, and the section is then
		// left out.
		if (AsCoach() is { } as_) left.AddChild(as_);
		left.AddChild(BigWins());

		right.AddChild(Skills(sp0));
		right.AddChild(Egg());
		right.AddChild(Partners());
	}

	// The placing, the racer, its grade and score, and the button
	// that closes the page.
	Control TopBar(Species species)
	{
		var bar = CareerSetupScreen.Window(18, 8);
		var row = CareerSetupScreen.HBox(14);
		bar.AddChild(row);

		var badge = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter,
			CustomMinimumSize = new Vector2(56, 56) };
		// Both the badge fill and the ink of its number come from the placing, so first place and
		// the others differ in colour.
		badge.AddThemeStyleboxOverride("panel",
			CareerTheme.Box(CareerHallLook.Medal(Place), null, 4, 2, false, 28));
		var number = CareerTheme.Text(Place.ToString(Inv), CareerTheme.Display,
			Place < 10 ? 30 : 24, CareerHallLook.MedalInk(Place));
		number.HorizontalAlignment = HorizontalAlignment.Center;
		number.VerticalAlignment = VerticalAlignment.Center;
		badge.AddChild(number);
		row.AddChild(badge);

		row.AddChild(new CareerWildFace
		{
			Portrait = species is null ? null : CareerArt.Portrait(species, Entry.Shiny),
			Frame = species is null ? CareerTheme.Muted : CareerTheme.TypeColor(species.Types[0]),
			Shiny = Entry.Shiny,
			Face = 72,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		});

		var names = CareerSetupScreen.VBox(2);
		names.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		names.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(names);

		var species_ = SpeciesName(Entry.Species);
		var name = CareerTheme.Text((Entry.Shiny
			? CareerScreenWords.ShinyName(species_) : species_).ToUpperInvariant(), CareerTheme.Display, 32);
		// Clipping keeps a long name from widening the bar and pushing the score and the button
		// off the row.
		name.ClipText = true;
		names.AddChild(name);

		// What the racer is made of, and what it was raced as
		// when that differs. A shiny's name carries the word.
		var made = CareerSetupScreen.HBox(10);
		names.AddChild(made);
		if (species is not null)
			made.AddChild(CareerTraitsLook.Line(Content, species, Entry.Traits,
				starSize: 19, textSize: 15, ability: true));
		if (Entry.Racer != Entry.Species)
		{
			// Uses the Racer key, so the line names what it ran as, in upper case.
			var from = CareerTheme.Text(GameText.Format("career.hall.from", new KeywordArgs().Set("racer", SpeciesName(Entry.Racer).ToUpperInvariant())), CareerTheme.Label, 15, CareerTheme.Muted);
			from.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			made.AddChild(from);
		}

		var score = CareerSetupScreen.VBox(0);
		score.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(score);
		var grade = CareerTheme.Text(Entry.Grade, CareerTheme.Display, 44,
			CareerTheme.LegibleOnCard(CareerTheme.Skin.First, ratio: 3f));
		grade.HorizontalAlignment = HorizontalAlignment.Center;
		score.AddChild(grade);
		// The score is grouped with N0, so 1234567 shows as "1,234,567".
		var points = CareerTheme.Text(GameText.Format("career.screen.score", new KeywordArgs().Set("score", Entry.Score.ToString("N0", Inv))), CareerTheme.Data, 16);
		points.HorizontalAlignment = HorizontalAlignment.Center;
		score.AddChild(points);

		var back = CareerSetupScreen.MakeButton(GameText.Get("career.hall.back"));
		back.CustomMinimumSize = new Vector2(150, CareerTheme.Tap(64));
		back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		// Wired to Close rather than QueueFree, so the button shares the single-close guard with
		// Escape.
		back.Pressed += Close;
		row.AddChild(back);

		// The page opens over another screen whose button may still hold
		// the focus; once the page is in the tree, this button takes it.
		Callable.From(() =>
		{
			// The deferred call can run after the page has already closed; the IsInsideTree check
			// skips grabbing focus then.
			if (IsInsideTree()) back.GrabFocus();
		}).CallDeferred();

		return bar;
	}

	/// <summary>
	/// Makes a card with a caption and returns both the card, which goes into a column, and its
	/// inner box, which the caller fills. Without a colour, the caption uses readable gold.
	/// </summary>
	static (PanelContainer box, VBoxContainer inner) Section(string caption, Color? color = default)
	{
		var box = CareerSetupScreen.Window(16, 12);
		box.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		var inner = CareerSetupScreen.VBox(8);
		box.AddChild(inner);
		inner.AddChild(CareerTheme.Text(caption, CareerTheme.Label, 16,
			color ?? CareerTheme.Readable(CareerHallLook.Gold)));
		return (box, inner);
	}

	/// <summary>
	/// Wrapping label that takes the full width, so long lines break inside the card instead of
	/// stretching it.
	/// </summary>
	static Label Words(string text, int size = 17, Color? color = default)
	{
		var label = CareerTheme.Text(text, CareerTheme.LabelSemi, size, color);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		return label;
	}

	Control Ended()
	{
		var (box, column) = Section(GameText.Get("hall.page.ended"));

		var chips = CareerSetupScreen.HBox(10);
		column.AddChild(chips);

		// A cleared run gets an accent chip. Any other run gets a chip naming its last turn,
		// lightened or darkened from the bad colour depending on whether the skin is light.
		var how = Entry.Completed
			? CareerTheme.Chip(GameText.Get("career.hall.cleared"), CareerTheme.Accent, 15,
				CareerTheme.OnAccent)
			: CareerTheme.Chip(GameText.Format("career.hall.ended", new KeywordArgs().Set("turn", Entry.LastTurn.ToString(Inv))),
				CareerTheme.Skin.Light ? CareerTheme.Bad.Lightened(0.55f) : CareerTheme.Bad.Darkened(0.35f), 15,
				CareerTheme.Skin.Light ? CareerTheme.Bad.Darkened(0.30f) : Colors.White);
		how.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		chips.AddChild(how);

		// Null when the scenario has no difficulty table or does not know this key; the chip is
		// then omitted.
		var difficulty = Content.Scenario.Difficulty?.Get(Entry.Difficulty);
		if (difficulty is not null)
		{
			var level = CareerTheme.Chip(CareerShown.Shown(difficulty).ToUpperInvariant(),
				CareerTheme.FrameMid, 15, CareerTheme.Ink);
			level.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			chips.AddChild(level);
		}

		var run = GameText.Format("hall.career", new KeywordArgs().Set("n", Entry.Career.ToString(Inv))).ToUpperInvariant();
		// When Day gives null, the line shows only the career number; otherwise the two are joined
		// with " · ".
		var day = CareerHallLook.Day(Entry.Date);
		if (day is not null) run += " · " + day;
		var seen = CareerTheme.Text(run, CareerTheme.Label, 15, CareerTheme.Muted);
		seen.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		seen.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// Expanding plus right alignment pushes this text to the far end of the chip row.
		seen.HorizontalAlignment = HorizontalAlignment.Right;
		chips.AddChild(seen);

		// Only unfinished runs explain their ending here; the cleared chip already says enough for
		// a completed one.
		if (!Entry.Completed)
			column.AddChild(Words(Ending()));

		// What the career came to, in counts: goals, races, wins
		// and fans.
		var tally = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
		// A flow container wraps the caption and value pairs onto new lines on a narrow screen.
		tally.AddThemeConstantOverride("h_separation", 18);
		tally.AddThemeConstantOverride("v_separation", 4);
		column.AddChild(tally);
		void Tally(string caption, string value)
		{
			var pair = CareerSetupScreen.HBox(5);
			var label = CareerTheme.Text(caption, CareerTheme.Label, 15, CareerTheme.Muted);
			label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			pair.AddChild(label);
			pair.AddChild(CareerTheme.Text(value, CareerTheme.Data, 21));
			tally.AddChild(pair);
		}
		// Goals read as cleared over total, for example "7/9".
		Tally(GameText.Get("career.screen.goals"), $"{Entry.GoalsCleared}/{Entry.Goals}");
		Tally(GameText.Get("career.screen.races"), Entry.Races.ToString(Inv));
		Tally(GameText.Get("career.screen.wins"), Entry.Wins.ToString(Inv));
		Tally(GameText.Get("career.screen.fans"), Entry.Fans.ToString("N0", Inv));
		// The streak, shown only when it is longer than one.
		if (Entry.Streak is { } lap && lap > 1)
			Tally(GameText.Get("hall.page.streak"), lap.ToString(Inv));

		// Each of these helpers gives null when it has nothing for this entry, and the row is then
		// skipped.
		if (CareerTitleLook.HallRow(Content, Entry, 520f) is { } honours) column.AddChild(honours);
		if (CareerCoachLook.HallRow(Content, Pack, Entry) is { } line) column.AddChild(line);
		return box;
	}

	// The racer as a coach, when coaching is on and it has lessons and
	// sparks to give; null otherwise.
	Control AsCoach()
	{
		// Both checks fail fast: with coaching off, or with no lessons for this entry, there is no
		// section.
		if (!Content.Coaches.On
			|| CoachPicks.Lessons(Content, Entry, Pack) is null) return null;
		// The spark card is built with mentors on. An empty result also means no section.
		var sparked = CoachSparks.Of(Content, Pack, CoachPicks.Card(Content, Entry, Pack, mentors: true), mark: default);
		if (sparked.Count == 0) return null;
		var (box, column) = Section(GameText.Get("coach.as-coach"), CareerTheme.Readable(CareerCoachLook.Pink));
		if (Lending() is { } lending) column.AddChild(lending);
		column.AddChild(CareerSparkLook.Card(Content, Pack, sparked));
		column.AddChild(Words(GameText.Get("coach.spark.chances-hall"), 14, CareerTheme.Muted));
		return box;
	}

	// The button that makes a code to lend this racer out as a coach,
	// and how many times it has been lent.
	public Button CodeButton { get; private set; }

	Control Lending()
	{
		var species = Pack.FindSpecies(Entry.Species);
		// Unknown and legendary species are never offered for lending.
		if (species is null || species.Legendary) return null;
		var logged_in = Demo is not null
			|| OnlineService.Instance is { HasServer: true, SignedIn: true };
		var lent = Demo?.label ?? SkinWardrobe.CoachLent(Entry.Seed, Entry.Racer);
		// With no button to offer and no count to show, the row is dropped.
		if (!logged_in && lent == 0) return null;

		var row = CareerSetupScreen.HBox(12);
		if (logged_in)
		{
			// Signed in, or in the demo: the code is made when the button is pressed.
			var button = CareerSetupScreen.MakeButton(GameText.Get("coach.code"),
				fontSize: 16);
			button.TooltipText = GameText.Format("coach.code-tip",
				new KeywordArgs().Set("name", GameText.Name(species)));
			button.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
			button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			button.CustomMinimumSize = new Vector2(0,
				CareerTheme.OnPhone(44f, 36f));
			// The button is captured so MakeCode can disable it and then relabel it with the
			// result.
			button.Pressed += () => MakeCode(button, species);
			row.AddChild(button);
			CodeButton = button;

			if (Demo is not null)
				GetTree().CreateTimer(0.4).Timeout += () =>
				{
					if (GodotObject.IsInstanceValid(button))
						button.EmitSignal(BaseButton.SignalName.Pressed);
				};
		}
		// The lent count appears only when it is above zero.
		if (lent > 0)
		{
			var out_ = CareerTheme.Text(GameText.Format("coach.lent", (long)lent), CareerTheme.LabelSemi, 15, CareerTheme.Readable(CareerCoachLook.Pink));
			out_.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(out_);
		}
		return row;
	}

	async void MakeCode(Button button, Species species)
	{
		// A press does nothing without the online service, unless the demo is on.
		if (Demo is null && OnlineService.Instance is null) return;
		// Lessons are looked up again at press time; when they are null, the button is left as it
		// was.
		var lessons = CoachPicks.Lessons(Content, Entry, Pack);
		if (lessons is null) return;

		// The button stays disabled while the request is out, so repeated presses cannot start a
		// second request.
		button.Disabled = true;
		// Sends the run's seed and racer, the lesson stat as a lower-case name, the aptitude key
		// or null, and the favourite.
		var ask = new CoachCodeRequest(Entry.Seed, Entry.Racer,
			lessons.Stat.ToString().ToLowerInvariant(),
			lessons.Aptitude is { } a ? Apts.Key(a) : null,
			lessons.Favourite);
		var (info, error) = Demo is { } demo
			? (new CoachCodeInfo(demo.path, Entry.Seed, Entry.Racer, "", demo.label), null)
			: await OnlineService.Instance.MakeCoachCode(ask);
		// The await can resume after the page has closed or been freed, so nothing on the page is
		// touched then.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
		button.Disabled = false;
		// On failure the button is enabled again so the player can retry. Its tooltip shows the
		// error, or nothing when no error came back.
		if (info is null)
		{
			button.Text = GameText.Get("coach.code-failed");
			button.TooltipText = error ?? "";
			return;
		}
		button.Text = GameText.Format("coach.code-shown", new KeywordArgs().Set("code", info.Code));
		// The code goes to the system clipboard, and the tooltip then says so.
		DisplayServer.ClipboardSet(info.Code);
		button.TooltipText = GameText.Format("coach.code-copied",
			new KeywordArgs().Set("code", info.Code).Set("name", GameText.Name(species)));
	}

	// Why the run ended: the race it missed and what it needed there,
	// or the stored line when no miss is found.
	string Ending()
	{
		// A completed run always gets the cleared line, without looking for a miss.
		if (Entry.Completed) return GameText.Get("career.end.cleared");
		var miss = HallOfFame.Miss(Entry, Content.Scenario);
		if (miss is null) return Entry.Ending;
		// Need 0 means the race only had to be run, 1 means it had to be won, and any other n
		// means a top-n finish; for example, 3 gives the "top 3" text.
		var need = miss.Need switch
		{
			0 => CareerText.Get("turn.need.run"),
			1 => CareerText.Get("turn.need.win"),
			var n => CareerText.Format("turn.need.top", ("n", n)),
		};
		// When the miss has no race object, its stored name is used instead.
		return GameText.Format("career.end.missed", new KeywordArgs().Set("place", GameText.Ordinal(miss.Place)).Set("race", miss.Race?.Shown() ?? miss.Name).Set("need", need));
	}

	// The big wins, latest first, each with its tier and the turn
	// it came on.
	Control BigWins()
	{
		var wins = Entry.WinList;
		var (box, column) = Section(GameText.Format("career.hall.wins", new KeywordArgs().Set("n", wins.Count.ToString(Inv))));
		if (wins.Count == 0)
		{
			column.AddChild(Words(GameText.Get("hall.page.wins-none"), 17, CareerTheme.Muted));
			return box;
		}
		// Walks WinList from its last item back to its first.
		foreach (var win in wins.AsEnumerable().Reverse())
		{
			var row = CareerSetupScreen.HBox(10);
			column.AddChild(row);

			// Only the exact tier string "Master" gets first-place medal colours; every other tier
			// gets the plain frame.
			var rank = win.Tier == "Master";
			var tier = CareerTheme.Chip(TierName(win.Tier).ToUpperInvariant(),
				rank ? CareerHallLook.Medal(1) : CareerTheme.FrameMid, 13,
				rank ? CareerHallLook.MedalInk(1) : CareerTheme.Ink, 6);
			tier.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			// A fixed minimum width of 96 lines the win names up from row to row.
			tier.CustomMinimumSize = new Vector2(96, 0);
			row.AddChild(tier);

			var name = CareerTheme.Text(win.Shown(), CareerTheme.LabelSemi, 18);
			name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			name.ClipText = true;
			row.AddChild(name);

			var when = CareerTheme.Text(GameText.Format("calendar.turn", new KeywordArgs().Set("turn", win.Turn.ToString(Inv))), CareerTheme.Label, 14, CareerTheme.Muted);
			when.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(when);
		}
		return box;
	}

	string TierName(string tier)
		=> Content.Scenario.Tiers.FirstOrDefault(t => t.Name == tier || t.Key == tier)?.Shown() ?? tier;

	Control Skills(Species species)
	{
		// Skill keys the pack does not know are dropped, so the count in the caption covers known
		// skills only.
		var skills = Entry.SkillList.Select(k => Pack.Skills.TryGetValue(k, out var s) ? s : null)
			.OfType<SkillInfo>().ToList();
		var (box, column) = Section(GameText.Format("hall.page.skills", (long)skills.Count));

		// The build first, because it is the version of the racer that these
		// badges describe: which style it runs, and what it came to in stats.
		var build = CareerSetupScreen.Flow(8, 0);
		column.AddChild(build);
		var style = CareerTheme.Text(Hud.StyleName(Entry.Style), CareerTheme.LabelSemi, 17);
		style.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		build.AddChild(style);
		var whole = CareerTheme.Text(GameText.Format("hall.page.build", new KeywordArgs().Set("level", Entry.Level.ToString(Inv)).Set("total", Entry.StatTotal.ToString("N0", Inv))), CareerTheme.Label, 15, CareerTheme.Muted);
		whole.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		build.AddChild(whole);

		// Up to five stats, each under its short name.
		var grid = CareerSetupScreen.Flow(10, 4);
		column.AddChild(grid);
		var stats = Entry.StatList;
		// Math.Min caps the grid at five stats and also stops early on a shorter list. StatShort
		// and StatColors are read by the same index i.
		for (var i = 0; i < Math.Min(5, stats.Length); i++)
		{
			var cell = CareerSetupScreen.HBox(4);
			cell.AddChild(CareerTheme.Chip(CareerScreenWords.StatShort(i),
				CareerTheme.StatColors[i], 13, Colors.White, 5));
			cell.AddChild(CareerTheme.Text(stats[i].ToString(Inv), CareerTheme.Data, 19));
			grid.AddChild(cell);
		}
		// With no known skills, the card ends after the build line and the stats.
		if (skills.Count == 0) return box;

		var flow = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
		flow.AddThemeConstantOverride("h_separation", 6);
		flow.AddThemeConstantOverride("v_separation", 6);
		column.AddChild(flow);
		var gold = new Color("ffc83d");
		foreach (var skill in skills)
			flow.AddChild(skill.Tier == "gold"
				? CareerTheme.Chip(GameText.Name(skill), gold, 15, new Color("1f2a44"))
				: CareerTheme.Chip(GameText.Name(skill), CareerTheme.FrameMid, 15, CareerTheme.Ink));
		return box;
	}

	// The egg the run left behind, if any: what it hatches, and the
	// skill it teaches when it has one.
	Control Egg()
	{
		var (box, column) = Section(GameText.Get("hall.page.egg"));
		var egg = Entry.Egg;
		if (egg is null)
		{
			column.AddChild(Words(GameText.Get("hall.page.egg-none"), 17, CareerTheme.Muted));
			return box;
		}
		var row = CareerSetupScreen.HBox(12);
		column.AddChild(row);
		row.AddChild(new CareerEggIcon { Look = CareerEggLook.Of(Pack, egg.Species),
			CustomMinimumSize = new Vector2(34, 40), SizeFlagsVertical = SizeFlags.ShrinkCenter });
		var words = CareerSetupScreen.VBox(2);
		words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		row.AddChild(words);
		words.AddChild(CareerTheme.Text(GameText.Format("career.hall.egg", new KeywordArgs().Set("species", SpeciesName(egg.Species).ToUpperInvariant())), CareerTheme.Label, 18, CareerTheme.Readable(CareerEggLook.Hatched)));
		// The skill variant is used only when the egg has a skill and the pack knows it; an
		// unknown skill key falls back to the plain tip.
		words.AddChild(Words(egg.Skill is { } skill && Pack.Skills.TryGetValue(skill, out var taught)
			? GameText.Format("career.hall.egg-tip-skill", new KeywordArgs().Set("species", SpeciesName(egg.Species)).Set("skill", GameText.Name(taught)))
			: GameText.Format("career.hall.egg-tip", new KeywordArgs().Set("species", SpeciesName(egg.Species))), 16));
		return box;
	}

	Control Partners()
	{
		var list = HallOfFame.Partners(Collection, Entry);
		var (box, column) = Section(GameText.Format("hall.page.partners", (long)list.Count));
		if (list.Count == 0)
		{
			column.AddChild(Words(GameText.Get("hall.page.partners-none"), 17, CareerTheme.Muted));
			return box;
		}
		var flow = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
		flow.AddThemeConstantOverride("h_separation", 10);
		flow.AddThemeConstantOverride("v_separation", 8);
		column.AddChild(flow);
		foreach (var partner in list)
		{
			var species = Pack.FindSpecies(partner.Species);
			var cell = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore,
				CustomMinimumSize = new Vector2(196, 0) };
			// Each partner sits in its own inset cell at least 196 wide, so the flow wraps to as
			// many per row as fit.
			cell.AddThemeStyleboxOverride("panel", CareerTheme.Box(CareerTheme.Inset, null, 8, 6, false, 10));
			flow.AddChild(cell);
			var row = CareerSetupScreen.HBox(8);
			cell.AddChild(row);
			row.AddChild(new CareerWildFace { Portrait = species is null ? null : CareerArt.Portrait(species),
				Frame = species is null ? CareerTheme.Muted : CareerTheme.TypeColor(species.Types[0]),
				Face = 44, SizeFlagsVertical = SizeFlags.ShrinkCenter });
			var words = CareerSetupScreen.VBox(0);
			words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			row.AddChild(words);
			var name = CareerTheme.Text(SpeciesName(partner.Species).ToUpperInvariant(), CareerTheme.Label, 15);
			name.ClipText = true;
			words.AddChild(name);
			// Bond counts as grown only when After has a value greater than Bond. For example,
			// Bond 3 with After 5 shows "3 to 5" in gold, while After 2 or no After shows After ??
			// Bond in muted ink.
			var grown = partner.After is { } bond && bond > partner.Bond;
			words.AddChild(CareerTheme.Text(grown ? GameText.Format("hall.page.bond-grew", new KeywordArgs().Set("from", partner.Bond.ToString(Inv)).Set("to", partner.After.Value.ToString(Inv))) : GameText.Format("hall.page.bond", new KeywordArgs().Set("n", (partner.After ?? partner.Bond).ToString(Inv))), CareerTheme.Data, 15, grown ? CareerTheme.Readable(CareerHallLook.Gold) : CareerTheme.Muted));
		}
		return box;
	}

	// The shown name of a species, or its key when the pack does not
	// know it.
	string SpeciesName(string key)
	{
		var s = Pack.FindSpecies(key);
		return s is null ? key : GameText.Name(s);
	}

	/// <summary>
	/// Hands back the theme state saved in _Ready.
	/// </summary>
	public override void _ExitTree() => CareerTheme.Restore(_floorsBefore);

	public override void _UnhandledInput(InputEvent e)
	{
		// Either a fresh Escape key press (not a repeat) or the ui_cancel action closes the page.
		if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }
			|| e.IsActionPressed("ui_cancel"))
		{
			// Consume it, so nothing underneath acts on it as well.
			GetViewport().SetInputAsHandled();
			Close();
			return;
		}
		if (e.IsActionPressed("ui_down") || e.IsActionPressed("ui_up"))
		{
			GetViewport().SetInputAsHandled();
			// Each ui_down press moves the body 120 pixels down, and each ui_up press 120 pixels
			// up.
			_scroll.ScrollVertical += e.IsActionPressed("ui_down") ? 120 : -120;
		}
	}

	void Close()
	{
		// Later calls return at once, so Closed fires at most once per page.
		if (_closing) return;
		_closing = true;
		Closed?.Invoke();
		QueueFree();
	}
}
