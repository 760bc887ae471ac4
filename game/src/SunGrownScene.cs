/*
 * Plays a two-part sunrise cutaway for Exeggcute or Exeggutor. The close view shows the racer lit
 * by a rising sun, and the stage view runs it down a scrolling shore road while the sky turns from
 * dawn to noon. Load checks the species and prepares recoloured copies of the sprite; for
 * Exeggutor it also builds a crown-only copy. Bake then renders every static layer once into
 * textures, and the stage layers come in paired dawn and noon versions. PaintClose and PaintStage
 * redraw each frame from the time t alone: RacerX, Cam, Morning and Taken turn t into position,
 * scroll, daylight and boost state, so any frame can be painted without stepping through the
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// Sun-Grown: an Exeggcute or Exeggutor soaks up the sunrise on the beach in the close, then runs the shore under a sky
/// that turns from dawn to noon, taking a boost at each pulse and passing the finish arch while three rivals keep pace.
public sealed class SunGrownScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    private const float RiseFor = 0.4f;                                     // the sun clears the sea
    private const float Reach = 0.4f;
    private const float SweepFor = 0.3f;                                    // the light sweeping over the racer
    /// <summary>
    /// When the crown starts to rise and glow in the close; the glow ramps up over the next 0.33 s.
    /// </summary>
    private const float Soak = 0.72f;
    private const float Go = 1.12f;                                         // the racer sets off

    /// <summary>
    /// Boost times in seconds, in ascending order. Taken relies on that order when it counts the
    /// pulses already passed, each one adds a Surge in RacerX, and the cue list gives the three
    /// before 2.5 s the Growth sound and the last one Stat_Up.
    /// </summary>
    private static readonly float[] Pulses = { 1.45f, 1.85f, 2.25f, 2.65f };
    /// <summary>
    /// Row offsets below the stage origin _o2.Y: the horizon at 72, the reef's surf line at 86 and
    /// the waterline at 100, with the road beginning 4 rows further down at 104.
    /// </summary>
    private const int Horizon = 72;
    private const int Reef = 86;
    private const int Beach = 100;

    // ---- The running view. ----
    private const float LineX = 128f;
    /// <summary>
    /// Pixels per second, shared by RacerX and Cam. Because the racer and the camera move at the
    /// same speed, the racer keeps a roughly fixed screen position, and what is left visible is the
    /// surges and start-up lags.
    /// </summary>
    private const float Pace = 110f;
    private const float Surge = 44f;
    /// <summary>
    /// Ground rows below _o2.Y where runners' feet sit. Larger means nearer the viewer, and the
    /// painting order follows that.
    /// </summary>
    private const int FarLane = 112;
    private const int MidLane = 119;
    private const int Lane = 127;
    private const int NearLane = 138;
    /// <summary>
    /// Rival x offsets from the stage origin rather than from the road. Cam is never subtracted
    /// from them, so the rivals hold their place on screen and appear to keep pace.
    /// </summary>
    private static readonly float[] RivalAt = { 140f, 172f, 204f };
    /// <summary>
    /// Widths of the tiled road, palm and sea textures. Each is repeated across the stage at its
    /// own scroll rate of 1.0, 0.8 and 0.1 times the camera.
    /// </summary>
    private const int RoadPeriod = 64;
    private const int PalmPeriod = 200;
    private const int SeaPeriod = 320;

    /// <summary>
    /// Gradient stops from top to bottom. This set is used by both the close's sky and the stage's
    /// dawn sky.
    /// </summary>
    private static readonly Color[] SkyDawn =
    {
        SignatureArt.Rgb(112, 112, 176),
        SignatureArt.Rgb(196, 138, 168),
        SignatureArt.Rgb(246, 168, 140),
        SignatureArt.Rgb(255, 204, 150),
        SignatureArt.Rgb(255, 228, 176),
    };
    private static readonly Color[] SkyNoon =
    {
        SignatureArt.Rgb(34, 104, 196),
        SignatureArt.Rgb(64, 146, 222),
        SignatureArt.Rgb(112, 186, 236),
        SignatureArt.Rgb(168, 216, 240),
        SignatureArt.Rgb(214, 236, 240),
    };
    private static readonly Color SeaDawn = SignatureArt.Rgb(150, 120, 160);
    private static readonly Color SeaDawnLit = SignatureArt.Rgb(255, 196, 140);
    private static readonly Color SeaNoon = SignatureArt.Rgb(30, 150, 186);
    private static readonly Color SeaNoonLit = SignatureArt.Rgb(96, 214, 210);
    private static readonly Color Surf = SignatureArt.Rgb(250, 250, 244);
    private static readonly Color IsletDawn = SignatureArt.Rgb(96, 78, 120);
    private static readonly Color IsletNoon = SignatureArt.Rgb(54, 128, 84);
    private static readonly Color SandDawn = SignatureArt.Rgb(214, 170, 160);
    private static readonly Color SandDawnDark = SignatureArt.Rgb(170, 132, 150);
    private static readonly Color SandNoon = SignatureArt.Rgb(246, 236, 206);
    private static readonly Color SandNoonDark = SignatureArt.Rgb(218, 202, 168);
    private static readonly Color WetDawn = SignatureArt.Rgb(176, 136, 150);
    private static readonly Color WetNoon = SignatureArt.Rgb(200, 190, 170);
    private static readonly Color Shade = SignatureArt.Rgb(70, 74, 128);
    private static readonly Color TrunkDawn = SignatureArt.Rgb(110, 80, 92);
    private static readonly Color TrunkDawnLit = SignatureArt.Rgb(196, 130, 112);
    private static readonly Color TrunkNoon = SignatureArt.Rgb(150, 116, 76);
    private static readonly Color TrunkNoonLit = SignatureArt.Rgb(206, 170, 112);
    private static readonly Color FrondDawn = SignatureArt.Rgb(60, 70, 88);
    private static readonly Color FrondDawnLit = SignatureArt.Rgb(150, 110, 100);
    private static readonly Color FrondNoon = SignatureArt.Rgb(48, 128, 60);
    private static readonly Color FrondNoonLit = SignatureArt.Rgb(120, 190, 72);
    private static readonly Color Coconut = SignatureArt.Rgb(110, 84, 40);
    private static readonly Color SunCore = SignatureArt.Rgb(255, 250, 220);
    private static readonly Color SunDawn = SignatureArt.Rgb(255, 150, 70);
    private static readonly Color SunNoon = SignatureArt.Rgb(255, 244, 196);
    private static readonly Color Bamboo = SignatureArt.Rgb(196, 170, 96);
    private static readonly Color BambooDark = SignatureArt.Rgb(140, 116, 58);
    private static readonly Color Flower = SignatureArt.Rgb(250, 120, 140);
    private static readonly Color FlowerAlt = SignatureArt.Rgb(255, 210, 90);
    private static readonly Color Garland = SignatureArt.Rgb(60, 140, 70);
    private static readonly Color Rival = SignatureArt.Rgb(64, 66, 92);          // heavy Dark
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 236, 190);
    private static readonly Color LineWhite = SignatureArt.Rgb(252, 252, 246);

    /// <summary>
    /// The sprite's lightest colour mixed 35% toward white. It is used for the halo, the rings and
    /// the motes.
    /// </summary>
    private Color _glow;
    /// <summary>
    /// Per-frame cache of Sprite.Edge results, filled lazily by DrawHalo.
    /// </summary>
    private readonly Dictionary<int, (Vector2I At, Vector2 Dir)[]> _edges = new();
    private BattleSprite _lit;
    private BattleSprite _shaded;
    private BattleSprite _sunlit;
    /// <summary>
    /// Only the Exeggutor leaf pixels from the upper part of each frame. It stays null for
    /// Exeggcute, and every crown lift checks for that.
    /// </summary>
    private BattleSprite _crown;
    private bool _tall;
    /// <summary>
    /// The lowest art row over all frames, so feet set at a ground row stay steady whichever frame
    /// is shown.
    /// </summary>
    private int _bottom;
    /// <summary>
    /// Start x in stage units. With the cutaway starting at t=0, the front edge of frame 0's art
    /// lands at _o2.X+124, which is 4 px behind the arch line at LineX=128.
    /// </summary>
    private float _startX;
    /// <summary>
    /// Close-view cell count and stage origin taken from Bake's cells; the painters reuse them, so
    /// Bake must run before either painter.
    /// </summary>
    private Vector2I _v1;
    private Vector2I _o2;
    private int _width2;
    private int _height2;
    /// <summary>
    /// Suffix 1 textures belong to the close view and suffix 2 textures to the stage.
    /// </summary>
    private ImageTexture _dawn1;
    private ImageTexture _sand1;
    private ImageTexture _skyDawn2;
    private ImageTexture _skyNoon2;
    private ImageTexture _seaDawn2;
    private ImageTexture _seaNoon2;
    private ImageTexture _palmsDawn2;
    private ImageTexture _palmsNoon2;
    private ImageTexture _roadDawn2;
    private ImageTexture _roadNoon2;

    /// <summary>
    /// Returns false to decline the cutaway for any other species, and for an Exeggutor whose frame
    /// 0 yields no leaf colours.
    /// </summary>
    protected override bool Load()
    {
        if (Species is not ("exeggcute" or "exeggutor")) return false;
        _tall = Species == "exeggutor";
        int count = Sprite.Count;
        for (int f = 0; f < count; f++) _bottom = Math.Max(_bottom, (int)Sprite.Bounds(f).End.Y);
        // Worked example: if frame 0's art ends at x=40 on a 64-wide sprite, then _startX = 124 -
        // (40 - 32) = 116.
        _startX = 124f - (Sprite.Bounds(0).End.X - Mathf.Round(Sprite.Size.X / 2f));
        _glow = SignatureArt.Mix(Sprite.Lightest, Colors.White, 0.35f);

        // shaded before the light reaches the racer, lit after it, and a white flash for the pulses
        _shaded = Sprite.Recolored(c => SignatureArt.Mix(c, Shade, 0.42f));
        // A faint 12% warm tint marks the sunlit state; _shaded and _lit are swapped by the sweep
        // in PaintClose.
        _lit = Sprite.Recolored(c => SignatureArt.Mix(c, SignatureArt.Rgb(255, 214, 150), 0.12f));
        _sunlit = Sprite.Recolored(c => SignatureArt.Mix(c, Colors.White, 0.55f));
        if (_tall)
        {
            Rect2 art = Sprite.Bounds(0);
            HashSet<uint> leaves = new HashSet<uint>();
            // Scans only the top 20% of frame 0's art and keeps saturated, not-too-dark colours,
            // packed as 24-bit RGB keys. These are taken as the leaf palette.
            for (int y = (int)art.Position.Y; y < art.Position.Y + art.Size.Y * 0.2f; y++)
                for (int x = (int)art.Position.X; x < (int)art.End.X; x++)
                    if (Sprite.ColorAt(0, x, y) is { } c && c.S > 0.3f && c.V > 0.25f) leaves.Add((uint)c.R8 << 16 | (uint)c.G8 << 8 | (uint)c.B8);
            // Without a leaf palette no crown can be separated, so Exeggutor is refused rather
            // than shown without the crown effect.
            if (leaves.Count == 0) return false;

            float[] tops = new float[count];
            for (int f = 0; f < count; f++)
            {
                Rect2 r = Sprite.Bounds(f);
                // The crown cut-off sits at 45% of each frame's own art height. DrawHalo uses the
                // same 45% line so the halo lifts together with the crown.
                tops[f] = r.Position.Y + r.Size.Y * 0.45f;
            }
            // Keeps pixels of any frame that sit above that frame's cut-off and match a leaf
            // colour.
            _crown = Sprite.Where((f, p, c) => p.Y < tops[f] && leaves.Contains(c));
        }
        return true;
    }

    public override int CloseTexel => 8;
    public override Color NameEdge => SignatureArt.Rgb(150, 80, 20);
    public override CutawayCue[] Cues
    {
        get
        {
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.06f, "DUN_Morning_Sun", 0.45f),
                CutawayCue.Sound(0.4f, "DUN_Sunny_Day", 0.55f),       // the sun comes up
                CutawayCue.Sound(Soak, "DUN_Synthesis", 0.55f),
                CutawayCue.Cry(Go - 0.28f, 0.85f),
                CutawayCue.Sound(Go, "DUN_Tile_Step", 0.5f),          // they go
            };
            // Gives 1.45, 1.85 and 2.25 the Growth sound and 2.65 the Stat_Up sound.
            foreach (float t in Pulses) cues.Add(CutawayCue.Sound(t, t < 2.5f ? "DUN_Growth" : "DUN_Stat_Up", 0.5f));
            cues.Add(CutawayCue.Sound(ExitFrom, "DUN_Speed_Up", 0.45f));
            return cues.ToArray();
        }
    }

    // ============================================================== BAKED ART ====================================================
    public override void Bake(Vector2I cells)
    {
        // The close and stage sizes are stored for the painters. Each canvas is two or four cells
        // larger than asked, so scrolled tiles and offsets never leave a bare edge.
        _v1 = CloseCells(cells);
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        Vector2I o = _o2;
        int w = _v1.X + 2, h = _v1.Y + 2;
        // The close's horizon row (38) and beach row (50). PaintClose repeats these values, so the
        // two places must stay equal.
        const int hz = 38, bl = 50;

        // the close: dawn sky and sea with a surf line and one palm
        var dawn = new SignatureArt.Bake(w, bl);
        // Sky fills rows 0 to 37 and sea rows 38 to 49, ending in a blend toward wet sand at the
        // shore.
        dawn.Gradient(0, hz, SkyDawn);
        dawn.Gradient(hz, bl, new[] { SeaDawnLit, SeaDawn, SignatureArt.Mix(SeaDawn, WetDawn, 0.5f) });
        for (int x = 0; x < w; x++)
        {
            // Hashing x/5 makes glints five pixels wide. They sit on rows 41, 43 or 45, stepping
            // every 9 columns.
            if (SpeedFx.Hash(x / 5, 7) > 0.7f) dawn.Put(x, hz + 3 + x / 9 % 3 * 2, SignatureArt.Mix(SeaDawn, SeaDawnLit, 0.6f));
            float wave = Mathf.Sin(x * 0.11f) + Mathf.Sin(x * 0.29f + 1f);
            // Two summed sines range from -2 to 2. The surf covers rows 45 and 46 and rises to row
            // 44 where the sum tops 0.8.
            for (int y = bl - 5 - (wave > 0.8f ? 1 : 0); y < bl - 3; y++) dawn.Put(x, y, Surf);
            if (wave > -0.4f && x % 3 != 0) dawn.Put(x, bl - 3, SignatureArt.Mix(Surf, WetDawn, 0.4f));
        }
        // The foot is set at row 93, below the 50-row bake. Only the upper trunk and crown,
        // peaking near row 16, are meant to show.
        Palm(dawn, 40, bl + 43, -1, 1.1f, false, 3, false);
        _dawn1 = dawn.Texture();

        var sand = new SignatureArt.Bake(w, h - bl);
        for (int y = 0; y < sand.Height; y++)
            for (int x = 0; x < w; x++)
            {
                float n = SpeedFx.Hash(x, y * 3 + 1);
                bool ripple = y % 6 == 3 && (x + y / 6 * 11) % 23 < 7;
                // Order of tests: the two top rows are wet, rare hashes above 0.97 are bright, and
                // hashes below 0.04 or ripple segments are dark. A ripple row comes every 6th row
                // as 7-pixel dashes every 23 px, shifted 11 px per row.
                sand.Put(x, y, y < 2 ? WetDawn : n > 0.97f ? SignatureArt.Mix(SandDawn, Colors.White, 0.3f) : n < 0.04f || ripple ? SignatureArt.Mix(SandDawn, SandDawnDark, 0.6f) : SandDawn);
            }
        _sand1 = sand.Texture();

        // the stage: every layer twice, dawn and noon, crossfaded as the morning goes
        _skyDawn2 = SkyArt(SkyDawn, o.Y + Horizon);
        _skyNoon2 = SkyArt(SkyNoon, o.Y + Horizon);
        _seaDawn2 = SeaArt(o.Y, false);
        _seaNoon2 = SeaArt(o.Y, true);
        _palmsDawn2 = PalmsArt(o.Y, false);
        _palmsNoon2 = PalmsArt(o.Y, true);
        _roadDawn2 = RoadArt(false);
        _roadNoon2 = RoadArt(true);
    }

    private ImageTexture SkyArt(Color[] stops, int horizon)
    {
        // One row taller than the horizon, so the horizon row itself has sky under the sea
        // texture.
        var b = new SignatureArt.Bake(_width2, horizon + 1);
        b.Gradient(0, horizon + 1, stops);
        return b.Texture();
    }

    private ImageTexture SeaArt(int oy, bool noon)
    {
        // Only rows from the horizon to the waterline are painted; rows above stay empty so the
        // sky shows through.
        var b = new SignatureArt.Bake(SeaPeriod, oy + Beach + 1);
        Color deep = noon ? SeaNoon : SeaDawn, lit = noon ? SeaNoonLit : SeaDawnLit;
        for (int y = oy + Horizon; y <= oy + Beach; y++)
        {
            // k runs from 0 at the horizon to 1 at the waterline, 28 rows lower.
            float k = (y - oy - Horizon) / 28f;
            for (int x = 0; x < SeaPeriod; x++)
            {
                // At noon the water deepens down to the reef and then turns to bright lagoon (0.8
                // lit). At dawn it is brightest at the horizon (0.5) and dims to 0.2 at the shore.
                Color c = SignatureArt.Mix(deep, lit, noon ? (y > oy + Reef ? 0.8f : 0.15f + k * 0.4f) : 0.2f + 0.3f * (1f - k));
                if (SpeedFx.Hash(x / 4, y * 3) > 0.86f) c = SignatureArt.Mix(c, Surf, 0.45f);
                float wave = Mathf.Sin(x * CloseFrom) + Mathf.Sin(x * 0.19f + 2f) * 0.6f;
                // The reef row turns white almost everywhere, the row above only on crests, and
                // the row below is half-blended.
                if (y == oy + Reef && wave > -0.9f || y == oy + Reef - 1 && wave > 0.7f) c = Surf;
                if (y == oy + Reef + 1 && wave > 0.1f) c = SignatureArt.Mix(c, Surf, 0.5f);
                b.Put(x, y, c);
            }
        }

        // an islet on the horizon with three palms
        Color islet = noon ? IsletNoon : IsletDawn;
        // The islet spans x 200 to 270 and sits on the horizon. The rows from the horizon down are
        // then overwritten with a 40% blend into the water as its reflection.
        b.Oval(200, oy + Horizon - 6, 270, oy + Horizon + 3, islet);
        for (int y = oy + Horizon + 1; y <= oy + Horizon + 3; y++)
            for (int x = 196; x < 274; x++) b.Put(x, y, SignatureArt.Mix(islet, deep, 0.4f));
        foreach (int x in new[] { 220, 236, 251 })
        {
            // Each of the three islet palms is one trunk line and two crossing frond strokes.
            b.Line(new[] { new Vector2(x, oy + Horizon - 4), new Vector2(x + 2, oy + Horizon - 12) }, islet);
            b.Line(new[] { new Vector2(x - 3, oy + Horizon - 11), new Vector2(x + 6, oy + Horizon - 13) }, islet);
            b.Line(new[] { new Vector2(x - 1, oy + Horizon - 14), new Vector2(x + 5, oy + Horizon - 10) }, islet);
        }
        return b.Texture();
    }

    private ImageTexture PalmsArt(int oy, bool noon)
    {
        // Only the last six rows carry paint, two of wet shore with foam and four of sand.
        // Everything above is left for the sea.
        var b = new SignatureArt.Bake(PalmPeriod, oy + Beach + 4);
        for (int y = oy + Beach - 2; y < oy + Beach + 4; y++)
            for (int x = 0; x < PalmPeriod; x++)
            {
                float wave = Mathf.Sin(x * 0.09f + 1f) + Mathf.Sin(x * 0.23f) * 0.5f;
                // Foam covers most of the top wet row and only the crests of the second.
                bool foam = y == oy + Beach - 2 ? wave > -0.6f : y == oy + Beach - 1 && wave > 0.5f;
                b.Put(x, y, y < oy + Beach ? (foam ? Surf : noon ? WetNoon : WetDawn) : noon ? SandNoon : SandDawn);
            }
        // wrap is true so fronds crossing x=0 or x=200 reappear on the other side and the tile
        // repeats without a seam. PaintStage's palm shadows reuse x 40, 128 and 168.
        Palm(b, 40, oy + Beach + 1, 1, 1f, noon, 1, true);
        Palm(b, 128, oy + Beach + 1, -1, 1.15f, noon, 2, true);
        Palm(b, 168, oy + Beach + 1, 1, 0.85f, noon, 4, true);
        return b.Texture();
    }

    /// <summary>
    /// lean is -1 or 1 and size scales every length. The seed fixes the fronds, so dawn and noon
    /// copies with the same seed line up when crossfaded.
    /// </summary>
    private static void Palm(SignatureArt.Bake b, int x0, int foot, int lean, float size, bool noon, int seed, bool wrap)
    {
        Color trunk = noon ? TrunkNoon : TrunkDawn, trunkLit = noon ? TrunkNoonLit : TrunkDawnLit;
        Color frond = noon ? FrondNoon : FrondDawn, frondLit = noon ? FrondNoonLit : FrondDawnLit;
        int height = (int)(70f * size);
        // The crown sits at At(1): 22·size px sideways in the lean direction and height px above
        // the foot.
        var crown = new Vector2(x0 + lean * 22 * size, foot - height);

        // The sideways offset grows with k² while the height grows linearly, so the trunk rises
        // straight and bends near the top.
        Vector2 At(float k) => new Vector2(x0 + lean * 22 * size * k * k, foot - height * k);
        // Wrapping x modulo the bake width applies only to single pixels; polygons are wrapped
        // separately below.
        void Put(int x, int y, Color c) => b.Put(wrap ? Mathf.PosMod(x, b.Width) : x, y, c);

        // the trunk, curving out to the lean, banded every fourth row
        for (int i = 0; i <= height; i++)
        {
            Vector2 p = At((float)i / height);
            // Width tapers from 4·size at the foot to 2·size at the top, never below 2. The
            // right-most column is lit and every fourth row is darkened 20%.
            int w = Math.Max(2, (int)((4f - (float)(2 * i) / height) * size));
            for (int l = 0; l < w; l++) Put((int)p.X + l - w / 2, (int)p.Y, l == w - 1 ? trunkLit : i % 4 == 0 ? SignatureArt.Mix(trunk, Colors.Black, 0.2f) : trunk);
        }

        // nine drooping fronds
        var rng = new Random(seed);
        for (int f = 0; f < 9; f++)
        {
            // Nine angles fan around straight up (-π/2) in 0.42 rad steps, about ±1.68 rad at the
            // ends, with up to 0.15 rad of seeded jitter.
            float ang = -MathF.PI / 2f + (f - 4) * 0.42f + (float)rng.NextDouble() * 0.15f;
            float len = (18f + 8f * (float)rng.NextDouble()) * size;
            var spine = new List<Vector2>();
            for (int s = 0; s <= 10; s++)
            {
                float k = s / 10f;
                // Droop grows with the square of distance and with |cos|, so side fronds sag up to
                // 14·size px while the upright one barely bends.
                float droop = k * k * 14f * size * Math.Abs(Mathf.Cos(ang));
                spine.Add(crown + new Vector2(Mathf.Cos(ang) * len * k, Mathf.Sin(ang) * len * k + droop));
            }
            for (int s = 1; s < spine.Count; s++)
            {
                float k = s / 10f;
                Vector2 p0 = spine[s - 1], p1 = spine[s];
                float under = (1.4f + 3.4f * (1f - k)) * size * (s % 2 == 0 ? 1f : 0.65f);
                float over = (0.8f + 1.2f * (1f - k)) * size;
                Vector2 n = (p1 - p0).Normalized().Orthogonal();
                // Forces the normal to point downward, so "under" is always the lower side of the
                // frond.
                if (n.Y < 0f) n = -n;
                // Each segment becomes a quad that is wide below the spine and thin above it. The
                // lower width alternates full and 65% per segment, which gives a notched leaf
                // edge.
                Vector2[] leaf = { p0 - n * over, p1 - n * over * 0.6f, p1 + n * under, p0 + n * under * 0.6f };
                if (wrap)
                {
                    // Drawing at shifts of 0 and ±width covers polygons that straddle either tile
                    // edge.
                    foreach (int shift in new[] { 0, -b.Width, b.Width })
                        b.Polygon(Array.ConvertAll(leaf, p => p + new Vector2(shift, 0f)), frond);
                }
                else b.Polygon(leaf, frond);
            }
            for (int s = 1; s < spine.Count; s++)
            {
                // Lit spine pixels at each point and each midpoint, so the highlight has no gaps.
                Put((int)spine[s].X, (int)spine[s].Y, frondLit);
                Put((int)((spine[s].X + spine[s - 1].X) / 2f), (int)((spine[s].Y + spine[s - 1].Y) / 2f), frondLit);
            }
        }

        // coconuts under the crown
        foreach ((int dx, int dy) in new[] { (-2, 2), (2, 3), (0, 4) })
        {
            // Three 3×3 coconuts placed just under the crown point.
            int cx = (int)crown.X + dx, cy = (int)crown.Y + dy;
            for (int y = cy - 1; y <= cy + 1; y++)
                for (int x = cx - 1; x <= cx + 1; x++) Put(x, y, Coconut);
        }
    }

    private ImageTexture RoadArt(bool noon)
    {
        // The road runs from the top of the road area, _o2.Y+104, to the bottom of the stage.
        var b = new SignatureArt.Bake(RoadPeriod, _height2 - _o2.Y - Beach - 4);
        Color sand = noon ? SandNoon : SandDawn, dark = noon ? SandNoonDark : SandDawnDark;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < RoadPeriod; x++)
            {
                float n = SpeedFx.Hash(x, y * 7 + 2);
                Color c = n < 0.04f ? SignatureArt.Mix(sand, dark, 0.7f) : n > 0.975f ? SignatureArt.Mix(sand, Colors.White, 0.5f) : sand;
                // Darker streaks every fifth row, 9 px of every 64, shifted 13 px per streak row
                // so they don't stack.
                if (y % 5 == 2 && (x + y / 5 * 13) % RoadPeriod < 9) c = SignatureArt.Mix(sand, dark, 0.5f);
                b.Put(x, y, c);
            }
        return b.Texture();
    }

    public override Vector2I CloseView(float t) => new Vector2I(1, 1);
    /// <summary>
    /// Daylight fraction: the eased share of the two seconds after StageFrom. It drives every
    /// dawn-to-noon crossfade.
    /// </summary>
    static float Morning(float t) => SignatureArt.EaseBoth((t - StageFrom) / 2f);

    /// <summary>
    /// Returns the count of pulses passed and the seconds since the latest one, or -1 before the
    /// first. At t=2.0 it gives (2, 0.15).
    /// </summary>
    static (int, float) Taken(float t)
    {
        int k = 0;
        foreach (float p in Pulses) if (t >= p) k++;
        return (k, k == 0 ? -1f : t - Pulses[k - 1]);
    }

    /// <summary>
    /// The racer's x in stage units, built from separate terms added together, so a boost or the
    /// exit never disturbs the base run.
    /// </summary>
    float RacerX(float t)
    {
        float x = _startX;
        // Steady running from Go, minus a 14 px lag that eases in over 0.35 s so the start looks
        // like a push-off.
        if (t > Go) x += Pace * (t - Go) - 14f * SignatureArt.EaseOut((t - Go) / 0.35f);
        // Each pulse passed adds up to Surge (44 px), eased over SweepFor. At t=2.0 the 1.45 pulse
        // contributes its full 44 and the 1.85 pulse part of one.
        foreach (float p in Pulses) if (t > p) x += Surge * SignatureArt.EaseOut((t - p) / SweepFor);
        float q = t - ExitFrom;
        // A quadratic burst after ExitFrom: 800·q², or 32 px at q=0.2, throws the racer off
        // screen.
        if (t > ExitFrom) x += 800f * q * q;
        return x;
    }

    /// <summary>
    /// Camera scroll: zero until StageFrom, then an exponential ramp to Pace with a 0.1 s time
    /// constant. It ends up Pace·0.1 = 11 px behind constant-speed motion, so at u=1 it reads about
    /// 99.
    /// </summary>
    static float Cam(float t)
    {
        float u = MathF.Max(0f, t - StageFrom);
        return Pace * (u - 0.1f * (1f - MathF.Exp(-u / 0.1f)));
    }

    // ============================================================== PAINTING =====================================================
    public override void PaintClose(CanvasItem c, float t)
    {
        // These values must match the ones used in Bake for the close textures.
        int w = _v1.X + 2, h = _v1.Y + 2, hz = 38, bl = 50;
        PixelPen ink = Pen(c);
        c.DrawTexture(_dawn1, Vector2.Zero); c.DrawTexture(_sand1, new Vector2(0, bl));

        // the sun climbs out of the sea
        float up = SignatureArt.EaseOut(t / RiseFor);
        // The sun sits 80% across and rises 18 px, from row 46 (below the horizon) to row 28, over
        // RiseFor.
        var sun = new Vector2(Mathf.Round(w * 0.8f), Mathf.Round(hz + 8 - 18f * up));
        const int r = 9;
        ink.Disc(sun, r + 6, new Color(SunDawn, 0.25f + 0.2f * up));
        ink.Disc(sun, r + 2, SunDawn); ink.Disc(sun, r, SunCore);
        // the sea below the sun, and the sun's glitter on it
        for (int y = hz; y < bl - 4; y++) ink.Box(new Rect2(sun.X - r - 7, y, 2 * r + 15, 1), SignatureArt.Mix(SeaDawnLit, SeaDawn, (y - hz) / 12f) with { A = 1 });
        // The glitter column widens by 0.7 px per row downward and wobbles. Its alpha follows the
        // sun's rise, so there is none before sunrise.
        for (int y = hz + 1; y < bl - 4; y += 2) { float gw = 2 + (y - hz) * 0.7f + MathF.Sin(t * 8 + y) * 1.5f; ink.Box(new Rect2(Mathf.Round(sun.X - gw), y, Mathf.Round(gw * 2), 1), new Color(SunCore, 0.85f * up)); }
        for (int x = 0; x < w; x++) if (Mathf.Sin(x * CloseFrom - t * 3f) + 0.5f * Mathf.Sin(x * 0.23f + t * 2f) > 0.6f) ink.Dot(new Vector2(x, bl - 3), Surf);

        // a long shadow across the sand that pulls back as the sun rises
        float px = Mathf.Lerp(w + 10, -40, SignatureArt.EaseBoth(MathF.Min(1f, t / 0.8000001f)));
        ink.Polygon(new ReadOnlySpan<Vector2>(new[] { new Vector2(-2, bl + 2), new Vector2(px + 14, bl + 2), new Vector2(px - 6, h + 2), new Vector2(-2, h + 2) }), Shade with { A = 0.4f });

        int frame = SignatureArt.Step(t, 10f);
        // The racer stands at 42% of the width with feet 6 rows above the bottom.
        var at = new Vector2(Mathf.Round(w * 0.42f), h - 6);
        var body = new Vector2(at.X - Mathf.Round(Sprite.Size.X / 2f), at.Y - _bottom);
        Rect2 q = Sprite.Bounds(frame);
        // A slanted white start line is painted 6 px beyond the current frame's right edge.
        float shell = body.X + q.End.X + 6;                                         // the line just ahead of the racer
        ink.Polygon(new ReadOnlySpan<Vector2>(new[] { new Vector2(shell + 7, bl + 3), new Vector2(shell + 9, bl + 3), new Vector2(shell + 1, h + 1), new Vector2(shell - 3, h + 1) }), LineWhite with { A = 0.85f });
        var sh2 = new Vector2(at.X - 6f, h - 5);
        var sz = new Vector2(q.Size.X * 0.6f + 8, 3f);
        ink.Oval(sh2, sz, Shade with { A = 0.5f });

        float burn = (t - RiseFor) / SweepFor;
        _shaded.Draw(c, frame, body);
        // The clip rectangle starts at the art's front edge and widens leftward by the full art
        // width plus 2 as burn reaches 1. The light therefore sweeps front to back over the shaded
        // copy drawn just before.
        if (burn > 0f) { float x0 = body.X + q.End.X - (q.Size.X + 2) * MathF.Min(1f, burn); _lit.DrawClipped(c, frame, body, Colors.White, new Rect2(x0, body.Y - 2, body.X + Sprite.Size.X + 4 - x0, Sprite.Size.Y + 4)); }

        float crown = (t - Soak) / 0.33f;
        if (crown > 0f)
        {
            float b = MathF.Min(1f, crown);
            // The raised crown is drawn first and the full sprite over it, so only the strip the
            // crown rises above the head stays visible.
            if (_crown != null) _crown.Draw(c, frame, body + new Vector2(0, -Mathf.Round(2f * b)));
            // The white overlay pulses with |sin(6·crown)|, peaks at 0.3 alpha and halves as the
            // lift completes.
            _lit.Draw(c, frame, body); _sunlit.Draw(c, frame, body, new Color(1, 1, 1, SweepFor * (1f - Mathf.Abs(Mathf.Sin(crown * 6))) * (1f - b * 0.5f)));
            DrawHalo(ink, frame, body, _crown != null ? Mathf.Round(2f * b) : 0f, 0.75f * b + 0.15f * Mathf.Sin(t * 14f));
            // motes of light drawn in towards the racer
            var boom = body + q.GetCenter();
            for (int i = 0; i < 12; i++)
            {
                // Each mote has its own phase in [0,1), cycling 1.6 times per unit of crown.
                float a = Mathf.PosMod(crown * 1.6f + i / 12f, 1f);
                float od = i * 2.39f;
                // The radius shrinks from half the art width plus 26 px to half the width as the
                // phase, and with it alpha, rises. Motes thus brighten while they fly inward.
                // Angles step 2.39 rad to scatter them.
                var op = boom + new Vector2(Mathf.Cos(od), Mathf.Sin(od)) * (q.Size.X * 0.5f + 26f * (1f - a));
                Vector2 cell = op.Floor();
                ink.Dot(cell, (i % 3 == 0 ? Colors.White : _glow) with { A = a }, i % 4 == 0 ? 2 : 1);
            }
        }
        else if (burn > 0f && burn < 1.2f) ink.Sparkle((body + new Vector2(q.End.X - q.Size.X * MathF.Min(1f, burn), q.Position.Y + 4)).Floor(), 3, Colors.White, _glow);
    }

    // ============================================================== PAINTING — stage: the shore road from dawn to noon ===========
    /// Sky, sea and palms crossfade from dawn to noon as the camera runs east; the palm shadows shorten, the finish arch
    /// passes, and the racer runs between the arch's back post and its front post with the rivals behind it.
    public override void PaintStage(CanvasItem c, float t)
    {
        // Layers are painted back to front: sky, sun, sea, glitter, palms, road, shadows, back
        // arch, runners, front arch.
        int oy = _o2.Y;
        PixelPen ink = Pen(c);
        float cam = Cam(t), m = Morning(t);
        var allMorning = new Color(1, 1, 1, m);
        // Each layer draws its dawn texture and then its noon twin with alpha m, which gives the
        // crossfade without blending per pixel.
        c.DrawTexture(_skyDawn2, Vector2.Zero); c.DrawTexture(_skyNoon2, Vector2.Zero, allMorning);
        // The sun crosses from x 40 to x 236 and rises up to 54 px on a quarter-sine arc.
        var sun = new Vector2(Mathf.Round(_o2.X + Mathf.Lerp(40f, 236f, m)), Mathf.Round(_o2.Y + Horizon - 4 - 54f * Mathf.Sin(m * MathF.PI / 2f)));
        const float r = 9;
        Color sc = SignatureArt.Mix(SunDawn, SunNoon, m);
        ink.Disc(sun, r + 7, new Color(sc, 0.18f));
        ink.Disc(sun, r + 3, new Color(sc, SweepFor)); ink.Disc(sun, r, sc); ink.Disc(sun, r - 2, SunCore);
        // Eight rays alternate 4 and 6 px long, start 11 px out and turn at 0.6 rad/s.
        for (int i = 0; i < 8; i++) { float ang = i * MathF.PI / 4f + t * 0.6f; float ray = 4 + 2 * (i % 2); Vector2 p0 = (sun + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * 11f).Floor(), p1 = (sun + new Vector2(MathF.Cos(ang), MathF.Sin(ang)) * (11 + ray)).Floor(); ink.Line(p0, p1, new Color(sc, 0.6f), 1); }

        // The sea scrolls at 0.1 of the camera. The first tile starts at minus the wrapped offset
        // and tiles repeat until the stage width is covered.
        for (float ox = -Mathf.PosMod(Mathf.Round(cam * 0.1f), SeaPeriod); ox < _width2; ox += SeaPeriod) { c.DrawTexture(_seaDawn2, new Vector2(ox, 0)); c.DrawTexture(_seaNoon2, new Vector2(ox, 0), allMorning); }
        // Eighteen fixed glints spread around the sun's x, narrowing from 72 to 42 px as noon
        // comes. Each lights on one of three 8 fps phases.
        for (int i = 0; i < 18; i++) { float x = sun.X + (SpeedFx.Hash(i, 3) - 0.5f) * 60f * (1.2f - m * 0.5f), y = _o2.Y + Horizon + 2 + SpeedFx.Hash(i, 5) * 22; if (SignatureArt.Step(t, 8f) % 3 == i % 3) ink.Box(new Rect2(Mathf.Round(x), Mathf.Round(y), 3, 1), new Color(SunCore, 0.8f)); }

        // Palms scroll at 0.8 of the camera.
        for (float ox = -Mathf.PosMod(Mathf.Round(cam * 0.8f), PalmPeriod); ox < _width2; ox += PalmPeriod) { c.DrawTexture(_palmsDawn2, new Vector2(ox, 0)); c.DrawTexture(_palmsNoon2, new Vector2(ox, 0), allMorning); }

        // the road
        int wy = _o2.Y + Beach + 4;
        // The road moves with the camera itself and starts at _o2.Y+104, right under the palm
        // texture's bottom row.
        for (float ox = -Mathf.PosMod(Mathf.Round(cam), RoadPeriod); ox < _width2; ox += RoadPeriod) { c.DrawTexture(_roadDawn2, new Vector2(ox, wy)); c.DrawTexture(_roadNoon2, new Vector2(ox, wy), allMorning); }

        // palm shadows across the road, long at dawn and short at noon
        float base_ = Mathf.Lerp(70f, 5f, m), lean = Mathf.Lerp(1f, 0.15f, m);
        // Three palms per tile, each repeated for every tile that can show. Shadows more than 100
        // px off screen are skipped.
        foreach (int palmX in new[] { 40, 128, 168 })
            for (int k = -1; k < _width2 / PalmPeriod + 2; k++)
            {
                // Matches the palm layer's wrapped offset, so each shadow's foot sits under its
                // trunk.
                float lx = Mathf.Round(palmX + k * PalmPeriod + MathF.Floor(cam * 0.8f / PalmPeriod) * PalmPeriod - cam * 0.8f);
                if (lx < -100 || lx > _width2 + 100) continue;
                var foot = new Vector2(lx, _o2.Y + Beach + 2);
                // Shadow tips reach 70 px left and 22 px down at dawn, and under a pixel left and
                // about 2 px down at noon.
                var top = foot + new Vector2(-base_ * lean, base_ * 0.32f);
                ink.Polygon(new ReadOnlySpan<Vector2>(new[] { foot + new Vector2(-1, 0), foot + new Vector2(2, 0), top + new Vector2(2, 0), top + new Vector2(-1, 0) }), Shade with { A = 0.3f });
                ink.Oval(top, new Vector2(12f - 4f * m, 3), Shade with { A = 0.3f });
            }

        // the finish arch: its back post behind the runners, its front post over them
        float apx = Mathf.Round(_o2.X + LineX - cam);
        bool archShown = apx > -40 && apx < _width2 + 40;
        if (archShown) DrawArch(ink, apx, oy, t);

        (int taken, float since) = Taken(t);
        // Drawn by lane row, 112, 114 then 119, so nearer rivals overlap farther ones. The racer
        // on row 127 comes last.
        DrawRival(ink, 0, t, cam, m);
        DrawRival(ink, 2, t, cam, m);
        DrawRival(ink, 1, t, cam, m);
        DrawRacer(c, ink, t, cam, m, taken, since);
        // The front post goes over the runners, so they pass between the two posts.
        if (archShown) DrawArchFront(ink, apx, oy);
    }

    static void DrawArch(PixelPen pen, float x, int oy, float t)
    {
        // A 3 px white strip on the road surface forms the finish line. The back post stands 6 px
        // to its right, from _o2.Y+54 down to +113, with a light left edge and a dark band every
        // 10 rows.
        pen.Box(new Rect2(x - 1, oy + Beach + 6, 3, 38), LineWhite with { A = 0.9f });
        pen.Box(new Rect2(x + 6, oy + 54, 3, 59), BambooDark); pen.Box(new Rect2(x + 6, oy + 54, 1, 59), Bamboo);
        for (int i = 0; i < 6; i++) pen.Box(new Rect2(x + 6, oy + 58 + i * 10, 3, 1), BambooDark);
    }

    static void DrawArchFront(PixelPen pen, float x, int oy)
    {
        // The front post runs from +52 to +140, past the runner rows, and the crossbar spans 26 px
        // from x-12.
        pen.Box(new Rect2(x - 8, oy + 52, 3, 88), Bamboo);
        pen.Box(new Rect2(x - 6, oy + 52, 1, 88), BambooDark);
        for (int i = 0; i < 8; i++) pen.Box(new Rect2(x - 8, oy + 58 + i * 10, 3, 1), BambooDark);
        pen.Box(new Rect2(x - 12, oy + 52, 26, 3), Bamboo);
        pen.Box(new Rect2(x - 12, oy + 54, 26, 1), BambooDark);
        // a garland with flowers hanging from the crossbar
        for (int i = 0; i < 12; i++)
        {
            float k = i / 11f;
            // Twelve beads sag up to 5 px along a half-sine between x-8 and x+8. Every other bead
            // gets a flower in alternating colours.
            var at = new Vector2(x - 8 + 16 * k, oy + 56 + 5 * Mathf.Sin(k * MathF.PI));
            pen.Dot(at.Floor(), Garland, 2);
            if (i % 2 == 0) pen.Dot((at + new Vector2(0, 1)).Floor(), i % 4 == 0 ? Flower : FlowerAlt, 2);
        }
    }

    // A rival runner on its own lane, drawn twice: a light rim offset up-right, then the dark body over it.
    private void DrawRival(PixelPen pen, int i, float t, float cam, float noon)
    {
        Vector2I o = _o2;
        // Rival 1 takes the mid lane and rivals 0 and 2 sit at rows 112 and 114.
        float lane = i == 1 ? MidLane : FarLane + i;
        // Each rival sways ±3 px with its own phase so the three don't move together.
        float x = RivalAt[i] + 3f * Mathf.Sin(t * 2.2f + i * 2);
        var at = new Vector2(Mathf.Round(o.X + x), Mathf.Round(o.Y + lane));
        // Offsetting the frame by i puts each rival out of step with the others. Odd frames also
        // lift it 1 px.
        int frame = SignatureArt.Step(t, 10f) + i;
        at.Y -= frame % 2;
        float s = StageFrom;
        // The shadow trails 14 px left and is 16 wide at dawn, shrinking to 2 px and 8 wide at
        // noon.
        pen.Oval(new Vector2(at.X - Mathf.Lerp(14f, 2f, noon), o.Y + lane + 1f), new Vector2(Mathf.Lerp(16f, 8f, noon), 2f), Shade with { A = 0.35f });
        // The rim pass goes first, offset up-right; the body pass then covers all of it except a 1
        // px light edge.
        foreach ((Vector2 off, Color col) in new[] { (new Vector2(1f, -1f), RivalRim), (Vector2.Zero, Rival) })
        {
            Vector2 mid = at + off + new Vector2(0f, -12f * s);
            Vector2 P(float px, float py) => (mid + new Vector2(px, py) * s).Floor();
            const int width = 3;
            foreach (float side in new[] { -1f, 1f })
            {
                // A leg is forward when frame plus its side index is even, so the two legs always
                // alternate.
                bool stride = (frame + (side > 0f ? 1 : 0)) % 2 == 0;
                var knee = new Vector2(side * 2f + (stride ? 4 : -3), 6f);
                var paw = new Vector2(side * 2f + (stride ? 6 : -4), 12f);
                pen.Line(P(side * 2f, 2f), P(knee.X, knee.Y), col, width);
                pen.Line(P(knee.X, knee.Y), P(paw.X, paw.Y), col, width);
                pen.Oval(P(paw.X + 1f, paw.Y + 1f), new Vector2(3f, 1.5f) * s, col);
                pen.Line(P(side * 3f, -8f), P(side * 3f + (stride ? 5 : -4), -2f), col, width);
            }
            pen.Blob(new (Vector2, Vector2)[] { (P(0f, -6f), new Vector2(7f, 8f) * s), (P(1f, 0f), new Vector2(6f, 5f) * s) }, col);
            Vector2 head = P(3f, -17f);
            pen.Disc(head, 6f * s, col);
            pen.Oval(head + new Vector2(6f, 1f), new Vector2(3.5f, 2.5f) * s, col);
            pen.Polygon(new[] { head + new Vector2(-4f, -3f), head + new Vector2(-6f, -11f), head + new Vector2(0f, -5f) }, col);
        }
        // The eye is a white dot added after both passes, at a fixed offset from the feet.
        pen.Dot((at + new Vector2(7f, -30f)).Floor(), Colors.White, 1);
    }

    // The racer: its shadow, a ring and a white flash at each pulse, the crown raised two pixels per pulse taken,
    // the halo, rising motes after a pulse and sand kicked up behind it once it runs.
    private void DrawRacer(CanvasItem c, PixelPen pen, float t, float cam, float noon, int taken, float since)
    {
        // Idle frames play at 8 fps before Go and running frames at 14 fps after.
        int frame = t < Go ? SignatureArt.Step(t, 8f) : SignatureArt.Step(t, 14f);
        // Exeggcute hops up to 8 px on a half-sine during each pulse's SweepFor window. Halfway
        // through, at 0.15 s, the hop is round(8·sin(π/2)) = 8.
        float burn = !_tall && since >= 0 && since < SweepFor ? Mathf.Round(8f * MathF.Sin(since / SweepFor * MathF.PI)) : 0f;
        // Screen x is world x minus the camera. While running, the body bobs 1 px at 12 fps, and
        // the hop is subtracted on top.
        var at = new Vector2(Mathf.Round(_o2.X + RacerX(t) - cam), _o2.Y + Lane - (t > Go ? SignatureArt.Step(t, 12f) % 2 : 0) - burn);
        var body = new Vector2(at.X - Mathf.Round(Sprite.Size.X / 2f), at.Y - _bottom);
        Rect2 q = Sprite.Bounds(frame);
        // The shadow trails 28 px behind at dawn and 4 px at noon.
        float fade = Mathf.Lerp(28f, 4f, noon);
        pen.Oval(new Vector2(at.X - fade * 0.5f, _o2.Y + Lane + 1), new Vector2(q.Size.X * 0.4f + fade * 0.5f, 3), Shade with { A = 0.4f });
        // A ground ring grows from 10×3 to 50×11 px and fades out over 0.4 s after each pulse.
        if (since >= 0 && since < 0.4f)
        {
            float a = since / 0.4f;
            Vector2 cell = new Vector2(at.X, _o2.Y + Lane).Floor();
            pen.Ring(cell, new Vector2(10 + 40 * SignatureArt.EaseOut(a), 3 + 8 * SignatureArt.EaseOut(a)), _glow with { A = 1 - a });
        }
        // The crown rises 2 px per pulse taken. At a new pulse it first drops back 2 px and grows
        // in over 0.2 s, so taken=3 at since 0 draws a 4 px lift. One copy is drawn per pixel of
        // lift so the raised crown has no gaps before the body covers the rest.
        if (_crown != null) { float lift = taken * 2 + (since >= 0 && since < 0.2f ? 2f * SignatureArt.EaseOut(since / 0.2f) - 2f : 0f); for (int i = 1; i <= Mathf.Round(lift); i++) _crown.Draw(c, frame, body + new Vector2(0, -i)); }
        Sprite.Draw(c, frame, body);
        // A 0.35-alpha white flash fades over 0.12 s after each pulse.
        if (since >= 0 && since < 0.12f) _sunlit.Draw(c, frame, body, new Color(1, 1, 1, 0.35f * (1 - since / 0.12f)));
        // Halo strength grows by 0.13 per pulse from a 0.35 base, and its lift repeats the crown
        // lift so the halo follows the leaves.
        if (taken > 0) DrawHalo(pen, frame, body, _crown != null ? Mathf.Round(taken * 2 + (since >= 0 && since < 0.2f ? 2f * SignatureArt.EaseOut(since / 0.2f) - 2f : 0f)) : 0f, (0.35f + 0.13f * taken + 0.12f * Mathf.Sin(t * 12f)));
        if (since >= 0 && since < 0.5f)
            for (int i = 0; i < 8; i++)
            {
                float a = since / 0.5f;
                // Hashing with taken gives each pulse a different scatter of motes across the art
                // width. The motes rise 20 to 50 px over 0.5 s.
                float x = body.X + q.Position.X + SpeedFx.Hash(i, taken) * q.Size.X;
                var o = new Vector2(x, body.Y + q.End.Y - 6 - a * (20f + 30 * SpeedFx.Hash(i, 9)));
                if (i % 3 == 0) pen.Sparkle(o.Floor(), a < 0.5f ? 2 : 1, Colors.White, _glow);
                else pen.Dot(o.Floor(), _glow with { A = 1 - a }, 2);
            }
        // Five sand puffs, each living 0.4 s and started 0.4 s apart, cover the two seconds after
        // Go.
        for (int k = 0; k < 5; k++)
        {
            float lift = Go + k * 0.4f, a = (t - lift) / 0.4f;
            if (a < 0 || a >= 1) continue;
            // Each puff is pinned to where the racer was when it started, 30% of the frame width
            // behind, so it stays on the road while the camera moves on.
            var wash = new Vector2(_o2.X + RacerX(lift) - cam - q.Size.X * SweepFor - 10 * a, _o2.Y + Lane - 3 * a);
            pen.Oval(wash.Floor(), new Vector2(3 + 4 * a, 2 + a), SignatureArt.Mix(SandDawn, SandNoon, noon) with { A = 0.8f * (1 - a) });
        }
    }

    /// <summary>
    /// Draws glow dots just outside the sprite's outline. Pixels above the 45% line are shifted up
    /// by lift to follow the raised crown.
    /// </summary>
    void DrawHalo(PixelPen pen, int frame, Vector2 at, float lift, float alpha)
    {
        // Wraps the frame index into range, since callers pass raw step counts.
        frame = Mathf.PosMod(frame, Sprite.Count);
        // Edges are computed once per frame and reused from then on.
        if (!_edges.TryGetValue(frame, out var edges)) _edges[frame] = edges = Sprite.Edge(frame);
        Color glow = _glow with { A = Mathf.Clamp(alpha, 0f, 1f) };
        Rect2 art = Sprite.Bounds(frame);
        float temple = art.Position.Y + art.Size.Y * 0.45f;
        foreach ((Vector2I px, Vector2 d) in edges)
        {
            // Keeps only edge points whose direction points up (y ≤ -0.3) or right (x ≥ 0.3); the
            // rest of the outline gets no glow.
            if (d.Y > -0.3f && d.X < 0.3f) continue;
            // The rounded direction steps one pixel outward, so each dot lands beside the art
            // rather than on it.
            var o = new Vector2(Mathf.Round(d.X), Mathf.Round(d.Y));
            float l = px.Y < temple ? lift : 0f;
            pen.Dot((at + px + o - new Vector2(0, l)).Floor(), glow);
        }
    }
}
