namespace TorsaTec.Sim;

/// <summary>A corner skill. These are per-horse in the real game (from the horse's skill
/// list, the one with Name/Desc/SE/Run it opened with) not per-trainer, so Min is the
/// HORSE's stat, and real skills have no grade table / second threshold.</summary>
public sealed record CornerSkillInfo(
    string Key, string Name, string Stat, int Min, int Bend = 1, int MaxLane = 11,
    int Speed = 0, int Seconds = 0, int Heal = 0, string Text = "")
{
    /// <summary>
    /// Each property repeats its positional parameter with an init accessor, so a copy made with a
    /// with-expression can change any single field.
    /// </summary>
    public string Key { get; init; } = Key;
    public string Name { get; init; } = Name;
    public string Stat { get; init; } = Stat;
    public int Min { get; init; } = Min;
    public int Bend { get; init; } = Bend;
    public int MaxLane { get; init; } = MaxLane;
    public int Speed { get; init; } = Speed;
    public int Seconds { get; init; } = Seconds;
    public int Heal { get; init; } = Heal;
    public string Text { get; init; } = Text;

    /// <summary>The horse's stat the level requirement is checked against.</summary>
    public int StatOf(StatBlock s) => Stat switch
    {
        "speed" => s.Speed,
        "stamina" => s.Stamina,
        "power" => s.Power,
        "guts" => s.Guts,
        "focus" => s.Focus,
        _ => throw new InvalidDataException($"Unknown stat '{Stat}' in corner skill '{Key}'"),
    };

    /// <summary>The corner skill a horse actually opens with is the qualifying one whose
    /// stat clears its minimum by the most, ties to the first in file order. Null if it has none.</summary>
    public static CornerSkillInfo? For(IReadOnlyList<CornerSkillInfo> skills, StatBlock stats) =>
        skills.Where(k => k.StatOf(stats) >= k.Min)
              .OrderByDescending(k => k.StatOf(stats) - k.Min)
              .FirstOrDefault();
}

/// <summary>
/// Source and Skills come in together from one skill file; nothing here checks the skill keys for
/// duplicates.
/// </summary>
public sealed record CornerSkillFile(string Source, CornerSkillInfo[] Skills);
