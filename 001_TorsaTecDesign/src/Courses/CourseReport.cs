using TorsaTec.Sim;

namespace TorsaTec.Design.Courses;

/// <summary>
/// How one running style goes down on this course -- across every race, and in the running the
/// strongest stock entrant actually runs. A style that comes up empty fails the course.
/// </summary>
public sealed record StyleShare(RunningStyle Style, double Wins, double OfEntries, double Relative);

/// <summary>
/// How one prize goes out on this course -- what the racers who win it and the racers who don't
/// run at. <c>TooFew</c> says there weren't enough of either to compare.
/// </summary>
public sealed record Reward(string What, double Good, double Poor, bool TooFew)
{
    /// <summary>How many places better the prize's own takers run than the ones it misses.</summary>
    public double Gap => Poor - Good;

    /// <summary>
    /// When TooFew is set, the places are never printed, so numbers drawn from a near-empty side
    /// never show up in the text. Otherwise both places round to one decimal. The gap's format has
    /// two sections, so a positive gap carries a leading "+" and a negative one keeps its "-". For
    /// example, Good 3.2 and Poor 5.0 give "place 3.2 vs 5.0 (+1.8 places)", where the plus means
    /// the prize's takers run ahead. If the figures are swapped, the text reads "(-1.8 places)",
    /// meaning the takers run behind. An exact zero takes the first section and prints as "+0.0".
    /// The decimal separator follows the current culture, because no format provider is passed.
    /// </summary>
    public override string ToString() => TooFew
        ? What + ": too few racers to tell"
        : $"{What} place {Good:0.0} vs {Poor:0.0} ({Gap:+0.0;-0.0} places)";
}

/// <summary>
/// How a course runs by the tool, against the points it is measured on: how long the race
/// takes, which segments it asks for, and that the strongest-strategy racer still has a race
/// to win and the one actually running it has to stop to.
/// </summary>
/// <param name="Median">Where a race on this course goes between the strongest entrant's
/// easiest (Good) and toughest (Poor) medium.</param>
/// <param name="LeaderWins">How often the strongest strategy's racer wins, against the points it
/// is measured on -- the best entrant of every distinct strategy, each run at its three worst
/// mediums. Short of the band's floor it is a race he loses too often; past its ceiling, a
/// course with no shortfall for him to make up.</param>
/// <param name="Slowest">How long a race takes in the running the strongest entrant actually
/// runs -- the design holds it under a cap, and on a <c>Long</c> track reports it as missed
/// otherwise, since the curve is shaped for that band to engage at all.</param>
/// <param name="Styles">What comes to each running style across every race -- a style that
/// wins none of them fails the course.</param>
/// <param name="CupLeaderWins">How often the strongest racer for the cup band wins -- the
/// strongest in that band, found from a stretch run and an early move alone whether or not there
/// is an early stretch to run him in, run at the medium the tournament guarantees and measured
/// against the points it is (<see cref="TrackInfo.PointsFor"/>). Reported, not judged: drawing a
/// cup from a curve shaped for the careers doesn't move it, and the bands a guarantee sets down
/// below the window's foot -- a medium so low the window isn't simulated there at all -- can
/// leave it with no race to measure, or nothing of him at all.</param>
/// <param name="CupStyles">What comes to each running style in the runnings above -- the
/// styles the guarantee reports as able to hold the band are the ""strong"" ones, so where
/// this misses some of them is a singleton race the band has not been built for.</param>
/// <param name="CupStyleMisses">The styles the guarantee reports -- stock, or one the
/// suggestion would take from it -- that a cup race on this curve never pays out to. A curve
/// that holds a mint band with nobody in it is no preset; the known case is a singleton
/// <c>NS</c> track, where stock raise tops out below the band while the front room sits at
/// its rail -- a race the guarantee quotes that the curve hasn't been built for. (The old
/// suggestion-_inclusive_ curves defaulted ahead of it -- a Nige/Senkou/Sasi-only race that
/// set nearly everyone up to front -- but the suggestion-exclude set and the cup's de-cap
/// attribute gate close that race; see <c>RandomCup</c>.)</param>
/// <param name="Rewards">Which racers win which prizes, against what the rest of the field
/// runs at: each takes a few places off a racer his prize might have gone to, and a band that
/// hands that trade out too easily is setting those placings up.</param>
/// <param name="TopWinners">Which entrants chase the first-place prize, and how often the table
/// hands it on: the racer it goes to and how many of them there are -- the fewer there are the
/// more the race is built around that one racer winning, which is where a course set up for one
/// styling and an entrant who plays another come apart.</param>
/// <param name="Misses">What was drawn short of, in the same names the table records them by --
/// so a report names the band a course came under, not its place in it. A miss the table asks a
/// curve <em>not</em> to have does not fail the course; losing the leader does.</param>
public sealed record CourseReport(TrackInfo Track, int Races, double Median,
    double Fastest, double Slowest, double BandLow, double BandHigh,
    IReadOnlyDictionary<SegmentKind, double> Share, TrackType Type,
    double LeaderWins, double LeaderMin, double LeaderMax,
    IReadOnlyList<StyleShare> Styles, double CupLeaderWins, IReadOnlyList<StyleShare> CupStyles,
    IReadOnlyList<RunningStyle> CupStyleMisses, Reward Rewards,
    IReadOnlyList<(string Horse, string Style, int Wins)> TopWinners, IReadOnlyList<string> Misses)
{
    /// <summary>Where the race went lands between the extremes.</summary>
    public bool InBand => Median >= BandLow && Median <= BandHigh;

    /// <summary>The strongest strategy makes the band's share of a margin.</summary>
    public bool LeaderOk => LeaderWins >= LeaderMin && LeaderWins <= LeaderMax;

    /// <summary>Nothing was drawn short of.</summary>
    public bool Passes => Misses.Count == 0;
}
