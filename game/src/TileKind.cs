/*
 * Three tile kinds: Wall, Secondary and Floor, with Wall as the zero value.
 */
namespace TorsaTec.Game;

public enum TileKind
{
    Wall,
    Secondary,
    Floor
}
