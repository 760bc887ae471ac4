using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Career;

namespace TorsaTec.Design.Skins;

/// <summary>
/// The skin book: the shared <c>game/content/pokemon/skins.json</c> and the line books under
/// <see cref="LineDir"/>.
///
/// A skin is a look: a recipe, a list of effects laid on top, an optional unlock with its
/// goal, per-racer changes, variants and a shiny repaint. A special skin with no unlock of
/// its own borrows the one <see cref="TierUnlocks"/> holds for its tier.
///
/// Reads run through the JSON document tree (no JsonSerializer anywhere); comments and
/// trailing commas in the files are skipped.
/// </summary>
public sealed class SkinBook
{
	public const string File = "game/content/pokemon/skins.json";

	/// <summary>The lines' own books, one file each, under this folder. A skin read from one
	/// carries that file's path in <see cref="Skin.File"/>.</summary>
	public const string LineDir = "game/content/pokemon/line-skins";

	private readonly Dictionary<string, Skin> _byKey;

	/// <summary>The skin book in the order it was given: through <see cref="Load"/>, skins.json's
	/// own, then the line files in ordinal order.</summary>
	public IReadOnlyList<Skin> Skins { get; }

	/// <summary>The events skins.json lists.</summary>
	public IReadOnlyList<SkinEvent> Events { get; }

	/// <summary>The unlock a special skin with none of its own borrows, by its tier.</summary>
	public IReadOnlyDictionary<int, SkinUnlock> TierUnlocks { get; }

	public SkinBook(IReadOnlyList<Skin> skins, IReadOnlyDictionary<string, SkinRamp>? palettes = null,
		IReadOnlyList<SkinEvent>? events = null, IReadOnlyDictionary<int, SkinUnlock>? tierUnlocks = null)
	{
		TierUnlocks = tierUnlocks ?? new Dictionary<int, SkinUnlock>();
		// A special skin with no unlock of its own takes its tier's unlock, bound to its own line;
		// any other skin, or a tier with no entry, passes through unchanged.
		Skins = skins.Select(s => s.Slot != "special" || s.Unlock is not null || TierUnlocks.GetValueOrDefault(s.Tier) is not { } unlock
			? s : s with { Unlock = unlock.For(s.Line) }).ToList();
		// Later lookups must see the borrowed unlocks, so the key index is built from Skins rather
		// than from the list passed in.
		skins = Skins;
		// FromJson already rejects repeated keys, but a caller may hand the constructor
		// duplicates; the first in order then wins lookups.
		_byKey = skins.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.First());
		Palettes = palettes ?? new Dictionary<string, SkinRamp>();
		Events = events ?? Array.Empty<SkinEvent>();
	}

	/// <summary>The skin with this key, or null. A key may carry a `+variant`: only the part
	/// before it is looked up, and the bare key is a player who has not picked.</summary>
	public Skin? Find(string? key)
	{
		if (key is null)
		{
			return null;
		}

		var i = key.IndexOf('+');
		// With no "+" the whole key is looked up; "fire+red" looks up "fire".
		return _byKey.TryGetValue(i < 0 ? key : key[..i], out var skin) ? skin : null;
	}

	/// <summary>The look to draw — <see cref="Find"/>'s skin worn for this dex at the variant the
	/// key names — or null for a key nothing in the book carries, or a skin that
	/// <see cref="Skin.Fits"/> says does not fit this dex.</summary>
	public Skin? Wear(string? key, int dex, bool shiny = false)
	{
		var skin = Find(key);
		if (skin is null || !skin.Fits(dex))
		{
			return null;
		}

		// Find returned a skin, so key is not null here.
		var plus = key!.IndexOf('+');
		// "a+b" wears variant "b"; a key ending in "+" passes an empty variant name, and no "+"
		// passes null.
		return skin.Wear(dex, shiny, plus < 0 ? null : key[(plus + 1)..]);
	}

	/// <summary>The skins that fit a dex.</summary>
	public IEnumerable<Skin> For(int dex) => Skins.Where(s => s.Fits(dex));

	/// <summary>The book a document says, with the line books' texts after it by file name.
	/// The game reads through <see cref="Load"/>; both throw FormatException on a skin written
	/// twice.</summary>
	public static SkinBook FromJson(string json, IEnumerable<(string File, string Text)>? lines = null)
	{
		using var doc = JsonDocument.Parse(json, Options);
		var palettes = ReadPalettes(doc.RootElement);
		// Palettes are read before any skin, since recipes and effects resolve palette names
		// against them.
		var skins = doc.RootElement.GetProperty("skins").EnumerateArray().Select(e => Read(e, palettes)).ToList();
		foreach (var (name, text) in lines ?? Array.Empty<(string, string)>())
		{
			using var line = JsonDocument.Parse(text, Options);
			// Palettes are shared by every file and read only from skins.json, so a line file
			// defining its own is rejected rather than ignored.
			if (line.RootElement.TryGetProperty("palettes", out _))
			{
				throw new FormatException($"{name}: palettes live in skins.json's library");
			}

			var path = $"{LineDir}/{name}";
			skins.AddRange(line.RootElement.GetProperty("skins").EnumerateArray()
				.Select(e => Read(e, palettes) with { File = path }));
		}

		// Duplicates are checked across skins.json and every line file together, so one key
		// written in two files fails with both paths named.
		var repeated = skins.GroupBy(s => s.Key).FirstOrDefault(g => g.Count() > 1);
		if (repeated is not null)
		{
			throw new FormatException(
				$"skin {repeated.Key} is written twice ({string.Join(", ", repeated.Select(s => s.File))})");
		}

		return new SkinBook(skins, palettes, ReadEvents(doc.RootElement), ReadTierUnlocks(doc.RootElement));
	}

	/// <summary>The unlocks a special skin borrows when it does not write its own, by tier 1 to
	/// 3 — each a "kind" and the goal it grants; a `text` overrides what the book shows. A
	/// document with no table keeps <see cref="TierUnlocks"/> empty.</summary>
	public static Dictionary<int, SkinUnlock> ReadTierUnlocks(JsonElement root)
	{
		var tiers = new Dictionary<int, SkinUnlock>();
		if (!root.TryGetProperty("tierUnlocks", out var table))
		{
			return tiers;
		}

		foreach (var pair in table.EnumerateObject())
		{
			// Keys are object names, so the tier arrives as text; anything not parsing to 1, 2 or
			// 3 fails the whole load.
			if (!int.TryParse(pair.Name, out var tier) || tier is < 1 or > 3)
			{
				throw new FormatException($"tierUnlocks: \"{pair.Name}\" is a tier, 1 to 3");
			}

			// A tier entry without a "count" has no goal, and a borrowed unlock must grant one.
			var goal = SkinGoal.Read(pair.Value)
				?? throw new FormatException($"tierUnlocks {tier}: an unlock needs a \"count\"");
			// The line is filled in per skin when the unlock is borrowed, so a fixed line here
			// would be wrong for every other line.
			if (goal.Line is not null)
			{
				throw new FormatException($"tierUnlocks {tier}: the line is each skin's own, so leave \"line\" out");
			}

			// A special skin with no unlock of its own reads this table by its tier.
			tiers[tier] = new SkinUnlock(SkinRecipe.Str(pair.Value, "kind") ?? "achievement", SkinRecipe.Str(pair.Value, "text") ?? "", goal) { Tier = tier };
		}

		return tiers;
	}

	public static readonly JsonDocumentOptions Options = new()
	{
		CommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true,
	};

	/// <summary>The line books off a folder's file names: the .json names, in the merge order a
	/// path gets a skin by.</summary>
	public static IEnumerable<string> LineFiles(IEnumerable<string> dir) =>
		dir.Where(f => f.EndsWith(".json", StringComparison.Ordinal)).OrderBy(f => f, StringComparer.Ordinal);

	/// <summary>The game's skin book off a repo (or game root) disk: the shared book
	/// <see cref="File"/>, then every line file under <see cref="LineDir"/> in the merge order
	/// a path gets a skin by. A missing folder means no line files.</summary>
	public static SkinBook Load(string repoRoot)
	{
		var dir = Path.Combine(repoRoot, LineDir);
		// A missing folder gives no line files; a missing skins.json still throws from
		// ReadAllText.
		var names = !Directory.Exists(dir) ? Array.Empty<string>()
			: LineFiles(Directory.GetFiles(dir).Select(Path.GetFileName)!);
		return FromJson(System.IO.File.ReadAllText(Path.Combine(repoRoot, File)),
			names.Select(n => (n, System.IO.File.ReadAllText(Path.Combine(dir, n)))).ToList());
	}

	/// <summary>A dex's two <see cref="Skin.Slot"/> looks — the first <c>rare-shiny</c> one (by
	/// <see cref="For"/>'s order) and the <c>special</c> set, climbing by tier.</summary>
	public (Skin? Paired, IReadOnlyList<Skin> Climbing) LineLooks(int dex) =>
		(For(dex).FirstOrDefault(s => s.Slot == "rare-shiny"),
			For(dex).Where(s => s.Slot == "special").OrderBy(s => s.Tier).ToArray());

	/// <summary>The events a document lists, in order, or none.</summary>
	public static List<SkinEvent> ReadEvents(JsonElement root)
	{
		var events = new List<SkinEvent>();
		if (root.TryGetProperty("events", out var list))
		{
			foreach (var e in list.EnumerateArray())
			{
				events.Add(SkinEvent.Read(e));
			}
		}

		return events;
	}

	/// <summary>Everything in skins.json's palette library, by name.</summary>
	public IReadOnlyDictionary<string, SkinRamp> Palettes { get; }

	public static Dictionary<string, SkinRamp> ReadPalettes(JsonElement root)
	{
		var ramps = new Dictionary<string, SkinRamp>();
		if (!root.TryGetProperty("palettes", out var table))
		{
			return ramps;
		}

		foreach (var p in table.EnumerateObject())
		{
			ramps[p.Name] = p.Value.ValueKind == JsonValueKind.Array
				? SkinRamp.Read(p.Value)
				: throw new FormatException($"palette {p.Name}: a palette is a list of colours");
		}

		return ramps;
	}

	/// <summary>One skin off its element, its recipe and effects drawn from the palettes given.</summary>
	public static Skin Read(JsonElement e, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
	{
		int[] line = e.TryGetProperty("for", out var rule) && rule.TryGetProperty("line", out var l)
			? l.EnumerateArray().Select(x => x.GetInt32()).ToArray() : Array.Empty<int>();
		SkinUnlock? unlock = e.TryGetProperty("unlock", out var u)
			? new SkinUnlock(SkinRecipe.Str(u, "kind") ?? "", SkinRecipe.Str(u, "text") ?? "", SkinGoal.Read(u))
			: null;
		var key = e.GetProperty("key").GetString()!;
		// A mutable copy of the raw element is kept as Source, and variants and racer changes are
		// JSON objects taken from it.
		var body = JsonNode.Parse(e.GetRawText())!.AsObject();
		var racers = new Dictionary<int, JsonObject>();
		if (body["racers"] is JsonObject rookies)
		{
			foreach (var (dex, node) in rookies)
			{
				// Racer keys must parse as dex numbers; a value that is not an object also fails
				// the load.
				racers[int.TryParse(dex, out var n)
					? n
					: throw new FormatException($"skin {key}: racers are by dex number, not \"{dex}\"")] =
					node as JsonObject ?? throw new FormatException($"skin {key}: racer {dex}'s change is an object");
			}
		}

		// An absent "shiny" is the default repaint (Skin.DefaultShinyLook) and false means
		// none: the skin shows as laid. A variant's "shiny" is a change to it, or false.
		var variants = new List<SkinVariant>();
		if (body["variants"] is JsonArray raises)
		{
			// Entries that are not objects are skipped without an error.
			foreach (var r in raises.OfType<JsonObject>())
			{
				var vkey = (string?)r["key"] ?? throw new FormatException($"skin {key}: a variant needs a key");
				// A missing or non-numeric chance is 0.05; any value is clamped into 0 to 1, so
				// 1.7 becomes 1 and -0.2 becomes 0.
				var chance = r["chance"] is JsonValue c && c.TryGetValue<double>(out var odds) ? odds : 0.05;
				// A variant's "shiny" may be an object or false; true, numbers, strings and arrays
				// all throw.
				if (r["shiny"] is { } lift && lift is not JsonObject &&
					(lift is not JsonValue lv || !lv.TryGetValue<bool>(out var lon) || lon))
				{
					throw new FormatException($"skin {key}: variant {vkey}'s \"shiny\" is a change to it, or false to wear it the same");
				}

				// A variant without a name shows its key.
				variants.Add(new SkinVariant(vkey, (string?)r["name"] ?? vkey, Math.Clamp(chance, 0d, 1d), r));
			}
		}

		// Unlike a variant's, a skin's "shiny" has a default: absent takes DefaultShinyLook, false
		// is none, true throws.
		JsonObject? shade = body["shiny"] switch
		{
			JsonObject o => o,
			JsonValue v when v.TryGetValue<bool>(out var on) && !on => null,
			null => Skin.DefaultShinyLook(),
			_ => throw new FormatException($"skin {key}: \"shiny\" is a change to the skin, or false to wear it the same"),
		};

		return new Skin(key, SkinRecipe.Str(e, "name") ?? key, line,
			e.TryGetProperty("recipe", out var r0) ? SkinRecipe.FromJson(r0, palettes) : new SkinRecipe(),
			e.TryGetProperty("effects", out var fx)
				? fx.EnumerateArray().Select(x => SkinEffect.FromJson(x, palettes)).ToArray()
				: Array.Empty<SkinEffect>(),
			unlock,
			SkinRecipe.Str(e, "blurb") ?? "",
			(int)(SkinRecipe.Num(e, "show") ?? 25))
		{
			Source = body,
			Palettes = palettes,
			Racers = racers,
			Variants = variants,
			ShinyLook = shade,
			// Absent means ready; only an explicit false holds a skin back.
			Ready = !e.TryGetProperty("ready", out var ready) || ready.ValueKind != JsonValueKind.False,
			Slot = ReadSlot(e, key, line),
			Tier = ReadTier(e, key),
		};
	}

	/// <summary>The skin's "slot", one of <see cref="Skin.Slots"/>, or null for none. A skin with
	/// a slot is a line's own look, so it needs a line.</summary>
	private static string? ReadSlot(JsonElement e, string key, int[] line)
	{
		if (SkinRecipe.Str(e, "slot") is not { } slot)
		{
			return null;
		}

		if (!Skin.Slots.Contains(slot))
		{
			throw new FormatException($"skin {key}: \"slot\" is one of {string.Join(", ", Skin.Slots)}");
		}

		// A slot skin must name its line, because a slot is a line's own look.
		return line.Length == 0 ? throw new FormatException(
			$"skin {key}: a skin with a slot is a line's own look, so it needs \"for\": {{\"line\": [...]}}") : slot;
	}

	/// <summary>The climb's place — 1, 2 or 3 on a <c>special</c> skin, which must have one —
	/// and 0 on any other skin, which must not.</summary>
	private static int ReadTier(JsonElement e, string key) => SkinRecipe.Num(e, "tier") is { } raw ? raw switch
	{
		1 or 2 or 3 when SkinRecipe.Str(e, "slot") is "special" => (int)raw,
		_ when SkinRecipe.Str(e, "slot") is not "special" => throw new FormatException($"skin {key}: only a special skin has a \"tier\""),
		_ => throw new FormatException($"skin {key}: \"tier\" is 1, 2 or 3"),
	} : SkinRecipe.Str(e, "slot") == "special" ? throw new FormatException($"skin {key}: a special skin needs a \"tier\", 1 to 3") : 0;

	/// <summary>Read off a node, through its JSON text.</summary>
	public static Skin Read(JsonNode node, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
	{
		// The node is round-tripped through text so both inputs share one reader; the default
		// options here do not skip comments.
		using var doc = JsonDocument.Parse(node.ToJsonString());
		return Read(doc.RootElement, palettes);
	}
}
