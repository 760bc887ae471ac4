/*
 * Holds the close-view scale helpers, the sound cue list and the pixel painters used when baking.
 * Close converts design units into close-view pixels for the current look. Sky, TreeLine, Hangar,
 * Tower and Shed2 draw layered shapes into a Pic, where later writes overwrite earlier ones, so
 * call order sets what is in front. GroundAt picks one runway pixel colour from the distance along
 * the runway and the row scale. Colour blends go through Pic.Toward, so gradients come out as
 * ordered dither between palette colours rather than smooth ramps.
 */
namespace TorsaTec.Game;

using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;
using static SignatureArt;

public sealed partial class DreepyDartsScene
{
	public override int CloseTexel => _look.Texel;
	/// <summary>
	/// Design units are drawn at 8 per texel of the look. For example, texel 8 keeps values
	/// unchanged, while texel 6 turns Close(30) into 40.
	/// </summary>
	int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
	/// <summary>
	/// Returns a point in the 160 by 90 design frame, offset by the _c0 set in Bake.
	/// </summary>
	Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));
	public override Color NameEdge => Rgb(52, 36, 104);

	public override CutawayCue[] Cues
	{
		get
		{
			// Builds the fixed cues plus per-look and per-dart ones, then sorts them by time so
			// the array comes out in order.
			var cues = new List<CutawayCue>
			{
				CutawayCue.Sound(0.0f, "DUN_Mist", 0.4f),
				CutawayCue.Cry(0.24f, 0.8f), CutawayCue.Sound(1.07f, "DUN_Fly", 0.55f),
				CutawayCue.Sound(1.40f, "DUN_Hit_Neutral", 0.8f),
				CutawayCue.Sound(HitA , "DUN_Shadow_Sneak", 0.35f),
				CutawayCue.Sound(1.58f, "DUN_Hit_Neutral", 0.75f),
				CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
				CutawayCue.Sound(Arrive, "DUN_Shadow_Sneak", 0.45f),
				CutawayCue.Sound(2.83f, "DUN_Speed_Up", 0.6f),
			};
			// Ghost looks add a split sound at the first dart's Peel time. Lock-on sounds are
			// added only for real darts.
			if (_look.Pinball) cues.Add(CutawayCue.Sound(1.50f, "DUN_Bounced", 0.6f));
			if (_darts[0].Ghost) cues.Add(CutawayCue.Sound(Peel(_darts[0]), "DUN_Double_Team", 0.6f));
			foreach (var d in _darts)
			{
				if (!d.Ghost) cues.Add(CutawayCue.Sound(Glint(d), "DUN_Lock-On", d.Index == 0 ? 0.55f : 0.45f));
				// Launch and dock sounds start .01 s early, and the first dart's sounds are
				// louder.
				cues.Add(CutawayCue.Sound(d.Launch - 0.01f, "DUN_Dragon_Rush", d.Index == 0 ? 0.8f : 0.65f));
				cues.Add(CutawayCue.Sound(d.Dock  - 0.01f, d.Ghost ? "DUN_Curse" : "DUN_Equip", d.Index == 0 ? 0.6f : 0.5f));
			}
			cues.Sort((a, b) => a.At.CompareTo(b.At));
			return cues.ToArray();
		}
	}

	static Color SkyAt(float up, float glow, int x, int y)
	{
		// up = 1 at the top maps to SkyStops[0], and up = 0 at the horizon maps to the last stop.
		// The index is capped, so the horizon row blends stop 4 fully into stop 5.
		var at = (1 - Mathf.Clamp(up, 0, 1)) * (SkyStops.Length - 1);
		var i = Math.Min(SkyStops.Length - 2, (int)at);
		var c = Pic.Toward(SkyStops[i], SkyStops[i + 1], at - i, x, y);
		// Glow pulls the colour toward SunGlow by at most 85%.
		return glow <= 0 ? c : Pic.Toward(c, SunGlow, glow * 0.85f, x, y);
	}
	// A circle of sun with a soft dithered corona.
	static void Sky(Pic p, int horizon, float sunX, float sunR, float glowR)
	{
		for (var y = 0; y <= horizon; y++)
			for (var x = 0; x < p.W; x++)
			{
				var dx = x + .5f - sunX;
				// Vertical distance counts 1.6 times, so the corona is wider than it is tall; its
				// falloff is then squared.
				var dy = (y + .5f - horizon) * 1.6f;
				var glow = Mathf.Clamp(1 - Mathf.Sqrt(dx * dx + dy * dy) / glowR, 0, 1);
				p.Put(x, y, SkyAt((horizon - y) / (float)Math.Max(1, horizon), glow * glow, x, y));
			}
		// Paints only rows down to the horizon, leaving the upper half of the disc visible. This
		// pass runs after the sky, so it overwrites the corona.
		for (var y = (int)(horizon - sunR); y <= horizon; y++)
			for (var x = (int)(sunX - sunR); x <= (int)(sunX + sunR); x++)
			{
				var dx = x + .5f - sunX;
				var dy = y + .5f - horizon;
				if (dx * dx + dy * dy <= sunR * sunR) p.Put(x, y, Sun);
			}
	}
	/// <summary>
	/// Paints two ridges per column, both built from sums of sines of world x = x + x0. The higher,
	/// paler TreesFar ridge goes first, then the lower Trees skyline over it. Each ridge fills from
	/// its top down to the horizon row.
	/// </summary>
	static void TreeLine(Pic p, int horizon, float height, float x0, int seed)
	{
		for (var x = 0; x < p.W; x++)
		{
			var wx = x + x0;
			for (var y = (int)Mathf.Round(horizon - height * (1.1f + .35f * Mathf.Sin(wx * .017f + seed) + .2f * Mathf.Sin(wx * .043f + seed * 2))); y <= horizon; y++)
				p.Put(x, y, TreesFar);
			var skyline = height * (.55f + .2f * Mathf.Sin(wx * .09f + seed) + .25f * Mathf.Abs(Mathf.Sin(wx * .37f + seed * 3)) + .12f * Mathf.Sin(wx * .8f));
			for (var y = (int)Mathf.Round(horizon - skyline); y <= horizon; y++) p.Put(x, y, Trees);
		}
	}

	/// <summary>
	/// Paints a dome as the upper half of an ellipse over x0..x1. It has vertical ribs every frame
	/// pixels (at least 3), a rim where d &gt; .86 that is lit right of centre and dark on the
	/// left, and a noisy hole patch up and left of centre. The doorway then overwrites the dome: a
	/// Hole opening whose left half is darkened with Shed slats every 3 pixels, plus a lit strip at
	/// the right jamb.
	/// </summary>
	static void Hangar(Pic p, float x0, float x1, int ground, float height, int seed)
	{
		var cx = (x0 + x1) / 2;
		var half = (x1 - x0) / 2;
		var frame = Math.Max(3, (int)(half / 6));
		for (var y = (int)(ground - height); y <= ground; y++)
			for (var x = (int)x0; x <= (int)x1; x++)
			{
				var ex = (x + .5f - cx) / half;
				var ey = (ground - y - .5f) / height;
				var d = ex * ex + ey * ey;
				if (d > 1) continue;
				var c = Shed;
				if (Mathf.PosMod(x - (int)x0, frame) == 0) c = ShedDark;
				if (d > .86f) { c = ex > .1f ? ShedLit : ShedDark; }
				var hx = (x + .5f - (cx - half * .35f)) / (half * .16f);
				var hy = (y + .5f - (ground - height * .82f)) / (height * .13f);
				if (hx * hx + hy * hy + .5f * SpeedFx.Hash(x + seed, y) < 1.1f) c = Hole;
				p.Put(x, y, c);
			}
		var dw = (int)(half * .5f);
		var dh = (int)(height * .6f);
		var dx0 = (int)(cx - dw);
		p.Box(dx0, ground - dh, dx0 + 2 * dw, ground + 1, Hole);
		p.Box(dx0, ground - dh, dx0 + dw, ground + 1, ShedDark);
		for (var x = dx0; x < dx0 + dw; x += 3)
			for (var y = ground - dh; y <= ground; y++) p.Put(x, y, Shed);
		p.Box(dx0 + 2 * dw - 2, ground - dh + 1, dx0 + 2 * dw + 1, ground + 1, ShedLit);
	}

	/// <summary>
	/// Builds the tower in whole units u of at least 1 pixel. It has a shaft with a lit right
	/// column and windows every 4u, and a cab from topY + u to topY + 7u. The cab's panes are every
	/// 2u, dark left of centre and lit right, with one pane at 3u to 5u cut as Hole. A roof slab, a
	/// mast and a crossbar finish it.
	/// </summary>
	static void Tower(Pic p, float cx, int ground, float height, float unit)
	{
		var u = Math.Max(1, (int)unit);
		var half = 3 * u;
		var outer = 6 * u;
		var baseH = 7 * u;
		var topY = ground - (int)height;
		var tx = (int)cx;
		p.Box(tx - half, topY + baseH, tx + half, ground + 1, Shed);
		p.Box(tx + half - u, topY + baseH, tx + half, ground + 1, ShedLit);
		for (var y = topY + baseH + 3 * u; y < ground - 2 * u; y += 4 * u) p.Box(tx - half + u, y, tx - half + 2 * u, y + 2 * u, Hole);
		p.Box(tx - outer, topY + u, tx + outer, topY + baseH, ShedDark);
		for (var x = tx - outer + u; x < tx + outer - u; x += 2 * u)
		{
			var inside = x > tx;
			var hole = x >= tx - outer + 3 * u && x < tx - outer + 5 * u;
			p.Box(x, topY + 2 * u, x + u, topY + baseH - u, hole ? Hole : inside ? GlassLit : Glass);
		}
		p.Box(tx - outer - u, topY, tx + outer + u, topY + u, ShedDark);
		p.Box(tx, topY - 7 * u, tx + Math.Max(1, u / 2), topY, ShedDark);
		p.Box(tx - 2 * u, topY - 5 * u, tx + 2 * u, topY - 5 * u + Math.Max(1, u / 2), ShedDark);
	}

	// A second shed with a pitched roof.
	static void Shed2(Pic p, int x0, int x1, int ground, int height)
	{
		// The roof peaks at cx, height * .25 above the walls, sloping to zero at both ends.
		// Math.Max keeps a shed whose centre equals x0 from dividing by zero.
		var cx = (x0 + x1) / 2;
		for (var x = x0; x <= x1; x++)
		{
			var roof = ground - height - (int)Mathf.Round((1 - (float)Math.Abs(x - cx) / Math.Max(1, cx - x0)) * height * .25f);
			for (var y = roof; y <= ground; y++)
			{
				var c = (x - x0) % 3 == 0 ? ShedDark : Shed;
				// The top row is lit right of the peak and dark left of it, and the right wall
				// column is lit. Ribs fall every 3 pixels.
				if (y == roof) c = x > cx ? ShedLit : ShedDark;
				if (x == x1) c = ShedLit;
				p.Put(x, y, c);
			}
		}
		// The door sits in the middle third and is three quarters of the wall height, with its
		// right part darkened.
		var dw = (x1 - x0) / 3;
		p.Box(x0 + dw, ground - height * 3 / 4, x0 + 2 * dw, ground + 1, Hole);
		p.Box(x0 + dw + dw / 2, ground - height * 3 / 4, x0 + 2 * dw + 2, ground + 1, ShedDark);
	}

	/// <summary>
	/// Chooses a band from the row scale s and the Bands thresholds, then adds detail inside the
	/// asphalt band using along, the distance along the runway. Noise comes from SpeedFx.Hash of
	/// pixel x and y, so the details stay in place on a baked texture.
	/// </summary>
	static Color GroundAt(float along, float s, Bands b, int x, int y, float keysFrom)
	{
		Color c;
		// Two-pixel cells whose hash is below .3 count as worn. Worn cells break up the edge lines
		// and the centre dashes.
		var marked = SpeedFx.Hash(x / 2, y) < .3f;
		if (s < b.Far || s >= b.Near + b.Line)
		{
			var g = SpeedFx.Hash(x / 2 + (y & 1), y + 7);
			c = g < .25f ? GrassDark : g > .9f ? Weed : Grass;
			// Dew specks appear only on grass rows with s above .5.
			if (SpeedFx.Hash(x, y + 1) > .985f && s > .5f) c = Dew;
		}
		else if (s < b.Far + b.Line || s >= b.Near) c = marked ? Asphalt : Paint;
		else
		{
			// Asphalt shade varies in patches 7 along units long and 1/9 of a scale unit deep.
			// Scattered single pixels are then flipped light or dark.
			var v = SpeedFx.Hash((int)Mathf.Floor(along / 7) + 3, (int)(s * 9));
			c = v < .2f ? AsphaltDark : v > .84f ? AsphaltLight : Asphalt;
			if (SpeedFx.Hash(x, y + 11) > .93f) c = v < .5f ? AsphaltLight : AsphaltDark;
			// Centre dashes repeat every 46 along units: 26 painted, then 20 bare.
			if (Mathf.Abs(s - b.Centre) < b.CentreHalf && Mathf.PosMod(along, 46) < 26 && !marked) c = Paint;
			// Key stripes run for 38 along units from keysFrom. They form 9 cross stripes over the
			// band, each 55% painted.
			if (along >= keysFrom && along < keysFrom + 38 && Mathf.PosMod((s - b.Far) / (b.Near - b.Far) * 9, 1) < .55f
				&& SpeedFx.Hash(x / 3, y + 5) > .12f) c = Paint;
			// Every 64 along units, a wavy crack crosses the band near offset 30. Its width in
			// along units is divided by s, which keeps it roughly the same pixel width on every
			// row.
			var slot = (int)Mathf.Floor(along / 64);
			var berry = along - slot * 64 - 30 - 9 * Mathf.Sin(s * 8 + slot) - 5 * SpeedFx.Hash(slot, 5);
			if (Mathf.Abs(berry) < .55f / Math.Max(.2f, s)) c = AsphaltDark;
			else if (Mathf.Abs(berry) < HitB / Math.Max(.2f, s) && SpeedFx.Hash(x, y + 3) < .25f) c = Weed;
			// Every 120 along units there is one oval patch at a hashed position and depth. Its
			// rim is AsphaltDark, and its inside blends from SkyStops[4] at the far edge to
			// SkyStops[2] at the near edge.
			var slot2 = (int)Mathf.Floor(along / 120);
			var tuft = slot2 * 120 + 40 + 40 * SpeedFx.Hash(slot2, 1);
			var root = b.Far + (b.Near - b.Far) * (.25f + .6f * SpeedFx.Hash(slot2, 2));
			var dd = (along - tuft) / (9 + 9 * SpeedFx.Hash(slot2, 3));
			var vv = (s - root) / (.05f * Mathf.Max(.5f, root));
			var d2 = dd * dd + vv * vv;
			if (d2 < 1) c = d2 > .7f ? AsphaltDark : Pic.Toward(SkyStops[4], SkyStops[2], Mathf.Clamp(.5f + vv * .5f, 0, 1), x, y);
		}
		// Rows with s below .7 fade toward Mist, up to 85% at the horizon. For example, s = .35
		// gives a .425 blend.
		var mist = Mathf.Clamp(1 - s / .7f, 0, 1);
		return mist <= 0 ? c : Pic.Toward(c, Mist, mist * .85f, x, y);
	}
}
