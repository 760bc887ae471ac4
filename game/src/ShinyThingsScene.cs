/*
 * Plays a cutaway in which a cat grabs a rival's coin in a scrolling gilded hall, as a close cut
 * and then a wider stage view. Load must run first: it picks the species' settings and scans the
 * sprite's first frame for a vivid colour high on the body to light as its charm. Bake then sizes
 * both views and pre-renders a wall and a floor texture for each. PaintClose and PaintStage redraw
 * every frame from the time alone, so no motion state carries over between frames. The stage runs
 * on a warped clock (W and Real) that slows the leap and grab; the cue list, burst and camera jolt
 * map those scene-time beats back to real time to stay in step.
 */
using System.Runtime.CompilerServices;
using Godot;

namespace TorsaTec.Game;

/// <summary>Don't Touch the Gold — Meowth or Persian creeping off with the house's gold coin
/// while a gentleman rival looks on, in a gilded hall with chandeliers under the ceiling and
/// fireworks behind the arched windows. The close cut shows the coin's drop and the cat's
/// step forward; the stage view shows the leap, the grab and the dash down the corridor.</summary>
public sealed class ShinyThingsScene : CutawayScene
{
    /// <summary>
    /// Per-species settings: Texel sets the close-cut pixel scale (_k = 8 / Texel), Fps drives the
    /// gait's SignatureArt.Step, and Grand switches to higher lifts, a shorter slide, other sounds
    /// and another coin grip.
    /// </summary>
    private sealed record Kind(int Texel, float Fps, bool Grand);

    /// <summary>Meowth and Persian: the close texel size, the gait's pace, and whether the
    /// cat moves with the grand (heavier) gait.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, Kind> Kinds = new()
    {
        ["meowth"] = new(8, 14f, false),
        ["persian"] = new(6, 12f, true),
    };

    /// <summary>The coin is the Pay Day move sheet's own art.</summary>
    private static readonly MoveSheet CoinSheet = new("PRAS-PayDay");

    /// <summary>
    /// Assigned only by a successful Load; every paint and cue path dereferences it, so Load must
    /// have returned true first.
    /// </summary>
    private Kind _kind = null!;

    /// <summary>
    /// Reads the chosen species, so it is valid only after Load.
    /// </summary>
    public override int CloseTexel => _kind.Texel;

    /// <summary>Outlines the plate in bronze.</summary>
    public override Godot.Color NameEdge => SignatureArt.Rgb(120, 76, 22);

    /// <summary>The scene's sounds and cries, sorted by time.</summary>
    public override CutawayCue[] Cues
    {
        // Built fresh on each read because several times depend on _kind and on Real. Entries are
        // listed in story order, not time order, so the sort is needed: Real(GrabW) is 1.665 s, so
        // the third post-grab cue falls at 1.745 s, before the 1.81 s entry listed ahead of it.
        get
        {
            var cues = new System.Collections.Generic.List<CutawayCue>
            {
                CutawayCue.Sound(0.00f, "DUN_Tile_Step", 0.30f),
                CutawayCue.Sound(Use, "DUN_Berry", 0.35f),
                CutawayCue.Sound(Land, "DUN_Equip", Wiggle),                     // coin to the floor
                CutawayCue.Sound(0.44f, "DUN_Equip", 0.30f),                     // the second bounce
                CutawayCue.Sound(Glint1, "DUN_Heal_Bell", 0.30f),
                CutawayCue.Sound(0.50f, "DUN_Lock-On", 0.45f),
                CutawayCue.Cry(0.80f, 0.70f),
                CutawayCue.Sound(Spring, "DUN_Aerial_Ace", 0.45f),
                CutawayCue.Sound(1.08f, "DUN_Tile_Step", 0.30f),
                CutawayCue.Sound(1.20f, "DUN_Feint", 0.35f),
                CutawayCue.Sound(LeapW, _kind.Grand ? "DUN_Fly" : "DUN_Bounced", 0.40f),
                CutawayCue.Sound(Real(GrabW), "DUN_Equip", 0.65f),               // coin to paw
                CutawayCue.Sound(Real(GrabW) + 0.02f, "DUN_Heal_Bell", 0.35f),
                CutawayCue.Sound(1.81f, "DUN_Stat_Up", 0.45f),
                CutawayCue.Sound(Real(GrabW) + 0.08f, _kind.Grand ? "DUN_Tile_Step" : "DUN_Silver_Wind", 0.30f),
                CutawayCue.Cry(2.30f, 0.55f),
                CutawayCue.Sound(2.93f, "DUN_Speed_Up", 0.45f),                  // gone, down the aisle
            };
            // Sorts by At only; entries with equal times have no guaranteed order.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    // Close stage: texel units scaled by _k and offset by _c0 into screen pixels.
    private const int Edge = 2;        // the close viewport's overscan
    private const int Face = 3;
    private const int Burst = 4;       // the coin sheet's burst frame
    /// <summary>
    /// C(x) scales a length from texels to screen pixels without an offset; the two-argument form
    /// also adds the origin _c0, so use it only for positions. With Persian's Texel of 6, _k = 8/6
    /// and C(60) is 80 pixels.
    /// </summary>
    private float C(float x) => x * _k;
    private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    // ─── Close paint ─────────────────────────────────────────────────────────────────────────
    private const float Cornice1 = 6f, Cornice = 10f, WallFoot = 80f, Foot1 = 54f, FarLane = 98f,
        MidLane = 110f, RivalLane1 = 70f, NearLane = 122f, Lane1 = 80f,
        HomeX1 = 40f, RivalX1 = 112f, Pack = 90f, Track1 = 60f;
    private const float Bay = 64f, Panel = 32f, FloorK = 0.5f, FullSeconds = 3.4f;

    // The close clock: the rival's reach toward the coin, the drop, the landing, the glint,
    // then the cat's wiggle and its spring forward.
    private const float Use = 0.14f, Drop = 0.18f, Land = 0.34f, Glint1 = 0.46f, Charm1 = 0.50f,
        Wiggle = 0.60f, Spring = 0.86f;
    private int _width2, _height2;                      // the stage region (page cells)
    private Vector2I _v1;                               // the close viewport (screen pixels)
    private Vector2 _c0;                                // the close stage's origin (screen pixels)
    private float _k;                                   // screen pixels per texel
    private Vector2I _o2;                               // the open map's origin (page cells)
    private ImageTexture? _wall1, _wall2;               // the hall's wall, each stage's own bake
    private ImageTexture? _floor1, _floor2;             // its parquet floor, each stage's own bake
    // ─── Stage ───────────────────────────────────────────────────────────────────────────────
    private const float SlowFrom = 1.42f, SlowTo = 1.64f, Slow = 0.25f;   // the slow-down
    /// <summary>
    /// Beats on the warped scene clock (see W): the leap starts at 1.34, the grab is at 1.50 and
    /// the slide eases out by 1.96. Through Real, the grab happens at 1.665 s of real time.
    /// </summary>
    private const float LeapW = 1.34f, GrabW = 1.50f, SlideW = 1.96f;
    private Color _charmColor;                           // the sprite's own metal
    private Color _sparkle;                              // the sprite's lightest color
    /// <summary>
    /// The open-stage coin starts 198 texels in and moves 60 texels left per scene second after
    /// StageFrom (see CoinAt).
    /// </summary>
    private const float CoinX0 = 198f, CoinDrift = 60f;

    // The cat's own charm and sparkle, read from the sprite rather than presumed; where no
    // charm gold was found, the lightest color stands in.
    private BattleSprite? _charmOnly;
    /// <summary>
    /// One optional rectangle per sprite frame, in sprite pixels. CharmAt indexes it by frame
    /// modulo its length, and a null entry falls back to a fixed spot.
    /// </summary>
    private Rect2?[] _charm = System.Array.Empty<Rect2?>();

    /// <summary>
    /// Returns false, declining the scene, when Species has no entry in Kinds or the coin sheet has
    /// no art. Otherwise it fixes the pixel scale and derives the charm from frame 0. Each opaque
    /// colour is tallied with its total count and with how many of its pixels lie above the foot
    /// row, 45% of the way down the sprite's box.
    /// </summary>
    protected override bool Load()
    {
        if (!Kinds.TryGetValue(Species, out var kind) || CoinSheet!.Sheet == null)
        {
            return false;
        }
        _kind = kind;
        // Screen pixels per texel: 8 / 8 = 1 for Meowth and 8 / 6 ≈ 1.33 for Persian.
        _k = 8f / kind.Texel;
        var box = Sprite.Bounds(0);
        // Rows with y below this value are the upper 45% of the box; pixels there are counted in
        // Low.
        int foot = (int)(box.Position.Y + (box.Size.Y * 0.45f));
        var seen = new System.Collections.Generic.Dictionary<uint, (Color C, int N, int Low)>();
        for (int y0 = (int)box.Position.Y; y0 < (int)box.End.Y; y0++)
        {
            for (int x0 = (int)box.Position.X; x0 < (int)box.End.X; x0++)
            {
                var p = Sprite.ColorAt(0, x0, y0);
                // Pixels that return null are not counted.
                if (p is null)
                {
                    continue;
                }
                var c = p.Value;
                // The key is built from RGB only, so pixels that differ only in alpha share one
                // tally.
                uint key = (uint)((c.R8 << 16) | (c.G8 << 8) | c.B8);
                var low = seen.TryGetValue(key, out var old) ? old : (c, 0, 0);
                // Each tuple keeps the latest colour, the running count N and Low, the count above
                // the foot row.
                seen[key] = (c, low.Item2 + 1, low.Item3 + (y0 < foot ? 1 : 0));
            }
        }
        var colors = new System.Collections.Generic.List<uint>(seen.Keys);
        // Most frequent first, so the range below takes the four largest counts.
        colors.Sort((p, q) => seen[q].N.CompareTo(seen[p].N));
        // The four most common colors are the coat; a charm color sits mostly above the foot line.
        var standing = new System.Collections.Generic.HashSet<uint>(colors.GetRange(0, System.Math.Min(4, colors.Count)));
        bool Charm(uint key)
        {
            var (c, n, low) = seen[key];
            // A candidate is not one of the four coat colours, has at least 3 pixels above the
            // foot row, and has at least 80% of all its pixels there. For example, 9 of 10 pixels
            // above qualifies and 7 of 10 does not.
            return !standing.Contains(key) && low >= 3 && low >= n * 0.8f;
        }
        uint best = 0;
        float vv = 0f;
        foreach (var (key, (c, _, _)) in seen)
        {
            // Among candidates at least half saturated and half bright, the most vivid by
            // saturation times value wins. vv stays 0 if none qualifies, which selects the
            // fallback below.
            if (Charm(key) && c.S >= 0.5f && c.V >= 0.5f && c.S * c.V > vv)
            {
                (best, vv) = (key, c.S * c.V);
            }
        }
        var members = new System.Collections.Generic.HashSet<uint>();
        if (vv > 0f)
        {
            var hue = seen[best].C;
            _charmColor = hue;
            foreach (var (key, (c, _, _)) in seen)
            {
                float dh = Mathf.Abs(c.H - hue.H);
                // Gathers every candidate within 20 degrees of the chosen hue, with slightly
                // looser saturation and value floors, so the charm's shaded and lit tones light
                // together. Godot hues run from 0 to 1 and min(dh, 1 - dh) takes the short way
                // round: hues 0.98 and 0.02 are 0.04 apart, 14.4 degrees, and match.
                if (Charm(key) && c.S >= 0.45f && c.V >= 0.3f && System.Math.Min(dh, 1f - dh) * 360f < 20f)
                {
                    members.Add(key);
                }
            }
            // The search covers only the rows from the top down to just below the foot row, one
            // rectangle per frame; _charmOnly is what DrawRacer overlays for the sheen.
            _charm = Sprite.Find(members, new Rect2I(0, 0, Sprite.Size.X, foot + 2), true);
            _charmOnly = Sprite.Only(members);
        }
        else
        {
            _charmColor = Sprite.Lightest;
            // With no charm found, every frame gets a null slot, so CharmAt falls back to its
            // fixed spot. _charmOnly stays null, so DrawRacer draws no sheen.
            _charm = new Rect2?[Sprite.Count];
        }
        _sparkle = Sprite.Lightest;
        return true;
    }

    /// <summary>
    /// Needs _k, so it runs after Load. It centres a 160 by 90 texel stage in the close viewport
    /// plus overscan, then bakes a wall and a floor for each view. Each texture is wider than its
    /// view by one bay or panel plus 2 pixels, so scrolling never exposes an edge. Example: a 200
    /// by 120 viewport at _k = 1 gives _c0 = (floor(42/2), floor(32/2)) = (21, 16).
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        _c0 = new Vector2(Mathf.Floor((_v1.X + Edge - Mathf.Round(C(160f))) / 2f),
            Mathf.Floor((_v1.Y + Edge - Mathf.Round(C(Pack))) / 2f));
        _o2 = CutawayScene.LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The close stage's floor line in screen pixels. The wall texture ends on it and the floor
        // texture starts one pixel below.
        int foot1 = (int)C(0f, Foot1).Y;
        // The open stage uses texels one to one: the floor line is 80 below its origin (WallFoot)
        // and the cornice ends 10 below it (Cornice).
        int foot2 = _o2.Y + 80;
        _wall1 = BakeWall(_v1.X + Edge + (int)Mathf.Ceil(C(Bay)) + 2, foot1 + 1, C(1f), (int)C(0f, Cornice1).Y, foot1);
        _wall2 = BakeWall(_width2 + 64 + 2, foot2 + 1, 1f, _o2.Y + 10, foot2);
        // Each floor texture is as tall as what remains of its view below the foot line.
        _floor1 = BakeFloor(_v1.X + Edge + (int)Mathf.Ceil(C(Panel)) + 2, _v1.Y + Edge - foot1, C(1f));
        _floor2 = BakeFloor(_width2 + 32 + 2, _height2 - foot2, 1f);
    }

    /// <summary>The gilded wall: a gold cornice, a marble plinth, marble pilasters and arched
    /// night windows framed in gold, one bay every 64 texels.</summary>
    private static ImageTexture BakeWall(int width, int height, float s, int top, int foot)
    {
        // Each pixel is chosen by its texel position: u is the column within its 64-texel bay and
        // v the depth below the cornice. Rows split into the cornice above top and the plinth in
        // the 8 texels above foot. Between them, each bay holds a 12-texel pilaster at its left
        // and a window section filling the rest.
        var bake = new SignatureArt.Bake(width, height);
        int plinth = (int)(foot - (8f * s));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float u = Mathf.PosMod(x / s, Bay);
                float v = (y - top) / s;
                Color color;
                if (y < top)
                {
                    float h = (top - y) / s;
                    // Cornice bands by height h above its lower edge: deep, lit, a 3-on 3-off
                    // dentil row, lit again, then gold with a diagonal line every 8 texels.
                    color = h < 1.2f ? GoldDeep
                        : h < 2.4f ? GoldLit
                        : h < 4.5f ? (Mathf.PosMod(u, 6f) < 3f ? Gold : GoldDark)
                        : h < 5.5f ? GoldLit
                        : (Mathf.PosMod(u + h, 8f) < 1f ? GoldDark : Gold);
                }
                else if (y >= plinth)
                {
                    float depth = (y - plinth) / s;
                    // Plinth: a lit rim, then a dark gold rim, the bottom pixel row in the deepest
                    // gold, and dark marble with slanted veins between.
                    color = depth < 1f ? GoldLit
                        : depth < 2f ? GoldDark
                        : y >= foot - 1 ? GoldDeep
                        : (Mathf.PosMod((u * 0.7f) + (depth * 2f), 9f) < 1f ? MarbleVein : MarbleDark);
                }
                else if (u < 12f)
                {
                    float above = (plinth - y) / s;
                    // Pilaster: a 6-texel capital with alternating 2-texel stripes, a 4-texel base
                    // above the plinth, one-texel side edges, and wavy veined marble between.
                    if (v < 6f)
                    {
                        color = v < 1.5f ? GoldLit : (Mathf.PosMod(u, 4f) < 2f ? Gold : GoldDark);
                    }
                    else if (above < 4f)
                    {
                        color = above < 1f ? GoldDark : Gold;
                    }
                    else if (u < 1f || u >= 11f)
                    {
                        color = u < 1f ? MarbleVein : MarbleDark;
                    }
                    else
                    {
                        color = Mathf.PosMod((u * 1.6f) + (v * 0.6f) + (Mathf.Sin(v * 0.3f) * 3f), 11f) < 1.2f ? MarbleVein : Marble;
                    }
                }
                else
                {
                    // The window arch has radius 20 about column 38, spanning columns 18 to 58.
                    // Its round top is centred 26 texels down, so it peaks at v = 6, and its
                    // straight sides end 6 texels above the plinth. InArch grows the shape by pad
                    // to draw the frame rings.
                    float mid = 38f;
                    float r = 20f;
                    float archY = 6f + r;
                    float bottom = (plinth - y) / s;
                    float dx = u - mid;
                    float dy = v - archY;
                    bool InArch(float pad) =>
                        (v >= archY ? Mathf.Abs(dx) <= r + pad : (dx * dx) + (dy * dy) <= (r + pad) * (r + pad))
                        && v >= 6f - pad && bottom >= 6f - pad;
                    if (InArch(0f))
                    {
                        // Night-sky gradient: m runs 0 to 1 from the arch top to 12 texels above
                        // the window bottom and picks the pair Glass[n] and Glass[n+1], blended by
                        // ordered dither. At m = 0.25, n = 0 and the threshold is 8, so the 8 of
                        // 16 cells with a Dither value under 8 take the lighter tone. At m = 1, n
                        // = 1 and 16 beats every entry, giving Glass[2].
                        float m = Mathf.Clamp((v - 6f) / (((plinth - top) / s) - 12f), 0f, 1f);
                        int n = System.Math.Min(1, (int)(m * 2f));
                        color = ((m * 2f) - n) * 16f > Dither[((y & 3) * 4) + (x & 3)] ? Glass[n + 1] : Glass[n];
                        // Mullions every 10 texels across and every 12 down, aligned to the arch
                        // centre.
                        if (Mathf.PosMod(u - mid + 1f, 10f) < 0.9f || Mathf.PosMod(v - archY, 12f) < 0.9f)
                        {
                            color = Mullion;
                        }
                        // Scattered lights in the upper glass on a 1.5-texel grid. The bay index
                        // times 31 enters the hash, so neighbouring bays in the texture differ.
                        if (SpeedFx.Hash((int)(u / 1.5f) + ((int)(x / s / Bay) * 31), (int)(v / 1.5f)) > 0.975f
                            && v < archY + 14f && Mathf.PosMod(u, 1.5f) < 1f && Mathf.PosMod(v, 1.5f) < 1f)
                        {
                            color = Reflected;
                        }
                        // Diagonal sheen bands repeat every 44 texels: one stripe 3 texels wide
                        // and one 1.2 wide.
                        float band = Mathf.PosMod(u - ((v - archY) * 0.6f), 44f);
                        if ((band > 6f && band < 9f) || (band > 12f && band < 13.2f))
                        {
                            color = SignatureArt.Mix(color, Sheen, 0.6f);
                        }
                    }
                    else if (InArch(2f))
                    {
                        // Frame: the inner texel beyond the glass is lit gold, the next is gold,
                        // and a dark rim runs out to 2.8 texels.
                        color = InArch(1f) ? GoldLit : Gold;
                    }
                    else if (InArch(2.8f))
                    {
                        color = GoldDark;
                    }
                    else
                    {
                        // Plain wall, shaded in the one-texel strip beside the pilaster and at the
                        // bay's right end.
                        color = u < 13f || u > 63f ? StoneShade : Stone;
                    }
                }
                bake.Put(x, y, color);
            }
        }
        return bake.Texture();
    }

    /// <summary>The parquet: diagonal-cut wooden panels with a polished sheen near the wall.</summary>
    private static ImageTexture BakeFloor(int width, int height, float s)
    {
        // Rows advance at twice the texel rate (s * 0.5), so each 32-texel panel shows half as
        // tall as it is wide. Max(1, height) only keeps the image valid; a height of 0 or less
        // leaves it unpainted.
        var bake = new SignatureArt.Bake(width, System.Math.Max(1, height));
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float u = Mathf.PosMod(x / s, Panel);
                float v = Mathf.PosMod(y / (s * 0.5f), Panel);
                Color color;
                // Panel seams: one texel wide at the left and two at the top.
                if (u < 1f || v < 2f)
                {
                    color = Seam;
                }
                else if (Mathf.Abs(u - v) < 1.1f || Mathf.Abs(u + v - Panel) < 1.1f)
                {
                    // More seams along both diagonals split each panel into four triangles.
                    color = Seam;
                }
                else
                {
                    // True in the top and bottom triangles and false in the left and right, so
                    // opposite triangles share a tone and a grain direction; grain lines fall
                    // every 4 texels.
                    bool across = (v < u) == (u + v < Panel);
                    color = across ? Wood : WoodAlt;
                    if (Mathf.PosMod(across ? u : v, 4f) < 0.8f)
                    {
                        color = SignatureArt.Mix(color, Seam, 0.35f);
                    }
                    // Highlight stripes appear only in the top triangle.
                    if (v < u && u + v < Panel && Mathf.PosMod(u + v, 9f) < 1f)
                    {
                        color = WoodLit;
                    }
                }
                float depth = y / s;
                // Polish near the wall fades over the first 10 texel rows, from 12 of 16 dither
                // cells down to none. At depth 5, (10 - 5) / 10 × 12 = 6, so 6 of 16 cells blend.
                if (depth < 10f && (10f - depth) / 10f * 12f > Dither[((y & 3) * 4) + (x & 3)])
                {
                    color = SignatureArt.Mix(color, Polish, 0.5f);
                }
                bake.Put(x, y, color);
            }
        }
        return bake.Texture();
    }

    /// <summary>A firework burst seen through one window, on that bay's own clock.</summary>
    private static void Fireworks(PixelPen pen, Rect2 glass, int bay, float t, float s)
    {
        // Each bay's clock is offset by bay × 0.37 wrapped into 0.7 s, so neighbouring windows
        // fire out of step; a round lasts 0.7 s and age runs 0 to 1 within it. Example: bay 2 at t
        // = 1.0 gives local 1.04, round 1 and age ≈ 0.486.
        float local = t + Mathf.PosMod(bay * 0.37f, 0.7f);
        int round = (int)Mathf.Floor(local / 0.7f);
        float age = (local - (round * 0.7f)) / 0.7f;
        // Rounds whose hash falls under 0.45 stay dark, leaving gaps between bursts.
        if (SpeedFx.Hash(bay, round + 3) < 0.45f)
        {
            return;
        }
        // The centre is fixed for the round, within the middle 60% of the glass width and 12% to
        // 47% of the way down.
        var center = glass.Position + (glass.Size * new Vector2(0.2f + (0.6f * SpeedFx.Hash(bay, round)),
            0.12f + (0.35f * SpeedFx.Hash(round, bay + 9))));
        // The radius grows from 2 to 11 texels. The colour fades as 1 - age², and the ten dots
        // sink slightly with age. Dots are clipped to the glass so a burst stays inside its
        // window.
        float radius = (2f + (9f * SignatureArt.EaseOut(age))) * s;
        var color = Fire[(int)(SpeedFx.Hash(round + 5, bay) * Fire.Length) % Fire.Length] with { A = 1f - (age * age) };
        int dot = System.Math.Max(1, (int)Mathf.Round(s));
        for (int i = 0; i < 10; i++)
        {
            float a = (i * Mathf.Tau / 10f) + round;
            var p = (center + (new Vector2(Mathf.Cos(a), Mathf.Sin(a) + (age * 0.4f)) * radius)).Floor();
            if (glass.HasPoint(p))
            {
                pen.Dot(p, color, dot);
            }
        }
        // A white flash at the centre during the first 15% of each round.
        if (age < 0.15f && glass.HasPoint(center))
        {
            pen.Dot(center.Floor(), Colors.White, dot);
        }
    }

    /// <summary>
    /// A two-tier chandelier hangs from top, drawn in texel offsets scaled by s: a stem, two rings
    /// of candle arms, crystal drops, a pendant and one wandering sparkle. Flicker and sparkle
    /// position are hashed from SignatureArt.Step of t with the seed, so they change in steps and
    /// repeat for a given seed and time.
    /// </summary>
    private static void Chandelier(PixelPen pen, Vector2 top, float s, float t, int seed)
    {
        top = top.Floor();
        int step = System.Math.Max(1, (int)Mathf.Round(s));
        Vector2 P(float x, float y) => (top + (new Vector2(x, y) * s)).Floor();
        // The dark stroke is one pixel wider and drawn first, so the gold over it shows an
        // outline.
        pen.Line(P(0, -6), P(0, 32), GoldDark, step + 1);
        pen.Line(P(0, -6), P(0, 32), Gold, step);
        // Upper tier: 4 arms spanning ±8 texels at y 12. Lower tier: 7 arms spanning ±16 texels at
        // y 22.
        foreach (var (y, half, arms) in new[] { (12f, 8f, 4), (22f, 16f, 7) })
        {
            pen.Ring(P(0, y), new Vector2(half, 2f) * s, GoldDark, step);
            // The gold ring sits 0.6 texel (the Wiggle constant) above the dark one.
            pen.Ring(P(0, y - Wiggle), new Vector2(half, 2f) * s, Gold, step);
            for (int i = 0; i < arms; i++)
            {
                // Arms are spread evenly. With 4 arms and half = 8, the tips fall at -8, -2.67,
                // 2.67 and 8 texels; arms must be at least 2 or this divides by zero.
                float x = -half + (2f * half * i / (arms - 1));
                pen.Line(P(0, y + 4f), P(x * 0.5f, y + 4f), GoldDark, step);
                pen.Line(P(x * 0.5f, y + 4f), P(x, y + 1.5f), Gold, step);
                var tip = P(x, y - 1f);
                pen.Box(new Rect2(tip - new Vector2(0, Mathf.Round(3f * s)), new Vector2(step, Mathf.Round(3f * s))), Candle);
                // A candle is lit when its hash, keyed on the stepped time, the arm and the tier,
                // exceeds 0.5; a lit candle gets a hot core and a flame above it.
                bool lit = SpeedFx.Hash(SignatureArt.Step(t, 12f) + (i * 3) + (int)y, seed) > 0.5f;
                pen.Dot(tip - new Vector2(0, Mathf.Round(4f * s)), lit ? FlameHot : Flame, step);
                if (lit)
                {
                    pen.Dot(tip - new Vector2(0, Mathf.Round(5f * s)), Flame, step);
                }
            }
        }
        // Seven strands of drops 4.5 texels apart. In integer division, n = 4 - |i|/2 gives 3, 3,
        // 4, 4, 4, 3, 3 drops, each strand ending in a white one.
        for (int i = -3; i <= 3; i++)
        {
            int n = 4 - (System.Math.Abs(i) / 2);
            for (int j = 0; j < n; j++)
            {
                pen.Dot(P(i * 4.5f, 25f + (j * 2.2f)), j == n - 1 ? Colors.White : Crystal, step);
            }
        }
        pen.Oval(P(0, 34f), new Vector2(2.2f, 3f) * s, Crystal);
        pen.Dot(P(-0.8f, 33f), Colors.White, step);
        // The sparkle jumps to a new hashed spot, within ±15 texels across and 24 to 32 down,
        // whenever the stepped time changes.
        int sparkle = SignatureArt.Step(t, 9f) + (seed * 7);
        pen.Sparkle(P((SpeedFx.Hash(sparkle, seed) - 0.5f) * 30f,
                      24f + 8f * SpeedFx.Hash(seed, sparkle)),
            System.Math.Max(2, (int)Mathf.Round(3f * s)), Colors.White, Crystal);
    }

    /// <summary>The gentleman rival in profile: legs stepping on `step`, the body leaning back
    /// by `rear`, and `arm` bringing the hand up where it reaches. A rim-lit copy sits one
    /// pixel above the body unless the figure is drawn translucent (as a reflection).</summary>
    private static void SideRival(PixelPen pen, Vector2 feet, float s, int step, float rear = 0f, bool arm = false, float alpha = 1f)
    {
        // Stride flips with the parity of step, swapping the forward leg and the hand's swing.
        bool stride = step % 2 == 0;
        var hip = feet + new Vector2(0f, -12f * s);
        int leg = System.Math.Max(1, (int)Mathf.Round(3.4f * s));
        int hand = System.Math.Max(1, (int)Mathf.Round(2.4f * s));
        // Q scales the lean by -y/25, so the hip doesn't move and higher points lean more. With
        // rear = 1, the head centre at y = -23 shifts 6.4 texels back and 1.4 down.
        var lean = new Vector2(-7f * rear, 1.5f * rear);
        // The rim copy is drawn one screen pixel higher and the body over it, so only a one-pixel
        // lit edge of the rim shows along the top.
        foreach (var (shift, tone) in new[] { (new Vector2(0f, -1f), Rim), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (hip + shift + (new Vector2(x, y) * s)).Floor();
            Vector2 Q(float x, float y) => (hip + shift + ((new Vector2(x, y) + (lean * (-y / 25f))) * s)).Floor();
            // Translucent copies, such as reflections, skip the rim copy.
            if (alpha < 1f && tone == Rim)
            {
                continue;
            }
            var ink = tone with { A = alpha };
            pen.Line(P(-2f, 0f), P(stride ? -8 : 5, 10f), ink, leg);
            pen.Oval(P(stride ? -7 : 6, 10.5f), new Vector2(3f, 1.5f) * s, ink);
            pen.Line(P(2f, 0f), P(stride ? 7 : -5, 10f), ink, leg);
            pen.Oval(P(stride ? 8 : -4, 10.5f), new Vector2(3f, 1.5f) * s, ink);
            pen.Line(P(-8f, -5f), P(-14f, stride ? -11 : -8), ink, leg);
            pen.Oval(P(0f, -7f), new Vector2(9f, 9f) * s, ink);
            pen.Oval(Q(5f, -15f), new Vector2(6f, 6f) * s, ink);
            pen.Disc(Q(7f, -23f), 7.5f * s, ink);
            pen.Disc(Q(1f, -31f), 3.2f * s, ink);
            pen.Disc(Q(12f, -30f), 3.2f * s, ink);
            pen.Polygon(new[] { Q(13f, -25f), Q(19f, -22f), Q(13f, -19f) }, ink);
            pen.Line(Q(6f, -12f), arm ? Q(15f, -20f) : Q(stride ? 13 : 10, stride ? -8 : -4), ink, hand);
        }
        if (alpha >= 1f)
        {
            // The eye uses the same lean Q gives at y = -24 (24/25 = 0.96) and is left off
            // translucent copies.
            pen.Dot((hip + ((new Vector2(11f, -24f) + (lean * 0.96f)) * s)).Floor(), EyeShine,
                System.Math.Max(1, (int)Mathf.Round(s * 1.2f)));
        }
    }

    /// <summary>Draws `draw` mirrored about the floor line.</summary>
    private static void Reflect(CanvasItem c, float floor, System.Action draw)
    {
        // A scale of (1, -1) with a shift of 2F maps y to 2F - y, mirroring about row F: with F =
        // 100, a point at 90 lands at 110. The reset afterwards keeps later drawing unmirrored.
        c.DrawSetTransform(new Vector2(0, 2f * Mathf.Floor(floor)), 0f, new Vector2(1, -1f));
        draw();
        c.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>The racer's reflection: the frame turned about its pivot, then mirrored about
    /// the floor line.</summary>
    private void DrawReflected(CanvasItem c, int frame, Vector2 at, Color modulate, float turn,
                               Vector2 pivot, float floor)
    {
        // The mirror matches Reflect, composed with a rotation by turn about the pivot. l * rot
        // turns the frame about the anchor first and then mirrors it. The sprite is drawn at its
        // offset from the anchor because rot already translates to the anchor.
        var snap = at.Floor();
        var anchor = pivot.Floor();
        var l = new Transform2D(new Vector2(1f, 0f), new Vector2(0f, -1f),
            new Vector2(0f, 2f * Mathf.Floor(floor)));
        var rot = new Transform2D(turn, anchor);
        c.DrawSetTransformMatrix(l * rot);
        Sprite.Draw(c, frame, snap - anchor, modulate);
        c.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>The frame with a rim-lit silhouette one pixel above, turned by `turn` about
    /// the lifted feet, and the charm's sheen over it while `shine` is up.</summary>
    private void DrawRacer(CanvasItem c, int frame, Vector2 feet, float lift, float turn, float shine)
    {
        // snap puts the box's bottom centre on the feet, raised by lift, and the turn pivots about
        // the lifted feet. The rim silhouette goes first, one pixel higher at 70% alpha, so the
        // sprite covers it except along its top edge.
        var box = Sprite.Bounds(frame);
        var snap = (feet - new Vector2(box.GetCenter().X, box.End.Y + lift)).Floor();
        var anchor = feet - new Vector2(0, lift);
        Sprite.DrawTurned(c, frame, snap + new Vector2(0f, -1f), Rim with { A = 0.7f }, turn, anchor + new Vector2(0, -1f), silhouette: true);
        Sprite.DrawTurned(c, frame, snap, Colors.White, turn, anchor);
        if (shine > 0f && _charmOnly != null)
        {
            // Without a located charm there is nothing to light.
            _charmOnly.DrawTurned(c, frame, snap, Colors.White with { A = CutawayScene.Bright(shine) }, turn, anchor, silhouette: true);
        }
    }

    /// <summary>One frame's charm, in canvas coordinates — the located charm where the sprite
    /// carries one, else a spot near the top of the sprite's box.</summary>
    private Vector2 CharmAt(int frame, Vector2 feet, float lift)
    {
        // Uses the same snap as DrawRacer so the point lands on the drawn sprite; adding half a
        // pixel to the rectangle's centre hits a pixel's middle. The fallback spot is three
        // quarters across the box and 2 pixels below its top.
        var box = Sprite.Bounds(frame);
        var snap = (feet - new Vector2(box.GetCenter().X, box.End.Y + lift)).Floor();
        var m = _charm[Mathf.PosMod(frame, _charm.Length)];
        var p = m.HasValue ? m.Value.GetCenter() + Vector2.One * 0.5f
            : new Vector2(box.Position.X + (box.Size.X * 0.75f), box.Position.Y + 2f);
        return snap + p;
    }

    /// <summary>Where the carried coin sits against the sprite this beat.</summary>
    private Vector2 HeldAt(int frame, Vector2 feet, float lift) =>
        (feet - new Vector2(Sprite.Bounds(frame).GetCenter().X, Sprite.Bounds(frame).End.Y + lift)).Floor()
            + new Vector2(Sprite.Bounds(frame).End.X - 2f, Sprite.Bounds(frame).Position.Y + Sprite.Bounds(frame).Size.Y * (_kind.Grand ? Land : 0.5f));

    /// <summary>
    /// Returns a constant (1, 1) at every time; only the stage view varies (see StageView).
    /// </summary>
    public override Vector2I CloseView(float t) => new Vector2I(1, 1);

    /// <summary>The close stage, in screen pixels.</summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        // Redraws the whole close cut from t, back to front. It paints the scrolling wall with
        // window fireworks, the floor and the chandelier reflections first. Then come the rival
        // and coin with their reflections, and the cat with its reflection, ghosts and sheen. The
        // chandeliers go last, in front.
        var pen = CutawayScene.Pen(c);
        int width = _v1.X + Edge;

        // The wall scrolls past, fireworks in each bay's window, then the floor.
        float step = C(60f) * t;
        int foot = (int)C(0f, Foot1).Y;
        int top = (int)C(0f, Cornice1).Y;
        int plinth = (int)(foot - C(8f));
        float bay = C(Bay);
        float o = Mathf.Floor(-Mathf.PosMod(Mathf.Round(step), bay));
        c.DrawTexture(_wall1, new Vector2(o, 0));
        // One window per visible bay. The glass rectangle matches the baked arch's straight part,
        // columns 18 to 58, from the arch centre row down to 6 texels above the plinth. Adding
        // floor(step / bay) gives each window a stable bay number as it scrolls, so its firework
        // clock doesn't jump.
        for (int x = 0; x * bay + o < width; x++)
        {
            float left = Mathf.Floor(o + (x * bay));
            var glass = new Rect2(left + Mathf.Ceil(C(18f)), top + C(26f),
                Mathf.Floor(C(40f)), (plinth - C(6f)) - (top + C(26f)));
            Fireworks(pen, glass, ((int)Mathf.Floor(step / bay)) + x, t, C(1f));
        }
        c.DrawTexture(_floor1, new Vector2(-Mathf.PosMod(Mathf.Round(step), C(Panel)), foot + 1).Floor());

        // The reflections are spaced 150 texels apart, move at 1.3 times the scroll, wrap every
        // 450 and start 40 texels past the left edge. C(RivalLane1) is 70 texels, the same offset
        // as the chandeliers' C(70f) below, so each reflection follows its chandelier.
        float span = C(150);
        for (int p = -1; p < 3; p++)
        {
            float s = Mathf.PosMod((p * span) + C(RivalLane1) - (step * 1.3f), span * 3) - C(40f);
            pen.Oval(new Vector2(Mathf.Floor(s), foot + C(5)), new Vector2(C(22), C(3)),
                Polish with { A = 0.35f });
        }

        // The rival reaches, the coin drops and bounces across the floor, and the cat steps
        // forward after it.
        int step8 = SignatureArt.Step(t, Cornice);
        // The rival bobs by up to half a texel, rounded to whole pixels.
        var rivalFeet = C(RivalX1, RivalLane1) + new Vector2(0f, Mathf.Round(Mathf.Sin(t * 18f) * C(0.5f)));
        // The arm is up from 0.06 to 0.22 s, spanning Drop at 0.18, when the coin leaves the hand.
        bool using_ = t >= 0.06f && t < 0.22f;
        Reflect(c, rivalFeet.Y, () => SideRival(pen, rivalFeet, C(1.1f), step8, arm : using_, alpha : 0.3f));
        SideRival(pen, rivalFeet, C(1.1f), step8, arm : using_);
        if (t >= Use && t < 0.24f)
        {
            pen.Sparkle((rivalFeet + new Vector2(C(17), -C(34))).Floor(),
                System.Math.Max(2, (int)C(3)), Colors.White, Warm);
        }
        // Coin frames alternate 2 and 3 while it falls, hold on 3 from landing to 0.50 s, then
        // alternate again as it rolls. It is drawn only from Drop on, with a 35% reflection
        // mirrored about the floor line CoinClose reports.
        var coin = CoinClose(t, rivalFeet, out var floor);
        int coinFrame = t < Land ? (SignatureArt.Step(t, 14f) % 2 == 0 ? 2 : 3) : (t < 0.50f ? 3 : (SignatureArt.Step(t, 12f) % 2 == 0 ? 2 : 3));
        if (t >= Drop)
        {
            Reflect(c, floor, () => CoinSheet!.Draw(c, coinFrame, coin, 48, modulate : Colors.White with { A = 0.35f }));
            CoinSheet!.Draw(c, coinFrame, coin, 48);
        }
        // The glint, and the landing.
        float grabbed = t - Glint1;
        // For 0.16 s from Glint1, a sparkle swells and shrinks along a half sine, peaking at 9
        // texels 0.08 s in and never under 3 pixels.
        if (grabbed >= 0f && grabbed < 0.16f)
        {
            pen.Sparkle((coin + new Vector2(1, -2)).Floor(),
                System.Math.Max(3, (int)(C(9) * Mathf.Sin(Mathf.Pi * grabbed / 0.16f))),
                Colors.White, Warm);
        }
        float landed = t - Land;
        // A short sparkle under the coin for 0.12 s after it lands.
        if (landed >= 0f && landed < 0.12f)
        {
            pen.Sparkle((coin + new Vector2(0, 3)).Floor(),
                System.Math.Max(2, (int)C(4)), Colors.White, Gold);
        }

        // The cat: its gait frame freezes once the glint catches its eye.
        bool shone = t >= Glint1;
        // From the glint at 0.46 s, the frame freezes on the one the gait would show at 0.50 s.
        int frame8 = shone ? SignatureArt.Step(0.50f, _kind.Fps) : SignatureArt.Step(t, _kind.Fps);
        // During the wiggle, from 0.60 to 0.86 s, the tilt follows a fast sine, slower for the
        // grand gait. Its amplitude is 0.03 for the grand gait and CloseFrom otherwise.
        float dip = (t >= Wiggle && t < Spring ? Mathf.Sin((t - Wiggle) * (_kind.Grand ? 30 : 46)) : 0f) * (_kind.Grand ? 0.03f : CloseFrom);
        // cross runs 0 to 1 over the 0.40 s after Spring, 0.86 to 1.26 s. The lift is a sine bump
        // capped at 0.9 of its half period, so at cross = 1 it stays at sin(0.9π) ≈ 0.31 of its
        // peak, about 9 texels of the grand gait's 30.
        float cross = Mathf.Clamp((t - Spring) / 0.40f, 0f, 1f);
        float rear = C(_kind.Grand ? 30 : 24) * Mathf.Sin(Mathf.Pi * System.Math.Min(1f, cross * 0.9f));
        // The feet move 46 texels right and 2 down with cross; before the glint they also jitter
        // sideways by up to 0.6 texel, the Wiggle constant.
        var feet = C(HomeX1 + (46f * cross), 80f + (2f * cross))
            + new Vector2(shone ? 0f : Mathf.Round(Mathf.Sin(t * 20f) * C(Wiggle)), 0f);
        feet = feet.Floor();
        if (cross > 0f)
        {
            // While springing, the tilt swings from -0.22 to +0.22 radians, reaching it at cross ≈
            // 0.77 and holding there.
            dip = -0.22f * Mathf.Cos(Mathf.Pi * System.Math.Min(1f, cross * 1.3f));
        }
        // The sheen is a triangle pulse centred at 0.55 s, 0.09 s wide on each side, so it is
        // nonzero from 0.46 to 0.64 s; at 0.50 s it is 1 - 0.05/0.09 ≈ 0.44.
        float shine = Mathf.Clamp(1f - (Mathf.Abs(t - 0.5f - 0.05f) / 0.09f), 0f, 1f);
        var box = Sprite.Bounds(frame8);
        var snap = (feet - new Vector2(box.GetCenter().X, box.End.Y + rear)).Floor();
        DrawReflected(c, frame8, snap, Colors.White with { A = 0.28f }, dip, feet - new Vector2(0f, rear), feet.Y);
        // Ghosts trailing the spring.
        if (cross > 0f)
        {
            // The farther ghost is drawn first so the nearer one covers it. Each step back is 9
            // texels behind and 5 lower, and the height gap closes as cross reaches 1. The far
            // ghost takes the charm colour at 0.175 alpha and the near one the sparkle colour at
            // 0.35.
            for (int g = 2; g >= 1; g--)
            {
                var back = new Vector2(C(9f) * g, -C(5f) * g * (1f - cross));
                DrawGhost(c, frame8, feet - back, rear, dip, (g == 2 ? _charmColor : _sparkle) with { A = 0.35f / g });
            }
        }
        DrawRacer(c, frame8, feet, rear, dip, shine);
        if (shine > 0f)
        {
            pen.Sparkle(CharmAt(frame8, feet, rear).Floor(),
                System.Math.Max(2, (int)(C(7) * shine)), Colors.White, _charmColor);
        }
        // The chandeliers are drawn last so they hang in front of everything, 8 texels above the
        // stage origin at 1.3 times scale.
        for (int p = -1; p < 3; p++)
        {
            float s = Mathf.PosMod(p * span + C(70f) - (step * 1.3f), span * 3) - C(40f);
            Chandelier(pen, new Vector2(s, C(0, -8).Y), C(1.3f), t, p + 3);
        }
    }

    /// <summary>A ghost of one racer pose at its lifted feet (the stroke draws under the racer).</summary>
    private void DrawGhost(CanvasItem c, int frame, Vector2 feet, float lift, float turn, Color color)
    {
        // A tinted silhouette, placed and turned exactly like DrawRacer's sprite for the same
        // feet, lift and turn.
        var box = Sprite.Bounds(frame);
        var snap = (feet - new Vector2(box.GetCenter().X, box.End.Y + lift)).Floor();
        Sprite.DrawTurned(c, frame, snap, color, turn, feet - new Vector2(0, lift), silhouette: true);
    }

    // (CoinAt/RacerAt below are the open stage's; the close cut reads its own world.)
    private Vector2 CoinClose(float t, Vector2 rivalFeet, out float floor)
    {
        // The coin is placed from the rival's feet, so it starts in his hand 14 texels ahead and
        // 30 up and follows his bob. floor returns the line its reflection mirrors about.
        var tile = rivalFeet + new Vector2(C(14f), -C(30f));    // the coin in his hand
        float shelf = C(0f, RivalLane1).Y - C(3f);
        // While falling, f runs 0 to 1 from Drop to Land, 0.16 s. The drop eases in as f² and
        // drifts 4 texels left. Before Drop, f is 0 and the coin stays in the hand.
        if (t < Land)
        {
            float f = Mathf.Clamp((t - Drop) / 0.16f, 0f, 1f);
            floor = shelf;
            return new Vector2(tile.X - (C(4f) * f), Mathf.Lerp(tile.Y, shelf, f * f)).Floor();
        }
        // After landing, the coin rolls left at 40 texels per second. Its floor line eases 15
        // texels lower between 0.50 and 1.00 s. A 6-texel hop over the first 0.12 s and a 2-texel
        // hop until 0.20 s make the two bounces.
        float u = t - Land;
        float x = tile.X - C(4f) - (C(40f) * u);
        float p = Mathf.Clamp((t - 0.50f) / 0.50f, 0f, 1f);
        floor = shelf + (C(15f) * SignatureArt.EaseBoth(p));
        float hop = u < 0.12f ? C(6f) * Mathf.Sin(Mathf.Pi * u / 0.12f)
            : (u < 0.20f ? C(2f) * Mathf.Sin(Mathf.Pi * (u - 0.12f) / 0.08f) : 0f);
        return new Vector2(x, floor - hop).Floor();
    }

    // ─── Stage ───────────────────────────────────────────────────────────────────────────────
    /// <summary>Real time → scene time: between SlowFrom and SlowTo the scene runs at a
    /// quarter speed, then catches up at full speed, a fixed lag behind.</summary>
    private static float W(float t) => t < SlowFrom ? t
        : (t < SlowTo ? SlowFrom + ((t - SlowFrom) * Slow) : t - ((SlowTo - SlowFrom) * (1 - Slow)));
    /// <summary>
    /// Inverse of W, mapping a scene-time beat back to real time. Scene times below SlowFrom are
    /// unchanged. Those below W(SlowTo) = 1.42 + 0.22 × 0.25 = 1.475 are stretched by 1/Slow, and
    /// later ones add the lag 0.22 × 0.75 = 0.165. So LeapW 1.34 happens at 1.34 s and GrabW 1.50
    /// at 1.665 s.
    /// </summary>
    private static float Real(float w) => w < SlowFrom ? w
        : (w < W(SlowTo) ? SlowFrom + ((w - SlowFrom) / Slow) : w + ((SlowTo - SlowFrom) * (1 - Slow)));

    /// <summary>The coin's drift in scene time, easing from the far lane into the near one.</summary>
    private static Vector2 CoinAt(float w)
    {
        // Over 0.39 scene seconds from StageFrom, the coin eases from lane 97 to NearLane, 122,
        // while x falls linearly with no limit. Before StageFrom, x is beyond CoinX0.
        float k = Mathf.Clamp((w - StageFrom) / 0.39f, 0f, 1f);
        return new Vector2(CoinX0 - (CoinDrift * (w - StageFrom)), Mathf.Lerp(97f, NearLane, SignatureArt.EaseBoth(k)));
    }

    /// <summary>The cat's feet at real time `t`: hopping toward the near lane, leaping onto the
    /// coin, sliding on with it, and — after the exit time — swept off the canvas.</summary>
    private Vector2 RacerAt(float t, out float lift)
    {
        // The path uses scene time w and the exit uses real time t. The hops run from (78, 98)
        // toward (122, 118), then the leap runs from there to where the coin is at GrabW. Next
        // comes a slide eased 34 or 58 texels past it on the near lane, then a drift of 8 texels
        // per scene second.
        float w = W(t);
        lift = 0f;
        var a = new Vector2(78, FarLane);
        var b = new Vector2(NearLane, 118f);
        var coin = CoinAt(GrabW);
        Vector2 pos;
        if (w < LeapW)
        {
            float f = (w - StageFrom) / 0.29f;
            pos = a.Lerp(b, f);
            // |sin(3πf)| returns to zero at f = 1/3 and 2/3, giving three hops of 3 or 5 texels.
            lift = Mathf.Abs(Mathf.Sin(f * Mathf.Pi * 3)) * (_kind.Grand ? 3 : 5);
        }
        else if (w < GrabW)
        {
            float f = (w - LeapW) / (GrabW - LeapW);
            pos = b.Lerp(coin, f);
            // The leap arc peaks halfway, at 34 texels for the grand gait and 28 otherwise.
            lift = Mathf.Sin(Mathf.Pi * f) * (_kind.Grand ? 34 : 28);
        }
        else if (w < SlideW)
        {
            pos = new Vector2(coin.X + (_kind.Grand ? 34 : 58) * SignatureArt.EaseOut((w - GrabW) / (SlideW - GrabW)), NearLane);
        }
        else
        {
            pos = new Vector2(coin.X + (_kind.Grand ? 34 : 58) + (8 * (w - SlideW)), NearLane);
        }
        // The exit: an accelerating slide off the canvas.
        float past = System.Math.Max(0f, t - ExitFrom);
        // Example: 0.2 s past ExitFrom adds 32 + 48 = 80 texels.
        return pos + new Vector2(160f * past + 1200f * past * past, 0f);
    }
    public override Vector2I StageView(float t)
    {
        // A vertical Jolt(1) offset for CloseFrom seconds from the grab's real time, 1.665 s; zero
        // at all other times.
        float grab = t - Real(GrabW);
        return grab < 0f || grab >= CloseFrom ? Vector2I.Zero : new Vector2I(0, CutawayScene.Jolt(1));
    }

    public override Vector2 CardShift(float t, Vector2 screen)
    {
        // The shift is horizontal only. The card starts shifted by screen.X + 60 and eases into
        // place over 0.22 s from CardFrom. It swings 16 pixels the other way along a half sine
        // from 0.16 to 0.32 s after CardFrom. From ExitFrom it is pushed back out over Drop, 0.18
        // s. Snap rounds the sum.
        float fade = SignatureArt.EaseOut((t - CardFrom) / 0.22f);
        return new Vector2(CutawayScene.Snap((screen.X + 60f) * (1f - fade)
                                          - (16f * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - CardFrom - 0.16f) / 0.16f, 0f, 1f)))
            // and carried off again with the exit.
            + ((screen.X + 60f) * SignatureArt.EaseIn((t - ExitFrom) / Drop))), 0f);
    }

    /// <summary>The hall: the wall with its windows, the floor, the rivals, the coin and the
    /// cat depth-sorted by lane, the grab's burst, and the chandeliers in front.</summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        // Positions are in page cells from the open map's origin o, on the warped clock w. The
        // fireworks, chandelier flicker, ghosts, exit and burst read real time t instead.
        var pen = CutawayScene.Pen(c);
        var o = (Vector2)_o2;
        float w = W(t);
        // The hall passes at 90 texels per scene second, so it crawls during the slow-down;
        // rounding keeps the wall and floor on whole texels.
        float step = Pack * (w - StageFrom);                     // the corridor's passage
        float e = Mathf.Round(step);                        // whole texels only
        c.DrawTexture(_wall2, new Vector2(-Mathf.PosMod(e, Bay), 0f));
        // Each visible window is 18 texels in and 40 wide. It runs from 26 texels below the
        // cornice down to 6 above the plinth (WallFoot - 8 - 6), matching the baked arch.
        for (int x = 0; x * Bay - Mathf.PosMod(e, Bay) < _width2; x++)
        {
            float left = x * Bay - Mathf.PosMod(e, Bay);
            Fireworks(pen, new Rect2(left + 18, o.Y + Cornice + 26f, 40,
                    (o.Y + WallFoot - 8 - 6) - (o.Y + Cornice + 26)),
                (int)Mathf.Floor(e / Bay) + x, t, 1f);
        }
        float foot = o.Y + WallFoot;
        c.DrawTexture(_floor2, new Vector2(-Mathf.PosMod(e, Panel), foot + 1));
        // The chandeliers' reflections on the polished floor.
        for (int p = -1; p < 4; p++)
        {
            // Five reflections 150 apart, wrapping every 600 and moving at 1.25 times the passage,
            // placed like the chandeliers drawn last.
            float s = o.X + Mathf.PosMod(p * 150f + 60 - (step * 1.25f), 150 * 4) - 80;
            pen.Oval(new Vector2(Mathf.Floor(s), foot + 9), new Vector2(26, 4),
                Polish with { A = 0.30f });
        }
        // Each lane object is queued with its lane as the sort key and drawn after sorting, so
        // farther lanes are painted first and nearer ones overlap them.
        var movers = new System.Collections.Generic.List<(float Sort, System.Action Draw)>();
        int step8 = SignatureArt.Step(w, Cornice);

        // The rivals; the first leans back as the cat leaps past.
        foreach (var (x, lane, index) in new[] { (56f, MidLane, 0), (22f, NearLane, 1), (262f, FarLane, 2) })
        {
            var feet = o + new Vector2(x, lane + Mathf.Round(Mathf.Sin((w * 18f) + index)));
            int s8 = step8 + index;
            // Only the first rival leans back, along a half sine from w = 1.16 to 1.52, around the
            // leap and grab.
            float rear = index == 0 ? Mathf.Sin(Mathf.Pi * Mathf.Clamp((w - 1.16f) / 0.36f, 0f, 1f)) : 0f;
            movers.Add((lane, () =>
            {
                Reflect(c, feet.Y, () => SideRival(pen, feet, 1f, s8, rear, alpha : 0.28f));
                SideRival(pen, feet, 1f, s8, rear);
            }));
        }

        // The coin on the floor until the grab.
        bool grabbed = w >= GrabW;
        var coin = o + CoinAt(w);
        if (!grabbed)
        {
            int coinFrame = SignatureArt.Step(w, 12f) % 2 == 0 ? 2 : 3;
            movers.Add((coin.Y - o.Y, () =>
            {
                Reflect(c, coin.Y + 4f, () => CoinSheet!.Draw(c, coinFrame, coin, 48, modulate : Colors.White with { A = 0.35f }));
                CoinSheet!.Draw(c, coinFrame, coin, 48);
                if (Mathf.PosMod(w, 0.30f) < 0.06f)
                {
                    pen.Sparkle((coin + new Vector2(1, -3)).Floor(), 3, Colors.White, Warm);
                }
            }));
        }
        var racer = RacerAt(t, out float lift);
        // The racer's key is half a lane past its feet, so on the near lane it draws after a rival
        // at the same 122.
        movers.Add((racer.Y + 0.5f, () =>
        {
            PaintRacer(c, pen, o + racer, lift, t, w);
        }));
        movers.Sort((a, b) => a.Sort.CompareTo(b.Sort));
        foreach (var (_, draw) in movers)
        {
            draw();
        }

        // The grab's burst at the coin's last spot, with sparkles flying out.
        float burst = t - Real(GrabW);
        // For 0.22 real seconds after the grab, the burst frame fades at the coin's grab spot,
        // raised 4. Six sparkles fly out 60 degrees apart along a flattened ellipse, 0.7 high,
        // from 10 to 60 texels, alternating warm and charm colours.
        if (burst >= 0f && burst < 0.22f)
        {
            var at = o + CoinAt(GrabW) + new Vector2(0, -4);
            CoinSheet!.Draw(c, Burst, at.Floor(), 48, modulate : Colors.White with { A = CutawayScene.Bright(1f - (burst / 0.22f)) });
            for (int i = 0; i < 6; i++)
            {
                float r = i * (Mathf.Pi * 2 / 6) + 0.3f;
                pen.Sparkle((at + (new Vector2(Mathf.Cos(r), Mathf.Sin(r) * 0.7f)) * (Cornice + (50f * SignatureArt.EaseOut(burst / 0.22f)))).Floor(),
                    3, Colors.White, i % 2 == 0 ? Warm : _charmColor);
            }
        }
        // Drawn after the movers so the chandeliers hang in front, at 1.5 times scale.
        for (int p = -1; p < 4; p++)
        {
            float s = o.X + Mathf.PosMod(p * 150f + 60 - (step * 1.25f), 150 * 4) - 80;
            Chandelier(pen, new Vector2(s, o.Y + 2f), 1.5f, t, p + 5);
        }
    }

    private void PaintRacer(CanvasItem c, PixelPen pen, Vector2 feet, float lift, float t, float w)
    {
        // feet arrive in canvas coordinates with the origin already added. Leaping, or galloping
        // with the lighter gait, freezes the pose on the frame at Real(LeapW). Otherwise the gait
        // cycles, 1.2 times faster for the lighter gait.
        feet = feet.Floor();
        bool galloping = w >= GrabW && w < SlideW && !_kind.Grand;
        bool leaping = w >= LeapW && w < GrabW;
        int frame = galloping | leaping ? SignatureArt.Step(Real(LeapW), _kind.Fps) : SignatureArt.Step(w, _kind.Fps * (_kind.Grand ? 1f : 1.2f));
        float dip = 0f;
        // Across the leap the tilt turns from -0.2 to 0.2 radians. In the skid it starts at 0.32
        // and eases to 0 by SlideW. The grand gait holds -0.06 after the grab.
        if (leaping)
        {
            dip = -0.2f * Mathf.Cos(Mathf.Pi * (w - LeapW) / (GrabW - LeapW));
        }
        else if (galloping)
        {
            dip = 0.32f * (1f - SignatureArt.EaseIn((w - GrabW) / (SlideW - GrabW)));  // off-balance skid
        }
        else if (_kind.Grand && w >= GrabW)
        {
            dip = -0.06f;                                         // grand, tail high
        }
        // Ghosts trailing the racer's motion.
        if ((w < GrabW && t > 1.09f) || t >= ExitFrom)
        {
            var back = (RacerAt(t - 0.04f, out float ghostLift) + (Vector2)_o2).Floor();
            var d = feet - back;
            for (int g = 2; g >= 1; g--)
            {
                DrawGhost(c, frame, feet - (d * g * 1.2f), lift - ((lift - ghostLift) * g), dip,
                    (g == 2 ? _charmColor : _sparkle) with { A = 0.32f / g });
            }
        }
        if (galloping)
        {
            // Six dust sparkles cycle five times a second. Each slides 46 pixels back from a point
            // 14 behind the feet, shrinking and fading as it goes.
            for (int i = 0; i < 6; i++)
            {
                float p = Mathf.PosMod((t * 5) + (i / 6f), 1);
                pen.Sparkle((feet + new Vector2(-14f - (p * 46f), 1 - (i % 3))).Floor(),
                    System.Math.Max(1, (int)(3 * (1f - p))), Colors.White with { A = 1f - p }, _sparkle);
            }
        }
        var box = Sprite.Bounds(frame);
        var snap = (feet - new Vector2(box.GetCenter().X, box.End.Y + lift)).Floor();
        DrawReflected(c, frame, snap, Colors.White with { A = 0.28f }, dip, feet - new Vector2(0f, lift), feet.Y);
        float shine = 0f;
        // After the grab the charm throbs every 0.4 s, with shine = 0.8 × (1 - throb / 0.14). It
        // is lit only for the first 0.14 s of each cycle; at throb 0.07 it is 0.4.
        if (w >= GrabW)
        {
            // The charm throbs after the grab.
            float throb = Mathf.PosMod(t - Real(GrabW), 0.4f);
            shine = Mathf.Clamp(1f - (throb / Use), 0f, 1f) * 0.8f;
        }
        DrawRacer(c, frame, feet, lift, dip, shine);
        // The coin, carried.
        if (w >= GrabW)
        {
            // HeldAt puts the coin at the right edge of the box, 34% down for the grand gait and
            // halfway down otherwise. The extra sparkles show while shine exceeds 0.5, the first
            // 0.0525 s of each throb.
            var tile = HeldAt(frame, feet, lift);
            if (galloping)
            {
                tile += new Vector2(2, 2);                  // held low against the body
            }
            CoinSheet!.Draw(c, SignatureArt.Step(t, 8f) % 2 == 0 ? 3 : 2, tile.Floor(), 48);
            if (shine > 0.5f)
            {
                pen.Sparkle((tile + new Vector2(1, -4)).Floor(), 3, Colors.White, Warm);
                pen.Sparkle(CharmAt(frame, feet, lift).Floor(), 3, Colors.White, _charmColor);
            }
        }
    }

    /// <summary>
    /// 4 × 4 ordered-dither thresholds from 0 to 15, indexed by the low two bits of y and x; a
    /// pixel takes the blend when its amount, scaled to 16, exceeds its entry.
    /// </summary>
    private static readonly int[] Dither = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
    private static readonly Color Gold = SignatureArt.Rgb(222, 174, 72);
    private static readonly Color GoldLit = SignatureArt.Rgb(255, 232, 150);
    private static readonly Color GoldDark = SignatureArt.Rgb(150, 100, 40);
    private static readonly Color GoldDeep = SignatureArt.Rgb(96, 60, 30);
    private static readonly Color Marble = SignatureArt.Rgb(158, 66, 72);
    private static readonly Color MarbleVein = SignatureArt.Rgb(204, 116, 110);
    private static readonly Color MarbleDark = SignatureArt.Rgb(108, 42, 52);
    private static readonly Color Stone = SignatureArt.Rgb(232, 218, 192);
    private static readonly Color StoneShade = SignatureArt.Rgb(196, 176, 148);
    /// <summary>
    /// Three night-glass tones from dark to light, blended pairwise by the window gradient.
    /// </summary>
    private static readonly Color[] Glass = { SignatureArt.Rgb(18, 24, 54), SignatureArt.Rgb(34, 46, 92), SignatureArt.Rgb(62, 82, 130) };
    private static readonly Color Mullion = SignatureArt.Rgb(12, 16, 40);
    private static readonly Color Sheen = SignatureArt.Rgb(132, 156, 208);
    private static readonly Color Reflected = SignatureArt.Rgb(255, 212, 120);
    private static readonly Color Wood = SignatureArt.Rgb(156, 98, 52);
    private static readonly Color WoodAlt = SignatureArt.Rgb(136, 84, 44);
    private static readonly Color WoodLit = SignatureArt.Rgb(198, 136, 76);
    private static readonly Color Seam = SignatureArt.Rgb(84, 48, 28);
    private static readonly Color Polish = SignatureArt.Rgb(226, 186, 122);
    private static readonly Color Candle = SignatureArt.Rgb(250, 244, 226);
    private static readonly Color Flame = SignatureArt.Rgb(255, 230, 140);
    private static readonly Color FlameHot = SignatureArt.Rgb(255, 196, 84);
    private static readonly Color Crystal = SignatureArt.Rgb(214, 232, 255);
    private static readonly Color Warm = SignatureArt.Rgb(255, 206, 120);
    private static readonly Color Rival = SignatureArt.Rgb(58, 34, 60);
    private static readonly Color Rim = SignatureArt.Rgb(255, 214, 130);
    private static readonly Color EyeShine = SignatureArt.Rgb(255, 240, 200);
    /// <summary>
    /// Firework colours, one picked by hash for each bay and round.
    /// </summary>
    private static readonly Color[] Fire = { SignatureArt.Rgb(255, 140, 196), SignatureArt.Rgb(255, 226, 120), SignatureArt.Rgb(140, 226, 255), SignatureArt.Rgb(196, 255, 170) };
}
