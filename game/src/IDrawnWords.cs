/*
 * An interface exposing a read-only list of text strings, each paired with a size.
 */
using System.Collections.Generic;

namespace TorsaTec.Game;

public interface IDrawnWords
{
    IReadOnlyList<(string Text, int Size)> Drawn { get; }
}
