/*
 * Plays a two-part cutaway: PaintClose draws a close-up where a rival charges along a gate-lined
 * path, strikes the racer and spins off dazed, and PaintStage draws a wider grass stage where a
 * pain mark hops from the racer's back to its head before it wonders and yawns. Load must succeed
 * first; it picks the species entry and scans the sprite for eye patches and, for the shelled
 * kind, shell colours. Bake then sizes both views and pre-renders their backdrops into textures,
 * which the paint methods draw beneath the figures. Cues and both paint methods share the same
 * beat constants, so sound and picture stay in step.
 */
using System;
using System.Collections.Generic;
using Godot;
using static TorsaTec.Game.SignatureArt;

namespace TorsaTec.Game;

/// <summary>
/// Cutaway for a racer that doesn't feel pain: in close-up a rival charges into it and bounces off dazed,
/// while on the stage the pain only creeps up to its head a second later, then it wonders and yawns.
/// </summary>
public sealed class DoesntFeelPainScene : CutawayScene
{
    // Shared beats (seconds).
    private const float Charge = 0.20f, Hit = 0.36f, Blink = 0.62f;
    // Open-air path in the CLOSE frames.
    private const float Beam1 = 12;
    /// <summary>
    /// Close-frame backdrop rows in art units: the gate beam band ends at row Beam1 and the leafy
    /// band at Path1, with gravel below (see BakeGates).
    /// </summary>
    private const float Path1 = 58;
    /// <summary>
    /// In the close-up the racer's feet sit on row Lane1, start at HomeX1 and drift right by Amble1
    /// units per second.
    /// </summary>
    private const float Lane1 = 80, HomeX1 = 72, Amble1 = 20;
    // Tall-grass stage.
    private const float Beam = 14, PathTop = 92, FarLane = 104, Lane = 118, NearLane = 128, StartX = 104, Amble = 20;
    /// <summary>
    /// Stage timeline in seconds: the pain mark travels from Crawl to Arrive, the racer is flipped
    /// from Turn until Back, the amnesia puff starts at Wonder and the yawn just after Back.
    /// </summary>
    private const float Crawl = 1.20f, Arrive = 2.36f, Turn = 2.52f, Wonder = 2.60f, Back = 3.00f, FullSeconds = 3.4f;
    // Sheet cells.
    private const int Bang = 3, SmallBang = 4, Star = 21, Pain = 27, Birds = 6, Wondering = 6;
    /// <summary>
    /// Effect sheets are loaded by name; Load returns false if any of them has no Sheet.
    /// </summary>
    private static readonly MoveSheet StrikeSheet = new("PRAS-Strike");
    private static readonly MoveSheet StatusSheet = new("PRAS-Status");
    private static readonly MoveSheet AmnesiaSheet = new("PRAS-Amnesia");
    private static readonly MoveSheet YawnSheet = new("PRAS-Yawn");
    /// <summary>
    /// Per-species settings keyed by Species: texel size, animation rate and whether the sprite
    /// carries a shell. Any other species makes Load return false.
    /// </summary>
    private static readonly Dictionary<string, Kind> Kinds = new()
    {
        ["slowpoke"] = new Kind(8, 7),
        ["slowbro"] = new Kind(6, 7, true),
    };
    // 4x4 Bayer order.
    private static readonly int[] Dither = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];
    private static readonly Color Verm = Rgb(222, 72, 40), VermLit = Rgb(255, 130, 74), VermDark = Rgb(156, 40, 30);
    private static readonly Color Lacquer = Rgb(34, 26, 28), LacquerLit = Rgb(92, 70, 60);
    private static readonly Color Leaf = Rgb(78, 132, 58), LeafLit = Rgb(176, 214, 96), LeafDark = Rgb(36, 74, 44);
    private static readonly Color Glow = Rgb(255, 246, 190), Cedar = Rgb(98, 66, 46);
    private static readonly Color Gravel = Rgb(176, 160, 132), GravelLit = Rgb(232, 220, 186), GravelDark = Rgb(138, 120, 100);
    private static readonly Color SunOnGravel = Rgb(250, 236, 196);
    private static readonly Color Rival = Rgb(52, 36, 40), Rim = Rgb(255, 226, 150);
    private static readonly Color EyeShine = Rgb(255, 244, 210), Lash = Rgb(40, 24, 28);
    /// <summary>
    /// One array of white eye patches per sprite frame, filled by Load.
    /// </summary>
    private Rect2[][] _eyes = Array.Empty<Rect2[]>();
    /// <summary>
    /// One optional shell box per frame; it stays empty for the plain kind, so BackOf falls back to
    /// a fixed point.
    /// </summary>
    private Rect2?[] _shell = Array.Empty<Rect2?>();

    protected override bool Load()
    {
        if (!Kinds.TryGetValue(Species, out var kind)
            || StrikeSheet.Sheet == null || StatusSheet.Sheet == null || AmnesiaSheet.Sheet == null || YawnSheet.Sheet == null)
            return false;
        _kind = kind;
        // _k scales close-up art units to pixels: texel 8 gives 1, texel 6 gives about 1.33, so
        // the shelled kind is drawn larger.
        _k = 8f / kind.Texel;
        // Painted eyelids use the colour Sprite.Commonest returns.
        _lid = Sprite.Commonest;
        // Both colour scans below read only frame 0, so the pale and shell colour sets come from
        // that frame alone.
        var frame = Sprite.Bounds(0);
        // Eyes are white patches in the front upper part of each frame with a dark (V < 0.3) pixel inside.
        var pale = new HashSet<uint>();
        // Near-white, near-grey pixels (value above 0.93, saturation below 0.08) are collected as
        // packed 24-bit RGB keys.
        for (int y = (int)frame.Position.Y; y < (int)frame.End.Y; y++)
        for (int x = (int)frame.Position.X; x < (int)frame.End.X; x++)
            if (Sprite.ColorAt(0, x, y) is Color p && p.V > 0.93f && p.S < 0.08f)
                pale.Add((uint)(p.R8 << 16 | p.G8 << 8 | p.B8));
        // whites is indexed by frame and may hold null entries, which the loop treats as empty.
        var whites = Sprite.Patches(pale, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y));
        _eyes = new Rect2[Sprite.Count][];
        for (int f = 0; f < Sprite.Count; f++)
        {
            var box = Sprite.Bounds(f);
            var found = new List<Rect2>();
            foreach (var seg in whites[f] ?? Array.Empty<Rect2>())
            {
                var at = seg.GetCenter();
                // Keep only patches centred in the right half and above 70% of the frame height,
                // at least 2x2; e.g. a box 40 tall starting at y 10 rejects centres below y 38.
                if (at.X < box.GetCenter().X || at.Y > box.Position.Y + box.Size.Y * 0.7f || seg.Size.X < 2 || seg.Size.Y < 2) continue;
                bool inside = false;
                // A patch counts as an eye only if some pixel, skipping its first row and column,
                // is dark (value below 0.3).
                for (int y = (int)seg.Position.Y + 1; y < (int)seg.End.Y && !inside; y++)
                for (int x = (int)seg.Position.X + 1; x < (int)seg.End.X && !inside; x++)
                    inside = Sprite.ColorAt(f, x, y) is Color q && q.V < 0.3f;
                if (inside) found.Add(seg);
            }
            _eyes[f] = found.ToArray();
        }
        // Slowbro's shell is made of the colours found almost only in the left part of the sprite.
        if (!kind.Shellder) return true;
        // The split sits at 45% of frame 0's width; each colour's total and left-of-split pixel
        // counts are tallied against it.
        float midX = frame.Position.X + frame.Size.X * 0.45f;
        var dark = new Dictionary<uint, (int n, int left)>();
        for (int y = (int)frame.Position.Y; y < (int)frame.End.Y; y++)
        for (int x = (int)frame.Position.X; x < (int)frame.End.X; x++)
            if (Sprite.ColorAt(0, x, y) is Color c)
            {
                // Same packing as the eye scan, so keys from both scans match.
                var key = (uint)(c.R8 << 16 | c.G8 << 8 | c.B8);
                // A colour seen for the first time starts from (0, 0).
                var cur = dark.GetValueOrDefault(key);
                dark[key] = (cur.n + 1, cur.left + (x < midX ? 1 : 0));
            }
        var shellKeys = new HashSet<uint>();
        // A colour is shell if it has at least eight pixels and 90% or more lie left of the split:
        // 18 of 20 qualifies, 18 of 21 does not (18 < 18.9).
        foreach (var (key, (n, left)) in dark)
            if (n >= 8 && left >= n * 0.9f) shellKeys.Add(key);
        // If no colour qualifies, the split sprites stay null and DrawRacer draws the racer whole,
        // with no shell jitter.
        if (shellKeys.Count > 0)
        {
            // Per-frame shell boxes feed BackOf; the two split sprites let DrawRacer offset the
            // shell apart from the body.
            _shell = Sprite.Find(shellKeys, new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y), true);
            _shellOnly = Sprite.Only(shellKeys);
            _bodyOnly = Sprite.Where((_, _, c) => !shellKeys.Contains(c));
        }
        return true;
    }
    private DoesntFeelPainScene.Kind _kind;
    private Color _lid;
    private BattleSprite? _shellOnly, _bodyOnly;

    /// <summary>
    /// The close view's texel comes from the species entry, so it depends on Load having run.
    /// </summary>
    public override int CloseTexel => _kind.Texel;
    public override Color NameEdge { get; } = Rgb(150, 40, 30);
    public override CutawayCue[] Cues
    {
        get
        {
            var list = new List<CutawayCue>
            {
                CutawayCue.Sound(0f, "DUN_Tile_Step", 0.25f), CutawayCue.Sound(0.04f, "DUN_Mist", 0.15f),
                CutawayCue.Sound(Charge, "DUN_Feint", 0.35f), CutawayCue.Sound(Hit, "DUN_Hit_Neutral", 0.75f),
                CutawayCue.Sound(0.37f, "DUN_Punch", 0.5f),
                CutawayCue.Sound(0.44f, "DUN_Bounced", 0.4f),
                CutawayCue.Sound(0.56f, "DUN_Confused", 0.35f),
                CutawayCue.Sound(1.09f, "DUN_Tile_Step", 0.25f),
                CutawayCue.Sound(1.15f, "DUN_Tailwind", 0.25f),
                CutawayCue.Sound(1.85f, "DUN_Stat_Up", 0.4f),
                CutawayCue.Sound(Arrive, "DUN_Hit_Neutral", 0.6f), CutawayCue.Cry(Arrive + 0.06f, 0.75f),
                CutawayCue.Sound(Wonder, "DUN_Miss", 0.35f), CutawayCue.Sound(Back + 0.02f, "DUN_Rest", 0.30f),
            };
            // The shelled kind adds a harden sound just after the hit and a rage sound during the
            // crawl.
            if (_kind.Shellder)
            {
                list.Add(CutawayCue.Sound(Hit + 0.02f, "DUN_Harden", 0.5f));
                list.Add(CutawayCue.Sound(1.3f, "DUN_Rage", 0.35f));
            }
            // The appended shell cues are out of time order, so the list is sorted before it is
            // returned; it is rebuilt on every read.
            list.Sort(static (a, b) => a.At.CompareTo(b.At));
            return list.ToArray();
        }
    }

    /// <summary>
    /// C maps art units to close-up pixels via _k; the two-argument form also adds the origin _c0.
    /// </summary>
    private float C(float x) => x * _k;
    private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    /// <summary>
    /// Must follow Load, since C uses _k. Each backdrop is baked larger than its view: 2 pixels per
    /// axis for the close-up, 4 for the stage.
    /// </summary>
    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // _c0 centres a 160x90-unit scene: with _v1 = 200x120 and _k = 1 it gives ((202-160)/2,
        // (122-90)/2) = (21, 16).
        _c0 = new Vector2(Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160))) / 2f),
            Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(90))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;
        // The close backdrop uses scale C(1) and gates every 14 units; the stage uses scale 1 and
        // gates every 11. Different seeds vary the leaf and gravel noise.
        _back1 = BakeGates(_v1.X + 2, _v1.Y + 2, C(1), _c0, Beam1, Path1, Beam, 51);
        _back2 = BakeGates(_width2, _height2, 1, _o2, Beam, PathTop, 11, 52);
    }
    private Vector2I _v1, _o2;
    private Vector2 _c0;
    private int _width2, _height2;
    private float _k;
    private ImageTexture? _back1, _back2;

    /// <summary>
    /// Renders a backdrop in three bands by art-space row v: the gate beam above beam, pillars and
    /// foliage down to path, gravel below. u and v undo the offset o and scale s, so one layout
    /// fits any pixel size, and gates repeat every gap units along u.
    /// </summary>
    private static ImageTexture BakeGates(int width, int height, float s, Vector2 o, float beam, float path, float gap, int seed)
    {
        var bake = new SignatureArt.Bake(width, height);
        // Pillars fill about three quarters of each gap: gap 14 gives round(10.36) = 10, gap 11
        // gives round(8.14) = 8.
        float pillar = Mathf.Round(gap * 0.74f);
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            float u = (x - o.X) / s, v = (y - o.Y) / s;
            // at is the position within the current gate period, from 0 up to gap.
            float at = Mathf.PosMod(u, gap);
            Color color;
            if (v < beam)
            {
                // g is the height above the beam's lower edge: a red beam runs from 1 to 4.5, a
                // lacquer crossbeam from 6 to 9.5 (its first unit lit), short lacquer stubs from
                // 9.5 to 11, and a dark sky above 11.
                float g = beam - v;
                color = Rgb(70, 30, 26);
                if (g >= 1 && g < 4.5f && at < pillar)
                    color = at < 1 ? VermLit : at > pillar - 1.2f ? VermDark : Verm;
                else if (g >= 6 && g < 9.5f && (at < pillar + 1 || at > gap - 1))
                    color = g < 7 ? LacquerLit : Lacquer;
                else if (g is >= 9.5f and < 11f && at > pillar - 1 && at < pillar + 2)
                    color = Lacquer;
                else if (g >= 11) color = Rgb(44, 22, 22);
            }
            else if (v < path)
            {
                // g counts up from the path row; the lowest 5 units of each pillar form a lacquer
                // foot with a lit top edge, and the rest is red with lit and dark edges.
                float g = path - v;
                if (at < pillar)
                    color = g < 5 ? g > 4.2f ? LacquerLit : Lacquer : at < 1 ? VermLit : at > pillar - 1.2f ? VermDark : Verm;
                else
                {
                    // Leaf grain hashes 2x2-unit cells; a cedar trunk appears only in gates whose
                    // hash exceeds 0.55, in the middle 44% of the opening and more than 10 units
                    // above the path.
                    float grain = SpeedFx.Hash((int)(u / 2) + seed, (int)(v / 2));
                    float across = (at - pillar) / (gap - pillar);
                    color = SpeedFx.Hash((int)(u / gap) + seed * 3, 7) > 0.55f && Mathf.Abs(across - 0.5f) < 0.22f && v < path - 10 ? Cedar
                        : grain > 0.78f ? LeafLit : grain < 0.22f ? LeafDark : Leaf;
                    // Within 16 units above the path an ordered-dither glow thickens toward the
                    // ground: at g = 4, (12/16)*14 = 10.5 lights Bayer slots 0 to 10, eleven of
                    // sixteen pixels.
                    if (g < 16 && (16 - g) / 16 * Beam > Dither[(y & 3) * 4 + (x & 3)])
                        color = SignatureArt.Mix(color, Glow, 0.55f);
                    // The outer 15% on each side of an opening is darkened against the pillars.
                    if (across < 0.15f || across > 0.85f) color = SignatureArt.Mix(color, LeafDark, 0.4f);
                }
            }
            else
            {
                float g = v - path;
                // Below the path, rung skews the gate period half a unit per unit of depth, so
                // strips under the openings slant, widening by 0.06 units per unit of depth.
                float rung = Mathf.PosMod(u + g * 0.5f, gap) - pillar;
                float rungWidth = g * 0.06f;
                bool post = rung > -rungWidth && rung < gap - pillar + rungWidth;
                // Light fades linearly over 34 units of depth: at g = 17 pool is 0.5 and lights 8
                // of 16 dither slots.
                float pool = post ? Mathf.Clamp(1 - g / 34, 0, 1) : 0;
                float grit = SpeedFx.Hash((int)(u * 1.3f) + seed, (int)(v * 1.3f));
                color = grit > 0.82f ? GravelLit : grit < 0.30f ? GravelDark : Gravel;
                if (pool * 16 > Dither[(y & 3) * 4 + (x & 3)])
                    color = grit > 0.7f ? Glow : SunOnGravel;
                // The first Crawl (1.2) units under the path form a dark edge line; up to 3 units,
                // unlit strips get a dim shadow.
                if (g < Crawl) color = Lacquer;
                else if (g < 3 && !post) color = SignatureArt.Mix(GravelDark, Lacquer, 0.45f);
            }
            bake.Put(x, y, color);
        }
        return bake.Texture();
    }

    // ---------- Painting -----------------------------------------------------

    private static void SideRival(PixelPen pen, Vector2 feet, float s, int step, float spin = 0, bool sat = false)
    {
        // Draws the rival twice, first shifted one pixel right and up in Rim, then in Rival on
        // top, so a lit edge shows. Points are local to the hip, rotated by spin and scaled by s;
        // odd and even steps swap limb poses, and sat lowers the hip from 12 to 5 units above the
        // feet.
        bool act = step % 2 == 0;
        var hip = feet + new Vector2(0, (sat ? -5 : -12) * s);
        // Stroke widths are at least one pixel at any scale.
        int mid = Math.Max(1, (int)Mathf.Round(FullSeconds * s));
        int thin = Math.Max(1, (int)Mathf.Round(2.4f * s));
        foreach (var (shift, c) in new[] { (new Vector2(1, -1), Rim), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y)
            {
                var o = hip + shift;
                var v = new Vector2(x, y);
                v = o + v.Rotated(spin) * s;
                // Points snap down to the pixel grid.
                return v.Floor();
            }
            if (sat)
            {
                pen.Line(P(0, 0), P(Beam1, 3), c, mid);
                pen.Line(P(2, 0), P(Beam, 1), c, mid);
            }
            else
            {
                pen.Line(P(-2, 0), P(act ? -8 : 5, 10), c, mid);
                pen.Line(P(2, 0), P(act ? 7 : -5, 10), c, mid);
            }
            pen.Line(P(-8, -5), P(-15, sat ? -2 : act ? -11 : -8), c, mid);
            pen.Oval(P(0, -7), new Vector2(10, 9) * s, c);
            pen.Oval(P(5, -15), new Vector2(6, 6) * s, c);
            pen.Disc(P(8, -22), 7 * s, c);
            pen.Polygon(new[] { P(2, -26), P(-3, -35), P(7, -28) }, c);
            pen.Polygon(new[] { P(13, -25), P(20, -21), P(13, -18) }, c);
            pen.Line(P(6, -12), sat ? P(10, -2) : P(act ? 13 : 10, act ? -8 : -4), c, thin);
        }
        // The final dot uses the same rotation but is drawn once, after both passes.
        var mouth = hip + new Vector2(11, -23).Rotated(spin) * s;
        pen.Dot(mouth.Floor(), EyeShine, Math.Max(1, (int)Mathf.Round(s * Crawl)));
    }

    // Three motes circle around a head.
    private static void Dazed(CanvasItem c, Vector2 top, float t, float r)
    {
        // Three motes 120 degrees apart orbit at 5 radians per second on an ellipse flattened to
        // 35% height; each cycles status cells 6 to 8 at 8 steps per second, offset by its index.
        const int Hz = 8;
        for (int i = 0; i < 3; i++)
        {
            float angle = t * 5 + i * (Mathf.Pi * 2 / 3);
            var at = top + new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r * 0.35f);
            StatusSheet.Draw(c, 6 + Mathf.PosMod(SignatureArt.Step(t, Hz) + i, 3), at.Floor());
        }
    }

    /// <summary>
    /// Returns the draw position that puts the frame's horizontal centre and bottom edge on feet;
    /// when flipped the centre is mirrored first, e.g. centre x 20 in a 64-wide sprite becomes 43.
    /// </summary>
    private Vector2 At(int frame, Vector2 feet, bool left = false)
    {
        var box = Sprite.Bounds(frame);
        float cx = left ? Sprite.Size.X - 1 - box.GetCenter().X : box.GetCenter().X;
        return (feet - new Vector2(cx, box.End.Y)).Floor();
    }

    /// <summary>
    /// Draws a translucent rim outline one pixel back and up, then the racer; with a shake and
    /// split sprites the body and shell draw apart so only the shell jitters. flash adds a white
    /// shell outline, and lids from 0 to 1 lowers painted eyelids over each eye patch.
    /// </summary>
    private void DrawRacer(CanvasItem c, PixelPen pen, int frame, Vector2 feet, bool left, float lids, Vector2 shake, float flash)
    {
        var at = At(frame, feet, left);
        Sprite.Draw(c, frame, at + new Vector2(left ? -1 : 1, -1), Rim with { A = 0.55f }, outline: true, flip: left);
        if (_shellOnly != null && _bodyOnly != null && shake != Vector2.Zero)
        {
            _bodyOnly.Draw(c, frame, at, flip: left);
            _shellOnly.Draw(c, frame, at + shake, flip: left);
        }
        else Sprite.Draw(c, frame, at, flip: left);
        if (flash > 0 && _shellOnly != null)
            _shellOnly.Draw(c, frame, at + shake, Colors.White with { A = Bright(flash) }, outline: true, flip: left);
        if (lids <= 0) return;
        // PosMod wraps frame numbers beyond the frame count.
        foreach (var eye in _eyes[Mathf.PosMod(frame, _eyes.Length)])
        {
            // Flipped sprites mirror the eye's x across the sprite width.
            var x = left ? Sprite.Size.X - eye.End.X - 1 : eye.Position.X;
            // The lid height scales with the eye height plus one: a 4-tall eye at lids 0.6 gets
            // round(3.0) = 3 rows.
            int drop = (int)Mathf.Round((eye.Size.Y + 1) * lids);
            if (drop <= 0) continue;
            var cover = new Rect2(at + new Vector2(x, eye.Position.Y), new Vector2(eye.Size.X + 1, drop));
            pen.Box(cover, _lid);
            // The lid's bottom row is a dark lash line.
            pen.Box(new Rect2(cover.Position.X, cover.End.Y - 1, cover.Size.X, 1), Lash);
        }
    }

    /// <summary>
    /// Returns a back point: this frame's shell box centre when one exists, otherwise 4 units in
    /// from the frame's left edge at 55% height, mirrored when flipped.
    /// </summary>
    private Vector2 BackOf(int frame, Vector2 feet, bool left = false)
    {
        var box = Sprite.Bounds(frame);
        var shell = _shell.Length > 0 ? _shell[Mathf.PosMod(frame, _shell.Length)] : null;
        var o = shell?.GetCenter() ?? new Vector2(box.Position.X + 4, box.Position.Y + box.Size.Y * 0.55f);
        if (left) o.X = Sprite.Size.X - 1 - o.X;
        return At(frame, feet, left) + o;
    }

    /// <summary>
    /// Merges all eye patches into one box and aims 6 units above it at its centre, but no higher
    /// than 2 below the frame top; without eyes it uses a point a quarter in from the right edge, 3
    /// below the top.
    /// </summary>
    private Vector2 HeadOf(int frame, Vector2 feet, bool left = false)
    {
        var box = Sprite.Bounds(frame);
        var eyes = _eyes[Mathf.PosMod(frame, _eyes.Length)];
        Vector2 o;
        if (eyes.Length > 0)
        {
            var all = eyes[0];
            foreach (var eye in eyes) all = all.Merge(eye);
            o = new Vector2(all.GetCenter().X, Math.Max(box.Position.Y + 2, all.Position.Y - 6));
        }
        else o = new Vector2(box.End.X - box.Size.X * 0.25f, box.Position.Y + 3);
        if (left) o.X = Sprite.Size.X - 1 - o.X;
        return At(frame, feet, left) + o;
    }

    // ---------- Close-up -----------------------------------------------------

    public override Vector2I CloseView(float t)
    {
        float contact = t - Hit;
        // For 0.12 s after Hit the offset alternates sign 30 times a second around the (1, 1) rest
        // position, passed through Jolt.
        return contact is >= 0 and < 0.12f ? new Vector2I(1 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 2 : -2) / 2, 1 + Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? -1 : 1)) : new Vector2I(1, 1);
    }

    /// <summary>
    /// Before Charge only the racer ambles; from Charge the rival rushes in from off-left with
    /// after-images, reaching 15 units short of mouth at Hit, then arcs up to 26 units high over
    /// 0.45 s while turning once, and sits dazed.
    /// </summary>
    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        c.DrawTexture(_back1, Vector2.Zero);
        int width = _v1.X + 2;
        int frame = SignatureArt.Step(t, _kind.Fps);
        var feet = C(HomeX1 + Amble1 * t, Lane1).Floor();
        var box = Sprite.Bounds(frame);
        var at = At(frame, feet);
        // mouth is 2 pixels inside the frame's left edge at 60% height, the point the rival
        // strikes and where the burst is drawn.
        var mouth = new Vector2(at.X + box.Position.X + 2, at.Y + box.Position.Y + box.Size.Y * 0.6f);
        float contact = t - Hit;
        float spin = 0;
        Vector2 head;
        if (contact < 0)
        {
            // reach runs 0 to 1 between Charge and Hit; t = 0.28 gives 0.5, halfway from -C(50).
            float reach = Mathf.Clamp((t - Charge) / (Hit - Charge), 0, 1);
            head = new Vector2(Mathf.Lerp(-C(50), mouth.X - C(15), reach), feet.Y + C(1));
        }
        else
        {
            float flight = Mathf.Clamp(contact / 0.45f, 0, 1);
            // The landing point is kept at least C(4) from the left edge.
            float end = Mathf.Max(C(4), mouth.X - C(40));
            head = new Vector2(Mathf.Lerp(mouth.X - C(15), end, SignatureArt.EaseOut(flight)),
                feet.Y + C(3) - C(26) * Mathf.Sin(Mathf.Pi * flight));
            // spin reaches -2π, one full turn, as flight completes.
            spin = -Mathf.Pi * 2 * SignatureArt.EaseOut(flight);
        }
        if (t >= Charge - 0.02f)
        {
            // Three after-images while charging in.
            if (contact < 0)
                for (int i = 3; i >= 1; i--) SideRival(pen, head - new Vector2(C(10) * i, 0), C(1.15f), SignatureArt.Step(t, Beam));
            // From contact 0.45 the rival sits unrotated in pose 0; dazed motes start after 0.1 s.
            bool sat = contact >= 0.45f;
            SideRival(pen, head, C(1.15f), sat ? 0 : SignatureArt.Step(t, Beam), sat ? 0 : spin, sat);
            if (contact > 0.1f) Dazed(c, head + new Vector2(C(6), sat ? -C(38) : -C(46)), t, C(9));
        }
        // The shell flash peaks at contact 0.03 and fades to zero 0.08 s either side; contact 0.07
        // gives 0.5.
        float flashAmount = _kind.Shellder ? Mathf.Clamp(1 - Mathf.Abs(contact - 0.03f) / 0.08f, 0, 1) : 0;
        var shake = _kind.Shellder && contact > 0.06f
            ? new Vector2(SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1, SignatureArt.Step(t, 16) % 3 == 0 ? -1 : 0)
            : Vector2.Zero;
        // The lids close fully at Blink + 0.18 = 0.80 s and open 0.18 s either side.
        float lid = Mathf.Clamp(1 - Mathf.Abs(t - Blink - 0.18f) / 0.18f, 0, 1);
        DrawRacer(c, pen, frame, feet, false, lid, shake, flashAmount);
        // A star blinks at 3 Hz near the shell between contact 0.06 and 0.5.
        if (_kind.Shellder && contact > 0.06f && contact < 0.5f && SignatureArt.Step(t, 6) % 2 == 0)
            StrikeSheet.Draw(c, DoesntFeelPainScene.Star, (BackOf(frame, feet) + new Vector2(-C(6), -C(8))).Floor());
        // Burst cell 3 shows for the first 0.1 s, then cell 4 fades over the next 0.1 s.
        if (contact is >= 0 and < 0.2f)
            StrikeSheet.Draw(c, contact < 0.1f ? 3 : 4, mouth.Floor(), modulate: Colors.White with { A = Bright(1 - Mathf.Max(0, contact - 0.1f) / 0.1f) });
        // Fourteen glow motes drift right at 1 to 3 times C(4) per second with a gentle bob,
        // wrapping at the view width; hashes fix each mote's start and row.
        for (int i = 0; i < 14; i++)
        {
            float dx = Mathf.PosMod(SpeedFx.Hash(i, 3) * width + t * C(4) * (1 + i % 3), width);
            float dy = C(0, 20 + 60 * SpeedFx.Hash(i, 9)).Y + Mathf.Sin(t * 1.5f + i) * C(3);
            pen.Dot(new Vector2(Mathf.Floor(dx), Mathf.Floor(dy)), Glow with { A = 0.7f }, Math.Max(1, (int)Mathf.Round(C(0.8f))));
        }
    }

    // ---------- Battler grid (cropped) ---------------------------------------

    public override Vector2I StageView(float t)
    {
        float impact = t - Arrive;
        // The stage shakes sideways for 0.08 s from Arrive.
        return impact is >= 0 and < 0.08f ? new Vector2I(Jolt(SignatureArt.Step(t, 30) % 2 == 0 ? 1 : -1), 0) : Vector2I.Zero;
    }

    /// <summary>
    /// Slides the card in from off-left over 0.5 s after CardFrom and out over 0.3 s after
    /// ExitFrom; the result is snapped and moved left by half of Width.
    /// </summary>
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        const float Frame = 100, Width = 112;
        float away = -(screen.X + Frame / 2) * (1 - SignatureArt.EaseBoth((t - CardFrom) / 0.5f))
            - (screen.X + Frame / 2) * SignatureArt.EaseIn((t - ExitFrom) / 0.3f);
        return new Vector2(Snap(away) - Width / 2, 0);
    }

    /// <summary>
    /// Paints rivals, the racer, the creeping pain mark, the arrival burst, the amnesia puff, the
    /// yawn and glow motes, in that order, over the baked stage.
    /// </summary>
    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        Vector2 o = _o2;
        c.DrawTexture(_back2, Vector2.Zero);
        int frame1 = SignatureArt.Step(t, Beam1);
        // Two rivals run past.
        for (int i = 0; i < 2; i++)
        {
            // Two rivals run right at 190 px/s from x 150 and 220 in the far and near lanes, their
            // poses offset by one.
            float x = 150 + i * 70 + 190 * (t - StageFrom);
            SideRival(pen, o + new Vector2(x, i == 0 ? FarLane : NearLane), 1, frame1 + i);
        }
        // A rival sits dazed, then slides away.
        var rivalFeet = o + new Vector2(40, 130);
        bool asleep = t > 2.85f;
        // After 2.85 s the seated rival rises and slides right, accelerating: 0.1 s later it has
        // moved 150*0.01*4 = 6 px.
        var rivalAt = asleep ? rivalFeet + new Vector2(150 * (t - 2.85f) * (t - 2.85f) * 4, 0) : rivalFeet;
        SideRival(pen, rivalAt, 1, asleep ? SignatureArt.Step(t, 10) : 0, 0, !asleep);
        if (!asleep) Dazed(c, rivalAt + new Vector2(6, -34), t, 10);
        float contact = t - Arrive;
        bool crawling = t >= Turn && t < Back;
        // At Arrive the racer hops up to 3 px along a half sine lasting 0.16 s.
        float hop = contact is >= 0 and < 0.16f ? 3 * Mathf.Sin(Mathf.Pi * contact / 0.16f) : 0;
        float feetX = StartX + Amble * (t - StageFrom);
        // After Arrive the feet creep from 130.2 at 6 px/s until Back, then resume Amble; t = 2.66
        // gives 130.2 + 6*0.3 = 132.
        if (t > Arrive) feetX = 130.2f + 6 * (Math.Min(t, Back) - Arrive) + Amble * Math.Max(0f, t - Back);
        // The animation freezes on the frame shown at Arrive from Arrive until Back.
        int frame = crawling || (contact >= 0 && t < Back) ? SignatureArt.Step(Arrive, _kind.Fps) : SignatureArt.Step(t, _kind.Fps);
        // at2 is a feet point, not a draw position; DrawRacer and the helpers convert it with At.
        var at2 = (o + new Vector2(feetX, Lane)).Floor() - new Vector2(0, Mathf.Round(hop));
        // flash drives the eyelids: a 0.9 peak at 1.7 s fading over 0.2 s each side, plus 0.7 from
        // 2.42 s to Wonder + 0.04, capped at 1.
        float flash = Mathf.Clamp(1 - MathF.Abs(t - 1.7f) / 0.2f, 0, 1) * 0.9f + (t > 2.42f && t < Wonder + 0.04f ? 0.7f : 0);
        // The shell jitters in alternating thirds of a second before 3 s.
        var shake = _kind.Shellder && t < 3 && SignatureArt.Step(t, 3) % 2 == 0 ? new Vector2(SignatureArt.Step(t, 24) % 2 == 0 ? 1 : -1, SignatureArt.Step(t, 12) % 2 == 0 ? -1 : 0) : Vector2.Zero;
        DrawRacer(c, pen, frame, at2, crawling, Mathf.Min(1, flash), shake, 0);
        if (_kind.Shellder && t < 3 && SignatureArt.Step(t, 3) % 2 == 0 && SignatureArt.Step(t, 6) % 2 == 0)
            StrikeSheet.Draw(c, DoesntFeelPainScene.Star, (BackOf(frame, at2, crawling) + new Vector2(crawling ? 8 : -8, -8)).Floor());
        // The pain creeps from the back to the head in six eased hops.
        if (t >= Crawl && t < Arrive)
        {
            // period runs 0 to 1 from Crawl to Arrive and is cut into six hops, each eased out;
            // period 0.25 is hop 1 at half progress, (1 + EaseOut(0.5)) / 6.
            float period = (t - Crawl) / (Arrive - Crawl);
            float step = (Mathf.Floor(period * 6) + SignatureArt.EaseOut(period * 6 - Mathf.Floor(period * 6))) / 6;
            // The shelled kind starts the mark further back on its shell.
            var start = BackOf(frame, at2) + new Vector2(_kind.Shellder ? 10 : 2, -2);
            var end = HeadOf(frame, at2);
            // Each hop lifts the mark 3 px at its midpoint.
            var cell = start.Lerp(end, step) + new Vector2(0, -3 * Mathf.Sin(Mathf.Pi * (period * 6 - Mathf.Floor(period * 6))));
            StrikeSheet.Draw(c, DoesntFeelPainScene.Pain, cell.Floor());
        }
        if (contact is >= 0 and < 0.24f)
        {
            var above = HeadOf(frame, at2);
            StrikeSheet.Draw(c, contact < 0.12f ? 3 : 4, above.Floor(), modulate: Colors.White with { A = Bright(1 - Mathf.Max(0, contact - 0.12f) / 0.12f) });
            StrikeSheet.Draw(c, DoesntFeelPainScene.Pain, (above + new Vector2(6, -6)).Floor());
        }
        float puff = t - Wonder;
        if (puff >= 0)
        {
            // The amnesia cell advances 18 cells per second, holding at cell 6 after a third of a
            // second, and fades over 0.15 s from 0.1 s after Back.
            int cell = Math.Min(DoesntFeelPainScene.Wondering, (int)(puff * DoesntFeelPainScene.Wondering * 3));
            AmnesiaSheet.Draw(c, cell, (HeadOf(frame, at2, crawling) + new Vector2(crawling ? -6 : 6, -16)).Floor(), modulate: Colors.White with { A = 1 - Mathf.Clamp((t - Back - 0.1f) / 0.15f, 0, 1) });
        }
        float snore = t - Back - 0.05f;
        if (snore is >= 0 and < 0.35f)
        {
            // The yawn starts 6 px past the frame's right edge at 45% height, from the unflipped
            // position.
            var tail = At(frame, at2) + new Vector2(Sprite.Bounds(frame).End.X + 6,
                Sprite.Bounds(frame).Position.Y + Sprite.Bounds(frame).Size.Y * 0.45f);
            // Yawn cells 0 to 3 play at 12 per second while drifting up-right and fading over 0.35
            // s.
            YawnSheet.Draw(c, Math.Min(3, (int)(snore * 12)), (tail + new Vector2(snore * 20, -snore * 16)).Floor(), modulate: Colors.White with { A = 1 - snore / 0.35f });
        }
        // Twenty-two one-pixel glow motes drift across the stage width, wrapping like the
        // close-up's.
        for (int i = 0; i < 22; i++)
        {
            float dx = Mathf.PosMod(SpeedFx.Hash(i, 5) * _width2 + t * 3 * (1 + i % 3), _width2);
            float dy = o.Y + 20 + 110 * SpeedFx.Hash(i, 11) + Mathf.Sin(t * 1.3f + i) * 3;
            pen.Dot(new Vector2(Mathf.Floor(dx), Mathf.Floor(dy)), Glow with { A = 0.7f }, 1);
        }
    }

    /// <summary>
    /// Texel sets the close-up scale and CloseTexel, Fps the animation rate, and Shellder turns on
    /// the shell scan, cues and effects.
    /// </summary>
    private sealed record Kind(int Texel, float Fps, bool Shellder = false);
}
