namespace TorsaTec.Career;

/// <summary>One step of a par curve: a turn and the total from that turn on.</summary>
public sealed record ParPoint(int Turn, int Total);
