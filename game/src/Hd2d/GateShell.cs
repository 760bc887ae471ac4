using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Builds a painted box of faces one quad at a time into <see cref="To"/>. Positions are in texels
/// (24 to a world unit) in the shell's own frame; each face reads its colours through a paint, which
/// gives the sheet pixel for a corner.
/// </summary>
internal abstract class Shell
{
    public List<(Vector3, Vector3, Vector2)> To;
    public Vector2I Strip;
    public Vector2I Front;

    /// <summary>Where a texel of the shell's frame lands in the world.</summary>
    protected abstract Vector3 Place(Vector3 p);

    /// <summary>The normal turned into the world.</summary>
    protected virtual Vector3 Turn(Vector3 n) => n;

    /// <summary>The rows of the shell's pictures, counted down from this height.</summary>
    protected abstract float Height { get; }

    /// <summary>One quad from <paramref name="origin"/> along <paramref name="u"/> and <paramref name="v"/>.</summary>
    public void Face(Vector3 normal, Func<Vector3, Vector2> paint, Vector3 origin, Vector3 u, Vector3 v)
    {
        var corners = new[] { origin, origin + u, origin + u + v, origin + v };
        foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
            To.Add((Place(corners[i]), Turn(normal), paint(corners[i]) / Hd2dTerrain.ShellSheet));
    }

    /// <summary>Column <paramref name="k"/> of the strip, row by height.</summary>
    public Func<Vector3, Vector2> Column(int k) => p => Strip + new Vector2(k + 0.5f, Row(p.Y));

    /// <summary>A flat cap in strip column <paramref name="k"/>, its top row.</summary>
    public Func<Vector3, Vector2> Cap(int k) => _ => Strip + new Vector2(k + 0.5f, 0.5f);

    /// <summary>A window's reveal in strip column <paramref name="k"/>, row by height.</summary>
    public Func<Vector3, Vector2> Reveal(int k) => Column(k);

    protected float Row(float y) => Mathf.Clamp(Height - y, 0.5f, Height - 0.5f);
}

/// <summary>A gatehouse: a front and two ends standing on the course wall, its parapet and top.</summary>
internal sealed class GateShell : Shell
{
    public Vector2I End;
    /// <summary>The parapet's top, in texels over the foot.</summary>
    public float Top;
    public Vector3 Origin;
    public Basis Basis = Basis.Identity;
    /// <summary>The parapet's outline in the gate's frame.</summary>
    public float X0, X1, Z0, Z1;

    protected override float Height => Hd2dTerrain.GateTall;
    protected override Vector3 Place(Vector3 p) => Origin + Basis * (p * Hd2dTerrain.U);
    protected override Vector3 Turn(Vector3 n) => Basis * n;

    /// <summary>The front picture, across from its left edge and down from the top.</summary>
    public Vector2 FrontUv(float across, float y) => Front + new Vector2(across, Row(y));

    /// <summary>The end picture, across from its near edge and down from the top.</summary>
    public Vector2 EndUv(float across, float y) => End + new Vector2(across, Row(y));

    /// <summary>
    /// A wall from <paramref name="start"/> running <paramref name="run"/> texels along
    /// <paramref name="along"/> and <paramref name="height"/> up, cut into bands at the notches.
    /// </summary>
    public void Side(Vector3 start, Vector3 along, Vector3 normal, float run, float height, Func<float, float, Vector2> uv, float[] notches)
    {
        var cuts = new List<float> { 0f };
        foreach (float n in notches) if (n > 0 && n < height) cuts.Add(n);
        cuts.Add(height);
        cuts.Sort();
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            float y0 = cuts[i], y1 = cuts[i + 1];
            Face(normal, p => uv((p - start).Dot(along), p.Y), start + new Vector3(0, y0, 0), along * run, new Vector3(0, y1 - y0, 0));
        }
    }

    /// <summary>
    /// The parapet's top between insets <paramref name="from"/> and <paramref name="to"/>, in strip
    /// column <paramref name="column"/>: a ring of four flat faces.
    /// </summary>
    public void Band(int from, int to, int column)
    {
        float w = to - from;
        var paint = Cap(column);
        Face(Vector3.Up, paint, new Vector3(X0 + from, Top, Z0 + from), new Vector3(X1 - X0 - 2 * from, 0, 0), new Vector3(0, 0, w));
        Face(Vector3.Up, paint, new Vector3(X0 + from, Top, Z1 - to), new Vector3(X1 - X0 - 2 * from, 0, 0), new Vector3(0, 0, w));
        Face(Vector3.Up, paint, new Vector3(X0 + from, Top, Z0 + to), new Vector3(w, 0, 0), new Vector3(0, 0, Z1 - Z0 - 2 * to));
        Face(Vector3.Up, paint, new Vector3(X1 - to, Top, Z0 + to), new Vector3(w, 0, 0), new Vector3(0, 0, Z1 - Z0 - 2 * to));
    }
}
