using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Rollout: the racer tucks in and rolls, slow at first on the close, then faster and faster down the
/// road on the stage until it is a blur with the dust spinning off behind it.
/// </summary>
public sealed class RolloutScene : CutawayScene
{
    private static readonly MoveSheet Dust = new("PRAS-Revenge");

    /// <summary>When the roll takes off on the stage.</summary>
    private const float Roll = 1.3f;

    private static readonly Color[] Sky = [SignatureArt.Rgb(120, 180, 232), SignatureArt.Rgb(160, 206, 240), SignatureArt.Rgb(206, 230, 246)];
    private static readonly Color Road = SignatureArt.Rgb(196, 160, 110), RoadDark = SignatureArt.Rgb(150, 116, 78), Hill = SignatureArt.Rgb(104, 150, 84);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Streaks _streaks2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.2f, "DUN_Rollout", 0.7f),
        CutawayCue.Cry(0.9f, 0.8f),
        CutawayCue.Sound(Roll, "DUN_Speed_Up", 0.8f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 74;
        _back1 = Land(size.X, size.Y, _ground1).Texture();
        _ground2 = _o2.Y + 140;
        var b2 = Land(cells.X + 4, cells.Y + 4, _ground2);
        // Ruts down the road, so the roll has something to run along.
        for (int x = 0; x < b2.Width; x += 9) b2.Put(x, _ground2 + 12, RoadDark);
        _back2 = b2.Texture();
        _streaks2 = new(30, new Rect2(0, _o2.Y + 40, cells.X + 4, 110), 41, 640f, [Colors.White, Sky[2]], 12f, 44f);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Sky);
        for (int x = 0; x < w; x += 40) b.Oval(x - 34, ground - 18, x + 34, ground + 6, Hill);
        b.Gradient(ground, h, Road, RoadDark);
        return b;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        // The tuck: the body turns a quarter as it curls, then starts to turn over.
        float curl = SignatureArt.EaseBoth((t - CloseFrom) / 0.4f);
        float spin = curl * 0.6f + SignatureArt.EaseIn((t - 0.6f) / 0.4f) * 4f;
        var at = new Vector2(_o1.X + 80 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y);
        var pivot = at + new Vector2(Sprite.Size.X / 2f, Sprite.Size.Y * 0.6f);
        Sprite.DrawTurned(c, SignatureArt.Step(t, 8f), at, Colors.White, spin, pivot);
        if (t > 0.6f) Dust.Draw(c, SignatureArt.Step(t - 0.6f, 12f) % 8, new Vector2(pivot.X - 24, _ground1 - 6).Floor(), 48, true);
    }

    public override Vector2I StageView(float t) => new(0, t >= Roll && t < Roll + 0.2f ? Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1) : 0);

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        float rush = SignatureArt.EaseIn((t - Roll) / 0.8f);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        if (rush > 0) _streaks2.Draw(c, t, Vector2.Zero, (int)(30 * rush));
        var at = new Vector2(_o2.X + 120 + 40 * rush + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y);
        var pivot = at + new Vector2(Sprite.Size.X / 2f, Sprite.Size.Y * 0.6f);
        // Faster and faster: the turn builds on the square of the time since the roll began.
        float spin = t < Roll ? 0f : 9f * (t - Roll) * (t - Roll) + 6f * (t - Roll);
        for (int i = 3; i >= 1 && rush > 0.3f; i--)
            Sprite.DrawTurned(c, 0, at - new Vector2(i * 14 * rush, 0), new Color(1, 1, 1, (4 - i) / 8f), spin - i * 0.4f, pivot - new Vector2(i * 14 * rush, 0));
        Sprite.DrawTurned(c, 0, at, Colors.White, spin, pivot);
        if (t >= Roll) Dust.Draw(c, SignatureArt.Step(t, 14f) % 8, new Vector2(at.X - 10, _ground2 - 8).Floor(), 48, true);
    }
}
