using Godot;

namespace TorsaTec.Game
{
	// One dependency-free stroke on top of the cell's own label (so the cell renderer
	// stays untouched): CampPip is the small ◆ tier-ladder pip and CampDashes the ╌
	// last-branch dashes. The marks draw themselves instead of using rotated ColorRects.
	public partial class CampPip : Control
	{
		public Color Color = Colors.White;
		public bool Hollow;

		public override void _Ready()
		{
			// Ignore lets clicks pass through to the cell underneath.
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Draw()
		{
			Vector2 c = Size / 2f;
			// At 0.42 of the half-short side the points stay inside the control, leaving room for
			// the 2px hollow outline.
			float r = Mathf.Min(Size.X, Size.Y) * 0.42f;
			Vector2[] v = { c + new Vector2(0f, -r), c + new Vector2(r, 0f), c + new Vector2(0f, r), c + new Vector2(-r, 0f) };
			if (Hollow)
			{
				// last-branch marker, not a ladder pip: outline, no fill
				DrawPolyline(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Append(v, v[0])), Color, 2.0f, true);
				return;
			}
			DrawColoredPolygon(v, Color);
		}
	}

	public partial class CampDashes : Control
	{
		public override void _Ready()
		{
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Draw()
		{
			float y = Size.Y / 2f;
			DrawDashedLine(new Vector2(8, y), new Vector2(Size.X - 8, y), new Color("34468f"), 2.0f, 6.0f, true);
		}
	}

	internal static class CampRowLook
	{
		// one ribbon hue per tier band
		public static readonly Godot.Color[] Bands = { new("e8384f"), new("f5902a"), new("f7d038"), new("5ec24a"), new("3b8ff0"), new("8a5cf6") };

		// flat camp card: surface fill, rounded corners, a colored edge on one side
		// and a dark drop shadow
		public static StyleBoxFlat Card(Godot.Color edge, bool on, int edgeWidth = 4,
				int padX = 10, int padY = 6, Godot.Side side = Godot.Side.Bottom)
		{
			int r = CareerTheme.Skin.Radius;
			var box = new StyleBoxFlat {
				BgColor = on ? CareerTheme.WindowFill : CareerTheme.Skin.Light ? new Godot.Color("f3f5f9") : CareerTheme.FrameMid.Darkened(0.3f),
				CornerRadiusTopLeft = r, CornerRadiusTopRight = r,
				CornerRadiusBottomLeft = r, CornerRadiusBottomRight = r,
				ContentMarginLeft = padX, ContentMarginRight = padX,
				ContentMarginTop = padY, ContentMarginBottom = padY,
				ShadowColor = new Godot.Color(0, 0, 0, CareerTheme.Skin.Light ? 0.22f : 0.5f),
				ShadowSize = 5, ShadowOffset = new Vector2(0, 3),
				AntiAliasing = true,
				BorderColor = edge
			};
			box.SetBorderWidth(side, edgeWidth);
			// the edge rides its own side, content held to the body margin
			// (the border is background geometry, not content)
			box.SetContentMargin(side, box.GetContentMargin(side) + edgeWidth);
			return box;
		}

		// the tier click target — every camp button, sized by k
		public static StyleBoxFlat Button(Godot.Color edge, bool on, bool picked, float k = 1f)
		{
			// At k = 1 the radius is 14 and the top border 7; both round to whole pixels.
			int r = Mathf.RoundToInt(14 * k);
			int v = Mathf.RoundToInt(7 * k);
			var box = new StyleBoxFlat {
				BgColor = on ? CareerTheme.WindowFill : CareerTheme.Skin.Light ? new Godot.Color("eef1f6") : CareerTheme.FrameMid.Darkened(0.3f),
				// pads 10 wide / 6 top / 7 bottom; the top border's share rides the top pad
				ContentMarginLeft = Mathf.Round(10 * k), ContentMarginRight = Mathf.Round(10 * k),
				ContentMarginTop = Mathf.Round(6 * k) + v, ContentMarginBottom = Mathf.Round(7 * k),
				AntiAliasing = true,
				// selected: accent edge, widened to the cue width
				BorderColor = picked ? CareerTheme.Accent : edge,
				// dark drop shadow under every button; selected gets a deeper, stronger one
				ShadowColor = new Godot.Color(0.12f, 0.16f, 0.27f, picked ? 0.3f : 0.22f),
				ShadowSize = picked ? Mathf.RoundToInt(8 * k) : 1,
				ShadowOffset = new Vector2(0, picked ? 10 * k : 5 * k)
			};
			box.SetCornerRadiusAll(r);
			if (picked) box.SetBorderWidthAll(Mathf.RoundToInt(4 * k));
			// This runs after SetBorderWidthAll, so a picked button still gets the thinner top of
			// v; the top content margin already adds v for it.
			box.SetBorderWidth(Side.Top, v);
			return box;
		}

		public static void Bolt(CanvasItem ci, Vector2 at, float h, Godot.Color c)
		{
			// the bolt outline: six points inside a 12x17 design box, scaled to height h
			var pts = new[] { new Vector2(7.5f, 0f), new Vector2(0, 10), new Vector2(4.6f, 10), new Vector2(3.6f, 17), new Vector2(12, 6.4f), new Vector2(7.2f, 6.4f) };
			// Example: h = 34 gives s = 2, so the 12x17 box becomes 24x34 from its top-left corner
			// at.
			float s = h / 17f; // design glyph height is 17px
			for (int i = 0; i < pts.Length; i++) pts[i] = at + pts[i] * s;
			ci.DrawColoredPolygon(pts, c);
		}

		public static void Ring(CanvasItem ci, Rect2 r, Godot.Color c, float width)
		{
			var box = new StyleBoxFlat {
				DrawCenter = false, BorderColor = c, AntiAliasing = true
			};
			// Border widths are whole pixels, so a fractional width rounds up rather than
			// vanishing.
			box.SetBorderWidthAll((int)System.Math.Ceiling(width));
			box.SetCornerRadiusAll(CareerTheme.Skin.Radius + 3);
			// Grows past the rect by width + 1 so the ring sits outside the target, not over it.
			ci.DrawStyleBox(box, r.Grow(width + 1));
		}

		// pulsing rainbow rim: fading glow rings outside, then the rim itself
		public static void Rainbow(CanvasItem ci, Rect2 r, float t, float width = 4f, float glow = 9f)
		{
			// the card's own corner radius so the rim hugs the rounded corners
			float r0 = CareerTheme.Skin.Radius;
			// Pulse swings between 0.5 and 1.0, about half a cycle per second of t.
			float pulse = 0.75f + 0.25f * Mathf.Sin(t * 3.2f);
			float band = width * 0.5f + 1.5f;
			// Glow rings run from the outermost (h = glow/3, so 3 for the default 9) inward to h =
			// 1, each 3px closer and brighter by 1/h, so the inner ones draw last and land on top.
			for (int h = (int)(glow / 3.0f); h >= 1; h--)
			{
				// With the default width 4, band is 3.5 and ring h sits at 3.5 + 2 + 3h - 1.5, so
				// 7 for h = 1 and 13 for h = 3, always clear of the rim itself.
				float e = band + width * 0.5f + h * 3 - 1.5f;
				CareerRainbowLook.DrawRing(ci, r.Grow(e), r0 + e, 3.4f, -t * 0.35f, pulse * 0.7f / h);
			}
			CareerRainbowLook.DrawRing(ci, r.Grow(band), r0 + band, width, -t * 0.35f);
		}
	}
}
