using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// Everything a head coach or mentor brings to a lineup — the stat sparks, the
/// aptitude bump, the signature skills, race sparks and the trained skills.
/// Each comes at its own roll, and a roll only counts while a visit is on
/// (the turn list open).
///
/// The visit's share is whole percentage points, so the roll is just the
/// printed chance times that share over a hundred.
/// </summary>
public static class CoachSparks
{
    /// The visit's share for a coach's chemistry mark, in percentage points,
    /// scaled by the mentor share when the coach is a mentor.
    public static int Share(CoachRules rules, ChemistryMark mark, bool mentor)
        => rules.ChemistryRule.ShareOf(mark) * (mentor ? rules.VisitRules.MentorShare : 100) / 100;

    /// <summary>
    /// A printed chance, scaled by the visit and capped at its most.
    /// </summary>
    public static int Chance(int baseChance, int share, int most = 100) =>
        System.Math.Min(most, baseChance * share / 100);

    /// <summary>
    /// A printed chance scaled by the visit's share, in tenths of a percent,
    /// capped at a thousand.
    /// </summary>
    public static int Tenths(int baseChance, int share) =>
        System.Math.Min(1000, baseChance * 10 * share / 100);

    /// <summary>
    /// The skills in teaching order: the card's favourite first when the list
    /// carries it, the rest in list order.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> SkillOrder(
        System.Collections.Generic.IReadOnlyList<string> skills, string favourite)
    {
        skills ??= System.Array.Empty<string>();
        // The favourite is taken once only; any repeats of it later in the list are dropped along
        // with it.
        return favourite is null || !skills.Contains(favourite) ? skills
            : skills.Where(k => k == favourite).Take(1).Concat(skills.Where(k => k != favourite));
    }

    /// <summary>
    /// The sparks this card brings to the racer standing beside it, at the
    /// visit's share. Chances are zero while no turn list is open, and nothing
    /// at all comes while the rules turn coaches off.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CoachSpark> Of(
        CareerContent content, ContentPack pack, CoachCard card,
        bool mentor = false, ChemistryMark mark = ChemistryMark.Fair, CoachRules rules = null,
        string racer = null)
    {
        rules ??= content.Coaches;
        var sparks = new System.Collections.Generic.List<CoachSpark>();
        if (!rules.On) return sparks;
        var visit = rules.VisitRules;
        bool visiting = visit.TurnList.Count > 0;
        // Example: a share of 80 from chemistry with a mentor share of 50 gives 80 * 50 / 100 = 40
        // points.
        int share = Share(rules, mark, mentor);

        // Every roll is zero while the turn list is empty, so sparks are still listed but can
        // never land.
        int Roll(int baseChance, int most = 100) => visiting ? Chance(baseChance, share, most) : 0;

        var teaches = card.Teaches;
        sparks.Add(new CoachSpark(SparkKind.Stat, teaches.Stat.ToString().ToLowerInvariant(),
            null, teaches.StatStars, rules.StartRules.StatFor(teaches.StatStars),
            Roll(visit.StatChance(teaches.StatStars)),
            1, visit.StatMost(teaches.StatStars), new[] { teaches.Stat }, Taught: true));
        if (teaches.Aptitude is { } apt)
            sparks.Add(new CoachSpark(SparkKind.Aptitude, Apts.Key(apt), null,
                teaches.AptitudeStars, teaches.AptitudeStars,
                Roll(visit.AptitudeChance(teaches.AptitudeStars), visit.AptitudeMax),
                0, 0, null, Taught: true));

        var green = CoachGreen.Of(content, pack, rules, card, mentor, racer);
        if (green is not null)
        {
            var signatures = rules.GreenRules;
            // The order of the checks decides which reason is reported: a missing career copy wins
            // over a mentor, and a mentor wins over the racer's own line.
            var off = signatures is null || green.Copy is null ? GreenOff.Later
                : mentor ? GreenOff.Mentor
                : green.OwnLine ? GreenOff.OwnLine
                : GreenOff.None;
            // Only an unblocked signature carries a start value, a roll and a stack of one;
            // otherwise all three stay zero and the spark is not taught.
            var flows = off == GreenOff.None;
            sparks.Add(new CoachSpark(SparkKind.Signature, green.Signature.Key, green.Signature.Name,
                green.Stars, flows ? signatures.StartFor(green.Stars) : 0,
                flows ? Roll(signatures.ChanceFor(green.Stars)) : 0, 0, 0, null,
                Copy: green.Copy?.Key, Taught: flows, Stack: flows ? 1 : 0, Off: off));
        }

        // With the favourite rule off, no skill is put first or flagged as the favourite.
        var favourite = visit.Favourite > 0 ? teaches.Favourite : null;
        foreach (var key in SkillOrder(card.Skills, favourite).Take(visit.SkillsMax))
        {
            // Unknown keys, star skills and inherited skills are skipped after the Take, so they
            // still use up places under SkillsMax.
            if (!pack.Skills.TryGetValue(key, out var skill) || skill.Star || skill.Inherited) continue;
            var gold = skill.Tier == "gold";
            var stars = visit.SkillStars(gold, key == favourite);
            // lead with the upgraded version when the pack has it
            var lead = gold && skill.Upgrades is { } full && pack.Skills.ContainsKey(full) ? full : key;
            sparks.Add(new CoachSpark(SparkKind.Skill, key, skill.Name,
                stars, 0,
                Roll(visit.SkillChance(stars)), 0, 0, null,
                Copy: lead, Taught: true, Stack: visit.HintLevelsFor(stars), Favourite: key == favourite));
        }

        var (flatStars, flatPoints) = visit.WinPoints;
        var starred = content.PackFor(pack);
        foreach (var win in (card.BigWins ?? System.Array.Empty<HallWin>()).Take(visit.WinsMax))
        {
            // A race is looked up by turn first and then by key alone, so a win recorded on a turn
            // the scenario no longer lists still finds its race.
            var race = content.Scenario.Find(win.Turn, win.Race)
                ?? content.Scenario.Races.FirstOrDefault(r => r.Key == win.Race);
            var venue = race is null ? null : starred.Courses.FirstOrDefault(c => c.Key == race.Course);
            var active = venue is null ? System.Array.Empty<Stat>()
                : visit.WinStatsOn(Apts.RouteOf(venue));
            var name = race is null ? null : CareerShown.Shown(race);
            // Without a shown race name the win keeps its own recorded name.
            var raceKey = string.IsNullOrEmpty(name) ? win.Name : name;
            var stars = visit.RaceStarsOf(win.Race, win.Tier);
            var points = visit.RacePointsFor(stars);
            var copy = visit.RaceHint && content.Scenario.Rules.Skills ? venue?.Venue is { } spot
                ? starred.Skills.Values.FirstOrDefault(s => s.Tier == "normal" && s.Venue == spot) : null : null;
            // A race with no stats on its route, or a venue that cannot be found, rolls nothing
            // even while a visit is on.
            var raceSparks = active.Count > 0 && visiting;
            // Race chances are kept in tenths of a percent; without race sparks the whole-percent
            // roll is multiplied by ten, so the spark's Tenths stays -1 to mark that case.
            var tenths = !raceSparks ? 0
                : visit.RaceSparks ? Tenths(visit.RaceChanceFor(stars), share)
                : Roll(visit.RaceChanceFor(stars)) * 10;
            sparks.Add(new CoachSpark(SparkKind.Race, win.Race, raceKey,
                visit.RaceSparks ? stars : 0, 0,
                tenths / 10,
                visit.RaceSparks ? points : flatStars,
                visit.RaceSparks ? points : flatPoints, active, copy?.Key, Taught: true,
                Stack: copy is null ? 0 : 1,
                Tenths: visit.RaceSparks ? tenths : -1));
        }
        return sparks;
    }

    /// <summary>
    /// The sparks of one member of a lineup, at the chemistry mark recorded for
    /// its place.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CoachSpark> Of(
        CareerContent content, ContentPack pack, CoachMember member,
        System.Collections.Generic.IReadOnlyList<CoachChemistry> chemistry,
        CoachRules rules = null, string racer = null)
    {
        // A place with no recorded chemistry falls back to the enum's default mark.
        var mark = chemistry?.FirstOrDefault(c => c.Place == member.Place)?.Mark ?? default;
        return Of(content, pack, member.Card, member.Mentor, mark, rules, racer);
    }

    /// <summary>
    /// The lineup's whole contribution: its aptitudes and stats, next to how
    /// many skills, races and taught greens its members bring. None when there
    /// are no members or the rules turn coaches off.
    /// </summary>
    public static SparkTotals Totals(
        CareerContent content, ContentPack pack,
        System.Collections.Generic.IReadOnlyList<CoachCard> coaches, string racer = null)
    {
        var members = CoachLift.MembersOf(coaches);
        // Checked before the lift is worked out, so nothing is computed for an empty lineup or
        // while coaches are off.
        if (members.Count == 0 || !content.Coaches.On) return SparkTotals.None;
        var lift = CoachLift.Of(content.Coaches, coaches);
        int skills = 0, races = 0, greens = 0;
        // Members are counted at the default Fair mark and as the rules have them, whatever
        // chemistry their places hold.
        foreach (var member in members)
            foreach (var spark in Of(content, pack, member.Card, member.Mentor, racer: racer))
                if (spark.Kind == SparkKind.Skill) skills++;
                else if (spark.Kind == SparkKind.Race) races++;
                else if (spark.Kind == SparkKind.Signature && spark.Taught) greens++;
        return new SparkTotals(
            lift.Aptitudes.ToDictionary(a => a.Aptitude, a => a.Stars), lift.Stats,
            skills, races, greens);
    }
}
