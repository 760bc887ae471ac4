using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// Collects what the game says, keyed, rather than its index numbers.
///
/// Game English lives in four kinds of file, each with its own column:
///   the pack's own JSON        — a name is its `name` field, a blurb is its `text`;
///   the skin files             — each skin's name, blurb, unlock text and variant names
///                                (flat `skins.json` and the per-line decks in `line-skins`);
///   the track file             — region names from `tracks.json`;
///   CareerContent              — the catalogues and the career's own windows.
///
/// One key format (ContentKeys) covers both ends, so English and Japanese key to exactly the same
/// rows — that is what makes a translated column possible at all.
public static class ContentText
{
    /// Reads the data directory, i.e. where skins.json et al. sit. The career's own strings come
    /// from the `career` directory beside it, when there is one.
    public static IReadOnlyList<(string Key, string English)> Load(string dir)
    {
        // Line decks are read in ordinal file-name order, so the catalogue's row order does not
        // depend on how the file system lists the directory.
        string line = Path.Combine(dir, "line-skins");
        var lineSkins = Directory.Exists(line)
            ? Directory.GetFiles(line, "*.json").Order(StringComparer.Ordinal).Select(File.ReadAllText).ToList()
            : new List<string>();

        // The career's own strings are not files-with-names: they are formats, rosters and labels
        // held together by career/career.json, which sits next to the data directory. Without them
        // the catalogue is short and a translated column has nothing to carry those keys.
        string careerDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dir)) ?? dir, "career");
        // Without career.json the dex and collection tables are never loaded either, and the
        // career rows are left out entirely.
        CareerContent? career = File.Exists(Path.Combine(careerDir, "career.json")) ? CareerContent.Load(careerDir) : null;

        return Of(
            ContentPack.Load(dir), // the catalogue names yet-to-be-coloured slots too
            JsonOrNull("skins.json", ref dir),
            JsonOrNull("tracks.json", ref dir),
            lineSkins,
            career,
            career == null ? null : DexRules.Load(careerDir),           // the dex tables, so its labels carry keys too
            career == null ? null : CollectionRules.Load(careerDir));   // the collection wall's windows, likewise
    }

    /// The same thing from an already-composed pack and deck — so a test can show the column is
    /// complete without a data directory.
    public static IReadOnlyList<(string Key, string English)> Of(ContentPack pack, string? skinsJson = null, string? tracksJson = null,
        IEnumerable<string>? lineSkins = null, CareerContent? career = null, DexRules? dex = null, CollectionRules? collection = null)
    {
        // Rows are kept in the order they are added, and duplicate keys are not merged, so each
        // source must key its strings uniquely.
        var all = new List<(string, string)>();

        void Add(string key, string? english)
        {
            // A null or empty string never becomes a row, so a blank field leaves no key for a
            // translated column to fill.
            if (!string.IsNullOrEmpty(english)) all.Add((key, english));
        }

        // Named effects are text too: "a line of sand" is a sentence's worth of game wording.
        foreach (var e in pack.Signatures.Concat(pack.TypeSignatures))
        {
            Add(ContentKeys.Key("signature", e.Key, "name"), e.Name);
            Add(ContentKeys.Key("signature", e.Key, "text"), e.Text);
        }
        foreach (var s in pack.Skills.Values.Where(s => !s.Inherited))
        {
            // Inherited skills are repeats of a decked one (BlendSkills): keying them as well would
            // hand the same key two English strings. Key each skill once, as its author wrote it.
            Add(ContentKeys.Key("skill", s.Key, "name"), s.Name);
            Add(ContentKeys.Key("skill", s.Key, "text"), s.Text);
        }
        foreach (var (o, rs) in pack.Reactions)
            for (int i = 0; i < rs.Length; i++) Add(ContentKeys.Reaction(o, i), rs[i].Text);
        foreach (var c in pack.CornerSkills) Add(ContentKeys.Key("corner-skill", c.Key, "text"), c.Text);
        if (pack.Terrains != null) foreach (var (key, t) in pack.Terrains.Terrains)
        {
            // `lay`, `fade` and `zone` are all the game's words, and a track column is no use if
            // the game's own sentences stay in English.
            Add(ContentKeys.Key("terrain", key, "lay"), t.Lay);
            Add(ContentKeys.Key("terrain", key, "fade"), t.Fade);
            Add(ContentKeys.Key("terrain", key, "zone"), t.Zone);
        }
        // Items carry one keyed sentence, their `text`.
        foreach (var it in pack.Items) Add(ContentKeys.Key("item", it.Key, "text"), it.Text);

        foreach (var c in pack.Courses)
        {
            Add(ContentKeys.Key("course", c.Key, "name"), c.Name);
            Add(ContentKeys.Key("course", c.Key, "description"), c.Description);
            // Segments are keyed by index as well; forks and obstacles are optional, and the
            // null-conditional lets an absent one drop its row.
            for (int i = 0; i < c.Segments.Length; i++)
            {
                Add(ContentKeys.Segment(c.Key, i, "label"), c.Segments[i].Label);
                Add(ContentKeys.Segment(c.Key, i, "fork"), c.Segments[i].Fork?.Label);
                Add(ContentKeys.Segment(c.Key, i, "obstacle"), c.Segments[i].Obstacle?.Label);
            }
        }

        if (tracksJson != null) all.AddRange(Regions(tracksJson));
        if (skinsJson != null) all.AddRange(Skins(skinsJson));
        foreach (string s in lineSkins ?? Array.Empty<string>()) all.AddRange(Skins(s));

        if (career != null) all.AddRange(CareerContentText.Of(career, dex, collection));
        return all;
    }

    /// Region names from the track file.
    static IEnumerable<(string Key, string English)> Regions(string tracksJson)
    {
        // Comments and trailing commas are tolerated here as in the data files, but a missing
        // `regions` array throws rather than yielding nothing.
        using var doc = JsonDocument.Parse(tracksJson, Options);
        foreach (var r in doc.RootElement.GetProperty("regions").EnumerateArray())
        {
            string? name = Str(r, "name");
            // A region without a name adds no row; a named region with no `key` still gets a row,
            // keyed with a null key part.
            if (name is { Length: > 0 })
                yield return (ContentKeys.Key("region", Str(r, "key"), "name"), name);
        }
    }

    /// The name, blurb, unlock text and variant names of every skin not marked unready.
    static IEnumerable<(string Key, string English)> Skins(string skinsJson)
    {
        using var doc = JsonDocument.Parse(skinsJson, Options);
        foreach (var e in doc.RootElement.GetProperty("skins").EnumerateArray())
        {
            // Only an explicit `false` hides a skin; a missing `ready`, or one holding any other
            // value, keeps it in the catalogue.
            if (e.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.False) continue;
            string? skin = Str(e, "key");
            var rows = new List<(string, string?)>
            {
                (ContentKeys.Key("skin", skin, "name"),   Str(e, "name")),
                (ContentKeys.Key("skin", skin, "blurb"),  Str(e, "blurb")),
                (ContentKeys.Key("skin", skin, "unlock"), e.TryGetProperty("unlock", out var u) ? Str(u, "text") : null),
            };
            if (e.TryGetProperty("variants", out var vs)) foreach (var v in vs.EnumerateArray())
                rows.Add((ContentKeys.Variant(skin, Str(v, "key")), Str(v, "name")));
            // Empty and missing values are dropped only at this point, so one skin can yield
            // anywhere from zero to three rows plus one per named variant.
            foreach (var (k, v) in rows)
                if (!string.IsNullOrEmpty(v)) yield return (k, v!);
        }
    }

    /// <summary>
    /// Only a string value counts; a missing property, null, number or object gives null, so a row
    /// whose field has the wrong type is dropped rather than failing the whole file.
    /// </summary>
    static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Splitting on null separators breaks on any whitespace, and empty entries are removed, so "a
    /// b" counts 2 words and an empty string counts 0.
    /// </summary>
    public static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static string? JsonOrNull(string name, ref string dir) => File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)) : null;
}
