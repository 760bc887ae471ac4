namespace TorsaTec.Career;

/// <summary>
/// One try at the career, asking for a bit of it to then be carried on: the save to start from, that many of its choices already made, and the save the tries
/// there are expected to end on. From = 0 with no Expect is just "what would this choice log make".
/// </summary>
public sealed record ReplayRequest(string Save, int From = 0, string? Expect = null);
