using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

//The season's goals picked for display: every goal when there are max or fewer, otherwise the goals whose own goal
//changed or weakened, then the world's named big goals, then the first race, topped up with the first goals - shown in
//calendar order.
public static class GoalBoard
{
    public static IReadOnlyList<CalendarRace> Featured(ScenarioRules scenario, int max)
    {
        CalendarRace[] goals = [.. scenario.Goals];
        if (goals.Length <= max) return goals;
        var pick = new HashSet<CalendarRace>();
        // Once max goals are picked, later adds are ignored, so earlier groups take priority.
        void add(CalendarRace g) { if (pick.Count < max) pick.Add(g); }
        //The defectors first, in calendar order.
        foreach (var g in goals.Where(g => g.Own is { Changed: true } or { Weak: true })) add(g);
        //The world's named big goals (ScenarioRules.BigGoals), in the order it names them.
        foreach (var key in scenario.BigGoals ?? [])
            if (goals.FirstOrDefault(g => g.Key == key) is { } big) add(big);
        // When the earlier groups already fill max, the opening goal is skipped.
        add(goals[0]); // the opening goal
        foreach (var g in goals) add(g); // top up with the first goals
        // The picks are returned in calendar order, not in the order they were picked.
        return [.. goals.Where(pick.Contains)];
    }

    //The distance classes ordered by grade, then by how many goals are built on each, then in declaration order;
    //capped at 2.
    public static DistanceClass[] BuiltOn(System.Func<DistanceClass, Grade> grade, IEnumerable<DistanceClass> goals)
    {
        // Classes with no goals count as zero, so they still appear and sort after built-on
        // classes of the same grade.
        var count = goals.GroupBy(d => d).ToDictionary(g => g.Key, g => g.Count());
        return System.Enum.GetValues<DistanceClass>().OrderBy(grade).ThenByDescending(d => count.GetValueOrDefault(d))
            .ThenBy(d => d).Take(2).ToArray();
    }
}
