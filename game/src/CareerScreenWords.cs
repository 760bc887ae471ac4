using System;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game
{
	/// <summary>The career screen's words: stat names, how a run ends, race distances and dates.</summary>
	public static class CareerScreenWords
	{
		public static string StatName(int stat) => MenuStyle.StatName(stat);

		public static string StatShort(int stat) => stat switch
		{
			(int)Stat.Speed => GameText.Get("career.stat.short.speed"),
			(int)Stat.Stamina => GameText.Get("career.stat.short.stamina"),
			(int)Stat.Power => GameText.Get("career.stat.short.power"),
			(int)Stat.Guts => GameText.Get("career.stat.short.guts"),
			_ => GameText.Get("career.stat.short.focus"),
		};

		/// <summary>The closing line for a run.</summary>
		public static string Ending(CareerRun run, CareerResult res)
		{
			// A completed run never reaches the missed-goal check, even when its last goal went
			// unmet.
			if (res.Completed)
				return Finals(run) ?? GameText.Get("career.end.cleared");
			// When the last race was a goal and the placing fell short of it, say so, with the placing that was needed.
			if (run.State.Ended is not null && run.State.Races.Length > 0 && run.State.Races[^1] is { } last && run.Content.Scenario.RaceOf(last) is { Goal: true } goal && !goal.Clears(last.Placing))
				return GameText.Format("career.end.missed", new KeywordArgs().Set("place", GameText.Ordinal(last.Placing), Tone.Plain).Set("race", CareerShown.Shown(goal), Tone.Plain).Set("need", goal.NeedText, Tone.Plain));
			// Any other ending uses the result's own text as it stands.
			return res.Ending;
		}

		/// <summary>The closing line for a run whose last race was its finals, or null when it wasn't.</summary>
		private static string Finals(CareerRun run)
		{
			// Only a run whose last race is its finals gets a finals line; null lets the caller
			// fall back to the cleared text.
			if (!(run.State.Races.Length > 0) || run.State.Races[^1] is not { } last || run.Content.Scenario.RaceOf(last) is not { } final || !run.IsFinals(final))
				return null;
			var b = new KeywordArgs().Set("race", CareerShown.Shown(final), Tone.Plain).Set("place", GameText.Ordinal(last.Placing), Tone.Plain);
			if (last.Placing == 1) return GameText.Format("career.end.finals-won", b);
			// A rival placing of 0 or less means there is nothing to compare, so the plain finals
			// placing is shown; a tie with the rival counts as beating them.
			if (run.Rival is { } rival && last.Rival is > 0 and var theirs) return GameText.Format(theirs < last.Placing ? "career.end.finals-lost" : "career.end.finals-beat", b.Set("rival", rival.Name, Tone.Plain).Set("theirs", GameText.Ordinal(theirs), Tone.Plain));
			return GameText.Format("career.end.finals-place", b);
		}

		/// <summary>The closing line for a Hall entry.</summary>
		public static string Ending(HallEntry h) => h.Completed ? GameText.Get("career.end.cleared") : h.Ending;

		/// <summary>A species name marked as shiny.</summary>
		public static string ShinyName(string name) => GameText.Format("career.screen.shiny-name", new KeywordArgs().Set("name", name, Tone.Plain));

		/// <summary>The words a race's distance class reads as.</summary>
		public static string Distance(DistanceClass d) => d switch
		{
			DistanceClass.Sprint => GameText.Get("race.distance.sprint"),
			DistanceClass.Mile => GameText.Get("race.distance.mile"),
			DistanceClass.Medium => GameText.Get("race.distance.medium"),
			_ => GameText.Get("race.distance.long"),
		};

		/// <summary>True on a turn the scenario dates, as opposed to one past its last year.</summary>
		private static bool InYears(CareerContent content, int turn) => turn >= 1 && turn <= content.Rules.Turns && content.YearOf(turn) < content.Rules.Years.Length;

		/// <summary>The year label for a turn: the Finals past the schedule, the scenario's finale on a turn past its last year, else the year the turn falls in.</summary>
		public static string Year(CareerContent content, int turn)
		{
			// Turns past Rules.Turns are checked before InYears, which is false for them too, so
			// the Finals label wins over the finale.
			if (turn > content.Rules.Turns)
				return GameText.Get("scenario.date.finals");
			if (!InYears(content, turn))
				return CareerShown.ShownFinale(content.Scenario);
			return GameText.Format("career.date.year", new KeywordArgs().Set("year", CareerShown.YearShown(content, content.YearOf(turn)), Tone.Plain));
		}

		/// <summary>The two-week stretch a turn sits in: the scenario's half-month, a week number past the last year, and nothing past the schedule.</summary>
		public static string Half(CareerContent content, int turn)
		{
			// Past the schedule there is no half-month to show.
			if (turn > content.Rules.Turns) return "";
			if (!InYears(content, turn)) return GameText.Format("career.date.week", new KeywordArgs().Set("week", Week(content, turn).ToString(), Tone.Plain));
			return content.HalfMonth(turn);
		}

		/// <summary>The words a turn's date comes out as — its half-month on a turn the scenario dates, its own date text otherwise.</summary>
		public static string Words(CareerContent content, int turn) => InYears(content, turn) ? content.HalfMonth(turn) : content.Date(turn);

		/// <summary>True whenever a dated turn lands in the later of its two weeks.</summary>
		public static bool IsLate(CareerContent content, int turn) => InYears(content, turn) && ((turn - 1) % Math.Max(1, content.Rules.TurnsPerYear)) % 2 == 1;

		/// <summary>A date as the watch says it — the month's short name and its early/late half on a dated turn, or the stretch's own name (else the year label) otherwise, upper-cased.</summary>
		public static string Short(CareerContent content, int turn)
		{
			if (!InYears(content, turn))
			{
				// Past the last year Half gives a week label, but past the schedule it gives an
				// empty string, so the year label (the Finals) is shown instead.
				var half = Half(content, turn);
				return (half is { Length: > 0 } ? half : Year(content, turn)).ToUpperInvariant();
			}
			// n is the turn's index within its year, so turn 1 gives 0; Math.Max keeps a zero
			// TurnsPerYear from dividing by zero.
			var n = (turn - 1) % Math.Max(1, content.Rules.TurnsPerYear);
			// Two turns make a month, so with 24 turns a year n = 5 reads as month 3, late half;
			// the % 12 wraps any index past twelve months back to the start.
			var month = CareerContent.MonthName(n / 2 % 12 + 1);
			// The month name is cut to its first three letters, or kept whole when it is shorter
			// than that.
			var b = new KeywordArgs().Set("month", month.Substring(0, Math.Min(3, month.Length)), Tone.Plain);
			return (n % 2 == 0 ? GameText.Format("career.date.short-early", b) : GameText.Format("career.date.short-late", b)).ToUpperInvariant();
		}

		/// <summary>The week a turn falls on, counted past the last dated year.</summary>
		private static int Week(CareerContent content, int turn) => turn - content.Rules.Years.Length * content.Rules.TurnsPerYear;
	}
}
