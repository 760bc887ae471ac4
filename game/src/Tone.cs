/*
 * Four tones: Plain, Good, Bad and Dim, Plain being the default.
 */
namespace TorsaTec.Game;

public enum Tone
{
    Plain,
    Good,
    Bad,
    Dim
}
