/*
 * Holds the state that the rest of this partial terrain node shares: the current landforms, caches
 * of materials keyed by name, texture or source material, lists of boxes, profile points, areas
 * and billboard transforms, and a random generator with a fixed seed. Only fields and an empty
 * constructor are declared here.
 */
using System.Collections.Immutable;
using Godot;
using TorsaTec.Art;
using TorsaTec.Art.Dressing;
using System.Collections.Generic;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
    public Landforms Land { get; private set; } = Landforms.None;
    internal string BuiltKey { get; private set; } = "";
    /// <summary>The pieces the sim put down, built to its kit and set where it stood.</summary>
    private readonly TorsaTec.Art.Geometry.ArtMesh _kitFurniture = new();
    private readonly List<(int Kind, Aabb Box)> _kitBoxes = new();
    /// <summary>
    /// The array fields start as empty arrays rather than null, so reading them before they are
    /// assigned sees zero length.
    /// </summary>
    private Scene[] _scenes = System.Array.Empty<Scene>();
    private (float, float)[] _windows = System.Array.Empty<(float, float)>();
    private readonly List<(float X, float Y, bool Drop, int Seg)> _profile = new();
    /// <summary>
    /// The fixed seed of 11 makes the draws repeat from run to run when they are made in the same
    /// order.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new() { Seed = 11 };
    private readonly List<(StandardMaterial3D, int, int)> _flags = new();
    private Texture2D[][] _flagFrames = System.Array.Empty<Texture2D[]>();
    private readonly Dictionary<string, Material> _materials = new();
    private readonly Dictionary<(Texture2D, Hd2dVoxel.Body), ShaderMaterial> _propMaterials = new();
    private readonly Dictionary<Material, ShaderMaterial> _farMaterials = new();
    /// <summary>
    /// Billboards are grouped by texture and two flags, and each group collects its own list of
    /// transforms.
    /// </summary>
    private readonly Dictionary<(Texture2D, bool, bool), List<Transform3D>> _billboards = new();
    private readonly List<(float, float)> _valleys = new();
    /// <summary>
    /// This starts at -1, which is outside every array index.
    /// </summary>
    private int _piece = -1;
    private Aabb[] _pieceBoxes = System.Array.Empty<Aabb>();
    private float[] _fades = System.Array.Empty<float>();
    private readonly List<Board> _boards = new();
    private readonly List<PostBox> _blocks = new();
    private readonly List<(float, float)> _taken = new();
    private readonly List<(float, float, float, float, bool)> _townAreas = new();
    public bool Bends = true;
    private readonly List<Hd2dTerrain.WildOne> _wild = new();
    public Hd2dTerrain() { }
}
