using System;
using System.Collections.Generic;

using TorsaTec.Sim;

namespace TorsaTec.Career;

/// <summary>One rival's arc line: the forms along the line, the
/// distance grades they enter with, their racer grades, how far their
/// last win edged their runner-up, their course gap and their goals.
/// <see cref="FormAt"/> clamps the step to the first and last form.</summary>
public sealed record RivalLine(
    string Name, string Line, IReadOnlyList<string> Forms,
    DistanceGrades Grades, DistanceGrades Racer, int Edged = 0, int CourseGap = 0,
    int Goals = 0)
{
    /// <summary>
    /// A negative step gives the first form and a step past the end gives the last, so a rival who
    /// keeps advancing stays in their final form. With three forms, step 5 gives Forms[2]. An empty
    /// Forms list makes the upper bound -1, below the lower bound of 0, so Math.Clamp throws
    /// ArgumentException before any index is read.
    /// </summary>
    public string FormAt(int step) => Forms[Math.Clamp(step, 0, Forms.Count - 1)];
}

/// <summary>One move a rival awaits, at the trainer turn it comes due.</summary>
public sealed record RivalMove(string Key, int Turn);

/// <summary>A rival as the current step finds them: their arc line,
/// the species and level for this step, their traits, whether they are
/// shiny, and the moves of their arc with the turns they come due.</summary>
public sealed record RivalNow(
    RivalLine Line, string Species, int Level, int Step,
    Traits Traits, bool Shiny, IReadOnlyList<RivalMove> Moves);

/// <summary>A rival as the roster card shows them: their build, the
/// species name, their stats and total, their moves and newly learned
/// moves, how far along their arc, and their win-loss.</summary>
public sealed record RivalCard(
    string Name, string Species, string SpeciesName, int Level, bool Shiny,
    StatBlock Stats, int Total, IReadOnlyList<string> Moves,
    IReadOnlyList<string> NewMoves, int Index, int Wins, int Losses);
