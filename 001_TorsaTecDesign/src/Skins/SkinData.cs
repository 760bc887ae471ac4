using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorsaTec.Design.Skins;

/// <summary>a list of colours, listed or spread evenly from 0 to 1</summary>
/// <param name="At">where each colour sits, 0 to 1, rising</param>
public sealed record SkinRamp(uint[] Colours, double[] At)
{
	/// <summary>colours spread evenly over 0 to 1</summary>
	public static double[] Spread(int n) => Enumerable.Range(0, n).Select(i => n == 1 ? 0 : (double)i / (n - 1)).ToArray();
	public static SkinRamp Even(params IReadOnlyList<uint> colours) => new(colours.ToArray(), Spread(colours.Count));
	public int Length => Colours.Length;

	/// <summary>whether the colours have fallen back to an even spread</summary>
	public bool IsEven => At.Zip(Spread(Length)).All(p => Math.Abs(p.First - p.Second) < 0.0001);

	/// <summary>the colour <paramref name="t"/> of the way along, blended in the CIELAB space — that
	/// space runs in even perceptual steps, where blending RGB goes muddy through a blend</summary>
	public uint Colour(double t)
	{
		// An empty ramp gives the colour 0.
		if (Length == 0) return 0;
		// t before the first position, or a single colour, takes the first colour unblended.
		if (Length == 1 || t <= At[0]) return Colours[0];
		if (t >= At[^1]) return Colours[^1];
		// Finds the pair of colours around t, stopping at the last pair, since t is already known
		// to lie before the last position.
		int i = 0; while (i < Length - 2 && t >= At[i + 1]) i++;
		var span = At[i + 1] - At[i];
		// Two colours at the same position make a hard edge, so the later colour wins rather than
		// dividing by zero.
		if (span <= 1e-9) return Colours[i + 1];
		double f = (t - At[i]) / span;
		var (l1, a1, b1) = SkinColour.Lab(Colours[i]);
		var (l2, a2, b2) = SkinColour.Lab(Colours[i + 1]);
		return SkinColour.FromLab(l1 + (l2 - l1) * f, a1 + (a2 - a1) * f, b1 + (b2 - b1) * f);
	}

	/// <summary>the colour in the band <paramref name="t"/> falls into</summary>
	public uint Step(double t) => Length == 0 ? 0 : Colours[Math.Clamp((int)(t * Length), 0, Length - 1)];

	/// <summary>read a ramp: a named palette (<c>@name</c>), or a list of colours, evenly spread or with
	/// <c>@position</c> set</summary>
	public static SkinRamp Read(JsonElement e, IReadOnlyDictionary<string, SkinRamp>? palettes = null)
	{
		if (e.ValueKind == JsonValueKind.String)
		{
			var name = e.GetString()!;
			return name.StartsWith('@')
				? palettes is not null && palettes.TryGetValue(name[1..], out var r) ? r
					: throw new FormatException($"there is no palette called {name[1..]}")
				: throw new FormatException($"a palette is a list of colours or \"@name\", not \"{name}\"");
		}
		return Parse(e.EnumerateArray().Select(c => c.GetString()!).ToList());
	}

	public static SkinRamp Parse(IReadOnlyList<string> entries)
	{
		var colours = new uint[entries.Count];
		var at = new double[entries.Count];
		for (var i = 0; i < entries.Count; i++)
		{
			// Text after the first @ is the position; it is read in the invariant culture so a dot
			// always marks the decimals.
			var text = entries[i].Split('@');
			colours[i] = SkinColour.Parse(text[0]);
			at[i] = text.Length > 1
				? double.Parse(text[1], CultureInfo.InvariantCulture)
				: double.NaN; // unset — filled in between its neighbours
		}
		// unset ends stand at the ends
		if (at.Length > 0)
		{
			if (double.IsNaN(at[0])) at[0] = 0;
			// A lone colour sits at 0, matching the even spread for one colour.
			if (double.IsNaN(at[^1])) at[^1] = at.Length == 1 ? 0 : 1;
		}
		// unset middles are spread evenly between the positions around them
		for (var i = 1; i < at.Length; i++)
		{
			if (!double.IsNaN(at[i])) continue;
			var j = i; while (double.IsNaN(at[j])) j++;
			// Fills each run of unset positions evenly between its set neighbours; e.g. 0, unset,
			// unset, 0.9 gives 0.3 and 0.6. The loop always stops, because the last position was
			// set above.
			for (var k = i; k < j; k++) at[k] = at[i - 1] + (at[j] - at[i - 1]) * (k - i + 1) / (j - i + 1);
		}
		// Forces positions to rise and stay within 0 to 1: a position lower than the one before it
		// is raised to match, so 0.5, 0.2 becomes 0.5, 0.5.
		for (var i = 0; i < at.Length; i++) at[i] = Math.Clamp(i > 0 ? Math.Max(at[i], at[i - 1]) : at[i], 0, 1);
		return new SkinRamp(colours, at);
	}

	/// <summary>the list as it is written back — plain hex strings when even, <c>hex@position</c> otherwise
	/// (the position kept to three decimals)</summary>
	public JsonArray ToJson()
	{
		// Checked once, so every entry is written in the same form.
		var even = IsEven;
		return new(Colours.Select((c, i) => (JsonNode)JsonValue.Create(
			SkinColour.Hex(c) + (even ? "" : "@" + Math.Round(At[i], 3).ToString("0.###", CultureInfo.InvariantCulture)))).ToArray());
	}
}

/// <summary>a variable to choose in a skin</summary>
/// <param name="Min">range, for a number</param>
/// <param name="Step">the size of a step</param>
public sealed record SkinField(string Key, string Label, SkinFieldType Type, string Tip,
	double Min = 0, double Max = 1, double Step = 0.01, double Default = 0);

/// <summary>a kind of skin layer</summary>
public sealed record SkinKind(string Key, string Label, string Tip);

/// <summary>an effect to add to a layer</summary>
/// <param name="From">reads another layer</param>
/// <param name="Colour">takes a colour of its own</param>
/// <param name="Ramp">blends along a palette</param>
/// <param name="Hues">cycles through a palette</param>
/// <param name="Wave">lets the waves be set by hand</param>
public sealed record SkinEffectKind(string Key, string Label, string Tip,
	bool From = false, bool Colour = false, bool Ramp = false, bool Hues = false, bool Wave = false,
	bool NamesParts = false, bool WantsBody = false, bool ShiftsParts = false, bool TravelsFurther = false,
	bool WantsSizeNormalising = false)
{
	public bool Blends => SkinEffect.Blends.Contains(Key);
}
