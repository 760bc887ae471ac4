/*
 * Holds one running-style choice with its optional grade, fit and modifiers as an immutable
 * record, where Odds defaults to true.
 */
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed record StyleChoice(
    RunningStyle Style,
    Grade? Grade = null,
    StyleFit? Fit = null,
    int FiredUp = 0,
    bool FiredMore = false,
    int Places = 0,
    int Focus = 100,
    bool Build = false,
    Grade? Was = null)
{
    public bool Calm { get; init; }

    public bool Odds { get; init; } = true;
}
