using System;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A sample Team Trials season, in the shape the server hands over: a week's view
/// with courses, a league table, the last day's results, and a team built from six dressed
/// racers. Every racer is built here from the game's own content, so no hand-typed value
/// gets into the view. Pure: no engine.</summary>
public static class TeamTrialsSample
{
    /// <summary>A season's view and a team's six dressed racers, built from the same race
    /// records a claim carries (the game's frozen files, seeded here only because a view
    /// cannot exist without one). <paramref name="spare"/> leaves the long-key slot out of
    /// the team.</summary>
    public static (TeamTrialsNow Now, TeamRacer[] Racers) Make(CareerContent content, bool spare = false)
    {
        // The pack is resolved through the content, so species, courses and aptitudes all come
        // from the same loaded data the career uses.
        var pack = content.PackFor(GameContent.LoadPack());
        var final = content.Scenario.Goals.Last();
        var scenario = content.Scenario;
        // Each racer's seed is its identity: the team picks and the results below find racers by
        // it, so the six seeds must stay distinct.
        TeamRacer Build(ulong seed, string species, string grade, int score)
        {
            var sp = pack.GetSpecies(species);
            // The final turn's rival a little above its field par, then dressed to the
            // species' best running style, so the time and the style agree the way a
            // claim's do.
            var built = CareerField.Rival(sp, pack.GetCourse(final.Course),
                scenario.Field.ParAt(final.Turn) * 115 / 100, scenario.Field,
                Rng.Derive(seed, 7));
            // A species with no aptitude entry keeps the rival's own style and is not re-dressed.
            var sets = pack.AptitudeFor(sp)?.Styles;
            if (sets != null)
            {
                // Picks the style whose aptitude sorts lowest, with ties going to whichever comes
                // first in BackToFront.
                var style = PaddockText.BackToFront.OrderBy(s => sets.For(s)).First();
                built = TeamRacers.Entry(built, seed, style);
            }
            var st = built.Stats;
            return new TeamRacer(seed, species, species, grade, score,
                st.Speed + st.Stamina + st.Power + st.Guts + st.Focus,
                CareerAction.StyleKey(built.Style), false, OnlineJson.Write(built));
        }
        var oak = Build(101UL, "jolteon", "S", 5400);
        var wiggs = Build(102UL, "lapras", "S", 5250);
        var day = Build(103UL, "charizard", "A", 4800);
        var przewalski = Build(104UL, "arcanine", "A", 4650);
        var masters = Build(105UL, "dragonite", "A", 4500);
        var clover = Build(106UL, "rapidash", "B", 3900);
        var racers = new[] { oak, wiggs, day, przewalski, masters, clover };
        // With spare set, the long pick is dropped and the team has three slots, leaving that
        // distance open.
        var team = new[]
        {
            new TeamSlotPick("sprint", oak.Seed, oak.Start, null, null),
            new TeamSlotPick("mile", day.Seed, day.Start, null, null),
            new TeamSlotPick("medium", przewalski.Seed, przewalski.Start, null, null),
            new TeamSlotPick("long", wiggs.Seed, wiggs.Start, null, null),
        }.Where(x => !spare || x.Distance != "long").ToArray();
        var now = DateTimeOffset.Now;
        var ends = new DateTimeOffset(now.Year, now.Month, now.Day, 20, 0, 0, now.Offset);
        // Past eight in the evening the call moves to tomorrow, so the deadline always lies ahead
        // of now.
        if (ends <= now) ends = ends.AddDays(1);
        // The season: the game's own week (Monday-started), the day's call at eight in the
        // evening, a league of names around you with seeded points, and the last day's
        // four results.
        var week = now.Date.AddDays(-((int)now.DayOfWeek + 6) % 7);
        var me = Profile.Name;
        var names = new[] { "Ruby Rush", "Team Tidal", "Bolt Club", "Kaz", "Sable", me,
            "Misty", "Brock", "Erika", "Blaine", "Koga", "Surge", "Sabrina", "Lorelei" };
        // The points, wins and change arrays are read by index alongside names, so all four must
        // keep the same length and order.
        var points = new[] { 214, 199, 187, 172, 166, 162, 158, 149, 141, 133, 120, 112, 97, 85 };
        var wins = new[] { 9, 7, 6, 5, 4, 4, 4, 3, 3, 2, 2, 1, 1, 0 };
        var change = new[] { 31, 22, 27, 18, 24, 26, 15, 19, 12, 20, 9, 14, 8, 6 };
        var rows = names.Select((n, i) => new LeagueRow(i + 1, n, points[i], wins[i], change[i], n == me)).ToArray();
        var courses = TeamRacers.Distances
            .Select(d => TeamRacers.Courses(content, pack, d)).ToArray();
        // Each tuple is (distance index, racer, finishing place). The place must lie between 1 and
        // 7, since it indexes the seven-entry points table.
        var last = new[] { (0, oak, 3), (1, day, 1), (2, przewalski, 4), (3, wiggs, 2) }
            .Select(x =>
            {
                // The results use each distance's first course, so every distance needs at least
                // one course.
                var c = courses[x.Item1][0];
                var pts = new[] { 10, 7, 5, 4, 3, 2, 1 };
                return new TeamRaceInfo(x.Item1 + 1, TeamRacers.Key(TeamRacers.Distances[x.Item1]),
                    c.Key, c.Name, x.Item2.Species, x.Item3, pts[x.Item3 - 1]);
            }).ToArray();
        var tour = TeamRacers.Distances.Select((d, i) =>
        {
            // Each class's second course where it has one, else its first.
            var c = courses[i][System.Math.Min(1, courses[i].Count - 1)];
            return new TeamCourse(TeamRacers.Key(d), c.Key, c.Name, c.Length);
        }).ToArray();
        // Index 5 is the player's row, so the view's own points and change match that row in the
        // table.
        var view = new TeamTrialsNow(week.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            2, new DateTimeOffset(week.AddDays(7)), ends, tour,
            System.Array.Empty<TeamSlot>(), racers.Length, names.Length, 6,
            points[5], change[5], rows, ends.AddDays(-1), last);
        return (With(view, team, racers), racers);
    }

    /// <summary>The view with its team filled in: each pick matched to its racer by seed
    /// and start, taking that racer's species, grade, style (unless the pick names one)
    /// and shininess. Pure, like <see cref="Make"/>.</summary>
    public static TeamTrialsNow With(TeamTrialsNow now, TeamSlotPick[] team, TeamRacer[] racers)
        => now with
        {
            Team = team.Select(p =>
            {
                // First throws when no racer matches both seed and start, so every pick must name
                // a racer in the list.
                var r = racers.First(x => x.Seed == p.Seed && x.Start == p.Start);
                return new TeamSlot(p.Distance, r.Seed, r.Start, r.Species, r.Grade,
                    p.Style ?? r.Style, p.Moves, r.Shiny, null, null, null);
            }).ToArray(),
        };
}
