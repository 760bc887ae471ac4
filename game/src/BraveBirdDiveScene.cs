/*
 * Draws a two-part cutaway for three bird species. Load picks a per-species Look and flock. Bake
 * then renders the close panel into one texture and the stage into a sky texture plus three tiled
 * city layers, and records lamp and star positions. The Paint methods redraw everything for a time
 * t from those textures plus live sprites, dots and lines. On the close panel the bird and its
 * followers tip off a girder; on the stage CamX and CamY scroll each layer by its Depth factor
 * while Pose places the diver, who levels out at the hit time Pull. Load must succeed before Bake,
 * and Bake must run before painting, because each reads fields the one before sets.
 */
namespace TorsaTec.Game;

using System;
using System.Collections.Generic;
using Godot;

/// Brave Bird cutaway. On the close panel the bird perches on a girder by a mast, leans and drops
/// off; on the stage the camera dives with it over a night city until the hit, then levels out
/// for the exit.
public sealed class BraveBirdDiveScene : CutawayScene
{
    // Moments on the close panel.
    private const float Glint = 0.38f;
    /// <summary>
    /// Close-panel moments in seconds of t: the eye sparkle lasts 0.16 s from Glint, the lean eases
    /// in from Lean to Drop, and the fall starts at Drop.
    /// </summary>
    private const float Lean = 0.54f;
    private const float Drop = 0.70f;

    // Distances in 8-px body cells; converted to close-panel texels at use.
    private const int Horizon1 = 40;
    /// <summary>
    /// The close design is laid out on a 160 by 90 cell grid that _c0 centres. Horizon1 and Girder
    /// are rows, GirderEnd and MastX are columns, and Close turns each into texels for the species'
    /// Texel.
    /// </summary>
    private const int Girder = 66;
    private const int GirderEnd = 134;
    private const int MastX = 62;
    /// <summary>
    /// Stage time of the hit. The hit cue, flash, shake, pulse and feather burst all key off t -
    /// Pull, Pose's level-out runs from Pull - 0.16 to Pull + 0.1, and CamX starts accelerating
    /// here.
    /// </summary>
    private const float Pull = 2.20f;

    // The dive is the camera flying with the target; everything else reads against it.
    private const float DropY = 700f;
    /// <summary>
    /// Camera travel of the dive in stage pixels. CamY eases toward DropY and the first term of
    /// CamX toward DropX over 1.15 s from StageFrom. Each layer's ground is baked DropY·depth below
    /// Street to match.
    /// </summary>
    private const float DropX = 300f;
    /// <summary>
    /// Street row in stage offsets once the camera has dropped; the diver's bottom, the traffic
    /// lanes and the hit contact row of 105 are placed against it.
    /// </summary>
    private const int Street = 104;
    /// <summary>
    /// Width of each baked city layer. Painting repeats every layer, and the traffic, every Period
    /// pixels horizontally, so x = 0 and x = Period meet at each seam.
    /// </summary>
    private const int Period = 640;

    /// <summary>Size, frame rate and posture per species.</summary>
    private Look _look;

    /// <summary>
    /// Warning-lamp position on the mast in close cells; Close converts it both when baking the
    /// housing and when painting the lit lamp.
    /// </summary>
    private static readonly Vector2 Lamp1 = new(57, 12);
    /// <summary>
    /// Close-panel size in cells from CloseCells; the close texture is baked two texels larger in
    /// each direction.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Stage origin from LayoutAt; stage drawing places things at _o2 plus a local offset.
    /// </summary>
    private Vector2I _o2;

    /// <summary>
    /// Reaction at the hit. Tumble spins the diver a full turn with a hop. Wobble shakes its roll.
    /// Steady brings the diver's aura back after the hit. Each also adds one cue of its own.
    /// </summary>
    private enum Recoil : int { Tumble, Wobble, Steady }

    /// <summary>
    /// Texel is the divisor Close uses, Fps the sprite frame rate, Eye the sparkle point from the
    /// perched sprite's corner, and Head an angle subtracted from the 2.55 rad dive angle when
    /// turning sprites.
    /// </summary>
    private sealed record Look(
        int Texel, float Fps, Vector2 Eye, float Head, Recoil Recoil);

    /// <summary>
    /// Keys are the only species Load accepts; any other Species makes Load return false.
    /// </summary>
    private static readonly Dictionary<string, Look> Looks = new()
    {
        ["starly"] = new(6, 12f, new Vector2(24, 17), 0.7f, Recoil.Tumble),
        ["staravia"] = new(7, 12f, new Vector2(31, 17), 0.6f, Recoil.Wobble),
        ["staraptor"] = new(6, 12f, new Vector2(49, 28), 0.8f, Recoil.Steady),
    };

    /// <summary>Following flocks: perches along the girder and launch offsets beside the diver.</summary>
    private static readonly Dictionary<string, (float[] Offset, Vector2[] Launch)> Flocks = new()
    {
        ["starly"] = ([14f, 35f, 56f, 77f], [new(-30, -14), new(-58, 6), new(-10, -34), new(-70, -24)]),
        ["staravia"] = ([32f, 64f], [new(-40, -18), new(-66, 4)]),
        ["staraptor"] = ([], []),
    };
    /// <summary>
    /// Offset holds girder columns in close cells where followers perch, and Launch holds stage
    /// offsets from the diver's path. Both arrays have the same length for each species, and
    /// staraptor's empty pair means no followers on either panel.
    /// </summary>
    private (float[] Offset, Vector2[] Launch) _flock;

    /// <summary>
    /// Aura sprite sheet shared by every instance; Load fails when its Sheet is null.
    /// </summary>
    private static readonly MoveSheet Aura = new("PRAS-BraveBird");

    /// <summary>
    /// Dusk gradient from the top down to the horizon; its last colour also fills the stage below
    /// origin.Y + 150.
    /// </summary>
    private static readonly Color[] Sky =
    [
        SignatureArt.Rgb(8, 10, 30), SignatureArt.Rgb(14, 16, 46), SignatureArt.Rgb(30, 26, 70),
        SignatureArt.Rgb(70, 44, 92), SignatureArt.Rgb(150, 80, 90), SignatureArt.Rgb(222, 136, 90),
    ];
    private static readonly Color[] City =
    [
        SignatureArt.Rgb(74, 40, 66), SignatureArt.Rgb(34, 24, 50), SignatureArt.Rgb(16, 14, 32), SignatureArt.Rgb(10, 10, 24),
    ];
    private static readonly Color Steel = SignatureArt.Rgb(44, 42, 64);
    private static readonly Color SteelLit = SignatureArt.Rgb(108, 102, 138);
    private static readonly Color SteelGlow = SignatureArt.Rgb(142, 86, 82);
    private static readonly Color Rivet = SignatureArt.Rgb(140, 132, 168);
    private static readonly Color Warn = SignatureArt.Rgb(255, 64, 52);
    private static readonly Color WarnDim = SignatureArt.Rgb(96, 26, 36);
    private static readonly Color MastRed = SignatureArt.Rgb(128, 46, 56);
    private static readonly Color MastWhite = SignatureArt.Rgb(136, 136, 160);
    private static readonly Color WinWarm = SignatureArt.Rgb(255, 210, 138);
    private static readonly Color WinCool = SignatureArt.Rgb(170, 206, 255);
    private static readonly Color WinOff = SignatureArt.Rgb(36, 40, 76);
    private static readonly Color Glass = SignatureArt.Rgb(24, 26, 54);
    private static readonly Color Mullion = SignatureArt.Rgb(38, 38, 72);
    private static readonly Color Rim = SignatureArt.Rgb(92, 70, 112);
    private static readonly Color StreetLamp = SignatureArt.Rgb(255, 228, 164);
    private static readonly Color Asphalt = SignatureArt.Rgb(26, 24, 38);
    private static readonly Color Kerb = SignatureArt.Rgb(82, 74, 96);
    private static readonly Color Dash = SignatureArt.Rgb(190, 178, 140);
    private static readonly Color Lobby = SignatureArt.Rgb(214, 160, 112);
    private static readonly Color Glow = SignatureArt.Rgb(176, 212, 255);
    private static readonly Color Night = SignatureArt.Rgb(178, 178, 216);
    private static readonly Color River = SignatureArt.Rgb(20, 18, 40);
    /// <summary>
    /// A 4 by 4 ordered-dither threshold matrix holding each value 0 to 15 once; Pick indexes it by
    /// the low two bits of x and y.
    /// </summary>
    private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    protected override bool Load()
    {
        // Look lookup and aura check come first, so a failed Load leaves _look, _flock and
        // _feather unset.
        if (!Looks.TryGetValue(Species, out var look) || Aura.Sheet == null) return false;
        _look = look;
        _flock = Flocks[Species];
        var own = Sprite.Commonest;
        // Feathers take the sprite's commonest colour, mixed 45% toward white when its luminance
        // is below 0.2, so dark plumage still shows against the night.
        _feather = own.Luminance < 0.2f ? SignatureArt.Mix(own, Colors.White, 0.45f) : own;
        return true;
    }

    /// <summary>
    /// Texel size for the close panel; staravia's 7 scales cells by 8/7 where the other two scale
    /// by 8/6.
    /// </summary>
    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(36, 46, 118);

    /// <summary>The stage: a sky texture plus three city layers that pan at their own depth.</summary>
    private ImageTexture? _sky2;
    /// <summary>
    /// Stage sizes are the stage cells plus 4. _pad2 is the number of extra rows baked above row
    /// zero of every city layer.
    /// </summary>
    private int _width2, _height2, _pad2;
    /// <summary>
    /// Top-left texel offset that centres the 160 by 90 cell design in the close panel.
    /// </summary>
    private Vector2 _c0;
    private ImageTexture? _close1;

    /// <summary>
    /// Parallax per layer (far, middle, near street). A layer moves by camX and camY times this
    /// factor, so the street layer moves one to one with the camera.
    /// </summary>
    private static readonly float[] Depth = [0.15f, 0.40f, 1.00f];
    private readonly ImageTexture[] _layers2 = new ImageTexture[3];
    private Vector2[] _lamps1 = [];
    /// <summary>
    /// Roof lamps with the layer they scroll with, stored in layer rows before the pad offset is
    /// added.
    /// </summary>
    private (Vector2 At, int Layer)[] _lamps2 = [];
    private Vector2[] _stars1 = [];

    public override CutawayCue[] Cues
    {
        get
        {
            // Builds a fresh array on each call. The lock-on cue lands at 0.15 × 120 / 50 = 0.36
            // s. The recoil cue is appended after this list, and the sort by At restores time
            // order whatever the insertion order.
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0f, "DUN_Tailwind", 0.40f),
                CutawayCue.Cry(0.12f, 0.8f),
                CutawayCue.Sound(0.15f * 120f / 50f, "DUN_Lock-On", 0.6f),
                CutawayCue.Sound(0.68f, "DUN_Fly", 0.8f),
                CutawayCue.Sound(1.07f, "DUN_Brave_Bird", 0.9f),
                CutawayCue.Sound(1.62f, "DUN_Aerial_Ace", 0.45f),
                CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.5f),
                CutawayCue.Sound(2.17f, "DUN_Two-Edge", 0.95f),
                CutawayCue.Sound(Pull, "DUN_Hit_Neutral", 0.6f),
                CutawayCue.Sound(2.91f, "DUN_Aerial_Ace", 0.7f),
            };
            switch (_look.Recoil)
            {
                case Recoil.Tumble: cues.Add(CutawayCue.Sound(1.92f, "DUN_Tailwind", 0.4f)); break;
                case Recoil.Wobble: cues.Add(CutawayCue.Cry(1.56f, 0.45f)); break;
                case Recoil.Steady: cues.Add(CutawayCue.Cry(2.34f, 0.8f)); break;
            }
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return [.. cues];
        }
    }

    /// <summary>
    /// Converts a length in 8-px cells to texels: for Texel 6, Close(90) = round(120) = 120 and
    /// Close(160) = round(213.3) = 213.
    /// </summary>
    private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

    /// <summary>
    /// Adds the centring offset, so this overload yields panel positions while the one-argument
    /// form yields lengths.
    /// </summary>
    private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

    /// <summary>
    /// Mast lamp blink: lit when SignatureArt.Step at rate 2.5 is even. PaintStage runs the same
    /// parity test on roof lamps with a per-lamp phase.
    /// </summary>
    private static bool LampOn(float t) => SignatureArt.Step(t, 2.5f) % 2 == 0;

    /// <summary>
    /// The close panel is baked first because BakeClose sets _v1 and _c0, and the stage sizes are
    /// set before BakeCity reads them. Both bakes read _look, so Load has to have succeeded.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // Centres the design. With _v1.X = 228 the buffer is 230 texels wide, and for Texel 6 the
        // left edge is floor((230 - 213) / 2) = 8.
        _c0 = new(Mathf.Floor((_v1.X + 2 - Close(160)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90)) / 2f));
        BakeClose();
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        BakeCity();
    }

    /// <summary>The close panel: a dusk skyline with a river, roadways, two towers, the girder
    /// and the mast with its warning lamp.</summary>
    private void BakeClose()
    {
        int width = _v1.X + 2;
        int height = _v1.Y + 2;
        var d = new SignatureArt.Bake(width, height);
        // A fixed seed (91 here, 92 for the stars) makes every bake of the same size give the same
        // scattered windows and stars.
        var rng = new Random(91);
        int horizon = Y(Horizon1);
        d.Gradient(0, horizon, Sky);
        d.Gradient(horizon, height, City);

        // River texels use the same RiverX and RiverHalf as InRiver, which later passes check so
        // that roads and windows stay off the water.
        for (int y = horizon + 1; y < height; y++)
            for (int x = (int)(RiverX(y) - RiverHalf(y)); x < RiverX(y) + RiverHalf(y); x++)
                d.Put(x, y, SpeedFx.Hash(x, y) > 0.9f ? SignatureArt.Rgb(70, 52, 84) : River);

        // Roadway rows, spreading out towards the viewer.
        for (int row = 0; ; row++)
        {
            // Rows are spaced geometrically: row n lies Tex(1)·(int(1.32^n) − 1) below the line
            // under the horizon. With Tex(1) = 1, rows 0, 5 and 10 land 0, 3 and 15 texels down.
            // The loop ends at the first row past the bottom.
            int y = horizon + 1 + (int)(Mathf.Pow(1.32f, row) * Tex(1)) - Tex(1);
            if (y >= height) break;
            int step = 2 + row;
            // Dot spacing grows with the row and the row·3 start staggers it. The hash thins the
            // dots, and the mix amount drops by 0.02 per row.
            for (int x = row * 3 % step; x < width; x += step)
                if (!InRiver(x, y) && SpeedFx.Hash(x * 3, y) > 0.35f)
                    d.Put(x, y, SignatureArt.Mix(SignatureArt.Rgb(255, 160, 90), City[1], 0.35f - row * 0.02f));
        }

        // Roads fanning out from a vanishing point on the horizon.
        var vanish = new Vector2(X(70), horizon);
        for (int s = 0; s < 11; s++)
        {
            // Eleven spokes spread from 0.06π to 0.94π, all pointing down from the vanishing
            // point; scaling y by 0.32 flattens them into ground perspective.
            float angle = Mathf.Pi * (0.06f + 0.88f * s / 10f);
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.32f);
            // The radius grows 12% per step, so dots spread out toward the viewer. continue still
            // runs r *= 1.12, so skipping river texels cannot stall the loop, which ends only when
            // a dot leaves the panel.
            for (float r = Tex(7); ; r *= 1.12f)
            {
                var p = vanish + dir * r;
                if (p.Y >= height || p.X < -2 || p.X > width + 2) break;
                int x = (int)p.X, y = (int)p.Y;
                if (InRiver(x, y)) continue;
                // Spokes 1, 4, 7 and 10 are paler roads. Past radius Tex(30), each dot gets a
                // second texel to its right.
                d.Put(x, y, s % 3 == 1 ? SignatureArt.Rgb(255, 236, 200) : SignatureArt.Rgb(255, 172, 96));
                if (r > Tex(30)) d.Put(x + 1, y, SignatureArt.Rgb(232, 140, 80));
            }
        }

        // Scattered windows, denser near the horizon.
        for (int i = 0; i < 700; i++)
        {
            float depth = (float)rng.NextDouble();
            // Squaring a uniform value packs windows toward the horizon. The mix amount runs from
            // 0.5 at the horizon down to 0.2 at the bottom.
            int y = horizon + 1 + (int)((height - horizon) * depth * depth);
            int x = rng.Next(width);
            if (InRiver(x, y)) continue;
            var tone = rng.Next(3) switch { 0 => WinWarm, 1 => WinCool, _ => SignatureArt.Rgb(255, 246, 226) };
            d.Put(x, y, SignatureArt.Mix(tone, City[1], 0.2f + 0.3f * (1f - depth)));
        }

        // Two towers with lit windows and a lamp on each roof.
        var lamps = new List<Vector2>();
        // Each tuple is a tower's left column, right column and roof row in texels; the tower is
        // filled from its roof to the bottom of the panel.
        foreach (var (left, right, top) in new[] { (X(2), X(28), Y(56)), (X(140), X(172), Y(49)) })
        {
            for (int y = top; y < height; y++)
                for (int x = left; x < right; x++)
                {
                    var tone = x == left ? Rim : Glass;
                    // Row and column index whole windows, so the hashes give every texel of a
                    // window the same state. The grid test puts a window texel every Tex(2) rows
                    // and columns and leaves the rim and the rightmost column as wall.
                    int row = (y - top - Tex(3)) / Tex(2);
                    int column = (x - left - 1) / Tex(2);
                    if (y > top + Tex(2) && (y - top) % Tex(2) == 0 && (x - left) % Tex(2) == 1 && x < right - 1)
                        tone = SpeedFx.Hash(column + left, row) > 0.62f ? (SpeedFx.Hash(column, row + 7) > 0.5f ? WinWarm : WinCool) : WinOff;
                    d.Put(x, y, tone);
                }
            for (int x = left; x < right; x++) d.Put(x, top, SteelLit);
            // Roof lamp one texel above the roof centre; PaintClose blinks these 0.47 s apart per
            // tower.
            lamps.Add(new Vector2((left + right) / 2, top - 1));
        }
        _lamps1 = lamps.ToArray();

        // Girder legs, then the girder itself.
        int girderBottom = Y(71);
        // Two crossing diagonal legs and one vertical leg, each running from below the panel
        // bottom up to the girder's underside.
        foreach (var (from, to) in new[]
        {
            (new Vector2(X(84), height), new Vector2(X(130), girderBottom)),
            (new Vector2(X(132), height), new Vector2(X(90), girderBottom)),
            (new Vector2(X(108), height + Tex(10)), new Vector2(X(108), girderBottom)),
        })
        {
            // Each leg is Tex(2) parallel lines; the first, leftmost one uses SteelGlow as a lit
            // edge.
            for (int w = 0; w < Tex(2); w++)
                d.Line([from + new Vector2(w, 0), to + new Vector2(w, 0)], w == 0 ? SteelGlow : Steel);
        }

        // The girder spans rows Y(Girder) to Y(71) and runs from column 0 to X(GirderEnd). It has
        // a lit top row, a glowing bottom row and rivets every Tex(6) on row Y(68.5). A lighter
        // end cap Tex(1) wide overrides both.
        for (int y = Y(Girder); y < girderBottom; y++)
            for (int x = 0; x < X(GirderEnd); x++)
            {
                var col = y == Y(Girder) ? SteelLit : y >= girderBottom - 1 ? SteelGlow : Steel;
                if (y == Y(68.5f) && (x - X(4)) % Tex(6) == 0) col = Rivet;
                if (x >= X(GirderEnd) - Tex(1)) col = y == Y(Girder) ? SteelLit : SignatureArt.Mix(Steel, SteelLit, 0.4f);
                d.Put(x, y, col);
            }

        // The mast: banded rails with lattice between them.
        int mastLeft = X(MastX), mastRight = X(69);
        for (int y = 0; y < Y(Girder); y++)
        {
            // Bands switch between red and white every Tex(10) rows, counted up from the girder
            // top, so the band touching the girder is red.
            var band = (Y(Girder) - y) / Tex(10) % 2 == 0 ? MastRed : MastWhite;
            for (int w = 0; w < Tex(1); w++)
            {
                d.Put(mastLeft + w, y, band);
                d.Put(mastRight - 1 - w, y, SignatureArt.Mix(band, Steel, 0.4f));
            }
            // Lattice texels cross from one rail to the other over each Tex(8) rows and then
            // restart. Together with the mirrored copy they draw a repeating X between the rails.
            int lattice = (Y(Girder) - y) % Tex(8);
            int bx = mastLeft + (int)((float)((mastRight - mastLeft) * lattice) / Tex(8));
            d.Put(bx, y, SignatureArt.Mix(band, Steel, 0.3f));
            d.Put(mastRight - 1 - (bx - mastLeft), y, SignatureArt.Mix(band, Steel, 0.5f));
        }

        // Bakes the unlit lamp housing and its arm to the mast; PaintClose draws the lit lamp over
        // it.
        var lamp = Close(Lamp1.X, Lamp1.Y);
        d.Line([lamp + new Vector2(1, 1), new Vector2(mastLeft, lamp.Y + 1)], Steel);
        d.Oval((int)lamp.X - Tex(1), (int)lamp.Y - Tex(1), (int)lamp.X + Tex(1), (int)lamp.Y + Tex(1), WarnDim);

        _close1 = d.Texture();

        var field = new Random(92);
        _stars1 = new Vector2[26];
        // Stars stay at least Tex(14) rows above the horizon. Math.Max keeps the bound at 1 or
        // more, because Random.Next rejects a negative maximum.
        for (int i = 0; i < _stars1.Length; i++)
            _stars1[i] = new Vector2(field.Next(width), field.Next(Math.Max(1, horizon - Tex(14))));

        // Cell-to-texel helpers. X and Y give positions including _c0. Tex gives lengths of at
        // least 1, so no stride, modulo or division by Tex becomes zero.
        int X(float x) => (int)Close(x, 0).X;
        int Y(float y) => (int)Close(0, y).Y;
        int Tex(float n) => Math.Max(1, Close(n));
        // The river centre wanders by a sine of amplitude Tex(10) and drifts left 0.7 texels per
        // row below the horizon. Its half-width grows by 0.12 per row, so it widens toward the
        // viewer.
        float RiverX(int y) => X(26) + Mathf.Sin((y - horizon) * 0.09f * _look.Texel / 8f) * Tex(10) - (y - horizon) * 0.7f + Tex(30);
        float RiverHalf(int y) => 1f + (y - horizon) * 0.12f;
        bool InRiver(int x, int y) => y > horizon && Mathf.Abs(x - RiverX(y)) < RiverHalf(y);
    }

    /// <summary>The stage: the sky, then three repeating city layers (far, middle, near street)
    /// with the lamps that blink on their roofs.</summary>
    private void BakeCity()
    {
        var origin = _o2;
        // Rows above layer row zero hold the first near building's mast (from row −60) and its
        // lamp. P adds the pad to every row written.
        _pad2 = origin.Y + 70;
        var sky = new SignatureArt.Bake(_width2, _height2);
        // The gradient stops at origin.Y + 150 and the rest takes the last sky colour, so a tall
        // stage does not stretch the gradient.
        sky.Gradient(0, origin.Y + 150, Sky);
        sky.Gradient(origin.Y + 150, _height2, [Sky[^1], Sky[^1]]);
        _sky2 = sky.Texture();

        var lamps = new List<(Vector2, int)>();
        var rng = new Random(93);
        for (int layer = 0; layer < 3; layer++)
        {
            float depth = Depth[layer];
            // Ground sits DropY·depth below Street: rows 209, 384 and 804. Painting places row r
            // at origin.Y + r − camY·depth, so once camY reaches DropY every layer's ground lands
            // on origin.Y + Street.
            int ground = Street + (int)(DropY * depth);
            // Texture height covers the pad, the ground, a floor under it (60 rows for the street,
            // 4 otherwise) and one more stage height.
            int height = _pad2 + ground + (layer == 2 ? 60 : 4) + _height2;
            var b = new SignatureArt.Bake(Period, height);
            var lobby = new bool[Period];
            var tone = layer switch { 0 => SignatureArt.Rgb(46, 34, 80), 1 => SignatureArt.Rgb(30, 26, 60), _ => Glass };
            // Near buildings start at x = 20, the others at a random offset below 20. One rng
            // serves all layers, so the order of its calls fixes the skyline.
            int x0 = layer == 2 ? 20 : rng.Next(20);
            bool first = true;
            // Buildings stop short of Period, 30 px on the near layer and 10 otherwise. Widths are
            // clamped to end 24 or 4 px before it, which leaves a gap at the tile seam.
            while (x0 < Period - (layer == 2 ? 30 : 10))
            {
                int w = layer switch { 0 => 12 + rng.Next(20), 1 => 30 + rng.Next(32), _ => 80 + rng.Next(70) };
                w = Math.Min(w, Period - x0 - (layer == 2 ? 24 : 4));
                int top = layer switch { 0 => 60 + rng.Next(80), 1 => 40 + rng.Next(160), _ => 130 + rng.Next(300) };
                // This override comes after the clamp; starting at x = 20, the 90-px building ends
                // far from Period.
                if (layer == 2 && first)
                {
                    // The first near building carries the mast the diver leaves from.
                    top = 40;
                    w = 90;
                }

                // Fills the face down to ground with a dark left column and a rimmed right column.
                // Window patterns differ by layer: sparse dots far away, hashed dots in the
                // middle, a floor-and-bay grid on the near layer.
                for (int y = top; y < ground; y++)
                    for (int x = x0; x < x0 + w; x++)
                    {
                        var col = x == x0 + w - 1 ? SignatureArt.Mix(tone, Rim, 0.6f) : x == x0 ? SignatureArt.Mix(tone, Colors.Black, 0.3f) : tone;
                        if (layer == 0)
                        {
                            if ((y - top) % 3 == 2 && (x - x0) % 3 == 1 && SpeedFx.Hash(x, y) > 0.86f)
                                col = SignatureArt.Mix(WinWarm, tone, 0.4f);
                        }
                        else if (layer == 1)
                        {
                            if ((y - top) % 4 == 2 && (x - x0) % 3 == 1 && x < x0 + w - 1 && SpeedFx.Hash(x * 3, y) > 0.66f)
                                col = SignatureArt.Mix(SpeedFx.Hash(x, y * 5) > 0.5f ? WinWarm : WinCool, tone, 0.35f);
                        }
                        else
                        {
                            // Near windows: floors every 5 rows and bays every 6 columns from x0 +
                            // 2, each window 4 wide and 2 tall, with column 5 of each bay a
                            // mullion. A floor hashed as lit lights every bay; otherwise each bay
                            // is hashed on its own.
                            int floor = (y - top - 4) / 5;
                            int bay = (x - x0 - 2) / 6;
                            bool lit = SpeedFx.Hash(floor, x0) > 0.82f;
                            if ((x - x0 - 2) % 6 == 5) col = Mullion;
                            else if (y > top + 3 && (y - top - 4) % 5 < 2 && (x - x0 - 2) % 6 < 4 && x > x0 + 1 && x < x0 + w - 2)
                                col = lit || SpeedFx.Hash(bay * 7 + x0, floor) > 0.66f
                                    ? (SpeedFx.Hash(bay, floor * 3 + x0) > 0.45f ? WinWarm : WinCool)
                                    : WinOff;
                        }
                        // Every write goes through P, so negative layer rows land inside the pad.
                        b.Put(x, P(y), col);
                    }
                // The roof line is drawn after the face, so it replaces any window on the top row.
                for (int x = x0; x < x0 + w; x++)
                    b.Put(x, P(top), layer == 2 ? Rim : SignatureArt.Mix(tone, Rim, 0.5f));

                if (layer == 2)
                {
                    // Shop fronts along the street.
                    for (int y = ground - 14; y < ground; y++)
                        for (int x = x0 + 1; x < x0 + w - 1; x++)
                        {
                            // k counts rows of the 14-row shop band from its top: kerb at 0, dark
                            // trim at 1–2 and 13, a sign stripe at 3 and glass below. Each 18-px
                            // storefront is lit or dark as a whole by its hash.
                            int k = y - ground + 14;
                            bool lit = SpeedFx.Hash((x - x0) / 18, x0) > 0.35f;
                            var col = k == 0 ? Kerb
                                : k < 3 || k == 13 ? SignatureArt.Rgb(40, 34, 54)
                                : (x - x0) % 18 < 2 ? Mullion
                                : k == 3 ? (lit ? SignatureArt.Rgb(255, 120, 150) : Mullion)
                                : lit ? SignatureArt.Mix(Lobby, Glass, k < 7 ? 0.25f : 0.55f) : SignatureArt.Mix(Glass, Lobby, 0.12f);
                            b.Put(x, P(y), col);
                            // Marks shop-front columns so the filler pass after the building loop
                            // leaves them alone.
                            lobby[x] = true;
                        }
                }

                if (rng.Next(3) > 0 || first)
                    lamps.Add((new Vector2(x0 + w / 2, top - 1), layer));

                if (layer == 2 && first)
                {
                    // The mast spans rows −60 up to the roof at columns x0 + 50 to x0 + 55. Its
                    // outer columns are banded every 8 rows, and its inner columns are lattice
                    // wherever y ± k is a multiple of 6. PosMod keeps that test correct on
                    // negative rows.
                    for (int y = -60; y < top; y++)
                        for (int k = 0; k < 6; k++)
                        {
                            if (k == 0 || k == 5)
                                b.Put(x0 + 50 + k, P(y), (top - y) / 8 % 2 == 0 ? MastRed : MastWhite);
                            else if (Mathf.PosMod(y + k, 6) == 0 || Mathf.PosMod(y - k, 6) == 0)
                                b.Put(x0 + 50 + k, P(y), Steel);
                        }
                    // The girder occupies rows −8 to −4 from x0 + 6 to x0 + 97 above the roof,
                    // with its own lamp added at row −30 on the street layer.
                    for (int y = -8; y < -3; y++)
                        for (int x = x0 + 6; x < x0 + 98; x++)
                            b.Put(x, P(y), y == -8 ? SteelLit : y == -4 ? SteelGlow : Steel);
                    lamps.Add((new Vector2(x0 + 46, -30), 2));
                    first = false;
                }

                x0 += w + layer switch { 0 => rng.Next(8), 1 => 6 + rng.Next(26), _ => 18 + rng.Next(26) };
            }

            if (layer < 2)
            {
                // Far and middle layers get a dim floor below ground with sparse lit specks,
                // covering the rows that can show under their ground.
                for (int y = ground; y < height - _pad2; y++)
                    for (int x = 0; x < Period; x++)
                        b.Put(x, P(y), SpeedFx.Hash(x, y) > 0.97f ? SignatureArt.Mix(WinWarm, tone, 0.5f) : SignatureArt.Mix(tone, Colors.Black, 0.25f));
            }

            if (layer == 0)
            {
                // A far spire with its own lamp.
                const int spire = 300;
                // A two-column spire at x = 300 runs from row 8 down, with a diamond bulge over
                // rows 40–45. The bulge is widest at row 43, where lit windows sit on even
                // columns.
                for (int y = 8; y < ground; y++)
                {
                    b.Put(spire, P(y), SignatureArt.Rgb(56, 40, 86));
                    b.Put(spire + 1, P(y), SignatureArt.Rgb(56, 40, 86));
                }
                for (int y = 40; y < 46; y++)
                    for (int x = spire - 6 + Math.Abs(y - 43) / 2; x < spire + 8 - Math.Abs(y - 43) / 2; x++)
                        b.Put(x, P(y), y == 43 && x % 2 == 0 ? WinCool : SignatureArt.Rgb(64, 46, 96));
                lamps.Add((new Vector2(spire, 7), 0));
            }

            if (layer == 2)
            {
                // Fills the shop band between buildings with a 30% dither, so gaps between
                // buildings don't show sky at street level.
                for (int y = ground - 14; y < ground; y++)
                    for (int x = 0; x < Period; x++)
                        if (!lobby[x])
                            b.Put(x, P(y), Pick(x, y, 0.3f) ? SignatureArt.Rgb(30, 26, 52) : SignatureArt.Rgb(22, 20, 42));

                for (int y = ground; y < height - _pad2; y++)
                    for (int x = 0; x < Period; x++)
                    {
                        var col = y < ground + 5
                            ? (y == ground ? SignatureArt.Rgb(110, 100, 120) : Kerb)
                            : y == ground + 5 ? SignatureArt.Rgb(120, 108, 120) : Asphalt;
                        if (y == ground + 14 && x % 16 < 8) col = Dash;
                        // pool is the distance past the street lamp to the left (lamps at 40 +
                        // 80n). On kerb rows, pools 2 to 11 are dithered toward lamp light with
                        // strength 0.5 − |pool − 6|/12: 0.5 at 6, about 0.17 at 2 and 0.08 at 11.
                        int pool = Mathf.PosMod(x - 40, 80);
                        if (y < ground + 5 && pool > 1 && pool < 12 && Pick(x, y, 0.5f - Mathf.Abs(pool - 6) / 12f))
                            col = SignatureArt.Mix(col, StreetLamp, 0.35f);
                        b.Put(x, P(y), col);
                    }

                // Street lamps every 80 px.
                for (int x = 40; x < Period; x += 80)
                {
                    // Posts match the pool spacing: a two-column pole 28 rows tall, an arm at
                    // ground − 29 and the lit head one row lower.
                    for (int y = ground - 28; y < ground; y++)
                    {
                        b.Put(x, P(y), SignatureArt.Rgb(60, 56, 80));
                        b.Put(x + 1, P(y), SignatureArt.Rgb(36, 32, 52));
                    }
                    for (int k = x; k < x + 7; k++) b.Put(k, P(ground - 29), SignatureArt.Rgb(60, 56, 80));
                    for (int k = x + 4; k < x + 9; k++) b.Put(k, P(ground - 28), StreetLamp);
                    b.Put(x + 6, P(ground - 27), SignatureArt.Rgb(255, 246, 220));
                }
            }

            _layers2[layer] = b.Texture();
        }
        _lamps2 = lamps.ToArray();

        // Maps a layer row to a texture row by adding the pad.
        int P(float row) => (int)row + _pad2;
    }

    /// <summary>
    /// Ordered dither: a cell is picked when k·16 exceeds its Bayer threshold. So k = 0.3 (4.8)
    /// picks the cells holding 0–4, 5 of every 16, and k ≤ 0 picks none.
    /// </summary>
    private static bool Pick(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

    public override Vector2I CloseView(float t)
    {
        // One jolt at the moment of the drop.
        var at = t - Drop;
        // A single vertical jolt for 0.06 s after Drop; otherwise the panel stays put.
        return at > 0 && at < 0.06f ? new(0, Jolt(1)) : Vector2I.Zero;
    }

    /// <summary>
    /// Paint order sets the layering: the baked panel, then twinkling stars, tower lamps and wind
    /// streaks, then the flock, the bird with its glint copies, the eye sparkle and the feathers,
    /// and the lit mast lamp on top.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var width = _v1.X + 2;
        var pen = Pen(c);
        c.DrawTexture(_close1!, Vector2.Zero);
        foreach (var p in _stars1)
        {
            // Each star hides for one step in three, phased by its x so the stars don't twinkle
            // together.
            if (SignatureArt.Step(t * 3f + p.X * 0.37f, 4f) % 3 != 0)
                pen.Dot(p, SignatureArt.Rgb(200, 200, 236));
        }
        for (int i = 0; i < _lamps1.Length; i++)
            if (SignatureArt.Step(t + i * 0.47f, 2.5f) % 2 == 0) pen.Dot(_lamps1[i], Warn);
        for (int i = 0; i < 6; i++)
        {
            // Six streaks move left at Close(220) texels per second and wrap over the width plus
            // Close(60); the Close(30) shift makes them enter and leave off the edges.
            var ox = Mathf.PosMod(i * 71 - t * Close(220), width + Close(60)) - Close(30);
            var oy = Close(0, 8 + i * 11).Y;
            var from = new Vector2(ox, oy);
            var to = new Vector2(ox + Close(14), oy);
            var calm = SignatureArt.Rgb(150, 150, 196);
            calm.A = 0.35f;
            pen.Line(from, to, calm);
        }

        var lamp = LampOn(t);
        // Perching puts a sprite's feet on the girder.
        var box = Sprite.Bounds(0);
        // Horizontal placement uses frame 0's box centre, so x holds steady across frames.
        // Vertically, frame f's bottom edge sits on the feet, so the bird stands on the girder
        // whatever frame shows.
        Vector2 Perched(Vector2 feet, int f) => new(Mathf.Floor(feet.X - box.GetCenter().X), Mathf.Floor(feet.Y - Sprite.Bounds(f).End.Y));
        var frame = Frame(t);
        for (int i = 0; i < _flock.Offset.Length; i++)
        {
            // Each follower runs 7 frames ahead of the one before, so their wingbeats fall out of
            // step.
            var f = frame + i * 7;
            var seat = Close(_flock.Offset[i], Girder);
            var spot = Perched(seat, f);
            var silhouette = false; float shudder = 0, jitter = 0;
            // The last follower leaves first. For starly's four birds the times are 0.88, 0.84,
            // 0.80 and 0.76 s; non-Tumble flocks leave 0.06 s later.
            var leaves = 0.76f + 0.04f * (_flock.Offset.Length - 1 - i);
            if (_look.Recoil == Recoil.Tumble)
            {
                // Tumble followers bob upward on the positive half of a sine only, by up to
                // Close(2) texels.
                shudder = Mathf.Max(0f, Mathf.Sin(t * 9f + i * 1.7f)) * Close(2);
            }
            else
            {
                // Otherwise the second follower is drawn through Sprite.Draw without turning. From
                // 0.12 to 0.5 s every follower jitters sideways, 2 texels for that bird and 1 for
                // the rest.
                silhouette = i == 1;
                if (t is > 0.12f and < 0.5f) jitter = (SignatureArt.Step(t + i * 0.05f, 16) % 2 == 0 ? 1 : -1) * (i == 1 ? 2 : 1);
                leaves += 0.06f;
            }
            var tilt = 0f;
            var skew = Vector2.Zero;
            if (t > leaves)
            {
                var since = t - leaves;
                // After leaving, a follower tips to 2.55 − Head over 0.26 s and falls on a
                // parabola. The second follower of a non-Tumble flock drifts left instead of
                // right.
                tilt = (2.55f - _look.Head) * SignatureArt.EaseIn(since / 0.26f);
                skew = new(Close(20) * since * (silhouette ? -1 : 1), Close(190) * since * since + Close(12) * since);
            }
            var pos = spot + new Vector2(jitter, -Mathf.Round(shudder)) + skew;
            if (silhouette) Sprite.Draw(c, f, pos, Night, false, 0, int.MaxValue, true);
            else Sprite.DrawTurned(c, f, pos, Night, tilt, seat + skew);
            if (_look.Recoil == Recoil.Wobble && i == 1 && t is > 0.14f and < 0.5f)
            {
                Cross(pen, spot + new Vector2(box.Position.X + 2, box.Position.Y - 3), SignatureArt.Step(t, 8f) % 2 == 0);
            }
        }

        // The bird leans forward, then tips off the girder head first.
        var feet = Close(100, Girder);
        var perch = Perched(feet, frame);
        float turn = 0f;
        var fall = Vector2.Zero;
        // Between Lean and Drop the bird eases to 0.45 rad. After Drop it turns on toward 2.85 −
        // Head over 0.26 s, falling Close(190)·k² + Close(14)·k texels and sliding right.
        if (t > Lean) turn = 0.45f * SignatureArt.EaseOut((t - Lean) / (Drop - Lean));
        if (t > Drop)
        {
            var k = t - Drop;
            turn = Mathf.Lerp(0.45f, 2.55f - _look.Head + 0.3f, SignatureArt.EaseIn(k / 0.26f));
            fall = new(Close(30) * k, Close(190) * k * k + Close(14) * k);
        }

        var at = perch + fall;
        var pivot = feet + fall;
        // The glint copies share the turn and pivot, each offset by one texel: steel glow below at
        // all times, red light to the left and above only while the lamp is lit. The bird itself
        // is drawn over them.
        Sprite.DrawTurned(c, frame, at + new Vector2(0, 1), SteelGlow with { A = 0.7f }, turn, pivot + new Vector2(0, 1), true); // ground-up glint
        if (lamp)
        {
            Sprite.DrawTurned(c, frame, at + new Vector2(-1, 0), Warn with { A = 0.5f }, turn, pivot + new Vector2(-1, 0), true);
            Sprite.DrawTurned(c, frame, at + new Vector2(0, -1), Warn with { A = 0.35f }, turn, pivot + new Vector2(0, -1), true);
        }
        Sprite.DrawTurned(c, frame, at, Night, turn, pivot);
        var line = t - Lean;
        // A white wash starts at Lean and fades linearly to nothing after CloseFrom seconds.
        if (line > 0 && line < CloseFrom)
        {
            Sprite.DrawTurned(c, frame, at, Colors.White with { A = CutawayScene.Bright(0.4f) * (1 - line / CloseFrom) }, turn, pivot, true);
        }

        var limb = t - Glint;
        if (limb > 0 && limb < 0.16f)
        {
            // Sparkle size rises from 2 to 6 at the midpoint, 0.08 s after Glint, then falls back.
            // It is placed from the perched spot because the bird has not moved yet.
            var s = 2 + (int)(Mathf.Sin(limb / 0.16f * Mathf.Pi) * 4);
            var eye = perch + _look.Eye;
            pen.Sparkle(eye.Floor(), s, Colors.White, SignatureArt.Rgb(255, 250, 220), SignatureArt.Rgb(170, 200, 255));
        }

        // Feathers trail behind the drop.
        if (t > Drop)
        {
            for (int i = 0; i < 3; i++)
            {
                // Three feathers start 0.05 s apart after Drop and drift left and down from above
                // the feet; their flip follows the parity of the step count.
                float age = t - Drop - i * 0.05f;
                if (age < 0f) continue;
                var drift = feet + new Vector2(-Close(6) - age * Close(60) + i * Close(4), -Close(16) + age * Close(14) + Mathf.Sin(age * 14f + i) * 2f);
                Feather(pen, drift.Floor(), SignatureArt.Step(age, 10f) % 2 == 0);
            }
        }

        var lampAt = Close(Lamp1.X, Lamp1.Y);
        if (lamp)
        {
            // The lit lamp is drawn last, so neither the bird nor the feathers cover it.
            pen.Disc(lampAt, Close(1.5f), Warn);
            pen.Ring(lampAt, Close(4), Warn with { A = 0.35f }, 1);
            pen.Dot(lampAt - new Vector2(1, 1), SignatureArt.Rgb(255, 200, 190));
        }
    }

    /// <summary>A small red cross of four diagonal ticks around a point, longer when big.</summary>
    private static void Cross(PixelPen pen, Vector2 at, bool big)
    {
        var t = big ? 2 : 1;
        var red = SignatureArt.Rgb(240, 60, 60);

        // Each tick runs from t + 1 texels out along a diagonal back to one texel out; the big
        // cross reaches 3 texels, the small one 2.
        void Tick(int sx, int sy)
            => pen.Line(at + new Vector2(sx * (t + 1), sy * (t + 1)), at + new Vector2(sx, sy), red);
        Tick(-1, -1);
        Tick(1, -1);
        Tick(-1, 1);
        Tick(1, 1);
    }

    /// <summary>
    /// Set in Load; used by both panels' feathers.
    /// </summary>
    private Color _feather;
    private void Feather(PixelPen pen, Vector2 at, bool flip)
    {
        // Two body dots sit one row off in the flip direction and a white tip two rows off, so
        // flip mirrors the feather vertically.
        var fl = flip ? 1 : -1;
        pen.Dot(at, _feather);
        pen.Dot(at + new Vector2(1, fl), _feather);
        pen.Dot(at + new Vector2(2, fl), _feather);
        pen.Dot(at + new Vector2(3, 2 * fl), Colors.White);
    }

    /// <summary>
    /// Eases over 1.15 s from StageFrom toward DropY.
    /// </summary>
    private static float CamY(float t) => DropY * SignatureArt.EaseBoth((t - StageFrom) / 1.15f);

    /// <summary>The camera pans at a steady rate through the dive and speeds away after the hit.</summary>
    private static float CamX(float t)
    {
        // The first term follows the dive toward DropX. After Pull, a adds a steady 120/0.46 ≈ 261
        // px/s plus 420a²/(a + 0.2), whose speed tends toward 420 px/s. At a = 0.2 the two add
        // about 52 + 42 = 94 px.
        float a = Mathf.Max(0, t - Pull);
        return DropX * Mathf.Clamp((t - StageFrom) / 1.15f, 0f, 1f) + 120f / 0.46f * a + 420f * a * a / (a + 0.2f);
    }

    /// <summary>
    /// Diver path in stage offsets: x eases from 110 to 150 while y moves linearly from 34 to
    /// bottom over 0.99 s after StageFrom.
    /// </summary>
    private static Vector2 Diving(float t, float bottom)
    {
        var diving = (t - StageFrom) / 0.99f;
        return new(Mathf.Lerp(110f, 150f, SignatureArt.EaseOut(diving)), Mathf.Lerp(34f, bottom, diving));
    }

    /// <summary>
    /// Returns the diver's rounded offset, the heading used for the aura, and the roll applied to
    /// the sprite. The level-out runs x from 150 to 184, and the final phase starts at 184, so the
    /// phases join.
    /// </summary>
    private (Vector2 At, float Angle, float Roll) Pose(float t)
    {
        var box = Sprite.Bounds(0);
        var dive = 2.55f;
        var level = Mathf.Pi / 2f; // facing along the street
        var rest = 0.35f;
        // bottom keeps the rolled sprite off the street. It is Street minus half the height of the
        // sprite box turned by the rest roll of 0.35 rad, about 0.34 of its width plus 0.94 of its
        // height, minus 2.
        var bottom = Street - 0.5f * (box.Size.X * Mathf.Abs(Mathf.Sin(rest)) + box.Size.Y * Mathf.Abs(Mathf.Cos(rest))) - 2f;
        // The dive aims at row 62, or at 16 above bottom if that is higher, and the level-out
        // covers the rest.
        var catch1 = Mathf.Min(62f, bottom - 16);

        Vector2 at; float angle, roll;
        if (t < Pull - 0.16f) { at = Diving(t, catch1); angle = dive; roll = dive - _look.Head; }
        else if (t < Pull + 0.1f)
        {
            // u runs from 0 to 1 between Pull − 0.16 and Pull + 0.1, swinging angle from dive to
            // level and roll from dive roll to rest across the hit.
            var u = (t - Pull + 0.16f) / 0.26f;
            at = new(150 + 34 * u, Mathf.Lerp(catch1, bottom, SignatureArt.EaseOut(u)));
            angle = Mathf.Lerp(dive, level, SignatureArt.EaseBoth(u));
            roll = Mathf.Lerp(dive - _look.Head, rest, SignatureArt.EaseBoth(u));
        }
        else
        {
            // After levelling, x glides 18 px over 0.5 s and y bobs by a rounded sine of 1.5 px.
            var u = t - Pull - 0.1f;
            at = new(184 + 18 * SignatureArt.EaseOut(u / 0.5f), bottom + Mathf.Round(Mathf.Sin(t * 9f) * 1.5f));
            angle = level; roll = rest;
        }

        var hitFrom = t - Pull;
        if (hitFrom > 0 && hitFrom < 0.4f)
        {
            switch (_look.Recoil)
            {
                // Tumble adds one full roll and a 10-px hop over 0.34 s. Wobble shakes roll by up
                // to 0.5 rad, fading to zero at 0.4 s. Steady changes nothing.
                case Recoil.Tumble: roll += 2 * Mathf.Pi * SignatureArt.EaseOut(hitFrom / 0.34f); at.Y -= 10 * Mathf.Sin(Mathf.Min(1, hitFrom / 0.34f) * Mathf.Pi); break;
                case Recoil.Wobble: roll += 0.5f * Mathf.Sin(hitFrom * 30f) * (1 - hitFrom / 0.4f); break; // wings shaking
            }
        }

        // The exit pushes the diver right quadratically, starting 0.06 s before ExitFrom.
        var exit = t - ExitFrom + 0.06f;
        if (exit > 0) at.X += 1500f * exit * exit + 100f * exit;
        return (at.Round(), angle, roll);
    }

    public override Vector2I StageView(float t)
    {
        // For 0.16 s from the hit the view shakes ±2 horizontally and sometimes 2 vertically,
        // stepped 30 times a second. From 1.55 to 2.15 s it trembles vertically.
        var hitFrom = t - Pull;
        if (hitFrom >= 0 && hitFrom < 0.16f)
            return new(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 2 : -2), Jolt(SignatureArt.Step(t, 30f) % 3 == 0 ? 2 : 0));
        if (t > 1.55f && t < 2.15f)
            return new(0, Jolt(SignatureArt.Step(t, 15f) % 2));
        return Vector2I.Zero;
    }

    /// <summary>The card drops in from above with a small bounce and slides off sideways at the exit.</summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The card starts screen.Y + 40 above its place and eases down over 0.16 s, then bounces
        // up by up to 14 px over the next 0.14 s. From ExitFrom it moves sideways by up to
        // screen.X over 0.16 s.
        var since = t - CardFrom;
        var y = -(screen.Y + 40f) * (1f - SignatureArt.EaseIn(since / 0.16f));
        if (since > 0.16f && since < 0.3f) y -= 14f * Mathf.Sin((since - 0.16f) / 0.14f * Mathf.Pi);
        return new(Snap(screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.16f)), Snap(y));
    }

    /// <summary>
    /// Draws the sky, the parallax layers and the roof lamps, then traffic and wind, the flock, the
    /// diver's aura and sprite, and last the hit effects, which Pose(Pull) pins to the diver's
    /// position at the hit.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var origin = (Vector2)_o2;
        var camX = CamX(t);
        var camY = CamY(t);
        c.DrawTexture(_sky2!, Vector2.Zero);
        for (int layer = 0; layer < 3; layer++)
        {
            var texture = _layers2[layer];
            var depth = Depth[layer];
            // Texture row r + _pad2 is drawn at origin.Y − _pad2 − camY·depth, which places layer
            // row r at origin.Y + r − camY·depth.
            var y = origin.Y - _pad2 - Mathf.Round(camY * depth);
            // Tiling starts one Period left of the wrapped offset and repeats past the width. For
            // example, origin.X 10 with camX·depth 700 wraps to 590, so copies go at −50, 590 and
            // on.
            for (var x = Mathf.PosMod(origin.X - Mathf.Round(camX * depth), Period) - Period; x < _width2; x += Period)
                c.DrawTexture(texture, new Vector2(x, y));
        }
        foreach (var (p, layer) in _lamps2)
        {
            if (SignatureArt.Step(t + p.X * 0.013f, 2.5f) % 2 != 0) continue;
            var depth = Depth[layer];
            // Lamps use their layer's wrap and parallax, so every copy stays on its roof;
            // p.X·0.013 staggers the blink.
            var lampAt = new Vector2(Mathf.PosMod(origin.X + p.X - Mathf.Round(camX * depth), Period), origin.Y + p.Y - Mathf.Round(camY * depth));
            for (; lampAt.X < _width2; lampAt.X += Period)
            {
                pen.Dot(lampAt, Warn);
                if (layer == 2) pen.Ring(lampAt, 2f, Warn with { A = 0.3f }, 1);
            }
        }
        Traffic(pen, t, camX, camY);
        Lines(pen, t);

        var data = Pose(t);
        var centre = origin + data.At;
        var dir = new Vector2(Mathf.Sin(data.Angle), -Mathf.Cos(data.Angle));
        var frame = Frame(t);
        var box0 = Sprite.Bounds(0);

        // Followers fly beside Diving with bottom 62 and launch at go: from 1.9 s, 0.05 s apart,
        // for Tumble; otherwise from 1.6 s, 0.04 s apart.
        for (int offset = 0; offset < _flock.Launch.Length; offset++)
        {
            var go = _look.Recoil == Recoil.Tumble ? 1.9f + 0.05f * offset : 1.6f + 0.04f * offset;
            var flown = t - go;
            var snap = 2.55f;
            var hover = _flock.Launch[offset] + new Vector2(Mathf.Sin(t * 7f + offset) * 2, Mathf.Cos(t * 6f + offset * 2) * 2);
            // From 1.5 s until launch, a Wobble flock flinches apart, offset 0 one way and the
            // rest the other.
            if (_look.Recoil == Recoil.Wobble && t > 1.5f && t < go)
                hover += new Vector2(offset == 0 ? 6 : -6, offset == 0 ? 4 : -4) * Mathf.Sin((t - 1.5f) / 0.1f * Mathf.Pi);

            if (flown > 0)
            {
                // Once launched, a bird arcs up and back quadratically and turns over 0.3 s toward
                // 0.3 or 5.9 rad, alternating by index.
                hover += new Vector2(-60 - offset * 30, -160) * flown * flown * 3 + new Vector2(0, -30 * flown);
                snap = Mathf.Lerp(2.55f, offset % 2 == 0 ? 0.3f : 5.9f, SignatureArt.EaseOut(flown / 0.3f));
            }

            var wing = (Vector2)_o2 + Diving(t, 62f) + hover;
            // Birds more than 60 px past the top or left edge are skipped; a bird's aura stops 0.2
            // s after launch.
            if (wing.Y < -60 || wing.X < -60) continue;
            if (flown < 0.2f) AuraAt(c, wing, snap, 0.3f);
            var corner = (wing - box0.GetCenter()).Floor();
            Sprite.DrawTurned(c, frame + offset * 5, corner, Night, snap - _look.Head, wing);
            if (_look.Recoil == Recoil.Wobble && t > 1.5f && t < go + 0.2f && offset == 0)
                Cross(pen, wing + new Vector2(10, -18), SignatureArt.Step(t, 8f) % 2 == 0);
        }

        var hitFrom = t - Pull;
        // The aura shows until just after the hit for every look. Steady brings it back 0.24 s
        // after the hit, ramping to 0.8 over 0.2 s.
        var onScreen = hitFrom < 0.02f || _look.Recoil == Recoil.Steady && hitFrom > 0.24f;
        var strength = hitFrom < 0.02f ? 1f : Mathf.Clamp((hitFrom - 0.24f) / 0.2f, 0f, 1f) * 0.8f;
        // Three trailing auras sit 13, 26 and 39 px behind along the heading, fading as 0.4/k, and
        // stop after 3.15 s.
        if (onScreen && t < 3.15f)
        {
            // The aura trails behind the diver.
            for (int k = 3; k >= 1; k--)
                AuraAt(c, centre - dir * k * 13f, data.Angle, strength * 0.4f / k);
        }

        // The aura goes under the sprite at 0.85 of strength and over it at 0.25.
        if (onScreen) AuraAt(c, centre, data.Angle, strength * 0.85f);
        var origin1 = (centre - box0.GetCenter()).Floor();
        // The tint is 20% toward Glow while the aura shows; a white overlay then flashes for 0.05
        // s from the hit.
        Sprite.DrawTurned(c, frame, origin1, Colors.White.Lerp(Glow, onScreen ? 0.2f : 0f), data.Roll, centre);
        if (onScreen)
        {
            AuraAt(c, centre, data.Angle, strength * 0.25f);
        }

        if (hitFrom is >= 0 and < 0.05f)
        {
            Sprite.DrawTurned(c, frame, origin1, Colors.White with { A = CutawayScene.Bright(0.7f) }, data.Roll, centre, true);
        }

        // The hit: a pulse on the street and a spray of debris.
        if (hitFrom > 0 && hitFrom < 0.50f)
        {
            // The contact stays put on the street while the camera pans: its x is the diver's x at
            // Pull minus how far CamX has moved since then.
            var contact = origin + new Vector2(Pose(Pull).At.X - (camX - CamX(Pull)), 105);
            var gain = 1 - hitFrom / 0.5f;
            pen.Ring(contact, new Vector2(8 + hitFrom * 320, 2 + hitFrom * 22), Glow with { A = gain }, 2, 0);
            pen.Ring(contact, new Vector2(4 + hitFrom * 180, 1 + hitFrom * 12), Colors.White with { A = gain * 0.8f }, 1, 0);
            if (hitFrom < 0.1f) pen.Oval(contact, new Vector2(10 + hitFrom * 120, 3), Colors.White with { A = 0.9f - hitFrom * 6 });
            for (int i = 0; i < 14; i++)
            {
                // Fourteen debris dots spread symmetrically, moving outward at 150 px/s, rising
                // and then falling under 220·h². Min(0, ay) stops them below the contact row.
                float ax = (i - 6.5f) * 7 + Mathf.Sign(i - 6.5f) * hitFrom * 150;
                float ay = -hitFrom * (40 + i % 3 * 20) + 220 * hitFrom * hitFrom;
                pen.Dot((contact + new Vector2(ax, Mathf.Min(0, ay))).Floor(), SignatureArt.Rgb(170, 156, 170) with { A = gain }, i % 3 == 0 ? 2 : 1);
            }
        }

        // Feathers burst from the point of impact.
        if (hitFrom > 0 && hitFrom < 0.7f)
        {
            for (int i = 0; i < 14; i++)
            {
                // Angles step by 2.39 rad, so the 14 feathers spread around the circle without
                // lining up. Each flies 50 to 110 px out over 0.3 s, sinks, and pans at 0.7 of the
                // camera's travel.
                var aa = i * 2.39f;
                float path = 50 + i % 4 * 20;
                var age = hitFrom - i * 0.01f;
                if (age < 0) continue;
                var drift = Pose(Pull).At + origin + new Vector2(Mathf.Cos(aa), Mathf.Sin(aa)) * path * SignatureArt.EaseOut(age / 0.3f)
                    - new Vector2((camX - CamX(Pull)) * 0.7f, 0) + new Vector2(Mathf.Sin(age * 16 + i) * 2, 26 * age * age);
                if (drift.X > -4)
                    Feather(pen, drift.Floor(), SignatureArt.Step(age + i * 0.03f, 12) % 2 == 0);
            }
        }
    }

    private static void AuraAt(CanvasItem c, Vector2 centre, float angle, float alpha)
    {
        if (alpha <= 0) return;
        // Rotates about centre through the canvas transform, then restores the identity transform
        // so later drawing is unaffected.
        c.DrawSetTransform(centre.Floor(), angle, Vector2.One);
        Aura.Draw(c, 0, Vector2.Zero, 52, false, 0, 96, Glow with { A = alpha });
        c.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    // Two lanes of traffic on the street, tail lights one way and headlights the other.
    private void Traffic(PixelPen pen, float t, float camX, float camY)
    {
        var body = _o2;
        // Lanes sit 8 and 12 px below the near layer's street row, which scrolls one to one with
        // camY.
        var car = body.Y + Street + DropY - camY;
        // Nothing is drawn while the street is more than 20 px below the stage.
        if (car > _height2 + 20) return;
        for (int g = 0; g < 2; g++)
        {
            var at = car + 8f + g * 4;
            float dir = g == 0 ? 160f : -200f;
            var beam = g == 0 ? SignatureArt.Rgb(255, 70, 70) : SignatureArt.Rgb(255, 244, 214);
            for (int i = 0; i < 9; i++)
            {
                // Cars are 10 + (i·7 mod 18), so 10 to 27 px long, and tile every Period. Red cars
                // move right at 160 px/s and white ones left at 200 px/s, each with a white dot at
                // its leading end.
                float len = 10 + i * 7 % 18;
                for (float x = Mathf.PosMod(body.X + i * 71 + dir * t - camX, Period) - Period; x < _width2; x += Period)
                {
                    pen.Row((int)x, (int)at, (int)len, beam with { A = 0.85f });
                    pen.Dot(new Vector2(g == 0 ? x + len : x - 1, at), Colors.White);
                }
            }
        }
    }

    private void Lines(PixelPen pen, float t)
    {
        bool diving = t < Pull;
        var weight = diving ? Mathf.Clamp((t - StageFrom) / 0.6f, 0f, 1f) : 1f;
        // Before Pull, streaks run along the 2.55 rad dive heading and grow to full length over
        // 0.6 s from StageFrom; after Pull they run horizontally at full length.
        var windDir = diving ? new Vector2(Mathf.Sin(2.55f), -Mathf.Cos(2.55f)) : new Vector2(1, 0);
        for (int i = 0; i < 22; i++)
        {
            float speed = 900 + i * 37 % 300;
            float length = (10 + i * 13 % 24) * weight;
            // age wraps over width + height + 60, so streaks cycle across the whole stage. Speed
            // ranges over 900–1199 and base length over 10–33 by index.
            float age = Mathf.PosMod(i * 97 - t * speed, _width2 + _height2 + 60);
            var at = diving
                ? new Vector2(Mathf.PosMod(i * 53, _width2 + 120) - 120, -40) + windDir * age
                : new Vector2(age - 30, _o2.Y + 10 + i * 41 % 90);
            // Skips streaks still under 2 px during the fade-in.
            if (length < 2) continue;
            var from = at.Floor();
            var to = (at + windDir * length).Floor();
            pen.Line(from, to, SignatureArt.Rgb(200, 210, 255) with { A = 0.3f });
        }
    }

    public override float Flash(float t)
    {
        float hit = t - Pull, exit = t - ExitFrom;
        // Flash of 0.55 fading to zero over 0.08 s from the hit, a flat 0.25 for 0.04 s at the
        // exit, and 0 otherwise.
        if (hit is >= 0 and < 0.08f) return CutawayScene.Bright(0.55f * (1 - hit / 0.08f));
        return exit is >= 0 and < 0.04f ? CutawayScene.Bright(0.25f) : 0;
    }
}
