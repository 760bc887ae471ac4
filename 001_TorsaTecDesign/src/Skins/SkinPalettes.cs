using System.Linq;
namespace TorsaTec.Design.Skins;
/// <summary>A ready made palette off someone's own picture. The picture's colours are grouped in a perceptual colour space, starting from
/// colours spread evenly by lightness, and each group's mean colour is one colour of the palette.</summary>
public static class SkinPalettes
{
	/// <summary>The palette a picture's colours fall into, up to <paramref name="count"/> colours, ordered from dark to light as a palette is.
	/// Pixels that are mostly transparent don't count.</summary>
	public static uint[] FromPicture(byte[] rgba, int width, int height, int count)
	{
		// The pixels are sampled (about 20000 of them at most), converted once into the colour space the distances, the means and
		// the mapping all work in: every round scans this list, instead of converting the pixels again.
		var pixels = new List<(double L, double A, double B)>();
		// At most about 20000 samples are taken. For example, 400×300 is 120000 pixels, giving a
		// step of 6 and 20000 samples; pictures of 20000 pixels or fewer use every pixel.
		int total = width * height, step = Math.Max(1, total / 20000);
		for (int i = 0; i < total; i += step)
			if (rgba[i * 4 + 3] >= 128) pixels.Add(SkinColour.Lab((uint)rgba[i * 4] << 16 | (uint)rgba[i * 4 + 1] << 8 | rgba[i * 4 + 2]));
		// An all-transparent picture or a count of zero or less gives an empty palette.
		if (pixels.Count == 0 || count <= 0) return [];
		var sorted = pixels.OrderBy(c => c.L).ToList();
		// Seeds sit at evenly spaced lightness ranks. With count 4 they sit at 12.5%, 37.5%, 62.5%
		// and 87.5% of the sorted list. With few pixels, seeds can repeat.
		var palette = Enumerable.Range(0, count).Select(k => sorted[(int)((k + 0.5) / count * (sorted.Count - 1))]).ToArray();
		var nearest = new int[pixels.Count];
		// Always 16 rounds; there is no early stop once groups settle.
		for (int _ = 0; _ < 16; _++)
		{
			for (int i = 0; i < pixels.Count; i++)
			{
				double best = double.MaxValue;
				for (int k = 0; k < palette.Length; k++)
				{
					double d = SkinColour.Distance(pixels[i], palette[k]);
					// Strict < sends a tie to the lower-numbered colour.
					if (d < best) { best = d; nearest[i] = k; }
				}
			}
			var sums = new (double L, double A, double B, int N)[palette.Length];
			for (int i = 0; i < pixels.Count; i++) { var (l, a, b, n) = sums[nearest[i]]; sums[nearest[i]] = (l + pixels[i].L, a + pixels[i].A, b + pixels[i].B, n + 1); }
			for (int k = 0; k < palette.Length; k++)
				if (sums[k].N > 0) palette[k] = (sums[k].L / sums[k].N, sums[k].A / sums[k].N, sums[k].B / sums[k].N);
		}
		// Colours no pixel ended nearest to are dropped, and Distinct merges ones that convert to
		// the same value, so the result can be shorter than count.
		var used = nearest.ToHashSet();
		return palette.Where((_, k) => used.Contains(k)).OrderBy(c => c.L).Select(c => SkinColour.FromLab(c.L, c.A, c.B)).Distinct().ToArray();
	}
}
public sealed record SkinPart(int Index, string Name, string Role, double Share, double Shift, double Chroma, bool Accent,
	(double L, double C, double H, double Lo, double Hi)? Race);
// A bit mask the size of a picture: one bit a pixel, row by row, the low bit of each byte first. A point outside the picture reads as unset.
public sealed class Backdrop(int width, int height, byte[] bits)
{
	/// <summary>
	/// Bit n = y·Width + x lives in byte n&gt;&gt;3 at bit n&amp;7. For example, with Width 10,
	/// (3,1) is bit 13, which is byte 1, bit 5.
	/// </summary>
	public bool this[int x, int y] => x >= 0 && y >= 0 && x < Width && y < Height && (bits[y * Width + x >> 3] & 1 << (y * Width + x & 7)) != 0;
	public int Width { get; } = width;
	public int Height { get; } = height;
}
