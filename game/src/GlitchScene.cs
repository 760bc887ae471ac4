using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Glitch: the picture tears. The racer's rows slide out of line, blocks of wrong colour flash over the
/// frame, and when it settles the racer is somewhere further up the track than it was.
/// </summary>
public sealed class GlitchScene : CutawayScene
{
    /// <summary>When the tearing is worst, and when it settles.</summary>
    private const float Tear = 0.8f, Settle = 1.5f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(24, 24, 40), SignatureArt.Rgb(40, 40, 70), SignatureArt.Rgb(64, 64, 104)];
    private static readonly Color Floor = SignatureArt.Rgb(50, 50, 70), FloorDark = SignatureArt.Rgb(30, 30, 46);
    private static readonly Color[] Blocks = [SignatureArt.Rgb(255, 0, 200), SignatureArt.Rgb(0, 255, 220), SignatureArt.Rgb(255, 255, 0), Colors.White];

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Confused", 0.7f),
        CutawayCue.Sound(Tear, "DUN_Identify", 0.8f),
        CutawayCue.Cry(Settle, 0.8f),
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
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        b.Gradient(ground, h, Floor, FloorDark);
        // A grid on the floor, the kind a world drawn by a machine has.
        for (int x = 0; x < w; x += 16) b.Line(new Vector2(x, ground), new Vector2(x, h), FloorDark);
        return b;
    }

    /// <summary>How torn the picture is at <paramref name="t"/>, 0..1.</summary>
    private static float Torn(float t) => SignatureArt.EaseIn((t - 0.2f) / (Tear - 0.2f)) * (1f - SignatureArt.EaseOut((t - Tear) / (Settle - Tear)));

    /// <summary>The racer drawn in bands of four rows, each band slid by its own hashed amount.</summary>
    private void Torn(CanvasItem c, int frame, Vector2 at, float t, float torn)
    {
        int step = SignatureArt.Step(t, 15f);
        for (int y = 0; y < Sprite.Size.Y; y += 4)
        {
            float slide = torn <= 0 ? 0 : Mathf.Round((SpeedFx.Hash(y, step) - 0.5f) * 24f * torn);
            Sprite.DrawClipped(c, frame, at + new Vector2(slide, 0), Colors.White, new Rect2(at.X + slide - 2, at.Y + y, Sprite.Size.X + 4, 4));
        }
    }

    private static void Noise(CanvasItem c, Rect2 area, float t, float torn)
    {
        int step = SignatureArt.Step(t, 15f);
        for (int i = 0; i < (int)(12 * torn); i++)
        {
            var at = area.Position + new Vector2(SpeedFx.Hash(i, step) * area.Size.X, SpeedFx.Hash(i + 50, step) * area.Size.Y);
            c.DrawRect(new Rect2(at.Floor(), new Vector2(4 + 20 * SpeedFx.Hash(i, step + 1), 2 + 4 * SpeedFx.Hash(i, step + 2)).Floor()), Blocks[i % Blocks.Length] with { A = 0.8f });
        }
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        float torn = Torn(t);
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        Torn(c, SignatureArt.Step(t, 8f), at, t, torn);
        Noise(c, new Rect2(_o1, new Vector2(160, 90)), t, torn);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float torn = Torn(t), leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        var at = new Vector2(_o2.X + (t < Settle ? 80 : 180) + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        Torn(c, SignatureArt.Step(t, 12f), at, t, torn);
        Noise(c, new Rect2(_o2, new Vector2(320, 180)), t, torn);
    }
}
