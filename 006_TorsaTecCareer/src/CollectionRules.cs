using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>Your collection: starter regions to choose among, plus commons that are always yours. Says who's possible and what to keep their bonds and traits at. No maths, no randomness.</summary>
public sealed record CollectionRules(StarterRegion[] Starters, string[] Commons, int BondLevel = 1, int StarterStars = 1, string? StarterNature = null, int CommonStars = 1, string[]? CommonNatures = null)
{
	/// <summary>Your starters at StarterStars stars with StarterNature chosen (or the base nature if null).</summary>
	public Traits StarterTraits => new(StarterNature, StarterStars);

	/// <summary>The common at that index at CommonStars stars with that index's CommonNatures (or the base one).</summary>
	public Traits CommonTraits(int i) => new(CommonNatures is not null && i < CommonNatures.Length ? CommonNatures[i] : null, CommonStars);

	/// <summary>Every starter species key, in order.</summary>
	public IReadOnlyList<string> StarterKeys => Starters.SelectMany(r => r.Species).ToArray();

	/// <summary>Is this species one of your starters (as opposed to a common)?</summary>
	public bool IsStarter(string species) => Starters.Any(r => r.Species.Contains(species));

	/// <summary>Everything wrong with these rules against the content given (no starters, species and natures that don't exist, levels that don't fit their stars): empty if they're fine.</summary>
	public IReadOnlyList<string> Check(ContentPack pack, CareerContent content)
	{
		var problems = new List<string>();
		var seen = new HashSet<string>();
		// Regions can exist yet all be empty, so the flattened key count is checked too.
		if (Starters.Length == 0 || StarterKeys.Count == 0) problems.Add("There are no starters to pick from.");
		foreach (var key in StarterKeys.Concat(Commons))
		{
			var species = pack.Species.FirstOrDefault(x => x.Key == key);
			if (species is null) problems.Add($"There's no species '{key}'.");
			else if (species.Legendary) problems.Add($"{species.Name} is legendary or mythical and can't start a collection.");
			// The key is checked for duplicates even when the species is missing, so an unknown
			// name listed twice reports both problems.
			if (!seen.Add(key)) problems.Add($"'{key}' is listed twice (starters and commons are all different Pokemon).");
		}
		if (BondLevel < 1 || BondLevel > content.Partners.BondLevelMax) problems.Add($"bondLevel {BondLevel} is outside 1-{content.Partners.BondLevelMax}.");
		var individual = content.Individual;
		foreach (var (name, stars) in new[] { ("starterStars", StarterStars), ("commonStars", CommonStars) })
			if (stars < 1 || stars > individual.MaxStars) problems.Add($"{name} {stars} is outside 1-{individual.MaxStars}.");
		// A null StarterNature is dropped here because null means the base nature, which always
		// exists.
		foreach (var nature in (CommonNatures ?? []).Append(StarterNature).OfType<string>())
			if (individual.Nature(nature) is null) problems.Add($"There's no nature '{nature}'.");
		if (CommonNatures is not null && CommonNatures.Length != Commons.Length) problems.Add($"commonNatures has {CommonNatures.Length} natures for {Commons.Length} commons.");
		// Each stars value caps the bond a partner can reach, so a BondLevel valid against
		// BondLevelMax can still fail here for low stars.
		foreach (var (what, stars) in new[] { ("the starter", StarterStars), ("a common", CommonStars) })
			if (individual.TopBond(stars, content.Partners.BondLevelMax) < BondLevel) problems.Add($"bondLevel {BondLevel} is over {what}'s top bond level.");
		return problems;
	}

	/// <summary>Your collection limited to one release: those starter regions whose species it has heard of (only those with any left), those commons it has heard of; bond, stars and natures the same. No release: your collection unchanged.</summary>
	public CollectionRules ForRelease(ContentPack pack)
	{
		// With no release every species is playable, so nothing is filtered and the same instance
		// is returned.
		if (pack.Release is null) return this;
		var plays = pack.Species.Select(s => s.Key).ToHashSet();
		// The original index is kept with each common so CommonNatures can be filtered in step
		// with Commons below.
		var listed = Commons.Select((key, i) => (key, i)).Where(c => plays.Contains(c.key)).ToArray();
		return this with
		{
			Starters = Starters.Select(r => r with { Species = r.Species.Where(plays.Contains).ToArray() })
				.Where(r => r.Species.Length > 0).ToArray(),
			Commons = listed.Select(c => c.key).ToArray(),
			CommonNatures = CommonNatures is { } natures ? listed.Where(c => c.i < natures.Length).Select(c => natures[c.i]).ToArray() : null,
		};
	}

	/// <summary>Parse a collection.json.</summary>
	public static CollectionRules FromJson(string json) => System.Text.Json.JsonSerializer.Deserialize<CollectionRules>(json, ContentJson.Options)!;

	/// <summary>The collection.json in this directory.</summary>
	public static CollectionRules Load(string dir) => FromJson(File.ReadAllText(Path.Combine(dir, "collection.json")));
}
