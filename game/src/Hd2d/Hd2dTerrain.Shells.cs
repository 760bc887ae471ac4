using Godot;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain
{
    /// <summary>
    /// The sheet the gate and hall shells paint from is this big, in pixels; their pictures' places
    /// (Front, End, Strip) are pixel corners on it.
    /// </summary>
    internal static readonly Vector2 ShellSheet = new(1024, 1024);

    /// <summary>A horizontal seam in a shell's side, at this height in texels: the side is cut there so
    /// each band takes its own run of the picture.</summary>
    private static float Notch(float y) => y;
}
