/*
 * Plays a two-shot cutaway of a racer warming itself against driving snow. Bake fixes the
 * backgrounds, layout origins, ground rows and two snow sets once per cell size, and the paint
 * methods read them for each t, so Bake must come first. In the close shot, the glow, the swell
 * outline and the thinning of the snow all follow one ramp that starts at Fluff. The stage shot
 * shows the glow at full strength throughout.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Fur Collar: snow driving across a white field, and the racer fluffed up inside its collar of fur,
/// a warm glow round it that the cold cannot get through.
/// </summary>
public sealed class FurCollarScene : CutawayScene
{
    /// <summary>When the fur fluffs up.</summary>
    private const float Fluff = 0.9f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(120, 138, 170), SignatureArt.Rgb(162, 178, 204), SignatureArt.Rgb(206, 216, 232)];
    private static readonly Color Snow = SignatureArt.Rgb(236, 242, 250), SnowShade = SignatureArt.Rgb(196, 208, 228), Warm = SignatureArt.Rgb(255, 200, 140);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Rain _snow1 = null!, _snow2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.1f, "DUN_Icy_Wind", 0.7f),
        CutawayCue.Sound(Fluff, "DUN_Harden", 0.8f),
        CutawayCue.Cry(Fluff + 0.1f, 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 144;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
        _snow1 = new(40, new Rect2(0, 0, size.X, size.Y), 101, new Vector2(-0.6f, 1f), 40f, 70f, 1f, 2f, Colors.White, Snow);
        _snow2 = new(90, new Rect2(0, 0, cells.X + 4, cells.Y + 4), 102, new Vector2(-0.6f, 1f), 60f, 110f, 1f, 3f, Colors.White, Snow);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Snow, SnowShade);
        return b;
    }

    /// <summary>The warm ring round the racer, breathing.</summary>
    private void Glow(CanvasItem c, Vector2 at, float t, float k)
    {
        // A strength of zero or less draws nothing, so the close shot shows no glow until the
        // fluff ramp turns positive.
        if (k <= 0) return;
        var mid = at + Sprite.Size / 2;
        // The radius is 0.55 of the sprite width, breathing 5% either way at 6 radians per unit of
        // t.
        float r = Sprite.Size.X * 0.55f * (1f + 0.05f * Mathf.Sin(t * 6f));
        // Two circles stack, the inner one at 0.7 of the radius, so the middle gathers both alphas
        // and reads warmer than the rim.
        c.DrawCircle(mid, r, Warm with { A = Bright(0.22f) * k });
        c.DrawCircle(mid, r * 0.7f, Warm with { A = Bright(0.18f) * k });
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        // Ramps over the 0.2 after Fluff; the glow, the outline and the snow thinning all scale by
        // it.
        float fluff = SignatureArt.EaseOut((t - Fluff) / 0.2f);
        Glow(c, at, t, fluff);
        // The fluff: the body swells a pixel or two, drawn as an outline behind it.
        if (fluff > 0) Sprite.Draw(c, SignatureArt.Step(t, 6f), at - new Vector2(0, fluff * 2), Colors.White with { A = 0.8f }, true);
        Sprite.Draw(c, SignatureArt.Step(t, 6f), at, Colors.White);
        // The last argument, (int)(40 * (1 - 0.5 * fluff)), falls from 40 to 20 as fluff reaches
        // 1.
        _snow1.Draw(Pen(c), t, 0f, (int)(40 * (1f - 0.5f * fluff)));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // The racer stands 120 pixels into the layout and slides 280 forward as it leaves.
        var at = new Vector2(_o2.X + 120 - Sprite.Size.X / 2 + 280 * leave, _ground2 - Sprite.Size.Y);
        Glow(c, at, t, 1f);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), at, Colors.White);
        // The snow's third argument grows as 40 * t here, while the close shot holds it at zero.
        _snow2.Draw(Pen(c), t, 40f * t);
    }
}
