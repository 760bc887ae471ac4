/*
 * Animates a two-part cutaway. In the close-up the racer sits cut off at a pool waterline while
 * swimmers grab at it, then it bursts upward spinning. On the scrolling stage it flies in, lands,
 * skips twice and skims away. Load reads Kinds, the body colour and the slime bead points from
 * sprite frame 0, and Bake renders each static backdrop into a texture once; both must run before
 * PaintClose and PaintStage, which redraw every frame from t over that state. The phase constants
 * drive both paint paths as well as Cues, Flash and StageView, so all of them stay in step. Detail
 * that looks random comes from SpeedFx.Hash on fixed seeds, so each run draws the same.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Art;

namespace TorsaTec.Game
{
    using static SignatureArt;

    /// <summary>Signature cutaway for the Poliwag line. In the close-up the racer sits in the pool
    /// among swimmers who grab at it, then squirts free and spins up out of the water. On the stage
    /// it flies over the lanes, lands, skips twice across the surface and skims away.</summary>
    public sealed class SlipperyScene : CutawayScene
    {
        /// <summary>
        /// Lane rope rows, as offsets from the stage origin's y, drawn far to near. They fall
        /// between the swimmer rows 112, 122 and 131, so ropes and swimmers interleave in depth.
        /// </summary>
        static readonly int[] Ropes = [103, 117, 127, 141];
        /// <summary>
        /// Load returns false when this sheet's Sheet is null, so the paint code draws from it
        /// without checking.
        /// </summary>
        static readonly MoveSheet WaterSheet = new("PRAS-Water");

        // Warm dusk sky, seaside deck and pavilion.
        static readonly Color[] SkyStops =
        [
            Rgb(84, 76, 142), Rgb(132, 98, 160), Rgb(198, 126, 160), Rgb(240, 160, 144), Rgb(252, 198, 146),
        ];
        /// <summary>
        /// Both water bakes pass these stops to Gradient over their full height, from the reflected
        /// pale sky down to deep blue.
        /// </summary>
        static readonly Color[] WaterStops =
        [
            Rgb(206, 166, 190), Rgb(150, 180, 204), Rgb(74, 166, 190), Rgb(40, 130, 168), Rgb(26, 96, 142),
        ];
        static readonly Color Sun = Rgb(255, 240, 200), SunEdge = Rgb(255, 216, 156);
        static readonly Color Glow = Rgb(255, 204, 150);
        static readonly Color Cloud = Rgb(178, 124, 168), CloudLit = Rgb(255, 188, 146);
        static readonly Color Facade = Rgb(200, 172, 190), FacadeDark = Rgb(164, 138, 170), Rim = Rgb(255, 214, 164);
        static readonly Color Stripe = Rgb(72, 112, 164), WindowLit = Rgb(255, 206, 128), WindowDark = Rgb(92, 72, 112);
        static readonly Color Roof = Rgb(118, 94, 134), Tree = Rgb(62, 52, 94), TreeLit = Rgb(138, 92, 124);
        static readonly Color[] HutDoors =
            [Rgb(214, 112, 122), Rgb(120, 178, 172), Rgb(230, 194, 122), Rgb(122, 150, 202)];
        static readonly Color HutWall = Rgb(226, 206, 214), HutRoof = Rgb(96, 76, 114);
        static readonly Color Concrete = Rgb(208, 186, 198), ConcreteDark = Rgb(162, 140, 166);
        static readonly Color Paving = Rgb(214, 182, 182), PavingLine = Rgb(188, 156, 164);
        static readonly Color CopingTile = Rgb(244, 234, 238), Grout = Rgb(204, 190, 202), Gutter = Rgb(40, 88, 122);
        static readonly Color Canvas1 = Rgb(232, 98, 100), Canvas2 = Rgb(250, 240, 236);
        static readonly Color Pole = Rgb(112, 90, 112), Chair = Rgb(246, 244, 240);
        // Pool level: chop and caustic glints.
        static readonly Color RippleLit = Rgb(196, 238, 242), RippleDark = Rgb(26, 86, 128), Glitter = Rgb(255, 228, 172);
        static readonly Color Foam = Rgb(236, 250, 252), Spray = Rgb(168, 226, 240), Deep = Rgb(22, 72, 112);
        // Floating rings on the ropes.
        static readonly Color[] Floats =
            [Rgb(236, 84, 84), Rgb(248, 246, 240), Rgb(60, 120, 212), Rgb(248, 246, 240)];
        static readonly Color RopeLine = Rgb(42, 62, 96);
        // Swimmers are a dark silhouette with a warm rim.
        static readonly Color Rival = Rgb(42, 36, 76), RivalRim = Rgb(255, 196, 152);
        // Tint for the part of the racer below the waterline.
        static readonly Color UnderWater = new(0.5f, 0.82f, 0.9f, 0.6f);
        // Swimmers on the stage: x, row, scale, seed. The second and fifth grab at the racer.
        static readonly (float X, int Row, float Scale, int Seed)[] Pack =
            [(116, 112, 1.35f, 1), (164, 112, 1.35f, 2), (206, 122, 1.5f, 3), (100, 131, 1.65f, 4), (150, 131, 1.65f, 5)];

        public override Godot.Color NameEdge => Rgb(24, 78, 124);

        /// <summary>
        /// Texel is returned as CloseTexel, Beads caps how many slime beads Load places, and Splash
        /// scales the stage splash rings, spray and skim wake.
        /// </summary>
        sealed record Kind(int Texel, int Beads, float Splash);
        /// <summary>
        /// Keyed by Species; a species with no entry here makes Load return false.
        /// </summary>
        static readonly Dictionary<string, Kind> Kinds = new()
        {
            ["poliwag"] = new(10, 8, 0.8f), ["poliwhirl"] = new(8, 14, 1f), ["poliwrath"] = new(8, 11, 1.3f),
        };

        const float FullSeconds = 3.4f;
        /// <summary>
        /// Close-up timeline in seconds: the swimmers close in from Press, beads appear from Shine,
        /// the grab and shake run from Clamp to Squirt, when the racer bursts free, and Smack times
        /// the stage burst at the grab point.
        /// </summary>
        const float Press = 0.07f, Shine = 0.30f, Clamp = 0.56f, Squirt = 0.72f, Smack = 1.16f;
        /// <summary>
        /// Stage touchdowns. RacerAt ends its segments at x 262, 318 and 356 at these times, and
        /// PaintStage places its splashes at the same x values.
        /// </summary>
        const float Land = 1.45f, Skip = 1.68f, Skim = 1.86f;

        // Stage rows and tiling.
        const int Deck = 82, Coping = 88, WaterTop = 92;
        /// <summary>
        /// Swimmer rows below WaterTop. Each Pack entry names one of them, and SwimmersIn draws one
        /// row at a time so nearer rows cover farther ones.
        /// </summary>
        const int FarRow = 112, Lane = 122, NearRow = 131;
        /// <summary>
        /// Widths of the two tiled strips, the deck texture's height above the Deck row, and Tilt1,
        /// the extra sky baked above the close-up backdrop, which equals the 26-texel maximum drop
        /// in PaintClose.
        /// </summary>
        const int ParkPeriod = 420, DeckPeriod = 168, DeckRise = 20, Tilt1 = 26;
        /// <summary>
        /// Callers add Math.Min(1, ...), so only this frame and the next are drawn from WaterSheet.
        /// </summary>
        const int Burst = 33;

        /// <summary>
        /// Starts as a Kinds entry so CloseTexel has a value before Load replaces it.
        /// </summary>
        Kind _kind = Kinds["poliwhirl"];
        Vector2I[] _beads = Array.Empty<Vector2I>();
        /// <summary>
        /// Set in Load: the body colour, plus two mixes toward white for the bead fill and
        /// highlight.
        /// </summary>
        Color _body, _slime, _slimeLit;
        Rect2 _b0;
        /// <summary>
        /// Sprite rows where the racer meets the water: 66 % down the frame-0 bounds when sitting,
        /// 86 % when skimming, so more of the body shows while it skims.
        /// </summary>
        int _cut, _cutHigh;
        /// <summary>
        /// Close-up cell size from CloseCells and stage origin from LayoutAt, both set in Bake.
        /// </summary>
        Vector2I _v1, _o2;
        int _width2, _height2;
        /// <summary>
        /// Close-up rows set in Bake: top of the deck, top of the water nine rows lower, and the
        /// waterline where the racer sits.
        /// </summary>
        int _deck1, _water1, _wl1;
        Vector2 _sun1, _sun2;
        /// <summary>
        /// Rendered once in Bake and drawn every frame by the paint methods.
        /// </summary>
        ImageTexture _back1, _waterTex1, _sky2, _park2, _deck2, _waterTex2;

        /// <summary>
        /// Returns false when the species has no Kinds entry or the water sheet is missing;
        /// otherwise it derives the cut rows, colours and beads from frame 0.
        /// </summary>
        protected override bool Load()
        {
            if (!Kinds.TryGetValue(Species, out var kind) || WaterSheet.Sheet is null) return false;
            _kind = kind;
            _b0 = Sprite.Bounds(0);
            // Example: bounds starting at y 4 with height 40 give _cut 4 + round(26.4) = 30 and
            // _cutHigh 4 + round(34.4) = 38.
            _cut = (int)(_b0.Position.Y + Mathf.Round(_b0.Size.Y * 0.66f));
            _cutHigh = (int)(_b0.Position.Y + Mathf.Round(_b0.Size.Y * 0.86f));

            // The body colour is the commonest saturated, bright texel.
            var counts = new Dictionary<Color, int>();
            // Only texels that are a Color with saturation and value above 0.3 are counted, so
            // greys, dark outlines and shadows don't enter the count.
            for (int y = (int)_b0.Position.Y; y < (int)_b0.End.Y; y++)
                for (int x = (int)_b0.Position.X; x < (int)_b0.End.X; x++)
                    if (Sprite.ColorAt(0, x, y) is Color col && col.S > 0.3f && col.V > 0.3f)
                        counts[col] = counts.GetValueOrDefault(col) + 1;
            // Fallback for when no texel passes the filter: counts stays empty and the loop below
            // never replaces it.
            _body = Sprite.Commonest;
            int best = 0;
            // The comparison is strictly greater, so on a tie the colour enumerated first keeps
            // the lead.
            foreach (var (col, n) in counts)
                if (n > best) { _body = col; best = n; }
            _slime = Mix(_body, Colors.White, 0.5f);
            _slimeLit = Mix(_body, Colors.White, 0.85f);

            // Slime beads on the upper, non-downward-facing edge.
            var edge = Sprite.Edge(0);
            var beads = new List<Vector2I>();
            // Each bead gets up to 12 hashed tries. A bead whose tries all fail is skipped, and an
            // empty edge yields none, so _beads can hold fewer than kind.Beads.
            for (int i = 0; i < kind.Beads && edge.Length != 0; i++)
                for (int tries = 0; tries < 12; tries++)
                {
                    // The trailing modulo keeps the index in range even if the hash times the
                    // length reaches edge.Length.
                    var (p, normal) = edge[(int)(SpeedFx.Hash(i * 31 + tries, 7) * edge.Length) % edge.Length];
                    // Keeps points whose normal doesn't face down (y grows downward in Godot),
                    // that sit at least three rows above the waterline cut, and that aren't
                    // already chosen.
                    if (normal.Y <= 0.5f && p.Y <= _cut - 3 && !beads.Contains(p))
                    {
                        beads.Add(p);
                        break;
                    }
                }
            // The order matters: DrawRacer reveals beads in this order as its beads fraction
            // grows.
            _beads = beads.ToArray();
            return true;
        }

        public override int CloseTexel => _kind.Texel;

        /// <summary>
        /// Most cue times reuse the phase constants, so moving a phase moves its sound; the literal
        /// times 0.02, 1.78, 2.5 and 2.9 stay fixed.
        /// </summary>
        public override CutawayCue[] Cues =>
        [
            CutawayCue.Sound(0.02f, "DUN_Surf", 0.3f), CutawayCue.Sound(Shine, "DUN_Sludge", 0.4f),
            CutawayCue.Sound(Clamp, "DUN_Sticky_Trap", 0.4f), CutawayCue.Sound(Squirt, "DUN_Bounced", 0.6f),
            CutawayCue.Cry(Squirt + 0.05f, 0.75f),
            CutawayCue.Sound(Squirt + 0.06f, "DUN_Hit_Neutral", 0.35f), CutawayCue.Sound(Smack, "DUN_Hit_Neutral", 0.4f),
            CutawayCue.Sound(Land, "DUN_Dive", 0.55f), CutawayCue.Sound(Skip, "DUN_Aqua_Tail", 0.4f),
            CutawayCue.Sound(1.78f, "DUN_Speed_Up", 0.4f),
            CutawayCue.Sound(Skim, "DUN_Surf", 0.5f), CutawayCue.Sound(2.5f, "DUN_Aqua_Tail", 0.3f),
            CutawayCue.Cry(2.9f, 0.55f),
            CutawayCue.Sound(ExitFrom, "DUN_Aerial_Ace", 0.4f),
        ];

        /// <summary>
        /// Sizes both views from the cell grid and bakes every static layer. Stage textures are the
        /// cells plus four on each axis, and stage rows are o.Y plus the row constants.
        /// </summary>
        public override void Bake(Vector2I cells)
        {
            _v1 = CloseCells(cells);
            _o2 = LayoutAt(cells);
            _width2 = cells.X + 4;
            _height2 = cells.Y + 4;
            // The close-up frame is the close cells plus two each way.
            var (o, fw, night) = (_o2, _v1.X + 2, _v1.Y + 2);
            // Example: a frame 100 rows tall puts the deck at row 38, the water at 47 and the
            // racer's waterline at 72.
            _deck1 = Mathf.RoundToInt(night * 0.38f);
            _water1 = _deck1 + 9;
            _wl1 = Mathf.RoundToInt(night * 0.72f);
            _sun1 = new Vector2(Mathf.Round(fw * 0.8f), _deck1 - 12);

            // Close-up backdrop: sky, pavilion, huts and the deck.
            var ba = new SignatureArt.Bake(fw, Tilt1 + _water1);
            // The backdrop is Tilt1 rows taller than the frame above the water. PaintClose draws
            // it at drop - Tilt1, so these extra rows start above the frame and scroll in as the
            // scene drops.
            ba.Gradient(0, Tilt1 + _deck1, SkyStops);
            Sky(ba, (int)_sun1.X, Tilt1 + (int)_sun1.Y, 9, Tilt1 + _deck1);
            Poplar(ba, fw / 2 - 92, Tilt1 + _deck1, 34);
            Pavilion(ba, fw / 2 - 76, Tilt1 + _deck1);
            Poplar(ba, fw / 2 + 84, Tilt1 + _deck1, 30);
            Huts(ba, fw / 2 + 92, Tilt1 + _deck1, 6);
            // Props 0 gives the parasols without the lifeguard chair.
            DeckStrip(ba, 0, Tilt1 + _deck1, Tilt1 + _water1, fw, 0);
            _back1 = ba.Texture();

            // The water below the line.
            var wa = new SignatureArt.Bake(fw, night - _water1);
            // Spans from _water1 to the frame bottom; PaintClose shifts it down with everything
            // else.
            wa.Gradient(0, wa.Height, WaterStops);
            _waterTex1 = wa.Texture();

            // ---- The stage level
            _sun2 = new Vector2(o.X + 232, o.Y + 68);

            // Sky and paving down to the water.
            var fa = new SignatureArt.Bake(_width2, o.Y + WaterTop);
            // The gradient stops at the Deck row; below it, flat paving runs to WaterTop, and the
            // tiled deck strip covers it later.
            fa.Gradient(0, o.Y + Deck, SkyStops);
            for (int y = o.Y + Deck; y < fa.Height; y++)
                for (int x = 0; x < fa.Width; x++) fa.Put(x, y, Paving);
            // Cloud rows are fractions of the Deck row, so every cloud stays in the sky.
            Sky(fa, (int)_sun2.X, (int)_sun2.Y, 13, o.Y + Deck);
            _sky2 = fa.Texture();

            // Park: trees, the diving tower, the pavilion, huts and bunting, one periodic strip.
            var pa = new SignatureArt.Bake(ParkPeriod, o.Y + Deck);
            // Every prop lies inside the 420-wide period, so the strip tiles without seams; 420 is
            // a multiple of the 70-texel bunting span, so the poles line up across tiles too.
            Poplar(pa, 8, o.Y + Deck, 30);
            DivingTower(pa, 24, o.Y + Deck);
            Poplar(pa, 70, o.Y + Deck, 36);
            Pavilion(pa, 92, o.Y + Deck);
            Poplar(pa, 252, o.Y + Deck, 32);
            Poplar(pa, 262, o.Y + Deck, 26);
            Huts(pa, 276, o.Y + Deck, 12);
            Poplar(pa, 400, o.Y + Deck, 34);
            // The strings hang 34 rows above the deck line and sag six rows at mid-span.
            Bunting(pa, 0, ParkPeriod, o.Y + Deck - 34, 6);
            _park2 = pa.Texture();

            // Deck strip and the near water.
            var ha = new SignatureArt.Bake(DeckPeriod, 30);
            // The paving starts at row DeckRise of a 30-row strip. Drawn at Deck - DeckRise, its
            // gutter row ends one row above WaterTop (82 - 20 + 29 = 91).
            DeckStrip(ha, 0, DeckRise, ha.Height, DeckPeriod, 1);
            _deck2 = ha.Texture();
            // Fills from WaterTop to the bottom of the stage texture.
            var wb = new SignatureArt.Bake(_width2, _height2 - o.Y - WaterTop);
            wb.Gradient(0, wb.Height, WaterStops);
            _waterTex2 = wb.Texture();
        }

        // The sun as two rings, and a few flat clouds.
        static void Sky(SignatureArt.Bake b, int x, int y, int r, int foot)
        {
            // The inner oval is one texel smaller, leaving a one-texel SunEdge rim.
            b.Oval(x - r, y - r, x + r, y + r, SunEdge);
            b.Oval(x - r + 1, y - r + 1, x + r - 1, y + r - 1, Sun);
            // Each tuple is u, v and length: u is a fraction of the bake's width and v a fraction
            // of foot.
            foreach (var (u, v, len) in new[]
            {
                (0.10f, 0.30f, 60), (0.42f, 0.18f, 90), (0.70f, 0.42f, 70), (0.90f, 0.24f, 50), (0.28f, 0.55f, 46),
            })
            {
                int x0 = (int)(u * b.Width), y0 = (int)(v * foot);
                for (int i = 0; i < len; i++)
                {
                    // The first and last seven texels sit one row lower to form a flat arch; for
                    // length 60 that is texels 0–6 and 53–59.
                    int arch = Mathf.Min(i, len - 1 - i) <= 6 ? 1 : 0;
                    b.Put(x0 + i, y0 + arch, Cloud);
                    // The lit underside uses two texels in every three, only along the raised
                    // middle.
                    if (i % 3 != 0 && arch == 0) b.Put(x0 + i, y0 + 1, CloudLit);
                }
            }
        }

        /// <summary>
        /// The dark oval is one column narrower on the right and one row shorter on top, leaving a
        /// lit rim on the top and right edges.
        /// </summary>
        static void Poplar(SignatureArt.Bake b, int x, int foot, int h)
        {
            b.Oval(x - 4, foot - h, x + 4, foot + 2, TreeLit);
            b.Oval(x - 4, foot - h + 1, x + 3, foot + 2, Tree);
        }

        // A long pavilion with windows and doors, a stepped clock tower and a flag.
        static void Pavilion(SignatureArt.Bake b, int x0, int foot)
        {
            // Wall block: its top row is the rim, and its leftmost six columns are shaded.
            int w = 150, h = 24;
            for (int y = foot - h; y < foot; y++)
                for (int x = x0; x < x0 + w; x++)
                    b.Put(x, y, y == foot - h ? Rim : x < x0 + 6 ? FacadeDark : Facade);
            for (int x = x0; x < x0 + w; x++)
            {
                b.Put(x, foot - h + 3, Stripe);
                b.Put(x, foot - 10, Stripe);
            }
            // Three short stripes, each four texels shorter than the one above.
            for (int i = 0; i < 3; i++)
                for (int x = x0; x < x0 + 22 - i * 4; x++)
                    b.Put(x, foot - h + 6 + i * 2, Stripe);
            // Windows every 11 texels. Whether a window is dark depends on the absolute x, so the
            // pattern shifts with x0.
            for (int x = x0 + 28; x < x0 + w - 8; x += 11)
            {
                b.Oval(x - 2, foot - h + 7, x + 2, foot - h + 11, Stripe);
                b.Oval(x - 1, foot - h + 8, x + 1, foot - h + 10, x / 11 % 3 == 0 ? WindowDark : WindowLit);
            }
            // Doors every 14 texels, six wide and seven tall, with their top corners left in
            // facade colour. Lit or dark depends on the absolute x, like the windows.
            for (int x = x0 + 10; x < x0 + w - 8; x += 14)
                for (int y = foot - 7; y < foot; y++)
                    for (int i = 0; i < 6; i++)
                        b.Put(x + i, y, y == foot - 7 && (i == 0 || i == 5) ? Facade : x / 14 % 2 != 0 ? WindowDark : WindowLit);

            int mid = x0 + w / 2;
            // Three stacked blocks, each narrower and taller than the last, drawn from its top
            // down to the roof row; the later blocks overdraw the earlier ones into steps.
            foreach (var (half, top) in new[] { (12, foot - h - 20), (9, foot - h - 26), (6, foot - h - 30) })
                for (int y = top; y < foot - h + 1; y++)
                    for (int x = mid - half; x < mid + half; x++)
                        b.Put(x, y, y == top ? Rim : x < mid - half + 2 ? FacadeDark : Facade);
            for (int y = foot - h - 18; y < foot - h; y++)
            {
                b.Put(mid - 7, y, Stripe);
                b.Put(mid + 6, y, Stripe);
            }
            // Clock face and hands.
            b.Oval(mid - 4, foot - h - 16, mid + 3, foot - h - 9, Rim);
            b.Oval(mid - 3, foot - h - 15, mid + 2, foot - h - 10, Concrete);
            b.Line([new Vector2(mid, foot - h - 13), new Vector2(mid, foot - h - 15)], Roof);
            b.Line([new Vector2(mid, foot - h - 13), new Vector2(mid + 2, foot - h - 12)], Roof);
            // Flagpole and pennant.
            b.Line([new Vector2(mid, foot - h - 30), new Vector2(mid, foot - h - 44)], Roof);
            b.Polygon([new Vector2(mid + 1, foot - h - 44), new Vector2(mid + 10, foot - h - 41), new Vector2(mid + 1, foot - h - 38)], HutDoors[0]);
            // Balustrade.
            for (int x = x0 + 2; x < x0 + w - 2; x += 3) b.Put(x, foot - h - 1, Roof);
            for (int x = x0 + 2; x < x0 + w - 2; x++) b.Put(x, foot - h - 3, Roof);
        }

        // A row of beach huts with coloured doors.
        static void Huts(SignatureArt.Bake b, int x0, int foot, int n)
        {
            // Huts are ten wide at an 11-texel pitch, leaving one-texel gaps.
            for (int i = 0; i < n; i++)
            {
                int hx = x0 + i * 11;
                for (int y = foot - 12; y < foot; y++)
                    for (int x = 0; x < 10; x++)
                        b.Put(hx + x, y, y < foot - 10 ? HutRoof : x < 2 || x > 7 ? HutWall : HutDoors[i % HutDoors.Length]);
                b.Put(hx + 6, foot - 5, HutRoof);
                // A 12-wide eave overhangs one texel on each side, so neighbouring eaves meet.
                for (int x = -1; x < 11; x++) b.Put(hx + x, foot - 13, Rim);
            }
        }

        // Two concrete legs, a ladder and three boards.
        static void DivingTower(SignatureArt.Bake b, int x0, int foot)
        {
            // Legs three wide at x0 and x0 + 16, each darker on its left column.
            for (int y = foot - 46; y < foot; y++)
            {
                for (int i = 0; i < 3; i++)
                {
                    b.Put(x0 + i, y, i == 0 ? ConcreteDark : Concrete);
                    b.Put(x0 + 16 + i, y, i == 0 ? ConcreteDark : Concrete);
                }
                // Ladder left of the legs: rails at x0 - 5 and x0 - 2 on every row, rungs on rows
                // divisible by three.
                if (y % 3 == 0)
                    for (int x = -5; x < -1; x++) b.Put(x0 + x, y, Pole);
                b.Put(x0 - 5, y, Pole);
                b.Put(x0 - 2, y, Pole);
            }
            // Boards at heights 14, 28 and 44, each shorter than the one below; each is a rim row
            // over a dark row.
            foreach (var (height, len) in new[] { (14, 30), (28, 26), (44, 22) })
                for (int x = x0 - 1; x < x0 + 1 + len; x++)
                {
                    b.Put(x, foot - height, Rim);
                    b.Put(x, foot - height + 1, ConcreteDark);
                }
        }

        // Sagging strings of pennants between poles every 70 texels.
        static void Bunting(SignatureArt.Bake b, int x0, int x1, int y, int sag)
        {
            for (int x = x0; x < x1; x++)
            {
                // f is the position within the current 70-texel span: 0 at a pole, rising toward
                // 1.
                float f = Mathf.PosMod(x, 70) / 70f;
                // Parabolic sag 4·sag·f(1−f), zero at the poles; for example sag 6 at f 0.5 hangs
                // six rows down.
                int sy = y + (int)Mathf.Round(sag * 4 * f * (1f - f));
                b.Put(x, sy, Roof);
                // Poles stand at multiples of 70 and run from two rows above the line to 29 below
                // it.
                if (Mathf.PosMod(x, 70) == 0)
                    for (int dy = -2; dy < 30; dy++) b.Put(x, y + dy, Pole);
                // A pennant every five texels, skipping the first and last 4 % of a span so none
                // hangs on a pole; colours cycle with x / 5.
                if (Mathf.PosMod(x, 5) == 2 && f > 0.04f && f < 0.96f)
                {
                    var flag = HutDoors[Mathf.PosMod(x / 5, HutDoors.Length)];
                    b.Put(x - 1, sy + 1, flag);
                    b.Put(x, sy + 1, flag);
                    b.Put(x + 1, sy + 1, flag);
                    b.Put(x, sy + 2, flag);
                    b.Put(x, sy + 3, flag);
                }
            }
        }

        // Paving, coping tiles and gutter, two parasols, and with props a lifeguard chair.
        static void DeckStrip(SignatureArt.Bake b, int x0, int top, int water, int width, int props)
        {
            int coping = water - 4;
            // Rows from the bottom: one gutter row, then three coping rows with grout on the top
            // one and every sixth column, then paving. Each paving course is three rows with a
            // joint line, and its vertical joints every 14 texels shift five per course.
            for (int y = top; y < water; y++)
                for (int x = x0; x < x0 + width; x++)
                    b.Put(x, y, y >= water - 1 ? Gutter
                        : y >= coping ? (x % 6 == 0 || y == coping ? Grout : CopingTile)
                        : (y - top) % 3 == 2 || (x + (y - top) / 3 * 5) % 14 == 0 ? PavingLine : Paving);
            // Two parasols at 24 and 98 from x0, their poles running from 16 rows above the deck
            // to two rows into it.
            foreach (int dx in new[] { 24, 98 })
            {
                int px = x0 + dx;
                for (int y = top - 16; y < top + 2; y++) b.Put(px, y, Pole);
                b.Polygon([new Vector2(px - 2, top - 8), new Vector2(px + 0.5f, top - 18), new Vector2(px + 3, top - 8)], Canvas1);
                b.Line([new Vector2(px, top - 16), new Vector2(px, top - 9)], Canvas2);
            }
            // The stage strip passes 1 and gets the chair at x0 + 140, inside its 168-texel
            // period.
            if (props == 0) return;
            int cx = x0 + 140;
            for (int y = top - 18; y < top + 2; y++)
            {
                b.Put(cx, y, Chair);
                b.Put(cx + 8, y, Chair);
            }
            for (int y = top - 16; y < top + 2; y += 4)
                for (int x = cx; x <= cx + 8; x++) b.Put(x, y, Chair);
            for (int x = cx - 1; x <= cx + 9; x++)
            {
                b.Put(x, top - 19, Canvas1);
                b.Put(x, top - 20, Canvas1);
            }
            for (int y = top - 26; y < top - 20; y++) b.Put(cx + 8, y, Pole);
        }

        // A soft two-oval glow around the sun that breathes slowly.
        static void SunGlow(PixelPen pen, Vector2 at, float t, float s)
        {
            // Size swings by ±4 % at five radians per second.
            float breath = 1f + 0.04f * Mathf.Sin(t * 5f);
            pen.Oval(at.Floor(), new Vector2(36f, 26f) * s * breath, Glow with { A = 0.12f });
            pen.Oval(at.Floor(), new Vector2(22f, 17f) * s * breath, Glow with { A = 0.16f });
        }

        // Scrolling ripple dashes and the sun's glitter path.
        static void WaterLife(PixelPen pen, float t, float scroll, float top, float bottom, float width, float sunX)
        {
            float depth = bottom - top;
            for (int i = 0; i < 80; i++)
            {
                // d picks the row, speed and length together; the power of 1.3 packs more dashes
                // toward the top.
                float d = Mathf.Pow(SpeedFx.Hash(i, 1), 1.3f);
                float y = Mathf.Floor(top + 2f + d * (depth - 4f));
                // Lower dashes run faster and longer, so the water reads as nearer toward the
                // bottom: d 0 gives speed 0.55 and length 2, d 1 gives 1.25 and length 8.
                float speed = 0.55f + 0.7f * d;
                // Dashes move left with the camera and with time, wrapping over width + 40 and
                // shifted by −20, so they enter and leave off-screen.
                float x = Mathf.Floor(Mathf.PosMod(SpeedFx.Hash(i, 2) * (width + 40f) - scroll * speed - t * 10f * speed, width + 40f) - 20f);
                int len = 2 + (int)(6f * d);
                pen.Box(new Rect2(x, y, len, 1f), SpeedFx.Hash(i, 3) < 0.5f ? (RippleLit with { A = 0.5f }) : (RippleDark with { A = 0.4f }));
            }
            for (int i = 0; i < 28; i++)
            {
                // One speck in three hides on each tick, and the hidden set rotates with Step,
                // making the path twinkle.
                if ((Step(t, 10f) + i) % 3 == 0) continue;
                float y = Mathf.Floor(top + 1f + SpeedFx.Hash(i, 5) * Math.Min(70f, depth - 2f));
                // The path widens by 0.45 texels per row below the surface, and specks grow one
                // texel longer every 14 rows.
                float spread = 3f + (y - top) * 0.45f;
                float x = Mathf.Floor(sunX + (SpeedFx.Hash(i, 6) - 0.5f) * 2f * spread);
                pen.Box(new Rect2(x, y, 2 + (int)((y - top) / 14f), 1f), Glitter with { A = 0.85f });
            }
        }

        // A lane rope with bobbing floats.
        static void Rope(PixelPen pen, float y, float scroll, float size, int spacing, float t, float width)
        {
            pen.Box(new Rect2(0f, y, width, 1f), RopeLine);
            // Starts one float left of the visible range and stops once a float is more than one
            // spacing past the right edge, so floats cover the width at any scroll.
            for (int i = Mathf.FloorToInt(scroll / spacing) - 1; ; i++)
            {
                float x = Mathf.Floor(i * spacing - scroll);
                if (x > width + spacing) break;
                float bob = Mathf.Round(0.6f * Mathf.Sin(i * 0.9f + t * 6f));
                // Colour comes from the float's world index in groups of three, so colours travel
                // with their floats.
                pen.Oval(new Vector2(x, y + bob), new Vector2(size, size * 0.7f), Floats[Mathf.PosMod(i / 3, Floats.Length)]);
                var glint = new Vector2(x - Mathf.Floor(size * 0.4f), y + bob - Mathf.Floor(size * 0.4f));
                pen.Dot(glint, Colors.White with { A = 0.6f }, 1);
            }
        }

        // A swimmer: kicking legs, splashes, a rimmed head and shoulders, and either a crawl stroke
        // or both arms reaching for the grab point.
        static void DrawSwimmer(PixelPen pen, Vector2 at, float s, float t, int seed, Vector2? grab = null, float reach = 0f)
        {
            // Legs and the underwater arm use half-transparent Deep; w keeps line width at least
            // one.
            var shade = Deep with { A = 0.5f };
            int w = Math.Max(1, (int)(2.4f * s));
            pen.Oval((at + new Vector2(-4f, 6f) * s).Floor(), new Vector2(9f, 5f) * s, shade);
            // The two legs kick in opposition, with a per-seed phase so swimmers don't kick in
            // unison.
            float kick = Mathf.Sin(t * 20f + seed * 1.7f);
            pen.Line((at + new Vector2(-11f, 7f) * s).Floor(), (at + new Vector2(-20f, 7f + 3f * kick) * s).Floor(), shade, w);
            pen.Line((at + new Vector2(-11f, 9f) * s).Floor(), (at + new Vector2(-20f, 9f - 3f * kick) * s).Floor(), shade, w);
            for (int k = 0; k < 4; k++)
            {
                // One splash dot in three hides per tick, and positions are rehashed each tick, so
                // the splash flickers.
                if ((Step(t, 14f) + k + seed) % 3 == 0) continue;
                var splash = at + new Vector2(-15f - 6f * SpeedFx.Hash(seed * 7 + k, Step(t, 14f)),
                    -1f - 3f * SpeedFx.Hash(seed * 5 + k, Step(t, 14f))) * s;
                pen.Dot(splash.Floor(), Foam, Math.Max(1, (int)s));
            }

            // Stroke phase from 0 to 1 at 1.7 cycles per second, offset by seed.
            float stroke = Mathf.PosMod(t * 1.7f + seed * 0.37f, 1f);
            var shoulder = at + new Vector2(-2f, -4f) * s;
            var head = at + new Vector2(3f, -8f) * s;
            var arms = new List<(Vector2 From, Vector2 Elbow, Vector2 Hand)>();
            // Grab mode replaces the crawl: two arms from either side of the shoulder reach for
            // the target.
            if (grab is Vector2 target && reach > 0f)
            {
                foreach (var from in new[] { shoulder + new Vector2(-2f, 0f) * s, shoulder + new Vector2(3f, 0f) * s })
                {
                    // Each hand moves at most reach × 18·s texels toward the target; for example s
                    // 1.4 with the target 50 away moves it 25.2·reach. Math.Max guards a zero
                    // distance.
                    var hand = from.Lerp(target, reach * Math.Min(1f, 18f * s / Math.Max(1f, from.DistanceTo(target))));
                    arms.Add((from, from.Lerp(hand, 0.5f) + new Vector2(0f, -2f * s), hand));
                }
            }
            else if (stroke < 0.55f)
            {
                // For the first 55 % of the stroke one arm sweeps above the water from behind to
                // in front, since in y-down space 1.1π points back and up and 1.95π points
                // forward.
                float ang = Mathf.Lerp(1.1f, 1.95f, stroke / 0.55f) * MathF.PI;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                arms.Add((shoulder, shoulder + dir * 7f * s + new Vector2(0f, -3f) * s, shoulder + dir * 12f * s + new Vector2(0f, 1f) * s));
            }
            else
            {
                // For the rest of the stroke the arm pulls under water in the shade colour,
                // swinging from forward-down to down-and-back.
                float ang = Mathf.Lerp(0.1f, 0.6f, (stroke - 0.55f) / 0.45f) * MathF.PI;
                pen.Line(shoulder.Floor(), (shoulder + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 11f * s).Floor(), shade, w);
            }

            // The silhouette is drawn twice, first in RivalRim shifted one texel right and up,
            // then in Rival unshifted, so a rim shows only along the top and right.
            foreach (var (shift, col) in new[] { (new Vector2(1f, -1f), RivalRim), (Vector2.Zero, Rival) })
            {
                Vector2 P(Vector2 p) => (p + shift).Floor();
                pen.Oval(P(at + new Vector2(-2f, -2.5f) * s), new Vector2(7f, 3f) * s, col);
                pen.Disc(P(head), 5.5f * s, col);
                pen.Oval(P(head + new Vector2(5f, 1.5f) * s), new Vector2(3f, 2.2f) * s, col);
                pen.Polygon([P(head + new Vector2(-4.5f, -2f) * s), P(head + new Vector2(-5.5f, -10f) * s), P(head + new Vector2(-0.5f, -5f) * s)], col);
                pen.Polygon([P(head + new Vector2(1f, -4.5f) * s), P(head + new Vector2(3.5f, -10.5f) * s), P(head + new Vector2(4.5f, -2.5f) * s)], col);
            }
            // Arms go over the body: an outline pass two texels wider, then the fill.
            foreach (var (outline, col) in new[] { (true, RivalRim), (false, Rival) })
                foreach (var (from, elbow, hand) in arms)
                {
                    int aw = w + (outline ? 2 : 0);
                    pen.Line(from.Floor(), elbow.Floor(), col, aw);
                    pen.Line(elbow.Floor(), hand.Floor(), col, aw);
                    pen.Disc(hand.Floor(), 2f * s + (outline ? 1 : 0), col);
                }
            pen.Dot((head + new Vector2(3f, -1f) * s).Floor(), Colors.White, Math.Max(1, (int)(s * 0.8f)));
            // Only the crawl's above-water arm leaves a single arm, so these foam dots appear only
            // while stroke is between 0.45 and 0.55.
            if (arms.Count == 1 && stroke > 0.45f)
                for (int i = 0; i < 4; i++)
                    pen.Dot((at + new Vector2(10 + 2 * i, -1 - 2 * ((i + Step(t, 16f)) % 2)) * s).Floor(), Foam, 1);
            pen.Ring((at + new Vector2(-1f, 0f) * s).Floor(), new Vector2(10f, 2f) * s, Foam with { A = 0.75f }, 1, 1);
        }

        // The racer: cut at the waterline (tinted below, with an optional sheen sweep) or whole and
        // turned, plus its slime beads.
        void DrawRacer(CanvasItem c, PixelPen pen, Vector2 at, float t, int cut, float angle, float beads, float run, float sheen)
        {
            int frame = Step(t, 12f);
            // Places the sprite so its bounds centre lies on at.X and its cut row, or _cut when
            // turned, lies on at.Y.
            var origin = (at - new Vector2(_b0.GetCenter().X, cut >= 0 ? cut : _cut)).Floor();
            var pivot = origin + _b0.GetCenter();
            if (cut >= 0)
            {
                // Rows from cut down are drawn in the UnderWater tint, one texel lower and
                // jittering one texel sideways; the rows above the cut are drawn normally over
                // them.
                Sprite.Draw(c, frame, origin + new Vector2(Step(t, 8f) % 2, 1f), UnderWater, false, cut, int.MaxValue, false);
                Sprite.Draw(c, frame, origin, Colors.White, false, 0, cut, false);
                // A sheen outside 0–1 means no sheen. Within that range, a three-wide band and a
                // faint line four texels to its left cross from four texels before the bounds to
                // four after, clipped above the cut.
                if (sheen >= 0f && sheen <= 1f)
                {
                    float sx = Mathf.Floor(_b0.Position.X - 4f + sheen * (_b0.Size.X + 8f));
                    Sprite.DrawClipped(c, frame, origin, Colors.White with { A = 0.6f }, new Rect2(origin.X + sx, origin.Y, 3f, cut), true);
                    Sprite.DrawClipped(c, frame, origin, Colors.White with { A = 0.3f }, new Rect2(origin.X + sx - 4f, origin.Y, 1f, cut), true);
                }
            }
            else
            {
                Sprite.DrawTurned(c, frame, origin, Colors.White, angle, pivot, false);
            }

            // Reveals the given fraction of _beads, rounded up; for example 0.5 of 14 shows 7.
            int shown = Math.Min(_beads.Length, (int)Mathf.Ceil(beads * _beads.Length));
            for (int i = 0; i < shown; i++)
            {
                // run slides each bead down by 8 to 16 texels per unit, the rate hashed per bead.
                var p = (Vector2)_beads[i] + new Vector2(0f, run * (8f + 8f * SpeedFx.Hash(i, 11)));
                // In cut mode, beads that slide down to the waterline are hidden instead of drawn
                // over the water.
                if (cut >= 0 && p.Y >= cut - 1) continue;
                var q = origin + p;
                if (cut < 0) q = pivot + (q - pivot).Rotated(angle);
                // The newest beads are smaller: with 7 showing, beads 5 and 6 get size 1 and the
                // rest size 2.
                int size = beads * _beads.Length - i > 2f ? 2 : 1;
                pen.Box(new Rect2(q.Floor(), new Vector2(size, size)), _slime);
                pen.Dot(q.Floor(), _slimeLit, 1);
            }
        }

        public override void PaintClose(CanvasItem c, float t)
        {
            var pen = Pen(c);
            int fw = _v1.X + 2;
            // From 0.02 s after Squirt the whole view eases down by up to 26 texels over 0.3 s;
            // Tilt1 is also 26, so the extra baked sky fills the top.
            int drop = Mathf.RoundToInt(26f * EaseBoth((t - Squirt - 0.02f) / 0.3f));
            var shift = new Vector2(0f, drop);
            c.DrawTexture(_back1, new Vector2(0f, drop - Tilt1));
            c.DrawTexture(_waterTex1, new Vector2(0f, _water1 + drop));
            SunGlow(pen, _sun1 + shift, t, 0.8f);
            float scroll = t * 24f;
            WaterLife(pen, t, scroll, _water1 + drop, _v1.Y + 2 + drop, fw, _sun1.X);

            float cx = Mathf.Round(fw / 2f);
            float line = _wl1 + drop;
            float bodyW = _b0.Size.X;
            // bodyH is the racer's height above the waterline. k scales the swimmers to it: 26
            // rows give 0.72, and the result is clamped to 0.7–1.15.
            float bodyH = _cut - _b0.Position.Y;
            float k = Mathf.Clamp(bodyH / 36f, 0.7f, 1.15f);
            float spread = Math.Max(bodyW, 64f);
            // close eases in over 0.4 s from Press and shrinks each swimmer's Lerp factor, pulling
            // them inward.
            float close = EaseOut((t - Press) / 0.4f);
            var mouth = new Vector2(cx, line - Mathf.Round(bodyH * 0.4f));
            // reach stays 0 until 0.44, eases to full by Clamp (0.56), and holds at 1 from Squirt
            // on.
            float reach = t < 0.44f ? 0f : t < Squirt ? EaseOut((t - Clamp + 0.12f) / 0.12f) : 1f;
            // Over 0.06 s after Squirt both grab points slide onto mouth, where the burst,
            // droplets and bubbles start.
            float pull = EaseIn((t - Squirt) / 0.06f);
            var grabLeft = (mouth + new Vector2(-bodyW * 0.3f, 0f)).Lerp(mouth, pull);
            var grabRight = (mouth + new Vector2(bodyW * 0.3f, 2f)).Lerp(mouth, pull);

            // Drawn back to front: the far rope, the left grabbing swimmer, the right swimmer with
            // its spray, the racer, the near rope, then the near grabbing swimmer on top.
            Rope(pen, line - 11f, scroll * 0.8f, 2f, 7, t, fw);
            DrawSwimmer(pen, new Vector2(Mathf.Round(cx - Mathf.Lerp(0.95f, 0.62f, close) * spread), line - 6f), 1.4f * k, t, 1, grabLeft, reach);
            DrawSwimmer(pen, new Vector2(Mathf.Round(cx + Mathf.Lerp(1.15f, 0.8f, close) * spread), line - 3f), 1.5f * k, t, 2);
            if (t < Squirt)
                for (int i = 0; i < 6; i++)
                {
                    float f = Mathf.PosMod(t * 3f + i / 6f, 1f);
                    var p = new Vector2(cx + Mathf.Lerp(1.15f, 0.8f, close) * spread - 30f * k, line - 3f)
                            + new Vector2(-30f * f, -14f * f + 26f * f * f + i % 3 * 2);
                    pen.Dot(p.Floor(), i % 2 == 0 ? Foam : Spray, 1 + i % 2);
                }

            // Between Clamp and Squirt the racer jitters one texel left and right.
            int shake = t >= Clamp && t < Squirt ? (Step(t, 24f) % 2 == 0 ? 1 : -1) : 0;
            float lift = 46f * EaseOut((t - Squirt) / 0.3f);
            float beads = Mathf.Clamp((t - Shine) / 0.2f, 0f, 1f);
            float run = Math.Max(0f, t - Clamp - 0.04f) * 2.2f;
            // From 0.34 to 0.6 the first sweep runs from 0 to 1. From 0.6 the second takes over at
            // (0.6 − 0.56) / 0.16 = 0.25 and reaches 1 at Squirt; at any other time −1 turns the
            // sheen off.
            float sheen = t >= 0.34f && t < 0.6f ? (t - Shine - 0.04f) / 0.26f
                : t >= Clamp && t < Squirt ? (t - Clamp) / 0.16f : -1f;
            if (t < Squirt)
            {
                DrawRacer(c, pen, new Vector2(cx + shake, line), t, _cut, 0f, beads, run, sheen);
                pen.Ring(new Vector2(cx, line), new Vector2(bodyW * 0.45f, 2f), Foam with { A = 0.8f }, 1, 1);
            }
            else
            {
                // Drawn whole, the racer turns 1.25 times (2.5π) over 0.4 s while the lift eases
                // it up 46 texels.
                float spin = 2.5f * MathF.PI * Mathf.Clamp((t - Squirt) / 0.4f, 0f, 1f);
                DrawRacer(c, pen, new Vector2(cx, line - Mathf.Round(lift)), t, -1, spin, beads, run, -1f);
            }
            Rope(pen, line + 6f, scroll * 1.15f, 3f, 10, t, fw);
            DrawSwimmer(pen, new Vector2(Mathf.Round(cx + Mathf.Lerp(0.85f, 0.56f, close) * spread), line + 12f * k), 1.7f * k, t, 3, grabRight, reach);

            // Burst effects, timed by since: sheet frames from 0.04 to 0.2 s, a sparkle for the
            // first 0.08 s, and droplets and bubbles throughout.
            if (t >= Squirt)
            {
                float since = t - Squirt;
                if (since >= 0.04f && since < 0.2f)
                    WaterSheet.Draw(c, Burst + Math.Min(1, Step(since - 0.04f, 14f)), mouth, 48, false, 0, 96, null);
                if (since < 0.08f)
                    pen.Sparkle(mouth.Floor() + new Vector2(0f, -6f), 4, Colors.White, _slimeLit, null);
                for (int i = 0; i < 16; i++)
                {
                    // Angles from 1.05π to 1.95π all point upward in y-down space.
                    float ang = MathF.PI * (1.05f + 0.9f * SpeedFx.Hash(i, 21));
                    var vel = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * (40f + 50f * SpeedFx.Hash(i, 22));
                    // A downward 140·since² term bends the droplets back; those more than two
                    // texels below the waterline are skipped.
                    var p = mouth + vel * since + new Vector2(0f, 140f * since * since);
                    if (p.Y > line + 2f) continue;
                    pen.Dot(p.Floor(), i % 3 == 0 ? Foam : _slime, 1 + i % 2);
                }
                for (int i = 0; i < 5; i++)
                {
                    // Five bubbles seven texels apart rise at 16 to 44 texels per second and sway
                    // sideways.
                    var p = mouth + new Vector2((i - 2) * 7 + 3f * Mathf.Sin(t * 5f + i), -since * (16 + 7 * i) - 2f);
                    DrawBubble(pen, p, 3 + i % 3);
                }
            }
        }

        /// <summary>
        /// Only radii above 2 get the two inner rings; the highlight sits up-left by half the
        /// radius.
        /// </summary>
        void DrawBubble(PixelPen pen, Vector2 at, float r)
        {
            var p = at.Floor();
            pen.Ring(p, new Vector2(r, r), _slimeLit with { A = 0.8f }, 1, 0);
            if (r > 2f)
            {
                pen.Ring(p, new Vector2(r - 1f, r - 1f), CloudLit with { A = 0.45f }, 1, 1);
                pen.Ring(p, new Vector2(r - 1f, r - 1f), Spray with { A = 0.45f }, 1, -1);
            }
            pen.Dot(p + new Vector2(-Mathf.Floor(r / 2f), -Mathf.Floor(r / 2f)), Colors.White, 1);
        }

        // Racer path in stage space: the flight in, the landing, two skips, then the skim and exit.
        static (Vector2 At, float Angle, bool Airborne) RacerAt(float t)
        {
            // Stage path in segments that join end to end: the flight ends at (262, 122), the
            // first skip at (318, 122) and the second at (356, 122), where SkimX starts.
            if (t < Land)
            {
                float f = (t - StageFrom) / (Land - StageFrom);
                // x runs from 160 to 262 while y follows a line from 58 to 122 lifted by
                // 160·f(1−f); at f 0.5 that is 58 + 32 − 40 = 50. Meanwhile the racer makes one
                // full turn.
                return (new Vector2(160f + 102f * f, 58f + 64f * f - 160f * f * (1f - f)), MathF.Tau * EaseOut(f), true);
            }
            if (t < Skip)
            {
                float f = (t - Land) / (Skip - Land);
                // The first skip peaks 18 above the lane at f 0.5, tilts by up to −0.25 rad, and
                // counts as airborne only between f 0.1 and 0.9.
                return (new Vector2(262f + 56f * f, 122f - 72f * f * (1f - f)), -0.25f * Mathf.Sin(MathF.PI * f), f > 0.1f && f < 0.9f);
            }
            if (t < Skim)
            {
                float f = (t - Skip) / (Skim - Skip);
                // The second skip is lower, peaking 8 above the lane, and is airborne between f
                // 0.12 and 0.88.
                return (new Vector2(318f + 38f * f, 122f - 32f * f * (1f - f)), -0.15f * Mathf.Sin(MathF.PI * f), f > 0.12f && f < 0.88f);
            }
            // Skims at 130 texels per second, and from ExitFrom an eased extra 420 over 0.45 s
            // carries the racer off.
            return (new Vector2(SkimX(t) + 420f * EaseIn((t - ExitFrom) / 0.45f), 122f), 0f, false);
        }

        static float SkimX(float t) => 356f + 130f * (t - Skim);

        /// <summary>
        /// Scrolls so the racer stays near x 150 of the layout once it passes that point, blended
        /// in from 1.2 s over 0.35 s.
        /// </summary>
        static float Cam(float t)
        {
            // Freezing the target at ExitFrom keeps the exit boost from moving the camera, so the
            // racer runs off-screen.
            float u = Math.Min(t, ExitFrom);
            float x = u < Skim ? RacerAt(u).At.X : SkimX(u);
            return Mathf.Round(Math.Max(0f, x - 150f) * EaseBoth((t - 1.2f) / 0.35f));
        }

        public override Vector2 CardShift(float t, Vector2 screen)
        {
            // u runs from −1 to 0 over 0.3 s from CardFrom.
            float u = Mathf.Clamp((t - CardFrom) / 0.3f, 0f, 1f) - 1f;
            // The cubic 1 + 2u³ + u² gives 0 at u −1 and 1 at u 0, and peaks near 1.037 at u −1/3,
            // so the card overshoots slightly left before settling.
            float ease = 1f + 2f * u * u * u + u * u;
            // At ease 0 the card sits screen.X + 50 to the right; from ExitFrom it slides right by
            // up to screen.X over 0.2 s.
            return new Vector2(Snap((screen.X + 50f) * (1f - ease) + screen.X * EaseIn((t - ExitFrom) / 0.2f)), 0f);
        }

        /// <summary>
        /// Jolts the stage view for 0.08 s after touchdown.
        /// </summary>
        public override Vector2I StageView(float t) =>
            t >= Land && t < Land + 0.08f ? new Vector2I(0, Jolt(1)) : Vector2I.Zero;

        public override void PaintStage(CanvasItem c, float t)
        {
            var pen = Pen(c);
            var o = _o2;
            float cam = Cam(t);
            c.DrawTexture(_sky2, Vector2.Zero);
            SunGlow(pen, _sun2, t, 1f);
            // The park scrolls at 0.3 of the camera and the deck at 0.6. Starting at minus the
            // wrapped offset puts the first tile at or left of 0: with cam 500, round(150) mod 420
            // is 150, so tiles land at −150, 270 and so on.
            for (int x = -Mathf.PosMod(Mathf.RoundToInt(cam * 0.3f), ParkPeriod); x < _width2; x += ParkPeriod)
                c.DrawTexture(_park2, new Vector2(x, 0f));
            for (int x = -Mathf.PosMod(Mathf.RoundToInt(cam * 0.6f), DeckPeriod); x < _width2; x += DeckPeriod)
                c.DrawTexture(_deck2, new Vector2(x, o.Y + Deck - DeckRise));
            c.DrawTexture(_waterTex2, new Vector2(0f, o.Y + WaterTop));
            WaterLife(pen, t, cam, o.Y + WaterTop, _height2, _width2, _sun2.X);

            var (at, angle, airborne) = RacerAt(t);
            // RacerAt's coordinates become screen x through the camera and screen y through o.Y.
            var racer = new Vector2(Mathf.Round(ScreenX(at.X)), o.Y + Mathf.Round(at.Y));
            float sw = _b0.Size.X;
            // Drifts right at 24 texels per second, the same rate as the swimmer pack.
            var grab = new Vector2(ScreenX(166f + 24f * (t - StageFrom)), o.Y + 86);
            // Before 1.3 s reach eases up over 0.11 s from StageFrom; from 1.3 s it falls as 1 −
            // EaseIn timed from StageFrom + 0.25.
            float reach = t < 1.3f ? EaseOut((t - StageFrom) / 0.11f) : 1f - EaseIn((t - StageFrom - 0.25f) / 0.25f);

            // Rope scroll grows from 0.75 to 1.2 times the camera from far to near, and the ropes
            // interleave with the swimmer rows and the seated racer.
            Rope(pen, o.Y + Ropes[0], cam * 0.75f, 1f, 5, t, _width2);
            SwimmersIn(FarRow);
            Rope(pen, o.Y + Ropes[1], cam * 0.92f, 2f, 7, t, _width2);
            SwimmersIn(Lane);
            if (!airborne) DrawRacerOnWater(c, pen, racer, t, sw);
            Rope(pen, o.Y + Ropes[2], cam * 1.05f, 2f, 8, t, _width2);
            SwimmersIn(NearRow);
            Rope(pen, o.Y + Ropes[3], cam * 1.2f, 3f, 10, t, _width2);
            if (t >= Smack && t < Smack + 0.16f)
                WaterSheet.Draw(c, Burst + Math.Min(1, Step(t - Smack, 14f)), grab.Floor(), 48, false, 0, 96, null);

            // Splash rings and spray where the racer touches down.
            foreach (var (start, x, scale) in new[] { (Land, 262f, 1f), (Skip, 318f, 0.7f), (Skim, 356f, 0.5f) })
            {
                float age = t - start;
                if (age < 0f || age > 0.6f) continue;
                // Strength is the touchdown scale times the kind's Splash; for example 0.7 at Skip
                // with Splash 1.3 gives 0.91, which still draws two-texel drops.
                float q = scale * _kind.Splash;
                var hit = new Vector2(Mathf.Round(ScreenX(x)), o.Y + Lane);
                // The ring widens at 60 texels per second and fades linearly until it clears at
                // 0.6 s.
                pen.Ring(hit, new Vector2(6f + 60f * age, 1.5f + 5f * age) * q, Foam with { A = 0.8f * (1f - age / 0.6f) }, 1, 0);
                for (int i = 0; i < 14; i++)
                {
                    float ang = MathF.PI * (0.1f + 0.8f * SpeedFx.Hash(i, 31));
                    var vel = new Vector2(Mathf.Cos(ang) * 50f, -Mathf.Sin(ang) * 110f) * q * (0.6f + 0.4f * SpeedFx.Hash(i, 32));
                    var p = hit + vel * age + new Vector2(0f, 300f * age * age);
                    if (p.Y > hit.Y + 1f) continue;
                    pen.Dot(p.Floor(), i % 3 == 0 ? Spray : Foam, q > 0.9f && i % 2 == 0 ? 2 : 1);
                }
            }

            // The airborne racer is drawn after everything else, so it passes over ropes and
            // swimmers, with a faint shadow on the lane.
            if (airborne)
            {
                pen.Oval(new Vector2(racer.X, o.Y + Lane + 1), new Vector2(sw * 0.3f, 1.5f), Deep with { A = 0.35f });
                DrawRacer(c, pen, racer, t, -1, angle, 1f, 0.6f, -1f);
                if (t < Land)
                    for (int i = 0; i < 8; i++)
                    {
                        float f = Mathf.PosMod(t * 3f + i / 8f, 1f);
                        var p = racer + new Vector2(-f * 30f - 6f, -_b0.Size.Y * 0.4f + 12f * f * f + (i % 3 - 1) * 6);
                        pen.Dot(p.Floor(), i % 2 == 0 ? _slime : Foam, 1);
                    }
            }

            float ScreenX(float x) => o.X + x - cam;

            void SwimmersIn(int row)
            {
                for (int i = 0; i < Pack.Length; i++)
                {
                    var (x, r, scale, seed) = Pack[i];
                    if (r != row) continue;
                    // Pack swimmers drift right at 24 texels per second and are skipped once they
                    // are more than 40 texels beyond either edge.
                    var p = new Vector2(Mathf.Round(ScreenX(x + 24f * (t - StageFrom))), o.Y + r);
                    if (p.X < -40f || p.X > _width2 + 40) continue;
                    // Pack entries 1 and 4 reach for the grab point; the others crawl.
                    bool grabs = i == 1 || i == 4;
                    DrawSwimmer(pen, p, scale, t, seed, grabs ? grab : null, grabs ? reach : 0f);
                }
            }
        }

        // The racer sitting in the lane; once skimming it leaves a wake, spray and a sheen.
        void DrawRacerOnWater(CanvasItem c, PixelPen pen, Vector2 at, float t, float sw)
        {
            bool skimming = t >= Skim;
            if (skimming)
            {
                var tail = at + new Vector2(-sw * 0.3f, 0f);
                pen.Line(tail.Floor(), (tail + new Vector2(-70f, -3f)).Floor(), Foam with { A = 0.6f }, 1);
                pen.Line(tail.Floor(), (tail + new Vector2(-70f, 4f)).Floor(), Foam with { A = 0.6f }, 1);
                for (int i = 1; i < 7; i++)
                {
                    float bob = (Step(t, 16f) + i) % 2;
                    var p = (tail + new Vector2(-7 * i, -7 * i + 0.7f * i * i - bob) * _kind.Splash).Floor();
                    var r = new Vector2(2.5f + 0.7f * i, 2f + 0.5f * i) * _kind.Splash;
                    pen.Oval(p, r, (i % 2 == 0 ? Foam : Spray) with { A = 1f - 0.1f * i });
                }
                for (int i = 0; i < 44; i++)
                {
                    // Each of the 44 drops repeats every 1/2.2 s along a hashed launch with a
                    // 300·f² fall; drops below the waterline are skipped.
                    float f = Mathf.PosMod(t * 2.2f + SpeedFx.Hash(i, 41), 1f) * 0.5f;
                    var vel = new Vector2(-(60f + 100f * SpeedFx.Hash(i, 42)), -(60f + 90f * SpeedFx.Hash(i, 43))) * _kind.Splash;
                    var p = tail + vel * f + new Vector2(0f, 300f * f * f);
                    if (p.Y > at.Y + 1f) continue;
                    pen.Dot(p.Floor(), i % 3 == 0 ? Colors.White : i % 3 == 1 ? Foam : Spray, SpeedFx.Hash(i, 44) > 0.7f ? 2 : 1);
                }
            }
            // A sweep crosses in 0.5 s, and values from 1 to 1.6 show nothing, so the sheen
            // repeats every 0.8 s.
            float sheen = skimming ? Mathf.PosMod((t - Skim) / 0.5f, 1.6f) : -1f;
            // While skimming, the racer rides higher on _cutHigh and bobs one texel.
            DrawRacer(c, pen, at + new Vector2(0f, skimming ? Step(t, 10f) % 2 : 0), t, skimming ? _cutHigh : _cut, 0f, 1f, 0.6f, sheen);
            pen.Ring(at.Floor(), new Vector2(sw * 0.42f, 2f), Foam with { A = 0.85f }, 1, 1);
            if (skimming)
                for (int i = 0; i < 3; i++)
                    pen.Dot((at + new Vector2(sw * 0.4f + 2 * i, -1 - (i + Step(t, 16f)) % 2)).Floor(), Foam, 1);
        }

        /// <summary>
        /// Two short flashes, each about 0.04 s: one at the squirt and one from Land to 1.49.
        /// </summary>
        public override float Flash(float t)
        {
            if (t >= Squirt && t < Squirt + 0.04f) return Bright(0.3f);
            if (t >= Land && t < 1.49f) return Bright(0.2f);
            return 0f;
        }
    }
}
