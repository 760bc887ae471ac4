namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dStage
{
    /// <summary>Picks the camera the stage frames the race with from now on.</summary>
    public static void UseMode(CameraMode mode) => Mode = mode;
}
