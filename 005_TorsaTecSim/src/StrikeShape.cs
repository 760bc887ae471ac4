namespace TorsaTec.Sim;

/// <summary>How a Strike move's power is fixed. It measures its target — the
/// whole field when everyone is hit at once — and lands or it does not. Its
/// line carries the shape, so this is the bookkeeping rather than parsing
/// prose, which would say a different thing on every one.</summary>
public static class StrikeShape
{
    /// <summary>One-hit KO.</summary>
    public const string OneHit = "one-hit";

    /// <summary>Fixed: always the same power.</summary>
    public const string Fixed = "fixed";

    /// <summary>Random: the power is drawn by the horse that throws it.</summary>
    public const string Random = "random size";

    /// <summary>Payday draws from its own table rather than the baseline
    /// that goes for every other Fixed move.</summary>
    public const string PayDay = "pay day";

    /// <summary>The battery they stand beside or two back.</summary>
    public const string Alongside = "alongside";

    /// <summary>
    /// Pairs with Alongside as another positional shape.
    /// </summary>
    public const string TwoAhead = "two ahead";

    /// <summary>It hits everyone at once — the form of an area attack, which here
    /// is the whole field.</summary>
    public const string Everyone = "hits everyone";

    /// <summary>A Fixed move's power.</summary>
    public const int FixedPower = 80;

    /// <summary>A Random move's power is drawn between these bounds.</summary>
    public const int RandomLeast = 20;

    /// <summary>
    /// The midpoint of 20 and 140 is 80, which equals FixedPower; Power relies on this for Random.
    /// </summary>
    public const int RandomMost = 140;

    /// <summary>The average's share of a one-hit whose power depends on how many
    /// it hits (Payday's 75 over three).</summary>
    public const int SpreadShare = 75;

    /// <summary>The charge a one-hit KO spends with nothing happening.</summary>
    public const int OneHitSeconds = 2;

    /// <summary>The speed a horse keeps for one: none at all. It front-loads and
    /// stops dead — the fastest way to a late position in the table.</summary>
    public const int OneHitSpeed = 30;

    /// <summary>True for a Strike whose power does not hang on types: the Fixed,
    /// Random and one-hit shapes.</summary>
    public static bool IgnoresTypes(MoveInfo m) =>
        m.Family == MoveFamily.Strike && m.Note is Fixed or Random or OneHit;

    /// <summary>A Strike's power by the shape it carries: the Fixed baseline for
    /// both Fixed and Random (the middle of Random's bounds), otherwise the line's
    /// own number.</summary>
    public static int Power(MoveInfo m) => m.Note switch
    {
        Fixed  => FixedPower,
        Random => FixedPower,
        _      => m.Power,
    };
}
