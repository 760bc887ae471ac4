/*
 * Plays a cutaway in two views: a close-up of the racer hopping on the spot under a full moon,
 * then a stage where it skips forward as stars appear. Bake must run before either paint method,
 * since it sets the layout origins and ground lines, bakes each backdrop with its own moon and
 * builds the two star layers. Cues puts bounce sounds at Skip and Skip + Beat, which is 1.2 and
 * 1.65 seconds, the landings of the first two skips.
 */
using System;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Moonlit Skip: a full moon over a quiet night track, and the racer skipping down it in long, light
/// arcs, the stars coming out round it as it goes.
/// </summary>
public sealed class MoonlitSkipScene : CutawayScene
{
    private static readonly MoveSheet Moonlight = new("PRAS-Moonlight");

    /// <summary>When the skipping starts on the stage, and how long one skip takes.</summary>
    private const float Skip = 1.2f, Beat = 0.45f;

    /// <summary>
    /// The three night stops run from the top of the backdrop down to the ground line.
    /// </summary>
    private static readonly Color[] Night = [SignatureArt.Rgb(10, 14, 40), SignatureArt.Rgb(22, 30, 72), SignatureArt.Rgb(44, 56, 104)];
    private static readonly Color Moon = SignatureArt.Rgb(250, 244, 210), MoonGlow = SignatureArt.Rgb(150, 160, 210), Grass = SignatureArt.Rgb(30, 50, 60), GrassDark = SignatureArt.Rgb(18, 30, 40);

    private ImageTexture _back1 = null!, _back2 = null!;
    private Vector2I _o1, _o2;
    private int _ground1, _ground2;
    private SignatureArt.Embers _stars1 = null!, _stars2 = null!;

    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.1f, "DUN_Moonlight", 0.8f),
        CutawayCue.Cry(0.9f, 0.75f),
        CutawayCue.Sound(Skip, "DUN_Bounced", 0.7f),
        CutawayCue.Sound(Skip + Beat, "DUN_Bounced", 0.6f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),
    ];

    public override void Bake(Vector2I cells)
    {
        var size = CloseCells(cells);
        _o1 = new((size.X - 160) / 2, (size.Y - 90) / 2);
        _o2 = LayoutAt(cells);
        _ground1 = _o1.Y + 76;
        _ground2 = _o2.Y + 146;
        // The moon sits at +124, +22 with radius 12 in the close view, and at +250, +40 with
        // radius 20 on the larger stage.
        _back1 = Land(size.X, size.Y, _ground1, new Vector2I(_o1.X + 124, _o1.Y + 22), 12).Texture();
        _back2 = Land(cells.X + 4, cells.Y + 4, _ground2, new Vector2I(_o2.X + 250, _o2.Y + 40), 20).Texture();
        // Stars are confined to the sky above the ground line.
        _stars1 = new(24, new Rect2(0, 0, size.X, _ground1), 171, 1f, 2f, Colors.White, Moon);
        _stars2 = new(50, new Rect2(0, 0, cells.X + 4, _ground2), 172, 1f, 3f, Colors.White, Moon);
    }

    private static SignatureArt.Bake Land(int w, int h, int ground, Vector2I moon, int r)
    {
        var b = new SignatureArt.Bake(w, h);
        b.Gradient(0, ground, Night);
        // The glow oval is 3 cells wider and is drawn first, so the moon disc covers all but a
        // 3-cell ring of it.
        b.Oval(moon.X - r - 3, moon.Y - r - 3, moon.X + r + 3, moon.Y + r + 3, MoonGlow);
        b.Oval(moon.X - r, moon.Y - r, moon.X + r, moon.Y + r, Moon);
        b.Gradient(ground, h, Grass, GrassDark);
        return b;
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        c.DrawTexture(_back1, Vector2.Zero);
        _stars1.Draw(c, t);
        // A little skip on the spot, ready to go.
        float k = Mathf.PosMod(t / Beat, 1f);
        var at = new Vector2(_o1.X + 70 - Sprite.Size.X / 2, _ground1 - Sprite.Size.Y - 10f * 4f * k * (1f - k));
        Sprite.Draw(c, SignatureArt.Step(t, 8f), at, Colors.White);
        // Drawing the same frame a second time with a faint moon-glow tint gives the racer a soft
        // sheen.
        Sprite.Draw(c, SignatureArt.Step(t, 8f), at, MoonGlow with { A = Bright(0.2f) }, true);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        c.DrawTexture(_back2, Vector2.Zero);
        // The stars come out as it skips.
        if (t >= Skip) _stars2.Draw(c, t - Skip);
        float leave = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        float x = _o2.X + 60, hop = 0;
        if (t >= Skip)
        {
            float since = t - Skip, k = Mathf.PosMod(since / Beat, 1f);
            // x moves 60 cells per beat, capped at 200. At since = 0.9, which is two beats, x has
            // moved 120. The cap is reached at 3.33 beats, about 1.5 seconds.
            x += Mathf.Min(200f, since / Beat * 60f);
            // The hop carries on every beat after x stops, so the racer keeps skipping in place.
            // It peaks at 30 cells at k = 0.5.
            hop = 30f * 4f * k * (1f - k);
            // A moonlight burst shows during the first quarter of each skip, cycling through 6
            // frames.
            if (k < 0.25f) Moonlight.Draw(c, SignatureArt.Step(k * Beat, 20f) % 6, new Vector2(x, _ground2).Floor(), 48);
        }
        // On exit the racer slides up to 260 cells to the right as leave eases in.
        var at = new Vector2(x + 260 * leave - Sprite.Size.X / 2, _ground2 - Sprite.Size.Y - hop);
        Sprite.Draw(c, SignatureArt.Step(t, 12f), at, Colors.White);
    }
}
