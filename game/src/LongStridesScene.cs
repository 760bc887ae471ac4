/*
 * Plays a cutaway in two views: a close-up of the racer stepping, then a stage where it makes
 * three long bounds. Bake must run first, because it sets the layout origins and ground lines and
 * bakes both backdrops and the streak layer that the paint methods draw. The stage backdrop is 4
 * cells larger than the given cells in each direction. Cues schedules the step sounds at Bound,
 * Bound + Beat and Bound + 2·Beat, which is 1.2, 1.6 and 2.0 seconds, the starts of the three arcs
 * in PaintStage.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Long Strides: the racer lengthens its stride until each bound covers half the stage, dust kicked up
/// at every footfall and the track rushing by underneath.
/// </summary>
public sealed class LongStridesScene : CutawayScene
{
    /// <summary>
    /// The sheet is loaded once when the class is first used and shared by every instance.
    /// </summary>
    private static readonly MoveSheet Dust = new("PRAS-Revenge");

    /// <summary>When the bounding starts on the stage.</summary>
    private const float Bound = 1.2f;

    /// <summary>One bound's length, in seconds.</summary>
    private const float Beat = 0.4f;

    /// <summary>
    /// The three sky stops run from the top of the backdrop down to the ground line.
    /// </summary>
    private static readonly Color[] Sky = [SignatureArt.Rgb(232, 180, 110), SignatureArt.Rgb(244, 210, 150), SignatureArt.Rgb(250, 232, 190)];
    private static readonly Color Plain = SignatureArt.Rgb(200, 170, 100), PlainDark = SignatureArt.Rgb(160, 128, 74), Mesa = SignatureArt.Rgb(170, 110, 74);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Streaks _streaks2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Stomp", 0.7f),
        CutawayCue.Cry(0.8f, 0.8f),
        CutawayCue.Sound(Bound, "DUN_Tile_Step", 0.8f),
        CutawayCue.Sound(Bound + Beat, "DUN_Tile_Step", 0.8f),
        CutawayCue.Sound(Bound + 2 * Beat, "DUN_Tile_Step", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        // Centres a 160×90 layout inside the close view.
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2).Texture();
        _streaks2 = new(24, new Rect2(0, _o2.Y + 90, cells.X + 4, 70), 121, 500f, [Sky[2], Plain], 10f, 36f);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        // Mesas stand every 110 cells from x = 20, each a trapezoid 72 wide at the base and 30
        // high. A backdrop 250 wide gets mesas at 20, 130 and 240, and the last one runs past the
        // edge.
        for (int x = 20; x < w; x += 110) b.Polygon([new(x, ground), new(x + 12, ground - 30), new(x + 60, ground - 30), new(x + 72, ground)], Mesa);
        b.Gradient(ground, h, Plain, PlainDark);
        return b;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        // The stride lengthens: each step a little lower and longer, the body dipping with it.
        float dip = 3f * Mathf.Abs(Mathf.Sin(t * 8f)) * SignatureArt.EaseOut((t - CloseFrom) / 0.6f);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y + dip);
        Sprite.Draw(c, SignatureArt.Step(t, 10f), at, Colors.White);
        // Dust starts half a second in, cycling through 8 frames at 14 frames a second.
        if (t > 0.5f) Dust.Draw(c, SignatureArt.Step(t - 0.5f, 14f) % 8, new Vector2(at.X, _ground1 - 4).Floor(), 48, true);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        float x = _o2.X + 70, hop = 0;
        if (t >= Bound)
        {
            float since = t - Bound;
            // Splits the time since Bound into the bound's index and its fraction. At t = 1.9,
            // since = 0.7, so bound = 1 and k = 0.75.
            int bound = (int)(since / Beat);
            float k = since / Beat - bound;
            // Each bound is an arc 50 cells long and 24 high.
            x += Mathf.Min(3f, bound + k) * 50f;
            // 4k(1−k) peaks at 1 when k = 0.5, giving a 24-cell hop. At k = 0.75 the hop is 18,
            // and from the fourth bound on it is flat.
            hop = bound < 3 ? 24f * 4f * k * (1f - k) : 0f;
            _streaks2.Draw(c, t, Vector2.Zero, 24);
            // Dust shows for the first 30% of each of the first four bounds, so the fourth puff
            // lands where travel has stopped.
            if (bound < 4 && k < 0.3f) Dust.Draw(c, SignatureArt.Step(k * Beat, 20f) % 8, new Vector2(x - 6, _ground2 - 4).Floor(), 48, true);
        }
        // On exit the racer slides up to 260 cells to the right as leave eases in.
        var at = new Vector2(x + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y - hop);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), at, Colors.White);
    }
}
