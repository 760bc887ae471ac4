using Godot;
using TorsaTec.Art;

namespace TorsaTec.Game;

/// <summary>One racer's full on-screen presence, drawn in world space. This part draws the traversal
/// effects: the surf and spout risers, the flying leap, and the bounding form.</summary>
public partial class RacerNode : Node2D
{
    private void DrawWave(CanvasItem canvas)
    {
        if (_ride > 0f)
        {
            // The surf sinks by up to the tag margin as the ride falls from 1 to 0.
            DrawRisen(canvas, "Pfx_Surf_" + TraverseSize, 0.75f, Vector2.Zero, (1f - _ride) * TagMargin);
        }
        DrawSplash(canvas);
    }

    private void DrawSpout(CanvasItem canvas)
    {
        if (_ride > 0f)
        {
            DrawRisen(canvas, "Pfx_Spout_" + TraverseSize, 0.5f, Vector2.Zero, (1f - _ride) * 14f);
        }
        DrawSplash(canvas);
    }

    /// <summary>The flying leap. A 0.45s gust marks takeoff; then, in the air, the wind loops beneath
    /// the racer.</summary>
    private void DrawSoar(CanvasItem canvas)
    {
        if (_traverseAge < 0.45f)
        {
            PmdFx.Draw(canvas, "Pfx_Fly_Gust", PmdFx.FrameAt("Pfx_Fly_Gust", _traverseAge / 0.45f),
                Vector2.Zero, Colors.White, 1, FacesLeft, false, 2f, float.PositiveInfinity);
        }
        // Below 0.3 ride the racer is too low for wind, so only the takeoff gust can show.
        if (_ride < 0.3f)
        {
            return;
        }
        // Anchored on the shadow's center — half the body height above the foot — snapped to the
        // 2-pixel grid.
        float footToHead = Mathf.Max(16f, _footY - _headY);
        // Worked example: foot 40, head 10 gives 30, so origin y = 40 - 15 = 25, halved to 12.5,
        // rounded to 13, doubled to 26.
        Vector2 origin = (new Vector2(0f, _footY - footToHead * 0.5f) / 2f).Round() * 2f;
        string wind = "Pfx_Fly_Wind_" + TraverseSize;
        PmdFx.Draw(canvas, wind, Loop(wind, 0.5f), origin, Colors.White, 1, FacesLeft, false, 2f,
            float.PositiveInfinity);
    }

    /// <summary>The bounding form: a gust plays over the first 0.45s of each 0.6s bounce.</summary>
    private void DrawBounds(CanvasItem canvas)
    {
        // PosMod keeps the phase in [0, 0.6) even if the age is negative; at age 1.3 the phase is
        // 0.1.
        float inFlight = Mathf.PosMod(_traverseAge, 0.6f);
        if (inFlight < 0.45f)
        {
            PmdFx.Draw(canvas, "Pfx_Fly_Gust", PmdFx.FrameAt("Pfx_Fly_Gust", inFlight / 0.45f),
                Vector2.Zero, Colors.White, 1, FacesLeft, false, 2f, float.PositiveInfinity);
        }
    }
}
