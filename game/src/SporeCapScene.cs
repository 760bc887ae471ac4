/*
 * Builds a two-part cutaway: a rainy close-up where the cap swells and bursts, then a stage ride
 * where the racer pulls away from two rivals. Load rejects other species or a missing powder
 * sheet, then reads cap colours, a cap-only mask and two vent points per frame from the battle
 * sprite. Bake paints the static close-up wood and the stage ride into textures for the given cell
 * size. PaintClose and PaintStage redraw every frame from t alone, with all randomness hashed by
 * index, so any moment can be drawn without earlier frames. Load must succeed before the paint
 * methods, which read _vents, _caps and the cap colours.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

// Paras/Parasect, “Spore Cap”. The close-up is a rainy wood: the cap swells and bursts into a
// cloud of spores while a dark rival flinches. Then, on the stage, the bell rings the start,
// and the racer rides a muddy lane between two rivals. Each bump throws spores off the cap,
// and the rivals sneeze as the racer pulls away.
public sealed class SporeCapScene : CutawayScene
{
    public override int CloseTexel => 8;
    public override Color NameEdge { get; } = SignatureArt.Rgb(104, 50, 26);

    /// <summary>
    /// Scene length in seconds. The other float constants are moments on the same clock: the cap
    /// swells from Swell to Burst, and the rivals start at Go.
    /// </summary>
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Seconds the close-up takes to scroll its wood texture up by TiltBy rows, counted from
    /// CloseFrom.
    /// </summary>
    private const float TiltFor = 0.42f;
    private const float Swell = 0.48f;
    private const float Burst = 0.72f;
    private const float Go = 1.2f;
    /// <summary>
    /// Each bump moment shakes the stage view, flashes the cap, fires puffs and a spore scatter,
    /// and makes one rival swerve: Bump1 the near rival, Bump2 the far one.
    /// </summary>
    private const float Bump1 = 1.33f;
    private const float Bump2 = 1.55f;
    private const float Shuffle = 2.0f;
    // Stage rows, measured from the layout origin.
    private const int CanopyFoot = 34;
    /// <summary>
    /// Litter starts at Floor. RideTop to RideFoot is the 42-row mud lane, and the three lane rows
    /// are the feet lines of the far rival, the racer and the near rival.
    /// </summary>
    private const int Floor = 100;
    private const int RideTop = 104;
    private const int FarLane = 112;
    private const int Lane = 126;
    private const int NearLane = 138;
    private const int RideFoot = 146;
    private const float HomeX = 150f;    // the racer’s resting x
    private const float NearFrom = 104f;  // the near rival’s start
    private const float FarFrom = 112f;   // the far rival’s start

    // The hanging bell.
    private const int BellX = 184;
    private const int BellTop = 44;
    private const int Cord = 13;         // cord length
    private const int TiltBy = 56;       // how far the close-up tilts its image away
    // The powder sheet’s puff frames.
    private const int PuffFirst = 8;
    /// <summary>
    /// Puff frames are played only from a start frame up to PuffLast; Puffs stops drawing once a
    /// step passes PuffLast.
    /// </summary>
    private const int PuffLast = 16;

    /// <summary>
    /// Cap tones filled by Load: mid is the most common bright colour near the top of frame 0, and
    /// light and dark are its brightest and darkest same-hue relatives by Luma. _spot and _pale
    /// feed the spore colours.
    /// </summary>
    private Color _capMid;
    private Color _capLight;
    private Color _capDark;
    private Color _spot;
    private Color _pale;
    /// <summary>
    /// Sprite mask holding only the cap pixels, drawn over the sprite as a white-tinted glow or
    /// flash.
    /// </summary>
    private BattleSprite _caps = null!;
    /// <summary>
    /// Lowest occupied row across every sprite frame. Subtracting it from a ground y stands the
    /// sprite's lowest pixel on that line, whichever frame shows.
    /// </summary>
    private int _bottom;
    /// <summary>
    /// Close-up cell size. The paint code adds two columns and two rows to it, matching Bake.
    /// </summary>
    private Vector2I _v1;
    /// <summary>
    /// Stage layout origin; every stage row and column constant is added to it.
    /// </summary>
    private Vector2I _o2;
    /// <summary>
    /// Stage texture size, four larger than the cells in each direction.
    /// </summary>
    private int _width2;
    private int _height2;
    private ImageTexture _wood1 = null!;
    private ImageTexture _ride2 = null!;
    private SignatureArt.Rain _drizzle1 = null!;
    private SignatureArt.Rain _drizzle2 = null!;

    /// <summary>
    /// Sneeze moments for each rival. The same values drive the pose, the sound cues and the spray.
    /// </summary>
    private static readonly float[] NearSneezes = { 1.5f, 1.78f };
    private static readonly float[] FarSneezes = { 1.82f, 2.1f };
    /// <summary>
    /// Shared powder sheet. Load returns false when its sheet is null.
    /// </summary>
    private static readonly MoveSheet PowderSheet = new MoveSheet("PRAS-Powder");

    protected override bool Load()
    {
        // Any other species, or a null sheet, makes Load return false.
        if (Species is not ("paras" or "parasect") || PowderSheet.Sheet is null) return false;
        int frames = Sprite.Count;
        // Taken as a maximum over all frames, not just frame 0, so the ground line clears every
        // frame's lowest pixel.
        for (int i = 0; i < frames; i++) _bottom = Math.Max(_bottom, (int)Sprite.Bounds(i).End.Y);

        var box = Sprite.Bounds(0);
        // Cap colours: counted over the top fifth of frame 0, the most common one leading.
        var counts = new Dictionary<uint, (Color c, int n)>();
        // Scans rows from the box top through 22% of its height. Empty pixels and any colour with
        // V below 0.3 are skipped, so outlines and shading don't vote.
        for (int y = (int)box.Position.Y; y < box.Position.Y + box.Size.Y * 0.22f; y++)
            for (int x = (int)box.Position.X; x < (int)box.End.X; x++)
            {
                var p = Sprite.ColorAt(0, x, y);
                if (p is not Color c || c.V < 0.3f) continue;
                var key = Key(c);
                // Keyed by packed RGB so identical colours pool. The tuple keeps the first Color
                // seen along with its running count.
                counts[key] = (c, counts.TryGetValue(key, out var prev) ? prev.n + 1 : 1);
            }
        // With no bright pixel in that band there is no cap to colour or mask, so the scene is
        // rejected.
        if (counts.Count == 0) return false;
        var dominant = default(Color);
        int most = 0;
        // The strict > keeps the earlier-listed colour when counts tie.
        foreach (var (c, n) in counts.Values)
            if (n > most) (dominant, most) = (c, n);

        var cap = new HashSet<uint>();
        _capMid = _capLight = _capDark = dominant;
        // A colour joins the cap when it has 3 or more pixels, lies within 0.025 of the dominant
        // hue and has S of at least 0.25. Light and dark start at the dominant and widen by Luma.
        foreach (var (c, n) in counts.Values)
            if (n >= 3 && HueGap(c, dominant) < 0.025f && c.S >= 0.25f)
            {
                cap.Add(Key(c));
                if (Luma(c) > Luma(_capLight)) _capLight = c;
                if (Luma(c) < Luma(_capDark)) _capDark = c;
            }
        // The spot colour: the brightest saturated colour of another hue, else a pale cap tint.
        _spot = SignatureArt.Mix(_capLight, Colors.White, 0.5f);
        float bestScore = -1f;
        // Candidates need 8 or more pixels, a different hue, S above 0.35 and V above 0.6. The
        // score is V plus 0.001 per pixel, so brightness leads and count settles near ties: V 0.80
        // with 20 pixels scores 0.82 and beats V 0.81 with 5 pixels, which scores 0.815.
        foreach (var (c, n) in counts.Values)
            if (n >= 8 && HueGap(c, dominant) >= 0.025f && c.S > 0.35f && c.V > 0.6f
                && c.V + n * 0.001f > bestScore)
                (_spot, bestScore) = (c, c.V + n * 0.001f);
        // Colours near the spot’s hue count as cap too.
        foreach (var (c, n) in counts.Values)
            if (HueGap(c, _spot) < 0.03f && c.S > 0.35f) cap.Add(Key(c));
        // Half-way from the lightest cap tone to white; the top end of the puff recolour and one
        // of the spore colours.
        _pale = SignatureArt.Mix(_capLight, Colors.White, 0.5f);

        // Per frame, only the top four fifths of the body can be cap.
        var low = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            var b = Sprite.Bounds(i);
            // Rows at or below 80% of each frame's height are cut off, so same-coloured pixels low
            // on the body stay out of the mask and the vent search.
            low[i] = b.Position.Y + b.Size.Y * 0.8f;
        }
        // The filter receives frame index, position and colour. Only pixels above that frame's
        // cutoff whose colour is in the cap set are kept.
        _caps = Sprite.Where((f, p, c) => p.Y < low[f] && cap.Contains(c));

        // Per frame: the two vent points, one over each half of the cap.
        _vents = new Vector2[frames][];
        for (int f = 0; f < frames; f++)
        {
            var b = Sprite.Bounds(f);
            var cells = new List<Vector2I>();
            for (int y = (int)b.Position.Y; y < low[f]; y++)
            for (int x = (int)b.Position.X; x < (int)b.End.X; x++)
                if (Sprite.ColorAt(f, x, y) is Color c && cap.Contains(Key(c)))
                    cells.Add(new Vector2I(x, y));
            // Fewer than six cap pixels in any single frame fails the whole Load.
            if (cells.Count < 6) return false;
            int left = int.MaxValue, right = int.MinValue;
            foreach (var p in cells) { left = Math.Min(left, p.X); right = Math.Max(right, p.X); }
            // Split column between the two vents. For cap pixels spanning x 10 to 30, mid is 20:
            // columns 10–19 form side 0 and columns 20–30 form side 1.
            float mid = (left + right) / 2f;
            _vents[f] = new Vector2[2];
            for (int side = 0; side < 2; side++)
            {
                float sum = 0f;
                int n = 0;
                foreach (var p in cells)
                    if (side == 0 ? p.X < mid : p.X >= mid) { sum += p.X; n++; }
                // The vent sits at the mean column of its half, on the topmost cap pixel there.
                int x = n > 0 ? Mathf.RoundToInt(sum / n) : (int)mid;
                // Finds the topmost cap row within one column of the vent x. If no cap pixel is
                // there, the frame's box top is used; an empty half falls back to x = mid.
                int from = int.MaxValue;
                foreach (var p in cells)
                    if (Math.Abs(p.X - x) <= 1) from = Math.Min(from, p.Y);
                _vents[f][side] = new Vector2(x, from == int.MaxValue ? b.Position.Y : from);
            }
        }
        // The powder puffs recoloured by brightness from the cap’s mid tone up to its pale tint.
        _puff = PowderSheet.Recolored(c =>
        {
            // Luma is mapped into 0..1 over the range 0.02 to 0.16. The lower half blends mid to
            // light and the upper half blends light to pale. A sheet pixel with Luma 0.05 gives
            // keep 0.214, about 43% of the way from mid to light; Luma 0.09 gives 0.5, exactly
            // _capLight.
            float keep = Mathf.Clamp((Luma(c) - 0.02f) / 0.14f, 0f, 1f);
            return keep < 0.5f
                ? SignatureArt.Mix(_capMid, _capLight, keep * 2f)
                : SignatureArt.Mix(_capLight, _pale, (keep - 0.5f) * 2f);
        })!;
        return true;
    }

    /// <summary>
    /// Packs the 8-bit RGB channels into one integer and ignores alpha: (255, 128, 0) becomes
    /// 0xFF8000.
    /// </summary>
    private static uint Key(Color c) => (uint)(c.R8 << 16 | c.G8 << 8 | c.B8);
    /// <summary>
    /// Weighted brightness, used to rank cap tones and to recolour the puffs.
    /// </summary>
    private static float Luma(Color c) => 0.3f * c.R + 0.59f * c.G + 0.11f * c.B;
    private static float HueGap(Color a, Color b)
    {
        // Hue distance on the wrapping 0..1 hue circle. Hues 0.95 and 0.02 differ by 0.93 directly
        // but by 0.07 around the wrap, and 0.07 is returned.
        float gap = Math.Abs(a.H - b.H);
        return Math.Min(gap, 1f - gap);
    }

    // ---------------------------------------------------------------- my moss

    private static readonly Color Moss = SignatureArt.Rgb(98, 126, 70);       // moss on trunks and the log
    private static readonly Color MossLit = SignatureArt.Rgb(140, 164, 86);   // lit moss

    // ------------------------------------------------------------- the backdrop

    private static readonly Color[] SkyMist =
    {
        SignatureArt.Rgb(176, 184, 190),   // cool ceiling
        SignatureArt.Rgb(198, 202, 202),
        SignatureArt.Rgb(218, 218, 210),
        SignatureArt.Rgb(228, 224, 212),   // pale low mist
    };
    private static readonly Color MistLow = SignatureArt.Rgb(226, 222, 210);
    private static readonly Color Ghost = SignatureArt.Rgb(196, 198, 200);
    private static readonly Color FarTrunk = SignatureArt.Rgb(164, 168, 174);
    private static readonly Color FarTrunkLit = SignatureArt.Rgb(184, 188, 192);
    private static readonly Color Bark = SignatureArt.Rgb(146, 150, 150);      // cool grey trunk
    private static readonly Color BarkLit = SignatureArt.Rgb(188, 192, 190);   // caught high light
    private static readonly Color BarkDark = SignatureArt.Rgb(102, 106, 110);
    private static readonly Color BarkEye = SignatureArt.Rgb(72, 74, 80);
    private static readonly Color Leaf = SignatureArt.Rgb(190, 104, 44);       // deep warm rust
    private static readonly Color LeafLit = SignatureArt.Rgb(230, 150, 66);    // sunlit mustard
    private static readonly Color LeafDark = SignatureArt.Rgb(132, 66, 34);
    private static readonly Color LeafGold = SignatureArt.Rgb(222, 178, 82);
    private static readonly Color Twig = SignatureArt.Rgb(92, 72, 62);
    private static readonly Color Litter = SignatureArt.Rgb(148, 84, 46);      // dead leaves
    private static readonly Color LitterDark = SignatureArt.Rgb(106, 60, 38);
    private static readonly Color LitterLit = SignatureArt.Rgb(190, 116, 58);
    private static readonly Color LitterGold = SignatureArt.Rgb(214, 160, 76);
    private static readonly Color Mud = SignatureArt.Rgb(112, 86, 66);         // the rut
    private static readonly Color MudDark = SignatureArt.Rgb(86, 66, 52);
    private static readonly Color MudLit = SignatureArt.Rgb(138, 110, 84);
    private static readonly Color Puddle = SignatureArt.Rgb(190, 194, 194);
    private static readonly Color PuddleLit = SignatureArt.Rgb(232, 236, 236);
    private static readonly Color Chalk = SignatureArt.Rgb(240, 238, 228);     // worn lane chalk
    private static readonly Color ChalkDim = SignatureArt.Rgb(200, 192, 176);
    private static readonly Color Tan = SignatureArt.Rgb(212, 178, 130);       // toadstool caps
    private static readonly Color TanLit = SignatureArt.Rgb(238, 214, 170);
    private static readonly Color TanDark = SignatureArt.Rgb(158, 122, 86);
    private static readonly Color Stem = SignatureArt.Rgb(234, 224, 202);      // warm-pale stems
    private static readonly Color Bracken = SignatureArt.Rgb(178, 98, 40);     // warm fern
    private static readonly Color BrackenDark = SignatureArt.Rgb(122, 62, 30);
    private static readonly Color LogBark = SignatureArt.Rgb(96, 74, 60);
    private static readonly Color LogEnd = SignatureArt.Rgb(196, 160, 118);
    private static readonly Color LogRing = SignatureArt.Rgb(150, 116, 84);

    // --------------------------------------------------------------- the bell

    private static readonly Color Brass = SignatureArt.Rgb(212, 166, 70);
    private static readonly Color BrassLit = SignatureArt.Rgb(250, 222, 140);
    private static readonly Color BrassDark = SignatureArt.Rgb(132, 94, 40);
    private static readonly Color CordColor = SignatureArt.Rgb(84, 66, 54);

    // ---------------------------------------------------- the rain and the rivals

    private static readonly Color Wet = SignatureArt.Rgb(226, 232, 238);       // rain in the air
    private static readonly Color Drip = SignatureArt.Rgb(236, 242, 248);
    private static readonly Color Spray = SignatureArt.Rgb(214, 234, 250);     // sneeze mist
    private static readonly Color Rival = SignatureArt.Rgb(70, 76, 92);        // dark rider
    private static readonly Color RivalRim = SignatureArt.Rgb(232, 236, 238);  // rider rim light

    /// <summary>
    /// Sound and cry cues on the scene clock, tied to the same constants the paint methods use. The
    /// extra spore sound at 1.35 lands just after Bump1.
    /// </summary>
    public override CutawayCue[] Cues => new[]
    {
        CutawayCue.Sound(0.04f, "DUN_Rain_Dance", 0.3f),
        CutawayCue.Sound(Swell, "DUN_Growth", 0.45f),     // the cap swelling before the burst
        CutawayCue.Sound(Burst, "DUN_Stun_Spore", 0.7f),
        CutawayCue.Cry(Burst + 0.06f, 0.8f),
        CutawayCue.Sound(Go, "DUN_Heal_Bell", 0.5f),
        CutawayCue.Sound(Bump1, "DUN_Bounced", 0.5f),
        CutawayCue.Sound(1.35f, "DUN_Stun_Spore", 0.4f),
        CutawayCue.Sound(Bump2, "DUN_Bounced", 0.45f),
        CutawayCue.Sound(NearSneezes[0], "DUN_Hit_Neutral", 0.45f),
        CutawayCue.Sound(FarSneezes[0], "DUN_Hit_Neutral", 0.4f),
        CutawayCue.Sound(NearSneezes[1], "DUN_Hit_Neutral", 0.4f),
        CutawayCue.Sound(FarSneezes[1], "DUN_Hit_Neutral", 0.35f),
        CutawayCue.Sound(2f, "DUN_Speed_Down", 0.45f),
        CutawayCue.Sound(ExitFrom, "DUN_Tile_Step", 0.5f),
    };

    // ------------------------------------------------------------- the bake

    public override void Bake(Vector2I cells)
    {
        // Sizes and offsets are stored so the paint methods draw at the scale the textures were
        // baked at.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        var o = _o2;
        int cols = _v1.X + 2, lanes = _v1.Y + 2;

        // Close-up: a wood taller than the view, so it can tilt away.
        var wood = new SignatureArt.Bake(cols, lanes + TiltBy);
        // Ground row in the tall texture, 26 rows above its bottom. Once the tilt has scrolled
        // TiltBy rows, the floor sits near the view's lower edge.
        int ground = TiltBy + lanes - 26;
        wood.Gradient(0, ground, SkyMist);
        // The fixed seed gives the same trunk layout on every bake.
        var rng = new Random(23);
        // Painted back to front, so later calls cover earlier ones: faint ghost trunks 1–2 px wide
        // spaced 14–29 columns apart, then far trunks 3–4 px wide spaced 30–49 apart, then two
        // near trunks.
        for (int x = rng.Next(10); x < cols; x += 14 + rng.Next(16))
            Trunk(wood, x, 1 + rng.Next(2), 0, ground, Ghost, Ghost, Ghost, 0, 0.7f);
        for (int x = rng.Next(16); x < cols; x += 30 + rng.Next(20))
            Trunk(wood, x, 3 + rng.Next(2), 0, ground, FarTrunk, FarTrunkLit, FarTrunk, 0, 0.55f);
        Trunk(wood, 30, 9, 0, ground + 2, Bark, BarkLit, BarkDark, 7, 0.2f);
        Trunk(wood, cols - 30, 14, 0, ground + 3, Bark, BarkLit, BarkDark, 11, 0.1f);
        Canopy(wood, 36, 31, 6f);
        Bough(wood, new Vector2(-4f, 44f), new Vector2(cols + 4, 36f), 3, 37);
        LeafFloor(wood, ground, wood.Height, 41);
        for (int y = ground + 1; y < wood.Height; y++)
        {
            int x = (int)(cols * 0.72f) - (y - ground) * 3 / 5;
            for (int k = 0; k < 3; k++)
                wood.Put(x + k, y, SpeedFx.Hash(x + k, y * 7) > 0.85f ? ChalkDim : Chalk);
        }
        wood.Oval(cols - 54, wood.Height - 9, cols - 26, wood.Height - 3, SignatureArt.Mix(Puddle, Litter, 0.3f));
        for (int x = cols - 50; x < cols - 30; x++) wood.Put(x, wood.Height - 9, LitterDark);
        for (int x = cols - 46; x < cols - 36; x++)
            if (SpeedFx.Hash(x, 3) > 0.3f) wood.Put(x, wood.Height - 6, Puddle);
        // Small toadstools along the back edge of the litter, with a 0 or 1 row stagger; larger
        // ones stand at the bottom edge.
        foreach (var (x, dy, size) in new[] { (8, 1, 3), (20, 0, 2), (98, 1, 2), (112, 0, 3), (126, 1, 2) })
            Toadstool(wood, x, ground + 3 + dy, size);
        foreach (var (x, size) in new[] { (4, 4), (cols - 12, 5), (cols - 22, 3) })
            Toadstool(wood, x, wood.Height - 2, size);
        _wood1 = wood.Texture();
        // Close-up rain covers only the visible view rectangle, not the tall texture, since the
        // texture scrolls under it.
        _drizzle1 = new SignatureArt.Rain(26, new Rect2(0, 0, cols, lanes), 51, new Vector2(0.22f, 1f), 70f, 100f, 2f, 3f,
            new[] { Wet with { A = 0.35f }, Wet with { A = 0.22f } });

        // Stage: the forest, the muddy ride, its puddles and the chalk line.
        var ride = new SignatureArt.Bake(_width2, _height2);
        int floor = o.Y + Floor;
        ride.Gradient(0, floor, SkyMist);
        // A separate fixed seed for the stage, so its trunks differ from the close-up's but repeat
        // on every bake.
        rng = new Random(7);
        for (int x = rng.Next(8); x < ride.Width; x += 10 + rng.Next(14))
            Trunk(ride, x, 1 + rng.Next(2), 0, floor, Ghost, Ghost, Ghost, 0, 0.7f);
        for (int x = rng.Next(14); x < ride.Width; x += 24 + rng.Next(22))
            Trunk(ride, x, 2 + rng.Next(3), 0, floor + 1, FarTrunk, FarTrunkLit, FarTrunk, 0, 0.55f);
        // Near trunks take w * 3 as their seed, so each gets its own knot and moss pattern.
        foreach (var (x, w) in new[] { (52, 8), (236, 6), (268, 9) })
            Trunk(ride, o.X + x, w, 0, floor + 3, Bark, BarkLit, BarkDark, w * 3, 0.2f);
        Canopy(ride, o.Y + CanopyFoot, 17, 9f);
        Bough(ride, new Vector2(o.X + 10, o.Y + 36), new Vector2(o.X + 214, o.Y + 46), 4, 19);
        // Two wide trunks frame the stage at its left and right edges.
        Trunk(ride, o.X - 6, 22, 0, floor + 4, Bark, BarkLit, BarkDark, 5, 0f);
        Trunk(ride, o.X + 296, 20, 0, floor + 4, Bark, BarkLit, BarkDark, 9, 0f);
        LeafFloor(ride, floor, ride.Height, 13);
        for (int y = o.Y + RideTop; y < o.Y + RideFoot; y++)
            for (int x = 0; x < ride.Width; x++)
            {
                // row counts from RideTop. Rows 0 and 41 edge the lane with dark litter, rows 9–10
                // and 30–31 draw dark-then-lit ridges as ruts, and sparse gold flecks override
                // everything.
                int row = y - o.Y - RideTop;
                float n = SpeedFx.Hash(x, y * 5 + 3);
                var col = n < 0.12f ? MudDark : n > 0.9f ? MudLit : Mud;
                if (row == 0 || y == o.Y + RideFoot - 1) col = LitterDark;
                if (row == 9 || row == 30) col = MudDark;
                if (row == 10 || row == 31) col = MudLit;
                if (SpeedFx.Hash(x / 2, y + 91) > 0.95f) col = LitterGold;
                ride.Put(x, y, col);
            }
        // Each puddle is centred on a rut's lit row (RideTop + 10 or + 31). It gets a dark rim on
        // its top line and hashed glints on its lower line.
        foreach (var (x, y, half) in Puddles(o))
        {
            ride.Oval(x - half, y - 1, x + half, y + 2, SignatureArt.Mix(Puddle, Mud, 0.35f));
            for (int k = -half + 2; k < half - 1; k++) ride.Put(x + k, y - 1, MudDark);
            for (int k = -half / 2; k < half / 3; k++)
                if (SpeedFx.Hash(k, y) > 0.3f) ride.Put(x + k, y + 1, Puddle);
        }
        for (int y = o.Y + RideTop + 1; y < o.Y + RideFoot - 1; y++)
        {
            int x = o.X + 190 - (y - o.Y - RideTop) * 9 / 20;
            for (int k = 0; k < 2; k++)
                ride.Put(x + k, y, SpeedFx.Hash(x + k, y * 7) > 0.85f ? ChalkDim : Chalk);
        }
        // A fairy ring of toadstools, a few strays, the log and the ferns in front.
        for (int k = 0; k < 9; k++)
        {
            // Angles from 0.1π to 0.9π in eight steps put nine toadstools on the lower arc of an
            // ellipse around (236, 162), with radii 56 across and 10 down. Sizes alternate 2 and
            // 3.
            float a = MathF.PI * (0.1f + 0.8f * k / 8f);
            Toadstool(ride, (int)(o.X + 236 + 56f * Mathf.Cos(a)), (int)(o.Y + 162 + 10f * Mathf.Sin(a)), 2 + k % 2);
        }
        foreach (var (x, y, size) in new[] { (o.X + 84, o.Y + 156, 2), (o.X + 98, o.Y + 160, 3), (o.X + 120, o.Y + 154, 2) })
            Toadstool(ride, x, y, size);
        // The log and the ferns are baked last, so they sit over the ride's front edge.
        Log(ride, o.X - 4, o.Y + 166, 64);
        foreach (var (x, lean) in new[] { (o.X + 72, -1), (o.X + 86, 1), (o.X + 170, -1), (o.X + 314, -1) })
            Frond(ride, x, o.Y + 182, 22, lean);
        _ride2 = ride.Texture();
        // Denser stage rain over the whole stage texture.
        _drizzle2 = new SignatureArt.Rain(90, new Rect2(0, 0, _width2, _height2), 61, new Vector2(0.22f, 1f), 140f, 190f, 3f, 5f,
            new[] { Wet with { A = 0.4f }, Wet with { A = 0.25f } });
    }

    /// <summary>
    /// Shared by Bake and PaintStage, so the ripple rings land on the baked puddles.
    /// </summary>
    private static (int x, int y, int half)[] Puddles(Vector2I o) => new[]
    {
        (o.X + 60, o.Y + RideTop + 10, 8),
        (o.X + 236, o.Y + RideTop + 31, 10),
        (o.X + 290, o.Y + RideTop + 10, 6),
        (o.X + 34, o.Y + RideTop + 31, 7),
    };

    /// <summary>
    /// Paints a vertical trunk from row y0 to y1 with x0 as its left edge. Column 0 takes the dark
    /// tone and the last two columns the lit tone; trunks 6 or more wide also get a root flare,
    /// hashed knots and moss near the foot. Each pixel is blended toward MistLow by fog × a factor
    /// that rises from 0.3 at the top to 1.0 at the foot.
    /// </summary>
    private static void Trunk(SignatureArt.Bake b, int x0, int w, int y0, int y1, Color body, Color lit, Color dark, int seed, float fog)
    {
        int flare = w >= 6 ? w / 3 : 0;
        for (int y = y0; y < y1; y++)
        {
            // The flare grows over the last six rows. Width 9 gives flare 3, so the bottom row
            // spreads 2 px on each side, and the flare pixels take the dark or lit edge tone.
            int spread = y > y1 - 6 ? (y - (y1 - 6)) * flare / 6 : 0;
            for (int x = x0 - spread; x < x0 + w + spread; x++)
            {
                int dx = x - x0;
                var col = dx <= 0 ? dark : dx >= w - 2 ? lit : body;
                // Hashing dx / 3 and y / 9 makes each knot a 3-by-9 patch.
                if (w >= 6 && dx > 1 && dx < w - 2 && SpeedFx.Hash(seed * 31 + dx / 3, y / 9) > 0.9f)
                    col = BarkEye;
                // Moss covers only the lowest ten rows, left of centre, on wide trunks.
                if (w >= 6 && y > y1 - 10 && dx < w / 2 && SpeedFx.Hash(x, y + seed) > 0.4f)
                    col = SpeedFx.Hash(x + 3, y) > 0.7f ? MossLit : Moss;
                // Math.Max keeps a single-row trunk from dividing by zero.
                b.Put(x, y, SignatureArt.Mix(col, MistLow, fog * (0.3f + 0.7f * (y - y0) / Math.Max(1, y1 - y0))));
            }
        }
    }

    /// <summary>
    /// Fills rows above foot − 2·size with hashed leaf tones, then walks ovals of random size along
    /// the lower edge to scallop it. Each oval gets a dark rim, a mid fill, a lit crown, scattered
    /// dots and a gold fringe. The seeded Random keeps the layout stable across bakes.
    /// </summary>
    private static void Canopy(SignatureArt.Bake b, int foot, int seed, float size)
    {
        var rng = new Random(seed);
        for (int x = 0; x < b.Width; x++)
            for (int y = 0; y < foot - 2f * size; y++)
                b.Put(x, y, SpeedFx.Hash(x / 2 + seed, y / 2) > 0.75f ? Leaf : LeafDark);
        // Steps of 1 to 1.8 times size. Starting at −size and running past the width keeps the
        // scallops unbroken at both edges.
        for (float x = -size; x < b.Width + size; x += size * (1f + 0.8f * (float)rng.NextDouble()))
        {
            float y = foot - size * (0.7f + 1.1f * (float)rng.NextDouble());
            float rx = size * (1.1f + 0.6f * (float)rng.NextDouble());
            float ry = size * (0.6f + 0.3f * (float)rng.NextDouble());
            b.Oval((int)(x - rx), (int)(y - ry), (int)(x + rx), (int)(y + ry), LeafDark);
            b.Oval((int)(x - rx + 1f), (int)(y - ry), (int)(x + rx - 1f), (int)(y + ry - 2f), Leaf);
            b.Oval((int)(x - rx * 0.3f), (int)(y - ry), (int)(x + rx * 0.8f), (int)(y - ry * 0.1f), LeafLit);
            // The dot count grows with area: rx 8 gives 16 dots inside the oval.
            for (int i = 0; i < (int)(rx * rx * 0.25f); i++)
            {
                float a = SpeedFx.Hash(i, seed + (int)x) * MathF.Tau;
                float r = SpeedFx.Hash(i + 5, seed + (int)x);
                b.Put((int)(x + Mathf.Cos(a) * rx * r), (int)(y + Mathf.Sin(a) * ry * r),
                    i % 3 == 0 ? LeafDark : i % 3 == 1 ? LeafLit : LeafGold);
            }
            for (int i = 0; i < (int)rx; i++)
            {
                int px = (int)(x - rx + 1f + SpeedFx.Hash(i, seed + (int)x * 3) * 2f * (rx - 1f));
                int py = (int)(y + ry - 1f + SpeedFx.Hash(i + 9, seed) * 3f);
                b.Put(px, py, LeafGold);
                b.Put(px + 1, py, LeafLit);
                b.Put(px, py + 1, Leaf);
            }
        }
    }

    /// <summary>
    /// Takes one sample per pixel of length between the two points. Each sample is lifted into an
    /// upward arch of up to about 6 px that sags less toward the end. Thickness tapers from thick +
    /// 2 rows at the start to exactly 1 at the tip, where f = 1.
    /// </summary>
    private static void Bough(SignatureArt.Bake b, Vector2 from, Vector2 to, int thick, int seed)
    {
        int steps = (int)(to - from).Length();
        for (int s = 0; s <= steps; s++)
        {
            float f = (float)s / steps;
            var p = from.Lerp(to, f) + new Vector2(0f, -6f * Mathf.Sin(f * MathF.PI) * (1f - f * 0.5f));
            int h = Math.Max(1, (int)Mathf.Round(thick + 2 - (thick + 1) * f));
            for (int i = 0; i < h; i++)
                b.Put((int)p.X, (int)p.Y + i, i == 0 ? BarkLit : i == h - 1 ? BarkDark : Bark);
            // A twig sprouts every 23 samples, starting at sample 11, except in the last 10% of
            // the bough.
            if (s % 23 == 11 && f < 0.9f)
                b.Line(new[] { p, p + new Vector2(6f, -5 - s % 3) }, Twig);
        }
        // Hanging leaf tufts along the bough.
        int tufts = (int)((to - from).Length() / 9f);
        for (int j = 0; j < tufts; j++)
        {
            float k = (j + 0.5f) / tufts;
            // Follows the same arch as the bough, 1 px lower, so tufts hang from its underside.
            var p = from.Lerp(to, k) + new Vector2(0f, 1f - 6f * Mathf.Sin(k * MathF.PI) * (1f - k * 0.5f));
            int len = 5 + (int)(6f * SpeedFx.Hash(j, seed));
            b.Line(new[] { p, p + new Vector2(2f, len) }, Twig);
            for (int n = 0; n < len; n += 2)
            {
                // Leaf ovals alternate left and right of the stalk every two rows as the tuft
                // descends.
                var q = p + new Vector2((float)(2 * n) / len + (n % 4 == 0 ? -2 : 2), n + 1);
                b.Oval((int)q.X - 1, (int)q.Y, (int)q.X + 1, (int)q.Y + 1, SpeedFx.Hash(j, n + seed) > 0.6f ? LeafLit : Leaf);
            }
        }
    }

    /// <summary>
    /// Fills rows y0 up to y1 with leaf litter. Hashing x / 2 makes the tones run in 2-px pairs,
    /// and the top row is misted to soften the edge.
    /// </summary>
    private static void LeafFloor(SignatureArt.Bake b, int y0, int y1, int seed)
    {
        for (int y = y0; y < y1; y++)
            for (int x = 0; x < b.Width; x++)
            {
                float n = SpeedFx.Hash(x / 2 + seed, y + seed * 3);
                float gold = SpeedFx.Hash(x + 7, y / 2 + seed);
                var col = n < 0.2f ? LitterDark : n > 0.8f ? LitterLit : Litter;
                if (gold > 0.93f) col = LitterGold;
                if (y == y0) col = SignatureArt.Mix(Litter, MistLow, 0.3f);
                b.Put(x, y, col);
            }
    }

    /// <summary>
    /// Stands on (x, y): a 2-px stem size + 1 rows tall, then layered cap ovals reaching up to y −
    /// 2·size − 1. Size 2 gives a 3-row stem and a cap that tops out at y − 5.
    /// </summary>
    private static void Toadstool(SignatureArt.Bake b, int x, int y, int size)
    {
        for (int k = 0; k < size + 1; k++)
        {
            b.Put(x, y - k, Stem);
            b.Put(x + 1, y - k, SignatureArt.Mix(Stem, TanDark, 0.3f));
        }
        int top = y - size - 1 - size;
        b.Oval(x - size - 1, top, x + size + 2, y - size, TanDark);
        b.Oval(x - size, top, x + size + 1, y - size - 1, Tan);
        b.Oval(x - size / 2, top, x + size / 2 + 1, top + Math.Max(1, size / 2), TanLit);
    }

    /// <summary>
    /// Lies with its left end at x and its cut end at x + length, about 16 rows tall around y. Moss
    /// lines run along the top, and the round end face is drawn last in three rings.
    /// </summary>
    private static void Log(SignatureArt.Bake b, int x, int y, int length)
    {
        b.Polygon(new[]
        {
            new Vector2(x, y - 8), new Vector2(x + length, y - 7),
            new Vector2(x + length, y + 7), new Vector2(x, y + 8),
        }, LogBark);
        for (int k = x; k < x + length; k++)
        {
            b.Put(k, y - 8 + (k - x) / length, MossLit);
            if (SpeedFx.Hash(k, 5) > 0.3f) b.Put(k, y - 7, Moss);
            if (SpeedFx.Hash(k / 3, 9) > 0.6f) b.Put(k, y - 6, Moss);
            if (SpeedFx.Hash(k, 2) > 0.85f) b.Put(k, y + 2, SignatureArt.Mix(LogBark, BarkDark, 0.5f));
        }
        b.Oval(x + length - 5, y - 7, x + length + 5, y + 7, LogBark);
        b.Oval(x + length - 4, y - 6, x + length + 4, y + 6, LogEnd);
        b.Oval(x + length - 2, y - 3, x + length + 2, y + 3, LogRing);
        b.Put(x + length, y, LogBark);
    }

    /// <summary>
    /// Grows the stalk in height segments up from (x, y), bending sideways by lean × 10·d², so the
    /// tip leans 10 px. Every second segment adds leaflets whose reach shrinks from 5 px near the
    /// base to 1 at the tip.
    /// </summary>
    private static void Frond(SignatureArt.Bake b, int x, int y, int height, int lean)
    {
        var prev = new Vector2(x, y);
        for (int k = 1; k <= height; k++)
        {
            float d = (float)k / height;
            var p = new Vector2(x + lean * 10 * d * d, y - height * Mathf.Sin(d * 1.4f));
            b.Line(new[] { prev, p }, BrackenDark);
            int reach = (int)(5f * (1f - d)) + 1;
            if (k % 2 == 0)
            {
                b.Line(new[] { p, p + new Vector2(-reach, 1f) }, Bracken);
                b.Line(new[] { p, p + new Vector2(reach, 1f) }, Bracken);
            }
            prev = p;
        }
    }

    // ---------------------------------------------------------- spores and rivals

    private Color SporeColor(int i) => (i % 3) switch
    {
        0 => _pale,
        1 => _capLight,
        _ => _spot,
    };

    // A pair of powder puffs, one off each vent, stepping through the sheet’s puff frames.
    private void Puffs(CanvasItem c, float t, float at, float fps, Vector2 left, Vector2 right, float alpha, int first = PuffFirst)
    {
        if (t < at) return;
        int step = SignatureArt.Step(t - at, fps);
        if (first + step > PuffLast) return;
        // Frames past 14 draw at 60% of the given alpha.
        float a = alpha * (first + step > 14 ? 0.6f : 1f);
        // The two draws are mirrored and nudged 2 px outward from their vents, rising one row per
        // sheet step.
        _puff.Draw(c, first + step, (left + new Vector2(-2f, -2 - step)).Floor(), 56, false, 0, 96, new Color(1f, 1f, 1f, a));
        _puff.Draw(c, first + step, (right + new Vector2(2f, -2 - step)).Floor(), 56, true, 0, 96, new Color(1f, 1f, 1f, a));
    }

    // A burst of spore dots flung out from one point, settling and fading over 1.4 s.
    private void Scatter(PixelPen pen, float t, float at, Vector2 from, int count, float speed, int seed, float drift = 0f)
    {
        // Each spore flies out at a hashed angle and speed, easing toward a stop at v / 4: the
        // factor 1 − e^(−4·age) is 0.86 at age 0.5. It also drifts sideways and falls 6·age²,
        // which is 11.8 px by age 1.4.
        float age = t - at;
        if (age < 0f || age > 1.4f) return;
        for (int k = 0; k < count; k++)
        {
            float a = SpeedFx.Hash(k, seed) * MathF.Tau;
            float v = speed * (0.35f + 0.65f * SpeedFx.Hash(k, seed + 1));
            var p = (from + Vector2.FromAngle(a) * v * (1f - Mathf.Exp(-age * 4f)) / 4f
                + new Vector2(drift * age, 6f * age * age)).Floor();
            // Alpha (1.4 − age) × 1.5 stays at 1 until age ≈ 0.73 and then fades out. Every sixth
            // spore is 2 px.
            pen.Dot(p, SporeColor(k) with { A = Math.Clamp((1.4f - age) * 1.5f, 0f, 1f) }, k % 6 == 0 ? 2 : 1);
        }
    }

    // A steady stream of spores born at the vents, alternating sides.
    private void Drift(PixelPen pen, float t, float from, Func<float, int, Vector2> vent, float rate, float life, float reach, int seed)
    {
        // Works out which spore indices are alive at t instead of storing any: index k is born at
        // from + k / rate and lives life seconds. With from 0.48, rate 18 and life 0.5 at t = 1.0,
        // first is 0 and last is 9, so ten spores draw.
        int first = Math.Max(0, Mathf.FloorToInt((t - life - from) * rate));
        int last = Mathf.FloorToInt((t - from) * rate);
        for (int k = first; k <= last; k++)
        {
            float born = from + k / rate;
            float age = (t - born) / life;
            if (age < 0f || age >= 1f) continue;
            float e = SpeedFx.Hash(k, seed);
            float f = SpeedFx.Hash(k, seed + 1);
            // Starts at the vent chosen by k % 2 and heads up and sideways, then curves down as
            // the 0.4·reach·age² term grows. A small sine wobble keeps it from looking ruled.
            var p = (vent(born, k % 2)
                + new Vector2(((e - 0.4f) * 1.6f + 0.8f) * reach * age, -(0.5f + 0.6f * f) * reach * age + 0.4f * reach * age * age)
                + new Vector2(Mathf.Sin(t * 3f + k) * 1.2f, 0f)).Floor();
            // Fades as 1 − age², so a spore is still at 75% alpha half-way through its life.
            pen.Dot(p, SporeColor(k) with { A = 1f - age * age }, 1);
        }
    }

    // The head’s sneeze pose: rearing back (-1) before each sneeze, snapping forward (+1), easing out.
    private static float SneezeAt(float t, float[] times)
    {
        // Checks the sneezes in order and returns from the first window that holds t, or 0 outside
        // all of them. Each window runs from 0.16 s before to 0.32 s after its sneeze. The near
        // sneezes at 1.5 and 1.78 overlap from 1.62 to 1.82, and there the first sneeze's ease-out
        // is returned.
        foreach (float at in times)
        {
            if (t >= at - 0.16f && t < at)
                return -SignatureArt.EaseOut((t - (at - 0.16f)) / 0.16f);
            if (t >= at && t < at + 0.05f)
                return Mathf.Lerp(-1f, 1f, (t - at) / 0.05f);
            if (t >= at + 0.05f && t < at + 0.32f)
                return 1f - SignatureArt.EaseIn((t - at - 0.05f) / 0.27f);
        }
        return 0f;
    }

    /// <summary>
    /// Head offset in figure units. Rearing back moves it up and left by up to (2, 3); the snap
    /// forward moves it down and right by up to (3, 3).
    /// </summary>
    private static Vector2 Head(float sneeze)
        => new Vector2(6f, -33f) + (sneeze < 0f ? new Vector2(-2f, -3f) * -sneeze : new Vector2(3f, 3f) * sneeze);

    private static void DrawRival(PixelPen pen, Vector2 feet, float s, int step, bool running, float sneeze)
    {
        // Draws a stick rider standing at feet, scaled by s. The three passes draw the same shapes
        // shifted, so the last dark pass leaves light rims on the top and left.
        var head = Head(sneeze);
        int width = Math.Max(1, (int)Mathf.Round(3f * s));
        // Two rim passes offset up and left, then the dark figure over them.
        var passes = new[]
        {
            (new Vector2(0f, -1f), RivalRim),
            (new Vector2(-1f, 0f), RivalRim with { A = 0.6f }),
            (Vector2.Zero, Rival),
        };
        foreach (var (shift, col) in passes)
        {
            Vector2 P(float x, float y) => (feet + shift + new Vector2(x, y) * s).Floor();
            for (int side = -1; side <= 1; side += 2)
            {
                // While running, step parity decides which leg is raised, and the two sides take
                // opposite phases. Standing, the legs and arms hold a fixed pose.
                bool up = running && (step + (side > 0 ? 1 : 0)) % 2 == 0;
                var knee = running ? new Vector2(side + (up ? 5 : -3), -8f) : new Vector2(side * 2 + 4, -8f);
                var foot = running ? new Vector2(side + (up ? 8 : -6), up ? -2 : 0) : new Vector2(side * 3 + 1, 0f);
                pen.Line(P(side * 2, -15f), P(knee.X, knee.Y), col, width);
                pen.Line(P(knee.X, knee.Y), P(foot.X, foot.Y), col, width);
                pen.Oval(P(foot.X + 1f, foot.Y), new Vector2(3f, 1.5f) * s, col);
                var hand = running ? new Vector2(up ? 10 : -4, -19f) : new Vector2(9f, -14f);
                pen.Line(P(2f, -25f), P(hand.X, hand.Y), col, width);
            }
            pen.Blob(new[] { (P(1f, -22f), new Vector2(7f, 8f) * s), (P(0f, -15f), new Vector2(6f, 5f) * s) }, col);
            var h = P(head.X, head.Y);
            pen.Disc(h, 6f * s, col);
            pen.Oval(h + (new Vector2(6f, 1f) * s).Floor(), new Vector2(3.5f, 2.5f) * s, col);
            pen.Polygon(new[] { h + new Vector2(-3f, -3f) * s, h + new Vector2(-6f, -12f) * s, h + new Vector2(1f, -5f) * s }, col);
        }
        // The eye is drawn once, after all passes. For any nonzero pose it becomes a 3-px squint
        // line instead of a dot.
        var eye = (feet + (head + new Vector2(2f, -2f)) * s).Floor();
        if (sneeze != 0f)
        {
            pen.Line(eye + new Vector2(-1f, 0f), eye + new Vector2(1f, 0f), Colors.White, 1);
            return;
        }
        pen.Dot(eye, Colors.White, 1);
    }

    private void SneezeSpray(PixelPen pen, float t, float[] times, Vector2 feet, float s, int seed)
    {
        foreach (float at in times)
        {
            // Each sneeze plays for 0.42 s: a white star at the nose during the first 18%, a pale
            // cloud that grows and fades ahead, and 20 droplets.
            float d = (t - at) / 0.42f;
            if (d < 0f || d >= 1f) continue;
            // The nose uses the fully forward head, so the spray doesn't follow the rear-back
            // pose.
            var nose = feet + (Head(1f) + new Vector2(10f, 1f)) * s;
            if (d < 0.18f)
                pen.Star(nose.Floor(), 6f * s, 2f * s, 6, 0.3f, Colors.White);
            var cloud = (nose + new Vector2(6f + 12f * d, 1f) * s).Floor();
            pen.Disc(cloud, (3f + 6f * d) * s, _pale with { A = 0.65f * (1f - d) });
            for (int i = 0; i < 20; i++)
            {
                // Angles spread around 0.25 rad. Adding the sneeze time to the seed gives each
                // sneeze its own droplet pattern.
                float a = 0.25f + (SpeedFx.Hash(i, seed + (int)(at * 100f)) - 0.5f) * 1.2f;
                float r = (5f + 44f * SpeedFx.Hash(i, seed + 7)) * SignatureArt.EaseOut(d * 1.4f);
                var p = (nose + (Vector2.FromAngle(a) * r + new Vector2(0f, 10f * d * d)) * s).Floor();
                var col = i % 3 == 0 ? Colors.White : i % 3 == 1 ? Spray : SporeColor(i);
                pen.Dot(p, col with { A = 1f - d }, i % 4 == 0 ? 2 : 1);
            }
        }
    }

    // A sideways shudder while the cap swells, then a vertical jolt on the burst.
    public override Vector2I CloseView(float t)
    {
        // The base offset is (1, 1). During the swell the value passed to Jolt alternates between
        // 1 and 0; after the burst it alternates between 1 and −1, for about 0.08 s.
        if (t > 0.58f && t < Burst)
            return new(1 + Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : 0), 1);
        if (t >= Burst && t < 0.80f)
            return new(1, 1 + Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1));
        return new(1, 1);
    }

    // The wood tilts away, rain drips, the rival flinches at the burst, and the cap swells,
    // flashes and breathes spores out of both vents.
    public override void PaintClose(CanvasItem c, float t)
    {
        // Same margins Bake used for the close-up texture.
        int cols = _v1.X + 2, lanes = _v1.Y + 2;
        var pen = Pen(c);
        // Scrolls from 0 up to −TiltBy rows over TiltFor seconds after CloseFrom, rounded to whole
        // pixels so the texture stays on the pixel grid.
        float tilt = -Mathf.Round(TiltBy * SignatureArt.EaseBoth((t - CloseFrom) / TiltFor));
        c.DrawTexture(_wood1, new(0, tilt));
        float rain = tilt + TiltBy + lanes - 8;   // the ground line’s current screen height
        for (int k = 0; k < 7; k++)
        {
            // Seven drips, each looping every 0.5–0.8 s and falling by fall² × 140. A drip shows
            // only while it is above the rain line.
            float cycle = 0.5f + 0.3f * SpeedFx.Hash(k, 3);
            float fall = Mathf.PosMod(t + SpeedFx.Hash(k, 5) * cycle, cycle) / cycle;
            float x0 = 6 + SpeedFx.Hash(k, 7) * (cols - 12);
            float y = tilt + 44 - x0 * 8f / cols + 6 + fall * fall * 140f;
            if (y < rain) pen.Line(new Vector2(x0, y).Floor(), new Vector2(x0, y + 1).Floor(), Drip with { A = 0.8f });
        }
        // Zero until 0.05 s after the burst, then eases toward −1 over 0.12 s. The negative value
        // rears the rival back, shifts it 3 px left and squints its eye.
        float flinch = t < Burst + 0.05f ? 0f : -SignatureArt.EaseOut((t - Burst - 0.05f) / 0.12f);
        DrawRival(pen, new Vector2(16f - 3 * -flinch, rain), 1.2f, 0, false, flinch);

        // The sprite frame advances on an 8 fps step.
        int frame = SignatureArt.Step(t, 8f) % Sprite.Count;
        // ±1 px sideways wobble during the swell, on the same step as CloseView's shudder.
        float ride = t > 0.58f && t < Burst
            ? SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1 : 0;
        // The sprite stands at 45% of the view width, on the rain line.
        var wheels = new Vector2(Mathf.Round(cols * 0.45f) + ride, rain);
        var top = new Vector2(wheels.X - Mathf.Round(Sprite.Size.X / 2f), wheels.Y - _bottom);
        var bottom = new Vector2(wheels.X, wheels.Y + 1);
        var shadow = new Vector2(Sprite.Size.X * TiltFor, 2f);
        pen.Oval(bottom, shadow, MudDark with { A = 0.6f });
        Sprite.Draw(c, frame, top);

        // The cap’s pulsing glow while it swells, and the flash on the burst.
        float bloom = (t - Swell) / (Burst - Swell);
        // bloom rises from 0 to 1 between Swell and Burst, so the glow's alpha grows toward
        // 0.2–0.35, pulsing with sin(t·50).
        if (bloom is >= 0f and < 1f)
            _caps.Draw(c, frame, top, new Color(1f, 1f, 1f, bloom * (0.2f + 0.15f * Mathf.Sin(t * 50f))), true);
        // A white flash fading over 0.18 s from the burst.
        float flare = (t - Burst) / 0.18f;
        if (flare is >= 0f and < 1f)
            _caps.Draw(c, frame, top, new Color(1f, 1f, 1f, 0.8f * (1f - flare)), true);

        var mouth = top + _vents[frame][0];
        var flank = top + _vents[frame][1];
        // A light trickle from Swell until 1.12 s. After the burst a heavier stream takes over (30
        // per second, longer life, wider reach), overlapping the trickle briefly.
        if (t >= Swell && t < 1.12f)
            Drift(pen, t, Swell, (_, side) => top + _vents[frame][side], 18f, 0.5f, 12f, seed: 3);
        Puffs(c, t, Burst, 15f, mouth, flank, 0.9f);
        // 40 spores fly from midway between the vents, drifting right.
        Scatter(pen, t, Burst, (mouth + flank) / 2f, 40, 90f, seed: 11, drift: 8f);
        if (t >= Burst + 0.1f)
            Drift(pen, t, Burst + 0.1f, (_, side) => top + _vents[frame][side], 30f, 0.7f, 22f, seed: 5);

        // Rain is drawn last, over everything else.
        _drizzle1.Draw(pen, t, 0f);
    }

    // ---------------------------------------------------------------- stage

    private static float RacerX(float t)
    {
        // Holds at HomeX, creeps 16 px/s after 2 s, then adds an accelerating exit from ExitFrom.
        // At t = 2.5, if that is before ExitFrom, x is 158.
        float x = HomeX;
        if (t > 2f) x += 16f * (t - 2f);
        if (t > ExitFrom) x += 40f * (t - ExitFrom) + 220f * (t - ExitFrom) * (t - ExitFrom);
        return x;
    }

    private static float NearX(float t)
    {
        // Continuous pieces. At 300 px/s it reaches 143 at Bump1, then is pushed up to 85 px
        // further over 0.3 s (about 228 by 1.63). It runs at 20 px/s to about 234.4 at 1.95, then
        // accelerates away.
        if (t < Go) return NearFrom;
        float bumped = NearFrom + 300f * (Bump1 - Go);
        if (t < Bump1) return NearFrom + 300f * (t - Go);
        if (t < 1.63f) return bumped + 85f * SignatureArt.EaseOut((t - Bump1) / 0.3f);
        if (t < 1.95f) return bumped + 85f + 20f * (t - 1.63f);
        float late = t - 1.95f;
        return bumped + 85f + 20f * (1.95f - 1.63f) + 60f * late + 320f * late * late;
    }

    private static float FarX(float t)
    {
        // Same shape as NearX, but slower. At 160 px/s it reaches 168 at Bump2, then is pushed up
        // to 34 px further over 0.25 s. It runs at 40 px/s from 1.8 to 2.15 (about 202 to 216),
        // then accelerates away.
        if (t < Go) return FarFrom;
        float bumped = FarFrom + 160f * (Bump2 - Go);
        if (t < Bump2) return FarFrom + 160f * (t - Go);
        if (t < 1.8f) return bumped + 34f * SignatureArt.EaseOut((t - Bump2) / 0.25f);
        if (t < 2.15f) return bumped + 34f + 40f * (t - 1.8f);
        float late = t - 2.15f;
        return bumped + 34f + 40f * (2.15f - 1.8f) + 60f * late + 300f * late * late;
    }

    // A quick lane swerve around a bump, easing back over a quarter second.
    private static float Swerve(float t, float at)
    {
        // Zero outside the window from 0.08 s before to 0.25 s after the bump. It rises to 1
        // before the bump and eases back to 0 after it.
        if (t < at - 0.08f || t > at + 0.25f) return 0f;
        if (t < at) return SignatureArt.EaseOut((t - at + 0.08f) / 0.08f);
        return 1f - SignatureArt.EaseBoth((t - at) / 0.25f);
    }

    public override Vector2I StageView(float t)
    {
        // A sideways jolt for 0.08 s after Bump1 or 0.06 s after Bump2. since is reassigned inside
        // the condition, and the second test runs only when the first fails.
        float since = t - Bump1;
        if (since is > 0f and < 0.08f
            || (since = t - Bump2) is > 0f and < 0.06f)
            return new(Jolt(SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1), 0);
        return Vector2I.Zero;
    }

    /// <summary>
    /// Two vent points per sprite frame, in sprite-local pixels, filled by Load. Index 0 is in the
    /// left half of the cap, index 1 in the right.
    /// </summary>
    private Vector2[][] _vents = Array.Empty<Vector2[]>();
    /// <summary>
    /// Starts as the shared sheet; Load replaces it with the recoloured copy.
    /// </summary>
    private MoveSheet _puff = PowderSheet;

    // The rainy ride: the bell rings the start, the far rival swerves at the second bump and
    // the near one at the first, both sneeze, and the racer’s cap spills spores all the way.
    public override void PaintStage(CanvasItem c, float t)
    {
        var o = _o2;
        var pen = Pen(c);
        c.DrawTexture(_ride2, Vector2.Zero);
        // Rain drips over the back of the ride, and rings spreading on the puddles.
        for (int k = 0; k < 8; k++)
        {
            // Eight drips looping every 0.45–0.8 s along a shallow slope, each hidden once it
            // falls past RideTop + 6.
            float cycle = 0.45f + 0.35f * SpeedFx.Hash(k, 13);
            float fall = Mathf.PosMod(t + SpeedFx.Hash(k, 15) * cycle, cycle) / cycle;
            float x0 = _o2.X + 14 + SpeedFx.Hash(k, 17) * 196;
            float y = _o2.Y + 48 + (x0 - _o2.X) * 10f / 204f + fall * fall * 120f;
            if (y < _o2.Y + RideTop + 6)
                pen.Line(new Vector2(x0, y).Floor(), new Vector2(x0, y + 1).Floor(), Drip with { A = 0.8f });
        }
        foreach (var (x, y, half) in Puddles(_o2))
            for (int k = 0; k < 2; k++)
            {
                // Two rings per puddle, repeating every 0.625 s. The whole cycle count enters the
                // x hash, so each new ring appears at a fresh spot within the puddle's half-width.
                float fade = Mathf.PosMod(t * 1.6f + SpeedFx.Hash(x, k), 1f);
                var p = new Vector2(x + (SpeedFx.Hash(x, k + (int)(t * 1.6f + SpeedFx.Hash(x, k))) - 0.5f) * half, y);
                pen.Ring(p.Floor(), new Vector2(1f + 4f * fade, 0.5f + fade), PuddleLit with { A = 0.8f * (1f - fade) });
            }

        // The bell swings on its cord from “Go!”, its clapper knocking and rings spreading.
        float since = t - Go;
        // Damped swing with a 0.6 rad amplitude decaying by e^(−3·since), so about 0.03 rad
        // remains 1 s after Go. Before Go the bell hangs still.
        float swing = since < 0 ? 0f : 0.6f * Mathf.Sin(since * 22f) * Mathf.Exp(-since * 3f);
        var pivot = new Vector2(o.X + BellX, o.Y + BellTop);
        var hang = pivot + Vector2.Down.Rotated(swing) * Cord;
        // The bell's shape points rotate with the swing about the hang point, so the whole body
        // tilts.
        Vector2 Bell(float x, float y) => (hang + new Vector2(x, y).Rotated(swing)).Floor();
        pen.Line(pivot.Floor(), hang.Floor(), CordColor);
        pen.Polygon(new[] { Bell(-2, 0), Bell(2, 0), Bell(4, 6), Bell(5, 8), Bell(-5, 8), Bell(-4, 6) }, Brass);
        pen.Line(Bell(-1, 1), Bell(-3, 7), BrassLit);
        pen.Line(Bell(-5, 8), Bell(5, 8), BrassDark);
        // The clapper follows the same damped sine, phase-shifted by 1 rad, and sits still before
        // Go.
        pen.Dot(Bell(Mathf.Sin(since * 22f + 1) * 2f * (since < 0 ? 0 : Mathf.Exp(-since * 3f)), 9), BrassDark, 2);
        for (int k = 0; k < 3 && since >= 0f; k++)
        {
            // Three rings start 0.1 s apart, and each spreads and fades over 0.45 s.
            float ring = (since - k * 0.1f) / 0.45f;
            if (ring is >= 0f and < 1f)
                pen.Ring(Bell(0, 4), new Vector2(7 + 16 * ring, 5 + 12 * ring), BrassLit with { A = 0.8f * (1f - ring) });
        }

        // The far rival, behind the racer.
        int step = SignatureArt.Step(t, 12f);
        float rivalSneeze = SneezeAt(t, FarSneezes);
        // Drawn before the sprite, so the racer covers it. After Go it bobs up 1 px on even steps
        // and dips into its swerve around Bump2.
        var rival = new Vector2(Mathf.Round(o.X + FarX(t)),
            o.Y + FarLane + Mathf.Round(4f * Swerve(t, Bump2)) - (t > Go && step % 2 == 0 ? 1 : 0));
        DrawRival(pen, rival + new Vector2(Mathf.Round(2 * rivalSneeze), 0), 0.9f, step, t > Go, rivalSneeze);

        bool running = t > 2f;
        // The frame step runs at 6 fps once running and 8 fps before that.
        int frame = running ? SignatureArt.Step(t, 6f) % Sprite.Count : SignatureArt.Step(t, 8f) % Sprite.Count;
        // The racer shakes for a tenth of a second after each bump.
        float sinceBump1 = t - Bump1, sinceBump2 = t - Bump2;
        float jolt = sinceBump1 is > 0f and < 0.1f || sinceBump2 is > 0f and < 0.1f
            ? SignatureArt.Step(t, 30f) % 2 == 0 ? 1 : -1
            : 0;
        // The racer bobs 1 px on alternate 5 fps steps, but only while running.
        var racer = new Vector2(Mathf.Round(o.X + RacerX(t) + jolt), o.Y + Lane - (running && SignatureArt.Step(t, 5f) % 2 == 0 ? 1 : 0));
        var top = new Vector2(racer.X - Mathf.Round(Sprite.Size.X / 2f), racer.Y - _bottom);
        var shadow = new Vector2(racer.X, o.Y + Lane + 1);
        var bike = new Vector2(Sprite.Size.X * 0.4f, 2f);
        pen.Oval(shadow, bike, MudDark with { A = 0.7f });
        for (int k = 0; k < 6 && running; k++)      // mud kicked up behind the running racer
        {
            // Six mud puffs born every 0.25 s from 2 s, each living 0.5 s. Each is anchored to
            // RacerX at its birth, so it trails behind as the racer moves on.
            float born = 2f + k * 0.25f, age = (t - born) / 0.5f;
            if (age is >= 0f and < 1f)
                pen.Oval((new Vector2(o.X + RacerX(born) - Sprite.Size.X * 0.3f, o.Y + Lane) - new Vector2(4, 2) * age).Floor(),
                    new(2 + 3 * age, 1 + age), MudLit with { A = 0.7f * (1f - age) });
        }
        Sprite.Draw(c, frame, top);

        // The cap flashes on each bump.
        foreach (float h in new[] { Bump1, Bump2 })
        {
            // A white cap flash fading over 0.2 s after each bump.
            float flash = (t - h) / 0.2f;
            if (flash is >= 0f and < 1f)
                _caps.Draw(c, frame, top, new Color(1f, 1f, 1f, 0.7f * (1f - flash)), true);
        }

        // The near rival, in front of the racer.
        float nearSneeze = SneezeAt(t, NearSneezes);
        // Drawn after the sprite, so it passes in front. Using step + 1 puts its bob and stride
        // opposite the far rival's, and it swerves up out of the lane around Bump1.
        var near = new Vector2(Mathf.Round(o.X + NearX(t)),
            o.Y + NearLane - Mathf.Round(5f * Swerve(t, Bump1)) - (t > Go && (step + 1) % 2 == 0 ? 1 : 0));
        DrawRival(pen, near + new Vector2(Mathf.Round(2 * nearSneeze), 0), StageFrom, step + 1, t > Go, nearSneeze);

        var left = top + _vents[frame][0];
        var right = top + _vents[frame][1];
        // A slower trailing puff from StageFrom that starts four frames into the sequence, then a
        // fresh puff on each bump.
        Puffs(c, t, StageFrom, 12f, left, right, 0.75f, first: PuffFirst + 4);
        Puffs(c, t, Bump1, 16f, left, right, 0.85f);
        Puffs(c, t, Bump2, 16f, left, right, 0.8f, first: PuffFirst + 1);
        // The two bump scatters drift in opposite directions, so their clouds don't stack.
        Scatter(pen, t, Bump1, (left + right) / 2f, 26, 70f, seed: 21, drift: -10f);
        Scatter(pen, t, Bump2, (left + right) / 2f, 22, 60f, seed: 31, drift: 14f);
        // Each spore starts from RacerX at its birth time, so older spores stay where the racer
        // was instead of riding along. The row and vent offsets come from the current frame.
        Drift(pen, t, StageFrom, (born, side) => new Vector2(Mathf.Round(o.X + RacerX(born)) - Mathf.Round(Sprite.Size.X / 2f), racer.Y - _bottom)
            + _vents[frame][side], 22f, 1.1f, 26f, seed: 7);

        // Each rival gets its own seed, so their droplet patterns differ.
        SneezeSpray(pen, t, FarSneezes, rival, 0.9f, seed: 41);
        SneezeSpray(pen, t, NearSneezes, near, StageFrom, seed: 43);

        // Stage rain is drawn last, over the rivals, the racer and the spores.
        _drizzle2.Draw(pen, t, 0f);
    }
}
