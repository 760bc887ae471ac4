using TorsaTec.Sim;

namespace TorsaTec.Career;

/// What learning a skill is worth, in the units the Shop shows: how many places, and how far the finish line, the horse in `entry` would place if it had it.
public static class SkillWorth
{
	/// The place (1 to the field size) and finish time (seconds) `entry` has in a given race.
	public static (int Place, double Time) FinishOf(ContentPack pack, RaceSetup setup, int entry = 0)
		=> Finish(RaceSimulator.Run(pack, setup), entry);

	/// Place and finish time in a result instead of a race.
	public static (int Place, double Time) Finish(RaceResult race, int entry = 0)
		=> (Array.IndexOf(race.Placings, entry) + 1, race.FinishTimes[entry].ToDouble());

	/// `setup` with skill `key`, and the skill it upgrades, given to entry `entry`.
	public static RaceSetup With(ContentPack pack, RaceSetup setup, string key, int entry = 0)
	{
		var old = setup.Entries[entry];
		// Copy so the caller's setup keeps its own skill list; a null list counts as none.
		var skills = (old.Skills ?? []).ToList();
		var upgrades = pack.Skills[key].Upgrades;
		// The upgraded skill goes in first so the entry holds both, and a duplicate is never
		// added.
		if (upgrades is not null && !skills.Contains(upgrades))
			skills.Add(upgrades);
		if (!skills.Contains(key))
			skills.Add(key);

		var entries = setup.Entries.ToArray();
		// Entries are copied into a new array so only the returned setup changes.
		entries[entry] = old with { Skills = skills.ToArray() };
		return setup with { Entries = entries };
	}

	/// Whether `key` upgrades a skill that entry `entry` already has.
	public static bool Replaces(ContentPack pack, RaceSetup setup, string key, int entry = 0)
	{
		var upgrades = pack.Skills[key].Upgrades;
		return upgrades is not null && (setup.Entries[entry].Skills ?? []).Contains(upgrades);
	}

	/// The finish `setup` gives `entry`, and whether `key` would take part in it.
	public static (int Place, double Time, bool Acted) RunWith(ContentPack pack, RaceSetup setup, string key, int entry = 0)
	{
		var (race, acted) = RaceWith(pack, setup, key, entry);
		var (place, time) = Finish(race, entry);
		return (place, time, acted);
	}

	/// The same race in full, and whether the skill acted in it.
	public static (RaceResult Race, bool Acted) RaceWith(ContentPack pack, RaceSetup setup, string key, int entry = 0)
	{
		var seen = new List<RaceMoment>();
		var race = RaceSimulator.Run(pack, With(pack, setup, key, entry), skip: null, seen: seen);
		return (race, Acted(race, seen, key, entry));
	}

	/// Whether skill `key` played for entry `entry`: among the moments seen, or as an activation in the race's events.
	public static bool Acted(RaceResult result, IEnumerable<RaceMoment> seen, string key, int entry = 0)
	{
		var source = "skill:" + key;
		// Either record counts: a skill seen as a moment or only logged as an activation event
		// both mean it played.
		return seen.Any(m => m.Key.Entry == entry && m.Key.Kind == MomentKind.Skill && m.Source == source)
			|| result.Events.Any(e => e.Racer == entry && e.Kind == RaceEventKind.Skill && e.Source == source);
	}

	/// How much of one race (seconds on the finish line) learning `key` would be worth, or 0 when the skill neither acted nor upgrades one the entry has.
	public static double Of(ContentPack pack, RaceSetup setup, string key, int entry = 0)
	{
		var (_, withTime, acted) = RunWith(pack, setup, key, entry);
		// A skill that replaces one still counts even if it never fired, since losing the old
		// effect can change the time. Positive means faster, e.g. 92.4 without and 92.1 with gives
		// 0.3.
		return acted || Replaces(pack, setup, key, entry) ? FinishOf(pack, setup, entry).Time - withTime : 0;
	}
}
