/*
 * Scatters billboard cards around a center raised 0.75 r above the anchor, forming a wide,
 * flattened dome.
 */
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Props;

/// <summary>Bush clumps built from randomly placed billboard cards.</summary>
public static class Bushes
{
	public static void Berry(Surface s, Rng rng, Vector3 at, float r = 0.6f, int cards = 26, bool berries = true)
	{
		var c = at + new Vector3(0, r * 0.75f, 0);
		for (int i = 0; i < cards; i++)
		{
			var dir = Shapes.Norm(rng.Normal3());
			// Folding Y upward keeps cards above center: Y = -0.5 becomes 0.45.
			dir.Y = MathF.Abs(dir.Y) * 0.8f + 0.05f;
			var p = c + dir * r * MathF.Sqrt((float)rng.Uniform(0.45, 1.0)) * new Vector3(1.15f, 0.8f, 1.15f);
			var normal = Shapes.Norm((p - c) / r + new Vector3(0, 0.35f, 0));
			var d = (p - c).Length() / r;
			// Cards nearer than 0.7 r lower that parameter from 0.5; d = 0.5 gives 0.47.
			Shapes.BillboardCard(s, p, r * (float)rng.Uniform(0.75, 0.95), rng.Uniform(-0.4, 0.4), UvRect.Cell(rng.Int(0, 4), 4),
				normal, 0.5f - 0.15f * MathF.Max(0, 0.7f - d), 0.5f, berries ? 0.5f : 0);
		}
	}
}
