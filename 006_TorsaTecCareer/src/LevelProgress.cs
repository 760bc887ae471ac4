/*
 * Holds level and experience totals; ToNext is experience still needed, zero when NextExp is zero.
 */
using System;

namespace TorsaTec.Career;

public sealed record LevelProgress(int Level, int Exp, int LevelExp, int NextExp, int MaxLevel)
{
    public int ToNext => NextExp == 0 ? 0 : Math.Max(0, NextExp - Exp);
}
