/*
 * Plays a two-shot cutaway in which a sprite clamps a rival in its pincers, hoists him, then runs
 * down a dirt road and throws him. Load measures each sprite frame's pincer gap and eye, and ranks
 * frames as open, half and shut. Bake renders the static backdrops into textures, which PaintClose
 * and PaintStage then redraw every frame from the time t alone. Poses, camera jolts and the Cues
 * sound times all key off the same timeline constants, so moving one constant moves all of them.
 * The held rival is placed at the current frame's gap point, rotated about the head pivot, so he
 * follows the pincers through every lean.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Pinsir's signature cutaway: Vice Grip, then a throw down the road.</summary>

public sealed class ViceGripScene : CutawayScene
{
    /// <summary>
    /// Effect sheets for the stage's finishing beats: status frames over the dizzy rival, a flash
    /// at the release and a strike at the landing. Load returns false unless all three have a
    /// loaded Sheet.
    /// </summary>
    private static readonly MoveSheet StatusSheet = new("PRAS-Status");
    private static readonly MoveSheet MegahornSheet = new("PRAS-Megahorn");
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    /// <summary>
    /// Sky colours, from the top of the sky down. The woods bake uses entries 2 to 4; the stage sky
    /// uses all five and fills everything below the forest line with the last one.
    /// </summary>
    private static readonly Color[] SkyGold = [
        SignatureArt.Rgb(122, 140, 196), SignatureArt.Rgb(196, 160, 176),
        SignatureArt.Rgb(246, 186, 130), SignatureArt.Rgb(252, 214, 140),
        SignatureArt.Rgb(255, 236, 178),
    ];
    private static readonly Color Sun = SignatureArt.Rgb(255, 246, 210);
    private static readonly Color SunRim = SignatureArt.Rgb(255, 222, 150);
    private static readonly Color HillFar = SignatureArt.Rgb(150, 136, 160);
    private static readonly Color HillNear = SignatureArt.Rgb(104, 110, 128);
    private static readonly Color PineFar = SignatureArt.Rgb(80, 96, 104);
    private static readonly Color PineNear = SignatureArt.Rgb(52, 70, 70);
    private static readonly Color Trunk = SignatureArt.Rgb(108, 62, 44);
    private static readonly Color TrunkDark = SignatureArt.Rgb(70, 40, 34);
    private static readonly Color TrunkLit = SignatureArt.Rgb(214, 128, 72);
    private static readonly Color Needles = SignatureArt.Rgb(40, 66, 50);
    private static readonly Color NeedlesLit = SignatureArt.Rgb(96, 110, 56);
    private static readonly Color Ray = SignatureArt.Rgb(255, 230, 160);
    private static readonly Color Dustmote = SignatureArt.Rgb(255, 240, 200);
    private static readonly Color Dirt = SignatureArt.Rgb(150, 104, 68);
    private static readonly Color DirtLit = SignatureArt.Rgb(184, 132, 84);
    private static readonly Color DirtDark = SignatureArt.Rgb(116, 78, 54);
    private static readonly Color Rut = SignatureArt.Rgb(96, 64, 48);
    private static readonly Color Sawdust = SignatureArt.Rgb(232, 198, 136);
    private static readonly Color LogEnd = SignatureArt.Rgb(232, 188, 120);
    private static readonly Color LogRing = SignatureArt.Rgb(196, 146, 88);
    private static readonly Color Bark = SignatureArt.Rgb(92, 58, 42);
    private static readonly Color BarkLit = SignatureArt.Rgb(150, 94, 58);
    private static readonly Color Plank = SignatureArt.Rgb(158, 100, 62);
    private static readonly Color PlankDark = SignatureArt.Rgb(116, 72, 48);
    private static readonly Color PlankLit = SignatureArt.Rgb(208, 140, 84);
    private static readonly Color RoofTin = SignatureArt.Rgb(118, 112, 116);
    private static readonly Color RoofLit = SignatureArt.Rgb(220, 170, 120);
    private static readonly Color Rival = SignatureArt.Rgb(66, 50, 58);
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 214, 140);
    private static readonly Color Sweat = SignatureArt.Rgb(170, 220, 255);

    /// <summary>
    /// Rotates about the floored pivot, the same whole-pixel centre the sprite is drawn about, so a
    /// gap point carried by Turn stays on the turned sprite.
    /// </summary>
    private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle) => pivot.Floor() + (p - pivot.Floor()).Rotated(angle);

    /// <summary>The rival's shape about a body point, in rotated local offsets: legs, arms,
    /// body, head and beak, with a rim-lit outline, then the eye.</summary>
    private static void DrawRival(PixelPen pen, Vector2 mid, float s, int step, bool flail, float spin = 0, bool dizzy = false)
    {
        // Offsets are rotated by spin first and then scaled, so every limb coordinate below is in
        // unscaled local units.
        Vector2 R(float x, float y) => new Vector2(x, y).Rotated(spin) * s;
        // The figure is drawn three times: full rim shifted up-right, half-alpha rim shifted
        // up-left, then the body in place on top. This leaves a one-pixel lit edge on the upper
        // sides.
        var layers = new (Vector2 Shift, Color V)[] { (new Vector2(1, -1), RivalRim), (new Vector2(-1, -1), RivalRim with { A = 0.5f }), (Vector2.Zero, Rival) };
        foreach (var (offset, v) in layers)
        {
            var m = mid + offset;
            Vector2 At(float x, float y) => (m + R(x, y)).Floor();
            // Limb thickness scales with size but never drops below 1: s 1.25 gives 3, s 0.8 gives
            // 2.
            var depth = Math.Max(1, (int)(3 * s));
            foreach (var side in new float[] { -1f, 1 })
            {
                // The two sides take opposite parity, so one knee is forward while the other is
                // back, and the pose swaps with each step.
                var knees = (step + (side > 0 ? 1 : 0)) % 2 == 0;
                var knee = flail ? new Vector2(side * 4 + (knees ? 3 : -3), 10) : new Vector2(side * 2 + (knees ? 4 : -3), 11);
                var foot = flail ? new Vector2(side * 6 + (knees ? 6 : -5), 18 + (knees ? -3 : 2)) : new Vector2(side * 2 + (knees ? 6 : -4), 22);
                pen.Line(At(side * 2, 4), At(knee.X, knee.Y), v, depth);
                pen.Line(At(knee.X, knee.Y), At(foot.X, foot.Y), v, depth);
                pen.Oval(At(foot.X + 1, foot.Y + 1), new Vector2(3f, 1.5f) * s, v);
                // When not flailing, both hands reach forward-left and bob one pixel on alternate
                // steps.
                var hand = flail ? new Vector2(side * 9 + (knees ? 2 : -2), -10 + (knees ? -4 : 3)) : new Vector2(-8 + side * 2, -2 + step % 2 * 2);
                pen.Line(At(side * 3, -6), At(hand.X, hand.Y), v, depth);
            }
            pen.Blob([(At(0, -3), new Vector2(7, 8) * s), (At(2, 4), new Vector2(6, 5) * s)], v);
            var head = At(4, -14);
            pen.Disc(head, 6 * s, v);
            pen.Oval(head + R(6, 1).Floor(), new Vector2(3.5f, 2.5f) * s, v);
            pen.Polygon([head + R(-4, -3), head + R(-6, -11), head + R(0, -5)], v);
        }
        // The eye is drawn once after all layers and from the unshifted mid, so it carries no rim.
        // It becomes a small cross while flailing or dizzy.
        var eye = (mid + R(7, -15)).Floor();
        if (flail || dizzy)
        {
            pen.Line(eye + new Vector2(-1, -1), eye + new Vector2(1, 1), Colors.White);
            pen.Line(eye + new Vector2(-1, 1), eye + new Vector2(1, -1), Colors.White);
        }
        else
            pen.Dot(eye, Colors.White);
    }

    /// <summary>
    /// Draws nothing outside g in [0, 1). The puff drifts sideways by side, rises and grows while
    /// fading; for example, size 4 at g 0.5 gives radii 4 by 2.3 at alpha 0.425.
    /// </summary>
    private static void Puff(PixelPen pen, Vector2 at, float size, float g, int side)
    {
        if (g < 0 || g >= 1) return;
        var center = (at + new Vector2(side * size * 1.5f * SignatureArt.EaseOut(g), -size * 0.7f * g)).Floor();
        pen.Oval(center, new Vector2(size * (0.5f + g), size * (0.35f + 0.45f * g)), SignatureArt.Mix(Sawdust, DirtLit, 0.5f) with { A = 0.85f * (1 - g) });
    }

    /// <summary>
    /// Per frame, the point in sprite-local pixels where a held rival hangs, indexed by frame and
    /// filled by Load.
    /// </summary>
    private Vector2[] _gap = [];

    /// <summary>
    /// Returns false for any other species, when a sheet has no loaded Sheet, or when the openest
    /// frame's gap is under 8 pixels.
    /// </summary>
    protected override bool Load()
    {
        if (Species != "pinsir") return false;
        if (StatusSheet.Sheet == null || MegahornSheet.Sheet == null || StrikeSheet.Sheet == null) return false;
        int n = Sprite.Count;
        // The lowest bottom edge over all frames, so every frame is stood on one shared ground
        // line.
        for (int i = 0; i < n; i++) _bottom = Math.Max(_bottom, (int)Sprite.Bounds(i).End.Y);
        _gap = new Vector2[n];
        var area = new int[n];
        for (int i = 0; i < n; i++)
        {
            var b = Sprite.Bounds(i);
            var sum = Vector2.Zero;
            var count = 0;
            // Only the upper rows are scanned, down to Lunge (0.34) of the frame height, where the
            // pincer tips sit.
            for (int y = (int)b.Position.Y; y < b.Position.Y + b.Size.Y * Lunge; y++)
            {
                int left = -1, right = -1;
                for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
                {
                    if (!Sprite.Solid(i, x, y)) continue;
                    if (left < 0) left = x;
                    right = x;
                }
                if (left < 0) continue;
                // Only transparent pixels strictly between a row's outermost solid pixels count,
                // which is the hole between the pincers. Rows with no solid pixel add nothing.
                for (int x = left + 1; x < right; x++)
                    if (!Sprite.Solid(i, x, y))
                    {
                        sum += new Vector2(x, y);
                        count++;
                    }
            }
            area[i] = count;
            // With no gap pixels, falls back to the frame's horizontal centre, 15% of the way
            // down.
            _gap[i] = count > 0 ? sum / count : new Vector2(b.GetCenter().X, b.Position.Y + b.Size.Y * 0.15f);
            // Pulls the point halfway up to the frame top; for example, frame top 10 and gap
            // average 20 give 15.
            _gap[i].Y = Mathf.Round((_gap[i].Y + b.Position.Y) / 2);
        }
        var order = new List<int>();
        for (int i = 0; i < n; i++) order.Add(i);
        // Frames are sorted by gap area, largest first, so order[0] is the openest and the last is
        // the most closed. List.Sort is unstable, so frames with equal area may come out in either
        // order.
        order.Sort((a, b) => area[b].CompareTo(area[a]));
        _open = order[0];
        _half = order[n / 2];
        _shut = order[^1];
        // Fewer than 8 gap pixels in the openest frame means no usable gap, and Load fails.
        if (area[_open] < 8) return false;
        // The openest frame's eyes: its near-white colours.
        var eyes = new HashSet<uint>();
        var frame = Sprite.Bounds(_open);
        for (int y = (int)frame.Position.Y; y < (int)frame.End.Y; y++)
        {
            for (int x = (int)frame.Position.X; x < (int)frame.End.X; x++)
            {
                var c = Sprite.ColorAt(_open, x, y);
                // Near-white pixels are packed as 24-bit RGB so the search can match exact
                // colours.
                if (c is { V: > 0.95f, S: < 0.08f })
                    eyes.Add((uint)(c.Value.R8 << 16 | c.Value.G8 << 8 | c.Value.B8));
            }
        }
        // The search band spans the full sprite width and runs from 20% to 40% of the open frame's
        // height.
        var heads = Sprite.Find(eyes, new Rect2I(0, (int)(frame.Position.Y + frame.Size.Y * 0.2f),
            Sprite.Size.X, (int)(frame.Size.Y * 0.2f)), true);
        // If the search yields a region for the open frame, its centre is the glint point;
        // otherwise a point 38% down the frame centre is used.
        _eye = heads[_open] is { } form ? form.GetCenter() : new Vector2(frame.GetCenter().X, frame.Position.Y + frame.Size.Y * 0.38f);
        return true;
    }

    public override int CloseTexel => 8;
    public override Color NameEdge => SignatureArt.Rgb(92, 54, 26);
    /// <summary>
    /// Most cue times are timeline constants or offsets from them, such as the cry 0.06 s after
    /// Bite, so retiming a beat moves its sounds too.
    /// </summary>
    public override CutawayCue[] Cues => [
        CutawayCue.Sound(0.04f, "DUN_Tile_Step", 0.4f),
        CutawayCue.Sound(Glint, "DUN_Focus_Energy", 0.5f),
        CutawayCue.Sound(Lunge, "DUN_Vacuum_Cut", 0.5f),
        CutawayCue.Sound(Bite, "DUN_Rock_Smash", 0.75f),
        CutawayCue.Cry(Bite + 0.06f, 0.9f),
        CutawayCue.Sound(Bite + 0.17f, "DUN_Attack_Up", 0.5f),
        CutawayCue.Sound(1.3f, "DUN_Confused", 0.4f),
        CutawayCue.Sound(Swing, "DUN_Swords_Dance_2", 0.5f),
        CutawayCue.Sound(Release, "DUN_Rock_Throw", 0.6f),
        CutawayCue.Sound(Land, "DUN_Stomp", 0.6f),
        CutawayCue.Sound(Land + 0.12f, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(Land + 0.25f, "DUN_Confused", 0.45f),
        CutawayCue.Sound(ExitFrom, "DUN_Tile_Step", 0.5f),
    ];

    /// <summary>
    /// Renders the five backdrops once per view size: woods for the close shot, then sky, hills,
    /// camp and road for the stage.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // PaintClose recomputes these three values with the same formulas; the two places must
        // stay in step.
        var pad = _v1.X + 2;
        var yard = _v1.Y + 2;
        var hills0 = yard - 22;
        {
            // The width is the view plus one 96-pixel period, so PaintClose can scroll it modulo
            // 96 without exposing an edge.
            var w = new SignatureArt.Bake(pad + 96, yard);
            w.Gradient(0, hills0, [SkyGold[2], SkyGold[3], SkyGold[4], SkyGold[3]]);
            for (int x = 0; x < w.Width; x++)
            {
                int pos = Mathf.PosMod(x, 96);
                // Far pine columns repeat every 96 pixels; each column's last pixel column is
                // mixed more toward the sky.
                foreach (var (at, wd) in new[] { (22, 4), (55, 3), (87, 5) })
                {
                    if (pos < at || pos >= at + wd) continue;
                    for (int y = 0; y < hills0; y++)
                        w.Put(x, y, SignatureArt.Mix(PineFar, SkyGold[2], pos == at + wd - 1 ? 0.45f : 0.15f));
                }
                // Near trunks: row is the column within the trunk, with a dark left edge, two lit
                // right columns and hashed bark flecks between.
                foreach (var (at, ht) in new[] { (4, 10), (38, 7), (66, 9) })
                {
                    if (pos < at || pos >= at + ht) continue;
                    for (int y = 0; y < hills0; y++)
                    {
                        int row = pos - at;
                        var v = row == 0 ? SignatureArt.Mix(TrunkDark, SkyGold[3], 0.2f)
                            : row >= ht - 2 ? SignatureArt.Mix(TrunkLit, SkyGold[3], 0.25f)
                            : SignatureArt.Mix(Trunk, SkyGold[3], 0.25f);
                        // Flecks are hashed per pair of columns and per 6-row band, giving short
                        // vertical streaks.
                        if (row > 1 && row < ht - 2 && SpeedFx.Hash(at * 7 + row / 2, y / 6 + row % 2 * 3) > 0.82f)
                            v = SignatureArt.Mix(TrunkDark, SkyGold[3], 0.25f);
                        w.Put(x, y, v);
                    }
                }
                // Six rows of undergrowth sit just above the road edge and overwrite the trunk
                // bases.
                for (int y = hills0 - 6; y < hills0; y++)
                    w.Put(x, y, SignatureArt.Mix(PineNear, SkyGold[3], 0.3f + 0.1f * SpeedFx.Hash(x / 3, y)));
            }
            for (int x = 0; x < w.Width; x++)
            {
                var pos = Mathf.PosMod(x, 96);
                // Canopy depth is 7 to 13 rows: 7 plus 0 to 4 from the hash, plus 2 on alternate
                // 3-column groups. The lowest row is lit.
                var top = 7 + (int)(5 * SpeedFx.Hash(pos / 3, 41)) + pos / 3 % 2 * 2;
                for (int y = 0; y < top; y++) w.Put(x, y, y == top - 1 ? SignatureArt.Mix(NeedlesLit, SkyGold[3], 0.3f) : Needles);
            }
            RoadRows(w, hills0, yard, 2);
            _woods1 = w.Texture();
        }
        {
            // Dusk gold sky and the low sun.
            var w = new SignatureArt.Bake(_width2 + 30, _height2);
            // The gradient ends at the forest line, and everything below it takes the last sky
            // colour.
            w.Gradient(0, _o2.Y + Forest, SkyGold);
            w.Gradient(_o2.Y + Forest, _height2, [SkyGold[^1], SkyGold[^1]]);
            // The sun sits at 72% of the width and 26 rows above the forest line, with a 3-pixel
            // rim ring around a radius-13 core.
            var sun = (int)(w.Width * 0.72f);
            var sunY = _o2.Y + Forest - 26;
            w.Oval(sun - 16, sunY - 16, sun + 16, sunY + 16, SunRim);
            w.Oval(sun - 13, sunY - 13, sun + 13, sunY + 13, Sun);
            _sky2 = w.Texture();
        }
        {
            // Extra width covers the 15% parallax scroll in PaintStage.
            var w = new SignatureArt.Bake(_width2 + 80, _height2);
            for (int x = 0; x < w.Width; x++)
            {
                // Two ridges are built from summed sines; the far ridge fills down to the bottom
                // in a lighter tone until the near ridge line starts.
                var far = _o2.Y + Forest - 34 - (int)(10 * Mathf.Sin(x * 0.017f + 1f) + 6 * Mathf.Sin(x * 0.043f));
                var near = _o2.Y + Forest - 18 - (int)(7 * Mathf.Sin(x * 0.029f + 3f) + 4 * Mathf.Sin(x * 0.071f));
                for (int y = far; y < _height2; y++)
                    w.Put(x, y, y < near ? SignatureArt.Mix(HillFar, SkyGold[3], 0.2f) : HillNear);
                // 7x mod 9 gives a repeating tooth pattern that raises the far crest by up to 4
                // pixels.
                var pos = Mathf.PosMod(x * 7, 9);
                for (int y = far - (pos < 4 ? pos : 8 - pos); y < far; y++) w.Put(x, y, SignatureArt.Mix(HillFar, SkyGold[3], 0.2f));
                // The near crest gets teeth from 2 to 8 pixels tall, from 5x mod 7.
                var dip = Mathf.PosMod(x * 5, 7);
                for (int y = near - 2 - (dip < 3 ? dip : 6 - dip) * 2; y < near; y++) w.Put(x, y, HillNear);
            }
            // The pine band covers everything from its top down, so only the ridge tops above it
            // stay visible.
            for (int x = 0; x < w.Width; x++)
            {
                var roof = _o2.Y + Forest - 6 - (int)(SpeedFx.Hash(x / 4, 3) * 8);
                for (int y = roof; y < _height2; y++) w.Put(x, y, y < roof + 1 ? NeedlesLit : PineNear);
            }
            _hills2 = w.Texture();
        }
        {
            // The camp strip is a fixed 824 pixels wide, not tied to the view, and PaintStage
            // scrolls it at full drift.
            var w = new SignatureArt.Bake(824, _height2);
            Camp(w, _o2.Y + Yard, Pad);
            _camp2 = w.Texture();
        }
        {
            // The road runs from the Yard row to the bottom. The extra Pad width covers the
            // modulo-Pad scroll in PaintStage.
            var w = new SignatureArt.Bake(_width2 + Pad, _height2 - _o2.Y - Yard);
            RoadRows(w, 0, w.Height, 1);
            _road2 = w.Texture();
        }
    }

    /// <summary>
    /// close picks the rut layout (1 for the stage road, 2 for the woods) and also seeds the hash.
    /// </summary>
    private static void RoadRows(SignatureArt.Bake b, int y0, int y1, int close)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                var row = y - y0;
                // Noise is hashed on x mod Pad, so the road repeats every 64 pixels; about 14% of
                // pixels turn dark and 14% lit.
                var n = SpeedFx.Hash(Mathf.PosMod(x, Pad), y * 3 + close);
                var v = n < 0.14f ? DirtDark : n > 0.86f ? DirtLit : Dirt;
                // The top two rows form a dark edge, overriding the noise.
                if (row < 2) v = row == 0 ? DirtDark : SignatureArt.Mix(Dirt, DirtDark, 0.5f);
                // Two wheel ruts; the lower one is wider on the stage road.
                var rutA = close == 1 ? 18 : 6;
                var rutB = close == 1 ? 34 : 14;
                // Stage ruts are at rows 18 and 34 to 35; woods ruts are at rows 6 and 14. A
                // lighter row lies just below each rut.
                if (row == rutA || row == rutB || row == rutB + 1 && close == 1) v = Rut;
                if (row == rutA + 1 || row == rutB + 2) v = SignatureArt.Mix(Dirt, DirtLit, 0.6f);
                // Sawdust specks, about 7% of pixels, are applied last so they show even on ruts.
                if (SpeedFx.Hash(Mathf.PosMod(x, Pad) / 2, y + 77) > 0.93f) v = Sawdust;
                b.Put(x, y, v);
            }
    }

    private static void Camp(SignatureArt.Bake b, int yard, int pad)
    {
        // A fixed seed makes every bake produce the same camp.
        var rng = new Random(11);
        // Trees are spaced 46 to 75 pixels apart, with trunks 5 to 8 pixels wide.
        for (int x = 0; x < b.Width; x += 46 + rng.Next(30))
        {
            var pole = 5 + rng.Next(4);
            for (int y = 0; y < yard; y++)
                for (int i = 0; i < pole; i++)
                    b.Put(x + i, y, i == pole - 1 || i == pole - 2 && pole > 6 ? TrunkLit
                        : i == 0 || (y + i * 3) % 7 == 0 ? TrunkDark : Trunk);
            // The canopy peak is at row 8 to 37. Fourteen branches fan from the trunk centre out
            // to ±14 pixels and drop 6 to 13 rows, with every third one lit.
            var rim = 8 + rng.Next(30);
            for (int i = 0; i < 14; i++)
                b.Line([new Vector2(x + pole / 2, rim), new Vector2(x + pole / 2 - 14 + i * 2, rim + 6 + Math.Abs(i - 7))],
                    i % 3 == 0 ? NeedlesLit : Needles);
        }
        // The resting shed: plank wall with a dark doorway under a tin roof.
        var sx = pad + 330;
        const int sw = 90;
        var top = yard - 40;
        for (int y = top; y < yard; y++)
            for (int x = sx; x < sx + sw; x++)
            {
                // Planks are 6 pixels wide, with a dark left and a lit right column.
                var v = (x - sx) % 6 == 0 ? PlankDark : (x - sx) % 6 == 5 ? PlankLit : Plank;
                // The doorway covers columns sx+23 to sx+65 from row top+13 down, and its first
                // row is a one-row dark lintel.
                if (x > sx + 22 && x < sx + 66 && y > top + 12)
                    v = y < top + 14 ? PlankDark : SignatureArt.Rgb(60, 40, 36);
                b.Put(x, y, v);
            }
        // The roof peaks 18 rows above the wall's top edge, with eaves 8 pixels past each side.
        b.Polygon([new Vector2(sx - 8, top + 2), new Vector2(sx + sw / 2f, top - 16), new Vector2(sx + sw + 8, top + 2)], RoofTin);
        b.Line([new Vector2(sx - 8, top + 2), new Vector2(sx + sw / 2f, top - 16), new Vector2(sx + sw + 8, top + 2)], RoofLit);
        // A grey drum by the shed, a plank rail, and log piles along the yard.
        b.Oval(sx + 36, yard - 18, sx + 52, yard - 2, SignatureArt.Rgb(200, 204, 212));
        b.Oval(sx + 40, yard - 14, sx + 48, yard - 6, SignatureArt.Rgb(120, 124, 132));
        for (int x = sx + 24; x < sx + 64; x++) b.Put(x, yard - 9, PlankLit);
        // Each pile is a pyramid: row i holds dim−i logs, each row 9 up and 5 across from the one
        // below, so dim 4 gives 10 logs.
        foreach (var (sxw, dim) in new[] { (pad + 40, 4), (pad + 180, 3), (pad + 470, 4), (pad + 640, 3) })
            for (int i = 0; i < dim; i++)
                for (int j = 0; j < dim - i; j++)
                {
                    var lx = sxw + j * 11 + i * 5;
                    var ly = yard - 5 - i * 9;
                    b.Oval(lx - 5, ly - 5, lx + 5, ly + 5, Bark);
                    b.Oval(lx - 4, ly - 4, lx + 4, ly + 4, LogEnd);
                    b.Oval(lx - 2, ly - 2, lx + 2, ly + 2, LogRing);
                    b.Put(lx, ly, Bark);
                    b.Put(lx + 4, ly - 3, BarkLit);
                }
    }

    // Timeline, in seconds.
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Beats run in order: glint, lunge, bite, hoist, then on stage windup, swing, release, land
    /// and plant.
    /// </summary>
    private const float Glint = 0.26f;
    /// <summary>
    /// Also serves in Load as the fraction of frame height scanned for the gap.
    /// </summary>
    private const float Lunge = 0.34f;
    private const float Bite = 0.48f;
    private const float Hoist = 0.60f;
    /// <summary>
    /// Duration of the hoist ease. A quarter of it, 0.08 s, is the close-shot shake after the bite.
    /// </summary>
    private const float HoistFor = 0.32f;
    private const float Windup = 1.78f;
    private const float Swing = 1.98f;
    private const float Release = 2.10f;
    /// <summary>
    /// Land to Planted, 0.3 s, is the rival's skid and bounce; the racer resumes running at
    /// Planted.
    /// </summary>
    private const float Land = 2.46f;
    private const float Planted = 2.76f;
    /// <summary>
    /// Reused in three ways: as a fraction of the close view's width for the grip x, as an angle
    /// offset for the bite dots, and as the spacing of the stage dust puffs.
    /// </summary>
    private const float Tumble = 0.30f;
    /// <summary>
    /// Frame indices with the largest, median and smallest gap areas, set by Load.
    /// </summary>
    private int _open;
    private int _half;
    private int _shut;
    /// <summary>
    /// Sprite-local point of the eye glint in the openest frame.
    /// </summary>
    private Vector2 _eye;
    private int _bottom;
    /// <summary>
    /// Close-shot cell size and stage layout origin, set by Bake. All stage rows below are offsets
    /// from _o2.Y.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    private int _width2;
    private int _height2;
    /// <summary>
    /// Filled by Bake and only drawn by the paint methods.
    /// </summary>
    private ImageTexture _woods1 = null!;
    private ImageTexture _sky2 = null!;
    private ImageTexture _hills2 = null!;
    private ImageTexture _camp2 = null!;
    private ImageTexture _road2 = null!;

    // Layout rows on the stage bakes.
    private const int Forest = 78;
    /// <summary>
    /// Top row of the road texture and the camp's ground line.
    /// </summary>
    private const int Yard = 98;
    private const int RoadTop = 102;
    private const int Pad = 64;
    /// <summary>
    /// Ground row of the small scampering rival; PaintStage also uses it as the spacing between
    /// sunbeams.
    /// </summary>
    private const int FarLane = 110;
    /// <summary>
    /// Ground row of the racer and of the landing.
    /// </summary>
    private const int Lane = 124;

    /// <summary>
    /// Run speed in pixels per second.
    /// </summary>
    private const float Pace = 140;
    /// <summary>
    /// Screen x at which the camera holds the racer while it follows him.
    /// </summary>
    private const float StartX = 192;
    /// <summary>
    /// Base rotation of the held rival on stage, added to the racer's lean.
    /// </summary>
    private const float HeldSpin = -1.1f;
    private const int Birds = 6;
    private const int HornStar = 4;
    private const int Burst = 0;

    /// <summary>
    /// Close-shot lean in radians: a ±0.04 wobble, an ease-in to 1.25 at the bite, a hold until
    /// Hoist, then an ease toward −0.12 that reaches it at 0.92 s.
    /// </summary>
    private static float CloseLean(float t)
    {
        if (t < Lunge) return 0.04f * Mathf.Sin(t * 30);
        if (t < Bite) return 1.25f * SignatureArt.EaseIn((t - Lunge) / (Bite - Lunge));
        if (t < Hoist) return 1.25f;
        return Mathf.Lerp(1.25f, -0.12f, SignatureArt.EaseBoth((t - Hoist) / HoistFor));
    }

    /// <summary>
    /// For the 0.08 s after Bite the view jolts, flipping the x direction each 1/30 s step;
    /// otherwise it sits at a steady (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        // A short shake on the bite.
        var shake = t - Bite;
        if (shake is >= 0 and < HoistFor / 4)
            return new Vector2I(1 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 1 + Jolt(1));
        return new Vector2I(1, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var pad = _v1.X + 2;
        var yard = _v1.Y + 2;
        var hills0 = yard - 22;
        // Ten-per-second step counter that drives walk bobbing and limb swaps.
        int step = SignatureArt.Step(t, 10);
        var p = Pen(c);
        // Woods scroll left at 160 pixels per second, wrapped at the texture's 96-pixel period.
        c.DrawTexture(_woods1, new Vector2(-Mathf.PosMod(Mathf.Round(t * 160), 96), 0));
        // Light shafts slide through the woods; dust motes drift by.
        for (int i = 0; i < 3; i++)
        {
            // Three shafts 70 pixels apart move left at 40 pixels per second. They wrap over
            // pad+60 shifted by −30, so they enter and leave fully off-screen.
            var x = Mathf.PosMod(40 + i * 70 - t * 40, pad + 60) - 30;
            p.Polygon([new Vector2(x, 0), new Vector2(x + 12, 0), new Vector2(x + 40, hills0), new Vector2(x + 26, hills0)],
                Ray with { A = 0.22f });
        }
        for (int i = 0; i < 16; i++)
        {
            // Motes drift left at 60 pixels per second, wrapping across the view and bobbing ±3
            // rows within the woods.
            var x = Mathf.PosMod(SpeedFx.Hash(i, 3) * pad - t * 60, pad);
            var y = Mathf.PosMod(SpeedFx.Hash(i, 5) * hills0 + Mathf.Sin(t * 3 + i) * 3, hills0);
            p.Dot(new Vector2(x, y).Floor(), Dustmote with { A = 0.7f }, 1);
        }

        var lean = CloseLean(t);
        // Before the lunge the frames cycle at 12 per second as the pincers snap; then open until
        // 0.45 s, half until the bite, and shut after.
        var faceIndex = t < Lunge ? SignatureArt.Step(t, 12) % Sprite.Count : t < 0.45f ? _open : t < Bite ? _half : _shut;
        // Grip is the sprite's bottom-centre foot point at 30% of the view width. It bobs a pixel
        // while walking before the lunge.
        var grip = new Vector2(Mathf.Round(pad * Tumble), yard - 9 + (t < Lunge ? step % 2 : 0));
        var body = new Vector2(grip.X - Mathf.Round(Sprite.Size.X / 2f), grip.Y - _bottom);
        // The sprite turns about a point 4 pixels above its bottom.
        var head = body + new Vector2(Sprite.Size.X / 2f, _bottom - 4);
        // The current frame's gap point carried through the lean, so a held rival tracks the
        // pincers.
        var throat = Turn(body + _gap[faceIndex], head, lean);
        const float s = 1.25f;
        // The rival stands before the bite; once gripped he hangs from the pincers and turns with them.
        var grasp = new Vector2(Mathf.Round(Mathf.Lerp(pad * 0.56f, pad * 0.66f, SignatureArt.EaseOut(t / Lunge))),
            yard - 9 - 24 * s + step % 2);
        var gripped = t >= Bite;
        // Zero at the bite, since CloseLean(Bite) is 1.25, so the rival starts upright and then
        // turns as the lean eases; a lean of −0.12 gives −1.37.
        var initialTurn = gripped ? lean - CloseLean(Bite) : 0f;
        // Gripped, the rival hangs just off the gap point; before that he stands at grasp, which
        // eases from 56% to 66% of the view width during the lunge.
        var guardC = gripped ? throat - (new Vector2(1, 3) * s).Rotated(initialTurn) : grasp;
        // Shadows on the ground: the rival's while he stands, the gripper's always.
        if (!gripped)
            p.Oval(new Vector2(guardC.X, yard - 8), new Vector2(10, 2), DirtDark with { A = 0.7f });
        p.Oval(new Vector2(grip.X, yard - 8), new Vector2(26, 2), DirtDark with { A = 0.7f });
        // The rival is drawn before the sprite so the pincers overlap him.
        DrawRival(p, guardC.Floor(), s, step, gripped, initialTurn);
        Sprite.DrawTurned(c, faceIndex, body, Colors.White, lean, head);
        // An eye glint that shrinks as it goes.
        var g = (t - Glint) / 0.12f;
        // The glint lasts 0.12 s, drawing size 4 for the first half and size 2 after.
        if (g is >= 0 and < 1)
        {
            var at = (body + _eye + new Vector2(1, -1)).Floor();
            p.Sparkle(at, g < 0.5f ? 4 : 2, Colors.White, Colors.White);
        }
        // The bite: a star and six dust dots flying out.
        var wound = (t - Bite) / 0.16f;
        // For 0.16 s after the bite, a star shows for the first half and grows from radius 3.5 to
        // 6, while six dots fly out from 6 to 18 pixels and fade.
        if (wound is >= 0 and < 1)
        {
            var at = throat + new Vector2(6, -4);
            if (wound < 0.5f)
                p.Star(at.Floor(), 5f * (0.7f + wound), 2, 8, 0.2f, Colors.White, SunRim);
            for (int i = 0; i < 6; i++)
            {
                var a = i / 6f * 2 * Mathf.Pi + Tumble;
                p.Dot((at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (6 + 12 * wound)).Floor(), Sawdust with { A = 1 - wound }, 2);
            }
        }
        // Sweat drops off the gripped rival.
        if (gripped)
            for (int i = 0; i < 2; i++)
            {
                // Each drop cycles every 0.4 s, with the two drops half a cycle apart; the drop
                // offsets turn with the rival.
                var g2 = Mathf.PosMod((t - Bite) * 2.5f + i * 0.5f, 1f);
                var a = guardC + new Vector2(-6 + i * 14 + (i == 0 ? -4 : 4) * g2, -12 - 6 * g2).Rotated(initialTurn) * s;
                p.Dot(a.Floor(), Sweat with { A = 1 - g2 }, 2);
            }
    }

    /// <summary>
    /// For 0.1 s after landing the view drops 2 rows on alternate 1/30 s steps.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        var land = t - Land;
        return land is >= 0 and < 0.1f ? new Vector2I(0, Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : 0)) : Vector2I.Zero;
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var p = Pen(c);
        // drift is the camera's world x. Layers scroll at 3%, 15% and 100% of it for parallax.
        var drift = Cam(t);
        c.DrawTexture(_sky2, new Vector2(-Mathf.Round(drift * 0.03f), 0));
        c.DrawTexture(_hills2, new Vector2(-Mathf.Round(drift * 0.15f), 0));
        // The camp is pinned in world space, Pad pixels left of the layout origin.
        c.DrawTexture(_camp2, new Vector2(o.X - Pad - Mathf.Round(drift), 0));
        // The road repeats every Pad pixels, so scrolling by drift modulo Pad is seamless.
        c.DrawTexture(_road2, new Vector2(-Mathf.PosMod(Mathf.Round(drift), Pad), o.Y + Yard));
        // Sunbeams slanting down to the road.
        for (int i = 0; i < 4; i++)
        {
            // Four beams slide at 70% of drift and wrap over the width plus 160, so they enter and
            // exit off-screen.
            var x = Mathf.PosMod(i * FarLane + 30 - drift * 0.7f, _width2 + 160) - 80;
            p.Polygon([new Vector2(x, 0), new Vector2(x + 18, 0), new Vector2(x - 30, o.Y + Lane + 6), new Vector2(x - 58, o.Y + Lane + 6)],
                Ray with { A = 0.16f });
        }

        // Dust motes drifting over the scene.
        for (int i = 0; i < 30; i++)
        {
            var x = Mathf.PosMod(SpeedFx.Hash(i, 13) * _width2 - drift * 0.9f - t * 8, _width2);
            var y = o.Y + 10 + SpeedFx.Hash(i, 15) * 110 + 3 * Mathf.Sin(t * 2 + i);
            p.Dot(new Vector2(x, y).Floor(), Dustmote with { A = 0.6f }, 1);
        }

        var step = SignatureArt.Step(t, 10);
        // Runs at 104 pixels per second while the camera follows the racer at 140, so before the
        // swing his screen x is o.X + 262 − 36(t − StageFrom) and he falls back.
        var scamperAt = new Vector2(Mathf.Round(o.X + StartX + 70 + 104 * (t - StageFrom) - drift), o.Y + FarLane);
        // −19.2 is 24 × 0.8, the same lift used for standing rivals at s 1, so his feet sit on
        // FarLane.
        DrawRival(p, scamperAt + new Vector2(0, -19.2f + step % 2), 0.8f, step, false);

        var racer = RacerX(t);
        var lean = Lean(t);
        // The pincers stay shut until 0.08 s after release, then half until 0.2 s, then cycle at
        // 14 per second.
        var frame = t < Release + 0.08f ? _shut : t < Release + 0.2f ? _half
            : SignatureArt.Step(t, 14) % Sprite.Count;
        // The run bob is suppressed from Windup to Planted, which lets the release reconstruction
        // below match the drawn position.
        var grip = new Vector2(Mathf.Round(o.X + racer - drift), o.Y + Lane - (t < Windup || t > Planted ? SignatureArt.Step(t, 9) % 2 : 0));
        var body = new Vector2(grip.X - Mathf.Round(Sprite.Size.X / 2f), grip.Y - _bottom);
        // Pivot is 3 pixels above the bottom on stage, where the close shot uses 4.
        var head = body + new Vector2(Sprite.Size.X / 2f, _bottom - 3);
        p.Oval(new Vector2(grip.X, o.Y + Lane + 1), new Vector2(24, 2), DirtDark with { A = 0.75f });

        // Dust puffs behind his steps, skipped while the throw is under way.
        for (int i = 0; i < 7; i++)
        {
            // Seven puffs start 0.3 s apart. Any that would start strictly between Swing and
            // Planted are dropped.
            var at = StageFrom + i * Tumble + 0.05f;
            if (at is > Swing and < Planted) continue;
            // Each puff is placed 16 pixels behind where the racer was at its start time, so it
            // stays fixed in the world as the camera moves.
            Puff(p, new Vector2(o.X + RacerX(at) - drift - 16, o.Y + Lane), 4, (t - at) / 0.45f, -1);
        }

        var throat = Turn(body + _gap[frame], head, lean);
        const float s = 1f;
        // The rival hangs from the pincers until the release.
        var fling = ViceGripScene.HeldSpin + lean;
        if (t < Release)
            DrawRival(p, (throat - (new Vector2(1, 3) * s).Rotated(fling)).Floor(), s, SignatureArt.Step(t, 14), true, fling);
        // The swing's arc: a crescent of dust that fades.
        var arc = (t - Swing) / 0.24f;
        if (arc is >= 0 and < 1)
        {
            // The crescent is centred 2 rows above the head pivot. Its radius is the
            // head-to-shut-gap distance plus 6, so it traces the pincer tips.
            var at = head.Floor() + new Vector2(0, -2);
            var delta = head - (body + _gap[_shut]);
            var radius = delta.Length() + 6;
            var a0 = -Mathf.Pi / 2 + 0.35f;
            // The sweep is up to 1.1 radians back from just right of straight up, and finishes at
            // 60% of the 0.24 s window.
            var a1 = a0 - 1.1f * SignatureArt.EaseOut(Mathf.Min(1, arc * 1.6f));
            var points = new List<Vector2>();
            for (int i = 0; i <= 10; i++)
                points.Add(at + Vector2.FromAngle(Mathf.Lerp(a0, a1, i / 10f)) * radius);
            for (int i = 10; i >= 0; i--)
                points.Add(at + Vector2.FromAngle(Mathf.Lerp(a0, a1, i / 10f)) * (radius - 1 - 5 * Mathf.Sin(i / 10f * Mathf.Pi)));
            p.Polygon(points.ToArray(), Dustmote with { A = 0.85f * (1 - arc) });
        }

        // The sprite is drawn over the held rival and the arc.
        Sprite.DrawTurned(c, frame, body, Colors.White, lean, head);
        // Sweat drops off the held rival.
        if (t < Release)
            for (int i = 0; i < 2; i++)
            {
                // Stage sweat drops do not rotate and are one pixel in size.
                var g = Mathf.PosMod((t - StageFrom) * 2.5f + i * 0.5f, 1f);
                var a = throat + new Vector2(-12 + i * 6 + (i == 0 ? -3 : 3) * g, -14 - 6 * g);
                p.Dot(a.Floor(), Sweat with { A = 1 - g }, 1);
            }

        // After the release: the thrown rival's arc, the landing, and the dizzy finish.
        if (t >= Release)
        {
            // Rebuilds the gap point as it was drawn at Release, using that moment's camera, racer
            // x and lean, so the throw starts where the rival was let go.
            var cam = Cam(Release);
            var throatR = Turn(new Vector2(Mathf.Round(o.X + RacerX(Release) - cam) - Mathf.Round(Sprite.Size.X / 2f),
                o.Y + Lane - _bottom) + _gap[_shut], new Vector2(Mathf.Round(o.X + RacerX(Release) - cam), o.Y + Lane - 3), Lean(Release));
            // Adding the release camera back gives world x; drift is subtracted later for the
            // screen.
            throatR.X += cam;
            // He lands 72 pixels behind the release point, at standing height on the lane.
            var landD = new Vector2(throatR.X - 72, o.Y + Lane - 24 * s);
            Vector2 ballAt;
            float orbitA;
            bool dizzy;
            if (t < Land)
            {
                var k = (t - Release) / (Land - Release);
                // A straight line plus −224k(1−k), peaking 56 pixels up at k 0.5, over the 0.36 s
                // flight.
                ballAt = throatR.Lerp(landD, k) + new Vector2(0, -224 * k * (1 - k));
                // One full backward turn during flight, starting from the angle he had when held.
                orbitA = ViceGripScene.HeldSpin + Lean(Release) - k * 2 * Mathf.Pi;
                dizzy = false;
            }
            else
            {
                // Skid progress over the 0.3 s from Land to Planted, clamped at 1.
                var k = Mathf.Min(1f, (t - Land) / (Planted - Land));
                // Slides 16 pixels farther back while |sin 2πk| gives two bounces that shrink to
                // nothing.
                ballAt = landD + new Vector2(-16 * SignatureArt.EaseOut(k), -10 * Mathf.Abs(Mathf.Sin(k * Mathf.Pi * 2)) * (1 - k));
                orbitA = ViceGripScene.HeldSpin + Lean(Release) - 2 * Mathf.Pi - k * Mathf.Pi * 1.5f;
                // At rest the rotation snaps to −π/2, overriding the extra 1.5π turn.
                if (k >= 1) orbitA = -Mathf.Pi / 2;
                dizzy = t >= Planted;
            }

            ballAt.X -= drift;
            // The dizzy pose sits 10 rows lower, on the ground.
            if (dizzy) ballAt += new Vector2(0, 10);
            DrawRival(p, ballAt.Floor(), s, 0, !dizzy, orbitA, dizzy);
            // Landing effects run on a 0.4 s clock: puffs on both sides, and a strike flash for
            // the first 0.16 s that fades out.
            var j = (t - Land) / 0.4f;
            Puff(p, new Vector2(landD.X - drift, o.Y + Lane), 6, j, -1);
            Puff(p, new Vector2(landD.X - drift, o.Y + Lane), 5, j, 1);
            if (j is >= 0 and < 0.4f)
                _impact(c, new Vector2(landD.X - drift, o.Y + Lane - 8), 1 - j / 0.4f);
            // Status frames 6 to 8 cycle at 8 per second, up-left of the dizzy rival.
            if (dizzy) _hit(c, ballAt + new Vector2(-14, -14), 6 + SignatureArt.Step(t, 8) % 3);
            // A fading flash frame is drawn at the live gap point for 0.25 s after release.
            var loose = (t - Release) / 0.25f;
            if (loose is < 1 and >= 0)
                _megahorn(c, Turn(body + _gap[frame], head, lean), 4, 1 - loose);
        }

        // Past ExitFrom, 14 horizontal streaks rush left at 400 pixels per second, fading in over
        // 0.2 s.
        var wild = (t - ExitFrom) / 0.2f;
        if (wild > 0)
            for (int i = 0; i < 14; i++)
            {
                var dustY = o.Y + 30 + SpeedFx.Hash(i, 71) * 96;
                var dustX = Mathf.PosMod(SpeedFx.Hash(i, 73) * _width2 - 400 * (t - ExitFrom), _width2);
                p.Line(new Vector2(dustX, dustY).Floor(), new Vector2(dustX + 10 + 16 * SpeedFx.Hash(i, 75), dustY).Floor(), Dustmote with { A = 0.6f * Mathf.Min(1, wild) });
            }

        void _hit(CanvasItem ct, Vector2 at, int which)
        {
            StatusSheet.Draw(ct, which, at.Floor(), 48, false, 0, 96, null);
        }

        void _megahorn(CanvasItem ct, Vector2 at, int which, float alpha)
        {
            MegahornSheet.Draw(ct, which, at.Floor(), 48, false, 0, 96, new Color(1, 1, 1, alpha));
        }

        void _impact(CanvasItem ct, Vector2 at, float alpha)
        {
            StrikeSheet.Draw(ct, 0, at.Floor(), 48, false, 0, 96, new Color(1, 1, 1, alpha));
        }
    }

    /// <summary>The racer's x: a steady run until the swing, a fresh run after the plant,
    /// and a bolt off at the exit.</summary>
    private static float RacerX(float t)
    {
        // Runs at Pace from StartX at StageFrom and holds still after Swing. After Planted it adds
        // Pace plus an accelerating 60 dt² term; for example, 0.1 s after Planted adds 14.6
        // pixels.
        var near = StartX + Pace * (Math.Min(t, Swing) - StageFrom);
        if (t > Planted) near += Pace * (t - Planted) + 60 * (t - Planted) * (t - Planted);
        // After ExitFrom an extra 900 dt² bolts him away.
        if (t > ExitFrom) near += 900 * (t - ExitFrom) * (t - ExitFrom);
        return near;
    }

    /// <summary>The camera follows him, then lets him bolt off at the exit.</summary>
    private static float Cam(float t)
    {
        // Following RacerX minus StartX keeps the racer drawn at o.X + StartX.
        var near = RacerX(t) - StartX;
        // After ExitFrom the bolt term is removed and the camera creeps at 40 pixels per second.
        // His screen x then gains 900dt² − 40dt, so he is 28 pixels ahead after 0.2 s.
        if (t > ExitFrom) near -= 900 * (t - ExitFrom) * (t - ExitFrom) - 40 * (t - ExitFrom);
        return near;
    }

    private static float Lean(float t)
    {
        // Stage lean in radians: −0.12 with a ±0.04 wobble, eases back to +0.35 for the windup,
        // eases in to −0.7 at the release, then eases to 0.1 over 0.35 s.
        if (t < Windup) return -0.12f + 0.04f * Mathf.Sin(t * 20);
        if (t < Swing) return Mathf.Lerp(-0.12f, 0.35f, SignatureArt.EaseOut((t - Windup) / (Swing - Windup)));
        if (t < Release) return Mathf.Lerp(0.35f, -0.7f, SignatureArt.EaseIn((t - Swing) / (Release - Swing)));
        return Mathf.Lerp(-0.7f, 0.1f, SignatureArt.EaseBoth((t - Release) / 0.35f));
    }
}
