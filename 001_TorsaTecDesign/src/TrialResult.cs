using TorsaTec.Sim;

namespace TorsaTec.Design;

/// One side of a trial and what it came to.
public sealed record TrialSide(int Races, int Wins, int Top3, int PlaceSum)
{
    public static readonly TrialSide Empty = new(0, 0, 0, 0);

    /// <summary>
    /// With no races every rate is zero instead of dividing by zero, so Empty reads as zero in the
    /// charts.
    /// </summary>
    public double WinRate => Races == 0 ? 0 : (double)Wins / Races;
    public double Top3Rate => Races == 0 ? 0 : (double)Top3 / Races;
    public double AveragePlace => Races == 0 ? 0 : (double)PlaceSum / Races;

    /// <summary>
    /// Place is 1-based, so 1 is a win and 1 to 3 is top three; for example, places 1, 4 and 2 give
    /// 1 win, 2 top three, and an average place of 7/3.
    /// </summary>
    public TrialSide Add(int place) => new(Races + 1, Wins + (place == 1 ? 1 : 0),
        Top3 + (place <= 3 ? 1 : 0), PlaceSum + place);
}

/// The outcome of one trial.
public sealed record TrialResult(string Racer, TrialSide Before, TrialSide After,
    double PlaceChange, double PlaceChangeError,
    IReadOnlyDictionary<DistanceClass, (TrialSide Before, TrialSide After)> ByDistance,
    IReadOnlyList<TrialRace> Races)
{
    /// Which way placing moved, against how big its error bar is: clear only outside it.
    public bool Clear => Math.Abs(PlaceChange) > 2 * PlaceChangeError;
}
