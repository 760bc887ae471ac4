/*
 * Draws a two-part animated cutaway: in the close-up the racer stands still until Flare, when a
 * red aura eases in, a white flash covers it for 0.1 s, and the view shakes sideways for 0.3 s; on
 * the stage the racer holds its place inside a full aura while wind streaks pass. Bake must run
 * before the painters, because it builds both background textures, the origins and the ground
 * lines. Glow is shared by both painters, and its strength argument gates it: zero or below draws
 * nothing.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Won't Back Down: the racer digs its feet in, a red aura flares round it and shakes the frame, and it
/// holds its line while the wind of the rivals going past streams off it.
/// </summary>
public sealed class WontBackDownScene : CutawayScene
{
    /// <summary>
    /// Loops beside the racer's top-right corner from Flare on.
    /// </summary>
    private static readonly MoveSheet Status = new("PRAS-Status");

    /// <summary>When the aura flares.</summary>
    private const float Flare = 1.0f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(60, 20, 24), SignatureArt.Rgb(120, 40, 36), SignatureArt.Rgb(190, 90, 60)];
    /// <summary>
    /// Aura is the outer glow circle and AuraHot the smaller inner one.
    /// </summary>
    private static readonly Color Ground = SignatureArt.Rgb(80, 56, 44), GroundDark = SignatureArt.Rgb(54, 38, 32), Aura = SignatureArt.Rgb(255, 80, 60), AuraHot = SignatureArt.Rgb(255, 200, 160);

    private ImageTexture _back1 = null!, _back2 = null!;
    /// <summary>
    /// Top-left corners of the close layout (1) and the stage layout (2); ground lines sit 76 and
    /// 146 rows below them.
    /// </summary>
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Streaks _wind2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Focus_Energy", 0.7f),
        CutawayCue.Sound(Flare, "DUN_Attack_Up", 0.8f),
        CutawayCue.Cry(Flare + 0.05f, 0.9f),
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
        // The wind band starts 50 rows below the stage origin, is 110 rows tall and spans the
        // whole background.
        _wind2 = new(30, new Rect2(0, _o2.Y + 50, cells.X + 4, 110), 151, 800f, [Colors.White, Sky[2]], 16f, 50f);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Ground, GroundDark);
        return b;
    }

    /// <summary>
    /// For the 0.3 s after Flare, the close view's x offset switches between Jolt(2) and Jolt(−2)
    /// on the parity of Step(t, 30f); at all other times it is zero.
    /// </summary>
    public override Vector2I CloseView(float t) => t >= Flare && t < Flare + 0.3f ? new(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 2 : -2), 0) : Vector2I.Zero;

    private void Glow(CanvasItem c, Vector2 at, float t, float k)
    {
        if (k <= 0) return;
        var mid = at + Sprite.Size / 2;
        // The radius pulses between 0.47 and 0.63 of the sprite's height.
        float r = Sprite.Size.Y * (0.55f + 0.08f * Mathf.Sin(t * 20f));
        c.DrawCircle(mid, r, Aura with { A = Bright(0.3f) * k });
        // The inner circle has 0.75 of the outer radius, and both alphas are scaled by k.
        c.DrawCircle(mid, r * 0.75f, AuraHot with { A = Bright(0.2f) * k });
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        // Eases over the 0.2 s after Flare and feeds Glow as its strength.
        float flare = SignatureArt.EaseOut((t - Flare) / 0.2f);
        Glow(c, at, t, flare);
        Sprite.Draw(c, SignatureArt.Step(t, 8f), at, Colors.White);
        // For the 0.1 s after Flare, frame 0 is drawn over the racer in white at Bright(0.7) alpha
        // as a flash.
        if (t >= Flare && t < Flare + 0.1f) Sprite.Draw(c, 0, at, new Color(1, 1, 1, Bright(0.7f)), true);
        if (t >= Flare) Status.Draw(c, SignatureArt.Step(t - Flare, 12f) % 4, (at + new Vector2(Sprite.Size.X, 0)).Floor(), 48);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        // Unlike the close-up, the wind runs from the stage's first frame.
        _wind2.Draw(c, t);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        var at = new Vector2(_o2.X + 140 + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        // The stage aura is always at full strength, so no flare-in is seen there.
        Glow(c, at, t, 1f);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), at, Colors.White);
    }
}
