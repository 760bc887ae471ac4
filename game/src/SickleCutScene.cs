/*
 * Renders a two-part cutaway for the two species in Kinds. The close shot is side-on: the racer
 * lunges past a knocked-back rival and foreground reeds are cut. The stage shot is a ring track:
 * the racer trails a rival, charges straight across the infield and cuts every reed near that
 * line. Load reads the sprite once for edge colours and blade patches. Bake uses Load's scale to
 * build the backdrops, trunk textures, ground plane and reed positions. PaintClose and PaintStage
 * then draw each frame from t alone, and Track, RacerAt, Bake and PaintStage share the same two
 * charge endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The Sickle Cut (Kabuto) and Sickle Whirl (Kabutops): a horsetail-reed marsh under a low sun. The racer
/// lunges, the reeds in front of it are cut and fall, and on the stage the charge runs across the ring track
/// and fells every stalk on its line. Kabutops also sweeps a bright crescent; the edge colours are read from
/// the racer's own sprite.
/// </summary>
public sealed class SickleCutScene : CutawayScene
{
    /// <summary>Horizon 52, lane surface 74, home x 40, ahead x 122, inside shift 8.</summary>
    private const float Horizon1 = 52f, Lane1 = 74f, HomeX1 = 40f, AheadX1 = 122f, Inside1 = 8f, RivalX1 = 94f, Track1 = 64f;

    /// <summary>
    /// Two tenths, used both as a cue time and as the saturation limit for edge shades in Load.
    /// </summary>
    private const float Fix = 0.2f;
    /// <summary>
    /// A plain 0.3, used as a cue time, the red weight in Luma, a twig-width factor in Crown and
    /// the rear level past which the rival's arm lifts.
    /// </summary>
    private const float Glint = 0.3f;

    /// <summary>
    /// Close-shot times in seconds. The lunge starts at Lunge; Slash1 times the camera jolt, the
    /// knock-back, the crescent, the reed cuts and the flash.
    /// </summary>
    private const float Lunge = 0.52f, Slash1 = 0.58f;
    /// <summary>
    /// Load returns false without this sheet; its frame Spark flashes at every cut in both shots.
    /// </summary>
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");

    /// <summary>Kabuto is the Slash; Kabutops sweeps its blades.</summary>
    private sealed record Kind(int Texel, float Fps, bool Blades);
    /// <summary>
    /// Texel feeds CloseTexel and the scale _k, Fps sets the sprite animation rate, and Blades
    /// switches the edge-colour source, crescent, sounds, cut height and the way cut heads fall.
    /// </summary>
    private static readonly Dictionary<string, Kind> Kinds = new() { ["kabuto"] = new(8, 16f, false), ["kabutops"] = new(6, 14f, true) };
    /// <summary>
    /// Set by Load and read by Cues, Bake and both paint paths, so none of these may run before a
    /// successful Load.
    /// </summary>
    private Kind _kind = null!;

    /// <summary>
    /// Ground maps depth d to row BaseY - d·K below the layout origin: depth 0 at row 112, depth
    /// 100 at row 67.
    /// </summary>
    private const float BaseY = 112f, K = .45f;

    // The stage ground: a mud ring track around a centre, the lagoons beyond the far bank.
    private const float Cx = 300f, Cz = 0f, R = 80f, LaneGap = 13f, Inner = 54f, Outer = 106f, FarBank = 150f, LagoonFrom = 118f;

    /// <summary>
    /// Stage timing. The rival moves Pace units a second with the racer Behind it, the charge runs
    /// from CutAt to LandAt (0.44 s), and After is the racer's speed once it has landed.
    /// </summary>
    private const float Pace = 40f, Behind = 56f, CutAt = 1.3f, LandAt = 1.74f, After = 40f, From = 2.62f, To = 0.5f, FullSeconds = 3.4f;
    /// <summary>
    /// Both the strike sheet frame and the start index of the inner edge in Crescent's 42-point
    /// outline.
    /// </summary>
    private const int Spark = 21;
    /// <summary>
    /// Camera x at the start and end of the stage pan; BakeGround and the parallax layers measure
    /// from CamFrom.
    /// </summary>
    private const float CamFrom = 104f, CamTo = 160f;

    /// <summary>
    /// The trail colours alternate as after-image tints; Load sets them to the sprite's lightest
    /// and commonest colours.
    /// </summary>
    private Color _trail;
    private Color _trail2;
    /// <summary>
    /// Close view size in cells, from CloseCells.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Stage layout origin; Place adds ground positions to it.
    /// </summary>
    private Vector2I _o2;
    /// <summary>
    /// Top-left of the 160 by 90 design area, centred in the close view by Bake; C(x, y) offsets
    /// from it.
    /// </summary>
    private Vector2 _c0;
    /// <summary>
    /// Stage canvas size, four cells wider and taller than the grid.
    /// </summary>
    private int _width2;
    private int _height2;
    /// <summary>
    /// Design-to-pixel scale 8 / Texel: 1 for texel 8, about 1.33 for texel 6.
    /// </summary>
    private float _k;
    private ImageTexture _ground2 = null!;
    /// <summary>
    /// Canvas row where the ground texture begins, _o2.Y + 44.
    /// </summary>
    private int _groundFrom;

    public override int CloseTexel => _kind.Texel;
    public override Color NameEdge => SignatureArt.Rgb(120, 56, 20);
    /// <summary>the racer's own light shades, darkest first, and a whitened one on top</summary>
    private Color[] _edge = [];
    /// <summary>each frame's hard rim patches, taken from the sprite once (Load)</summary>
    private Rect2[][] _blades = [];

    /// <summary>
    /// Rebuilt on each access because some sounds depend on _kind; the sort by At lets entries be
    /// written in any order.
    /// </summary>
    public override CutawayCue[] Cues => new List<CutawayCue> { CutawayCue.Sound(0f, "DUN_Tile_Step", .35f), CutawayCue.Sound(.04f, "DUN_Silver_Wind", Fix), CutawayCue.Sound(Fix, "DUN_Leer", .35f), CutawayCue.Sound(Glint, _kind.Blades ? "DUN_Swords_Dance_2" : "DUN_Harden", K), CutawayCue.Cry(.48f, .75f), CutawayCue.Sound(Slash1, _kind.Blades ? "DUN_Cut" : "DUN_Rollout", .7f),
        CutawayCue.Sound(Slash1 + .3f, "DUN_Stomp", Glint), CutawayCue.Sound(Slash1 + .5f, "DUN_Tile_Step", .35f), CutawayCue.Sound(CutAt, _kind.Blades ? "DUN_Vacuum_Cut" : "DUN_Rollout", .6f), CutawayCue.Sound(CutAt + .14f, "DUN_Cut", K), CutawayCue.Sound(CutAt + .28f, "DUN_Cut", K), CutawayCue.Sound(LandAt + .05f, "DUN_Stat_Up", K), CutawayCue.Sound(1.74f + .3f, "DUN_Stomp", .4f), CutawayCue.Sound(1.74f + .55f, "DUN_Stomp", Glint), CutawayCue.Sound(2.93f, "DUN_Speed_Up", K) }
        .OrderBy(c => c.At).ToArray();

    /// <summary>
    /// Sets _kind and _k, then derives _edge from frame 0, _blades from every frame, and the trail
    /// colours.
    /// </summary>
    protected override bool Load()
    {
        if (!Kinds.TryGetValue(Species, out var kind) || StrikeSheet.Sheet == null) return false;
        _kind = kind; _k = 8f / kind.Texel;
        // The edge is learned from the body itself: its bright, near-grey shades, counted once.
        var b = Sprite.Bounds(0); var count = new Dictionary<uint, (Color C, int N)>();
        // Scans frame 0's bounding box pixel by pixel.
        for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++) for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
        {
            // Skips pixels with no colour and keeps light, nearly grey ones: luma above 0.55 and
            // below 0.97, saturation below 0.2.
            if (Sprite.ColorAt(0, x, y) is not { } p || Luma(p) <= .55f || Saturation(p) >= Fix || Luma(p) >= .97f) continue;
            // Packs the 8-bit channels into one 24-bit key so identical shades share one count.
            uint h = (uint)(p.R8 << 16 | p.G8 << 8 | p.B8);
            // Stores the colour with its running count, starting at 1 for a new key.
            count[h] = (p, count.TryGetValue(h, out var c) ? c.N + 1 : 1);
        }
        // Most frequent shade first.
        var shades = new List<(Color C, int N)>(count.Values); shades.Sort((p, q) => q.N.CompareTo(p.N));
        var edge = new List<Color>();
        // The blades kind takes the two most common light grey shades when at least two exist;
        // otherwise the sprite's commonest and lightest colours.
        if (kind.Blades && shades.Count >= 2) edge.AddRange([shades[0].C, shades[1].C]);
        else edge.AddRange([Sprite.Commonest, Sprite.Lightest]);
        // Darkest first, so with the whitened entry appended _edge always holds three colours:
        // _edge[1] is the lighter of the pair and _edge[^1] the whitened one.
        edge.Sort((p, q) => Luma(p).CompareTo(Luma(q)));
        // The lighter shade mixed 60% toward white.
        edge.Add(SignatureArt.Mix(edge[^1], Colors.White, .6f));
        _edge = [.. edge];
        var hard = new HashSet<uint>();
        // Only the blades kind gets hard colours, and every counted shade marks blade pixels, not
        // just the top two.
        if (kind.Blades) foreach (var (c, _) in shades) hard.Add((uint)(c.R8 << 16 | c.G8 << 8 | c.B8));
        // Without hard colours each frame gets a null patch list, which sends Shine to its sparkle
        // round the body.
        _blades = hard.Count > 0 ? Sprite.Patches(hard, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y)) : new Rect2[Sprite.Count][];
        _trail = Sprite.Lightest; _trail2 = Sprite.Commonest;
        return true;
    }

    /// <summary>
    /// Weighted brightness 0.3 R + 0.59 G + 0.11 B, from 0 to 1.
    /// </summary>
    private static float Luma(Color c) => Glint * c.R + .59f * c.G + .11f * c.B;
    /// <summary>
    /// Spread between the largest and smallest channel; 0 for any grey.
    /// </summary>
    private static float Saturation(Color c) => Mathf.Max(c.R, Mathf.Max(c.G, c.B)) - Mathf.Min(c.R, Mathf.Min(c.G, c.B));

    /// <summary>
    /// Scales a design length by _k.
    /// </summary>
    private float C(float x) => x * _k;
    /// <summary>
    /// Design point to close-view pixels: with _k 1 and _c0 (20, 5), C(40, 74) is (60, 79).
    /// </summary>
    private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    /// <summary>
    /// Must follow Load, since C reads _k. Sizes every baked layer from the cell grid and seeds
    /// each random source with a fixed number, so a given grid always bakes the same images.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the scaled 160 by 90 area in a view two cells larger than _v1: a 200-wide view
        // at _k 1 gives x = (200 - 160) / 2 = 20.
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160))) / 2f), Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(90))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // Close-shot forest, 40 design units wider than the view so it can scroll at a tenth of
        // the track speed, ending one row below the horizon.
        _back1 = Backdrop(_v1.X + 2 + (int)C(40), (int)C(0, Horizon1).Y + 1, C(1), _c0, 41);
        // Ground gives row 44 a depth of (112 - 44) / 0.45, about 151, just past FarBank, so the
        // ground texture starts at the far bank and the backdrop covers the rest above it.
        _groundFrom = _o2.Y + 44;
        // Stage forest at scale 1, 80 px wider than the canvas for its 0.3 parallax.
        _back2 = Backdrop(_width2 + 80, _groundFrom + 1, 1, (Vector2)_o2, 42);
        BakeGround();
        // Bark rib spacing, never under 3 px.
        int cell = Math.Max(3, (int)Mathf.Round(C(3)));
        // Three close-shot trunks 12, 16 and 20 design units wide, reaching two rows past the
        // horizon where PaintClose draws their roots.
        _near1 = [BakeTrunk((int)Mathf.Round(C(12)), (int)C(0, Horizon1).Y + 2, cell), BakeTrunk((int)Mathf.Round(C(16)), (int)C(0, Horizon1).Y + 2, cell), BakeTrunk((int)Mathf.Round(C(20)), (int)C(0, Horizon1).Y + 2, cell)];
        // Stage trunks as tall as the canvas; PaintStage crops each at its foot.
        _near2 = [BakeTrunk(10, _height2, 3), BakeTrunk(13, _height2, 3), BakeTrunk(16, _height2, 3)];
        var r = new Random(43);
        // Each stalk is (ground position, height, seed); the seed later fixes its sway.
        var stalks = new List<(Vector2, float, int)>();
        // six tall stalks on the charge's line, five by the far side, then a few scattered off the track
        var lineFrom = Track(41.72743f, 0); var lineTo = Track(211.32742f, -LaneGap);
        for (int i = 0; i < 6; i++)
        {
            // Fractions 0.22 to 0.795 along the line, nudged at most 2 across and 3 in depth. That
            // keeps each stalk within the 8-unit band PaintStage cuts.
            var at = lineFrom.Lerp(lineTo, .22f + i * .115f) + new Vector2(r.Next(5) - 2, i % 2 == 0 ? 3 : -3);
            stalks.Add((at, 62 + r.Next(18), r.Next(1000)));
        }
        // Fixed stalks on the far side of the ring, heights 46 to 59.
        foreach (var at in new[] { new Vector2(270, 12), new Vector2(292, 16), new Vector2(318, 10), new Vector2(338, 18), new Vector2(306, 56) })
            stalks.Add((at, 46 + r.Next(14), r.Next(1000)));
        // Up to 200 tries for 11 scattered stalks; the loop can end with fewer.
        for (int tries = 0, placed = 0; tries < 200 && placed < 11; tries++)
        {
            // x within 210 of the centre, depth from -40 to 96.
            var p = new Vector2(Cx + (r.NextSingle() * 2 - 1) * 210, -40 + r.NextSingle() * 136);
            float d = p.DistanceTo(new Vector2(Cx, Cz));
            // Rejects the ring's front half plus margin (within 116 of the centre), the near
            // straights with 36 of margin either side, and the ground between them.
            if (p.Y >= 0 && d < 116 || p.Y < 0 && Mathf.Abs(Mathf.Abs(p.X - Cx) - R) < 36 || p.Y < 0 && Mathf.Abs(p.X - Cx) < R
                || p.Y > 104 || p.Y > 110 && Mathf.Abs(p.X - Cx) < 70) continue;
            bool crowded = false;
            // A spot within 14 of any stalk already placed counts as crowded.
            foreach (var (q, _, _) in stalks) crowded |= q.DistanceTo(p) < 14;
            if (crowded) continue;
            stalks.Add((p, 64 + r.Next(30), r.Next(1000)));
            placed++;
        }
        _stalks = stalks.ToArray();
    }

    /// <summary>
    /// Shakes the view sideways for 0.08 s from Slash1, flipping sign on each step of a 30 per
    /// second count; otherwise the view stays at (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        float u = t - Slash1;
        return u is >= 0 and < .08f ? new(1 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 1) : new(1, 1);
    }

    /// <summary>
    /// Sky colour stops handed to Gradient for both backdrops.
    /// </summary>
    private static readonly Color[] Sky = [SignatureArt.Rgb(98, 58, 58), SignatureArt.Rgb(150, 82, 58), SignatureArt.Rgb(206, 118, 60), SignatureArt.Rgb(240, 162, 74), SignatureArt.Rgb(255, 206, 122)];
    private static readonly Color Sun = SignatureArt.Rgb(255, 238, 178), SunGlow = SignatureArt.Rgb(255, 196, 110), Haze = SignatureArt.Rgb(236, 164, 92);
    private static readonly Color TrunkFar = SignatureArt.Rgb(170, 104, 68), TrunkMid = SignatureArt.Rgb(118, 72, 52), Trunk = SignatureArt.Rgb(58, 40, 36), Bark = SignatureArt.Rgb(84, 58, 44), BarkSeam = SignatureArt.Rgb(40, 28, 28), BarkLit = SignatureArt.Rgb(160, 104, 62);
    private static readonly Color Stem = SignatureArt.Rgb(96, 104, 48), StemDark = SignatureArt.Rgb(52, 50, 30), StemLit = SignatureArt.Rgb(222, 178, 88), Whorl = SignatureArt.Rgb(118, 122, 54), Pith = SignatureArt.Rgb(232, 216, 150), Cone = SignatureArt.Rgb(150, 122, 62);
    private static readonly Color Fern = SignatureArt.Rgb(52, 60, 32), FernLit = SignatureArt.Rgb(156, 128, 58), Moss = SignatureArt.Rgb(70, 66, 38), MossDark = SignatureArt.Rgb(50, 48, 30), MossLit = SignatureArt.Rgb(120, 102, 52), Mud = SignatureArt.Rgb(132, 94, 58), MudDark = SignatureArt.Rgb(92, 64, 44), MudLit = SignatureArt.Rgb(190, 136, 76);
    private static readonly Color Water = SignatureArt.Rgb(40, 30, 34), WaterLit = SignatureArt.Rgb(214, 138, 66), WaterGlow = SignatureArt.Rgb(255, 196, 108);
    private static readonly Color Rival = SignatureArt.Rgb(46, 34, 36), Rim = SignatureArt.Rgb(255, 196, 110), EyeShine = SignatureArt.Rgb(255, 236, 190), Fly = SignatureArt.Rgb(40, 30, 30), Wing = SignatureArt.Rgb(255, 222, 168);

    /// <summary>
    /// _back1 is the close-shot forest and _back2 the stage forest; both come from Backdrop.
    /// </summary>
    private ImageTexture _back1 = null!, _back2 = null!;

    /// <summary>
    /// Trunk textures: _near1 for the close shot, _near2 for the stage.
    /// </summary>
    private ImageTexture[] _near1 = [], _near2 = [];

    // one forest: a sky ramp with a dithered sun glow, three bands of trunks with crowns, a haze veil under each band
    private static ImageTexture Backdrop(int width, int height, float s, Vector2 o, int seed)
    {
        // sky is the last row; every trunk base sits on it and reaches one row past.
        var img = new SignatureArt.Bake(width, height); int sky = height - 1;
        img.Gradient(0, sky + 1, Sky);
        // o places the design origin in the image and s scales design lengths, so the sun sits at
        // o + (238, 44)·s.
        var sun = o + new Vector2(238, 44) * s;
        for (int y = 0; y < sky + 1; y++) for (int x = 0; x < width; x++)
        {
            float d = new Vector2(x, y).DistanceTo(sun);
            // A solid disc to radius 9·s, then a dithered glow whose coverage falls linearly to
            // none at 15·s; at 12·s, 8 of the 16 thresholds pass.
            if (d < 9 * s) img.Put(x, y, Sun);
            else if (d < 15 * s && Dither[(y / Math.Max(1, (int)s) & 3) * 4 + (x / Math.Max(1, (int)s) & 3)] < (15 * s - d) / (6 * s) * 16) img.Put(x, y, SunGlow);
        }
        // Seeded, so each backdrop always bakes the same trees.
        var r = new Random(seed);
        (Color C, Color Lit, int N, float Tall, float Back, float Spread)[] bands =
        [(SignatureArt.Mix(TrunkFar, Haze, K), SignatureArt.Mix(TrunkFar, Sun, K), 15, 3, 16, 10), (TrunkFar, SignatureArt.Mix(TrunkFar, SunGlow, .5f), 10, 4, 26, 12),
         (TrunkMid, SignatureArt.Mix(TrunkMid, SunGlow, K), 7, 6, 40, 14)];
        // Bands run far to near with 15, 10 then 7 trunks, each band wider and taller than the
        // last and painted over the earlier ones.
        for (int b = 0; b < bands.Length; b++)
        {
            var (fill, lit, N, tall, back, spread) = bands[b];
            for (int i = 0; i < N; i++)
            {
                // hw is the trunk's width at the ground, and its top at baseY is 0.7 of that for a
                // slight taper. ww is the lit strip's width, at least 1 px.
                float x = r.NextSingle() * width, hw = (tall + r.Next(2)) * s, baseY = sky - (back + r.NextSingle() * spread) * s, ww = Math.Max(1, s);
                img.Polygon([new(x - hw * .35f, baseY), new(x + hw * .35f, baseY), new(x + hw / 2, sky + 1), new(x - hw / 2, sky + 1)], fill);
                // the side facing the sun is lit
                if (x < sun.X) img.Polygon([new(x + hw * .35f - ww, baseY), new(x + hw * .35f, baseY), new(x + hw / 2, sky + 1), new(x + hw / 2 - ww, sky + 1)], lit);
                else img.Polygon([new(x - hw * .35f, baseY), new(x - hw * .35f + ww, baseY), new(x - hw / 2 + ww, sky + 1), new(x - hw / 2, sky + 1)], lit);
                Crown(img, new Vector2(x, baseY), hw, s, fill, lit, r);
            }
            // Haze over each finished band, rising 12·s, 9·s then 6·s from the ground and
            // thickening toward it.
            Veil(img, (int)(sky - (12 - 3 * b) * s), sky + 1, s, .75f, Haze);
        }
        return img.Texture();
    }

    /// <summary>Two limbs out and up from the trunk top, two twigs on each, a leafy clump at every twig tip
    /// with a lit cap.</summary>
    private static void Crown(SignatureArt.Bake b, Vector2 top, float w, float s, Color body, Color lit, Random r)
    {
        // A quad along the segment, at least 1.4 px wide in total.
        void Limb(Vector2 a, Vector2 z, float width)
        {
            var d = (z - a).Normalized(); var n = d.Orthogonal() * Math.Max(.7f, width / 2);
            b.Polygon([a + n, z + n, z - n, a - n], body);
        }
        // j, 4 to 6 design units scaled, sets every limb and twig length.
        float j = (4 + r.Next(3)) * s;
        foreach (int side in new[] { -1, 1 })
        {
            // Each limb ends 0.8·j out to its side and j up.
            var knob = top + new Vector2(side * j * .8f, -j);
            // Starts one s below the top so the limb overlaps the trunk.
            Limb(top + new Vector2(0, s), knob, w * .5f);
            foreach (int sign in new[] { -1, 1 })
            {
                // Twigs fan either side of the limb's direction and rise half of j.
                var tip = knob + new Vector2((side * .5f + sign * .6f) * j * .6f, -j * .5f);
                Limb(knob, tip, Math.Max(s, w * Glint));
                // Leaf clump, then a smaller lit cap over its upper half.
                b.Oval((int)(tip.X - 2.5f * s), (int)(tip.Y - 1 * s), (int)(tip.X + 2.5f * s), (int)(tip.Y + 2.5f * s), body);
                b.Oval((int)(tip.X - 1.5f * s), (int)(tip.Y - 1 * s), (int)(tip.X + 1.5f * s), (int)tip.Y, lit);
            }
        }
    }
    /// <summary>
    /// Dithers c over rows from to to - 1, coverage growing linearly downward to most at the last
    /// row; with most 0.75 the last row passes 12 of 16 thresholds.
    /// </summary>
    private static void Veil(SignatureArt.Bake b, int from, int to, float s, float most, Color c)
    {
        int cell = Math.Max(1, (int)Mathf.Round(s));
        for (int y = Math.Max(0, from); y < Math.Min(b.Height, to); y++)
        {
            float k = (y - from + 1f) / Math.Max(1, to - from) * most;
            for (int x = 0; x < b.Width; x++) if (k * 16 > Dither[(y / cell & 3) * 4 + (x / cell & 3)]) b.Put(x, y, c);
        }
    }

    /// <summary>A trunk of crossing bark ribs, a dark seam on the left and the sun on the right edge.</summary>
    private static ImageTexture BakeTrunk(int width, int height, int cell)
    {
        // lit is the right strip, a sixth of the width, and seam the left strip, a fifth; both at
        // least 1 px.
        var img = new SignatureArt.Bake(width, height); int lit = Math.Max(1, width / 6), seam = Math.Max(1, width / 5);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            // Two diagonal counters. Where either is under 2 the pixel is a rib, giving a crossing
            // lattice whose period along x is cell.
            int u = Mathf.PosMod(2 * x + y, 2 * cell), v = Mathf.PosMod(2 * x - y, 2 * cell);
            bool rib = u < 2 || v < 2;
            // Right strip: lit gaps, Bark ribs. Left strip: Trunk gaps, seam ribs. Middle: Bark
            // gaps, seam ribs.
            var c = x >= width - lit ? rib ? Bark : BarkLit : x < seam ? rib ? BarkSeam : Trunk : rib ? BarkSeam : Bark;
            img.Put(x, y, c);
        }
        return img.Texture();
    }

    /// <summary>Bake once; positions only in Stage.</summary>
    private ValueTuple<Vector2, float, int>[] _stalks = [];

    /// <summary>One ground plane: x stays, depth rises toward the horizon.</summary>
    private static Vector2 Ground(Vector2 p) => new(p.X, BaseY - p.Y * K);

    /// <summary>
    /// Bakes the stage ground once, 200 px wider than the canvas so the 56 px camera pan never
    /// reaches its edge. Each pixel is turned back into a ground point (sx, gy) and coloured by
    /// where that point falls.
    /// </summary>
    private void BakeGround()
    {
        int lw = _width2 + 200, lh = _height2 - _groundFrom;
        var img = new SignatureArt.Bake(lw, lh);
        // Seeds only the puddle placement.
        var r = new Random(44);
        for (int y = 0; y < lh; y++)
        {
            // Inverts Ground for this row. The first row is depth about 151, and depth drops about
            // 2.2 per row down.
            float gy = (BaseY - (y + _groundFrom - _o2.Y)) / K;
            for (int x = 0; x < lw; x++)
            {
                // Stage x with the camera at CamFrom; PaintStage shifts the texture left by cam -
                // CamFrom.
                float sx = x - _o2.X + CamFrom;
                Color c;
                // Beyond depth 118 is water, but rows from 118 to 121 become the mud lip.
                if (gy > LagoonFrom)
                {
                    // the sun's path on the lagoon, the water beyond the far bank, a muddy lip on the near side
                    bool spur = Mathf.Abs(sx - CamFrom - 238 + (gy - FarBank) * .2f) < 6 + (FarBank - gy) * .15f;
                    // Coarse hash cells, 7 wide and 2 deep, scatter the lit ripples.
                    float n = SpeedFx.Hash((int)(sx / 7), (int)(gy / 2));
                    c = spur && SpeedFx.Hash((int)sx / 2, y) > .35f ? WaterGlow : n > .82f ? WaterLit : Water;
                    if (gy < 121) c = MudDark;
                }
                else
                {
                    // moss everywhere, the mud ring track with its lane lines over it
                    float n = SpeedFx.Hash((int)(sx / 3), (int)(gy / 2) + 500);
                    // Moss tone by hash: above 0.85 lit, below 0.25 dark.
                    c = n > .85f ? MossLit : n < .25f ? MossDark : Moss;
                    float d = new Vector2(sx - Cx, gy - Cz).Length();
                    // here is the ring's front half, an annulus 54 to 106 from the centre. far is
                    // the two straights behind it, each within 26 of |x - Cx| = R.
                    bool here = gy >= Cz && d >= Inner && d <= Outer, far = gy < Cz && Mathf.Abs(Mathf.Abs(sx - Cx) - R) <= 26;
                    // e is the signed offset from the centre lane line at radius R: along the
                    // radius in front, across x behind.
                    float e = here ? d - R : Mathf.Abs(sx - Cx) - R;
                    if (here || far)
                    {
                        // Lane lines fall where e is 6.5 past a multiple of 13, so at ±6.5 and
                        // ±19.5: four lines separating lanes centred at 0 and ±13.
                        c = Mathf.PosMod(e + LaneGap / 2, LaneGap) < 1.5f ? MudDark : n > .8f ? MudLit : Mud;
                        if (Mathf.Abs(Mathf.Abs(e) - 26) < 1.2f) c = MudDark; // the rails
                    }
                }
                img.Put(x, y, c);
            }
        }
        // a few puddles off the track
        for (int i = 0; i < 14; i++)
        {
            // A random pixel and its depth, as for the rows above.
            int x = r.Next(lw), y = r.Next(Math.Max(1, lh)); float gy = (BaseY - (y + _groundFrom - _o2.Y)) / K;
            float q = new Vector2(x - _o2.X + CamFrom - Cx, gy - Cz).Length();
            // Skips spots beyond depth 114 and spots on the ring's front band, 50 to 110 from the
            // centre.
            if (gy > 114 || q is > 50 and < 110 && gy >= Cz) continue;
            img.Oval(x - 5, y - 1, x + 5, y + 1, Water); img.Oval(x - 3, y, x + 2, y, WaterLit);
        }
        _ground2 = img.Texture();
    }

    /// <summary>One horsetail reed: a jointed stem with a ring and two needles at every joint, a lit edge and a
    /// cone on top. Given a cut height, the part above it is drawn tilted and slid as a separate piece.</summary>
    private static void Horsetail(PixelPen pen, Vector2 foot, float height, float s, int seed, bool dark = false,
        float cut = -1, float tilt = 0, Vector2 slide = default)
    {
        // Stem at least 2 px wide; joints at least 5 px apart.
        int w = Math.Max(2, (int)Mathf.Round(3 * s)), joint = Math.Max(5, (int)Mathf.Round(11 * s));
        // A fixed lean from the seed, at most 0.04 rad, so each reed keeps the same tilt every
        // frame.
        float sway = Mathf.Sin(seed) * .04f;
        // dark swaps in the shadowed palette used for the close shot's foreground reeds.
        var body = dark ? StemDark : Stem; var edge = dark ? SignatureArt.Mix(StemDark, StemLit, .55f) : StemLit; var ring = dark ? SignatureArt.Rgb(34, 30, 22) : StemDark;
        var needle = dark ? SignatureArt.Mix(StemDark, Whorl, .6f) : Whorl;
        // one piece of stem from a height to a height, turned and shifted about its own pivot
        void Piece(float from, float to, Vector2 pivot, float turn, Vector2 shift)
        {
            // Stem direction: up, turned by the sway plus this piece's own turn.
            var up = Vector2.Up.Rotated(sway + turn);
            // P(h) is the point at stem height h. P(from) lands at pivot + shift, so a piece
            // always grows out of its pivot.
            Vector2 P(float h) => pivot + shift + up * (h - from);
            var normal = -up.Orthogonal();
            pen.Line(P(from).Floor(), P(to).Floor(), body, w);
            // One-pixel lit edge along one side of the stem.
            pen.Line((P(from) + normal * (w / 2f - .5f)).Floor(), (P(to) + normal * (w / 2f - .5f)).Floor(), edge, 1);
            // the sheath joints, the stem through each ring, and two needles
            for (float h = (float)Math.Ceiling((from + 1) / joint) * joint; h < to - 2; h += joint)
            {
                // Joints sit at multiples of joint strictly above from and at least 2 below to.
                // With joint 11 and a cut at 22, the lower piece rings only at 11 and the head's
                // first ring is at 33, leaving the cut face to the pith box.
                var p = P(h);
                pen.Line((p - normal * w / 2f).Floor(), (p + normal * (w / 2f - 1)).Floor(), ring, 1);
                foreach (int s0 in new[] { -1, +1 })
                {
                    // Needles leave both sides and point outward and down.
                    var root = p + normal * s0 * w / 2f; var tip = root + normal * s0 * 4.5f * s - up * 3 * s;
                    pen.Line(root.Floor(), tip.Floor(), needle, Math.Max(1, (int)Mathf.Round(s * .7f)));
                    if (s0 > 0) pen.Dot(tip.Floor(), edge, 1);
                }
            }
            // Only the piece reaching the reed's full height carries the cone.
            if (to >= height)
            {
                var tip = P(height);
                pen.Line(tip.Floor(), (tip + up * 5 * s).Floor(), Cone, Math.Max(2, w - 1));
                pen.Dot((tip + up * 5 * s + normal * (w / 2f - 1)).Floor(), edge, 1);
            }
        }
        // Uncut reeds are one piece with no turn or shift.
        if (cut < 0) { Piece(0, height, foot, 0, Vector2.Zero); return; }
        Piece(0, cut, foot, 0, Vector2.Zero);
        // hit is where the cut lies on the standing stem. The head pivots there, so with zero tilt
        // and slide it lines up exactly with the lower piece.
        var hit = foot + Vector2.Up.Rotated(sway) * cut;
        Piece(cut, height, hit, tilt, slide);
        // the pale pith where the blade went through
        pen.Box(new Rect2(hit.Floor() - new Vector2(w / 2, 0), new(w, Math.Max(1, (int)Mathf.Round(s * .7f)))), Pith);
    }

    /// <summary>The blade's crescent: a rim shade under a bright arc that tapers to its tips. <paramref name="k"/>
    /// is how far the sweep has travelled, 0 to 1.</summary>
    private void Crescent(PixelPen pen, Vector2 centre, float radius, float from, float to, float thick, float k)
    {
        // Outside 0 to 1 the sweep has not begun or is over.
        if (k is < 0 or > 1) return;
        // the head runs ahead, the tail follows and closes the arc
        float head = Mathf.Lerp(from, to, SignatureArt.EaseOut(k * 2));
        float tail = Mathf.Lerp(from, to, SignatureArt.EaseIn(Math.Max(0, k * 2 - .6f) / 1.4f));
        // A closed outline: 21 points along the outer arc from tail to head at radius r, then 21
        // back along the inner edge. That edge is indented by w·sin(π·v^1.6), so the band is zero
        // at both tips and widest nearer the head.
        Vector2[] Shape(float r, float w)
        {
            var p = new Vector2[42]; var inner = r; const int N = 20;
            for (int i = 0; i <= N; i++)
            {
                float u = i / (float)N, at = Mathf.Lerp(tail, head, u);
                p[i] = centre + r * new Vector2(Mathf.Cos(at), Mathf.Sin(at));
                float v = 1 - u, wt = Mathf.Lerp(tail, head, v);
                p[Spark + i] = centre + (inner - w * Mathf.Sin(Mathf.Pi * Mathf.Pow(v, 1.6f))) * new Vector2(Mathf.Cos(wt), Mathf.Sin(wt));
            }
            return p;
        }
        // Arcs under 0.05 rad are not drawn.
        if (Mathf.Abs(head - tail) < .05f) return;
        // A shade layer one unit out and two thicker, in _edge[1] at 0.9 alpha, then the bright
        // arc over it.
        pen.Polygon(Shape(radius + 1, thick + 2), _edge[Math.Min(1, _edge.Length - 1)] with { A = .9f });
        pen.Polygon(Shape(radius, thick), _edge[^1]);
    }

    /// <summary>The sun on the blade: a sparkle travelling down each rim patch, or round the body when there
    /// are none.</summary>
    private void Shine(PixelPen pen, int frame, Vector2 at, float k)
    {
        if (k is < 0 or > 1) return;
        var box = Sprite.Bounds(frame);
        // PosMod keeps any frame number inside the table.
        var patches = _blades[Mathf.PosMod(frame, _blades.Length)];
        if (patches is { Length: > 0 })
        {
            // Only patches at least 6 px tall sparkle. Each sparkle slides from 30% across at the
            // top to 80% across at the bottom as k goes 0 to 1.
            foreach (var r in patches) if (r.Size.Y >= 6)
                {
                    var p = at + r.Position + new Vector2(r.Size.X * (.3f + .5f * k), r.Size.Y * k);
                    var q = p.Floor();
                    // Size 5·sin(πk), largest at k = 0.5 and never below 2.
                    int bright = Math.Max(2, (int)(5 * Mathf.Sin(Mathf.Pi * k)));
                    pen.Sparkle(q, bright, Colors.White, _edge[^1]);
                }
            return;
        }
        // Without patches, one sparkle runs over the upper half of an ellipse about the body, from
        // 1.1π to 1.9π. Its radii are 0.48 of the box width and 0.45 of its height.
        float angle = Mathf.Lerp(1.1f * Mathf.Pi, 1.9f * Mathf.Pi, k);
        var centre = at + box.GetCenter(); var head = (centre + new Vector2(Mathf.Cos(angle) * box.Size.X * .48f, Mathf.Sin(angle) * box.Size.Y * K)).Floor();
        int mote = Math.Max(2, (int)(5 * Mathf.Sin(Mathf.Pi * k)));
        pen.Sparkle(head, mote, Colors.White, _edge[^1]);
    }

    /// <summary>A dark side-on rival with a rim light: two legs, one arm back, a head with crest and fin. The
    /// upper body leans back with <paramref name="rear"/>, and the front arm lifts when it is past 0.3.</summary>
    private static void SideRival(PixelPen pen, Vector2 feet, float s, int step, float hop = 0, float rear = 0)
    {
        // step parity picks one of two leg and arm poses.
        bool to = step % 2 == 0;
        var hip = feet + new Vector2(0, -12 * s - hop);
        int gauge = Math.Max(1, (int)Mathf.Round(3.2f * s)), thin = Math.Max(1, (int)Mathf.Round(2.2f * s));
        // Upper-body lean: up to 6·s back and 2·s down at rear 1.
        var lean = new Vector2(-6 * rear, rear * 2);
        // Drawn twice: a Rim copy one pixel right and up, then the dark body over it, leaving a
        // lit rim on the upper right.
        foreach (var (shift, colour) in new[] { (new Vector2(1, -1), Rim), (Vector2.Zero, Rival) })
        {
            // P ignores the lean. Q adds lean·(-y/30), so higher points lean more; the head at y
            // -24 moves 0.8 of the lean.
            Vector2 P(float x, float y) => (hip + shift + new Vector2(x, y) * s).Floor();
            Vector2 Q(float x, float y) => (hip + shift + (new Vector2(x, y) + lean * (-y / 30)) * s).Floor();
            pen.Line(P(-2, 0), P(to ? -9 : 4, 11), colour, gauge);
            pen.Line(P(2, 0), P(to ? 6 : -6, to ? 9 : 11), colour, gauge);
            pen.Line(P(-8, -5), P(-17, to ? -9 : -6), colour, gauge);
            pen.Oval(P(0, -8), new Vector2(10, 8) * s, colour);
            pen.Oval(Q(7, -16), new Vector2(6, 7) * s, colour);
            pen.Disc(Q(10, -24), 6.5f * s, colour);
            // the crest and the fin, swept back into the lean
            pen.Polygon([Q(6, -28), Q(4, -38), Q(11, -30)], colour);
            pen.Polygon([Q(15, -26), Q(22, -22), Q(15, -19)], colour);
            // The arm swings up toward the head once rear passes 0.3.
            pen.Line(Q(8, -13), rear > Glint ? Q(15, -24) : Q(to ? 15 : 12, to ? -8 : -5), colour, thin);
        }
        // the eye
        pen.Dot((hip + (new Vector2(13, -25) + lean * 5 / 6) * s).Floor(), EyeShine, Math.Max(1, (int)Mathf.Round(s)));
    }

    /// <summary>A dark dragonfly with two pairs of pale beating wings.</summary>
    private static void Dragonfly(PixelPen pen, Vector2 at, float s, float t)
    {
        // A wing is a diamond from the root, widest at 0.45 of its length with half-width 1.3·s.
        void Blade(Vector2 root, float angle, float length)
        {
            var d = Vector2.Right.Rotated(angle);
            var n = d.Orthogonal() * CutAt * s;
            pen.Polygon([root, root + d * length * K + n, root + d * length, root + d * length * K - n], Wing with { A = .75f });
        }
        // Wings flip between two angles on each step of a 24 per second count.
        at = at.Floor(); bool beat = SignatureArt.Step(t, 24) % 2 == 0;
        // Two roots 1.5·s either side, each with a forewing and a hind wing.
        foreach (float sign in new[] { 1.5f, -1.5f }) { float a = beat ? -2f : -2.6f; Blade(at + new Vector2(sign * s, -s), a + (sign < 0 ? -.25f : 0), 11 * s); Blade(at + new Vector2(sign * s, -s), beat ? -1.1f : -.5f, 11 * s); }
        int w = Math.Max(1, (int)Mathf.Round(1.4f * s));
        pen.Line(at + new Vector2(-15 * s, s), at + new Vector2(-2 * s, 0), Fly, w);
        pen.Oval(at + new Vector2(1 * s, 0), new Vector2(3 * s, 2 * s), Fly); pen.Disc(at + new Vector2(5 * s, -.5f * s), 1.8f * s, Fly);
    }

    /// <summary>
    /// Draws the close shot from t alone, back to front: forest, scrolling ground, trunks,
    /// dragonfly, rival and racer, then foreground reeds, crescent and the cut flash.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        int width = _v1.X + 2, height = _v1.Y + 2;
        // Scroll in pixels, Track1 design units a second. The forest moves at 0.1 of it, trunks at
        // 0.45, streaks by row depth and reeds at 1.6.
        float shift = C(Track1) * t;
        c.DrawTexture(_back1, new Vector2(-Mathf.Round(shift * .1f), 0), null);
        // the ground under the horizon, row by row, the lane surface in mud, with drifting streaks
        int horizon = (int)C(0, Horizon1).Y;
        float lane = C(0, Lane1).Y;
        // The mud band runs from 6 above the lane line to 14 below it.
        int surfTop = (int)(lane - C(6)), surfEnd = (int)(lane + C(14));
        for (int y = horizon + 1; y < height; y++)
        {
            // Depth factor: 0.2 near the horizon, 1 at the lane line and above 1 below it; it
            // scales streak speed and width.
            float near = Math.Max(.2f, (y - horizon) / Math.Max(1f, lane - horizon));
            bool onLane = y >= surfTop && y < surfEnd; var sky = onLane ? Mud : Moss;
            // The row just above the mud band is darkened as its edge.
            pen.Box(new Rect2(0, y, width, 1), y == surfTop - 1 ? MossDark : sky);
            float relief = width + C(40);
            // fizz counts rows in design units, so the streak pattern is the same at either scale.
            int fizz = (int)((y - horizon) / Math.Max(1f, C(1)));
            for (int n = 0; n < 7; n++)
            {
                // Streak slots whose hash is under 0.4 are left empty.
                if (SpeedFx.Hash(fizz, n + 40) < .4f) continue;
                // Wraps over width + C(40), starting C(20) left of the view, so streaks enter and
                // leave out of sight.
                float bx = Mathf.PosMod(SpeedFx.Hash(fizz, n) * relief - shift * near, relief) - C(20);
                float w = Mathf.Max(1, Mathf.Round(C(1 + 1.5f * SpeedFx.Hash(n, fizz + 7)) * (.5f + near))); bool hi = SpeedFx.Hash(fizz + 3, n) > .6f;
                pen.Box(new Rect2(Mathf.Floor(bx), y, w, 1), onLane ? (hi ? MudLit : MudDark) : (hi ? MossLit : MossDark));
            }
        }
        // Eight marks wrap over the width plus C(60). Even ones lie just above the lane line, odd
        // ones 9 below; i % 4 under 2 makes puddles, the rest ruts.
        float mw = width + C(60);
        for (int i = 0; i < 8; i++)
        {
            float y = i % 2 == 0 ? lane - C(1) : lane + C(9), x = Mathf.PosMod(i * C(37) + SpeedFx.Hash(i, 3) * C(20) - shift, mw) - C(30);
            // puddles with the sky's glint in them, and dark ruts
            if (i % 4 < 2) { pen.Oval(new Vector2(Mathf.Floor(x), Mathf.Floor(y)), new Vector2(C(8), Math.Max(1, C(1.4f))), MudDark); pen.Oval(new Vector2(Mathf.Floor(x), Mathf.Floor(y)), new Vector2(C(6.5f), Math.Max(1, C(.8f))), SignatureArt.Mix(Water, Haze, .6f)); pen.Box(new Rect2(Mathf.Floor(x - C(3)), Mathf.Floor(y), Mathf.Round(C(3)), 1), SignatureArt.Mix(Haze, Sun, .5f)); }
            else pen.Box(new Rect2(Mathf.Floor(x - C(9)), Mathf.Floor(y), Mathf.Round(C(18)), Math.Max(1, Mathf.Round(C(1)))), MudDark);
        }

        // the near trunks with their roots
        for (int copy = -1; copy < 4; copy++)
        {
            // Cycles the three trunk textures.
            var bake = _near1[Mathf.PosMod(copy, _near1.Length)];
            // Copies 58 design units apart wrap on four spacings and scroll at 0.45.
            float left = Mathf.Floor(Mathf.PosMod(copy * C(58) - shift * .45f, C(58) * 4) - C(30));
            c.DrawTexture(bake, new Vector2(left, 0), null);
            float bw = bake.GetWidth();
            // A dark root on the left, a lit one on the right, at the horizon.
            pen.Polygon([new(left, horizon - C(6)), new(left - C(5), horizon + C(2)), new(left + C(3), horizon + 1)], Trunk);
            pen.Polygon([new(left + bw, horizon - C(6)), new(left + bw + C(5), horizon + C(2)), new(left + bw - C(3), horizon + 1)], BarkLit);
        }
        // Crosses the view at 56 design units a second, bobbing 4 up and down.
        Dragonfly(pen, new Vector2(Mathf.PosMod(C(30) + t * C(56), width + C(60)) - C(30), C(0, 18 + 4 * Mathf.Sin(t * 5)).Y), C(1.5f), t);

        // the racer lunges ahead and the rival is knocked back
        int frame = SignatureArt.Step(t, _kind.Fps * (t > Lunge && t < Lunge + .4f ? 2 : 1));
        var box = Sprite.Bounds(frame);
        // lunge's argument reaches 1 0.16 s after Lunge. It carries the feet from HomeX1 to
        // AheadX1 and Inside1 lower on screen.
        float lunge = SignatureArt.EaseOut((t - Lunge) / .16f);
        // knock goes 0 to 1 over 0.45 s from 0.04 s after the slash, sliding the rival back up to
        // 22 units.
        float knock = Mathf.Clamp((t - Slash1 - .04f) / .45f, 0, 1);
        var feet = (C(HomeX1 + (AheadX1 - HomeX1) * lunge, Lane1 + Inside1 * lunge) + new Vector2(Mathf.Round(Mathf.Sin(t * 20) * C(.6f)), 0)).Floor();
        int step = SignatureArt.Step(t, 10);
        // rear rises to 1 at 0.2 s after Slash1 and is back to 0 by 0.4 s; it both lifts and leans
        // the rival.
        float rear = Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - Slash1) / .4f, 0, 1));
        SideRival(pen, C(RivalX1 - 22 * SignatureArt.EaseOut(knock), 72) + new Vector2(0, Mathf.Round(Mathf.Sin(t * 18) * C(.5f))), C(1.1f), step, C(4) * rear, rear);
        // Drawing corner that centres the frame's box on the feet and rests its bottom on them.
        var origin = (feet - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        var pivot = origin + box.GetCenter();
        // Three full turns for the rolling kind.
        float spin = 6 * Mathf.Pi * SignatureArt.EaseOut((t - Lunge) / .5f);
        // The blades kind tilts at most 0.2 rad about its feet; the other kind spins about its box
        // centre.
        float turn = _kind.Blades ? .2f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - Lunge) / .4f, 0, 1)) : spin;
        var centre = _kind.Blades ? feet : pivot;
        // After-images from the lunge until 0.82 s, drawn farthest first with alpha 0.4/3, 0.2
        // then 0.4, their spacing shrinking as lunge completes.
        if (t > Lunge && t < .82f)
        {
            for (int i = 3; i >= 1; i--)
            {
                var delta = new Vector2(Mathf.Round(C(14) * i * (1 - lunge * .6f)), -Mathf.Round(C(2) * i * (1 - lunge)));
                Sprite.DrawTurned(c, frame, origin - delta, (i % 2 == 0 ? _trail2 : _trail) with { A = .4f / i }, turn - (_kind.Blades ? 0 : .6f * i), centre - delta, true);
            }
        }
        // Rim copy one pixel right and up, then the sprite, then a faint warm-dark tint over it.
        Sprite.DrawTurned(c, frame, origin + new Vector2(1, -1), Rim with { A = .8f }, turn, centre + new Vector2(1, -1), true);
        Sprite.DrawTurned(c, frame, origin, Colors.White, turn, centre, false);
        Sprite.DrawTurned(c, frame, origin, SignatureArt.Rgb(60, 30, 20) with { A = .18f }, turn, centre, true);
        if (t < Lunge)
        {
            // A glint on the body from 0.2 to 0.3 s, higher up for the blades kind, then Shine
            // from 0.3 to 0.5 s.
            float glint = t - .2f;
            if (glint >= 0 && glint < .1f)
                pen.Sparkle((origin + new Vector2(box.Position.X + box.Size.X * .72f, box.Position.Y + box.Size.Y * (_kind.Blades ? .2f : .45f))).Floor(), 3, Colors.White, Rim);
            Shine(pen, frame, origin, (t - .3f) / .2f);
        }
        else if (!_kind.Blades && t < 1.02f)
        {
            // flecks thrown back off the rolling shell
            for (int i = 0; i < 6; i++)
            {
                // Each fleck loops every 1/7 s, offset by i/6, flying back and up on a parabola
                // while it fades.
                float u = Mathf.PosMod(t * 7 + i / 6f, 1f);
                var from = new Vector2(pivot.X - box.Size.X * .2f, feet.Y - 1);
                var p = (from + new Vector2(-u * C(26), -u * C(14) * (1 + i % 3) + u * u * C(18))).Floor();
                pen.Dot(p, (i % 2 == 0 ? Colors.White : _edge[^1]) with { A = 1 - u }, Math.Max(1, (int)Mathf.Round(C(1))));
            }
        }

        // the foreground reeds, cut as the blade passes
        float cutLine = _kind.Blades ? lane + C(8) - box.Size.Y * .5f : height - C(5);
        // The cut line lies at the crescent's centre for the blades kind and near the bottom edge
        // for the other. The crescent, radius 0.62 of the frame height, sweeps -120° to 60° over
        // 0.24 s, starting 0.04 s before Slash1.
        if (_kind.Blades)
            Crescent(pen, new Vector2(feet.X, lane + C(8) - box.Size.Y * .5f), box.Size.Y * .62f, Mathf.DegToRad(-120), Mathf.DegToRad(60), Mathf.Max(3, box.Size.Y * .1f), (t - Slash1 + .04f) / .24f);
        float gap = C(Track1);
        for (int i = 0; i < 4; i++)
        {
            // Four reeds wrap over four gaps at 1.6 times the scroll, passing in front of
            // everything else.
            float x = Mathf.PosMod(i * gap + C(20) - shift * 1.6f, gap * 4) - C(24);
            // Cuts sweep left to right: a reed at the left edge is struck 0.02 s after Slash1, one
            // at the right edge 0.06 s later, one mid-screen 0.03 s later.
            float strikeAt = Slash1 + .02f + Mathf.Clamp(x / width, 0, 1) * .06f;
            float since = t - strikeAt;
            // Feet sit below the bottom edge, keeping the base out of view.
            var foot = new Vector2(Mathf.Floor(x), height + C(4));
            float tall = C(130);
            if (since < 0)
            {
                Horsetail(pen, foot, tall, C(1.6f), i, true);
                continue;
            }
            // Height above the foot where the cut line crosses the reed.
            float cut = foot.Y - cutLine;
            // The blades kind's head tips only 0.4 rad, jumps aside, then drops C(100) over 0.5 s;
            // the other kind's tips 1.3 rad and barely slides.
            if (_kind.Blades)
                Horsetail(pen, foot, tall, C(1.6f), i, true, cut, .4f * SignatureArt.EaseIn(since / .5f),
                    new Vector2(C(10) * SignatureArt.EaseOut(since / .12f) + C(10) * SignatureArt.EaseIn(since / .5f), C(100) * SignatureArt.EaseIn(since / .5f)));
            else
                Horsetail(pen, foot, tall, C(1.6f), i, true, cut, 1.3f * SignatureArt.EaseIn(since / .5f), new Vector2(C(4) * SignatureArt.EaseOut(since / .12f), 0));
            // A strike spark at the cut for 0.18 s, fading out.
            if (since < .18f)
                StrikeSheet.Draw(c, Spark, new Vector2(foot.X, Mathf.Floor(cutLine)), 48, false, 0, 96, Colors.White with { A = 1 - since / .18f });
        }
        // the cut line flashes across the whole shot
        float flash = t - Slash1 - .02f;
        // The flash line sweeps across the width in 0.05 s and fades over 0.12 s.
        if (flash >= 0 && flash < .12f)
            pen.Box(new Rect2(0, Mathf.Floor(cutLine), width * SignatureArt.EaseOut(flash / .05f), Math.Max(1, Mathf.Round(C(1)))), _edge[^1] with { A = Bright(1 - flash / .12f) });
    }

    /// <summary>
    /// Thresholds 0 to 15 indexed by (y &amp; 3)·4 + (x &amp; 3); a pixel is painted when its
    /// coverage times 16 exceeds its entry.
    /// </summary>
    private static readonly int[] Dither = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    /// <summary>
    /// Pans from 104 to 160 over 2.35 s after StageFrom, rounded to whole pixels.
    /// </summary>
    private static float Cam(float t) => Mathf.Round(Mathf.Lerp(CamFrom, CamTo, SignatureArt.EaseBoth((t - StageFrom) / 2.35f)));

    /// <summary>A point on the track: a straight run before 0, then round the far half of the ring, then a
    /// straight run back.</summary>
    private static Vector2 Track(float u, float lane)
    {
        // lane shifts the radius: positive lanes lie outside the centre lane, negative inside.
        float radius = R + lane;
        // Before u = 0, the left straight at x = Cx - radius, on the near side of the centre.
        if (u < 0) return new Vector2(Cx - radius, Cz + u);
        // The angle uses R, not the lane's radius, so u is distance along the centre lane. u 41.73
        // gives about 2.62 rad and 211.33 about 0.5 rad.
        float angle = Mathf.Pi - u / R;
        // Past the arc's end (u above π·R, about 251.3) comes the right straight, running back
        // toward the viewer.
        if (angle < 0) return new Vector2(Cx + radius, Cz + angle * R);
        return new Vector2(Cx + radius * Mathf.Cos(angle), Cz + radius * Mathf.Sin(angle));
    }

    /// <summary>
    /// 97.73 at CutAt, so the racer Behind it sits at 41.73, exactly where the charge begins.
    /// </summary>
    private static float RivalU(float t) => 97.72743f + Pace * (t - CutAt);

    /// <summary>The racer trails the rival, charges straight across to the outer lane, then runs on and away.</summary>
    private static Vector2 RacerAt(float t)
    {
        // Before the charge the racer follows the rival on lane 0.
        if (t < CutAt) return Track(RivalU(t) - Behind, 0);
        var from = Track(41.72743f, 0);
        var to = Track(211.32742f, -LaneGap);
        // A straight line across the infield over 0.44 s, from about (230.7, 39.8) to (358.8,
        // 32.1).
        if (t < LandAt) return from.Lerp(to, (t - CutAt) / (LandAt - CutAt));
        float exit = Math.Max(0, t - ExitFrom);
        // Runs on the lane 13 inside at After units a second, with linear and squared terms added
        // once t passes ExitFrom; 0.1 s after ExitFrom they add 18.
        return Track(211.32742f + After * (t - LandAt) + 120 * exit + 600 * exit * exit, -LaneGap);
    }

    private void DrawRacer(CanvasItem c, PixelPen pen, Vector2 feet, float t)
    {
        bool charge = t >= CutAt && t < LandAt;
        // Faster animation during the charge.
        int frame = SignatureArt.Step(t, _kind.Fps * (charge ? 2.2f : 1.2f));
        var box = Sprite.Bounds(frame);
        feet = feet.Floor();
        var origin = (feet - new Vector2(box.GetCenter().X, box.End.Y)).Floor();
        var pivot = origin + box.GetCenter();
        float ease = Mathf.Clamp((t - CutAt) / (LandAt - CutAt), 0, 1);
        // The rolling kind makes two full turns over the charge and the blades kind holds a 0.15
        // rad tilt; outside the charge neither turns.
        float turn = charge ? _kind.Blades ? .15f : 4 * MathF.PI * ease : 0;
        var centre = _kind.Blades ? feet : pivot;
        // Trails show during the charge and once the exit begins.
        if (charge || t >= ExitFrom)
        {
            // after-images along the way just travelled
            var behind = RacerAt(t - .05f); var gained = Ground(RacerAt(t)) - Ground(behind);
            // Spacing is the screen distance covered in the last 0.05 s, times 0.9·i.
            for (int i = 3; i >= 1; i--)
            { var delta = gained * i * .9f; var p = delta.Floor(); Sprite.DrawTurned(c, frame, origin - p, (i % 2 == 0 ? _trail2 : _trail) with { A = .42f / i }, turn - (_kind.Blades ? 0 : .5f * i), centre - p, true); }
        }
        Sprite.DrawTurned(c, frame, origin + new Vector2(1, -1), Rim with { A = .85f }, turn, centre + new Vector2(1, -1), true);
        Sprite.DrawTurned(c, frame, origin, Colors.White, turn, centre, false);
        Sprite.DrawTurned(c, frame, origin, SignatureArt.Rgb(60, 30, 20) with { A = .16f }, turn, centre, true);
        // Shine runs from 0.05 to 0.3 s after landing; before the charge its k is negative and
        // nothing is drawn.
        if (!charge) Shine(pen, frame, origin, (t - LandAt - .05f) / .25f);
        if (charge && !_kind.Blades)
        {
            // flecks thrown back from the rolling shell
            for (int i = 0; i < 5; i++)
            {
                // Each fleck loops every 1/6 s, offset by i/5.
                float u = Mathf.PosMod(t * 6 + i * .2f, 1f);
                var delta = feet + new Vector2(-box.Size.X * .3f - u * 14, -1 - u * 8 * (1 + i % 2) + u * u * 6); var p = delta.Floor();
                pen.Dot(p, (i % 2 == 0 ? Colors.White : _edge[^1]) with { A = 1 - u }, 1);
            }
        }
    }

    /// <summary>
    /// The stage view never shakes.
    /// </summary>
    public override Vector2I StageView(float t) => Vector2I.Zero;
    /// <summary>
    /// Slides the card in from screen.X + 50 to the left over 0.12 s from CardFrom, and out the
    /// same way over 0.16 s from ExitFrom.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen) => new(Snap(-(screen.X + 50) * (1 - SignatureArt.EaseOut((t - CardFrom) / .12f)) - (screen.X + 50) * SignatureArt.EaseIn((t - ExitFrom) / .16f)), 0);
    /// <summary>
    /// Draws the stage from t: the forest and ground, trunks, then stalks, rivals and the racer
    /// sorted far to near, then ferns and a dragonfly on top.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c); var o = (Vector2)_o2;
        float cam = Cam(t);
        // Ground point to screen, less the camera.
        Vector2 Place(Vector2 g) => o + Ground(g) - new Vector2(cam, 0);
        // the far forest, then the ground
        c.DrawTexture(_back2, new Vector2(-Mathf.Round((cam - CamFrom) * .3f), 0), null);
        // The ground moves one-for-one with the camera, the forest above at 0.3.
        c.DrawTexture(_ground2, new Vector2(-Mathf.Round(cam - CamFrom), _groundFrom), null);
        // the trunks standing on the ground, with roots and a shadow
        for (int i = 0; i < 4; i++)
        {
            // Four trunks at fixed ground points.
            var p = Place(new(134 + i * 96 + i % 2 * 22, 124 + i % 3 * 8)).Floor();
            var bake = _near2[i % _near2.Length]; int bw = bake.GetWidth(); var left = p.X - bw / 2;
            // Crops the texture to end two rows below the foot.
            c.DrawTextureRectRegion(bake, new Rect2(left, -2, bw, p.Y + 2), new Rect2(0, 0, bw, p.Y + 2));
            pen.Polygon([new(left + 1, p.Y - 6), new(left - 7, p.Y + 3), new(left + 4, p.Y + 1)], Trunk);
            pen.Polygon([new(left + bw - 1, p.Y - 6), new(left + bw + 7, p.Y + 3), new(left + bw - 4, p.Y + 1)], Bark);
            pen.Box(new(left, p.Y + 2, bw, 5), Trunk with { A = .45f });
        }
        // every stalk near the charge's line is cut when the racer passes it
        var racerFrom = Track(41.72743f, 0);
        var racerTo = Track(211.32742f, -LaneGap);
        float cutHeight = _kind.Blades ? 22 : 2;
        // stage holds (depth, draw) pairs so everything on the ground paints far to near.
        var lead = racerTo - racerFrom; var stage = new List<(float Z, Action Draw)>();
        for (int i = 0; i < _stalks.Length; i++)
        {
            var (at, height, seed) = _stalks[i];
            // along is the projection onto the charge segment, 0 at its start and 1 at its end;
            // across is the distance from its line.
            float along = (at - racerFrom).Dot(lead) / lead.LengthSquared(), across = Mathf.Abs((at - racerFrom).Cross(lead.Normalized()));
            // A stalk within the segment and under 8 from the line is struck as the racer reaches
            // it: along 0.5 gives 1.3 + 0.5·0.44 = 1.52 s. All others get float.MaxValue and never
            // fall.
            float struckAt = along is >= 0 and <= 1 && across < 8 ? CutAt + along * (LandAt - CutAt) : float.MaxValue;
            float since = t - struckAt; var foot = Place(at).Floor();
            if (since < 0)
            {
                stage.Add((at.Y, () => Horsetail(pen, foot, height, 1.25f, seed)));
                continue;
            }
            // Even stalks fall one way, odd the other; fall eases 0 to 1 over 0.4 s.
            int side = i % 2 == 0 ? 1 : -1; float fall = SignatureArt.EaseIn(Mathf.Clamp(since / .4f, 0, 1));
            // the cut head tilts and slides off to one side; a few mud grains fly once it has fallen
            stage.Add((at.Y, () =>
            {
                // The head tilts up to 1.5 rad, slides 7 or 1 units right, and drops 0.85 of the
                // cut height.
                Horsetail(pen, foot, height, 1.25f, seed, cut: cutHeight, tilt: side * 1.5f * fall,
                    slide: new Vector2(side * 3 + 4, cutHeight * .85f) * fall);
                var mouth = foot - new Vector2(0, cutHeight);
                // The blades kind adds a short crescent 16 above the cut, lasting 0.2 s.
                if (_kind.Blades) Crescent(pen, mouth + new Vector2(0, -16), 18, Mathf.DegToRad(165), Mathf.DegToRad(15), 4, since / .2f);
                if (since < .16f)
                    StrikeSheet.Draw(c, Spark, mouth, 48, false, 0, 96, Colors.White with { A = 1 - since / .16f });
                // Mud grains fly for 0.35 s once the head has finished falling.
                var u = since - .4f;
                if (u is >= 0 and < .35f)
                    for (int j = 0; j < 5; j++) pen.Dot((foot + new Vector2(side * (12 + j * 8), -1 - u * 14 * (j % 2 + 1))).Floor(), MudLit with { A = .85f * (1 - u / .35f) }, 2);
            }));
        }
        // the rivals on the track
        int step = SignatureArt.Step(t, 10);
        // Three rivals: one 50 ahead on the lane 13 outside, the lead on lane 0, and one 156
        // behind. st offsets each one's gait and bob.
        foreach (var (u, lane, st) in new[] { (RivalU(t) + 50, LaneGap, 1), (RivalU(t), 0f, 0), (RivalU(t) - Behind - 100, 0f, 2) })
        {
            var feet = Place(Track(u, lane)) + new Vector2(0, Mathf.Round(Mathf.Sin(t * 18 + st) * 1));
            var step0 = step + st;
            stage.Add((Track(u, lane).Y, () => SideRival(pen, feet, 1, step0)));
        }

        var racer = RacerAt(t);
        // Just under the racer's depth, so after sorting it draws over anything at the same depth.
        stage.Add((racer.Y - .5f, () => DrawRacer(c, pen, Place(racer), t)));
        // Largest depth first, so nearer items cover farther ones.
        stage.Sort((a, b) => b.Z.CompareTo(a.Z));
        foreach (var (_, act) in stage) act();

        // ferns along the bottom edge
        for (int i = 0; i < 9; i++)
        {
            // Nine fern clumps wrap over 423 px at 1.3 times the pan, in front of the ground.
            float x = o.X + Mathf.PosMod(i * 47 - (cam - CamFrom) * 1.3f, 423) - 40;
            var baseAt = new Vector2(Mathf.Floor(x), _height2 + 2);
            for (int bladeAt = -2; bladeAt <= 2; bladeAt++)
            {
                // Five blades per clump: the middle one reaches 26 up, the outer two 14.
                var tip = baseAt + new Vector2(bladeAt * 9, -14 - (2 - Math.Abs(bladeAt)) * 6);
                pen.Line(baseAt, tip.Floor(), Fern, 2);
                // Four leaflet pairs along each blade, every other right leaflet lit.
                for (int j = 1; j < 5; j++)
                {
                    var q = baseAt.Lerp(tip, j / 5f);
                    pen.Line(q.Floor(), (q + new Vector2(4, 2 - j * .3f)).Floor(), j % 2 == 0 ? FernLit : Fern, 1);
                    pen.Line(q.Floor(), (q + new Vector2(-4, 2 - j * .3f)).Floor(), Fern, 1);
                }
            }
        }
        // a dragonfly passing over
        Dragonfly(pen, o + new Vector2(Mathf.PosMod(40 + (t - StageFrom) * 60, 400) - 40, 26 + 5 * Mathf.Sin(t * 4)), 1f, t);
    }
}
