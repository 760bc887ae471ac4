namespace TorsaTec.Career;

/// <summary>One Classic race as the calendar screen draws it.</summary>
public sealed record CalendarSlot(
    CalendarRace Race, RaceTier Tier, TorsaTec.Sim.Course Course, RaceVenue Venue,
    TorsaTec.Sim.Grade Aptitude, TorsaTec.Sim.Grade Distance, int Fans,
    RaceGate Gate, string OnlyIn, bool Suits, bool Planned, RaceRecord? Ran);

/// <summary>One Classic-year turn: the schedule plus its day's standing.</summary>
public sealed record CalendarTurn(
    int Turn, string Date, int Year, bool Camp, bool Past, bool Now,
    string Plan, int Streak, bool StreakRisk,
    IReadOnlyList<CalendarSlot> Races)
{
    /// <summary>
    /// A turn counts as a goal turn when any of its races is a goal race. A turn with no races is
    /// never a goal.
    /// </summary>
    public bool Goal => Races.Any(r => r.Race.Goal);
}
