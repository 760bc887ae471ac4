/*
 * Plays a two-part cutaway: a close-up where fish nibble bites out of a glowing sprite core and
 * then scatter as the bites regrow, and a wider scrolling stage where the sprite races and spins
 * while a chaser closes in. Load reads the sprite once to find the core, pick a glow colour and
 * precompute per-frame bite masks, and returns false if the scene can't play. Bake must then run
 * before any painting, because it fills the layout offsets, baked backgrounds and streak layers
 * that PaintClose and PaintStage draw from. Both paint methods are pure functions of time t, so
 * any frame can be drawn in any order.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public sealed class HealingCoreScene : CutawayScene {
    /// <summary>
    /// Per-look tuning: Texel sets the close-up pixel scale, CloseFps and Fps are the animation
    /// rates for the two parts, and Spin is the stage turn rate in radians per second.
    /// </summary>
    sealed record Look(int Texel, float CloseFps, float Fps, float Spin);

    /// <summary>
    /// Times at which the bites shrink to the next level; the third also ends the bitten look and
    /// starts the rising plus signs.
    /// </summary>
    static readonly float[] GrowAt = { 0.63f, 0.7f, 0.77f };
    /// <summary>
    /// Pulse times for the close-up glow; Beat makes each one decay linearly over 0.24 seconds.
    /// </summary>
    static readonly float[] CloseBeats = { 0.1f, 0.32f, 0.56f, 0.86f };
    /// <summary>
    /// Pulse times for the stage glow; each also triggers a glitter ring and a glitter burst above
    /// the sprite.
    /// </summary>
    static readonly float[] StageBeats = { 1.2f, 1.7f, 2.2f, 2.7f };
    static readonly MoveSheet Glitter = new("PRAS-HealingWish");

    /// <summary>
    /// Only these keys can play; Load returns false for any other Species.
    /// </summary>
    static readonly Dictionary<string, Look> Looks = new() {
        ["staryu"] = new(8, 10f, 16, 2.6f), ["starmie"] = new(7, 12f, 18, 1.9f),
    };
    /// <summary>
    /// Colour keys that mark the core region of the sprite, used both to locate it and to build the
    /// core-only overlay.
    /// </summary>
    static readonly HashSet<uint> CoreKeys = new() {
        0xAD2110, 0xF74242, 0xF7C5BD, 0x1984C5, 0x4AADF7, 0x94E6FF,
        0xCE215A, 0xF75273, 0x8C1052, 0xEFB5CE, 0x194ACE, 0x317BFF,
        0x21199C, 0x6BADFF,
    };
    /// <summary>
    /// Starting angles in radians for the four bites; each frame's choice is fed forward as the
    /// next frame's seed.
    /// </summary>
    static readonly float[] Nibbled = { -1.6f, -0.25f, 2.2f, -2.9f };

    /// <summary>
    /// Five sea colours, top to bottom, for the gradient under the waterline.
    /// </summary>
    static readonly Color[] Sea = {
        SignatureArt.Rgb(44, 80, 136), SignatureArt.Rgb(30, 58, 112), SignatureArt.Rgb(19, 40, 86), SignatureArt.Rgb(12, 25, 60), SignatureArt.Rgb(7, 14, 36),
    };
    static readonly Color Surface = SignatureArt.Rgb(70, 110, 160), SurfaceLit = SignatureArt.Rgb(190, 220, 250);
    static readonly Color Moon = SignatureArt.Rgb(236, 244, 255), MoonLight = SignatureArt.Rgb(150, 190, 236);
    static readonly Color ReefFar = SignatureArt.Rgb(12, 26, 56), ReefFarLit = SignatureArt.Rgb(26, 48, 88);
    static readonly Color Reef = SignatureArt.Rgb(6, 12, 30), ReefLit = SignatureArt.Rgb(32, 58, 100);
    static readonly Color Kelp = SignatureArt.Rgb(10, 24, 30), KelpLit = SignatureArt.Rgb(30, 62, 64);
    static readonly Color Mote = SignatureArt.Rgb(150, 210, 220);
    static readonly Color BubbleC = SignatureArt.Rgb(180, 220, 246), BubbleLit = SignatureArt.Rgb(240, 250, 255);
    static readonly Color Rival = SignatureArt.Rgb(12, 18, 40);
    static readonly Color RivalRim = SignatureArt.Rgb(110, 150, 206), RivalEye = SignatureArt.Rgb(230, 236, 250);
    static readonly Color LumBody = SignatureArt.Rgb(46, 92, 178), LumDark = SignatureArt.Rgb(20, 30, 70), LumFin = SignatureArt.Rgb(30, 54, 120);
    static readonly Color FinBody = SignatureArt.Rgb(110, 186, 236), FinDark = SignatureArt.Rgb(56, 112, 180), FishGlow = SignatureArt.Rgb(255, 110, 196);
    /// <summary>
    /// Time of the fish hop that comes before the scatter.
    /// </summary>
    const float Beat1 = 0.32f;
    /// <summary>
    /// Wash is when the fish scatter, the shake and flash start and the bitten glow appears;
    /// Spotted is when the chaser enters the stage.
    /// </summary>
    const float Wash = 0.56f, Spotted = 1.95f, Tucked = 2.45f;
    /// <summary>
    /// Stage y, from the layout origin, of the racer's path.
    /// </summary>
    const int Lane = 68;
    const int HomeX = 124;
    const int LeadX = 206;
    const int FarTop = 112, NearTop = 132;
    /// <summary>
    /// Near-layer scroll speed in pixels per second; the far layer and surface glints use fractions
    /// of it for parallax.
    /// </summary>
    const float Pace = 70f;
    const int TileW = 400;
    const int Cluster = 0;
    /// <summary>
    /// RingOut plays glitter frames RingFrom through RingFrom + RingFrames - 1.
    /// </summary>
    const int RingFrom = 12, RingFrames = 8;

    HealingCoreScene.Look _look;
    Color _glow, _light, _deep;
    /// <summary>
    /// _core holds each frame's core centre in sprite pixels; _bites holds, per frame, each bite's
    /// centre (relative to the sprite origin), its outward unit direction and its radius.
    /// </summary>
    Vector2[] _core = Array.Empty<Vector2>();
    (Vector2 P, Vector2 Dir, float Size)[][] _bites = Array.Empty<(Vector2, Vector2, float)[]>();
    BattleSprite _coreOnly;
    /// <summary>
    /// _v1 is the close-up size in cells, _o2 the stage layout origin and _c0 the offset that
    /// centres the close-up's design area.
    /// </summary>
    Vector2I _v1; Vector2I _o2; Vector2 _c0;
    int _width2, _height2;
    Texture2D? _close1, _water2, _far2, _near2;
    /// <summary>
    /// Indexed by bite level: _bitten[j] cuts the bites at level j, and _grown[j] keeps only the
    /// ring that regrows between level j and the next.
    /// </summary>
    BattleSprite[] _bitten = Array.Empty<BattleSprite>(), _grown = Array.Empty<BattleSprite>();
    MoveSheet _glitter = Glitter;
    /// <summary>
    /// Ambient particle layers: motes for each part and a wake streak band behind the stage leader.
    /// </summary>
    SignatureArt.Streaks _motes1, _motes2, _wake2;

    /// <summary>
    /// Timed sound cues; several use GrowAt, StageBeats or Spotted directly, so moving those
    /// constants moves the sounds with them.
    /// </summary>
    public override CutawayCue[] Cues => new[] {
        CutawayCue.Sound(0f, "DUN_Dive", 0.35f),
        CutawayCue.Sound(0.1f, "DUN_Leech_Life", 0.4f),
        CutawayCue.Sound(0.22f, "DUN_Leech_Life", 0.3f),
        CutawayCue.Sound(0.31f, "DUN_Charge", 0.45f),
        CutawayCue.Sound(0.55f, "DUN_Moonlight", 0.6f),
        CutawayCue.Cry(0.64f, 0.8f),
        CutawayCue.Sound(GrowAt[0], "DUN_Growth", 0.45f),
        CutawayCue.Sound(1.07f, "DUN_Waterfall", 0.30f),
        CutawayCue.Sound(StageBeats[0], "DUN_Heal_Bell", 0.35f),
        CutawayCue.Sound(1.79f, "DUN_Stat_Up", 0.45f),
        CutawayCue.Sound(Spotted, "DUN_Mean_Look", 0.40f),
        CutawayCue.Sound(StageBeats[2], "DUN_Heal_Bell", 0.25f),
        CutawayCue.Sound(2.87f, "DUN_Gyro_Ball", 0.50f),
        CutawayCue.Sound(2.97f, "DUN_Aqua_Tail", 0.55f),
    };
    /// <summary>
    /// Fails when the species has no look, the glitter sheet is missing, or frame 0 has no core
    /// pixels; all fields below are only valid after a true return.
    /// </summary>
    protected override bool Load() {
        if (!Looks.TryGetValue(Species, out var look) || Glitter.Sheet == null) {
            return false;
        }
        _look = look;
        int n = Sprite.Count;
        // One core rectangle per frame, null where a frame has none of the key colours.
        var keyed = Sprite.Find(CoreKeys, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), patch: true);
        if (keyed[0] is not { } first) {
            return false;
        }
        _core = new Vector2[n];
        for (int i = 0; i < n; i++) {
            // Frames with no core reuse frame 0's centre, so every frame has a floored anchor
            // point.
            _core[i] = (keyed[i] ?? first).GetCenter().Floor();
        }
        var seen = new List<Color>();
        // Painted is used here only to visit pixels; returning null for each pixel means this pass
        // just gathers the distinct frame-0 core colours.
        Sprite.Painted((f, p, key) => {
            if (f == 0 && CoreKeys.Contains(key) && Sprite.ColorAt(0, p.X, p.Y) is { } c && !seen.Contains(c)) {
                seen.Add(c);
            }
            return (Color?)null;
        });
        // Falls back to the sprite's lightest colour unless a core colour beats saturation 0.25
        // and is brighter than value 0.45; among those the most saturated wins, e.g. S 0.6 at V
        // 0.7 beats S 0.4 at V 0.9.
        _glow = Sprite.Lightest;
        float bestS = 0.25f;
        foreach (var color in seen) {
            if (color.S > bestS && color.V > 0.45f) {
                (_glow, bestS) = (color, color.S);
            }
        }
        // _light and _deep are the glow pushed 55% toward white and 50% toward black.
        _light = SignatureArt.Mix(_glow, Colors.White, 0.55f);
        _deep = SignatureArt.Mix(_glow, Colors.Black, 0.5f);
        _coreOnly = Sprite.Only(CoreKeys);
        // Dark glitter pixels take the pure glow colour and bright ones fade to white: V 0.55 or
        // less gives glow, V 0.8 gives a 0.55 mix, and V about 1 gives white; alpha is kept.
        _glitter = Glitter.Recolored(c => { var m = SignatureArt.Mix(_glow, Colors.White, Mathf.Clamp((c.V - 0.55f) * 2.2f, 0f, 1f)); m.A = c.A; return m; });

        _bites = new (Vector2, Vector2, float)[n][];
        // Cloned so feeding chosen angles forward never alters the shared Nibbled seeds.
        var angles = (float[])Nibbled.Clone();
        for (int f = 0; f < n; f++) {
            var tips = Tips(f);
            _bites[f] = new (Vector2, Vector2, float)[angles.Length];
            for (int k = 0; k < angles.Length; k++) {
                // Tips returns at most five directions, so if there are more bites than tips the
                // list is rebuilt and bites may share a tip.
                if (tips.Count == 0) {
                    tips = Tips(f);
                }
                // Removing the chosen tip keeps two bites on the same frame apart.
                var (angle, reach) = Nearest(tips, angles[k]);
                tips.Remove((angle, reach));
                // Storing the chosen angle makes the next frame search near it, so each bite
                // tracks the same limb through the animation.
                angles[k] = angle;
                var dir = Vector2.FromAngle(angle);
                // The radius is 36% of the reach, clamped to 4..11: a reach of 20 gives 7.2, and a
                // reach of 40 gives 14.4 and is clamped to 11.
                _bites[f][k] = (_core[f] + dir * reach, dir, Mathf.Clamp(reach * 0.36f, 4f, 11f));
            }
        }
        // Bite sizes for the three stages, from full size to 28%; the next level after the last is
        // 0, for which BiteEdge reports no bite.
        float[] levels = { 1f, 0.62f, 0.28f };
        _bitten = new BattleSprite[levels.Length];
        _grown = new BattleSprite[levels.Length];
        for (int j = 0; j < levels.Length; j++) {
            var level = levels[j];
            var after = j + 1 < levels.Length ? levels[j + 1] : 0f;
            _bitten[j] = Sprite.Painted((f, p, _) => {
                // Pixels inside a bite become transparent, those within 1.5 pixels of its edge are
                // darkened 62% toward a deep red-brown, and the rest are left alone (null).
                float d = BiteEdge(f, p, level);
                return d < 0f ? Colors.Transparent
                    : d < 1.5f && Sprite.ColorAt(f, p.X, p.Y) is { } c ? SignatureArt.Mix(c, SignatureArt.Rgb(24, 10, 20), 0.62f)
                    : (Color?)null;
            });
            // Keeps only pixels inside the full-size bite but outside the next level's bite; for
            // the last level `after` is 0, so the whole bite area is kept.
            _grown[j] = Sprite.Painted((f, p, _) => BiteEdge(f, p, 1f) < 0f && BiteEdge(f, p, after) >= 0f ? (Color?)null : Colors.Transparent);
        }
        return true;
    }

    /// <summary>Up to five directions of furthest reach from the frame's core, each at least an eighth of a turn apart.</summary>
    List<(float Angle, float Reach)> Tips(int f) {
        // Casts 96 rays (3.75 degrees apart) from the pixel centre of the core.
        var reach = new float[96];
        var center = _core[f] + new Vector2(0.5f, 0.5f);
        float limit = Sprite.Size.X + Sprite.Size.Y;
        for (int a = 0; a < 96; a++) {
            var dir = Vector2.FromAngle(Mathf.Tau * a / 96);
            // Steps in half pixels out to width plus height and keeps the last solid hit, so reach
            // is the furthest solid pixel on the ray even across gaps; a ray with no hits keeps 0.
            for (float r = 0; r < limit; r += 0.5f) {
                var p = (center + dir * r).Floor();
                if (Sprite.Solid(f, (int)p.X, (int)p.Y)) {
                    reach[a] = r;
                }
            }
        }
        var tips = new List<(float, float)>();
        var order = new List<int>();
        for (int a = 0; a < 96; a++) {
            order.Add(a);
        }
        // Sorts ray indices by reach, longest first; the first ray is always taken because the
        // list starts empty.
        order.Sort((a, b) => reach[b].CompareTo(reach[a]));
        foreach (int a in order) {
            if (tips.Count == 5) {
                break;
            }
            float angle = Mathf.Tau * a / 96;
            bool clear = true;
            foreach (var (b, _) in tips) {
                // A candidate must be at least a quarter pi (45 degrees) from every tip already
                // chosen.
                clear &= Mathf.Abs(Mathf.AngleDifference(b, angle)) >= Mathf.Pi / 4f;
            }
            if (clear) {
                tips.Add((angle, reach[a]));
            }
        }
        return tips;
    }

    /// <summary>
    /// Returns the tip whose angle is closest to the given one, with wraparound; the first tip wins
    /// ties, and the list must not be empty.
    /// </summary>
    static (float Angle, float Reach) Nearest(List<(float, float)> tips, float angle) {
        var best = tips[0];
        foreach (var t in tips) {
            if (Mathf.Abs(Mathf.AngleDifference(t.Item1, angle)) < Mathf.Abs(Mathf.AngleDifference(best.Item1, angle))) {
                best = t;
            }
        }
        return best;
    }

    /// <summary>Signed distance to the nearest bite: under zero is inside a bite, with up to a pixel's jitter.</summary>
    float BiteEdge(int f, Vector2I p, float level) {
        // A level of zero or less means no bite at all, so every pixel counts as outside.
        if (level <= 0f) {
            return float.MaxValue;
        }
        var at = new Vector2(p.X + 0.5f, p.Y + 0.5f);
        var close = float.MaxValue;
        var bites = _bites[f];
        for (int k = 0; k < bites.Length; k++) {
            var (P, dir, size) = bites[k];
            // Odd and even bites put their side lobe on opposite sides of the direction.
            var side = new Vector2(-dir.Y, dir.X) * (k % 2 == 0 ? 1f : -1f);
            // Per-pixel jitter of up to ±0.6 pixel, seeded per bite, roughens the edge.
            var chip = (SpeedFx.Hash(p.X * 31 + p.Y * 7, 900 + k) - 0.5f) * 1.2f;
            // Each bite is the union of a main circle of radius size × level centred slightly
            // outward, and a half-size lobe set back 0.8 size toward the core and 0.6 size to one
            // side.
            float a = (at - (P + dir * size * 0.15f)).Length() - size * level;
            float b = (at - (P - dir * size * 0.8f + side * size * 0.6f)).Length() - size * 0.5f * level;
            close = Math.Min(close, Math.Min(a, b) + chip);
        }
        return close;
    }

    public override int CloseTexel => _look.Texel;
    public override Color NameEdge => SignatureArt.Rgb(20, 36, 96);

    /// <summary>
    /// Converts design units drawn at an 8-pixel texel to this look's texel: with Texel 8 they are
    /// unchanged, and with Texel 7, 16 becomes round(18.29) = 18.
    /// </summary>
    int Close(float x) => Mathf.RoundToInt(x * 8f / _look.Texel);
    Vector2 Close(float x, float y) => _c0 + new Vector2(Close(x), Close(y));

    public override void Bake(Vector2I cells) {
        _v1 = CloseCells(cells);
        // Centres a 160 by 90 design area in the close canvas: with a width of 200 and Close(160)
        // = 160, the x offset is floor(40/2) = 20.
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Close(160f)) / 2f), Mathf.Floor((_v1.Y + 2 - Close(90f)) / 2f));
        _o2 = LayoutAt(cells);
        // The stage canvas is two cells wider and taller on each side than the cell area.
        _width2 = cells.X + 4; _height2 = cells.Y + 4;
        int w = _v1.X + 2, h = _v1.Y + 2;
        BakeClose(w, h);
        BakeStage();
        // Each Streaks layer gets its own seed (121, 122, 123), so the layers differ while each
        // stays the same on every bake.
        _motes1 = new SignatureArt.Streaks(34, new Rect2(0f, 0f, w, h), 121, Close(150f),
            new[] { Mote with { A = 0.5f }, BubbleC with { A = 0.35f }, Mote with { A = 0.3f } }, Close(2f), Close(9f));
        _motes2 = new SignatureArt.Streaks(60, new Rect2(0f, 0f, _width2, _height2), 122, 49f,
            new[] { Mote with { A = 0.45f }, Mote with { A = 0.3f }, BubbleC with { A = 0.3f } }, 1f, 3f);
        _wake2 = new SignatureArt.Streaks(44, new Rect2(0f, _o2.Y + Lane - 46, _width2, 80f), 123, 190f,
            new[] { BubbleC with { A = 0.5f }, Mote with { A = 0.4f }, BubbleLit with { A = 0.3f } }, 6f, 24f);
    }

    void BakeClose(int w, int h) {
        var sheet = new SignatureArt.Bake(w, h);
        // The waterline sits six design units below _c0, scaled by Close.
        int waterline = (int)Close(0f, 6f).Y;
        // Sky above and sea below are separate gradients; the Math.Max keeps the sky band at least
        // one row tall.
        sheet.Gradient(0, Math.Max(1, waterline), new[] { Surface, Sea[0] });
        sheet.Gradient(Math.Max(1, waterline), h, Sea);
        for (int x = 0; x < w; x++) {
            // A one-pixel rippling line marks the surface, moving at most a pixel up or down.
            sheet.Put(x, waterline + (int)Mathf.Round(Mathf.Sin(x * 0.35f) * 0.8f), SignatureArt.Mix(Surface, SurfaceLit, 0.4f));
        }
        var moon = Close(26f, 2f);
        for (int y = 0; y < waterline + 2; y++) {
            for (int x = (int)moon.X - Close(14f); x < moon.X + Close(14f); x++) {
                // kk is 1 at the moon's centre and falls to 0 on an ellipse 14 by 5 design units
                // in radius.
                float kk = 1f - new Vector2((x - moon.X) / Close(14f), (y - moon.Y) / Close(5f)).Length();
                // The dither fills the core solid (kk above about 0.59 beats every threshold) and
                // thins outward, while the hash drops pixels whose value is 0.25 or less; x/2
                // makes that hash pattern two pixels wide.
                if (kk > 0f && Dither(x, y, kk * 1.6f) && SpeedFx.Hash(x / 2, y + 40) > 0.25f) {
                    sheet.Put(x, y, kk > 0.5f ? Moon : SurfaceLit);
                }
            }
        }
        int farTop = (int)Close(0f, 78f).Y;
        for (int x = 0; x < w; x++) {
            float hillB = farTop + Close(3f) * Mathf.Sin(x * CloseFrom) + Close(2f) * Mathf.Sin(x * 0.19f + 1f);
            for (int y = (int)hillB; y < h; y++) {
                sheet.Put(x, y, y == (int)hillB ? ReefFarLit : ReefFar);
            }
        }
        var blob = new Random(124);
        // Reef blob count scales with width: one per Close(14) pixels (never under 4) plus two.
        for (int i = 0; i < w / Math.Max(4, Close(14f)) + 2; i++) {
            int cx = blob.Next(w), cy = farTop + Close(4f) + blob.Next(Math.Max(1, h - farTop));
            // Blob half-height is two thirds of its radius, at least 1.
            int r = Close(4 + blob.Next(6)), d = Math.Max(1, r * 2 / 3);
            sheet.Oval(cx - r, cy - d, cx + r, cy + d, Reef);
            // A thin lit cap along each blob's top edge.
            sheet.Oval(cx - r + 1, cy - d, cx + r / 2, cy - d + 1, ReefLit);
        }
        _close1 = sheet.Texture();
    }

    void BakeStage() {
        var o = _o2;
        var sheet = new SignatureArt.Bake(_width2, _height2);
        // The stage uses fixed pixel units, with the waterline six pixels below the layout origin.
        int waterline = o.Y + 6;
        sheet.Gradient(0, Math.Max(1, waterline), new[] { Surface, Sea[0] });
        sheet.Gradient(Math.Max(1, waterline), _height2, Sea);
        for (int x = 0; x < _width2; x++) {
            sheet.Put(x, waterline + (int)Mathf.Round(Mathf.Sin(x * 0.3f)), SignatureArt.Mix(Surface, SurfaceLit, 0.35f));
        }
        var sun = new Vector2(o.X + 64, o.Y + 2);
        for (int y = 0; y < waterline + 2; y++) {
            for (int x = (int)sun.X - 26; x < sun.X + 26; x++) {
                float k = 1f - new Vector2((x - sun.X) / 26f, (y - sun.Y) / 6f).Length();
                if (k > 0f && Dither(x, y, k * 1.6f) && SpeedFx.Hash(x / 2, y + 60) > 0.25f) {
                    sheet.Put(x, y, k > 0.5f ? Moon : SurfaceLit);
                }
            }
        }
        _water2 = sheet.Texture();
        // The reef strips run from their top rows (near starting 34 above NearTop) to the bottom
        // of the stage.
        int farH = _height2 - (o.Y + FarTop), nearH = _height2 - (o.Y + NearTop - 34);
        var far = new SignatureArt.Bake(TileW, Math.Max(1, farH));
        for (int x = 0; x < TileW; x++) {
            // Over TileW, every sine has a whole number of periods across the tile
            // and the strip wraps without a seam.
            float tt = 2f * Mathf.Pi * x / TileW;
            float detail = 8f + 4f * Mathf.Sin(tt * 3f) + 3f * Mathf.Sin(tt * 7f + 1f) + 2f * Mathf.Sin(tt * 13f + 2f);
            for (int y = (int)detail; y < far.Height; y++) {
                far.Put(x, y, y <= (int)detail ? ReefFarLit : ReefFar);
            }
        }
        // This generator is shared by the far mounds and the near kelp, so adding draws to the far
        // loop shifts the near layout.
        var rng = new Random(125);
        for (int i = 0; i < 18; i++) {
            int cx = rng.Next(380) + 10, r = 4 + rng.Next(7), d = 8 + rng.Next(6);
            far.Oval(cx - r, d - r * 2 / 3, cx + r, d + r * 2 / 3, ReefFar);
            far.Oval(cx - r + 2, d - r * 2 / 3, cx + r - 2, d - r * 2 / 3 + 1, ReefFarLit);
        }
        _far2 = far.Texture();
        var near = new SignatureArt.Bake(TileW, Math.Max(1, nearH));
        // Row in the near tile where the kelp grows from.
        int kelpAt = 64;
        for (int x = 0; x < TileW; x++) {
            // The literal 400 equals TileW, which keeps the near rim seamless when tiled.
            float tt = 2f * Mathf.Pi * x / 400;
            float rim = kelpAt + 3f * Mathf.Sin(tt * 5f) + 2f * Mathf.Sin(tt * 11f + 2f);
            for (int y = (int)rim; y < near.Height; y++) {
                near.Put(x, y, y <= (int)rim ? ReefLit : Reef);
            }
        }
        for (int i = 0; i < 9; i++) {
            // Nine features about 44 pixels apart, cycling strand, fan and mound.
            int tx = 20 + i * 44 + rng.Next(14), form = i % 3;
            if (form == 0) {
                // A swaying strand 30 to 55 pixels tall and two pixels wide, lit every third row,
                // with a side leaf every six rows that alternates direction.
                for (int a = 30 + rng.Next(26), r = 0; r < a; r++) {
                    int x = tx + (int)Mathf.Round(3f * Mathf.Sin(r * 0.12f + i));
                    near.Put(x, kelpAt - r, Kelp);
                    near.Put(x + 1, kelpAt - r, r % 3 == 0 ? KelpLit : Kelp);
                    if (r % 6 == 2) {
                        near.Line(new[] { new Vector2(x, kelpAt - r), new Vector2(x + (r % 12 == 2 ? 6 : -5), kelpAt - r - 4) }, Kelp);
                    }
                }
            } else if (form == 1) {
                // Seven stalks spread about 0.24 radians apart around straight up, each 18 to 25
                // pixels long with a lit tip.
                for (int a = 0; a < 7; a++) {
                    float ang = -Mathf.Pi / 2 + (a - 3) * 0.24f, L = 18 + rng.Next(8);
                    var tip = new Vector2(tx, kelpAt) + Vector2.FromAngle(ang) * L;
                    near.Line(new[] { new Vector2(tx, kelpAt), tip }, Reef);
                    near.Put((int)tip.X, (int)tip.Y, ReefLit);
                }
            } else {
                int r = 9 + rng.Next(8);
                near.Oval(tx - r, kelpAt - r, tx + r, kelpAt + 2, Reef);
                near.Oval(tx - r + 3, kelpAt - r, tx + r - 4, kelpAt - r + 1, ReefLit);
            }
        }
        _near2 = near.Texture();
    }

    /// <summary>A horizontally looping strip of the tile, scrolled by whole pixels.</summary>
    void Tile(CanvasItem c, Texture2D tex, float y, float scroll) {
        int w = tex.GetWidth();
        // Starts one partial tile to the left and repeats until the stage width is covered: with w
        // 400 and scroll 430, copies land at -30, 370 and so on.
        for (float x = -Mathf.PosMod(Mathf.Round(scroll), w); x < _width2; x += w) {
            c.DrawTexture(tex, new Vector2(x, y));
        }
    }

    /// <summary>
    /// Between Wash and 0.68 the view jolts sideways, flipping direction on each step at 30 steps
    /// per second; the other times hold at offset (1, 1).
    /// </summary>
    public override Vector2I CloseView(float t) =>
        new(1 + (t >= Wash && t < 0.68f ? (SignatureArt.Step(t, 30f) % 2 == 0 ? CutawayScene.Jolt(1) : -CutawayScene.Jolt(1)) : 0), 1);

    static float Beat(float t, float[] beats) {
        float level = 0f;
        foreach (var b in beats) {
            if (t >= b) {
                // Each past beat gives 1 - elapsed/0.24 and the strongest one wins: at t 0.42
                // after a 0.32 beat, 1 - 0.1/0.24 is about 0.58.
                level = Math.Max(level, 1f - (t - b) / 0.24f);
            }
        }
        return level;
    }

    /// <summary>A small fish: a tail, an oval body, an eye and, for the first kind, two glowing fins.</summary>
    static void Fish(PixelPen pen, Vector2 nose, Vector2 way, float size, int kind, float t, int seed, float alpha = 1f) {
        var side = new Vector2(-way.Y, way.X);
        // Maps fish coordinates to pixels: a runs along `way` (negative is behind the nose) and x
        // runs sideways, both scaled by size.
        Vector2 P(float a, float x) => (nose + way * a * size + side * x * size).Floor();
        // Tail sway is phased by the seed so fish drawn at the same time don't flap in step.
        var tail = Mathf.Sin(t * 24f + seed * 1.7f) * 0.14f;
        var body = kind == 0 ? LumBody : FinBody;
        var dark = kind == 0 ? LumDark : FinDark;
        pen.Polygon(new[] { P(-0.72f, 0f), P(-1.08f, -0.34f + tail), P(-0.94f, tail), P(-1.08f, 0.34f + tail) }, dark with { A = alpha });
        if (kind == 0) {
            var fin = Mathf.Sin(t * 16f + seed) * 0.12f;
            pen.Polygon(new[] { P(-0.3f, -0.12f), P(-0.62f, -0.5f - fin), P(-0.7f, -0.16f) }, LumFin with { A = alpha });
            pen.Polygon(new[] { P(-0.3f, 0.12f), P(-0.62f, 0.5f + fin), P(-0.7f, 0.16f) }, LumFin with { A = alpha });
            pen.Dot(P(-0.62f, -0.48f - fin), FishGlow with { A = alpha }, 1);
            pen.Dot(P(-0.62f, 0.48f + fin), FishGlow with { A = alpha }, 1);
        }
        var body2 = new Vector2[12];
        for (int i = 0; i < body2.Length; i++) {
            float a = Mathf.Tau * i / body2.Length;
            body2[i] = P(-0.4f + 0.4f * Mathf.Cos(a), 0.2f * Mathf.Sin(a));
        }
        pen.Polygon(body2, body with { A = alpha });
        pen.Dot(P(-0.42f, 0.16f), dark with { A = alpha }, 1);
        pen.Dot(P(-0.13f, -0.06f), Colors.White with { A = alpha }, 1);
        pen.Dot(P(-1.06f, -0.32f + tail), FishGlow with { A = alpha }, 1);
        pen.Dot(P(-1.06f, 0.32f + tail), FishGlow with { A = alpha }, 1);
    }

    /// <summary>A pixel plus sign with arms of the given length.</summary>
    static void Plus(PixelPen pen, Vector2 at, int arm, Color color) {
        // A horizontal bar 2 × arm + 1 wide, then vertical arms above and below that skip the
        // centre row so it isn't drawn twice.
        pen.Box(new Rect2(at.X - arm, at.Y, 2 * arm + 1, 1), color);
        pen.Box(new Rect2(at.X, at.Y - arm, 1, arm), color);
        pen.Box(new Rect2(at.X, at.Y + 1, 1, arm), color);
    }

    static void Bubble(PixelPen pen, Vector2 at, int radius, float alpha) {
        // Radius 0 or less draws a single bright pixel instead of a ring.
        if (radius <= 0) {
            pen.Dot(at.Floor(), BubbleLit with { A = alpha });
            return;
        }
        pen.Ring(at.Floor(), radius, BubbleC with { A = alpha });
        pen.Dot(at.Floor() + new Vector2(-radius + 1, -radius + 1), BubbleLit with { A = alpha });
    }

    void Leader(PixelPen pen, Vector2 tail, float scale, float t, float lit) {
        // Tail flap amplitude in design units, shared by the tail and a smaller motion of its
        // middle point.
        var beat = Mathf.Sin(t * 9f) * 7f;
        Vector2 P(float a, float e) => (tail + new Vector2(a, e) * scale).Floor();
        void Shape(Vector2 shift, Color color) {
            Vector2 Q(float a, float k) => P(a, k) + shift;
            pen.Oval(Q(50f, 0f), new Vector2(48f, 15f) * scale, color);
            pen.Polygon(new[] { Q(84f, -6f), Q(104f, 1f), Q(84f, 9f) }, color);
            pen.Polygon(new[] { Q(34f, -11f), Q(58f, -12f), Q(28f, -26f) }, color);
            pen.Polygon(new[] { Q(60f, 8f), Q(74f, 10f), Q(54f, 22f + Mathf.Sin(t * 7f) * 3f) }, color);
            pen.Polygon(new[] { Q(6f, -5f), Q(-18f, -22f + beat), Q(-8f, beat * 0.5f), Q(-18f, 20f + beat), Q(6f, 5f) }, color);
        }
        // The silhouette is drawn up to three times, body last, so only the offset edges of the
        // rim and glow copies show.
        Shape(new Vector2(0, -1), RivalRim);
        if (lit > 0f) {
            Shape(new Vector2(-1, 1), _glow with { A = 0.7f * lit });
        }
        Shape(Vector2.Zero, Rival);
        pen.Box(new Rect2(P(88f, -3f), new Vector2(2f, 2f)), RivalEye);
        pen.Dot(P(89f, -2f), Rival);
    }

    public override void PaintClose(CanvasItem c, float t) {
        int w = _v1.X + 2, h = _v1.Y + 2;
        var pen = CutawayScene.Pen(c);
        c.DrawTexture(_close1!, Vector2.Zero);
        // Shafts hang from the same moon position used in BakeClose.
        Shafts(pen, Close(26f, 0f), Close(1f), h, t);
        for (int i = 0; i < 24; i++) {
            // Surface glints drift, even ones right and odd ones left, wrapping across the width.
            float x = Mathf.PosMod(SpeedFx.Hash(i, 131) * w + t * Close(18f) * (i % 2 == 0 ? 1 : -1), w);
            float y = SpeedFx.Hash(i, 132) * Close(5f);
            pen.Box(new Rect2(Mathf.Floor(x), Mathf.Floor(y), 2 + (int)(SpeedFx.Hash(i, 133) * Close(5f)), 1), SurfaceLit with { A = 0.55f });
        }
        _motes1.Draw(c, t, Vector2.Zero);
        var tail = Close(136f, 30f);
        float beat = Beat(t, CloseBeats);
        // The leader is drawn at 1.15× the close-up pixel scale, and its glow rim pulses with the
        // close beats.
        Leader(pen, tail, 8f / _look.Texel * 1.15f, t, 0.5f + 0.5f * beat);
        var topLeft = Close(-10f, 56f);
        for (int i = 0; i < 18; i++) {
            float p = Mathf.PosMod(t * 1.3f + i / 18f, 1f);
            // Bubbles travel from the leader's tail to the upper left once every 1/1.3 seconds,
            // spreading vertically with distance and growing from a dot to a ring.
            var at = tail.Lerp(topLeft, p) + new Vector2(0, Close(16f) * p * Mathf.Sin(i * 2.3f) + Close(2f) * Mathf.Sin(t * 9f + i));
            Bubble(pen, at, p < 0.3f ? 0 : p < 0.7f ? 1 : Math.Max(1, Close(2f)), 0.85f);
        }

        int step = SignatureArt.Step(t, _look.CloseFps);
        var motion = Close(64f, 50f) + new Vector2(0, Mathf.Round(Mathf.Sin(t * 5f)));
        // Subtracting the frame's core centre puts the core exactly on `motion`, whatever the
        // frame.
        var core = (motion - _core[Mathf.PosMod(step, Sprite.Count)]).Floor();
        var bounds = Sprite.Bounds(step);
        float appear = t >= Wash ? 1f : 0f;
        Glow(pen, motion, bounds.Size.X * 0.42f, beat, 0.75f + 0.25f * appear, t);
        // Picks the bite stage from GrowAt: 0 before the first time, then 1 and 2, and 3 (the
        // uncut sprite) from GrowAt[2] on.
        int small = t < GrowAt[0] ? 0 : (t < GrowAt[1] ? 1 : (t < GrowAt[2] ? 2 : 3));
        (small < 3 ? _bitten[small] : Sprite).Draw(c, step, core);
        if (small > 0) {
            // The regrowth highlight stays full until GrowAt[2], then fades over 0.3 seconds: at t
            // 0.92 grow is 0.5.
            float grow = 1f - Mathf.Clamp((t - GrowAt[2]) / 0.3f, 0f, 1f);
            if (grow > 0f) {
                _grown[small - 1].Draw(c, step, core, _light with { A = 0.9f * grow }, true);
            }
        }
        // The core alone flashes with each close beat.
        _coreOnly.Draw(c, step, core, SignatureArt.Mix(_glow, Colors.White, 0.45f) with { A = CutawayScene.Bright(0.75f) * beat }, true);
        if (t is >= Wash and < 0.86f) {
            // A whole-sprite flash at Wash fades over 0.3 seconds; the 0.86 bound ends it a little
            // later.
            Sprite.Draw(c, step, core, _light with { A = CutawayScene.Bright(0.75f) * (1f - (t - Wash) / 0.3f) }, true);
        }

        var bites = _bites[Mathf.PosMod(step, Sprite.Count)];
        for (int i = 0; i < bites.Length; i++) {
            var (P, dir, size) = bites[i];
            // Fish sit a little inside the bite, with the nose 40% of the bite's radius toward the
            // core.
            var from = core + P - dir * (size * 0.4f);
            float fishSize = Close(16f);
            // Before Wash each fish faces into its bite with a pulsing lunge, a hop at Beat1 and a
            // slight sway.
            if (t < Wash) {
                var instep = Mathf.Max(0f, Mathf.Sin(t * 30f + i * 2.1f)) * 1.5f;
                var hop = t >= Beat1 ? Close(6f) * Mathf.Sin(Mathf.Pi * Mathf.Clamp((t - Beat1) / 0.2f, 0f, 1f)) : 0f;
                var around = new Vector2(-dir.Y, dir.X) * Mathf.Sin(t * 6f + i) * 0.25f;
                Fish(pen, from + dir * (instep + hop), (-dir + around).Normalized(), fishSize, i % 2, t, i);
            } else {
                float age = t - Wash;
                var heading = dir.Rotated((i % 2 == 0 ? 1f : -1f) * 0.5f * age);
                // After Wash fish fly outward with acceleration: at age 0.2 the offset is Close(4)
                // + Close(40) × 0.2 + Close(420) × 0.04, about 28.8 units at texel 8, while their
                // heading curls by 0.5 radians per second.
                var nose = from + dir * (Close(4f) + Close(40f) * age + Close(420f) * age * age);
                Fish(pen, nose + heading * fishSize, heading, fishSize, i % 2, t, i);
                if (age < 0.3f) {
                    for (int j = 0; j < 3; j++) {
                        // Three bubbles puff from each bite site and fade over 0.3 seconds.
                        Bubble(pen, from + dir * (Close(4f) + j * Close(6f) * age * 4f), j == 1 ? 1 : 0, 1f - age / 0.3f);
                    }
                }
            }
        }

        RingOut(c, motion, t, Wash, 0.34f);
        if (t >= Wash && t < Wash + 0.4f) {
            // A shockwave ring grows from Close(14) by Close(150) over 0.4 seconds while fading.
            float w4 = (t - Wash) / 0.4f, r = Close(14f) + w4 * Close(150f);
            pen.Ring(motion.Floor(), r, _light with { A = 0.8f * (1f - w4) }, 2);
        }
        foreach (float b in GrowAt) {
            float k = (t - b) / 0.18f;
            if (k >= 0f && k < 1f) {
                foreach (var (P, dir, _) in bites) {
                    // At each GrowAt time every bite site sparkles for 0.18 seconds, peaking
                    // halfway through.
                    pen.Sparkle((core + P + dir * Close(2f)).Floor(), 1 + (int)(Close(3f) * Mathf.Sin(Mathf.Pi * k)), _light, Colors.White, null);
                }
            }
        }
        for (int i = 0; i < 8 && t >= GrowAt[2]; i++) {
            // Eight plus signs rise through the sprite's height and loop every 1/1.2 seconds,
            // fading in over 0.1 seconds.
            float p = Mathf.PosMod((t - GrowAt[2]) * 1.2f + i / 8f, 1f);
            var at = motion + new Vector2((SpeedFx.Hash(i, 141) - 0.5f) * bounds.Size.X * 1.1f, bounds.Size.Y * 0.3f - p * bounds.Size.Y * 0.9f);
            Plus(pen, at.Floor(), i % 3 == 0 ? 2 : 1, SignatureArt.Mix(_light, Colors.White, 0.4f) with { A = Mathf.Sin(Mathf.Pi * p) * Mathf.Clamp((t - GrowAt[2]) / 0.1f, 0f, 1f) });
        }
    }

    /// <summary>Four moonlight shafts slanting from the top edge, drifting sideways.</summary>
    static void Shafts(PixelPen pen, Vector2 moon, int unit, int depth, float t) {
        for (int i = 0; i < 4; i++) {
            // Shafts are spaced 9 units apart around the moon and swing 2 units with time; the
            // later ones are wider and slant further.
            float x = moon.X + (i - 1.5f) * 9 * unit + 2 * unit * Mathf.Sin(t * 1.3f + i);
            var wide = (4 + 2 * i) * unit;
            var pad = (14 + 6 * i) * unit;
            pen.Polygon(new[] { new Vector2(x, 0), new Vector2(x + wide * 0.5f, 0), new Vector2(x + pad + wide * 1.5f, depth), new Vector2(x + pad, depth) },
                MoonLight with { A = CloseFrom + 0.03f * Mathf.Sin(t * 2f + i * 1.7f) });
        }
    }

    void Glow(PixelPen pen, Vector2 at, float size, float beat, float strength, float t) {
        // Beats swell the whole glow by up to 35%.
        float swell = 1f + 0.35f * beat;
        pen.Disc(at.Floor(), size * 2.1f * swell, _glow with { A = 0.12f * strength });
        pen.Disc(at.Floor(), size * 1.45f * swell, _glow with { A = 0.2f * strength });
        for (int i = 0; i < 10; i++) {
            // Ten rays rotate slowly and alternate between long and short.
            float a = t * 0.6f + Mathf.Tau * i / 10;
            float size2 = size * (i % 2 == 0 ? 1.6f : 1.2f) * swell;
            pen.Line(at.Floor(), (at.Floor() + Vector2.FromAngle(a) * size2).Floor(), _light with { A = (0.08f + 0.4f * beat) * strength }, 1);
        }
        pen.Disc(at.Floor(), size * 0.95f * swell, _light with { A = 0.25f * strength + 0.2f * beat });
    }

    void RingOut(CanvasItem c, Vector2 core, float t, float from, float span) {
        float k = (t - from) / span;
        if (k >= 0f && k < 1f) {
            // Maps progress k from 0 up to 1 onto frames 12 through 19; outside that window
            // nothing is drawn.
            _glitter.Draw(c, RingFrom + (int)(k * RingFrames), core.Floor(), 48, false, 0, 96);
        }
    }

    static Vector2 RacerAt(float t) {
        float local = t - StageFrom;
        float exit = SignatureArt.EaseIn((t - ExitFrom) / 0.4f);
        // Holds at HomeX on the lane with a two-pixel bob, and as the eased exit term reaches 1 it
        // moves 330 pixels right and 40 up.
        return new Vector2(HomeX + 330f * exit, Lane + Mathf.Round(2f * Mathf.Sin(local * 3.2f)) - 40f * exit);
    }

    /// <summary>
    /// Turns at the look's spin rate, with a quadratic speed-up after 2.75 seconds.
    /// </summary>
    float Spin(float t) => _look.Spin * (t - StageFrom) + 16f * Mathf.Pow(Math.Max(0f, t - 2.75f), 2f);

    public override void PaintStage(CanvasItem c, float t) {
        var o = _o2;
        Vector2 At(float x, float y) => new Vector2(o.X + x, o.Y + y).Floor();
        var pen = CutawayScene.Pen(c);
        float local = t - StageFrom;
        c.DrawTexture(_water2!, Vector2.Zero);
        Shafts(pen, At(64f, 0f), 2, _height2, t);
        for (int i = 0; i < 30; i++) {
            // Surface glints drift both ways while the whole set slides left at 15% of Pace.
            float x = Mathf.PosMod(SpeedFx.Hash(i, 151) * _width2 + local * 20f * (i % 2 == 0 ? 1 : -1) - local * Pace * 0.15f, _width2);
            pen.Box(new Rect2(Mathf.Floor(x), o.Y + Mathf.Floor(SpeedFx.Hash(i, 152) * 6), 2 + (int)(SpeedFx.Hash(i, 153) * 6), 1), SurfaceLit with { A = 0.5f });
        }
        // The far reef scrolls at 35% of the near layer's speed for parallax.
        Tile(c, _far2!, o.Y + FarTop, local * Pace * 0.35f);
        _motes2.Draw(c, local, Vector2.Zero);
        var tail = At(LeadX + 3 * Mathf.Sin(local * 2.2f), 62f);
        float beat = Beat(t, StageBeats);
        // For each row the second value ends at the tail's x and pulls back 1/0.22 pixels per row
        // beyond three rows off the tail row, which keeps the wake in a wedge behind the leader.
        _wake2.Draw(c, local, Vector2.Zero, -1, y => (-1000f, tail.X - Math.Max(0f, (Math.Abs(y - tail.Y) - 3f) / 0.22f)));
        for (int i = 0; i < 20; i++) {
            float p = Mathf.PosMod(local * 0.9f + i / 20f, 1f), d = p * 260f;
            var at = tail + new Vector2(-d, d * 0.2f * Mathf.Sin(i * 2.7f) + 2f * Mathf.Sin(local * 7f + i));
            Bubble(pen, at, p < 0.35f ? 0 : 1, 0.9f);
        }
        for (int i = 0; i < 9; i++) {
            float p = Mathf.PosMod(local * 0.8f + i / 9f, 1f);
            var at = tail + new Vector2(-12f - p * 210f, Mathf.Sin(i * 1.9f) * (4f + p * 26f));
            // Elliptical wake rings grow and fade as they fall behind, alternating their direction
            // argument.
            pen.Ring(at.Floor(), new Vector2(3f + p * 7f, 2f + p * 4f), BubbleC with { A = 0.45f * (1f - p) }, 1, i % 2 == 0 ? -1 : 1);
        }
        Leader(pen, tail, 1f, t, 0.4f + 0.6f * beat);
        var motion = At(0f, 0f) + RacerAt(t);
        if (t >= Spotted) {
            // The chaser eases from 46 pixels left of the layout origin to 58 pixels right over
            // 0.45 seconds, starting 0.1 seconds after Spotted.
            var chaserAt = At(0f, 0f) + new Vector2(-46f + 104f * SignatureArt.EaseOut((t - Spotted - 0.1f) / 0.45f), Lane + 6f + Mathf.Round(2f * Mathf.Sin(local * 3f + 1f)));
            Chaser(pen, chaserAt, t);
        }

        // From 2.05, which is Spotted + 0.1, three escort fish rise from below, each 0.08 seconds
        // behind the last, and settle into an orbit 44 by 24 pixels around the racer.
        for (int i = 0; i < 3 && t >= 2.05f; i++) {
            float at = SignatureArt.EaseOut((t - Spotted - 0.1f - 0.08f * i) / 0.5f);
            float a = local * 2.4f + i * Mathf.Tau / 3;
            var goal = motion + new Vector2(Mathf.Cos(a) * 44f, Mathf.Sin(a) * 24f);
            var nose0 = At(-20f, 150 - i * 30);
            var pos = nose0.Lerp(goal, at);
            var way = at >= 1f ? new Vector2(-Mathf.Sin(a), Mathf.Cos(a) * 0.55f).Normalized()
                : (goal - nose0).Normalized().Lerp(new Vector2(-Mathf.Sin(a), Mathf.Cos(a) * 0.55f).Normalized(), at);
            // Escorts fade out over 0.25 seconds, starting 0.1 seconds into the exit.
            float flash = 1f - Mathf.Clamp((t - ExitFrom - 0.1f) / 0.25f, 0f, 1f);
            if (flash > 0f) {
                Fish(pen, pos, way.Normalized(), 12f, i % 2, t, 5 + i, flash);
            }
        }

        int step = SignatureArt.Step(t, _look.Fps);
        var bounds = Sprite.Bounds(step);
        var core = motion - _core[Mathf.PosMod(step, Sprite.Count)];
        var head = core.Floor();
        float sheetSpin = Spin(t);
        Glow(pen, motion, bounds.Size.X * 0.42f, beat, 1f, t);
        foreach (float b in StageBeats) {
            RingOut(c, motion, t, b, 0.36f);
        }
        float moving = Mathf.Clamp((t - ExitFrom) / 0.4f, 0f, 1f);
        // Four trailing ghosts sampled 35 ms apart, drawn oldest first with alpha from 1/9 to 4/9,
        // appear only once the exit has begun.
        for (int ghost = 4; ghost >= 1 && moving > 0f; ghost--) {
            var older = At(0f, 0f) + RacerAt(t - ghost * 0.035f);
            Sprite.DrawTurned(c, step, (older - _core[Mathf.PosMod(step, Sprite.Count)]).Floor(), _light with { A = (5 - ghost) / 9f }, Spin(t - ghost * 0.035f), older.Floor(), true);
        }
        // Each DrawTurned call turns about motion, the core point, so the spin stays centred on
        // the core.
        Sprite.DrawTurned(c, step, head, Colors.White, sheetSpin, motion.Floor());
        _coreOnly.DrawTurned(c, step, head, SignatureArt.Mix(_glow, Colors.White, 0.45f) with { A = CutawayScene.Bright(0.75f) * beat }, sheetSpin, motion.Floor(), true);
        // Beats above 0.6 add a whole-sprite flash that scales up to full at beat 1.
        if (beat > 0.6f) {
            Sprite.DrawTurned(c, step, head, _light with { A = CutawayScene.Bright(0.3f) * (beat - 0.6f) / 0.4f }, sheetSpin, motion.Floor(), true);
        }
        for (int i = 0; i < 10; i++) {
            float p = Mathf.PosMod(local * 0.9f + i / 10f, 1f);
            var at = motion + new Vector2((SpeedFx.Hash(i, 161) - 0.5f) * bounds.Size.X * 1.2f, bounds.Size.Y * 0.3f - p * bounds.Size.Y * 1.1f);
            // The plus signs fade out as the exit progresses.
            Plus(pen, at.Floor(), i % 3 == 0 ? 2 : 1, SignatureArt.Mix(_light, Colors.White, 0.4f) with { A = Mathf.Sin(Mathf.Pi * p) * (1f - moving) });
        }
        foreach (float b in StageBeats) {
            float k = (t - b) / 0.42f;
            if (k >= 0f && k < 1f) {
                _glitter.Draw(c, (int)(k * 6f), (motion + new Vector2(0, -bounds.Size.Y * 0.55f)).Floor(), 48, false, 0, 96);
            }
        }
        for (int i = 0; i < 14 && moving > 0f; i++) {
            float p = Mathf.PosMod(local * 2.2f + i / 14f, 1f);
            var at = motion + new Vector2(-bounds.Size.X * 0.4f - p * 80f, (SpeedFx.Hash(i, 171) - 0.5f) * bounds.Size.Y * 0.8f + p * 14f);
            Bubble(pen, at, i % 3 == 0 ? 1 : 0, moving * (1f - p));
        }
        // The near reef is drawn last so it passes in front of everything at full Pace.
        Tile(c, _near2!, o.Y + NearTop - 34, local * Pace);
    }

    void Chaser(PixelPen pen, Vector2 mid, float t) {
        float beat = Mathf.Sin(t * 11f) * 4f;
        void Shape(Vector2 shift, Color color) {
            Vector2 Q(float a, float k) => (mid + new Vector2(a, k) + shift).Floor();
            pen.Oval(Q(0, 0), new Vector2(22f, 14f), color);
            pen.Polygon(new[] { Q(-18, -4), Q(-34, -16f + beat), Q(-28, beat * 0.4f), Q(-34, 14f + beat), Q(-18, 4) }, color);
            pen.Polygon(new[] { Q(-6, -12), Q(10, -13), Q(-12, -22) }, color);
        }
        // Same layering as Leader: rim, glow and then body, with the glow always on here.
        Shape(new Vector2(0, -1), RivalRim);
        Shape(new Vector2(1, 0), _glow with { A = 0.75f });
        Shape(Vector2.Zero, Rival);
        // The eye lights up over 0.12 seconds from Spotted, mixing from the body colour toward
        // _light and white.
        float lit = Mathf.Clamp((t - Spotted) / 0.12f, 0f, 1f);
        var eye = (mid + new Vector2(11, -5)).Floor();
        pen.Disc(eye + new Vector2(2f, 2f), 5f, _glow with { A = 0.3f * lit });
        pen.Box(new Rect2(eye, new Vector2(4, 4)), SignatureArt.Mix(Rival, _light, lit));
        pen.Box(new Rect2(eye + new Vector2(2, 1), new Vector2(2, 2)), SignatureArt.Mix(Rival, Colors.White, lit));
    }

    /// <summary>
    /// A short screen flash from Wash until 0.61.
    /// </summary>
    public override float Flash(float t) => t >= Wash && t < 0.61f ? CutawayScene.Bright(0.3f) : 0f;
    /// <summary>Ordered 4x4 dither thresholds, sixteen levels over the sixteen cells.</summary>
    static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };
    /// <summary>
    /// True when k × 16 beats the cell's threshold: k 0.5 gives 8, which fills the seven cells with
    /// thresholds 0 to 7.
    /// </summary>
    static bool Dither(int x, int y, float k) => k * 16f > Bayer[(y & 3) * 4 + (x & 3)];
}
