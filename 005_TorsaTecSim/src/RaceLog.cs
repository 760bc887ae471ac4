namespace TorsaTec.Sim;

/// <summary>
/// One race event. <c>Text</c> is the rendered message; <see cref="Line"/> optionally holds
/// the structured form it was built from.
/// </summary>
public sealed record RaceEvent(
    int Tick, RaceEventKind Kind, int Racer, string Text,
    string Source = "",
    int Target = -1,         // -1 = none
    bool? Landed = null,
    int Segment = -1)
{
    public RaceLine? Line { get; init; }
}

/// <summary>
/// One argument of an event's <see cref="RaceEvent.Line"/>. <c>Value</c> is the stringified argument.
/// </summary>
public readonly record struct LineArg(string Name, LineArgKind Kind, string Value);

/// <summary>A log line: the event-table key and its ordered arguments.</summary>
public sealed record RaceLine(string Key, IReadOnlyList<LineArg> Args)
{
    /// <summary>
    /// Compares Args element by element, since the default record equality would compare the list
    /// by reference, and two lines built separately with the same key and arguments would then be
    /// unequal.
    /// </summary>
    public bool Equals(RaceLine? other) =>
        other is not null && Key == other.Key && Args.SequenceEqual(other.Args);

    /// <summary>
    /// Hashes the key and then each argument in order, so it agrees with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Key);
        foreach (var arg in Args) hash.Add(arg);
        return hash.ToHashCode();
    }
}
