/*
 * Draws a two-shot cutaway for Horsea or Seadra. The close shot is underwater: the figure spins
 * while a funnel of water comes down to it. The stage shot is a river where a whirlpool drags pads
 * and rivals around before the racer shoots off. Load accepts only those two species and caches
 * measurements of the sprite. Bake must run before either paint method: it renders the static
 * backdrops into textures and places the pads from a fixed seed. PaintClose and PaintStage then
 * redraw each frame from the time t and this stored state, and shared time constants keep the
 * sound cues, whirl strength, spin and launch in step.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Whirlpool cutaway for Horsea and Seadra. The close shot looks up from the
/// river bed while a funnel rises under the figure; the stage shot shows a
/// whirlpool on a lily-pad river that drags the rivals round before the
/// racer shoots away.
/// </summary>
public sealed class WhirlpoolScene : CutawayScene
{
    /// <summary>
    /// Times on the same clock as the t passed to the paint methods: the eye glints at Glint, the
    /// close-shot spin starts at SpinFrom, and the funnel grows from FunnelFrom over FunnelFor.
    /// Several of these values are also reused below as plain factors, such as FunnelFor as a pad
    /// base size and stem pull, and Glint as a vertical flattening.
    /// </summary>
    private const float FullSeconds = 3.4f;
    private const float Glint = 0.22f;
    private const float SpinFrom = 0.34f;
    private const float FunnelFrom = 0.46f, FunnelFor = 0.45f;
    /// <summary>
    /// Stage timeline: the whirl starts at Stir and reaches full strength at Grown, the racer
    /// launches at Launch, and rivals that have finished circling drift off from just after Ebb.
    /// </summary>
    private const float Stir = 1.16f, Grown = 1.62f, Launch = 2.2f, Ebb = 2.55f;

    /// <summary>
    /// Stage rows in world units. Bank is the far bank where the water begins; it also bounds a
    /// water band and is the zero of the depth scale. The lanes are the rows of the rivals and the
    /// racer, HomeX is the racer's start column and the whirl's centre, and Squash is the
    /// height-to-width ratio of the whirl's ellipse.
    /// </summary>
    private const int Bank = 62;
    private const int FarLane = 98;
    private const int Lane = 110;
    private const int NearLane = 122;
    private const float HomeX = 128;
    private const float Squash = 0.28f;

    /// <summary>
    /// Tile widths of the repeating close-shot strip, the stage water strip and the tree strip; the
    /// scrolling loops use them as wrap periods.
    /// </summary>
    private const int Period1 = 96, Period2 = 128, TreePeriod = 160;
    private const int Birds = 6;

    // Cached sprite facts
    private bool _big;
    /// <summary>
    /// Eye centre in sprite-local pixels of frame 0, found in Load.
    /// </summary>
    private Vector2 _eye;
    /// <summary>
    /// _top and _bottom span all frames; _waterline is 56% of the way down frame 0's bounds and
    /// _midX is its centre column, both used to seat the racer in the water.
    /// </summary>
    private int _bottom, _top, _waterline; float _midX;
    /// <summary>
    /// Commonest and lightest sprite colours, used for the spinning rings in both shots.
    /// </summary>
    private Color _body, _light;

    /// <summary>
    /// _v1 is the close-shot size from CloseCells and _o2 the stage origin from LayoutAt, both set
    /// in Bake; _width2 and _height2 are the stage texture size, four pixels larger than the cell
    /// count.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;
    /// <summary>
    /// Textures baked once in Bake and tiled or placed by the paint methods; suffix 1 is the close
    /// shot and 2 the stage.
    /// </summary>
    private ImageTexture _under1, _sky2, _trees2, _bridge2, _water2, _irises2;

    protected override bool Load()
    {
        string s = Species;
        // Fails for any other species, and also when the status sheet has no Sheet, since dizzy
        // rivals draw from it.
        if (s != "horsea" && s != "seadra") return false;
        if (StatusSheet.Sheet == null) return false;
        _big = Species == "seadra";
        int n = Sprite.Count;
        // _top starts at int.MaxValue so the first frame's top replaces it; _bottom starts from
        // its default 0, and the max then runs over all frame bottoms.
        _top = int.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var r = Sprite.Bounds(i);
            _bottom = Math.Max(_bottom, (int)r.End.Y);
            _top = Math.Min(_top, (int)r.Position.Y);
        }
        // The centre and waterline come from frame 0 only; for bounds starting at y=10 with height
        // 50, _waterline is 10+28=38.
        var b = Sprite.Bounds(0);
        _midX = b.GetCenter().X;
        _waterline = (int)(b.Position.Y + b.Size.Y * 0.56f);
        _body = Sprite.Commonest;
        _light = Sprite.Lightest;

        // The eye: the almost-white pixels in the upper part of the sprite.
        HashSet<uint> ok = new();
        for (int y = (int)b.Position.Y; y < (int)b.End.Y; y++)
            for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
            {
                var c = Sprite.ColorAt(0, x, y);
                if (c.HasValue && c.Value.V > 0.9f && c.Value.S < 0.1f)
                    ok.Add((uint)(c.Value.R8 << 16 | c.Value.G8 << 8 | c.Value.B8));
            }
        // The search rectangle spans the full sprite width and the top 60% of frame 0's bounds. If
        // the first result is a Rect2, its centre is the eye; otherwise a point 60% across and 25%
        // down the bounds is used instead.
        var blob = Sprite.Find(ok, new Rect2I(0, (int)b.Position.Y, Sprite.Size.X,
            (int)(b.Size.Y * 0.6f)), true);
        _eye = blob[0] is Rect2 e ? e.GetCenter()
            : new Vector2(b.Position.X + b.Size.X * 0.6f, b.Position.Y + b.Size.Y * 0.25f);
        return true;
    }

    public override int CloseTexel => 8;
    public override Color NameEdge => SignatureArt.Rgb(30, 70, Period1);
    /// <summary>
    /// Sound and cry cues on the same timeline as the drawing; Glint, SpinFrom, Stir and Launch tie
    /// sounds to the moments that drive the visuals. Each read builds a new array.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.04f, "DUN_Dive", 0.35f),
        CutawayCue.Sound(Glint, "DUN_Focus_Energy", FunnelFor),
        CutawayCue.Sound(SpinFrom, "DUN_Gyro_Ball", 0.55f),
        CutawayCue.Sound(0.56f, "DUN_Waterfall", FunnelFor),
        CutawayCue.Cry(0.62f, 0.85f),
        CutawayCue.Sound(Stir, "DUN_Surf", 0.6f),
        CutawayCue.Sound(1.46f, "DUN_Rain_Dance", 0.4f),
        CutawayCue.Sound(1.6f, "DUN_Confused", 0.4f),
        CutawayCue.Sound(Launch, "DUN_Aqua_Tail", 0.6f),
        CutawayCue.Sound(2.25f, "DUN_Speed_Up", FunnelFor),
        CutawayCue.Sound(2.6f, "DUN_Confused", 0.35f),
        CutawayCue.Sound(ExitFrom, "DUN_Dive", 0.4f),
    };

    // Pads seen from below in the close shot: X and half width.
    private static readonly (int X, int H)[] PadsBelow =
        { (10, 9), (36, 7), (58, 11), (83, 6) };

    // The pads on the stage river: world spot, size, flower (0 none, 1 pink, 2 white).
    private (Vector2 World, float Size, int Flower)[] _pads = Array.Empty<(Vector2, float, int)>();

    /// <summary>
    /// Must run before either paint method. It sizes both shots from the cell count, bakes every
    /// static texture and places the pads; calling it again rebuilds all of them for a new size.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4; _height2 = cells.Y + 4;

        var c = _o2;
        // The close strip is v1Water rows tall and its bottom ten rows are mud, so with _v1.Y=60
        // the texture is 62 tall and the mud starts at row 52.
        int v1Water = _v1.Y + 2;
        int MudTop = v1Water - 10;

        // Under (v1)
        var u = new SignatureArt.Bake(Period1, v1Water);
        // The gradient fills the water above the mud; the column loop then overwrites the top
        // three rows and adds the stems and mud.
        u.Gradient(0, MudTop, UnderStops);
        // Per column: a surface blend, then stems in columns where x%13==5 or x%29==17, then mud.
        // Each stem jogs one pixel sideways every nine rows and is tinted by the gradient stop at
        // its depth, index y*5/MudTop capped at 4; with MudTop 50, row 30 uses stop 3.
        for (int x = 0; x < Period1; x++)
        {
            // Blends the surface colour into the first water stop over three rows, with mix
            // factors 0, 1/3 and 2/3.
            for (int y = 0; y < 3; y++) u.Put(x, y, SignatureArt.Mix(Surface, UnderStops[0], y / 3f));
            // stems climb from the mud and break the surface
            if (x % 13 == 5 || x % 29 == 17)
                for (int y = 4; y < MudTop; y++)
                    u.Put(x + (y / 9 % 2), y, SignatureArt.Mix(StemFar, UnderStops[Math.Min(4, y * 5 / MudTop)], 0.55f));
            for (int y = MudTop; y < v1Water; y++)
            {
                var r = SpeedFx.Hash(x, y * 7 + 3);
                // The top mud row is always lit; below it a per-pixel hash gives about 20% dark
                // and 12% lit speckles.
                u.Put(x, y, y == MudTop ? MudLit : (r < 0.2f ? MudDark : r > 0.88f ? MudLit : Mud));
            }
        }
        // Pads seen from below: a dark ellipse with a darker rim and a
        // glint of surface beside it.
        foreach (var pd in PadsBelow)
        {
            // A rim oval four rows deep, then an inner oval one pixel narrower on each side and a
            // row shorter, leaving a dark edge.
            u.Oval(pd.X - pd.H, 0, pd.X + pd.H, 4, PadUnderRim);
            u.Oval(pd.X - pd.H + 1, 0, pd.X + pd.H - 1, 3, PadUnder);
            // Three surface pixels on row 1 near the pad's right end, wrapped into the tile; for
            // pad (10, 9) these are columns 16 to 18.
            for (int i = -1; i <= 1; i++)
                u.Put(Mathf.PosMod(pd.X + pd.H - 2 + i, Period1), 1, Surface);
        }
        // silt dashes on the mud
        foreach (int x in new[] { 22, 50, 71, 90 }) u.Oval(x - 3, MudTop - 2, x + 3, MudTop + 1, MudLit);
        _under1 = u.Texture();

        // Row of the far bank in stage texture coordinates; the sky, trees and bridge all end at
        // or around it.
        int surfU = c.Y + Bank;
        // Sky (v2)
        var sk = new SignatureArt.Bake(_width2, surfU + 1);
        // The sky stops fill down to 14 rows above the bank, then the last stop fades into Haze at
        // the bank.
        sk.Gradient(0, surfU - 14, SkyStops);
        sk.Gradient(surfU - 14, surfU + 1, new[] { SkyStops[^1], Haze });
        _sky2 = sk.Texture();

        // Trees and willows along the far bank (v2)
        var tr = new SignatureArt.Bake(TreePeriod, surfU + 1);
        // Trees are baked one tile wide and scrolled in PaintStage.
        Trees(tr, surfU);
        _trees2 = tr.Texture();

        // Bridge (v2), with room below the bank for its reflection
        var br = new SignatureArt.Bake(200, surfU + 40);
        // The bridge texture runs 40 rows past the bank so that the mirrored pass has room.
        BridgeArt(br, surfU);
        _bridge2 = br.Texture();

        // Water from the bank to the frame (v2)
        var wt = new SignatureArt.Bake(Period2, _height2 - surfU);
        // The height covers only the water below the bank, so PaintStage draws this texture
        // starting at the bank row.
        WaterArt(wt);
        _water2 = wt.Texture();
        // Irises where the water is shallow
        var ir = new SignatureArt.Bake(220, 40);
        // Irises are baked 220 wide and 40 tall and tiled along the bottom edge of the stage.
        IrisArt(ir);
        _irises2 = ir.Texture();

        // Pads, more of them toward the near side, growing with nearness,
        // and none right on the racer's start.
        var rng = new Random(23);
        var list = new List<(Vector2, float, int)>();
        for (int i = 0; i < 70; i++)
        {
            // Rows start at 66, four below the bank. Raising a uniform draw to the power 0.8
            // pushes values up, so more pads land on nearer rows.
            float wy = 66 + ((float)Math.Pow(rng.NextDouble(), 0.8) * (cells.Y - Bank - 2));
            // Columns span -120 to 640, so pads exist beyond both edges as the camera pans.
            float wx = (float)rng.NextDouble() * 760 - 120;
            // Drops candidates within 5 rows and 20 columns of the racer's start, so fewer than 70
            // pads may remain.
            if (Math.Abs(wy - Lane) < 5 && Math.Abs(wx - HomeX) < 20) continue;
            // Size grows with the row: 0.45 at the bank plus 0.95 per 118 rows, so a pad on row
            // 110 gets 0.45+0.386, about 0.84.
            float s = FunnelFor + ((wy - Bank) / 118f) * 0.95f;
            // The flower is picked from nine outcomes: two pink, one white and six with no flower.
            list.Add((new Vector2(wx, wy), s, rng.Next(9) switch { 0 or 1 => 1, 2 => 2, _ => 0 }));
        }
        // Sorted far to near by row; PaintStage sorts again after swirling.
        list.Sort((a, b) => a.Item1.Y.CompareTo(b.Item1.Y));
        _pads = list.ToArray();
    }

    // ---- Bake helpers ----------------------------------------------------

    private static void Trees(SignatureArt.Bake b, int foot)
    {
        // Each column's angle covers one full turn across the tile, and the sine terms use whole
        // multiples of it, so the canopy line meets itself at the wrap.
        for (int x = 0; x < b.Width; x++)
        {
            float a = x / (float)b.Width * Mathf.Tau;
            // The canopy top sits 30 rows above the foot, moved by up to 16 rows either way.
            int top = foot - 30
                - (int)(8 * Mathf.Sin(a * 2 + 0.6f) + 5 * Mathf.Sin(a * 5 + 2) + 3 * Mathf.Sin(a * 9));
            for (int y = top; y < foot; y++)
            {
                // g runs from 0 at the canopy top to just under 1 at the foot; the top 8% is lit,
                // then mid tone, then deep shade below halfway.
                float g = (y - top) / (float)(foot - top);
                Color col = g < 0.08f ? TreeLit : g < 0.5f ? TreeMid : TreeDeep;
                // A hash over 3x3 cells gives blotchy lit patches in the upper 60%.
                if (SpeedFx.Hash(x / 3, y / 3 + 11) > 0.8f && g < 0.6f) col = SignatureArt.Mix(col, TreeLit, 0.5f);
                // The haze weight falls from 0.45 at the top to 0.25 at the foot.
                b.Put(x, y, SignatureArt.Mix(col, Haze, 0.45f - 0.2f * g));
            }
        }
        // Two willows, carried across the wrap
        void DrawWillow(int cx, int half, int depth)
        {
            for (int ux = cx - half; ux <= cx + half; ux++)
            {
                float f = (ux - cx) / (float)half;
                // A parabolic crown: full depth at the centre and 45% of it at the edges. Willow
                // (30, 26, 40) rises 40 rows at column 30 and 18 rows at columns 4 and 56.
                int top = foot - depth + (int)(depth * 0.55f * f * f);
                for (int y = top; y < foot; y++)
                {
                    // Columns past the tile edge are wrapped with PosMod.
                    int x = Mathf.PosMod(ux, b.Width);
                    // Dark, lit and plain leaf pixels from modular patterns give drooping strands.
                    Color col = (ux + y / 7) % 3 == 0 ? WillowDark : (ux * 7 + y) % 11 == 0 ? WillowLit : Willow;
                    if (y < top + 2) col = WillowLit;
                    // The lowest five rows are drawn only in columns whose hash is at least 0.4,
                    // giving a ragged hem.
                    if (y <= foot - 6 || SpeedFx.Hash(ux, 5) >= 0.4f)
                        b.Put(x, y, SignatureArt.Mix(col, Haze, 0.15f));
                }
            }
        }
        DrawWillow(30, 26, 40);
        DrawWillow(112, 30, 44);
    }

    private static void BridgeArt(SignatureArt.Bake b, int foot)
    {
        // The arch spans columns 20 to 180, with f running from -1 to 1. The underside is 4 rows
        // above the foot at the ends and 30 rows above it at column 100.
        float Arch(float x) { float f = ((x - 20) / 160f) * 2 - 1; return foot - 4 - 26 * (1 - f * f); }
        void Put(int x, int y, Color c, bool reflected)
        {
            // Direct drawing is clipped to rows above the foot.
            if (!reflected) { if (y < foot) b.Put(x, y, c); return; }
            // The reflection: every third row, shifted, without the wisteria.
            int Y = 2 * foot - y;
            if (Y <= foot || Y >= b.Height || (Y - foot) % 3 != 0 || c == Wist || c == WistLit || c == WistDark) return;
            b.Put(x + ((Y - foot) / 3 % 2), Y, SignatureArt.Mix(c, WaterFar, 0.6f));
        }
        // Pass 0 draws the bridge above the bank and pass 1 repeats the same geometry as the
        // reflection.
        for (int pass = 0; pass < 2; pass++)
        {
            bool reflect = pass == 1;
            for (int x = 20; x <= 180; x++)
            {
                int a = (int)Arch(x);
                // deck: lit edges, then planks
                int slab = a - 8;
                for (int y = slab; y <= a + 2; y++)
                {
                    // Rows at and under the arch line are the underside, a lit row then dark ones.
                    // The top two rows are the edge, and every 12 columns there is a two-pixel
                    // plank seam. Elsewhere there is sparse dark grain below slab+3, and null
                    // leaves the pixel unpainted.
                    Color? c = y >= a ? (y == a ? BridgeLit : BridgeDark)
                        : y == slab || y == slab + 1 ? (y == slab ? BridgeLit : Bridge)
                        : (x - 20) % 12 is 0 or 1 ? ((x - 20) % 12 == 0 ? BridgeLit : BridgeDark)
                        : (x + y) % 4 != 0 || y <= slab + 3 ? (Color?)null : BridgeDark;
                    if (c != null) Put(x, y, c.Value, reflect);
                }
                // wisteria hanging from the deck
                int parapet = 4 + (int)(10 * SpeedFx.Hash(x / 2, 3)) + (x % 5 == 0 ? 4 : 0);
                for (int y = slab - 1; y < slab + parapet; y++)
                {
                    // Skips about 18% of the pixels; the last two rows of each strand are dark.
                    if (SpeedFx.Hash(x, y) < 0.18f) continue;
                    Color c = y - slab > parapet - 3 ? WistDark : (x + y) % 3 == 0 ? WistLit : Wist;
                    Put(x, y, c, reflect);
                }
            }
            // shadow under the deck
            for (int x = 20; x <= 180; x++)
                for (int y = (int)Arch(x) + 3; y < Math.Min(foot, (int)Arch(x) + 5); y++)
                    Put(x, y, BridgeDark, reflect);
            // stone piers
            foreach (int px in new[] { 24, 174 })
                for (int y = (int)Arch(px); y < foot; y++) for (int i = 0; i < 3; i++)
                        Put(px + i, y, i == 0 ? BridgeLit : BridgeDark, reflect);
        }
    }

    private static void WaterArt(SignatureArt.Bake b)
    {
        int h = b.Height;
        // Far to near, in three bands
        b.Gradient(0, 22, new[] { SignatureArt.Mix(TreeDeep, WaterFar, 0.4f), WaterFar,
            SignatureArt.Mix(WaterFar, WaterMid, 0.5f) });
        b.Gradient(22, 60, new[] { SignatureArt.Mix(WaterFar, WaterMid, 0.5f), WaterMid,
            SignatureArt.Mix(WaterMid, WaterNear, 0.4f) });
        b.Gradient(60, h, new[] { SignatureArt.Mix(WaterMid, WaterNear, 0.4f), WaterNear,
            SignatureArt.Mix(WaterNear, WaterFar, 0.3f) });
        for (int y = 0; y < h; y++)
        {
            // Ripple rows thin out and dashes lengthen toward the viewer, because the hash is
            // taken per run of span columns. Row 0 gets a chance every 3 rows with 2-pixel runs;
            // row 42 gets one every 6 rows with 5-pixel runs.
            int rain = 3 + y / 14;
            int span = 2 + y / 12;
            for (int x = 0; x < b.Width; x++)
            {
                float r = SpeedFx.Hash(x / span, y * 13 + 5);
                // Light dashes go on the first row of each period where the hash exceeds 0.78, and
                // dark ones on the next row where it is under 0.12.
                if (y % rain == 0 && r > 0.78f) b.Put(x, y, Ripple);
                else if (y % rain == 1 && r < 0.12f) b.Put(x, y, RippleDark);
            }
        }
    }

    /// <summary>
    /// Three clumps at columns 16, 96 and 168, each with nine leaves and two flowers, rooted on the
    /// texture's bottom row.
    /// </summary>
    private static void IrisArt(SignatureArt.Bake b)
    {
        // Three clumps of leaves, each with two flowers
        foreach (int cx in new[] { 16, 96, 168 })
        {
            for (int i = 0; i < 9; i++)
            {
                // Leaf i starts at cx+2i-8 and bends by (i-4)*1.6 times a quadratic in height, so
                // the outer leaves curve outward and the middle one stands straight.
                float off = (i - 4) * 1.6f;
                var pts = new List<Vector2>();
                for (int y = 0; y <= 10; y++)
                    pts.Add(new Vector2(cx + i * 2 - 8 + off * y * y / 100f * 3, b.Height - y * (3 + i % 3)));
                b.Line(pts, i % 3 == 0 ? IrisLeafLit : IrisLeaf);
                // A second copy one pixel to the right makes each leaf two pixels wide.
                b.Line(pts.ConvertAll(p => p + new Vector2(1, 0)), IrisLeaf);
            }
            foreach (var (fx, fy) in new[] { (cx - 4, b.Height - 30), (cx + 7, b.Height - 26) })
            {
                // A petal oval, a lit upright petal above it, and a yellow dot.
                b.Oval(fx - 3, fy - 2, fx + 3, fy + 3, Iris);
                b.Oval(fx - 1, fy - 5, fx + 1, fy, IrisLit);
                b.Put(fx, fy + 1, LilyCore);
            }
        }
    }

    // ---- Close path ------------------------------------------------------

    // The spin starts at SpinFrom and keeps speeding up.
    private static float Spin(float t)
    {
        // Zero before SpinFrom, then 30a²+6a radians, so the angular speed 6+60a grows steadily.
        // Half a unit in, a=0.5 gives 7.5+3=10.5 radians.
        float a = Math.Max(0, t - SpinFrom);
        return 30 * a * a + 6 * a;
    }
    /// <summary>
    /// True on the half of each turn where the angle mod 2π exceeds π; PaintClose flips the sprite
    /// on this value, so the figure seems to turn.
    /// </summary>
    private static bool Facing(float t) =>
        t >= SpinFrom && Mathf.PosMod(Spin(t), Mathf.Tau) > Mathf.Pi;

    private float CloseScroll(float t)
    {
        // Pans 26 pixels per unit until t reaches 0.28, with Squash reused as a time, about 7.3
        // pixels in all. For Seadra it then subtracts 14 times an ease-out of (t-0.24)/0.12.
        float s = 26 * Math.Min(t, Squash);
        if (_big) s -= 14 * SignatureArt.EaseOut((t - 0.24f) / 0.12f);
        return s;
    }

    /// <summary>
    /// The close shot reports a fixed (1, 1) view.
    /// </summary>
    public override Vector2I CloseView(float t) => new(1, 1);

    public override void PaintClose(CanvasItem c, float t)
    {
        // Same sizes as the baked strip: the full height surfU, with the mud starting ten rows
        // above it at foot.
        int width = _v1.X + 2, surfU = _v1.Y + 2, foot = surfU - 10;
        var pen = Pen(c);
        float cam = CloseScroll(t);
        // Starts a partial tile to the left, offset by the rounded camera modulo Period1, and
        // repeats until the width is covered, so the strip scrolls left without seams.
        for (float o = -Mathf.PosMod(Mathf.Round(cam), Period1); o < width; o += Period1)
            c.DrawTexture(_under1, new Vector2(o, 0));

        float spin = Spin(t);
        // swirl eases from 0 to 1 over the half unit after SpinFrom and scales every whirl effect
        // below.
        float swirl = SignatureArt.EaseBoth((t - SpinFrom) / 0.50f);
        // The whirl centre sits 46% across, with FunnelFrom reused as a fraction, and high enough
        // that the sprite's full height ends 14 rows above the bottom, four rows above the mud.
        var mid = new Vector2(Mathf.Round(width * FunnelFrom),
            surfU - 14 - (_bottom - _top) / 2f);
        // Before the spin the figure bobs by at most one pixel.
        if (t < SpinFrom) mid += new Vector2(0, Mathf.Round(Mathf.Sin(t * 9) * 1.2f));
        // Shafts of light from the surface
        for (int i = 0; i < 3; i++)
        {
            // wy is a column. Each shaft wraps over width+50 and is shifted 25 to the left, so it
            // enters and leaves off-screen while drifting at 0.4 of the camera speed.
            float wy = Mathf.PosMod(20 + i * 64 - cam * 0.4f + Mathf.Sin(t * 2 + i) * 3, width + 50) - 25;
            pen.Polygon(new[] { new Vector2(wy, 0), new Vector2(wy + 10, 0),
                new Vector2(wy + 30, foot), new Vector2(wy + 16, foot) },
                Surface with { A = 0.14f });
        }
        // The tile index one to the left of the first visible tile; the loop runs far enough right
        // to cover the width plus a margin.
        int g0 = Mathf.FloorToInt(Mathf.Round(cam) / (float)Period1) - 1;
        for (int u = g0; u <= g0 + width / Period1 + 2; u++)
            foreach (var pad in PadsBelow)
            {
                float px = u * Period1 + pad.X - Mathf.Round(cam);
                // Stems more than 20 pixels outside the view are skipped.
                if (px < -20 || px > width + 20) continue;
                // stems near the whirl are pulled toward it
                float sw = swirl * Mathf.Clamp(1 - Math.Abs(px - mid.X) / 90f, 0, 1);
                // Rising stems from the bottom, carried around the whirl
                var seg = new Vector2[9];
                // sw is swirl weighted by closeness to the whirl: 1 at its centre and 0 from 90
                // pixels away. Each stem runs from row 4 to foot in eight segments, and its sway
                // grows up to fourfold with sw. The pull toward mid.X is multiplied by sin(πk/8),
                // which is zero at both ends, so the base and top stay put while the middle bows
                // in.
                for (int k = 0; k <= 8; k++)
                {
                    float y = 4f + (foot - 4) * k / 8f;
                    float swing = 1.5f * Mathf.Sin(t * Launch + pad.X + y * 0.06f) * (1 + 3 * sw)
                        + sw * (mid.X - px) * FunnelFor * Mathf.Sin(Mathf.Pi * k / 8f)
                        * (1 + 0.15f * Mathf.Sin(spin * 0.5f + y * 0.1f));
                    seg[k] = new Vector2(Mathf.Round(px + swing), Mathf.Round(y));
                }
                // Every third segment is lit.
                for (int k = 1; k <= 8; k++)
                    pen.Line(seg[k - 1], seg[k], k % 3 == 0 ? StemLit : Stem, 1);
            }
        // Silt stirred up around the whirl
        if (swirl > 0)
            for (int i = 0; i < 26; i++)
            {
                // Each of 26 grains rises from the mud to the whirl centre about once every 1.1
                // units. Its orbit shrinks from radius 51 to 5 and it fades as it rises; the orbit
                // is flattened by Glint reused as a factor.
                float y = Mathf.PosMod((t - SpinFrom) * 0.9f + i / 26f, 1);
                float r = (1 - y) * 46 + 5;
                float a = spin * FunnelFor + i * 2.4f;
                var p = new Vector2(mid.X + r * Mathf.Cos(a),
                    Mathf.Lerp(foot, mid.Y, y) + r * Glint * Mathf.Sin(a));
                pen.Dot(p.Floor(), Silt with { A = swirl * (1 - y) * 0.9f }, i % 4 == 0 ? 2 : 1);
            }

        // Frame index for this time; the same frame sets both the funnel's bottom and the sprite
        // drawn.
        int face = SignatureArt.Step(t, 14f);
        // Top-left corner chosen so the midpoint of all frames' vertical extent lands on mid.
        var at = (mid - new Vector2(Sprite.Size.X / 2f, (_bottom + _top) / 2f)).Floor();
        // The funnel rises from the surface down to the figure
        float depth = (at.Y + Sprite.Bounds(face).Position.Y - 2) * SignatureArt.EaseOut((t - FunnelFrom) / FunnelFor);
        // The funnel grows from the surface down to two rows above the frame's top, eased over
        // FunnelFor from FunnelFrom; nothing is drawn until it exceeds a pixel.
        if (depth > 1) DrawFunnel(pen, mid.X, depth, _big ? 22 : 18, spin);
        // A swimmer's shadow on the surface, pulled toward the funnel
        float pullK = SignatureArt.EaseIn((t - FunnelFrom) / 0.55f);
        // The shadow slides from 82% across to 22 pixels right of the whirl as pullK eases in over
        // 0.55 from FunnelFrom. It wobbles 8 pixels with the spin and sinks from row 9 to row 13;
        // once pullK passes 0.3 it faces left for half of each slower cycle.
        var far = new Vector2(Mathf.Round(Mathf.Lerp(width * 0.82f, mid.X + 22, pullK)
            + 8 * Mathf.Sin(spin * 0.5f) * pullK), 9 + Mathf.Round(4 * pullK));
        DrawSwimmerBelow(pen, far, t, pullK > 0.3f && Mathf.PosMod(spin * 0.5f, Mathf.Tau) > Mathf.Pi);

        // Bubbles circling the figure, behind and in front
        var ring = new Vector2((Sprite.Size.X * 0.32f + 6) * Math.Min(1f, swirl * 1.4f), 5);
        // Ten bubbles on a flat ellipse round mid. Those with sin(a)>0 lie below the centre and
        // count as the front set. The back set is drawn before the sprite and the front set after
        // it, which gives the orbit depth. The ellipse reaches its full width of
        // Sprite.Size.X*0.32+6 once swirl passes about 0.71.
        void Bubbles(bool front)
        {
            if (swirl <= 0) return;
            for (int i = 0; i < 10; i++)
            {
                float a = spin * 0.55f + i * Mathf.Tau / 10;
                if ((Mathf.Sin(a) > 0) != front) continue;
                var p = mid + new Vector2(ring.X * Mathf.Cos(a),
                    ring.Y * Mathf.Sin(a) + (i % 3 - 1) * 6);
                pen.Ring(p.Floor(), i % 2 == 0 ? 1.5f : 1, Bubble with { A = swirl });
            }
        }
        Bubbles(false);
        for (int i = 0; i < 8; i++)
        {
            // Eight loose bubbles rise at 18 to 28 pixels per unit, wrapping within rows 4 to
            // foot, and drift at 0.6 of the camera speed.
            float py = Mathf.PosMod(SpeedFx.Hash(i, 9) * surfU - t * (18 + 10 * SpeedFx.Hash(i, 4)), foot - 4) + 4;
            float px = Mathf.PosMod(SpeedFx.Hash(i, 2) * width - cam * 0.6f, width);
            pen.Ring(new Vector2(px, py).Floor(), 1, Bubble with { A = 0.7f }, 1);
        }

        int direct = face;
        bool flip = Facing(t);
        // Rings of the body's colours around it as it spins
        if (swirl > 0.4f)
        {
            // Two rings in the body's commonest and lightest colours, the second two rows lower,
            // fade in with swirl once it passes 0.4.
            var er = new Vector2(Sprite.Size.X * 0.3f + 2, (_bottom - _top) * 0.32f);
            pen.Ring(mid.Floor(), er, _body with { A = 0.5f * swirl }, 1, -1);
            pen.Ring((mid + new Vector2(0, 2)).Floor(), er, _light with { A = 0.45f * swirl }, 1, 1);
        }
        // A faint mirrored copy while it spins fast
        if (swirl > 0.5f) Sprite.Draw(c, direct, at, new Color(1, 1, 1, 0.35f), flip: !flip);
        // Above swirl 0.5, a 35% ghost with the opposite flip is drawn first, so both facings show
        // at once during the fast spin.
        Sprite.Draw(c, direct, at, Colors.White, flip: flip);
        Bubbles(true);
        // The eye glints
        var sweep = (t - Glint) / 0.10f;
        // The glint lasts 0.1 from Glint: a size-4 sparkle for the first half and size 2 after,
        // one pixel up and right of the eye found in Load.
        if (sweep >= 0 && sweep < 1)
            pen.Sparkle((at + _eye + new Vector2(1, -1)).Floor(),
                sweep < 0.5f ? 4 : 2, Colors.White, Colors.White);
    }

    private static void DrawFunnel(PixelPen pen, float x, float depth, float half, float spin)
    {
        // One row per pixel from the surface at row 0 down to depth; k is the fraction of the way
        // down.
        for (int i = 0; i < (int)depth; i++)
        {
            float k = i / depth;
            float ang = spin * 0.7f + i * 0.2f;
            // The half width narrows with k as 1.5+half*(1-k)²*(1-0.3k). With half 18 at k=0.5
            // that is 1.5+18*0.25*0.85, about 5.3, and only 1.5 at the tip.
            float half2 = 1.5f + half * (1 - k) * (1 - k) * (1 - 0.3f * k);
            // The sway grows with depth to at most 2 pixels.
            float sway = Mathf.Sin(ang) * 2 * k;
            int x1 = Mathf.RoundToInt(x + sway - half2);
            int x2 = Mathf.RoundToInt(x + sway + half2);
            for (int px = x1; px <= x2; px++)
            {
                // fx is the pixel's position across the row, from -1 to 1, and asin maps it to an
                // angle on a cylinder so the stripes crowd toward the edges. The stripe pattern
                // repeats every π, is lit for the first 45% of each period, and scrolls with the
                // spin.
                float fx = Mathf.Clamp(((px + 0.5f) - x - sway) / half2, -1f, 1);
                Color col = Mathf.PosMod(Mathf.Asin(fx) * 1.6f + i * 0.35f - spin * 0.8f, Mathf.Pi)
                    < Mathf.Tau * 0.225f ? FunnelLit : FunnelDim;
                // Edge pixels get a fixed outline colour; the outer 20% on each side is blended
                // toward a paler green.
                if (px == x1 || px == x2) col = SignatureArt.Rgb(70, 112, 96);
                else if (Math.Abs(fx) > 0.8f) col = SignatureArt.Mix(col, SignatureArt.Rgb(96, 140, 120), 0.6f);
                pen.Dot(new Vector2(px, i), col);
            }
        }
        for (int i = 0; i < 6; i++)
        {
            // Six bubbles cycle from 0.6 to 1.1 of the depth, so some sit below the tip, and they
            // sway 3 pixels with the spin.
            float off = Mathf.PosMod(spin * 0.12f + i / 6f, 1);
            pen.Ring(new Vector2(x + Mathf.Sin(spin + i) * 3, depth * (0.6f + 0.5f * off)).Floor(),
                1, Bubble);
        }
    }

    /// <summary>
    /// Draws a swimmer's silhouette twice: first in the surface colour one row up, then in the dark
    /// colour, which leaves a light top edge. f mirrors every offset when left is set, and step
    /// alternates the kick of the two rear limbs.
    /// </summary>
    private static void DrawSwimmerBelow(PixelPen pen, Vector2 at, float t, bool left)
    {
        float f = left ? -1 : 1;
        Color below = SignatureArt.Rgb(34, 56, 46);
        int step = SignatureArt.Step(t, 10f) % 2;
        foreach (var part in new[] { (new Vector2(0, -1), Surface), (Vector2.Zero, below) })
        {
            var p = at + part.Item1;
            pen.Oval(p, new Vector2(12, 4), part.Item2);
            pen.Disc(p + new Vector2(f * 12, -1), 4, part.Item2);
            for (int i = 0; i < 2; i++)
            {
                var hip = p + new Vector2(-f * 9, 2);
                var mid = hip + new Vector2(-f * 4, 4 + (i + step) % 2 * 3);
                pen.Line(hip.Floor(), mid.Floor(), part.Item2, 2);
                pen.Line(mid.Floor(), (mid + new Vector2(-f * 4, 3 - (i + step) % 2 * 2)).Floor(), part.Item2, 2);
            }
            pen.Line((p + new Vector2(f * 6, 2)).Floor(),
                (p + new Vector2(f * 17, 5 + step * 2)).Floor(), part.Item2, 2);
        }
    }

    // ---- Stage path ------------------------------------------------------

    private float Radius => _big ? 92 : 72;

    /// <summary>
    /// Whirl strength is 0 before Stir. From Stir until Launch it is an ease-out over Grown-Stir;
    /// after Launch it is 1 minus an ease-in over 0.8.
    /// </summary>
    private static float Strength(float t) =>
        t < Stir ? 0 : t < Launch ? SignatureArt.EaseOut((t - Stir) / (Grown - Stir))
        : 1 - SignatureArt.EaseIn((t - Launch) / 0.80f);

    // How far the whirl has turned; after the launch it keeps its rate and
    // slows to a stop over 1.2 s.
    private static float Turned(float t)
    {
        // The angle before launch is 4.2w+3w² for w units since Stir, with w clamped at Launch; at
        // Launch w=1.04, giving about 7.61 radians.
        float w = Math.Clamp(t, Stir, Launch) - Stir;
        float spin = 4.2f * w + 3 * w * w;
        if (t <= Launch) return spin;
        // The rate is the derivative 4.2+6w at Launch, 10.44 radians per unit. d-d²/2.4 has slope
        // 1-d/1.2, so the speed falls linearly to zero 1.2 after Launch, adding 0.6*rate (about
        // 6.26 radians). Capping d then holds the angle there.
        float rate = 4.2f + 6 * (Launch - Stir);
        float d = Math.Min(t - Launch, 1.2f);
        return spin + rate * (d - d * d / 2.4f);
    }

    // The racer shoots off at the launch and speeds up again on the exit.
    private static float RacerX(float t)
    {
        // The racer stays at HomeX until Launch, then adds 160d+110d²: half a unit later it is at
        // 128+80+27.5=235.5. After ExitFrom, a further 900 times the squared elapsed time is
        // added.
        float x = HomeX;
        if (t > Launch) { float d = t - Launch; x += 160 * d + 110 * d * d; }
        if (t > ExitFrom) x += 900 * (t - ExitFrom) * (t - ExitFrom);
        return x;
    }
    // The camera follows the racer part way, then pans on during the exit.
    private static float Cam(float t) =>
        0.42f * (Math.Min(RacerX(Math.Min(t, ExitFrom)), RacerX(ExitFrom)) - HomeX)
        + (t > ExitFrom ? 60 * (t - ExitFrom) : 0);
    // Parallax by depth: the nearer the row, the faster it scrolls
    private static float Depth(float y) => 0.5f + 0.5f * (y - Bank) / 48f;

    /// <summary>
    /// Maps a world point to view space without the layout origin: the point is first displaced by
    /// the whirl, then shifted by the camera scaled for its row's depth.
    /// </summary>
    private Vector2 Swirled(Vector2 p, float t, float cam)
    {
        if (t >= Stir)
        {
            // The ellipse's own coords, unsquashed
            var w = new Vector2(p.X - HomeX, (p.Y - Lane) / Squash);
            // Distance on the unsquashed circle; the pull reaches 1.25 Radius, which is 90 for
            // Horsea.
            float d = w.Length();
            // the pull reaches past the whirl's edge, weaker toward the rim
            float K = 1.25f;
            if (d < Radius * K)
            {
                // f is 1 at the centre and 0 at the edge of the reach, and the exponent 0.7 keeps
                // it strong further out; a point at d=45 for Horsea gets f of about 0.62.
                float f = Mathf.Pow(1 - d / (Radius * K), 0.7f);
                float idle = Strength(t);
                // The rotation is the whirl's turned angle times 1.45*f. Before Launch it is
                // scaled by Strength, so it follows the build-up; after Launch the full angle
                // applies, so displaced points stay where the whirl left them.
                float th = Mathf.Atan2(w.Y, w.X) + Turned(t) * 1.45f * f
                    * (t > Launch ? 1 : idle);
                // and the spiral drags it in
                float r = d * (1 - 0.35f * f * Math.Min(1f, (t - Stir) / 0.8f));
                // The radius shrinks by up to 35%*f, phased in over 0.8 after Stir, so the d=45
                // point ends near 45*(1-0.35*0.62), about 35.3; y is then squashed back.
                p = new Vector2(HomeX + r * Mathf.Cos(th), Lane + r * Mathf.Sin(th) * Squash);
            }
        }
        // Depth scales the camera shift by row: 0.5 at the bank (62), 1.0 at Lane (110) and 1.5 at
        // row 158, so nearer rows scroll faster.
        return new Vector2(p.X - cam * Depth(p.Y), p.Y);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        // cam is 0.42 of the racer's distance from HomeX, frozen at its ExitFrom value, plus 60
        // per unit after ExitFrom; at Launch+0.5, before the exit, that is 0.42*107.5, about 45
        // pixels.
        float cam = Cam(t);

        c.DrawTexture(_sky2, Vector2.Zero);
        // trees travel at a fifth of the camera's speed
        for (float x = -Mathf.PosMod(Mathf.Round(cam * 0.2f), TreePeriod); x < _width2; x += TreePeriod)
            c.DrawTexture(_trees2, new Vector2(x, 0));

        // Water in three bands, each scrolling faster the nearer it is
        int waterTop = o.Y + Bank;
        // Rows 0 to 30 of the water texture scroll at 0.6 of the camera, rows 30 to 62 at 1.0 and
        // the rest at 1.4. Each band copies texture rows to the same rows below the bank on
        // screen, clamped to the texture height, and is skipped if empty.
        foreach (var (from, to, rate) in new[] { (0, 30, 0.6f), (30, Bank, 1f), (Bank, _height2 - waterTop, 1.4f) })
        {
            int end = Math.Min(to, _height2 - waterTop);
            if (end <= from) continue;
            for (float x = -Mathf.PosMod(Mathf.Round(cam * rate), Period2); x < _width2; x += Period2)
                c.DrawTextureRectRegion(_water2, new Rect2(x, waterTop + from, Period2, end - from),
                    new Rect2(0, from, Period2, end - from));
        }
        // The bridge sits 104 pixels right of the origin and scrolls at 0.45 of the camera.
        c.DrawTexture(_bridge2, new Vector2(Mathf.Round(o.X + 104 - cam * 0.45f), 0));

        float strength = Strength(t);
        float turned = Turned(t);
        // The whirl's screen centre uses the full camera shift, the same as Depth gives at Lane.
        // Its drawn radius starts at 15% of Radius at Stir and reaches full size about 0.28 later.
        var eye = new Vector2(o.X + HomeX - cam, o.Y + Lane);
        if (strength > 0)
            DrawWhirl(pen, eye, Radius * Math.Min(1f, (t - Stir) / (Grown - Stir) * 1.4f + 0.15f), strength, turned, t);

        // Pads, rivals and the racer, drawn far to near
        var draws = new List<(float Y, Action Draw)>();
        // Each pad is placed, culled if more than 20 pixels beyond either edge, and queued with
        // its screen row as the sort key.
        foreach (var (world, size, flower) in _pads)
        {
            Vector2 p = Swirled(world, t, cam) + new Vector2(o.X, o.Y);
            if (p.X < -20 || p.X > _width2 + 20) continue;
            // The angle from the swirled point 4 units to the right back to the pad itself. It is
            // π when the water is still, so the notch faces left, and it turns as the flow carries
            // the pad.
            float turn = Swirled(world + new Vector2(4, 0), t, cam).AngleToPoint(Swirled(world, t, cam));
            draws.Add((p.Y, () => DrawPad(pen, p.Floor(), size, flower, turn)));
        }
        foreach (var rival in Rivals())
        {
            var (p, dizzy, flail) = RivalAt(rival, t, cam);
            draws.Add((p.Y, () => DrawSwimmer(c, pen, p.Floor(), t, rival.Seed, flail, dizzy)));
        }
        // The racer's key is half a row past Lane, so it draws over anything on its own row.
        draws.Add((o.Y + Lane + 0.5f, () => DrawRacer(c, pen, t, cam)));
        // Sorting by screen row draws far items first so nearer ones cover them.
        draws.Sort((a, b) => a.Y.CompareTo(b.Y));
        foreach (var d in draws) d.Draw();

        // Two dragonflies over the water
        for (int i = 0; i < 2; i++)
        {
            // Two dragonflies on sine paths at 0.9 of the camera speed; both flap on the same
            // 24-step cadence.
            float ph = t * (0.9f + i * 0.3f) + i * 1.7f;
            var fly = new Vector2(o.X + 60 + i * 150 + 40 * Mathf.Sin(ph * 1.3f) + 14 * Mathf.Sin(ph * 5.1f) - cam * 0.9f,
                o.Y + Bank + 8 + i * 10 + 6 * Mathf.Sin(ph * 2.3f));
            pen.Line(fly.Floor(), (fly + new Vector2(5, 0)).Floor(), Fly, 1);
            bool up = SignatureArt.Step(t, 24f) % 2 == 0;
            pen.Line((fly + new Vector2(2, 0)).Floor(), (fly + new Vector2(1, up ? -2 : 1)).Floor(), Ripple, 1);
            pen.Line((fly + new Vector2(3, 0)).Floor(), (fly + new Vector2(4, up ? -2 : 1)).Floor(), Ripple, 1);
        }
        // Irises in front of everything
        for (float x = -Mathf.PosMod(Mathf.Round(cam * 1.6f), 220); x < _width2; x += 220)
            c.DrawTexture(_irises2, new Vector2(x, _height2 - 40));
    }

    private static void DrawWhirl(PixelPen pen, Vector2 eye, float r, float s, float turned, float t)
    {
        // Floors the centre so every shape lands on whole pixels.
        eye = eye.Floor();
        const float sq = Squash;
        // Three nested flattened ovals, each smaller one a row lower and darker, make the bowl;
        // all alphas follow strength s.
        pen.Oval(eye, new Vector2(r, r * sq), WhirlMid with { A = 0.8f * s });
        pen.Oval(eye + new Vector2(0, 1), new Vector2(r * 0.66f, r * 0.66f * sq),
            SignatureArt.Mix(WhirlMid, WhirlDeep, 0.6f) with { A = 0.9f * s });
        pen.Oval(eye + new Vector2(0, 2), new Vector2(r * 0.36f, r * 0.36f * sq), WhirlDeep with { A = s });
        // broken foam on the rim
        for (int i = 0; i < 40; i++)
        {
            // Forty rim segments of 0.12 radians rotate at 0.7 of the turned angle. The hash is
            // per index, so the same roughly 30% stay missing and the gaps travel round.
            float a = turned * 0.7f + i * Mathf.Tau / 40;
            if (SpeedFx.Hash(i, 3) < 0.3f) continue;
            var from = eye + new Vector2(r * Mathf.Cos(a), r * sq * Mathf.Sin(a));
            var to = eye + new Vector2(r * Mathf.Cos(a + 0.12f), r * sq * Mathf.Sin(a + 0.12f));
            pen.Line(from.Floor(), to.Floor(), Foam with { A = s }, 2);
        }
        // short streaks, the inner ones turning faster
        for (int i = 0; i < 26; i++)
        {
            // Each streak has a fixed radius of 0.25 to 0.95 of r. Its angular factor 1.6-rr/r
            // makes inner streaks turn faster (about 1.35 against 0.65), and inner ones sit up to
            // 1.5 rows lower.
            float rr = r * (0.25f + 0.7f * SpeedFx.Hash(i, 17));
            Vector2 P(float a) => eye + new Vector2(rr * Mathf.Cos(a), rr * sq * Mathf.Sin(a) + (1 - rr / r) * 2);
            float a0 = turned * (1.6f - rr / r) + SpeedFx.Hash(i, 19) * Mathf.Tau;
            float len = 0.35f + 0.3f * SpeedFx.Hash(i, 23);
            pen.Line(P(a0).Floor(), P(a0 + len * 0.5f).Floor(), FoamDim with { A = 0.8f * s }, 1);
            pen.Line(P(a0 + len * 0.5f).Floor(), P(a0 + len).Floor(), FoamDim with { A = 0.8f * s }, 1);
        }
        // three spiral arms into the eye
        for (int arm = 0; arm < 3; arm++)
        {
            Vector2? last = null;
            for (int k = 0; k <= 32; k++)
            {
                // Three arms 120° apart, 33 points each, wind 5 radians inward from r to 0.16r
                // while dropping 2 rows. The outer half is two pixels thick, and six of every
                // eight segments use bright foam.
                float f = k / 32f;
                float rad = r * (1 - 0.84f * f);
                float a = turned + arm * Mathf.Tau / 3 + f * 5;
                var p = (eye + new Vector2(rad * Mathf.Cos(a), rad * Mathf.Sin(a) * sq + f * 2)).Floor();
                if (last.HasValue)
                    pen.Line(last.Value, p, (k % 8 < 6 ? Foam : FoamDim) with { A = s }, f < 0.5f ? 2 : 1);
                last = p;
            }
        }
        // the eye and its lip
        float b = r * 0.15f + 3;
        // The eye's half width is 0.15r+3, which is 13.8 for r=72; the lip rings sit one pixel
        // outside it.
        pen.Oval(eye + new Vector2(0, 2), new Vector2(b, b * sq + 1), WhirlEye with { A = s });
        pen.Ring(eye + new Vector2(0, 2), new Vector2(b + 1, b * sq + 2), WhirlLip with { A = s }, 1, -1);
        pen.Ring(eye + new Vector2(0, 2), new Vector2(b + 1, b * sq + 2), FoamDim with { A = s }, 1, 1);
        // spray thrown off the rim
        for (int i = 0; i < 16; i++)
        {
            // Each of 16 drops repeats every 0.625 units. It moves out 8 pixels and arcs up to 10
            // rows at mid-flight while fading.
            float y = Mathf.PosMod(t * 1.6f + i / 16f, 1);
            float a = turned * 0.8f + i * 0.4f;
            var p = (eye + new Vector2((r + 2 + 8 * y) * Mathf.Cos(a),
                (r + 2) * sq * Mathf.Sin(a) - 10 * y * (1 - y) * 4)).Floor();
            pen.Dot(p, Foam with { A = s * (1 - y) }, i % 4 == 0 ? 2 : 1);
        }
    }

    private static void DrawPad(PixelPen pen, Vector2 at, float size, int flower, float turn)
    {
        // Half extents are 7 by 2.3 times size; a darker copy one row lower forms the shadow.
        var half = new Vector2(7 * size, 2.3f * size);
        pen.Oval(at + new Vector2(0, 1), half, PadDark);
        // The leaf with its notch, turned with the water
        var pts = new List<Vector2>();
        for (int k = 0; k <= 14; k++)
        {
            // Fifteen rim points from turn+0.42 round to turn+2π-0.42, plus the centre, make a fan
            // that leaves a 0.84-radian notch centred on turn.
            float a = turn + 0.42f + k / 14f * (Mathf.Tau - 0.84f);
            pts.Add(at + new Vector2(half.X * Mathf.Cos(a), half.Y * Mathf.Sin(a)));
        }
        pts.Add(at);
        pen.Polygon(pts.ToArray(), Pad);
        pen.Line((at + new Vector2(-half.X * 0.5f, -half.Y * 0.5f)).Floor(),
            (at + new Vector2(half.X * 0.2f, -half.Y * 0.6f)).Floor(), PadLit, 1);
        if (flower == 0) return;
        var color = flower == 1 ? LilyPink : LilyWhite;
        var p = (at + new Vector2(-half.X * 0.25f, -1)).Floor();
        // Flowers on pads larger than 0.9 are wider. There are three petal strokes, the middle one
        // pale and one row taller, then a yellow core dot.
        int n = size > 0.9f ? 3 : 2;
        pen.Oval(p, new Vector2(n + 0.5f, 1.5f), SignatureArt.Mix(color, PadDark, 0.25f));
        for (int i = -1; i <= 1; i++)
            pen.Line(p + new Vector2(i * n, 0), p + new Vector2(i * (n - 1), -1 - (i == 0 ? n : n - 1)),
                i == 0 ? LilyPale : color, 1);
        pen.Dot(p + new Vector2(0, -1), LilyCore, 1);
    }

    // ---- Stage-only figures ----------------------------------------------

    // The rivals' start spots, the angle they end at on the rim, and a seed.
    private IEnumerable<(Vector2 World, float Angle, int Seed)> Rivals()
    {
        yield return (new Vector2(174, FarLane), 3.926991f, 1);
        yield return (new Vector2(94, NearLane), 2.1991148f, 2);
        // Only Seadra gets the third rival.
        if (_big) yield return (new Vector2(198, 128), 2.984513f, 3);
    }

    // A rival drifts, is drawn in toward the eye, then flung out to the rim dizzy.
    private (Vector2 At, bool Dizzy, bool Flail) RivalAt((Vector2 World, float Angle, int Seed) rival, float t, float cam)
    {
        var o = _o2;
        // Before the whirl takes it, a rival drifts right at 14 per unit from the stage start.
        var start = rival.World + new Vector2(14 * (t - StageFrom), 0);
        var eye = new Vector2(HomeX, Lane);
        // Start angle and distance on the unsquashed circle about the whirl centre.
        var w = new Vector2(start.X - eye.X, (start.Y - eye.Y) / Squash);
        float d = w.Length();
        float from = Mathf.Atan2(w.Y, w.X);
        // k eases from 0 to 1 starting at Stir+0.08 over 1.54. While k is at or below 0 the rival
        // just drifts, neither dizzy nor flailing.
        float k = SignatureArt.EaseBoth((t - Stir - 0.08f) / 1.54f);
        if (k <= 0)
            return (new Vector2(o.X + start.X - cam, o.Y + start.Y), false, false);
        // The end angle is advanced by whole turns until it is at least a full turn past the
        // start, so every rival circles more than once.
        float to = rival.Angle + Mathf.Tau;
        while (to - from < Mathf.Tau) to += Mathf.Tau;
        float a = Mathf.Lerp(from, to, k);
        float inner = Radius * 0.42f;
        float outer = Radius * 0.95f;
        // Over the first 60% of k the radius closes to 0.42 Radius; over the rest it eases out to
        // 0.95 Radius, the flung-out rim.
        float r = k < 0.6f ? Mathf.Lerp(d, inner, SignatureArt.EaseOut(k / 0.6f))
            : Mathf.Lerp(inner, outer, SignatureArt.EaseOut((k - 0.6f) / 0.4f));
        var p = eye + new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a) * Squash);
        // Once k reaches 1, the rival drifts left at 6 per unit, counted from Ebb+0.15.
        if (k >= 1) p += new Vector2(-6 * (t - Ebb - 0.15f), 0);
        // The rival flails while being carried and is dizzy only from k=0.98.
        return (new Vector2(o.X + p.X - cam, o.Y + p.Y), k >= 0.98f, k < 0.98f);
    }

    private static void DrawSwimmer(CanvasItem c, PixelPen pen, Vector2 at, float t, int seed, bool flail, bool dizzy)
    {
        // seed offsets the step so the rivals stay out of sync; while flailing, the body turns
        // back and forth on a slower 6-step cadence.
        int step = SignatureArt.Step(t, 8f) + seed;
        bool back = flail && Mathf.PosMod(SignatureArt.Step(t, 6f) + seed, 2) == 0;
        float s = back ? -1 : 1;
        // V scales offsets by 1.3 and mirrors x when the rival faces back.
        Vector2 V(float x, float y) => new(x * 1.3f * s, y * 1.3f);
        float bob = Mathf.Round(Mathf.Sin(t * 6 + seed) * 0.8f);
        var head = at + V(4, -8) + new Vector2(0, bob);
        pen.Ring(at + new Vector2(0, 1), new Vector2(14, 3), Ripple with { A = 0.85f }, 1, 0);
        // Two passes, rim colour one row up and then body colour, leave a light top edge.
        foreach (var (off, col) in new[] { (new Vector2(0, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            pen.Oval(at + off + V(-2, -2) + new Vector2(0, bob), new Vector2(8, 3.5f) * 1.3f, col);
            pen.Disc(head + off, 5.85f, col);
            pen.Oval(head + off + V(4, 1), new Vector2(2.5f, 2) * 1.3f, col);
            pen.Polygon(new[] { head + off + V(-3, -3), head + off + V(-5, -9), head + off + V(1, -4) }, col);
            if (flail)
            {
                // Flailing raises both arms and flaps them with step; otherwise one arm alternates
                // between reaching forward and raised.
                for (int m = -1; m <= 1; m += 2)
                    pen.Line((at + off + new Vector2(m * 5, -5 + bob)).Floor(),
                        (at + off + new Vector2(m * (11 + step % 2 * 2), -17 + step % 2 * 4)).Floor(), col, 2);
            }
            else
            {
                var hand = step % 2 == 0 ? V(15, -9) : V(4, -16);
                pen.Line((at + off + V(1, -5) + new Vector2(0, bob)).Floor(), (at + off + hand).Floor(), col, 2);
            }
        }
        var eye = (head + V(2, -1)).Floor();
        // Dizzy rivals get crossed eyes and a status-sheet frame cycling through 6 to 8 above the
        // head.
        if (dizzy)
        {
            pen.Line(eye + new Vector2(-1, -1), eye + new Vector2(1, 1), Colors.White, 1);
            pen.Line(eye + new Vector2(-1, 1), eye + new Vector2(1, -1), Colors.White, 1);
            StatusSheet.Draw(c, 6 + SignatureArt.Step(t, 8f) % 3, (head + new Vector2(0, -10)).Floor(), 48, false, 0, 96);
        }
        else
        {
            pen.Dot(eye, Colors.White, 1);
        }
        // A splash dot shows on one of every three steps, which one chosen by the seed.
        if (SignatureArt.Step(t, 6f) % 3 == seed % 3)
            pen.Dot((at + V(flail ? -10 : 13, -4 - step % 2)).Floor(), Foam, 2);
    }

    private void DrawRacer(CanvasItem c, PixelPen pen, float t, float cam)
    {
        var o = _o2;
        float x = RacerX(t);
        float strength = Strength(t);
        bool spinning = t >= Stir && t < Launch;
        // While spinning, the lift rises to 5 pixels over 0.4 after Stir; after Launch it drops
        // back to zero over 0.15.
        float lift = spinning ? 5 * SignatureArt.EaseOut((t - Stir) / 0.4f)
            : t < Launch + 0.15f ? 5 * (1 - (t - Launch) / 0.15f) : 0;
        // Before Stir the middle branch above would give a large lift, so it is replaced here by a
        // bob of at most one pixel.
        if (t < Stir) lift = Mathf.Round(Mathf.Sin(t * 7) * 0.7f);
        var at = new Vector2(Mathf.Round(o.X + x - cam), o.Y + Lane);
        // cut is the sprite row at the water; it moves up as the body lifts, so more of the body
        // shows above the surface.
        int cut = _waterline - (int)Mathf.Round(lift);
        // Places frame 0's centre column and waterline row at the racer's water point, raised by
        // the lift.
        var draw = new Vector2(at.X - Mathf.Round(_midX), at.Y - _waterline + Mathf.Round(lift));
        // During the spin the figure faces the other way on half of each cycle of 1.6 times the
        // whirl angle.
        bool flip = spinning && Mathf.PosMod(Turned(t) * 1.6f, Mathf.Tau) > Mathf.Pi;
        int frame = SignatureArt.Step(t, 14f);
        // Horsea leaves an ink cloud where it shot off
        if (!_big && t > Launch)
        {
            // Horsea's ink cloud at the launch spot grows over 0.5, drifts 10 pixels back, and
            // fades from 0.3 after launch.
            float k = Math.Min(1f, (t - Launch) / 0.5f);
            var ink = new Vector2(Mathf.Round(o.X + RacerX(Launch) - cam - 6 - 10 * k), o.Y + Lane - 2);
            pen.Blob(new[] { (ink, new Vector2(5 + 9 * k, 2 + 3 * k)),
                (ink + new Vector2(-6 * k, -2), new Vector2(3 + 6 * k, 2 + 2 * k)) },
                Ink with { A = 0.85f * (1 - SignatureArt.EaseIn((t - Launch - 0.3f) / 0.5f)) });
        }
        // Wake behind it
        if (t > Launch)
            for (int i = 0; i < 10; i++)
            {
                // Wake lines every 9 pixels behind the racer, stopping at the launch point; each
                // pair splays with distance and fades by 0.05 per step.
                float wx = x - 8 - i * 9;
                if (wx < RacerX(Launch)) break;
                float fade = Mathf.Clamp(i * 0.05f, 0, 1);
                pen.Line(new Vector2(o.X + wx - cam - 6, at.Y + 1 - i * 0.4f).Floor(),
                    new Vector2(o.X + wx - cam + 2, at.Y - i * 0.2f).Floor(), Foam with { A = 0.9f - fade }, 1);
                pen.Line(new Vector2(o.X + wx - cam - 6, at.Y + 2 + i * 0.6f).Floor(),
                    new Vector2(o.X + wx - cam + 2, at.Y + 2 + i * 0.3f).Floor(), FoamDim with { A = 0.8f - fade }, 1);
            }
        // A mirrored ghost of the part above cut while the whirl is strong.
        if (spinning && strength > 0.4f)
            Sprite.Draw(c, frame, draw, new Color(1, 1, 1, 0.3f), false, 0, cut, !flip);
        // The two calls split at cut: rows from it down take the translucent Under tint, and rows
        // above it are drawn plain.
        Sprite.Draw(c, frame, draw, Under, false, cut, int.MaxValue, flip);
        Sprite.Draw(c, frame, draw, Colors.White, false, 0, cut, flip);
        // Spinning rings in the body colours, as in the close shot, fade with strength.
        if (spinning && strength > 0.3f)
        {
            float half = Sprite.Bounds(frame).Size.X * 0.45f + 3;
            pen.Ring((at + new Vector2(0, -6)).Floor(), new Vector2(half, 3), _body with { A = 0.6f * strength }, 1, 1);
            pen.Ring((at + new Vector2(0, -9)).Floor(), new Vector2(half - 2, 2), _light with { A = 0.5f * strength }, 1, -1);
        }
        // A foam ring at the waterline is drawn in every frame.
        pen.Ring((at + new Vector2(0, 1)).Floor(), new Vector2(Sprite.Bounds(frame).Size.X * 0.42f + 2, 2), Foam, 1, 1);
        // Splash at the launch
        float splash = (t - Launch) / 0.35f;
        // Fourteen drops for 0.35 after Launch: angles from π+0.25 to π+1.45 send them back and up
        // from the launch point, and 30*splash² pulls them down again.
        if (splash >= 0 && splash < 1)
        {
            var from = new Vector2(Mathf.Round(o.X + RacerX(Launch) - cam), at.Y);
            for (int i = 0; i < 14; i++)
            {
                float a = Mathf.Pi + 0.25f + i / 13f * 1.2f;
                float len = 16 + 14 * SpeedFx.Hash(i, 31);
                var p = (from + new Vector2(Mathf.Cos(a) * len * splash * 1.6f,
                    -Mathf.Sin(a + Mathf.Pi) * len * splash * 1.2f + 30 * splash * splash)).Floor();
                pen.Dot(p, (i % 3 == 0 ? FoamDim : Foam) with { A = 1 - SignatureArt.EaseIn(splash) }, i % 4 == 0 ? 2 : 1);
            }
        }
    }

    public override Vector2I StageView(float t)
    {
        // For the first 0.08 after Launch the view jolts sideways, alternating sign with the
        // parity of the 30-step count; otherwise there is no offset.
        float since = t - Launch;
        if (since >= 0 && since < 0.08f)
            return new Vector2I(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 0);
        return Vector2I.Zero;
    }

    // ---- Palette ---------------------------------------------------------

    private static readonly MoveSheet StatusSheet = new MoveSheet("PRAS-Status");
    private static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(160, 188, 214), SignatureArt.Rgb(188, 206, 218),
        SignatureArt.Rgb(214, 222, 214), SignatureArt.Rgb(234, 230, 208),
    };
    private static readonly Color Haze = SignatureArt.Rgb(228, 228, 212);
    private static readonly Color TreeDeep = SignatureArt.Rgb(62, 88, 68);
    private static readonly Color TreeMid = SignatureArt.Rgb(88, 114, 80);
    private static readonly Color TreeLit = SignatureArt.Rgb(136, 156, 100);
    private static readonly Color WillowDark = SignatureArt.Rgb(92, 120, 66);
    private static readonly Color Willow = SignatureArt.Rgb(128, 156, 84);
    private static readonly Color WillowLit = SignatureArt.Rgb(176, 192, 112);
    private static readonly Color BridgeDark = SignatureArt.Rgb(38, 82, 66);
    private static readonly Color Bridge = SignatureArt.Rgb(64, 124, 98);
    private static readonly Color BridgeLit = SignatureArt.Rgb(118, 176, 134);
    private static readonly Color WistDark = SignatureArt.Rgb(132, 106, 170);
    private static readonly Color Wist = SignatureArt.Rgb(178, 152, 214);
    private static readonly Color WistLit = SignatureArt.Rgb(218, 200, 238);
    private static readonly Color WaterFar = SignatureArt.Rgb(96, 122, 100);
    private static readonly Color WaterMid = SignatureArt.Rgb(152, 176, 172);
    private static readonly Color WaterNear = SignatureArt.Rgb(120, 150, 150);
    private static readonly Color Ripple = SignatureArt.Rgb(208, 222, 214);
    private static readonly Color RippleDark = SignatureArt.Rgb(92, 116, 112);
    private static readonly Color PadDark = SignatureArt.Rgb(54, 90, 56);
    private static readonly Color Pad = SignatureArt.Rgb(84, 128, 68);
    private static readonly Color PadLit = SignatureArt.Rgb(132, 166, 88);
    private static readonly Color LilyPink = SignatureArt.Rgb(236, 158, 186);
    private static readonly Color LilyPale = SignatureArt.Rgb(252, 226, 236);
    private static readonly Color LilyWhite = SignatureArt.Rgb(250, 250, 242);
    private static readonly Color LilyCore = SignatureArt.Rgb(240, 202, 84);
    private static readonly Color IrisLeaf = SignatureArt.Rgb(58, 94, 62);
    private static readonly Color IrisLeafLit = SignatureArt.Rgb(100, 136, 82);
    private static readonly Color Iris = SignatureArt.Rgb(108, 88, 188);
    private static readonly Color IrisLit = SignatureArt.Rgb(162, 142, 230);
    private static readonly Color WhirlDeep = SignatureArt.Rgb(40, 76, 98);
    private static readonly Color WhirlMid = SignatureArt.Rgb(72, 116, 134);
    private static readonly Color WhirlEye = SignatureArt.Rgb(22, 42, 58);
    private static readonly Color WhirlLip = SignatureArt.Rgb(186, 212, 214);
    private static readonly Color Foam = SignatureArt.Rgb(240, 248, 244);
    private static readonly Color FoamDim = SignatureArt.Rgb(184, 210, 210);
    private static readonly Color Rival = SignatureArt.Rgb(58, 70, 80);
    private static readonly Color RivalRim = SignatureArt.Rgb(226, 230, 220);
    private static readonly Color Ink = SignatureArt.Rgb(34, 32, 54);
    private static readonly Color Fly = SignatureArt.Rgb(70, 150, 210);
    private static readonly Color[] UnderStops =
    {
        SignatureArt.Rgb(214, 228, 172), SignatureArt.Rgb(154, 190, 140), SignatureArt.Rgb(98, 146, 112),
        SignatureArt.Rgb(60, 104, 86), SignatureArt.Rgb(40, 74, 64),
    };
    private static readonly Color Surface = SignatureArt.Rgb(236, 242, 200);
    private static readonly Color PadUnder = SignatureArt.Rgb(46, 74, 46);
    private static readonly Color PadUnderRim = SignatureArt.Rgb(30, 52, 34);
    private static readonly Color Stem = SignatureArt.Rgb(94, 132, 72);
    private static readonly Color StemLit = SignatureArt.Rgb(142, 172, 98);
    private static readonly Color StemFar = SignatureArt.Rgb(108, 150, 108);
    private static readonly Color Mud = SignatureArt.Rgb(80, 72, 52);
    private static readonly Color MudDark = SignatureArt.Rgb(58, 52, 38);
    private static readonly Color MudLit = SignatureArt.Rgb(108, 98, 68);
    private static readonly Color Silt = SignatureArt.Rgb(156, 146, 104);
    private static readonly Color Bubble = SignatureArt.Rgb(232, 246, 240);
    private static readonly Color FunnelLit = SignatureArt.Rgb(232, 242, 234);
    private static readonly Color FunnelDim = SignatureArt.Rgb(150, 190, 172);
    /// <summary>
    /// Translucent tint for the racer's part below the water.
    /// </summary>
    private static readonly Color Under = new Color(0.62f, 0.8f, 0.78f, 0.75f);
}
