namespace TorsaTec.Career;

using System.Linq;
using TorsaTec.Sim;

/// <summary>Per-individual traits rolled when an egg hatches: a nature, a star
/// rating, and the ability (which may be the hidden one).</summary>
public sealed record IndividualRules(
    int NatureStep = 0,
    NatureInfo[]? Natures = null,
    StarRules? Stars = null,
    int HiddenAbility = 0)
{
    public static readonly IndividualRules None = new();

    public NatureInfo[] NatureList => Natures ?? [];

    public StarRules StarRule => Stars ?? new();

    public int MaxStars => Math.Max(1, StarRule.Max);

    public NatureInfo? Nature(string? key) =>
        key == null ? null : NatureList.FirstOrDefault(n => n.Key == key);

    /// <summary>Nature growth adjustment, indexed <see cref="Stat"/>: the raised
    /// stat up by a step, the lowered one down; neutral natures change
    /// nothing.</summary>
    public int[] Growth(string? nature)
    {
        var d = new int[5];
        var n = Nature(nature);
        // Growth is indexed by the Stat value, so Stat must have values 0 to 4.
        if (n is { Neutral: false, Up: { } up, Down: { } dn })
        {
            d[(int)up] += NatureStep;
            d[(int)dn] -= NatureStep;
        }

        return d;
    }

    /// <summary>Growth bonus for stars above one — +start per star.</summary>
    public int StartBonus(int stars) => StarRule.Start * (Math.Clamp(stars, 1, MaxStars) - 1);

    /// <summary>Cap multiplied by 1 + caps%×(stars−1).</summary>
    public int Cap(int cap, int stars) =>
        cap * (100 + StarRule.Caps * (Math.Clamp(stars, 1, MaxStars) - 1)) / 100;

    /// <summary>The bond a Pokemon of the given stars tops out at: its
    /// <c>bond_top</c> entry, clamped to <paramref name="bondMax"/>; without
    /// per-star entries, <paramref name="bondMax"/> itself.</summary>
    public int TopBond(int stars, int bondMax)
    {
        var bt = StarRule.BondTop;
        // Stars past the table's end reuse its last entry.
        return bt is { Length: > 0 }
            ? Math.Clamp(bt[Math.Clamp(stars, 1, bt.Length) - 1], 1, bondMax)
            : bondMax;
    }

    /// <summary>Rolls a nature, a star rating (weighted by the odds for
    /// <paramref name="odds"/>) and the ability (the hidden one per
    /// <see cref="HiddenAbility"/>) — one draw each for nature and stars, then
    /// two for the ability.</summary>
    public Traits Roll(Species species, string? odds, Rng rng)
    {
        var natureList = NatureList;
        // A nature is drawn even when the list is empty, so the number of draws stays the same;
        // the result is only used when the list has entries.
        var natureIndex = rng.Next(Math.Max(1, natureList.Length));
        var od = StarRule.OddsFor(odds);
        // Negative weights count as zero; if all are zero the roll is 0 and the loop falls
        // through, leaving one star.
        var roll = rng.Next(Math.Max(1, od.Sum(w => Math.Max(0, w))));
        var stars = 1;
        for (var i = 0; i < od.Length; i++)
        {
            // Worked example: odds [60, 30, 10] and roll 75 give 15 after the first weight and -15
            // after the second, so two stars.
            roll -= Math.Max(0, od[i]);
            if (roll < 0)
            {
                stars = i + 1;
                break;
            }
        }

        // Two draws, always taken: whether the pick is the hidden ability and
        // which normal one.
        var hidden = species.Abilities.FirstOrDefault(a => a.Hidden);
        var normal = species.Abilities.Where(a => !a.Hidden).ToArray();
        // Both values are drawn before the branch, so the draw sequence never depends on the
        // species' abilities.
        var p = rng.Next(100);
        var bits = rng.NextULong();
        bool gotHidden;
        string ability;
        // A species with only a hidden ability always gets it, whatever the percentage roll.
        if (hidden != null && (p < HiddenAbility || normal.Length == 0))
        {
            ability = hidden.Key;
            gotHidden = true;
        }
        else
        {
            ability = normal.Length > 0
                ? normal[bits % (ulong)normal.Length].Key
                : CareerField.Ability(species);
            gotHidden = false;
        }

        // Stars can exceed MaxStars when the odds list is longer than the configured maximum, so
        // it is capped here.
        return new Traits(
            natureList.Length == 0 ? null : natureList[natureIndex].Key,
            Math.Min(stars, MaxStars),
            ability,
            gotHidden);
    }

    public static string StatName(Stat s) => s.ToString();

    /// <summary>Player-facing text of a nature.</summary>
    public string Describe(string? nature)
    {
        var n = Nature(nature);
        if (n == null)
        {
            return nature ?? CareerText.Get("traits.no-nature");
        }

        return n.Neutral
            ? CareerText.Format("traits.neutral",
                ("nature", CareerText.Name("nature", n.Key, n.Name)))
            : CareerText.Format("traits.nature",
                ("nature", CareerText.Name("nature", n.Key, n.Name)),
                ("up", StatName(n.Up!.Value)),
                ("down", StatName(n.Down!.Value)));
    }
}

public sealed record Traits(
    string? Nature = null,
    int Stars = 1,
    string? Ability = null,
    bool Hidden = false)
{
    /// <summary>A Pokemon with no rarity data: no nature, one star, no ability.</summary>
    public static readonly Traits Plain = new();

    /// <summary>The traits a roll recorded in the dex; <paramref name="species"/>
    /// supplies the ability's hidden flag when its id is known.</summary>
    public static Traits Of(CollectionEntry e, Species? species = null) =>
        new(e.Nature, Math.Max(1, e.Stars), e.Ability,
            e.Ability != null
            && species?.Abilities.FirstOrDefault(a => a.Key == e.Ability)?.Hidden == true);
}
