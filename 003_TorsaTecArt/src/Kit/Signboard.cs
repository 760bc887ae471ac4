using System.Numerics;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Kit;

/// <summary>An inset panel with a name bar over it.
/// <para>The panel is one box in <c>Role</c>; the name bar is a separate box in the <c>paint</c> surface,
/// set at <c>BarInset</c> from the front.</para></summary>
public sealed record Signboard(string Role, Level At, Vector3 Half, float Inset,
    Vector3 Bar, float BarInset, float Tone = 0.5f, float BarTone = 0.7f) : Part
{
    public override void Build(Site s)
    {
        // Panel and bar share one height and the front centre, so only their insets set which one
        // shows in front.
        float y = s.Y(At);
        Shapes.Box(s.Surf(Role), new Vector3(s.C.X, y, s.At.Z + Inset), X, Y, Z, Half.X, Half.Y, Half.Z, Tone);
        // The bar goes to the paint surface, not Role, so it can be tinted apart from the panel.
        Shapes.Box(s.Surf("paint"), new Vector3(s.C.X, y, s.At.Z + BarInset), X, Y, Z, Bar.X, Bar.Y, Bar.Z, BarTone);
    }
}
