using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>A hall along the course: its front of piers and bays, its ends and its top, on the hall's foot.</summary>
internal sealed class HallShell : Shell
{
    public Hd2dTerrain.Hall Hall;
    /// <summary>The ground the hall stands on, and the line its front stands on.</summary>
    public float Foot, Z0;
    /// <summary>Where the front's picture changes along the hall, in course texels, sorted as added.</summary>
    public List<float> Cuts = new();

    protected override float Height => 312f;
    protected override Vector3 Place(Vector3 p) => new(p.X * Hd2dTerrain.U, Foot + p.Y * Hd2dTerrain.U, Z0 + p.Z * Hd2dTerrain.U);

    /// <summary>The front picture of the bay whose pier starts at <paramref name="x0"/>.</summary>
    public Func<Vector3, Vector2> BayAt(float x0) => p => Front + new Vector2(Mathf.Clamp(p.X - x0, 0.5f, 191.5f), Row(p.Y));

    /// <summary>Calls <paramref name="lay"/> for each run between the cuts inside [from, to].</summary>
    public void Region(float from, float to, Action<float, float> lay)
    {
        var marks = new List<float> { from };
        foreach (float c in Cuts) if (c > from && c < to) marks.Add(c);
        marks.Add(to);
        marks.Sort();
        for (int i = 0; i + 1 < marks.Count; i++)
            if (marks[i + 1] > marks[i]) lay(marks[i], marks[i + 1]);
    }

    /// <summary>The front's cornice over the arcade and the roof over the hall's depth, from a to b.</summary>
    public void Wall(float a, float b)
    {
        Face(Vector3.Back, Column(5), new Vector3(a, Hd2dTerrain.HallArcade, 0), new Vector3(b - a, 0, 0), new Vector3(0, Height - Hd2dTerrain.HallArcade, 0));
        Face(Vector3.Up, Cap(6), new Vector3(a, Height, -48), new Vector3(b - a, 0, 0), new Vector3(0, 0, 48));
    }
}

/// <summary>One pier of a hall and the bay after it.</summary>
internal sealed class HallPier
{
    public HallShell Shell;
    /// <summary>The pier's centre, in course texels.</summary>
    public float C;
    /// <summary>The bay's picture.</summary>
    public Func<Vector3, Vector2> Bay;

    /// <summary>The bay's sill and head, the frame round its glazing, from a to b.</summary>
    public void Glaze(float a, float b)
    {
        Shell.Face(Vector3.Up, Shell.Cap(4), new Vector3(a, 10, -10), new Vector3(b - a, 0, 0), new Vector3(0, 0, 10));
        Shell.Face(Vector3.Down, Shell.Cap(2), new Vector3(a, Hd2dTerrain.HallArcade, -10), new Vector3(b - a, 0, 0), new Vector3(0, 0, 10));
    }
}

/// <summary>One course of a bay's back wall, between two rows.</summary>
internal sealed class HallCourse
{
    public HallPier Pier;
    public int Y0, Y1;

    /// <summary>The course's stretch of the bay's back wall, from a to b, in the bay's own picture.</summary>
    public void Lay(float a, float b)
        => Pier.Shell.Face(Vector3.Back, Pier.Bay ?? Pier.Shell.BayAt(Pier.C - 10f), new Vector3(a, Y0, -10), new Vector3(b - a, 0, 0), new Vector3(0, Y1 - Y0, 0));
}
