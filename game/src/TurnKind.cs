namespace TorsaTec.Game;

/// <summary>The kinds of bends and slopes a course segment can have.</summary>
public enum TurnKind
{
    /// <summary>
    /// Values follow declaration order from zero, so inserting or reordering renumbers later kinds.
    /// </summary>
    Switchbacks,
    Hairpin,
    Shortcut,
    Banked,
    SBend,
    Downhill,
    Tight,
}
