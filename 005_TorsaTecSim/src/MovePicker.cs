namespace TorsaTec.Sim;

/// <summary>
/// Which four moves a horse carries into the race, chosen from its learnset.
/// Each move is scored by how much the course and the horse want it, with a
/// little randomness on top; ties go by move key.
/// </summary>
public static class MovePicker
{
    public const int Slots = 4;

    public static string[] Pick(
        ContentPack pack, Species s, Course course, RaceEntry entry, Rng rng, RaceRules? rules = null)
    {
        if (!pack.Learnsets.TryGetValue(s.Key, out var learnable) || learnable.Length == 0)
            return Array.Empty<string>();

        // Status moves are ranked, not excluded. A terrain move counts only when
        // terrains are on; a field move only when the field layer and its
        // obstacles are on.
        learnable = learnable.Where(k => Allowed(pack.GetMove(k), rules)).ToArray();
        // Segment kinds are totalled by length. A fork the species can take counts under the
        // fork's kind, so a passable air fork over a hazard adds to that fork's kind instead of to
        // Hazard.
        var kinds = course.Segments.GroupBy(seg => seg.Fork is { } fk && ForkFits(s, fk) ? fk.Kind : seg.Kind)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Length));

        // Score the whole pool, best first, then skim: a move family appears once,
        // except that `Traverse` may appear for each distinct segment it answers.
        var ranked = learnable.Select(pack.GetMove).OrderByDescending(Score)
            .ThenBy(m => m.Key, StringComparer.Ordinal).ToList();
        var chosen = new List<MoveInfo>();
        foreach (var m in ranked)
        {
            // Fewer than four moves come back when the filtered pool is small or families repeat.
            // An empty learnset, or one the rules filter out entirely, gives an empty array.
            if (chosen.Count == Slots) break;
            // A second move of the same family is skipped. A Traverse is skipped only when one for
            // the same segment kind is already chosen, so a swim answer and a climb answer can
            // both be kept.
            if (chosen.Any(p => p.Family == m.Family && (m.Family != MoveFamily.Traverse || p.Segment == m.Segment))) continue;
            chosen.Add(m);
        }
        return chosen.Select(m => m.Key).ToArray();

        // With no rules at all, terrain moves and moves that need anything are both dropped. A
        // move that needs "fieldMoves" also needs both FieldMoves and FieldObstacles set.
        static bool Allowed(MoveInfo m, RaceRules? rules) =>
            (m.Family != MoveFamily.Terrain || (rules?.Terrains ?? false)) &&
            (m.Needs is null or "" || (m.Needs == "fieldMoves" && rules?.FieldMoves == true && rules.FieldObstacles));

        // Air routes skip Sand and Embers, and ignored hazards add nothing. So a move answering
        // only those hazards can total 0 and score 0.
        static int HazardLength(Species s, Course course, MoveInfo m) =>
            // A move with a hazard traverses only that hazard; a move with no
            // hazard traverses them all.
            course.Segments.Where(seg => seg.Kind == SegmentKind.Hazard && (m.Hazard is Hazard.None || seg.Hazard == m.Hazard))
                   .Where(seg => !(s.Route == RouteType.Air && (seg.Hazard is Hazard.Sand or Hazard.Embers)))   // airborne skirts a hazard it doesn't touch
                   .Where(seg => !TypeIgnores(s, seg.Hazard))                                                    // a hazard its type ignores doesn't block
                   .Sum(seg => seg.Length);

        // Any hazard value not listed, including None, counts as ignored, so it adds no length.
        static bool TypeIgnores(Species s, Hazard h) => h switch
        {
            Hazard.Sand => s.Types.Any(t => t is "rock" or "ground" or "steel"),
            Hazard.Ice => s.Types.Contains("ice"),
            Hazard.Mud => s.Types.Any(t => t is "ground" or "water"),
            Hazard.TallGrass => s.Types.Any(t => t is "grass" or "bug"),
            Hazard.Embers => s.Types.Contains("fire"),
            Hazard.ToxicMarsh => s.Types.Any(t => t is "poison" or "steel"),
            _ => true
        };

        static bool ForkFits(Species s, ForkPath f)
        {
            // Requires is read as "name:value", such as a fly grade or a route. A string with no
            // colon makes p[1] throw for "fly" and "route".
            var p = f.Requires.Split(':');
            return p[0] switch
            {
                "fly" => s.Grades.Fly <= Grades.Parse(p[1]),
                "route" when p[1] == "air" => s.Route == RouteType.Air,
                "route" => s.Route == RouteType.Phase,
                _ => false
            };
        }

        // Scores are ranked descending with ties broken by ordinal key, so with the same rng draws
        // the same four moves always come out. Each family gives a base score; course length,
        // types, stamina and style only shift it.
        int Score(MoveInfo m)
        {
            // Finishers start high: 30 + Power/10 + 3·Bonus, plus 15 for a shared type. For
            // example, Power 90 with Bonus 1 and a shared type gives 30 + 9 + 3 + 15 = 57, and
            // "all in" then takes 22 off.
            int score = m.Family switch
            {
                MoveFamily.Finisher => 30 + m.Power / 10 + m.Bonus * 3 +
                                       (m.Type is { } ft && s.Types.Contains(ft) ? 15 : 0) -   // STAB
                                       (m.Recoil ? 4 : 0) -
                                       (m.Note == "must recharge" ? 12 : 0) -
                                       ((m.Note is "can miss" ? 8 : m.Note == "winds up" ? 4 : m.Note == "all in" ? 22 : 0)),
                MoveFamily.Boost => m.Stat == "speed" ? 26 + 6 * m.Stages :
                                    (kinds.GetValueOrDefault(SegmentKind.Climb) >= 300 ? 24 : 4),
                MoveFamily.Traverse when m.Segment != SegmentKind.Hazard =>
                    kinds.GetValueOrDefault(m.Segment) >= 300 ? 34 : (kinds.ContainsKey(m.Segment) ? 12 : 0),
                MoveFamily.Traverse =>                                   // a hazard answer is for a hazard the course has
                    HazardLength(s, course, m) >= 150 ? 20 : 0,          // and one that drags about that much…
                MoveFamily.Dash => (m.Note == "blink" ? 12 : 16) + (m.Type is { } dtd && s.Types.Contains(dtd) ? 4 : 0),
                MoveFamily.Recover => entry.Stats.Stamina < 650 ? 22 : 14,
                MoveFamily.Drain => m.Note == "sleeper"                       // only worth it beside a sleep move
                    ? (learnable.Any(k => pack.GetMove(k) is { Family: MoveFamily.Status, Status: StatusCondition.Sleep }) ? 14 : 2)
                    : 14 + (m.Type is { } dt && s.Types.Contains(dt) ? 4 : 0) - (m.Power < 60 ? 4 : 0),
                MoveFamily.Slow when m.Key == "rock-smash" =>
                    course.Segments.Any(x => x.Obstacle?.Kind == ObstacleKind.Rock) ? 24 : 6,
                MoveFamily.Slow when m.Key == "whirlpool" =>
                    kinds.GetValueOrDefault(SegmentKind.Swim) >= 300 ? 19 : 4,
                MoveFamily.Slow when m.Note == "blows away" =>
                    entry.Style is RunningStyle.EndCloser or RunningStyle.LateSurger ? 7 : 14,
                MoveFamily.Slow => 15 + (m.Type is { } st && s.Types.Contains(st) ? 4 : 0),
                MoveFamily.Status => 13,
                MoveFamily.Guard => m.Note switch { "evasive" or "counter" => 10, "half as hard" => 11, _ => 9 },
                MoveFamily.Weather => s.Abilities.Any(a => a.Family == AbilityFamily.WeatherRider   // a weather move is worth what its ability pays
                                          && a.Weather == m.Weather) ? 28 : 3,
                MoveFamily.Tailwind => 12,
                MoveFamily.HazardLay => entry.Style == default(RunningStyle) ? 15 : 6,
                MoveFamily.Comeback => m.Note is "rage" or "bide" ?
                                         (entry.Style is RunningStyle.EndCloser or RunningStyle.LateSurger ? 13 : 9) :
                                        (entry.Style is RunningStyle.EndCloser or RunningStyle.LateSurger ? 18 : 10),
                MoveFamily.Terrain => m.Type is { } tt && s.Types.Contains(tt) ? 22 : 3,   // terrain of its own type
                MoveFamily.Strike => 12 + StrikeShape.Power(m) / 20 +
                    (m.Type is { } bt && s.Types.Contains(bt) && !StrikeShape.IgnoresTypes(m) ? 4 : 0) +
                    (m.Uses >= 2 ? 2 : 0) -
                    (m.Accuracy is > 0 and < 80 ? 3 : 0),                     // shakier conversion beside a clean move
                MoveFamily.Trick => 13,
                _ => 1                         // nothing this one is for
            };
            // a little head for who gets which move, but not enough to beat need
            return score * 10 + rng.Next(60);
        }
    }
}
