namespace TorsaTec.Art.People;

/// <summary>One mood: its pose, and which face each part becomes within it.</summary>
public sealed record PersonMood(string Mood, string Pose, IReadOnlyDictionary<string, string> Face);
