/*
 * Plays a cutaway in which the racer vanishes in a flash and reappears further along. Bake must
 * run first: it sets the layout origins, the ground lines and the baked backgrounds for the close
 * shot (sized by CloseCells) and the stage shot (4 larger each way than cells). PaintClose and
 * PaintStage then draw from the time t. Before Snap the racer stands; after Snap a smoke puff
 * replaces it; from Land it is drawn 110 to the right. The Cues fire their sounds at the same
 * constants.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Snap Away: a snap, a white flash, and the racer is simply gone from where it stood, to land a jump
/// ahead in a puff of smoke while the rivals look at the empty spot.
/// </summary>
public sealed class SnapAwayScene : CutawayScene
{
    private static readonly MoveSheet Smoke = new("PRAS-Smokescreen");

    /// <summary>The snap, and the landing ahead.</summary>
    private const float Snap = 0.8f, Land = 1.3f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(90, 150, 220), SignatureArt.Rgb(140, 190, 236), SignatureArt.Rgb(200, 226, 246)];
    private static readonly Color Turf = SignatureArt.Rgb(110, 170, 90), TurfDark = SignatureArt.Rgb(80, 136, 70);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(Snap, "DUN_Feint", 0.9f),
        CutawayCue.Sound(Land, "DUN_Double_Team", 0.7f),
        CutawayCue.Cry(Land + 0.1f, 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        // This centres a 160×90 layout in the close view; a 200×120 view gives an origin of (20,
        // 15).
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        // The ground line is 76 below the close origin and 146 below the stage origin. Sprites are
        // drawn with their feet on it.
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Ground(size.X, size.Y, _ground1).Texture();
        _back2 = Ground(cells.X + 4, cells.Y + 4, _ground2).Texture();
    }

    private static SignatureArt.Bake Ground(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Turf, TurfDark);
        return b;
    }

    /// <summary>
    /// The flash is full at Snap and falls linearly to zero over 0.12; at t = 0.86 it is
    /// Bright(0.5).
    /// </summary>
    public override float Flash(float t) => t >= Snap && t < Snap + 0.12f ? Bright(1f - (t - Snap) / 0.12f) : 0f;

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        // The sprite is centred on x = origin + 80, with its feet on the ground line.
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        // After Snap the sprite is no longer drawn; only the smoke shows, for 0.5, with frames
        // wrapping at 8.
        if (t < Snap) Sprite.Draw(c, SignatureArt.Step(t, 8f), at, Colors.White);
        else if (t < Snap + 0.5f) Smoke.Draw(c, SignatureArt.Step(t - Snap, 16f) % 8, (at + Sprite.Size / 2).Floor(), 48);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        // This ramps over 0.3 from ExitFrom and slides the landed racer up to 260 further right.
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        var from = new Vector2(_o2.X + 80 - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        var to = from + new Vector2(110, 0);
        int frame = SignatureArt.Step(t, 12f);
        if (t < Snap) Sprite.Draw(c, frame, from, Colors.White);
        else if (t < Snap + 0.4f) Smoke.Draw(c, SignatureArt.Step(t - Snap, 16f) % 8, (from + Sprite.Size / 2).Floor(), 48);
        if (t >= Land)
        {
            // It lands with a little drop, as if set down from nowhere.
            float drop = 6f * (1f - SignatureArt.EaseOut((t - Land) / 0.15f));
            Sprite.Draw(c, frame, to + new Vector2(260 * leave, -drop), Colors.White);
            if (t < Land + 0.4f) Smoke.Draw(c, SignatureArt.Step(t - Land, 16f) % 8, (to + Sprite.Size / 2).Floor(), 48, true);
        }
    }
}
