using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public partial class TeamTrialsSheet : Control
{
	private readonly List<FreeChip> _slots = new();
	private readonly MenuScreen _menu;
	private readonly ContentPack _pack;
	private readonly RaceRules _rules;
	private readonly bool _sample;
	private PanelContainer _panel;
	private TeamTrialsNow _now;
	private TeamRacer[] _racers;
	private Label _note;
	private (string Text, bool Bad)? _noteText;
	private bool _busy;
	private static Color Bad => MenuStyle.BadText;
	private SheetScale _s;

	// The picker: a racer for one distance's slot. The pool and the clicked
	// slot stay with the sheet, and every pick is a round trip to the
	// service. `Prefer` lands a re-entry on the racer with that seed;
	// `OpenSlot` reopens the picker on arrival.
	private Control _picker;
	private int _pickSlot = -1;
	private TeamRacer _pickRacer;
	private FreeRacerBuild _build;
	private readonly List<(FreeChip Chip, TeamRacer Racer, Label Name)> _pickChips = new();
	private Label _pickName, _pickNote;
	private HBoxContainer _pickSub;
	private FreeChip _pickSet;
	public ulong? Prefer;
	public int OpenSlot = -1;
	private float _footHeight;

	public event Action<TeamTrialsNow, TeamRacer[]> Changed;

	public TeamTrialsSheet(MenuScreen menu, TeamTrialsNow now, TeamRacer[] racers, bool sample) {
		_menu = menu;
		_now = now;
		_racers = racers;
		_sample = sample;
		_pack = menu.Content.PackFor(GameContent.LoadPack());
		_rules = menu.Content.Scenario.Rules;
	}

	// When a week's next race is, as a word: today, tonight, tomorrow, else
	// the day.
	public static string When(DateTimeOffset at) {
		var local = at.ToLocalTime();
		var today = DateTimeOffset.Now.Date;
		var kw = new KeywordArgs().Set("time", local.ToString("HH:mm", CultureInfo.InvariantCulture));
		// The split is at 17:00 local time: earlier is "today", from then on "tonight".
		if (local.Date == today) return GameText.Format(local.Hour < 17 ? "team-trials.when.today" : "team-trials.when.tonight", kw);
		if (local.Date == today.AddDays(1)) return GameText.Format("team-trials.when.tomorrow", kw);
		return GameText.Format("team-trials.when.day", kw.Set("day", DayName(local)));
	}

	// The day's name, read from its three-letter key.
	private static string DayName(DateTimeOffset at) => GameText.Get("day." + at.DayOfWeek.ToString()[..3].ToLowerInvariant());

	// Wikilinks: the trial itself this week and the standing name, once the
	// team has a place.
	public static KeywordContext Context(TeamTrialsNow now) => id => {
		// With no place yet, no id links to anything.
		if (now.Place is not { } place) return null;
		var points = now.Points.ToString("N0", CultureInfo.InvariantCulture);
		return id switch {
			"team-trials" => new KeywordArgs().Set("value", GameText.Ordinal(place))
				.Set("total", now.Teams.ToString(CultureInfo.InvariantCulture)),
			"league-points" => now.LastNight is null
				? new KeywordArgs().Set("value", points).Num("team-trials.num-points")
				: new KeywordArgs().Set("value", points).Change("change", now.Change),
			_ => null
		};
	};

	// A course in the form both the slots and the last night use: its name
	// and its length.
	public static string CourseText(string name, int length) => GameText.Format("race.course-value", new KeywordArgs()
		.Set("course", name).Set("length", length.ToString("N0", CultureInfo.InvariantCulture)));

	public override void _Ready() {
		AddToGroup("plays_upright");
		_s = SheetScale.For(this);
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;

		var dim = new ColorRect {
			Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.30f : 0.5f),
			MouseFilter = MouseFilterEnum.Stop
		};
		dim.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(dim);

		var holder = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		holder.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(holder);

		// Its own panel, so a tap on the dim falls through to close it.
		_panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
		_panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1.0f, 22, outer: true));
		holder.AddChild(_panel);

		Build(0);
		// A re-entry opens the picker on its own distance, once the slots are
		// built.
		if (OpenSlot >= 0) Callable.From(() =>
			OpenPicker(Math.Clamp(OpenSlot, 0, TeamRacers.Distances.Length - 1))).CallDeferred();
		MenuSheet.TapToClose(dim, _menu.CloseModal);
		MenuSheet.Open(_panel, dim);
	}

	// This week's course for a distance, else the first course for it.
	private Course CourseOf(DistanceClass d) =>
		_now.Courses.FirstOrDefault(c => c.Distance == TeamRacers.Key(d)) is { } next
			&& _pack.Courses.FirstOrDefault(c => c.Key == next.Course) is { } scheduled
			? scheduled
			: TeamRacers.Courses(_menu.Content, _pack, d).FirstOrDefault();

	private TeamSlot SlotOf(DistanceClass d) => _now.Team.FirstOrDefault(s => s.Distance == TeamRacers.Key(d));
	// The species' name, or its key read as a word if the pack has lost it.
	private string SpeciesName(string key) => GameText.SpeciesName(_pack, key);

	// The whole sheet, rebuilt in place; focus goes to the given slot.
	private void Build(int focus) {
		// Children are removed before they are freed, so the panel is empty at once rather than
		// only at the end of the frame.
		foreach (var child in _panel.GetChildren()) { _panel.RemoveChild(child); child.QueueFree(); }
		_slots.Clear();

		var wide = _s.Wide;
		var avail = _s.Canvas.X - 40;
		var cap = wide ? Math.Min(avail, _s.Phone ? 1180f : 1000f) : avail;
		var col = MenuStyle.VBox(12);
		col.CustomMinimumSize = new Vector2(cap, 0);
		_panel.AddChild(col);

		var head = MenuStyle.HBox(12);
		col.AddChild(head);
		var title = MenuStyle.Title(GameText.Get("team-trials.title"), _s.T(30));
		title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		head.AddChild(title);
		head.AddChild(MenuStyle.Caps(GameText.Format("team-trials.week", new KeywordArgs()
			.Set("n", _now.Number.ToString(CultureInfo.InvariantCulture))), _s.T(14), MenuStyle.Light));
		head.AddChild(MenuSheet.CloseButton(_s, _menu.CloseModal));

		var body = MenuStyle.VBox(14);
		body.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		body.AddChild(Slots(wide));

		// The standings and last night sit side by side when wide, one after
		// another on a narrow screen.
		var lists = wide ? MenuStyle.HBox(28) : MenuStyle.VBox(14) as Container;
		// The narrow layout allows one more row, since the table has the full width to itself.
		var left = Table(wide ? 8 : 9);
		left.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		left.SizeFlagsStretchRatio = 1.25f;
		lists.AddChild(left);
		var right = LastNight();
		right.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		lists.AddChild(right);
		body.AddChild(lists);

		// The slots, the standings, and last night scroll between the head
		// and the foot. The free height is only known after the first layout,
		// so the scroll's height cap is set once that has run.
		var scroll = new ScrollContainer {
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			FollowFocus = true,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		scroll.AddChild(body);
		col.AddChild(scroll);

		// The next race and the button to set the team stay fixed beneath the
		// scroll.
		col.AddChild(Foot());

		// The free height is only known after the first layout, so this runs deferred. The scroll
		// may be freed by a rebuild in between, hence the validity check.
		Callable.From(() => {
			if (!GodotObject.IsInstanceValid(scroll)) return;
			// The screen's height less the margins, the head and the foot.
			var free = _s.Canvas.Y - 80
				- head.GetCombinedMinimumSize().Y - _footHeight - 40;
			// For example, a 1080 canvas with a 50 head and a 54 foot gives 1080 - 80 - 50 - 54 -
			// 40 = 856. The body is capped at that height, and the result is never below 120.
			scroll.CustomMinimumSize = new Vector2(0, Math.Max(120, Math.Min(
				body.GetCombinedMinimumSize().Y, free)));
		}).CallDeferred();

		(_slots.ElementAtOrDefault(Math.Clamp(focus, 0, 3)))?.CallDeferred(Control.MethodName.GrabFocus);
	}

	// The slots, one per distance: the distance, the course when it is set,
	// and the racer.
	private Control Slots(bool wide) {
		var grid = new GridContainer { Columns = wide ? 4 : 2, MouseFilter = MouseFilterEnum.Ignore };
		grid.AddThemeConstantOverride("h_separation", 8);
		grid.AddThemeConstantOverride("v_separation", 8);
		var pic = _s.Phone ? Math.Max(52, (int)(_s.TextFloor * 2.4f)) : 52;
		for (int i = 0; i < TeamRacers.Distances.Length; i++) {
			var index = i;
			var d = TeamRacers.Distances[i];
			var slot = SlotOf(d);
			var course = _now.Courses.FirstOrDefault(c => c.Distance == TeamRacers.Key(d));
			var chip = new FreeChip {
				Stripe = false, Cursor = false, PadX = 12, PadY = 8,
				CustomMinimumSize = new Vector2(0, _s.H(104)),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			var stack = MenuStyle.VBox(4);
			chip.AddChild(stack);

			// The distance above its course.
			var top = MenuStyle.HBox(8);
			top.AddChild(MenuStyle.Caps(MenuWords.DistanceName(d), _s.T(13), MenuStyle.AccentText));
			var courseText = MenuStyle.Body(course == null ? "" : GameText.CourseName(course.Course, course.Name), _s.T(12), MenuStyle.Muted);
			courseText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			courseText.HorizontalAlignment = HorizontalAlignment.Right;
			// One line, cut rather than wrapped.
			courseText.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			courseText.ClipText = true;
			top.AddChild(courseText);
			stack.AddChild(top);

			// The racer, with its portrait.
			var row = MenuStyle.HBox(10);
			stack.AddChild(row);
			var species = slot == null ? null : _pack.FindSpecies(slot.Species);
			row.AddChild(MenuStyle.Portrait(species, pic, slot?.Shiny == true));
			var words = MenuStyle.VBox(0);
			words.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			words.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			var name = MenuStyle.Title(slot == null ? GameText.Get("team-trials.pick-racer") : species == null ? slot.Species : GameText.Name(species),
				_s.T(slot == null ? 18 : 22), slot == null ? MenuStyle.Muted : MenuStyle.Ink);
			name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			name.ClipText = true;
			words.AddChild(name);
			if (slot != null) {
				// The grade, and the style or why the racer can't race.
				var grade = MenuStyle.HBox(6);
				grade.AddChild(MenuStyle.Title(slot.Grade, _s.T(22),
					Enum.TryParse(slot.Grade, out Grade g) ? PaddockText.GradeInk(g) : MenuStyle.Ink));
				grade.AddChild(MenuStyle.Caps(slot.Problem != null ? GameText.Get("team-trials.cant-race")
					: MenuWords.StyleName(TeamRacers.ParseStyle(slot.Style) ?? RunningStyle.EndCloser),
					_s.T(12), slot.Problem != null ? Bad : MenuStyle.Light));
				words.AddChild(grade);
			}
			row.AddChild(words);

			chip.TooltipText = ServerWords.Of(slot?.Problem, slot?.ProblemCode, slot?.ProblemArgs)
				?? (slot == null ? GameText.Format("team-trials.slot-tip-empty",
					new KeywordArgs().Set("distance", MenuWords.DistanceName(d).ToLowerInvariant()))
				: GameText.Get("team-trials.slot-tip"));
			chip.Chosen += () => OpenPicker(index);
			grid.AddChild(chip);
			_slots.Add(chip);
		}
		return grid;
	}

	// The standings, at most `most` rows: the top ones, or the top three and
	// a gap before the rows around one's own place.
	private Control Table(int most) {
		var col = MenuStyle.VBox(4);
		var head = MenuStyle.HBox(12);
		// Wide enough for a three-digit number at the name font.
		var rank = MenuStyle.Caps(GameText.Get("team-trials.col-rank"), _s.T(12));
		rank.CustomMinimumSize = new Vector2(_s.Phone ? _s.T(12) * 2.6f : 36, 0);
		head.AddChild(rank);
		var team = MenuStyle.Caps(GameText.Get("team-trials.col-team"), _s.T(12));
		team.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		head.AddChild(team);
		head.AddChild(MenuWords.Line(GameText.Get("team-trials.col-points"), _s.T(12), MenuStyle.Light, null, Context(_now)));
		col.AddChild(head);

		if (_now.Table.Length == 0) {
			col.AddChild(MenuStyle.Para(_now.Team.Length == 0 ? GameText.Get("team-trials.no-table")
				: GameText.Format("team-trials.first-race", new KeywordArgs().Set("when", When(_now.NextRace))), _s.T(15)));
			return col;
		}

		var me = _now.Table.FirstOrDefault(r => r.You);
		var rows = new List<LeagueRow>();
		// Either the whole top of the table, with one's own row still shown if it falls past the
		// cut, or the top three, a gap and the rows beside one's own. For example, with most = 8
		// and own place 20 this shows places 1, 2, 3, the gap, then 19, 20 and 21. Taking most - 4
		// leaves room for the three top rows and the gap.
		if (me == null || me.Place <= most - 1) rows.AddRange(_now.Table.Where(r => r.Place <= most || r.You).Take(most));
		else {
			rows.AddRange(_now.Table.Take(3));
			// A null row stands for the gap and is drawn as the gap text in the loop below.
			rows.Add(null);
			rows.AddRange(_now.Table.Where(r => r.Place > 3 && Math.Abs(r.Place - me.Place) <= 1).Take(most - 4));
		}
		var text = _s.T(17);
		foreach (var row in rows) {
			if (row == null) { col.AddChild(MenuStyle.Body(GameText.Get("team-trials.gap"), text, MenuStyle.Muted)); continue; }
			var line = MenuStyle.HBox(12);
			var ink = row.You ? MenuStyle.AccentText : MenuStyle.Ink;
			var place = MenuStyle.Number($"{row.Place}", text, ink);
			place.CustomMinimumSize = new Vector2(_s.Phone ? _s.T(12) * 2.6f : 36, 0);
			line.AddChild(place);
			var name = MenuStyle.Body(row.You ? GameText.Format("team-trials.you", new KeywordArgs().Set("team", Profile.Show(row.Team))) : Profile.Show(row.Team), text, ink);
			name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			name.ClipText = true;
			line.AddChild(name);
			// Her own row shows its rise this week.
			if (row.You && row.Change > 0)
				line.AddChild(MenuStyle.Number($"+{row.Change}", _s.T(15), MenuWords.ToneColor(Tone.Good)));
			line.AddChild(MenuStyle.Number(row.Points.ToString("N0", CultureInfo.InvariantCulture), text, ink));
			col.AddChild(line);
		}
		return col;
	}

	// The night just run: each of her races with its place, the points it
	// brought in, and a button to watch it.
	private Control LastNight() {
		var col = MenuStyle.VBox(6);
		col.AddChild(MenuStyle.Caps(_now.LastNight is { } gone
			? GameText.Format("team-trials.last-night-day", new KeywordArgs().Set("day", DayName(gone.ToLocalTime())))
			: GameText.Get("team-trials.last-night"), _s.T(12)));
		if (_now.LastRaces.Length == 0) {
			col.AddChild(MenuStyle.Para(_now.LastNight is null
				? GameText.Get("team-trials.no-night") : GameText.Get("team-trials.didnt-race"), _s.T(15)));
			return col;
		}
		foreach (var race in _now.LastRaces) {
			var line = MenuStyle.HBox(10);
			var theRace = race;
			// The distance gets a column wide enough to read whole.
			var distance = TeamRacers.Parse(race.Distance) is { } d
				? (Control)MenuWords.DistanceLink(d, _s.T(12), true, null, MenuStyle.Light, id =>
					id == "distance" && _pack.Courses.FirstOrDefault(c => c.Key == theRace.Course) is { } distanceCourse
						? new KeywordArgs().Set("value", CourseText(GameText.Name(distanceCourse), distanceCourse.Length))
						: Context(_now)(id))
				: MenuStyle.Caps(race.Distance, _s.T(12));
			distance.CustomMinimumSize = new Vector2(_s.Phone ? _s.T(12) * 5.5f : 64, 0);
			distance.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			line.AddChild(distance);
			var name = MenuStyle.Body(SpeciesName(race.Species), _s.T(16), MenuStyle.Ink);
			name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			// The racer's name on one line, cut; the course is its tooltip.
			name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			name.ClipText = true;
			name.TooltipText = GameText.CourseName(race.Course, race.CourseName);
			line.AddChild(name);
			var place = MenuStyle.Number(GameText.Ordinal(race.Placing), _s.T(16), race.Placing == 1 ? MenuStyle.AccentText : MenuStyle.Ink);
			place.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			line.AddChild(place);
			var pts = MenuStyle.Number($"+{race.Points}", _s.T(15), MenuWords.ToneColor(Tone.Good));
			pts.CustomMinimumSize = new Vector2(_s.Phone ? _s.T(15) * 2.4f : 34, 0);
			pts.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			line.AddChild(pts);
			// Each race can be watched again.
			var watch = new FreeChip {
				Stripe = false, Cursor = false, PadX = 12, PadY = 2,
				CustomMinimumSize = new Vector2(0, _s.H(34)),
			};
			var watchLabel = MenuStyle.Caps(GameText.Get("menu.watch"), _s.T(12), MenuStyle.AccentText);
			watchLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			watch.AddChild(watchLabel);
			watch.TooltipText = GameText.Format("team-trials.watch-tip", new KeywordArgs()
				.Set("course", GameText.CourseName(race.Course, race.CourseName)));
			var watchRace = race;
			watch.Chosen += () => Watch(watchRace);
			line.AddChild(watch);
			col.AddChild(line);
		}
		if (TrialLaunch.TeamDiffered) col.AddChild(MenuStyle.Para(GameText.Get("menu.rules-differ"), _s.T(13), MenuStyle.Muted));
		return col;
	}

	// The next race, the last note, and the button that opens the picker on
	// the first empty slot.
	private Control Foot() {
		var foot = MenuStyle.HBox(14);
		var next = MenuStyle.VBox(0);
		next.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		next.AddChild(MenuStyle.Caps(GameText.Get("team-trials.next-race"), _s.T(12)));
		next.AddChild(MenuStyle.Title(When(_now.NextRace), _s.T(26), MenuStyle.Ink));
		foot.AddChild(next);
		_note = MenuStyle.Body(_noteText?.Text ?? "", _s.T(14), _noteText?.Bad == true ? Bad : MenuStyle.Light);
		_note.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_note.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_note.HorizontalAlignment = HorizontalAlignment.Right;
		foot.AddChild(_note);
		var set = new FreeChip {
			Stripe = false, Cursor = false, PadX = 18, PadY = 6, Fill = 1, On = true,
			CustomMinimumSize = new Vector2(_s.Phone ? _s.T(24) * 7 : 200, _s.H(54)),
		};
		var label = MenuStyle.Title(GameText.Get("team-trials.set-team"), _s.T(24), MenuStyle.OnAccent);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		set.AddChild(label);
		set.Chosen += () => {
			// The first empty distance, else the first distance.
			var empty = Array.FindIndex(TeamRacers.Distances, d => SlotOf(d) == null);
			OpenPicker(empty >= 0 ? empty : 0);
		};
		foot.AddChild(set);
		// This is an estimate of the foot's height used by the deferred sizing in Build: the
		// taller of the button and two lines of the title font.
		_footHeight = Math.Max(_s.H(54), _s.T(26) * 2);
		return foot;
	}

	// The foot's note, kept across rebuilds; null clears it.
	private void Note(string text, bool bad = false) {
		// Kept so that a rebuilt foot shows the same note; it also works before the foot exists.
		_noteText = text != null ? (text, bad) : null;
		if (_note == null || !GodotObject.IsInstanceValid(_note)) return;
		_note.Text = text ?? "";
		_note.AddThemeColorOverride("font_color", bad ? Bad : MenuStyle.Light);
	}

	// Her week's race on one distance, fetched and played back. The sample
	// week has none, so the button names that and says what a race needs.
	private async Task Watch(TeamRaceInfo race) {
		// `_busy` lets only one server call run at a time; a second tap while one is pending does
		// nothing.
		if (_busy) return;
		if (_sample || OnlineService.Instance is not { } api) { Note(GameText.Get("team-trials.note.sample")); return; }
		_busy = true;
		Note(GameText.Get("team-trials.note.loading-race"));
		var (replay, problem) = await api.TeamRace(race.Id);
		_busy = false;
		// The await may outlive the sheet, so it is checked before the note or the menu is used.
		if (!GodotObject.IsInstanceValid(this)) return;
		if (replay == null) { Note(problem ?? GameText.Get("team-trials.note.race-failed"), true); return; }
		_menu.Leave(() => TrialLaunch.ToTeamRace(_menu, replay));
	}

	private async Task LoadRacers(int slot) {
		if (_busy) return;
		// On the sample week there is no server to ask, and an empty pool
		// still opens the picker.
		if (_sample || OnlineService.Instance is not { } api) { _racers ??= Array.Empty<TeamRacer>(); OpenPicker(slot); return; }
		_busy = true;
		Note(GameText.Get("team-trials.note.loading-racers"));
		var (racers, problem) = await api.TeamRacers();
		_busy = false;
		if (!GodotObject.IsInstanceValid(this)) return;
		if (racers == null) { Note(problem ?? GameText.Get("team-trials.note.racers-failed"), true); return; }
		// Racers whose species this pack lacks are dropped, because PickRacer cannot show them.
		_racers = racers.Where(r => _pack.FindSpecies(r.Species) != null).ToArray();
		Note(null);
		// Listeners get the fresh pool so that a re-entry can reuse it without fetching again.
		Changed?.Invoke(_now, _racers);
		OpenPicker(slot);
	}

	// The picker: this slot's racer and her pace and moves.
	public void OpenPicker(int slot) {
		// The pool is fetched on first use. LoadRacers comes back here only after `_racers` is
		// non-null, so this cannot loop. A failed fetch leaves it null and shows the problem in
		// the foot instead.
		if (_racers == null) { LoadRacers(slot); return; }
		ClosePicker(focus: false);
		_pickSlot = slot;
		var d = TeamRacers.Distances[slot];
		var course = CourseOf(d);
		_picker = new Control { MouseFilter = MouseFilterEnum.Stop };
		_picker.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var dim = new ColorRect {
			Color = new Color(0, 0, 0, MenuStyle.Skin.Light ? 0.25f : 0.45f),
			MouseFilter = MouseFilterEnum.Stop
		};
		dim.SetAnchorsPreset(LayoutPreset.FullRect);
		// Close and come back to here rather than to the screen behind it,
		// so the slot list keeps its place.
		dim.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) ClosePicker(); };
		_picker.AddChild(dim);
		var holder = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		holder.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_picker.AddChild(holder);
		var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
		panel.AddThemeStyleboxOverride("panel", MenuStyle.Card(1.0f, 22, outer: true));
		holder.AddChild(panel);
		var avail = _s.Canvas.X - 40;
		var col = MenuStyle.VBox(10);
		col.CustomMinimumSize = new Vector2(_s.Phone
			? _s.Wide ? Math.Min(avail, 1180f) : avail : Math.Min(avail, 600f), 0);
		panel.AddChild(col);

		var head = MenuStyle.HBox(12);
		col.AddChild(head);
		head.AddChild(MenuStyle.Title(MenuWords.DistanceName(d), _s.T(30)));
		// The course, beside the distance and short of the close button.
		var courseChip = MenuStyle.Caps(course == null ? "" : GameText.Format("team-trials.next-course", new KeywordArgs()
			.Set("course", GameText.Name(course)).Set("length", course.Length.ToString("N0", CultureInfo.InvariantCulture))), _s.T(13), MenuStyle.Light);
		courseChip.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// One line, cut to fit.
		courseChip.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		courseChip.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		courseChip.ClipText = true;
		head.AddChild(courseChip);
		head.AddChild(MenuSheet.CloseButton(_s, () => ClosePicker(), GameText.Get("menu.hint.back")));
		AddChild(_picker);
		MenuSheet.Open(panel, dim);

		if (_racers.Length == 0 || course == null) {
			col.AddChild(MenuStyle.Para(GameText.Get("team-trials.picker.none"), _s.T(16)));
			var pickNone = PickButton(GameText.Get("menu.back"), accent: false);
			pickNone.Chosen += () => ClosePicker();
			col.AddChild(pickNone);
			pickNone.CallDeferred(Control.MethodName.GrabFocus);
			return;
		}

		// The pool, the picked racer's name and grade line, and its build.
		col.AddChild(RacerStrip(d));
		var picked = MenuStyle.HBox(12);
		_pickName = MenuStyle.Title("", _s.T(26), MenuStyle.Ink);
		_pickSub = MenuStyle.HBox(0);
		_pickSub.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		picked.AddChild(_pickName);
		picked.AddChild(_pickSub);
		col.AddChild(picked);
		_build = new FreeRacerBuild(_s, _pack, this, _rules);
		col.AddChild(_build);
		_pickNote = MenuStyle.Body("", _s.T(14), Bad);
		_pickNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_pickNote.Visible = false;
		col.AddChild(_pickNote);
		var foot = MenuStyle.HBox(10);
		col.AddChild(foot);
		if (SlotOf(d) != null) {
			var leave = PickButton(GameText.Get("team-trials.picker.leave-empty"), accent: false);
			leave.Chosen += () => Send(_pickSlot, null);
			foot.AddChild(leave);
		}
		_pickSet = PickButton(GameText.Get("team-trials.set-team"), accent: true);
		_pickSet.Chosen += () => { if (_pickRacer != null) Send(_pickSlot, _pickRacer); };
		foot.AddChild(_pickSet);

		// The preferred racer, then the clicked slot's racer where the pool
		// has her, then the first not on the team, then the first.
		var current = SlotOf(d);
		// The order of fallbacks matters: a re-entry's preferred seed, then this slot's holder
		// matched on seed and start, then anyone not yet on the team. `_racers[0]` is reached only
		// past the empty-pool check above, so it cannot be out of range.
		var pick = (Prefer is { } want ? _racers.FirstOrDefault(r => r.Seed == want) : null)
			?? (current == null ? null : _racers.FirstOrDefault(r => r.Seed == current.Seed && r.Start == current.Start))
			?? _racers.FirstOrDefault(r => !_now.Team.Any(s => s.Seed == r.Seed && s.Start == r.Start))
			?? _racers[0];
		// Cleared at once so the preference steers only the first opening after a re-entry and not
		// every later one.
		Prefer = null;
		PickRacer(pick);
		_pickSet.CallDeferred(Control.MethodName.GrabFocus);
	}

	private FreeChip PickButton(string text, bool accent) {
		var chip = new FreeChip {
			Stripe = false, Cursor = false, PadX = 18, PadY = 6,
			Fill = 1, On = accent,
			CustomMinimumSize = new Vector2(0, _s.H(54)), SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		var label = MenuStyle.Title(text, _s.T(accent ? 26 : 20), accent ? MenuStyle.OnAccent : MenuStyle.Ink);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		chip.AddChild(label);
		return chip;
	}

	// The pool as a strip of chips: a racer already on another distance
	// names that distance, any other its grade.
	private Control RacerStrip(DistanceClass d) {
		_pickChips.Clear();
		var scroll = new ScrollContainer { VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
			HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever, FollowFocus = true,
			SizeFlagsHorizontal = SizeFlags.ExpandFill };
		var pic = _s.Phone ? Math.Max(52, _s.TapFloor - 14) : 52;
		var row = MenuStyle.HBox(6);
		var pad = MenuStyle.Pad(4, 6, 4, 6);
		pad.AddChild(row);
		scroll.AddChild(pad);
		foreach (var r in _racers) {
			var species = _pack.FindSpecies(r.Species);
			var chip = new FreeChip { Stripe = false, Cursor = false, PadX = 8, PadY = 6, Fill = 3 };
			var stack = MenuStyle.VBox(2);
			stack.AddChild(MenuStyle.Portrait(species, pic, r.Shiny));
			// The distance she already holds on the team, else her grade.
			var held = _now.Team.FirstOrDefault(s => s.Seed == r.Seed && s.Start == r.Start && s.Distance != TeamRacers.Key(d));
			// Only a distance other than the one being picked counts as "held".
			var fastest = held != null && TeamRacers.Parse(held.Distance) is { } kept
				? MenuWords.DistanceName(kept) : r.Grade;
			var fastestLabel = MenuStyle.Caps(fastest, _s.T(11),
				held == null ? MenuStyle.Light : MenuStyle.AccentText);
			fastestLabel.HorizontalAlignment = HorizontalAlignment.Center;
			stack.AddChild(fastestLabel);
			chip.AddChild(stack);
			var swapInto = held == null ? ""
				: TeamRacers.Parse(held.Distance) is { } heldAt ? MenuWords.DistanceName(heldAt).ToLowerInvariant() : held.Distance;
			chip.TooltipText = held == null
				? GameText.Format("team-trials.racer-tip", new KeywordArgs().Set("racer", species == null ? r.Species : GameText.Name(species)).Set("grade", r.Grade).Set("distance", swapInto))
				: GameText.Format("team-trials.racer-tip-held", new KeywordArgs().Set("racer", species == null ? r.Species : GameText.Name(species)).Set("grade", r.Grade).Set("distance", swapInto));
			var racer = r;
			chip.Chosen += () => PickRacer(racer);
			row.AddChild(chip);
			_pickChips.Add((chip, r, fastestLabel));
		}
		// Tall enough for the portrait and the line under it.
		scroll.CustomMinimumSize = new Vector2(0, pic + _s.T(11) + 34);
		return scroll;
	}

	private void PickRacer(TeamRacer r) {
		// A racer whose build cannot be read, or whose species is unknown, leaves the previous
		// pick and its chips as they were.
		if (_build == null || OnlineJson.Read<RaceEntry>(r.Build) is not { } build || _pack.FindSpecies(build.Species) is not { } species) return;
		_pickRacer = r;
		var d = TeamRacers.Distances[_pickSlot];
		foreach (var (chip, racer, fast) in _pickChips) {
			chip.On = racer == r;
			// The picked chip's label takes the accent's ink.
			if (racer == r) fast.AddThemeColorOverride("font_color", MenuStyle.OnAccent);
		}
		_pickName.Text = GameText.Name(species).ToUpperInvariant();
		// The grade on this distance, which may differ from her own.
		var atDistance = TeamRacers.DistanceGrade(_pack, build, d);
		ShowPicked(r, d, atDistance);
		// Whatever pace and moves she is already set for stand until she is
		// changed: only a fresh pick gets the style she races best at and the
		// suggested moves.
		var current = _now.Team.FirstOrDefault(s => s.Seed == r.Seed && s.Start == r.Start);
		// A racer already on the team keeps her saved style; anyone new starts on her build's own
		// style.
		var style = TeamRacers.ParseStyle(current?.Style) ?? build.Style;
		// The moves callback is handed the course so that suggested moves can be worked out per
		// course when needed.
		_build.Show(species, build.Style, style, current?.Moves, CourseOf(d), c => TeamRacers.DefaultMoves(_pack, build, r.Seed, c, _rules));
		if (_pickNote != null) _pickNote.Visible = false;
	}

	// The line under her name: her grade, and the grade on this distance
	// with the distance as a wikilink of its own. With no grade for the
	// distance, a plain line names her own.
	private void ShowPicked(TeamRacer r, DistanceClass d, Grade? atDistance) {
		// Nothing from the last racer may still hang off the line beside her
		// name.
		foreach (var child in _pickSub.GetChildren()) { _pickSub.RemoveChild(child); child.QueueFree(); }
		var kw = new KeywordArgs().Set("grade", r.Grade);
		if (atDistance is not { } grade) {
			_pickSub.AddChild(MenuWords.Line(GameText.Get("team-trials.picked-plain"), _s.T(14), MenuStyle.Light, kw)); return;
		}
		kw.Set("here", grade.ToString());
		var distance = MenuWords.DistanceLink(d, _s.T(14), true, null, MenuStyle.Light, Context(_now));
		_pickSub.AddChild(MenuWords.Line(GameText.Get("team-trials.picked"), _s.T(14), MenuStyle.Light, kw, null, true, false, null, null, ("distance", distance)));
	}

	private void ClosePicker(bool focus = true) {
		_build?.CloseSwaps();
		// Swap lists are children of the sheet, not of the picker, so they are found by their
		// "swaps" meta and dismissed here. Dismissing only the picker would leave them on screen.
		foreach (var child in GetChildren().OfType<Control>().Where(c => c.HasMeta("swaps")).ToArray()) MenuSheet.Dismiss(child);
		if (_picker != null) MenuSheet.Dismiss(_picker);
		_picker = null;
		_build = null;
		_pickChips.Clear();
		_pickRacer = null;
		// Focus returns to the slot the picker was opened from, unless a rebuild will set it.
		if (focus && _pickSlot >= 0) (_slots.ElementAtOrDefault(_pickSlot))?.CallDeferred(Control.MethodName.GrabFocus);
	}

	private async Task Send(int slot, TeamRacer racer) {
		if (_busy) return;
		var d = TeamRacers.Distances[slot];
		// The team as it stands, less this distance's pick.
		var picks = _now.Team
			.ToDictionary(s => s.Distance, s => new TeamSlotPick(s.Distance, s.Seed, s.Start, s.Style, s.Moves));
		var key = TeamRacers.Key(d);
		picks.TryGetValue(key, out var held);
		picks.Remove(key);
		if (racer != null) {
			// One racer to a distance: whatever distance she stood on before
			// gets the racer this slot held, if that was someone else.
			if (picks.Values.FirstOrDefault(p => p.Seed == racer.Seed && p.Start == racer.Start) is { } beforeThisOne) {
				picks.Remove(beforeThisOne.Distance);
				if (held != null && (held.Seed != racer.Seed || held.Start != racer.Start))
					picks[beforeThisOne.Distance] = held with { Distance = beforeThisOne.Distance };
			}
			picks[key] = new TeamSlotPick(key, racer.Seed, racer.Start,
				CareerAction.StyleKey(_build.Style), _build.Custom ? _build.Moves : null);
		}
		// The set is rebuilt in the fixed distance order, whatever order the dictionary ends up
		// in. A team with every slot emptied is refused before anything is saved or sent.
		var set = TeamRacers.Distances.Select(TeamRacers.Key).Where(picks.ContainsKey).Select(k => picks[k]).ToArray();
		if (set.Length == 0) { PickProblem(GameText.Get("team-trials.picker.need-one")); return; }
		TeamTrialsNow next;
		// The sample week is changed locally and never goes to the server.
		if (_sample) next = TeamTrialsSample.With(_now, set, _racers);
		else {
			if (OnlineService.Instance is not { } api) return;
			_busy = true;
			var (saved, problem) = await api.SetTeam(new TeamRequest(set));
			_busy = false;
			// The sheet may have been freed during the await, so nothing on it is touched if it is
			// gone.
			if (!GodotObject.IsInstanceValid(this)) return;
			if (saved == null) { PickProblem(problem ?? GameText.Get("team-trials.picker.set-failed")); return; }
			next = saved;
		}
		// A pick changes only the slots, so the sheet is rebuilt from the
		// week just returned.
		_now = next;
		Changed?.Invoke(_now, _racers);
		ClosePicker(focus: false);
		// The note is stored before Build, so the rebuilt foot shows it.
		Note(GameText.Format("team-trials.note.saved", new KeywordArgs().Set("when", When(_now.NextRace).ToLowerInvariant())));
		Build(slot);
	}

	private void PickProblem(string text) {
		if (_pickNote == null) return;
		_pickNote.Text = text;
		_pickNote.Visible = true;
	}

	public override void _UnhandledInput(InputEvent e) {
		if ((e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) || e.IsActionPressed("ui_cancel")) {
			// Escape closes an open swap list first, then the picker.
			if (_build?.SwapsOpen ?? false) { GetViewport().SetInputAsHandled(); MenuSound.Play("back"); _build.CloseSwaps(); }
			else if (_picker != null) { GetViewport().SetInputAsHandled(); MenuSound.Play("back"); ClosePicker(); }
		}
	}
}
