using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Kit;

/// <summary>Indoor gym: door bay set centred on the door wall, parapet sign,
/// twin standing-dog statues either side.</summary>
public sealed record GymFront(float BayOfWidth = 0.40f, float BayMax = 5.4f, float BayDepth = 1.1f) : Part
{
    public const float LeafW = 1.2f, LeafH = 2.7f;

    public override void Build(Site s)
    {
        // The bay takes BayOfWidth of the wall but never exceeds BayMax. A 10-wide wall gives
        // min(4.0, 5.4) = 4.0.
        float bw = MathF.Min(s.W * BayOfWidth, BayMax);
        float h = s.WallH + 0.6f; // parapet height
        float cx = s.C.X;
        float fz = s.At.Z + BayDepth; // door plane

        // concrete platform & portal
        Surface wall = s.Surf("wall"), roof = s.Roof != null ? s.Surf(s.Roof) : s.Surf("roof"), paint = s.Surf("paint");
        // The footing reaches Sink below At.Y and 0.25 above it. Its centre is at At.Y + (0.25 -
        // Sink)/2 and its half-height is (0.25 + Sink)/2.
        Shapes.Box(s.Surf("footing"), new Vector3(cx, s.At.Y + (0.25f - s.Sink) / 2, s.At.Z + BayDepth / 2), X, Y, Z, bw / 2 + 0.08f, (0.25f + s.Sink) / 2, BayDepth / 2 + 0.08f, 0.45f);
        Shapes.Box(wall, new Vector3(cx, s.Y0 + h / 2, s.At.Z + BayDepth / 2), X, Y, Z, bw / 2, h / 2, BayDepth / 2, 0.64f);
        Shapes.Box(roof, new Vector3(cx, s.Y0 + h + 0.22f, s.At.Z + BayDepth / 2 - 0.05f), X, Y, Z, bw / 2 + 0.16f, 0.24f, BayDepth / 2 + 0.16f, 0.55f);

        // head trim & plinth
        foreach (float dx in new[] { -LeafW / 2, LeafW / 2 })
            Buildings.Panel(s.Surf("frame"), new Vector3(cx + dx, s.Y0, fz + 0.02f), X, LeafW, LeafH, 0.50f, 0.50f);
        foreach (int sgn in new[] { -1, 1 })
            Shapes.Box(paint, new Vector3(cx + sgn * (LeafW + 0.08f), s.Y0 + LeafH / 2, fz + 0.04f), X, Y, Z, 0.08f, LeafH / 2, 0.04f, 0.62f);
        Shapes.Box(paint, new Vector3(cx, s.Y0 + LeafH + 0.08f, fz + 0.04f), X, Y, Z, LeafW + 0.16f, 0.08f, 0.04f, 0.62f);
        // central seam
        Shapes.Box(paint, new Vector3(cx, s.Y0 + LeafH / 2, fz + 0.035f), X, Y, Z, 0.04f, LeafH / 2, 0.02f, 0.60f);
        // plinth
        int rows = 2;
        // Each step is half as tall as the one before it (0.25, then 0.125). It sits 0.4 further
        // forward and is wider, so the plinth steps down toward the front.
        for (int i = 0; i < rows; i++)
            Shapes.Box(s.Surf("footing"), new Vector3(cx, s.At.Y + (0.25f * (1 - i * 0.5f)) / 2, fz + 0.35f + i * 0.4f),
                X, Y, Z, LeafW + 0.45f + i * 0.2f, 0.25f * (1 - i * 0.5f) / 2, 0.35f + i * 0.05f, 0.50f - 0.04f * i);

        // === parapet sign: white field, lettering band, fans above ====
        float keyY = s.Y0 + LeafH + 0.62f;
        // When the bay is narrow, bw/2 - 0.3 can be zero or negative, and this box then has no
        // positive half-width.
        Shapes.Box(s.Surf("sign"), new Vector3(cx, keyY, fz + 0.06f), X, Y, Z, MathF.Min(bw / 2 - 0.3f, 2f), 0.38f, 0.06f, 0.5f);
        Shapes.Box(paint, new Vector3(cx, keyY, fz + 0.13f), X, Y, Z, MathF.Min(bw / 2 - 0.5f, 1.7f), 0.12f, 0.02f, 0.72f);
        // The fan is clamped to sit under the parapet top. R shrinks with the room left above the
        // sign, and when R is 0.2 or less the whole emblem is skipped.
        float fanY = MathF.Min(keyY + 1.05f, s.Y0 + h - 0.55f), R = MathF.Min(0.5f, (s.Y0 + h - keyY - 0.5f) / 2.2f);
        if (R > 0.2f)
        {
            Vector3 fc = new Vector3(cx, fanY, fz + 0.03f);
            Buildings.Fan(s.Surf("red"), fc, R, 0, MathF.PI, 10, 0.55f);
            Buildings.Fan(paint, fc, R, MathF.PI, MathF.PI * 2, 10, 0.62f);
            // band across the middle and ring on the boss
            Shapes.Box(s.Surf("door"), fc + Z * 0.01f, X, Y, Z, R, R * 0.11f, 0.01f, 0.02f);
            Buildings.Fan(s.Surf("door"), fc + Z * 0.02f, R * 0.32f, 0, MathF.PI * 2, 8, 0.02f);
            Buildings.Fan(paint, fc + Z * 0.03f, R * 0.20f, 0, MathF.PI * 2, 8, 0.7f);
        }

        // Records the door centre and full two-leaf width on the site for later use.
        s.DoorX = cx; s.DoorW = LeafW * 2;

        // secondary door bays either side of the main bay
        float extra = s.W / 2 - bw / 2 - 0.9f;
        // The cast truncates toward zero, so a wall too narrow for one 2.1-wide slot gets n = 0. A
        // negative extra also yields 0, so the loop never divides by n when n is zero.
        int n = Math.Max(0, (int)(extra / 2.1f));
        for (int i = 0; i < n; i++)
        foreach (int sgn in new[] { -1, 1 })
        {
            // Slot centres sit at (i + 0.5)/n of the free span, so n bays split it evenly. With
            // extra = 4.2 and n = 2 the offsets are 1.05 and 3.15 past the bay edge plus 0.9.
            float px = cx + sgn * (bw / 2 + 0.9f + extra * (i + 0.5f) / n);
            Buildings.Panel(s.Surf("frame"), new Vector3(px, s.Y0 + 1.10f, s.At.Z + 0.02f), X, LeafW, 1.9f, 0.5f, 0.50f);
            Shapes.Box(paint, new Vector3(px, s.Y0 + 1.05f, s.At.Z + 0.07f), X, Y, Z, 0.7f, 0.06f, 0.08f, 0.6f);
            Shapes.Box(paint, new Vector3(px, s.Y0 + 1.1f + 1.9f + 0.06f, s.At.Z + 0.04f), X, Y, Z, 0.68f, 0.06f, 0.04f, 0.6f);
        }

        // == standing-dog statues ==================================================
        foreach (int sgn in new[] { -1, 1 })
            Statue(s, new Vector3(cx + sgn * (bw / 2 + 1f), s.At.Y, s.At.Z + BayDepth + 0.6f));
    }

    /// <summary>Statue: a two-stage plinth carrying a standing dog up on
    /// its hind legs, forepaws reaching forward — same mould on both sides of the bay.</summary>
    private static void Statue(Site s, Vector3 foot)
    {
        Surface stone = s.Surf("stone"), cap = s.Surf("footing");
        Shapes.Box(cap, foot + Y * 0.45f, X, Y, Z, 0.52f, 0.45f, 0.52f, 0.48f); // two-stage plinth
        Shapes.Box(cap, foot + Y * 0.95f, X, Y, Z, 0.60f, 0.06f, 0.60f, 0.56f);

        // The torso base is placed on the top of the plinth cap. The cap's half-height of 0.06
        // about foot + 0.95 puts that top at about foot + 1.0.
        Vector3 T = foot + Y * 1.0f; // torso starts at the plinth cap
        // body stands tall on the plinth
        Shapes.Tube(stone, [T, T + Y * 0.45f, T + Y * 0.95f, T + Y * 1.25f],
            [0.44f, 0.46f, 0.34f, 0.05f], sides: 8, tone: _ => 0.4f + 0.25f * Math.Clamp((_.Y - T.Y) / 1.3f, 0f, 1f));

        // head up
        Vector3 head = T + Y * 1.20f + Z * 0.18f;
        Shapes.Tube(stone, [head - Y * 0.22f, head, head + Y * 0.20f, head + Y * 0.3f],
            [0.20f, 0.28f, 0.22f, 0.04f], sides: 8, tone: _ => 0.6f);
        // snout & nose tip stick out toward the front
        Shapes.Tube(stone, [head + Z * 0.22f + Y * 0.02f, head + Z * 0.42f + Y * 0.2f], [0.09f, 0.01f], sides: 5, tone: _ => 0.66f);
        // These are the ears, tilted outward and up from the head.
        foreach (int sgn in new[] { -1, 1 })
            Shapes.Tube(stone, [head + X * (sgn * 0.16f) + Y * 0.18f, head + X * (sgn * 0.24f) + Y * 0.42f - Z * 0.05f], [0.07f, 0.01f], sides: 5, tone: _ => 0.62f);

        // forepaws reach forward
        foreach (int sgn in new[] { -1, 1 })
            Shapes.Tube(stone, [T + X * (sgn * 0.38f) + Y * 0.70f + Z * 0.08f, T + X * (sgn * 0.50f) + Y * 0.45f + Z * 0.25f], [0.11f, 0.07f], sides: 5, tone: _ => 0.5f);
    }
}
