/*
 * Prerenders the fixed backdrops of both shots into textures. Bake first sets the close view's
 * design origin and the stage origin, because every later coordinate depends on them. BakeClose
 * and BakeStage then paint sky, tree line, buildings and perspective ground into Pic buffers and
 * turn each buffer into a texture. PaintClose and PaintStage later blit these textures with a
 * vertical lift or with horizontal parallax, so Bake must run before either paint call. Pic
 * records which pixels were written, so only painted pixels reach a texture and later passes can
 * test for gaps.
 */
namespace TorsaTec.Game;

using System;
using System.Linq;
using Godot;
using TorsaTec.Sim;

public sealed partial class DreepyDartsScene
{
	/// <summary>
	/// Row-scale thresholds for GroundAt, in units of s = (row + .5) / rows-per-unit. Rows below
	/// Far are grass, then comes an edge line Line deep, then asphalt with a centre dash band at
	/// Centre ± CentreHalf, then another edge line at Near, then grass again.
	/// </summary>
	static readonly Bands CloseBands = new(.1f, .05f, .62f, .035f, 1.42f);
	static readonly Bands StageBands = new(.25f, .035f, 1.07f, .022f, 1.84f);
	BattleSprite _empty;
	Vector2I _v1, _o2;
	int _width2, _height2, _rows1;
	Vector2 _c0;
	ImageTexture _far1, _ground1, _sky2, _far2, _mid2, _ground2;
	Dart[] _darts = [];

	public override void Bake(Vector2I cells)
	{
		_v1 = CloseCells(cells);
		// Centres a 160 by 90 design frame in the close view, which is one cell larger on each
		// side. For example, with _v1 = (238, 134) and texel 6, Close(160) = 213 and Close(90) =
		// 120, so _c0 = (13, 8).
		_c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90)) / 2f));
		BakeClose();
		_o2 = LayoutAt(cells);
		_width2 = cells.X + 4;
		_height2 = cells.Y + 4;
		BakeStage();
	}
	void BakeClose()
	{
		var width = _v1.X + 2;
		var rows = _v1.Y + 2;
		var horizon = (int)Close(0, HorizonC).Y;
		var far = new Pic(width, rows);
		Sky(far, horizon, Close(134, 0).X, Close(7), Close(70));
		TreeLine(far, horizon, Close(5), -_c0.X, 3);
		Tower(far, Close(112, 0).X, horizon, Close(40), Close(2));
		Hangar(far, Close(-8, 0).X, Close(54, 0).X, horizon, Close(22), 5);
		for (var x = 0; x < width; x += Close(9)) far.Box(x, horizon - Close(3), x + Math.Max(1, Close(1)), horizon + 1, ShedDark);
		// Dithers a half blend of ShedDark toward Mist along one row just above the horizon. This
		// runs after the posts, so it also covers them on that row.
		for (var x = 0; x < width; x++) far.Put(x, horizon - Close(2), Pic.Toward(ShedDark, Mist, .5f, x, horizon - Close(2)));
		_far1 = far.Texture();
		// Adds three rows-per-unit of spare ground below the visible part. PaintClose lifts nearer
		// rows more than far ones, so it can read further down this texture than the view height
		// alone.
		_rows1 = rows - horizon + Close(30) * 3;
		var ground = new Pic(width, _rows1);
		var s0 = Close(30);
		var v0 = Close(80, 0).X;
		for (var y = 0; y < _rows1; y++)
		{
			var s = (y + .5f) / s0;
			// Maps each column to a distance along the runway around the fixed column v0. A row at
			// scale s spreads one along unit over s pixels, so near rows show less of the runway.
			// The key-stripe band is placed at along 1000000, out of reach of this view's columns.
			for (var x = 0; x < width; x++) ground.Put(x, y, GroundAt(v0 + (x + .5f - v0) / s, s, CloseBands, x, y, 1000000));
		}
		_ground1 = ground.Texture();
	}
	void BakeStage()
	{
		var c0 = _o2;
		var horizon = c0.Y + Horizon;
		var sky = new Pic(_width2, horizon + 1);
		Sky(sky, horizon, c0.X + 268, 9, 120);
		_sky2 = sky.Texture();
		// The far picture is baked wider than the field and scrolled at a fraction of the camera's travel.
		var far = new Pic(_width2 + (int)(CamTotal * .12f) + 8, horizon + 1);
		TreeLine(far, horizon, 6, -c0.X, 11);
		_far2 = far.Texture();
		// PaintStage scrolls the mid layer by .35 of the camera travel, so this picture is padded
		// by that much plus 8 pixels.
		var mid = new Pic(_width2 + (int)(CamTotal * .35f) + 8, horizon + 1);
		var vx0 = c0.X;
		Hangar(mid, vx0 + 4, vx0 + 84, horizon, 20, 13);
		Tower(mid, vx0 + 150, horizon, 48, 1);
		Shed2(mid, (int)vx0 + 196, (int)vx0 + 262, horizon, 11);
		Hangar(mid, vx0 + 300, vx0 + 352, horizon, 14, 17);
		Shed2(mid, (int)vx0 + 368, (int)vx0 + 400, horizon, 7);
		// Draws posts every 7 pixels, then a dithered mist row that fills only pixels still unset,
		// which leaves buildings crossing that row intact.
		for (var x = 0; x < mid.W; x += 7) mid.Box(x, horizon - 3, x + 1, horizon + 1, ShedDark);
		for (var x = 0; x < mid.W; x++)
			if (mid.Get(x, horizon - 2) is null) mid.Put(x, horizon - 2, Pic.Toward(ShedDark, Mist, .4f, x, horizon - 2));
		_mid2 = mid.Texture();
		var step = 40f;
		// depth is roughly the scale of the nearest ground row. PaintStage scrolls row s by cam *
		// s, so the largest offset is about CamTotal * depth, and that sets the texture width.
		var depth = (_height2 - horizon) / step;
		var stage = new Pic(_width2 + (int)(CamTotal * depth) + 8, _height2 - horizon);
		var f0 = c0.X + 160;
		for (var y = 0; y < stage.H; y++)
		{
			var s = (y + .5f) / step;
			// Columns are measured from f0, so PaintStage's row offset of cam * s shifts every row
			// by the same cam units of along. This keeps the perspective consistent while the
			// ground scrolls.
			for (var x = 0; x < stage.W; x++) stage.Put(x, y, GroundAt((x + .5f - f0) / s, s, StageBands, x, y, CamTotal + 40));
		}
		_ground2 = stage.Texture();
	}

	public override float Flash(float t)
	{
		// Launch windows (.03 s each) are checked first, so they win over an overlapping hit
		// window (.04 s).
		foreach (var d in _darts) if (t >= d.Launch && t < d.Launch + .03f) return Bright(.12f);
		if (t >= HitA && t < HitA + .04f) return Bright(.25f);
		if (t >= HitB && t < HitB + .04f) return Bright(.2f);
		return 0;
	}

	/// <summary>
	/// A Color buffer with a written flag per pixel. Writes outside the bounds are dropped, and
	/// reads outside the bounds or of unwritten pixels return null.
	/// </summary>
	sealed class Pic
	{
		public readonly int W, H;
		readonly Color[] _px;
		readonly bool[] _set;
		/// <summary>
		/// Each value from 0 to 15 appears once, indexed by the pixel's place in a 4 by 4 tile.
		/// </summary>
		static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

		public Pic(int w, int h)
		{
			W = w;
			H = h;
			_px = new Color[w * h];
			_set = new bool[w * h];
		}
		public void Put(int x, int y, Color c)
		{
			if (x < 0 || y < 0 || x >= W || y >= H) return;
			_px[y * W + x] = c;
			_set[y * W + x] = true;
		}
		public Color? Get(int x, int y) =>
			x >= 0 && y >= 0 && x < W && y < H && _set[y * W + x] ? _px[y * W + x] : null;
		/// <summary>
		/// True on the cells of the tile whose entry is below k * 16. For example, k = .4 gives
		/// 6.4, which lights the 7 cells holding 0 to 6.
		/// </summary>
		public static bool Dither(int x, int y, float k) => k * 16 > Bayer[(y & 3) * 4 + (x & 3)];
		/// <summary>
		/// Quantises the blend to five levels (0, 1/4, 2/4, 3/4, 1) and dithers between
		/// neighbouring levels. For example, k = .6 gives 2.4 steps, so cells where Dither(.4)
		/// holds use 3/4 and the rest use 2/4.
		/// </summary>
		public static Color Toward(Color a, Color b, float k, int x, int y)
		{
			var steps = Mathf.Clamp(k, 0, 1) * 4;
			var whole = (int)steps;
			return SignatureArt.Mix(a, b, Math.Min(4, Dither(x, y, steps - whole) ? whole + 1 : whole) / 4f);
		}
		public void Box(int x0, int y0, int x1, int y1, Color c)
		{
			for (var y = y0; y < y1; y++)
				for (var x = x0; x < x1; x++) Put(x, y, c);
		}
		/// <summary>
		/// Copies only written pixels; pixels that were never set are left untouched in the Bake.
		/// </summary>
		public ImageTexture Texture()
		{
			var bake = new SignatureArt.Bake(W, H);
			for (var y = 0; y < H; y++)
				for (var x = 0; x < W; x++)
					if (_set[y * W + x]) bake.Put(x, y, _px[y * W + x]);
			return bake.Texture();
		}
	}

	readonly record struct Bands(float Far, float Line, float Centre, float CentreHalf, float Near);
}
