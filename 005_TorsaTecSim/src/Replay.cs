namespace TorsaTec.Sim;

/// <summary>A racer's visual state at one tick. Positions are <see cref="Fix"/> values.</summary>
public readonly record struct RacerFrame(
    Fix Pos, Fix Lane, Fix Speed, short Segment, bool OnAlt,
    RacerAction Action, byte StaminaPercent, byte Rank, bool Stuck = false,
    RacerStatus Status = RacerStatus.None);

/// <summary>One sampled tick of the simulation.</summary>
public sealed record Frame(int Tick, Weather Weather, RacerFrame[] Racers);
