using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>Display text for the menu-side career screens.</summary>
public static class CareerSetupText
{
    /// <summary>A species' name shaped for the display <paramref name="font"/>. Where the font
    /// lacks a sex sign's glyph, the sign becomes a letter (<c>Vulpix F</c>) rather than a
    /// missing-glyph box; a font with its own ♀/♂ keeps the signs. A curly apostrophe the font
    /// can't draw becomes a straight one. Font null means the theme's display font.</summary>
    public static string Name(Species s, Font? font = null)
    {
        // Where a sign's glyph can't be made, the letter stands alone ("Vulpix F") rather than
        // a missing-glyph box; ’ → ' for the same reason.
        font ??= CareerTheme.Display;
        var name = GameText.Name(s);
        // Each substitution checks the glyph first, so a font that has the sign keeps the original
        // spelling untouched.
        if (name.Contains('♀') && !font.HasChar('♀')) name = name.Replace("♀", " F");
        if (name.Contains('♂') && !font.HasChar('♂')) name = name.Replace("♂", " M");
        // Curly apostrophes become straight ones only when the font lacks them.
        if (name.Contains('’') && !font.HasChar('’')) name = name.Replace('’', '\'');
        return name;
    }

    /// <summary>The fixed “Pokémon” line shaped for the display <paramref name="font"/> — a face
    /// without É draws a plain E; a face with É keeps the true spelling.</summary>
    public static string Pokemon(Font font)
    {
        var word = GameText.Get("setup.screen.top.pokemon");
        // Only É is replaced; other accented letters pass through as they are.
        return word.Contains('É') && !font.HasChar('É') ? word.Replace('É', 'E') : word;
    }
}
