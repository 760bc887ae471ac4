namespace TorsaTec.Sim;

// A course is its stats plus a segment list. A segment is a value: its kind and length, plus
// whatever hazard, fork, bend, obstacle or terrain it carries.

/// <summary>An obstacle on a segment: its kind, where it stands, the lanes it blocks (null for
/// all), a label and how long it takes to regrow.</summary>
public sealed record Obstacle(ObstacleKind Kind, int At, int[]? Lanes = null, string Label = "", int Regrow = 0);

/// <summary>One piece of a course: its kind and length and what it carries.</summary>
public sealed record Segment(SegmentKind Kind, int Length, Hazard Hazard = Hazard.None, ForkPath? Fork = null,
    string Label = "", int Bend = 0, Obstacle? Obstacle = null, Terrain Terrain = Terrain.None,
    bool Downhill = false, bool Banked = false);
