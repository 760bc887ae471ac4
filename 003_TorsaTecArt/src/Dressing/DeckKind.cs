/*
 * Ten named deck kinds, Planks through Solar, numbered from zero in order.
 */
namespace TorsaTec.Art.Dressing;

public enum DeckKind
{
    Planks,
    Road,
    Pier,
    Roof,
    Quay,
    Rope,
    Cycling,
    Dock,
    Grid,
    Solar,
}
