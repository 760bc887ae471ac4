using System.Text.Json;

namespace TorsaTec.Sim;

/// <summary>
/// The whole content set a race needs: species, the type chart, every course, the moves
/// and learnsets, the tuning, the items, the reactions, the signatures, the terrains, the
/// corner skills, the skills and the aptitudes. <see cref="Load"/> reads it from a folder,
/// <see cref="FromJson"/> from each file's JSON text.
/// Any of the optional files may be absent: its part is then empty (the terrains null),
/// and the tuning is the late pacing.
/// </summary>
public sealed class ContentPack
{
    /// <summary>
    /// The species this pack plays with — the release's ones, once
    /// <see cref="WithRelease"/> has thinned it.
    /// </summary>
    public required IReadOnlyList<Species> Species { get; init; }

    /// <summary>
    /// Every species the content files name; the same as <see cref="Species"/> unless set.
    /// </summary>
    public IReadOnlyList<Species> AllSpecies { get => _allSpecies ?? Species; init => _allSpecies = value; }
    /// <summary>
    /// Null until set. FindSpecies falls back to this only when it was set.
    /// </summary>
    readonly IReadOnlyList<Species>? _allSpecies;

    /// <summary>
    /// The release this pack was thinned to, if any.
    /// </summary>
    public ReleaseInfo? Release { get; init; }
    /// <summary>
    /// Always set. This is read from types.json.
    /// </summary>
    public required TypeChart TypeChart { get; init; }
    /// <summary>
    /// Order matches the sorted file paths when loaded from a folder.
    /// </summary>
    public required IReadOnlyList<Course> Courses { get; init; }

    /// <summary>
    /// The side-view's settings. Null where a pack has no terrains file.
    /// </summary>
    public TerrainFile? Terrains { get; init; }

    /// <summary>
    /// The moves the game offers. Empty without a moves file.
    /// </summary>
    public IReadOnlyList<MoveInfo> Moves { get; init; } = Array.Empty<MoveInfo>();

    /// <summary>
    /// Each species' learnset, from the moves file. Empty without one.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> Learnsets { get; init; } = new Dictionary<string, string[]>();

    /// <summary>
    /// A pack with no tuning file plays by the late pacing.
    /// </summary>
    public RaceTuning Tuning { get; init; } = RaceTuning.LatePacing;

    /// <summary>
    /// The held items the game offers (items.json). Empty means no item data.
    /// </summary>
    public IReadOnlyList<ItemInfo> Items { get; init; } = Array.Empty<ItemInfo>();

    /// <summary>Each ability's reactions (reactions.json). Empty without it.</summary>
    public IReadOnlyDictionary<string, ReactionInfo[]> Reactions { get; init; } = new Dictionary<string, ReactionInfo[]>();

    /// <summary>
    /// The corner skills (corner-skills.json). Empty without it.
    /// </summary>
    public IReadOnlyList<CornerSkillInfo> CornerSkills { get; init; } = Array.Empty<CornerSkillInfo>();
    /// <summary>
    /// The signatures listed by species, from signatures.json. Empty without that file.
    /// </summary>
    public IReadOnlyList<SignatureInfo> Signatures { get; init; } = Array.Empty<SignatureInfo>();
    /// <summary>
    /// The type defaults from signatures.json, matched by a species' first type.
    /// </summary>
    public IReadOnlyList<SignatureInfo> TypeSignatures { get; init; } = Array.Empty<SignatureInfo>();
    /// <summary>Learnable skills (skills.json) by key, with those its rules inherit from the
    /// signatures. Empty off a pack without one.</summary>
    public IReadOnlyDictionary<string, SkillInfo> Skills { get; init; } = new Dictionary<string, SkillInfo>();

    /// <summary>
    /// Each species' aptitudes (aptitudes.json), by species key. Empty off a pack without it.
    /// </summary>
    public IReadOnlyDictionary<string, AptitudeInfo> Aptitudes { get; init; } = new Dictionary<string, AptitudeInfo>();

    /// <summary>A species' aptitudes, or the default where the pack has none for it.</summary>
    public AptitudeInfo AptitudeFor(Species species)
        => Aptitudes.GetValueOrDefault(species.Key);

    /// <summary>
    /// The signature of a species: its own one, preferring those that name kinds, or else
    /// the default of its first type. None where the pack has neither.
    /// </summary>
    /// <remarks>
    /// A signature of its own counts only if its kinds all lie within `kinds`.
    /// </remarks>
    public SignatureInfo? SignatureFor(Species species, SignatureKinds kinds = SignatureKinds.None)
    {
        // The kinds filter means that with the default None only signatures without kinds qualify.
        // OrderByDescending is stable, so file order breaks ties within each group.
        var named = Signatures
            .Where(s => Array.IndexOf(s.Species, species.Key) >= 0 && (s.Kinds & ~kinds) == 0)
            .OrderByDescending(s => s.Kinds != 0);
        // A species' own signature wins over the type default, which is looked up by its first
        // type only.
        return named.FirstOrDefault()
            ?? TypeSignatures.FirstOrDefault(s => s.Type == species.Types[0]);
    }

    /// <summary>The same pack, playing by `tuning`.</summary>
    public ContentPack WithTuning(RaceTuning tuning) => Copy(Courses, tuning, Aptitudes);
    /// <summary>The same pack, with `courses`.</summary>
    public ContentPack WithCourses(IEnumerable<Course> courses) => Copy(courses.ToList(), Tuning, Aptitudes);
    /// <summary>The same pack, playing with `species`.</summary>
    public ContentPack WithSpecies(IReadOnlyList<Species> species) => Copy(Courses, Tuning, Aptitudes, species: species);
    /// <summary>The same pack, with `aptitudes`.</summary>
    public ContentPack WithAptitudes(IReadOnlyDictionary<string, AptitudeInfo> aptitudes) => Copy(Courses, Tuning, aptitudes);
    /// <summary>
    /// The same pack, thinned to a release: `Species` keeps the ones the release includes,
    /// in their order; `AllSpecies` keeps the whole catalogue.
    /// </summary>
    public ContentPack WithRelease(ReleaseInfo release) => Copy(
        Courses, Tuning, Aptitudes,
        species: AllSpecies.Where(release.Includes).ToList(), release: release);

    /// <summary>
    /// Every part except the arguments is shared by reference with this pack. AllSpecies is passed
    /// through, so a copy always holds an explicit catalogue.
    /// </summary>
    private ContentPack Copy(IReadOnlyList<Course> courses, RaceTuning tuning,
        IReadOnlyDictionary<string, AptitudeInfo> aptitudes,
        IReadOnlyList<Species>? species = null, ReleaseInfo? release = null) => new()
    {
        Species = species ?? Species,
        AllSpecies = AllSpecies,
        Release = release ?? Release,
        TypeChart = TypeChart,
        Courses = courses,
        Moves = Moves,
        Learnsets = Learnsets,
        Tuning = tuning,
        Items = Items,
        Reactions = Reactions,
        Signatures = Signatures,
        TypeSignatures = TypeSignatures,
        Terrains = Terrains,
        CornerSkills = CornerSkills,
        Skills = Skills,
        Aptitudes = aptitudes,
    };

    /// <summary>The species with this key; throws when there's none.</summary>
    public Species GetSpecies(string key) =>
        FindSpecies(key) ?? throw new KeyNotFoundException($"Unknown species '{key}'");

    /// <summary>The species with this key among the played ones, then the whole catalogue; null if none.</summary>
    public Species? FindSpecies(string key) =>
        Species.FirstOrDefault(s => s.Key == key) ?? _allSpecies?.FirstOrDefault(s => s.Key == key);

    /// <summary>The move with this key; throws when there's none.</summary>
    public MoveInfo GetMove(string key)
    => Moves.FirstOrDefault(m => m.Key == key)
        ?? throw new KeyNotFoundException($"Unknown move '{key}'");

    /// <summary>The held item with this key; throws when there's none.</summary>
    public ItemInfo GetItem(string key)
        => Items.FirstOrDefault(i => i.Key == key)
        ?? throw new KeyNotFoundException($"Unknown item '{key}'");

    /// <summary>
    /// Throws when no course has this key. Keys compare ordinally.
    /// </summary>
    public Course GetCourse(string key) =>
        Courses.FirstOrDefault(c => c.Key == key)
        ?? throw new KeyNotFoundException($"Unknown course '{key}'");

    /// <summary>
    /// Assemble a pack from each content file's JSON text. An optional file left null gives
    /// its part's empty default.
    /// </summary>
    public static ContentPack FromJson(string speciesJson, string typesJson,
        IEnumerable<string> courseJsons, string? movesJson = null, string? tuningJson = null,
        string? itemsJson = null, string? reactionsJson = null, string? signaturesJson = null,
        string? terrainsJson = null, string? cornerSkillsJson = null,
        string? skillsJson = null, string? aptitudesJson = null)
    {
        // Parts read before the object is built are the ones the skills step needs, or the ones
        // that feed two properties.
        var moves = movesJson == null ? null
            : JsonSerializer.Deserialize<MoveFile>(movesJson, ContentJson.Options);
        var signatures = signaturesJson == null ? null
            : JsonSerializer.Deserialize<SignatureFile>(signaturesJson, ContentJson.Options);
        var skillFile = skillsJson == null ? null
            : JsonSerializer.Deserialize<SkillFile>(skillsJson, ContentJson.Options);
        // ToDictionary throws if two skills in the file share a key.
        var skills = skillFile == null
            ? new Dictionary<string, SkillInfo>()
            : skillFile.Skills.ToDictionary(s => s.Key);
        // Skills the file's rules derive from the signatures; a skill the file names itself wins.
        var inherited = skillFile?.Inherited;
        // Inherited skills need both a skills file with rules and a signatures file. Otherwise
        // only the file's own skills are loaded.
        if (inherited != null && signatures != null)
            foreach (var skill in InheritedSkills.Of(inherited,
                signatures.Signatures.Concat(signatures.TypeDefaults ?? Array.Empty<SignatureInfo>())))
                skills.TryAdd(skill.Key, skill);

        // Courses keep the order of courseJsons.
        return new ContentPack
        {
            Species = JsonSerializer.Deserialize<SpeciesFile>(speciesJson, ContentJson.Options)!.Species,
            TypeChart = JsonSerializer.Deserialize<TypeChart>(typesJson, ContentJson.Options)!,
            Courses = courseJsons
                .Select(j => JsonSerializer.Deserialize<Course>(j, ContentJson.Options)!).ToList(),
            Moves = moves?.Moves ?? Array.Empty<MoveInfo>(),
            Learnsets = moves?.Learnsets ?? new Dictionary<string, string[]>(),
            Tuning = tuningJson == null ? RaceTuning.LatePacing
                : JsonSerializer.Deserialize<RaceTuning>(tuningJson, ContentJson.Options)!,
            Items = itemsJson == null ? Array.Empty<ItemInfo>()
                : JsonSerializer.Deserialize<ItemFile>(itemsJson, ContentJson.Options)!.Items,
            Signatures = signatures?.Signatures ?? Array.Empty<SignatureInfo>(),
            TypeSignatures = signatures?.TypeDefaults ?? Array.Empty<SignatureInfo>(),
            Reactions = reactionsJson == null ? new Dictionary<string, ReactionInfo[]>()
                : JsonSerializer.Deserialize<ReactionFile>(reactionsJson, ContentJson.Options)!.Abilities,
            // Null where the pack carries no terrains file.
            Terrains = terrainsJson == null ? null
                : JsonSerializer.Deserialize<TerrainFile>(terrainsJson, ContentJson.Options),
            CornerSkills = cornerSkillsJson == null ? Array.Empty<CornerSkillInfo>()
                : JsonSerializer.Deserialize<CornerSkillFile>(cornerSkillsJson, ContentJson.Options)!.Skills,
            Skills = skills,
            Aptitudes = aptitudesJson == null ? new Dictionary<string, AptitudeInfo>()
                : JsonSerializer.Deserialize<AptitudeFile>(aptitudesJson, ContentJson.Options)!.Species,
        };
    }

    /// <summary>
    /// The whole pack from a folder laid out as the game bundles it (content/pokemon):
    /// species.json, types.json, the optional files, and a courses folder with one JSON per
    /// course. `regionCourses` also reads the courses folder's subfolders; `release` thins
    /// the pack to release.json when that file is there.
    /// </summary>
    public static ContentPack Load(string dir, bool regionCourses = false, bool release = false)
    {
        // A missing optional file reads as null, which is what FromJson's absent-file branches mean.
        var opt = (string name) => File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)) : null;
        // Paths are sorted ordinally on forward-slash relative paths, so course order is the same
        // on every OS and across subfolders.
        var pack = FromJson(
        File.ReadAllText(Path.Combine(dir, "species.json")),
        File.ReadAllText(Path.Combine(dir, "types.json")),
        Directory.GetFiles(Path.Combine(dir, "courses"), "*.json",
            regionCourses ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .OrderBy(p => Path.GetRelativePath(dir, p).Replace('\\', '/'), StringComparer.Ordinal)
            .Select(File.ReadAllText),
        opt("moves.json"),
        opt("tuning.json"),
        opt("items.json"),
        opt("reactions.json"),
        opt("signatures.json"),
        opt("terrains.json"),
        opt("corner-skills.json"),
        opt("skills.json"),
        opt("aptitudes.json"));
        // release.json is read only when asked for. When it is absent, the pack stays unthinned.
        var info = release ? opt("release.json") : null;
        // After thinning, AllSpecies keeps the full catalogue.
        return info == null ? pack : pack.WithRelease(Sim.ReleaseInfo.FromJson(info));
    }

    /// <summary>
    /// Walk up from <paramref name="start"/> (or the current directory) until a folder
    /// holding game/content/pokemon surfaces — from wherever the sims run from,
    /// which isn't always the repository root.
    /// </summary>
    public static string FindDefaultDir(string? start = null)
    {
        // The loop ends at the filesystem root, where Parent is null, and then throws.
        for (var dir = new DirectoryInfo(start ?? Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
        {
            // The first ancestor that qualifies wins, so a nearer copy shadows one further up.
            var candidate = Path.Combine(dir.FullName, "game", "content", "pokemon");
            // Only species.json is checked here; Load also needs types.json and a courses folder.
            if (File.Exists(Path.Combine(candidate, "species.json"))) return candidate;
        }
        throw new DirectoryNotFoundException(
            "Could not find game/content/pokemon above " + (start ?? Directory.GetCurrentDirectory()));
    }
}
