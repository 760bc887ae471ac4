/*
 * Plays a two-part fire-attack cutaway for one species: a close shot in a foundry where the sprite
 * kindles and hurls six fireballs, then a scrolling stage shot where it throws nine aimed
 * fireballs at three rivals running alongside. Load samples the sprite's own bright, saturated
 * colours into a five-step ramp that tints every flame, and finds per-frame hand points and an arm
 * mask. Bake draws the static backdrops into textures once. PaintClose and PaintStage then draw
 * each frame from the time alone, so Load must succeed and Bake must run before either paint.
 * Flight is the shared source for projectile paths, hit times, rival reactions and stage jolts.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

public sealed class FireballBarrageScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Kindle is both when the first close-up flame starts to grow and how long each close hand
    /// flash lasts, since Burst gets since / Kindle as its 0..1 progress.
    /// </summary>
    private const float Kindle = 0.10f;
    /// <summary>
    /// Close throw i leaves at FirstThrow + i * ThrowGap, so the six go at 0.42, 0.51 and so on up
    /// to 0.87. Load also reuses 0.42 as the fraction of box height searched for hands.
    /// </summary>
    private const float FirstThrow = 0.42f;
    private const float ThrowGap = 0.090f;
    private const int CloseThrows = 6;
    /// <summary>
    /// Barrage throw k leaves at Barrage + k * Gap, so the nine throws run from 1.08 to 1.68.
    /// </summary>
    private const float Barrage = 1.08f;
    private const float Gap = 0.075f;
    /// <summary>
    /// The camera eases PanBy pixels ahead over PanFor seconds starting at PanOut, and eases back
    /// over the same span starting at PanBack.
    /// </summary>
    private const float PanOut = 1.32f;
    private const float PanFor = 0.45f;
    private const float PanBack = 2.24f;
    /// <summary>
    /// From Overheat on, the racer and camera slow by 40 pixels per second and the arm glow and
    /// steam build up.
    /// </summary>
    private const float Overheat = 1.95f;
    private const int Throws = 9;
    /// <summary>
    /// Pixels per second, used only to estimate flight time when aiming.
    /// </summary>
    private const float FireSpeed = 430f;
    private const float PanBy = 176f;
    /// <summary>
    /// Horizon, Rails and the lanes are rows below the layout origin's Y. Rivals run on Lane1 and
    /// Lane2, and the racer on Lane, the lowest row.
    /// </summary>
    private const int Horizon = 92;
    private const int Rails = 98;
    private const int RoadTop = 103;
    private const int Lane1 = 109;
    private const int Lane2 = 117;
    private const int Lane = 127;
    /// <summary>
    /// Base racer and camera speed in pixels per second. StartX is the racer's world X at
    /// StageFrom.
    /// </summary>
    private const float Pace = 100f;
    private const float StartX = 74f;
    /// <summary>
    /// Pop and Ground also serve as plain numbers. Pop caps the star field height, sets the stage
    /// ember count and is the first impact frame of the fire sheet. Ground is the first frame of
    /// the eight-frame burning loop, the rail highlight period and a colour channel.
    /// </summary>
    private const int Pop = 40;
    private const int Ground = 24;
    private const int Puff = 0;

    /// <summary>
    /// Each rival's world X at StageFrom, its lane row and its running pace. Throw k targets entry
    /// k % 3.
    /// </summary>
    private static readonly (float X, int Lane, float Pace)[] Field =
        [(262f, Lane1, 108f), (300f, Lane2, 104f), (346f, Lane1, 110f)];

    private static readonly MoveSheet FireSheet = new MoveSheet("PRAS-Fire");
    private static readonly MoveSheet SmokeSheet = new MoveSheet("PRAS-Smokescreen");

    /// <summary>
    /// Sky gradient stops from the top down to the horizon. The last stop also fills everything
    /// below the horizon.
    /// </summary>
    private static readonly Color[] Night =
    [
        SignatureArt.Rgb(16, 14, 38), SignatureArt.Rgb(34, 24, 60),
        SignatureArt.Rgb(70, 36, 70), SignatureArt.Rgb(140, 62, 60),
        SignatureArt.Rgb(214, 112, 52)
    ];

    private static readonly Color Steel = SignatureArt.Rgb(28, 22, 36);
    private static readonly Color SteelRim = SignatureArt.Rgb(150, 70, 46);
    private static readonly Color SteelLit = SignatureArt.Rgb(96, 50, 48);
    private static readonly Color Stack = SignatureArt.Rgb(38, 30, 44);
    private static readonly Color Smoke = SignatureArt.Rgb(96, 70, 92);
    private static readonly Color SmokeLit = SignatureArt.Rgb(178, 104, 80);
    private static readonly Color Star = SignatureArt.Rgb(220, 214, 240);
    private static readonly Color Beacon = SignatureArt.Rgb(255, 60, 50);

    private static readonly Color Shed = SignatureArt.Rgb(66, 34, 34);
    private static readonly Color ShedDark = SignatureArt.Rgb(44, 24, 30);
    private static readonly Color ShedRib = SignatureArt.Rgb(84, 44, 40);
    private static readonly Color Molten = SignatureArt.Rgb(255, 214, 120);
    private static readonly Color MoltenHot = SignatureArt.Rgb(255, 248, 220);
    private static readonly Color Glow = SignatureArt.Rgb(250, 140, 48);
    private static readonly Color GlowDeep = SignatureArt.Rgb(190, 70, 36);
    private static readonly Color Rail = SignatureArt.Rgb(160, 100, 70);
    private static readonly Color RailLit = SignatureArt.Rgb(255, 170, 100);
    private static readonly Color Sleeper = SignatureArt.Rgb(44, 32, 34);
    private static readonly Color Road = SignatureArt.Rgb(46, 38, 46);
    private static readonly Color RoadLit = SignatureArt.Rgb(64, 50, 54);
    private static readonly Color RoadDark = SignatureArt.Rgb(34, 28, 36);
    private static readonly Color Puddle = SignatureArt.Rgb(200, 104, 50);
    private static readonly Color PuddleHot = SignatureArt.Rgb(250, 170, 80);
    private static readonly Color Rival = SignatureArt.Rgb(36, 30, 46);
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 160, 80);
    private static readonly Color Steam = SignatureArt.Rgb(236, 232, 236);
    private static readonly Color SteamShade = SignatureArt.Rgb(180, 172, 186);
    private static readonly Color Ladle = SignatureArt.Rgb(58, 46, 50);
    private static readonly Color LadleRim = SignatureArt.Rgb(120, 70, 56);

    /// <summary>
    /// Upper-arm pixel mask, added on top as a glow while overheating.
    /// </summary>
    private BattleSprite? _arms;
    /// <summary>
    /// Lowest bounding-box row across every frame. It serves as the feet line, so frames of
    /// different heights share one ground point.
    /// </summary>
    private int _bottom;
    /// <summary>
    /// Five flame colours from the sprite, ordered dark to white-hot. Every flame drawing indexes
    /// entries 0 to 4, so Load must fill the array first.
    /// </summary>
    private Color[] _ramp = [];
    /// <summary>
    /// Fire sheet recoloured to the ramp. It stays the plain sheet if Load stops early.
    /// </summary>
    private MoveSheet _fire = FireSheet;
    /// <summary>
    /// Per-frame hand points in sprite coordinates: _front is the rightmost solid pixel near the
    /// top and _back the leftmost.
    /// </summary>
    private Vector2[] _front = [];
    private Vector2[] _back = [];

    protected override bool Load()
    {
        // Only this species is handled, and both move sheets must be loaded. Returning false
        // leaves the scene unused.
        if (Species != "magmar" || FireSheet.Sheet is null || SmokeSheet.Sheet is null) return false;
        var count = Sprite.Count;
        for (var f = 0; f < count; f++) _bottom = Math.Max(_bottom, (int)Sprite.Bounds(f).End.Y);
        var votes = new Dictionary<uint, int>();
        // Colours are sampled from every third frame only. Only pixels with saturation above 0.15
        // and value above 0.75 are counted, which leaves out dark and greyish pixels.
        for (var f = 0; f < count; f += 3)
        {
            var at = Sprite.Bounds(f);
            for (var y = (int)at.Position.Y; y < (int)at.End.Y; y++)
                for (var x = (int)at.Position.X; x < (int)at.End.X; x++)
                {
                    var c = Sprite.ColorAt(f, x, y);
                    if (c is null || !(c.Value.S > 0.15f && c.Value.V > 0.75f)) continue;
                    // The key keeps 8-bit RGB only, so pixels that differ just in alpha share one
                    // bucket.
                    votes[Key(c.Value)] = votes.GetValueOrDefault(Key(c.Value)) + 1;
                }
        }
        var keys = new List<Color>();
        var total = 0;
        foreach (var (_, n) in votes) total += n;
        // A colour is kept if it covers more than 1/60 of all counted pixels. With 6000 votes, for
        // example, it needs at least 101.
        foreach (var (key, n) in votes)
            if (n * 60 > total) keys.Add(C(key));
        // The ramp needs at least three distinct colours, or the scene declines to run.
        if (keys.Count < 3) return false;
        keys.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
        // Takes the darkest, the one-third and two-thirds entries, the brightest, and the
        // brightest mixed 60% toward white. With four keys this gives keys[0], keys[1], keys[2],
        // keys[3] and a whitened keys[3].
        _ramp =
        [
            keys[0], keys[keys.Count / 3], keys[keys.Count * 2 / 3],
            keys[^1], SignatureArt.Mix(keys[^1], Colors.White, 0.6f)
        ];
        var ramp = _ramp;
        // Maps each fire-sheet pixel into one of five ramp bands by luma: above 0.85 goes to the
        // white-hot entry, and 0.30 or below goes to the darkest.
        _fire = FireSheet.Recolored(c =>
        {
            var l = Luma(c);
            return l > 0.85f ? ramp[4] : l > 0.70f ? ramp[3] : l > 0.50f ? ramp[2]
                 : l > 0.30f ? ramp[1] : ramp[0];
        });

        _front = new Vector2[count];
        _back = new Vector2[count];
        var arms = new float[count];
        for (var f = 0; f < count; f++)
        {
            var at = Sprite.Bounds(f);
            var rise = (int)at.Position.Y;
            var span = (int)(at.Size.Y * FirstThrow);
            // The shoulder is the first column from the left with a solid pixel in the top three
            // rows of the box. The arms[f] == 0 test ends the column scan once one is found.
            for (var x = (int)at.Position.X; x < (int)at.End.X && arms[f] == 0; x++)
                for (var y = rise; y < rise + 3; y++)
                    if (Sprite.Solid(f, x, y)) { arms[f] = x; break; }
            _front[f] = new Vector2(at.Position.X, rise);
            _back[f] = new Vector2(at.End.X, rise);
            // Scans the top 42% of the box row by row. _front takes the rightmost solid pixel; on
            // ties it keeps the topmost, because rows run downward. _back takes the leftmost solid
            // pixel within the upper 62% of that band.
            for (var y = rise; y < rise + span; y++)
                for (var x = (int)at.Position.X; x < (int)at.End.X; x++)
                    if (Sprite.Solid(f, x, y))
                    {
                        if (x > _front[f].X) _front[f] = new Vector2(x, y);
                        if (y < rise + span * 0.62f && x < _back[f].X) _back[f] = new Vector2(x, y);
                    }
        }
        var shoulder = arms;
        // The arm mask holds pixels more than 10 columns right of the shoulder in the top 42% of
        // the height, or more than 12 columns left of it in the top 26%.
        _arms = Sprite.Where((f, p, _) => (p.X > shoulder[f] + 10 && p.Y < Sprite.Bounds(f).Position.Y + Sprite.Bounds(f).Size.Y * FirstThrow)
                                       || (p.X < shoulder[f] - 12 && p.Y < Sprite.Bounds(f).Position.Y + Sprite.Bounds(f).Size.Y * 0.26f));
        return true;
    }

    /// <summary>
    /// Red goes in bits 16 to 23, green in 8 to 15 and blue in 0 to 7. C reverses this with alpha
    /// set to opaque.
    /// </summary>
    private static uint Key(Color c) => (uint)(c.R8 << 16 | c.G8 << 8 | c.B8);

    private static Color C(uint k) => Color.Color8((byte)(k >> 16), (byte)(k >> 8), (byte)k);

    /// <summary>
    /// Weighted brightness with 0.3, 0.59 and 0.11 weights. It orders the ramp colours and bands
    /// the fire sheet.
    /// </summary>
    private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;

    public override int CloseTexel => 8;

    public override Color NameEdge => SignatureArt.Rgb(104, 22, 18);

    /// <summary>
    /// Rebuilt on every read and returned sorted by time.
    /// </summary>
    public override CutawayCue[] Cues
    {
        get
        {
            var list = new List<CutawayCue>
            {
                CutawayCue.Sound(0.04f, "DUN_Ember", 0.5f),
                CutawayCue.Sound(0.20f, "DUN_Flame_Wheel", 0.45f),
                CutawayCue.Cry(0.30f, 0.9f),
                CutawayCue.Sound(Barrage, "DUN_Will-O-Wisp", 0.45f),
                CutawayCue.Sound(1.60f, "DUN_Flare_Blitz", 0.6f),
                CutawayCue.Sound(1.72f, "DUN_Hit_Neutral", 0.5f),
                CutawayCue.Sound(1.86f, "DUN_Hit_Neutral", 0.45f),
                CutawayCue.Sound(Overheat, "DUN_Speed_Down", 0.5f),
                CutawayCue.Sound(2.34f, "DUN_Mist", 0.55f),
                CutawayCue.Sound(2.60f, "DUN_Ember", 0.35f),
                CutawayCue.Sound(ExitFrom, "DUN_Tile_Step", 0.45f)
            };
            // Adds an ember sound only for the even close throws 0, 2 and 4, the front-hand ones,
            // at 0.42, 0.60 and 0.78.
            for (var i = 0; i < CloseThrows; i += 2)
                list.Add(CutawayCue.Sound(FirstThrow + i * ThrowGap, "DUN_Ember", 0.55f));
            list.Add(CutawayCue.Sound(FirstThrow, "DUN_Flare_Blitz", 0.5f));
            // Sorting is needed because the loop and the final add append cues out of time order.
            list.Sort((a, b) => a.At.CompareTo(b.At));
            return [.. list];
        }
    }

    /// <summary>
    /// PaintClose uses _v1, _house1, _pour1, _pool1 and _embers1. _o2, _width2, _height2 and the
    /// other textures and embers serve the stage paint.
    /// </summary>
    private Vector2I _v1, _o2;
    private int _width2, _height2;
    private ImageTexture _house1 = null!, _sky2 = null!, _mid2 = null!, _road2 = null!;
    private Vector2 _pour1, _pool1;
    private SignatureArt.Embers _embers1 = null!, _embers2 = null!;

    public override void Bake(Vector2I cells)
    {
        // The close backdrop is two pixels larger than the close view each way, matching the +2
        // that PaintClose uses.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        var o = _o2;

        var width = _v1.X + 2;
        var height = _v1.Y + 2;
        // b is the floor line, 22 rows above the bottom. The wall lies above it, a molten channel
        // fills the four rows just over it, and the floor lies below.
        var b = height - 22;
        var house = new SignatureArt.Bake(width, height);
        house.Gradient(0, b, SignatureArt.Rgb(20, 14, Ground), SignatureArt.Rgb(36, 20, 28),
                       SignatureArt.Rgb(70, 32, 32), SignatureArt.Rgb(140, 58, 38),
                       SignatureArt.Rgb(200, 96, 46));
        // Each column gets a faint strut every fourth column that glows toward the floor, a
        // seven-row girder at the top, and a sawtooth truss.
        for (var x = 0; x < width; x++)
        {
            for (var y = 7; y < b - 4; y++)
                if (x % 4 == 0)
                    house.Put(x, y, SignatureArt.Mix(SignatureArt.Rgb(20, 14, Ground), Glow,
                                                     Mathf.Pow((float)y / b, 2.2f) * 0.55f));
            for (var i = 0; i < 7; i++) house.Put(x, i, i == 6 ? SteelLit : Steel);
            // The truss repeats every 52 columns. tri climbs 0 to 26 and back, so the diagonal
            // drops up to 8 rows (26 / 3) below the girder.
            var period = Mathf.PosMod(x, 52);
            var tri = period < 26 ? period : 52 - period;
            house.Put(x, 7 + tri / 3, Steel);
            house.Put(x, 8 + tri / 3, Steel);
            // The first five columns of each 52-column period form a pillar, and its two edge
            // columns glow toward the floor.
            if (period < 5)
                for (var y = 7; y < b - 4; y++)
                    house.Put(x, y, period is 0 or 4 ? SignatureArt.Mix(Steel, Glow, Mathf.Pow((float)y / b, 2) * 0.6f) : Steel);
        }
        // The hanging ladle sits at 12% of the width. Its lip point becomes _pour1, where the
        // animated stream starts.
        var armX = (int)(width * 0.12f);
        const int armY = 22;
        house.Line([new Vector2(armX, 0), new Vector2(armX, armY - 12)], Steel);
        house.Line([new Vector2(armX + 1, 0), new Vector2(armX + 1, armY - 12)], Steel);
        house.Line([new Vector2(armX, armY - 12), new Vector2(armX - 9, armY - 4)], Steel);
        house.Line([new Vector2(armX, armY - 12), new Vector2(armX + 11, armY - 7)], Steel);
        house.Polygon(
        [
            new Vector2(armX - 14, armY - 6), new Vector2(armX + 13, armY - 11),
            new Vector2(armX + 17, armY + 8), new Vector2(armX + 8, armY + 17), new Vector2(armX - 4, armY + 18),
            new Vector2(armX - 11, armY + 10)
        ], Ladle);
        house.Line([new Vector2(armX - 12, armY + 2), new Vector2(armX + 15, armY - 3)], LadleRim);
        house.Line([new Vector2(armX - 10, armY + 9), new Vector2(armX + 16, armY + 4)], LadleRim);
        house.Line([new Vector2(armX + 13, armY - 11), new Vector2(armX + 17, armY + 8),
                    new Vector2(armX + 8, armY + 17)], SignatureArt.Mix(LadleRim, Glow, 0.6f));
        house.Polygon(
        [
            new Vector2(armX - 14, armY - 6), new Vector2(armX + 13, armY - 11),
            new Vector2(armX + 12, armY - 8), new Vector2(armX - 13, armY - 3)
        ], Molten);
        house.Line([new Vector2(armX - 12, armY - 5), new Vector2(armX + 11, armY - 9)], MoltenHot);
        _pour1 = new Vector2(armX + 14, armY - 10);

        // Four channel rows: a darker lip row, then molten rows with hot speckles in about a
        // quarter of the three-column blocks.
        for (var x = 0; x < width; x++)
            for (var i = b - 4; i < b; i++)
                house.Put(x, i, i == b - 4 ? SignatureArt.Rgb(90, 50, 44)
                                : SpeedFx.Hash(x / 3, i) < 0.25f ? MoltenHot : Molten);
        // Splash pool under the stream. _pool1 is near its centre and marks where the stream ends.
        house.Oval((int)(armX + 8), b - 7, (int)(armX + Ground + 6), b - 1, Molten);
        house.Oval((int)(armX + 13), b - 6, (int)(armX + 24), b - 3, MoltenHot);
        _pool1 = new Vector2(armX + 19, b - 5);

        // Floor: two hot rows under the channel, then grained tiles with hashed puddle tints.
        for (var y = b; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var grain = SpeedFx.Hash(x, y * 5);
                var tile = y < b + 2 ? GlowDeep
                    : grain < 0.15f ? RoadDark : grain > 0.9f ? RoadLit : Road;
                if (y >= b + 2 && SpeedFx.Hash(x / 6, y / 2) > 0.86f)
                    tile = SignatureArt.Mix(tile, Puddle, 0.5f);
                house.Put(x, y, tile);
            }
        _house1 = house.Texture();
        _embers1 = new SignatureArt.Embers(26, new Rect2(0, 6, width, b - 8), 3, 10f, 30f,
                                           Molten, Glow, MoltenHot);

        // The sky is 110 pixels wider than the stage because it scrolls at a quarter of camera
        // speed from a 30-pixel left offset.
        var sky = new SignatureArt.Bake(_width2 + 110, _height2);
        sky.Gradient(0, o.Y + Horizon, Night);
        sky.Gradient(o.Y + Horizon, _height2, Night[^1], Night[^1]);
        // Seventy stars at hashed positions above o.Y + Pop, dimmed toward the top sky colour by
        // up to 60%.
        for (var x = 0; x < 70; x++)
            sky.Put((int)(SpeedFx.Hash(x, 3) * sky.Width), (int)(SpeedFx.Hash(x, 5) * (o.Y + Pop)),
                    SignatureArt.Mix(Star, Night[0], SpeedFx.Hash(x, 7) * 0.6f));

        Works(sky, o.Y + Horizon, 4);

        _sky2 = sky.Texture();

        // The middle layer is one 160-pixel station wider than the stage, because it is drawn
        // offset by the camera modulo 160.
        var mid = new SignatureArt.Bake(_width2 + 160, _height2);
        Casthouse(mid, o.Y + Rails - 2, 160);
        _mid2 = mid.Texture();

        // The road strip starts four rows above Rails and runs to the bottom. It is 48 pixels
        // wider to cover the modulo-48 scroll.
        var road = new SignatureArt.Bake(_width2 + 48, _height2 - o.Y - Rails + 4);
        RoadBake(road, 4);
        _road2 = road.Texture();

        _embers2 = new SignatureArt.Embers(Pop, new Rect2(0, o.Y + 10, _width2, 112), 9, 8f, 24f,
                                           Molten, Glow, PuddleHot);
    }

    /// <summary>
    /// Draws the far skyline with ground as its base row: a wavy ridge, two furnace complexes at x
    /// 64 and 262, and four smoking pylons.
    /// </summary>
    private static void Works(SignatureArt.Bake b, int ground, int seed)
    {
        for (var x = 0; x < b.Width; x++)
        {
            // Two sine waves make the ridge rise and fall by up to about 7 rows.
            var dip = (int)(4f * Mathf.Sin(x * 0.090f) + 3f * Mathf.Sin(x * 0.031f + 1));
            for (var y = ground - 12 - dip; y < ground; y++)
                b.Put(x, y, y < ground - 11 - dip ? SteelLit : Steel);
        }
        foreach (int casthouse in new[] { 64, 262 })
        {
            // Each plume has nine smoke ovals. Each oval is 8 right, 4 higher and one radius
            // larger than the last, and blends further toward the sky colour.
            for (var p = 0; p < 9; p++)
            {
                var x = casthouse + 6 + p * 8;
                var y = ground - 96 - p * 4;
                var r = 6 + p;
                b.Oval(x - r, y - r * 2 / 3, x + r, y + r * 2 / 3, SignatureArt.Mix(Smoke, Night[1], p / 12f));
                b.Oval(x - r + 2, y, x + r - 2, y + r * 2 / 3, SignatureArt.Mix(SmokeLit, Smoke, p / 9f));
            }
            // The furnace tower is 86 rows tall. Its half-width grows from 7 to 14 over the first
            // 50 rows, then shrinks by one every 12 rows, ending at 12 at the base.
            for (var y = ground - 86; y < ground; y++)
            {
                var depth = y - (ground - 86);
                var halfW = depth < 50 ? 7 + depth / 7 : 14 - (depth - 50) / 12;
                for (var x = -halfW; x <= halfW; x++)
                {
                    var c = x >= halfW - 1 ? SteelLit : x <= -halfW + 1 ? SignatureArt.Mix(SteelRim, Steel, 0.5f) : Steel;
                    if (y == ground - 44 || y == ground - 43 || y == ground - 66)
                        c = x == -halfW ? SteelRim : Stack;
                    b.Put(casthouse + x, y, c);
                }
            }
            // A 21-pixel cap with a rim row tops the tower. Above it stand two 14-row stacks, and
            // a doubled duct runs from their tops down to the stoves.
            for (var x = -10; x <= 10; x++)
                for (var y = ground - 90; y < ground - 86; y++) b.Put(casthouse + x, y, y == ground - 90 ? SteelRim : Steel);
            for (var i = 0; i < 2; i++)
            {
                var sx = casthouse - 4 + i * 8;
                b.Line([new Vector2(sx, ground - 90), new Vector2(sx, ground - 104)], Stack);
                b.Line([new Vector2(sx + 1, ground - 90), new Vector2(sx + 1, ground - 104)], Stack);
            }
            b.Line([new Vector2(casthouse + 5, ground - 104), new Vector2(casthouse + 28, ground - 104),
                    new Vector2(casthouse + 36, ground - 60)], Stack);
            b.Line([new Vector2(casthouse + 5, ground - 103), new Vector2(casthouse + 28, ground - 103),
                    new Vector2(casthouse + 37, ground - 60)], Stack);
            // Three stoves 13 pixels apart, each 62 rows tall with a domed top.
            for (var p = 0; p < 3; p++)
            {
                var kx = casthouse + 42 + p * 13;
                for (var y = ground - 62; y < ground; y++)
                    for (var x = -5; x <= 5; x++)
                        b.Put(kx + x, y, x == 5 ? SteelLit : x == -5 ? SignatureArt.Mix(SteelRim, Stack, 0.5f) : Stack);
                b.Oval(kx - 5, ground - 67, kx + 5, ground - 57, Stack);
            }
            // A doubled incline runs from 64 pixels left of the tower up to its top. Its slope is
            // 1.6 rows per column, so supports every 8 columns reach 12.8 rows higher each.
            b.Line([new Vector2(casthouse - 64, ground), new Vector2(casthouse - 9, ground - 88)], Stack);
            b.Line([new Vector2(casthouse - 62, ground), new Vector2(casthouse - 7, ground - 88)], Stack);
            for (var y = 0; y < 7; y++)
                b.Line([new Vector2(casthouse - 62 + y * 8, ground - y * 12.8f), new Vector2(casthouse - 62 + y * 8, ground)], Stack);
        }
        foreach (int pylon in new[] { 150, 170, 352, 380 })
        {
            // Height depends on position: 150 gives 96, 352 gives 104, and 170 and 380 give 112.
            var height = 96 + pylon % 3 * 8;
            for (var p = 0; p < 6; p++)
            {
                var x = pylon + 4 + p * 8;
                var y = ground - height - 4 - p * 3;
                var r = 3 + p;
                b.Oval(x - r, y - r / 2, x + r, y + r / 2, SignatureArt.Mix(Smoke, Night[1], 0.3f + p / 10f));
            }
            for (var y = ground - height; y < ground; y++)
                for (var x = -2; x <= 2; x++)
                    b.Put(pylon + x, y, x == 2 ? SteelLit : x == -2 ? SignatureArt.Mix(SteelRim, Stack, 0.5f) : Stack);
            // Red beacons at the tip and halfway up.
            b.Put(pylon, ground - height - 1, Beacon);
            b.Put(pylon, ground - height / 2, Beacon);
        }
    }

    /// <summary>
    /// Draws a repeating row of sheds with foot as the base row. every sets the spacing of the lit
    /// bays and ladles.
    /// </summary>
    private static void Casthouse(SignatureArt.Bake b, int foot, int every)
    {
        for (var x = 0; x < b.Width; x++)
        {
            var station = x % every;
            for (var y = foot - 30; y < foot; y++)
            {
                var c = x % 3 == 0 ? ShedRib : Shed;
                if (y < foot - 28) c = ShedDark;
                // Within each station, columns 34 to 97 form a lit bay, with the Rails constant as
                // the end bound. The bay has a glow rising toward the floor, a molten strip in the
                // bottom four rows under a dark lip, and dark jambs at both ends.
                if (station is >= 34 and < Rails && y > foot - 25)
                {
                    var t = (float)(y - (foot - 25)) / 25;
                    c = SignatureArt.Mix(SignatureArt.Rgb(70, 30, 34), Glow, t * t);
                    if (y >= foot - 4) c = SpeedFx.Hash(x / 2, y) < 0.3f ? MoltenHot : Molten;
                    if (y == foot - 5) c = SignatureArt.Rgb(90, 50, 44);
                    if (station is 34 or 97) c = ShedDark;
                }
                b.Put(x, y, c);
            }
            // A three-row roof with a rim on top, plus a short post every 36 columns between roof
            // and wall.
            for (var y = foot - 35; y < foot - 32; y++) b.Put(x, y, y == foot - 35 ? SteelRim : Stack);
            if (x % 36 < 2) for (var y = foot - 32; y < foot - 30; y++) b.Put(x, y, Stack);
        }
        // One ladle per station at column 50, hanging from a rod. Its stream slopes one column
        // right every 7 rows down to a pool.
        for (var x = 0; x < b.Width; x += every)
        {
            var cx = x + 50;
            var y = foot - 18;
            b.Line([new Vector2(cx + 2, foot - 25), new Vector2(cx + 2, y - 6)], Steel);
            b.Polygon(
            [
                new Vector2(cx - 7, y - 3), new Vector2(cx + 8, y - 6), new Vector2(cx + 10, y + 6), new Vector2(cx - 3, y + 9)
            ], Ladle);
            b.Line([new Vector2(cx + 8, y - 6), new Vector2(cx + 10, y + 6)], SignatureArt.Mix(LadleRim, Glow, 0.5f));
            for (var p = y - 6; p < foot - 4; p++)
            {
                var pour = cx + 9 + (p - (y - 6)) / 7;
                b.Put(pour, p, MoltenHot);
                b.Put(pour + 1, p, Molten);
            }
            b.Oval(cx + 4, foot - 7, cx + 18, foot - 3, MoltenHot);
        }
    }

    /// <summary>
    /// Rails sit at rows 0 to 1 and top + 1 to top + 2 with sleepers between them, and grained
    /// asphalt lies below. Sleepers repeat every 6 columns, rail highlights every 24 and puddle
    /// streaks every 48, all of which divide the 48-pixel scroll wrap.
    /// </summary>
    private static void RoadBake(SignatureArt.Bake b, int top)
    {
        for (var y = 0; y < b.Height; y++)
            for (var x = 0; x < b.Width; x++)
            {
                Color c;
                if (y < top + 5)
                {
                    c = Mathf.PosMod(x, 6) < 3 ? Sleeper : RoadDark;
                    if (y == 1 || y == top + 2) c = Rail;
                    if (y == 0 || y == top + 1) c = Mathf.PosMod(x, Ground) < 5 ? RailLit : Rail;
                }
                else
                {
                    var grain = SpeedFx.Hash(x, y * 7 + 1);
                    c = grain < 0.12f ? RoadDark : grain > 0.88f ? RoadLit : Road;
                    // Every 11 rows below the rails, a two-row band holds puddle streaks 10 to 14
                    // columns long, shifted 7 columns per row by the y * 7 term.
                    var since = (y - top) % 11;
                    var puddle = Mathf.PosMod(x + y * 7, 48);
                    if (since < 2 && puddle < 10 + y % 5) c = since == 0 ? PuddleHot : Puddle;
                }
                b.Put(x, y, c);
            }
    }

    /// <summary>
    /// Draws five trail discs, farthest first, so nearer discs cover them. Disc k sits k * 0.8 * r
    /// behind, weaves sideways up to a quarter radius, shrinks by 0.15 r per step and loses 0.12
    /// alpha per step. At k = 5 that gives radius 0.25 r, alpha 0.4 and ramp[0].
    /// </summary>
    private void Fireball(PixelPen pen, Vector2 at, Vector2 dir, float r, float t, int seed)
    {
        dir = dir.Normalized();
        for (var k = 5; k >= 1; k--)
        {
            var trail = k * r * 0.8f;
            var weave = Mathf.Sin(t * 40 + k * 1.7f + seed) * r * 0.25f;
            var p = at - dir * trail + new Vector2(-dir.Y, dir.X) * weave;
            var fade = _ramp[Math.Max(0, 3 - k)];
            fade.A = 1f - k * 0.12f;
            pen.Disc(p.Floor(), r * (1f - k * 0.15f), fade);
        }
        // The core is a ramp[1] outline one pixel larger, then the ramp[3] body, then a white-hot
        // spot pushed a quarter radius forward.
        pen.Disc(at.Floor(), r + 1, _ramp[1]);
        pen.Disc(at.Floor(), r, _ramp[3]);
        pen.Disc((at + dir * r * 0.25f).Floor(), r * 0.55f, _ramp[4]);
    }

    private void Kindling(PixelPen pen, Vector2 at, float r, float t, int seed)
    {
        // A flickering tongue above a layered ball. Radii below half a pixel draw nothing.
        if (r < 0.5f) return;
        SignatureArt.Tongue(pen, at.X, at.Y + r * 0.4f, r * 2.6f * SignatureArt.Flicker(seed, t, 0.25f),
                            r * 1.8f, Mathf.Sin(t * 9 + seed) * r * 0.4f, r * 0.2f, _ramp[1], _ramp[2], _ramp[3], _ramp[4]);
        pen.Disc(at.Floor(), r, _ramp[2]);
        pen.Disc(at.Floor(), r * 0.65f, _ramp[3]);
        pen.Disc((at + new Vector2(-r * 0.2f, -r * 0.2f)).Floor(), r * 0.35f, _ramp[4]);
    }

    private void Burst(PixelPen pen, Vector2 at, float g, float size)
    {
        // g is 0..1 progress, and nothing is drawn outside that range. A solid flash shows for the
        // first 40%. A ring grows from 0.6 to 1.4 times size and thins after halfway. Six flakes
        // 60 degrees apart fly from size to 2.4 times size, all fading as 1 - g.
        if (g < 0 || g >= 1) return;
        if (g < 0.4f) pen.Disc(at.Floor(), size * (0.5f + g), _ramp[4]);
        var p = at.Floor();
        var radius = size * (0.6f + 0.8f * g);
        var fade = _ramp[3];
        fade.A = 1f - g;
        pen.Ring(p, radius, fade, g < 0.5f ? 2 : 1);
        for (var i = 0; i < 6; i++)
        {
            var angle = i / 6f * Mathf.Tau + 0.4f;
            var flake = (at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size * (1f + 1.4f * g)).Floor();
            fade = _ramp[2];
            fade.A = 1f - g;
            pen.Dot(flake, fade);
        }
    }

    private static void SteamOff(PixelPen pen, Vector2 at, float t, float k, float size)
    {
        // k scales the puff alpha, and zero or less draws nothing. Each of the five puffs cycles
        // every 1/1.6 seconds, 0.2 of a cycle apart, rising 3 * size while it grows and fades.
        if (k <= 0) return;
        for (var i = 0; i < 5; i++)
        {
            var p = Mathf.PosMod(t * 1.6f + i * 0.2f, 1);
            var at2 = at + new Vector2(size * (SpeedFx.Hash(i, 91) - 0.5f) + size * 0.5f * p * Mathf.Sin(i + t * 3),
                                      -size * 3 * p);
            var radius = size * (0.3f + 0.5f * p);
            var shade = SteamShade with { A = k * 0.8f * (1f - p) };
            pen.Disc(at2.Floor(), radius, shade);
            pen.Disc((at2 + new Vector2(-radius * 0.3f, -radius * 0.3f)).Floor(), radius * 0.7f, Steam with { A = k * 0.8f * (1f - p) });
        }
    }

    private static void DrawRival(PixelPen pen, Vector2 feet, float s, int step, float hit)
    {
        // The lean follows a half sine over the first unit of hit and returns to about zero once
        // hit reaches 1.
        var lean = hit > 0 ? Mathf.Sin(Math.Min(1f, hit) * Mathf.Pi) : 0f;
        // Draws the figure three times: rim colours offset one pixel up-right and up-left, then
        // the body at no offset on top. This leaves a lit rim along those edges.
        foreach (var (offset, c) in new[]
        {
            (Vector2.Right + Vector2.Up, RivalRim), (Vector2.Left + Vector2.Up, RivalRim with { A = 0.55f }),
            (Vector2.Zero, Rival)
        })
        {
            // Maps local figure points to the screen. The lean shifts higher points left, by lean
            // * 4 pixels at 30 units up.
            Vector2 P(float x, float y) => (feet + offset + new Vector2(x - lean * 4 * -y / 30, y) * s).Floor();
            var w = Math.Max(1, (int)(3 * s));
            foreach (var side in new[] { -1f, 1f })
            {
                // Legs alternate with the parity of step, one forward and one back.
                var fore = ((step + (side > 0 ? 1 : 0)) % 2 == 0);
                pen.Line(P(side * 2, -12), P(side * 2 + (fore ? 5 : -4), -1), c, w);
                pen.Oval(P(side * 2 + (fore ? 6 : -3), -1), new Vector2(3, 1.5f) * s, c);
            }
            pen.Blob(
            [
                (P(0, -19), new Vector2(7, 8) * s), (P(2, -12), new Vector2(6, 5) * s)
            ], c);
            var head = P(4, -31);
            pen.Disc(head, 6 * s, c);
            pen.Oval(head + new Vector2(6, 1) * s, new Vector2(3.5f, 2.5f) * s, c);
            pen.Polygon([head + new Vector2(-4, -3) * s, head + new Vector2(-6, -11) * s, head + new Vector2(0, -5) * s], c);
            pen.Line(P(-5, -20), P(-11, -16 + step % 2 * 2), c, w);
        }
        var eye = (feet + new Vector2(7 - lean * 2, -32) * s).Floor();
        // The eye becomes a small cross while hit is strictly between 0 and 1.
        if (hit > 0 && hit < 1)
        {
            pen.Line(eye + new Vector2(-1, -1), eye + new Vector2(1, 1), Colors.White);
            pen.Line(eye + new Vector2(-1, 1), eye + new Vector2(1, -1), Colors.White);
        }
        else pen.Dot(eye, Colors.White);
    }

    private static float CloseThrow(int i) => FirstThrow + i * ThrowGap;

    /// <summary>
    /// Shakes the close view sideways by one jolt in the 0.05 seconds after each close throw,
    /// alternating direction. Otherwise it returns (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t)
    {
        for (var i = 0; i < CloseThrows; i++)
        {
            var since = t - CloseThrow(i);
            if (since is >= 0 and < 0.05f) return new Vector2I(1 + Jolt(i % 2 == 0 ? -1 : 1), 1);
        }
        return new Vector2I(1, 1);
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var width = _v1.X + 2;
        var height = _v1.Y + 2;
        var pen = Pen(c);
        c.DrawTexture(_house1, Vector2.Zero);
        // The stream is drawn one row at a time. The square root of progress moves x most of the
        // way across in the first rows, then the stream drops almost straight.
        for (var at = _pour1.Y; at < _pool1.Y; at++)
        {
            var along = (at - _pour1.Y) / (_pool1.Y - _pour1.Y);
            // Integer division makes the wobble 1 only where the step count plus the row is 4 mod
            // 5. This gives a one-pixel ripple that travels with time.
            var x = Mathf.Lerp(_pour1.X, _pool1.X, Mathf.Sqrt(along)) + (SignatureArt.Step(t, 24) + (int)at) % 5 / 4;
            pen.Box(new Rect2(Mathf.Floor(x) - 3, at, 7, 1), Glow with { A = 0.35f });
            pen.Box(new Rect2(Mathf.Floor(x) - 2, at, 4, 1), Molten);
            pen.Box(new Rect2(Mathf.Floor(x) - 1, at, 2, 1), MoltenHot);
        }
        for (var ix = 0; ix < 22; ix++)
        {
            // 22 splash beads fly on parabolas: rising 40 to 90 per unit of phase, pulled back by
            // 110 * p squared. A bead is skipped once it falls 2 rows below the pool point.
            var p = Mathf.PosMod(t * 1.7f + SpeedFx.Hash(ix, 13), 1);
            var spread = (SpeedFx.Hash(ix, 15) - 0.4f) * 80;
            var up = -40f - 50 * SpeedFx.Hash(ix, 17);
            var bead = _pool1 + new Vector2(spread * p, up * p + 110 * p * p);
            if (bead.Y >= _pool1.Y + 2) continue;
            var c1 = ix % 3 == 0 ? MoltenHot : Molten;
            c1.A = 1 - p * 0.6f;
            pen.Dot(bead.Floor(), c1);
        }
        _embers1.Draw(c, t, Vector2.Zero, 6);
        var frame = SignatureArt.Step(t, 12) % Sprite.Count;
        // Feet are centred 9 rows above the bottom, and _bottom aligns every frame's lowest row to
        // that point.
        var stand = new Vector2(Mathf.Round(width * 0.5f), height - 9);
        var at2 = new Vector2(stand.X - Mathf.Round(Sprite.Size.X / 2), stand.Y - _bottom);
        // The sprite tilts -0.05 in the 0.05 s before a close throw and 0.08 in the 0.06 s after.
        // The windows overlap because throws are 0.09 apart, and the later throw wins, so the next
        // wind-up cuts the follow-through short.
        var throwing = 0f;
        for (var i = 0; i < CloseThrows; i++)
        {
            var since = t - CloseThrow(i);
            if (since is > -0.05f and < 0.06f) throwing = since < 0 ? -0.05f : 0.08f;
        }
        var turn = at2 + new Vector2(Sprite.Size.X / 2f, _bottom);
        pen.Oval(new Vector2(stand.X, stand.Y + 1), new Vector2(22, 2), SignatureArt.Rgb(30, 20, 26) with { A = 0.7f });
        Sprite.DrawTurned(c, frame, at2, Colors.White, throwing, turn, false);
        // Six heat-shimmer strokes each cycle in 1/1.3 seconds and fade as they climb 22 pixels.
        for (var i = 0; i < 6; i++)
        {
            var r = Mathf.PosMod(t * 1.3f + i / 6f, 1);
            var at3 = at2 + new Vector2(10 + i * 9 + 2 * Mathf.Sin(t * 12 + i), _bottom * 0.25f - 22 * r);
            var dot = at3.Floor();
            var tip = (at3 + new Vector2(1, -3)).Floor();
            pen.Line(dot, tip, _ramp[4] with { A = 0.35f * (1f - r) });
        }
        // Hand points are rotated with the sprite's tilt so the flames stay on the hands.
        var front = Turn(at2 + _front[frame], turn, throwing) + new Vector2(2, -2);
        var back = Turn(at2 + _back[frame], turn, throwing) + new Vector2(-1, -3);
        for (var i = 0; i < CloseThrows; i++)
        {
            var front2 = i % 2 == 0;
            var throwAt = CloseThrow(i);
            // Throws 0 and 1 start kindling at 0.10 and 0.22. Each later throw starts 0.02 after
            // the same hand's previous throw: throw 3 kindles from 0.53 and leaves at 0.69.
            var kindle = i < 2 ? Kindle + i * 0.12f : CloseThrow(i - 2) + 0.02f;
            var hand = front2 ? front : back;
            if (t >= kindle && t < throwAt)
                Kindling(pen, hand, (front2 ? 6 : 5) * SignatureArt.EaseOut((t - kindle) / Math.Min(0.25f, throwAt - kindle)), t, i);
            var since = t - throwAt;
            if (since < 0) continue;
            // Back-hand balls leave from 14 right and 4 up of the back point. Balls fly right at
            // 520 px/s with a vertical speed of -70, -40 or -10 px/s chosen by i % 3, where
            // negative is up.
            var hand0 = front2 ? front : back + new Vector2(14, -4);
            var ball = hand0 + new Vector2(520 * since, -40 * since + (i % 3 - 1) * 30 * since);
            // Each ball is drawn until it is 20 pixels past the right edge.
            if (ball.X < width + 20)
                Fireball(pen, ball, new Vector2(1, -0.08f), front2 ? 5 : 4, t, i);
            // The hand flash lasts Kindle (0.10) seconds after the throw.
            Burst(pen, hand0, since / Kindle, 6);
        }
    }

    /// <summary>
    /// The racer moves at Pace from StartX, 40 px/s slower after Overheat. After ExitFrom it also
    /// gains 500 * dt squared, so 0.2 s after exit adds 20 pixels.
    /// </summary>
    private static float RacerX(float t)
    {
        var since = t - StageFrom;
        var x = StartX + Pace * since;
        if (t > Overheat) x -= 40f * (t - Overheat);
        if (t > ExitFrom) x += 500f * (t - ExitFrom) * (t - ExitFrom);
        return x;
    }

    /// <summary>
    /// The camera follows the racer's pace and its Overheat slowdown but not the exit burst, so the
    /// racer pulls away after ExitFrom. The pan term is the difference of two eased steps, shifting
    /// the racer 176 pixels left on screen between PanOut and PanBack.
    /// </summary>
    private static float Cam(float t)
    {
        var since = t - StageFrom;
        var pan = PanBy * (SignatureArt.EaseBoth((t - PanOut) / PanFor) - SignatureArt.EaseBoth((t - PanBack) / PanFor));
        return Pace * since - 40f * Math.Max(0f, Math.Min(t, ExitFrom) - Overheat) + pan;
    }

    /// <summary>
    /// For one second after its hit, the rival's position runs at 55 px/s. After that it returns to
    /// its own pace, having lost pace - 55 pixels: 53 for rival 0. dizzy counts up from 0 at the
    /// hit, at 2.5 per second, with no cap.
    /// </summary>
    private (Vector2, float) RivalAt(int i, float t)
    {
        var (hx, hy, pace) = Field[i];
        var since = t - StageFrom;
        var hit = HitTime(i);
        var x = hx + pace * since;
        var dizzy = 0f;
        if (t > hit)
        {
            var after = t - hit;
            x -= (pace - 55f) * Math.Min(after, 1f);
            dizzy = after / 0.4f;
        }
        return (new Vector2(x, hy), dizzy);
    }

    /// <summary>
    /// Returns the arrival time of the first throw aimed at rival i. The 99 case cannot arise here,
    /// because Target cycles 0, 1, 2 over nine throws.
    /// </summary>
    private float HitTime(int i)
    {
        for (var k = 0; k < Throws; k++)
            if (Target(k) == i) return Flight(k).Hit;
        return 99f;
    }

    /// <summary>
    /// Throws cycle through the rivals 0, 1, 2, 0, 1, 2 and so on.
    /// </summary>
    private static int Target(int k) => k % 3 == 0 ? 0 : k % 3 == 1 ? 1 : 2;

    /// <summary>
    /// The hand position comes from the frame shown at release and the racer's X at that moment. It
    /// is in the same origin-relative coordinates as the rivals.
    /// </summary>
    private (float Throw, Vector2 Hand, float Hit, Vector2 To, bool High) Flight(int k)
    {
        var at = Barrage + k * Gap;
        var frame = SignatureArt.Step(at, 12) % Sprite.Count;
        var hand = (k % 2 == 0 ? _front[frame] : _back[frame] + new Vector2(16, -4))
                 + new Vector2(RacerX(at) - Sprite.Size.X / 2f, Lane - _bottom);
        var (hx, hy, pace) = Field[Target(k)];
        // Throws 3 and 7 are high. They aim 16 pixels behind and 2 below the rival's feet and
        // leave ground fire. Other throws aim 2 ahead and 16 up.
        var high = k % 4 == 3;
        var aim = at + 0.5f;
        var to = default(Vector2);
        // Three rounds of lead prediction. The first guess is a 0.5 s flight. Each round places
        // the target on the rival's straight path at the guessed arrival, then resets the arrival
        // to release plus distance over FireSpeed.
        for (var due = 0; due < 3; due++)
        {
            var x = hx + pace * (aim - StageFrom);
            to = high ? new Vector2(x - 16, hy + 2) : new Vector2(x + 2, hy - 16);
            aim = at + (to - hand).Length() / FireSpeed;
        }
        return (at, hand, aim, to, high);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        var c2 = Cam(t);
        // Parallax: the sky moves at 0.25 of camera speed, the sheds at 0.6 wrapped every 160
        // pixels, and the road at full speed wrapped every 48.
        c.DrawTexture(_sky2, new Vector2(-Mathf.Round(c2 * 0.25f) - 30, 0f));
        c.DrawTexture(_mid2, new Vector2(-Mathf.PosMod(Mathf.Round(c2 * 0.6f), 160), 0f));
        var drift = c2 * 0.6f;
        // One spark fountain per 160-pixel station, with one extra station past each edge. Sparks
        // follow a parabola with gravity 120 and vanish on reaching the shed floor row.
        for (var plant = (int)Mathf.Floor(drift / 160) - 1; plant * 160 < drift + _width2 + 60; plant++)
        {
            var ox = plant * 160 + 63 - drift;
            for (var p = 0; p < 12; p++)
            {
                var since = Mathf.PosMod(t * 1.8f + SpeedFx.Hash(p, plant), 1f);
                var hx = (SpeedFx.Hash(p, 33) - 0.3f) * 60;
                var hy = -50f - 30 * SpeedFx.Hash(p, 35);
                var spark = new Vector2(ox + hx * since, o.Y + Rails - 7 + hy * since + 120 * since * since);
                if (spark.Y >= o.Y + Rails - 6) continue;
                var c1 = p % 3 == 0 ? MoltenHot : Molten;
                c1.A = 1 - since * 0.5f;
                pen.Dot(spark.Floor(), c1);
            }
        }
        c.DrawTexture(_road2, new Vector2(-Mathf.PosMod(Mathf.Round(c2), 48), o.Y + Rails - 4));
        _embers2.Draw(c, t, Vector2.Zero, 20f);
        var frame = SignatureArt.Step(t, 10);
        // Rivals are drawn in lane order, so the Lane1 runners, higher up, come before the Lane2
        // one.
        var order = new List<int> { 0, 1, 2 };
        order.Sort((i, j) => Field[i].Lane.CompareTo(Field[j].Lane));
        foreach (var i in order)
        {
            var (at, dizzy) = RivalAt(i, t);
            var screen = new Vector2(Mathf.Round((o.X + at.X - c2)), o.Y + at.Y);
            // Rivals more than 40 pixels past either edge are skipped.
            if (screen.X < -40 || screen.X > _width2 + 40) continue;
            DrawRival(pen, screen, 1f, frame + i, dizzy);
            // A hit rival gets two cycling smoke puffs. It also burns for 0.8 s after the hit
            // (dizzy * 0.4 is seconds since the hit), using fire frames 24 to 31 and fading out
            // linearly.
            if (!(dizzy > 0)) continue;
            for (var p = 0; p < 2; p++)
            {
                var r = Mathf.PosMod(dizzy * 0.4f * 1.4f + p * 0.5f, 1);
                SmokeSheet.Draw(c, Math.Min(8, (int)(r * 9)),
                    (screen + new Vector2(-6 - 10 * r, -24 - 16 * r)).Floor(), size: 48,
                    modulate: new Color(1, 1, 1, 0.8f * (1 - r)));
            }
            if (dizzy * 0.4f < 0.8f)
                _fire.Draw(c, Ground + SignatureArt.Step(t, 14) % 8, (screen + new Vector2(-6, -18)).Floor(), 60,
                    false, 30, 96, new Color(1, 1, 1, 1f - dizzy * 0.4f / 0.8f));
        }
        for (var k = 0; k < Throws; k++)
        {
            var (at, hand, hit, to, high) = Flight(k);
            if (t < at) continue;
            if (t < hit)
            {
                var p = (t - at) / (hit - at);
                // The ball follows the straight line plus an arc of 56 * p * (1 - p), which is 14
                // pixels at the midpoint. Its heading uses the straight line.
                var arc = hand.Lerp(to, p) + new Vector2(0, -56 * p * (1 - p));
                var w = o.X + arc.X - Mathf.Round(c2);
                Fireball(pen, new Vector2(w, o.Y + arc.Y), to - hand, k % 2 == 0 ? 4f : 3.5f, t, k);
                continue;
            }
            var sheet = new Vector2(o.X + to.X - Mathf.Round(c2), o.Y + to.Y).Floor();
            var since = t - hit;
            // The impact uses frame Pop, then Pop + 1 once since reaches CloseFrom. It is opaque
            // for 0.14 s and fades to zero at 0.22 s.
            if (since < 0.22f)
                _fire.Draw(c, Pop + Math.Min(1, (int)(since / CloseFrom)), sheet, 48,
                    modulate: new Color(1, 1, 1, since < 0.14f ? 1f : (0.22f - since) / 0.08f));
            // High throws leave ground fire for 1.6 s, fading over the last 0.4 s.
            if (high && since < 1.6f)
                _fire.Draw(c, Ground + SignatureArt.Step(t, 12) % 8, sheet + new Vector2(0, 2), 60,
                    modulate: new Color(1, 1, 1, Math.Min(1f, (1.6f - since) / 0.4f)));
        }
        var frame2 = SignatureArt.Step(t, 12) % Sprite.Count;
        var x = RacerX(t);
        var world = new Vector2(Mathf.Round(o.X + x - c2), o.Y + Lane);
        var at2 = new Vector2(world.X - Mathf.Round(Sprite.Size.X / 2), world.Y - _bottom);
        // tense ramps from 0 at Overheat to 1 a quarter second later. Until ExitFrom it scales a
        // ±0.05 rad shudder that flips on each Step(t, 16).
        var tense = Mathf.Clamp((t - Overheat) / 0.25f, 0f, 1f);
        var sway = tense > 0 && t < ExitFrom ? ((SignatureArt.Step(t, 16) % 2 == 0 ? 0.05f : -0.05f) * tense) : 0f;
        var turn = at2 + new Vector2(Sprite.Size.X / 2f, _bottom);
        void swingFlash(int dt, float since)
        {
            var hand = dt % 2 == 0 ? _front[frame2] : _back[frame2];
            Burst(pen, at2 + hand, since / 0.06f, 4);
        }
        // The shadow is drawn before the off-screen check, so the return below skips only the
        // sprite, flashes, flames and steam.
        pen.Oval(new Vector2(world.X, world.Y + 1), new Vector2(20, 2), RoadDark with { A = 0.8f });
        if (world.X <= -60 || world.X >= _width2 + 60) return;
        // A release flash shows for 0.06 s after each barrage throw, at the unrotated hand point.
        for (var k = 0; k < Throws; k++)
        {
            var since = t - (Barrage + k * Gap);
            if (since is >= 0f and < 0.06f) swingFlash(k, since);
        }
        Sprite.DrawTurned(c, frame2, at2, Colors.White, sway, turn);
        // While overheating, the arm mask is added in the hottest ramp colour, pulsing with a sine
        // at 22 radians per second.
        if (tense > 0 && _arms != null)
        {
            var gather = 0.55f + 0.35f * Mathf.Sin(t * 22);
            _arms.DrawTurned(c, frame2, at2, _ramp[4] with { A = tense * Math.Min(1, gather + 0.15f) }, sway, turn,
                additive: true);
        }
        var front = Turn(at2 + _front[frame2], turn, sway);
        var back = Turn(at2 + _back[frame2], turn, sway);
        // Both hands hold small flames from 0.15 s before the barrage until Barrage + Throws *
        // Gap, which is 1.755 s.
        if (t >= Barrage - 0.15f && t < Barrage + Throws * Gap)
        {
            Kindling(pen, front + new Vector2(1, -2), 3f, t, 1);
            Kindling(pen, back + new Vector2(0, -3), 2.5f, t, 2);
        }
        // Steam strength follows tense, and the back hand runs 0.3 s out of phase.
        SteamOff(pen, front + new Vector2(0, -2), t, tense, 7);
        SteamOff(pen, back + new Vector2(0, -2), t + 0.3f, tense, 6);
    }

    /// <summary>
    /// Rotates p by angle in radians around the pivot rounded down to whole pixels.
    /// </summary>
    private static Vector2 Turn(Vector2 p, Vector2 pivot, float angle) =>
        pivot.Floor() + (p - pivot.Floor()).Rotated(angle);

    /// <summary>
    /// Shakes the stage view vertically in the 0.05 seconds after each hit, alternating direction
    /// by throw.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        for (var k = 0; k < Throws; k++)
        {
            var since = t - Flight(k).Hit;
            if (since is >= 0 and < 0.05f) return new Vector2I(0, Jolt(k % 2 == 0 ? 1 : -1));
        }
        return Vector2I.Zero;
    }

    /// <summary>
    /// The card eases in from screen.X + 50 pixels further left over 0.18 s after CardFrom. It
    /// eases out by screen.X to the right over 0.2 s after ExitFrom. A fixed 40-pixel left shift
    /// applies throughout, and the result is snapped.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        var through = SignatureArt.EaseOut((t - CardFrom) / 0.18f);
        var leave = SignatureArt.EaseIn((t - ExitFrom) / 0.20f);
        return new Vector2(Snap(-(screen.X + 50f) * (1f - through) + screen.X * leave) - 40, 0);
    }
}
