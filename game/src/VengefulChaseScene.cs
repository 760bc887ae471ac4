/*
 * Draws a two-part animated cutaway: a close-up in which a shadowed rival slides away to the right
 * while the racer glares, then a wide stage in which the racer runs up behind the rival trailing
 * faded afterimages and streaks. Bake must run before either Paint method, because it builds both
 * background textures and sets the origins and ground lines that the painters read. Cues lines up
 * the sounds with the same clock t, so the cry and speed-up sound land at Chase, when the stage
 * run starts.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Vengeful Chase: the rival that passed it pulls away under a blood-red sky, and the racer sets off
/// after it, closing the gap with every stride, afterimages left burning behind.
/// </summary>
public sealed class VengefulChaseScene : CutawayScene
{
    /// <summary>
    /// Drawn beside the racer in the close-up from t = 0.5 s onward.
    /// </summary>
    private static readonly MoveSheet Leer = new("PRAS-Leer");

    /// <summary>When the chase begins.</summary>
    private const float Chase = 1.1f;

    /// <summary>
    /// Colour stops of the sky gradient above the ground line; Sky[2] also colours the stage
    /// streaks.
    /// </summary>
    private static readonly Color[] Sky = [SignatureArt.Rgb(30, 6, 12), SignatureArt.Rgb(90, 14, 22), SignatureArt.Rgb(170, 40, 36)];
    private static readonly Color Ground = SignatureArt.Rgb(44, 20, 22), GroundDark = SignatureArt.Rgb(26, 12, 14), Shade = SignatureArt.Rgb(20, 8, 12), Ember = SignatureArt.Rgb(255, 90, 60);

    /// <summary>
    /// _back1 is sized by CloseCells for the close-up; _back2 is four cells larger than the stage
    /// cells each way.
    /// </summary>
    private ImageTexture _back1 = null!, _back2 = null!;
    /// <summary>
    /// Top-left corners of the close layout (1) and the stage layout (2); every position in the
    /// painters is an offset from these.
    /// </summary>
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Streaks _streaks2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Mean_Look", 0.8f),
        CutawayCue.Sound(0.6f, "DUN_Leer", 0.7f),
        CutawayCue.Cry(Chase, 0.9f),
        CutawayCue.Sound(Chase, "DUN_Speed_Up", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        // Centres a 160 by 90 layout in the close area with integer division; for example, a 200
        // by 120 area gives _o1 = (20, 15).
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        // Ground lines sit 76 rows below the close origin and 146 rows below the stage origin, and
        // the sprites stand on them.
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
        // The streak band starts 40 rows below the stage origin, is 120 rows tall and spans the
        // whole background.
        _streaks2 = new(30, new Rect2(0, _o2.Y + 40, cells.X + 4, 120), 161, 760f, [Ember, Sky[2]], 12f, 46f);
    }

    /// <summary>
    /// Used for both backgrounds: sky gradient from row 0 down to the ground line, then the ground
    /// gradient from there to the bottom.
    /// </summary>
    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Ground, GroundDark);
        return b;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 60 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        // The rival, a dark shape pulling away to the right.
        float away = SignatureArt.EaseIn((t - CloseFrom) / 0.9f);
        // The rival starts 110 px right of the origin and moves another 60 px as away eases over
        // the 0.9 s after CloseFrom.
        Sprite.Draw(c, SignatureArt.Step(t, 12f), new Vector2(_o1.X + 110 + 60 * away, _ground1 - Sprite.Size.Y), Shade, true);
        Sprite.Draw(c, SignatureArt.Step(t, 8f), at, Colors.White);
        // The frame count starts at 0.5 s rather than 0, so the effect opens on its first frame,
        // then loops through 6 frames at 70% of the sprite's width and 30% of its height.
        if (t > 0.5f) Leer.Draw(c, SignatureArt.Step(t - 0.5f, 12f) % 6, (at + new Vector2(Sprite.Size.X * 0.7f, Sprite.Size.Y * 0.3f)).Floor(), 48);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float chase = SignatureArt.EaseOut((t - Chase) / 1.2f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // The last argument grows with chase, up to 30 (15 when chase is 0.5).
        if (t >= Chase) _streaks2.Draw(c, t, Vector2.Zero, (int)(30 * chase));
        int frame = SignatureArt.Step(t, 14f);
        var rival = new Vector2(_o2.X + 220 + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        // Once chase reaches 1, the racer's centre is at 190, 30 px behind the rival at 220; leave
        // adds 260 to both, so the gap holds as they exit.
        var at = new Vector2(_o2.X + 60 + 130 * chase + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        Sprite.Draw(c, frame, rival, Shade, true);
        // Afterimages sit 48, 32 and 16 px behind the racer with alpha 0.17, 0.25 and 0.5, drawn
        // farthest first so the nearer ones lie on top; the loop condition keeps them hidden
        // before Chase.
        for (int i = 3; i >= 1 && t >= Chase; i--) Sprite.Draw(c, frame, at - new Vector2(16 * i, 0), Ember with { A = 0.5f / i }, true);
        Sprite.Draw(c, frame, at, Colors.White);
    }
}
