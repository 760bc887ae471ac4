/*
 * Plays a two-shot cutaway of blue dragon fire. Bake works out the backgrounds, layout origins,
 * ground rows and streak set once per cell size, and PaintClose, StageView and PaintStage read
 * those fields for each t, so Bake must run before any paint. Cues puts the sounds and the cry on
 * the same clock. Surge ties the cry and the speed-up sound to the moment the stage racer moves
 * and the view shakes.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Dragon Rage Surge: blue dragon fire wells up round the racer, bolts crack over the storm, and the
/// rage carries it forward in one surge, the flames streaming behind.
/// </summary>
public sealed class DragonRageSurgeScene : CutawayScene
{
    /// <summary>When the surge breaks.</summary>
    private const float Surge = 1.35f;

    private static readonly Color[] Storm = [SignatureArt.Rgb(14, 12, 36), SignatureArt.Rgb(34, 28, 74), SignatureArt.Rgb(60, 48, 112)];
    private static readonly Color[] Dragon = [Colors.White, SignatureArt.Rgb(170, 190, 255), SignatureArt.Rgb(110, 96, 240), SignatureArt.Rgb(70, 40, 170)];
    private static readonly Color Rock = SignatureArt.Rgb(40, 34, 58), RockDark = SignatureArt.Rgb(24, 20, 38), Bolt = SignatureArt.Rgb(200, 210, 255);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Streaks _streaks2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.1f, "DUN_Rage", 0.8f),
        CutawayCue.Sound(0.8f, "DUN_Thunder_Shock", 0.7f),
        CutawayCue.Cry(Surge, 0.9f),
        CutawayCue.Sound(Surge, "DUN_Speed_Up", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        // Centres a 160 by 90 box in the close canvas. For a 200 by 120 canvas, _o1 is (20, 15),
        // and the ground row 76 rows into the box falls at y 91.
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
        // Twenty-eight streaks in a band that starts 30 rows below the stage origin and is 120
        // rows deep. PaintStage draws only (int)(28 * surge) of them, so they appear as the surge
        // builds.
        _streaks2 = new(28, new Rect2(0, _o2.Y + 30, cells.X + 4, 120), 91, 720f, [Dragon[1], Dragon[2]], 14f, 50f);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Storm);
        b.Gradient(ground, h, Rock, RockDark);
        return b;
    }

    private static void Flames(PixelPen pen, Vector2 foot, float t, float strength, float lean)
    {
        // Five tongues sit at 8-pixel spacing, from 16 left to 16 right of the foot, and each
        // flickers with its own first argument (20 to 24). The height 8 + 26 * strength goes from
        // 8 at strength 0 to 34 at strength 1.
        for (int i = 0; i < 5; i++)
            SignatureArt.Tongue(pen, foot.X - 16 + 8 * i, foot.Y, (8 + 26 * strength) * SignatureArt.Flicker(20 + i, t, 0.3f), 8, lean, 1f, Dragon);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var pen = Pen(c);
        var foot = new Vector2(_o1.X + 80, _ground1);
        // The bolts crack twice over the close, a frame or two each.
        foreach (float at in new[] { 0.5f, 0.85f })
            if (t >= at && t < at + 0.1f)
                pen.Path(SignatureArt.Bolt(new Vector2(foot.X - 50, _o1.Y), foot + new Vector2(-20, -40), 6f, 8f, (int)(at * 10)), Bolt);
        // Strength eases on (t - CloseFrom) / 0.6, so the flames rise over the 0.6 after the close
        // begins, leaning slightly left at -2.
        Flames(pen, foot, t, SignatureArt.EaseOut((t - CloseFrom) / 0.6f), -2f);
        Sprite.Draw(c, SignatureArt.Step(t, 8f), foot - new Vector2(Sprite.Size.X / 2, Sprite.Size.Y), Colors.White);
    }

    /// <summary>
    /// Shakes the stage sideways for 0.2 after Surge, alternating Jolt(2) and Jolt(-2) with the
    /// parity of a 24-rate step. Outside that window the offset is zero, and y is always zero.
    /// </summary>
    public override Vector2I StageView(float t) => new(t >= Surge && t < Surge + 0.2f ? Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 2 : -2) : 0, 0);

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        var pen = Pen(c);
        // Each ramp's input is zero at its start time: surge runs over the 0.35 after Surge, and
        // leave over the 0.3 after ExitFrom.
        float surge = SignatureArt.EaseOut((t - Surge) / 0.35f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        if (surge > 0) _streaks2.Draw(c, t, Vector2.Zero, (int)(28 * surge));
        // The racer slides 60 pixels forward with the surge and a further 300 as it leaves.
        var foot = new Vector2(_o2.X + 100 + 60 * surge + 300 * leave, _ground2);
        Flames(pen, foot - new Vector2(14 * surge, 0), t, 0.6f + 0.4f * surge, -14f * surge);
        int frame = SignatureArt.Step(t, 12f);
        var at = foot - new Vector2(Sprite.Size.X / 2, Sprite.Size.Y);
        // Two tinted copies trail 36 and 18 pixels behind at alpha 0.2 and 0.4. The farther one is
        // drawn first so the nearer lies over it, and the loop is skipped until surge is positive.
        for (int i = 2; i >= 1 && surge > 0; i--) Sprite.Draw(c, frame, at - new Vector2(18 * i, 0), Dragon[2] with { A = 0.4f / i }, true);
        Sprite.Draw(c, frame, at, Colors.White);
    }
}
