using TorsaTec.Sim;

namespace TorsaTec.Career;

//What an own goal says about itself - the text its player sees on the read card: its marker, its reason and, when its
//line moved, why.
public static class OwnGoalWords
{
    //The own goal's marker, naming its racer.
    public static string Mark(string racerName) => CareerText.Format("own-goals.mark", ("racer", racerName));

    //Why the line moved - the race it replaces, or what it needs now against what it needed. Empty when it did not move.
    public static string Change(CareerContent content, CalendarRace race)
    {
        if (race.Own is not { } own) return "";
        // A replaced race that can no longer be found falls through to the need text.
        if (own.Replaces is not null && content.Scenario.Find(own.ReplacesTurn, own.Replaces) is { } was)
            return CareerText.Format("own-goals.replaces", ("race", CareerShown.Shown(was)));
        // A WasNeed of zero or less means the need never moved, so nothing is said.
        return own.WasNeed > 0 ? CareerText.Format("own-goals.need", ("need", CareerText.Cap(race.NeedText)), ("was", own.WasNeed)) : "";
    }

    //An own goal's reason - its appendix line where one exists (OwnGoal.Text), the world's own why (CalendarRace.Why)
    //otherwise, drawn through text in the form asked for and falling back to the plain why. Empty with no why or no text.
    public static string Reason(CalendarRace race, System.Func<string, string> text, string form = null)
        => race.Own?.Text is { Length: > 0 } ? CareerText.Content(CareerKeys.OwnGoal(race.Own.Line, race.Key), race.Own.Text)
            : race.Why is null || text is null ? ""
            : (GoalWhy.Form(race.Why, form) is { } telling ? text(telling) : null) ?? text(race.Why) ?? "";

    //The whole of an own goal's why as a read card shows it - the reason, then the change, joined into one line.
    public static string Why(CareerContent content, CalendarRace race, System.Func<string, string> text = null, string form = null)
    {
        var reason = Reason(race, text, form);
        var change = Change(content, race);
        // A full stop joins reason and change only when the reason lacks closing punctuation; if
        // either is empty the other stands alone.
        return reason.Length == 0 || change.Length == 0 ? reason + change
            : (reason is [.., '!' or '.' or '?'] ? reason : reason + ".") + " " + change;
    }
}
