using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Warms the GPU pipelines of the geometry under this node's parent.
///
/// On its second frame the node copies every distinct mesh, multimesh and
/// sprite setup found under the parent and adds the copies as its own children.
/// Each frame it follows the camera, scaled down to almost nothing, so the
/// copies are drawn without being seen. Copies cast no shadows unless they only
/// cast shadows, and their bounds are huge so they are never culled.
///
/// The node frees itself after <see cref="Life"/> frames.
/// </summary>
public partial class Hd2dWarmUp : Node3D
{
	/// <summary>Frames the node survives.</summary>
	private const int Life = 3;

	/// <summary>The camera the node follows while warming up.</summary>
	public Camera3D Camera;

	private int _frames;

	public override void _Process(double delta)
	{
		// Gathering waits until the second frame, when _frames is 1, so the copies are made after
		// the parent's scene has had a frame to settle.
		if (_frames == 1) Gather();
		// Scaling by one millionth makes the copies far too small to see, while they still go
		// through the draw pipeline. The offset is 20 units along the camera's basis Z axis.
		GlobalTransform = new Transform3D(
			Camera.GlobalBasis.Scaled(Vector3.One * 0.000001f),
			Camera.GlobalPosition + Camera.GlobalBasis.Z * 20);
		// With Life at 3, the node runs for four frames (_frames 0 to 3). It is queued for freeing
		// on the fourth, when _frames rises to 4.
		if (++_frames > Life) QueueFree();
	}

	/// <summary>
	/// Copies every geometry instance under the parent, one copy per distinct
	/// mesh and material override (or per distinct sprite setup), and adds the
	/// copies as children of this node.
	/// </summary>
	private void Gather()
	{
		// Keys mix tuple shapes. A mesh together with its override deduplicates meshes, and a
		// sprite's render flags deduplicate sprites. Pairs whose override is null share the key 0.
		HashSet<object> done = new();
		foreach (Node node in GetParent().FindChildren("*", "GeometryInstance3D", true, false))
		{
			GeometryInstance3D copy;
			switch (node)
			{
				case MeshInstance3D { Mesh: { } mesh } m when done.Add((mesh.GetInstanceId(), m.MaterialOverride?.GetInstanceId() ?? 0)):
					copy = Copy(m, new MeshInstance3D { Mesh = mesh });
					break;
				case MultiMeshInstance3D { Multimesh: { } mesh } m when done.Add((mesh.GetInstanceId(), m.MaterialOverride?.GetInstanceId() ?? 0)):
					copy = new MultiMeshInstance3D { Multimesh = mesh, MaterialOverride = m.MaterialOverride, MaterialOverlay = m.MaterialOverlay };
					break;
				// The nested tuple keeps the key within eight elements. Texture is not part of the
				// key, so sprites with different textures but the same flags warm only once.
				case Sprite3D s when s.Texture is not null && done.Add(
					(s.Billboard, s.Shaded, s.Transparent, s.DoubleSided, s.NoDepthTest, s.FixedSize, s.AlphaCut, (s.TextureFilter, s.CastShadow))):
					copy = (GeometryInstance3D)s.Duplicate(0);
					break;
				default:
					continue;
			}

			// Hidden sources are copied too, so the copy is forced visible, or it would never be
			// drawn.
			copy.Visible = true;
			// Only shadow-only copies keep their shadow setting; all others cast none.
			if (copy.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
				copy.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			// A 2e9-wide box centred on the origin keeps the copies from being frustum culled.
			copy.CustomAabb = new Aabb(-Vector3.One * 1e9f, Vector3.One * 2e9f);
			AddChild(copy, false, InternalMode.Disabled);
		}
	}

	private static MeshInstance3D Copy(MeshInstance3D from, MeshInstance3D to)
	{
		to.MaterialOverride = from.MaterialOverride;
		to.MaterialOverlay = from.MaterialOverlay;
		// Surface overrides are not part of the mesh; the copies have to carry them.
		int surfaces = Mathf.Min(from.GetSurfaceOverrideMaterialCount(), to.GetSurfaceOverrideMaterialCount());
		for (int i = 0; i < surfaces; i++) to.SetSurfaceOverrideMaterial(i, from.GetSurfaceOverrideMaterial(i));
		return to;
	}
}
