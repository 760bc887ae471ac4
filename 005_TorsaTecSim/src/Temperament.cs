namespace TorsaTec.Sim;

/// <summary>
/// A horse's temperament — five small numbers. Not a stat: <see cref="Neutral"/>
/// is all zero.
/// </summary>
public readonly record struct Temperament(int Power, int Stamina, int Speed, int Focus, int Guts)
{
    /// <summary>
    /// Neutral is the all-zero default. A nature with no Plus and no Minus produces the same value,
    /// so IsNeutral is true for the five neutral natures.
    /// </summary>
    public static readonly Temperament Neutral = default;
    public bool IsNeutral => this == Neutral;
}

/// <summary>
/// The twenty-five natures horses are generated with. Five are neutral and carry
/// no temperament; each of the other twenty raises one stat and lowers another.
/// </summary>
public static class Natures
{
    /// <summary>
    /// None is the zero value and marks the five neutral natures. No stat is raised or lowered for
    /// it.
    /// </summary>
    private enum Stat { None, Power, Stamina, Speed, Focus, Guts }

    // Key, display name, the stat a nature raises, the stat it lowers.
    private static readonly (string Key, string Name, Stat Plus, Stat Minus)[] All =
    {
        ("hardy",   "Hardy",        Stat.None,    Stat.None),
        ("lonely",  "Lonely",       Stat.Power,   Stat.Stamina),
        ("brave",   "Brave",        Stat.Power,   Stat.Speed),
        ("adamant", "Adamant",      Stat.Power,   Stat.Focus),
        ("naughty", "Naughty",      Stat.Power,   Stat.Guts),
        ("bold",    "Bold",         Stat.Stamina, Stat.Power),
        ("docile",  "Docile",       Stat.None,    Stat.None),
        ("relaxed", "Relaxed",      Stat.Stamina, Stat.Speed),
        ("impish",  "Impish",       Stat.Stamina, Stat.Focus),
        ("lax",     "Lax",          Stat.Stamina, Stat.Guts),
        ("timid",   "Timid",        Stat.Speed,   Stat.Power),
        ("hasty",   "Hasty",        Stat.Speed,   Stat.Stamina),
        ("serious", "Serious",      Stat.None,    Stat.None),
        ("jolly",   "Jolly",        Stat.Speed,   Stat.Focus),
        ("naive",   "Naive",        Stat.Speed,   Stat.Guts),
        ("modest",  "Modest",       Stat.Focus,   Stat.Power),
        ("mild",    "Mild",         Stat.Focus,   Stat.Stamina),
        ("quiet",   "Quiet",        Stat.Focus,   Stat.Speed),
        ("bashful", "Bashful",      Stat.None,    Stat.None),
        ("rash",    "Rash",         Stat.Focus,   Stat.Guts),
        ("calm",    "Calm",         Stat.Guts,    Stat.Power),
        ("gentle",  "Gentle",       Stat.Guts,    Stat.Stamina),
        ("sassy",   "Sassy",        Stat.Guts,    Stat.Speed),
        ("careful", "Careful",      Stat.Guts,    Stat.Focus),
        ("quirky",  "Quirky",       Stat.None,    Stat.None),
    };

    public static IReadOnlyList<string> Keys { get; } = All.Select(n => n.Key).ToArray();

    /// <summary>
    /// Keys are compared ordinally and case matters. Name, Of and Describe throw ArgumentException
    /// for a key this returns false for.
    /// </summary>
    public static bool IsNature(string key) => All.Any(n => n.Key == key);

    public static string Name(string key) => Find(key).Name;

    public static Temperament Of(string key)
    {
        var n = Find(key);
        // Plus is checked first. This gives +1 and −1 only because Plus and Minus never match in a
        // non-neutral row.
        int V(Stat s) => n.Plus == s ? 1 : n.Minus == s ? -1 : 0;
        // A nature is +1 on the stat it raises and −1 on the one it lowers.
        return new(V(Stat.Power), V(Stat.Stamina), V(Stat.Speed), V(Stat.Focus), V(Stat.Guts));
    }

    /// <summary>What a nature reads as: rider words, not scores.</summary>
    public static string Describe(string key)
    {
        var n = Find(key);
        // Only Plus is checked. The table pairs None with None, so every neutral nature reads
        // "steady".
        if (n.Plus == Stat.None) return "steady";
        return $"{Word(n.Plus)}, {Lack(n.Minus)}";

        static string Word(Stat s) => s switch
        {
            Stat.Power => "dives for gaps",
            Stat.Stamina => "holds its line",
            Stat.Speed => "quick away",
            Stat.Focus => "reads the race",
            _ => "keeps its cool",
        };

        // The fallback is for Guts. The one None case returns "steady" before this is reached.
        static string Lack(Stat s) => s switch
        {
            Stat.Power => "waits for room",
            Stat.Stamina => "gives way",
            Stat.Speed => "slow away",
            Stat.Focus => "misreads the race",
            _ => "hot-headed",
        };
    }

    /// <summary>
    /// The nature the index-th horse of a stable gets under this seed.
    /// </summary>
    public static string Roll(ulong seed, int index) =>
        All[Rng.Derive(seed, 54000ul + (ulong)index).Next(All.Length)].Key;

    private static (string Key, string Name, Stat Plus, Stat Minus) Find(string key)
    {
        foreach (var n in All)
            if (n.Key == key) return n;
        // An unknown key throws here instead of falling back to a neutral nature.
        throw new ArgumentException($"Unknown nature '{key}'.", nameof(key));
    }
}
