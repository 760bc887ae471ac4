using Godot;
using TorsaTec.Game.Hd2d;

namespace TorsaTec.Game.Art;

/// <summary>A turning wheel: its own node, placed at a point on the course, warped
/// through the course's curve and set turning around that point.</summary>
public partial class ArtSpinner : Node
{
    public Mesh        Mesh  { get; init; }
    /// <summary>Where the wheel stands, before the curve's warp.</summary>
    public Vector3     At    { get; init; }
    /// <summary>Turns a second.</summary>
    public float       Turns { get; init; }
    /// <summary>Out of sight this far from the camera.</summary>
    public float       Reach { get; init; } = 260;

    private MeshInstance3D    _rotor;
    /// <summary>
    /// Without a terrain parent the clock reads 0, so the wheel does not turn.
    /// </summary>
    private Hd2dTerrain _terrain; // the parent terrain, whose clock turns the wheel

    public override void _Ready()
    {
        _terrain = GetParent() as Hd2dTerrain;
        // TopLevel lets the rotor ignore its parent transform, so Place sets its world transform
        // directly.
        _rotor = new MeshInstance3D { Mesh = Mesh, TopLevel = true,
            VisibilityRangeEnd = Reach };
        AddChild(_rotor);
        Place();
    }

    public override void _Process(double delta) => Place();

    private void Place()
    {
        Vector3 place = Hd2dCurve.Warp(At, out float yaw);
        // Taking the clock times Turns modulo 1 keeps the angle within one turn; for example, 2.5
        // s at 0.4 turns gives 0 of a turn.
        _rotor.GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw)
            * new Basis(Vector3.Back, (float)((_terrain?.ArtClock ?? 0) * Turns % 1 * Mathf.Tau)), place);
    }
}
