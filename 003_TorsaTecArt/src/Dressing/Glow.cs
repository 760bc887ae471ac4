/*
 * Three glow kinds: Crystals, Rocks and Candles, numbered 0 to 2.
 */
namespace TorsaTec.Art.Dressing;

public enum Glow
{
    Crystals,
    Rocks,
    Candles,
}
