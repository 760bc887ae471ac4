/*
 * Renders a two-part signature cutaway: a close-up in which the sprite's eye glints, a bright band
 * passes over its body and a falling leaf splits in two, then a stage shot in which the sprite
 * dashes across five branch landings while the drifting leaves freeze and split. Load picks the
 * species' Look and finds the eye boxes, and it must succeed first, because Close and therefore
 * Bake read _look. Bake draws every static layer once into textures, using seeded randoms so each
 * bake gives the same layout. PaintClose and PaintStage then work only from the time t, offsetting
 * those textures for parallax and placing sprites and leaf frames from the Hops and timing
 * constants. Cues, Flash and CardShift read the same constants, so sound, flashes and the card
 * stay in step with the drawing.
 */
using Godot;
using System;
using System.Collections.Generic;
using static Godot.Colors;
using static Godot.Mathf;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>Signature cutaway for the grass line's blade move: a close-up strike that cuts a
/// falling leaf in two, then a dash across forest branches. The drifting leaves freeze and
/// split behind it.</summary>
public sealed class LeafBladeFlurryScene : CutawayScene
{
    /// <summary>
    /// Grass supplies the drifting leaf frames from index Leaf, the sweep arcs from Sweep and the
    /// leaf burst; Slash supplies the crossed-blade frame Swipe. Load rejects the scene if either
    /// sheet has no Sheet.
    /// </summary>
    private static readonly MoveSheet Grass = new("PRAS-Grass");
    public LeafBladeFlurryScene() { }
    private static readonly MoveSheet Slash = new("PRAS-Slash");

    /// <summary>
    /// Texel is the close-up scale read by Close; Eye and ShinyEye are the colours searched for the
    /// eye; EyeRows limits that search to the sprite's top rows; Blades picks the body band used by
    /// Edges and which strike effect the stage draws.
    /// </summary>
    private sealed record Look(int Texel, uint[] Eye, uint[] ShinyEye, int EyeRows, bool Blades);

    // eye colours per species, plain and shiny, and the rows to search them in
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["treecko"] = new Look(12, [0xFFE652, 0xFFA521], [0xFFE652, 0xFFA521], 30, false),
        ["grovyle"] = new Look(10, [0xEFE66B, 0xC59408], [0xEFE66B, 0xC59408], 34, true),
        ["sceptile"] = new Look(8, [0xE6DE42, 0xCE9C08], [0xFF6B52, 0xD64A31], 20, true),
    };

    // the row at which each drifting leaf frame splits in two
    private static readonly int[] LeafMid = [38, 39, 39, 42, 40, 38, 38, 38, 38];

    private Look _look = null!;     // set in Load()
    /// <summary>
    /// Entries are null for frames where no eye colour was found, and Eye then falls back to an
    /// estimate.
    /// </summary>
    private System.Nullable<Rect2>[] _eyes = []; // eye bounds per frame, in sheet pixels
    // the branch landings of the dash, in stage coordinates
    private static readonly Vector2[] Hops = [new(60, 86), new(228, 118), new(76, 160), new(236, 198), new(96, 236)];
    /// <summary>
    /// Sun tints sparkles and light shafts, Cutline draws every cut line, Shade dims the stage
    /// during the freeze, and Ink fills the frozen silhouettes.
    /// </summary>
    private static readonly Color Sun = Rgb(255, 246, 196), Cutline = Rgb(236, 255, 214), Shade = Rgb(12, 40, 22), Ink = Rgb(4, 16, 10);
    /// <summary>
    /// Times in seconds on the cutaway clock. These values are also used as plain numbers: Blades
    /// and Cut appear as cue arguments, Blades flattens crown ovals and fades the close cut line,
    /// and Cut scales the drift scroll. Retiming one of them changes those places as well.
    /// </summary>
    private const float Glint = 0.58f, Blades = 0.7f, Cut = 0.9f, Freeze = 1.62f, Split = 1.72f;
    /// <summary>
    /// Drop is extra baked height below the stage, so the 120 px camera rise in Tilt never shows an
    /// edge. Leaf, Sweep, Burst and Swipe are frame indices in the move sheets.
    /// </summary>
    private const int Drop = 120, Leaf = 8, Leaves = 9, Sweep = 4, Burst = 37, Swipe = 6;
    /// <summary>
    /// Hop i lands at HopFrom + i * HopEvery and moves only during the last HopDash seconds before
    /// that. Hop 1, for example, lands at 1.17 and starts moving at 1.13.
    /// </summary>
    private const float HopFrom = 1.05f, HopEvery = 0.12f, HopDash = 0.04f;
    /// <summary>
    /// Crown draws up to three tones as layers and uses a fourth tone, when present, for highlight
    /// specks. Far has three tones and so no specks; Mid has four.
    /// </summary>
    private static readonly Color[] Sky = [Rgb(62, 132, 214), Rgb(96, 164, 232), Rgb(140, 198, 244), Rgb(186, 226, 250)];
    private static readonly Color[] Far = [Rgb(80, 138, 118), Rgb(104, 160, 128), Rgb(138, 186, 138)];
    private static readonly Color[] Mid = [Rgb(30, 86, 44), Rgb(52, 124, 56), Rgb(96, 168, 64), Rgb(170, 216, 96)];
    private static readonly Color[] Near = [Rgb(10, 40, 24), Rgb(20, 62, 34), Rgb(36, 88, 44)];
    private static readonly Color Bark = Rgb(88, 58, 38), BarkDark = Rgb(52, 34, 26), BarkLight = Rgb(130, 94, 58);
    private static readonly Color Moss = Rgb(104, 156, 58), LeafLight = Rgb(200, 232, 112), LeafMid2 = Rgb(150, 204, 80), LeafRib = Rgb(86, 136, 52), LeafEdge = Rgb(28, 62, 30);

    // falling leaves for the close-up and for the stage
    private (float x, float y, float fall, float sway, float phase)[] _drift1 = [], _drift2 = [];
    /// <summary>
    /// Textures ending in 1 belong to the close-up and those ending in 2 to the stage. All are made
    /// in Bake.
    /// </summary>
    private Texture2D _far1 = null!, _mid1 = null!, _near1 = null!, _back2 = null!, _near2 = null!;
    /// <summary>
    /// _o2 is the stage origin returned by LayoutAt; _cells1 is the close-up canvas size.
    /// </summary>
    private Vector2I _o2; private Vector2I _cells1;
    /// <summary>
    /// Stage texture size; _height2 includes Drop, which PaintStage subtracts again.
    /// </summary>
    private int _width2, _height2;

    protected override bool Load()
    {
        // Fails when the species has no Look or either move sheet has no Sheet, so nothing is
        // baked or painted for it.
        if (!Looks.TryGetValue(Species, out var look) || Grass.Sheet is null || Slash.Sheet is null) return false;
        _look = look;
        // Searches the full sprite width but only the top EyeRows rows, using the shiny colours
        // when Shiny is set.
        _eyes = Sprite.Find([.. Shiny ? look.ShinyEye : look.Eye], new Rect2I(0, 0, Sprite.Size.X, look.EyeRows), true);
        return true;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => Rgb(14, 70, 36);

    /// <summary>
    /// Each cue's time is tied to a timing constant wherever one exists, so the sounds follow the
    /// drawing if those constants change.
    /// </summary>
    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0, "DUN_Tailwind", 0.6f),
        CutawayCue.Sound(Glint, "DUN_Swords_Dance_2", Blades),       // as the eye glints
        CutawayCue.Sound(Cut - 0.02f, "DUN_Cut", Cut),               // the leaf is cut
        CutawayCue.Sound(1.14f, "DUN_Vacuum_Cut", Blades),
        CutawayCue.Sound(1.38f, "DUN_Vacuum_Cut", Blades),
        // the freeze
        CutawayCue.Cry(Freeze, Cut),
        CutawayCue.Sound(1.7f, "DUN_Cut", 1.0f),
        CutawayCue.Sound(CardFrom, "DUN_Stat_Up", 0.6f),             // under the card stamp
        CutawayCue.Sound(2.93f, "DUN_Aerial_Ace", Blades),
    ];

    /// <summary>
    /// Scales a length given at texel 8 to this species: Close(60) is 40 for treecko (Texel 12), 48
    /// for grovyle (10) and 60 for sceptile (8).
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8 / _look.Texel);

    /// <summary>The eye centre in sheet pixels: the found eye box for the frame,
    /// else an estimate in the upper-right of the body.</summary>
    private Vector2 Eye(int frame)
    {
        // PosMod wraps any frame number onto the found boxes, and the centre is floored to a whole
        // pixel.
        if (_eyes.Length > 0 && _eyes[Mathf.PosMod(frame, _eyes.Length)] is { } box) return box.GetCenter().Floor();
        var s = Sprite.Bounds(frame);
        // Fallback: 30% of the width in from the body's right edge and 18% of the height down from
        // its top.
        return new Vector2(s.End.X - s.Size.X * 0.3f, s.Position.Y + s.Size.Y * 0.18f).Floor();
    }

    /// <summary>The leftmost and rightmost solid pixels in a band of the body: the two blade
    /// edges for bladed species, else one edge and a point beside it.</summary>
    private (Vector2, Vector2) Edges(int frame)
    {
        var s = Sprite.Bounds(frame);
        // Bladed species are scanned from 28% to 55% of the body height, the others from 62% to
        // 95%.
        var (high, low) = _look.Blades ? (0.28f, 0.55f) : (0.62f, 0.95f);
        int y0 = (int)(s.Position.Y + s.Size.Y * high), y1 = (int)(s.Position.Y + s.Size.Y * low);
        // Seeds start at the opposite ends, so any solid pixel in the band replaces them. With no
        // solid pixel, wing stays at the right edge and tuft at the left.
        var wing = new Vector2(s.End.X, y0);
        var tuft = new Vector2(s.Position.X, y0);
        for (int y = y0; y <= y1; y++)
            for (int x = (int)s.Position.X; x < (int)s.End.X; x++)
                if (Sprite.Solid(frame, x, y))
                {
                    // The strict comparison keeps the topmost pixel among those that share the
                    // leftmost column.
                    if (x < wing.X) wing = new(x, y);
                    if (x > tuft.X) tuft = new(x, y);
                }
        // For bladeless species the second point is 3 px right of and 2 px above the leftmost
        // pixel.
        return _look.Blades ? (wing, tuft) : (wing, wing + new Vector2(3, -2));
    }

    public override void Bake(Vector2I cells)
    {
        // Close-up canvas size; each close-up layer below is baked at this height.
        _cells1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        // The stage canvas is 4 px larger than the cells on both axes.
        int o2w = cells.X + 4, o2h = cells.Y + 4;
        int w = _cells1.X, preH = _cells1.Y;

        // parallax
        var far = new SignatureArt.Bake(w + Close(40), preH); far.Gradient(0, preH, Sky);
        // One seeded generator feeds every layer in turn, so adding, removing or reordering a draw
        // call shifts every later random value and changes the rest of the scene.
        var rg = new Random(11);
        // The far layer is Close(40) wider than the canvas. It is drawn at -Close(15) minus 30% of
        // a truck that reaches Close(60), which is about Close(33) at most, so its right edge
        // stays off screen.
        for (int i = 0; i < 9; i++) Crown(far, rg.Next(far.Width), (int)(preH * (0.55f + 0.4f * (float)rg.NextDouble())), Close(22 + rg.Next(14)), Far, rg);
        // A lower row of crowns in the two darker far tones, from 82% of the height down to just
        // past the bottom.
        for (int i = 0; i < 7; i++) Crown(far, rg.Next(far.Width), (int)(preH * (0.82f + 0.2f * (float)rg.NextDouble())), Close(18 + rg.Next(12)), Far[..2], rg);
        _far1 = far.Texture();

        var mid = new SignatureArt.Bake(w + Close(70), preH);
        // Top row of the bough the sprite stands on; PaintClose sets the sprite's feet near this
        // row.
        int my = preH - Close(16);
        // The trunk sits at the right end and fills the full height; the bough below runs from the
        // left edge into it.
        Trunk(mid, mid.Width - Close(36), Close(16), 0, preH);
        // With trunkLeft false, the bough is thickest at its right end, against the trunk, and
        // thins toward x = 0.
        Bough(mid, 0, mid.Width - Close(30), my, Close(9), false, rg);
        for (int i = 0; i < 4; i++) Crown(mid, mid.Width - Close(16) - rg.Next(Close(40)), rg.Next(Close(30)), Close(16 + rg.Next(10)), Mid, rg);
        _mid1 = mid.Texture();

        var near = new SignatureArt.Bake(w + Close(170), preH);
        // Leaves cover the left 62% of the width and run 10% past the bottom, framing the
        // foreground.
        for (int i = 0; i < 26; i++)
            LeafShape(near, new((float)rg.NextDouble() * w * 0.62f, (float)rg.NextDouble() * preH * 1.1f),
                Close(34 + rg.Next(18)), Close(11 + rg.Next(5)), (float)(rg.NextDouble() * Mathf.Pi), Near[i % 3], Near[0]);
        // These leaves start at w * 0.88 + Close(144). The near layer moves by 2.4 times a truck
        // of up to Close(60), about Close(144), so they slide into the top right corner only as
        // the truck finishes.
        for (int i = 0; i < 6; i++)
            LeafShape(near, new(w * 0.88f + Close(144) + (float)rg.NextDouble() * w * 0.2f, (float)rg.NextDouble() * preH * 0.28f),
                Close(26 + rg.Next(12)), Close(9 + rg.Next(4)), 0.4f + (float)rg.NextDouble(), Near[1 + i % 2], Near[0]);
        _near1 = near.Texture();
        // Ten close-up leaves; PaintClose draws the first five behind the sprite and the rest in
        // front of it.
        _drift1 = Drift(10, w, preH, Close(10), 3);

        // Stage height is the canvas height plus Drop, leaving room for the camera to rise in
        // PaintStage.
        int ow = _width2 = o2w, oh = _height2 = o2h + Drop;
        var back = new SignatureArt.Bake(ow, oh);
        int sy = _o2.Y;
        // Sky fills down to 70 px below the stage origin, and forest tones fill below that.
        back.Gradient(0, sy + 70, Sky);
        Clouds(back, sy + 6, rg);
        back.Gradient(sy + 70, oh, [Rgb(56, 112, 76), Rgb(36, 86, 58), Rgb(24, 64, 44), Rgb(16, 46, 34)]);
        for (int i = 0; i < 14; i++)
            Crown(back, rg.Next(o2w), sy + 64 + rg.Next(30), 18 + rg.Next(14), Far, rg);
        // Far trunks spaced 70 to 129 px apart, each with its own small lean from Trunk.
        for (int x = rg.Next(40); x < o2w; x += 70 + rg.Next(60))
            Trunk(back, x, 9 + rg.Next(6), sy + 80, oh, true);
        for (int i = 0; i < 18; i++)
            Crown(back, rg.Next(o2w), sy + 90 + rg.Next(180), 14 + rg.Next(12), [Rgb(34, 92, 52), Rgb(48, 116, 60), Rgb(76, 146, 70)], rg);
        // Two main trunks frame the stage at x - 10 and x + 312. Each bough's top row is set at a
        // landing's y, and PaintStage puts the sprite's last row on that y, so it stands on the
        // branch.
        Trunk(back, _o2.X - 10, 18, sy + 56, oh);
        Trunk(back, _o2.X + 312, 18, sy + 90, oh);
        Bough(back, _o2.X + 8, _o2.X + 112, sy + (int)Hops[0].Y, 6, true, rg);
        Bough(back, _o2.X + 186, _o2.X + 312, sy + (int)Hops[1].Y, 6, false, rg);
        Bough(back, _o2.X + 8, _o2.X + 132, sy + (int)Hops[2].Y, 7, true, rg);
        Bough(back, _o2.X + 192, _o2.X + 312, sy + (int)Hops[3].Y, 6, false, rg);
        // The bottom bough starts at the left canvas edge and is the thickest.
        Bough(back, 0, _o2.X + 214, sy + (int)Hops[4].Y, 9, true, rg);
        for (int i = 0; i < 7; i++)
            Vine(back, _o2.X + 40 + i * 40 + rg.Next(20), sy + 60 + rg.Next(30), 50 + rg.Next(90), rg);
        for (int i = 0; i < 10; i++)
            Crown(back, rg.Next(o2w), sy + 30 + rg.Next(240), 10 + rg.Next(10), Mid, rg, true);
        _back2 = back.Texture();

        // Taller again by Drop, because this layer moves at 1.5 times the camera rise: 180 px when
        // Tilt reaches 120.
        var near2 = new SignatureArt.Bake(o2w, oh + Drop);
        for (int i = 0; i < 22; i++)
        {
            // Even-numbered leaves cluster on the left trunk angled from 0.2 rad, odd-numbered
            // ones on the right trunk angled from 2.6 rad.
            bool left = i % 2 == 0;
            LeafShape(near2, new(left ? _o2.X - 6 + rg.Next(26) : _o2.X + 300 + rg.Next(26), rg.Next(near2.Height)),
                30 + rg.Next(16), 10 + rg.Next(4), (left ? 0.2f : 2.6f) + (float)rg.NextDouble() * 0.6f, Near[i % 3], Near[0]);
        }
        _near2 = near2.Texture();
        // Thirty stage leaves with a smaller fall speed and their own seed.
        _drift2 = Drift(30, o2w, o2h, 6, 5);
    }

    private static (float, float, float, float, float)[] Drift(int count, int width, int height, float fall, int seed)
    {
        // A fixed seed gives the same leaves on every bake, independent of the shared generator in
        // Bake.
        var r = new Random(seed);
        var list = new (float, float, float, float, float)[count];
        for (int i = 0; i < count; i++)
            list[i] = ((float)r.NextDouble() * width, (float)r.NextDouble() * height, fall * (0.8f + 0.8f * (float)r.NextDouble()),
                2 + 4 * (float)r.NextDouble(), (float)r.NextDouble() * (float)Math.PI * 2);
        return list;
    }

    private static void Crown(SignatureArt.Bake b, int cx, int cy, int radius, Color[] tones, Random r, bool sparse = false)
    {
        // Each layer is a ring of ovals around the centre: six ovals, or three when sparse.
        int count = sparse ? 3 : 6;
        for (int layer = 0; layer < Math.Min(tones.Length, 3); layer++)
            for (int i = 0; i < count; i++)
            {
                float angle = i * MathF.PI * 2 / count + (float)r.NextDouble() * 0.6f;
                // Each deeper layer pulls its ring in by HopEvery (0.12) of the radius.
                float f = radius * (0.35f + 0.3f * (float)r.NextDouble()) - layer * radius * HopEvery;
                // Vertical spread is flattened by Blades (0.7), and each layer steps up and to the
                // left. Example for radius 20, layer 2: the ring shifts by (-6, -8) and the ovals
                // have rx 5.
                int x = cx + (int)(Mathf.Cos(angle) * f) - layer * radius / 6, y = cy + (int)(Mathf.Sin(angle) * f * Blades) - layer * radius / 5;
                int rx = (int)(radius * (0.45f - layer * 0.1f));
                // Small radii give rx 0 on deeper layers, and those ovals are skipped.
                if (rx >= 1) b.Oval(x - rx, y - rx * 3 / 4, x + rx, y + rx * 3 / 4, tones[layer]);
            }
        // radius / 2 specks fall in the upper half of the crown's box.
        if (tones.Length > 3) // scattered leaf-shine highlights
            for (int i = 0; i < radius / 2; i++)
                b.Put(cx - radius / 2 + r.Next(radius), cy - radius / 2 + r.Next(radius / 2 + 1), tones[3]);
    }

    private static void Trunk(SignatureArt.Bake b, int x, int w, int y0, int y1, bool far = false)
    {
        var dark = far ? Rgb(46, 70, 60) : BarkDark;
        var body = far ? Rgb(60, 86, 70) : Bark;
        var lit = far ? Rgb(76, 104, 82) : BarkLight;
        // The lean offset depends on x and runs from -2 to 2. It is scaled by the distance above
        // y1, so a far trunk leans 4 px at 120 px above its base with offset 2.
        int shift = far ? x * 7 % 5 - 2 : 0; // a slight lean toward one side
        for (int y = Math.Max(0, y0); y < y1; y++)
        {
            int cx = x + shift * (y1 - y) / 60;
            // Far trunks taper by 1 px every 40 rows up, down to at least 3 px; near trunks keep
            // width w.
            int hw = far ? Math.Max(3, w - (y1 - y) / 40) : w;
            for (int dx = 0; dx < hw; dx++)
                b.Put(cx + dx, y, dx < hw / 4 ? lit : dx > hw * 3 / 4 || (y / 7 + dx) % 9 == 0 ? dark : body);
        }
    }

    private static void Bough(SignatureArt.Bake b, int x0, int x1, int y, int thick, bool trunkLeft, Random r)
    {
        for (int x = x0; x < x1; x++)
        {
            // t is 0 at the trunk end and 1 at the free end.
            float t = trunkLeft ? (float)(x - x0) / (x1 - x0) : (float)(x1 - x) / (x1 - x0);
            // Thickness runs from thick down to 45% of it, never below 3. For thick 6 that is 6
            // rows at the trunk and round(2.7) = 3 at the tip.
            int h = Math.Max(3, (int)Mathf.Round(thick * (1 - 0.55f * t)));
            for (int d = 0; d < h; d++)
                b.Put(x, y + d, d == 0 ? Moss : d == h - 1 ? BarkDark : d == 1 ? BarkLight : Bark);
            // x * 7 % 11 is 0 exactly when x is a multiple of 11, giving a moss tuft every 11 px.
            if (x * 7 % 11 == 0) b.Put(x, y - 1, Moss);
        }
        // A sparse Mid crown covers the free end.
        Crown(b, trunkLeft ? x1 : x0, y - 2, 9, Mid, r, true);
    }

    private static void Vine(SignatureArt.Bake b, int x, int y, int length, Random r)
    {
        float drift = (float)r.NextDouble() * Mathf.Tau;
        for (int i = 0; i < length; i++)
        {
            // The vine sways up to 2 px either side as it hangs, with a random starting phase.
            int vx = x + (int)Mathf.Round(2 * Mathf.Sin(drift + i * 0.08f));
            b.Put(vx, y + i, Rgb(30, 70, 36));
            // A small two-pixel leaf sticks out right every 9 rows and left every 13 rows.
            if (i % 9 == 4) { b.Put(vx + 1, y + i, Mid[1]); b.Put(vx + 2, y + i - 1, Mid[2]); }
            if (i % 13 == 8) { b.Put(vx - 1, y + i, Mid[1]); b.Put(vx - 2, y + i - 1, Mid[2]); }
        }
    }

    private static void Clouds(SignatureArt.Bake b, int y, Random r)
    {
        // Clouds are spaced 60 to 119 px apart along one band at y.
        for (int x = r.Next(40); x < b.Width; x += 60 + r.Next(60))
        {
            int rx = 18 + r.Next(18);
            // A pale base oval, a brighter raised top and a smaller left puff.
            b.Oval(x - rx, y + 4, x + rx, y + 12, Rgb(214, 230, 246));
            b.Oval(x - rx / 2, y, x + rx / 2, y + 10, Rgb(248, 250, 255));
            b.Oval(x - rx + 4, y + 5, x - 2, y + 11, Rgb(248, 250, 255));
        }
    }

    private static void LeafShape(SignatureArt.Bake b, Vector2 at, float len, float wid, float angle, Color fill, Color rib)
    {
        var dir = Vector2.Right.Rotated(angle);
        var side = new Vector2(-dir.Y, dir.X);
        var pts = new List<Vector2>();
        // Eleven points run from tail to tip on one side, with width following a sine so it is
        // widest at the middle.
        for (int i = 0; i <= 10; i++)
            pts.Add(at + dir * len * (i / 10f - 0.5f) + side * wid / 2 * Mathf.Sin(Mathf.Pi * i / 10));
        // Nine points return along the other side; the ends are shared, so the outline has 20
        // points.
        for (int i = 9; i > 0; i--)
            pts.Add(at + dir * len * (i / 10f - 0.5f) - side * wid / 2 * Mathf.Sin(Mathf.Pi * i / 10));
        b.Polygon(pts, fill);
        // The rib covers the middle 90% of the length.
        b.Line([at - dir * len * 0.45f, at + dir * len * 0.45f], rib);
    }

    /// <summary>
    /// The close-up camera trucks up to Close(60) px, eased over 0.51 s from CloseFrom and rounded
    /// to whole pixels.
    /// </summary>
    private float Truck(float t) => Mathf.Round(Close(60) * SignatureArt.EaseBoth((t - CloseFrom) / 0.51f));

    public override void PaintClose(CanvasItem c, float t)
    {
        // Drawing order sets depth: far at 0.3 of the truck, shafts, mid at 1.0, five leaves at
        // 0.8, the sprite and its effects, the other leaves at 1.4, near at 2.4.
        float shift = Truck(t);
        int w = _cells1.X, h = _cells1.Y;
        c.DrawTexture(_far1, new(-Close(15) - Mathf.Round(shift * 0.3f), 0));
        var p1 = Pen(c);
        Shafts(p1, w, h, -shift * 0.5f, 1f, 0.1f);
        c.DrawTexture(_mid1, new(-shift, 0));
        for (int k = 0; k < 5; k++)
            Falling(c, _drift1[k], k, t, w, h, shift * 0.8f);

        int frame = SignatureArt.Step(t, 14);
        var s = Sprite.Bounds(frame);
        // The sprite centre sits Close(60) right of 44% of the width and moves with -shift, like
        // the mid layer. Its bottom lands Close(2) below the bough top at preH - Close(16), so the
        // feet sink into the bark.
        var root = new Vector2(Mathf.Floor(w * 0.44f + Close(60) - shift - s.GetCenter().X),
            h - Close(16) + Close(2) - s.End.Y);
        Sprite.Draw(c, frame, root);

        // the eye glints ahead of the blow
        if (t >= Glint && t < 0.83f)
        {
            // A half sine over 0.25 s from Glint, peaking at about 0.705 and back to 0 at the
            // window's end, 0.83.
            int star = (int)(Close(5) * Mathf.Sin(Mathf.Pi * (t - Glint) / 0.25f));
            p1.Sparkle((root + Eye(frame)).Floor(), Math.Max(1, star), White, Sun);
        }
        // a bright band sweeps up the sprite as it strikes, with glints at its edges
        if (t >= Blades && t < 0.88f)
        {
            // p runs from 0 to 1 over the 0.18 s window.
            float p = (t - Blades) / 0.18f;
            // The band's top row goes from Close(8) above the body's top at p = 0 to the body's
            // bottom at p = 1.
            int height = (int)(s.Position.Y + (s.Size.Y + Close(8)) * p) - Close(8);
            // A white copy of the sprite drawn only across a band Close(2) rows tall, with at
            // least one row.
            Sprite.Draw(c, frame, root, new Color(1, 1, 1, Bright(0.6f)), true, height, height + Math.Max(1, Close(2)));
            var (wing, tuft) = Edges(frame);
            // Both edge glints peak at p = 0.5.
            int star = Math.Max(1, (int)(Close(7) * Mathf.Sin(Mathf.Pi * p)));
            p1.Sparkle((root + wing).Floor(), star, White, Sun);
            p1.Sparkle((root + tuft).Floor(), star, White, Sun);
        }

        // the falling leaf, cut in two at the strike
        var center = root + new Vector2(s.GetCenter().X + Close(6), s.Position.Y + s.Size.Y * 0.4f);
        // The leaf falls from Close(16) above the canvas to the body point over 0.83 s after
        // CloseFrom, then stays there because of the clamp.
        float since = Mathf.Clamp((t - CloseFrom) / 0.83f, 0, 1);
        var at = new Vector2(center.X + Close(10) * Mathf.Sin(t * 5), Mathf.Lerp(-Close(16), center.Y, since)).Floor();
        // Capping t at Cut fixes the angle at the strike, so both halves start from the whole
        // leaf's tilt.
        float tilt = 0.35f * Mathf.Sin(Mathf.Min(t, Cut) * 4.5f);
        if (t < Cut)
            BigLeaf(p1, at, Close(18), Close(7), tilt, 0);
        else
        {
            // The halves ease apart by Close(3) over 0.3 s and then drop on a quadratic, the lower
            // half at twice the rate of the upper.
            float since2 = t - Cut, half = SignatureArt.EaseOut(since2 / 0.3f);
            BigLeaf(p1, at + new Vector2(-Close(3) * half, -Close(2) * half + Close(30) * 0.5f * since2 * since2), Close(18), Close(7), tilt - 0.3f * half, -1);
            BigLeaf(p1, at + new Vector2(Close(3) * half, Close(2) * half + Close(30) * since2 * since2), Close(18), Close(7), tilt + 0.4f * half, 1);
        }
        if (t >= Cut && t < 1.02f) // the cut's line hangs across the frame and fades
        {
            // reach is 0 at the cut and 1 at the window's end, Cut + HopEvery = 1.02. Alpha
            // therefore falls from 1 to 0.3.
            float reach = (t - Cut) / HopEvery;
            // For the first 0.048 s (reach < 0.4) the line is Close(2) thick.
            int reachThick = reach < 0.4f ? Math.Max(1, Close(2)) : 1; // the line thins as it fades
            var move = new Rect2(0, at.Y - reachThick / 2, w, reachThick);
            var col = Cutline; col.A = 1 - reach * Blades;
            p1.Box(move, col);
        }

        // The remaining leaves pass in front of the sprite and drift faster, at 1.4 of the truck.
        for (int k = 5; k < _drift1.Length; k++)
            Falling(c, _drift1[k], k, t, w, h, shift * 1.4f);
        c.DrawTexture(_near1, new(-Mathf.Round(shift * 2.4f), 0));
    }

    public override float Flash(float t)
    {
        // 0.9 to 0.95 s at the cut and 1.62 to 1.65 s at the freeze.
        if (t >= Cut && t < Cut + 0.05f) return Bright(0.3f);   // brief flashes at the cut and at the freeze
        if (t >= Freeze && t < 1.65f) return Bright(0.25f);
        return 0;
    }

    private static void BigLeaf(PixelPen pen, Vector2 at, float len, float wid, float angle, int half, bool rim = true)
    {
        // The outline is the same leaf 2 px longer and wider in LeafEdge, drawn first; that pass
        // returns before any fill or rib.
        if (rim) BigLeaf(pen, at, len + 2, wid + 2, angle, half, false); // the dark outline, one pixel larger
        var dir = Vector2.Right.Rotated(angle);
        var side = new Vector2(-dir.Y, dir.X);
        Vector2 Along(int i) => at + dir * len * (i / 10f - 0.5f);
        Vector2 Edge(int i, float s) => Along(i) + side * s * wid / 2 * Mathf.Sin(Mathf.Pi * i / 10);
        // Capacity 22 covers the most points built, 11 + 9 = 20.
        Span<Vector2> pts = stackalloc Vector2[22];
        int count = 0;
        // half 0 traces the +side; half -1 or 1 traces only that side.
        for (int i = 0; i <= 10; i++) pts[count++] = Edge(i, half == 0 ? 1 : half);
        // A half leaf closes back along the midrib instead of the opposite edge, which gives the
        // straight cut side.
        for (int i = 9; i > 0; i--) pts[count++] = half == 0 ? Edge(i, -1) : Along(i);
        if (!rim) { pen.Polygon(pts[..count], LeafEdge); return; }
        // The whole leaf and the -1 half use the light fill, and the +1 half the darker one.
        pen.Polygon(pts[..count], half <= 0 ? LeafLight : LeafMid2);
        // The whole leaf shades its second side, pts[11..], in the darker tone.
        if (half == 0) pen.Polygon(pts[11..count], LeafMid2);
        pen.Line(Along(1).Floor(), Along(9).Floor(), LeafRib, 1);
    }

    private static void Falling(CanvasItem c, (float x, float y, float fall, float sway, float phase) l,
        int k, float t, int width, int height, float shift)
    {
        // Wrapping over height + 20 and then subtracting 10 lets leaves leave and re-enter 10 px
        // beyond each edge.
        float y = Mathf.PosMod(l.y + l.fall * t, height + 20) - 10;
        float x = Mathf.PosMod(l.x + l.sway * Mathf.Sin(l.phase + t * 3) - shift, width + 20) - 10;
        // Cycles through the nine leaf frames from Leaf, offset by k so neighbouring leaves show
        // different frames.
        Grass.Draw(c, Leaf + (SignatureArt.Step(t, 10) + k) % 9, new Vector2(x, y).Floor(), chest: 39);
    }

    private static void Halves(CanvasItem c, int frame, Vector2 at, float since, float slide, float fall, Color? tint = null)
    {
        // frame must lie in Leaf..Leaf + 8 to index LeafMid; rows above split go to one half, rows
        // from split to 96 to the other.
        int split = LeafMid[frame - Leaf];
        float arc = SignatureArt.EaseOut(since / 0.4f);
        // The halves ease apart by slide over 0.4 s, the upper one rising 0.4 * slide and falling
        // at half the other's rate. With slide 5 and fall 26, at 0.4 s and the ease taken as 1,
        // the halves sit at about (-5, 0.08) and (5, 5.66).
        var a = at + new Vector2(-slide * arc, -slide * 0.4f * arc + fall * 0.5f * since * since);
        var b = at + new Vector2(slide * arc, slide * 0.3f * arc + fall * since * since);
        Grass.Draw(c, frame, a.Floor(), 39, false, 0, split, tint);
        Grass.Draw(c, frame, b.Floor(), 39, false, split, 96, tint);
    }

    private static void Shafts(PixelPen pen, float width, float height, float shift, float scale, float alpha)
    {
        for (int i = 0; i < 4; i++)
        {
            // The four shafts start at 10%, 37%, 64% and 91% of the width.
            float x = Mathf.Floor(width * (0.1f + 0.27f * i) + shift);
            // Thickness alternates between 8 and 14, scaled by width / 160; each shaft leans right
            // by 60% of the height.
            float thick = (8 + 6 * (i % 2)) * scale * (width / 160), lean = height * 0.6f;
            var shaft = new Vector2[] { new(x, 0), new(x + thick, 0), new(x + thick + lean, height), new(x + lean, height) };
            var lit = Sun; lit.A = alpha;
            pen.Polygon(shaft, lit);
        }
    }

    /// <summary>
    /// The stage camera rises 120 px, eased over 0.5 s from HopFrom. That equals Drop, the extra
    /// height baked into the stage layers.
    /// </summary>
    private static float Tilt(float t) => Mathf.Round(120 * SignatureArt.EaseBoth((t - HopFrom) / 0.5f));

    /// <summary>Where the dash is, in stage coordinates, which landing it has just reached,
    /// and how far along the current hop it is.</summary>
    private static (Vector2, int, float) Where(float t)
    {
        // Returns the previous landing with fraction 0 while waiting, and the target landing's
        // index with a linear fraction during the last HopDash. Example: at t = 1.15, hop 1 runs
        // 1.13 to 1.17, so fraction 0.5 gives (144, 102) with index 1. After 1.53 it stays at the
        // last landing.
        for (int i = 1; i < Hops.Length; i++)
        {
            float at = HopFrom + i * HopEvery;
            if (t < at - HopDash) return (Hops[i - 1], i - 1, 0);
            if (t < at) return (Hops[i - 1].Lerp(Hops[i], (t - (at - HopDash)) / HopDash), i, (t - (at - HopDash)) / HopDash);
        }
        return (Hops[^1], Hops.Length - 1, 0);
    }

    /// <summary>The cut line for hop k: the hop's segment, extended at both ends and lifted
    /// to body height.</summary>
    private static (Vector2, Vector2) Cutpath(int k)
    {
        // Extends the hop by 30 px at both ends and raises it 24 px. k must be at least 1.
        var arc = (Hops[k] - Hops[k - 1]).Normalized() * 30;
        return (Hops[k - 1] - arc + new Vector2(0, -24), Hops[k] + arc + new Vector2(0, -24));
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        float shift = Tilt(t);
        // The stage origin rises with the camera, so sprites and lines stay fixed against the
        // background.
        var o2 = (Vector2)_o2 - new Vector2(0, shift);
        int width = _width2, height = _height2 - Drop;
        c.DrawTexture(_back2, new Vector2(0, -shift));
        var pen2 = Pen(c);
        Shafts(pen2, width, height, -shift * 0.3f, 1f, 0.08f);

        bool frozen = t >= Freeze && t < Split;
        bool parted = t >= Split;
        // Dims the whole stage during the freeze, less when SpeedFx.Reduced is set.
        if (frozen) pen2.Box(new Rect2(0, 0, width, height), new Color(Shade, SpeedFx.Reduced ? 0.6f : 0.85f));
        for (int n = 0; n < _drift2.Length; n++)
        {
            var l = _drift2[n];
            // The scroll also takes shift * Cut, 0.9 of the camera rise, so leaves move nearly
            // with the background.
            float y = Mathf.PosMod(l.y + l.fall * t - shift * Cut, height + 20) - 10;
            var at = new Vector2(Mathf.PosMod(l.x + l.sway * Mathf.Sin(l.phase + t * 3), width + 20) - 10, y).Floor();
            // Frozen and parted leaves keep the frame shown at Freeze while their positions still
            // follow t. Halves splits them starting from Split.
            if (frozen) Grass.Draw(c, Leaf + (SignatureArt.Step(Freeze, 10) + n) % 9, at, chest: 39, tint: Ink);
            else if (!parted) Grass.Draw(c, Leaf + (SignatureArt.Step(t, 10) + n) % 9, at, chest: 39);
            else Halves(c, Leaf + (SignatureArt.Step(Freeze, 10) + n) % 9, at, t - Split, 5, 26);
        }

        var (pos, k, since) = Where(t);
        // From ExitFrom the sprite eases out over 0.3 s.
        float exit = SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        // Landings alternate right, left, right, left, so the sprite is mirrored at landings 2 and
        // 4 and during the hops to them, unless exiting.
        bool reversed = k > 0 && exit <= 0 && Hops[k].X < Hops[k - 1].X;
        int frame = SignatureArt.Step(t, 20);
        var s = Sprite.Bounds(frame);
        float before = reversed ? Sprite.Size.X - s.GetCenter().X : s.GetCenter().X; // the body's centre, mirrored when facing back
        // Puts the body centre on the landing's x and the sprite's last row on its y, then shifts
        // right by up to 340 px during the exit.
        var p = (o2 + pos - new Vector2(before - exit * 340, s.End.Y - 1)).Floor();
        // since is above 0 only during a hop, so k is at least 1 here. Ghosts sit at 1/4, 2/4 and
        // 3/4 of the way from the last landing, growing more opaque.
        if (since > 0) // the dash's afterimage, between the last landing and now
        {
            var was = (o2 + Hops[k - 1] - new Vector2(before, s.End.Y - 1)).Floor();
            for (int i = 1; i <= 3; i++)
                Sprite.Draw(c, frame, was.Lerp(p, i / 4f).Floor(), new Color(Mid[2], 0.25f + 0.15f * i), true, 0, int.MaxValue, reversed);
        }
        // Three ghosts 54, 36 and 18 px behind, with alpha 1/7, 2/7 and 3/7.
        if (exit > 0)
            for (int i = 3; i >= 1; i--) // trailing images as it leaves the screen
                Sprite.Draw(c, frame, p - new Vector2(i * 18, 0), new Color(Mid[2], (4 - i) / 7f), true);
        if (frozen)
        {
            // Drawing a Mid[3] copy one pixel off in each direction, under the Ink copy, gives a
            // one-pixel outline.
            foreach (var dir in new[] { Vector2.Left, Vector2.Right, Vector2.Up, Vector2.Down })
                Sprite.Draw(c, frame, p + dir, Mid[3], true, 0, int.MaxValue, reversed);
            Sprite.Draw(c, frame, p, Ink, true, 0, int.MaxValue, reversed);
        }
        else Sprite.Draw(c, frame, p, White, false, 0, int.MaxValue, reversed);

        for (int i = 1; i < Hops.Length; i++)
        {
            float at = HopFrom + i * HopEvery, reach = t - at;
            var (a, b) = Cutpath(i);
            var mid = o2 + (Hops[i - 1] + Hops[i]) / 2 + new Vector2(0, -24);
            // The window runs from 0.04 s before landing, when the hop starts moving, to 0.2 s
            // after.
            if (reach >= -0.04f && reach < 0.2f)
            {
                // Adding HopDash makes the step count start from 0 when the hop starts moving.
                int sweep = SignatureArt.Step(reach + HopDash, 24);
                if (_look.Blades)
                {
                    // the crossed blades at the middle of the hop
                    if (sweep < 3) Slash.Draw(c, Swipe, mid.Floor(), chest: 49, flip: i % 2 == 0);
                }
                else
                {
                    // a sweeping arc, flipped on every other hop
                    if (sweep < 4) Grass.Draw(c, Sweep + sweep, mid.Floor(), chest: 45, flip: i % 2 == 0);
                }
                // a leaf burst over the sweep or the cross
                if (sweep >= 1 && sweep < 4)
                    Grass.Draw(c, Burst, (mid + new Vector2(0, 4)).Floor(), chest: 48, tint: new Color(White, 0.8f));
            }
            // After each landing its segment fades from alpha 0.5 over 0.3 s; the freeze ends
            // these lines.
            if (reach >= 0 && t < Freeze) // the line the path left, dimming fast
            {
                var gone = new Color(Cutline, 0.5f * (1 - Mathf.Clamp(reach / 0.3f, 0, 1)));
                pen2.Line((o2 + a).Floor(), (o2 + b).Floor(), gone, 1);
            }
        }
        if (t >= Freeze && t < 2.02f) // during the freeze every cut line shows, then burns out after the split
        {
            // All four paths show at full strength, 2 px thick during the freeze, then 1 px and
            // fading over 0.3 s after Split, ending at 2.02.
            float burn = t < Split ? 1 : 1 - (t - Split) / 0.3f;
            for (int i = 1; i < Hops.Length; i++)
            {
                var (a, b) = Cutpath(i);
                pen2.Line((o2 + a).Floor(), (o2 + b).Floor(), new Color(Cutline, burn), t < Split ? 2 : 1);
            }
        }

        // A half-sine glint from 2.2 to 2.45 s, skipped once the exit starts.
        if (t >= 2.2f && t < 2.45f && exit <= 0) // the blade edges glint once more
        {
            var (wing, tuft) = Edges(frame);
            // Edges measures the unmirrored frame, so both points are flipped to match a sprite
            // facing back.
            if (reversed) { var m = Mirror(wing); tuft = Mirror(tuft); wing = m; }
            int star = Math.Max(1, (int)(3 * Mathf.Sin(Mathf.Pi * (t - 2.2f) / 0.25f)));
            // For bladeless species tuft is the point 3 px right of and 2 px above the leftmost
            // edge, so one glint shows.
            pen2.Sparkle((p + tuft).Floor(), star, White, Sun);
            if (_look.Blades) pen2.Sparkle((p + wing).Floor(), star, White, Sun);
        }

        // The near layer moves 1.5 times the camera rise.
        c.DrawTexture(_near2, new Vector2(0, -Mathf.Round(shift * 1.5f)));
    }

    /// <summary>
    /// Flips x within the sprite's width.
    /// </summary>
    private Vector2 Mirror(Vector2 p) => new(Sprite.Size.X - 1 - p.X, p.Y);

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // flick eases from 1 toward 0 over 0.14 s from CardFrom, and back eases up over 0.2 s from
        // ExitFrom.
        float flick = 1 - SignatureArt.EaseOut((t - CardFrom) / 0.14f);
        float back = SignatureArt.EaseIn((t - ExitFrom) / 0.2f);
        // At flick 1 the card is offset 60% of the screen width right and 80% of its height up;
        // back slides it a full screen width right.
        return new Vector2(Snap(screen.X * 0.6f * flick + screen.X * back), Snap(-screen.Y * 0.8f * flick));
    }
}
