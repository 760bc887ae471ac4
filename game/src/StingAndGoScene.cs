/*
 * Plays a short two-view cutaway whose motion depends on one of three looks, chosen by Species in
 * Load. Load must succeed before anything else reads _look or _tip. Bake then renders every static
 * backdrop once: the close-view forest, three stage layers and the mote seeds. PaintClose and
 * PaintStage run each frame and draw only the moving parts over those bakes, with timing taken
 * from t. Stage timing passes through Warp, which slows the action around the stab, while the cue
 * list, Flash and StageView use unwarped t so that sounds and jolts land on fixed seconds.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Cutaway for Sting & Go. Three bodies, three ways through it: one crawls along a leaf, one hangs from a thread and
/// drops when it snaps, one flies. The close view is a forest bake with the figure and its own effects; the stage view scrolls
/// three backdrop layers and a perspective floor past the racer and a rival that the stabs land on.</summary>
public sealed class StingAndGoScene : CutawayScene
{
    /// <summary>
    /// How the body gets around; each PaintClose and PaintStage branch, and the set of cues, is
    /// chosen by this.
    /// </summary>
    private enum Way { Crawl, Hang, Fly }

    /// <summary>
    /// Stage rows below the layout origin: the backdrop layers end here and the perspective ground
    /// starts one row lower.
    /// </summary>
    private const int Horizon = 100;
    /// <summary>
    /// Stage row the racer stands on and that shadows are drawn on.
    /// </summary>
    private const int Lane = 122;
    /// <summary>
    /// Stage row used as the rival's feet line.
    /// </summary>
    private const int RivalLane = 116;

    /// <summary>
    /// Both sheets are required: Load fails when either has no Sheet.
    /// </summary>
    private static readonly MoveSheet Jab = new("PRAS-PoisonJab");
    private static readonly MoveSheet Sting = new("PRAS-PoisonSting");

    /// <summary>
    /// Texel is the close-view pixel scale; Fps drives the idle loop; Idle is the idle frame count,
    /// so idle frames are 0 to Idle-1; Rear lists the rearing frames, empty when there are none;
    /// Stabs holds the stab times in seconds, and every stab effect loops over it.
    /// </summary>
    private sealed record Look(int Texel, Way Way, float Fps, int Idle, int[] Rear, float[] Stabs);

    /// <summary>
    /// Keyed by Species; an unknown key makes Load return false and the scene does not run.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["weedle"] = new Look(8, Way.Crawl, 30, 104, Frames(104, 123), [1.50f]),
        ["kakuna"] = new Look(8, Way.Hang, 16, 94, [], [1.50f]),
        ["beedrill"] = new Look(7, Way.Fly, 30, 60, [], [1.47f, 1.62f]),
    };

    /// <summary>
    /// Inclusive range, so Frames(104, 123) gives the 20 indices 104 to 123.
    /// </summary>
    private static int[] Frames(int from, int to)
    {
        var a = new int[to - from + 1];
        for (var f = 0; f < a.Length; f++)
        {
            a[f] = from + f;
        }

        return a;
    }

    // The colours the barb is found by, in the upper half of the sprite.
    private static readonly HashSet<uint> WeedleBarb = [15592439u, 12961221u, 9211028u, 16777215u];

    // The drill's colours, searched in the lower left quarter, and the eye's, searched over the whole sprite.
    private static readonly HashSet<uint> BeedrillDrill = [16776191u, 15458558u, 15322871u, 12430789u, 16776703u, 15984383u, 14601975u, 12167362u];
    private static readonly HashSet<uint> BeedrillEye = [14031153u, 10223624u, 3236822u, 1057189u];

    // Morning light from the woods up into the sky.
    private static readonly Color[] Haze =
    [
        SignatureArt.Rgb(48, 80, 58), SignatureArt.Rgb(86, 118, 70), SignatureArt.Rgb(166, 178, 98), SignatureArt.Rgb(238, 220, 148),
        SignatureArt.Rgb(250, 234, 176), SignatureArt.Rgb(206, 196, 120), SignatureArt.Rgb(132, 140, 78),
    ];

    /// <summary>
    /// Light discs over the backdrop; about one in three is drawn in BokehGreen.
    /// </summary>
    private static readonly Color Bokeh = SignatureArt.Rgb(255, 244, 190);
    private static readonly Color BokehGreen = SignatureArt.Rgb(196, 230, 140);
    private static readonly Color Trunk = SignatureArt.Rgb(76, 96, 74);
    private static readonly Color TrunkLit = SignatureArt.Rgb(150, 160, 100);

    private static readonly Color Blade = SignatureArt.Rgb(54, 104, 48);
    private static readonly Color BladeDark = SignatureArt.Rgb(36, 74, 38);
    private static readonly Color BladeLit = SignatureArt.Rgb(150, 196, 84);
    private static readonly Color Near = SignatureArt.Rgb(26, 50, 30);
    private static readonly Color NearLit = SignatureArt.Rgb(70, 112, 52);

    // Forest floor: soil, moss, twigs and pale pebbles.
    private static readonly Color Soil = SignatureArt.Rgb(86, 66, 48);
    private static readonly Color Moss = SignatureArt.Rgb(84, 118, 54);
    private static readonly Color Twig = SignatureArt.Rgb(64, 46, 34);
    private static readonly Color Pebble = SignatureArt.Rgb(150, 144, 132);
    private static readonly Color PebbleLit = SignatureArt.Rgb(206, 198, 176);
    private static readonly Color MistGold = SignatureArt.Rgb(236, 220, 160);
    private static readonly Color[] LeafLitter =
    [
        SignatureArt.Rgb(198, 120, 52), SignatureArt.Rgb(158, 82, 40), SignatureArt.Rgb(214, 168, 78), SignatureArt.Rgb(124, 138, 60), SignatureArt.Rgb(176, 104, 50),
    ];

    // The leaf in the close view: top-lit, a vein down the middle, and a darker underside.
    private static readonly Color LeafTop = SignatureArt.Rgb(112, 166, 62);
    private static readonly Color LeafVein = SignatureArt.Rgb(156, 202, 92);
    private static readonly Color LeafUnder = SignatureArt.Rgb(70, 120, 48);
    private static readonly Color LeafEdge = SignatureArt.Rgb(196, 228, 120);
    private static readonly Color LeafCut = SignatureArt.Rgb(204, 232, 130);
    private static readonly Color Cap = SignatureArt.Rgb(196, 70, 50);
    private static readonly Color CapLit = SignatureArt.Rgb(236, 120, 84);
    private static readonly Color CapSpot = SignatureArt.Rgb(246, 236, 214);
    private static readonly Color Stem = SignatureArt.Rgb(226, 214, 190);
    private static readonly Color Beam = SignatureArt.Rgb(255, 238, 180);
    private static readonly Color Poison = SignatureArt.Rgb(176, 66, 210);
    private static readonly Color PoisonLit = SignatureArt.Rgb(236, 150, 255);
    private static readonly Color Silk = SignatureArt.Rgb(240, 240, 232);

    /// <summary>
    /// The rival is drawn three times: this fill on top of two rim passes in RimSun and RimSky.
    /// </summary>
    private static readonly Color RivalBody = SignatureArt.Rgb(58, 52, 44);
    private static readonly Color RimSun = SignatureArt.Rgb(255, 222, 150);
    private static readonly Color RimSky = SignatureArt.Rgb(170, 200, 120);

    // The curtain of blades that parts at the start of the close view.
    // X, length, width, lean
    private static readonly (float X, float Len, float Wid, float Lean)[] Curtain =
    [
        (-14f, 120f, 18f, 14f), (6f, 110f, 14f, -8f), (24f, 126f, 12f, 20f),
        (136f, 116f, 14f, -18f), (152f, 124f, 18f, 6f), (170f, 112f, 16f, -14f),
    ];

    // Bites taken out of the leaf.
    // X, depth, time
    private static readonly (float X, float Y, float T)[] Bites = [(104f, 5f, 0.17f), (97f, 4f, 0.29f), (111f, 4.5f, 0.41f)];

    // Where the thread hangs from on the stage.
    private static readonly Vector2 Hook = new(150f, -58f);

    /// <summary>
    /// The close view draws at the look's own texel, which is why all close-view sizes pass through
    /// Close().
    /// </summary>
    public override int CloseTexel => _look.Texel;

    public override Color NameEdge => SignatureArt.Rgb(0x3A, 0x52, 0x12);

    /// <summary>
    /// Built fresh on each read: shared ambience and slow-motion cues, two cues per stab, then the
    /// set for the current way, sorted by time at the end.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var c = new List<CutawayCue>
            {
                CutawayCue.Sound(0f, "DUN_Morning_Sun", 0.4f),
                CutawayCue.Sound(0.1f, "DUN_Growth", 0.35f),
                CutawayCue.Sound(1.38f, "DUN_Speed_Down", 0.6f),
                CutawayCue.Sound(1.76f, "DUN_Speed_Up", 0.6f),
                CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
            };

            // The hit lands 0.02 s before each stab time and the toxic sound 0.04 s after it, so a
            // look with two stabs adds four cues.
            foreach (var at in _look.Stabs)
            {
                c.Add(CutawayCue.Sound(at - 0.02f, "DUN_Hit_Neutral", 0.75f));
                c.Add(CutawayCue.Sound(at + 0.04f, "DUN_Toxic", 0.5f));
            }

            // The Hang set reuses SnapAt, LandAt and RollAt, so moving those constants moves their
            // sounds with them.
            switch (_look.Way)
            {
                case Way.Crawl:
                    c.AddRange([
                        CutawayCue.Sound(0.2f, "DUN_Food", 0.6f),
                        CutawayCue.Sound(0.52f, "DUN_Poison_Trap", 0.45f),
                        CutawayCue.Cry(0.66f, 0.7f),
                        CutawayCue.Sound(1.07f, "DUN_Rollout", 0.3f),
                        CutawayCue.Sound(2.83f, "DUN_Vacuum_Cut", 0.5f),
                    ]);
                    break;
                case Way.Hang:
                    // The thread, the harden, the cut, and the snap, landing and roll.
                    c.AddRange([
                        CutawayCue.Sound(0.04f, "DUN_String_Shot", 0.35f),
                        CutawayCue.Sound(0.44f, "DUN_Harden", 0.6f),
                        CutawayCue.Sound(0.72f, "DUN_Cut", 0.45f),
                        CutawayCue.Cry(0.84f, 0.5f),
                        CutawayCue.Sound(1.07f, "DUN_String_Shot", 0.4f),
                        CutawayCue.Sound(SnapAt, "DUN_Cut", 0.5f),
                        CutawayCue.Sound(LandAt, "DUN_Stomp", 0.5f),
                        CutawayCue.Sound(RollAt, "DUN_Rollout", 0.45f),
                    ]);
                    break;
                default:
                    c.AddRange([
                        CutawayCue.Sound(0f, "DUN_Silver_Wind", 0.3f),
                        CutawayCue.Sound(0.38f, "DUN_Swords_Dance_2", 0.55f),
                        CutawayCue.Cry(0.84f, 0.8f),
                        CutawayCue.Sound(1.07f, "DUN_Aerial_Ace", 0.4f),
                        CutawayCue.Sound(2.83f, "DUN_Vacuum_Cut", 0.5f),
                    ]);
                    break;
            }

            // The per-way cues fall between the shared and stab cues in time, so sorting by At
            // restores time order.
            c.Sort(static (a, b) => a.At.CompareTo(b.At));
            return [.. c];
        }
    }

    // ---- the close view: the forest, the creature, and its own effects ---------------------------------------------------

    private Look _look = null!;
    /// <summary>
    /// Centre of the eye region found in frame 0, in sprite pixels; only the flying branch of Load
    /// sets it.
    /// </summary>
    private Vector2 _eye;
    /// <summary>
    /// Close-view size in cells; the close canvas is this plus 2 on each axis.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Stage layout origin in pixels; stage coordinates such as Lane, Hook and RivalX are offsets
    /// from it.
    /// </summary>
    private Vector2I _o2;

    /// <summary>
    /// Stage canvas width: the cell count plus 4.
    /// </summary>
    private int _width2;

    private int _height2;
    /// <summary>
    /// Pixel position of the layout's origin inside the close canvas, so a fixed 160 by 90 layout
    /// stays centred whatever the canvas size.
    /// </summary>
    private Vector2 _c0;

    /// <summary>
    /// Filled by Bake; the paint methods draw from these textures and would get nothing before Bake
    /// has run.
    /// </summary>
    private ImageTexture? _close1;
    private ImageTexture? _back2;
    private ImageTexture? _mid2;
    private ImageTexture? _ground2;

    // Sizes in the close view are given at a texel of 8 and scaled to the creature's own.
    private int Close(float x)
    {
        // Example: at texel 8 a size passes through unchanged; at texel 7, 160 becomes
        // round(182.86) = 183, so the smaller texel gets more pixels for the same layout span.
        return Mathf.RoundToInt(x * 8f / _look.Texel);
    }

    /// <summary>
    /// Maps a layout point to a close-canvas pixel: each axis is scaled, then _c0 is added.
    /// </summary>
    private Vector2 Close(float x, float y)
    {
        return _c0 + new Vector2(Close(x), Close(y));
    }

    /// <summary>
    /// Order matters: _c0 must be known before BakeClose, _o2 and the stage size before BakeStage,
    /// and the stage size again before the motes are seeded.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 160 by 90 layout. Example: _v1.X = 198 at texel 8 gives floor((200 - 160) /
        // 2) = 20.
        _c0 = new Vector2(
            Mathf.Floor((_v1.X + 2 - Close(160.0f)) / 2.0f),
            Mathf.Floor((_v1.Y + 2 - Close(90.0f)) / 2.0f));
        BakeClose();

        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeStage();

        // A fixed seed, so the motes fall in the same places on every bake of the same size.
        var r = new Random(61);
        // Each mote holds a position, a size from 4 to 13 that sets its sway, and a seed of 0 to 2
        // that sets its drift rate and whether it is drawn white.
        _motes = new (Vector2, float, int)[30];
        for (var m = 0; m < _motes.Length; m++)
        {
            _motes[m] = (new Vector2(r.Next(_width2), r.Next(_height2)), 4 + r.Next(10), r.Next(3));
        }
    }

    private void BakeClose()
    {
        // The canvas overshoots the cell area by 2 each way, matching the extent that PaintClose
        // uses for the shafts and the curtain.
        var (w, h) = (_v1.X + 2, _v1.Y + 2);
        var p = new Pic(w, h);

        // The haze and trunk horizon sits at layout row 70.
        var horizon = (int)Close(0f, 70f).Y;
        // 8 / Texel converts backdrop sizes to this look's pixels, so trunks and bokeh keep their
        // layout size.
        Beyond(p, horizon, 8f / _look.Texel, 5);

        // Seed 9 keeps the seven background blades the same on every bake; each is pulled toward
        // the haze colours so it reads as distant.
        var r = new Random(9);
        for (var i = 0; i < 7; i++)
        {
            var x = Close(-10 + (i * 29) + r.Next(10), 0f).X;
            GrassBlade(p, x, h + 2, Close(40 + r.Next(30)), Close(5 + r.Next(3)), Close(r.Next(20) - 6),
                SignatureArt.Mix(Blade, Haze[3], 0.45f), SignatureArt.Mix(BladeLit, Haze[4], 0.4f));
        }

        // Ground under everything but the crawler, which has its leaf instead.
        if (_look.Way != Way.Crawl)
        {
            // Ground fills from layout row 84 to the bottom. The hash is taken on 3 by 2 pixel
            // cells, giving blocky patches: below 0.45 moss, below 0.7 a moss and soil mix,
            // otherwise a litter colour. The top row is lightened toward the haze.
            var foot = (int)Close(0f, 84f).Y;
            for (var y = foot; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var d = SpeedFx.Hash(x / 3, y / 2);
                    var col = d < 0.45f ? Moss : d < 0.7f ? SignatureArt.Mix(Moss, Soil, 0.5f) : LeafLitter[(int)(d * 10) % LeafLitter.Length];
                    p.Put(x, y, y == foot ? SignatureArt.Mix(col, Haze[4], 0.4f) : col);
                }
            }
        }

        if (_look.Way == Way.Hang)
        {
            // A leafy canopy along the top, the thread hangs from it.
            var line = (int)Close(0f, 8f).Y;
            // A wavy canopy edge, filled from the top of the canvas down to it, column by column.
            for (var x = 0; x < w; x++)
            {
                // Converts the pixel column back to layout units, so the waves and stripes keep
                // their layout spacing at any texel.
                var lx = (x - _c0.X) * CloseTexel / 8f;
                // Two sines of different frequency make an uneven sag, up to Close(3) + Close(2)
                // pixels either side of layout row 8.
                var sag = (int)Mathf.Round((Close(3f) * Mathf.Sin(lx * 0.05f)) + (Close(2f) * Mathf.Sin((lx * 0.13f) + 1f)));
                var y = line + sag;
                for (var q = 0; q <= y; q++)
                {
                    // The lowest Close(1) rows, and always at least one, take the lit edge colour.
                    var c = q >= y - Math.Max(1, Close(1f)) ? LeafEdge : LeafUnder;
                    // Two stripe families, slanting opposite ways, repeat every 22 layout units;
                    // where either passes, a lighter vein tint is used, giving a crosshatch.
                    if (Mathf.PosMod(lx + (q * 0.8f), 22f) < 1.2f || Mathf.PosMod(lx - (q * 0.8f), 22f) < 1.2f)
                    {
                        c = SignatureArt.Mix(LeafUnder, LeafVein, 0.5f);
                    }

                    p.Put(x, q, c);
                }
            }
        }

        _close1 = p.Texture();
    }

    // The horizon behind the trees, the undergrowth, and the ground — one bake per layer, so each can be scrolled at its own rate.
    private void BakeStage()
    {
        // wH is the horizon row in stage pixels, and the back and mid layers both end a few rows
        // below it.
        Vector2I o2 = _o2;
        var wH = o2.Y + Horizon;

        // Each layer gets room to scroll cam × rate pixels for a camera travel of up to this
        // length.
        const float length = 288f;

        // Scrolled at 0.08 of the camera in PaintStage, so it needs (int)(288 × 0.08) = 23 extra
        // columns plus a margin.
        var back = new Pic(_width2 + (int)(length * 0.08f) + 4, wH + 4);
        Beyond(back, wH, 1f, 21);
        _back2 = back.Texture();

        // Scrolled at 0.4 of the camera, so 115 extra columns plus a margin.
        var mid = new Pic(_width2 + (int)(length * 0.4f) + 8, wH + 6);
        var r = new Random(23);
        var underY = wH + 3;
        // Steps left to right from 10 px before the edge to 10 px past it, so props that cut the
        // edges are still drawn in part.
        for (float x = -10; x < mid.W + 10;)
        {
            // k from 0 to 9: six in ten props are blades, two clover, one toadstool, one stone.
            int k = r.Next(10);
            if (k < 6)
            {
                GrassBlade(mid, x, underY, 50 + r.Next(60), 4 + r.Next(4), r.Next(30) - 10, SignatureArt.Mix(Blade, Haze[3], 0.2f), BladeLit);
            }
            else if (k < 8)
            {
                Clover(mid, x, underY, 26 + r.Next(22), 1f);
            }
            else if (k == 8)
            {
                Toadstool(mid, x, underY, 10 + r.Next(8), 9 + r.Next(6), 1f);
            }
            else
            {
                Stone(mid, x, underY + 1, 6 + r.Next(5));
            }

            // The gap to the next prop is 9 to 22 px.
            x += 9 + r.Next(14);
        }

        // Soil is painted after the props, so it covers their bases from one row above underY
        // downward.
        for (var x = 0; x < mid.W; x++)
        {
            for (var y = underY - 1; y < mid.H; y++)
            {
                // A 0.6 blend works as 2.4 quarter steps: 40% of pixels in the Bayer pattern take
                // 3/4 mist gold and the rest 2/4.
                mid.Put(x, y, Pic.Toward(Soil, MistGold, 0.6f, x, y));
            }
        }

        _mid2 = mid.Texture();

        // Must match Pitch in PaintStage, which samples this texture row by row with the same
        // scale.
        const float pitch = 22f;
        // The perspective factor near the bottom row; a row scrolls by cam × its factor, so the
        // texture is widened by length × nearH.
        var nearH = (_height2 - wH) / pitch;
        // Row 0 of this texture is the first row below the horizon.
        var ground = new Pic(_width2 + (int)(length * nearH) + 8, _height2 - wH);
        // Screen column where the along-track position is 0, 160 px into the layout.
        var src = o2.X + (4 * 40);
        for (var y = 0; y < ground.H; y++)
        {
            // Factor grows with distance below the horizon: row 0 gives 0.5 / 22 ≈ 0.023, row 21
            // gives 1.0.
            var perspective = (y + 0.5f) / pitch;
            for (var x = 0; x < ground.W; x++)
            {
                // Dividing the column offset by the factor spreads world units more thinly near
                // the horizon. Example: 22 px right of src at row 10, factor 0.477, is 46 units
                // along.
                ground.Put(x, y, LitterAt((x + 0.5f - src) / perspective, perspective, x, y));
            }
        }

        _ground2 = ground.Texture();
    }

    /// <summary>
    /// Draws the baked forest, the light shafts, then the look's body and effects, and the curtain
    /// last so it covers all of them.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = CutawayScene.Pen(c);
        c.DrawTexture(_close1, Vector2.Zero);

        // Same extent as the close bake.
        var (w, h) = (_v1.X + 2, _v1.Y + 2);
        Shafts(pen, w, h, Close(1f), t, 0.16f);

        // The frame index drives both the sprite and the tip lookup, so the poison drop and glints
        // follow the frame in use.
        var frame = CloseFrame(t);
        // Frame 0's bounds are used for placement in every frame, so the body does not shift when
        // the frame's own bounds change.
        Rect2 body = Sprite.Bounds(0);

        switch (_look.Way)
        {
            case Way.Crawl:
            {
                Leaf(pen, t);

                // The sprite is moved so its bounds' bottom centre sits at layout point (84, 86),
                // on the leaf's top.
                var feet = Close(84f, 86f);
                var step = new Vector2(Mathf.Floor(feet.X - body.GetCenter().X), feet.Y - body.End.Y);
                // A nod during each bite: from 0.05 s before to 0.04 s after the bite, a half sine
                // up to 0.30 rad. Example: bite at 0.17, t = 0.165 gives (0.045 / 0.09) = 0.5,
                // sin(π/2), so 0.30.
                var lift = 0f;
                foreach (var (_, _, at) in Bites)
                {
                    if (t >= at - 0.05f && t < at + 0.04f)
                    {
                        lift = 0.30f * Mathf.Sin(Mathf.Clamp((t - at + 0.05f) / 0.09f, 0f, 1f) * Mathf.Pi);
                    }
                }

                // Turns about the lower rear corner of the bounds, 4 px in, so the head dips while
                // the back stays put.
                Sprite.DrawTurned(c, frame, step, Colors.White, lift, step + new Vector2(body.Position.X + 4f, body.End.Y), false);

                // Crumbs flying off each bite.
                foreach (var (x, _, at) in Bites)
                {
                    // Crumbs last 0.25 s after each bite.
                    var age = t - at;
                    if (age is < 0f or > 0.25f)
                    {
                        continue;
                    }

                    for (var i = 0; i < 4; i++)
                    {
                        // Four crumbs fan out sideways, spreading faster with age. Vertically they
                        // rise at Close(14) per second and fall back under Close(60) × age²,
                        // peaking at about 0.12 s.
                        var v = Close(x, 77f) + new Vector2((i - 1.5f) * Close(3f) * (1f + (age * 6f)), (-Close(14f) * age) + (Close(60f) * age * age));
                        pen.Dot(v.Floor(), i % 2 == 0 ? LeafCut : LeafTop, Math.Max(1, Close(1f)));
                    }
                }

                // A drop of poison growing at the tip
                var lt = t - 0.5f;
                // The drop starts at t = 0.5 and is hidden while the body is mid-bite.
                if (lt > 0f && lift == 0f)
                {
                    // Tip for the frame in use; PosMod keeps the index inside the table.
                    var tip = step + _tip[Mathf.PosMod(frame, _tip.Length)];
                    // Grows to full size Close(2.2) in 0.25 s, and is not drawn until it reaches
                    // half a pixel.
                    var sz = Math.Min(1f, lt / 0.25f) * Close(2.2f);
                    if (sz >= 0.5f)
                    {
                        var cup = tip + new Vector2(0f, -sz * 0.6f);
                        pen.Disc(cup.Floor(), sz, Poison);
                        var glint = cup + new Vector2(-sz * 0.4f, -sz * 0.4f);
                        pen.Dot(glint.Floor(), PoisonLit, 1);
                    }

                    // A sparkle over the tip from t = 0.86 to 1.0; its size switches between 3 and
                    // 4 with the parity of SignatureArt.Step(t, 20).
                    if (lt is > 0.36f and < 0.5f)
                    {
                        pen.Sparkle(tip.Floor(), 3 + (SignatureArt.Step(t, 20f) % 2), Colors.White, PoisonLit, Poison);
                    }
                }

                break;
            }

            case Way.Hang:
            {
                // The thread from the canopy down to the hanging body, with a knot running along it.
                var anchor = Close(78f, 8f);
                // The body hangs straight below the anchor, at layout row 24.
                var hang = new Vector2(anchor.X, Close(0f, 24f).Y);
                // The sprite's top centre sits at the hanging point, so the body hangs down from
                // the thread.
                var step = new Vector2(Mathf.Floor(hang.X - body.GetCenter().X), hang.Y - body.Position.Y);
                // ±0.03 rad of sway about the hanging point.
                var sway = 0.03f * Mathf.Sin(t * 3.0f);
                pen.Line(anchor.Floor(), hang.Floor(), Silk with { A = 0.85f }, 1);

                // Loops once per 1/0.9 s from the anchor down to the body.
                var slide = Mathf.PosMod(t * 0.9f, 1f);
                var knot = anchor.Lerp(hang, slide);
                pen.Dot(knot.Floor(), Colors.White, 1);

                // A dewdrop falling from the canopy.
                var drop = t - 0.3f;
                // Held at layout point (112, 10) until t = 0.3, then falls at Close(220) × drop²
                // px.
                var dropAt = Close(112f, 10f) + new Vector2(0f, drop > 0f ? Close(220f) * drop * drop : 0f);
                pen.Disc(dropAt.Floor(), Close(1.6f), SignatureArt.Rgb(220, 240, 250) with { A = 0.85f });
                pen.Dot((dropAt + new Vector2(-1f, -1f)).Floor(), Colors.White, 1);
                Sprite.DrawTurned(c, frame, step, Colors.White, sway, hang, false);

                // The harden: a bright band sweeping across the body.
                var f = (t - 0.44f) / 0.22f;
                if (f is > 0f and < 1f)
                {
                    var left = step.X + body.Position.X - 6f + ((body.Size.X + 12f) * f);
                    // Two clipped copies of the sprite: a bright strip, with a dimmer and narrower
                    // strip trailing Close(4) px behind it.
                    Sprite.DrawClipped(c, frame, step, Colors.White with { A = CutawayScene.Bright(0.8f) }, new Rect2(left, step.Y, Math.Max(2, Close(4f)), Sprite.Size.Y), true);
                    Sprite.DrawClipped(c, frame, step, Colors.White with { A = CutawayScene.Bright(0.4f) }, new Rect2(left - Close(4f), step.Y, Math.Max(2, Close(3f)), Sprite.Size.Y), true);
                }

                // And the barb coming out.
                var barb = Mathf.Clamp((t - 0.7f) / 0.12f, 0f, 1f);
                if (barb > 0f)
                {
                    // The hanging look's tip is the same point in every frame, so _tip[0] serves.
                    var root = step + _tip[0];
                    Barb(pen, root, barb * Close(5f), Math.Max(1, Close(1f)));
                    // A sparkle rides the barb's point from t = 0.84 to 0.98.
                    if (t > 0.84f && t < 0.98f)
                    {
                        pen.Sparkle((root + new Vector2(barb * Close(5f), 0f)).Floor(), 3, Colors.White, PoisonLit, null);
                    }
                }

                break;
            }

            default:
            {
                // Hovering, with motes circling it.
                var pos = Close(80f, 52f) + new Vector2(0f, Mathf.Round(Mathf.Sin(t * 9f) * Close(2f)));
                var step = (pos - body.GetCenter()).Floor();
                // Eight motes orbit on ellipses that widen with i; the vertical frequency is 1.3
                // times the horizontal, so the paths do not close.
                for (var i = 0; i < 8; i++)
                {
                    var a = (t * 7f) + (i * 0.8f);
                    var o = (pos + new Vector2(
                                Mathf.Cos(a) * Close(40 + (i * 3)),
                                Mathf.Sin(a * 1.3f) * Close(18f)))
                        .Floor();
                    pen.Dot(o, Bokeh with { A = 0.7f }, 1);
                }

                Sprite.Draw(c, frame, step, Colors.White, false, 0, int.MaxValue, false);

                // Glints off the drills as they are swung, alternating between the two.
                foreach (var (at, side) in new[] { (0.4f, 0), (0.52f, 1), (0.64f, 0), (0.76f, 1) })
                {
                    var age = t - at;
                    if (age is < 0f or > 0.12f)
                    {
                        continue;
                    }

                    var spark = step + (side == 0
                        ? _tip[Mathf.PosMod(frame, _tip.Length)]
                        : new Vector2(body.Position.X + (body.Size.X * 0.55f), body.Position.Y + (body.Size.Y * 0.3f)));
                    // The sparkle shrinks a step every 0.04 s: 4, 3, 2 over its 0.12 s life.
                    pen.Sparkle(spark.Floor(), 4 - (int)(age / 0.04f), Colors.White, SignatureArt.Rgb(255, 240, 160), null);
                    for (var j = 0; j < 5; j++)
                    {
                        // Five sparks fan over 2 rad, the fan turned by one radian for side 1;
                        // they fly out and fall under Close(80) × age².
                        var dir = Vector2.FromAngle(-0.6f + (j * 0.5f) + side);
                        var v = spark + (dir * Close(4f + (40f * age))) + new Vector2(0f, Close(80f) * age * age);
                        pen.Dot(v.Floor(), SignatureArt.Rgb(255, 230, 140), 1);
                    }
                }

                // The eye flashing.
                var glare = t - 0.84f;
                // The eye glints from t = 0.84 for 0.14 s, at sizes 3, 2, 1.
                if (glare > 0f && glare < 0.14f)
                {
                    pen.Sparkle((step + _eye).Floor(), 3 - (int)(glare / 0.05f), SignatureArt.Rgb(255, 120, 110), Colors.White, null);
                }

                break;
            }
        }

        // the curtain last — everything has come out from behind it
        var part = Part(t);
        // Drawn over everything. As Part goes from 0 to 1 each blade slides 64 layout units
        // outward; at the start the left three (x -14, 6, 24) sit at 50, 70, 88 and the right
        // three (136, 152, 170) at 72, 88, 106, closing over the centre.
        foreach (var (x, height, width, lean) in Curtain)
        {
            var r = (x < 80f ? 1 : -1) * 64 * (1f - part);
            // Blades rise from Close(4) px below the canvas bottom, so their bases are never seen.
            var s = BladeShape(Close(x + r, 0f).X, h + Close(4f), Close(height), Close(width), Close(lean));
            pen.Polygon(s.ToArray(), Near);
            // A thin lit stripe 30% of the width in from the left edge, at 98% of the height.
            pen.Polygon(BladeShape(Close(x + r + (width * 0.3f), 0f).X, h + Close(4f), Close(height) * 0.98f, Close(width * 0.25f), Close(lean)).ToArray(), NearLit);
        }
    }

    /// <summary>
    /// Draws the leaf column by column so the bites can cut the top edge. All shape maths runs in
    /// layout units and is converted per column.
    /// </summary>
    private void Leaf(PixelPen pen, float t)
    {
        // unit is one layout unit in pixels, at least 1.
        int x0 = (int)Close(-18f, 0f).X, x1 = (int)Close(132f, 0f).X, unit = Math.Max(1, Close(1f));
        for (int x = x0; x < x1; x++)
        {
            // Layout x of this pixel column.
            var px = (x - _c0.X) * CloseTexel / 8f;
            // u runs from -1 at layout x -18 to 1 at 132; columns outside that are skipped.
            var u = (px - 57f) / 75f;
            if (u * u >= 1f)
            {
                continue;
            }

            // Rounded at the base (u < 0, a circle profile), tapered to a point at the tip (u > 0,
            // a parabola).
            var half = u > 0f ? 1f - (u * u) : Mathf.Sqrt(1f - (u * u));
            // The top is raised up to 9 units above row 84, with a 0.7-unit ripple; the underside
            // drops up to 7 below it.
            var top = (84f - (9f * half)) + (0.7f * Mathf.Sin(px * 0.9f));
            var under = 84f + (7f * half);
            var notch = 0f;
            // Each bite whose time has come cuts a half disc of radius d around bx into the top,
            // growing in over 0.05 s. Where two overlap the deeper cut wins.
            foreach (var (bx, d, at) in Bites)
            {
                if (t < at)
                {
                    continue;
                }

                var k = (px - bx) / d;
                if (k * k < 1f)
                {
                    // Example: bite (104, 5, 0.17) at px = 104 from t = 0.22 on gives the full
                    // 5-unit notch, lowering the top from about 78.5 to 83.5.
                    notch = Mathf.Max(notch, d * Mathf.Sqrt(1f - (k * k)) * Mathf.Min(1f, (t - at) / 0.05f));
                }
            }

            // The midrib sits 1.5 × half units above row 84.
            var y0 = Mathf.Round(Close(0f, top + notch).Y);
            var y1 = Mathf.Round(Close(0f, under).Y);
            var ym = Mathf.Round(Close(0f, 84f - (1.5f * half)).Y);
            // Skips a column the notch has eaten through.
            if (y1 <= y0)
            {
                continue;
            }

            pen.Box(new Rect2(x, y0, 1f, y1 - y0), LeafTop);
            // The upper 40% of the space down to the midrib is lightened, at least one pixel.
            pen.Box(new Rect2(x, y0, 1f, Math.Max(1f, Mathf.Round((ym - y0) * 0.4f))), SignatureArt.Mix(LeafTop, LeafEdge, 0.5f));
            // A two-unit band of underside along the bottom.
            pen.Box(new Rect2(x, y1 - (2 * unit), 1f, 2 * unit), LeafUnder);
            // The top edge pixel shows LeafCut where a bite has cut more than 0.3 units.
            pen.Dot(new Vector2(x, y0), notch > 0.3f ? LeafCut : LeafEdge, 1);
            if (ym > y0 && ym < y1)
            {
                pen.Dot(new Vector2(x, ym), LeafVein, 1);
            }

            // Side veins: pixels where layout x, less 1.3 × the rows from the midrib, falls within
            // 0.9 of a multiple of 11 form chevrons every 11 units, angled back toward the base.
            for (float y = y0 + 1f; y < y1 - (2 * unit); y++)
            {
                if (Mathf.PosMod(px - (Mathf.Abs(y - ym) * 1.3f / unit), 11f) < 0.9f)
                {
                    pen.Dot(new Vector2(x, y), LeafVein, 1);
                }
            }
        }
    }

    // The barb: a pale triangle pointing right from the root, with a dark line along its lower edge.
    private static void Barb(PixelPen pen, Vector2 root, float length, int unit)
    {
        // Below one pixel long nothing is drawn, so a barb just starting to grow stays hidden.
        if (length < 1f)
        {
            return;
        }

        // The base is 3 units tall, centred on the root.
        Span<Vector2> head = [root + new Vector2(0, -unit * 1.5f), root + new Vector2(length, 0), root + new Vector2(0, unit * 1.5f)];
        pen.Polygon(head, SignatureArt.Rgb(232, 228, 236));

        // The dark edge runs from one unit below the root to the point.
        pen.Line(root + new Vector2(0, unit), root + new Vector2(length, 0), SignatureArt.Rgb(120, 116, 130), 1);
    }

    // Light falling through three gaps, drifting slightly over time.
    private static void Shafts(PixelPen pen, int w, int h, int unit, float t, float alpha)
    {
        Span<Vector2> q = stackalloc Vector2[4];
        // Three shafts near 25%, 55% and 85% of the width, each swaying by up to 2 units over
        // time.
        for (var i = 0; i < 3; i++)
        {
            var x = (w * (0.25f + (0.3f * i))) + (Mathf.Sin((t * 0.7f) + i) * unit * 2f);
            // Widths 10, 16 and 22 units.
            var width = (10 + (6 * i)) * unit;
            // The top is set h/2 to the right of the bottom, so every shaft slants the same way.
            var top = new Vector2(x + (h * 0.5f), 0);
            var bottom = new Vector2(x, h);
            q[0] = top;
            q[1] = top + new Vector2(width, 0f);
            // The bottom is 1.6 times as wide as the top, so the light spreads as it falls.
            q[2] = bottom + new Vector2(width * 1.6f, 0f);
            q[3] = bottom;
            pen.Polygon(q, Beam with { A = alpha });
        }
    }

    // Slow motion between SlowFrom and SlowTo.
    private const float SlowFrom = 1.4f;
    private const float SlowTo = 1.78f;
    private const float SlowRate = 0.15f; // inside the slow window: advance 15% of normal
    /// <summary>
    /// Stage stab time in seconds; RivalX and SwingAngle are keyed to Warp of it, and the Hang barb
    /// is timed from it.
    /// </summary>
    private const float StabAt = 1.5f;

    // The hanging body: the thread snaps, the body lands and rolls away.
    private const float SnapAt = 2.06f;
    private const float LandAt = 2.34f;
    private const float RollAt = 2.46f;
    /// <summary>
    /// Thread length in stage pixels from Hook to the body.
    /// </summary>
    private const float Thread = 132f;
    /// <summary>
    /// Half-period of the swing in warped seconds.
    /// </summary>
    private const float Swing = 0.7f;

    /// <summary>
    /// Tip point per sprite frame in sprite pixels, filled by Load.
    /// </summary>
    private Vector2[] _tip = Array.Empty<Vector2>();
    private (Vector2 Pos, float Size, int Seed)[] _motes = Array.Empty<(Vector2, float, int)>();

    /// <summary>
    /// Slowed time: real time up to 1.4, then only 0.15 of each second until 1.78, then real speed
    /// again, held 0.323 s behind. Example: Warp(1.5) = 1.415 and Warp(2.0) = 1.677.
    /// </summary>
    private static float Warp(float t)
    {
        return t - ((1f - SlowRate) * Mathf.Clamp(t - SlowFrom, 0f, SlowTo - SlowFrom));
    }

    /// <summary>
    /// Camera speed in stage pixels per warped second.
    /// </summary>
    private const float Speed = 120f;

    private float Cam(float t)
    {
        // The hanging look is filmed from a still camera.
        return _look.Way == Way.Hang ? 0f : Speed * (Warp(t) - StageFrom);
    }

    private float RacerX(float t)
    {
        var a = Warp(t);
        // 40 px, plus 100 eased in over 0.36 warped s from StageFrom, plus a further 95 eased in
        // over 0.5 warped s after slow motion ends.
        var x = 40f + (100f * SignatureArt.EaseOut((a - StageFrom) / 0.36f)) + (95f * SignatureArt.EaseOut((a - Warp(SlowTo)) / 0.5f));
        // Off to the right at the end.
        var d = t - 2.75f;
        // After t = 2.75 the racer speeds off right. Example: at 2.85 it is 6 + 6 = 12 px further
        // on.
        if (d > 0f)
        {
            x += (60f * d) + (600f * d * d);
        }

        return x;
    }

    private float RivalX(float t)
    {
        var a = Warp(t);
        var b = Warp(StabAt);
        // For the hanging look the rival closes at 140 px per warped second, reaching x 150, right
        // under Hook, at the stab; it then drifts on at 30 px/s with an 8 px wobble.
        if (_look.Way == Way.Hang)
        {
            return a < b ? 150f + (140f * (a - b)) : 150f + (30f * (a - b)) + (8f * Mathf.Sin((a - b) * 9f));
        }

        // For the others the rival closes from the right at 190 px/s to x 172 at the stab, creeps
        // 10 px/s, then is pulled 170 px left, easing in over 0.7 warped s after slow motion.
        return (a < b ? 172f + (190f * (b - a)) : 172f + (10f * (a - b))) - (170f * SignatureArt.EaseIn((a - Warp(SlowTo)) / 0.7f));
    }

    private static float SwingAngle(float t)
    {
        // Time freezes at SnapAt, so after the snap the swing holds its last angle.
        var a = Warp(Math.Min(t, SnapAt));
        // The swing sits at its -0.7 rad extreme 0.35 warped s before the stab and passes through
        // 0, hanging straight down, exactly at Warp(StabAt).
        return -0.7f * Mathf.Cos(Mathf.Pi * (a - (Warp(StabAt) - 0.35f)) / Swing);
    }

    // The figure needs at least its idle frames and, if it has them, its backward set.
    protected override bool Load()
    {
        // Fails for a species with no look, or when either move sheet has no sheet loaded.
        if (!Looks.TryGetValue(Species, out var look) || Jab.Sheet is null || Sting.Sheet is null)
        {
            return false;
        }

        // Stored before the frame check, so _look holds this look even when Load then returns
        // false.
        _look = look;
        // Example: a look with Idle 104 and Rear 104 to 123 needs at least 124 frames.
        if (Sprite.Count < look.Idle || (look.Rear.Length > 0 && Sprite.Count <= look.Rear[^1]))
        {
            return false;
        }

        // One tip per frame, so paint code can index it with any frame number through PosMod.
        _tip = new Vector2[Sprite.Count];
        var size = Sprite.Size;
        switch (look.Way)
        {
            case Way.Crawl:
            {
                // Searches the upper half of each frame for the barb colours; the tip is the top
                // centre of the region found, or the centre of the frame's bounds when none is
                // found.
                var found = Sprite.Find(WeedleBarb, new Rect2I(0, 0, size.X, size.Y / 2), true);
                for (var i = 0; i < _tip.Length; i++)
                {
                    var at = found[i];
                    _tip[i] = at is { } r ? new Vector2(r.GetCenter().X, r.Position.Y) : Sprite.Bounds(i).GetCenter();
                }

                break;
            }

            case Way.Fly:
            {
                // Searches the lower left quarter, one column wider than half. The tip is the
                // region's last pixel at its lower right, or the bounds' lower right corner when
                // nothing is found.
                var ring = Sprite.Find(BeedrillDrill, new Rect2I(0, size.Y / 2, (size.X / 2) + 1, size.Y - (size.Y / 2)), false);

                for (var i = 0; i < _tip.Length; i++)
                {
                    var r = ring[i];
                    _tip[i] = r is { } v ? v.End - Vector2.One : Sprite.Bounds(i).End;
                }

                // The eye is taken from frame 0 only and used for every frame.
                var ph = Sprite.Find(BeedrillEye, new Rect2I(0, 0, size.X, size.Y), true);
                _eye = ph[0] is { } e ? e.GetCenter() : Sprite.Bounds(0).GetCenter();
                break;
            }

            default:
                // The third way uses one point for all frames: 2 px in from the right edge, 62%
                // down frame 0's bounds.
                var b = Sprite.Bounds(0);
                for (var i = 0; i < _tip.Length; i++)
                {
                    _tip[i] = new Vector2(b.End.X - 2f, b.Position.Y + (b.Size.Y * 0.62f));
                }

                break;
        }

        return true;
    }

    /// <summary>
    /// Fills the whole picture with a vertical haze ramp, then draws faint trunks and bokeh discs.
    /// unit scales their sizes to the canvas.
    /// </summary>
    private static void Beyond(Pic p, int horizon, float unit, int seed)
    {
        for (var y = 0; y < p.H; y++)
        {
            // v runs from 0 at the top to 4.2 at the horizon and on down the ramp. The clamp at
            // 5.999 keeps k + 1 a valid index, 6, below the horizon.
            var v = Mathf.Clamp((float)y / Math.Max(1, horizon) * 4.2f, 0f, Haze.Length - 1.001f);
            var k = (int)v;
            for (var x = 0; x < p.W; x++)
            {
                // Between two ramp steps the blend is quantised to quarters and dithered.
                p.Put(x, y, Pic.Toward(Haze[k], Haze[k + 1], v - k, x, y));
            }
        }

        // The same Random serves the trunks and then the bokeh, so changing one count changes the
        // other's layout.
        var r = new Random(seed);
        // About one trunk per 26 units of width, plus 2.
        for (var i = 0; i < (p.W / (int)(26f * unit)) + 2; i++)
        {
            var x0 = (float)r.Next(p.W);
            // Width 6 to 15 units, from the top down to the horizon.
            var w = (6 + r.Next(10)) * unit;
            for (var y = 0; y < horizon; y++)
            {
                for (var x = (int)x0; x < x0 + w; x++)
                {
                    // Opacity is 0.55 in the upper 55% of the horizon height, fading to 0.165 at
                    // the horizon, so the trunks dissolve into the haze.
                    var v = Mathf.Clamp(((float)y - (horizon * 0.55f)) / (horizon * 0.45f), 0f, 1f);
                    // A lit strip down the right edge, at least one pixel wide.
                    p.Over(x, y, x > x0 + w - Math.Max(1f, unit * 1.5f) ? TrunkLit : Trunk, 0.55f * (1f - (v * 0.7f)));
                }
            }
        }

        // About one disc per 14 units of width, plus 3, placed in the top 80% of the horizon
        // height.
        for (var i = 0; i < (p.W / (int)(14f * unit)) + 3; i++)
        {
            var x = (float)r.Next(p.W);
            var y = (float)r.Next(Math.Max(1, (int)(horizon * 0.8f)));
            var d = (2 + r.Next(6)) * unit;
            var c = r.Next(3) == 0 ? BokehGreen : Bokeh;
            for (var yy = (int)(y - d); yy <= (int)(y + d); yy++)
            {
                for (var xx = (int)(x - d); xx <= (int)(x + d); xx++)
                {
                    // Distance from the disc centre, sampled at pixel centres, as a fraction of
                    // the radius.
                    var dist = Mathf.Sqrt(((xx + 0.5f - x) * (xx + 0.5f - x)) + ((yy + 0.5f - y) * (yy + 0.5f - y))) / d;
                    if (dist <= 1f)
                    {
                        // The outer 14% of the disc blends in more strongly than its inside, so
                        // each disc shows a brighter rim.
                        p.Over(xx, yy, c, dist > 0.86f ? 0.38f : 0.22f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns 18 points: the left edge from base to tip, then the right edge from tip to base.
    /// Width narrows linearly to nothing and the lean grows with the square of height, so the blade
    /// curves.
    /// </summary>
    private static List<Vector2> BladeShape(float x, float ground, float h, float w, float lean)
    {
        var p = new List<Vector2>();
        for (var i = 0; i <= 8; i++)
        {
            var f = i / 8f;
            // At the base f = 0 the edge is w/2 left of x; at the tip it is at x + lean.
            p.Add(new Vector2(x - (w / 2f * (1f - f)) + (lean * f * f), ground - (h * f)));
        }

        for (var i = 8; i >= 0; i--)
        {
            var f = i / 8f;
            // The extra pixel on the right tip point gives the tip one pixel of width.
            p.Add(new Vector2(x + (w / 2f * (1f - f)) + (lean * f * f) + (i == 8 ? 1 : 0), ground - (h * f)));
        }

        return p;
    }

    /// <summary>
    /// The body blade, then a thinner lit blade set 30% of its width to the right at 98% of its
    /// height. Both offsets are at least one pixel.
    /// </summary>
    private static void GrassBlade(Pic p, float x, float ground, float h, float w, float lean, Color body, Color lit)
    {
        var s = BladeShape(x, ground, h, w, lean);
        p.Polygon(s, body);
        // Both the offset and the highlight width are at least one pixel, so narrow blades still
        // get a highlight.
        s = BladeShape(x + Math.Max(1f, w * 0.3f), ground, h * 0.98f, Math.Max(1f, w * 0.25f), lean);
        p.Polygon(s, lit);
    }

    private static void Clover(Pic p, float x, float ground, float h, float unit)
    {
        // The leaves gather at a point 3 units right of the base and h above it.
        var centre = new Vector2(x + (3f * unit), ground - h);
        // The stem is plotted one pixel per row, from the base to the leaf point.
        for (var i = 0; i <= (int)h; i++)
        {
            p.Put((int)Mathf.Lerp(x, centre.X, i / h), (int)(ground - i), BladeDark);
        }

        // Three leaves to the left, right and above, each a base oval, a smaller lit oval up and
        // right, and a small dark oval down and left.
        foreach (var (lx, ly) in new[] { (-5f, 0f), (5f, 0f), (0f, -5f) })
        {
            var cx = centre.X + (lx * unit);
            var cy = centre.Y + (ly * unit);
            p.Oval(cx, cy, 5f * unit, 4f * unit, Blade);
            p.Oval(cx + unit, cy - unit, 3.2f * unit, 2.4f * unit, BladeLit);
            p.Oval(cx - (unit * 0.5f), cy + (unit * 0.5f), 1.5f * unit, 1.2f * unit, Blade);
        }
    }

    /// <summary>
    /// A stem half the cap radius wide, then a half ellipse cap of height 0.7 r resting on the stem
    /// top, then five spots.
    /// </summary>
    private static void Toadstool(Pic p, float x, float ground, float h, float r, float unit)
    {
        // Columns right of x are lit Stem; those left of it are mixed a quarter toward Soil.
        for (var y = (int)(ground - h); y <= (int)ground; y++)
        {
            for (var xx = (int)(x - (r * 0.25f)); xx <= (int)(x + (r * 0.25f)); xx++)
            {
                p.Put(xx, y, xx > x ? Stem : SignatureArt.Mix(Stem, Soil, 0.25f));
            }
        }

        // Only the top half of the ellipse is in range, so the cap is a dome.
        for (var y = (int)(ground - h - (r * 0.7f)); y <= (int)(ground - h); y++)
        {
            for (var xx = (int)(x - r); xx <= (int)(x + r); xx++)
            {
                var nx = (xx + 0.5f - x) / r;
                var ny = (y + 0.5f - (ground - h)) / (r * 0.7f);
                if ((nx * nx) + (ny * ny) <= 1f)
                {
                    // The upper right of the cap is lit.
                    p.Put(xx, y, nx > 0.35f && ny < -0.2f ? CapLit : Cap);
                }
            }
        }

        // Seeded from x, so a toadstool at the same spot always gets the same spots.
        var rr = new Random((int)x * 7 + 3);
        for (var i = 0; i < 5; i++)
        {
            // Spots fall within 0.8 r either side, at 0.15 to 0.55 r above the cap base.
            p.Oval(x + (((rr.Next(13) - 6) / 7f) * r * 0.8f), ground - h - (r * (0.15f + (0.4f * rr.Next(10) / 10f))), unit * 1.2f, unit, CapSpot);
        }
    }

    /// <summary>
    /// A flattened oval with a small highlight up and right of centre.
    /// </summary>
    private static void Stone(Pic p, float x, float ground, float r)
    {
        p.Oval(x, ground - (r * 0.5f), r, r * 0.6f, Pebble);
        p.Oval(x + (r * 0.25f), ground - (r * 0.7f), r * 0.55f, r * 0.3f, PebbleLit);
    }

    /// <summary>
    /// Colour of one ground pixel. along is the world position along the track and s the depth
    /// factor from the horizon, 0 at the horizon growing toward the viewer.
    /// </summary>
    private static Color LitterAt(float along, float s, int x, int y)
    {
        // About 30% of 2 by 1 pixel cells get a twig-tinted soil.
        var c = SpeedFx.Hash(x / 2, y) < 0.3f ? SignatureArt.Mix(Soil, Twig, 0.4f) : Soil;

        // leaves — one per cell, the highest hash wins where they overlap
        var hit = -1f;
        // Leaves are hashed on a grid of 18 units along by 0.25 of depth. The 3 by 3 neighbour
        // search is needed because a leaf can reach past its own cell.
        var cx = (int)Mathf.Floor(along / 18f);
        var cy = (int)Mathf.Floor(s * 4f);
        for (var spy = -1; spy <= 1; spy++)
        {
            for (var spx = -1; spx <= 1; spx++)
            {
                var i = cx + spx;
                var j = cy + spy;
                var k = SpeedFx.Hash((i * 31) + 7, (j * 17) + 3);
                // About 20% of cells hold no leaf.
                if (SpeedFx.Hash(i + 11, j + 2) < 0.2f)
                {
                    continue;
                }

                // Centre: along at (i + k) × 18, depth at (j + hash) / 4, so it sits inside or up
                // to one cell past its own.
                var a = (i + k) * 18f;
                var b = (j + SpeedFx.Hash(i, j + 5)) / 4f;
                // Length 9 to 17 along; half-width 0.12 to 0.22 in depth.
                var l = 9f + (8f * SpeedFx.Hash(i + 3, j));
                var m = 0.12f + (0.1f * SpeedFx.Hash(i, j + 9));
                // The same leaf outline as the close view: rounded behind, tapering ahead.
                var u = (along - a) / l;
                var v = (s - b) / m;
                var w = u < 0f ? Mathf.Sqrt(Mathf.Max(0f, 1f - (u * u))) : 1f - (u * u);
                // Outside this leaf, or under a leaf already found with a higher hash, the cell is
                // skipped.
                if (Mathf.Abs(u) > 1f || Mathf.Abs(v) > w || k < hit)
                {
                    continue;
                }

                hit = k;
                var leaf = LeafLitter[(int)(SpeedFx.Hash(i + 1, j + 1) * LeafLitter.Length) % LeafLitter.Length];
                // A darker midrib band, a shaded lower edge and a lightened upper edge.
                if (Mathf.Abs(v) < (0.1f * w) + 0.04f)
                {
                    leaf = SignatureArt.Mix(leaf, Twig, 0.3f);
                }
                else if (v > w * 0.7f)
                {
                    leaf = SignatureArt.Mix(leaf, Twig, 0.45f);
                }
                else if (v < -w * 0.6f)
                {
                    leaf = SignatureArt.Mix(leaf, Colors.White, 0.15f);
                }

                // A cell hash above 0.94 shows moss in place of a leaf.
                c = k > 0.94f ? Moss : leaf;
            }
        }

        // a few twigs lying across, deterministic and sparse
        var ap = (int)Mathf.Floor(along / 40f);
        // One twig per 40 along, in about half of those columns. The line slants with depth by a
        // hashed amount and is thicker nearer the viewer: 0.6 / s, with s floored at 0.3.
        if (Mathf.Abs(along - (ap * 40) - 20f + ((s - 0.5f) * 60f * (SpeedFx.Hash(ap, 2) - 0.5f))) < 0.6f / Math.Max(0.3f, s) && SpeedFx.Hash(ap, 4) > 0.5f)
        {
            c = Twig;
        }

        // Rare white specks, only on leaf pixels.
        if (hit >= 0f && SpeedFx.Hash(x, y + 13) > 0.997f)
        {
            c = Colors.White;
        }

        // Rows with s below 0.7, about the first 15 below the horizon, fade toward mist, up to 80%
        // at the horizon.
        var fade = Mathf.Clamp(1f - (s / 0.7f), 0f, 1f);
        return fade > 0f ? Pic.Toward(c, MistGold, fade * 0.8f, x, y) : c;
    }

    private static float Part(float t)
    {
        // Eases in over 0.4 s starting at t = 0.08; it sets how far the curtain has opened.
        return SignatureArt.EaseOut((t - 0.08f) / 0.40f);
    }

    private int CloseFrame(float t)
    {
        // From t = 0.62 a look with rear frames plays them once at 30 fps and holds the last one.
        if (_look.Rear.Length > 0 && t >= 0.62f)
        {
            return _look.Rear[Math.Min(_look.Rear.Length - 1, SignatureArt.Step(t - 0.62f, 30f))];
        }

        // Otherwise it loops the idle frames at the look's own rate.
        return Mathf.PosMod(SignatureArt.Step(t, _look.Fps), _look.Idle);
    }

    // Swinging on the thread until it snaps, then falling, landing, rolling and leaving.
    private (Vector2, float) Hanging(float t)
    {
        // Before the snap: a pendulum from Hook. The second value is the sprite turn, opposite to
        // the swing angle, so the body stays aligned with the thread.
        if (t < SnapAt)
        {
            var a = SwingAngle(t);
            return (Hook + (new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * Thread), -a);
        }

        // The last pose before the snap. 2.059 is below SnapAt, so this call takes the pendulum
        // branch and does not recurse again.
        var (sway, swayAngle) = Hanging(2.059f);
        Rect2 body = Sprite.Bounds(0);

        // Fall time, capped at the landing: 0 to 0.28 s.
        var t1 = Math.Min(t, LandAt) - SnapAt;
        // The sprite's top goes here so its bottom rests on Lane.
        var floor = Lane - body.Size.Y;
        // Drifts right 30 px/s and falls 450 × t1² px, about 35 px by the landing, stopping at the
        // floor.
        var p = new Vector2(sway.X + (30.0f * t1), Mathf.Min(floor, sway.Y + (450.0f * t1 * t1)));
        // The turn straightens to 0 over the first 0.2 s of the fall.
        var a2 = Mathf.Lerp(swayAngle, 0f, Mathf.Clamp(t1 / 0.2f, 0f, 1f));

        // Land, roll to the right, and leave.
        if (t >= LandAt)
        {
            // d counts time since RollAt.
            var d = t - RollAt;
            // A quarter turn, eased in, between landing and RollAt, tipping the body onto its
            // side.
            var u = SignatureArt.EaseIn(Mathf.Clamp((t - LandAt) / (RollAt - LandAt), 0f, 1f)) * Mathf.Pi / 2.0f;
            // Then it rolls right at 60d + 90d² px, accelerating off after 2.85 s.
            var x = d > 0f ? (60f * d) + (90f * d * d) : 0f;
            var v = t - 2.85f;
            if (v > 0f)
            {
                x += 500f * v * v;
            }

            // The body stays on the floor row once landed.
            p = new Vector2(p.X + x, floor);
            // The extra turn is the distance over half the body width, so it turns as if rolling
            // on a radius of half its width.
            a2 = u + (d > 0f ? x / (body.Size.X * 0.5f) : 0f);
        }

        return (p, a2);
    }

    /// <summary>
    /// Shakes the stage ±2 px on alternate frames at 30 steps per second for 0.08 s after each
    /// stab, and gives one -2 px jolt for 0.06 s as slow motion ends.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        foreach (var at in _look.Stabs)
        {
            var r = t - at;
            if (r >= 0f && r < 0.08f)
            {
                return new Vector2I(CutawayScene.Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 2 : -2), 0);
            }
        }

        var lt = t - SlowTo;
        return lt >= 0f && lt < 0.06f ? new Vector2I(CutawayScene.Jolt(-2), 0) : Vector2I.Zero;
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card slides in from 50 px past screen.X to 55% across over 0.16 s after CardFrom.
        // The first term of the later branch then eases that 55% away over 0.06 s, and the second
        // adds a push of up to a screen width from ExitFrom.
        var lift = t - CardFrom;
        var c = lift < 0.16f
            ? Mathf.Lerp(screen.X + 50f, screen.X * 0.55f, Mathf.Clamp(lift / 0.16f, 0f, 1f))
            : (screen.X * 0.55f * (1f - SignatureArt.EaseIn((lift - 0.16f) / 0.06f))) + (screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.18f));
        return new Vector2(CutawayScene.Snap(c), 0f);
    }

    /// <summary>
    /// Draws the three scrolled layers, then the rival, the racer, the hit, the near grass, the
    /// motes, and the slow-motion bars last.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = CutawayScene.Pen(c);

        // Screen adds this origin to stage coordinates.
        Vector2 o = _o2;
        Vector2 Screen(Vector2 v)
        {
            return o + v;
        }

        var cam = Cam(t);
        var warped = Warp(t);

        var horizon = _o2.Y + Horizon;
        // The far layer scrolls at 0.08 of the camera and the undergrowth at 0.4, so nearer layers
        // move faster.
        c.DrawTextureRectRegion(_back2, new Rect2(0f, 0f, _width2, horizon + 4), new Rect2(Mathf.Round(cam * 0.08f), 0f, _width2, horizon + 4));
        c.DrawTextureRectRegion(_mid2, new Rect2(0f, 0f, _width2, horizon + 6),
            new Rect2(Mathf.Round(cam * 0.4f), 0f, _width2, horizon + 6));

        // the ground: perspective rows foreshortened near the horizon, each scrolled at its own distance
        const float Pitch = 22f;
        // One texture row per screen row, each scrolled by its own depth factor, which gives the
        // floor its perspective slide.
        for (var n = horizon + 1; n < _height2; n++)
        {
            // z is the row in the ground bake; it matches the perspective formula used in
            // BakeStage.
            var z = n - horizon - 1;
            var perspective = (z + 0.5f) / Pitch;
            c.DrawTextureRectRegion(_ground2, new Rect2(0f, n, _width2, 1f), new Rect2(Mathf.Round(cam * perspective), z, _width2, 1f));
        }

        // Shaft drift runs on warped time, so it slows with the rest of the stage.
        Shafts(pen, _width2, _height2, 1, warped, 0.14f);
        // Bars closing in from top and bottom while slow motion runs.
        var warm = Mathf.Clamp((t - SlowFrom) / 0.05f, 0f, 1f) * (1f - Mathf.Clamp((t - SlowTo + 0.05f) / 0.05f, 0f, 1f));
        // Drawn before the racer, so the racer overlaps it.
        Vector2 foot = Screen(new Vector2(Mathf.Round(RivalX(t)), RivalLane));
        DrawRival(pen, t, warped, foot);

        Rect2 b = Sprite.Bounds(0);
        // The idle loop on warped time; the crawl branch below may swap in a rear frame.
        var fr = Mathf.PosMod(SignatureArt.Step(warped, _look.Fps), _look.Idle);
        Vector2 tip;
        var shadowColor = SignatureArt.Rgb(40, 30, 24) with { A = 0.4f };

        // Either branch sets tip in stage screen pixels; the hit effect below is drawn there.
        if (_look.Way == Way.Hang)
        {
            var (p, turn) = Hanging(t);
            Vector2 hang = Screen(p);
            // Aligns the sprite's top centre to the thread end.
            var off = new Vector2(Mathf.Floor(hang.X - b.GetCenter().X), hang.Y - b.Position.Y);
            // The pivot is the thread end while it swings; after landing it moves half a body down
            // to the centre, so the roll turns about the middle.
            var pivot = hang + (t >= LandAt ? new Vector2(0f, b.Size.Y * 0.5f) : Vector2.Zero);

            // The thread while it holds, then its cut end pulling back.
            if (t < SnapAt)
            {
                // An unbroken thread from the hook to the body while it holds.
                pen.Line(Screen(Hook).Floor(), hang.Floor(), Silk with { A = 0.85f }, 1);
            }
            else if (t < 2.26f)
            {
                // For 0.2 s after the snap the cut end recoils: it starts 60% of the way down,
                // shrinks 2 lengths per second and fades out.
                var later = t - SnapAt;
                var end = Screen(Hook) + ((hang - Screen(Hook)) * (0.6f - (later * 2f)));
                pen.Line(Screen(Hook).Floor(), end.Floor(), Silk with { A = 0.85f * (1f - (later / 0.2f)) }, 1);
            }

            // The shadow stays on Lane under the body wherever it hangs.
            var shadow = new Vector2(hang.X, Screen(new Vector2(0f, Lane)).Y);
            pen.Oval(shadow.Floor(), new Vector2(b.Size.X * 0.3f, 1.5f), shadowColor);
            // A rim pass tinted RimSun, one pixel right, under the normal pass, so a lit edge
            // shows on the right.
            Sprite.DrawTurned(c, fr, off + new Vector2(1f, 0f), RimSun with { A = 0.8f }, turn, pivot + new Vector2(1f, 0f), true);
            Sprite.DrawTurned(c, fr, off, Colors.White, turn, pivot, false);

            // The barb grows out around the stab and goes again before the snap.
            var barb = Mathf.Clamp((warped - (Warp(StabAt) - 0.18f)) / 0.06f, 0f, 1f) * (1f - Mathf.Clamp((t - SnapAt + 0.2f) / 0.1f, 0f, 1f));
            // Rotates the frame-0 tip about the pivot by the current turn.
            tip = (pivot + (off + _tip[0] - pivot).Rotated(turn)).Floor();
            if (barb > 0f)
            {
                // The transform makes Barb point along the body's turn; it is reset straight
                // after, so later drawing is not rotated.
                c.DrawSetTransform(tip, turn, Vector2.One);
                Barb(pen, Vector2.Zero, barb * 5f, 1);
                c.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            }

            // The hit lands 5 px past the root, along the turn, at the barb's point.
            tip += Vector2.FromAngle(turn) * 5f;
        }
        else
        {
            float bounce = 0f, turn = 0f;
            // The crawler rears from t = 1.4 to 1.47, turning back up to -0.28 rad and playing
            // rear frames at 60 fps.
            if (_look.Way == Way.Crawl)
            {
                float heard = t - SlowFrom, bumped = t - 1.47f;
                if (heard > 0f && bumped < 0f)
                {
                    turn = -0.28f * SignatureArt.EaseOut(heard / 0.06f);
                    fr = _look.Rear[Math.Min(_look.Rear.Length - 1, SignatureArt.Step(heard, 60f))];
                }

                // For 0.24 s from 1.47 it strikes: k reaches 1 in 0.03 s, and turn and bounce
                // follow it. At full strike the turn is 0.40 rad and the body 10 px forward, on
                // the last rear frame.
                if (bumped is >= 0f and < 0.24f)
                {
                    var k = bumped < 0.03f ? bumped / 0.03f : 1f - SignatureArt.EaseBoth((bumped - 0.12f) / 0.12f);
                    turn = -0.28f + (0.68f * k);
                    bounce = 10f * k;
                    fr = _look.Rear[^1];
                }
            }
            else
            {
                // The other looks lunge at each stab: from 0.03 s before it, 14 px forward and
                // 0.12 rad of turn at the peak, falling off over 0.09 s.
                foreach (var at in _look.Stabs)
                {
                    var age = t - (at - 0.03f);
                    if (age is < 0f or > 0.12f)
                    {
                        continue;
                    }

                    var k = age < 0.03f ? age / 0.03f : 1 - SignatureArt.EaseOut((age - 0.03f) / 0.09f);
                    bounce = Math.Max(bounce, 14f * k);
                    turn = 0.12f * k;
                }
            }

            // The flyer rides 14 px above Lane with a 2 px bob; the crawler hops up to 1.5 px, its
            // lift taken from |sin| so it never sinks below the lane.
            var lift = _look.Way == Way.Fly ? -14f + Mathf.Round(Mathf.Sin(warped * 9f) * 2f) : -Mathf.Round(Mathf.Abs(Mathf.Sin(warped * 14f)) * 1.5f);
            Vector2 racer = Screen(new Vector2(Mathf.Round(RacerX(t) + bounce), Lane + lift));

            // Aligns the sprite's bottom centre to the racer point.
            var off = new Vector2(Mathf.Floor(racer.X - b.GetCenter().X), racer.Y - b.End.Y);
            // The same pivots as the close view: the crawler turns about its lower rear corner,
            // the flyer about its centre.
            var cg = _look.Way == Way.Crawl ? off + new Vector2(b.Position.X + 4f, b.End.Y) : off + b.GetCenter();
            var shadow = new Vector2(racer.X, Screen(new Vector2(0f, Lane)).Y);
            pen.Oval(shadow.Floor(), new Vector2(b.Size.X * 0.3f, 1.5f), shadowColor);
            Sprite.DrawTurned(c, fr, off + new Vector2(1f, 0f), RimSun with { A = 0.85f }, turn, cg + new Vector2(1f, 0f), true);
            Sprite.DrawTurned(c, fr, off, Colors.White, turn, cg, false);

            Vector2 at0 = off + _tip[Mathf.PosMod(fr, _tip.Length)];
            // The frame's tip turned about the same pivot as the sprite, so the hit follows the
            // lunge.
            tip = (cg + (at0 - cg).Rotated(turn)).Floor();

            // Motion lines behind the tip as each stab goes in.
            foreach (var at in _look.Stabs)
            {
                // Three lines stream back from the tip for 0.1 s from 0.03 s before each stab,
                // shortening and fading. They point up and back for the crawler and down and back
                // for the flyer.
                var age = t - (at - 0.03f);
                if (age < 0f || age >= 0.1f)
                {
                    continue;
                }

                var dir = Vector2.FromAngle(turn + (_look.Way == Way.Crawl ? -0.5f : 0.6f));
                for (var i = 0; i < 3; i++)
                {
                    var from = tip - (dir * (6 + (i * 3))) + new Vector2(0f, (i - 1) * 3);
                    var to = from - (dir * (10f + (8f * (1f - (age / 0.1f)))));
                    pen.Line(from.Floor(), to.Floor(), (i == 1 ? PoisonLit : Colors.White) with { A = 0.85f * (1f - (age / 0.1f)) }, 1);
                }
            }
        }

        // The hit: the jab sheet, a ring spreading out, and a burst of sparks.
        foreach (var at in _look.Stabs)
        {
            var age = t - at;
            if (age is < 0f or > 0.34f)
            {
                continue;
            }

            // Two px ahead of the tip, except on the hanging look, whose tip is already at the
            // barb point.
            var hit = _look.Way == Way.Hang ? tip : tip + new Vector2(2f, 0f);
            // Plays jab frames 2, 3, 4, one per 0.11 s, holding 4 until the effect ends at 0.34 s.
            Jab.Draw(c, 2 + Math.Min(2, (int)(age / 0.11f)), hit, 48, false, 0, 96, null);
            // The ring grows 70 px/s, flattened to 0.8 high, and fades over the same 0.34 s.
            var radius = 4f + (70f * age);
            pen.Ring(hit, new Vector2(radius, radius * 0.8f), Colors.White with { A = 0.8f * (1f - (age / 0.34f)) }, 1, 0);
            if (age < 0.05f)
            {
                pen.Sparkle(hit, 5, Colors.White, PoisonLit, Poison);
            }
        }

        // foreground grass, four blades scrolling faster than the ground
        for (var i = 0; i < 4; i++)
        {
            // Four near blades scroll at 1.7 times the camera and wrap over width + 120, starting
            // 60 px left of the screen, so they appear and vanish off screen.
            var x = Mathf.PosMod((i * 113) + 40 - (cam * 1.7f), _width2 + 120) - 60f;
            var s = BladeShape(x, _height2 + 4, 46 + (14 * (i % 3)), 7 + ((i % 2) * 3), 10 - (8 * (i % 3)));
            pen.Polygon(s.ToArray(), Near);
            pen.Polygon(BladeShape(x + 2f, _height2 + 4, 45 + (14 * (i % 3)), 2f, 10 - (8 * (i % 3))).ToArray(), NearLit);
        }

        // Each mote drifts at 0.3, 0.6 or 0.9 of the camera by its seed, sways sideways by its
        // size, rises 6 to 12 px per warped second, and wraps inside the stage.
        foreach (var (pos, size, seed) in _motes)
        {
            var m = new Vector2(
                Mathf.PosMod(pos.X - (cam * (0.3f + (seed * 0.3f))) + (Mathf.Sin((warped * 1.3f) + size) * size), _width2),
                Mathf.PosMod(pos.Y - (warped * (6 + (seed * 3))), _height2));
            pen.Dot(m.Floor(), (seed == 2 ? Colors.White : Bokeh) with { A = 0.75f }, 1);
        }

        // Bars reach 16 px at 0.05 s after SlowFrom and withdraw over the last 0.05 s before
        // SlowTo. Example: t = 1.42 gives warm 0.4 and 6 px bars.
        if (warm > 0f)
        {
            var bar = Mathf.Round(16f * warm);
            pen.Box(new Rect2(0f, 0f, _width2, bar), SignatureArt.Rgb(10, 14, 8));
            pen.Box(new Rect2(0f, _height2 - bar, _width2, bar), SignatureArt.Rgb(10, 14, 8));
        }
    }

    // The rival: a rimlit silhouette that reels when struck and gives off poison once hit.
    private void DrawRival(PixelPen pen, float t, float l, Vector2 feet)
    {
        // Nothing is drawn once the rival is more than 60 px off the left.
        if (feet.X < -60f)
        {
            return;
        }

        // Time since the first stab; the reel, the poison tint and the poison wisps all count from
        // it.
        var since = t - _look.Stabs[0];
        // For 0.05 s after any stab every pass is white.
        var struck = false;
        foreach (var at in _look.Stabs)
        {
            if (t - at >= 0f && t - at < 0.05f)
            {
                struck = true;
            }
        }

        // A half sine over the first 0.4 s after the first stab pushes the head back and then
        // returns it.
        var reel = since > 0f && since < 0.4f ? Mathf.Sin(since / 0.4f * Mathf.Pi) : 0f;
        // Legs alternate at 14 steps per warped second, slowing to 7 after 0.3 s.
        var step = SignatureArt.Step(l, since > 0.3f ? 7 : 14) % 2;
        var mid = feet + new Vector2(0f, -12f - Mathf.Round(Mathf.Abs(Mathf.Sin(l * 13f)) * 2f));
        // From 0.05 s after the first stab the body flickers to half poison on even steps of 8 per
        // second.
        var body = since > 0.05f && SignatureArt.Step(t, 8f) % 2 == 0 ? SignatureArt.Mix(RivalBody, Poison, 0.5f) : RivalBody;
        // Two rim passes, one px right and one px up, then the body on top, so only thin lit edges
        // show.
        foreach (var (shift, colour) in new[]
                 {
                     (new Vector2(1f, 0f), struck ? Colors.White : RimSun),
                     (new Vector2(0f, -1f), struck ? Colors.White : RimSky),
                     (Vector2.Zero, struck ? Colors.White : body),
                 })
        {
            Mouse(pen, mid + shift, step, reel, colour);
        }

        // The eye is a single pale dot, hidden while struck; it moves back with the reel.
        if (!struck)
        {
            pen.Dot((mid + new Vector2(13f - (reel * 4f), -5f)).Floor(), SignatureArt.Rgb(255, 236, 170), 1);
        }

        // From 0.1 s after the first stab, four poison wisps from the sting sheet loop up 30 px,
        // once per 1/1.6 warped s, fading as they rise.
        if (since > 0.1f)
        {
            for (var i = 0; i < 4; i++)
            {
                var p = Mathf.PosMod((l * 1.6f) + (i * 0.25f), 1f);
                var q = mid + new Vector2(-6 + (i * 5) + (Mathf.Sin((p * 6f) + i) * 3f), -10f - (p * 30f));
                Sting.Draw(pen.Canvas, 1, q.Floor(), 48, false, 0, 96, Colors.White with { A = 0.9f * (1f - p) });
            }
        }
    }

    /// <summary>
    /// Builds the silhouette from simple shapes, all offset from the body centre in one colour, so
    /// the three calls in DrawRival give a rim-lit figure.
    /// </summary>
    private static void Mouse(PixelPen pen, Vector2 mid, int step, float reel, Color c)
    {
        Vector2 P(float x, float y)
        {
            return mid + new Vector2(x, y);
        }

        pen.Oval(mid, new Vector2(11f, 7f), c);
        // The head sits forward and up, and is pulled back 5 px and up 3 px at full reel.
        var head = P(11f - (reel * 5f), -4f - (reel * 3f));
        pen.Disc(head, 6f, c);
        Span<Vector2> snout = [head + new Vector2(3f, -3f), head + new Vector2(11f, 1f), head + new Vector2(3f, 4f)];
        pen.Polygon(snout, c);
        // Two ears on top of the head, also swung back by the reel.
        pen.Disc(head + new Vector2(-3f - (reel * 2f), -7f), 3.5f, c);
        pen.Disc(head + new Vector2(2f - (reel * 2f), -8f), 3f, c);
        // A two-segment tail whose joint lifts 2 px on alternate steps.
        pen.Line(P(-10f, -1f), P(-17f, -7 + (step * 2)), c, 2);
        pen.Line(P(-17f, -7 + (step * 2)), P(-25f, -4f), c, 1);
        // Step 0 spreads the legs; step 1 brings them under the body.
        if (step == 0)
        {
            pen.Line(P(6f, 4f), P(11f, 12f), c, 3);
            pen.Line(P(-6f, 4f), P(-11f, 12f), c, 3);
            return;
        }

        pen.Line(P(6f, 4f), P(3f, 12f), c, 3);
        pen.Line(P(-6f, 4f), P(-2f, 12f), c, 3);
    }

    /// <summary>
    /// A 0.25 flash for 0.04 s at each stab, and 0.12 for 0.03 s when slow motion ends.
    /// </summary>
    public override float Flash(float t)
    {
        foreach (var at in _look.Stabs)
        {
            if (t >= at && t < at + 0.04f)
            {
                return CutawayScene.Bright(0.25f);
            }
        }

        return t >= SlowTo && t < 1.81f ? CutawayScene.Bright(0.12f) : 0f;
    }

    // A small software canvas the backdrops are baked on.
    private sealed class Pic
    {
        /// <summary>
        /// A 4 by 4 ordered-dither matrix with values 0 to 15, indexed by the low two bits of x and
        /// y.
        /// </summary>
        private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

        public readonly int W;
        public readonly int H;
        private readonly Color[] _px;
        /// <summary>
        /// Marks which pixels have been written; Over, Get and Texture act only on these.
        /// </summary>
        private readonly bool[] _set;

        public Pic(int w, int h)
        {
            W = w;
            H = h;
            _px = new Color[w * h];
            _set = new bool[w * h];
        }

        /// <summary>
        /// Writes outside the canvas are dropped, so shapes can run past the edges.
        /// </summary>
        public void Put(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= W || y >= H)
            {
                return;
            }

            _px[(y * W) + x] = c;
            _set[(y * W) + x] = true;
        }

        /// <summary>
        /// Null for pixels out of range or never written.
        /// </summary>
        public Color? Get(int x, int y)
        {
            if (x >= 0 && y >= 0 && x < W && y < H && _set[(y * W) + x])
            {
                return _px[(y * W) + x];
            }

            return null;
        }

        public static bool Dither(int x, int y, float k)
        {
            // True for about k × 16 of the 16 cells in each 4 by 4 block. Example: k = 0.5 passes
            // the 8 cells whose matrix value is below 8.
            return k * 16f > Bayer[((y & 3) * 4) + (x & 3)];
        }

        // Blend in quarter steps, dithered between them.
        public static Color Toward(Color a, Color b, float k, int x, int y)
        {
            // Splits the blend into whole quarter steps and a remainder, and the dither decides
            // per pixel whether to round up. Example: k = 0.6 gives 2.4, so 40% of pixels get 3/4
            // and the rest 2/4.
            var c = Mathf.Clamp(k, 0f, 1f) * 4f;
            var d = (int)c;
            // The cap at 4 keeps a full blend from going past b.
            return SignatureArt.Mix(a, b, Math.Min(4, Dither(x, y, c - d) ? d + 1 : d) / 4f);
        }

        /// <summary>
        /// Blends only onto pixels already set; unset pixels stay unset.
        /// </summary>
        public void Over(int x, int y, Color c, float k)
        {
            if (Get(x, y) is { } under)
            {
                Put(x, y, Toward(under, c, k, x, y));
            }
        }

        /// <summary>
        /// Even-odd scanline fill, sampled at pixel centres, over the rows the polygon spans,
        /// clipped to the canvas.
        /// </summary>
        public void Polygon(IReadOnlyList<Vector2> p, Color c)
        {
            var top = float.MaxValue;
            var bottom = float.MinValue;
            foreach (var v in p)
            {
                top = Math.Min(top, v.Y);
                bottom = Math.Max(bottom, v.Y);
            }

            var cuts = new List<float>();
            for (var y = Math.Max(0, (int)Math.Floor(top)); y <= Math.Min(H - 1, (int)Math.Ceiling(bottom)); y++)
            {
                var sy = y + 0.5f;
                cuts.Clear();
                for (var i = 0; i < p.Count; i++)
                {
                    var a = p[i];
                    var b = p[(i + 1) % p.Count];
                    // The half-open test counts a vertex on the scanline for only one of its two
                    // edges, so the crossings stay paired.
                    if ((a.Y <= sy) != (b.Y <= sy))
                    {
                        cuts.Add(a.X + ((sy - a.Y) / (b.Y - a.Y) * (b.X - a.X)));
                    }
                }

                // After sorting, crossings pair up as inside spans.
                cuts.Sort();
                for (var i = 0; i + 1 < cuts.Count; i += 2)
                {
                    // Fills pixels whose centres lie between the two crossings. Example: crossings
                    // 2.3 and 5.8 fill x = 2 to 5, centres 2.5 to 5.5.
                    for (var x = (int)Math.Floor(cuts[i] - 0.5f) + 1; x < (int)Math.Ceiling(cuts[i + 1] - 0.5f); x++)
                    {
                        Put(x, y, c);
                    }
                }
            }
        }

        /// <summary>
        /// Fills every pixel in the bounding box whose centre lies inside the ellipse.
        /// </summary>
        public void Oval(float cx, float cy, float rx, float ry, Color c)
        {
            for (var y = (int)Mathf.Floor(cy - ry); y <= (int)Mathf.Ceil(cy + ry); y++)
            {
                for (var x = (int)Mathf.Floor(cx - rx); x <= (int)Mathf.Ceil(cx + rx); x++)
                {
                    var nx = (x + 0.5f - cx) / rx;
                    var ny = (y + 0.5f - cy) / ry;
                    if ((nx * nx) + (ny * ny) <= 1f)
                    {
                        Put(x, y, c);
                    }
                }
            }
        }

        /// <summary>
        /// Copies only written pixels into the bake, so pixels never set here are not written to
        /// the texture.
        /// </summary>
        public ImageTexture Texture()
        {
            var bake = new SignatureArt.Bake(W, H);
            for (var y = 0; y < H; y++)
            {
                for (var x = 0; x < W; x++)
                {
                    if (_set[(y * W) + x])
                    {
                        bake.Put(x, y, _px[(y * W) + x]);
                    }
                }
            }

            return bake.Texture();
        }
    }
}
