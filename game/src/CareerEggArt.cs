using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Godot;
using TorsaTec.Sim;
namespace TorsaTec.Game;
/// <summary>Eggs for the hatchery, chosen by element (<c>content/career/eggs/</c>).</summary>
public static class CareerEggArt
{
	static readonly Color Ink = new("211c26");
	public sealed class Sheet
	{
		public required Texture2D Art;
		public required Texture2D Rim;
		public required Image Pixels;
		/// <summary>Art bounds on the sheet — the exact raster, one pixel to one square.</summary>
		public required Vector2I Egg;
		/// <summary>Square apron around the art — where the rim is drawn.</summary>
		public required int Pad;
		public required int Columns;
		/// <summary>One cell on its sheet.</summary>
		public Vector2I Cell => Egg + new Vector2I(Pad * 2, Pad * 2);
		/// <summary>
		/// Cells run row by row: with 4 columns, cell 6 is column 2 of row 1.
		/// </summary>
		public Rect2 Source(int cell) => new(
			new Vector2(cell % Columns * Cell.X, cell / Columns * Cell.Y), Cell);
		/// <summary>Inside the egg's own silhouette — its alpha, never the box around it.</summary>
		public bool Covers(int cell, int x, int y)
		{
			if (x < 0 || y < 0 || x >= Egg.X || y >= Egg.Y) return false;
			Vector2 src = Source(cell).Position;
			return Pixels.GetPixel((int)src.X + Pad + x, (int)src.Y + Pad + y).A > 0.5f;
		}
	}
	private sealed class Index
	{
		[JsonPropertyName("pad")] public int Pad { get; set; }
		[JsonPropertyName("sizes")] public int[][] Sizes { get; set; } = [];
		[JsonPropertyName("columns")] public int Columns { get; set; } = 1;
		[JsonPropertyName("cells")] public Dictionary<string, int> Cells { get; set; } = [];
	}
	const string Dir = "res://content/career/eggs";
	static Index? _index;
	static bool _loaded;
	static Sheet? _big;
	static Sheet? _small;
	static Index? Cells
	{
		get
		{
			// Set before loading so a missing or broken sheet is tried once per run, not on every
			// lookup.
			if (_loaded) return _index;
			_loaded = true;
			try
			{
				if (Godot.FileAccess.FileExists(Dir + "/eggs.json"))
					_index = System.Text.Json.JsonSerializer.Deserialize<Index>(GameContent.ReadText(Dir + "/eggs.json"));
				if (_index is { Sizes.Length: >= 2 })
				{
					_big = Load(0);
					_small = Load(1);
				}
			}
			catch (System.Exception e)
			{
				GD.PushWarning("Egg art: " + e.Message);
				_index = null;
			}
			// Both sizes or neither: if either sheet failed, the index is dropped, so Cell returns
			// -1 and Fit returns null.
			if (_big == null || _small == null) _index = null;
			return _index;
		}
	}
	/// <summary>One sheet of the given size, with a rim traced around every egg.</summary>
	static Sheet? Load(int size)
	{
		int[] s = _index!.Sizes[size];
		if (GameContent.Texture($"career/eggs/eggs-{s[0]}.png") is not { } tex) return null;
		Image? img = tex.GetImage();
		if (img == null) return null;
		if (img.IsCompressed()) img.Decompress();
		// Rgba8 keeps the alpha reads here and in Covers on one uncompressed format.
		img.Convert(Image.Format.Rgba8);
		Image rim = Image.CreateEmpty(img.GetWidth(), img.GetHeight(), false, Image.Format.Rgba8);
		Color paper = new(1, 1, 1, 0.75f);
		int w = img.GetWidth(), h = img.GetHeight();
		for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
		{
			// The rim is one pixel wide, on transparent pixels that touch an opaque one across an
			// edge (not a corner), so it lies in the pad and needs Pad of at least 1 to stay
			// inside its cell.
			if (img.GetPixel(x, y).A > 0.5f) continue;
			if ((x > 0 && img.GetPixel(x - 1, y).A > 0.5f) || (x < w - 1 && img.GetPixel(x + 1, y).A > 0.5f)
				|| (y > 0 && img.GetPixel(x, y - 1).A > 0.5f) || (y < h - 1 && img.GetPixel(x, y + 1).A > 0.5f))
				rim.SetPixel(x, y, paper);
		}
		return new Sheet
		{
			Art = tex,
			Rim = ImageTexture.CreateFromImage(rim),
			Pixels = img,
			Egg = new Vector2I(s[0], s[1]),
			Pad = _index!.Pad,
			Columns = Math.Max(1, _index.Columns),
		};
	}
	/// <summary>The named cell — <c>Species</c> (a species' own), <c>type:Types</c> (its element's), <c>plain</c>.</summary>
	public static int Cell(string key) => Cells is { } c && c.Cells.TryGetValue(key, out int i) ? i : -1;
	/// <summary>A species' own cell when one is named, its element's else, the plain one.</summary>
	public static int CellFor(ContentPack pack, string species)
	{
		int own = Cell(species);
		if (own >= 0) return own;
		// An unknown species, or one with no types, falls back to the plain egg.
		if (pack.FindSpecies(species) is not { Types: [_, ..] } s) return Cell("plain");
		return Cell("type:" + s.Types[0]);
	}
	/// <summary>The small sheet — null until the art loads.</summary>
	public static Sheet? Small => Cells == null ? null : _small;
	/// <summary>One egg from its sheet; <c>crack</c> &gt; 0 draws a crack across it.</summary>
	public static void Draw(CanvasItem on, Sheet sheet, int cell, Vector2 at, int k, float crack, bool rim)
	{
		Rect2 r = new(at, new Vector2(sheet.Cell.X, sheet.Cell.Y) * k);
		Rect2 src = sheet.Source(cell);
		if (rim) on.DrawTextureRectRegion(sheet.Rim, r, src);
		on.DrawTextureRectRegion(sheet.Art, r, src);
		if (crack <= 0) return;
		// A zigzag crack across the egg at two fifths of its height, kept inside its silhouette.
		int w = sheet.Egg.X, top = (int)Math.Round(sheet.Egg.Y * 0.4f);
		// For an egg 20 wide at crack 0.5, wide = round(20 × 0.9 × 0.5) = 9 and set = (20 − 9) / 2
		// = 5, so the crack stays centred.
		int wide = (int)Math.Round(w * 0.9f * Math.Clamp(crack, 0, 1));
		int set = (w - wide) / 2;
		Vector2 at2 = at + new Vector2(sheet.Pad, sheet.Pad) * k;
		for (int i = 0; i < wide; i++)
		{
			// Offsets 0, 1, 1, 0 repeat every four pixels to make the zigzag.
			int x = set + i, y = top + (i % 4 == 1 || i % 4 == 2 ? 1 : 0);
			if (sheet.Covers(cell, x, y))
				on.DrawRect(new Rect2(at2 + new Vector2(x, y) * k, new Vector2(k, k)), Ink);
		}
	}
	/// <summary>The egg for a space and its integer scale — big as the box allows, the small sheet minimum.</summary>
	public static (Sheet, int)? Fit(Vector2 box)
	{
		if (Cells == null || _big == null || _small == null) return null;
		int Fits(Sheet s)
		{
			// The 1.08 and 1.2 factors let the egg run slightly past the box. For a box 100 high
			// and an egg 32 high, 100 × 1.08 / 32 = 3.375, which floors to scale 3.
			return Math.Max(1, Math.Min((int)Math.Floor(box.Y * 1.08f / s.Egg.Y),
				(int)Math.Floor(box.X * 1.2f / s.Egg.X)));
		}
		// Fits never returns below 1, so the raw height ratio is checked again; the big sheet is
		// used only at a true scale of 2 or more.
		if (Fits(_big) >= 2 && Math.Floor(box.Y * 1.08f / _big.Egg.Y) >= 2)
			return (_big, Fits(_big));
		return (_small, Fits(_small));
	}
}
