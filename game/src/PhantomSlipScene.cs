using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Phantom Slip: under a violet night the racer thins to a ghost, slips out of its own outline and
/// comes back whole a length ahead, its afterimages fading where it was.
/// </summary>
public sealed class PhantomSlipScene : CutawayScene
{
    private static readonly MoveSheet Status = new("PRAS-Teleport");

    /// <summary>When the racer fades out, and when it is back.</summary>
    private const float Fade = 0.55f, Back = 1.45f;

    private static readonly Color[] Night = [SignatureArt.Rgb(20, 12, 40), SignatureArt.Rgb(44, 26, 70), SignatureArt.Rgb(78, 46, 104)];
    private static readonly Color Ground = SignatureArt.Rgb(36, 24, 52), Wisp = SignatureArt.Rgb(190, 150, 255);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Embers _motes1 = null!, _motes2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.1f, "DUN_Mean_Look", 0.7f),
        CutawayCue.Sound(Fade, "DUN_Double_Team", 0.8f),
        CutawayCue.Cry(Back, 0.8f),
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
        _motes1 = new(20, new Rect2(0, 0, size.X, size.Y), 71, 4f, 10f, Wisp, Colors.White);
        _motes2 = new(40, new Rect2(0, 0, cells.X + 4, cells.Y + 4), 72, 6f, 14f, Wisp, Colors.White);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Night);
        b.Gradient(ground, h, Ground);
        return b;
    }

    /// <summary>How much of the racer shows at <paramref name="t"/>: all, fading, nothing, back.</summary>
    private static float Shown(float t) => t < Fade ? 1f : t < Back ? 1f - SignatureArt.EaseOut((t - Fade) / 0.3f) : SignatureArt.EaseOut((t - Back) / 0.15f);

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        int frame = SignatureArt.Step(t, 8f);
        float shown = Shown(t);
        // The outline lingers a beat after the body is gone.
        if (t >= Fade) Sprite.Draw(c, frame, at + new Vector2(0, -1), Wisp with { A = Bright(0.5f) * (1f - shown) }, true);
        Sprite.Draw(c, frame, at, new Color(1, 1, 1, shown));
        _motes1.Draw(c, t);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        var from = new Vector2(_o2.X + 90 - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        var to = from + new Vector2(70, 0);
        int frame = SignatureArt.Step(t, 12f);
        var at = (t < Back ? from : to) + new Vector2(280 * leave, 0);
        // Ghosts between where it was and where it comes back, fading as they go.
        if (t >= Fade)
            for (int i = 1; i <= 4; i++)
                Sprite.Draw(c, frame, from.Lerp(to, i / 5f), Wisp with { A = Bright(0.35f) * (1f - SignatureArt.EaseIn((t - Back) / 0.6f)) * (5 - i) / 5f }, true);
        Sprite.Draw(c, frame, at, new Color(1, 1, 1, Shown(t)));
        if (t >= Back && t < Back + 0.5f) Status.Draw(c, SignatureArt.Step(t - Back, 14f) % 7, (to + Sprite.Size / 2).Floor(), 48);
        _motes2.Draw(c, t, Vector2.Zero, -20f);
    }
}
