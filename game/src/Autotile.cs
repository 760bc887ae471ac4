namespace TorsaTec.Game;
using System.Collections.Generic;

/// <summary>
/// Which cell of the sheet draws a cell, given only whether each of its eight
/// neighbours is walkable. A diagonal counts only when both sides next to it do.
/// </summary>
public static class Autotile
{

    /// <summary>
    /// Any mask not listed in Shapes after diagonals are dropped throws KeyNotFoundException.
    /// </summary>
    public static int Shape(int mask)
    {
        // A diagonal without both sides beside it is cleared, so 1+2 (N, NE) becomes 1.
        if ((mask & NW) != 0 && (mask & (N | W)) != (N | W)) mask &= ~NW;
        if ((mask & NE) != 0 && (mask & (N | E)) != (N | E)) mask &= ~NE;
        if ((mask & SW) != 0 && (mask & (S | W)) != (S | W)) mask &= ~SW;
        if ((mask & SE) != 0 && (mask & (E | S)) != (E | S)) mask &= ~SE;
        // Index is the sheet cell: column index % 6, row index / 6, as used by Region.
        return ShapeOf[mask];
    }
    public const int N = 1, NE = 2, E = 4, SE = 8, S = 16, SW = 32, W = 64, NW = 128;
    public const int Interior = 7;

    // Sheet order, six per row. -1 marks the cell the sheet leaves empty.
    private static readonly int[] Shapes =
    {
        E | SE | S, E | SE | S | SW | W, S | SW | W, E | S, E | W, S | W,
        N | NE | E | SE | S, N | NE | E | SE | S | SW | W | NW, N | S | SW | W | NW, N | S, 0, N | W,
        N | NE | E, N | NE | E | W | NW, N | W | NW, N | E, S, -1,
        N | E | S | SW | W | NW, N | NE | E | SE | S | W, E | S | W, E, N | E | S | W, W,
        N | E | SE | S | SW | W, N | NE | E | S | W | NW, N | E | W, N | E | S, N, N | S | W,
        N | NE | E | S | SW | W | NW, N | NE | E | SE | S | W | NW, N | NE | E | S, N | S | W | NW, E | S | SW | W, E | SE | S | W,
        N | E | SE | S | SW | W | NW, N | NE | E | SE | S | SW | W, N | E | SE | S, N | S | SW | W, N | E | W | NW, N | NE | E | W,
        N | E | SE | S | W, N | E | S | SW | W, N | NE | E | S | W, N | E | S | W | NW, N | NE | E | S | SW | W, N | E | SE | S | W | NW,
    };

    private static readonly Dictionary<int, int> ShapeOf = new();
    static Autotile()
    {
        // If a mask appeared twice, the later cell would win; -1 is skipped so it never maps.
        for (int i = 0; i < Shapes.Length; i++)
            if (Shapes[i] >= 0)
                ShapeOf[Shapes[i]] = i;
    }
}
