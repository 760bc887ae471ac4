namespace TorsaTec.Career;

using TorsaTec.Sim;

/// <summary>
/// One clause of a skill's trigger: the variable it reads, the range
/// <paramref name="Lo"/>..<paramref name="Hi"/> it holds over, whether that range has
/// gaps, and its text.
/// </summary>
public sealed record TriggerClause(Trigger.Var Var, string Key, int Lo, int Hi, bool Gaps, string Text)
{
    /// <summary>The conditions a value must meet for the clause to hold.</summary>
    internal IReadOnlyList<Trigger.Condition> Conditions { get; init; } = [];

    /// <summary>No value falls in the range.</summary>
    public bool Never => Lo > Hi;

    /// <summary>
    /// True for an empty condition list, so a clause without conditions holds for every value.
    /// </summary>
    public bool Holds(int value) => Conditions.All(c => c.Holds(value));
}
