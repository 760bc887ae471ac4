namespace TorsaTec.Sim;

/// <summary>
/// A race course: a sequence of straights and turns, read from a course's JSON file.
/// </summary>
public sealed record Course(
    string Key,
    string Name,
    string Theme,
    string Description,
    Segment[] Segments,
    // The course's distance class. Omitted, it's taken from the course's length; a course can
    // still pin one.
    DistanceClass? Distance = null,
    // The course's weather odds, by weather name. Omitted, race day rolls the usual mix.
    Dictionary<string, int>? Weather = null,
    // The venue, where a course names one.
    string? Venue = null)
{
    /// <summary>
    /// The degrees each bend size turns; a bend larger than the last size counts as the last.
    /// </summary>
    public static readonly int[] BendDegrees = { 0, 25, 40, 60, 150 };

    /// <summary>The course's length: the sum of its segments' lengths.</summary>
    public int Length => Segments.Sum(s => s.Length);

    /// <summary>
    /// Which way the course turns overall: the negated sign of the bend degrees summed over its
    /// run, hazard and final segments; 0 when the bends cancel out.
    /// </summary>
    public int Handed
    {
        // A bend larger than the last size, say 7, is clamped to index 4 and counts as 150
        // degrees.
        get
        {
            // Signed sum of degrees. Start and other segment kinds never add to it, even when they
            // bend.
            var turn = 0;
            // Bends +2 and -1 give 40 - 25 = 15 here, so Handed is -1. A lone +1 bend also gives
            // -1.
            foreach (var s in Segments)
                if (s.Bend != 0 && s.Kind is SegmentKind.Run or SegmentKind.Hazard or SegmentKind.Final)
                    turn += Math.Sign(s.Bend)
                        * BendDegrees[Math.Min(Math.Abs(s.Bend), BendDegrees.Length - 1)];
            // The sign is negated, so a positive sum of bend degrees reports -1.
            return -Math.Sign(turn);
        }
    }

    /// <summary>
    /// Which bucket of length it falls into — Sprint / Mile / Medium / Long —
    /// by its Length. A course can also name its own: when the spec
    /// says how long a course is, that's what it is.
    /// </summary>
    public DistanceClass DistanceClass => Distance ?? (Length switch
    {
        < 1600 => DistanceClass.Sprint,
        < 2100 => DistanceClass.Mile,
        < 2700 => DistanceClass.Medium,
        _ => DistanceClass.Long,
    });

    /// <summary>
    /// What the weather is on race day — drawn from the course's odds when it has its own,
    /// the races' usual mix when it doesn't.
    /// </summary>
    public Weather RollWeather(Rng rng)
    {
        // An odds table that is null or empty falls back to the general mix below.
        if (Weather == null || Weather.Count == 0)
        {
            // The general mix: mostly clear, sometimes rain, rarely the rest.
            var roll = rng.Next(10);
            // Out of ten rolls: 0-4 clear (50%), 5-6 rain (20%), 7 sun, 8 sandstorm and 9 snow (10%
            // each).
            return roll < 5 ? TorsaTec.Sim.Weather.Clear
                : roll < 7 ? TorsaTec.Sim.Weather.Rain
                : roll < 8 ? TorsaTec.Sim.Weather.Sun
                : roll < 9 ? TorsaTec.Sim.Weather.Sandstorm : TorsaTec.Sim.Weather.Snow;
        }

        // The course's odds. A name that isn't a weather throws.
        var odds = Enum.GetValues<Weather>().Select(w => (weather: w,
            weight: Weather.FirstOrDefault(kv => string.Equals(kv.Key, w.ToString(),
                StringComparison.OrdinalIgnoreCase)).Value)).Where(x => x.weight > 0).ToArray();
        // This check runs before any draw, so a misspelt name throws even when the valid weights
        // would have sufficed. Names match the enum case-insensitively.
        foreach (var key in Weather.Keys)
            if (!Enum.TryParse<Weather>(key, ignoreCase: true, out _))
                throw new FormatException($"Course '{Key}': unknown weather '{key}' in its weather odds");
        // Entries are kept in enum order, and weights of zero or below are dropped. With two keys
        // differing only in case, the first one found supplies the weight.
        var total = odds.Sum(x => x.weight);
        // This throws when every weight is zero or negative.
        if (total <= 0) throw new FormatException($"Course '{Key}': weather odds add up to nothing");
        // With clear 1 and rain 3, total is 4. A pick of 0 is clear, and 1-3 is rain.
        var pick = rng.Next(total);
        foreach (var (weather, weight) in odds)
        {
            // Walking in enum order turns the pick into a weighted choice.
            if (pick < weight) return weather;
            pick -= weight;
        }
        // The pick is always below the sum of the weights, so the loop returns before reaching
        // this line.
        return odds[^1].weather;
    }
}
