using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Archived hall racers: which may be entered, how each lines up on a course, and which move lineups it
/// may carry.</summary>
public static class HallRacers
{
    /// <summary>The disk field that marks a chaos-test racer.</summary>
    public const string HallField = "hall";

    /// <summary>The disk field that marks a rehearsal racer.</summary>
    public const string RandomField = "random";

    /// <summary>Whether an entry's Pokémon is in the pack's roster and its stats will race: a zero spread fails.</summary>
    public static bool Races(ContentPack pack, HallEntry h) =>
        h.StatList.Sum() > 0 && pack.Species.Any(s => s.Key == h.Species);

    /// <summary>The archive's best racers that can be entered.</summary>
    /// <param name="pack">The session pack.</param>
    /// <param name="collection">The archive the racers come from. A null one holds none.</param>
    public static IReadOnlyList<HallEntry> Racers(ContentPack pack, CareerCollection collection) =>
        collection is null ? [] : HallOfFame.Best(collection).Where(h => Races(pack, h)).ToArray();

    /// <summary>The label naming how many cups the racing dex lists for a racer.</summary>
    public static string Cups(HallEntry h, CareerContent content) =>
        CareerText.Format("hall-lib.cups", RacingDex.CupsOf(h, content).Count());

    /// <summary>The racer as it would line up on the course: its species, stats, ability, cheers, skills and nature,
    /// with the grades its record stamps, else the species' own.</summary>
    /// <param name="style">The running style to race under; null keeps the stamped one.</param>
    public static RaceEntry Entry(ContentPack pack, HallEntry h, Course course, RunningStyle? style = null)
    {
        var s = pack.GetSpecies(h.Species);
        var stats = h.StatList;
        var ability = h.Ability;
        var familyFirst = s.Abilities.FirstOrDefault(x => x.Family != AbilityFamily.Flavor) ?? s.Abilities[0];
        // A stamped ability counts only if the species has it; otherwise the first ability with a
        // family is used, else the species' first ability.
        var key = !string.IsNullOrEmpty(ability) && s.Abilities.Any(x => x.Key == ability) ? ability : familyFirst.Key;

        // A record with steps carries its own movement and distance grades.
        var catalogue = h.Steps is { Count: > 0 };

        bool cards = catalogue;

        // A grade stamped in the record wins; a missing key falls back to the species' grade for
        // that aptitude.
        Grade Of(Apt apt) => h.Grades is not null && h.Grades.TryGetValue(Apts.Key(apt), out var g) ? g : Apts.Of(s, apt);

        // Style grades are set only when the record has steps for a style and grades for every
        // style, else the entry carries none.
        var styles = StylesRaised(h)
            ? new StyleGrades(Of(Apt.Front), Of(Apt.Pace), Of(Apt.Late), Of(Apt.End)) : null;

        return new RaceEntry(
            s.Key,
            new StatBlock(stats[0], stats[1], stats[2], stats[3], stats[4]),
            style ?? h.Style,
            key,
            CheerPlanner.Suggest(s, course),
            "",
            cards ? new MovementGrades(Of(Apt.Run), Of(Apt.Swim), Of(Apt.Fly), Of(Apt.Climb)) : null,
            null,
            h.Shiny,
            null,
            default,
            h.SkillList.ToArray(),
            Styles: styles,
            Nature: h.Nature is { } nature && Natures.IsNature(nature) ? nature : null,
            Distance: cards ? new DistanceGrades(Of(Apt.Sprint), Of(Apt.Mile), Of(Apt.Medium), Of(Apt.Long)) : null);
    }

    /// <summary>Whether a record has steps for any running style and grades for all of them.</summary>
    private static bool StylesRaised(HallEntry h) => h.Steps is not null && h.Grades is not null &&
        Apts.Styles.Any(a => h.Steps.TryGetValue(Apts.Key(a), out var step) && step.Total > 0) &&
        Apts.Styles.All(a => h.Grades.ContainsKey(Apts.Key(a)));

    /// <summary>The moves in the species' learnset that the rules allow.</summary>
    public static IReadOnlyList<MoveInfo> Learnable(ContentPack pack, Species s, RaceRules rules) =>
        pack.Learnsets.TryGetValue(s.Key, out var keys)
            ? [.. keys.Select(pack.GetMove).Where(m => Allowed(m, rules))] : [];

    /// <summary>Whether the rules allow a move: flying moves need terrains, and a move's need must be met.</summary>
    private static bool Allowed(MoveInfo m, RaceRules? rules) =>
        (m.Family != MoveFamily.Terrain || (rules?.Terrains ?? false)) &&
        m.Needs switch {
            null or "" => true,
            "fieldMoves" => rules?.FieldMoves == true && rules.FieldObstacles,
            _ => false,
        };

    /// <summary>Two moves clash when they share a family, unless they are cuts of different segments.</summary>
    private static bool Clashes(MoveInfo a, MoveInfo b) =>
        a.Family == b.Family && (a.Family != MoveFamily.Traverse || a.Segment == b.Segment);

    /// <summary>The moves the game would pick for the racer on the course, at the racer's own seed.</summary>
    public static string[] DefaultMoves(ContentPack pack, HallEntry h, Course course, RaceRules rules) =>
        MovePicker.Pick(pack, pack.GetSpecies(h.Species), course, Entry(pack, h, course), Rng.Derive(h.Seed, 300UL), rules);

    /// <summary>Whether a lineup holds one to four moves the racer can learn, none clashing with another.</summary>
    public static bool Fits(ContentPack pack, Species s, IReadOnlyList<string> moves, RaceRules? rules)
    {
        // A lineup is one to four moves; an empty or five-move list fails before any lookup.
        if (moves.Count is < 1 or > 4) return false;
        var learnable = Learnable(pack, s, rules);
        var prior = new List<MoveInfo>();
        foreach (var key in moves)
        {
            var m = learnable.FirstOrDefault(e => e.Key == key);
            // A key the racer can't learn, or one sharing a family with an earlier move, fails the
            // whole lineup; two cuts pass only on different segments.
            if (m is null || prior.Any(p => Clashes(p, m))) return false;
            prior.Add(m);
        }
        return true;
    }

    /// <summary>The moves that could take a lineup's slot: the slot's own move, or any learnable non-engine move
    /// clashing with none of the others, ordered by family and then name.</summary>
    public static IReadOnlyList<MoveInfo> Swaps(
        ContentPack pack, Species s, IReadOnlyList<string> moves, int slot, RaceRules? rules)
    {
        // The slot's own move is left out so it can't clash with itself, letting the current move
        // stay on offer.
        var others = moves.Where((_, i) => i != slot).Select(pack.GetMove).ToList();
        return
        [
            .. Learnable(pack, s, rules)
                .Where(m => m.Key == moves[slot] || (m.Family != MoveFamily.Flavor && !others.Any(o => Clashes(o, m))))
                .OrderBy(m => m.Family).ThenBy(m => m.Name, StringComparer.Ordinal),
        ];
    }

    /// <summary>A setup built as usual, its entries taken over by the lineup's racers — course, rules, items and
    /// trainers still the build's.</summary>
    public static RaceSetup Apply(ContentPack pack, RaceSetup built, HallLineup lineup)
    {
        var course = pack.GetCourse(built.CourseKey);
        var entries = built.Entries.ToArray();
        // The lead racer takes the first entry and up to eleven others follow, so at most twelve
        // entries are replaced; entries beyond the pool keep the build's own.
        var pool = lineup.Others.Take(11).Prepend(lineup.Racer).ToArray();
        for (var i = 0; i < pool.Length && i < entries.Length; i++)
        {
            var record = pool[i];
            var s = pack.GetSpecies(record.Species);
            var stamped = Entry(pack, record, course, i == 0 ? lineup.Style : null) with
            {
                // The held items and trainers are the build's.
                Item = entries[i].Item,
                Trainer = entries[i].Trainer,
            };
            // Each slot draws its plan from the build's seed offset by its index, so the same
            // setup and lineup give the same plans.
            stamped = stamped with { Plan = PlanPicker.Pick(stamped, Rng.Derive(built.Seed, 900UL + (ulong)i)) };
            // Only the lead's chosen moves are checked against the rules; if they don't fit, the
            // lead falls back to its default moves at its own seed.
            entries[i] = i == 0 && lineup.Moves is { } moves && Fits(pack, s, moves, built.Rules)
                ? stamped.Equip(pack, moves)
                : i == 0
                    // Without a fitting lineup the lead carries its default moves; the rest get a plain pick.
                    ? stamped.Equip(pack, DefaultMoves(pack, record, course, built.Rules))
                    : stamped with
                    {
                        Moves = MovePicker.Pick(pack, s, course, stamped, Rng.Derive(built.Seed, 300UL + (ulong)i), built.Rules),
                    };
        }
        return built with { Entries = entries };
    }
}
