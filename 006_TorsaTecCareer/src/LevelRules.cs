using System.Text.Json.Serialization;

namespace TorsaTec.Career;


/// <summary>
/// One spot on the level curve: `Exp` is enough to be `Level`.
/// </summary>
public sealed record LevelPoint(int Level, int Exp);


/// <summary>
/// The experience gained per action.
/// </summary>
public sealed record ExpRules(int Train = 10, int Failed = 5, int Rest = 5, int Picnic = 5, int Center = 5);


/// <summary>
/// Every level-related knob in one place: the starting level, the max, the
/// per-action exp gains, and the level curve.
/// </summary>
public sealed record LevelRules(
    int Start = 5,
    int Max = 100,
    ExpRules Exp = null,
    LevelPoint[] Curve = null)
{
    /// <summary>
    /// The default rules: no per-action gains and no curve.
    /// </summary>
    public static readonly LevelRules None = new();

    /// <summary>The exp gains; unset means no gains at all.</summary>
    public ExpRules Gains => Exp ?? new ExpRules(0, 0, 0, 0, 0);


    /// <summary>Exp needed for `level`, off the curve: the first point's exp at or below it,
    /// linear between the points, and extrapolated past the last one.  Without a curve,
    /// nothing above `Start` is reachable.</summary>
    public int ExpAt(int level)
    {
        // Fewer than two points gives no segment to interpolate, so only levels at or below Start
        // cost nothing and the rest are out of reach.
        var c = Curve;
        // With no curve LevelFor always stops at Start, because int.MaxValue exceeds any exp pool.
        if (c == null || c.Length < 2) return level <= Start ? 0 : int.MaxValue;
        if (level <= c[0].Level) return c[0].Exp;
        for (var i = 1; i < c.Length; i++)
            if (level <= c[i].Level) return c[i - 1].Exp + (c[i].Exp - c[i - 1].Exp) * (level - c[i - 1].Level) / (c[i].Level - c[i - 1].Level);
        var b = c[^2]; var last = c[^1];
        // Here the slope is divided first and truncates: points (10,100) and (13,200) give 33 per
        // level, so level 15 needs 266, not 266.6.
        return last.Exp + (last.Exp - b.Exp) / Math.Max(1, last.Level - b.Level) * (level - last.Level);
    }

    /// <summary>The level a pool of `exp` reaches, from `Start` up to `Max`.</summary>
    public int LevelFor(int exp) { var level = Start; while (level < Max && ExpAt(level + 1) <= exp) level++; return level; }
}
