/*
 * Three markup kinds: Text, Arg and Link, with Text the zero value.
 */
namespace TorsaTec.Game;

public enum MarkupKind
{
    Text,
    Arg,
    Link
}
