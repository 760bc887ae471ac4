/*
 * Three fail tones, running Fine, Warn, Bad; Fine is the default.
 */
namespace TorsaTec.Game;

public enum FailTone
{
    Fine,
    Warn,
    Bad
}
