namespace TorsaTec.Career;

/// <summary>
/// One goal resolved by name against the real stock: a race and, where 
/// the plan gave one, how many of it to want. This is what varies run to run: 
/// not which lines you climb, but the CONTENTS of each column.
/// </summary>
/// <param name="Turn">The plan column this goal belongs to (its 1st or 2nd turn);</param>
/// <param name="Key">Format key, five per turn ("mania.tin".."mania.luckin");</param>
/// <param name="Need">Copies wanted here; null = no number;</param>
/// <param name="Replaces">The race this superseded (drop path only);</param>
/// <param name="Weak">TestLab's weak pick: a line resolved against some other line already;</param>
public sealed record LineGoal(
    int Turn, string Key, int? Need = null, string? Replaces = null, bool Weak = false);
