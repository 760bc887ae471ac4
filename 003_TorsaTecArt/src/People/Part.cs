namespace TorsaTec.Art.People;

/// <summary>A part: rows of composition letters with a name. What the letters mean is the book's.
/// Three things placed on one: where it is taken from (<see cref="At"/>), where that point sits in it
/// (<see cref="Origin"/>), and the points it puts in turn.</summary>
public sealed record Part(string Name, string[] Rows, int Row, string? At,
    (int X, int Y) Origin, IReadOnlyDictionary<string, (int X, int Y)> Joints)
{
    /// <summary>The part this one is a mirrored copy of, if any.</summary>
    public string? MirrorOf { get; init; }

    /// <summary>The slot this is worn in — its name, up to the '/'.</summary>
    public string Slot => Name[..Math.Max(0, Name.IndexOf('/'))];

    /// <summary>
    /// Rows can differ in length; the widest row sets the width and shorter rows read as '.' past
    /// their end.
    /// </summary>
    public int Width => Rows.Length == 0 ? 0 : Rows.Max(r => r.Length);
    public int Height => Rows.Length;
    public char Letter(int x, int y) => x < Rows[y].Length ? Rows[y][x] : '.';

    /// <summary>This part seen from the other side: each row reversed, the joints reflected.</summary>
    public Part Mirrored(string name) => new(name, Rows.Select(r => new string(r.PadRight(Width, '.').Reverse().ToArray())).ToArray(),
        Row, At == null ? null : PartSheet.OtherSide(At), (Width - 1 - Origin.X, Origin.Y),
        Joints.ToDictionary(j => PartSheet.OtherSide(j.Key), j => (Width - 1 - j.Value.X, j.Value.Y)));
}
