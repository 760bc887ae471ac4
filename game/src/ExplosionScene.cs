/*
 * Plays a two-part detonation cutaway: a close-up where a charge builds until the body blows, then
 * a side-scrolling stage where the racer flees past the blast. Load must run first; it picks the
 * species' Look and builds the fire ramp, and Bake (and thus Close) needs both. Bake sizes the
 * close-up and stage from the cell grid, then bakes the static layers into textures once.
 * PaintClose and PaintStage redraw every frame from the time t alone, layering moving effects over
 * those textures, while Cues, Flash and the view offsets are keyed to that same t.
 */
namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using Godot;
using static TorsaTec.Game.SignatureArt;
using Rng = System.Random;

/// Voltorb and Electrode detonate (PRAS-Explosions). In close-up the charge builds: tubes pop, the
/// gauge swings into the red and the body arcs and whitens until it blows. On the stage the racer
/// then tears off down a night road, spinning, with his own blast left behind and a smoke trail.
public sealed class ExplosionScene : CutawayScene
{
    // The charge: spark, soot and smoke.
    static readonly Color Spark = Rgb(255, 246, 150), Soot = Rgb(26, 22, 28), SmokeGrey = Rgb(70, 66, 80);
    // The crate of balls behind Voltorb, in his own red and white.
    static readonly Color Ball = Rgb(232, 60, 50), BallWhite = Rgb(240, 240, 240), Wood = Rgb(120, 86, 56), WoodDark = Rgb(84, 58, 40);

    /// <summary>
    /// Five gradient stops for the stage sky; Night[0] and Night[1] are reused to tint the wet
    /// verge and the dimmer stars.
    /// </summary>
    static readonly Color[] Night = [Rgb(8, 10, 28), Rgb(18, 22, 54), Rgb(34, 34, 80), Rgb(70, 52, 90), Rgb(130, 80, 80)];
    static readonly Color Star = Rgb(210, 220, 255), Hills = Rgb(16, 20, 36);
    static readonly Color Brick = Rgb(58, 42, 52), BrickDark = Rgb(40, 30, 40), Window = Rgb(255, 196, 104), WindowDim = Rgb(70, 60, 70);
    static readonly Color Steel = Rgb(46, 52, 76), SteelLit = Rgb(100, 112, 156), Cable = Rgb(64, 70, 96), Insulator = Rgb(150, 170, 200);
    static readonly Color Beacon = Rgb(255, 60, 50);
    static readonly Color Asphalt = Rgb(38, 40, 52), AsphaltLit = Rgb(58, 58, 70), Kerb = Rgb(110, 110, 120), Paint = Rgb(200, 190, 140);
    static readonly Color Sodium = Rgb(255, 170, 80), Fence = Rgb(74, 84, 110);
    static readonly Color Wall = Rgb(44, 40, 58), Mortar = Rgb(30, 26, 40), Concrete = Rgb(70, 70, 82), ConcreteLit = Rgb(96, 96, 110);
    static readonly Color Hazard = Rgb(240, 196, 40), HazardDark = Rgb(30, 28, 30);
    static readonly Color Cabinet = Rgb(62, 72, 92), CabinetLit = Rgb(96, 108, 132), CabinetDark = Rgb(40, 46, 62);
    static readonly Color LampGreen = Rgb(80, 255, 120), LampAmber = Rgb(255, 180, 60);
    static readonly Color Dial = Rgb(232, 226, 204), DialRim = Rgb(40, 40, 46), DialRed = Rgb(220, 50, 40), Needle = Rgb(20, 20, 24);
    static readonly Color Tube = Rgb(236, 246, 255), TubeOff = Rgb(80, 86, 100);

    // ------------------------------------------------------------------ animation
    //
    // The close-up's phases are fractions of its time: the arcs start, two tubes pop, the charge
    // turns red and the body detonates at Boom.
    const float Arcs = 0.34f, Burst1 = 0.5f, Burst2 = 0.64f, Red = 0.74f, Boom = 0.98f;
    /// <summary>
    /// Road is the stage row the racer and the blast stand on (both go through Land(Road)); BlastX
    /// is the stage x where the blast stays and where the racer's slide starts.
    /// </summary>
    const int Road = 118, BlastX = 70;

    // ------------------------------------------------------------------ stage
    //
    // The pan's top speed and the racer's held place on screen, the periods the pylons and the
    // road tile at, and the parallax rates of the skyline and the pylons.
    const float Vmax = 520f;
    /// <summary>
    /// Screen x the racer eases to and bobs around until the exit.
    /// </summary>
    const float Hold = 132f;
    /// <summary>
    /// PaintStage repeats this as a literal 140 in its scroll offsets, so the two values must stay
    /// equal or the masts and their glows drift apart.
    /// </summary>
    const int PylonPeriod = 140;
    /// <summary>
    /// PaintStage repeats this as a literal 96 for the road scroll and lamp positions. The
    /// fence-post spacing (24) and the dash cycle (32) both divide it, so the road strip joins
    /// without a seam.
    /// </summary>
    const int RoadPeriod = 96;
    /// <summary>
    /// The skyline moves 0.12 cells per cell of pan. BakeStage widens the sky texture by this rate
    /// times the final pan, so it never runs out.
    /// </summary>
    const float FarRate = 0.12f;
    const float PylonRate = 0.55f;

    // First frames of the effect sheets.
    const int Zap = 9;
    /// <summary>
    /// PaintStage adds 0..2 to this frame; Zap gets 0..7 added, and PaintClose uses the same frames
    /// through a literal 9.
    /// </summary>
    const int Streak = 29;
    const int Pop = 0;
    const int Puff = 5;
    const int Billow = 0;

    // The fire ramp, from white through the sprite's lightest colour down to soot.
    Color[] fire = [];

    /// <summary>
    /// Only valid after Load has set _look.
    /// </summary>
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => Rgb(120, 20, 20);

    /// <summary>
    /// Cue times share the t the painters use. The charge sounds land on Arcs, Burst1, Burst2 and
    /// Red, the impact pair brackets Boom, and the rest fall after it.
    /// </summary>
    public override CutawayCue[] Cues =>
    [
        CutawayCue.Sound(0.02f, "DUN_Charge", 0.6f),
        CutawayCue.Sound(Arcs, "DUN_Thunder_Shock", 0.6f),
        CutawayCue.Sound(Burst1, "DUN_Spark", 0.6f),
        CutawayCue.Sound(Burst2, "DUN_Spark", 0.6f),
        CutawayCue.Sound(Red, "DUN_Discharge", 0.7f),
        CutawayCue.Cry(0.82f, 0.9f),
        CutawayCue.Sound(0.96f, "DUN_Giga_Impact", 1f),
        CutawayCue.Sound(1.02f, "DUN_Rock_Smash", 0.8f),
        CutawayCue.Sound(1.10f, "DUN_Volt_Tackle", 0.8f),
        CutawayCue.Sound(1.40f, "DUN_Thunder_Shock", 0.45f),
        CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.5f),
        CutawayCue.Sound(2.30f, "DUN_Spark", 0.4f),
        CutawayCue.Sound(2.92f, "DUN_Discharge", 0.6f),
    ];

    public ExplosionScene()
    {
    }
    /// <summary>
    /// Set by Load and read everywhere through Close, Crate and the blast scale; null before Load.
    /// </summary>
    Look _look;

    /// <summary>
    /// Close-up backdrop, skyline, tiling pylon strip and tiling road strip, each baked once by
    /// Bake.
    /// </summary>
    ImageTexture _back1, _far2, _pylons2, _road2;

    /// <summary>
    /// Load refuses the scene if any of the three sheets has no Sheet loaded.
    /// </summary>
    static readonly MoveSheet Electric = new("PRAS-Electric");
    static readonly MoveSheet Explosions = new("PRAS-Explosions");
    static readonly MoveSheet Smoke = new("PRAS-Smokescreen");
    // Per species: the close-up texel, the blast's scale and whether the crate of balls shows.
    static readonly Dictionary<string, Look> Looks = new()
    {
        ["voltorb"]   = new Look(10, 1f, Balls: true),
        ["electrode"] = new Look(8, 1.25f, Balls: false),
    };

    /// <summary>
    /// Texel sets the close-up scale through Close, Blast scales every size in the stage blast, and
    /// Balls gates both the baked crate and the extra bolt anchor.
    /// </summary>
    sealed record Look(int Texel, float Blast, bool Balls);

    /// <summary>
    /// Returns false for any species missing from Looks, leaving _look and fire untouched, so
    /// nothing downstream should run.
    /// </summary>
    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || Electric.Sheet == null
            || Explosions.Sheet == null || Smoke.Sheet == null)
            return false;
        _look = look;
        var bright = Sprite.Lightest;
        // Index order matters. 0 is white, 1 is the hot yellow used for glows, 2 is orange for
        // bolt shadows and debris, 3 is the sprite's lightest colour, and 4 is that colour dulled
        // toward soot. Blast reads fire[4 - m] from the outer layer inward.
        fire = [Colors.White, Mix(bright, Yellow, 0.6f), Mix(bright, Orange, 0.3f), bright,
            Mix(bright, Soot, 0.55f)];
        return true;
    }

    /// <summary>
    /// Converts a length designed at texel 8 into close-up cells. For Electrode (texel 8) Close(8)
    /// is 8; for Voltorb (texel 10) it is round(6.4) = 6, so the larger texel gets fewer cells.
    /// </summary>
    int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    // ------------------------------------------------------------------ bake

    Vector2I _v1, _o2;
    /// <summary>
    /// Stage size with a two-cell margin on each side, the same margin the close-up gets as _v1 +
    /// 2.
    /// </summary>
    int _width2, _height2;
    Streaks _rush;

    /// <summary>
    /// The sizes must be stored before BakeClose and BakeStage run, because CloseRows, Gauge and
    /// Row read them.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeClose();
        BakeStage();

        // Rushing streaks across the stage while the racer gets away.
        _rush = new Streaks(40, new Rect2(0, _o2.Y + 20, _width2, 108), 31, 900f,
            [Rgb(120, 130, 180), Rgb(90, 96, 140), Sodium with { A = 0.6f }], 10f, 40f);
    }

    // Rows of the close-up: the foot of the wall, the floor line and the hazard stripe.
    (int slam, int slot, int tip) CloseRows()
    {
        // For h = 50 this gives slam 33, slot 41 and tip 45, so the wall ends above the floor line
        // and the hazard stripe lies nearer the bottom.
        var h = _v1.Y + 2;
        return ((int)(h * 0.66f), (int)(h * 0.82f), (int)(h * 0.9f));
    }

    void BakeClose()
    {
        var w = _v1.X + 2;
        var h = _v1.Y + 2;
        var (slam, slot, tip) = CloseRows();
        var b = new Bake(w, h);

        // The brick wall.
        var step = Math.Max(2, Close(3f));
        // Mortar rows fall every step rows and vertical joints every band columns.
        var band = Math.Max(4, Close(8f));
        for (var y = 0; y < slam; y++)
            for (var x = 0; x < w; x++)
            {
                var course = y / step;
                // Odd courses shift their joints by half a band. With band 6, even courses have
                // joints at x = 0, 6, 12 and odd courses at x = 3, 9, giving a running bond.
                var mortar = y % step == 0 || (x + course % 2 * band / 2) % band == 0;
                // The hash is keyed per band-wide column and course, so dark bricks appear as
                // patches rather than single cells.
                b.Put(x, y, mortar ? Mortar : SpeedFx.Hash(x / band + course * 7, course) < 0.25f ? BrickDark : Wall);
            }

        // The dial, its last ticks red.
        var (dial, radius) = Gauge();
        var cx = dial.X;
        var cy = dial.Y;
        // The rim oval is one cell larger all round, so a one-cell dark ring shows around the
        // face.
        b.Oval((int)(cx - radius - 1), (int)(cy - radius - 1), (int)(cx + radius + 1), (int)(cy + radius + 1), DialRim);
        b.Oval((int)(cx - radius), (int)(cy - radius), (int)(cx + radius), (int)(cy + radius), Dial);
        // Nine ticks from -210° to +30° in 30° steps. Ticks 6 to 8 are red and two cells deep.
        // PaintClose maps the needle with the same -210 + 240 × reading, so readings from 0.75 up
        // point into the red.
        for (var k = 0; k <= 8; k++)
        {
            var a = Mathf.DegToRad(-210 + k * 30);
            var tip2 = dial + Vector2.FromAngle(a) * (radius - 1);
            b.Put((int)tip2.X, (int)tip2.Y, k >= 6 ? DialRed : Needle);
            if (k >= 6)
            {
                var inner = dial + Vector2.FromAngle(a) * (radius - 2);
                b.Put((int)inner.X, (int)inner.Y, DialRed);
            }
        }

        // The cabinet, coming down to the floor.
        var cx0 = (int)(w * 0.66f);
        var top = (int)(h * 0.2f);
        for (var y = top; y < slam + 2; y++)
            for (var x = cx0; x < w; x++)
            {
                var band2 = (x - cx0) / Math.Max(6, Close(16f));
                var seam = (x - cx0) % Math.Max(6, Close(16f)) == 0;
                b.Put(x, y, y == top ? CabinetLit : seam ? CabinetDark : band2 % 2 == 0 ? Cabinet : Mix(Cabinet, CabinetDark, 0.3f));
            }

        // Three sagging cables.
        for (var k = 0; k < 3; k++)
        {
            // Cables start at 36%, 44% and 52% of the width and span 30% of it. Each hangs from
            // 12% of the height in a half-sine whose sag deepens from 12% to 22% of h.
            var bx = w * (0.36f + k * 0.08f);
            var pts = new List<Vector2>();
            for (var i = 0; i <= 12; i++)
            {
                var u = i / 12f;
                pts.Add(new Vector2(bx + u * w * 0.3f, h * 0.12f + Mathf.Sin(3.14159f * u) * h * (0.12f + 0.05f * k)));
            }
            b.Line(pts, CabinetDark);
        }

        // The floor and the hazard stripe across it.
        for (var y = slam; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // The stripe is max(2, Close(4)) rows deep from tip. Its diagonals come from (x +
                // y) divided by that depth. Other floor rows are concrete, with the first row and
                // a sparse hash speckle lit.
                if (y >= tip && y < tip + Math.Max(2, Close(4f)))
                    b.Put(x, y, (x + y) / Math.Max(2, Close(4f)) % 2 == 0 ? Hazard : HazardDark);
                else
                    b.Put(x, y, y == slam ? ConcreteLit : SpeedFx.Hash(x, y) < 0.06f ? ConcreteLit : Concrete);
            }

        // The crate, and four balls on top of it — Voltorb's own colours.
        if (_look.Balls)
        {
            // The crate's bottom edge sits on the slot row, the same row the body stands on.
            var (crate, cell) = Crate(w, h);
            for (var y = (int)crate.Position.Y; y < crate.End.Y; y++)
                for (var x = (int)crate.Position.X; x < crate.End.X; x++)
                    b.Put(x, y, (y - (int)crate.Position.Y) % Math.Max(3, cell) == 0 ? WoodDark : Wood);
            for (var k = 0; k < 4; k++)
            {
                // Balls are spaced 2.1 cells apart. For Voltorb, cell = Close(5) = 4, so the
                // centres sit 4, 12, 20 and 29 cells into a 36-cell crate. Odd balls sit one row
                // lower. Each ball is red above, white below, with a dark belt, a white button and
                // a highlight.
                var bx = (int)(crate.Position.X + cell + k * cell * 2.1f);
                var by2 = (int)crate.Position.Y - cell + k % 2;
                b.Oval(bx - cell, by2 - cell, bx + cell, by2 + cell, DialRim);
                b.Oval(bx - cell + 1, by2 - cell + 1, bx + cell - 1, by2 + cell - 1, Ball);
                b.Oval(bx - cell + 1, by2, bx + cell - 1, by2 + cell - 1, BallWhite);
                for (var x = bx - cell + 1; x < bx + cell; x++) b.Put(x, by2, DialRim);
                b.Put(bx, by2, BallWhite);
                b.Put(bx - cell / 2, by2 - cell / 2, Colors.White);
            }
        }

        _back1 = b.Texture();
    }

    (Vector2 centre, int radius) Gauge()
    {
        var w = _v1.X + 2;
        var h = _v1.Y + 2;
        // The centre is floored so the baked ticks and the painted needle share whole-cell
        // coordinates. The radius never drops below 5, which keeps the two-cell-deep red ticks
        // inside the face.
        return (new Vector2(Mathf.Floor(w * 0.16f), Mathf.Floor(h * 0.3f)), Math.Max(5, (int)(h * 0.12f)));
    }

    (Rect2 rect, int cell) Crate(int w, int h)
    {
        // Shared by BakeClose and PaintClose, so the bolt anchor lands on the baked balls.
        var (_, slot, _) = CloseRows();
        var cell = Math.Max(3, Close(5f));
        return (new Rect2(w * 0.03f, slot - Close(12f), cell * 9, Close(12f)), cell);
    }

    void BakeStage()
    {
        // Rows of the road strip, which starts at stage row 88.
        int RoadRow(float stageY) => (int)(stageY - 88f);

        var o = _o2;
        var w = _width2;
        var h = _height2;
        // The pan at t = 3.4 times FarRate is how far the skyline scrolls by then, so the sky is
        // baked that much wider than the stage.
        var far = PanAt(3.4f);                          // as far as the backdrop has wandered by the scene's end
        var sky = new Bake(w + (int)(far * FarRate) + 4, Row(112f));

        // A night sky over hills, an office block with three chimneys, and a tower beside it.
        sky.Gradient(0, sky.Height, Night);
        // The fixed seed gives the same star field on every bake.
        var rng = new Rng(41);
        // One star per 70 cells of sky, all above stage row 60; every sixth is full bright, the
        // rest are half-blended into the sky.
        for (var k = 0; k < sky.Width * sky.Height / 70; k++) sky.Put(rng.Next(sky.Width), rng.Next(Row(60f)), k % 6 == 0 ? Star : Mix(Star, Night[1], 0.5f));
        // The ridge top is row 84 lifted by two sine swells, and everything below it is filled.
        for (var x = 0; x < sky.Width; x++)
            for (var y = Row(84f - 8f * Mathf.Sin(x * 0.02f) - 4f * Mathf.Sin(x * CloseFrom + 1)); y < sky.Height; y++)
                sky.Put(x, y, Hills);

        // Office block 150 cells wide, four cells right of the stage origin. PaintStage recomputes
        // this x as ox to place beacons and window flares.
        var b = o.X + 4;
        for (var y = Row(52f); y < sky.Height; y++)
            for (var x = b; x < b + 150; x++)
                sky.Put(x, y,
                    (x - b) % 10 is >= 3 and < 7 && (y - Row(52f)) % 12 is >= 4 and < 9 && y < Row(100f)
                        ? SpeedFx.Hash(x / 10, y / 12) < 0.45f ? Window : WindowDim
                        : (x - b) % 30 == 0 ? BrickDark
                        : Brick);
        for (var x = b - 2; x < b + 152; x++) sky.Put(x, Row(51f), BrickDark);
        // Chimney tops sit at row 6 + col % 7: rows 8, 10 and 6 for columns 30, 60 and 112.
        // PaintStage blinks a beacon one row above each.
        foreach (var col in new[] { 30, 60, 112 })
            for (var y = Row(6 + col % 7); y < Row(52f); y++)
                for (var x = b + col - 4; x < b + col + 4; x++)
                    sky.Put(x, y, y / 6 % 4 == 0 ? Mix(Brick, Colors.White, 0.25f) : Brick);
        for (var y = Row(30f); y < sky.Height; y++)
        {
            var u = (float)(y - Row(30f)) / (sky.Height - Row(30f));
            // Half-width runs 18 at row 30, narrows to about 12 around 60% of the way down, then
            // widens slightly toward the base; the left quarter is shaded toward brick.
            var half = (int)(18f - 6f * Mathf.Sin(3.14159f * u * 0.8f));
            for (var x = b + 180 - half; x < b + 180 + half; x++)
                sky.Put(x, y, x < b + 180 - half / 2 ? Mix(Brick, Steel, 0.6f) : Steel);
        }
        _far2 = sky.Texture();

        // The pylons: one steel mast per period, baked to tile.
        var pw = PylonPeriod * Copies(PylonPeriod, w);
        Bake pyl = new(pw, Row(112f));
        var mastTop = Row(110f);
        var mastBottom = Row(18f);
        var hubY = Row(30f);
        var crossY = Row(46f);
        // The mast runs from stage row 18 down to row 110, its half-width growing from 2 to 14
        // cells, centred at tile x 60.
        for (var y = mastBottom; y < mastTop; y++)
        {
            var u = (float)(y - mastBottom) / (mastTop - mastBottom);
            var half = (int)(2f + 12f * u);
            SetPylons(60 - half, y, Steel, pyl, pw);
            SetPylons(60 + half, y, SteelLit, pyl, pw);
            // A horizontal brace every eight rows, with two diagonals stepping across inside each
            // bay.
            if ((y - mastBottom) % 8 < 1)
                for (var x = -half; x <= half; x++) SetPylons(60 + x, y, Steel, pyl, pw);
            var step = (y - mastBottom) % 8;
            SetPylons(60 - half + step * half / 4, y, Steel, pyl, pw);
            SetPylons(60 + half - step * half / 4, y, Steel, pyl, pw);
        }
        // Crossarms at rows 30 and 46 with half-lengths 16 and 22. Insulators hang four rows under
        // each end; PaintStage's glow offsets (±16, 30) and (±22, 46) point at these.
        foreach (var y0 in new[] { hubY, crossY })
        {
            var arm = y0 == hubY ? 16 : 22;
            for (var x = -arm; x <= arm; x++)
            {
                SetPylons(60 + x, y0, SteelLit, pyl, pw);
                SetPylons(60 + x, y0 + 1, Steel, pyl, pw);
            }

            foreach (var x in new[] { -arm, arm })
                for (var y = y0 + 2; y < y0 + 6; y++) SetPylons(60 + x, y, Insulator, pyl, pw);
        }
        foreach (var y1 in new[] { hubY, crossY })
        {
            var arm = y1 == hubY ? 16 : 22;
            // Each cable runs one full period from an arm end, so it meets the same arm end on the
            // next mast and sags ten rows midway; SetPylons wraps the overflow into the other
            // copies.
            foreach (var t in new[] { -1, 1 })
                for (var i = 0; i < PylonPeriod; i++)
                {
                    var s = i / (float)PylonPeriod;
                    SetPylons(60 + t * arm + i, y1 + 6 + (int)(10f * Mathf.Sin(3.14159f * s)), Cable, pyl, pw);
                }
        }
        _pylons2 = pyl.Texture();

        // The road: a fence, the kerb, tarmac with a broken centre line and a wet verge.
        var rw = RoadPeriod * Copies(RoadPeriod, w);
        var road = new Bake(rw, h - Row(88f));
        // Each column is computed once and copied into every period, so the hash speckle repeats
        // exactly and the tile joins cleanly.
        for (var x = 0; x < RoadPeriod; x++)
        {
            for (var y = RoadRow(88f); y < RoadRow(110f); y++)
            {
                // Posts every 24 columns, with a diamond lattice from the two diagonal families in
                // between.
                bool post = x % 24 == 0, rail = (x + y) % 4 == 0 || (x - y) % 4 == 0;
                if (post || rail) SetRoad(x, y, post ? SteelLit : Fence, road, rw);
            }
            SetRoad(x, RoadRow(88f), Fence, road, rw);    // the rail cap runs the whole width
            // Below row 110: two kerb rows, one blended row, then speckled tarmac. The centre line
            // on row 134 is 16 cells on, 16 off. From row 158 the wet verge has sparse
            // kerb-coloured flecks.
            for (var y = RoadRow(110f); y < road.Height; y++)
            {
                var depth = y - RoadRow(110f);
                var paint = depth < 2 ? Kerb : depth < 3 ? Mix(Kerb, Asphalt, 0.5f)
                    : SpeedFx.Hash(x, y) < 0.06f ? AsphaltLit : Asphalt;
                if (y == RoadRow(134f) && x % 32 < 16) paint = Paint;       // the centre line, broken
                if (y >= RoadRow(158f)) paint = depth % 3 == 0 && x % 7 == 0 ? Kerb : Mix(Asphalt, Night[0], 0.3f); // wet
                SetRoad(x, y, paint, road, rw);
            }
        }

        // A street lamp by the kerb.
        for (var y = RoadRow(62f); y < RoadRow(112f); y++) SetRoad(84, y, Steel, road, rw);
        for (var x = 76; x < 85; x++) SetRoad(x, RoadRow(62f), Steel, road, rw);
        for (var x = 74; x < 80; x++) SetRoad(x, RoadRow(63f), Sodium, road, rw);
        _road2 = road.Texture();
    }

    /// <summary>
    /// For period 140 and w = 324 this is 464 / 140 + 1 = 4 copies, 560 cells, which covers the
    /// widest read of 324 + 139.
    /// </summary>
    static int Copies(int period, int w) => (period + w) / period + 1;

    void SetPylons(int x, int y, Color c, Bake b, int period)
    {
        // PosMod folds negative or over-long x into the first period, then the cell is written
        // into every copy.
        for (var i = Mathf.PosMod(x, period); i < b.Width; i += period) b.Put(i, y, c);
    }

    void SetRoad(int x, int y, Color c, Bake b, int period)
    {
        for (var i = Mathf.PosMod(x, period); i < b.Width; i += period) b.Put(i, y, c);
    }

    /// <summary>
    /// Same mapping as Land in PaintStage, from stage rows to texture or canvas rows.
    /// </summary>
    int Row(float stageY) => (int)(_o2.Y + stageY);

    // ------------------------------------------------------------------ VFX

    public override Vector2I CloseView(float t)
    {
        // The close-up carries one spare cell on each side, so (1, 1) is the rest position. After
        // Red, x swings to either side on alternate 30-step frames and y drops on every third one.
        if (t < Red) return new(1, 1);
        // The view shakes once the charge turns red.
        var mag = Jolt(1);
        return new(1 + (Step(t, 30f) % 2 == 0 ? mag : -mag), 1 + (Step(t, 30f) % 3 == 0 ? mag : 0));
    }

    public override void PaintClose(CanvasItem c, float t)
    {
        var w = _v1.X + 2;
        var h = _v1.Y + 2;
        var (_, slot, _) = CloseRows();
        var pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);

        // Progress toward the detonation, 0 at the start and 1 from Boom on.
        var boom = Mathf.Clamp(t / Boom, 0f, 1f);

        // Three ceiling tubes flicker, then pop one after another and spit sparks.
        for (var k = 0; k < 3; k++)
        {
            var x = w * (0.12f + k * 0.3f);
            // Tubes sit at 12%, 42% and 72% of the width and pop at Burst1, Burst2 and 0.8. Before
            // Arcs each stays steadily lit; after it, each blinks off on steps whose hash is 0.3
            // or lower.
            var at = k == 0 ? Burst1 : k == 1 ? Burst2 : 0.8f;
            var live = t < at && (t < Arcs || SpeedFx.Hash(Step(t, 15f), k) > 0.3f);
            pen.Box(new Rect2(x, Close(4f), Close(40f), Math.Max(2, Close(2f))), live ? Tube : TubeOff);
            if (live) pen.Box(new Rect2(x - Close(4f), Close(4f) + Math.Max(2, Close(2f)), Close(48f), Close(10f)), Tube with { A = 0.12f });
            var popped = t - at;
            // For 0.5 after a pop, six sparks spread by (i − 2.5) and fall quadratically. At texel
            // 8, 0.2 after the pop a spark is 0.04 × 300 + 0.2 × 20 = 16 cells down. A white flash
            // covers the first 0.06.
            if (popped >= 0 && popped < 0.5f)
            {
                if (popped < 0.06f) pen.Disc(new Vector2(x + Close(20f), Close(5f)), Close(10f), Colors.White with { A = 0.8f });
                for (var i = 0; i < 6; i++)
                {
                    var from = new Vector2(x + Close(4f) + i * Close(6f), Close(6f));
                    var p = from + new Vector2(popped * (i - 2.5f) * Close(20f), popped * popped * Close(300f) + popped * Close(20f));
                    pen.Dot(p.Floor(), i % 2 == 0 ? Tube : Insulator, 1);
                }
            }
        }

        // The dial. The needle climbs into the red over the charge and trembles there; the
        // cabinet's lamps blink once the arcs start.
        var (dial, radius) = Gauge();
        // The needle eases from 0.1 to 0.65 by Red, just short of the red ticks at 0.75. After Red
        // it trembles between 0.90 and 0.98.
        var reading = t < Red ? 0.1f + 0.55f * EaseBoth(t / Red) : 0.94f + 0.04f * Mathf.Sin(t * 60f);
        pen.Line(dial, dial + Vector2.FromAngle(Mathf.DegToRad(-210 + 240 * reading)) * (radius - 2), Needle);
        pen.Dot(dial, DialRim);
        for (var k = 0; k < 8; k++)
        {
            var p = new Vector2(w * 0.7f + k % 4 * Close(12f), h * 0.28f + k / 4 * Close(10f));
            // Eight lamps in a 4 × 2 grid. They are green before Arcs; after it they checker amber
            // and dark, swapping on every 10-step frame.
            var lit = t >= Arcs && (Step(t, 10f) + k) % 2 == 0;
            pen.Box(new Rect2(p.Floor(), new Vector2(Math.Max(1, Close(2f)), Math.Max(1, Close(2f)))), lit ? LampAmber : t < Arcs ? LampGreen : CabinetDark);
        }

        // The body, stood on the floor and shaking harder as the charge grows.
        var racer = Step(t, 10f);
        var box = Sprite.Bounds(racer);
        var rise = t < Arcs ? 0f : t < Red ? 1f : 2f;
        // Centred at 48% of the width, with the sprite's bottom placed on the slot row, and
        // shaking sideways by 0, 1 or 2 cells as the phases pass.
        var at2 = new Vector2(Mathf.Floor(w * 0.48f - box.GetCenter().X) + (Step(t, 30f) % 2 == 0 ? rise : -rise), slot - box.End.Y);
        var hub = at2 + box.GetCenter();

        // A glow spreading on the floor under him.
        var glowAt = new Vector2(hub.X, slot);
        var flash = new Vector2(box.Size.X * (0.6f + 0.6f * boom), Close(3f));
        pen.Oval(glowAt, flash, fire[1] with { A = 0.2f + 0.4f * boom });

        Sprite.Draw(c, racer, at2, Colors.White, false, 0, int.MaxValue, true);

        // The charge tints him faintly, then whitens him towards the boom.
        var tone = t < Red
            ? 0.15f * Mathf.Abs(Mathf.Sin(t * 20f)) * boom
            : 0.3f + 0.65f * EaseIn((t - Red) / (Boom - Red));
        Sprite.Draw(c, racer, at2, (t < Red ? fire[1] : Colors.White) with { A = tone }, true, 0, int.MaxValue, true);

        // Electric frames 9..16 crackling around the body, more of them as the charge grows.
        var branches = t >= Red ? 4 : t >= Arcs ? 2 : 1;
        for (var bi = 0; bi < branches; bi++)
        {
            var ang = SpeedFx.Hash(Step(t, 15f), bi * 3) * MathF.PI * 2;
            var end = hub + Vector2.FromAngle(ang) * box.Size.X * 0.5f;
            Electric.Draw(c, 9 + (Step(t, 15f) + bi) % 8, end.Floor(), 48, bi % 2 == 0, 0, 96);
        }

        if (t >= Arcs)
        {
            // Bolts leap from the body to the cabinet, the tubes and the crate.
            var anchors = new List<Vector2> { new(w * 0.7f, h * 0.3f), new(w * 0.8f, h * 0.22f), new(w * 0.4f, Close(6f)) };
            if (_look.Balls)
            {
                var (crate, cell) = Crate(w, h);
                anchors.Add(crate.Position + new Vector2(cell * 3, -cell));
            }
            // One bolt per step before Red, three after. A step whose hash is under 0.35 skips its
            // bolt, which keeps the arcs irregular.
            var sparks = t < Red ? 1 : 3;
            for (var s = 0; s < sparks; s++)
            {
                var key = Step(t, 15f) * 7 + s;
                if (SpeedFx.Hash(key, 1) < 0.35f) continue;          // not on every step
                // The modulo keeps the index inside the list even if the hashed product reaches
                // Count.
                var end = anchors[(int)(SpeedFx.Hash(key, 2) * anchors.Count) % anchors.Count];
                var into = (end - hub).Normalized();
                var path = Bolt(hub + into * box.Size.X * 0.45f, end, Close(5f), Close(6f), key);
                for (var i = 1; i < path.Length; i++)
                {
                    // The orange copy one row lower gives each white bolt a shadow.
                    pen.Line(path[i - 1] + new Vector2(0, 1), path[i] + new Vector2(0, 1), fire[2] with { A = 0.7f });
                    pen.Line(path[i - 1], path[i], Spark);
                }
                pen.Disc(end, Close(3f), Spark with { A = 0.7f });
            }
        }

        // The detonation swallowing the room.
        if (t >= 0.92f)
        {
            // f is 0 at t = 0.92 (Boom − 0.06), 0.6 at Boom and 1 at 1.02. The white disc grows
            // from 0.4 to 2.6 body widths inside a yellow ring.
            var f = (t - Boom + 0.06f) / 0.1f;
            pen.Disc(hub, box.Size.X * (0.5f + 2.5f * f), fire[1]);
            pen.Disc(hub, box.Size.X * (0.4f + 2.2f * f), Colors.White);
        }
    }

    public override float Flash(float t)
    {
        // Ramps to 0.5 between Red and Boom and holds 0.85 until the stage. It then fades linearly
        // from 0.75 at a rate reaching zero 0.18 after StageFrom, until t reaches 1.23.
        if (t >= Red && t < Boom) return Bright(0.5f * EaseIn((t - Red) / (Boom - Red)));
        if (t >= Boom && t < StageFrom) return Bright(0.85f);
        if (t >= StageFrom && t < 1.23f) return Bright(0.75f * (1f - (t - StageFrom) / 0.18f));
        return 0f;
    }

    // ------------------------------------------------------------------ STAGE

    // The pan: still for a moment, a quadratic ramp, a steady run at Vmax, then an easing stop.
    static float PanAt(float t)
    {
        var s = t - StageFrom;
        var settleS = 1.9f;
        if (s < 0.08f) return 0f;
        // At s = 0.38 the ramp reaches 520 × 0.09 / 0.6 = 78, which is holdX, and its slope is
        // exactly Vmax, so the speed joins the steady run without a jump.
        if (s < 0.38f) return Vmax * (s - 0.08f) * (s - 0.08f) / 0.6f;
        var holdX = 78f;                        // the distance covered by the end of the ramp
        if (s < settleS) return Mathf.Round(holdX + Vmax * (s - 0.38f));
        var u = Math.Min(s - settleS, 0.25f);
        // u − u² / 0.5 has slope 1 − 4u, which is zero at u = 0.25, so the pan stops there. The
        // final pan is 78 + 520 × 1.52 + 520 × 0.125 = 933.4, rounded to 933.
        return Mathf.Round(holdX + Vmax * (settleS - 0.38f) + Vmax * (u - u * u / 0.5f));
    }

    // Voltorb's screen x: easing out from the blast to his held place, bobbing, then gone once the exit begins.
    static float RacerX(float t)
    {
        var s = t - StageFrom;
        // Eases from 70 to 132 over the first 0.3 and bobs four cells. After ExitFrom it adds 900
        // dt² plus half of Vmax for up to 0.25; at dt = 0.2 that is 36 + 52 = 88 cells.
        return Mathf.Lerp(BlastX, Hold, EaseOut(s / 0.3f)) + 4f * Mathf.Sin(t * 5f)
            + 900f * Mathf.Pow(Math.Max(0f, t - ExitFrom), 2f)
            + Vmax * Mathf.Clamp(t - ExitFrom, 0f, 0.25f) * 0.5f;
    }

    public override Vector2I StageView(float t)
    {
        var s = t - StageFrom;
        if (s >= 0.5f) return Vector2I.Zero;
        // Shakes for the first 0.5 of the stage, with Jolt(2) during the first 0.25.
        var mag = Jolt(s < 0.25f ? 2 : 1);              // harder at first
        return new(Step(t, 24f) % 2 == 0 ? mag : -mag, Step(t, 24f) % 3 == 0 ? mag : -mag);
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        var s = t - CardFrom;
        // The card starts one screen width plus 50 cells to the left and eases in over 0.1. It
        // then jolts by 8 until 0.22, and the last term slides it right by up to a screen width
        // after ExitFrom.
        var x = -(screen.X + 50) * (1f - EaseOut(Mathf.Clamp(s / 0.1f, 0f, 1f)));
        if (s >= 0.1f && s < 0.22f) x += Jolt(Step(t, 30f) % 2 == 0 ? 8 : -8);
        return new(Snap(x + screen.X * EaseIn((t - ExitFrom) / 0.2f)), 0);
    }

    // The chase: the skyline at a slow parallax, the pylons faster, the road at the full pan, the
    // blast left behind, and Voltorb spinning along the road with afterimages and a smoke trail.
    public override void PaintStage(CanvasItem c, float t)
    {
        int Land(float stageY) => (int)(_o2.Y + stageY);

        var w = _width2;
        var h = _height2;
        var pen = Pen(c);
        var pan = PanAt(t);
        var s = t - StageFrom;

        c.DrawTexture(_far2, new Vector2(-Mathf.Round(pan * FarRate), 0));
        // Screen x of the office block's left edge, matching b in BakeStage after the same
        // parallax shift.
        var ox = _o2.X + 4 - Mathf.Round(pan * FarRate);
        foreach (var hx in new[] { 30, 60, 112 })       // the chimneys' beacons
            if (Step(t, 2f) % 2 == 0)
                pen.Dot(new Vector2(ox + hx, Land(5 + hx % 7)), Beacon, 2);

        // Between 0.15 and 1.4 into the stage, on two steps in three, every window in the baked
        // grid is redrawn lit.
        if (s > 0.15f && s < 1.4f && Step(t, 8f) % 3 != 0)      // the office's windows flare with the blast
            for (var cx2 = 0; cx2 < 15; cx2++)
                for (var ry = 0; ry < 4; ry++)
                {
                    var centre = new Vector2(ox + cx2 * 10 + 3, Land(52 + ry * 12 + 4));
                    if (centre.Y < Land(100f)) pen.Box(new Rect2(centre, new Vector2(4, 5)), Window);
                }

        c.DrawTextureRectRegion(_pylons2, new Rect2(0, 0, w, _pylons2.GetHeight()),
            new Rect2(Mathf.PosMod(Mathf.Round(pan * PylonRate) - _o2.X, 140f), 0, w, _pylons2.GetHeight()), null, false, true);
        var roadY = Land(88f);
        c.DrawTextureRectRegion(_road2, new Rect2(0, roadY, w, h - roadY),
            new Rect2(Mathf.PosMod(pan - _o2.X, 96f), 0, w, h - roadY), null, false, true);

        var racerX = RacerX(t);

        // The pylons' insulators light up and arc as he passes under them.
        for (var day = -1; day < w / PylonPeriod + 2; day++)
        {
            // Screen x of each mast, whose centre sits at 60 in the tile. Starting at −1 and going
            // two past the visible count covers masts partly off either edge.
            var worldX = day * PylonPeriod + 60 - Mathf.PosMod(Mathf.Round(pan * PylonRate) - _o2.X, 140f);
            var ahead = _o2.X + racerX - worldX;
            if (ahead is < 0 or > 70 || s < 0.2f) continue;
            // Glows only while the racer is 0 to 70 cells past the mast, fading linearly; 35 cells
            // past gives 0.5.
            var glow = 1f - ahead / 70f;
            foreach (var (dx, d) in new[] { (-16, 30), (16, 30), (-22, 46), (22, 46) })
            {
                pen.Disc(new Vector2(worldX + dx, Land(d + 4)), 2 + 3 * glow, Spark with { A = 0.8f * glow });
                pen.Box(new Rect2(worldX + dx, Land(d + 2), 1, 4), Colors.White);
            }

            for (var k = 0; k < 2; k++)
            {
                var zig = Bolt(new Vector2(worldX - 22, Land(52)), new Vector2(worldX + 40 + 20 * k, Land(57 + 6 * k)), 3, 6, Step(t, 15f) + k * 9 + day);
                for (var i = 1; i < zig.Length; i++) pen.Line(zig[i - 1], zig[i], Spark with { A = glow });
            }
        }

        // The street lamps' glow and light cones.
        for (var night = -1; night < w / RoadPeriod + 2; night++)
        {
            // Screen x of each lamp arm, which sits at tile x 76; the glow, cone and ground pool
            // hang from it.
            var lampX = night * RoadPeriod + 76 - Mathf.PosMod(pan - _o2.X, 96f);
            var centre = new Vector2(lampX + 1, Land(64));
            pen.Disc(centre, 4, Sodium with { A = 0.35f });
            pen.Polygon([new Vector2(lampX - 1, Land(65)), new Vector2(lampX + 4, Land(65)),
                new Vector2(lampX + 20, Land(124)), new Vector2(lampX - 16, Land(124))],
                Mix(Sodium, Window, 0.5f) with { A = 0.13f });
            pen.Oval(new Vector2(lampX + 2, Land(122)), new Vector2(22, 5), Sodium with { A = 0.18f });
        }

        if (s > 0.25f && t < 3.05f)
            _rush.Draw(c, t, Vector2.Zero, 30, null);

        // The blast stays at stage x 70 in the world, so subtracting the pan slides it left as the
        // view runs.
        Blast(c, pen, t, _o2.X + BlastX - pan, Land(Road));

        var frame = Step(t, 12f);
        var box = Sprite.Bounds(frame);
        var hub = new Vector2(_o2.X + racerX, Land(Road) - box.Size.Y / 2f).Floor();
        var at = (hub - box.GetCenter()).Floor();
        // Rolling angle equals distance travelled over a radius of half the sprite width, at least
        // 8, scaled by 0.32. With width 24 and 120 cells travelled that is 3.2 radians.
        var spin = (pan + racerX) / Math.Max(8f, box.Size.X * 0.5f) * 0.32f;

        // The smoke trail: puffs left where he was, drifting back and up as they fade.
        for (var n = 0; ; n++)
        {
            // Puffs are born at even intervals from 1.17, and the loop stops at the first one not
            // yet born. A puff stays put in the world while the view pans, and drifts back and up,
            // through frames 0 to 8 as it fades, over its 0.7 life.
            var born = 1.17f + n * CloseFrom;
            if (born > t) break;
            var age = t - born;
            if (age > 0.7f) continue;
            var x = RacerX(born) - (pan - PanAt(born)) - 10f - age * 30f;
            Smoke.Draw(c, Math.Min(8, (int)(age / 0.7f * 9f)),
                new Vector2(_o2.X + x, Land(Road) - box.Size.Y * 0.4f - age * 18f).Floor(), 48, false, 0, 96,
                new Color(1f, 1f, 1f, 0.75f * (1f - age / 0.7f)));
        }

        // Afterimages in the fire ramp, then the body, scorched while the soot lasts.
        for (var i = 4; i >= 1; i--)
        {
            // Drawn farthest first so nearer copies cover them. Copies sit 14 cells apart for the
            // first 0.5 and 8 after, alphas run 0.1 to 0.4, and each lags 0.3 radians of spin.
            var back = new Vector2(i * (s < 0.5f ? 14 : 8), 0);
            Sprite.DrawTurned(c, frame, at - back, fire[Math.Min(3, i)] with { A = (5 - i) / 10f }, spin - i * 0.3f, hub - back, true);
        }
        Sprite.DrawTurned(c, frame, at, Colors.White, spin, hub, false);
        if (s > 0.08f)
            Sprite.DrawTurned(c, frame, at, Soot with { A = 0.28f + 0.08f * Mathf.Sin(t * 13f) }, spin, hub, true);

        for (var k = 0; k < 3; k++)
        {
            var cell = (Step(t, 14f) + k * 3) % 8;
            var p = hub + Vector2.FromAngle(SpeedFx.Hash(Step(t, 14f), k) * MathF.Tau) * box.Size.X * 0.5f;
            Electric.Draw(c, Zap + cell, p.Floor(), 48, k == 1, 0, 96);
        }
        if (s > 0.2f)
            Electric.Draw(c, Streak + Step(t, 15f) % 3, (hub - new Vector2(box.Size.X * 0.5f + 30f, 0)).Floor(), 48, false, 0, 96);

        pen.Oval(new Vector2(hub.X, Land(Road) + 1), new Vector2(box.Size.X * 0.6f, 2), fire[1] with { A = 0.35f });
    }

    // The blast he leaves behind: a smoke column, ground rings, the fireball with starbursts and
    // bolts, and flying debris.
    void Blast(CanvasItem c, PixelPen pen, float t, float x, float ground)
    {
        // The blast is already 0.05 old when the stage begins. It is skipped once older than 1.6
        // or scrolled 160 cells off the left.
        var age = t - StageFrom + 0.05f;
        var scale = _look.Blast;
        if (age > 1.6f || x < -160f) return;
        var centre = new Vector2(x, ground - 26f * scale);

        for (var k = 0; k < 9; k++)
        {
            // Nine billows, staggered 0.04 apart, spread sideways from the centre and rise faster
            // for higher k, their frame advancing from 2 to a cap of 8.
            var a = age - 0.15f - k * 0.04f;
            if (a < 0f) continue;
            var p = centre + new Vector2((k - 4) * 12 * scale * (0.6f + a), -a * (30 + k * 4) * scale);
            Smoke.Draw(c, Math.Min(8, Billow + 2 + (int)(a * 6f)), p.Floor(), 48, false, 0, 96,
                new Color(1f, 1f, 1f, Mathf.Clamp(1.4f - a, 0f, 0.9f)));
        }

        for (var i = 0; i < 2; i++)
        {
            // Two ground rings 0.12 apart, each growing over 0.6 from 40 × 6 to 360 × 24 cells
            // before scale, fading as it grows.
            var u = (age - i * 0.12f) / 0.6f;
            if (u < 0f || u >= 1f) continue;
            pen.Ring(new Vector2(x, ground + 2f), new Vector2((40f + 320f * u) * scale, (6f + 18f * u) * scale),
                fire[1] with { A = 1f - u }, 2, 0);
        }

        // Rises through EaseOut to 1 by age 0.3, then falls linearly to 0 at age 0.8.
        var swell = age < 0.3f ? EaseOut(age / 0.3f) : Math.Max(0f, 1f - (age - 0.3f) / 0.5f);
        if (swell > 0f)
        {
            var size = 46f * scale * (age < 0.3f ? swell : 1f - 0.3f * (1f - swell));
            for (var m = 0; m < 4; m++)
            {
                // Four layers, each 22% smaller than the last, from soot outside to yellow inside.
                // Each is made of seven lobes that turn with t and jitter per step.
                var r = size * (1f - m * 0.22f) * (m == 0 ? 1f : swell);
                if (r < 2f) continue;
                var lobes = new (Vector2, Vector2)[7];
                for (var p = 0; p < 7; p++)
                {
                    var dir = Vector2.FromAngle(p * MathF.Tau / 7f + m + t * 2f);
                    var jitter = 0.75f + 0.25f * SpeedFx.Hash(Step(t, 12f) + m, p);
                    lobes[p] = ((centre + dir * r * 0.45f).Floor(), new Vector2(r * 0.62f * jitter, r * 0.55f * jitter));
                }
                pen.Blob(lobes, fire[4 - m]);
            }
            pen.Disc(centre, size * 0.3f * swell, Colors.White);

            // Starbursts use frames 0 to 2 until age 0.45, and bolts run until age 0.5.
            for (var u = 0; u < 5 && age < 0.45f; u++)
            {
                var p = centre + new Vector2((SpeedFx.Hash(Step(t, 16f), u) - 0.5f) * size * 1.6f,
                    (SpeedFx.Hash(Step(t, 16f), u + 9) - 0.6f) * size * 1.2f);
                Explosions.Draw(c, Pop + (Step(t, 16f) + u) % 3, p.Floor(), 48, false, 0, 96);
            }

            for (var k = 0; k < 4 && age < 0.5f; k++)
            {
                var dir = Vector2.FromAngle(SpeedFx.Hash(Step(t, 15f), k * 5) * MathF.Tau);
                var bolt = Bolt(centre, centre + dir * size * 1.6f, 4f, 6f, Step(t, 15f) * 11 + k);
                for (var i = 1; i < bolt.Length; i++) pen.Line(bolt[i - 1], bolt[i], Spark);
            }
        }

        for (var k = 0; k < 14; k++)
        {
            if (age > 1.1f) break;
            // Each of the 14 pieces has a fixed velocity hashed from its index. Subtracting 0.35
            // rather than 0.5 biases the sideways velocity. Position adds a quadratic drop, and
            // pieces below ground + 4 are not drawn.
            var v = new Vector2((SpeedFx.Hash(k, 51) - 0.35f) * 300f, -80f - SpeedFx.Hash(k, 52) * 160f) * scale;
            var p = centre + v * age + new Vector2(0f, 300f * age * age);
            if (p.Y > ground + 4f) continue;
            // Every fourth piece is a puff sprite; the rest are small orange or steel chips.
            if (k % 4 == 0)
                Explosions.Draw(c, Puff + k % 3, p.Floor(), 48, false, 0, 96, new Color(1f, 1f, 1f, 1f - age / 1.1f));
            else
                pen.Box(new Rect2(p.Floor(), new Vector2(1 + k % 3, 1 + k % 2)), k % 3 == 0 ? fire[2] : SteelLit);
        }
    }
}
