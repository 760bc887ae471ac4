using TorsaTec.Art.Geometry;
namespace TorsaTec.Art.Dressing;

/// <summary>
/// The boxes behind a meadow with its own trees: three builds each of conifer, broadleaf and palm,
/// four of each, made once.
/// </summary>
public sealed class FarTrees
{
    /// <summary>A near tree and a far one; a speck fades into the sky instead.</summary>
    public const int Near = 0;

    public const int Far = 1;
    public const int Speck = 2;

    private readonly ArtMesh[][] _conifers;
    private readonly ArtMesh[][] _broadleaves;
    private readonly ArtMesh[][] _palms;

    /// <summary>How much of the planting is palms, taken first: a meadow's ring of them.</summary>
    public float Palms { get; }

    public FarTrees(MeadowStyle style, long seed)
    {
        var leaves = FarLand.LeavesOf(style);
        Palms = style.PalmsBelow;

        // conifers, one row per build: near, far, speck.
        _conifers = Spans(
            (k, b) => style switch
            {
                { Firs: false, Tiered: false } => b == 2 ? FarLand.Speck(k, true, leaves) : FarLand.Pine(k, b == 0),
                { Firs: false } => FarLand.Tiered(
                    k, b, style.ConiferLeaves, style.Snow, style.ConiferWidth / style.ConiferHeight),
                _ => FarLand.Fir(k, b, style.FirSnow, style.FirLeaves),
            },
            seed + 10);

        // the broadleaves: oaks near and far, then a speck.
        _broadleaves = Spans((k, b) => b == 2 ? FarLand.Speck(k, false, leaves) : FarLand.Oak(k, leaves, b == 0), seed);

        // palms: near, far and speck.
        _palms = Spans((k, b) => FarLand.Palm(k, b), seed + 40);
    }

    /// <summary>
    /// Rows are builds (near, far, speck) and columns four variants with seeds from, from+1,
    /// from+2, from+3.
    /// </summary>
    internal static ArtMesh[][] Spans(Func<long, int, ArtMesh> make, long from) =>
        Enumerable.Range(0, 3).Select(b => Enumerable.Range(0, 4).Select(k => make(from + k, b)).ToArray()).ToArray();

    /// <summary>
    /// k &amp; 3 wraps any k, negatives included, onto the four variants; build must be 0, 1 or 2.
    /// </summary>
    public ArtMesh Conifer(int k, int build) => _conifers[build][k & 3];

    public ArtMesh Broadleaf(int k, int build) => _broadleaves[build][k & 3];

    public ArtMesh Palm(int k, int build) => _palms[build][k & 3];

    /// <summary>A lone tree to go with a landform: a palm until the roll reaches <see cref="Palms"/>.</summary>
    public ArtMesh Pick(double roll, float conifers, int k, int build) => roll < Palms ? Palm(k, build)
        : (roll - Palms) / Math.Max(0.001, 1 - Palms) < conifers ? Conifer(k, build)
        : Broadleaf(k, build);
}
