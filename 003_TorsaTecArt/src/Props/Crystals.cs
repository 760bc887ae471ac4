/*
 * Places n crystals near the anchor, each a hexagonal prism along a jittered, mostly upward axis,
 * capped by a six-triangle pyramid.
 */
using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Props;

/// <summary>Small glowing crystal clusters: hexagonal prisms with pointed tips, their bases slightly sunk below the anchor.</summary>
public static class Crystals
{
	public static void Cluster(Surface s, Rng rng, Vector3 at, int n = 5, float size = 0.7f)
	{
		Span<Vector3> top = stackalloc Vector3[6], outer = stackalloc Vector3[6];
		for (int i = 0; i < n; i++)
		{
			// Scaling Up by 1.6 before adding noise keeps the tilt modest.
			var axis = Shapes.Norm(Shapes.Up * 1.6f + rng.Normal3(0.6));
			float len = size * (float)rng.Uniform(0.6, 1.3), rad = len * 0.18f;
			var (e1, e2) = Shapes.Frame(axis);
			var baseD = at + new Vector3((float)rng.Normal(0, 0.12), -rad, (float)rng.Normal(0, 0.12));
			for (int j = 0; j < 6; j++) { float a = j * MathF.PI / 3; outer[j] = baseD + (e1 * MathF.Cos(a) + e2 * MathF.Sin(a)) * rad; top[j] = outer[j] + axis * len; }
			// Apex sits 1.6 rad beyond the top ring along the axis.
			var apex = baseD + axis * (len + rad * 1.6f);
			for (int j = 0; j < 6; j++)
			{
				int k = (j + 1) % 6;
				// Alternate sides take 0.15 and 0.35 for that argument.
				Shapes.Facet(s, new[] { outer[j], outer[k], top[k], top[j] }, 0.15f + 0.2f * (j % 2), mat: 0.55f);
				Shapes.Facet(s, new[] { top[j], top[k], apex }, 0.72f, mat: 0.55f);
			}
		}
	}
}
