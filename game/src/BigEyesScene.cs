/*
 * Stages a short night-stadium cutaway for two species, driven by one time value t in seconds.
 * Load reads the sprite once: it picks up to two eye clusters per frame from the species' colour
 * keys and derives the glow, light and dust colours from them. Bake must run before painting. It
 * renders the static stadium twice, once for the close view and once for the stage view, and seeds
 * the floodlight flash particles. PaintClose and PaintStage then redraw the moving parts each
 * frame against the timeline constants. Cues, Flash, StageView and CardShift read the same
 * constants, so sound, flashes and camera shake stay in step with the picture.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Cutaway for Venonat and Venomoth. Under the floodlights of a night stadium the pack runs ahead. The racer's
/// eyes are the facet clusters found on the sprite (<see cref="BattleSprite.Patches"/>, keyed by each
/// species' eye colours). They light up, target brackets lock onto the pack, and the racer darts through the
/// gap. The two middle rivals close in, bounce off dazed, and a strike burst marks the hit.
///
/// Venomoth flies: it hovers, trails glittering dust towards the vanishing point and gets the wind sounds.
/// </summary>
public sealed class BigEyesScene : CutawayScene
{
    private const float FullSeconds = 3.4f;
    /// <summary>
    /// Timeline marks in seconds on the t clock. The paint methods, Cues and Flash all read them,
    /// so moving one mark shifts sound and picture together.
    /// </summary>
    private const float Catch = 0.2f;
    private const float Glitter = 0.3f;
    private const float View = 0.56f;
    private const float Spot = 0.74f;
    private const float Light = 1.24f;
    private const float Opens = 1.36f;
    private const float Dart = 1.52f;
    private const float Bang = 1.86f;
    private const float Away = 2.9f;
    /// <summary>
    /// Vanishing point, measured from the layout origin on the stage. Ground, the stage bake and
    /// the dust direction all aim at it.
    /// </summary>
    private const float VpX = 160f;
    private const float VpY = 60f;
    /// <summary>
    /// Perspective constants: a point at distance d sits DropK/d pixels below the horizon and
    /// SpreadK/d pixels sideways per lane. For example, d = 1.8 gives about 35.6 px down and 26.7
    /// px per lane.
    /// </summary>
    private const float DropK = 64f;
    private const float SpreadK = 48f;
    /// <summary>
    /// Resting distance of the racer. RivalScale returns 1 here, so a rival at PackDepth 1.3 draws
    /// at 1.8/1.3 ≈ 1.38.
    /// </summary>
    private const float Depth = 1.8f;
    private const float PackDepth = 1.3f;
    /// <summary>
    /// Frame indices into StrikeSheet for the impact: Burst shows first, then Star.
    /// </summary>
    private const int Burst = 0;
    private const int Star = 21;

    private Kind _kind;
    /// <summary>
    /// Equals 8 / Texel, which is 0.8 for the texel-10 kind and 1 for the texel-8 kind. It scales
    /// the stadium measurements baked for the close view.
    /// </summary>
    private float _k;
    private Color _eyeGlow;
    private Color _eyeLight;
    private Color _eyeDark;
    private Color _dust;
    /// <summary>
    /// Lowest painted row across all frames. Both views stand the sprite on this one baseline, so
    /// frames of different height do not bounce.
    /// </summary>
    private int _bottom;
    private Vector2I _closeCells;
    private Vector2I _origin;
    private int _stageWidth;
    private int _stageHeight;
    private ImageTexture _closeStadium;
    private ImageTexture _stageStadium;
    private SignatureArt.Embers _closeFlashes;
    private SignatureArt.Embers _stageFlashes;
    /// <summary>
    /// For each sprite frame, at most two eye rectangles in sprite pixels, sorted left to right.
    /// Frames after the first may be empty.
    /// </summary>
    private Rect2[][] _eyes = Array.Empty<Rect2[]>();

    private static readonly MoveSheet StrikeSheet = new MoveSheet("PRAS-Strike");

    /// <summary>
    /// Keyed by species. Each entry gives the close texel size, the colour keys that mark eye
    /// pixels on the sprite, and whether the kind flies. A species missing from this table makes
    /// Load fail.
    /// </summary>
    private static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
    {
        ["venonat"] = new Kind(10, new uint[] { 11879002u, 16734810u, 5378064u, 16756149u, 2712517u, 5938431u, 10644u, 11396863u }, false),
        ["venomoth"] = new Kind(8, new uint[] { 11388357u, 15132390u }, true),
    };

    /// <summary>
    /// Stops for the sky gradient, running from the top of the image down to the horizon.
    /// </summary>
    private static readonly Color[] SkyStops =
    {
        SignatureArt.Rgb(8, 10, 28), SignatureArt.Rgb(14, 18, 44), SignatureArt.Rgb(24, 30, 66), SignatureArt.Rgb(40, 44, 92),
    };
    private static readonly Color StandDark = SignatureArt.Rgb(22, 24, 40);
    private static readonly Color Stand = SignatureArt.Rgb(32, 34, 54);
    private static readonly Color StandLit = SignatureArt.Rgb(58, 58, 86);
    private static readonly Color Roof = SignatureArt.Rgb(16, 18, 30);
    private static readonly Color Tower = SignatureArt.Rgb(36, 38, 54);
    private static readonly Color TowerLit = SignatureArt.Rgb(70, 72, 96);
    private static readonly Color Lamp = SignatureArt.Rgb(255, 250, 224);
    private static readonly Color Glow = SignatureArt.Rgb(255, 236, 180);
    private static readonly Color Track = SignatureArt.Rgb(170, 70, 52);
    private static readonly Color TrackDark = SignatureArt.Rgb(140, 56, 44);
    private static readonly Color TrackLit = SignatureArt.Rgb(206, 98, 70);
    private static readonly Color LaneLine = SignatureArt.Rgb(238, 232, 226);
    private static readonly Color Grass = SignatureArt.Rgb(30, 78, 48);
    private static readonly Color GrassLit = SignatureArt.Rgb(46, 104, 60);
    private static readonly Color Kerb = SignatureArt.Rgb(210, 206, 200);
    private static readonly Color Rival = SignatureArt.Rgb(20, 20, 34);
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 244, 210);
    private static readonly Color Moth = SignatureArt.Rgb(244, 236, 206);
    private static readonly Color[] Crowd =
    {
        SignatureArt.Rgb(92, 80, 112), SignatureArt.Rgb(126, 92, 96), SignatureArt.Rgb(80, 104, 128),
        SignatureArt.Rgb(130, 120, 96), SignatureArt.Rgb(70, 70, 96),
    };

    protected override bool Load()
    {
        // Returning false refuses the scene, both for an unlisted species and when the strike
        // sheet has no texture.
        if (!Kinds.TryGetValue(Species, out Kind kind) || StrikeSheet.Sheet == null)
        {
            return false;
        }
        _kind = kind;
        _k = 8f / kind.Texel;

        // _bottom starts at 0 and only grows, so it ends as the deepest bounds bottom over every
        // frame.
        for (int frame = 0; frame < Sprite.Count; frame++)
        {
            _bottom = Math.Max(_bottom, (int)Sprite.Bounds(frame).End.Y);
        }

        HashSet<uint> keys = new HashSet<uint>(kind.Eyes);
        Rect2I whole = new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y);
        // One patch search runs over the whole sprite for every eye key at once, and it returns
        // rectangles grouped per frame.
        Rect2[][] patches = Sprite.Patches(keys, whole);
        _eyes = new Rect2[patches.Length][];
        for (int frame = 0; frame < patches.Length; frame++)
        {
            List<Rect2> kept = new List<Rect2>();
            foreach (Rect2 patch in patches[frame])
            {
                // Drops specks: a patch whose width plus height is under 5 (for example 2×2) is
                // treated as noise rather than an eye.
                if (patch.Size.X + patch.Size.Y >= 5f)
                {
                    kept.Add(patch);
                }
            }
            // The two biggest clusters are the eyes, ordered left to right.
            kept.Sort((a, b) => (b.Size.X * b.Size.Y).CompareTo(a.Size.X * a.Size.Y));
            if (kept.Count > 2)
            {
                kept.RemoveRange(2, kept.Count - 2);
            }
            kept.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
            _eyes[frame] = kept.ToArray();
        }
        // Only frame 0 must have an eye, because it supplies the colours below. Other frames may
        // keep zero rectangles, and EyesAt falls back to the bounds centre for those.
        if (_eyes.Length == 0 || _eyes[0].Length == 0)
        {
            return false;
        }

        List<Color> seen = new List<Color>();
        // Collects each distinct colour drawn on frame 0 under an eye key. Duplicates are skipped,
        // so each shade is counted once.
        Sprite.Painted((frame, p, key) =>
        {
            if (frame == 0 && keys.Contains(key))
            {
                Color? color = Sprite.ColorAt(0, p.X, p.Y);
                if (color.HasValue && !seen.Contains(color.Value))
                {
                    seen.Add(color.Value);
                }
            }
            return null;
        });

        // The glow is the most saturated bright eye colour, else the sprite's lightest.
        _eyeGlow = Sprite.Lightest;
        // A candidate must beat saturation 0.3 and have brightness above 0.45. Among the
        // survivors, the highest saturation wins. If none qualify, the glow stays the sprite's
        // lightest colour.
        float best = 0.3f;
        foreach (Color color in seen)
        {
            if (color.S > best && color.V > 0.45f)
            {
                _eyeGlow = color;
                best = color.S;
            }
        }
        // The brackets use the light tint; the dust mixes the sprite's lightest colour towards
        // white instead of using the eye colour.
        _eyeLight = SignatureArt.Mix(_eyeGlow, Colors.White, 0.55f);
        _eyeDark = SignatureArt.Mix(_eyeGlow, Colors.Black, 0.55f);
        _dust = SignatureArt.Mix(Sprite.Lightest, Colors.White, 0.35f);
        return true;
    }

    public override int CloseTexel => _kind.Texel;

    public override Color NameEdge => SignatureArt.Rgb(70, 24, 90);

    public override CutawayCue[] Cues
    {
        get
        {
            // The flying kind swaps two of these sounds for wind sounds at Glitter and Dart.
            List<CutawayCue> cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.02f, "DUN_Tile_Step", 0.3f),
                CutawayCue.Sound(Catch, "DUN_Identify", 0.45f),
                CutawayCue.Sound(Glitter, _kind.Flies ? "DUN_Silver_Wind" : "DUN_Lock-On", 0.5f),
                CutawayCue.Sound(View, "DUN_Mean_Look", 0.4f),
                CutawayCue.Sound(Spot, "DUN_Leer", 0.55f),
                CutawayCue.Cry(0.8f, 0.8f),
                CutawayCue.Sound(1.1f, "DUN_Tile_Step", 0.35f),
                CutawayCue.Sound(Light, "DUN_Lock-On", 0.5f),
                CutawayCue.Sound(Dart, _kind.Flies ? "DUN_Tailwind" : "DUN_Speed_Up", 0.55f),
                CutawayCue.Sound(1.78f, "DUN_Stat_Up", 0.4f),
                CutawayCue.Sound(Bang, "DUN_Rock_Smash", 0.55f),
                CutawayCue.Sound(1.98f, "DUN_Confused", 0.35f),
                CutawayCue.Cry(Away - 0.08f, 0.6f),
                CutawayCue.Sound(Away, "DUN_Aerial_Ace", 0.45f),
            };
            if (_kind.Flies)
            {
                cues.Add(CutawayCue.Sound(2.2f, "DUN_Silver_Wind", 0.35f));
            }
            // The optional wind cue is appended after the fixed list, so the list is sorted again
            // to keep cues in time order.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    public override void Bake(Vector2I cells)
    {
        // The close texture is two cells larger than the close area. The stage texture is four
        // cells larger than the grid passed in.
        _closeCells = CloseCells(cells);
        _origin = LayoutAt(cells);
        _stageWidth = cells.X + 4;
        _stageHeight = cells.Y + 4;

        int width = _closeCells.X + 2;
        int height = _closeCells.Y + 2;
        // The close vanishing point sits mid-width, 36% of the way down. PaintClose recomputes
        // these same values to place the lamp glares.
        Vector2 vp = new Vector2(width / 2, Mathf.Round(height * 0.36f));
        SignatureArt.Bake close = new SignatureArt.Bake(width, height);
        // The close bake uses every stadium measurement at 0.56 × _k. Below scale 1, Stadium skips
        // the lit tower edge and the lamp grid.
        Stadium(close, vp, DropK * _k * 0.56f, SpreadK * _k * 0.56f, _k * 0.56f, 3);
        _closeStadium = close.Texture();
        // Ten flash particles fill a band 18·_k tall that sits above the close horizon, over the
        // far stands.
        _closeFlashes = new SignatureArt.Embers(10, new Rect2(0f, vp.Y - 22f * _k, width, 18f * _k), 31, 0f, 1f, new[] { Colors.White, Lamp });

        SignatureArt.Bake stage = new SignatureArt.Bake(_stageWidth, _stageHeight);
        // The stage bake uses the raw perspective constants at scale 1, so Ground's positions line
        // up with the baked lane lines.
        Stadium(stage, (Vector2)_origin + new Vector2(VpX, VpY), DropK, SpreadK, 1f, 5);
        _stageStadium = stage.Texture();
        _stageFlashes = new SignatureArt.Embers(18, new Rect2(0f, _origin.Y + VpY - 34f, _stageWidth, 30f), 32, 0f, 1f, new[] { Colors.White, Lamp });
    }

    private static void Stadium(SignatureArt.Bake bake, Vector2 vp, float drop, float spread, float s, int seed)
    {
        // A fixed seed (3 for the close, 5 for the stage) gives the same stars each time Bake
        // runs.
        Random random = new Random(seed);
        int horizon = (int)vp.Y;
        bake.Gradient(0, horizon, SkyStops);
        // Draws one star per 10 px of width, placed in the upper half of the sky.
        for (int i = 0; i < bake.Width / 10; i++)
        {
            bake.Put(random.Next(bake.Width), random.Next(Math.Max(1, horizon / 2)), SignatureArt.Rgb(120, 126, 170));
        }

        // Far stand under its roof along the horizon.
        int standTop = horizon - (int)(16f * s);
        int roofTop = standTop - (int)(4f * s);
        for (int y = roofTop; y < horizon; y++)
        {
            for (int x = 0; x < bake.Width; x++)
            {
                // Above standTop is roof. Below it, every third row (at least every second when
                // scaled down) is a dark tier line and the rows between are stand.
                Color color = y < standTop ? Roof : (y - standTop) % Math.Max(2, (int)(3f * s)) == 0 ? StandDark : Stand;
                // About 45% of non-tier stand pixels become crowd, chosen by a position hash so
                // the pattern is fixed.
                if (y >= standTop && (y - standTop) % Math.Max(2, (int)(3f * s)) != 0 && SpeedFx.Hash(x, y * 3 + seed) > 0.55f)
                {
                    color = Crowd[(int)(SpeedFx.Hash(x * 7, y) * Crowd.Length)];
                }
                bake.Put(x, y, color);
            }
        }

        // Two floodlight towers.
        foreach (float at in new[] { 0.18f, 0.82f })
        {
            int x = (int)(bake.Width * at);
            // Each tower rises 30·s above the roof; its lamp head then sits directly above that
            // top.
            int top = (int)(roofTop - 30f * s);
            for (int y = top; y < horizon; y++)
            {
                bake.Put(x, y, Tower);
                // The lit second column appears only at full scale, where a tower is wide enough
                // to show it.
                if (s >= 1f)
                {
                    bake.Put(x + 1, y, TowerLit);
                }
                // Crossbars four pixels wide repeat every 6·s rows, and never more often than
                // every third row.
                if ((y - top) % Math.Max(3, (int)(6f * s)) == 0)
                {
                    for (int dx = -1; dx <= 2; dx++)
                    {
                        bake.Put(x + dx, y, Tower);
                    }
                }
            }
            int lampWidth = (int)(12f * s);
            int lampHeight = (int)(6f * s);
            for (int y = top - lampHeight; y < top; y++)
            {
                for (int lx = x - lampWidth / 2; lx < x + lampWidth / 2 + 1; lx++)
                {
                    // At full scale, every third column and row of the lamp head uses the warmer
                    // glow colour, which makes a grid. The small close bake gets plain lamp
                    // colour.
                    bake.Put(lx, y, ((lx - x) % 3 == 0 || (y - top) % 3 == 0) && s >= 1f ? Glow : Lamp);
                }
            }
        }

        // Track running to the vanishing point, grass on the left, near stand on the right.
        for (int y = horizon; y < bake.Height; y++)
        {
            // This depth is 0 on the horizon and grows downward; it is the inverse of Ground's
            // distance. With drop 64, a row 32 px below the horizon has depth 0.5, and the track
            // edges sit 2.6 × 48 × 0.5 = 62.4 px either side.
            float depth = (y - vp.Y) / drop;
            float left = vp.X - 2.6f * spread * depth;
            float right = vp.X + 2.6f * spread * depth;
            for (int x = 0; x < bake.Width; x++)
            {
                Color color;
                if (x < left - 1f)
                {
                    color = SpeedFx.Hash(x / 2, y) > 0.5f ? GrassLit : Grass;
                }
                else if (x < left + 1f)
                {
                    color = Kerb;
                }
                else if (x <= right)
                {
                    // Lane coordinate matches Ground: lane n sits n·spread·depth from the centre.
                    // The 0.02 floor avoids dividing by zero on the horizon row.
                    float lane = (x - vp.X) / (spread * Math.Max(0.02f, depth));
                    float grain = SpeedFx.Hash(x * 3, y * 5 + seed);
                    color = grain < 0.15f ? TrackDark : grain > 0.9f ? TrackLit : Track;
                    float off = Math.Abs(lane - Mathf.Round(lane));
                    // Draws lines at whole lanes −2 to 2 while the pixel distance from the line is
                    // under 0.6 px (0.6·s above scale 1). The rivals' lanes at ±0.5 and ±1.5
                    // therefore fall between the lines.
                    if (Math.Abs(lane) < 2.5f && off * spread * depth < 0.6f * Math.Max(1f, s))
                    {
                        color = LaneLine;
                    }
                }
                else if (x < right + 2f * s + 1f)
                {
                    color = Kerb;
                }
                else
                {
                    // The near stand climbs half a row per pixel away from the kerb, so its tier
                    // stripes slope up to the right.
                    int rise = (int)((x - right) * 0.5f);
                    color = y - rise < horizon + 4f * s ? Stand : (y - rise) / Math.Max(2, (int)(3f * s)) % 2 == 0 ? StandDark : Stand;
                    if (y - rise >= horizon + 4f * s && SpeedFx.Hash(x, y) > 0.6f)
                    {
                        color = Crowd[(int)(SpeedFx.Hash(x * 5, y) * Crowd.Length)];
                    }
                }
                bake.Put(x, y, color);
            }
        }
    }

    /// <summary>
    /// Draws a dark rival with a one-pixel light rim along its top. The rim copy is drawn one pixel
    /// up first, and the body covers all of it except that top edge. Coordinates are in unscaled
    /// body units around a mid point 12·s above the feet.
    /// </summary>
    private static void DrawRunner(PixelPen pen, Vector2 feet, float s, int step, bool front, float lean = 0f, bool dizzy = false)
    {
        Vector2 mid = feet + new Vector2(0f, -12f * s);
        // Rim pass first, then the silhouette on top of it.
        foreach ((Vector2 shift, Color color) in new[] { (new Vector2(0f, -1f), RivalRim), (Vector2.Zero, Rival) })
        {
            // Shears each point by lean: x shifts by lean × −y × 0.15, so the head at y = −17
            // moves 2.55·lean while the feet barely move.
            Vector2 P(float x, float y) => (mid + new Vector2(x + lean * -y * 0.15f, y) * s + shift).Floor();

            int width = Math.Max(1, (int)(3f * s));
            foreach (float side in new[] { -1f, 1f })
            {
                // Each step flips which leg is planted, and the two sides are always opposite. A
                // planted leg keeps its foot at 8 and raises the matching arm less.
                bool planted = (step + (side > 0f ? 1 : 0)) % 2 == 0;
                Vector2 knee = new Vector2(side * 3f, planted ? 5 : 7);
                Vector2 foot = new Vector2(side * 3.5f, planted ? 8 : 12);
                pen.Line(P(side * 2.5f, 2f), P(knee.X, knee.Y), color, width);
                pen.Line(P(knee.X, knee.Y), P(foot.X, foot.Y), color, width);
                pen.Oval(P(foot.X, foot.Y + 0.5f), new Vector2(2f, 1.5f) * s, color);
                pen.Line(P(side * 6f, -8f), P(side * 8f, planted ? -1 : -5), color, width);
            }
            pen.Blob(new (Vector2, Vector2)[] { (P(0f, -5f), new Vector2(7f, 8f) * s), (P(0f, 1f), new Vector2(6f, 5f) * s) }, color);
            Vector2 head = P(0f, -17f);
            pen.Disc(head, 6f * s, color);
            foreach (float side in new[] { -1f, 1f })
            {
                // Two pointed triangles on top of the head, mirrored left and right.
                pen.Polygon(new[] { head + new Vector2(side * 2f, -4f) * s, head + new Vector2(side * 6f, -11f) * s, head + new Vector2(side * 5f, -2f) * s }, color);
            }
        }
        // Only rivals drawn facing forward get eyes.
        if (!front)
        {
            return;
        }

        // Uses the same shear as P at y = −17, so the eyes follow the leaning head.
        Vector2 eyes = (mid + new Vector2(lean * 17f * 0.15f, -17f) * s).Floor();
        // Dazed rivals show a pair of crossed white strokes instead of eye dots.
        if (dizzy)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2 at = eyes + new Vector2(side * 2.5f * s, -1f).Floor();
                pen.Line(at + new Vector2(-1f, -1f), at + new Vector2(1f, 1f), Colors.White, 1);
                pen.Line(at + new Vector2(-1f, 1f), at + new Vector2(1f, -1f), Colors.White, 1);
            }
            return;
        }
        pen.Dot(eyes + new Vector2(-2.5f * s, -1f).Floor(), Colors.White, Math.Max(1, (int)(s * 0.8f)));
        pen.Dot(eyes + new Vector2(2.5f * s, -1f).Floor(), Colors.White, Math.Max(1, (int)(s * 0.8f)));
    }

    /// <summary>
    /// Overlays a checkerboard of dots on each eye rectangle, clipped to an ellipse. A bright glint
    /// pattern travels across it, and strength scales the alpha from zero to full.
    /// </summary>
    private void DrawFacets(PixelPen pen, int frame, Vector2 top, float t, float strength)
    {
        if (strength <= 0f)
        {
            return;
        }
        // The 24-per-second tick shifts which dots glint, so the glints crawl across the eyes.
        int tick = SignatureArt.Step(t, 24f);
        foreach (Rect2 eye in _eyes[Mathf.PosMod(frame, _eyes.Length)])
        {
            Vector2 centre = eye.GetCenter();
            float rx = eye.Size.X / 2f + 0.5f;
            float ry = eye.Size.Y / 2f + 0.5f;
            for (int y = (int)eye.Position.Y; y <= (int)eye.End.Y; y++)
            {
                // Starting one column later on odd rows makes the checkerboard.
                for (int x = (int)eye.Position.X + y % 2; x <= (int)eye.End.X; x += 2)
                {
                    float nx = (x + 0.5f - centre.X) / rx;
                    float ny = (y + 0.5f - centre.Y) / ry;
                    // Keeps dots inside the ellipse at radius √0.85 ≈ 0.92 of the padded
                    // half-sizes, which rounds off the rectangle corners.
                    if (nx * nx + ny * ny > 0.85f)
                    {
                        continue;
                    }
                    // One dot in five glints at full alpha; the rest use the light tint at 55% of
                    // strength.
                    bool glint = (x + y * 2 + tick) % 5 == 0;
                    Color color = glint ? Colors.White : _eyeLight;
                    color.A = strength * (glint ? 1f : 0.55f);
                    pen.Dot((top + new Vector2(x, y)).Floor(), color, 1);
                }
            }
        }
    }

    /// <summary>
    /// Returns the midpoint of the frame's eye centres in sprite pixels. A frame with no eye
    /// rectangles uses the centre of its bounds instead.
    /// </summary>
    private Vector2 EyesAt(int frame)
    {
        Rect2[] eyes = _eyes[Mathf.PosMod(frame, _eyes.Length)];
        if (eyes.Length == 0)
        {
            return Sprite.Bounds(frame).GetCenter();
        }
        Vector2 sum = Vector2.Zero;
        foreach (Rect2 eye in eyes)
        {
            sum += eye.GetCenter();
        }
        return sum / eyes.Length;
    }

    /// <summary>
    /// Draws a pulsing floodlight halo of three ovals, from wide and faint to a small lamp core,
    /// with seven moth dots circling it.
    /// </summary>
    private static void Glare(PixelPen pen, Vector2 at, float s, float t)
    {
        // The pulse swings the two outer ovals by ±6%. The core oval does not pulse.
        float pulse = 1f + 0.06f * Mathf.Sin(t * 37f);
        Color color = Glow;
        color.A = 0.12f;
        pen.Oval(at, new Vector2(26f, 18f) * s * pulse, color);
        color = Glow;
        color.A = 0.18f;
        pen.Oval(at, new Vector2(16f, 11f) * s * pulse, color);
        color = Lamp;
        color.A = 0.5f;
        pen.Oval(at, new Vector2(9f, 6f) * s, color);
        // Moths circling the lamp.
        for (int i = 0; i < 7; i++)
        {
            // Each moth has its own speed and radius. The 1.3 factor on the vertical angle and the
            // 0.6 squash make loose loops rather than circles.
            float angle = t * (5 + i) + i * 2.1f;
            float radius = (8 + 3 * i) * s;
            pen.Dot((at + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle * 1.3f) * radius * 0.6f)).Floor(), Moth, Math.Max(1, (int)s));
        }
    }

    /// <summary>
    /// Maps a lane and a distance to a stage pixel. For example, lane −1.3 at distance 1.8 lands
    /// about 34.7 px left of the vanishing point and 35.6 px below it.
    /// </summary>
    private Vector2 Ground(float lane, float depth)
    {
        return (Vector2)_origin + new Vector2(VpX + lane * SpreadK / depth, VpY + DropK / depth);
    }

    /// <summary>
    /// Distance of the pack. Before Dart it creeps out by 0.04 per second from StageFrom. After
    /// Dart it eases out by 1.4 over 0.3 s and then keeps receding at 0.5 per second, so it passes
    /// the racer's distance of 1.8.
    /// </summary>
    private static float PackAt(float t)
    {
        if (t < Dart)
        {
            return PackDepth + 0.04f * (t - StageFrom);
        }
        return PackDepth + 0.02f + 1.4f * SignatureArt.EaseIn((t - Dart) / 0.3f) + 0.5f * Math.Max(0f, t - Dart - 0.3f);
    }

    /// <summary>
    /// Holds lane 0 until Dart + 0.15, then eases to lane −1.3 by Dart + 0.35.
    /// </summary>
    private static float RacerLane(float t)
    {
        return -1.3f * SignatureArt.EaseBoth((t - Dart - 0.15f) / 0.2f);
    }

    /// <summary>
    /// Scale relative to the racer's resting distance: a rival nearer than 1.8 draws larger, and a
    /// farther one draws smaller.
    /// </summary>
    private static float RivalScale(float depth)
    {
        return Depth / depth;
    }

    /// <summary>The two middle rivals part to leave a gap, then close in on the racer and bounce off.</summary>
    private static float LaneOf(int i, float t)
    {
        // Rivals 0 to 3 take lanes −1.5, −0.5, 0.5 and 1.5. Only the middle two move.
        float lane = i - 1.5f;
        if (i != 1 && i != 2)
        {
            return lane;
        }
        float side = i == 1 ? -1 : 1;
        // Worked through for rival 1: it opens to lane −0.86 by Opens + 0.18. From 1.76 to Bang,
        // close ramps to 0.82, which puts it at −0.04, next to rival 2 at 0.04. Over the next 0.25
        // s it springs back to −0.26.
        float open = 0.36f * SignatureArt.EaseOut((t - Opens) / 0.18f);
        float close = t < 1.76f ? 0f
            : t < Bang ? SignatureArt.EaseIn((t - Bang + 0.1f) / 0.1f) * (0.46f + open)
            : 0.46f + open - 0.22f * SignatureArt.EaseOut((t - Bang) / 0.25f);
        return lane + side * (open - close);
    }

    /// <summary>
    /// The card slides in from beyond the left edge over 0.22 s after CardFrom and leaves to the
    /// right over 0.2 s after ExitFrom.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        return new Vector2(Snap(-(screen.X + 50f) * (1f - SignatureArt.EaseOut((t - CardFrom) / 0.22f)) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.2f)), 0f);
    }

    /// <summary>
    /// The stage bobs one pixel at 8 steps per second. From Dart to 1.62 it also jolts sideways,
    /// switching direction each 24th of a second.
    /// </summary>
    public override Vector2I StageView(float t)
    {
        int bob = SignatureArt.Step(t, 8f) % 2;
        if (t >= Dart && t < 1.62f)
        {
            return new Vector2I(Jolt(SignatureArt.Step(t, 24f) % 2 == 0 ? 1 : -1), bob);
        }
        return new Vector2I(0, bob);
    }

    /// <summary>The close: the racer under the floodlights of the baked stand, its eyes catching
    /// at Catch and burning full from Light.</summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        c.DrawTexture(_closeStadium, Vector2.Zero);
        _closeFlashes.Draw(c, t, Vector2.Zero, 0f);
        int width = _closeCells.X + 2;
        int height = _closeCells.Y + 2;
        // The glares sit over the tower lamps Stadium baked for the close, at 0.56 of the scale.
        float lamps = Mathf.Round(height * 0.36f) - (20f + 30f) * _k * 0.56f;
        Glare(pen, new Vector2(Mathf.Round(width * 0.18f), lamps), _k * 0.56f, t);
        Glare(pen, new Vector2(Mathf.Round(width * 0.82f), lamps), _k * 0.56f, t);
        // The close view plays the sprite at 12 frames per second.
        int frame = SignatureArt.Step(t, 12f);
        // The racer's feet stand two texels above the close's foot; a flier hovers a little higher.
        float hover = _kind.Flies ? Mathf.Round(2f * Mathf.Sin(t * 6f)) - 4f : 0f;
        // A walker's feet rest two pixels above the bottom of the close. A flier's offset runs
        // from −6 to −2, lifting it 2 to 6 px.
        Vector2 top = new Vector2(Mathf.Round(width / 2f - Sprite.Size.X / 2f), height - 2 - _bottom + hover);
        Sprite.Draw(c, frame, top, Colors.White);
        // The eyes are dark before Catch, glow at 40% until Light, then burn at full strength.
        DrawFacets(pen, frame, top, t, t < Catch ? 0f : t < Light ? 0.4f : 1f);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        PixelPen pen = Pen(c);
        c.DrawTexture(_stageStadium, Vector2.Zero);
        _stageFlashes.Draw(c, t, Vector2.Zero, 0f);
        Vector2 vp = (Vector2)_origin + new Vector2(VpX, VpY);
        Glare(pen, new Vector2(Mathf.Round(_stageWidth * 0.18f), vp.Y - 20f - 30f), 1f, t);
        Glare(pen, new Vector2(Mathf.Round(_stageWidth * 0.82f), vp.Y - 20f - 30f), 1f, t);

        // Speed streaks on the track.
        for (int i = 0; i < 26; i++)
        {
            // Each of the 26 streaks loops through phase 0 to 1 at its own speed. Distance 6/(1 +
            // 7·phase) runs from 6 down to 0.75, so the streaks rush towards the viewer.
            float phase = Mathf.PosMod(SpeedFx.Hash(i, 1) + t * (0.9f + 0.4f * SpeedFx.Hash(i, 2)), 1f);
            float depth = 6f / (1f + 7f * phase);
            float lane = (SpeedFx.Hash(i, 3) * 2f - 1f) * 2.3f;
            Vector2 from = Ground(lane, depth);
            // Streaks whose start falls below the stage are skipped.
            if (from.Y > _stageHeight)
            {
                continue;
            }
            // A streak points outward in proportion to its lane and lengthens as it nears.
            Vector2 to = from + new Vector2(lane * 2f, 4f / depth);
            Color streak = TrackLit;
            streak.A = 0.6f;
            pen.Line(from.Floor(), to.Floor(), streak, 1);
        }

        float pack = PackAt(t);
        // After Away, the racer eases off to the right by up to 420 px over 0.45 s.
        float away = t >= Away ? SignatureArt.EaseIn((t - Away) / 0.45f) : 0f;
        // A half sine from Dart to 1.92 that pulls the racer up to 0.25 nearer at its peak.
        float lunge = t >= Dart && t < 1.92f ? Mathf.Sin(MathF.PI * (t - Dart) / 0.4f) : 0f;

        // Far to near, the racer (index -1) among the four rivals.
        List<(float Distance, int Index)> order = new List<(float Distance, int Index)>();
        for (int q = 0; q < 4; q++)
        {
            // The outer rivals sit 0.08 farther than the middle pair, so they are drawn first.
            order.Add((pack + (q == 0 || q == 3 ? 0.08f : 0f), q));
        }
        order.Add((Depth - 0.25f * lunge, -1));
        // Sorting by descending distance paints far to near, which lets nearer figures cover
        // farther ones.
        order.Sort((a, b) => b.Distance.CompareTo(a.Distance));

        foreach ((float distance, int index) in order)
        {
            if (index < 0)
            {
                DrawRacer(c, pen, t, distance, away);
            }
            else
            {
                Vector2 feet = Ground(LaneOf(index, t), distance).Floor();
                float scale = RivalScale(distance);
                Color shadow = Rival;
                shadow.A = 0.45f;
                pen.Oval(feet + new Vector2(0f, 1f), new Vector2(7f, 1.5f) * scale, shadow);
                bool hit = (index == 1 || index == 2) && t >= Bang;
                // Stepping by index puts each rival's stride out of phase. After Bang, the middle
                // pair lean away from each other (rival 1 by +0.8, rival 2 by −0.8) and show dazed
                // eyes.
                DrawRunner(pen, feet, scale, SignatureArt.Step(t, 10f) + index, true, hit ? (index == 1 ? 1 : -1) * 0.8f : 0f, hit);
                if ((index == 1 || index == 2) && t >= Bang && t < 2.16f)
                {
                    // The burst frame shows for the first two 12-per-second steps (about 0.17 s),
                    // then the star. The alpha falls to zero by Bang + 0.3, which is 2.16.
                    int frame = SignatureArt.Step(t - Bang, 12f) < 2 ? Burst : Star;
                    StrikeSheet.Draw(c, frame, (feet + new Vector2(0f, -30f * scale)).Floor(), 48, false, 0, 96, new Color(1f, 1f, 1f, 1f - (t - Bang) / 0.3f));
                }
            }
        }
    }

    private void DrawRacer(CanvasItem c, PixelPen pen, float t, float d, float away)
    {
        // Unit vector from a point towards the stage vanishing point, used to stream the dust
        // backward.
        Vector2 VpDir(Vector2 from) => ((Vector2)_origin + new Vector2(VpX, VpY) - from).Normalized();

        int frame = SignatureArt.Step(t, _kind.Flies ? 14 : 16);
        Rect2 bounds = Sprite.Bounds(frame);
        Vector2 ground = Ground(RacerLane(t), d);
        float hover = _kind.Flies ? 14f + Mathf.Round(2f * Mathf.Sin(t * 9f)) : 0f;
        // Centres the sprite on its ground point with its lowest row on the ground line, then
        // shifts it right by the exit slide. A flier hovers 12 to 16 px up; a walker bobs one
        // pixel.
        Vector2 top = (ground - new Vector2(bounds.GetCenter().X - away * 420f, _bottom + hover + (_kind.Flies ? 0 : SignatureArt.Step(t, 8f) % 2))).Floor();

        if (!_kind.Flies || hover > 0f)
        {
            Color shadow = Rival;
            shadow.A = 0.4f;
            pen.Oval((ground + new Vector2(away * 420f, 1f)).Floor(), new Vector2(bounds.Size.X * 0.36f, 3f), shadow);
        }

        // Glittering dust streaming back towards the vanishing point.
        if (_kind.Flies)
        {
            for (int i = 0; i < 16; i++)
            {
                // Sixteen motes spaced evenly along a cycle of 1/1.6 s. Each starts at 40% of the
                // sprite's height, narrows its sideways spread to 40% of its starting spread,
                // drifts 70 px towards the vanishing point and fades out.
                float life = Mathf.PosMod(t * 1.6f + i / 16f, 1f);
                Vector2 at = top + new Vector2(bounds.GetCenter().X + (SpeedFx.Hash(i, 9) - 0.5f) * bounds.Size.X * (1f - life * 0.6f), bounds.Position.Y + bounds.Size.Y * 0.4f) + VpDir(top) * 70f * life;
                Color dust = _dust;
                dust.A = 1f - life;
                // One mote in three, rotating with the 14-per-second step, sparkles; the others
                // are plain dots.
                if ((SignatureArt.Step(t, 14f) + i) % 3 == 0)
                {
                    pen.Sparkle(at.Floor(), 1, dust, Colors.White, null);
                }
                else
                {
                    pen.Dot(at.Floor(), dust, 1);
                }
            }
        }

        Color glow = Glow;
        glow.A = 0.75f;
        // Two glow-tinted copies offset one pixel up-left and up-right, under the real sprite,
        // leave a floodlit rim along the top edges.
        Sprite.Draw(c, frame, top + new Vector2(1f, -1f), glow, true, 0, int.MaxValue, false);
        Sprite.Draw(c, frame, top + new Vector2(-1f, -1f), glow, true, 0, int.MaxValue, false);
        Sprite.Draw(c, frame, top, Colors.White, false, 0, int.MaxValue, false);

        // The facets are off before Light, at full strength until Opens, then pulse between 0.2
        // and 1.
        float facets = t >= Light ? t < Opens ? 1f : 0.6f + 0.4f * Mathf.Sin(t * 14f) : 0f;
        DrawFacets(pen, frame, top, t, facets);
        Vector2 eyes = top + EyesAt(frame);
        // A 120-px horizontal beam through the eye midpoint fades out over 0.18 s after Light.
        if (t >= Light && t < Light + 0.18f)
        {
            Color beam = Lamp;
            beam.A = 1f - (t - Light) / 0.18f;
            pen.Box(new Rect2(new Vector2(eyes.X - 60f, eyes.Y), new Vector2(120f, 1f)), beam);
        }

        // Chevrons racing up the track and brackets locking onto the pack.
        if (t >= 1.29f && t < 1.64f)
        {
            // Fades to zero over the 0.12 s after Dart, which ends exactly at 1.64 when the window
            // closes.
            float fade = t > Dart ? 1f - (t - Dart) / 0.12f : 1f;
            for (int i = 0; i < 6; i++)
            {
                float u = Mathf.PosMod(i / 6f + (t - Light) * 1.8f, 1f);
                // The six chevrons cycle from the racer's distance down to 0.95, shrinking as they
                // go because size is 6/distance.
                float depth = Mathf.Lerp(Depth, 0.95f, u);
                Vector2 at = Ground(0f, depth).Floor();
                float size = 6f / depth;
                Color chevron = _eyeGlow;
                chevron.A = fade;
                pen.Line(at + new Vector2(-size, -size * 0.6f), at, chevron, 2);
                pen.Line(at + new Vector2(size, -size * 0.6f), at, chevron, 2);
            }
            Vector2 pack = Ground(0f, PackAt(t)).Floor();
            float scale = RivalScale(PackAt(t));
            foreach ((int sx, int sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
            {
                // Corners sit ±7 and −28 or −2 units around the pack's feet at the pack's scale.
                // Each pair of 4-px strokes points inward from its corner.
                Vector2 corner = pack + new Vector2(sx * 7 * scale, sy * 13 * scale - 15f * scale);
                Color bracket = _eyeLight;
                bracket.A = fade;
                pen.Line(corner, corner - new Vector2(sx * 4, 0f), bracket, 1);
                pen.Line(corner, corner - new Vector2(0f, sy * 4), bracket, 1);
            }
        }

        // Burst rays around the racer as it darts.
        if (t >= Dart && t < 1.97f)
        {
            Vector2 centre = top + bounds.GetCenter();
            for (int i = 0; i < 10; i++)
            {
                float angle = i * 2f * MathF.PI / 10f + SpeedFx.Hash(i, 4) * 0.4f;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.8f);
                // Rays start just past 55% of the sprite's width and push outward at 140 px per
                // second, wrapping every 24 px. Their alpha falls from 0.7 to zero by Dart + 0.45.
                float reach = bounds.Size.X * 0.55f + Mathf.PosMod(i * 7 + (t - Dart) * 140f, 24f);
                Color ray = Colors.White;
                ray.A = 0.7f * (1f - (t - Dart) / 0.45f);
                pen.Line((centre + dir * reach).Floor(), (centre + dir * (reach + 6f)).Floor(), ray, 1);
            }
        }
    }

    /// <summary>
    /// Three short brightenings, at View, at Light and at Bang; any other time gives no flash.
    /// </summary>
    public override float Flash(float t)
    {
        if (t >= View && t < 0.6f)
        {
            return Bright(0.35f);
        }
        if (t >= Light && t < 1.28f)
        {
            return Bright(0.3f);
        }
        if (t >= Bang && t < 1.91f)
        {
            return Bright(0.3f);
        }
        return 0f;
    }

    /// <summary>
    /// Per-species settings: the close texel size, the eye colour keys and whether the kind flies.
    /// </summary>
    private sealed record Kind(int Texel, uint[] Eyes, bool Flies);
}
