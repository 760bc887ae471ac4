using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// One race in the calendar, offered to the player as-is: the calendar's `Race`, and the exact `Setup` the Shop would run.
public sealed record ShopRace(CalendarRace Race, RaceSetup Setup, bool Goal)
{
	/// The next goal, or else the next race ahead, or `null` when the run is over. Entrants, track and weather as the shop would set them.
	public static ShopRace? For(CareerRun run)
	{
		if (run.IsOver)
			return null;
		// Turn >= current turn, so a race on this very turn still counts as ahead; ties on turn
		// keep calendar order.
		var race = run.NextGoal ?? run.Content.Scenario.Races.Where(r => r.Turn >= run.State.Turn).OrderBy(r => r.Turn).FirstOrDefault();
		return race is null ? null : new ShopRace(race, run.BuildRaceSetup(race), run.NextGoal != null);
	}

	/// The next goal after the one `For` offers, or `null` when there is not one, or the run is over.
	public static ShopRace? After(CareerRun run)
	{
		if (run.IsOver || run.NextGoal is not { } next)
			return null;
		// Strictly later turn than the offered goal, so that goal itself is never returned twice.
		var race = run.Content.Scenario.Goals.Where(g => g.Turn > next.Turn).MinBy(g => g.Turn);
		return race is null ? null : new ShopRace(race, run.BuildRaceSetup(race), true);
	}
}
