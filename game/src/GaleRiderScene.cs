using Godot;

namespace TorsaTec.Game
{
    /// <summary>
    /// The gale-rider cutaway for the Pidgey line. In the close-up the bird takes
    /// off from a windmill's cap at dusk, among turning sails, flung straw and
    /// gusts. In the wide strip it flies over a scrolling field and a cloud bank
    /// that parts for it. It finishes with an Aerial Ace, a loop first for the
    /// hovering species, or a Brave Bird for the largest.
    /// </summary>
    public sealed class GaleRiderScene : CutawayScene
    {
        /// <summary>
        /// One species: the texel size of its close-up, its finishing move, its
        /// frame rate, and whether it hovers.
        /// </summary>
        private sealed record Look(int Texel, Way Way, float Fps, bool Hovers);

        private enum Way { Tumble, Loop, Boom }

        private static readonly MoveSheet Whirl = new("PRAS-Gust");
        private static readonly MoveSheet Aura = new("PRAS-BraveBird");

        private static readonly System.Collections.Generic.Dictionary<string, Look> Looks = new()
        {
            ["pidgey"] = new Look(10, Way.Tumble, 14, false),
            ["pidgeotto"] = new Look(6, Way.Loop, 24, true),
            ["pidgeot"] = new Look(8, Way.Boom, 10, false),
        };

        private static readonly Color[] Dusk =
        {
            SignatureArt.Rgb(44, 30, 86), SignatureArt.Rgb(92, 46, 118),
            SignatureArt.Rgb(170, 70, 120), SignatureArt.Rgb(228, 104, 102),
            SignatureArt.Rgb(248, 152, 84), SignatureArt.Rgb(255, 206, 128),
        };

        // Cloud deck palette: mauve bodies, rose-lit underbellies, gold light.
        private static readonly Color CloudBody = SignatureArt.Rgb(122, 64, 118);
        private static readonly Color CloudLit = SignatureArt.Rgb(246, 150, 112);
        private static readonly Color CloudGold = SignatureArt.Rgb(255, 204, 140);
        private static readonly Color Straw = SignatureArt.Rgb(240, 196, 110);
        private static readonly Color Chaff = SignatureArt.Rgb(255, 226, 150);
        private static readonly Color Haze = SignatureArt.Rgb(236, 148, 120);
        private static readonly Color Gleam = SignatureArt.Rgb(255, 236, 190);
        private static readonly Color Spar = SignatureArt.Rgb(56, 26, 34);
        private static readonly Color Cloth = SignatureArt.Rgb(220, 112, 78);
        private static readonly Color ClothLit = SignatureArt.Rgb(250, 160, 100);

        private const float Lift = 0.7f;
        private const float Beat = 1.96f;
        private const float Boom = 2.18f;
        private const float Pass = 230f;
        private const float BankAt = 0.38f;

        // The world repeats every Period units of distance along the route.
        private const int Period = 1400;

        private Look _look;
        private int[] _rowW = System.Array.Empty<int>();
        private float[] _rowS = System.Array.Empty<float>();
        private (Vector2 At, float Speed, float Bob, int Len, Color Colour)[] _chaff = System.Array.Empty<(Vector2, float, float, int, Color)>();
        private (Vector2 From, Vector2 Rush)[] _straw = System.Array.Empty<(Vector2, Vector2)>();
        private (float Y, float C1, float C2, int H)[] _gusts = System.Array.Empty<(float, float, float, int)>();
        private (float Wx, float Z, int Kind)[] _things = System.Array.Empty<(float, float, int)>();
        private (Vector2 At, float R, bool Front)[] _bank = System.Array.Empty<(Vector2, float, bool)>();
        private (float Y, float Amp, float Wiggle, float Phase)[] _ribbons = System.Array.Empty<(float, float, float, float)>();

        /// <summary>Cells of the close-up panel, placed in Bake.</summary>
        private Vector2I _v1;

        private Vector2I _o2;
        private int _width2, _height2, _horizon2, _rows;
        private float _rowsIn;
        private ImageTexture _sky1, _clouds1, _cap1, _sky2, _clouds2, _ground2;
        private SignatureArt.Streaks _rush2;

        protected override bool Load()
        {
            // Loading fails for any species without a Look, or when either move sheet is missing.
            // Everything after this reads _look without a check.
            if (!Looks.TryGetValue(Species, out var look)
                || Whirl.Sheet == null || Aura.Sheet == null)
                return false;
            _look = look;
            return true;
        }

        public override int CloseTexel => _look.Texel;

        // No ally is bright enough to measure an edge against a mauve-to-gold deck.
        public override Color NameEdge => SignatureArt.Rgb(96, 30, 70);

        public override CutawayCue[] Cues => new[]
        {
            CutawayCue.Sound(0.00f, "DUN_Tailwind", 0.55f),
            CutawayCue.Sound(0.30f, "DUN_Silver_Wind", 0.40f),
            CutawayCue.Cry(0.48f, 0.9f),
            CutawayCue.Sound(0.68f, "DUN_Fly", 0.75f),
            CutawayCue.Sound(1.0699999f, "DUN_Defog", 0.45f),
            CutawayCue.Sound(1.80f, "DUN_Stat_Up", 0.50f),
            CutawayCue.Sound(1.94f, "DUN_Roost", 0.50f),
            CutawayCue.Sound(2.16f, _look.Way == Way.Boom ? "DUN_Brave_Bird" : "DUN_Aerial_Ace", 0.9f),
            CutawayCue.Sound(2.93f, "DUN_Tailwind", 0.6f),
        };

        /// <summary>Close-up pixels for a size given in texel-8 units.</summary>
        private int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);

        private int Frame(float t, bool beating = false)
        {
            if (_look.Hovers)
                return SignatureArt.Step(t, beating ? 48f : _look.Fps) % 24;
            return SignatureArt.Step(t, beating ? _look.Fps * 2f : _look.Fps);
        }

        public override void Bake(Vector2I cells)
        {
            _v1 = CloseCells(cells);
            int width = _v1.X + 2, height = _v1.Y + 2;
            int horizon = (int)(height * 0.8f);

            // The close-up sky: dusk above, the sun on the horizon, dark land below.
            var sky = new SignatureArt.Bake(width, height);
            sky.Gradient(0, horizon, Dusk);
            Sun(sky, new Vector2I(Close(28f), horizon + 1), Close(12f));
            sky.Gradient(horizon, height, new[]
            {
                SignatureArt.Rgb(170, 84, 92), SignatureArt.Rgb(110, 52, 72), SignatureArt.Rgb(64, 32, 52),
            });
            for (int x = 0; x < width; x++)
                sky.Put(x, horizon, x < Close(60f) ? Gleam : CloudGold);
            // Fixed seeds give the same layout on every bake, so a re-bake after resizing keeps
            // the scene the same.
            var rand = new System.Random(31);
            for (int x = Close(48f); x < width; x += 3 + rand.Next(9))
            {
                int h = 1 + rand.Next(2);
                sky.Oval(x, horizon - h, x + h + rand.Next(2), horizon, SignatureArt.Rgb(84, 40, 62));
            }
            Mill(sky, new Vector2(width * 0.86f, horizon), 4.8f / _look.Texel, SignatureArt.Rgb(84, 40, 62));
            _sky1 = sky.Texture();

            // Cloud streaks, twice the panel wide so they can scroll.
            var clouds = new SignatureArt.Bake(width * 2, height);
            rand = new System.Random(32);
            for (int i = 0; i < 9; i++)
            {
                int x = rand.Next(width * 2);
                // Math.Max keeps the bound at 1 or more, because Random.Next would throw on a
                // negative bound in a very short panel.
                int y = Close(6f) + rand.Next(System.Math.Max(1, horizon - Close(26f)));
                int len = Close(40 + rand.Next(70));
                int th = System.Math.Max(2, Close(2 + rand.Next(3)));
                Streak(clouds, x, y, len, th);
                // Each streak is drawn again one texture-width to the left, so streaks that cross
                // the right edge wrap round. This makes the doubled texture tile when it scrolls.
                Streak(clouds, x - width * 2, y, len, th);
            }
            _clouds1 = clouds.Texture();

            // The windmill's domed cap the rider stands on, in courses of shingle.
            var cap = new SignatureArt.Bake(width, height);
            int cx = width / 2;
            int ridge = Ridge(height);
            int half = Close(44f);
            var top = new int[width];
            for (int x = 0; x < width; x++)
            {
                float u = (float)(x - cx) / half;
                // The cap's outline is a circle's arc. At u = 0 it sits at the ridge, and as |u|
                // nears 1 it drops to Close(6) below the panel. Columns beyond the half-width get
                // height + 1, so the fill loop below skips them.
                top[x] = System.Math.Abs(u) >= 1f
                    ? height + 1
                    : ridge + (int)System.Math.Round((height + Close(6f) - ridge) * (1d - System.Math.Sqrt(1f - u * u)));
            }
            rand = new System.Random(33);
            var jitter = new int[width];
            for (int x = 0; x < width; x++)
                jitter[x] = rand.Next(3);
            int course = System.Math.Max(2, Close(5f));
            for (int x = 0; x < width; x++)
                for (int y = top[x]; y < height; y++)
                {
                    float u = (float)(x - cx) / half;
                    int row = (y - ridge) / course;
                    int seam = (y - ridge) % course;
                    Color colour = u < -0.35f ? SignatureArt.Rgb(200, 128, 76)
                        : u < 0.2f ? SignatureArt.Rgb(160, 96, 62)
                        : SignatureArt.Rgb(116, 66, 52);
                    // The per-column jitter and the row * 2 term stagger the shingle marks from
                    // course to course, so they do not line up into columns.
                    if ((x + row * 2 + jitter[x]) % 3 == 0)
                        colour = SignatureArt.Mix(colour, SignatureArt.Rgb(70, 36, 36), 0.3f);
                    // Row 0 of each course is a dark seam. Row 1 on the lit left side takes a
                    // straw tint.
                    if (seam == 0)
                        colour = SignatureArt.Mix(colour, SignatureArt.Rgb(60, 30, 34), 0.55f);
                    else if (seam == 1 && u < 0f)
                        colour = SignatureArt.Mix(colour, Straw, 0.35f);
                    cap.Put(x, y, colour);
                }
            for (int x = cx - Close(8f); x <= cx + Close(8f); x++)
            {
                cap.Put(x, ridge - 1, SignatureArt.Rgb(250, 170, 100));
                cap.Put(x, ridge, SignatureArt.Rgb(84, 44, 40));
                cap.Put(x, ridge + 1, SignatureArt.Rgb(60, 30, 34));
            }
            _cap1 = cap.Texture();

            _chaff = new (Vector2, float, float, int, Color)[34];
            rand = new System.Random(34);
            for (int i = 0; i < _chaff.Length; i++)
                _chaff[i] = (new Vector2(rand.Next(width), rand.Next(height)), Close(110 + rand.Next(140)),
                    (float)rand.NextDouble() * 6f, 1 + rand.Next(2),
                    i % 3 == 0 ? Chaff : i % 3 == 1 ? Straw : SignatureArt.Rgb(214, 150, 90));
            _straw = new (Vector2, Vector2)[16];
            for (int i = 0; i < _straw.Length; i++)
                _straw[i] = (new Vector2(rand.Next(-Close(14f), Close(14f)), rand.Next(Close(3f))),
                    new Vector2(Close(60 + rand.Next(120)), -Close(40 + rand.Next(110))));
            _gusts = new (float, float, float, int)[10];
            for (int i = 0; i < _gusts.Length; i++)
                _gusts[i] = (rand.Next(Close(8f), height - Close(10f)), (float)rand.NextDouble(),
                    Close(300 + rand.Next(200)), Close(18 + rand.Next(22)));

            // The wide strip.
            _o2 = LayoutAt(cells);
            _width2 = cells.X + 4;
            _height2 = cells.Y + 4;
            _horizon2 = _o2.Y + 116;
            var sky2 = new SignatureArt.Bake(_width2, _horizon2 + 1);
            sky2.Gradient(0, _horizon2 + 1, Dusk);
            Sun(sky2, new Vector2I(_o2.X + 44, _horizon2 + 2), 11);
            _sky2 = sky2.Texture();

            var clouds2 = new SignatureArt.Bake(_width2 * 2, _horizon2);
            rand = new System.Random(35);
            for (int i = 0; i < 12; i++)
            {
                int x = rand.Next(_width2 * 2);
                int y = _o2.Y + 4 + rand.Next(84);
                int len = 30 + rand.Next(80);
                int th = 2 + rand.Next(3);
                Streak(clouds2, x, y, len, th);
                Streak(clouds2, x - _width2 * 2, y, len, th);
            }
            _clouds2 = clouds2.Texture();

            BakeGround();

            // Roadside things, sorted far to near so the near ones draw on top.
            rand = new System.Random(36);
            var things = new System.Collections.Generic.List<(float Wx, float Z, int Kind)>();
            for (int i = 0; i < 26; i++)
                things.Add((rand.Next(Period), 1.4f + (float)System.Math.Pow(rand.NextDouble(), 1.6) * 14f,
                    i % 7 == 0 ? 2 : i % 5 == 0 ? 1 : 0));
            // The things are sorted by descending Z, so the far ones draw first and the near ones
            // overpaint them.
            things.Sort((a, b) => b.Z.CompareTo(a.Z));
            _things = things.ToArray();

            rand = new System.Random(37);
            _bank = new (Vector2, float, bool)[60];
            for (int i = 0; i < _bank.Length; i++)
            {
                float x = rand.Next(-80, 81);
                // 7396 is 86 squared, and x never exceeds 80 in size, so reach stays positive. At
                // x = 80 it is about 4.6, and at x = 0 it is 34. This gives the bank a rounded top
                // and bottom.
                float reach = 34f * (1f - x * x / 7396f);
                // The lumps spread further upward (-reach) than downward (reach * Lift), which
                // flattens the bank's underside. About a third of the lumps are drawn in front of
                // the rider.
                _bank[i] = (new Vector2(x, rand.Next(-(int)reach - 4, (int)(reach * Lift) + 6)),
                    7 + rand.Next(9), rand.Next(3) == 0);
            }
            _ribbons = new (float, float, float, float)[6];
            for (int i = 0; i < _ribbons.Length; i++)
                _ribbons[i] = (_o2.Y + 24 + i * 15 + rand.Next(6), 4 + rand.Next(7),
                    0.025f + (float)rand.NextDouble() * 0.02f, (float)rand.NextDouble() * 6f);

            _rush2 = new SignatureArt.Streaks(26, new Rect2(0, _o2.Y + 10, _width2, 110), 38, 760f,
                new[] { Colors.White, Gleam, SignatureArt.Rgb(255, 214, 190) }, 10f, 40f);
        }

        /// <summary>The top of the windmill cap in the close-up.</summary>
        private int Ridge(int height) => height - Close(17f);

        /// <summary>The sun as rings of warm light, widest first.</summary>
        private static void Sun(SignatureArt.Bake bake, Vector2I at, int r)
        {
            foreach (var (scale, colour) in new[]
            {
                (2.3f, SignatureArt.Rgb(250, 150, 98)),
                (1.7f, SignatureArt.Rgb(255, 180, 112)),
                (1.3f, SignatureArt.Rgb(255, 214, 150)),
                (1f, SignatureArt.Rgb(255, 244, 206)),
            })
                bake.Oval(at.X - (int)(r * scale), at.Y - (int)(r * scale),
                    at.X + (int)(r * scale), at.Y + (int)(r * scale), colour);
        }

        /// <summary>One cloud streak: gold underside, lit body, mauve top.</summary>
        private static void Streak(SignatureArt.Bake bake, int x, int y, int len, int th)
        {
            bake.Oval(x, y + 1, x + len, y + th + 1, CloudGold);
            bake.Oval(x + 1, y, x + len - 1, y + th, CloudLit);
            bake.Oval(x + 2, y - 1, x + len - 2, y + th - 1, CloudBody);
        }

        /// <summary>A distant windmill silhouette, `k' pixels per unit.</summary>
        private static void Mill(SignatureArt.Bake bake, Vector2 foot, float k, Color colour)
        {
            float height = 20f * k;
            float width = 5f * k;
            bake.Polygon(new[]
            {
                foot + new Vector2(-width, 0), foot + new Vector2(-width * 0.6f, -height),
                foot + new Vector2(width * 0.6f, -height), foot + new Vector2(width, 0),
            }, colour);
            var hub = foot + new Vector2(0, -height - 1);
            for (int i = 0; i < 4; i++)
            {
                var arm = Vector2.FromAngle(0.4f + i * Mathf.Pi / 2f) * 13f * k;
                bake.Line(new[] { hub.Floor(), (hub + arm).Floor() }, colour);
            }
        }

        /// <summary>
        /// The ground, one strip of pixels per screen row below the horizon: each
        /// row is the field patchwork sampled at that row's depth, repeated every
        /// period, so scrolling a row by distance times its scale reads as
        /// perspective.
        /// </summary>
        private void BakeGround()
        {
            _rows = _height2 - _horizon2;
            // _rowsIn is the row count from the horizon down to _o2.Y + 180, where scale reaches
            // 1. Rows below that are nearer than depth 1.
            _rowsIn = _o2.Y + 180 - _horizon2;
            _rowW = new int[_rows];
            _rowS = new float[_rows];
            // The baked strip must be at least _width2 plus the widest row step wide, because
            // PaintStage reads _width2 pixels starting anywhere in [0, step). The widest step is
            // about Period * _rows / _rowsIn, so sizing by _rows + 1 covers it with room to spare.
            // For example, with _rowsIn = 64 and _rows = 80, spare = ceil(1400 * 81 / 64) = 1772.
            int spare = (int)System.Math.Ceiling(Period * (_rows + 1) / _rowsIn);
            var bake = new SignatureArt.Bake(_width2 + spare + 2, _rows);
            Color[] crops =
            {
                SignatureArt.Rgb(230, 170, 84), SignatureArt.Rgb(216, 132, 70), SignatureArt.Rgb(240, 196, 120),
                SignatureArt.Rgb(150, 124, 64), SignatureArt.Rgb(112, 110, 62), SignatureArt.Rgb(150, 86, 60),
                SignatureArt.Rgb(226, 156, 78),
            };
            // Depth bands from near to far. The final 1e6 is a sentinel that stops the while loop
            // in Band, so every finite depth maps to a band. Removing it would let the loop run
            // past the end of the array.
            float[] bands = { 0.9f, 1.15f, 1.45f, 1.85f, 2.4f, 3.1f, 4f, 5.3f, 7f, 9.5f, 13f, 18f, 26f, 40f, 1e6f };
            var fields = new System.Collections.Generic.List<(int From, Color Colour)>[bands.Length];

            int Band(float depth)
            {
                int band = 0;
                while (depth > bands[band])
                    band++;
                return band;
            }

            int Field(int band, float wx)
            {
                int field = 0;
                // This is a linear scan over the band's field list. It relies on the list being
                // sorted by From, which holds because x only grows.
                while (field + 1 < fields[band].Count && wx >= fields[band][field + 1].From)
                    field++;
                return field;
            }

            for (int b = 0; b < bands.Length; b++)
            {
                var rand = new System.Random(40 + b);
                fields[b] = new System.Collections.Generic.List<(int From, Color Colour)>();
                // Every band's first field starts at x = 0, so Field always returns a valid index
                // for wx >= 0. Fields begin below 1300, so the last one runs up to Period.
                for (int x = 0; x < 1300; x += 120 + rand.Next(260))
                    fields[b].Add((x, crops[rand.Next(crops.Length)]));
            }

            for (int row = 0; row < _rows; row++)
            {
                // The 0.6 offset keeps row 0 off a zero scale and an infinite depth. For example,
                // with _rowsIn = 64, row 0 gets scale 0.009375, depth about 107, and falls in the
                // last band.
                float scale = (row + 0.6f) / _rowsIn;
                float depth = 1f / scale;
                float below = 1f / ((row + 1.6f) / _rowsIn);
                // The step is this row's world period in pixels, Period * scale. It is floored at
                // 8 so the far rows still get a few distinct samples. Each sample covers Period /
                // step world units.
                int step = System.Math.Max(8, (int)System.Math.Round(Period * scale));
                // _rowW and _rowS are read back per row in PaintStage, so they must stay the same
                // length as _rows.
                _rowW[row] = step;
                _rowS[row] = scale;
                int band = Band(depth);
                // The edge is true on the last row before the next nearer band begins, and draws a
                // dark furrow line between bands.
                bool edge = Band(below) != band;
                // The road is the thin range of rows with depth between 2.05 and 2.3. Its lighter
                // centre lies between 2.1 and 2.25.
                bool road = depth > 2.05f && depth < 2.3f;
                // Haze is 0.85 at the horizon and falls to zero once scale reaches 1/1.9, about
                // 0.53. Line 387 rounds it to quarter steps so the rows band rather than blend
                // smoothly.
                float haze = 0.85f * Mathf.Pow(Mathf.Clamp(1f - scale * 1.9f, 0f, 1f), 1.3f);
                for (int s = 0; s < step; s++)
                {
                    float from = (float)(s * Period) / step;
                    float to = (float)((s + 1) * Period) / step;
                    int field = Field(band, from);
                    Color colour = fields[band][field].Colour;
                    if (depth < 3f && SpeedFx.Hash((int)(from / 5f), row) > 0.72f)
                        colour = SignatureArt.Mix(colour, SignatureArt.Rgb(255, 230, 160), 0.25f);
                    if (depth < 3f && SpeedFx.Hash((int)(from / 7f) + 99, row) > 0.8f)
                        colour = SignatureArt.Mix(colour, SignatureArt.Rgb(120, 60, 50), 0.2f);
                    // The last sample of a field, or the sample that reaches the wrap at Period,
                    // is darkened into a hedge line. This also hides the seam where the period
                    // repeats.
                    if (Field(band, to) != field || to >= Period)
                        colour = SignatureArt.Rgb(84, 70, 42);
                    if (edge)
                        colour = SignatureArt.Rgb(70, 62, 40);
                    if (road)
                        colour = depth < 2.1f || depth > 2.25f ? SignatureArt.Rgb(176, 120, 82) : SignatureArt.Rgb(214, 164, 112);
                    colour = SignatureArt.Mix(colour, Haze, Mathf.Round(haze * 4f) / 4f);
                    // Each colour is repeated every step pixels across the whole texture, so any
                    // _width2-wide window starting inside [0, step) shows a seamless run of the
                    // repeating field.
                    for (int x = s; x < bake.Width; x += step)
                        bake.Put(x, row, colour);
                }
            }
            _ground2 = bake.Texture();
        }

        public override Vector2I CloseView(float t)
        {
            // The panel jolts in two spells while the headwind hits.
            bool headwind = t is > 0.28f and < 0.42f or > 0.66f and < 0.86f;
            return new Vector2I(headwind ? Jolt(SignatureArt.Step(t, 24) % 2) : 0,
                headwind ? 1 - Jolt(SignatureArt.Step(t, 24) % 3 == 0 ? 1 : 0) : 1);
        }

        public override void PaintClose(CanvasItem pen, float t)
        {
            int width = _v1.X + 2, height = _v1.Y + 2;
            int horizon = Ridge(height);
            int cx = width / 2;
            var pixel = Pen(pen);
            pen.DrawTexture(_sky1, Vector2.Zero);
            int sx = (int)Mathf.Round(Close(26f) * t);
            // The two copies are drawn side by side one texture-width apart, so the scrolled sky
            // has no gap. Because sx only grows, the modulo stays non-negative.
            pen.DrawTexture(_clouds1, new Vector2(sx % (width * 2) - width * 2, 0));
            pen.DrawTexture(_clouds1, new Vector2(sx % (width * 2), 0));
            pen.DrawTexture(_cap1, Vector2.Zero);

            int frame = Frame(t);
            var bounds = Sprite.Bounds(0);
            float footX = Mathf.Floor(cx - bounds.GetCenter().X);
            float footY = horizon - bounds.End.Y;
            // A hovering species holds station above the cap with a bob.
            if (_look.Hovers)
                footY -= Close(6f) + Mathf.Round(Mathf.Sin(t * 9f) * Close(2f));

            // The take-off begins at Lift (0.7 s). Before that, lift is negative and none of the
            // flight terms apply.
            float lift = t - Lift;
            float straightness = 0f;
            if (lift > 0f)
            {
                // It goes up and away, steeply.
                footX += Close(40f) * lift + Close(150f) * lift * lift;
                // The climb is quadratic, so the bird leaves the top of the panel within a
                // fraction of a second.
                footY -= Close(24f) * lift + Close(330f) * lift * lift;
                straightness = -0.35f * SignatureArt.EaseOut(lift / 0.2f);
                if (!_look.Hovers) frame = Frame(t, beating: true);
            }
            // Buffeted by the headwind while standing its ground.
            else if ((t > 0.30f && t < 0.42f) || t > 0.55f)
            {
                footX += SignatureArt.Step(t, 20f) % 2;
            }

            var centre = new Vector2(footX, footY).Floor();
            var pivot = new Vector2(cx, horizon);
            Sprite.DrawTurned(pen, frame, centre, Colors.White, straightness, centre + bounds.GetCenter(), false);

            // A brief white overlay at take-off lines up with the 0.2 flash that Flash returns at
            // Lift.
            if (lift > 0f && lift < 0.05f)
                Sprite.Draw(pen, frame, centre, (Color)new Color(1, 1, 1) { A = Bright(0.6f) });

            // The straw the takeoff throws up, flung aft and falling.
            if (lift > 0f)
                for (int i = 0; i < _straw.Length; i++)
                {
                    var (at, rush) = _straw[i];
                    // The straw pieces start around the cap's top. Their fall term grows with lift
                    // squared.
                    var leaf = (pivot + at + rush * lift + new Vector2(0f, Close(120f) * lift * lift)).Floor();
                    pixel.Line(leaf, leaf + new Vector2(Close(2f) + i % 2, -(i % 3 == 0 ? 1 : 0)),
                        i % 2 == 0 ? Straw : Chaff);
                }

            // A feather shed on takeoff, tumbling away.
            if (lift > 0.1f)
            {
                float f = lift - 0.1f;
                var head = pivot + new Vector2(-Close(4f) + Close(70f) * f,
                    -Close(24f) + Close(18f) * f + Close(5f) * Mathf.Sin(f * 9f));
                Feather(pixel, head.Floor(), f * 11f, Close(9f));
            }

            // The windmill's sails, turning about their hub under the cap.
            var rider = new Vector2(cx, horizon + Close(10f));
            float spin = Sails(t);
            float length = height * 1.25f, width2 = Close(19f);
            for (int i = 0; i < 4; i++)
                SailBlade(pixel, rider, spin + i * Mathf.Pi / 2, length, width2);
            pixel.Disc(rider, Close(4f), SignatureArt.Rgb(46, 22, 30));
            pixel.Disc(rider - new Vector2(1, 1), System.Math.Max(1, Close(2f)), SignatureArt.Rgb(150, 82, 60));

            // Chaff blowing across the panel.
            foreach (var (start, rate, phase, len, colour) in _chaff)
            {
                // Each piece wraps over width + 8 and is shifted by 4, so it leaves fully off one
                // edge before it reappears at the other.
                var at = new Vector2(Mathf.PosMod(start.X + rate * t, width + 8) - 4,
                    start.Y + Close(4f) * Mathf.Sin(phase + t * 7f));
                pixel.Box(new Rect2(at.Floor(), new Vector2(len + 1, len)), colour);
            }

            // Gusts, more of them as the wind builds.
            var gusts = t < 0.25f ? 3 : t < 0.60f ? 6 : _gusts.Length;
            for (int i = 0; i < gusts; i++)
            {
                var (y, c1, c2, h) = _gusts[i];
                // The gust heads wrap over width + 80 and are shifted 20 to the left, so the tails
                // can trail off-screen.
                float head = Mathf.PosMod(c1 * (width + 80) + c2 * t, width + 80) - 20;
                // Gusts near the rider just after takeoff bend up around it.
                float curl = lift > 0f && lift < 0.4f && Mathf.Abs(head - cx) < Close(30f)
                    ? -Close(10f) * (1f - lift / 0.4f) : 0f;
                Gust(pixel, head, y, h, curl, (Color)new Color(1, 1, 1) { A = 0.75f });
            }
        }

        /// <summary>
        /// One gust: six links fading toward the tail, trailing behind the head,
        /// with an optional bend up or down.
        /// </summary>
        private static void Gust(PixelPen pen, float head, float y, float length, float curl, Color color)
        {
            for (var k = 0; k < 6; k++)
            {
                float ax = head - length * (k + 1) / 6, bx = head - length * k / 6;
                // Each link's end is raised by the bend in proportion to its nearness to the head,
                // with a small sine ripple added.
                float ay = y + curl * (1 - (k + 1f) / 6) + Mathf.Sin(ax * 0.2f);
                float by = y + curl * (1 - (float)k / 6) + Mathf.Sin(bx * 0.2f);
                var from = new Vector2(Mathf.Floor(ax), Mathf.Floor(ay));
                var to = new Vector2(Mathf.Floor(bx), Mathf.Floor(by));
                pen.Line(from, to, (Color)new Color(color) { A = color.A * (1 - (float)k / 6) });
            }
        }

        /// <summary>Angle of the windmill's sails at `t', in radians, speeding up.</summary>
        private static float Sails(float t) => -0.808f + 1.5f * t + 3.2f * t * t;

        // One sail: a shaded panel with a lit edge, crossed by seams along its length.
        private static void SailBlade(PixelPen pen, Vector2 hub, float angle,
            float length, float width)
        {
            var direction = Vector2.FromAngle(angle);
            var across = new Vector2(-direction.Y, direction.X);
            var inner = hub + direction * length * 0.2f;
            var outer = hub + direction * length;
            pen.Polygon(new[] { inner, outer, outer + across * width, inner + across * width },
                Cloth with { A = 0.92f });
            pen.Polygon(new[] { inner + across * 2, outer + across * 2,
                outer + across * (width * 0.4f), inner + across * (width * 0.4f) },
                ClothLit with { A = 0.6f });
            // Seams across the sail from inner to outer.
            for (float t = 0.2f; t <= 1.001f; t += 0.075f)
                pen.Line((hub + direction * length * t).Floor(),
                    (hub + direction * length * t + across * width).Floor(), Spar);
            // The middle batten, the outer edge, and the stock from hub to tip.
            pen.Line((inner + across * width * 0.5f).Floor(), (outer + across * width * 0.5f).Floor(), Spar);
            pen.Line((inner + across * width).Floor(), (outer + across * width).Floor(), Spar, 2);
            pen.Line(hub.Floor(), outer.Floor(), Spar, 3);
        }

        /// <summary>
        /// A feather at `at', pointing along `spin' (in radians), `length' pixels
        /// long, in the sprite's commonest colour with a paler quill.
        /// </summary>
        private void Feather(PixelPen pen, Vector2 at, float spin, float length)
        {
            var along = Vector2.FromAngle(spin) * length / 2;
            var across = new Vector2(-along.Y, along.X).Normalized();
            Color tail = Sprite.Commonest;
            pen.Polygon(new[] { at - along, at - along * 0.2f + across * 2,
                at + along, at - along * 0.2f - across * 1.5f }, tail);
            pen.Line((at - along * 1.3f).Floor(), (at + along).Floor(),
                SignatureArt.Mix(tail, Colors.White, 0.5f));
        }

        #region The world past the window

        // The wide strip: a sky, a scrolling cloud layer, a perspective field baked
        // one row per depth, roadside things, and a cloud bank the rider passes.

        private float Vanish => _o2.X + 160;

        /// <summary>How far the world has scrolled by `t'.</summary>
        private static float Along(float t)
        {
            float was = Mathf.Max(0, t - StageFrom);
            // The world scrolls at 300 per second from StageFrom. After the strike a quadratic
            // term is added on top, so it speeds up into the exit.
            return 300 * was + (t > Boom ? 260 * (t - Boom) * (t - Boom) : 0);
        }

        /// <summary>Where the rider is in the strip, and its turn.</summary>
        /// <returns>Room-space position and the rider's turn in radians.</returns>
        private (Vector2 Rider, float Aim) Flight(float t)
        {
            float f = t - StageFrom;
            float x = 108;
            float y = 64 + 13 * Mathf.Sin(f * 5.4f - 0.4f);
            float aim = -0.3f * Mathf.Cos(f * 5.4f - 0.4f) + (_look.Hovers ? 0 : 0.12f);

            // The loop, for the species that has one.
            if (_look.Way == Way.Loop && t is >= 1.24f and < 1.74f)
            {
                float a = Mathf.Tau * SignatureArt.EaseBoth((t - 1.24f) / 0.5f);
                x += 26 * Mathf.Sin(a);
                y -= 26 * (1 - Mathf.Cos(a));
                aim -= a;
            }

            // Levelling out for the strike, a pull back, then the lunge forward.
            if (t >= Beat) y = Mathf.Lerp(y, 58, SignatureArt.EaseBoth((t - Beat) / 0.2f));
            // The pull-back runs from Beat to Boom, and the lunge at Boom starts from the same -6,
            // so x does not jump.
            if (t >= Beat && t < Boom) x -= 6 * SignatureArt.EaseOut((t - Beat) / 0.2f);
            if (t >= Boom)
            {
                x += -6 + 76 * SignatureArt.EaseOut((t - Boom) / 0.55f);
                aim = Mathf.Lerp(aim, _look.Hovers ? 0.1f : 0.25f, SignatureArt.EaseOut((t - Boom) / 0.15f));
                if (_look.Way == Way.Tumble)
                    aim += Mathf.Tau * SignatureArt.EaseOut((t - Boom) / 0.5f); // A full roll out of the strike.
            }
            x += 360 * SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
            return (new Vector2(x, y), aim);
        }

        /// <summary>
        /// The cloud bank's position across the strip: it scrolls in with the
        /// world and eases back a little after the strike.
        /// </summary>
        private static float BankX(float t) => 112f + Pass * (2.56f - t) - 30 * SignatureArt.EaseOut((t - Boom) / 0.6f);

        public override Vector2I StageView(float t)
        {
            // A short shake at the strike, harder at first except for the roll.
            float f = t - Boom;
            // The screen shakes only during the first 0.3 s after the strike. The hit is two
            // pixels for its first half, except for the roll.
            if (f is < 0 or >= 0.3f) return Vector2I.Zero;
            int j = Jolt(_look.Way == Way.Tumble ? 1 : f < 0.15f ? 2 : 1);
            return new Vector2I(SignatureArt.Step(t, 24) % 2 == 0 ? j : -j,
                SignatureArt.Step(t, 24) % 3 == 0 ? j : -j);
        }

        /// <summary>
        /// The name card slides in from the left with a small bouncing hop, then
        /// leaves to the right at the exit.
        /// </summary>
        public override Vector2 CardShift(float t, Vector2 screen) => new
        (
            Snap(-(screen.X + 50) * (1 - SignatureArt.EaseOut((t - CardFrom) / 0.2f)) + (screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.18f))),
            Snap(t < CardFrom ? 0 : 18 * Mathf.Sin((t - CardFrom) * 24) * Mathf.Exp(-(t - CardFrom) * 7))
        );

        public override void PaintStage(CanvasItem pen, float t)
        {
            var pixel = Pen(pen);
            var room = _o2;
            float along = Along(t);

            pen.DrawTexture(_sky2, Vector2.Zero);

            // The cloud layer drifts slowly against the ground.
            float sky = Mathf.Round(along * 0.06f - 10 * (t - StageFrom));
            int span = _width2 * 2;

            // Drawn as two runs end to end.
            pen.DrawTexture(_clouds2, new Vector2(-Mathf.PosMod(sky, span), 0));
            pen.DrawTexture(_clouds2, new Vector2(span - Mathf.PosMod(sky, span), 0));

            // The ground, each row scrolled by its own depth.
            for (int j = 0; j < _rows; j++)
            {
                // Each row scrolls by distance times its own scale, wrapped into its period, which
                // gives the perspective. Subtracting Vanish lines the repeat up with the vanishing
                // column that Thing also uses.
                float along2 = Mathf.PosMod(Mathf.Round(along * _rowS[j] - Vanish), _rowW[j]);
                pen.DrawTextureRectRegion(_ground2,
                    new Rect2(0, _horizon2 + j, _width2, 1),
                    new Rect2(along2, j, _width2, 1));
            }
            foreach (var (wx, z, kind) in _things)
                Thing(pixel, t, wx, z, kind, along);

            // A shockwave ring spreading over the ground after the strike.
            float since = t - Boom;
            var (rider, aim) = Flight(t);
            // The shockwave lasts Lift (0.7 s) after the strike. It is not used for the roll.
            if (since > 0 && since < Lift && _look.Way != Way.Tumble)
            {
                float q = since / Lift;
                float cx = room.X + 108 - Pass * since * 0.5f;
                pixel.Ring(new Vector2(Mathf.Floor(cx), _horizon2 + 26),
                    new Vector2(18 + 170 * q, 3 + 20 * q), Gleam with { A = 0.8f * (1 - q) }, 2);
            }

            // Wind ribbons, racing backwards after the strike.
            float w = t < Boom ? 90 : 90 - 700 * Mathf.Min(1, since / 0.3f);
            foreach (var (by, amp, wiggle, phase) in _ribbons)
                for (int i = 0; i < 3; i++)
                {
                    float x = Mathf.PosMod(i * 140 + phase * 40 + w * (t - StageFrom), _width2 + 180) - 90;
                    // Each ribbon is a run of 4-pixel links across 56 pixels, getting more opaque
                    // toward its head.
                    for (float d = x - 56; d < x; d += 4)
                    {
                        float a = by + amp * Mathf.Sin(d * wiggle + phase + t * 2);
                        float b = by + amp * Mathf.Sin((d + 4) * wiggle + phase + t * 2);
                        pixel.Line(new(Mathf.Floor(d), Mathf.Floor(a)),
                            new(Mathf.Floor(d + 4), Mathf.Floor(b)),
                            Colors.White with { A = 0.25f + (0.5f * (d - x + 56) / 56) });
                    }
                }

            float bankX = BankX(t);
            Bank(pixel, t, room, bankX, rider, front: false);

            var body = (Vector2)room + rider;
            // The wings beat at double rate from Beat until 0.4 s after the strike.
            int frame = Frame(t, beating: t >= Beat && t < Boom + 0.40f);
            var bounds = Sprite.Bounds(0);
            var centre = (body - bounds.GetCenter()).Floor();
            var pivot = centre + bounds.GetCenter();

            if (since > 0 && since < 0.6f)
                Rings(pixel, since, pivot, bounds);

            // The Gust whirl under the body for the roll, or the Brave Bird aura
            // trailing behind it.
            if (_look.Way == Way.Tumble && since > -0.1f && since < 0.45f)
                Whirl.Draw(pen, 0, (pivot + new Vector2(2, bounds.Size.Y * 0.5f + 8)).Floor(),
                    80, SignatureArt.Step(t, 16f) % 2 == 1, 0, 96,
                    Colors.White with { A = 0.75f * (1 - Mathf.Max(0, since) / 0.45f) });
            if (_look.Way == Way.Boom && since > -0.04f && since < 0.50f)
            {
                float m = Mathf.Max(0, since) / 0.50f;
                // The aura is drawn from the farthest copy to the nearest, so the brightest one
                // ends up on top. Its copies trail further behind as m grows.
                for (var p = 3; p >= 0; p--)
                    Aura.Draw(pen, 0, (pivot - new Vector2(p * 16 + 40 * m, 0)).Floor(),
                        48, false, 0, 96,
                        SignatureArt.Rgb(255, 230, 170) with { A = (1 - m) * (p == 0 ? 0.8f : 0.3f / p) });
            }

            // The wingbeats before the strike: ghost frames and beat rings.
            if (t >= Beat && t < Boom + 0.10f)
            {
                int pose = SignatureArt.Step(t, 30) % 2;
                for (int r = 1; r <= 2; r++)
                    Sprite.DrawTurned(pen, frame + r,
                        centre + new Vector2(-r * 2, pose == 0 ? -r * 4 : r * 4),
                        Colors.White with { A = 0.35f / r }, aim, pivot, true);
                Beats(pixel, t, pivot, bounds);
            }

            // Afterimages trailing the body after the strike.
            if (since > 0)
                for (int p = 3; p >= 1; p--)
                    Sprite.DrawTurned(pen, frame,
                        centre - new Vector2(p * 14, 0), Gleam with { A = (4 - p) / 10f }, aim,
                        pivot - new Vector2(p * 14, 0), true);

            // The solid sprite is drawn after its ghosts and afterimages, so it sits above them.
            // Bank is drawn in front afterwards.
            Sprite.DrawTurned(pen, frame, centre, Colors.White, aim, pivot, false);

            // A flash over the sprite at the strike.
            if (since >= 0 && since < 0.05f)
                Sprite.DrawTurned(pen, frame, centre, (Color)new Color(1, 1, 1) { A = Bright(Lift) }, aim, pivot, true);

            // Feathers puffed off after the roll.
            if (_look.Way == Way.Tumble && since is > 0 and < 0.8f)
                Puff(pixel, since, pivot);

            Bank(pixel, t, room, bankX, rider, front: true);

            // Gusts across the strip, reversing after the strike.
            for (int i = 0; i < 7; i++)
            {
                float head = Mathf.PosMod(i * 97 + (t < Boom ? 260 : -500) * t, _width2 + 120) - 40;
                Gust(pixel, head, room.Y + 22 + i * 17 + (i * 7) % 5, 20 + (i * 13) % 24, 0,
                    (Color)new Color(1, 1, 1) { A = Lift });
            }

            // The number of rush streaks eases up from 0 to 26 over the quarter second after the
            // strike.
            if (since > 0)
                _rush2.Draw(pen, t, Vector2.Zero, (int)(26 * SignatureArt.EaseOut(since / 0.25f)));
        }

        /// <summary>
        /// One roadside thing, fixed in the world at distance `wx' and depth `z',
        /// repeated every period and faded into the haze with distance.
        /// </summary>
        private void Thing(PixelPen pen, float t, float wx, float z, int kind, float along)
        {
            float k = 1 / z;
            // The screen period of a thing is Period * k. This matches the ground's row scale at
            // the same depth, so things stay fixed against the field.
            float px = 1400 * k;
            // This is the row whose depth equals z, which puts the thing's foot on the ground line
            // at that depth.
            float bottom = _horizon2 + _rowsIn * k - 0.6f;
            // A thing nearer than the bottom row of the strip would stand below the visible strip,
            // so it is skipped.
            if (bottom >= _height2) return;
            var ink = SignatureArt.Mix(SignatureArt.Rgb(70, 40, 52), Haze,
                Mathf.Clamp(1 - k * 1.9f, 0, 1) * Lift);
            var lit = SignatureArt.Mix(SignatureArt.Rgb(230, 140, 90), Haze,
                Mathf.Clamp(1 - k * 1.9f, 0, 1) * 0.5f);
            // The first copy starts in [-px, 0) so it can enter from the left edge. The following
            // copies repeat every px until just past the right edge.
            for (float sx = Mathf.PosMod((wx - along) * k + Vanish, px) - px; sx < _width2 + 40 * k; sx += px)
            {
                var at = new Vector2(Mathf.Floor(sx), Mathf.Floor(bottom));
                // This skips copies whose full width is still off the left edge.
                if (at.X < -40 * k) continue;
                switch (kind)
                {
                    case 0: // A bush on a stem.
                        pen.Box(new Rect2(at - new Vector2(0, 4 * k), new Vector2(System.Math.Max(1, 1.5f * k), 4 * k + 1)), ink);
                        pen.Blob(new[] { (at - new Vector2(0, 9 * k), new Vector2(6 * k + 0.6f, 5 * k + 0.6f)), (at - new Vector2(4 * k, 6 * k), new Vector2(4 * k + 0.5f, 3.5f * k + 0.5f)) }, ink);
                        if (k > 0.25f) pen.Oval(at - new Vector2(4 * k, 10 * k), new Vector2(2.5f * k, 2 * k), lit);
                        break;
                    case 1: // A barn.
                        pen.Box(new Rect2(at - new Vector2(10 * k, 8 * k), new Vector2(20 * k, 8 * k + 1)), ink);
                        pen.Polygon(new[] { at + new Vector2(-12 * k, -8 * k), at + new Vector2(0, -15 * k), at + new Vector2(12 * k, -8 * k) }, SignatureArt.Mix(ink, SignatureArt.Rgb(140, 50, 50), 0.4f));
                        if (k > 0.25f) pen.Box(new Rect2(at - new Vector2(10 * k, 8 * k), new Vector2(2 * k, 8 * k)), lit);
                        break;
                    default: // A windmill, its sails turning.
                        float h = 36 * k;
                        pen.Polygon(new[] { at + new Vector2(-6 * k, 0), at + new Vector2(-3.5f * k, -h), at + new Vector2(3.5f * k, -h), at + new Vector2(6 * k, 0) }, ink);
                        if (k > 0.25f) pen.Line(at + new Vector2(-6 * k, 0), at + new Vector2(-3.5f * k, -h), lit);
                        var head = at - new Vector2(0, h + 2 * k);
                        for (var e = 0; e < 4; e++)
                            pen.Line(head.Floor(), (head + Vector2.FromAngle(t * 9 + e * Mathf.Pi / 2) * 24 * k).Floor(),
                                ink, k > 0.4f ? 2 : 1);
                        break;
                }
            }
        }

        /// <summary>
        /// The cloud bank as one layer of lumps, behind or in front of the rider:
        /// a mauve body, a rose-lit layer, a gold crown and gold rims. After the
        /// strike, lumps near the rider's line are pushed aside and shrink, so the
        /// bank parts where it flew through.
        /// </summary>
        private void Bank(PixelPen pen, float t, Vector2I o, float bankX, Vector2 racer, bool front)
        {
            // The bank is drawn only while some part of it can reach the strip.
            if (bankX > _width2 + 100 || bankX < -120) return;
            var outer = new System.Collections.Generic.List<(Vector2, Vector2)>();
            var lit = new System.Collections.Generic.List<(Vector2, Vector2)>();
            var gold = new System.Collections.Generic.List<(Vector2, Vector2)>();
            float from = racer.X + 14;
            foreach (var (at, r, behind) in _bank)
            {
                if (behind != front) continue;
                var pos = new Vector2(o.X + bankX, o.Y + 58) + at;
                // How far behind the rider the lump is, and how far off its line.
                float behind2 = (o.X + from - pos.X) / 380;
                float beside = pos.Y - (o.Y + racer.Y);
                float rr = r;
                // Only lumps behind the rider and within 26 pixels of its line move. They are
                // pushed away from the line in proportion to how close they are, and shrink by up
                // to 35%.
                if (t > Boom && behind2 > 0 && Mathf.Abs(beside) < 26)
                {
                    float push = SignatureArt.EaseOut(behind2 / 0.3f);
                    pos += new Vector2(-10 * push, (beside < 0 ? -1 : 1) * (26 - Mathf.Abs(beside)) * 1.2f * push);
                    rr *= 1 - 0.35f * push;
                }
                outer.Add(((pos + new Vector2(1, -2)).Floor(), new Vector2(rr, rr * 0.8f)));
                lit.Add((pos.Floor(), new Vector2(rr - 1, rr * 0.8f - 1)));
                gold.Add(((pos + new Vector2(-2, 2)).Floor(), new Vector2(rr - 3, rr * 0.8f - 3)));
            }
            // When no lump is on this side, nothing is drawn, so Blob is never handed an empty
            // array.
            if (outer.Count == 0) return;
            pen.Blob(outer.ToArray(), CloudBody);
            pen.Blob(lit.ToArray(), SignatureArt.Rgb(214, 120, 128));
            pen.Blob(gold.ToArray(), CloudLit);
            foreach (var (at, z) in gold)
                if (z.X > 4)
                    pen.Row((int)(at.X - z.X * 0.6f), (int)(at.Y + z.Y - 1), (int)(z.X * 1.2f), CloudGold);
        }

        /// <summary>
        /// Two half rings around the bird marking its wingbeats, pulsing in size.
        /// </summary>
        private static void Beats(PixelPen pen, float t, Vector2 centre, Rect2 box)
        {
            int stroke = SignatureArt.Step(t, 30) % 3;
            float width = box.Size.X * (0.5f + stroke * 0.08f), height = box.Size.Y * (0.42f + stroke * 0.06f);
            pen.Ring(centre + new Vector2(-4, 0), new Vector2(width, height), Colors.White with { A = 0.75f }, 1, -1);
            pen.Ring(centre + new Vector2(-6, 2), new Vector2(width * 0.85f, height * 0.8f), Gleam with { A = 0.6f }, 1, 1);
        }

        /// <summary>
        /// Rings left behind at the strike, drifting back with the world and
        /// widening as they fade: one for the roll, three for the others.
        /// </summary>
        private void Rings(PixelPen pen, float since, Vector2 centre, Rect2 box)
        {
            int count = _look.Way == Way.Tumble ? 1 : 3;
            for (int i = 0; i < count; i++)
            {
                // The rings after the first start one stagger step apart. Any ring not yet born is
                // skipped.
                float age = since - i * CloseFrom;
                if (age < 0) continue;
                float q = Mathf.Clamp(age / 0.5f, 0, 1);
                float scale = _look.Way == Way.Tumble ? 0.6f : 1f;
                var at = new Vector2(Mathf.Floor(_o2.X + 108 - Pass * age * 0.7f + i * 10), Mathf.Floor(centre.Y));
                var size = new Vector2(4 + 12 * q, box.Size.Y * (0.4f + 0.7f * q)) * scale;
                pen.Ring(at, size, Colors.White with { A = 0.95f * (1 - q) }, 2);
                pen.Ring(at - new Vector2(3, 0), size * 0.8f, Gleam with { A = 0.6f * (1 - q) }, 1);
            }
        }

        /// <summary>
        /// Feathers puffed off the bird after the roll, fanned out behind it and
        /// drifting back and down.
        /// </summary>
        private void Puff(PixelPen pen, float since, Vector2 centre)
        {
            for (int i = 0; i < 7; i++)
            {
                float spin = -Mathf.Pi * 0.9f + i * 0.42f;
                var at = centre + Vector2.FromAngle(spin) * (8 + 50 * since)
                    + new Vector2(-90 * since, 30 * since * since);
                Feather(pen, at.Floor(), spin + since * 10, 6f);
            }
        }

        public override float Flash(float t)
        {
            if (t >= Lift && t < Lift + 0.04f) return Bright(0.2f);
            // The strike flash is brighter for Brave Bird (0.45) than for the other finishes
            // (0.25). Both last 0.06 s from Boom.
            return t >= Boom && t < Boom + 0.06f ? Bright(Way.Boom == _look.Way ? 0.45f : 0.25f) : 0;
        }

        #endregion
    }
}
