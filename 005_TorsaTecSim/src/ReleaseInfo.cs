namespace TorsaTec.Sim;

using System.Text.Json;

// ReleaseInfo is the "what counts" file a track plan names: which generations play, any single
// species brought in past its generation, and the regions the track's courses may be picked from.

/// <summary>The release cut a race uses, read by the picks and the validation and anything else
/// that asks which species count.</summary>
public sealed record ReleaseInfo(
    int[] Gens,
    string[]? Plus = null,
    string[]? Regions = null)
{
    /// <summary>The generation a dex index belongs to (1-9, one past the last for anything newer).</summary>
    public static int GenOf(int dexId)
    {
        // Generations are found by the first cut-off at or above the index, so 152 falls past 151
        // and lands in Gen 2.
        for (var g = 0; g < LastOfGen.Length; g++)
            if (dexId <= LastOfGen[g]) return g + 1;
        // An index past the last cut-off (over 1025) counts as one past the last generation, 10,
        // which no valid `gens` list can include.
        return LastOfGen.Length + 1;
    }

    /// <summary>
    /// A missing `plus` reads as an empty list, so callers never test for null.
    /// </summary>
    public IReadOnlyList<string> PlusList => Plus ?? [];

    /// <summary>Whether a species takes part in this release.</summary>
    public bool Includes(Species species) => Gens.Contains(GenOf(species.Id)) || PlusList.Contains(species.Key);

    /// <summary>Whether a species may be picked for a course set in `region`. A release with no
    /// region list races anywhere, and so does a course with no region.</summary>
    public bool RacesIn(string region) => Regions is null || region is null || Regions.Contains(region);

    /// <summary>What's wrong with this release's listed regions against a track plan's regions:
    /// a region no plan knows (it'd never be picked), or an empty list (no course at all).</summary>
    public IReadOnlyList<string> CheckRegions(IEnumerable<string> planRegions)
    {
        // A null region list means any region, so there is nothing to check.
        if (Regions is null) return [];
        var known = planRegions.ToHashSet();
        var problems = new List<string>();
        // An empty list differs from null: it matches no region, so no course could ever be
        // picked.
        if (Regions.Length == 0) problems.Add("regions: no region, so no course can be picked");
        foreach (var r in Regions.Where(r => !known.Contains(r)))
            problems.Add($"regions: {r} isn't one of the track plan's regions ({string.Join(", ", known)})");
        return problems;
    }

    /// <summary>Whether anything in this release is off against the roster it's judged by:
    /// no generation, a generation outside 1-9, a `plus` entry that isn't a species, or one
    /// that's already in by generation.</summary>
    public IReadOnlyList<string> Check(IEnumerable<Species> all)
    {
        var problems = new List<string>();
        // ToDictionary throws on a duplicate key, so the roster must hold each key once.
        var bySlug = all.ToDictionary(s => s.Key);
        if (Gens.Length == 0) problems.Add("gens: no generation, so no species plays");
        foreach (var g in Gens.Where(g => g < 1 || g > LastOfGen.Length))
            problems.Add($"gens: {g} isn't a generation (1-{LastOfGen.Length})");
        foreach (var slug in PlusList)
        {
            if (!bySlug.TryGetValue(slug, out var s)) { problems.Add($"plus {slug}: not a species"); continue; }
            // A `plus` entry whose generation is already listed adds nothing, so it is reported as
            // redundant.
            if (Gens.Contains(GenOf(s.Id))) problems.Add($"plus {slug}: already in, its generation (Gen {GenOf(s.Id)}) is");
        }
        return problems;
    }

    /// <summary>Parse the content file. The one decoder everything goes through.</summary>
    public static ReleaseInfo FromJson(string json)
    {
        // A JSON `null` deserializes to null and is turned into an error here rather than a null
        // release.
        var info = JsonSerializer.Deserialize<ReleaseInfo>(json, ContentJson.Options) ?? throw new FormatException("release.json is empty");
        // A file without `gens` leaves the array null; it becomes empty so Includes and Check
        // never meet null.
        return info with { Gens = info.Gens ?? [] };
    }

    // The last dex index of each generation, 1 to 9.
    private static readonly int[] LastOfGen = [151, 251, 386, 493, 649, 721, 809, 905, 1025];
}

/// <summary>Which type hits which for how much. `Efficacy[attacker][defender]` holds the factor
/// in percent, indexed by the position of each type in `Types`.</summary>
public sealed record TypeChart(string[] Types, int[][] Efficacy)
{
    /// <summary>How much `attacker` hits `defender` for, in percent (100 = neutral, also for an
    /// unknown type).</summary>
    public int Factor(string attacker, string defender)
    {
        var a = Array.IndexOf(Types, attacker);
        var d = Array.IndexOf(Types, defender);
        // Either type missing from `Types` gives a neutral 100 rather than an index error.
        return a >= 0 && d >= 0 ? Efficacy[a][d] : 100;
    }

    /// <summary>How much `attacker` hits a `defender` of these types for. Dual types multiply;
    /// an empty list is neutral (100).</summary>
    public int Factor(string attacker, string[] defender)
    {
        // Starting at 100 makes an empty defender list neutral.
        var factor = 100;
        // Integer percent with truncation per step: 200 then 50 gives 200*50/100 = 100, while 50
        // then 50 gives 25.
        foreach (var d in defender) factor = factor * Factor(attacker, d) / 100;
        return factor;
    }
}

/// <summary>A fork out of the chain: the kind and length of the way off it, and what it
/// requires.</summary>
public sealed record ForkPath(SegmentKind Kind, int Length, string Requires, string Label = "");
