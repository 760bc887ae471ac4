using TorsaTec.Sim;
namespace TorsaTec.Career;

/// <summary>What a coach teaches, and why a racer can't be one.</summary>
public static class CoachPicks
{
    /// <summary>Every past win in the hall's best list, minus a racer's own.</summary>
    public static IReadOnlyList<HallEntry> Eligible(
        CareerCollection collection, int racerEntry)
        => HallOfFame.Best(collection)
                     .Where(h => racerEntry == 0 || h.Entry != racerEntry)
                     .ToArray();

    /// <summary>Null when `candidate` can be a coach in `slot`, else why not.</summary>
    public static string? WhyNot(
        CareerContent content,
        HallEntry    candidate,
        int          racerEntry,
        IReadOnlyList<HallEntry?> picked,
        int          slot,
        ContentPack  pack)
    {
        if(!content.Coaches.On) return CareerText.Get("coaches.why-not.off");
        // A racerEntry of 0 means no racer entry, so the self check is skipped. Eligible filters
        // on the same rule.
        if(racerEntry != 0 && candidate.Entry == racerEntry)
            return CareerText.Get("coaches.why-not.self");
        for(var i = 0; i < picked.Count; i++)
        {
            // The slot's own index is skipped, so re-confirming the card already in that slot is
            // not refused. A duplicate is judged by Seed and Racer together, not by Entry.
            if(i != slot && picked[i] is { } p
                && p.Seed == candidate.Seed && p.Racer == candidate.Racer)
                return CareerText.Get("coaches.why-not.other-slot");
        }
        // Species missing from the pack are refused, since FinalGrades and Lessons need them to
        // look up grades and favourites.
        if(pack.Species.All(s => s.Key != candidate.Species))
            return CareerText.Get("coaches.why-not.roster");
        return null;
    }

    /// <summary>A win's course grades as stored, each missing one taken from the species in the pack.</summary>
    public static IReadOnlyDictionary<Apt, Grade> FinalGrades(HallEntry h, GradeSource grades)
    {
        var sp = grades.Pack.FindSpecies(h.Species);
        // Stored grades only win per key. Any missing key falls back to the species, and to Decent
        // when the pack lacks the species. An empty or null grade map takes every grade from the
        // species.
        if(h.Grades is { Count: > 0 }) return Apts.All.ToDictionary(
            a => a, a => h.Grades.TryGetValue(Apts.Key(a), out var g) ? g
                      : sp is null ? Grade.C : grades.Of(sp, a));
        return Apts.All.ToDictionary(a => a, a => sp is null ? Grade.C : grades.Of(sp, a));
    }

    /// <summary>The species' own grades for a win, or null when the pack lacks the species.</summary>
    public static IReadOnlyDictionary<Apt, Grade>? OwnGrades(HallEntry h, GradeSource grades)
    {
        var sp = grades.Pack.FindSpecies(h.Species);
        return sp is null ? null : Apts.All.ToDictionary(a => a, a => grades.Of(sp, a));
    }

    /// <summary>The lesson card a coach carries into the next career.</summary>
    public static CoachLessons? Lessons(CareerContent content, HallEntry h, ContentPack pack)
    {
        var grades = content.GradesFor(pack);
        // A valid stored teaching is kept as is; otherwise one is built by default. If neither
        // gives a result, coaching yields no card.
        var final  = h.Teaches is { Valid: true } t ? t : CoachTeaching.Default(
            content.Coaches, h.StatList, FinalGrades(h, grades), OwnGrades(h, grades));
        if(final is null) return null;
        // Their favourites now, not then: drop one no longer on offer.
        var offered = CoachTeaching.Favourites(content.Coaches, h.SkillList, pack);
        // A kept favourite must still be offered by this pack; otherwise the default favourite
        // replaces it.
        var fav = final.Favourite is { } f && offered.Contains(f)
                      ? f : CoachTeaching.DefaultFavourite(content.Coaches, h.SkillList, pack);
        // The same instance is returned when the favourite is unchanged, so callers can compare by
        // reference.
        return final.Favourite == fav ? final : final with { Favourite = fav };
    }

    public static IReadOnlyList<CoachTeaching.StatOption> StatOptions(CareerContent content, HallEntry h)
        => CoachTeaching.Stats(content.Coaches, h.StatList);

    public static IReadOnlyList<CoachTeaching.AptitudeOption> AptitudeOptions(
        CareerContent content, HallEntry h, ContentPack pack)
    {
        var grades = content.GradesFor(pack);
        return CoachTeaching.Aptitudes(content.Coaches, FinalGrades(h, grades), OwnGrades(h, grades));
    }

    /// <summary>A win reduced to a coach card; its own coaches ride along as mentors, two at most, unless `mentors` is false.</summary>
    public static CoachCard Card(CareerContent content, HallEntry h, ContentPack pack, bool mentors = true)
    {
        var lessons = Lessons(content, h, pack)
            ?? throw new InvalidOperationException("Coaching isn't on (no coaches.json).");
        return new CoachCard(h.Seed, h.Racer, h.Species, lessons, h.Shiny,
            h.SkillList.Count > 0 ? h.SkillList.ToArray() : null,
            h.WinList.Count > 0 ? h.WinList.ToArray() : null,
            (mentors ? h.Coaches : null) is { Length: > 0 } co
                ? [.. co.Take(2).Select(c => Mentor(content, c, pack))] : null,
            h.SignatureLevel > 1 ? TorsaTec.Sim.SignatureLevels.Clamp(h.SignatureLevel) : null);
    }

    /// <summary>A mentor's card without mentors or loan; a favourite not offered here is swapped out.</summary>
    private static CoachCard Mentor(CareerContent content, CoachCard c, ContentPack pack)
    {
        // Mentors are stripped of their own mentors and loan, so nesting never goes past one
        // level.
        c = c with { Mentors = null, Loan = null };
        var own = c.Teaches.Favourite;
        if(own is not null
            && CoachTeaching.Favourites(content.Coaches, c.Skills, pack).Contains(own))
            return c;
        var fav = CoachTeaching.DefaultFavourite(content.Coaches, c.Skills, pack);
        return c.Teaches.Favourite == fav ? c : c with { Teaches = c.Teaches with { Favourite = fav } };
    }

    // Lessons

    /// <summary>Goal value the lessons buy: grade steps raised on each goal course's route and distance, weighted by the rating rules.</summary>
    public static int GoalValue(
        CareerContent content, ContentPack pack, Species racer,
        IReadOnlyList<CoachCard> coaches)
    {
        var rules = content.Scenario.Rating;
        var cap   = content.Coaches.StartRules.Cap;
        var lift  = CoachLift.Of(content.Coaches, coaches);
        var world = content.PackFor(pack); var grades = content.GradesFor(world);
        var value = 0;
        foreach(var goal in content.ForRacer(racer.Key).Scenario.Goals)
        {
            // Goals whose course is missing from the world add nothing. A course listed in two
            // goals counts twice.
            if(world.Courses.FirstOrDefault(c => c.Key == goal.Course) is not { } course) continue;
            var line = Apts.RouteOf(course); var dist = Apts.DistanceOf(course);
            var gLine = grades.Of(racer, line); var gDist = grades.Of(racer, dist);
            // Each term is the weight times the grade's integer change after raising, with the
            // floor at 0 and the ceiling at cap. A grade the lift doesn't move adds 0.
            value += rules.Terrain  * ((int)gLine
                - (int)CoachGrades.Raise(gLine, lift.StepsOf(line), 0, cap))
                + rules.Distance * ((int)gDist
                - (int)CoachGrades.Raise(gDist, lift.StepsOf(dist), 0, cap));
        }
        return value;
    }

    /// <summary>Stat and aptitude stars, summed over the coaches' members.</summary>
    public static int Stars(IReadOnlyList<CoachCard> coaches)
        => CoachLift.MembersOf(coaches).Sum(m => m.Card.Teaches.StatStars + m.Card.Teaches.AptitudeStars);

    /// <summary>The lineup coaching picks itself.</summary>
    /// <remarks>
    /// Two slots, each the greedy best by goal value then stars. A racer's own
    /// run and a card already picked never get picked.
    /// </remarks>
    public static IReadOnlyList<HallEntry> Auto(
        CareerContent content, ContentPack pack,
        IReadOnlyList<HallEntry> pool, string racer, int racerEntry)
    {
        // Returning early here also keeps Card from throwing when coaching is off.
        if(!content.Coaches.On
            || pack.Species.FirstOrDefault(s => s.Key == racer) is not { } sp)
            return [];
        var cards = pool
            .Where(h => (racerEntry == 0 || h.Entry != racerEntry)
                && pack.Species.Any(s => s.Key == h.Species))
            .Select(h => (h, card: Card(content, h, pack)))
            .ToArray();
        var picks = new List<(HallEntry h, CoachCard card)>();
        for(var s = 0; s < 2; s++)
        {
            (HallEntry h, CoachCard card)? best = null;
            // Any candidate with a value of 0 or more beats the start. Ties on both value and
            // stars keep the earliest in the pool.
            var bv = -1; var bs = -1;
            foreach(var c in cards)
            {
                // Same excludes a card already chosen, so one win can't fill both slots.
                if(picks.Any(p => p.card.Same(c.card))) continue;
                // Scoring uses the earlier picks plus this candidate, so the second slot is judged
                // on what it adds to the first.
                var cards2 = picks.Select(p => p.card).Append(c.card).ToArray();
                var v = GoalValue(content, pack, sp, cards2);
                var st = Stars(cards2);
                if(v > bv || (v == bv && st > bs)) { best = c; bv = v; bs = st; }
            }
            // When nothing is left to pick, the lineup stops short and may hold fewer than two.
            if(best is null) break;
            picks.Add(best.Value);
        }
        return [.. picks.Select(p => p.h)];
    }
}

/// <summary>coaches.json's signature levels, hint starts, and copy chances.</summary>
/// <remarks>
/// A signature level maps to one, two or three stars; a copy's hint level
/// and chance are read by those stars.
/// </remarks>
/// <param name="Levels">Two rising star levels in 2..5: two stars, three stars.</param>
/// <param name="Start">A copy's hint level at one, two, three stars.</param>
/// <param name="Chance">A coach carry's copy chance at one, two, three stars, percent.</param>
public sealed record CoachSignatureRules(int[] Levels = null, int[] Start = null, int[] Chance = null)
{
    /// <summary>
    /// On checks only array lengths; Check also validates the ranges.
    /// </summary>
    public bool On => Levels  is { Length: 2 }
                   && Start   is { Length: 3 }
                   && Chance  is { Length: 3 };

    /// <summary>Two stars at its level, three at the next (and one below).</summary>
    public int StarsFor(int? level)
    {
        var l = SignatureLevels.Clamp(level);
        // With Levels [3,5], level 2 gives 1 star, 4 gives 2 and 5 or above gives 3.
        return Levels is not { Length: 2 } ? 1
             : l >= Levels[1] ? 3 : l >= Levels[0] ? 2 : 1;
    }

    /// <summary>
    /// The stars are clamped into the array, so 0 reads the first entry and 7 reads the last.
    /// </summary>
    public int StartFor(int stars) => Start is { Length: > 0 } s
        ? s[Math.Clamp(stars, 1, s.Length) - 1] : 0;

    public int ChanceFor(int stars) => Chance is { Length: > 0 } c
        ? c[Math.Clamp(stars, 1, c.Length) - 1] : 0;

    public IReadOnlyList<string> Check()
    {
        var e = new List<string>();
        // Equal levels pass, so two and three stars can begin at the same level. The first level
        // must be at least 2.
        if(Levels is not [var a, var b] || a <= 1 || b < a || b > 5)
            e.Add($"signatures.levels is [two stars, three stars]: rising signature levels in {2}-{5}");
        if(Start is not { Length: 3 } || Start.Any(v => v < 0))
            e.Add($"signatures.start needs {3} hint levels of 0 or more");
        if(Chance is not { Length: 3 } || Chance.Any(v => v is < 0 or > 100))
            e.Add($"signatures.chance needs {3} percents");
        return e;
    }
}

/// <summary>The green carried over from a coach's world, as coaching sees it.</summary>
/// <remarks>
/// A copy is the inherited skill of the coach's signature, found only when
/// skills are on and the pack holds it; without a copy there are no stars.
/// </remarks>
/// <param name="Signature">The signature the coach carried.</param>
/// <param name="Copy">The copy's skill in the next world.</param>
/// <param name="Stars">The carry's stars, from the coach's own signature level.</param>
/// <param name="Mentor">Whether the card is a mentor's.</param>
/// <param name="OwnLine">Whether the racer carries the same signature.</param>
public sealed record CoachGreen(SignatureInfo Signature, SkillInfo Copy, int Stars, bool Mentor, bool OwnLine)
{
    /// <summary>A copy to hand on: neither a mentor's nor the racer's own line.</summary>
    public bool Gives => Copy is not null && !Mentor && !OwnLine;

    /// <summary>The signature a coach card carries into this pack, or null when signatures are off or the species has none.</summary>
    public static CoachGreen? Of(CareerContent content, ContentPack pack,
        CoachRules rules, CoachCard card, bool mentor, string? racer)
    {
        var scenario = content.Scenario;
        if(!(scenario.Rules.Signatures) || pack.FindSpecies(card.Species) is not { } from) return null;
        if(pack.SignatureFor(from, scenario.Rules.SignatureKinds) is not { Species: { } carriers } sig
            || Array.IndexOf(carriers, from.Key) < 0)
            return null;
        var rule  = rules.GreenRules;
        // A copy needs green rules, skills turned on, and the inherited key present in the pack.
        var copy  = rule is not null && scenario.Rules.Skills
            && pack.Skills.TryGetValue(InheritedSkills.KeyFor(sig.Key), out var got) ? got : null;
        var stars = rule?.StarsFor(card.SignatureLevel) ?? 0;
        // The racer's key is matched against the same carrier list, which marks its own line.
        var mine  = racer is not null && Array.IndexOf(carriers, racer) >= 0;
        // Stars are forced to 0 without a copy, so a carry with no skill reports no stars.
        return new CoachGreen(sig, copy, copy is null ? 0 : stars, mentor, mine);
    }
}

/// <summary>A loan carried on a coach card.</summary>
/// <param name="Id">The loan's id.</param>
/// <param name="Owner">Who the loan is out with.</param>
public sealed record CoachLoan(long Id, string Owner);
