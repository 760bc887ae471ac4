using System.Collections.Generic;
using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>
/// One runner as shown in the paddock: its gate, its entry and species, its ratings,
/// and the grades it holds for this card.
/// </summary>
public sealed record PaddockRunner(
    int Index,
    int Gate,
    RaceEntry Entry,
    Species Species,
    int Rating,
    int Favourite,
    PaddockMark Mark,
    Grade Terrain,
    Grade Distance,
    IReadOnlyList<SkillInfo> Skills,
    bool Racer)
{
    /// <summary>The sum of the five stat bars.</summary>
    public int Total => Entry.Stats.Speed + Entry.Stats.Stamina + Entry.Stats.Power + Entry.Stats.Guts + Entry.Stats.Focus;
}

/// <summary>
/// A running style as scored for the paddock.
/// </summary>
public sealed record PaddockStyle(
    RunningStyle Style,
    int Rating,
    int Favourite,
    int Skills,
    bool Build,
    Grade? Grade = null)
{
    /// <summary>The forecast cost of running this style, if one was worked out.</summary>
    public StyleCostForecast? Cost { get; init; }

    /// <summary>How this style's grade lands against the best grade.</summary>
    public StyleFit? Fit { get; init; }

    /// <summary>The focus bar the style would be run with.</summary>
    public int Focus { get; init; } = 100;

    /// <summary>The rolled value of the fired-up forecast, or zero without a cost.</summary>
    public int FiredUp => Cost?.FiredUp.Rolled ?? 0;

    /// <summary>Whether the fired-up roll beats the usual one.</summary>
    public bool FiredMore => Cost is { } c && c.FiredUp.Rolled > c.Usual.Rolled;

    /// <summary>The forecast places, or zero without a cost.</summary>
    public int Places => Cost?.Places ?? 0;
}

/// <summary>How a grade fell against the best grade.</summary>
public enum StyleFit
{
    /// <summary>At or better than the best grade.</summary>
    Fits,

    /// <summary>One grade short of it.</summary>
    Short,

    /// <summary>Two short.</summary>
    FarShort,

    /// <summary>Further short than that.</summary>
    Above,
}

/// <summary>The grades' comparison, written for the paddock to score a style by.</summary>
public static class StyleFits
{
    /// <summary>The fit of <paramref name="grade"/> against <paramref name="best"/>.</summary>
    public static StyleFit Of(Grade grade, Grade best) => grade <= best
        ? StyleFit.Fits
        : grade <= best + 1 ? StyleFit.Short : grade == best + 2 ? StyleFit.FarShort : StyleFit.Above;
}
