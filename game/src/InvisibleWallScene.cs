// Downpour at the invisible wall: rain falling as the Ditto moves.
//
// Ditto IS the wall, so what it does shows without it ever stepping into
// frame:
//   1. A rival walks into shot.
//   2. Ditto shifts one way (double team, the first ghost).
//   3. Ditto's palm comes forward against the wall; the rival runs up to it.
//   4. The rival is stopped and thrown back, dazed.
//   5. On the stage, rivals pile up against the wall one after another, and
//      the wall answers each strike at Ditto's hand.
//   6. Ditto releases the wall and the pressed rivals slide away into the rain.
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class InvisibleWallScene : CutawayScene
{
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    private static readonly MoveSheet StatusSheet = new("PRAS-Status");
    private static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["mr-mime"] = new Kind(8, 16),
    };

    // Ordered dither: a region shows a colour's chance this many cells in 16.
    private static readonly int[] Dither =
        { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    // ---- the street: evening after a drizzle, so the wet stone still holds
    // a grey sky and every lit window.
    private static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(122, 128, 150),
        SignatureArt.Rgb(150, 154, 172),
        SignatureArt.Rgb(176, 178, 192),
        SignatureArt.Rgb(196, 196, 204),
    };
    private static readonly Color Stone = SignatureArt.Rgb(206, 196, 172);
    private static readonly Color StoneWet = SignatureArt.Rgb(176, 166, 146);
    private static readonly Color StoneDark = SignatureArt.Rgb(140, 132, 118);   // joint lines
    private static readonly Color Zinc = SignatureArt.Rgb(118, 128, 146);
    private static readonly Color ZincLit = SignatureArt.Rgb(156, 166, 182);
    private static readonly Color ZincDark = SignatureArt.Rgb(86, 94, 110);
    private static readonly Color Pane = SignatureArt.Rgb(64, 72, 88);
    private static readonly Color PaneLit = SignatureArt.Rgb(255, 212, 136);     // window light
    private static readonly Color PaneWarm = SignatureArt.Rgb(236, 168, 92);
    private static readonly Color Iron = SignatureArt.Rgb(40, 42, 50);
    private static readonly Color Chimney = SignatureArt.Rgb(150, 92, 72);
    private static readonly Color Awning = SignatureArt.Rgb(196, 42, 50);
    private static readonly Color AwningDark = SignatureArt.Rgb(150, 28, 40);
    private static readonly Color Canvas = SignatureArt.Rgb(238, 232, 220);
    private static readonly Color Shopfront = SignatureArt.Rgb(36, 70, 58);      // dark green
    private static readonly Color ShopLit = SignatureArt.Rgb(66, 104, 84);
    private static readonly Color Bark = SignatureArt.Rgb(150, 148, 120);        // grey-green tree
    private static readonly Color BarkLight = SignatureArt.Rgb(200, 194, 160);
    private static readonly Color BarkDark = SignatureArt.Rgb(96, 100, 84);
    private static readonly Color Leaf = SignatureArt.Rgb(72, 98, 60);
    private static readonly Color LeafLit = SignatureArt.Rgb(108, 132, 72);
    private static readonly Color LeafGold = SignatureArt.Rgb(184, 150, 64);
    private static readonly Color Cobble = SignatureArt.Rgb(76, 82, 98);         // wet cobbled road
    private static readonly Color CobbleLit = SignatureArt.Rgb(120, 128, 146);
    private static readonly Color CobbleDark = SignatureArt.Rgb(52, 56, 70);
    private static readonly Color Gutter = SignatureArt.Rgb(40, 44, 56);
    private static readonly Color Puddle = SignatureArt.Rgb(116, 124, 146);
    private static readonly Color Kerbstone = SignatureArt.Rgb(150, 150, 150);
    private static readonly Color Lamp = SignatureArt.Rgb(255, 228, 160);
    private static readonly Color LampPost = SignatureArt.Rgb(34, 46, 44);
    private static readonly Color Drop = SignatureArt.Rgb(196, 210, 230);
    private static readonly Color Splash = SignatureArt.Rgb(232, 240, 250);
    // The rival — navy, so they read against the grey stone behind them.
    // Lit from the upper left like everything else.
    private static readonly Color RivalBody = SignatureArt.Rgb(44, 48, 64);
    private static readonly Color RimSky = SignatureArt.Rgb(168, 180, 206);
    private static readonly Color RimWarm = SignatureArt.Rgb(255, 196, 128);
    private static readonly Color EyeShine = SignatureArt.Rgb(250, 240, 220);
    private static readonly Color Glass = SignatureArt.Rgb(210, 230, 246);       // the wall

    // ---- stage
    private const float Hit1 = 0.62f;          // impact on the thrown-back rival
    private const float TurnAway = 0.84f;
    private const float Kerb = 96f;
    private const float Lane = 116f;
    private const float HomeX = 196f;
    private const float Eye = 56f;

    // ---- close
    private const float Kerb1 = 54f;
    private const float Lane1 = 82f;
    private const float HomeX1 = 92f;
    private const float Eye1 = 30f;
    private const float Track1 = 70f;
    private const float Speed = 90f;

    // The timeline.
    private const float Comes = 0.10f;          // he is standing in the road
    private const float Glance = 0.24f;
    private const float Spin = 0.32f;
    private const float Plant = 0.38f;
    private const float Pile1 = 1.38f;
    private const float Pile2 = 1.62f;
    private const float Release = 2.50f;
    private const float Bow = 2.58f;
    private const float Fall = 2.56f;
    private const float FullSeconds = 3.4f;
    private const float WallHigh = 68f;
    // Strike and status sheet frames.
    private const int Bang = 3;
    private const int SmallBang = 4;
    private const int Star = 21;
    private const int Birds = 6;

    private Kind _kind;
    private BattleSprite _backHand;
    private BattleSprite _frontHand;
    private BattleSprite _body;
    private Rect2?[] _back = Array.Empty<Rect2?>();
    private Rect2?[] _front = Array.Empty<Rect2?>();

    protected override bool Load()
    {
        if (!Kinds.TryGetValue(Species, out var kind) || StrikeSheet.Sheet == null || StatusSheet.Sheet == null)
            return false;
        _kind = kind;
        // Close units scale art cells by 8 over the sprite's texel. A texel of 8 draws one art
        // cell per pixel, and a texel of 16 draws half a pixel per cell.
        _k = 8f / kind.Texel;

        // Ditto's hands, pulled off his sheet as bright white patches. The
        // outermost patch on each side of the body is that side's hand.
        var whites = new HashSet<uint>();
        // Frame 0 alone sets which colours count as hand white. Every other frame is searched for
        // those same colours.
        var head = Sprite.Bounds(0);
        for (var y = (int)head.Position.Y; y < (int)head.End.Y; y++)
            for (var x = (int)head.Position.X; x < (int)head.End.X; x++)
                if (Sprite.ColorAt(0, x, y) is { } col && col.V > 0.78f && col.S < 0.1f)
                    whites.Add(((uint)col.R8 << 16) | ((uint)col.G8 << 8) | (uint)col.B8);
        var whitePatches = Sprite.Patches(whites, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y));
        _back = new Rect2?[Sprite.Count];
        _front = new Rect2?[Sprite.Count];
        for (var f = 0; f < Sprite.Count; f++)
        {
            var body = Sprite.Bounds(f);
            var mid = body.GetCenter().X;
            var band = body.Size.X * 0.25f;
            foreach (var p in whitePatches[f] ?? Array.Empty<Rect2>())
            {
                // Patches narrower or shorter than 3 cells are skipped as specks. So are patches
                // whose top lies below 72% of the body's height, which keeps white near the feet
                // from being taken for a hand.
                if (p.Size.X < 3 || p.Size.Y < 3 || p.Position.Y > body.Position.Y + body.Size.Y * 0.72f)
                    continue;
                // The hand box is grown by 2 cells on every side, so its anti-aliased rim moves
                // with it.
                var grow = new Rect2(p.Position - new Vector2(2, 2), p.Size + new Vector2(4, 4));
                // A patch counts as the back hand only beyond a quarter of the body width left of
                // centre. Among those, the leftmost wins, so a body 40 wide with its centre at 20
                // takes only patches centred left of 10.
                if (p.GetCenter().X < mid - band && (_back[f] is not { } lb || p.GetCenter().X < lb.GetCenter().X))
                    _back[f] = grow;
                if (p.GetCenter().X > mid + band && (_front[f] is not { } rb || p.GetCenter().X > rb.GetCenter().X))
                    _front[f] = grow;
            }
        }
        // Each hand as its own sprite, so they can be handled apart; the body is
        // the rest of the frame and does not move.
        _backHand = Sprite.Where((f, p, _) => Contains(_back[f], p));
        // Pixels inside both boxes go to the back hand only, so no pixel is drawn twice.
        _frontHand = Sprite.Where((f, p, _) => Contains(_front[f], p) && !Contains(_back[f], p));
        // The body is every pixel in neither box. Together the three sprites cover the frame
        // exactly once.
        _body = Sprite.Where((f, p, _) => !Contains(_back[f], p) && !Contains(_front[f], p));
        return true;

        // The test is inclusive on both edges, matching the grown box; a null box contains
        // nothing.
        static bool Contains(Rect2? r, Vector2I p) =>
            r is { } a && p.X >= a.Position.X && p.X <= a.End.X && p.Y >= a.Position.Y && p.Y <= a.End.Y;
    }

    /// <summary>
    /// The close is drawn at the species' own texel.
    /// </summary>
    public override int CloseTexel => _kind.Texel;
    public override Color NameEdge => SignatureArt.Rgb(60, 70, 120);   // navy night

    // Sounds timed to the moves they go with.
    public override CutawayCue[] Cues => new[]
    {
        // One rain sound under the whole opening.
        CutawayCue.Sound(0f, "DUN_Rain_Dance", 0.40f),
        CutawayCue.Sound(0.04f, "DUN_Tile_Step", 0.30f),
        CutawayCue.Sound(Comes, "DUN_Speed_Up", 0.30f),
        CutawayCue.Sound(Spin, "DUN_Double_Team", 0.35f),
        CutawayCue.Sound(Plant, "DUN_Protect", 0.50f),
        // The rival's last step, and he runs into the wall.
        CutawayCue.Sound(0.50f, "DUN_Tile_Step", 0.35f),
        CutawayCue.Sound(Hit1, "DUN_Hit_Immune", 0.75f),
        CutawayCue.Sound(Hit1 + 0.01f, "DUN_Bounced", 0.50f),
        CutawayCue.Sound(0.74f, "DUN_Confused", 0.30f),
        CutawayCue.Sound(TurnAway + 0.25f, "DUN_Rain_Dance", 0.30f),
        CutawayCue.Sound(Pile1, "DUN_Hit_Immune", 0.60f),
        CutawayCue.Sound(Pile2, "DUN_Hit_Immune", 0.60f),
        CutawayCue.Sound(1.64f, "DUN_Bounced", 0.40f),
        CutawayCue.Sound(1.87f, "DUN_Protect", 0.40f),
        CutawayCue.Sound(Release, "DUN_Miss", 0.40f),
        CutawayCue.Cry(Bow, 0.70f),
        CutawayCue.Sound(Fall + 0.12f, "DUN_Surf", 0.45f),    // into the wet road
    };

    // ---- painting

    // Close units: art cells scaled by the sprite's texel, placed in the
    // close's own framing.
    float C(float x) => x * _k;
    /// <summary>
    /// Close points are offset by the close's framing origin. C(x) alone is a length, not a
    /// position.
    /// </summary>
    Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    Vector2I _v1, _o2;
    // The close's own framing, so its weather is confined to its own window.
    Vector2 _c0;
    int _width2, _height2;
    float _k;

    // Each is the same cutaway at both scales; the close is the reference.
    ImageTexture _street1, _road1, _glow1, _street2, _road2, _glow2;
    SignatureArt.Rain _rain1, _rain2;

    public override void Bake(Vector2I cells)
    {
        // The close view is 2 cells wider and taller than its cells, and the same margin is used
        // wherever its size is needed below.
        _v1 = CloseCells(cells);
        // The close's art is centred in its frame.
        _c0 = new Vector2(
            Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160f))) / 2f),
            Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(Speed))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        var close = new Vector2I(_v1.X + 2, _v1.Y + 2);
        // The close camera travels Track1 cells per second. The 15% extra is headroom so the baked
        // strips outlast the pan.
        var cam = C(Track1) * 1.15f;
        var k1 = (int)C(0, Kerb1).Y;
        var ev = (int)C(0, Eye1).Y;
        var l0 = (int)C(0, Lane1).Y;
        (_street1, _glow1) = BakeStreet(close.X + (int)(cam * 0.7f) + 8, k1 + 1, C(1f), _c0, close: true, seed: 71);
        // The road's bottom row scrolls fastest, at cam times (height-eye)/(lane-eye), so the road
        // is baked that much wider than the view plus 8.
        _road1 = BakeRoad(close.X + (int)(cam * (close.Y - ev) / (l0 - ev)) + 8, close.Y - k1, k1 - ev, l0 - ev,
            C(1f), _c0.X + C(HomeX1), seed: 72);

        // A fixed pan allowance for the stage, sized for the same headroom purpose as the close's
        // 1.15 factor.
        var cam2 = 220.5f;
        var kerb = _o2.Y + (int)Kerb;
        var eye = _o2.Y + (int)Eye;
        var lane = _o2.Y + (int)Lane;
        (_street2, _glow2) = BakeStreet(_width2 + (int)(cam2 * 0.7f) + 8, kerb + 1, 1f, (Vector2)_o2, close: false, seed: 73);
        // The stage road is sized by the same rule as the close road: width plus the fastest row's
        // travel plus 8.
        _road2 = BakeRoad(_width2 + (int)(cam2 * (_height2 - eye) / (lane - eye)) + 8, _height2 - kerb, kerb - eye, lane - eye,
            1f, _o2.X + HomeX, seed: 74);

        // The close rain scales its speeds and streak lengths by the texel, so drops keep the same
        // look at either species size.
        _rain1 = new SignatureArt.Rain(90, new Rect2(0, 0, close.X, close.Y), 75, new Vector2(0.18f, 1f), C(260f), C(340f), C(4f), C(8f), new[] { Drop,
            new Color(Drop.R, Drop.G, Drop.B, 0.7f), new Color(Splash.R, Splash.G, Splash.B, 0.6f) });
        _rain2 = new SignatureArt.Rain(170, new Rect2(0, 0, _width2, _height2), 76, new Vector2(0.18f, 1f), 240f, 320f, 4f, 8f, new[] { Drop,
            new Color(Drop.R, Drop.G, Drop.B, 0.7f), new Color(Splash.R, Splash.G, Splash.B, 0.6f) });
    }

    // The whole back wall in one bake: shopfronts and trees for the close, a
    // row of housefronts with trees and street lamps for the stage. Returns
    // the image and, per column, how hard that column is lit — the streak
    // pass reads the window glow out of it.
    static (ImageTexture, ImageTexture) BakeStreet(
        int width, int kerb, float s, Vector2 o, bool close, int seed)
    {
        var img = new SignatureArt.Bake(width, kerb);
        var strip = new SignatureArt.Bake(width, 1);
        var glow = new float[width];
        // Art Y values below are authored from this origin, so they stay put when the framing
        // moves.
        var n = o.Y;         // the Y the art was authored against
        // The kerb top sits 3 art cells above the bake's bottom edge.
        var at = kerb - 3f * s;
        if (close)
        {
            // The shopfronts: red and white awnings along the top, green
            // fronts with lit panes below, and the kerb at the bottom.
            img.Gradient(0, kerb, StoneWet, StoneDark);
            var awning = n + 14f * s;
            for (var x = 0; x < width; x++)
            {
                var wx = x / s;
                var b = (int)Mathf.Floor(wx / 8f) % 2;
                // The awning hem scallops with a period of 8 cells. Its depth is the Release
                // timeline constant times the scale, so changing Release also changes the awning.
                var up = awning + Release * s * Mathf.Abs(Mathf.Sin(wx * Mathf.Pi / 8f));
                for (var y = 0; y < kerb; y++)
                {
                    var wy = (y - n) / s;
                    Color p;
                    if (y < up)
                        p = b == 0 ? (wy > 10 ? AwningDark : Awning)
                            : wy > 10 ? SignatureArt.Mix(Canvas, StoneDark, 0.3f) : Canvas;
                    else if (y < at - 2 * s)
                    {
                        // Shop bays repeat every 46 cells. Panes fill cells 4 to 42 of each bay
                        // and rows 20 to 46.
                        var pm = Mathf.PosMod(wx, 46f);
                        var inPane = pm > 4 && pm < 42 && wy > 20 && wy < 46;
                        p = inPane
                            ? SignatureArt.Mix(PaneWarm, PaneLit, Mathf.Clamp((wy - 20) / 26, 0, 1))
                            : pm < 2 ? ShopLit : Shopfront;
                        // Lit panes get mullions and a transom in the shopfront green.
                        if (inPane && (Mathf.PosMod(pm - 4, 12.7f) < 1 || Mathf.Abs(wy - Eye1) < 0.6f))
                            p = Shopfront;
                        // Goods on the shelves in the lower part of the panes.
                        var pw = Mathf.PosMod(wx + 9, 23f);
                        if (inPane && wy > 38
                            && (pw < 1.5f || pw is > 6 and < 7.5f || (wy > 38 && wy < 39.5f && pw < 7.5f)))
                            p = SignatureArt.Mix(Shopfront, PaneWarm, 0.3f);
                        // A lit shop pane gives its column 0.8 glow, and later panes never lower a
                        // column.
                        if (inPane)
                            glow[x] = Mathf.Max(glow[x], 0.8f);
                    }
                    else
                        p = y < at ? Kerbstone : SignatureArt.Mix(StoneWet, Cobble, 0.4f);
                    img.Put(x, y, p);
                }
            }
            // Grey-green tree trunks in front of the shops.
            for (var tx = 70f * s; tx < width; tx += 150f * s)
                for (var y = 0; y < (int)at; y++)
                    for (var x = (int)(tx - 5f * s); x <= (int)(tx + 5f * s); x++)
                    {
                        // Bark is hashed in 3-by-4 cell blocks, so the texture stays coarse at any
                        // scale.
                        var h = SpeedFx.Hash((int)(x / (3f * s)) + seed, (int)(y / (4f * s)));
                        img.Put(x, y, x > tx + 3f * s ? BarkDark : h > 0.66f ? BarkLight : h < 0.25f ? BarkDark : Bark);
                    }
        }
        else
        {
            // The far strip: sky, a row of housefronts with zinc roofs,
            // dormers and chimneys, shops at street level, then trees and
            // street lamps in front.
            img.Gradient(0, (int)(n + 60f), SkyStops);
            for (var y = (int)(n + 60f); y < kerb; y++)
                for (var x = 0; x < width; x++)
                    img.Put(x, y, SkyStops[^1]);
            var rng = new System.Random(seed);
            var base_ = n + 26f;
            var red = n + 36f;
            // Each house's width comes from the seeded generator, so the same seed always bakes
            // the same row.
            var hx = (float)-rng.Next(30);
            while (hx < width)
            {
                var h = 60 + rng.Next(30);
                var x0 = (int)hx;
                var x1 = (int)(hx + h);
                // Each roof ridge starts 0 to 5 rows above base_.
                var leadP = base_ - rng.Next(6);
                for (var x = Math.Max(0, x0); x < Math.Min(width, x1); x++)
                {
                    var bx = x - hx;
                    for (var y = (int)leadP; y < (int)at; y++)
                    {
                        Color p;
                        if (y < red)
                        {
                            // The roof, with a dormer every 14 cells.
                            var bp = Mathf.PosMod(bx - 6, 14f);
                            // Dormers repeat every 14 cells across a house and sit in the 8 rows
                            // just above the eaves.
                            var dormer = bp < 6 && y > red - 8;
                            p = dormer
                                ? (y < red - 6 ? ZincDark
                                    : bp > 1 && bp < 5 && y > red - 5 ? Pane : Stone)
                                : Mathf.PosMod(bx, 4f) < 1 ? ZincDark
                                    : y < leadP + 2 ? ZincLit : Zinc;
                            // The same house-and-dormer key always gives the same answer, so a lit
                            // dormer stays lit.
                            if (dormer && bp > 1 && bp < 5 && y > red - 5 && SpeedFx.Hash((int)(hx + bx / 14f), 3) > 0.6f)
                                p = PaneLit;
                        }
                        else
                        {
                            // Five storeys of stone, windows in each, the
                            // bottom one a shopfront.
                            var storey = (at - red) / 5f;
                            var fy = (y - red) / storey;
                            var floor = (int)fy;
                            var within = fy - floor;
                            var bw = Mathf.PosMod(bx - 5, 14f);
                            // Windows on the bottom floor run to the floor line, which makes them
                            // shop windows. Other floors stop at 86% of the storey.
                            var window = bw < 6 && within > 0.22f && within < (floor == 4 ? 1f : 0.86f);
                            p = bx < 1 || bx > h - 1 ? StoneDark
                                : Mathf.PosMod(y - red, storey) < 1 ? StoneWet : Stone;
                            if (window)
                            {
                                // Lit windows are hashed per house, bay and floor. With a 0.68
                                // cut, roughly a third of them are lit.
                                var lit = SpeedFx.Hash((int)(hx + bx / 14f) + floor * 7, seed) > 0.68f;
                                p = lit ? within > 0.6f ? PaneLit : PaneWarm : Pane;
                                if (Mathf.Abs(bw - 3f) < 0.5f)
                                    p = Iron;
                                if (lit)
                                    glow[x] = Math.Max(glow[x], 0.45f);
                            }
                            // A balcony rail on the first floor, railings on the rest.
                            if ((floor == 1 && within > 0.82f && within < 0.95f)
                                || (floor > 1 && window && within > 0.78f && Mathf.PosMod(bw, 2f) < 1))
                                p = Iron;
                            // The bottom floor is tinted 60% toward the shopfront green.
                            if (floor == 4)
                                p = SignatureArt.Mix(p, Shopfront, 0.6f);
                            // The shop hash here matches the glow test below, so a lit shop window
                            // always adds glow.
                            if (floor == 4 && window)
                                p = SpeedFx.Hash((int)(hx + bx / 14f), 11) > 0.4f ? SignatureArt.Mix(PaneWarm, PaneLit, within) : Pane;
                            if (floor == 4 && window && SpeedFx.Hash((int)(hx + bx / 14f), 11) > 0.4f)
                                glow[x] = Math.Max(glow[x], 0.8f);
                        }
                        img.Put(x, y, p);
                    }
                    // Chimneys stand on bays 2 to 3 of every 26 cells, 5 rows tall. The first
                    // column is shaded.
                    if (Mathf.PosMod(bx, 26f) < 4 && Mathf.PosMod(bx, 26f) > 1)
                        for (var y = (int)leadP - 5; y < (int)leadP; y++)
                            img.Put(x, y, Mathf.PosMod(bx, 26f) < 2 ? StoneDark : Chimney);
                }
                // Now and then an awning over the shop.
                if (rng.Next(3) == 0)
                    for (var x = Math.Max(0, x0 + 4); x < Math.Min(width, x1 - 4); x++)
                        for (var y = (int)(at - 15f); y < (int)(at - 10f + (Mathf.PosMod(x - x0, 4) < 2 ? 1 : 0)); y++)
                            img.Put(x, y, Mathf.PosMod(x - x0, 8) < 4 ? Awning : Canvas);
                hx += h;
            }
            // Trees are spaced every 74 cells, and a lamp sits 37 cells right of each, so tree and
            // lamp never overlap.
            for (float tx = 20 + rng.Next(20); tx < width + 40; tx += 74f)
            {
                // The trunk.
                for (var y = (int)(at - 30f); y < (int)at; y++)
                    for (var x = (int)tx - 2; x <= (int)tx + 2; x++)
                    {
                        var hb = SpeedFx.Hash(x / 2 + seed, y / 3);
                        img.Put(x, y, x == (int)tx + 2 ? BarkDark : hb > 0.6f ? BarkLight : Bark);
                    }
                // The crown, as a few overlapping blobs.
                var blobs = new List<(float X, float Y, float R)>();
                for (var i = 0; i < 7; i++)
                    blobs.Add((tx - 20f + rng.Next(40), at - 44f - rng.Next(22), 10 + rng.Next(8)));
                for (var y = (int)(at - 76f); y < (int)(at - 24f); y++)
                    for (var x = (int)tx - 34; x <= (int)tx + 34; x++)
                    {
                        var near = 2f;
                        foreach (var (cx, cy, cr) in blobs)
                            near = Math.Min(near, ((x - cx) * (x - cx) + (y - cy) * (y - cy) * 1.4f) / (cr * cr));
                        if (near > 1)
                            continue;
                        var hl = SpeedFx.Hash(x / 2 + seed * 5, y / 2);
                        var leaf = hl > 0.86f ? LeafGold
                            : near < 0.5f && y < at - 50f && hl > 0.45f ? LeafLit : Leaf;
                        // Inside 0.6 of a blob every leaf is drawn. Nearer the edge about a fifth
                        // are dropped, giving a ragged outline.
                        if (SpeedFx.Hash(x / 3, y / 3 + seed) <= 0.8f || near <= 0.6f)
                            img.Put(x, y, leaf);
                    }
                // A street lamp beside each tree, lighting the road below it.
                var post = tx + 37f;
                for (var y = (int)(at - 30f); y < (int)at; y++)
                    img.Put((int)post, y, LampPost);
                img.Oval((int)post - 2, (int)(at - 34f), (int)post + 2, (int)(at - 29f), Lamp);
                img.Put((int)post, (int)(at - 35f), LampPost);
                // Lamps give glow 1 at the post, falling by 0.3 per column over two columns each
                // side. Glow is written only for columns inside the width.
                if ((int)post >= 0 && (int)post < width)
                    for (var d = -2; d <= 2; d++)
                        if ((int)post + d >= 0 && (int)post + d < width)
                            glow[(int)post + d] = Math.Max(glow[(int)post + d], 1f - Math.Abs(d) * 0.3f);
            }
            for (var x = 0; x < width; x++)
                for (var y = (int)at; y < kerb; y++)
                    img.Put(x, y, y < at + 1 ? Kerbstone : SignatureArt.Mix(Kerbstone, Cobble, 0.5f));
        }
        for (var x = 0; x < width; x++)
            strip.Put(x, 0, Color.Color8((byte)(glow[x] * 255), 0, 0, 255));
        // The second texture is the streak strip built from glow, not the glow values themselves.
        return (img.Texture(), Streaks(glow, width));
    }

    // A one-row strip of warm light, its strength following each column's glow.
    static ImageTexture Streaks(float[] lit, int width)
    {
        var data = new byte[width * 4];
        for (var x = 0; x < width; x++)
        {
            // Colour runs from the warm pane colour at no glow to lamp colour at full glow.
            var c = SignatureArt.Mix(PaneWarm, Lamp, lit[x]);
            data[x * 4] = (byte)c.R8;
            data[x * 4 + 1] = (byte)c.G8;
            data[x * 4 + 2] = (byte)c.B8;
            // Alpha tops out at 150 of 255, so even full glow stays translucent on the road.
            data[x * 4 + 3] = (byte)(Mathf.Clamp(lit[x], 0, 1) * 150);
        }
        return ImageTexture.CreateFromImage(Image.CreateFromData(width, 1, false, Image.Format.Rgba8, data));
    }

    // The road surface in front of the houses, one perspective row at a time,
    // wide enough that its edge never shows as the camera moves.
    static ImageTexture BakeRoad(int width, int height, int fromEye, int lane, float s, float centre, int seed)
    {
        var img = new SignatureArt.Bake(width, height);
        for (var row = 0; row < height; row++)
        {
            // Depth is the row's distance below the eye line over the lane's distance. It is 1 on
            // the lane row and below 1 nearer the horizon.
            var depth = (row + fromEye + 0.5f) / lane;
            var rs = depth * s;
            // Range is the distance into the scene. At depth 0.5 it is 200, at depth 1 it is 100.
            var range = 100f / depth;
            for (var x = 0; x < width; x++)
            {
                var u = (x + 0.5f - centre) / rs;
                // Cobble rows are 3.2 range units deep. Odd rows shift half a stone, so the joints
                // stagger.
                var ring = (int)Mathf.Floor(range / 3.2f);
                var along = u / 4.2f + (ring % 2) * 0.5f;
                var across = range / 3.2f - ring;
                var cell = along - Mathf.Floor(along);
                var stone = SpeedFx.Hash((int)Mathf.Floor(along) + seed, ring);
                // Cobbles in staggered rows, dark at the joints.
                var col = stone > 0.75f ? CobbleLit : stone < 0.2f ? CobbleDark : Cobble;
                // The vertical joint threshold grows with depth, so joints stay about as wide on
                // screen near the viewer.
                if (across < 0.16f || cell < 0.08f * depth * 2)
                    col = CobbleDark;
                else if (across > 0.75f && stone > 0.4f)
                    col = SignatureArt.Mix(col, CobbleLit, 0.5f);
                // The wet cobbles hold a few puddles.
                var pud = SpeedFx.Hash((int)Mathf.Floor(u / Eye1) + seed * 3, (int)Mathf.Floor(range / 14f));
                if (pud > 0.70f && Mathf.Abs(Mathf.PosMod(u, Eye1) - 15) < 10 * (pud - 0.55f) * 3 && Mathf.Abs(Mathf.PosMod(range, 14f) - 7) < 4)
                    col = Puddle;
                // The two rows at the kerb are gutter. Street skips the window reflection on those
                // same two rows.
                if (row < 2)
                    col = Gutter;
                img.Put(x, row, col);
            }
        }
        return img.Texture();
    }

    static void Street(CanvasItem c, Texture2D street, Texture2D road, Texture2D glow,
        int width, int height, int kerb, int eye, int lane, float cam, float t)
    {
        // The back wall moves at 0.7 of the camera. Each road row moves at camera times its depth,
        // so nearer rows slide faster.
        var dcam = Mathf.Round(cam * 0.7f);
        c.DrawTextureRectRegion(street, new Rect2(0, 0, width, kerb + 1), new Rect2(dcam, 0, width, kerb + 1));
        var dFar = kerb - eye;
        var wNear = lane - eye;
        for (var row = 0; row < height - kerb; row++)
        {
            var depth = (row + dFar + 0.5f) / wNear;
            var y = kerb + row;
            c.DrawTextureRectRegion(road, new Rect2(0, y, width, 1),
                new Rect2(Mathf.Round(cam * depth), row, width, 1));
            if (row < 2)
                continue;
            // The window light reflected in the wet road: it wavers a little
            // row by row, fades towards the viewer, and only some rows catch
            // it at a time.
            var sway = Mathf.Round(Mathf.Sin(row * 1.7f + t * 9) * 1.2f);
            var near = Mathf.Clamp(1f - (float)row / (height - kerb) * 0.8f, 0f, 1f);
            // The test is redrawn 10 times a second, and about three rows in four show the
            // reflection at any moment.
            if (SpeedFx.Hash(row, SignatureArt.Step(t, 10)) >= 0.25f)
                c.DrawTextureRectRegion(glow, new Rect2(sway, y, width, 1),
                    new Rect2(dcam, 0, width, 1), new Color(1, 1, 1, near));
        }
    }

    // The rival — navy, with a sky rim on top and a warm rim on the left.
    // Leaning is done by squash and tip about the feet.
    static void Rival(PixelPen pen, Vector2 feet, float s, int step, float squash = 1,
        bool dizzy = false, float tip = 0f, bool pressed = false)
    {
        // Even steps draw the running pose and odd steps the passing pose.
        var run = step % 2 == 0;
        var tall = 1f + (1f - squash) * 0.4f;
        var half = Math.Max(1, (int)Mathf.Round(3f * s));
        var thin = Math.Max(1, (int)Mathf.Round(2.2f * s));
        // The same outline is drawn three times, the last on top. Only a one-pixel rim of sky
        // above and warm to the left remains.
        foreach (var (shift, tone) in new[]
        {
            (new Vector2(0, -1), RimSky),
            (new Vector2(-1, 0), RimWarm),
            (Vector2.Zero, RivalBody),
        })
        {
            if (pressed)
            {
                // Legs braced back while he is pressed against the wall.
                pen.Line(At(shift, -2, -11), At(shift, -8, 0), tone, half);
                pen.Line(At(shift, 3, -11), At(shift, -2, 0), tone, half);
            }
            else
            {
                pen.Line(At(shift, -2, -11), At(shift, run ? -7 : 5, 0), tone, half);
                pen.Line(At(shift, 3, -11), At(shift, run ? 6 : -4, 0), tone, half);
            }
            pen.Polygon(new[] { At(shift, -8, -13), At(shift, -15, -17), At(shift, -13, -11), At(shift, -8, -9) }, tone);
            pen.Oval(At(shift, 0, -17), new Vector2(9 * squash + 1, 9 * tall) * s, tone);
            pen.Oval(At(shift, 6, -29), new Vector2(7 * Mathf.Max(squash, 0.6f), 7 * tall) * s, tone);
            pen.Polygon(new[] { At(shift, 10, -33), At(shift, 15, -28), At(shift, 10, -24) }, tone);
            pen.Polygon(new[] { At(shift, 0, -33), At(shift, -2, -45), At(shift, 4, -35) }, tone);
            pen.Polygon(new[] { At(shift, 5, -35), At(shift, 6, -46), At(shift, 9, -34) }, tone);
            if (pressed)
            {
                // Arms up and forward, flat against the wall.
                pen.Line(At(shift, 4, -21), At(shift, 14, -36), tone, thin);
                pen.Line(At(shift, 3, -18), At(shift, 14, -13), tone, thin);
            }
            else
            {
                pen.Line(At(shift, -6, -18), At(shift, -13, run ? -22 : -13), tone, thin);
                pen.Line(At(shift, 4, -19), At(shift, run ? 12 : 8, run ? -15 : -11), tone, thin);
            }
        }
        var eye = At(Vector2.Zero, 9, -31);
        if (!dizzy)
        {
            pen.Dot(eye, EyeShine, Math.Max(1, (int)Mathf.Round(s * Mathf.Max(squash, 0.6f))));
        }
        else
        {
            // Knocked-out cross eyes, at rival size.
            pen.Dot(eye + new Vector2(-1, -1), EyeShine, 1);
            pen.Dot(eye + new Vector2(1, 1), EyeShine, 1);
            pen.Dot(eye + new Vector2(1, -1), EyeShine, 1);
            pen.Dot(eye + new Vector2(-1, 1), EyeShine, 1);
        }

        // A point of the drawing, squashed towards his front edge, stretched,
        // tipped and scaled about his feet.
        Vector2 At(Vector2 shift, float x, float y) =>
            (feet + shift + new Vector2(15f - (15f - x) * squash, y * tall).Rotated(tip) * s).Floor();
    }

    static void Dazed(CanvasItem c, Vector2 top, float t, float r)
    {
        // Three stars from the status sheet circling his head.
        for (var i = 0; i < 3; i++)
        {
            var a = t * 6 + i * Mathf.Pi * 2 / 3;
            // Status frames 6 to 8 are cycled at 8 per second, each star offset by one.
            StatusSheet.Draw(c, 6 + Mathf.PosMod(SignatureArt.Step(t, 8) + i, 3),
                (top + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r * 0.35f)).Floor());
        }
    }

    // The wall itself: invisible except where rain breaks on its top and
    // runs down its face. When struck it lights up as a dim pane with bright
    // edges and strokes moving down inside it.
    static void Wall(PixelPen pen, Vector2 foot, float high, float t, float struck, float s, int seed)
    {
        // The foot is the bottom of the wall. The wall rises high pixels above it.
        var top = foot - new Vector2(0, Mathf.Round(high));
        var wide = Mathf.Round(4 * s);
        var thin = Math.Max(1f, Mathf.Round(1.5f * s));
        if (struck > 0)
        {
            var dim = Glass;
            dim.A = 0.45f * struck;
            pen.Polygon(new[]
            {
                top + new Vector2(-thin, 0), top + new Vector2(thin, 0),
                foot + new Vector2(thin, 0), foot + new Vector2(-thin, 0),
            }, dim);
            pen.Line(top + new Vector2(-thin, 0), foot + new Vector2(-thin, 0), Colors.White with { A = CutawayScene.Bright(struck) }, 1);
            pen.Line(top + new Vector2(thin, 0), foot + new Vector2(thin, 0), Glass with { A = struck }, 1);
            pen.Line(top + new Vector2(-thin, 0), top + new Vector2(thin, 0), Colors.White with { A = CutawayScene.Bright(struck) }, 1);
            for (var i = 0; i < 4; i++)
            {
                // Four strokes sit 21% of the height apart and scroll down at 60 times the scale
                // per second. They wrap within their own spacing.
                var y = Mathf.Round(top.Y + high * (0.18f + 0.21f * i) + Mathf.PosMod(t * 60f * s, high * 0.21f));
                // A stroke that would reach the foot is skipped, so none draw below the wall.
                if (y + thin >= foot.Y)
                    continue;
                pen.Line(new Vector2(foot.X - thin, y + thin), new Vector2(foot.X + thin, y - thin), Colors.White with { A = CutawayScene.Bright(0.7f * struck) }, 1);
            }
        }
        for (var i = 0; i < 6; i++)
        {
            // Each of the six rain hits on top is re-rolled 20 times a second, staggered by 0.037
            // s. About half show at once.
            var g = SignatureArt.Step(t + i * 0.037f, 20);
            if (SpeedFx.Hash(g + seed, i) < 0.45f)
                continue;
            var px = top + new Vector2(Mathf.Floor((SpeedFx.Hash(g, i + 7) * 2 - 1) * wide), 0);
            pen.Dot(px, Splash);
            pen.Dot(px + new Vector2(-1, -1), Drop with { A = 0.8f });
            pen.Dot(px + new Vector2(1, -1), Drop with { A = 0.8f });
        }
        // Water running down the face, each strand on its own steady cycle
        // rather than scattered fresh every frame.
        for (var layer = 0; layer < 4; layer++)
        {
            // Each strand has its own speed and phase and runs top to bottom once per cycle.
            var f = Mathf.PosMod(t * (0.6f + 0.25f * layer) + layer * 0.27f, 1);
            var col = top + new Vector2(Mathf.Floor((SpeedFx.Hash(layer, seed) * 2 - 1) * wide * 0.7f), Mathf.Floor(f * high));
            pen.Line(col, col + new Vector2(0, Mathf.Round(3 * s)), Drop with { A = 0.75f });
        }
    }

    // ---- close

    // Where to draw a frame so that its feet stand at the given point,
    // mirrored if it faces left.
    Vector2 At(int frame, Vector2 feet, bool left = false)
    {
        // The sprite is placed by the middle of its bounds and its lowest row, so frames with
        // different padding stand on the same spot.
        var bounds = Sprite.Bounds(frame);
        var center = left ? Sprite.Size.X - 1 - bounds.GetCenter().X : bounds.GetCenter().X;
        return (feet - new Vector2(center, bounds.End.Y)).Floor();
    }

    Vector2? Palm(Rect2?[] hands, int frame, Vector2 at, bool left, bool outer)
    {
        // The frame wraps around the table. An empty table, or a frame with no hand found, gives
        // null.
        var hand = hands.Length > 0 ? hands[Mathf.PosMod(frame, hands.Length)] : null;
        if (hand is not { } h)
            return null;
        // The outer edge of the hand — the part that meets the wall.
        var x = outer ? h.Position.X : h.End.X;
        if (left)
            x = Sprite.Size.X - 1 - x;
        return at + new Vector2(x, h.GetCenter().Y);
    }

    void DrawRacer(CanvasItem c, int frame, Vector2 at, bool left, Vector2 back, Vector2 front,
        float bow = 0f)
    {
        // Without a hand split, or with nothing to move, the whole sprite is drawn in one piece.
        if (_body is null || _backHand is null || _frontHand is null ||
            (back == Vector2.Zero && front == Vector2.Zero && bow == 0f))
        // No hand split, or nothing to move the hands by: the whole sprite.
        {
            if (Mathf.Abs(bow) > 0.01f)
            {
                DrawBowing(c, Sprite, frame, at, left, bow);
                return;
            }

            Sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, left);
            return;
        }

        DrawBowing(c, _body, frame, at, left, bow);
        DrawBowing(c, _backHand, frame, at + back, left, bow);
        DrawBowing(c, _frontHand, frame, at + front, left, bow);
    }

    void DrawBowing(CanvasItem c, BattleSprite sprite, int frame, Vector2 at, bool left, float bow)
    {
        if (Mathf.Abs(bow) < 0.01f)
        {
            sprite.Draw(c, frame, at, Colors.White, false, 0, int.MaxValue, left);
            return;
        }
        // Rotated about the feet.
        var bounds = Sprite.Bounds(frame);
        var center = left ? Sprite.Size.X - 1 - bounds.GetCenter().X : bounds.GetCenter().X;
        var pivot = (at + new Vector2(center, bounds.End.Y)).Floor();
        // Mirrored frames turn the other way so the bow leans the same way on screen. The
        // transform is reset afterwards so later drawing is not rotated.
        c.DrawSetTransform(pivot, left ? -bow : bow, Vector2.One);
        sprite.Draw(c, frame, at.Floor() - pivot, Colors.White, false, 0, int.MaxValue, left);
        c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    public override Vector2I CloseView(float t)
    {
        var k = t - Hit1;
        // The shake lasts Comes (0.1 s) from the impact. Outside it the view sits at its usual
        // offset of one.
        if (k < 0 || k >= Comes)
            return new Vector2I(1, 1);
        // A side-to-side shake right after the impact.
        var jx = SignatureArt.Step(t, Eye1) % 2 == 0 ? -Jolt(1) : Jolt(1);
        return new Vector2I(1 + jx, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);

        var width = _v1.X + 2;
        var height = _v1.Y + 2;
        var kerb = (int)C(0, Kerb1).Y;
        var eye = (int)C(0, Eye1).Y;
        var lane = (int)C(0, Lane1).Y;
        var c1 = C(Track1) * t;
        Street(c, _street1, _road1, _glow1, width, height, kerb, eye, lane, c1, t);

        var frame = SignatureArt.Step(t, _kind.Fps);
        var hopped = t is >= Spin and < TurnAway;
        var hopping = t is >= Glance and < Spin && SignatureArt.Step(t, 20) % 3 != 0;
        var feet = C(HomeX1, Lane1).Floor() - new Vector2(0, hopped ? 0 : SignatureArt.Step(t, 8) % 2);
        var at = At(frame, feet, hopped || hopping);

        var o = At(0, C(HomeX1, Lane1).Floor(), left: true);
        // The wall's X is fixed from frame 0 at home, mirrored. It sits two pixels before the hand
        // edge and falls back to the draw origin if no hand is found.
        var wall = Palm(_front, 0, o, left: true, outer: false) is { } w ? w.X - 2 : o.X - 2;
        var sX = -100f;
        var bow = Vector2.Zero;
        var hand = Vector2.Zero;
        if (hopped)
        {
            sX = wall;
            var land = t - Plant;
            // After settling, he rocks by up to about 1.5 pixels.
            var land2 = land > Comes ? Mathf.Round(Mathf.Sin((land - Comes) * 16) * 1.5f) : 0f;
            at += new Vector2(land2, 0);
            // Ditto's hand, reaching out to lie against the wall.
            var reach = Palm(_front, frame, at, left: true, outer: false);
            if (reach is { } h)
            {
                var d = sX - 1 - h.X;
                // Before Plant the hand eases out to the wall over 0.06 s from Spin. After that it
                // stays one pixel short of the wall.
                var back = land < 0 ? Mathf.Round(d * SignatureArt.EaseOut((t - Spin) / 0.06f)) : d;
                // Two small pushes forward as the palm settles.
                if ((land >= CloseFrom && land < 0.11f) || (land >= 0.16f && land < 0.20f))
                    back += 2;
                // From 0.26 s after Plant the hand bobs vertically. Its size reuses Release (2.5)
                // as the amplitude.
                var drop = land >= 0.26f ? -Mathf.Round(Release * Mathf.Sin((land - 0.26f) * 14)) : 0f;
                hand = new Vector2(back, drop);
            }

            bow = new Vector2(0, land > 0 ? Mathf.Round(Mathf.Sin(land * 18.0f + 1.0f)) : 0f);
        }
        else if (t >= TurnAway)
        {
            // Turned to the other side: the wall now stands at his back hand.
            var key = Palm(_back, frame, at, left: false, outer: true) is { } palm ? palm : at;
            // Past TurnAway his back hand is raised one pixel and he bobs at 8 per second.
            bow = new Vector2(-1, SignatureArt.Step(t, 8) % 2);
            sX = key.X - 1;
        }

        var k = t - Hit1;
        var scale = C(1.1f);
        var flip = 1f;
        Vector2 sat;
        if (k < 0)
        {
            // The rival runs in from the left, slowing as he nears the wall.
            var u = Mathf.Clamp((t - Comes) / (Hit1 - Comes), 0, 1);
            // The rival's front edge is 15 scaled cells ahead of his feet, so feet at wall -
            // 15*scale put his front on the wall. The u*(0.7+0.3u) curve starts at 0.7 speed and
            // covers the last stretch fastest.
            sat = new Vector2(Mathf.Lerp(-C(34), wall - 15 * scale, u * (0.7f + 0.3f * u)), feet.Y - C(2));
        }
        else
        {
            // He is squashed to 0.42 for the first 0.05 s after impact. Over the next 0.3 s he
            // recovers toward Hit1 (0.62).
            flip = k < 0.05f ? 0.42f : Mathf.Lerp(0.5f, Hit1, Mathf.Clamp((k - 0.05f) / 0.3f, 0, 1));
            // Once the wall moves with his turn, he follows it. Below -50 means no wall has been
            // set yet.
            sat = new Vector2((sX > -50 ? sX : wall) - 15 * scale, feet.Y - C(2));
        }

        if (t >= 0.08f)
            Rival(pen, sat.Floor(), scale, SignatureArt.Step(t, 14), flip, dizzy: k > Comes, pressed: k >= 0);
        if (t >= TurnAway && (SignatureArt.Step(t, 12) % 2 == 0))
            for (var g = 0; g < 3; g++)
            {
                var at2 = sat + new Vector2(-C(6) - g * C(3), -1 - (g + SignatureArt.Step(t, 12)) % 3);
                pen.Dot(at2, Splash with { A = 0.85f }, 2);
            }

        if (k > 0.12f)
            Dazed(c, (sat + new Vector2(15 * scale - C(12), -C(Eye))).Floor(), t, C(8));
        DrawRacer(c, frame, at, hopped || hopping, bow, hand);
        if (sX > -50f)
        {
            // Wall brightness fades over 0.3 s after impact. Before that it shows a 0.45 flash
            // during the 0.08 s after Plant.
            var df = k >= 0 ? Mathf.Clamp(1 - k / 0.3f, 0, 1)
                : t >= Plant && t < Plant + 0.08f ? 0.45f : 0f;
            // The wall is 72 close cells tall and stands 2 cells below his feet, on the road.
            Wall(pen, new Vector2(sX, feet.Y + C(2)), C(72f), t, df, _k, 77);
            // The burst at the moment he meets the wall, then stars.
            if (k is >= 0 and < 0.08f)
                StrikeSheet.Draw(c, SmallBang, (new Vector2(sX - 2, sat.Y - C(38))).Floor(), 48, false, 0, 96, Colors.White with { A = CutawayScene.Bright(1f) });
            else if (k is >= 0.08f and < 0.30f && SignatureArt.Step(t, 10) % 2 == 0)
                StrikeSheet.Draw(c, Star, (new Vector2(sX - C(4) + SignatureArt.Step(t, 10) % 4 * 2, sat.Y - C(44))).Floor());
            if (hopped && t >= Plant)
            {
                var spot = Palm(_front, frame, at + hand, left: true, outer: false);
                if (spot is { } s0)
                {
                    pen.Line((new Vector2(sX, s0.Y - C(16))).Floor(), (new Vector2(sX, s0.Y + C(16))).Floor(), Glass with { A = 0.4f }, 1);
                    if (SignatureArt.Step(t, 10) % 2 == 0)
                        pen.Sparkle((s0 + new Vector2(-2, SignatureArt.Step(t, 10) % 4 - 2)).Floor(), 2, Color.Color8(255, 255, 255), Glass);
                }
            }
        }

        // Rain pans at 0.9 of the camera, slightly slower than the road, to keep it apart from the
        // street.
        _rain1.Draw(pen, t, Mathf.Round(c1 * 0.9f));

        for (var i = 0; i < 26; i++)
        {
            // All 26 road splashes are re-rolled 15 times a second, about half at a time. They
            // stay below 4 rows under the kerb.
            var g = SignatureArt.Step(t, 15);
            if (SpeedFx.Hash(i + g * 31, 5) < 0.5f)
                continue;
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g) * width),
                Mathf.Floor(kerb + 4 + SpeedFx.Hash(i + 3, g) * (height - kerb - 4))), Splash);
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g) * width) - 1,
                Mathf.Floor(kerb + 4 + SpeedFx.Hash(i + 3, g) * (height - kerb - 4)) - 1), Drop with { A = 0.7f });
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g) * width) + 1,
                Mathf.Floor(kerb + 4 + SpeedFx.Hash(i + 3, g) * (height - kerb - 4)) - 1), Drop with { A = 0.7f });
        }
    }

    // ---- stage

    public override Vector2I StageView(float t)
    {
        // A shake at each of the piles, then a drop as they fall.
        foreach (var at in new[] { Pile1, Pile2 })
        {
            // Each pile-up shakes the view sideways for 0.08 s.
            var k = t - at;
            if (k >= 0 && k < 0.08f)
                return new Vector2I(SignatureArt.Step(t, Eye1) % 2 == 0 ? -Jolt(1) : Jolt(1), 0);
        }

        // The drop shake starts 0.12 s after Fall, with the splash cue, and lasts 0.08 s.
        var h = t - Fall - 0.12f;
        if (h < 0 || h >= 0.08f)
            return Vector2I.Zero;
        return new Vector2I(0, Jolt(SignatureArt.Step(t, Eye1) % 2 == 0 ? 1 : -1));
    }

    public override Vector2 CardShift(float t, Vector2 screen)
        => new Vector2(
            Snap((t - CardFrom < 0.12f
                ? Mathf.Lerp(screen.X + 50, -8, SignatureArt.EaseIn((t - CardFrom) / 0.12f))
                : t - CardFrom < 0.20f
                    ? -8 + 20 * Mathf.Sin(Mathf.Pi * (t - 0.12f - CardFrom) / 0.16f)
                    : 4 * (1 - SignatureArt.EaseOut((t - (CardFrom + 0.20f)) / 0.10f)))
                + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.20f)), 0);

    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);

        var o = (Vector2)_o2;
        var kerb = _o2.Y + (int)Kerb;
        var eye = _o2.Y + (int)Eye;
        var lane = _o2.Y + (int)Lane;
        var elapsed = t - StageFrom;
        var cam = Speed * elapsed;
        Street(c, _street2, _road2, _glow2, _width2, _height2, kerb, eye, lane, cam, t);

        var frame = SignatureArt.Step(t, _kind.Fps);
        // He bows between Release and the exit.
        var hopped = t >= Release && t < ExitFrom;
        var k = HomeX;
        var post = t - ExitFrom;
        if (post >= 0)
            k += Track1 * post + 900 * post * post;
        var feet = (o + new Vector2(k, Lane)).Floor() - new Vector2(0, hopped ? 0 : SignatureArt.Step(t, 8) % 2);
        var hop = At(frame, feet, hopped);

        // Where his back hand is while he stands at home: the wall stands there.
        var reach = Palm(_back, frame, At(frame, (o + new Vector2(HomeX, Lane)).Floor()), left: false, outer: true) is { } r ? r.X : hop.X;
        var reaching = t < Release;
        // StageFrom is used as the rivals' scale. The anchor's 15× offset puts the front rival's
        // front edge on the wall.
        var sX = StageFrom;
        var drift = t - Fall;
        var anchor = new Vector2(reach - 15 * sX, feet.Y + 1);

        // Three rivals: one pressed against the wall from the start, the
        // others running in at each pile-up, each further back.
        for (var i = 2; i >= 0; i--)
        {
            var hit = i == 2 ? Pile2 : i == 1 ? Pile1 : 0f;
            var post2 = t - hit;
            var back = 14f * i;
            if (i > 0 && post2 < 0)
            {
                // Late rivals run in at 120 pixels per second until their pile time, each stopping
                // 14 pixels behind the one ahead.
                var before = anchor - new Vector2(back + 120 * -post2, 0);
                Rival(pen, before.Floor(), sX, SignatureArt.Step(t + i * 0.3f, 12));
                continue;
            }

            // The first rival stays at 0.5 squash. Later ones go from 0.40 to 0.65 over 0.25 s
            // after they hit.
            var flip = i == 0 ? 0.50f : Mathf.Lerp(0.40f, 0.65f, Mathf.Clamp(post2 / 0.25f, 0, 1));
            var on = anchor - new Vector2(back, 0);
            var bow = 0f;
            if (drift >= 0)
            {
                // The wall is gone, so the pile tips over and slides away.
                var k1 = SignatureArt.EaseIn(Mathf.Clamp(drift / 0.14f, 0, 1));
                // Once the wall is gone, each tips up to 0.48 of a half turn over 0.14 s. After
                // 0.05 s they slide back at Speed.
                bow = k1 * Mathf.Pi * 0.48f;
                on.X -= Speed * Math.Max(0f, drift - 0.05f) + back * 0.4f * k1;
            }

            Rival(pen, on.Floor(), sX, 0, flip, dizzy: post2 > Comes, tip: bow, pressed: drift < 0);
            // The star flashes only over the first two rivals, taking turns at 6 steps a second.
            if (drift < 0 && post2 > 0.15f && i < 2 && SignatureArt.Step(t, 6) % 3 == i)
                StrikeSheet.Draw(c, Star, (on + new Vector2(12, -40 + i * 4)).Floor());
            if (drift < 0 && SignatureArt.Step(t + i * 0.13f, 10) % 2 == 0)
                for (var b = 0; b < 3; b++)
                    pen.Dot(on + new Vector2(-6 - b * 3, -1 - (b + SignatureArt.Step(t, 10)) % 3), Splash with { A = 0.85f });
        }

        if (drift >= 0)
            Dazed(c, (anchor + new Vector2(-6 - Speed * Math.Max(0f, drift - 0.05f), -18)).Floor(), t, 12);
        // A spray of water thrown up as the pile hits the wet road.
        if (drift >= 0.12f && drift < 0.45f)
        {
            // The spray runs for 0.33 s, starting 0.12 s after Fall. Cp goes from 0 to 1 and the
            // drops fade as it rises.
            var cp = (drift - 0.12f) / 0.33f;
            var sp = anchor + new Vector2(10 - Speed * (drift - 0.05f), 0);
            for (var i = 0; i < 12; i++)
            {
                // Twelve drops fan out from Comes times π through 0.8π beyond that. Their paths
                // curve down quadratically.
                var a = Mathf.Pi * (Comes + 0.8f * i / 11);
                var q = (sp + new Vector2(-Mathf.Cos(a) * Eye1 * cp,
                    -Mathf.Sin(a) * 22 * cp + 40 * cp * cp)).Floor();
                var dot = i % 2 == 0 ? Splash : Drop;
                pen.Dot(q, dot with { A = 1 - cp }, 1 + i % 2);
            }
        }

        var headBow = Vector2.Zero;
        if (reaching)
            headBow = new Vector2(0, -(SignatureArt.Step(t, 8) % 2));

        // The bow tips him up to 0.35 radians and back again. It runs from Bow over Spin seconds.
        var bowTip = hopped ? 0.35f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - Bow) / Spin, 0, 1)) : 0f;
        DrawRacer(c, frame, hop, hopped, headBow, Vector2.Zero, bowTip);
        // The wall at his hand while he holds it, lighting up at each
        // pile-up; once released it fades out.
        if (reaching)
        {
            var fire = 0f;
            foreach (var at in new[] { Pile1, Pile2 })
            {
                var since = t - at;
                if (since >= 0 && since < 0.20f)
                    fire = Math.Max(fire, 1 - since / 0.2f);
                if (since >= 0 && since < 0.18f)
                {
                    // Drawn touching the hand, so the burst reads as the wall
                    // answering there.
                    var k2 = since < 0.09f ? 3 : 4;
                    StrikeSheet.Draw(c, k2, (new Vector2(reach - 16, feet.Y - Eye1)).Floor(),
                        48, false, 0, 96, Colors.White with { A = CutawayScene.Bright(1 - Math.Max(0, since - 0.09f) / 0.09f) });
                }
            }

            Wall(pen, new Vector2(reach, feet.Y + 1), WallHigh, t, fire, 1, 78);
        }
        else if (t < FullSeconds - 0.7f)
        {
            // After Release the wall fades from 0.6 over 0.2 s. It stops drawing 0.7 s before the
            // full length.
            var Come = (t - Release) / 0.20f;
            Wall(pen, new Vector2(reach, feet.Y + 1), WallHigh, t, 0.6f * (1 - Come), 1, 78);
        }

        _rain2.Draw(pen, t, Mathf.Round(cam * 0.9f));

        for (var i = 0; i < 40; i++)
        {
            // Stage road splashes work as in the close, with 40 splashes and a different hash
            // salt.
            var g = SignatureArt.Step(t, 15);
            if (SpeedFx.Hash(i + g * 31, 6) < 0.5f)
                continue;
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g + 99) * _width2),
                Mathf.Floor(kerb + 3 + SpeedFx.Hash(i + 5, g) * (_height2 - kerb - 3))), Splash);
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g + 99) * _width2) - 1,
                Mathf.Floor(kerb + 3 + SpeedFx.Hash(i + 5, g) * (_height2 - kerb - 3)) - 1), Drop with { A = 0.7f });
            pen.Dot(new Vector2(Mathf.Floor(SpeedFx.Hash(i, g + 99) * _width2) + 1,
                Mathf.Floor(kerb + 3 + SpeedFx.Hash(i + 5, g) * (_height2 - kerb - 3)) - 1), Drop with { A = 0.7f });
        }
    }

    /// <summary>
    /// Texel is the close's pixel size per art cell, and Fps is the sprite's frame rate.
    /// </summary>
    private sealed record Kind(int Texel, float Fps);
}
