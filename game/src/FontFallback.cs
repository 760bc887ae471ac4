using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>The game's faces over its display fonts: a variation of a base font (its own spacing
/// and features, the base untouched) that falls back to a font with the glyphs of the language in
/// use. Japanese and Chinese fall back to the rounded Gothic the game ships; the others need none.</summary>
public static class FontFallback
{
    const string Cjk = "res://content/fonts/MPLUSRounded1c-Medium.ttf";
    static readonly List<FontVariation> Made = new();
    static Godot.Collections.Array<Font> _fallbacks = new();

    /// <summary>A new variation over the font, with the language's fallbacks.</summary>
    public static FontVariation Vary(Font font)
    {
        var face = new FontVariation { BaseFont = font, Fallbacks = _fallbacks };
        Made.Add(face);
        return face;
    }

    /// <summary>Sets the fallbacks for a language code, on every face already made too.</summary>
    public static void UseLanguage(string code)
    {
        _fallbacks = new();
        if ((code.StartsWith("ja") || code.StartsWith("zh")) && ResourceLoader.Exists(Cjk))
            _fallbacks.Add(GD.Load<Font>(Cjk));
        foreach (var face in Made) face.Fallbacks = _fallbacks;
    }
}
