/*
 * Holds one coach spark's data, from which its colour and chance are derived, plus summed spark
 * totals that start from an all-zero default.
 */
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record CoachSpark(
    SparkKind Kind, string Key, string Name, int Stars, int Start, int Chance,
    int Least = 0, int Most = 0,
    IReadOnlyList<Stat>? Stats = null, string? HintFor = null, bool Taught = true,
    int Levels = 0, bool Favourite = false,
    int Permille = -1,
    GreenOff Off = GreenOff.None,
    string? Copy = null,
    int Stack = 0,
    int Tenths = -1)
{
    /// <summary>
    /// A Permille of -1 (the default) counts as unset, so Chance is scaled instead: Chance 35 gives
    /// 350.
    /// </summary>
    public int ChanceTenths => Permille >= 0 ? Permille : Chance * 10;
    public IReadOnlyList<Stat> StatList => Stats ?? [];


    /// <summary>
    /// Any kind other than the three listed, including later ones, reads as white.
    /// </summary>
    public SparkColor Color => Kind switch
    {
        SparkKind.Stat => SparkColor.Blue,
        SparkKind.Aptitude => SparkColor.Pink,
        SparkKind.Signature => SparkColor.Green,
        _ => SparkColor.White
    };
}

public sealed record SparkTotals(IReadOnlyDictionary<Apt, int> AptitudeStars,
    StatBlock StartStats, int Skills, int Races, int Signatures = 0)
{
    /// <summary>
    /// An empty aptitude map, zero start stats and no counts.
    /// </summary>
    public static readonly SparkTotals None =
        new(new Dictionary<Apt, int>(), new StatBlock(0, 0, 0, 0, 0), 0, 0);
}
