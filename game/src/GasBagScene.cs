/*
 * Plays a two-shot cutaway of a racer letting out a gas cloud. Bake fixes the backgrounds, layout
 * origins and ground rows once per cell size, and both paint methods read them for each t, so Bake
 * must come first. Both shots share Cloud, which keys everything off Puff. At that moment the
 * close shot's swell ends, the Smog sheet starts and the stage racer begins to rise, just as the
 * cloud appears.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Gas Bag: the racer swells, lets out a great purple cloud that rolls over the track behind it, and
/// floats lightly up and over it.
/// </summary>
public sealed class GasBagScene : CutawayScene
{
    private static readonly MoveSheet Smog = new("PRAS-Smog");

    /// <summary>When the gas bursts out.</summary>
    private const float Puff = 1.1f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(70, 58, 96), SignatureArt.Rgb(112, 92, 130), SignatureArt.Rgb(168, 140, 160)];
    private static readonly Color Ground = SignatureArt.Rgb(90, 80, 70), GroundDark = SignatureArt.Rgb(62, 54, 50);
    private static readonly Color Gas = SignatureArt.Rgb(160, 112, 192), GasLit = SignatureArt.Rgb(208, 176, 232);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Harden", 0.6f),
        CutawayCue.Sound(Puff, "DUN_Sludge", 0.8f),
        CutawayCue.Cry(Puff + 0.1f, 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Ground, GroundDark);
        return b;
    }

    /// <summary>The cloud, rolling out from <paramref name="from"/> since the puff.</summary>
    private static void Cloud(CanvasItem c, Vector2 from, float t, float spread)
    {
        // Nothing is drawn before Puff. After it, each puff's age drives its spread, size and
        // fade.
        float age = t - Puff;
        if (age < 0) return;
        for (int i = 0; i < 9; i++)
        {
            // Puffs take 0.6 to 1.4 to grow, by index, so later ones keep rolling after the first
            // have settled.
            float k = SignatureArt.EaseOut(age / (0.6f + 0.1f * i));
            // Each puff drifts left by spread times 0.3 to 0.94 and up by as much as 10 pixels,
            // hashed per index. With spread 120, the farthest ends about 113 pixels back.
            var at = from + new Vector2(-spread * k * (0.3f + 0.08f * i), -10f * k * SpeedFx.Hash(i, 3));
            float r = 6f + 10f * k * (0.6f + 0.5f * SpeedFx.Hash(i, 5));
            // Alpha is capped at 0.85 until age 0.77, then fades to zero at about age 2.64.
            float a = Mathf.Clamp(1.2f - age / 2.2f, 0f, 0.85f);
            c.DrawCircle(at.Floor(), r, Gas with { A = a });
            // A smaller, lighter circle, offset up and left by 0.3 of the radius, gives each puff
            // a lit side.
            c.DrawCircle((at - new Vector2(r * 0.3f, r * 0.3f)).Floor(), r * 0.5f, GasLit with { A = a });
        }
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        // The step factor zeroes the swell from Puff on, so the outline vanishes as the gas bursts
        // out.
        float swell = SignatureArt.EaseOut((t - CloseFrom) / 0.9f) * (t < Puff ? 1f : 0f);
        var at = new Vector2(_o1.X + 90 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        // The swell is a Gas-tinted outline of frame 0, lifted by up to 3 pixels and drawn behind
        // the racer.
        if (swell > 0) Sprite.Draw(c, 0, at - new Vector2(0, swell * 3), Gas with { A = 0.6f }, true);
        Sprite.Draw(c, SignatureArt.Step(t, 6f), at, Colors.White);
        Cloud(c, at + new Vector2(0, Sprite.Size.Y * 0.6f), t, 120f);
        // For 0.6 after Puff, the Smog sheet cycles through its first 8 frames on a 14-rate step,
        // placed 8 pixels left of the sprite at half its height.
        if (t >= Puff && t < Puff + 0.6f) Smog.Draw(c, SignatureArt.Step(t - Puff, 14f) % 8, (at + new Vector2(-8, Sprite.Size.Y / 2)).Floor(), 48, true);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float lift = SignatureArt.EaseOut((t - Puff) / 0.8f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // The racer rises 26 pixels with lift and bobs by 3 * sin(5t) scaled by lift, so the bob
        // grows as it rises.
        var at = new Vector2(_o2.X + 130 + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y - 26 * lift + 3 * Mathf.Sin(t * 5f) * lift);
        // The cloud is drawn before the racer so the racer floats over it. Its origin is fixed
        // near the ground and does not follow the racer.
        Cloud(c, new Vector2(_o2.X + 120, _ground2 - 8), t, 220f);
        Sprite.Draw(c, SignatureArt.Step(t, 10f), at, Colors.White);
    }
}
