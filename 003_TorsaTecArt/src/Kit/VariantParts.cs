using System.Numerics;
using TorsaTec.Art.Geometry;
using static TorsaTec.Art.Props.Buildings;

namespace TorsaTec.Art.Kit;

/// <summary>Hipped roof with an upturned top ring, recessed in from the main roof.</summary>
public sealed record UpperRoof(string Role = "roof", float Inset = 0.7f, float Height = 0.8f,
    float RiseK = 0.8f, float Overhang = 0.5f, float Upturn = 0.25f) : Part
{
    public override void Build(Site s)
    {
        // A role left at "roof" takes the site's own roof surface when it has one; any other role
        // is looked up by name.
        Surface roof = Role == "roof" && s.Roof != null ? s.Surf(s.Roof) : s.Surf(Role);
        // Inset is taken off both sides, so W 6 gives a width of 6 - 1.4 = 4.6.
        float w = s.W - 2 * Inset, d = s.D - 2 * Inset;
        // The roof starts Height above the main roof top, so it sits raised above it.
        Roofs.CurvedHip(roof, new Vector3(s.C.X, s.Top + Height, s.C.Z),
            w, d, s.Rise * RiseK, Overhang, d * 0.35f, Upturn, 0.12f, -1f, -1f, 0.55f);
    }
}

/// <summary>Gabled roof over the depth, with a small trim panel above the door.</summary>
public sealed record Gable(string Role = "roof", float RiseK = 1f, float Overhang = 0.35f,
    float Front = 0.45f, string Trim = "trim") : Part
{
    public override void Build(Site s)
    {
        Surface roof = Role == "roof" && s.Roof != null ? s.Surf(s.Roof) : s.Surf(Role);
        float rise = s.Rise * RiseK;
        Roofs.FrontGable(roof, s.Surf("wall"), s.Surf(Trim), new Vector3(s.C.X, s.Top, s.C.Z),
            s.W, s.D, rise, Overhang, Front);
        // Decorative gable panel above the door.
        var pc = new Vector3(s.C.X, s.Top + rise * 0.22f, s.At.Z + 0.03f);
        // The panel height grows with the rise but is capped at 0.6: a rise of 1 gives 0.35, and
        // any rise of about 1.71 or more gives 0.6.
        Panel(s.Surf("frame"), pc, X, 0.7f, MathF.Min(0.6f, rise * 0.35f), 0.5f, 0.5f);
        // The trim bar sits 0.02 above the panel centre.
        Shapes.Box(s.Surf(Trim), pc + Y * 0.02f, X, Y, Z, 0.42f, 0.05f, 0.06f, 0.5f);
    }
}

/// <summary>Cushion roof with a rim.</summary>
public sealed record CushionRoof(string Role = "roof", float Thick = 0.6f, float Overhang = 0.35f,
    float Round = 0.7f, float Bevel = 0.3f, string Rim = "paint") : Part
{
    public override void Build(Site s)
    {
        Surface roof = Role == "roof" && s.Roof != null ? s.Surf(s.Roof) : s.Surf(Role);
        Roofs.Cushion(roof, s.Surf(Rim), new Vector3(s.C.X, s.Top, s.C.Z), s.W, s.D, Thick,
            Overhang, Round, Bevel);
    }
}

/// <summary>A vault roof with end walls and rib bands across its bays.</summary>
public sealed record VaultRoof(string Role = "roof", float RiseK = 0.9f, float Overhang = 0.3f,
    string Ends = "wall", string Ribs = "rib", int Bays = 3) : Part
{
    public override void Build(Site s)
    {
        Surface roof = Role == "roof" && s.Roof != null ? s.Surf(s.Roof) : s.Surf(Role);
        Roofs.Vault(roof, s.Surf(Ends), s.Surf(Ribs), new Vector3(s.C.X, s.Top, s.C.Z), s.W,
            s.D, s.Rise * RiseK, Overhang, Bays);
    }
}
