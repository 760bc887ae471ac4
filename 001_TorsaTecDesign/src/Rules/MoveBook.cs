using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;
using TorsaTec.Sim;

namespace TorsaTec.Design.Rules;

/// <summary>The Moves room: a move's family, where it's learned and whether it holds one or two uses.
///
/// Two source files: the move table is strict JSON, while move-triggers.json holds each family's
/// trigger sentence. The game's cache (game/content/pokemon/moves.json) is rebuilt from both: every
/// table entry the cache already carries takes the table's fields, and a two-use family's uses come
/// from PokeAPI's power points where that file has them.</summary>
public static class MoveBook
{
    /// <summary>The source table of moves, keyed by move.</summary>
    public const string Table = "content-src/pokemon/moves.json";
    /// <summary>Each family's trigger sentence, keyed by family.</summary>
    public const string Triggers = "content-src/pokemon/move-triggers.json";

    /// <summary>The game's move cache, the file Sync rewrites.</summary>
    public const string Game = "game/content/pokemon/moves.json";

    /// <summary>PokeAPI's moves CSV, read for power points.</summary>
    public const string PokeApiMoves = ".cache/pokeapi/moves.csv";

    /// <summary>
    /// Cached per workspace. The table holds each workspace only weakly, so an entry goes once its
    /// workspace is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ContentWorkspace, Entry> Cache = new();

    /// <summary>The game's moves.json, parsed once per text.</summary>
    public static MoveFile Read(ContentWorkspace ws)
    {
        var text = ws.Read(Game);
        var e = Cache.GetOrCreateValue(ws);
        lock (e)
        {
            // Reference equality, not string equality: a parse is skipped only while the workspace
            // hands back the very same string, so any new read, even with equal content, parses
            // again.
            if (!ReferenceEquals(e.Text, text))
            {
                // Null deserialization, as from a literal "null", throws rather than caching a
                // null file.
                e.File = JsonSerializer.Deserialize<MoveFile>(text, ContentJson.Options)
                    ?? throw new FormatException($"{Game} is empty");
                e.Text = text;
            }
            return e.File;
        }
    }

    /// <summary>One move by key.</summary>
    public static MoveInfo? Find(ContentWorkspace ws, string key)
        => Read(ws).Moves.FirstOrDefault(m => m.Key == key);

    /// <summary>The species keys whose learnsets list the move.</summary>
    public static IReadOnlyList<string> Learners(ContentWorkspace ws, string key)
        => Read(ws).Learnsets.Where(kv => kv.Value.Contains(key)).Select(kv => kv.Key).ToList();

    /// <summary>Whether a family can hold two uses.</summary>
    public static bool TwoUseFamily(MoveFamily f) => MoveUses.TwoUsePp(f) > 0;

    /// <summary>What a rebuild leaves to review: two-use moves whose uses PokeAPI's power points
    /// didn't settle, and table keys the game's cache doesn't carry.</summary>
    public sealed record SyncNotes(IReadOnlyList<string> UsesUnknown, IReadOnlyList<string> NotImported);

    /// <summary>Bring the collection from the source table, as a rewrite of game/content/pokemon/moves.json.
    /// The file is written only when the rebuilt text differs; the notes are returned either way.</summary>
    public static SyncNotes Sync(ContentWorkspace ws)
    {
        // The rebuild reads the game file through Read, so the comparison below is against the
        // text it was built from.
        var (next, notes) = Rebuild(ws);
        var current = ws.Read(Game);
        // Writing only on a difference keeps an unchanged file from being touched.
        if (next != current) ws.Write(Game, next);
        return notes;
    }

    /// <summary>Whether Sync would write nothing.</summary>
    public static bool InStep(ContentWorkspace ws) => Rebuild(ws).Text == ws.Read(Game);
    private static readonly JsonDocumentOptions DocOptions = new()
    { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The content serializer options, with relaxed escaping so quotes and angle brackets
    /// are written as they are.</summary>
    private static readonly JsonSerializerOptions Write = new(ContentJson.Options)
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Parses a source file as a JSON object, skipping comments and allowing trailing commas.</summary>
    private static JsonObject Parse(string text)
        => JsonNode.Parse(text, documentOptions: DocOptions) as JsonObject ?? throw new FormatException("not an object");

    /// <summary>
    /// Case is ignored, so "sprint" and "Sprint" name the same family; an unknown name throws
    /// instead of falling back to a default.
    /// </summary>
    private static MoveFamily Family(string s)
        => Enum.TryParse<MoveFamily>(s, ignoreCase: true, out var f) ? f : throw new FormatException($"There is no move family '{s}'.");

    /// <summary>pp by move key, from PokeAPI's moves CSV. Null if the file isn't there, can't be read
    /// or lacks a column.</summary>
    private static Dictionary<string, int>? PowerPoints(ContentWorkspace ws)
    {
        var path = ws.FullPath(PokeApiMoves);
        if (!File.Exists(path)) return null;
        try
        {
            var lines = File.ReadAllLines(path);
            // The header row fixes the column positions. A file with no lines throws here, outside
            // the IOException catch.
            var cols = lines[0].Split(',');
            var i = Array.IndexOf(cols, "identifier");
            var p = Array.IndexOf(cols, "pp");
            // A CSV lacking either column gives null, the same as a missing file, so every two-use
            // move then falls to the cached-uses branches.
            if (i < 0 || p < 0) return null;
            var output = new Dictionary<string, int>();
            foreach (var line in lines.Skip(1))
            {
                // A plain comma split, with no quote handling. Rows too short for both columns, or
                // whose pp isn't an integer, are skipped, and a repeated identifier keeps its last
                // pp.
                var f = line.Split(',');
                if (f.Length > Math.Max(i, p) && int.TryParse(f[p], out var pp)) output[f[i]] = pp;
            }
            return output;
        }
        catch (IOException) { return null; }
    }

    /// <summary>The source table's move keys, in its own order.</summary>
    public static IReadOnlyList<string> TableKeys(ContentWorkspace ws)
        => Parse(ws.Read(Table)).Select(kv => kv.Key).ToList();

    /// <summary>One family's trigger sentence from move-triggers.json, or empty if it has none.</summary>
    public static string FamilyTrigger(ContentWorkspace ws, string family)
    {
        // Read fresh on every call, with no cache. A missing family gives an empty string.
        var doc = JsoncDocument.Parse(ws.Read(Triggers));
        return doc.Root[family]?.AsString() ?? "";
    }
    private sealed class Entry { public string? Text; public MoveFile File = null!; }

    /// <summary>The game's move cache as Sync would write it: each table entry the cache already
    /// carries takes the table's fields and, lacking its own `when`, its family's trigger; entries the
    /// cache lacks are noted as not imported. The cache's own order and line endings are kept.</summary>
    public static (string Text, SyncNotes Notes) Rebuild(ContentWorkspace ws)
    {
        var projected = Read(ws);
        // Family keys are parsed as enums, so an unknown family throws. Two keys that differ only
        // by case name the same family and make ToDictionary throw.
        var families = Parse(ws.Read(Triggers)).ToDictionary(kv => Family(kv.Key), kv => kv.Value.GetValue<string>());
        var table = Parse(ws.Read(Table));
        var pp = PowerPoints(ws);
        var usesUnknown = new List<string>();
        var notImported = new List<string>();
        var all = new List<MoveInfo>();
        foreach (var (key, entry) in table)
        {
            // Only moves the cache already carries are rebuilt; the table can't add a move, so new
            // keys are just reported.
            var existing = projected.Moves.FirstOrDefault(m => m.Key == key);
            if (existing == null)
            {
                notImported.Add(key);
                continue;
            }
            var o = entry as JsonObject ?? throw new FormatException($"{Table}: \"{key}\" isn't an object");
            var family = Family(Field("family", o) ?? throw new FormatException($"{Table}: \"{key}\" has no family"));
            // An entry's own "when" wins over its family's trigger. A family with neither throws,
            // which stops the whole rebuild.
            var whenSrc = Field("when", o) ?? families!.GetValueOrDefault(family!) ?? throw new FormatException($"No trigger for the {family} family in {Triggers}");
            var uses = 1;
            // One-use families always get 1 whatever the cache held. For two-use ones, PokeAPI pp
            // decides first, then a cache that was already two-use is trusted, and only a move
            // switching into a two-use family is flagged.
            if (TwoUseFamily(family!))
            {
                if (pp != null && pp.TryGetValue(key, out var p)) uses = MoveUses.For(family!, p);
                else if (TwoUseFamily(existing.Family)) uses = existing.Uses; // already cached this way — nothing to review
                else
                {
                    uses = existing.Uses;
                    usesUnknown.Add(key);
                }
            }
            // The cached record is the base, so fields the table doesn't set are kept. Absent
            // table fields reset to their defaults: false, 0, "", None, Clear, Straight.
            all.Add(existing with
            {
                Family = family!, Uses = uses,
                Recoil = o["recoil"]?.GetValue<bool>() ?? false,
                Bonus = o["bonus"]?.GetValue<int>() ?? 0,
                Stat = Field("stat", o) ?? "",
                Stages = o["stages"]?.GetValue<int>() ?? 0,
                Status = Field("status", o) is { } s ? Enum.Parse<StatusCondition>(s, ignoreCase: true) : StatusCondition.None,
                Weather = Field("weather", o) is { } wx ? Enum.Parse<Weather>(wx, ignoreCase: true) : Weather.Clear,
                Segment = Field("segment", o) is { } sg ? Enum.Parse<SegmentKind>(sg, ignoreCase: true) : SegmentKind.Run,
                Hazard = Field("hazard", o) is { } hz ? Enum.Parse<Hazard>(hz, ignoreCase: true) : Hazard.None,
                Note = Field("note", o) ?? "",
                When = whenSrc,
                Terrain = Field("terrain", o) is { } t ? Enum.Parse<Terrain>(t, ignoreCase: true) : Terrain.None,
                Needs = Field("needs", o),
                TmOnly = o["tmOnly"]?.GetValue<bool>() ?? false,
                Chance = o["chance"]?.GetValue<int>() ?? 0,
            });
        }
        // The output follows the table's order, and moves missing from the table are dropped from
        // the cache. A trailing newline is added.
        var next = JsonSerializer.Serialize(projected with { Moves = [.. all] }, Write) + '\n';
        // Keep the file's own line endings if it had any, in case it's ever checked out as a pure text file.
        next = next.ReplaceLineEndings(ws.Read(Game).Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n");
        // Any CRLF in the current file switches the whole output to CRLF; otherwise everything
        // becomes LF.
        return (next, new SyncNotes(usesUnknown, notImported));
    }
    private static string? Field(string k, JsonObject o) => o[k]?.GetValue<string>();
}
