using Godot;

namespace TorsaTec.Game;

public static partial class SignatureMotifs
{
    /// A ribbon of wind: a long S-curve with a lighter inner stroke.
    private static void Ribbon(Pen p, Vector2 at, float s, float turn, int seed)
    {
        var pts = new Vector2[7];
        for (int i = 0; i < pts.Length; i++)
        {
            float k = i / (pts.Length - 1f);
            pts[i] = Pt(at, s, turn, -1f + 2f * k, 0.35f * Mathf.Sin(k * Mathf.Tau + seed));
        }
        p.Path(pts, Width(s, 0.2f, 2.5f), p.Fill, rim: true);
        p.Path(pts[1..^1], Width(s, 0.08f, 1f), p.Light, rim: false);
    }

    /// A flame: a tongue with a flickering tip and a light core.
    private static void Flame(Pen p, Vector2 at, float s, float turn, int seed)
    {
        // The tip leans a little either way, by seed.
        float lean = 0.25f * (seed % 3 - 1);
        p.Poly(Shape(at, s, turn, -0.55f, 0.5f, -0.45f, -0.1f, lean, -1.05f, 0.45f, -0.1f, 0.55f, 0.5f, 0f, 0.75f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn, -0.25f, 0.45f, lean * 0.5f, -0.45f, 0.25f, 0.45f), p.Light, rim: false);
    }

    /// A sun: a disc with eight short rays.
    private static void Sun(Pen p, Vector2 at, float s, float turn, int seed)
    {
        for (int i = 0; i < 8; i++)
        {
            var d = Vector2.Right.Rotated(turn + i * Mathf.Pi / 4f) * s;
            p.Line(at + d * 0.65f, at + d, Width(s, 0.14f, 2f), p.Fill, rim: true);
        }
        p.Disc(at, s * 0.5f, p.Fill, rim: true);
        p.Disc(at, s * 0.3f, p.Light, rim: false);
    }

    /// A clod of earth: a lumpy chunk with a lighter face.
    private static void Clod(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn + seed * 0.7f, -0.6f, -0.2f, -0.2f, -0.6f, 0.45f, -0.45f, 0.65f, 0.15f, 0.2f, 0.55f, -0.45f, 0.4f), p.Fill, rim: true);
        p.Poly(Shape(at, s, turn + seed * 0.7f, -0.35f, -0.2f, -0.1f, -0.4f, 0.3f, -0.3f, 0.1f, 0f), p.Light, rim: false);
    }

    /// A coin: a disc with a rim, a stamped mark and a glint.
    private static void Coin(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Disc(at, s * 0.6f, p.Fill, rim: true);
        p.Ring(at, s * 0.45f, Width(s, 0.08f, 1f), p.Light, rim: false);
        p.Line(Pt(at, s, turn, 0f, -0.22f), Pt(at, s, turn, 0f, 0.22f), Width(s, 0.1f, 1f), p.Light, rim: false);
        p.Disc(Pt(at, s, turn, -0.25f, -0.25f), s * 0.08f, Colors.White, rim: false);
    }

    /// A tongue: a long curled lick with a darker middle line.
    private static void Tongue(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, -1f, -0.2f, 0.5f, -0.3f, 0.95f, 0f, 0.5f, 0.3f, -1f, 0.2f), p.Fill, rim: true);
        p.Line(Pt(at, s, turn, -0.8f, 0f), Pt(at, s, turn, 0.4f, 0f), Width(s, 0.06f, 1f), p.Light, rim: false);
    }

    /// A fist: a rounded block of knuckles with a thumb across it.
    private static void Fist(Pen p, Vector2 at, float s, float turn, int seed)
    {
        p.Poly(Shape(at, s, turn, -0.55f, -0.45f, 0.5f, -0.45f, 0.6f, 0.35f, -0.5f, 0.45f), p.Fill, rim: true);
        for (int i = 0; i < 4; i++)
            p.Disc(Pt(at, s, turn, -0.4f + 0.27f * i, -0.45f), s * 0.16f, p.Fill, rim: true);
        p.Line(Pt(at, s, turn, -0.45f, 0.05f), Pt(at, s, turn, 0.25f, 0.05f), Width(s, 0.16f, 2f), p.Light, rim: false);
    }
}
