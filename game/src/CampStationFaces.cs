/*
 * Draws a 12-by-12 pixel-art ball badge, and declares a record that pairs a species with shiny,
 * coach and east flags. The Ball field picks one of three row-string grids and a top tint, and
 * _Draw paints each lettered cell as a square. _Ready sets click pass-through, hard-edged
 * filtering and a centred pivot.
 */
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>A station NPC: a species sprite plus ball or coach skin.</summary>
public sealed record CampCoachFace(Species Species, bool Shiny, bool Coach, bool East);

/// <summary>Pixel-art Pokéball badges for camp stations.</summary>
public partial class CampBall : Control
{
    /// <summary>Set before <see cref="Control.Ready"/>: "poke", "great", or "ultra".</summary>
    public string Ball = "poke";

    /// <summary>
    /// Each string is one 12-character row, and each letter is a colour key read in _Draw.
    /// </summary>
    private static readonly string[] Poke =
    {
        "....kkkk....", "..kkttttkk..", ".khtttttttk.", ".kttttttttk.",
        "kttttkkttttk", "kkkkkwwkkkkk", "kkkkkwwkkkkk", "kwwwwkkwwwwk",
        "kwwwwwwwwwwk", ".kwwwwwwwwk.", "..kkwwwwkk..", "....kkkk....",
    };
    /// <summary>
    /// Only rows two and three differ from Poke, adding 'r' cells.
    /// </summary>
    private static readonly string[] Great =
    {
        "....kkkk....", "..kkttttkk..", ".krrttttrrk.", ".ktrrttrrtk.",
        "kttttkkttttk", "kkkkkwwkkkkk", "kkkkkwwkkkkk", "kwwwwkkwwwwk",
        "kwwwwwwwwwwk", ".kwwwwwwwwk.", "..kkwwwwkk..", "....kkkk....",
    };
    /// <summary>
    /// Adds 'y' cells on the darker tint.
    /// </summary>
    private static readonly string[] Ultra =
    {
        "....kkkk....", "..kkyttykk..", ".kttyttyttk.", ".ktyyttyytk.",
        "kttttkkttttk", "kkkkkwwkkkkk", "kkkkkwwkkkkk", "kwwwwkkwwwwk",
        "kwwwwwwwwwwk", ".kwwwwwwwwk.", "..kkwwwwkk..", "....kkkk....",
    };

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        // Taken from Size at ready time, so a later resize leaves the pivot where it was.
        PivotOffset = Size / 2f;
    }

    public override void _Draw()
    {
        // Any other value, including an unset or misspelt one, falls back to the poke grid and red
        // tint.
        var art = Ball switch { "great" => Great, "ultra" => Ultra, _ => Poke };
        var tint = Ball switch { "great" => new Color("2f6fd6"), "ultra" => new Color("34343c"), _ => new Color("e3350d") };
        // The width alone sets cell size for both axes; for example, a 48-pixel-wide control gets
        // 4-pixel squares.
        float cell = Size.X / 12f;
        for (int r = 0; r < 12; r++)
            for (int c = 0; c < 12; c++)
            {
                // Dots and unknown letters give null, so those cells stay transparent.
                var ink = art[r][c] switch
                {
                    'k' => new Color("1b1d24"), 't' => tint, 'w' => new Color("f4f4f4"),
                    'h' => new Color("ffb39c"), 'r' => new Color("e3350d"), 'y' => new Color("f2c230"),
                    _ => (Color?)null,
                };
                if (ink is Color cin)
                    DrawRect(new Rect2(c * cell, r * cell, cell, cell), cin);
            }
    }
}
