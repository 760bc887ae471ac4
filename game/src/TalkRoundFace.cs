using Godot;

namespace TorsaTec.Game;

/// <summary>The V1.7 round face treatment. A circle filled <see cref="Back"/>,
/// the art drawn over it, plus a hairline paper ring. No border of the
/// mechanism's own colour.</summary>
public partial class TalkRoundFace : Control
{
    public Texture2D? Texture;
    public Color Back = Colors.White;

    public override void _Ready()
    {
        // Decorative only, so clicks pass to whatever is underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // Nearest filtering keeps upscaled pixel art sharp.
        TextureFilter = TextureFilterEnum.Nearest;
    }

    public override void _Draw()
    {
        var centre = Size / 2;
        // Radius fits the shorter side, so a non-square control still gets a full circle.
        float r = Mathf.Min(Size.X, Size.Y) / 2;
        DrawCircle(centre, r, Back);
        if (Texture == null) return;
        // Upscaled past the circle: the art's black outline lands exactly on the
        // circle's edge, so what reads is the artwork's round frame.
        float s = r * 2f * 1.62f;
        DrawTextureRect(Texture, new Rect2(centre - new Vector2(s, s) / 2, new Vector2(s, s)), false);
        // A hairline paper ring just inside the circle edge separates the face
        // from the row fill — a thin band in an ordinary border colour, not a
        // "mechanism border". Stroke is centred on its radius, so r-1 keeps it in.
        DrawArc(centre, r - 1, 0, Mathf.Tau, 40, TalkLook.Paper, 2, true);
    }
}
