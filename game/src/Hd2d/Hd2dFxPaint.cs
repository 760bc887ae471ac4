// ===========================================================================
// HD-2D EFFECT PAINTER
// ---------------------------------------------------------------------------
// The painting half of the headless Hd2dFx. Given the effect FIELDS the
// simulation produced (Hd2dFx), this draws the effects as camera-facing
// shapes: dots, discs, triangles, ribbons and jagged bolts.
//
// HOW IT DRAWS
//   Every shape is buffered as plain triangles into one of two batches:
//   an additive GLOW batch (self-lit, no fog) and a mix MIST batch (fogged).
//   Each batch is uploaded once per frame into its own ImmediateMesh, so any
//   number of effects costs two draw calls.
//
// Nodes are created in _Ready as children.
// ===========================================================================
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Draws the effects simulation's output (<see cref="Hd2dFx"/>). Owns the two immediate meshes
/// and the two materials; rebuilt each frame.
/// </summary>
public sealed partial class Hd2dFxPaint : Node3D
{
	/// <summary>One additive/mix emissive material shared by every effect.</summary>
	private static StandardMaterial3D Material(bool add)
	{
		var m = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			VertexColorUseAsAlbedo = true,
			VertexColorIsSrgb = true,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			BlendMode = add ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,       // faces are camera-aimed below
			DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
			DisableReceiveShadows = true,
			// FX glow (bloom, charge, bursts) is light, not a surface — it must keep its colour at
			// any distance and never pick up depth fog.
			DisableFog = add,
		};
		return m;
	}

	private readonly ImmediateMesh _glowMesh = new();  // additive — drawn over the world (self-lit)
	private readonly ImmediateMesh _mistMesh = new();  // mix — drawn through fog so it grades
	private readonly List<(Vector3 p, Color c)> _glow = new();
	private readonly List<(Vector3 p, Color c)> _mist = new();
	private Vector3 _right = Vector3.Right, _up = Vector3.Up;
	private Vector3 _eye;
	private readonly StandardMaterial3D _glowMat = Material(true);
	private readonly StandardMaterial3D _mistMat = Material(false);
	// The warm-up: emitting one degenerate (invisible) triangle into each empty batch on the first
	// two frames pays the renderer's one-off first-draw stall before any effect is drawn.
	private int _warm = 2;

	/// <summary>Adds a mesh instance for each of the two immediate meshes; called once in _Ready.</summary>
	public override void _Ready()
	{
		foreach (var mesh in new[] { _mistMesh, _glowMesh })
		{
			var mi = new MeshInstance3D { Mesh = mesh };
			mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			// Vertices move every frame with no rebuilt bounds, so a large margin keeps frustum
			// culling from hiding live effects.
			mi.ExtraCullMargin = 16384f;
			// A higher sorting offset makes the additive glow sort after the fogged mist among
			// transparents.
			mi.SortingOffset = mesh == _glowMesh ? 1f : 0f;
			AddChild(mi, false, Node.InternalMode.Disabled);
		}
	}

	/// <summary>Reorients the painter to the camera and clears the buffers.</summary>
	public void Begin(Camera3D camera)
	{
		var b = camera.GlobalBasis;
		_right = b.X;
		_up = b.Y;
		_eye = camera.GlobalPosition;
		// Begin must run before any draw verb each frame, since the buffers only accumulate until
		// End.
		_glow.Clear();
		_mist.Clear();
	}

	/// <summary>Uploads both immediate meshes (additive and mix).</summary>
	public void End()
	{
		// The renderer sets up a material's bindings the first time a non-empty surface with it
		// appears — a one-off stall. On the first two frames every empty batch gets one
		// degenerate, transparent triangle in front of the camera so that stall is paid up front.
		if (_warm > 0)
		{
			_warm--;
			// right x up is the camera's backward axis, so this point sits 20 units behind the eye
			// and is never seen, yet the surface still exists for the renderer.
			var p = _eye + _right.Cross(_up) * 20f;
			foreach (var batch in new[] { _glow, _mist })
			{
				// Only empty batches get the warm-up triangle; a batch already holding shapes pays
				// the stall on its own.
				if (batch.Count == 0)
				{
					batch.AddRange(new[] { (p, Colors.Transparent), (p, Colors.Transparent), (p, Colors.Transparent) });
				}
			}
		}
		Flush(_glowMesh, _glow, _glowMat);
		Flush(_mistMesh, _mist, _mistMat);
	}

	private static void Flush(ImmediateMesh mesh, List<(Vector3 p, Color c)> tris, Material mat)
	{
		// Surfaces are cleared even when the batch is empty, so the previous frame's shapes never
		// linger.
		mesh.ClearSurfaces();
		if (tris.Count == 0)
		{
			return;
		}
		// Plain triangle list (3 verts per triangle), no index buffer.
		mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, mat);
		foreach (var (p, c) in tris)
		{
			mesh.SurfaceSetColor(c);
			mesh.SurfaceAddVertex(p);
		}
		mesh.SurfaceEnd();
	}

	// ---- draw verbs (all world-space; billboarded inside) -------------------

	/// <summary>The triangle batch a shape goes into: <paramref name="glow"/> is additive (self-lit), otherwise misty.</summary>
	private List<(Vector3 p, Color c)> To(bool glow) => glow ? _glow : _mist;

	/// <summary>
	/// Two triangles a-b-c and a-c-d; a and b take ca, c and d take cb, so a ribbon fades along its
	/// length and never across its width.
	/// </summary>
	private static void Quad(List<(Vector3 p, Color c)> to, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb)
	{
		to.Add((a, ca));
		to.Add((b, ca));
		to.Add((c, cb));
		to.Add((a, ca));
		to.Add((c, cb));
		to.Add((d, cb));
	}

	/// <summary>Buffers a camera-facing square of the given size centred on <paramref name="at"/>.</summary>
	public void Dot(Vector3 at, float size, Color colour, bool glow)
	{
		var h = _right * (size / 2f);
		var v = _up * (size / 2f);
		Quad(To(glow), at - h - v, at + h - v, at + h + v, at - h + v, colour, colour);
	}

	/// <summary>Buffers a camera-facing centre-to-rim fan of <paramref name="sides"/> sectors,
	/// <paramref name="centre"/> at the middle fading to <paramref name="rim"/> at the edge.</summary>
	public void Disc(Vector3 at, float radius, Color centre, Color rim, bool glow, int sides = 14)
	{
		var to = To(glow);
		var x = _right * radius;
		var y = _up * radius;
		var prev = at + x;
		// Starting at 1 with prev at angle 0 closes the fan at angle Tau exactly; sides is
		// expected to be at least 1, otherwise nothing is added.
		for (var s = 1; s <= sides; s++)
		{
			var ang = Mathf.Tau * s / sides;
			var pt = at + x * Mathf.Cos(ang) + y * Mathf.Sin(ang);
			to.Add((at, centre));
			to.Add((prev, rim));
			to.Add((pt, rim));
			prev = pt;
		}
	}

	/// <summary>Buffers one filled triangle.</summary>
	public void Tri(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc, bool glow)
	{
		var to = To(glow);
		to.Add((a, ca));
		to.Add((b, cb));
		to.Add((c, cc));
	}

	/// <summary>Buffers a flat ribbon of the given width between two points.</summary>
	public void Line(Vector3 a, Vector3 b, float width, Color ca, Color cb, bool glow)
	{
		// The ribbon spreads across the segment as seen from the camera; falls back to the
		// camera's right when the segment points straight at the eye.
		var side = (b - a).Cross(_eye - (a + b) / 2f);
		// A near-zero cross product means the segment is degenerate or points at the eye, and
		// Normalized() would give no usable direction.
		if (side.LengthSquared() < 1e-8f)
		{
			side = _right;
		}
		side = side.Normalized() * (width / 2f);
		Quad(To(glow), a - side, a + side, b + side, b - side, ca, cb);
	}

	/// <summary>Buffers a flat ribbon between two points at one colour.</summary>
	public void Line(Vector3 a, Vector3 b, float width, Color colour, bool glow) => Line(a, b, width, colour, colour, glow);

	/// <summary>Buffers a jagged lightning bolt: <paramref name="steps"/> segments of
	/// <paramref name="jag"/>-scaled noise from a, plus <paramref name="forks"/> hashed forks.</summary>
	public void Bolt(Vector3 a, Vector3 b, int steps, float jag, float width, Color edge, Color core, uint seed, int forks = 0)
	{
		var axis = b - a;
		var len = axis.Length();
		// The bolt jags sideways across itself as seen from the camera.
		var side = axis.Cross(_eye - (a + b) / 2f);
		// The same fallback as in Line: side must be unit length because offAlong carries the full
		// distance.
		side = side.LengthSquared() < 1e-8f ? _right : side.Normalized();
		var jp = new Vector3[steps + 1];
		for (var i = 0; i <= steps; i++)
		{
			var t = i / (float)steps;
			// Interior points shift sideways by up to jag*len, scaled by sin(t*pi) so the offset
			// is zero at both ends and largest mid-bolt; with jag 0.1 and len 10 the middle point
			// moves at most 1 unit either way. The ends stay pinned to a and b.
			var offAlong = i == 0 || i == steps ? 0f : (Hash(seed, (uint)i) - 0.5f) * 2f * jag * len * Mathf.Sin(t * Mathf.Pi);
			jp[i] = a + axis * t + side * offAlong;
		}
		for (var i = 0; i < steps; i++)
		{
			// Edge and core are always additive, whatever the caller wants elsewhere; the wide
			// edge is drawn first so the narrow core lands over it.
			Line(jp[i], jp[i + 1], width * 2.6f, edge, true);  // edge fringe
			Line(jp[i], jp[i + 1], width, core, true);          // bright core
		}
		// Forks peel off the trunk at hashed points, fading to transparent.
		for (var f = 0; f < forks; f++)
		{
			// Fork roots land on interior points 1..steps-1 only, since Hash is below 1 and the
			// cast truncates; with steps 1 there is no interior point and every fork starts at a.
			var i = 1 + (int)(Hash(seed, (uint)(50 + f)) * (steps - 1));
			var lean = (axis.Normalized() + side * (Hash(seed, (uint)(60 + f)) - 0.5f) * 2.4f).Normalized();
			var flen = len * (0.12f + 0.18f * Hash(seed, (uint)(70 + f)));
			var mid = jp[i] + lean * flen * 0.5f + side * (Hash(seed, (uint)(80 + f)) - 0.5f) * flen * 0.4f;
			var d = jp[i] + lean * flen;
			Line(jp[i], mid, width * 1.6f, edge, true);  // fork outer glow …
			// The fork's outer half fades to transparent alpha, so it thins away rather than
			// stopping in a hard edge.
			Line(mid, d, width * 1.2f, edge, edge with { A = 0 }, true);
			Line(jp[i], mid, width * 0.6f, core, true);  // … and its bright spine
		}
	}

	/// <summary>Deterministic 0..1 hash for petal direction / jitter.</summary>
	public static float Hash(uint a, uint b)
	{
		// Unsigned arithmetic wraps on overflow, which this mixing relies on; results are fixed
		// for a given (a, b), so a bolt with the same seed jags the same way each frame.
		var h = a * 2654435761u ^ (b + 2135587861u) * 2246822519u;
		h = (h ^ h >> 15) * 739982445u;
		h = (h ^ h >> 12) * 695872825u;
		// Keeps the low 24 bits and divides by 2^24, so the result is in [0, 1) and never reaches
		// 1.
		return ((h ^ h >> 15) & 16777215u) / 16777216f;
	}
}
