using TorsaTec.Sim;

namespace TorsaTec.Game;

/// One obstacle's runtime presentation record: its placement, its log of state changes and
/// the racers a toll tube held.
public sealed class FieldObstacle
{
    public required int Segment { get; init; }
    public required Obstacle Obstacle { get; init; }
    public required float X { get; init; }
    public required int FirstLane { get; init; }
    public required int LastLane { get; init; }

    /// The state at an instant: what the last change at or before it said.
    public (bool MouthOpen, string Attached, int Max, float Since) At(double t)
    {
        // Before any change the mouth is open, nothing attached, Max -1 and Since float.MaxValue.
        var state = (true, "", -1, float.MaxValue);
        foreach (var c in Changes)
            if (c.At <= t) state = (c.MouthOpen, c.Attached, c.Max, (float)(t - c.At));
        return state;
    }

    /// Where a lane's footprint is: the tube's opening for a toll tube, otherwise a tile-wide
    /// span staggered by lane.
    public (float Left, float Right) Extent(int lane) => Obstacle.Kind switch
    {
        ObstacleKind.Whirlpool => (X + 34 - 38, X + 34 + 38),
        _ => (X + 10 + lane % 2 * 10, X + 10 + lane % 2 * 10 + 48),
    };

    /// Every state change with when it came.
    public readonly System.Collections.Generic.List<(double At, bool MouthOpen, string Attached, int Max)>
        Changes = new();

    /// Every stay a toll tube held a racer for.
    public readonly System.Collections.Generic.List<(double From, double To, RacerNode Racer)>
        Stuck = new();
}
