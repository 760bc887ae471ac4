/*
 * Plays a two-shot cutaway of a whirl of flame. Bake fixes the backgrounds, layout origins, ground
 * rows and two ember sets once per cell size, and both paint methods read them for each t, so Bake
 * must come first. Whirl draws a flattened ring of eight tongues and is called twice per shot: the
 * back half before the sprite and the front half after, so the racer stands inside the ring. Lift
 * ties the cry, the stage shake, the white flash, the fire sheet and the rise together.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Fire Whirl: tongues of flame rise round the racer and turn about it faster and faster until the
/// whirl lifts and throws it forward in a spray of embers.
/// </summary>
public sealed class FireWhirlScene : CutawayScene
{
    /// <summary>When the whirl lifts off.</summary>
    private const float Lift = 1.4f;

    private static readonly Color[] Dusk = [SignatureArt.Rgb(40, 12, 20), SignatureArt.Rgb(96, 26, 28), SignatureArt.Rgb(176, 64, 36)];
    private static readonly Color Ash = SignatureArt.Rgb(60, 30, 26), AshDark = SignatureArt.Rgb(34, 18, 18);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Embers _embers1 = null!, _embers2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.15f, "DUN_Ember", 0.7f),
        CutawayCue.Sound(0.7f, "DUN_Flame_Wheel", 0.8f),
        CutawayCue.Cry(Lift, 0.9f),
        CutawayCue.Sound(Lift + 0.05f, "DUN_Flare_Blitz", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    /// <summary>
    /// Reports the scene ready only when the shared fire sheet is non-null, since PaintStage draws
    /// from it.
    /// </summary>
    protected override bool Load() => SignatureArt.Fire.Sheet != null;

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
        _embers1 = new(30, new Rect2(0, 0, size.X, size.Y), 81, 8f, 30f, SignatureArt.Yellow, SignatureArt.Orange, Colors.White);
        _embers2 = new(60, new Rect2(0, 0, cells.X + 4, cells.Y + 4), 82, 12f, 50f, SignatureArt.Yellow, SignatureArt.Orange, Colors.White);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Dusk);
        b.Gradient(ground, h, Ash, AshDark);
        return b;
    }

    /// <summary>The ring of tongues round <paramref name="foot"/>; the back half or the front half.</summary>
    private static void Whirl(PixelPen pen, Vector2 foot, float radius, float t, float strength, bool front)
    {
        // The angle grows with t at a rate of 3 + 5 * strength, so the ring spins faster as
        // strength climbs: 3 at strength 0, 6 at 0.6 and 8 at 1.
        float turn = t * (3f + 5f * strength);
        for (int i = 0; i < 8; i++)
        {
            float a = turn + i * Mathf.Tau / 8f;
            // Tongues with a positive sine sit below the foot on screen and form the front half;
            // the rest form the back, so each call draws only its own half.
            if (Mathf.Sin(a) > 0 != front) continue;
            // The ring is an ellipse, radius wide but only 6 pixels deep. Each tongue leans by -6
            // * cos(a), towards the middle from either side.
            var at = foot + new Vector2(radius * Mathf.Cos(a), 6f * Mathf.Sin(a));
            SignatureArt.Tongue(pen, at.X, at.Y, (10 + 30 * strength) * SignatureArt.Flicker(i, t, 0.25f), 6 + 4 * strength, -6 * Mathf.Cos(a), 1f);
        }
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        // The whirl grows over the 0.8 after the close starts, raising tongue height from 10
        // towards 40 and quickening the spin.
        float grow = SignatureArt.EaseOut((t - CloseFrom) / 0.8f);
        var foot = new Vector2(_o1.X + 80, _ground1);
        var pen = Pen(c);
        Whirl(pen, foot, 30, t, grow, false);
        Sprite.Draw(c, SignatureArt.Step(t, 8f), foot - new Vector2(Sprite.Size.X / 2, Sprite.Size.Y), Colors.White);
        Whirl(pen, foot, 30, t, grow, true);
        _embers1.Draw(c, t);
    }

    public override Vector2I StageView(float t) => new(t >= Lift && t < Lift + 0.25f ? Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 2 : -2) : 0, 0);

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float rise = SignatureArt.EaseOut((t - Lift) / 0.4f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // The racer rises 20 pixels with the lift and slides 300 forward as it leaves.
        var foot = new Vector2(_o2.X + 110 + 300 * leave, _ground2 - 20 * rise);
        var pen = Pen(c);
        // Strength starts at 0.6 here, so the stage whirl already spins at rate 6 before the lift
        // and reaches 8 when rise is 1.
        Whirl(pen, foot, 34, t, 0.6f + 0.4f * rise, false);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), foot - new Vector2(Sprite.Size.X / 2, Sprite.Size.Y), Colors.White);
        // For 0.08 after Lift, frame 0 is drawn again over the racer in white at alpha
        // Bright(0.7).
        if (t >= Lift && t < Lift + 0.08f) Sprite.Draw(c, 0, foot - new Vector2(Sprite.Size.X / 2, Sprite.Size.Y), new Color(1, 1, 1, Bright(0.7f)), true);
        Whirl(pen, foot, 34, t, 0.6f + 0.4f * rise, true);
        // Plays fire-sheet frames 6 to 13 once, one per step of a 12-rate count from Lift, then
        // stops.
        if (t >= Lift && SignatureArt.Step(t - Lift, 12f) < 8) SignatureArt.Fire.Draw(c, 6 + SignatureArt.Step(t - Lift, 12f), foot.Floor(), 62);
        _embers2.Draw(c, t, Vector2.Zero, 30 * rise);
    }
}
