using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorsaTec.Design.Jsonc;

namespace TorsaTec.Design.Skins;

/// Re-fitting the organ's partition (06.15.4.2): a skin speaks of parts and colours, so the two are
/// kept in agreement by changing BOTH - the move, its displacement to every saved recipe that names the
/// part, and the tints a race gathers by what it looks like (06.6.5). Every write is an IN-PLACE edit
/// that keeps the file's comments and punctuation (Jsonc), so a round trip changes nothing it does not
/// mean to, as the spec's Design notes record.
public static class SkinPartsEdit
{
	/// The organ a face's parts are fitted over, named without the leading slash.
	public const string NamesFile = "tools/skins/parts.json";

	/// A colour pair as its two six-digit hex halves, colour-0 then colour-1 (02.10.2.10).
	public static string Hex(ulong pair) => (pair >> 24 & 16777215).ToString("x6") + (pair & 16777215).ToString("x6");

	/// How the editor names a pair to a person (01.1.8.9: the colour in the hex code).
	public static string Named(ulong pair) => $"#{pair >> 24 & 16777215:x6}>#{pair & 16777215:x6}";

	/// <summary>The move written into a baked face (06.15.4): the pair goes to the part named
	/// <paramref name="to"/>, whichever part holds it and wherever the stage means them - overlap (02.10.2.5)
	/// allows a colour in several parts, and a colour in neither is set apart by the read (02.10.3.16) - and
	/// the tints <paramref name="race"/> gathered follow. A target with no place yet opens a new part.
	/// Returns the text unchanged where the move changes nothing.</summary>
	public static string Move(string baked, ulong pair, string to, IReadOnlyDictionary<ulong, int> race)
	{
		var q = baked;
		var root = JsonNode.Parse(q, default(JsonNodeOptions?), Loose)!.AsObject();
		var parts = root["parts"]!.AsArray();
		var sets = root["pairs"]!.AsArray().Select(p => Split((string)p!)).ToList();
		string hex = Hex(pair);
		// Only the first set holding the pair is found, so a pair listed in two sets is removed
		// from only the first.
		int from = sets.FindIndex(l => l.Contains(hex));
		int into = parts.Select((p, i) => ((string)p!["name"]!, i)).FirstOrDefault(p => p.Item1 == to, (null, -1)).i;
		// Moving a pair to the part that already holds it returns the original text unchanged.
		if (from >= 0 && from == into) return baked;
		string text = baked;
		if (into < 0)
		{
			// A new part is appended at the end, and a matching empty "pairs" string is inserted
			// at the same index so parts and pairs stay aligned.
			into = parts.Count;
			var fresh = new JsonObject { ["name"] = to, ["role"] = "colour",
				["share"] = Num(0), ["shift"] = Num(0), ["chroma"] = Num(0),
				["accent"] = false, ["race"] = null };
			text = JsoncEdit.Insert(text, JPath.Of("parts"), into, fresh);
			text = JsoncEdit.Insert(text, JPath.Of("pairs"), into, JsonValue.Create(""));
			sets.Add([]);
		}
		if (from >= 0) sets[from].Remove(hex);
		if (!sets[into].Contains(hex)) sets[into].Add(hex);
		// With no source set only the target is rewritten; other parts keep their saved numbers
		// exactly.
		int[] touched = from >= 0 ? [from, into] : [into];
		// Ordinal, the stage's own (06.15.4): the same text sorts the same everywhere.
		foreach (int i in touched) sets[i].Sort(StringComparer.Ordinal);
		foreach (int i in touched)
		{
			// Each touched set is rewritten from the in-memory list, so the text's set strings
			// follow the sorted order rather than their previous order.
			text = JsoncEdit.Set(text, JPath.Of("pairs", i),
				JsonValue.Create(string.Concat(sets[i])));
			// Every part's tones ARE the averages of its set's pixels (06.6.5), so a move refits the
			// tones it wrote too - counts by the race's gathering, the rest by total counts.
			text = Numbers(text, i, sets[i], race);
		}
		return text;
	}

	/// <summary>The rename written into a baked face (06.6.5): the part keeps its index and its sets,
	/// only its NAME changes.</summary>
	public static string Rename(string baked, string from, string to)
	{
		var root = JsonNode.Parse(baked, default(JsonNodeOptions?), Loose)!;
		var parts = root["parts"]!.AsArray();
		// Names are compared ordinally and exactly; only the first match is used.
		int i = parts.Select((p, k) => ((string)p!["name"]!, k)).FirstOrDefault(p => p.Item1 == from, (null, -1)).k;
		if (i < 0) throw new ArgumentException("no part called " + from);
		// Renaming a part to its own name also throws, because the existing part already has that
		// name.
		if (parts.Any(p => (string)p!["name"]! == to)) throw new ArgumentException("there already is a part called " + to);
		return JsoncEdit.Set(baked, JPath.Of("parts", i, "name"), JsonValue.Create(to));
	}

	/// <summary>The record of one taken move: that tama's pair is now part <paramref name="to"/>, so the
	/// stage takes it by name alone from now on (06.15.4 step 5) - a fact, only ever added over.</summary>
	public static string RecordMove(string names, int dex, ulong pair, string to) =>
		JsoncEdit.Set(names, JPath.Of(dex.ToString(CultureInfo.InvariantCulture), "moves", Named(pair)),
			JsonValue.Create(to));

	/// <summary>The record of one rename: the organ's member's saved opinions follow the new name
	/// (06.15.4 step 5) - a move's destination, an americaine's pass (01.1.8.4), or a blend's race rule -
	/// and the race's tint file, which derives its part names from the organ, gets the new key. A tama the
	/// organ does not reach routes through one the organ does, or - unfitted - by the race tint boxes it
	/// was coloured with (06.15.1 step 4), so a rule its colours already follow is no rule.</summary>
	public static string RecordRename(string names, int dex, string from, string to, SkinParts parts,
		IReadOnlyDictionary<ulong, int> race)
	{
		// Entries in the names file are keyed by the dex number in invariant culture, e.g. 25
		// becomes "25".
		string key = dex.ToString(CultureInfo.InvariantCulture);
		var doc = JsonNode.Parse(names, default(JsonNodeOptions?), Loose)!.AsObject();
		string pat = names;
		bool moved = false;
		// A move's destination, a blend's race rule, an americaine's pass - each only while the race's
		// own colours still follow the owner's rule: an override (06.15.4 step 5) holds over the back,
		// and a moved destination or rule-set is none (06.15.1 step 4) - redirecting those would only
		// re-create the overrides' own reason.
		if (doc[key] is JsonObject bag)
			foreach (var (ph, obj) in bag)
			{
				if (obj is not JsonObject spent) continue;
				if (ph == "moves")
				{
					// Every move whose destination is the old name is redirected, not just the
					// first.
					foreach (var (h, d) in spent) if ((string?)d == from)
					{
						moved = true;
						pat = JsoncEdit.Set(pat, JPath.Of(key, ph, h), JsonValue.Create(to));
					}
				}
				else if (spent.ContainsKey(from))
				{
					moved = true;
					// The value is copied under the new key before the old key is removed, so the
					// entry is never absent from the text.
					pat = JsoncEdit.CopyProperty(pat, JPath.Of(key, ph), from, to);
					pat = JsoncEdit.Remove(pat, JPath.Of(key, ph, from));
				}
			}
		// The race rule is written only when no existing move or rule named the old part.
		if (!moved && parts.Named(from) is { } part)
		{
			// A part's colours are its partition's own (02.10.2.2): the organ carries this member over to
			// the part it divides (06.15.4), so its rule - take every colour that part holds - still reads,
			// and a re-fit records its move when that changes. Tama from another partition's era follow
			// what their colours carried across from this one; a tama that never reached the organ is
			// coloured by its own colours and sits at the tail still (06.15.3.8).
			var self = race.Keys.Where(p => parts.PartOf.TryGetValue(p, out int x) && x == part.Index)
				.Select(Named).Order(StringComparer.Ordinal).ToList();
			// Nothing is written when none of the race's pairs fall in the part.
			if (self.Count > 0) pat = JsoncEdit.Set(pat, JPath.Of(key, "race", to),
				new JsonArray(self.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray()));
		}
		return pat;
	}

	// ----- lookups the editor asks of the loaded set ------------------------------------------------

	/// Every skin a face's part takes a colour into for this race (06.15.4 step 5).
	public static IReadOnlyList<Skin> NamedBy(IEnumerable<Skin> skins, int dex, string part) =>
		skins.Where(s => s.Fits(dex) && (Names(s.Recipe, part)
			|| s.Effects.Any(e => e.From.Contains(part)))).ToList();

	private static bool Names(SkinRecipe? r, string part) => r is not null
		&& (r.Parts.ContainsKey(part) || Names(r.Top, part) || Names(r.Bottom, part));

	/// A designation (02.10.2.14) names its colour-0 by eye; the reading of the move box over the reading
	/// of the pair's colour-0, because a move names the colour it took, not what the colour has become.
	public static bool Hits(string? colour, ulong pair)
	{
		if (colour is null) return false;
		string[] parts = colour.Split('>');
		uint named = SkinColour.Parse(parts[0]);
		// A colour with no '>' matches on colour-0 alone; with one, colour-1 must match too.
		return named == (pair >> 24 & 16777215)
			&& (parts.Length == 1 || SkinColour.Parse(parts[1]) == (pair & 16777215));
	}

	/// <summary>
	/// Any trailing fragment shorter than 12 characters is dropped.
	/// </summary>
	private static List<string> Split(string s) => Enumerable.Range(0, s.Length / 12).Select(k => s.Substring(k * 12, 12)).ToList();

	private static ulong Pair(string hex) => SkinPainter.Pair(SkinColour.Parse(hex[..6]), SkinColour.Parse(hex[6..]));

	/// Writes a part's saved facts off its set's pixels with the ORGAN'S reading - tongues and cunnings
	/// hat under eusing things (06.15.4). The spec holds the old writer's reading as what the tones
	/// "WERE saved" with, so only the sets a move actually REMEASURED are written; identical parts
	/// keep their saved numbers byte for byte.
	private static string Numbers(string text, int i, List<string> hexes,
		IReadOnlyDictionary<ulong, int> race)
	{
		// Both divisors are floored at 1 so an empty race or a set the race never gathered yields
		// zeros rather than dividing by zero.
		double total = Math.Max(1, race.Values.Sum());
		var pairs = hexes.Select(Pair).ToList();
		// Pairs the race lacks add nothing to share, shift or chroma.
		var gather = pairs.Where(race.ContainsKey).Select(p => (p, race[p])).ToList();
		double got = gather.Sum(c => c.Item2), working = Math.Max(1, got);
		// For example, 30 gathered out of 200 total gives a share of 0.15.
		double share = got / total;
		double shift = gather.Sum(c => c.Item2 * SkinColour.Distance(
			SkinColour.Lab((uint)(c.Item1 >> 24)), SkinColour.Lab((uint)(c.Item1 & 0xFFFFFF)))) / working;
		double chroma = gather.Sum(c => c.Item2 * SkinColour.Lch((uint)(c.Item1 >> 24)).Item2) / working;
		// The role is re-read from the current text, so a part inserted earlier in the same move
		// reads as "colour".
		string role = (string?)JsonNode.Parse(text, default(JsonNodeOptions?), Loose)!["parts"]![i]!["role"]
			?? "colour";
		// Only "colour" parts can become accents, and only when small, low in shift and highly
		// chromatic, all three together.
		bool accent = role == "colour" && share < 0.12 && shift < 0.085 && chroma > 0.11;
		// The fit algorithms' "(L, C, H, Lo, Hi)" tone (06.15.4): the aggregate fit the editor is worked
		// at, copied into the organ whole - a move the organ never heard reads its old tone. Any colour
		// present in the race is lookup-ready; the spread is the pixel POSITION's, so a colour it names
		// but this race lacks places by its own place (06.15.3.4, 01.1.8.20).
		JsonNode? toneJson = null;
		// A set the race never gathered gets a null tone.
		if (got > 0)
		{
			var covering = gather.ToDictionary(c => c.Item1, c => c.Item2);
			// A single throwaway part holding every gathered pair lets the painter's shading
			// compute this one set's tone.
			var edits = new SkinParts([new SkinPart(0, "", role, 0, 0, 0, false, null)],
				covering.Keys.ToDictionary(p => p, _ => 0), new Dictionary<string, Backdrop>());
			var tone = SkinPainter.Shades(edits, SkinSurface.Portrait, covering)[0];
			// Hue is kept at two places; the other tone numbers keep the default four.
			toneJson = new JsonArray(Num(tone.L), Num(tone.C), Num(tone.H, 2), Num(tone.Lo), Num(tone.Hi));
		}
		foreach (var (k, v) in new (string, JsonNode?)[] { ("share", Num(share)), ("shift", Num(shift)),
			("chroma", Num(chroma)), ("accent", JsonValue.Create(accent)), ("race", toneJson) })
			text = JsoncEdit.Set(text, JPath.Of("parts", i, k), v);
		return text;
	}

	/// A number in the style the organ is written in (06.6.7): at least one fractional digit, so it
	/// reads back as a number on every road and nothing the file versions moves. Four places where the
	/// spec has not fixed a precision - tone numbers NEED them: Lo and Hi move as whole units, and at
	/// two places a baker-precision organ dropped a regionless-race tone's maximum by a unit (01.1.8.25).
	private static JsonNode? Num(double v, int places = 4)
	{
		// Banker's rounding: 0.12345 at four places becomes 0.1234.
		double r = Math.Round(v, places, MidpointRounding.ToEven);
		string s = r.ToString("R", CultureInfo.InvariantCulture);
		// A whole value such as 3 is written as 3.0 so it stays a fractional number in the file.
		if (!s.Contains('.') && !s.Contains('E')) s += ".0";
		return JsonNode.Parse(s);
	}

	private static readonly System.Text.Json.JsonDocumentOptions Loose = new() {
		CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
}
