using System.Globalization;
using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// The fitted partition of the g grid, stored per race as
/// tools/races/<key>/skin/parts.json. Saved data needs no "organs". The race's DESIGNERS colour
/// toward: each PART a named area with a render role, one averaged, accepted tone and - for
/// its HAIR and LINE roles - the saved tone spread the painter breaks its texture with; each SET OF PARTS
/// a tama that uses the same tones in a different set of places, sharing what is learned
/// about it with the stage it belongs to.
public sealed class SkinParts
{
	public SkinParts(IReadOnlyList<SkinPart> parts, IReadOnlyDictionary<ulong, int> partOf,
		IReadOnlyDictionary<string, Backdrop> backdrops,
		IReadOnlyDictionary<string, IReadOnlyList<(int Flip, Backdrop Region)>>? regions = null)
	{
		Parts = parts;
		PartOf = partOf;
		Backdrops = backdrops;
		// Regions every baked file lacks stay unkept - races baked under the older formats still render.
		Regions = regions ?? new Dictionary<string, IReadOnlyList<(int Flip, Backdrop Region)>>();
	}

	public IReadOnlyList<SkinPart> Parts { get; }
	// A face's two colours also keep the fitted area covering the rarer of them, so a skin
	// written for a differently-fitted partition is dropped wholesale (the recipe's player is); a skin also
	// records the move of its re-fit's merges and splits, which likewise presumes OVERLAP.
	public IReadOnlyDictionary<ulong, int> PartOf { get; }
	// Step 2's stage colours, saved with the partition the skins were designed over; a
	// partition written before the stages joined the bake has none, and a player's arrangements bake without
	// the backdrop rule.
	public IReadOnlyDictionary<string, Backdrop> Backdrops { get; }
	/// The fitted shape of each recorded sprite part: a race with none - braixen's mane, only
	/// present at some levels and only oftan-like as siblings - picks held parts by their knitting alone.
	public IReadOnlyDictionary<string, IReadOnlyList<(int Flip, Backdrop Region)>> Regions { get; }

	/// A nudged copy of <paramref name="shiny"/>: for every RECORDED region this frame's
	/// size fits, the parts its cells list feel that region by their saved tones - the
	/// colour-1 cells whose correspondents belong keep it, the rest take the holders' hue.
	/// No read, no change, shares the input.
	public byte[] Nudged(string? key, byte[] shiny, int width, int height)
	{
		// A null key or a key with no recorded regions returns the input array itself, not a copy,
		// so callers must not mutate the result assuming it is fresh.
		if (key is null || !Regions.TryGetValue(key, out var set)) return shiny;
		byte[]? copy = null;
		foreach (var (f, rg) in set)
		{
			// A region only applies when its size matches the frame exactly; a buffer shorter than
			// width*height*4 RGBA bytes is skipped rather than indexed past its end.
			if (rg.Width != width || rg.Height != height || shiny.Length < width * height * 4) continue;
			// The clone happens at most once, on the first region that applies, so later regions
			// flip the same copy and their XORs stack.
			copy ??= (byte[])shiny.Clone();
			for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++) if (rg[x, y]) copy[(y * width + x) * 4 + 2] ^= (byte)f;
		}
		// When no region matched, the original array comes back untouched.
		return copy ?? shiny;
	}

	public SkinPart? Named(string name) => Parts.FirstOrDefault(p => p.Name == name);

	/// <summary>Parses the baked file the tool writes; unread or unknown content is ignored.</summary>
	public static SkinParts? FromJson(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var root = doc.RootElement;
		var parts = new List<SkinPart>();
		foreach (var p in root.GetProperty("parts").EnumerateArray())
		{
			// The tone the step-3 editor was WORKED at, copied whole from the organ's tones.json;
			// a file that does not hold a part's tone keeps the old route until the organ is re-tuned.
			(double L, double C, double H, double Lo, double Hi)? tone = null;
			if (p.TryGetProperty("race", out var t) && t.ValueKind == JsonValueKind.Array)
				tone = (t[0].GetDouble(), t[1].GetDouble(), t[2].GetDouble(), t[3].GetDouble(),
					t[4].GetDouble());
			// A part's index is its position in the parts array, which is also the index the
			// "pairs" entries map onto.
			parts.Add(new SkinPart(parts.Count, p.GetProperty("name").GetString()!,
				p.GetProperty("role").GetString()!, p.GetProperty("share").GetDouble(),
				p.GetProperty("shift").GetDouble(), p.GetProperty("chroma").GetDouble(),
				p.GetProperty("accent").GetBoolean(), tone));
		}
		var partOf = new Dictionary<ulong, int>();
		int i = 0;
		// Each string in "pairs" is a run of 12-hex-digit pairs, and its array position is the
		// part index; a trailing fragment shorter than 12 digits is skipped.
		foreach (var s in root.GetProperty("pairs").EnumerateArray())
		{
			string hex = s.GetString()!;
			for (int k = 0; k + 12 <= hex.Length; k += 12)
				partOf[SkinPainter.Pair(Hex(hex, k), Hex(hex, k + 6))] = i;
			i++;
		}
		var backdrops = new Dictionary<string, Backdrop>();
		// Backdrops and regions are optional keys; files without them load with empty
		// dictionaries.
		if (root.TryGetProperty("backdrops", out var back))
			foreach (var b in back.EnumerateObject())
				backdrops[b.Name] = new Backdrop(b.Value[0].GetInt32(), b.Value[1].GetInt32(),
					Convert.FromBase64String(b.Value[2].GetString()!));
		var regions = new Dictionary<string, IReadOnlyList<(int Flip, Backdrop Region)>>();
		if (root.TryGetProperty("regions", out var sf))
			foreach (var e in sf.EnumerateObject())
				regions[e.Name] = e.Value.EnumerateArray()
					.Select(m => (m[0].GetInt32(), new Backdrop(m[1].GetInt32(), m[2].GetInt32(),
						Convert.FromBase64String(m[3].GetString()!)))).ToList();
		return new SkinParts(parts, partOf, backdrops, regions);
	}

	/// <summary>
	/// Reads six hex digits at a fixed offset; a non-hex character throws FormatException.
	/// </summary>
	private static uint Hex(string s, int at) => uint.Parse(s.AsSpan(at, 6), NumberStyles.HexNumber,
		CultureInfo.InvariantCulture);
}
