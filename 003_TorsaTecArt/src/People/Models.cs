namespace TorsaTec.Art.People;

/// One way of drawing a body - its joints say where to hang each part.
public sealed record Body(string Name, string[] Parts, IReadOnlyDictionary<string, Pt> Joints);

/// Where each part sits for one way of standing or sitting, front to back.
public sealed record Posture(string Name, int Width, int Height, string[] Parts);

/// One way of moving - its frames, played at Fps.
public sealed record Pose(string Name, float Fps, string[][] Frames);

/// One kind of person - the body they wear, their parts, roles, moods and the
/// looks open to them.
public sealed record Folk(string Name, string Body, string[] Parts,
    IReadOnlyDictionary<char, string[]> Roles, float Weight,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> Moods,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, float>> Looks)
{
    /// <summary>
    /// Left null, the folk has no team given and still supports.
    /// </summary>
    public char[]? Team { get; init; }

    /// True unless the team is given and empty.
    public bool Supports => Team is not { Length: 0 };
}

/// A passing glance off the base look - which marks trade off which, and how
/// often.
public sealed record Expression(IReadOnlyDictionary<string, string> Swaps, float Weight);
