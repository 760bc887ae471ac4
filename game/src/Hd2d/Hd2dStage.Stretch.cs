namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage
{
    /// <summary>One look's effect over its stretch of the course: the effect, the segment it belongs to,
    /// and the stretch's start and end in stage units.</summary>
    private sealed record Stretch(Fx Kind, int Seg, float X0, float X1);
}
