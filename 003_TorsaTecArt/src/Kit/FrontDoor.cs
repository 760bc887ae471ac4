using System.Numerics;
using TorsaTec.Art.Geometry;
using TorsaTec.Art.Props;

namespace TorsaTec.Art.Kit;


/// <summary>
/// Door panel with side frames, a head trim and a step, plus an optional flat
/// hood or pitched gable. Also writes Site.DoorX/DoorW so later parts
/// (GlassBand, Hood) know where it is.
/// </summary>
public sealed record FrontDoor(float Width = 1.15f, float Height = 2.3f,
                               float OfWidth = 0f, float Offset = 0f,
                               DoorHood Hood = DoorHood.None,
                               string Role = "door", string Frame = "trim") : Part
{
    public override void Build(Site s)
    {
        // Offset is absolute and OfWidth is a fraction of the wall width. For example, W = 8 with
        // OfWidth = 0.25 puts the door 2 right of centre.
        float x = s.C.X + Offset + s.W * OfWidth;
        float z = s.At.Z;
        Buildings.Panel(s.Surf(Role), new Vector3(x, s.Y0, z + 0.02f), X, Width, Height, 0.5f);
        var tb = s.Surf(Frame);
        // The side frames are 0.07 half-wide and sit just outside each door edge, running 0.07
        // above the door top.
        foreach (int k in new[] { -1, 1 })
            Shapes.Box(tb, new Vector3(x + k * (Width / 2 + 0.07f), s.Y0 + Height / 2, z + 0.04f),
                X, Y, Z, 0.07f, Height / 2 + 0.07f, 0.05f, 0.6f);
        // The head trim overhangs each side frame by 0.02, since 0.16 is 0.07 + 0.07 + 0.02.
        Shapes.Box(tb, new Vector3(x, s.Y0 + Height + 0.07f, z + 0.05f),
            X, Y, Z, Width / 2 + 0.16f, 0.08f, 0.06f, 0.62f);
        // The step starts from the site base rather than Y0. It is 0.25 tall, projects 0.64 and is
        // 0.3 wider than the door on each side.
        Shapes.Box(s.Surf("footing"), new Vector3(x, s.At.Y + 0.125f, z + 0.32f),
            X, Y, Z, Width / 2 + 0.3f, 0.125f, 0.32f, 0.52f);

        // Both hood kinds sit 0.25 above the door top, clear of the head trim.
        float hy = s.Y0 + Height + 0.25f;
        if (Hood == DoorHood.Flat)
        {
            Shapes.Box(s.Surf("trim"), new Vector3(x, hy, z + 0.42f),
                X, Y, Z, Width / 2 + 0.45f, 0.07f, 0.42f, 0.6f);
            foreach (int k in new[] { -1, 1 })
                Shapes.Beam(s.Surf("trim"), new Vector3(x + k * (Width / 2 + 0.3f), hy - 0.45f, z + 0.02f),
                    new Vector3(x + k * (Width / 2 + 0.3f), hy - 0.05f, z + 0.7f), 0.08f, 0.08f, 0.5f);
        }
        else if (Hood == DoorHood.Gable)
        {
            // Door pediment: the site's roof surface on the slopes,
            // wall-coloured ends and a trim fascia.
            var gable = s.Roof != null ? s.Surf(s.Roof) : s.Surf("roof");
            // The gable is 0.35 wider than the door on each side; its brackets sit at 0.3 out.
            Roofs.FrontGable(gable, s.Surf("wall"), s.Surf("trim"),
                new Vector3(x, hy, z + 0.45f), Width + 0.7f, 0.9f, 0.55f, 0.15f, 0.08f);
            foreach (int k in new[] { -1, 1 })
                Shapes.Beam(s.Surf("trim"), new Vector3(x + k * (Width / 2 + 0.3f), hy - 0.5f, z + 0.02f),
                    new Vector3(x + k * (Width / 2 + 0.3f), hy - 0.02f, z + 0.75f), 0.08f, 0.08f, 0.5f);
        }

        // Written last, so only parts that build after the door see its position; parts that run
        // earlier read whatever value was already there.
        s.DoorX = x;
        s.DoorW = Width;
    }
}
