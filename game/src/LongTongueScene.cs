using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Lickitung's signature cutaway. The close view shows a rival dropping a
/// wrapped bundle on a country lane and Lickitung's eye settling on it
/// before the tongue lashes out; the stage view shows the tongue reach
/// the bundle, reel it in and gulp it, a second lick, and the dash away
/// while rivals run past.
/// </summary>
public sealed class LongTongueScene : CutawayScene
{
    /// <summary>
    /// Every key time below is in seconds on the cutaway's clock; cues, easing windows and paint
    /// branches all compare against these, so moving one shifts every window measured from it.
    /// </summary>
    const float FullSeconds = 3.4f;

    /// <summary>The close view: the bundle drops and lands, his eye
    /// settles on it and the tongue lashes out.</summary>
    const float Pop = 0.20f, Lands = 0.44f;
    const float Spot = 0.58f, Lick = 0.66f, Lash = 0.92f, Catch = 1.20f;
    const float Reel = 1.28f, Gulp = 1.44f;
    /// <summary>The stage lane slows to a stop after the gulp.</summary>
    const float Stop = 1.62f;
    /// <summary>The second lick, the shiver and the dash away.</summary>
    const float LickFace = 1.70f, Shiver = 2.64f, Dash = 2.80f;

    const int CloseW = 128;
    const int CloseH = 72;
    const int FarFeet1 = 46, Feet1 = 75, Swing1 = 46;
    /// <summary>Rows of the stage view.</summary>
    const int Horizon = 62, FarRow = 74, TrackTop = 90, FarLane = 102, Lane = 124, Verge = 150;
    /// <summary>Widths of the wrapping strips.</summary>
    const int Period1 = 96, TreePeriod = 112, FarTreePeriod = 80, TrackPeriod = 64;
    const float Left = 34f, Ride = 44f, ItemX = 214f;
    const int Heart = 20, Burst = 0;

    static readonly MoveSheet StatusSheet = new MoveSheet("PRAS-Status");
    static readonly MoveSheet StrikeSheet = new MoveSheet("PRAS-Strike");

    // The tongue ramp as keyed in the sprite.
    static readonly uint[] TongueEdge = { 0x9C2110, 0x8C3A3A };
    static readonly uint[] TongueShade = { 0xE64A19, 0xDE6363 };
    static readonly uint[] TongueMid = { 0xFF8452, 0xFF847B };
    static readonly uint[] TongueLight = { 0xFFA594, 0xFFADA5 };

    static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(58, 116, 194), SignatureArt.Rgb(92, 148, 212), SignatureArt.Rgb(146, 184, 220),
        SignatureArt.Rgb(204, 212, 212), SignatureArt.Rgb(238, 228, 196),
    };
    static readonly Color HazeHill = SignatureArt.Rgb(162, 168, 196);
    static readonly Color HazeHillLit = SignatureArt.Rgb(186, 188, 206);
    static readonly Color Hill = SignatureArt.Rgb(132, 146, 128);
    static readonly Color HillDark = SignatureArt.Rgb(108, 124, 110);
    static readonly Color Wall = SignatureArt.Rgb(246, 240, 226);
    static readonly Color WallShade = SignatureArt.Rgb(206, 196, 192);
    static readonly Color Roof = SignatureArt.Rgb(198, 100, 62);
    static readonly Color RoofDark = SignatureArt.Rgb(150, 70, 52);
    static readonly Color Door = SignatureArt.Rgb(84, 92, 118);
    static readonly Color Cypress = SignatureArt.Rgb(38, 66, 50);
    static readonly Color CypressLit = SignatureArt.Rgb(66, 96, 64);
    static readonly Color Leaf = SignatureArt.Rgb(34, 74, 48);
    static readonly Color LeafMid = SignatureArt.Rgb(48, 102, 58);
    static readonly Color LeafLit = SignatureArt.Rgb(88, 140, 66);
    static readonly Color LeafRim = SignatureArt.Rgb(156, 184, 92);
    static readonly Color Trunk = SignatureArt.Rgb(96, 72, 54);
    static readonly Color Fruit = SignatureArt.Rgb(242, 142, 30);
    static readonly Color FruitLit = SignatureArt.Rgb(255, 198, 84);
    static readonly Color FruitDark = SignatureArt.Rgb(190, 96, 30);
    static readonly Color Dust = SignatureArt.Rgb(222, 178, 112);
    static readonly Color DustLit = SignatureArt.Rgb(238, 204, 148);
    static readonly Color DustDark = SignatureArt.Rgb(198, 148, 92);
    static readonly Color Rut = SignatureArt.Rgb(182, 130, 84);
    static readonly Color Shade = SignatureArt.Rgb(154, 112, 96);
    static readonly Color Grass = SignatureArt.Rgb(196, 176, 98);
    static readonly Color GrassDark = SignatureArt.Rgb(160, 146, 74);
    static readonly Color GrassDeep = SignatureArt.Rgb(122, 118, 60);
    static readonly Color Rival = SignatureArt.Rgb(70, 46, 54);
    static readonly Color RivalRim = SignatureArt.Rgb(255, 228, 170);
    static readonly Color Sweat = SignatureArt.Rgb(170, 220, 255);
    static readonly Color Cloth = SignatureArt.Rgb(246, 246, 240);
    static readonly Color ClothShade = SignatureArt.Rgb(196, 198, 216);
    static readonly Color ClothEdge = SignatureArt.Rgb(64, 62, 84);
    static readonly Color Ribbon = SignatureArt.Rgb(206, 58, 92);
    static readonly Color RibbonDark = SignatureArt.Rgb(140, 32, 62);
    static readonly Color Haze = SignatureArt.Rgb(255, 246, 214);

    Color _tEdge, _tShade, _tMid, _tLight;
    int _bottom;
    Vector2I _v1, _o2;
    Vector2 _c0;
    int _width2, _height2;
    ImageTexture _sky1 = null!, _trees1 = null!, _track1 = null!;
    ImageTexture _sky2 = null!, _farTrees2 = null!, _trees2 = null!, _track2 = null!;
    SignatureArt.Embers _motes1 = null!, _motes2 = null!;
    /// <summary>Where the tongue leaves the mouth and where his eye is,
    /// for every sprite frame.</summary>
    Vector2[] _tip = System.Array.Empty<Vector2>();
    Vector2[] _eye = System.Array.Empty<Vector2>();

    protected override bool Load()
    {
        // Returning false turns the cutaway down for any other species, or when either move sheet
        // failed to load.
        if (Species != "lickitung" || StatusSheet.Sheet is null || StrikeSheet.Sheet is null)
            return false;
        var f = Sprite.Count;
        // _bottom is the lowest painted row over all frames, so subtracting it from a ground row
        // stands every frame's feet on that row.
        for (var i = 0; i < f; i++)
            _bottom = Math.Max(_bottom, (int)Sprite.Bounds(i).End.Y);
        var keys = new HashSet<uint>();
        foreach (var set in new[] { TongueEdge, TongueShade, TongueMid, TongueLight })
            keys.UnionWith(set);
        var seen = new Dictionary<uint, Color>();
        // Only frame 0 is sampled, and only the first colour seen per key is kept; the callback
        // returns null on every pixel.
        Sprite.Painted((frame, at, key) =>
        {
            if (frame == 0 && keys.Contains(key) && !seen.ContainsKey(key))
                if (Sprite.ColorAt(0, at.X, at.Y) is { } c) seen[key] = c;
            return null;
        });
        // The first key in set order that the sprite actually uses wins; Transparent (alpha 0)
        // marks a ramp step the sprite lacks.
        Color Pick(uint[] set)
        {
            foreach (var k in set)
                if (seen.TryGetValue(k, out var c)) return c;
            return Colors.Transparent;
        }
        _tEdge = Pick(TongueEdge); _tShade = Pick(TongueShade);
        _tMid = Pick(TongueMid); _tLight = Pick(TongueLight);
        // Mid and edge must come from the sprite itself; shade and light can be mixed 40% from
        // them, but without mid and edge there is nothing to mix from.
        if (_tMid.A == 0 || _tEdge.A == 0) return false;
        if (_tShade.A == 0) _tShade = SignatureArt.Mix(_tMid, _tEdge, 0.4f);
        if (_tLight.A == 0) _tLight = SignatureArt.Mix(_tMid, Colors.White, 0.4f);
        var body = new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y);
        // Boxes of the tongue-keyed pixels per frame; the tip sits 3 px in and 4 px up from that
        // box's lower right corner.
        var feet = Sprite.Find(keys, body, true);
        // White pixels are searched for only in the top 12 rows, to find the eye.
        var head = Sprite.Find(new HashSet<uint> { 0xFFFFFF }, new Rect2I(0, 0, Sprite.Size.X, 12), false);
        _tip = new Vector2[f];
        _eye = new Vector2[f];
        for (var i = 0; i < f; i++)
        {
            var use = Sprite.Bounds(i);
            _tip[i] = feet[i] is { } hf
                ? new Vector2(hf.End.X - 3f, hf.End.Y - 4f)
                : new Vector2(use.End.X - 4f, use.Position.Y + use.Size.Y * 0.7f);
            _eye[i] = head[i] is { } he
                ? he.Position
                : new Vector2(use.Position.X + use.Size.X * 0.5f, use.Position.Y + 5f);
        }
        return true;
    }

    public override int CloseTexel => 10;
    public override Color NameEdge => SignatureArt.Rgb(Verge, 56, 30);

    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.02f, "DUN_Tile_Step", 0.35f),
        CutawayCue.Sound(Pop, "DUN_Equip", 0.5f),
        CutawayCue.Sound(Lands, "DUN_Bounced", 0.35f),
        CutawayCue.Sound(Spot, "DUN_Identify", 0.5f),
        CutawayCue.Sound(Lick, "DUN_Sticky_Trap", 0.45f),
        CutawayCue.Sound(Lash - 0.02f, "DUN_Aerial_Ace", 0.55f),
        CutawayCue.Cry(Lash + 0.02f, 0.85f),
        CutawayCue.Sound(Catch, "DUN_Sticky_Trap", 0.6f),
        CutawayCue.Sound(Reel, "DUN_Fly", 0.4f),
        CutawayCue.Sound(Gulp, "DUN_Food", 0.75f),
        CutawayCue.Sound(CardFrom, "DUN_Milk_Drink", 0.45f),
        CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.4f),
        CutawayCue.Sound(1.95f, "DUN_Tile_Step", 0.3f),
        CutawayCue.Sound(Shiver, "DUN_Paralyzed", 0.3f),
        CutawayCue.Cry(2.76f, 0.6f),
        CutawayCue.Sound(Dash, "DUN_Speed_Up", 0.45f),
    };

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the 128×72 close layout in the close cells; with 160 cells across, the offset is
        // (160 − 128) / 2 = 16.
        _c0 = new Vector2(Mathf.Floor((_v1.X - CloseW) / 2f), Mathf.Floor((_v1.Y - CloseH) / 2f));
        _o2 = LayoutAt(cells);
        // The stage is baked 4 cells wider and taller than the cells it fills.
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        // Close display: sky and hills in one texture, the orchard and the
        // lane as strips one lap wide that wrap as they pan.
        var o = _o2;
        // The close sky runs 4 px past FarFeet1 (46) beyond the view, the most Swing can shift it,
        // so no edge shows while the view swings.
        var right = _v1.X + FarFeet1 + 4;
        var bottom = _v1.Y + 2;
        var skyTop = (int)_c0.Y + 24;
        var skyFoot = (int)_c0.Y + 40;
        // The sky texture stops at skyFoot; the orchard and lane strips cover everything below it.
        var sky = new SignatureArt.Bake(right, skyFoot);
        sky.Gradient(0, skyTop, SkyStops);
        Hills(sky, skyTop, 10, 3, HazeHill, HazeHillLit);
        sky.Gradient(skyTop, skyFoot, new[] { HazeHill, Hill });
        Farmhouse(sky, (int)_c0.X + Verge, skyTop + 2, 2);
        _sky1 = sky.Texture();

        // One lap is Period1 (96) wide; PaintClose tiles it every 96 px, so the two widths must
        // match.
        var trees = new SignatureArt.Bake(Period1, skyFoot + 2);
        Grove(trees, skyFoot + 1, 2, 31);
        _trees1 = trees.Texture();

        // The close lane strip runs from skyFoot to 2 px below the view.
        var track = new SignatureArt.Bake(Period1, bottom - skyFoot);
        Track(track, 2);
        _track1 = track.Texture();
        _motes1 = new SignatureArt.Embers(14, new Rect2(0, 0, _v1.X, _v1.Y), 61,
            3f, 8f, new[] { Haze, Colors.White });

        // Stage: sky, hills and fields in one texture; the far copses, the
        // near grove and the lane pan by their own factors (0.30/0.35,
        // 0.65/0.70, 1.0), each wrapping on its own lap.
        var stage = new SignatureArt.Bake(_width2 + 8, o.Y + TrackTop + 2);
        // The stage bake is 8 px wider than _width2, so the heat-haze rows can shift a pixel
        // either way without exposing an edge.
        stage.Gradient(0, o.Y + Horizon, SkyStops);
        Hills(stage, o.Y + Horizon, 22, 5, HazeHill, HazeHillLit);
        stage.Gradient(o.Y + Horizon, o.Y + FarRow + 2, new[] { HazeHill, SignatureArt.Mix(HazeHill, Hill, 0.5f), Hill });
        for (var x = 0; x < stage.Width; x++)
        {
            // A bell-shaped rise centred 0.72 of 320 px (about 230 px) right of o.X, plus a 2 px
            // ripple, gives the near hill line its one swell.
            var f = (x - o.X) / 320f;
            var h = o.Y + Horizon - 4 - (int)(9f * Mathf.Exp(-Mathf.Pow((f - 0.72f) * 4f, 2)) + 2f * Mathf.Sin(x * 0.05f));
            for (var y = h; y < o.Y + FarRow; y++)
                stage.Put(x, y, y == h ? SignatureArt.Mix(Hill, HazeHillLit, 0.5f) : (x + y) % 9 == 0 ? HillDark : Hill);
            for (var y = o.Y + FarRow; y < stage.Height; y++)
                stage.Put(x, y, (y - o.Y - FarRow) % 5 == 0 ? GrassDark :
                    SpeedFx.Hash(x, y) > 0.8f ? GrassDeep : SignatureArt.Mix(Grass, Shade, 0.25f));
        }
        Farmhouse(stage, o.X + 226, o.Y + Horizon - 10, 1);
        foreach (var cx in new[] { 206, 214, 262, 300 })
            CypressTree(stage, o.X + cx, o.Y + Horizon - 8 + (cx > 250 ? 2 : 0), cx % 3 == 0 ? Heart : Burst + 16);
        _sky2 = stage.Texture();

        // Each stage strip is as wide as its period, the width PaintStage steps by when tiling it.
        var farTrees = new SignatureArt.Bake(FarTreePeriod, o.Y + FarRow + 2);
        Grove(farTrees, o.Y + FarRow, 0, 47);
        _farTrees2 = farTrees.Texture();

        var trees2 = new SignatureArt.Bake(TreePeriod, o.Y + TrackTop + 2);
        Grove(trees2, o.Y + TrackTop + 1, 1, 53);
        _trees2 = trees2.Texture();

        // The stage lane strip runs from TrackTop to the bottom of the stage.
        var track2 = new SignatureArt.Bake(TrackPeriod, _height2 - o.Y - TrackTop);
        Track(track2, 1);
        _track2 = track2.Texture();
        _motes2 = new SignatureArt.Embers(26, new Rect2(0, 0, _width2, o.Y + Lane), Horizon,
            4f, 10f, new[] { Haze, Colors.White, DustLit });
    }

    static void Hills(SignatureArt.Bake b, int foot, int rise, int seed, Color body, Color lit)
    {
        for (var x = 0; x < b.Width; x++)
        {
            // Three terms sum to between 0.10 and 1.00 of rise, so hills never go flat or exceed
            // rise; the seed only shifts their phase.
            var h = rise * (0.55f + 0.25f * Mathf.Sin(x * 0.021f + seed) + 0.20f * Mathf.Sin(x * 0.057f + seed * 2));
            var y0 = foot - (int)h;
            for (var y = y0; y < foot; y++)
                b.Put(x, y, y <= y0 + 1 ? lit : body);
        }
    }

    /// <summary>
    /// A farmhouse: main block, the side wing, the windows and the door,
    /// nine rows tall at scale one.
    /// </summary>
    static void Farmhouse(SignatureArt.Bake b, int x0, int foot, int s)
    {
        var w = 22 * s;
        var h = 9 * s;
        for (var y = foot - h; y < foot; y++)
            for (var x = x0; x < x0 + w; x++)
                b.Put(x, y, x < x0 + w - 6 * s ? Wall : WallShade);
        b.Polygon(new[] { new Vector2(x0 - s, foot - h), new Vector2(x0 + 4 * s, foot - h - 4 * s),
            new Vector2(x0 + w - 3 * s, foot - h - 4 * s), new Vector2(x0 + w + s, foot - h) }, Roof);
        for (var x = x0 - s; x < x0 + w + s; x++)
            b.Put(x, foot - h, RoofDark);
        for (var y = foot - h / 2 - 2 * s; y < foot; y++)
            for (var x = x0 + w; x < x0 + w + 9 * s; x++)
                b.Put(x, y, WallShade);
        b.Polygon(new[] { new Vector2(x0 + w, foot - h / 2 - 2 * s), new Vector2(x0 + w + 9 * s + s, foot - h / 2 - 2 * s),
            new Vector2(x0 + w, foot - h / 2 - 5 * s) }, Roof);
        for (var i = 0; i < 3; i++)
            for (var y = foot - h + 3 * s; y < foot - h + 5 * s; y++)
                for (var x = x0 + 3 * s + i * 6 * s; x < x0 + 4 * s + i * 6 * s + (s > 1 ? 1 : 0); x++)
                    b.Put(x, y, Door);
        for (var y = foot - 4 * s; y < foot; y++)
            for (var x = x0 + 9 * s; x < x0 + 11 * s; x++)
                b.Put(x, y, Door);
    }

    static void CypressTree(SignatureArt.Bake b, int x, int foot, int tall)
    {
        b.Polygon(new[] { new Vector2(x, foot - tall), new Vector2(x + 3, foot - tall * 0.6f),
            new Vector2(x + 3.5f, foot - 2), new Vector2(x - 2.5f, foot - 2), new Vector2(x - 2f, foot - tall * 0.6f) }, Cypress);
        b.Line(new[] { new Vector2(x, foot - tall + 2), new Vector2(x - 1, foot - 4) }, CypressLit);
    }

    /// <summary>Rounded groves of three scales, grown along the segment's lower band.</summary>
    static void Grove(SignatureArt.Bake b, int foot, int scale, int seed)
    {
        // A fixed seed gives the same grove every bake, so a strip looks the same on every run.
        var rng = new System.Random(seed);
        // Scale 0 is the far copse, 1 the near stage grove, 2 the close orchard.
        var r = scale == 0 ? 7 : scale == 1 ? 13 : 11;
        var gap = scale == 0 ? 16 : scale == 1 ? 28 : 24;
        void Blob(SignatureArt.Bake u, int cx, int cy, int rx, int ry, Color c)
        {
            for (var y = cy - ry; y <= cy + ry; y++)
                for (var x = cx - rx; x <= cx + rx; x++)
                {
                    var du = (x - cx) / (rx + 0.5f);
                    var dv = (y - cy) / (ry + 0.5f);
                    if (du * du + dv * dv <= 1f) PutWrap(u, x, y, c);
                }
        }
        // Trees start 0–3 px in and repeat every gap; anything that spills past the strip width
        // wraps back through PutWrap, so the lap tiles without a seam.
        for (var cx = rng.Next(4); cx < b.Width; cx += gap)
        {
            var lean = cx + rng.Next(3);
            var rx = r + rng.Next(3);
            var ry = (int)(rx * 0.82f);
            // The crown centre sits high enough that the crown's foot clears the ground by 1 + r/2
            // rows, leaving trunk showing.
            var cy = foot - ry - 1 - r / 2;
            for (var y = cy + ry - 2; y < foot; y++)
            {
                PutWrap(b, lean, y, Trunk);
                if (scale > 0) PutWrap(b, lean + 1, y, Trunk);
            }
            for (var x = lean - rx; x <= lean + rx; x++)
                PutWrap(b, x, foot - 1, Shade);
            Blob(b, lean, cy, rx, ry, Leaf);
            Blob(b, lean - rx / 5, cy - ry / 5, rx * 4 / 5, ry * 3 / 4, LeafMid);
            Blob(b, lean - rx / 3, cy - ry / 2, rx / 2, ry / 3, LeafLit);
            for (var j = 0; j < rx; j++)
            {
                // The rim highlight covers the arc from 1.15π to 1.75π, the upper left of the
                // crown.
                var a = Mathf.Pi * (1.15f + 0.6f * j / rx);
                PutWrap(b, lean + (int)(Mathf.Cos(a) * rx), cy + (int)(Mathf.Sin(a) * ry), LeafRim);
            }
            // Butterball crown: a few extra lobes up top.
            for (var k = 0; k < 4 + scale; k++)
            {
                var a = (float)rng.NextDouble() * Mathf.Tau;
                Blob(b, lean + (int)(Mathf.Cos(a) * rx * 0.9f), cy + (int)(Mathf.Sin(a) * ry * 0.9f),
                    Math.Max(1, rx / 4), Math.Max(1, ry / 4), k % 2 == 0 ? Leaf : LeafMid);
            }
            // Fruit in the green: one pixel at the smallest scale, small
            // shaded blobs at the larger ones.
            for (var k = 0; k < 5 + scale * 3; k++)
            {
                // Fruit stays at least 2 px inside the crown's left edge; rng.Next needs 2·rx − 3
                // > 0, which holds since rx ≥ 7.
                var fx = lean - rx + 2 + rng.Next(2 * rx - 3);
                var fy = cy - ry / 2 + rng.Next(ry + 2);
                if (scale == 0) PutWrap(b, fx, fy, Fruit);
                else
                {
                    var rr = scale == 2 ? 2 : 1;
                    Blob(b, fx, fy, rr, rr, FruitDark);
                    Blob(b, fx, fy, rr, rr - (scale == 2 ? 1 : 0), Fruit);
                    PutWrap(b, fx - (rr > 1 ? 1 : 0), fy - rr + 1, FruitLit);
                }
            }
        }
    }

    /// <summary>
    /// PosMod wraps negative x too, so blobs left of 0 reappear at the right edge.
    /// </summary>
    static void PutWrap(SignatureArt.Bake b, int x, int y, Color c) =>
        b.Put(Mathf.PosMod(x, b.Width), y, c);

    /// <summary>
    /// The dirt lane: two ruts and a grass edge on top. <paramref name="close"/>
    /// picks the rut rows, and the stage strip (1) turns back to grass
    /// from row 60 down.
    /// </summary>
    static void Track(SignatureArt.Bake b, int close)
    {
        // 999 is past any strip height, so the close strip never turns back to grass.
        var tail = close == 1 ? 60 : 999;
        for (var y = 0; y < b.Height; y++)
            for (var x = 0; x < b.Width; x++)
            {
                var n = SpeedFx.Hash(x * 3 + close, y * 7);
                var c = n < 0.12f ? DustDark : n > 0.9f ? DustLit : Dust;
                // The top three rows are the grass edge, the first of them always the deepest
                // shade.
                if (y < 3)
                    c = y == 0 ? GrassDeep : SpeedFx.Hash(x, 5) > 0.5f ? GrassDark : Grass;
                // The ruts are 12 and 26 rows down in the close strip, 18 and 40 in the stage
                // strip, each with a lit row just under it.
                var rut1 = close == 1 ? 18 : 12;
                var rut2 = close == 1 ? 40 : 26;
                if (y == rut1 || y == rut2) c = Rut;
                if (y == rut1 + 1 || y == rut2 + 1) c = DustLit;
                if (y > 4 && SpeedFx.Hash(x / 2, y / 2 + 91) > 0.975f) c = Shade;
                if (y >= tail)
                {
                    // The dirt runs on 0–4 rows past the tail before the grass takes over, so the
                    // boundary is ragged.
                    var len = (int)(SpeedFx.Hash(x, 77) * 5f);
                    c = y < tail + len ? Dust : (x + y) % 5 == 0 ? GrassDeep : SpeedFx.Hash(x, y) > 0.6f ? GrassDark : Grass;
                }
                b.Put(x, y, c);
            }
    }

    /// <summary>
    /// A small running rival in silhouette with a lit rim: two legs that
    /// alternate by step (or stand straight), arms, body, head and bill,
    /// facing forward or back, with one white eye.
    /// </summary>
    static void DrawRival(PixelPen pen, Vector2 feet, float s, int step, bool back = false, bool stand = false)
    {
        var mid = feet + new Vector2(0, -12f * s);
        Vector2 R(float x, float y) => mid + new Vector2(x, y) * s;
        // The rim pass is drawn first, 1 px up and right, and the body is drawn over it, so only
        // its upper right edge stays lit.
        foreach (var (shift, col) in new[] { (new Vector2(1, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (R(x, y) + shift).Floor();
            var e = col;
            var th = Math.Max(1, (int)(3f * s));
            foreach (var side in new[] { -1f, 1f })
            {
                // The two legs take opposite parities of step, so one is lifted while the other is
                // planted.
                var lift = !stand && (step + (side > 0 ? 1 : 0)) % 2 == 0;
                Vector2 knee, toe, heel;
                if (!stand)
                {
                    knee = new Vector2(side * 2 + (lift ? 4 : -3), 6);
                    toe = new Vector2(side * 2 + (lift ? 6 : -4), 12);
                    heel = toe;
                }
                else
                {
                    knee = new Vector2(side * 2, 6);
                    toe = new Vector2(side * 2, 12);
                    heel = toe;
                }
                pen.Line(P(side * 2, 2), P(knee.X, knee.Y), e, th);
                pen.Line(P(knee.X, knee.Y), P(heel.X, heel.Y), e, th);
                pen.Oval(P(heel.X + 1, heel.Y + 1), new Vector2(3, 1.5f) * s, e);
            }
            // Arms swinging with the step.
            pen.Line(P(-3, -8), P(-8, -2 + step % 2 * 2), e, th);
            pen.Line(P(3, -8), P(8, -3 - step % 2 * 2), e, th);
            // The body, the head and the bill.
            pen.Blob(new (Vector2, Vector2)[] { (P(0, -6), new Vector2(7, 8) * s), (P(1, 0), new Vector2(6, 5) * s) }, e);
            var dir = back ? -1 : 1;
            var head = P(3 * dir, -17);
            pen.Disc(head, 6f * s, e);
            pen.Oval(head + new Vector2(6 * dir, 1) * s, new Vector2(3.5f, 2.5f) * s, e);
            pen.Polygon(new[] { head + new Vector2(-4 * dir, -3) * s, head + new Vector2(-6 * dir, -11) * s, head + new Vector2(0, -5) * s }, e);
        }
        // The eye, on whichever side he faces.
        pen.Dot(R(back ? -7 : 7, -18f).Floor(), Colors.White, 1);
    }

    /// <summary>The bundle: an off-white sack with a dark edge, a tied
    /// neck, a ribbon band and one white highlight, tilted about its foot.</summary>
    static void DrawBundle(PixelPen pen, Vector2 foot, int s, float tilt = 0f)
    {
        // Offsets are rotated about the foot before scaling, so the bundle tips over where it
        // touches the ground.
        Vector2 D(float x, float y) => (foot + new Vector2(x, y).Rotated(tilt) * s).Floor();
        pen.Oval(D(0, -3), new Vector2(5.5f, 4.5f) * s, ClothEdge);
        pen.Oval(D(0, -3), new Vector2(4.5f, 3.5f) * s, Cloth);
        pen.Oval(D(1.5f, -2), new Vector2(2.5f, 2) * s, ClothShade);
        // The gathered neck above the knot, then the ribbon across it.
        pen.Polygon(new[] { D(-3, -7), D(-4.5f, -11), D(-1, -9), D(1, -9), D(4.5f, -11), D(3, -7) }, ClothEdge);
        var dip = new[] { D(-2.5f, -7.5f), D(-3.5f, -10), D(-1, -8.5f), D(1, -8.5f), D(3.5f, -10), D(2.5f, -7.5f) };
        pen.Polygon(dip, Cloth);
        pen.Box(new Rect2(D(-2, -8), new Vector2(4 * s, 2 * s)), Ribbon);
        pen.Box(new Rect2(D(-2, -7), new Vector2(4 * s, s)), RibbonDark);
        pen.Dot(D(-2.5f, -5), Colors.White, s);
    }

    /// <summary>One tongue: an edge band, a shade band, a mid band raised a
    /// pixel, rounded at the tip, with a light top line every other stretch
    /// and faint ribs.</summary>
    void DrawTongue(PixelPen pen, IReadOnlyList<Vector2> p, int width, bool tip = true)
    {
        // With fewer than two points there is no segment to draw.
        if (p.Count < 2)
            return;
        void Seg(Color c, int w, float up)
        {
            for (var i = 1; i < p.Count; i++)
                pen.Line((p[i - 1] + new Vector2(0, up)).Floor(), (p[i] + new Vector2(0, up)).Floor(), c, w);
        }
        // The bands go widest first, so each narrower band paints over the last and leaves a 1 px
        // rim of the darker one.
        Seg(_tEdge, width + 2, 0);
        if (tip) pen.Disc(p[p.Count - 1].Floor(), width / 2f + 1.5f, _tEdge);
        Seg(_tShade, width, 0);
        if (tip) pen.Disc(p[p.Count - 1].Floor(), width / 2f + 0.5f, _tShade);
        // The mid band is drawn one pixel up, leaving the shade band showing underneath as the
        // tongue's lower side.
        Seg(_tMid, Math.Max(1, width - 2), -1);
        if (tip) pen.Disc((p[p.Count - 1] + new Vector2(0, -1)).Floor(), width / 2f - 0.5f, _tMid);
        // The paler top band every other stretch, and a faint knuckle rib.
        for (var i = 2; i < p.Count; i += 2)
            pen.Line((p[i - 2] + new Vector2(0, -width / 2)).Floor(), (p[i - 1] + new Vector2(0, -width / 2)).Floor(), _tLight, 1);
        // The rib dots stop two points short of the end, keeping them off the rounded tip.
        for (var i = 3; i < p.Count - 2; i += 3)
        {
            var mid = p[i].Floor();
            pen.Dot(mid, _tEdge with { A = 0.5f }, 1);
        }
    }

    /// <summary>A quadratic curve from a through c toward b, cut off at the
    /// fraction u, with an optional wave along it.</summary>
    static Vector2[] Curve(Vector2 a, Vector2 c, Vector2 b, float u, float wave = 0f, float phase = 0f)
    {
        var len = a.DistanceTo(c) + c.DistanceTo(b);
        // About one segment per 3 px of the drawn length, and never fewer than 2; with a = 120 px
        // of path and u = 1 that is 41 steps.
        var steps = Math.Max(2, (int)(len * Math.Max(0.05f, u) / 3f) + 1);
        var pts = new Vector2[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var f = u * i / steps;
            var q = 1 - f;
            var p = q * q * a + 2 * q * f * c + f * f * b;
            if (wave != 0f)
                p += new Vector2(0, wave * Mathf.Sin(f * 9 + phase) * f * (1 - f) * 4);
            pts[i] = p;
        }
        return pts;
    }

    /// <summary>How far the close meadow has run, and the view's swing
    /// that settles over it after the drop.</summary>
    static float Scroll1(float t) => 36f * t;
    /// <summary>
    /// The swing settles over 0.3 s to 0.62 s, where the ease argument runs from 0 to 1.
    /// </summary>
    static float Swing(float t) => Mathf.Round(FarFeet1 * (1f - SignatureArt.EaseBoth((t - 0.3f) / 0.32f)));

    /// <summary>Where the bundle is in the close view: it arcs down to the
    /// lane by Lands, tumbling, then rides away with the lane after a small
    /// bounce.</summary>
    static (Vector2 at, float tilt) Bundle1(float t)
    {
        var a = new Vector2(Rival1X(Pop) + 2, 24);
        var b = new Vector2(Rival1X(Pop) + 4, FarFeet1);
        if (t < Lands)
        {
            // f goes from 0 at Pop to 1 at Lands.
            var f = (t - Pop) / (Lands - Pop);
            // The lift uses f·Catch (f·1.2) clamped to 1, so the 26 px arc finishes at f ≈ 0.83
            // and the bundle then slides the last stretch flat. It turns f·6 radians on the way
            // down.
            return (a.Lerp(b, f) - new Vector2(0, 26 * Mathf.Sin(Mathf.Pi * Mathf.Min(1, f * Catch))), f * 6f);
        }
        var c = t - Lands;
        // A 4 px bounce over the first 0.16 s after landing.
        var bounce = c < 0.16f ? 4f * Mathf.Sin(Mathf.Pi * c / 0.16f) : 0f;
        // From landing on, the bundle moves left by exactly the lane's scroll since Lands, so it
        // stays put on the ground.
        return (b - new Vector2(Scroll1(t) - Scroll1(Lands), bounce), 0f);
    }

    static float Rival1X(float t) => 116f + 10f * t;

    public override void PaintClose(CanvasItem c, float t)
    {
        var right = _v1.X + 2;
        var swing = Swing(t);
        var meadow = Scroll1(t);
        var pen = Pen(c);

        var o = _c0 - new Vector2(swing, 0f);
        c.DrawTexture(_sky1, new Vector2(-Mathf.Round(swing * 0.25f), 0));
        var foot = (int)_c0.Y + 40;
        // The orchard rides at half the meadow's pace, the lane at its full pace.
        for (var x = -Mathf.PosMod(Mathf.Round(meadow * 0.5f + swing * 0.6f), 96); x < right; x += 96)
            c.DrawTexture(_trees1, new Vector2(x, 0));
        for (var x = -Mathf.PosMod(Mathf.Round(meadow + swing), 96); x < right; x += 96)
            c.DrawTexture(_track1, new Vector2(x, foot));

        // The rival running along the far side.
        var s = o + new Vector2(Rival1X(t), FarFeet1);
        var at = s.Floor();
        pen.Oval((at + new Vector2(1, 1)), new Vector2(7, 1.5f), Shade with { A = 0.6f });
        DrawRival(pen, at, 1f, SignatureArt.Step(t, 12));
        // The puff as the bundle drops from him.
        if (t >= Pop && t < 0.4f)
        {
            // f runs 0 to 1 over 0.2–0.4 s, since Pop is both the start and the length.
            var f = (t - Pop) / Pop;
            var m = (o + new Vector2(Rival1X(t) - 2, 26)).Floor();
            pen.Sparkle(m, 3 + (int)(3 * (1 - f)), Colors.White with { A = 1 - f }, Haze);
            for (var i = 0; i < 6; i++)
            {
                var a2 = i * Mathf.Tau / 6;
                pen.Dot((m + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * (3 + 8 * f)).Floor(), Haze with { A = 1 - f }, 1);
            }
        }
        if (t >= Pop)
        {
            var (at0, tilt) = Bundle1(t);
            var bundle = (o + at0).Floor();
            if (t >= Lands)
                pen.Oval(bundle + new Vector2(0, 1), new Vector2(6, 1.5f), Shade with { A = 0.6f });
            DrawBundle(pen, bundle, 1, tilt);
            if (t >= Spot && t < 0.83f)
                pen.Sparkle(bundle + new Vector2(-3, -9), 2 + SignatureArt.Step(t - Spot, 12) % 2, Colors.White, Haze);
        }

        // Lickitung in the near foreground.
        var step = SignatureArt.Step(t, 14);
        // The returned bounds are not used.
        Sprite.Bounds(step);
        var off = t >= Lash ? 2 : 0;
        // The 2 px shift at the lash throws him forward, and Step(t, 7) % 2 bobs him up one pixel
        // on alternate steps.
        s = o + new Vector2(4 + off, Feet1 - _bottom - SignatureArt.Step(t, 7) % 2);
        var at2 = s.Floor();
        Sprite.Draw(c, step, at2);
        var eye = at2 + _eye[Mathf.PosMod(step, Sprite.Count)];
        if (t >= Spot && t < 0.78f)
            pen.Sparkle(eye + new Vector2(1, 0), 2 + SignatureArt.Step(t - Spot, 16) % 2,
                Colors.White, Haze);
        // The tongue tip twitching and drool dripping before the lash.
        var tip = at2 + _tip[Mathf.PosMod(step, Sprite.Count)];
        if (t >= Lick && t < Lash)
        {
            var f = (t - Lick) / (Lash - Lick);
            var star = tip + new Vector2(1 + SignatureArt.Step(t, 16) % 2, -1);
            pen.Disc(star.Floor(), 2.5f, _tLight);
            // Two drops, half a cycle apart, each falls 10 px and fades twice over the lick.
            var p1 = Mathf.PosMod(f * 2f, 1f);
            pen.Disc((tip + new Vector2(2, 4 + 10 * p1)).Floor(), 1.5f, Sweat with { A = 1 - p1 });
            var p2 = Mathf.PosMod(p1 + 0.5f, 1f);
            pen.Disc((tip + new Vector2(-3, 4 + 10 * p2)).Floor(), 1f, Sweat with { A = 1 - p2 });
        }

        if (t >= Lash)
        {
            var at3 = Bundle1(t).at;
            var p0 = o + at3 + new Vector2(0, -4);
            var ctl = (tip + p0) * 0.5f + new Vector2(6, -4);
            // The lash eases out over Pop (0.2 s) and reaches only 70% of the way to the bundle;
            // the stage shows the catch.
            var f = SignatureArt.EaseOut((t - Lash) / Pop) * 0.7f;
            var pts = Curve(tip, ctl, p0, f, 2.5f, t * 40f);
            DrawTongue(pen, pts, 5);
            for (var i = 1; i < 4; i++)
            {
                // Speed lines take every fourth point back from the tip; Math.Max keeps short
                // curves from indexing below 0.
                var gp = pts[Math.Max(0, pts.Length - 1 - i * 4)];
                var bk = (gp + new Vector2(-6 - 4 * i, -6 + i * 5)).Floor();
                var cl = (gp + new Vector2(-1 - 3 * i, -6 + i * 5)).Floor();
                pen.Line(bk, cl, Colors.White with { A = 0.7f }, 1);
            }
        }

        _motes1.Draw(c, t, Vector2.Zero, 10f);
        pen.Box(new Rect2(0, 0, right, _v1.Y + 2), Haze with { A = 0.08f + 0.03f * Mathf.Sin(t * 9f) });
    }

    /// <summary>How far the stage's lane has run at <paramref name="t"/>:
    /// a steady pace until the gulp, then easing to a stop.</summary>
    static float Scroll(float t)
    {
        // 22 px a second from StageFrom until the gulp; before StageFrom the Max below holds it at
        // 0.
        var dist = 22 * (Math.Min(t, Gulp) - StageFrom);
        if (t > Gulp)
        {
            var u = Math.Min(t, Stop) - Gulp;
            // Slowing evenly to zero over Gulp–Stop (0.18 s) adds 22 · 0.09 = 1.98 px, after which
            // the distance holds.
            dist += 22 * (u - u * u / (2 * (Stop - Gulp)));
        }
        return Math.Max(0, dist);
    }

    /// <summary>How far the stage view has ridden out toward the bundle:
    /// out by the catch, then back in over the reel.</summary>
    static float RideOut(float t)
    {
        if (t < 1.26f) return Mathf.Round(Ride * SignatureArt.EaseOut((t - StageFrom) / (Catch - StageFrom)));
        // The view rides back from 0.06 s after the catch (1.26 s) over 0.18 s, so the caught
        // bundle is held in view first.
        return Mathf.Round(Ride * (1 - SignatureArt.EaseIn((t - Catch - 0.06f) / 0.18f)));
    }

    /// <summary>How far the tongue reaches: out to the bundle, held at the
    /// catch, then reeled back by the gulp.</summary>
    static float Reach(float t)
    {
        // The tongue is already half out when the stage comes in, and reaches fully within 0.15 s.
        if (t < Catch) return 0.5f + 0.5f * SignatureArt.EaseOut((t - StageFrom) / 0.15f);
        if (t < Reel) return 1;
        // Reeled back over Gulp − Reel = 0.16 s, reaching zero at the gulp.
        return 1 - SignatureArt.EaseIn((t - Reel) / (Gulp - Reel));
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card slides in vertically as the stage comes in and leaves
        // sideways at the exit, snapped to pixels.
        var b = screen.Y * 0.4f * (1 - SignatureArt.EaseOut((t - CardFrom) / Pop));
        return new Vector2(Snap(screen.X * SignatureArt.EaseIn((t - ExitFrom) / Pop)), Snap(b));
    }

    public override Vector2I StageView(float t)
    {
        var hit = t - Gulp;
        // The jolt lasts 0.12 s from the gulp, flipping up and down at 24 steps a second.
        if (hit < 0 || hit >= 0.12f) return Vector2I.Zero;
        // A short jolt as he gulps.
        return new Vector2I(0, Jolt(SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1));
    }

    /// <summary>The stage: the panned landscape, the rival and the runners
    /// behind him, the bundle on the lane, Lickitung's tongue reaching it,
    /// the reel and gulp, the second lick, the hearts, the shiver and the
    /// dash away.</summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var back = RideOut(t);
        var stageX = Scroll(t);
        var pen = Pen(c);

        var o = (Vector2)_o2 - new Vector2(back, 0);
        c.DrawTexture(_sky2, new Vector2(-Mathf.Round(back * 0.1f), 0));
        // Heat haze over the band around the horizon, every other scanline.
        for (var y = _o2.Y + Horizon - 26; y < _o2.Y + Horizon + 2; y += 2)
        {
            var w = (int)Mathf.Round(Mathf.Sin(y * 0.7f + t * 11));
            if (w != 0)
                c.DrawTextureRectRegion(_sky2, new Rect2(-Mathf.Round(back * 0.1f) + w, y, _width2 + 8, 2),
                    new Rect2(0, y, _width2 + 8, 2));
        }
        // The far copses, the near grove and the lane, each on its own lap.
        for (var x = -Mathf.PosMod(Mathf.Round(stageX * 0.3f + back * 0.35f), FarTreePeriod); x < _width2; x += FarTreePeriod)
            c.DrawTexture(_farTrees2, new Vector2(x, 0));
        for (var x = -Mathf.PosMod(Mathf.Round(stageX * 0.65f + back * 0.7f), TreePeriod); x < _width2; x += TreePeriod)
            c.DrawTexture(_trees2, new Vector2(x, 0));
        for (var x = -Mathf.PosMod(Mathf.Round(stageX + back), TrackPeriod); x < _width2; x += TrackPeriod)
            c.DrawTexture(_track2, new Vector2(x, o.Y + TrackTop));

        // The rival runs at Left (34 px/s) and speeds up by 70 px/s once the lane stops.
        var run = 252f + Left * (t - StageFrom) + (t > Stop ? 70f * (t - Stop) : 0f);
        var s = o + new Vector2(run, 102);
        var at = s.Floor();
        // Between the catch and 1.65 s he turns back and runs at half the step rate, with sweat
        // drops.
        var leap = t >= Catch && t < 1.65f;
        pen.Oval(at + new Vector2(1, 1), new Vector2(7, 1.5f), Shade with { A = 0.55f });
        DrawRival(pen, at, 1f, SignatureArt.Step(t, leap ? 6 : 12), leap);
        if (leap)
        {
            for (var i = 0; i < 2; i++)
            {
                var f = Mathf.PosMod((t - Catch) * 3f + i * 0.5f, 1f);
                s = at + new Vector2(-8 - 3 * f, -30 + 6 * f);
                pen.Dot(s.Floor(), Sweat with { A = 1 - f }, 2);
            }
        }
        // Three more runners passing along the far lane, each kicking up dust.
        foreach (var (start, speed, heft) in new (float, float, int)[] { (1.84f, 230, 0), (2.06f, 250, 1), (2.34f, 240, 2) })
        {
            if (t < start) continue;
            var ax = -16 + speed * (t - start);
            // A runner is skipped once it is more than Heart (20) px past the right edge.
            if (ax > _width2 + Heart) continue;
            s = new Vector2(_o2.X + ax, _o2.Y + FarLane + (heft == 1 ? -3 : 0));
            var arrow = s.Floor();
            pen.Oval(arrow + new Vector2(1, 1), new Vector2(7, 1.5f), Shade with { A = 0.55f });
            DrawRival(pen, arrow, 1, SignatureArt.Step(t, 12) + heft);
            for (var i = 0; i < 3; i++)
            {
                var f = Mathf.PosMod(t * 3f + i * 0.33f + heft * 0.2f, 1f);
                s = arrow + new Vector2(-8 - 14 * f, -2 - 3 * f);
                pen.Disc(s.Floor(), 2 + 3 * f, DustLit with { A = 0.6f * (1 - f) });
            }
        }

        // The bundle on the lane, and its shadow until it is caught.
        var at2 = o + new Vector2(ItemX - stageX, 102);
        var reach = Reach(t);
        if (t < Catch)
            pen.Oval(at2.Floor() + new Vector2(0, 1), new Vector2(6, 1.5f), Shade with { A = 0.6f });

        // The step rate is 9 until the stop, 6 while standing, and 22 for the shiver and the dash.
        var step = t < Stop ? SignatureArt.Step(t, 9) : t < Shiver ? SignatureArt.Step(t, 6) : SignatureArt.Step(t, 22);
        // He covers 420 px over 0.42 s, easing in.
        var dash = t >= Dash ? 420f * SignatureArt.EaseIn((t - Dash) / 0.42f) : 0f;
        var flinch = t >= Shiver && t < Dash ? (SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1) : 0;
        // A hop just after the gulp.
        var hop = t >= Gulp && t < 1.6f ? -Mathf.Round(4f * Mathf.Sin(Mathf.Pi * (t - Gulp) / 0.16f)) : 0;
        // The bob runs only while the lane moves or he dashes.
        s = o + new Vector2(Left + flinch + dash, Lane - _bottom + hop - (t < Stop || t >= Dash ? SignatureArt.Step(t, 6) % 2 : 0));
        var at3 = s.Floor();
        // His shadow stays on the lane while he hops.
        s = o + new Vector2(Left + dash + Sprite.Size.X * 0.45f, 125);
        pen.Oval(s.Floor(), new Vector2(Sprite.Size.X * 0.36f, 3), Shade with { A = 0.6f });
        if (t >= Dash)
        {
            for (var i = 0; i < 4; i++)
            {
                var f = Mathf.PosMod((t - Dash) * 4f + i * 0.25f, 1f);
                var kick = at3 + new Vector2(6 - 30 * f, _bottom - 3 - 6 * f);
                pen.Disc(kick.Floor(), 3 + 6 * f, DustLit with { A = 0.7f * (1 - f) });
            }
        }
        Sprite.Draw(c, step, at3);

        var tip = at3 + _tip[Mathf.PosMod(step, Sprite.Count)];
        if (t < Gulp)
        {
            // The tongue arcs high out to the bundle, then carries it back.
            var rim = at2 + new Vector2(2, -5);
            var ctl = (tip + rim) * 0.5f + new Vector2(10, -46);
            var pts = Curve(tip, ctl, rim, reach, t < Catch ? 2f : 0f, t * 30f);
            DrawTongue(pen, pts, 6);
            var end = pts[pts.Length - 1];
            if (t >= Catch)
            {
                DrawBundle(pen, (end + new Vector2(-1, 6)).Floor(), 1, t < Reel ? 0f : -0.5f);
                // The tip curled around the caught bundle.
                pen.Ring((end + new Vector2(0, 2)).Floor(), new Vector2(6, 5), _tEdge, 3, -1);
                pen.Ring((end + new Vector2(0, 2)).Floor(), new Vector2(5, 4), _tMid, 2, -1);
            }
            else
                DrawBundle(pen, at2.Floor(), 1);
            // Speed lines along the tongue, trailing the way it moves.
            for (var k = 1; k < 5; k++)
            {
                var q = pts[Math.Max(0, pts.Length - 1 - k * 5)];
                var side = t < Catch ? -1 : 1;
                var p0 = (q + new Vector2(side * (4 + 4 * k), -8)).Floor();
                var p1 = (q + new Vector2(side * (12 + 5 * k), -8)).Floor();
                pen.Line(p0, p1, Colors.White with { A = 0.6f }, 1);
            }
            // The strike sheet flash fades out over 0.12 s, ending at 1.32 s.
            if (t >= Catch && t < 1.32f)
                StrikeSheet.Draw(c, 0, end.Floor(), 48, false, 0, Period1,
                    new Color(1, 1, 1, 1 - (t - Catch) / 0.12f));
        }
        else if (t >= LickFace && t < 2.2f)
        {
            // A second lick: a curve out from the mouth sweeping up past his face.
            var f = (t - LickFace) / 0.5f;
            var w = Mathf.Sin(Mathf.Pi * f);
            var face = at3 + _eye[Mathf.PosMod(step, Sprite.Count)] + new Vector2(10 - 22 * f, -14 * w);
            var pts = Curve(tip, tip + new Vector2(18, -26 * w), face, 1f);
            DrawTongue(pen, pts, 5);
        }
        else if (t < LickFace)
        {
            // Crumbs of cloth bursting out as he gulps.
            var f = (t - Gulp) / (LickFace - Gulp);
            var eye2 = at3 + _eye[Mathf.PosMod(step, Sprite.Count)] + new Vector2(8, 8);
            for (var i = 0; i < 5; i++)
            {
                var a = -Mathf.Pi * 0.5f + (i - 2) * 0.6f;
                pen.Dot((eye2 + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (4 + 12 * f)).Floor(),
                    Cloth with { A = 1 - f }, 2);
            }
        }

        // Hearts rising from him one after another, fading near the top.
        foreach (var heartAt in new[] { 1.58f, 1.86f, 2.12f, 2.38f })
        {
            var f = (t - heartAt) / 0.6f;
            if (f < 0 || f >= 1) continue;
            // The hash gives each heart a fixed horizontal place; it rises Left (34) px over its
            // 0.6 s.
            var tap = at3 + _eye[Mathf.PosMod(step, Sprite.Count)] + new Vector2(-8 + 22 * SpeedFx.Hash((int)(heartAt * 100), 3) + 4 * Mathf.Sin(f * 8), -16 - Left * f);
            StatusSheet.Draw(c, Heart + Math.Min(3, SignatureArt.Step(f * 0.6f, 12)), tap.Floor(),
                48, false, 0, Period1, new Color(1, 1, 1, f > 0.7f ? (1 - f) / (1 - 0.7f) : 1));
        }
        // The shiver: a flickering ring of short white strokes around him.
        if (t >= Shiver && t < Dash)
        {
            var sk = at3 + new Vector2(Sprite.Size.X * 0.4f, _bottom * 0.5f);
            for (var i = 0; i < 6; i++)
            {
                var a = i * Mathf.Tau / 6 + 0.3f;
                // The ring radius flickers between 34 and 38 px, squashed to 75% vertically.
                var d = 34 + 4 * (SignatureArt.Step(t, 20) % 2);
                var sk2 = sk + new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d * 0.75f);
                var p0 = sk2.Floor();
                var p1 = sk2 + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 5;
                pen.Line(p0, p1.Floor(), Colors.White, 1);
            }
        }
        _motes2.Draw(c, t, Vector2.Zero, 6f);
        pen.Box(new Rect2(0, 0, _width2, _height2), Haze with { A = 0.06f + 0.02f * Mathf.Sin(t * 9f) });
    }

    /// <summary>Two flashes: a soft one at the lash and a stronger one at
    /// the catch.</summary>
    public override float Flash(float t)
    {
        if (t >= Lash && t < Lash + 0.04f)
            return Bright(0.3f);
        if (t >= Catch && t < Catch + 0.05f)
            return Bright(0.4f);
        return 0f;
    }
}
