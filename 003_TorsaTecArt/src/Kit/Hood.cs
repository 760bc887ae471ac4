using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>
/// A projecting cushion/barrel roof over the entrance: the Pokémon Center's
/// one generous gesture. Vaulted underside in `Role`, gable ends and fascia
/// in paint.
/// </summary>
public sealed record Hood(string Role, float Height, float HalfW, float Depth,
                          float Rise) : Part
{
    public override void Build(Site s)
    {
        // Centred on DoorX, so a door part must run before this one. The centre sits Depth/2
        // forward, which puts the back edge at the wall face.
        var c = new Vector3(s.DoorX, s.Y0 + Height, s.At.Z + Depth / 2);
        Roofs.Vault(s.Surf(Role), s.Surf(Role), s.Surf("paint"), c, 2 * HalfW, Depth, Rise, 0.05f, 1);
    }
}
