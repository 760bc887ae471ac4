/*
 * Plays a cutaway in which the racer swims against a river current and then surges up through the
 * rapids. Bake must run first. It sets the origins, the water lines, the sky/bank/river
 * backgrounds and two Streaks sets for the current. In both shots the sprite is clipped at the
 * water line, so only the part above it shows. On stage, from Break, the racer rises and moves
 * right while a larger splash plays, and from ExitFrom it slides further away.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Upstream: the racer in the river, the current running hard against it, and it swims up it anyway,
/// the water breaking white over its head as it climbs the rapids.
/// </summary>
public sealed class UpstreamScene : CutawayScene
{
    private static readonly MoveSheet Water = new("PRAS-Water");

    /// <summary>When it breaks through the rapids.</summary>
    private const float Break = 1.3f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(96, 150, 200), SignatureArt.Rgb(150, 192, 224), SignatureArt.Rgb(204, 226, 240)];
    private static readonly Color[] River = [SignatureArt.Rgb(70, 140, 210), SignatureArt.Rgb(48, 110, 180), SignatureArt.Rgb(30, 78, 140)];
    private static readonly Color Bank = SignatureArt.Rgb(90, 140, 70), Foam = SignatureArt.Rgb(236, 246, 255);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _water1, _water2;
    private SignatureArt.Streaks _current1 = null!, _current2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.1f, "DUN_Waterfall", 0.7f),
        CutawayCue.Sound(0.6f, "DUN_Surf", 0.7f),
        CutawayCue.Cry(Break, 0.85f),
        CutawayCue.Sound(Break, "DUN_Aqua_Tail", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        // The water line is 60 below the close origin and 120 below the stage origin.
        _water1 = _o1.Y + 60;
        _water2 = _o2.Y + 120;
        _back1 = Stream(size.X, size.Y, _water1).Texture();
        _back2 = Stream(cells.X + 4, cells.Y + 4, _water2).Texture();
        // The stage current has twice as many streaks (40 against 20) and a larger negative value
        // (-240 against -160). Each set fills the area below its water line.
        _current1 = new(20, new Rect2(0, _water1, size.X, size.Y - _water1), 141, -160f, [Foam, River[0]], 6f, 20f);
        _current2 = new(40, new Rect2(0, _water2, cells.X + 4, cells.Y + 4 - _water2), 142, -240f, [Foam, River[0]], 8f, 30f);
    }

    private static SignatureArt.Bake Stream(int w, int h, int water)
    {
        var b = new SignatureArt.Bake(w, h);
        // The bank is the 8-row strip just above the water line.
        b.Gradient(0, water - 8, Sky);
        b.Gradient(water - 8, water, Bank);
        b.Gradient(water, h, River);
        return b;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        _current1.Draw(c, t);
        // Head and shoulders out of the water, bobbing against the current.
        float bob = 2f * Mathf.Sin(t * 9f);
        // With the sprite top at 0.6 of its height above the water line, about 60% of it shows,
        // and it bobs by ±2.
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _water1 - Sprite.Size.Y * 0.6f + bob);
        // The clip box has a margin of 4 on the top and sides, and its bottom sits at the water
        // line plus 2, which hides the part of the sprite under the water.
        Sprite.DrawClipped(c, SignatureArt.Step(t, 8f), at, Colors.White, new Rect2(at.X - 4, at.Y - 4, Sprite.Size.X + 8, _water1 + 2 - at.Y + 4));
        // The splash loops frames 0–3 at the sprite's right edge on the water line.
        Water.Draw(c, SignatureArt.Step(t, 12f) % 4, new Vector2(_o1.X + 80 + Sprite.Size.X / 2f, _water1).Floor(), 48);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        _current2.Draw(c, t);
        float climb = SignatureArt.EaseOut((t - Break) / 0.5f), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // Climb lifts the sprite from 0.6 to 0.9 of its height above the water and moves it 80
        // right; leave adds up to 240 more.
        var at = new Vector2(_o2.X + 100 + 80 * climb + 240 * leave - Sprite.Size.X / 2, _water2 - Sprite.Size.Y * (0.6f + 0.3f * climb));
        Sprite.DrawClipped(c, SignatureArt.Step(t, 12f), at, Colors.White, new Rect2(at.X - 4, at.Y - 4, Sprite.Size.X + 8, _water2 + 2 - at.Y + 4));
        // The break splash uses frames 4–7 at size 60, against frames 0–3 at size 48 for the close
        // splash.
        if (t >= Break && t < Break + 0.6f) Water.Draw(c, 4 + SignatureArt.Step(t - Break, 14f) % 4, new Vector2(at.X + Sprite.Size.X / 2f, _water2).Floor(), 60);
    }
}
