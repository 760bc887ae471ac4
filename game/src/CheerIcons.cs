using Godot;
using System.Collections.Generic;

namespace TorsaTec.Game
{
// Cheer is public: a tiny pixel icon, a burst of them on the reaction,
// one under the trainer's claim, a count in their trophy case. Little
// ink sprites like the Pokémon portraits: you know what it means in
// a half second, and nobody waits on a reaction to read it.
public static class CheerIcons
{
	/// <summary>
	/// Each string is one pixel row, top to bottom; each char picks an ink from Inks.
	/// </summary>
	static readonly Dictionary<string, string[]> Arts = new()
	{
		["heart"] = new[] { ".HH.HH.", "HHHHHHH", "HHHHHHH", ".HHHHH.", "..HHH..", "...H..." },
		["fire"] = new[] { "...O...", "..OOO..", "..OOO..", ".OOOOO.", "OOOYOOO", "OOYYYOO", "OOYYYOO", ".OOOOO." },
		["star"] = new[] { "...S...", "...S...", "SSSSSSS", ".SSSSS.", "..SSS..", ".SSSSS.", ".S...S." },
	};

	static readonly Dictionary<char, Color> Inks = new()
	{
		['H'] = new Color("f0457a"), ['O'] = new Color("ff7a1a"), ['Y'] = new Color("ffd34d"), ['S'] = new Color("f5b800"),
	};

	static readonly Dictionary<string, Texture2D> Made = new();

	// The ink art for a cheer word, or null for one nobody drew.
	public static string[] Art(string cheer) => Arts.GetValueOrDefault(cheer);

	// Built once and kept: little textures, a handful of bursts behind a stadium.
	public static Texture2D Texture(string cheer)
	{
		if (Made.TryGetValue(cheer, out var kept)) return kept;
		var art = Art(cheer);
		if (art == null) return null;
		// Width comes from the first row alone, so every row must be as long as row zero or
		// SetPixel runs past the image edge.
		var image = Image.CreateEmpty(art[0].Length, art.Length, false, Image.Format.Rgba8);
		for (int y = 0; y < art.Length; y++)
			for (int x = 0; x < art[y].Length; x++)
				if (Inks.TryGetValue(art[y][x], out var color)) image.SetPixel(x, y, color);
		// The texture is cached per word; a word with no art is never stored and is looked up
		// again on each call.
		return Made[cheer] = ImageTexture.CreateFromImage(image);
	}
}
}
