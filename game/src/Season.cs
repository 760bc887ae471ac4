/*
 * The four seasons in calendar order, Spring first and zero.
 */
namespace TorsaTec.Game;

public enum Season
{
    Spring,
    Summer,
    Autumn,
    Winter
}
