using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The stages' shared drawing helpers (spec §36.6).
/// </summary>
public abstract partial class StagePiece
{
    protected static readonly string[] Onlookers = ["0025", "0039", "0052", "0054", "0035", "0183", "0016", "0043", "0060", "0194", "0079", "0172", "0175", "0133", "0187", "0191", "0216", "0311", "0312", "0417"];

    private static readonly Dictionary<string, Texture2D> Textures = [];

    protected static void DrawProp(CanvasItem c, string name, Vector2 feet, int scale = S, Color? tint = null)
    {
        // Each texture is loaded once and cached by name for the rest of the run.
        if (!Textures.TryGetValue(name, out var t)) { Textures[name] = t = GD.Load<Texture2D>("res://content/camp/props/" + name + ".png"); }
        var size = t.GetSize() * scale;
        // The feet point is the prop's bottom centre, which is snapped to the grid.
        c.DrawTextureRect(t, new Rect2(StagePixels.Grid(feet - new Vector2(size.X / 2, size.Y)), size), false, tint ?? Colors.White);
    }

    /// <summary>A pixel-look pen for the stage's flat drawing (spec §36.6).</summary>
    protected static PixelPen Pen(CanvasItem c) => StagePixels.Pen(c);

    /// <summary>A point snapped to the stage's pixel grid (spec §36.6).</summary>
    protected static Vector2 Grid(Vector2 at) => StagePixels.Grid(at);

    /// <summary>A point given in stage pixels, scaled to the screen (spec §36.6).</summary>
    protected static Vector2 At(float x, float y) => new(x * S, y * S);

    /// <summary>The sprite row a mon shows while facing a point (spec §36.5).</summary>
    protected static int Facing(CampMon m, Vector2 to) => CampMon.FacingRow(to - m.Position);

    /// <summary>The dress stage's busy edge (spec §36.6): a string of bunting held at both ends, its flags waving.</summary>
    protected static void Bunting(CanvasItem c, Vector2 a, Vector2 b, float sag, double t)
    {
        // A parabola sag: zero at both ends and the full sag value at the middle, for example sag
        // 20 gives 20 px at u = 0.5.
        static Vector2 Pt(float u, Vector2 a, Vector2 b, float sag) => a.Lerp(b, u) + new Vector2(0, sag * 4 * u * (1 - u));
        var pen = Pen(c);
        var cols = new[] { new Color("e8384f"), new Color("ffd23f"), new Color("2fa4ff"), new Color("ffffff"), new Color("3bb273") };
        StagePixels.Strokes(pen, Enumerable.Range(0, 21).Select(i => Pt(i / 20f, a, b, sag)).ToArray(), new Color("5a4a3a"), 3f, false);
        // About one flag per 46 px of span, never fewer than 4.
        var flags = Math.Max(4, (int)(a.DistanceTo(b) / 46f));
        for (var i = 0; i < flags; i++)
        {
            // Each flag takes the middle 70% of its share of the string, leaving gaps between
            // flags.
            var u = (i + 0.15f) / flags;
            var v = (i + 0.85f) / flags;
            var p = Pt(u, a, b, sag);
            var q = Pt(v, a, b, sag);
            // The phase offset per index makes neighbouring flags wave out of step.
            var wave = 4 * Mathf.Sin((float)t * 6 + i);
            var low = (p + q) / 2 + new Vector2(wave, 30);
            StagePixels.Poly(pen, [p, q, low], cols[i % cols.Length]);
        }
    }
}
