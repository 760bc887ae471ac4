using System;
using System.Globalization;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;
namespace TorsaTec.Game;

/// <summary>
/// A live race's hand-off: <see cref="ToRace"/> shows the loading curtain on the leaving
/// screen and changes. LiveRace.tscn simulates off the main thread (the curtain runs),
/// then a race screen seeded from the server's setup: the preview sheet's crests and
/// colours, the race's schedule number, BACK on the results (TO THE ROOM when the race
/// came from one, RACE AGAIN when a committed race left the room free). Racing alone
/// (--live-fake), that crew is five and the BACK quits the game.
/// </summary>
public static class LiveLaunch
{
	public const string Scene = "res://scenes/LiveRace.tscn";
	static LiveRaceStart _race;   // taken once by the screen
	static bool _replay;          // again with the same race: no live line
	static string _back;          // "sheet"/"again", for the menu to take
	public static bool Differed { get; private set; }

	/// Opens the race scene behind the loading curtain.
	public static void ToRace(Node from, LiveRaceStart race, bool replay = false)
	{
		// Differed is cleared here so that a mismatch from the previous race does not carry over
		// to this one.
		_race = race; _replay = replay; Differed = false;
		string key = OnlineJson.Read<RaceSetup>(race.Setup)?.CourseKey ?? "";
		// A race already under way on the line gets its own curtain phrase.
		bool running = !replay && LiveLine.Current?.SinceOff(race) > 0;
		string phrase = replay ? "live.loading.again" : running ? "live.loading.running" : "live.loading.live";
		LoadingCurtain.Drop(from, CourseInfo.Get(key)?.Title ?? key, GameText.Get(phrase));
		from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, Scene);
	}

	public static (LiveRaceStart race, bool replay)? TakeRace()
	{
		if (_race is null) return null;
		// Taking clears the stored race, so a second call, or a scene reload, gets null and falls
		// back to the menu.
		var value = (_race, _replay); _race = null;
		return value;
	}

	/// The screen, on arriving, <see cref="Mismatched"/> when its own simulation's hash
	/// did not match the room's.
	public static void Mismatched() => Differed = true;

	/// Back from the results to the menu: <paramref name="again"/> asks for another race.
	public static void Back(Node from, bool again)
	{
		_back = again ? "again" : "sheet";
		MenuLaunch.ToHome(from, "race");
	}

	/// <summary>
	/// The value is cleared once read, so the menu acts on "again" or "sheet" only once.
	/// </summary>
	public static string TakeBack() { string value = _back; _back = null; return value; }
}

public partial class LiveRaceScreen : Node
{
	/// <summary>
	/// This holds zero until a race is taken, so the fake and fallback paths mark race zero as
	/// seen.
	/// </summary>
	long _race; // marked seen on the line when the screen leaves

	public override void _Ready()
	{
		var taken = LiveLaunch.TakeRace();
		// The fake race runs only when no race was handed over, so a real hand-off always wins
		// over the command-line flag.
		if (taken is null && OS.GetCmdlineUserArgs().Contains("--live-fake")) { Fake(); return; }
		if (taken is not { } start || OnlineJson.Read<RaceSetup>(start.race.Setup) is not { } setup)
		{
			GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/Menu.tscn");
			return;
		}
		(LiveRaceStart race, _) = start;
		_race = race.Race;
		// A replay gets no line, so it has no live overlay, gets the plain back label, and has no
		// clock that counts from the off.
		LiveLine line = taken.Value.replay ? null : LiveLine.Current;
		// The pack the server built this race from: the career's friend crews plus the course.
		ContentPack pack = FriendRaces.PackFor(CareerFiles.LoadContent(), GameContent.LoadPack());
		// The simulation is tens of milliseconds (longer on a slow machine); the handover
		// changes to the race screen only once it is done, and a hash that arrived
		// differently sets a flag rather than a dialog.
		LoadingCurtain.Run(this, () => RaceSimulator.Run(pack, setup), result =>
		{
			// The result's hash, as 16 lowercase hex digits, is compared with the server's text as
			// is, so a hash sent in another case or width also counts as differing. A mismatch
			// only warns and sets the flag; the race is still shown.
			if (result.Hash().ToString("x16", CultureInfo.InvariantCulture) != race.Hash)
			{
				GD.PushWarning($"Live race {race.Race}: this game's run differs from the server's ({race.Hash}).");
				LiveLaunch.Mismatched();
			}
			// BACK's label: to the room when the race came from one, race again when the
			// line is free and the race was yours.
			bool bound = line?.Room?.Kind == "room";
			// Racing again is offered only when the line is live, the race is not bound to a room,
			// and the player had an entry (Yours at zero or above).
			bool again = line is not null && !bound && race.Yours >= 0;
			string back = GameText.Get(line is null ? "menu.back"
				: bound ? "live.results.to-room"
				: again ? "live.results.race-again" : "menu.back");
			var view = new RaceView
			{
				CourseKey = setup.CourseKey,
				Handover = new RaceHandover(setup, UiTheme.Skin.Key,
					back.ToUpperInvariant(), () => LiveLaunch.Back(this, again), result, race.Yours,
					line is null ? null : () => line.SinceOff(race)),
			};
			AddChild(view);
			if (line is not null) AddChild(new LiveOverlay(view, race, line, result));
		});
	}

	/// Leaving stops the cutaway's shared clock and marks the race seen on the line.
	public override void _ExitTree() { SignatureCutaway.SharedClock = false; LiveLine.Current?.RaceSeen(_race); }

	// The data screenshot knobs: --live-fake replays a local five as a room's race (no
	// server needed): --live-course names the course, --live-seed the roll and
	// --live-from the race second the clock opens on (-14 by default).
	double _fakeClock; bool _faking;
	public override void _Process(double delta) { if (_faking) _fakeClock += delta; }

	void Fake()
	{
		string[] args = OS.GetCmdlineUserArgs();
		string Arg(string name) { int i = Array.IndexOf(args, name); return i < 0 || i + 1 >= args.Length ? null : args[i + 1]; }
		ContentPack pack = FriendRaces.PackFor(CareerFiles.LoadContent(), GameContent.LoadPack());
		string key = Arg("--live-course") ?? pack.Courses.FirstOrDefault(c => c.Key == FreeRaceFile.Load().Course)?.Key ?? pack.Courses[0].Key;
		// NumberStyles.None rejects a sign, spaces and separators, so a value like "-1" or "1,000"
		// falls back to seed 28.
		ulong seed = ulong.TryParse(Arg("--live-seed"), NumberStyles.None, CultureInfo.InvariantCulture, out var fs) ? fs : 28;
		_fakeClock = double.TryParse(Arg("--live-from"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ff) ? ff : -14;
		var rivals = new[] { "charizard", "jolteon", "gengar", "lapras", "arcanine" };
		string[] names = { Profile.Shown, "Nova", "Kenji", "Sora", "Lucía" };
		RaceSetup setup = FieldBuilder.Build(pack, key, seed, null, rivals, FriendRaces.Rules);
		RaceEntry[] entries = setup.Entries.ToArray();
		// This assumes the field has at least five entries, one for each name; with fewer it
		// throws an index error.
		for (int i = 0; i < names.Length; i++) entries[i] = entries[i] with { Trainer = names[i] };
		setup = setup with { Entries = entries };
		LiveTrainer[] crew = names.Select((name, i) => new LiveTrainer(i, i + 1, name)).ToArray();
		LoadingCurtain.Drop(this, CourseInfo.Get(key)?.Title ?? key, GameText.Get("live.loading.live"));
		LoadingCurtain.Run(this, () => RaceSimulator.Run(pack, setup), result =>
		{
			var start = new LiveRaceStart(1, OnlineJson.Write(setup), result.Hash().ToString("x16", CultureInfo.InvariantCulture), 0, 0, crew, 0);
			var view = new RaceView
			{
				CourseKey = setup.CourseKey,
				Handover = new RaceHandover(setup, UiTheme.Skin.Key, GameText.Get("live.results.race-again").ToUpperInvariant(),
					() => GetTree().Quit(), result, 0, () => _fakeClock),
			};
			AddChild(view);
			AddChild(new LiveOverlay(view, start, null, result));
			// The clock starts counting only once the view is added, starting from --live-from, so
			// it opens on the pre-off countdown in the same way a room race does.
			_faking = true; // the race under way before the curtain goes, as off a room
		});
	}
}
