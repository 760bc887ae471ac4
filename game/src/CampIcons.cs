using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Small bold camp-menu icons, drawn as flat untextured shapes in a single
/// colour with DrawColoredPolygon, DrawRect and DrawCircle. Nothing is
/// rasterised, so every icon stays legible at any rendered size.
/// Each icon is authored top-left at 24x24 and centred on the requested size.
/// </summary>
internal static class CampIcons
{
	/// <summary>
	/// Draws one icon centred on center, scaled so the 24-unit grid spans size; behind must match
	/// the surface colour for Rest to read.
	/// </summary>
	public static void Draw(CanvasItem ci, CampIcon icon, Vector2 center,
		float size, Color c, Color behind)
	{
		// Grid-to-pixel scale, e.g. size 48 gives k 2, so grid point (6,20) lands 12,40 pixels
		// from o.
		float k = size / 24f;
		// Top-left of the scaled grid, placing grid point (12,12) exactly on center.
		Vector2 o = center - new Vector2(12f, 12f) * k;
		switch (icon)
		{
			// Train: a pair of weights joined by a bar.
			case CampIcon.Train:
				Poly(new[] { 2f, 10f, 4f, 10f, 4f, 8f, 7f, 8f,
					7f, 16f, 4f, 16f, 4f, 14f, 2f, 14f });
				Poly(new[] { 22f, 10f, 20f, 10f, 20f, 8f, 17f, 8f,
					17f, 16f, 20f, 16f, 20f, 14f, 22f, 14f });
				Bar(7f, 11f, 17f, 13f);
				break;
			// Rest: a crescent, cut out of a disc with the background colour.
			case CampIcon.Rest:
				ci.DrawCircle(At(11.5f, 12.5f), 9.2f * k, c);
				// Painting over part of the first disc with behind leaves a crescent, so it is
				// only correct on a plain background of that colour.
				ci.DrawCircle(At(16.6f, 8.2f), 7.6f * k, behind);
				break;
			// Picnic: a food bowl with two shapes above its rim.
			case CampIcon.Picnic:
				Poly(new[] { 4f, 9f, 20f, 9f, 18f, 20f, 6f, 20f });
				Poly(new[] { 8f, 3.6f, 10.4f, 8f, 8.2f, 8f, 6.4f, 4.6f });
				Poly(new[] { 16f, 3.6f, 17.6f, 4.6f, 15.8f, 8f, 13.6f, 8f });
				break;
			// Skills: a five-point star.
			case CampIcon.Skills:
				Poly(new[] { 12f, 2f, 15f, 8.5f, 22f, 9.3f, 16.8f, 14.1f,
					18.2f, 21.1f, 12f, 17.6f, 5.8f, 21f, 7.2f, 14f,
					2f, 9.3f, 9f, 8.5f });
				break;
			// Races: a pennant on a pole.
			case CampIcon.Races:
				Bar(5f, 2f, 7f, 22f);
				Poly(new[] { 8f, 3f, 19f, 3f, 16.5f, 7f, 19f, 11f, 8f, 11f });
				break;
			// Back: a left-pointing chevron.
			case CampIcon.Back:
				Poly(new[] { 15.5f, 4f, 7.5f, 12f, 15.5f, 20f, 17.3f, 18.2f,
					11.1f, 12f, 17.3f, 5.8f });
				break;
			// Center: a plus sign.
			case CampIcon.Center:
				Bar(9f, 3f, 15f, 21f);
				Bar(3f, 9f, 21f, 15f);
				break;
		}
		return;

		Vector2 At(float x, float y) => o + new Vector2(x, y) * k;
		void Poly(float[] xy)
		{
			// Pairs are read as x,y; an odd trailing value is dropped.
			var pts = new Vector2[xy.Length / 2];
			for (int i = 0; i < pts.Length; i++)
				pts[i] = At(xy[2 * i], xy[2 * i + 1]);
			ci.DrawColoredPolygon(pts, c);
		}
		void Bar(float x0, float y0, float x1, float y1)
			=> ci.DrawRect(new Rect2(At(x0, y0), new Vector2(x1 - x0, y1 - y0) * k), c);
	}
}
