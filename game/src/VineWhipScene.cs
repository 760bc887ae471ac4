/*
 * Draws a two-part animated cutaway: in the close-up two vines wave out from the racer and stiffen
 * as they reach; on the stage the vines hook a post baked into the background, the racer is reeled
 * toward it, and leaves stream behind. Bake must run first, because PaintStage reads the textures,
 * origins and ground lines it sets. The post is placed 270 px right of the stage origin in Bake,
 * and the vine target in PaintStage uses that same x, so the two must change together. Cues fires
 * the catch sound at Catch, and the cry and speed-up sound at Pull.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Vine Whip: two vines lash out ahead, catch hold of a post down the track, and reel the racer in
/// along them with leaves shaken loose behind.
/// </summary>
public sealed class VineWhipScene : CutawayScene
{
    /// <summary>
    /// Played at the post for half a second once the vines catch.
    /// </summary>
    private static readonly MoveSheet Grass = new("PRAS-Grass");

    /// <summary>When the vines catch, and when the pull begins.</summary>
    private const float Catch = 0.9f, Pull = 1.3f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(140, 200, 240), SignatureArt.Rgb(180, 222, 244), SignatureArt.Rgb(222, 240, 236)];
    private static readonly Color Meadow = SignatureArt.Rgb(96, 168, 72), MeadowDark = SignatureArt.Rgb(66, 128, 54);
    /// <summary>
    /// Vine is the 3 px body of each lash and VineLit its 1 px highlight; Post colours the baked
    /// post.
    /// </summary>
    private static readonly Color Vine = SignatureArt.Rgb(58, 140, 50), VineLit = SignatureArt.Rgb(140, 210, 100), Post = SignatureArt.Rgb(120, 84, 52);

    private ImageTexture _back1 = null!, _back2 = null!;
    /// <summary>
    /// Top-left corners of the close layout (1) and the stage layout (2).
    /// </summary>
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Embers _leaves2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.3f, "DUN_Vacuum_Cut", 0.7f),
        CutawayCue.Sound(Catch, "DUN_Sticky_Trap", 0.8f),
        CutawayCue.Cry(Pull, 0.85f),
        CutawayCue.Sound(Pull, "DUN_Speed_Up", 0.7f),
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
        var b2 = Land(cells.X + 4, cells.Y + 4, _ground2);
        int post = _o2.X + 270;
        // A 6 px wide post from 40 rows above the ground to 2 below it, baked once into the stage
        // texture instead of being drawn each frame.
        b2.Polygon([new(post - 3, _ground2 - 40), new(post + 3, _ground2 - 40), new(post + 3, _ground2 + 2), new(post - 3, _ground2 + 2)], Post);
        _back2 = b2.Texture();
        // The leaf band starts 60 rows below the stage origin, is 100 rows tall and spans the
        // whole background.
        _leaves2 = new(30, new Rect2(0, _o2.Y + 60, cells.X + 4, 100), 111, 10f, 18f, VineLit, Meadow, MeadowDark);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Meadow, MeadowDark);
        return b;
    }

    /// <summary>A vine from <paramref name="from"/> reaching <paramref name="reach"/> of the way to
    /// <paramref name="to"/>, waving until it is taut.</summary>
    private static void Lash(CanvasItem c, Vector2 from, Vector2 to, float reach, float slack, float t, int seed)
    {
        var points = new List<Vector2>();
        // Thirteen points run from `from` toward `to`, stopping at the fraction reach; when reach
        // is 0 they all fall on `from`.
        for (int i = 0; i <= 12; i++)
        {
            float k = i / 12f * reach;
            // Vertical wave of amplitude 8 × slack px (8 px at slack 1, 0.8 px at 0.1) and 1.5
            // cycles over the full length; t × 14 moves it along, and seed shifts the phase so
            // paired vines don't overlap.
            points.Add(from.Lerp(to, k) + new Vector2(0, slack * 8f * Mathf.Sin(k * Mathf.Pi * 3f + t * 14f + seed)));
        }
        if (points.Count < 2) return;
        // The wide dark line is drawn before the thin light one, so the highlight shows on top.
        c.DrawPolyline(points.ToArray(), Vine, 3);
        c.DrawPolyline(points.ToArray(), VineLit, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 50 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        Sprite.Draw(c, SignatureArt.Step(t, 8f), at, Colors.White);
        var root = at + Sprite.Size / 2;
        // The vines reach out over 0.5 s from 0.3 s, the time of the first sound cue; slack falls
        // from 1 to 0.3 as reach rises, so they wave less as they extend.
        float reach = SignatureArt.EaseOut((t - 0.3f) / 0.5f);
        // The two vines aim 20 px above and 6 px below the sprite centre, with seeds 0 and 2.
        Lash(c, root, new Vector2(_o1.X + 200, root.Y - 20), reach, 1f - reach * 0.7f, t, 0);
        Lash(c, root, new Vector2(_o1.X + 200, root.Y + 6), reach, 1f - reach * 0.7f, t, 2);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float pull = SignatureArt.EaseIn((t - Pull) / 0.6f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        var post = new Vector2(_o2.X + 270, _ground2 - 34);
        // As pull eases over the 0.6 s after Pull, the racer's centre moves from 60 to 230, 40 px
        // short of the post at 270; leave then adds 200.
        var at = new Vector2(_o2.X + 60 + 170 * pull + 200 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        var root = at + Sprite.Size / 2;
        // The argument is 0 at StageFrom − 0.6 and 1 at StageFrom − 0.3, so at StageFrom it is
        // already 2.
        float reach = SignatureArt.EaseOut((t - StageFrom + 0.6f) / 0.3f);
        // Vines are drawn only while leave is not above zero, so they vanish as the exit starts.
        if (leave <= 0)
        {
            // Slack 1 before Catch and 0.1 after it turns an 8 px wave into a nearly straight,
            // taut line.
            Lash(c, root, post, reach, t < Catch ? 1f : 0.1f, t, 0);
            Lash(c, root, post + new Vector2(0, 10), reach, t < Catch ? 1f : 0.1f, t, 2);
        }
        // Loops 7 frames at the post for the 0.5 s after Catch.
        if (t >= Catch && t < Catch + 0.5f) Grass.Draw(c, SignatureArt.Step(t - Catch, 14f) % 7, post.Floor(), 48);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), at, Colors.White);
        // Leaves appear only once the pull has begun, and the last argument scales with pull up to
        // −60.
        if (pull > 0) _leaves2.Draw(c, t, Vector2.Zero, -60f * pull);
    }
}
