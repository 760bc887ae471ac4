using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>The trainer rank ladder (the content's <c>Ranks</c>). It works out how many rank points a finished run is worth
/// and where those points put the standing. It also says what each rank opens: the rank's own Lures, ball throws, item Offer
/// and partner slots. <c>Check</c> screens hand-shipped ladder data.</summary>
public static class TrainerRank
{
    /// <summary>What this run is worth (<c>Ranks.PointRules</c>): the Career value, a per-goal value for every goal it
    /// cleared, and the Grade's own value.</summary>
    public static RankPoints Earns(CareerContent content, HallEntry career)
    {
        var p = content.Ranks.PointRules;
        // Negative goal counts are clamped to zero, so a bad entry can't take points away.
        return new RankPoints(p.Career, p.Goal * Math.Max(0, career.GoalsCleared), p.ForGrade(career.Grade));
    }

    /// <summary>The Collection's rank points: the Career value for every haul, plus each Hall entry's goal and grade
    /// values.</summary>
    public static int Points(CareerContent content, CareerCollection collection)
    {
        var p = content.Ranks.PointRules;
        // Every haul earns the Career value, but goal and grade values come only from Hall
        // entries.
        return p.Career * collection.Hauls.Count + collection.Hall.Sum(h => p.Goal * Math.Max(0, h.GoalsCleared) + p.ForGrade(h.Grade));
    }

    /// <summary>Where this Collection sits on the ladder, or <c>null</c> when there's no Collection or no ladder (Ranks
    /// Off).</summary>
    public static TrainerStanding Standing(CareerContent content, CareerCollection collection)
    {
        var ranks = content.Ranks;
        if (collection is null || !ranks.On) return null;
        var points = Points(content, collection);
        var rank = ranks.At(points);
        // This relies on rank numbers rising along the list, which Check requires.
        var earned = ranks.Ranks.Where(r => r.Rank <= rank.Rank).ToArray();
        // Slots and Offer sum every rank up to and including the current one, with negatives
        // clamped to zero.
        return new TrainerStanding(rank, points, ranks.After(rank.Rank), collection.Hauls.Count, earned.Sum(r => Math.Max(0, r.Slots)),
            earned.Sum(r => Math.Max(0, r.Offer)));
    }

    /// <summary>How many partners fit the deck now: the <c>Partners.DeckMax</c> a new profile opens with, plus every rank's Slots
    /// the Collection's points have carried it to.</summary>
    public static int DeckSlots(CareerContent content, CareerCollection collection) => content.Partners.DeckMax + (Standing(content, collection)?.Slots ?? 0);

    /// <summary>The ranks above <c>from</c>, up to and including <c>to</c>.</summary>
    public static IReadOnlyList<TrainerRankRule> Reached(CareerContent content, int from, int to) =>
        content.Ranks.Ranks.Where(r => r.Rank > from && r.Rank <= to).ToArray();

    /// <summary>What one finished run banks this profile. A haul of the same seed and species already on the record gives its
    /// own Rank. Otherwise a finished run with a Collection, while the ladder is on, gives several things: the points it
    /// earns, the rank it climbs from and to, and the Lures and balls the ranks reached open.</summary>
    public static RankGain Gain(this CareerCollection collection, CareerRun run)
    {
        var content = run.Content;
        var start = run.Start;
        // A repeat of a seed and species already banked returns that haul's recorded Rank, so the
        // same run is never counted twice.
        if (collection.Hauls.FirstOrDefault(h => h.Seed == start.Seed && h.Racer == start.Species) is { } paid) return paid.Rank;
        // An unfinished run, a profile with no Collection, or a ladder that is Off banks nothing.
        if (!content.Ranks.On || start.Collection is null || !run.IsOver) return null;
        var before = Points(content, collection);
        var worth = Earns(content, HallOfFame.Entry(run)).Total;
        var ranks = content.Ranks;
        // The climb is measured from the points before this run, so from equals to when the run
        // adds too little to cross a threshold.
        var from = ranks.At(before).Rank;
        var to = ranks.At(before + worth).Rank;
        // Only ranks strictly above from and up to to are reached, so a run that crosses two ranks
        // gets both ranks' openings.
        var reached = Reached(content, from, to);
        var balls = new Dictionary<string, int>();
        // Ball throws from several ranks add up per ball. Two ranks giving 2 and 3 of one ball
        // bank 5, and a result with no balls is null rather than an empty map.
        foreach (var (key, n) in reached.SelectMany(r => r.BallList).Where(b => b.Value > 0))
            balls[key] = balls.GetValueOrDefault(key) + n;
        return new RankGain(worth, before, from, to, reached.Sum(r => Math.Max(0, r.Lures)), balls.Count > 0 ? balls : null);
    }

    /// <summary>What one rank's promotion opens, one line each, in this order: the item bonus, the ball throws, the offer and
    /// the slots. An opening the rank doesn't carry gets no line.
    /// <c>offerBefore</c> and <c>slotsBefore</c> are what the ladder had already opened before this rank, where the caller knows.
    /// Passing -1 computes each one from the ranks alone.</summary>
    public static IReadOnlyList<string> Opens(CareerContent content, TrainerRankRule rank, int offerBefore = -1, int slotsBefore = -1)
    {
        var lines = new List<string>();
        if (rank.Lures > 0) lines.Add(CareerText.Format("rank.opens.lures", rank.Lures));
        // The ball throws, one line per ball.
        foreach (var (key, n) in rank.BallList.Where(b => b.Value > 0))
            lines.Add(CareerText.Format("rank.opens.balls", n, ("ball", (object)content.WildRules.BallName(key))));
        if (rank.Offer > 0)
        {
            // The offer line shows the new total, not the step. A base Offer of 3 with earlier
            // ranks adding 1 and this rank adding 2 shows 6.
            var before = offerBefore >= 0 ? offerBefore
                : content.Lures.Offer + content.Ranks.Ranks.Where(r => r.Rank < rank.Rank).Sum(r => Math.Max(0, r.Offer));
            lines.Add(CareerText.Format("rank.opens.offer", before + rank.Offer));
        }
        if (rank.Slots > 0)
        {
            // Slots total the same way from DeckMax. A single slot is named by its slot number,
            // and more than one shows the count and the new total.
            var before = slotsBefore >= 0 ? slotsBefore
                : content.Partners.DeckMax + content.Ranks.Ranks.Where(r => r.Rank < rank.Rank).Sum(r => Math.Max(0, r.Slots));
            // With DeckMax 3 and no earlier slots, one slot here gives SlotText(4).
            lines.Add(rank.Slots == 1 ? SlotText(before + 1) : CareerText.Format("rank.opens.slots", rank.Slots, ("total", (object)(before + rank.Slots))));
        }
        return lines;
    }

    /// <summary>The same openings as one joined sentence, or the <c>rank.opens.title</c> text when the rank carries
    /// none.</summary>
    public static string OpensText(CareerContent content, TrainerRankRule rank)
    {
        var lines = Opens(content, rank);
        return lines.Count == 0 ? CareerText.Get("rank.opens.title") : CareerText.List(lines, false);
    }

    /// <summary>One more slot, named: the text for that slot number where there is one, else the ordinal form.</summary>
    private static string SlotText(int n) => CareerText.Has($"rank.slot.{n}")
        ? CareerText.Get($"rank.slot.{n}")
        : CareerText.Format("rank.slot.other", ("ordinal", (object)CareerText.Ordinal(n)));

    /// <summary>What a run banks, in words: the career, the goals, the grades, joined into one sentence.</summary>
    public static string PointsText(CareerContent content)
    {
        var p = content.Ranks.PointRules;
        var lines = new List<string>();
        if (p.Career > 0) lines.Add(CareerText.Format("rank.points.career", ("points", (object)p.Career)));
        if (p.Goal > 0) lines.Add(CareerText.Format("rank.points.goal", ("points", (object)p.Goal)));
        // Grades appear in the order of Rules.Grades, and grades worth no points are left out.
        var grades = content.Rules.Grades.Select(g => (g.Grade, Points: p.ForGrade(g.Grade))).Where(g => g.Points > 0).ToArray();
        if (grades.Length > 0)
            lines.Add(CareerText.Format("rank.points.grades",
                ("grades", (object)string.Join(CareerText.Get("rank.points.grade-sep"), grades.Select(g => CareerText.Format("rank.points.grade", ("grade", (object)g.Grade), ("points", (object)g.Points)))))));
        // When nothing is worth points, a single fallback text is used instead of an empty
        // sentence.
        return lines.Count == 0 ? CareerText.Get("rank.points.nothing") : CareerText.List(lines, false);
    }

    /// <summary>Refusals for hand-shipped content: bad list order, no title, a negative point value, an unknown grade, an
    /// opening count below zero, an award of a ball that doesn't exist, or more partner slots than the facilities
    /// allow.</summary>
    public static IReadOnlyList<string> Check(CareerContent content)
    {
        var bad = new List<string>();
        var ranks = content.Ranks;
        var on = ranks.PointRules;
        if (on.Career < 0 || on.Goal < 0 || on.Grades?.Values.Any(v => v < 0) == true)
            bad.Add("rank.points: points can't be negative");
        foreach (var grade in (on.Grades ?? new Dictionary<string, int>()).Keys.Where(g => content.Rules.Grades.All(x => x.Grade != g)))
            bad.Add($"rank.points.grades: there's no grade '{grade}'");
        var list = ranks.Ranks;
        // An empty ladder has no per-rank rules to check, so only the point-rule refusals are
        // returned.
        if (list.Length == 0) return bad;
        // Every profile starts at the first rank, so it must take 0 points.
        if (list[0].Points != 0)
            bad.Add($"rank 1 takes {list[0].Points} points: the first rank is where every profile starts (0)");
        for (var i = 0; i < list.Length; i++)
        {
            var rank = list[i];
            if (rank.Rank != i + 1) bad.Add($"rank {rank.Rank} is number {i + 1} on the ladder");
            if (string.IsNullOrWhiteSpace(rank.Title)) bad.Add($"rank {rank.Rank} has no title");
            // Thresholds must rise strictly. Two ranks at the same points would make one of them
            // unreachable.
            if (i > 0 && rank.Points <= list[i - 1].Points)
                bad.Add($"rank {rank.Rank} takes {rank.Points} points, no more than rank {list[i - 1].Rank}");
            if (rank.Lures < 0 || rank.Offer < 0 || rank.Slots < 0 || rank.BallList.Values.Any(n => n < 0))
                bad.Add($"rank {rank.Rank}: openings can't be negative");
            foreach (var key in rank.BallList.Keys.Where(k => content.WildRules.BallList.All(b => b.Key != k)))
                bad.Add($"rank {rank.Rank}: there's no ball '{key}'");
        }
        // The deck may hold at most one partner per facility plus one. With 4 facilities, DeckMax
        // 3 allows MostSlots up to 2.
        if (ranks.MostSlots > 0 && content.Partners.DeckMax + ranks.MostSlots > content.Rules.Facilities.Length + 1)
            bad.Add($"the ladder opens {ranks.MostSlots} partner slots: more than one partner a facility and one over");
        return bad;
    }
}
