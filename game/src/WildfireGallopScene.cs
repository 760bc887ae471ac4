/*
 * Plays a two-part fire-horse cutaway: a close view where the mane ignites over a scrolling
 * grandstand strip, and a side-on stage where the racer gallops down a lane, leaves burning
 * hoofprints and reaches a finishing post, after which the stage freezes into a sepia photo. Load
 * picks the species profile, samples flame colours from the sprite to build a four-step ramp, and
 * precomputes the run-distance table and the photo time. Bake must then size and paint the tiled
 * textures before either paint method runs, because both read its fields. Every moving layer
 * scrolls off one shared run distance at its own rate. _tone is switched on only inside
 * PaintStage, so T() returns sepia only while the frozen photo is painted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Godot;

namespace TorsaTec.Game
{
    /// <summary>Ponyta or Rapidash lights its mane and gallops past the stands and the hedge to the post, ending on a sepia photo finish.</summary>
    public sealed class WildfireGallopScene : CutawayScene
    {
        /// <summary>
        /// Time in seconds when the mane catches in the close view; the sideways shake, the first
        /// fire burst and the additive flash all start here, and the flash fades to nothing exactly
        /// at 0.56 (Blaze + 0.1).
        /// </summary>
        private const float Blaze = 0.46f;
        /// <summary>
        /// Time in seconds when the stage pace jumps; Speed, the vertical StageView shake, the
        /// second fire burst and the stage flame strength all key off it.
        /// </summary>
        private const float Surge = 1.30f;
        /// <summary>
        /// Seconds per hop: Bob's |sin| repeats every Stride, and the hoof sparks use the same
        /// cycle. Mane lift and the ember start height also use it as a plain 0.2 factor.
        /// </summary>
        private const float Stride = 0.20f;
        /// <summary>
        /// Stage rows counted down from the layout origin's y: the foot of the stands, the far
        /// rail, the lane line the hooves stand on, and the near rail.
        /// </summary>
        private const int StandFoot = 60;
        private const int FarRail = 72;
        private const int Lane = 117;
        private const int NearRail = 146;
        // 160 px tiles so the gesture, sign, and flag cycles divide them.
        private const int StandTile = 160;
        /// <summary>
        /// Scroll periods: PaintStage wraps the turf offset mod 64 and the hedge offset mod 96, so
        /// each baked texture must repeat at exactly these widths.
        /// </summary>
        private const int TurfTile = 64;
        private const int HedgeTile = 96;
        /// <summary>
        /// Upper bound of the photo-finish search in BuildRun.
        /// </summary>
        private const float FullSeconds = 3.4f;
        private Look _look;
        private BattleSprite _sepia;
        private MoveSheet _fire;
        private Color[] _ramp = [];
        private Color[] _sepiaRamp = [];
        /// <summary>
        /// One optional rect per animation frame, looked up in Mane by frame modulo the mane
        /// array's length.
        /// </summary>
        private Rect2?[] _mane = [], _tail = [];

        /// <summary>Find the mane cycle and its light-to-dark ramp inside the sprite.</summary>
        protected override bool Load()
        {
            // Load fails when the species has no profile in Looks or the shared fire sheet is
            // absent, and then none of the fields below get set.
            if (!Looks.TryGetValue(Species, out var profile) || SignatureArt.Fire.Sheet is null) return false;
            _look = profile;

            // Sample the flame colours at the marked points, mirrored.
            var picks = new List<Color>();
            foreach (var p in profile.FlameAt)
            {
                // The marked points are mirrored horizontally before sampling frame 0; with an 80
                // px wide sprite, FlameAt x = 23 reads column 56. Repeated colours are skipped, so
                // picks holds distinct colours only.
                if (Sprite.ColorAt(0, Sprite.Size.X - 1 - p.X, p.Y) is Color c && !picks.Contains(c)) picks.Add(c);
            }
            // At least two distinct flame colours are needed for the ramp to span dark to light.
            if (picks.Count < 2) return false;
            // Ascending brightness, so picks[0] is the darkest and the last entry the brightest.
            picks.Sort((a, b) => Luma(a).CompareTo(Luma(b)));
            // Packs each pick into 24-bit RGB with alpha dropped, the key form Sprite.Find is
            // given here.
            var mark = new HashSet<uint>(picks.ConvertAll(c => (uint)(c.R8 << 16 | c.G8 << 8 | c.B8)));
            _mane = Sprite.Find(mark, profile.Mane, true);
            _tail = Sprite.Find(mark, profile.Tail, true);
            // Four stops, dark to light: darkest pick, median pick, brightest pick, and the
            // brightest mixed 60% toward white. With three picks the median is picks[1]; with two
            // it is picks[1] as well, the same as the brightest.
            _ramp =
            [
                picks[0],
                picks[picks.Count / 2],
                picks[picks.Count - 1],
                SignatureArt.Mix(picks[picks.Count - 1], Colors.White, 0.6f),
            ];
            // The sepia ramp is built from the finished ramp so the photo-frame flames keep the
            // same dark-to-light order.
            _sepiaRamp = Array.ConvertAll(_ramp, Sepia);
            _sepia = Sprite.Recolored(Sepia);
            // Every colour of the shared fire sheet is mapped onto this species' ramp by
            // brightness, so the burst matches the mane.
            _fire = new MoveSheet("PRAS-Fire").Recolored(c => OnRamp(c, _ramp));
            // Must come after the ramp setup and before any cue or paint call, since Cues reads
            // _photoAt and painting reads _run and _post.
            BuildRun();
            return true;
        }

        /// <inheritdoc />
        public override int CloseTexel => _look.Texel;

        /// <summary>The darkest flame colour, darkened further, to edge the move's name.</summary>
        public override Color NameEdge => SignatureArt.Mix(_ramp[0], Colors.Black, 0.45f);

        /// <inheritdoc />
        public override CutawayCue[] Cues
        {
            get
            {
                // Times are seconds into the cutaway; the cue at _photoAt lands on the frame the
                // stage turns sepia.
                var cues = new List<CutawayCue>
                {
                    CutawayCue.Sound(0.0f, "DUN_Tile_Step", 0.5f),
                    CutawayCue.Sound(Stride, "DUN_Tile_Step", 0.45f),
                    CutawayCue.Sound(0.42f, "DUN_Flame_Wheel", 0.85f),
                    CutawayCue.Cry(0.52f, 0.9f),
                    CutawayCue.Sound(StageFrom, "DUN_Flare_Blitz", 0.8f),
                    CutawayCue.Sound(Surge, "DUN_Speed_Up", 0.6f),
                    CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.5f),
                    CutawayCue.Sound(2.30f, "DUN_Stomp", 0.4f),
                    CutawayCue.Sound(2.90f, "DUN_Flame_Wheel", 0.6f),
                    CutawayCue.Sound(_photoAt, "DUN_Lock-On", 0.7f),
                };
                // The stumble sound at 0.29 s falls inside the 0.27–0.42 s dip that PaintClose
                // animates for profiles with Stumbles set.
                if (_look.Stumbles) cues.Add(CutawayCue.Sound(0.29f, "DUN_Bounced", 0.45f));
                // Sorted by time because the stumble cue is appended last and _photoAt depends on
                // the computed run.
                cues.Sort((a, b) => a.At.CompareTo(b.At));
                return cues.ToArray();
            }
        }

        /// <summary>
        /// Left at 9 s when BuildRun finds no crossing before FullSeconds; that keeps the photo,
        /// its flash and its cue out of the scene.
        /// </summary>
        private float _photoAt = 9f;

        /// <summary>Perceived brightness.</summary>
        private static float Luma(Color c) => 0.30f * c.R + 0.59f * c.G + 0.11f * c.B;

        /// <summary>
        /// Maps brightness l to a warm brown: red l*0.98+0.08, green l*0.86+0.04, blue l*0.66. For
        /// l = 0.5 this gives (145, 120, 84). The result always has full alpha.
        /// </summary>
        private static Color Sepia(Color c)
        {
            float l = Luma(c);
            return Color.Color8(
                (byte)Mathf.Clamp(Mathf.RoundToInt((l * 0.98f + 0.08f) * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt((l * 0.86f + 0.04f) * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(l * 0.66f * 255f), 0, 255));
        }

        /// <summary>Put any flame colour on the mane's own ramp by brightness.</summary>
        private static Color OnRamp(Color c, Color[] ramp)
        {
            // Brightness 0.30 to 0.95 spreads over the ramp's index range; anything darker or
            // brighter clamps to an end. With four stops, luma 0.625 gives place 1.5, so i = 1 and
            // a half mix of ramp[1] and ramp[2].
            float place = Mathf.Clamp((Luma(c) - 0.30f) / (0.95f - 0.30f), 0f, 1f) * (ramp.Length - 1);
            // Clamping i to Length - 2 keeps i + 1 in range, so place 3.0 becomes i = 2 with
            // fraction 1, which is ramp[3]. The ramp needs at least two entries.
            int i = Math.Min(ramp.Length - 2, (int)place);
            // The mix fraction snaps to quarters, so each pair of stops yields at most five shades
            // instead of a smooth gradient.
            return SignatureArt.Mix(ramp[i], ramp[i + 1], Mathf.Round((place - i) * 4f) / 4f);
        }

        // Set while the stage paints its sepia photo.
        private bool _tone;

        /// <summary>
        /// Wrap for colours painted directly during PaintStage, so they follow the sepia switch
        /// without separate textures.
        /// </summary>
        private Color T(Color c) => _tone ? Sepia(c) : c;

        /// <summary>The same layout with every colour answered through <paramref name="map"/>.</summary>
        private static ImageTexture Toned(ImageTexture texture, Func<Color, Color> map)
        {
            // Works on a copy of the pixels converted to RGBA8, four bytes per pixel, so the loop
            // can step by 4.
            var image = texture.GetImage();
            image.Convert(Image.Format.Rgba8);
            var data = image.GetData();
            for (int i = 0; i + 3 < data.Length; i += 4)
            {
                // Fully transparent pixels are left as they are, so the cut-out shape survives the
                // recolour.
                if (data[i + 3] == 0) continue;
                // The map always sees an opaque colour, and only RGB is written back, so the
                // original alpha of each pixel is kept.
                var c = map(Color.Color8(data[i], data[i + 1], data[i + 2], 255));
                (data[i], data[i + 1], data[i + 2]) = ((byte)c.R8, (byte)c.G8, (byte)c.B8);
            }
            // A new texture is built from the edited bytes, and the source texture is left
            // untouched.
            return ImageTexture.CreateFromImage(Image.CreateFromData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, data));
        }

        // ----- the run -----

        /// <summary>Base pace, a surge, then the fall-off.</summary>
        private static float Speed(float t) =>
            (260f + 220f * SignatureArt.EaseOut((t - Surge) / 0.35f))
            * (1f - SignatureArt.EaseBoth((t - 2.66f) / 0.3f));

        /// <summary>
        /// Cumulative run distance in stage pixels, one entry per 1/240 s starting at StageFrom;
        /// entry 0 is 0.
        /// </summary>
        private float[] _run = [];

        private void BuildRun()
        {
            // Integrates Speed with the midpoint rule over 565 steps of 1/240 s, about 2.35 s of
            // running. Speed is a 260 px/s base pace with up to 220 px/s added after Surge, all
            // scaled toward zero from 2.66 s onward.
            const float dt = 1f / 240f;
            const int n = 565;
            _run = new float[n + 1];
            for (int i = 1; i <= n; i++) _run[i] = _run[i - 1] + Speed(StageFrom + (i - 0.5f) * dt) * dt;
            // The gap she has opened reads as a gap even against her own turf.
            _post = _run[_run.Length - 1] + 232f;
            // The first frame she reaches the post line.
            for (float t = ExitFrom; t < FullSeconds; t += 1f / 240f)
            {
                // Scans at 240 Hz from ExitFrom for the first moment her frame-0 right edge, in
                // run coordinates, reaches the post set 232 px past the final run distance; that
                // moment becomes the photo time.
                if (Run(t) + RacerX(t) + Sprite.Bounds(0).End.X >= _post) { _photoAt = t; return; }
            }
        }

        /// <summary>
        /// Reads the run table at any time by linear interpolation.
        /// </summary>
        private float Run(float t)
        {
            // Time is turned into a fractional table index and clamped, so Run is 0 before
            // StageFrom and holds the final distance once the table runs out.
            float idx = Mathf.Clamp((t - StageFrom) / (1f / 240f), 0f, _run.Length - 1);
            // j is clamped so the last entry interpolates with itself rather than reading past the
            // end.
            int i = (int)idx, j = Math.Min(_run.Length - 1, i + 1);
            return Mathf.Lerp(_run[i], _run[j], idx - i);
        }

        /// <summary>Her place on screen: eases forward, then accelerates out of frame.</summary>
        private static float RacerX(float t) =>
            Mathf.Round(40f + 64f * SignatureArt.EaseBoth((t - StageFrom) / 0.60f)
                    + 900f * Mathf.Pow(Mathf.Clamp((t - ExitFrom) / 0.40f, 0f, 1f), 2f));

        /// <summary>
        /// The finishing post's x in run coordinates; on screen it sits at o.X + _post - run.
        /// </summary>
        private float _post;

        /// <summary>One hop per stride, loop-exact.</summary>
        private static float Bob(float t, float height) =>
            Mathf.Round(height * Mathf.Abs(Mathf.Sin(Mathf.Pi * t / Stride)));

        /// <summary>
        /// Animation frame for time t at this species' frame rate.
        /// </summary>
        private int Frame(float t) => SignatureArt.Step(t, _look.Fps);

        /// <summary>
        /// Converts native pixels into close-view cells at 8 cells per Texel: Texel 8 is 1:1, Texel
        /// 10 turns 160 into 128.
        /// </summary>
        private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
        /// <summary>
        /// A close-view point offset from the centred origin _c0.
        /// </summary>
        private Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

        // ----- bakes -----

        private Vector2I _v1, _o2;
        /// <summary>
        /// Stage size: the given cells plus four in each direction.
        /// </summary>
        private int _width2, _height2;

        // ----- close view -----

        private Vector2 _c0;
        /// <summary>
        /// The baked close-view strip, one repeat wider than the view so any scroll offset yields a
        /// full row.
        /// </summary>
        private ImageTexture _close1;

        /// <inheritdoc />
        public override void Bake(Vector2I cells)
        {
            // The close view is two cells larger than _v1 on each axis, hence the +2 used
            // throughout.
            _v1 = CloseCells(cells);
            // Centres a 160 by 90 native-pixel design area within the close view, rounding the
            // margin down.
            _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160f)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90f)) / 2f));
            _o2 = LayoutAt(cells);
            _width2 = cells.X + 4;
            _height2 = cells.Y + 4;
            // Both bakes read the sizes set above, so they must come last; BakeStage also needs
            // _o2.
            BakeClose();
            BakeStage();
        }

        /// <summary>
        /// A 4x4 ordered-dither threshold table holding each value 0–15 once.
        /// </summary>
        private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

        /// <summary>
        /// True where k*16 exceeds the cell's threshold; k = 0.4 gives 6.4, so 7 of every 16 cells
        /// pass. Only the low two bits of x and y are used, so the pattern repeats every 4 pixels.
        /// </summary>
        private static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];

        /// <summary>The strip row at close-view height <paramref name="y"/>.</summary>
        private int Row(float y) => (int)Close(0f, y).Y;

        /// <summary>A self-tiling strip of roof, crowd, lawn, rail and turf, one tile wider than the view.</summary>
        private void BakeClose()
        {
            // The strip's repeat width: 256 native px in close cells.
            int frame = Close(256f);
            int w = _v1.X + 2 + frame, h = _v1.Y + 2;
            var b = new SignatureArt.Bake(w, h);
            // Fixed seed, so the crowd layout is the same on every bake.
            var rnd = new Random(3);

            // Sky, roof and the shaded upper tier.
            b.Gradient(0, Row(8f), [Sky0, Sky1, Sky2]);
            // Four design rows of roof, with the top row painted as fascia trim.
            for (int y = Row(8f); y < Row(12f); y++) for (int x = 0; x < w; x++) b.Put(x, y, y < Row(9f) ? Fascia : Roof);
            // Dither density rises from 0 at the top of the tier to 0.6 at its foot, so Shade dots
            // thicken downward over ShadeDeep.
            for (int y = Row(12f); y < Row(36f); y++) for (int x = 0; x < w; x++) b.Put(x, y, Dither(x, y, (float)(y - Row(12f)) / (Row(36f) - Row(12f)) * 0.6f) ? Shade : ShadeDeep);
            // The crowd, packed: runs of skin or kit colour, repeated one tile over.
            for (int y = Row(13f); y < Row(35f); y += 2)
                for (int x = 0; x < frame;)
                {
                    // Each crowd run is 4–14 native px long.
                    int n = rnd.Next(Close(4f), Close(14f) + 1);
                    // About 30% of runs are skin colours and the rest kit colours.
                    var kit = rnd.NextDouble() < 0.3 ? Skin[rnd.Next(Skin.Length)] : Crowd[rnd.Next(Crowd.Length)];
                    // Runs are sunk into the shade by 0.60 at the top row and 0.35 at the bottom,
                    // so the upper tiers read darker.
                    kit = SignatureArt.Mix(kit, Shade, 0.35f + 0.25f * (Row(35f) - y) / (float)(Row(35f) - Row(13f)));
                    // Every pixel is also written one repeat to the right, which makes the strip
                    // tile at exactly frame.
                    for (int i = 0; i < n; i++) { b.Put(x + i, y, kit); b.Put(x + i + frame, y, kit); }
                    // A gap of 0–3 native px separates each run from the next.
                    x += n + rnd.Next(0, Close(3f) + 1);
                }
            // Bunting band, lawn, the rail, and the turf runs.
            for (int y = Row(36f); y < Row(41f); y++) for (int x = 0; x < w; x++) b.Put(x, y, y == Row(36f) ? Fascia : x / Close(24f) % 3 == 0 ? Bunting[(x / Close(24f)) % 4] : Cream);
            // Bunting band: fascia on its first row, then every third 24 px block takes a bunting
            // colour and the rest is cream.
            for (int y = Row(41f); y < Row(47f); y++) for (int x = 0; x < w; x++) b.Put(x, y, Dither(x, y, 0.4f) ? LawnDark : Lawn);
            for (int y = Row(47f); y < Row(49f); y++) for (int x = 0; x < w; x++) b.Put(x, y, y == Row(47f) ? Rail : RailShade);
            // Turf below the rail in diagonal stripes: every two rows down shift the stripe by one
            // pixel, and stripes alternate every 20 native px.
            for (int y = Row(49f); y < h; y++) for (int x = 0; x < w; x++)
            {
                bool dark = (x + (y - Row(49f)) / 2) / Close(20f) % 2 == 0;
                b.Put(x, y, dark ? TurfA : TurfB);
            }
            _close1 = b.Texture();
        }

        /// <summary>One floor height over speed, so the near rail, the crowd and the live turf can never be different speeds.</summary>
        private float CloseRun(float y, float run)
        {
            // Fraction of the 90-row design height below the close origin, 0 at the top and 1 at
            // the bottom.
            float height = (y - Close(0f, 0f).Y) / Close(90f);
            // Scroll factor rises from 0.35 at the top to 0.55 at 40% down, then more steeply to
            // 1.09 at the bottom. The two pieces meet at 0.55, so neighbouring rows never jump.
            return height < 0.4f ? run * (0.35f + 0.50f * height) : run * (0.55f + 0.90f * (height - 0.4f));
        }

        private void BakeStage()
        {
            // The stage layout origin; all the row constants are offsets from its y.
            var o = _o2;
            // The sky is 400 px wider than the stage because PaintStage scrolls it mod 400.
            var b = new SignatureArt.Bake(_width2 + 400, o.Y + StandFoot); // the sky scrolls over 400 px
            b.Gradient(0, o.Y + 14, [Sky0, Sky1]);
            // Below the gradient the sky is filled flat with Sky1 down to the foot of the stands.
            for (int y = o.Y + 14; y < b.Height; y++) for (int x = 0; x < b.Width; x++) b.Put(x, y, Sky1);
            _sky2 = b.Texture();

            // Stands in 160 px tiles: roof with flags, bunting, two shaded tiers of seated fans, columns, a banner wall,
            // lawn, a few fans at the far rail, and the rail with its posts.
            int tile = _width2 + StandTile;
            // 74 rows tall, the same height PaintStage draws; the extra 160 px of width covers any
            // scroll offset.
            var d = new SignatureArt.Bake(tile, StandFoot + 14);
            var waving = new List<(Vector2I at, Color tint)>();
            for (int t = 0; t * StandTile < tile; t++)
            {
                int x0 = t * StandTile;
                // Reseeding per tile makes every 160 px tile identical, so the stand offset can
                // wrap mod 160 without a seam.
                var rnd = new Random(5);
                for (int x = x0; x < x0 + StandTile; x++)
                {
                    for (int y = 10; y < 18; y++) d.Put(x, y, y < 12 ? RoofDark : Roof);
                    d.Put(x, 18, Fascia); d.Put(x, 19, Fascia);
                }
                // Small roof flags every 32 px, with their middle two pixels raised one row.
                for (int fx = x0 + 4; fx < x0 + StandTile; fx += 32)
                    for (int i = 0; i < 4; i++) d.Put(fx + i, 9 - (i is 1 or 2 ? 1 : 0), RoofDark);
                // Twenty 8 px bunting pennants fill the 160 px tile; each is an inverted triangle
                // 7, 5 and 3 px wide.
                for (int i = 0; i < 20; i++)
                {
                    int fx = x0 + i * 8;
                    var col = Bunting[i % 4];
                    for (int k = 0; k < 3; k++) for (int j = k; j < 7 - k; j++) d.Put(fx + j, 20 + k, col);
                }
                // Shaded back wall of the tiers, denser Shade toward the bottom.
                for (int y = 20; y < 50; y++) for (int x = x0; x < x0 + StandTile; x++) d.Put(x, y, Dither(x, y, (y - 20) / 40f) ? Shade : ShadeDeep);
                // Eight rows of seated fans: a face above two kit pixels.
                for (int row = 0; row < 8; row++)
                {
                    int y = 24 + row * 4;
                    // Fans step 2–3 px apart, starting at an offset of 0 or 1.
                    for (int x = x0 + rnd.Next(0, 2); x < x0 + StandTile; x += 2 + rnd.Next(0, 2))
                    {
                        // About 8% of seats are left empty.
                        if (rnd.NextDouble() < 0.08) continue;
                        // Front rows sink less into the shade: 0.45 for row 0, down 0.04 per row.
                        var kit = SignatureArt.Mix(Crowd[rnd.Next(Crowd.Length)], Shade, 0.45f - row * 0.04f);
                        var face = SignatureArt.Mix(Skin[rnd.Next(Skin.Length)], Shade, 0.40f - row * 0.04f);
                        d.Put(x, y, face); d.Put(x, y + 1, kit); d.Put(x, y + 2, kit);
                        // The tint is drawn on every tile so each tile consumes the same random
                        // numbers and stays identical; only tile 0 records wavers, with
                        // tile-relative positions.
                        if (rnd.NextDouble() < 0.12) { var tint = SignatureArt.Mix(Skin[rnd.Next(Skin.Length)], Shade, 0.3f); if (t == 0) waving.Add((new Vector2I(x - x0, y - 1), tint)); }
                    }
                }
                // Columns every 52 px, each with a one-pixel cream shadow on its right.
                for (int x = x0 + 18; x < x0 + StandTile; x += 52) for (int y = 20; y < 52; y++) { d.Put(x, y, Column); d.Put(x + 1, y, CreamDark); }
                // Banner wall from row 50 to the stand foot: fascia top row, cream body and darker
                // cream on the last two rows.
                for (int y = 50; y < StandFoot; y++) for (int x = x0; x < x0 + StandTile; x++) d.Put(x, y, y == 50 ? Fascia : y > 57 ? CreamDark : Cream);
                for (int x = x0 + 6; x < x0 + StandTile; x += 40)
                    for (int y = 52; y < 57; y++) for (int i = 0; i < 22; i++) d.Put(x + i, y, y is 52 or 56 ? Fascia : Bunting[((x / 40) + 2) % 4]);
                for (int y = StandFoot; y < FarRail + 2; y++) for (int x = x0; x < x0 + StandTile; x++) d.Put(x, y, Dither(x, y, 0.35f) ? LawnDark : Lawn);
                // A loose line of standing fans against the far rail: one skin pixel above four
                // kit pixels.
                for (int x = x0 + rnd.Next(0, 4); x < x0 + StandTile; x += 3 + rnd.Next(0, 5)) { var kit = Crowd[rnd.Next(Crowd.Length)]; d.Put(x, FarRail - 8, Skin[rnd.Next(Skin.Length)]); for (int y = FarRail - 7; y < FarRail - 3; y++) d.Put(x, y, kit); }
                for (int x = x0; x < x0 + StandTile; x++) { d.Put(x, FarRail - 3, Rail); d.Put(x, FarRail - 2, RailShade); }
                // Posts every 20 px.
                for (int x = x0 + 2; x < x0 + StandTile; x += 20) for (int y = FarRail - 3; y < FarRail + 2; y++) d.Put(x, y, y == FarRail - 3 ? Rail : RailShade);
            }
            _stand2 = d.Texture();
            // Wavers are kept as tile-relative points and later repeated every 160 px in
            // PaintStage.
            _wavers = [.. waving];

            // The turf, darker toward the near side.
            int tw2 = _width2 + TurfTile;
            // Turf texture row 0 is stage row StandFoot + 12, which equals FarRail; the height
            // reaches the stage bottom plus two spare rows.
            int h = _height2 - o.Y - StandFoot - 12 + 2;
            var t2 = new SignatureArt.Bake(tw2, Math.Max(1, h));
            for (int ry = 0; ry < t2.Height; ry++)
                for (int x = 0; x < tw2; x++)
                {
                    int y = ry + StandFoot + 12;
                    // Diagonal 32 px stripes: every two rows down shift the stripe one pixel, and
                    // the mod 64 keeps the period equal to TurfTile.
                    bool dark = Mathf.PosMod(x + (y - FarRail) / 2, TurfTile) < 32;
                    var col = dark ? TurfA : TurfB;
                    // Past the near rail the light stripe becomes TurfDark and the dark stripe a
                    // mid-dark mix.
                    if (y > NearRail + 4) col = dark ? SignatureArt.Mix(TurfA, TurfDark, 0.5f) : TurfDark;
                    // The hash depends only on position, so the hoofprints sit in fixed places and
                    // scroll with the turf.
                    if (SpeedFx.Hash(x * 13 + 7, y * 5) > 0.93f) col = SignatureArt.Mix(col, TurfDark, 0.5f); // scattered hoofprints
                    t2.Put(x, ry, col);
                }
            _turf2 = t2.Texture();

            // The hedge's top row, a few rows below the near rail.
            _hedgeTop = o.Y + NearRail + 9; // the top of the hedge wall
            int hw2 = _width2 + HedgeTile;
            int hh = Math.Max(1, _height2 - _hedgeTop);
            var hb = new SignatureArt.Bake(hw2, hh);
            for (int t = 0; t * HedgeTile < hw2; t++)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen bumps 6 px apart fill each 96 px tile.
                    int cx = t * HedgeTile + i * 6 + 3;
                    int cy = 5 + (int)(3f * Mathf.Sin(i * 1.9f));
                    // Radius is 5, 6 or 7 from (i*7) mod 3.
                    int r = 5 + i * 7 % 3;
                    // The dark oval reaches 20 px lower than the light one, forming the hedge's
                    // shaded body under each rounded top.
                    hb.Oval(cx - r, cy - r + 1, cx + r, cy + r + 20, HedgeDark);
                    hb.Oval(cx - r + 1, cy - r + 1, cx + r - 2, cy + r - 2, Hedge);
                }
            }
            // Specks in the bunting colours along the top of the hedge.
            for (int t = 0; t * HedgeTile < hw2; t++)
            {
                // Reseeded per tile so the specks repeat every HedgeTile and the hedge scroll
                // stays seamless.
                var r3 = new Random(23);
                for (int i = 0; i < 32; i++)
                {
                    int x = t * HedgeTile + r3.Next(0, HedgeTile), y = r3.Next(2, 14);
                    var col = Bunting[r3.Next(Bunting.Length)];
                    hb.Put(x, y, col);
                    if (r3.NextDouble() < 0.5) hb.Put(x + 1, y, col);
                }
            }
            _hedge2 = hb.Texture();

            // Sepia copies are baked once here so the photo frame swaps textures instead of
            // recolouring every frame.
            _hedgeSepia = Toned(_hedge2, Sepia);
            _skySepia = Toned(_sky2, Sepia);
            _standSepia = Toned(_stand2, Sepia);
            _turfSepia = Toned(_turf2, Sepia);
        }

        /// <summary>A tapered, waving ribbon: one polygon per ramp colour, each shorter and narrower than the last.</summary>
        private static void Streamer(PixelPen pen, Vector2 root, float length, float width, float lift, float wave, float phase, Color[] ramp)
        {
            // Anything shorter than 2 px is not drawn.
            if (length < 2f) return;
            const int seg = 16;
            // 17 points along each edge: forward along one side, back along the other, giving one
            // closed outline.
            Span<Vector2> pts = stackalloc Vector2[(seg + 1) * 2];
            // Each later layer is shorter and narrower, so the darkest ramp colour is the outer
            // flame and the brighter ones stack on top toward the root.
            ReadOnlySpan<(float len, float w)> layer = stackalloc (float len, float w)[] { (1f, 1f), (0.86f, 0.74f), (0.62f, 0.46f), (0.32f, 0.20f) };
            // At most four layers, fewer if the ramp is shorter.
            for (int layerIx = 0; layerIx < ramp.Length && layerIx < layer.Length; layerIx++)
            {
                float len = length * layer[layerIx].len;
                float w = Math.Max(1f, width * layer[layerIx].w);
                Vector2 At(int i, int side)
                {
                    float tt = i / (float)seg;
                    // Width swells from about 59% of full at the root to full by 18% of the
                    // length, then narrows to zero at the tip.
                    float taper = w / 2f * Mathf.Sin(Mathf.Min(1f, (tt + 0.12f) / 0.3f) * Mathf.Pi / 2f) * Mathf.Pow(1f - tt, 0.75f);
                    // A ±25% ripple along the length, offset between the two sides by the side
                    // sign.
                    taper *= 1f + 0.25f * Mathf.Sin(phase * 1.3f + tt * 11f + side);
                    // Lift bends the ribbon upward with the square of the distance along it; the
                    // wave grows toward the tip.
                    float sway = (root.Y - lift * tt * tt) + wave * Mathf.Sin(phase + tt * 7.5f) * tt;
                    // The ribbon runs leftward from the root, trailing behind a racer facing
                    // right.
                    return new Vector2(root.X + 1f - len * tt, sway + side * taper);
                }
                int n = 0;
                for (int i = 0; i <= seg; i++) pts[n++] = At(i, -1);
                for (int i = seg; i >= 0; i--) pts[n++] = At(i, 1);
                pen.Polygon(pts[..n], ramp[layerIx]);
            }
        }

        /// <summary>The tail and the mane as streamers, each flickering on its own phase.</summary>
        private void Mane(PixelPen pen, int frame, Vector2 at, float k, float scale, float t, Color[] ramp)
        {
            // The frame index wraps on the mane array's length, and Math.Max avoids a modulo of
            // zero when no mane was found.
            int f = Mathf.PosMod(frame, Math.Max(1, _mane.Length));
            float flame = _look.Flare * scale;
            // The tail streamer roots 2 px inside the tail rect's left edge at 45% of its height.
            if (_tail.Length > 0 && _tail[f] is Rect2 tr)
            {
                Vector2 root = at + new Vector2(tr.Position.X + 2f, tr.Position.Y + tr.Size.Y * 0.45f);
                // Negative lift makes the tail sag downward with the square of its length.
                Streamer(pen, root, (8f + 46f * k) * flame * SignatureArt.Flicker(5, t, 0.15f), (6f + 4f * k) * flame, -3f * k * flame, 2f * flame, t * 22f, ramp);
            }
            // Without a mane rect for this frame, only the tail is drawn.
            if (_mane.Length == 0 || _mane[f] is not Rect2 mr) return;
            // Four streamers along the mane, drawn back to front.
            ReadOnlySpan<(float back, float rootY, float len, float w)> parallels = stackalloc (float back, float rootY, float len, float w)[]
            {
                (0.22f, 0.04f, 1.00f, 1.00f),
                (0.45f, 0.08f, 0.92f, 0.95f),
                (0.70f, 0.25f, 0.85f, 0.90f),
                (0.92f, 0.45f, 0.75f, 0.80f),
            };
            // Drawn from index 3 down to 0: the rearmost streamer first, the front one last and on
            // top.
            for (int layerIx = parallels.Length - 1; layerIx >= 0; layerIx--)
            {
                var a = parallels[layerIx];
                // Roots sit 22% to 92% of the mane width back from its right edge and 4% to 45%
                // down its height.
                Vector2 root = at + new Vector2(mr.End.X - mr.Size.X * a.back, mr.Position.Y + mr.Size.Y * a.rootY);
                float len = (10f + 58f * k) * a.len * flame * SignatureArt.Flicker(layerIx + 1, t, 0.22f);
                // Lift shrinks by 20% per layer, so the rear streamers flatten out; each layer
                // gets its own wave phase, 1.7 apart.
                Streamer(pen, root, len, (6f + 5f * k) * a.w * flame, (4f + 10f * k) * flame * (1f - Stride * layerIx), (1.5f + 2f * k) * flame, t * 20f + layerIx * 1.7f, ramp);
            }
        }

        /// <summary>A short sideways shake as the mane catches.</summary>
        public override Vector2I CloseView(float t)
        {
            // Outside 0.46–0.56 s the view keeps its fixed one-cell offset.
            if (t < Blaze || t >= 0.56f) return new Vector2I(1, 1);
            // Alternates left and right of that offset on each 30 Hz step.
            return new Vector2I(1 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 1);
        }

        /// <inheritdoc />
        public override void PaintClose(CanvasItem c, float t)
        {
            var pen = Pen(c);
            // Base speed for the speed lines: 70 rising by 190 over the half second after Blaze.
            float finish = 70f + 190f * SignatureArt.EaseIn((t - Blaze) / 0.50f);
            // Each row of the strip scrolls at its own floor height's rate.
            float FarRun(float rt) => 70f * rt + 190f * Mathf.Max(0f, rt - Blaze) * Mathf.Max(0f, rt - Blaze) / (0.55f + 0.95f);
            // frame equals the strip's repeat width, so wrapping offsets mod frame matches the
            // bake.
            int w = _v1.X + 2, frame = Close(256f);
            for (int y = 0; y < _v1.Y + 2; y++)
            {
                // Each row samples the strip at its own offset: far distance times the row's
                // CloseRun factor, rounded to whole cells and wrapped.
                float offset = Mathf.PosMod(Mathf.Round(CloseRun(y, FarRun(t))), frame);
                c.DrawTextureRectRegion(_close1, new Rect2(0, y, w, 1), new Rect2(offset, y, w, 1));
            }
            int frame2 = Frame(t);
            float snug = SignatureArt.EaseOut((t - Blaze) / 0.55f);
            // The hop rises from 2 to 3 native px once the mane is lit.
            float bob = Bob(t, Close(snug > 0f ? 3 : 2));
            // CloseAt is the sprite's top-left in native pixels; the bob lifts it.
            var pos = Close(_look.CloseAt.X, _look.CloseAt.Y) + new Vector2(0f, -bob);
            float tilt = 0f;
            // The stumble as a shove-and-tilt recovery, not a teleport.
            if (_look.Stumbles && t is >= 0.27f and < 0.42f)
            {
                // u goes 0 → 1 → 0 over the 0.15 s stumble, so she dips and tilts and then
                // recovers smoothly.
                float u = Mathf.Sin((t - 0.27f) / 0.15f * Mathf.Pi);
                pos.Y += Mathf.Round(Close(4f) * u);
                tilt = 0.12f * u;
            }
            var box2 = Sprite.Bounds(frame2);
            // The rotation pivot is the bottom centre of the frame's bounds, between the hooves.
            var hind = pos + new Vector2(box2.GetCenter().X, box2.End.Y);

            if (_mane.Length > 0 && _mane[Mathf.PosMod(frame2, _mane.Length)] is Rect2 r0)
            {
                int spark0 = SignatureArt.Step(t - Blaze, 12f);
                // Three fire-sheet frames, 40 to 42, play at 12 Hz from Blaze, placed 30% across
                // and 40% down the mane rect.
                if (t >= Blaze && spark0 < 3) _fire.Draw(c, 40 + spark0, (pos + new Vector2(r0.Position.X + r0.Size.X * 0.30f, r0.Position.Y + r0.Size.Y * 0.40f)).Floor(), 48);
            }
            // The mane is drawn before the sprite so the body covers the streamer roots.
            if (snug > 0f) Mane(pen, frame2, pos, snug, 1f, t, _ramp);
            Sprite.DrawTurned(c, frame2, pos, Colors.White, tilt, hind);
            // An additive white copy whose alpha falls from 0.5 to 0 over the 0.1 s after Blaze.
            if (t >= Blaze && t < 0.56f) Sprite.DrawTurned(c, frame2, pos, new Color(1f, 1f, 1f, Bright(0.5f * (1f - (t - Blaze) / 0.1f))), tilt, hind, additive: true);

            // The rail and its posts, scrolling ahead of the far turf.
            float rw = FarRun(t) * 1.9f;
            // The rail sits at design row 66, is drawn after the racer and covers whatever of her
            // overlaps it.
            float postY = Close(0f, 66f).Y;
            c.DrawRect(new Rect2(0, postY, w, Close(4f)), Rail);
            c.DrawRect(new Rect2(0, postY + Close(4f), w, Math.Max(1, Close(1f))), RailShade);
            int every = Close(70f);
            // Posts start one partial spacing left of the view so they enter from the edge as the
            // rail scrolls.
            for (float x = -Mathf.PosMod(rw, every); x < w; x += every)
            {
                c.DrawRect(new Rect2(Mathf.Round(x), postY, Close(4f), _v1.Y + 2 - postY), Rail);
            }
            // The near turf covers the post feet; the loop below redraws the post shafts in shade
            // on top of it.
            c.DrawRect(new Rect2(0, postY + Close(10f), w, _v1.Y + 2 - postY - Close(10f)), TurfDark); // the near turf
            for (float x = -Mathf.PosMod(rw, every); x < w; x += every)
                c.DrawRect(new Rect2(Mathf.Round(x), postY + Close(10f), Close(4f), _v1.Y + 2 - postY - Close(10f)), RailShade);

            if (snug > 0f)
            {
                // Speed lines across the picture.
                for (int i = 0; i < 18f * snug; i++)
                {
                    // Hashed per index, so each line keeps its row and only slides; all rows lie
                    // above the rail.
                    float y = Mathf.Floor(SpeedFx.Hash(i, 3) * (postY - 2));
                    // Lines move left at three times finish and wrap over 1.5 view widths,
                    // starting a quarter-width off the left edge.
                    float x = Mathf.PosMod(SpeedFx.Hash(i, 4) * w * 2f - finish * 3f * t, w * 1.5f) - w * 0.25f;
                    c.DrawRect(new Rect2(Mathf.Floor(x), y, Close(10f + 14f * SpeedFx.Hash(i, 5)), 1f), Colors.White with { A = 0.70f });
                }
                // Embers streaming back from her body.
                for (int i = 0; i < 26f * snug; i++)
                {
                    // Each ember loops its life from 0 to 1 at 1.6 cycles per second,
                    // phase-shifted per index.
                    float life = Mathf.PosMod(t * 1.6f + SpeedFx.Hash(i, 8), 1f);
                    // Embers start 40% back from her right edge and Stride (0.2) of her height
                    // down, then drift up to 150 native px back and 20 up, with ±12 px of jitter.
                    var hoof = pos + new Vector2(box2.End.X - box2.Size.X * 0.4f, box2.Position.Y + box2.Size.Y * Stride)
                        + new Vector2(-life * Close(150f), -life * Close(20f) + Close(12f) * (SpeedFx.Hash(i, 9) - 0.5f) * 2f);
                    // One ember in five is skipped per 12 Hz step, which makes them flicker. Young
                    // embers are 2 px, and colours come from ramp stops 1–3.
                    if ((SignatureArt.Step(t, 12f) + i) % 5 != 0) c.DrawRect(new Rect2(hoof.Floor(), Vector2.One * (life < 0.3f ? 2f : 1f)), _ramp[Math.Min(_ramp.Length - 1, 1 + i % 3)]);
                }
            }
        }

        // ----- stage -----

        private ImageTexture _sky2, _stand2, _turf2, _hedge2, _skySepia, _standSepia, _turfSepia, _hedgeSepia;
        /// <summary>
        /// Tile-relative waving-fan points recorded from stand tile 0, with their tint.
        /// </summary>
        private (Vector2I at, Color tint)[] _wavers = [];
        /// <summary>
        /// The hedge's top row on the stage, set in BakeStage.
        /// </summary>
        private int _hedgeTop;

        /// <summary>
        /// Per-species tuning read by Load, the paint methods and the hind-leg timing.
        /// </summary>
        private sealed record Look(
            int Texel,          // mane-length rule, native px
            Vector2 CloseAt,    // sprite top-left in the close view
            float Fps,
            float Flare,        // flame size multiplier
            Vector2I[] FlameAt, // flame colour samples on the sprite, mirrored
            Rect2I Mane,
            Rect2I Tail,
            bool Stumbles);     // cadence stumble at ~0.27s

        /// <summary>
        /// Keyed by the Species string; any other key makes Load return false.
        /// </summary>
        private static readonly Dictionary<string, Look> Looks = new()
        {
            ["ponyta"] = new Look(10, new Vector2(34, 10), 12f, 0.7f,
                [new(23, 8), new(18, 9), new(8, 9), new(7, 6)], new Rect2I(0, 0, 29, 27), new Rect2I(29, 10, 28, 22), true),
            ["rapidash"] = new Look(8, new Vector2(36, 4), 14f, 1.0f,
                [new(43, 18), new(18, 3), new(12, 5), new(12, 2)], new Rect2I(0, 0, 44, 20), new Rect2I(28, 19, 46, 21), false),
        };

        // One sky for the whole run: blue at the zenith, near cream at the crowd line.
        private static readonly Color Sky0 = SignatureArt.Rgb(84, 142, 220), Sky1 = SignatureArt.Rgb(140, 190, 238), Sky2 = SignatureArt.Rgb(196, 226, 248);
        /// <summary>
        /// Palette shared by both bakes and the painters; colours painted straight onto the stage
        /// pass through T so they turn sepia in the photo.
        /// </summary>
        private static readonly Color Roof = SignatureArt.Rgb(46, 98, 76), RoofDark = SignatureArt.Rgb(30, 70, 56);
        private static readonly Color Fascia = SignatureArt.Rgb(244, 242, 232), Shade = SignatureArt.Rgb(58, 52, 64), ShadeDeep = SignatureArt.Rgb(40, 36, 48);
        private static readonly Color Cream = SignatureArt.Rgb(238, 230, 210), CreamDark = SignatureArt.Rgb(204, 192, 168);
        private static readonly Color Column = SignatureArt.Rgb(222, 214, 196);
        private static readonly Color Lawn = SignatureArt.Rgb(104, 176, 76), LawnDark = SignatureArt.Rgb(86, 152, 64);
        private static readonly Color Rail = SignatureArt.Rgb(250, 250, 246), RailShade = SignatureArt.Rgb(184, 192, 196);
        private static readonly Color TurfA = SignatureArt.Rgb(92, 170, 68), TurfB = SignatureArt.Rgb(118, 190, 84), TurfDark = SignatureArt.Rgb(70, 140, 56);
        private static readonly Color Earth = SignatureArt.Rgb(140, 104, 70);
        // Crowd kit colours.
        private static readonly Color[] Crowd =
        [
            SignatureArt.Rgb(230, 84, 76), SignatureArt.Rgb(250, 212, 92), SignatureArt.Rgb(84, 136, 224),
            SignatureArt.Rgb(246, 246, 240), SignatureArt.Rgb(116, 200, 120), SignatureArt.Rgb(240, 148, 190),
            SignatureArt.Rgb(70, 64, 92), SignatureArt.Rgb(250, 168, 84), SignatureArt.Rgb(150, 110, 210),
        ];
        private static readonly Color[] Skin = [SignatureArt.Rgb(250, 214, 172), SignatureArt.Rgb(214, 160, 116), SignatureArt.Rgb(160, 110, 78)];
        private static readonly Color[] Bunting = [SignatureArt.Rgb(230, 70, 70), SignatureArt.Rgb(250, 220, 90), SignatureArt.Rgb(70, 130, 230), SignatureArt.Rgb(250, 250, 250)];
        /// <summary>
        /// Red centre of the post's round sign, also used for the photo's post line.
        /// </summary>
        private static readonly Color PostRed = SignatureArt.Rgb(214, 40, 44);
        private static readonly Color Hedge = SignatureArt.Rgb(52, 124, 60), HedgeDark = SignatureArt.Rgb(34, 92, 48);

        /// <summary>How long ago her hind legs passed <paramref name="spot"/>, or -1 if they have not yet.</summary>
        private float Age(float spot, float t)
        {
            // Her hind legs sit that far behind the run's body anchor.
            float Hind(float u) => Run(u) + RacerX(u) + Sprite.Bounds(0).Position.X + Sprite.Bounds(0).Size.X * 0.30f;
            // Searches the window from StageFrom to t for the moment her hind legs reached spot.
            float lo = StageFrom, hi = t;
            // Not reached yet at t.
            if (Hind(hi) < spot) return -1f;
            // Already past at StageFrom: ages from the start, with the extra distance converted at
            // 300 px/s.
            if (Hind(lo) >= spot) return (t - lo) + (Hind(lo) - spot) / 300f;
            // Eighteen halvings narrow the crossing to the window length divided by 2^18. This
            // relies on Hind rising with time, which holds while Run and RacerX rise.
            for (int i = 0; i < 18; i++) { float u = (lo + hi) / 2f; if (Hind(u) < spot) lo = u; else hi = u; }
            // hi is the earliest tested time with the legs at or past spot.
            return t - hi;
        }

        /// <inheritdoc />
        public override Vector2I StageView(float t)
        {
            // No shake before Surge, from 1.5 s on, or once the photo has frozen the stage.
            if (t < Surge || t >= 1.5f || t >= _photoAt) return Vector2I.Zero;
            // A vertical shake as she hits her pace.
            return new Vector2I(0, Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1));
        }

        /// <summary>A flash at the photo finish, fading out.</summary>
        public override float Flash(float t) => t < _photoAt || t >= _photoAt + CloseFrom ? 0f : Bright(0.85f * (1f - (t - _photoAt) / CloseFrom));

        /// <inheritdoc />
        public override void PaintStage(CanvasItem c, float t)
        {
            // From the photo time on, t is pinned to that moment, so every layer freezes and T()
            // returns sepia.
            _tone = t >= _photoAt;
            if (_tone) t = _photoAt;
            var o = _o2;
            float run = Run(t);
            var pen = Pen(c);
            // Sky and stands, each scrolling at its own rate.
            c.DrawTextureRectRegion(_tone ? _skySepia : _sky2, new Rect2(0, 0, _width2, o.Y + StandFoot), new Rect2(Mathf.Round(run * 0.04f) % 400f, 0, _width2, o.Y + StandFoot));
            // The stands scroll at 45% of the run and wrap at the 160 px stand tile.
            float standOff = Mathf.PosMod(Mathf.Round(run * 0.45f), 160f);
            c.DrawTextureRectRegion(_tone ? _standSepia : _stand2, new Rect2(0, o.Y, _width2, 74), new Rect2(standOff, 0, _width2, 74));

            float snug = SignatureArt.EaseOut((t - Surge) / 0.50f);

            // Waving fans as ticking pixels; more of them join as she surges.
            for (int i = 0; i < _wavers.Length; i++)
            {
                // Each fan has a hashed threshold; more pass as snug rises from 0 to 1.
                if (SpeedFx.Hash(i, 77) > 0.35f + 0.65f * snug) continue;
                var (at, tint) = _wavers[i];
                // Repeats the fan every 160 px from its tile-0 spot, matching the stand offset.
                for (float x = at.X - standOff; x < _width2; x += 160f)
                {
                    if (x < -1) continue;
                    // The fan steps between two pixel positions at 8 Hz, alternate fans in
                    // opposite phase.
                    bool up = (SignatureArt.Step(t, 8f) + i) % 2 == 0;
                    c.DrawRect(new Rect2(x + (up ? 0 : 1), o.Y + at.Y - (up ? 1 : 0), 1, 1), T(tint));
                }
            }

            // Turf rows, faster toward the front.
            var turf = _tone ? _turfSepia : _turf2;
            int turfTop = o.Y + StandFoot + 12;
            for (int y = turfTop; y < _height2; y++)
            {
                // Rate is 0.6 at the far rail row and 1.0 at the lane row, 45 rows lower. So the
                // turf under her hooves moves one to one with the run, like the post and the
                // scorch, and rows nearer the viewer move faster.
                float speed = 0.6f + 0.4f * (y - o.Y - FarRail) / 45f;
                float offset = Mathf.PosMod(Mathf.Round(run * speed), TurfTile);
                // Row y reads texture row y - turfTop, matching the bake's row mapping.
                c.DrawTextureRectRegion(turf, new Rect2(0, y, _width2, 1), new Rect2(offset, y - turfTop, _width2, 1));
            }

            // The finishing post.
            float attach = Mathf.Round(o.X + _post - run);
            // Skipped unless the post is within 20 px of the visible width.
            if (attach > -20 && attach < _width2 + 20)
            {
                c.DrawRect(new Rect2(attach - 1, o.Y + 30, 3, 89), T(Rail));
                c.DrawRect(new Rect2(attach + 1, o.Y + 30, 1, 89), T(RailShade));
                pen.Disc(new Vector2(attach + 0.5f, o.Y + 26), 6f, T(Rail));
                pen.Disc(new Vector2(attach + 0.5f, o.Y + 26), 4f, T(PostRed));
                c.DrawRect(new Rect2(attach - 6, o.Y + Lane + 1, 14, 1), T(TurfDark));
            }

            float racerX = RacerX(t);
            // Run coordinates plus screen offset: hook minus run gives her screen x relative to
            // o.X.
            float hook = run + racerX; // her position in run coordinates
            int frame = Frame(t);
            var box = Sprite.Bounds(frame);
            // Flames grow in over 0.35 s from StageFrom to 75% strength, then reach full strength
            // after Surge.
            float flameK = SignatureArt.EaseOut((t - StageFrom) / 0.35f) * (0.75f + 0.25f * SignatureArt.EaseOut((t - Surge) / 0.40f));

            // Scorched lane and flame tongues left where her hind legs passed, smoke rising from the older ones.
            float footX = hook + box.Position.X + box.Size.X * 0.30f, back = Mathf.Round(o.X + footX - run);
            // The scorched strip runs from the left edge up to her hind legs.
            if (back > 0f) c.DrawRect(new Rect2(0, o.Y + Lane, back, 2), T(SignatureArt.Mix(TurfDark, ShadeDeep, 0.5f)));
            // Spots sit on a fixed 7 px grid in run coordinates, starting about 40 px left of the
            // view, so tongues stay put as the scene scrolls.
            for (float x = Mathf.Floor((run - 40) / 7f) * 7f; x < footX; x += 7f)
            {
                float age = Age(x, t);
                // Only spots passed within the last 0.85 s burn.
                if (age < 0 || age > 0.85f) continue;
                float hashX = 0.55f + 0.9f * SpeedFx.Hash((int)x, 3), ax = o.X + x - run;
                // Height climbs to full over the first 0.10 s and falls back to zero at 0.85 s; at
                // age 0.475 it is half of 10 × hashX × Flare.
                float length = (age < 0.10f ? age / 0.10f : 1 - (age - 0.10f) / 0.75f) * 10f * hashX * _look.Flare;
                SignatureArt.Tongue(pen, ax, o.Y + Lane + 1, length * SignatureArt.Flicker((int)x, t, 0.30f), 4f + 3f * hashX * _look.Flare, -2f - 4f * age, 1f, _tone ? _sepiaRamp : _ramp);
                // Smoke rises 30 px/s from spots older than 0.35 s, for the spots whose hash is
                // under 0.4, fading out by 0.85 s.
                if (age > 0.35f && SpeedFx.Hash((int)x, 5) < 0.4f)
                {
                    float rise = (age - 0.35f) * 30f;
                    c.DrawRect(new Rect2(Mathf.Floor(ax - 1 - rise * 0.4f), Mathf.Floor(o.Y + Lane - 8 - rise), 2, 2), T(SignatureArt.Rgb(120, 116, 112)) with { A = 0.6f * (1 - (age - 0.35f) / 0.50f) });
                }
            }

            // Shadow, trailing ghosts, the mane and the racer.
            float bob = Bob(t, 3f);
            // Places the frame's bounds bottom on the lane line, minus the hop.
            var pos = new Vector2(o.X + racerX, o.Y + Lane - box.End.Y - bob);
            var spr = _tone ? _sepia : Sprite;
            c.DrawRect(new Rect2(o.X + racerX + box.Position.X + 6, o.Y + Lane, box.Size.X - 12, 2), T(TurfDark) with { A = 0.6f });
            // A slight forward lean eases in over 0.15 s after ExitFrom.
            float finishB = 0.06f * SignatureArt.EaseIn((t - ExitFrom) / 0.15f);
            var hindB = pos + new Vector2(box.GetCenter().X, box.End.Y);
            float stretch = Mathf.Clamp((t - ExitFrom) / 0.12f, 0f, 1f); // ghosts spread as she sprints off
            // Three fading copies, drawn farthest first, spread up to 78 px behind as she exits;
            // they are left out of the photo.
            for (int i = 3; i >= 1 && stretch > 0f && !_tone; i--)
                spr.DrawTurned(c, frame, pos - new Vector2(i * 26 * stretch, 0), new Color(1, 1, 1, (4 - i) / 7f), finishB, hindB - new Vector2(i * 26 * stretch, 0));
            int spark = SignatureArt.Step(t - Surge, 12f);
            // A second three-frame fire burst at Surge, left out of the photo.
            if (t >= Surge && spark < 3 && !_tone) _fire.Draw(c, 40 + spark, (pos + new Vector2(box.Position.X + box.Size.X * 0.25f, box.GetCenter().Y)).Floor(), 48);
            // The mane grows up to 25% larger as she exits, and uses the sepia ramp in the photo.
            Mane(pen, frame, pos, flameK, 1f + 0.25f * SignatureArt.EaseIn((t - ExitFrom) / 0.20f), t, _tone ? _sepiaRamp : _ramp);
            spr.DrawTurned(c, frame, pos, Colors.White, finishB, hindB);
            // An additive glow over the sprite from StageFrom until 1.13 s.
            if (t >= StageFrom && t < 1.13f) Sprite.DrawTurned(c, frame, pos, new Color(1, 1, 1, Bright(0.5f)), finishB, hindB, additive: true);
            // Sparks kicked off both hooves.
            float spin = Mathf.PosMod(t, Stride) / Stride;
            // Sparks fly only in the first 35% of each stride, from points 28% and 74% across her
            // width on the lane line.
            if (spin < 0.35f && !_tone)
                foreach (float h in new[] { 0.28f, 0.74f })
                {
                    var pebble = new Vector2(pos.X + box.Position.X + box.Size.X * h, o.Y + Lane);
                    for (int i = 0; i < 5; i++)
                    {
                        // The hashes are reseeded on each 30 Hz step, so the sparks re-scatter on
                        // every step.
                        float ang = Mathf.Pi * (StageFrom + 0.35f * SpeedFx.Hash(i, SignatureArt.Step(t, 30f)));
                        float dist = 2f + spin * 22f * (0.5f + SpeedFx.Hash(i + 9, SignatureArt.Step(t, 30f)));
                        var at = pebble + Vector2.FromAngle(ang) * dist;
                        c.DrawRect(new Rect2(at.Floor(), Vector2.One), i % 2 == 0 ? Colors.White : _ramp[2]);
                    }
                }

            // Near rail and its posts, scrolling faster than the turf.
            float pr = run * 1.25f;
            int nr = o.Y + NearRail;
            c.DrawRect(new Rect2(0, nr, _width2, 3), T(Rail));
            c.DrawRect(new Rect2(0, nr + 3, _width2, 1), T(RailShade));
            for (float x = -Mathf.PosMod(Mathf.Round(pr), 56f); x < _width2; x += 56f)
            {
                c.DrawRect(new Rect2(x, nr, 3, 18), T(Rail));
                c.DrawRect(new Rect2(x + 2, nr + 3, 1, 18 - 3), T(RailShade));
            }

            // Hedge wall from its top to the frame bottom.
            float hoff = Mathf.PosMod(Mathf.Round(run * 1.6f), 96);
            c.DrawTextureRectRegion(_tone ? _hedgeSepia : _hedge2, new Rect2(0, _hedgeTop, _width2, _height2 - _hedgeTop), new Rect2(hoff, 0, _width2, _height2 - _hedgeTop));

            // The photo: the post line and a dark band at top and bottom.
            if (_tone)
            {
                // Marks the post line across the full height of the frozen frame.
                c.DrawRect(new Rect2(attach, 0, 1, _height2), Sepia(PostRed) with { A = 0.8f });
                c.DrawRect(new Rect2(0, 0, _width2, 2), Sepia(ShadeDeep));
                c.DrawRect(new Rect2(0, _height2 - 2, _width2, 2), Sepia(ShadeDeep));
            }
            // Reset so T() gives normal colours outside this paint.
            _tone = false;
        }
    }
}
