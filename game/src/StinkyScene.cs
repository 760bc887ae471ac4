/*
 * Plays a cutaway in which green fumes rise off the racer, flies fall and a haze is left behind.
 * Bake must run first to set the origins, ground lines, baked mud backgrounds and the flies. The
 * close shot draws the racer with fumes that strengthen from CloseFrom, while the flies circle and
 * then drop after 0.8. The stage shot draws full-strength fumes, a haze band that grows from Reek
 * behind the racer, and a Poison burst for 0.6 after Reek. Both shots share the static Fumes
 * routine.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Stinky: a green fug rises off the racer in wavy lines, and the air round it turns so thick that the
/// flies drop out of it and the track behind is left in a haze.
/// </summary>
public sealed class StinkyScene : CutawayScene
{
    private static readonly MoveSheet Poison = new("PRAS-Poison");

    /// <summary>When the fug is at its worst.</summary>
    private const float Reek = 1.2f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(96, 120, 88), SignatureArt.Rgb(132, 154, 110), SignatureArt.Rgb(176, 186, 140)];
    private static readonly Color Mud = SignatureArt.Rgb(94, 80, 56), MudDark = SignatureArt.Rgb(66, 56, 42), Fug = SignatureArt.Rgb(150, 200, 80), FugDark = SignatureArt.Rgb(100, 150, 60);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    /// <summary>
    /// This is used only by the close shot.
    /// </summary>
    private SignatureArt.Embers _flies1 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Toxic", 0.7f),
        CutawayCue.Cry(Reek, 0.8f),
        CutawayCue.Sound(Reek, "DUN_Poison_Trap", 0.8f),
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
        // The flies are confined to an 80×50 box above the close layout's racer.
        _flies1 = new(8, new Rect2(_o1.X + 40, _o1.Y + 10, 80, 50), 131, 6f, 2f, SignatureArt.Rgb(30, 30, 30));
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Mud, MudDark);
        return b;
    }

    /// <summary>Wavy lines rising from <paramref name="foot"/>, <paramref name="strength"/> of them.</summary>
    private static void Fumes(CanvasItem c, Vector2 foot, float width, float t, float strength)
    {
        // The strength scales the number of lines: 1 gives 6 and 0.5 gives 3, and truncation gives
        // none below about 0.17.
        int lines = (int)(6 * strength);
        for (int i = 0; i < lines; i++)
        {
            // The lines sit at evenly spaced cell centres across the width; a width of 60 with 6
            // lines puts them at offsets -25, -15, …, 25 from foot.
            float x0 = foot.X - width / 2 + width * (i + 0.5f) / Math.Max(1, lines);
            // Each line climbs at 30 per time unit and wraps every 40. The 13-per-line offset
            // keeps the lines out of step, and PosMod keeps the rise non-negative.
            float rise = Mathf.PosMod(t * 30f + i * 13f, 40f);
            var points = new List<Vector2>();
            for (int k = 0; k <= 6; k++)
                points.Add(new Vector2(x0 + 3f * Mathf.Sin(k * 1.3f + t * 8f + i), foot.Y - rise - k * 4f).Floor());
            // The alpha falls from 1 to 0 as rise nears 40, so each line fades before it wraps
            // back to the foot. The two colours alternate by line.
            c.DrawPolyline(points.ToArray(), (i % 2 == 0 ? Fug : FugDark) with { A = 1f - rise / 40f }, 2);
        }
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        Sprite.Draw(c, SignatureArt.Step(t, 6f), at, Colors.White);
        Fumes(c, new Vector2(_o1.X + 80, _ground1 - Sprite.Size.Y / 2), Sprite.Size.X, t, SignatureArt.EaseOut((t - CloseFrom) / 0.6f));
        // The flies buzz round, then drop out of the air.
        if (t < 0.8f) _flies1.Draw(c, t, Vector2.Zero, 20f);
        else _flies1.Draw(c, t, new Vector2(0, 60f * SignatureArt.EaseIn((t - 0.8f) / 0.3f)));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        // The haze eases in over 0.5 after Reek.
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f), haze = SignatureArt.EaseOut((t - Reek) / 0.5f);
        var at = new Vector2(_o2.X + 140 + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        // The band runs from the left edge to the racer's left x, so it trails behind the racer
        // and lengthens as the racer leaves.
        if (haze > 0) c.DrawRect(new Rect2(0, _o2.Y + 60, at.X, 100), Fug with { A = Bright(0.25f) * haze });
        Sprite.Draw(c, SignatureArt.Step(t, 10f), at, Colors.White);
        // On stage the fumes run at full strength from the start and are 1.4 times the sprite
        // width.
        Fumes(c, at + new Vector2(Sprite.Size.X / 2f, Sprite.Size.Y / 2f), Sprite.Size.X * 1.4f, t, 1f);
        if (t >= Reek && t < Reek + 0.6f) Poison.Draw(c, SignatureArt.Step(t - Reek, 14f) % 8, (at + Sprite.Size / 2).Floor(), 48);
    }
}
