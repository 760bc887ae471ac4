using System.Collections.Generic;
using Godot;

namespace TorsaTec.Game;

/// <summary>Doduo's Tri Attack and the Dodrio line it into a train.</summary>
public sealed class TriAttackBreakScene : CutawayScene
{
    private sealed record Look(int Texel, float Fps, bool Start);

    private static readonly MoveSheet TriSheet = new("PRAS-TriAttack");
    private static readonly MoveSheet StatusSheet = new("PRAS-Status");
    private static readonly Dictionary<string, Look> Looks = new()
    { ["doduo"] = new(7, 24f, true), ["dodrio"] = new(6, 24f, false) };

    // The dusk sky and the morning sky of the close-up.
    private static readonly Color[] SkyBlue =
    {
        SignatureArt.Rgb(18, 22, 58), SignatureArt.Rgb(40, 46, 98),
        SignatureArt.Rgb(96, 84, 136), SignatureArt.Rgb(180, 120, 140),
    };
    private static readonly Color[] SkyGold =
    {
        SignatureArt.Rgb(52, 84, 156), SignatureArt.Rgb(124, 136, 190),
        SignatureArt.Rgb(248, 176, 128), SignatureArt.Rgb(255, 226, 156),
    };
    // The wide shot is day throughout.
    private static readonly Color[] SkyDay =
    {
        SignatureArt.Rgb(64, 104, 178), SignatureArt.Rgb(140, 156, 206),
        SignatureArt.Rgb(250, 196, 146), SignatureArt.Rgb(255, 234, 176),
    };
    private static readonly Color Sun = SignatureArt.Rgb(255, 246, 210);
    private static readonly Color SunGlow = SignatureArt.Rgb(255, 214, 140);
    private static readonly Color Star = SignatureArt.Rgb(220, 226, 255);

    private static readonly Color[] DuneBlue =
    {
        SignatureArt.Rgb(78, 66, 118), SignatureArt.Rgb(62, 54, 104), SignatureArt.Rgb(58, 52, 98),
        SignatureArt.Rgb(46, 42, 86), SignatureArt.Rgb(48, 44, 88), SignatureArt.Rgb(36, 34, 72),
    };
    private static readonly Color[] DuneGold =
    {
        SignatureArt.Rgb(246, 176, 126), SignatureArt.Rgb(176, 112, 132), SignatureArt.Rgb(238, 158, 100),
        SignatureArt.Rgb(150, 92, 112), SignatureArt.Rgb(240, 178, 112), SignatureArt.Rgb(132, 82, 104),
    };
    private static readonly Color Ripple = SignatureArt.Rgb(200, 128, 96);
    private static readonly Color RippleShade = SignatureArt.Rgb(108, 68, 96);

    /// <summary>The train's sandy prints.</summary>
    private static readonly Color Print = SignatureArt.Rgb(150, 86, 92);
    private static readonly Color PrintLit = SignatureArt.Rgb(255, 214, 160);
    /// <summary>The rival runners: silhouettes with a lit rim.</summary>
    private static readonly Color Rival = SignatureArt.Rgb(110, 70, 84);
    private static readonly Color RivalRim = SignatureArt.Rgb(255, 222, 168);
    private static readonly Color Shadow = SignatureArt.Rgb(90, 52, 90);
    private static readonly Color Grain = SignatureArt.Rgb(250, 206, 150);
    /// <summary>The flag planted at the start line.</summary>
    private static readonly Color Pole = SignatureArt.Rgb(92, 60, 50);
    private static readonly Color Flag = SignatureArt.Rgb(222, 50, 60);
    private static readonly Color FlagLit = SignatureArt.Rgb(255, 110, 100);
    /// <summary>The effort sweat above a struggling Doduo.</summary>
    private static readonly Color Sweat = SignatureArt.Rgb(170, 220, 255);

    // The beats: the three heads' orbs merge into one crescent that sits,
    // and only then does the burst throw out, the stars and the heart.
    private const float Beat1 = 0.240f;
    private const float Beat2 = 0.440f;
    private const float Beat3 = 0.640f;
    private const float Lock = 0.800f;
    private const float Burst = 0.880f;
    private const float Go = 0.900f;
    private const float StandX = 62f, StandY = 78f;
    private const float SunX1 = 122f;
    private const int Horizon = 92;
    private const int Crest = 120;
    private const float SunX = 262f;
    private const float Break = 1.300f;
    private const float LineX = 118f;
    private const float StartX = 100f, Top = 230f, Late = 0.350f, Pack = 140f;
    private const float SurgeFrom = 1.20f, SurgeFor = 1.40f, Stride = 0.110f;
    // The move sheets' cells: the orbs, their pop, the heart and the twinkle.
    private const int Orb = 0, Pop = 12, Heart = 19, Twinkle = 24;

    private Look? _look;
    private Vector2I _v1, _o2;
    private Vector2 _c0;
    private int _width2, _height2;
    private float _k;
    private ImageTexture? _skyBlue1, _skyGold1, _dunesBlue1, _dunesGold1, _sky2, _far2, _mid2, _sand2;
    private Color _pulse, _pulse2;
    // The distance terrain loops at whole periods: 240 is the far dunes'
    // 60-pixel spacing four times, 270 the mid dunes' 90 three times, 64
    // the sand's wind pattern.
    private const int FarPeriod = 240, MidPeriod = 270, SandPeriod = 64;
    private Vector2[][] _heads = System.Array.Empty<Vector2[]>();
    private (Vector2 At, float Phase)[] _stars = System.Array.Empty<(Vector2, float)>();

    protected override bool Load()
    {
        if (!Looks.TryGetValue(Species, out var look) || TriSheet.Sheet == null || StatusSheet.Sheet == null)
            return false;
        _look = look;
        // Scale from texel size to the close-up's 8-unit grid: a texel of 7 gives 8/7 ≈ 1.14, a
        // texel of 6 gives 1.33. Every C() call below multiplies by this.
        _k = 8f / look.Texel;
        // The three heads are the three lit patches in the upper frame, read
        // off the pixels so the eyes come to sit on them.
        var regions = Sprite.Patches(new HashSet<uint> { 0xFFFFFFu },
            new Rect2I(0, 0, Sprite.Size.X, Sprite.Size.Y * 3 / 5));
        _heads = new Vector2[Sprite.Count][];
        for (var i = 0; i < Sprite.Count; i++)
        {
            var clusters = new List<(Vector2 Sum, int Count)>();
            foreach (var region in regions[i])
            {
                var at = region.GetCenter();
                // Patches within 11 px of a running centroid are merged into one head, so an eye
                // split into several white patches still counts once.
                var near = clusters.FindIndex(c => (c.Sum / c.Count).DistanceTo(at) < 11f);
                if (near < 0) clusters.Add((at, 1));
                else clusters[near] = (clusters[near].Sum + at, clusters[near].Count + 1);
            }
            var heads = clusters.ConvertAll(c => c.Sum / c.Count);
            // With no white patch found in a frame, one head is placed 6 px inside the top-right
            // of the bounds, so the head lookups below never see an empty array.
            if (heads.Count == 0)
            {
                var b = Sprite.Bounds(i);
                heads.Add(new Vector2(b.End.X - 6f, b.Position.Y + 6f));
            }
            // Heads are sorted right to left, so index 0, which is flashed on Beat1, is always the
            // rightmost head.
            heads.Sort((a, b) => b.X.CompareTo(a.X));
            _heads[i] = heads.ToArray();
        }
        _pulse = Sprite.Lightest;
        _pulse2 = Sprite.Commonest;
        return true;
    }

    public override int CloseTexel => _look!.Texel;
    public override Color NameEdge => SignatureArt.Rgb(160, 70, 30);

    public override CutawayCue[] Cues
    {
        get
        {
            var cues = new List<CutawayCue>
            {
                CutawayCue.Sound(0.00f, "DUN_Sandstorm", 0.20f),
                // The calling beats: a stomp at each head, and the orbs
                // chiming as one as they lock.
                CutawayCue.Sound(Beat1, "DUN_Stomp", 0.40f),
                CutawayCue.Sound(Beat2, "DUN_Stomp", 0.45f),
                CutawayCue.Sound(Beat3, "DUN_Stomp", 0.50f),
                CutawayCue.Sound(0.66f, "DUN_Morning_Sun", 0.45f),
                CutawayCue.Cry(Lock + 0.12f, Lock),
                CutawayCue.Sound(Burst + 0.19f, "DUN_Sandstorm", 0.25f),
                CutawayCue.Sound(Break + 0.49f, "DUN_Stat_Up", 0.45f),
                CutawayCue.Sound(Break + 1.63f, "DUN_Speed_Up", 0.45f),
            };
            if (_look!.Start)
            {
                // Tri Attack's three effects, one head to each; the move's
                // sounds to match.
                cues.AddRange(new[]
                {
                    CutawayCue.Sound(0.26f, "DUN_Ember", 0.30f),
                    CutawayCue.Sound(0.46f, "DUN_Thunder_Shock", 0.30f),
                    CutawayCue.Sound(0.66f, "DUN_Ice_Shard", 0.30f),
                    CutawayCue.Sound(Lock, "DUN_Lock-On", 0.55f),
                    CutawayCue.Sound(Burst, "DUN_Discharge", 0.40f),
                    CutawayCue.Sound(Break - 0.02f, "DUN_Move_Start", 0.60f),
                    CutawayCue.Sound(Break + 0.02f, "DUN_Speed_Up", 0.55f),
                    CutawayCue.Sound(Break + 0.12f, "DUN_Double_Kick", 0.45f),
                });
            }
            else
            {
                // Swagger's beats instead: one slow chime each now, the bell
                // as the orbs lock, the stat rise with the burst.
                cues.AddRange(new[]
                {
                    CutawayCue.Sound(0.26f, "DUN_Heal", 0.25f),
                    CutawayCue.Sound(0.46f, "DUN_Heal", 0.28f),
                    CutawayCue.Sound(0.66f, "DUN_Heal", 0.32f),
                    CutawayCue.Sound(Lock, "DUN_Heal_Bell", 0.50f),
                    CutawayCue.Sound(Burst, "DUN_Stat_Up_2", 0.45f),
                    CutawayCue.Sound(Break - 0.05f, "DUN_Speed_Up", 0.55f),
                    CutawayCue.Sound(Break + 0.10f, "DUN_Double_Kick", 0.45f),
                });
            }
            // The move-specific cues are added after the shared list, so sorting by time puts them
            // in play order; for example 0.26 comes after Beat1 0.24.
            cues.Sort((a, b) => a.At.CompareTo(b.At));
            return cues.ToArray();
        }
    }

    private float C(float x) => x * _k;
    private Vector2 C(float x, float y) => _c0 + new Vector2(x, y) * _k;

    public override void Bake(Vector2I cells)
    {
        _v1 = CloseCells(cells);
        // So the whole picture rests on a whole number of scaled pixels,
        // centred in the close-up.
        _c0 = new Vector2(
            Mathf.Floor((_v1.X + 2 - Mathf.Round(C(160f))) / 2f),
            Mathf.Floor((_v1.Y + 2 - Mathf.Round(C(90f))) / 2f));
        _o2 = LayoutAt(cells);
        _width2 = cells.X + 4;
        _height2 = cells.Y + 4;

        BakeClose();
        BakeStage();

        // A fixed seed keeps the star field identical every time the scene is baked.
        var rng = new System.Random(84);
        _stars = new (Vector2, float)[34];
        for (var i = 0; i < _stars.Length; i++)
            _stars[i] = (new Vector2(rng.Next(_v1.X + 2), rng.Next((int)C(0f, 46f).Y)),
                (float)rng.NextDouble() * Mathf.Tau);
    }

    /// <summary>Dune humps along a baseline: the lit spine, the lee, the crest.</summary>
    private static void Humps(SignatureArt.Bake b, float baseY, float height,
        float spacing, float period, int seed, Color lit, Color shade)
    {
        // A flat fill below the baseline first, so the gaps between humps show sand and not the
        // sky.
        b.Polygon(new[] { new Vector2(0, baseY), new Vector2(b.Width, baseY),
            new Vector2(b.Width, b.Height), new Vector2(0, b.Height) }, SignatureArt.Mix(lit, shade, 0.25f));
        // At least one span, so a period shorter than the spacing cannot make the modulo below
        // divide by zero.
        var spans = System.Math.Max(1, (int)Mathf.Round(period / spacing));
        // k starts at -1 so a hump overhanging the left edge is still drawn, and the loop runs one
        // spacing past the width so the right edge is never left bare.
        for (var k = -1; k * spacing < b.Width + spacing; k++)
        {
            // Hump index wraps modulo spans, so the hashed heights and offsets repeat every spans
            // humps; this is why the texture loops cleanly at period when period is a whole number
            // of spacings (240 / 60 = 4, 270 / 90 = 3).
            var i = ((k % spans) + spans) % spans;
            var h1 = SpeedFx.Hash(seed * 31 + i, 5);
            var h2 = SpeedFx.Hash(seed * 17 + i, 9);
            var x = k * spacing + spacing / 2f + (h2 - 0.5f) * spacing * 0.3f;
            var high = height * (0.55f + 0.45f * h1);
            var crest = new Vector2(x, baseY - high);
            var foot = new Vector2(x - spacing * 0.80f, baseY + 1);
            var foot2 = new Vector2(x + spacing * 0.90f, baseY + 1);
            var peak = new Vector2(x - spacing * 0.32f, baseY - high * 0.72f);
            var peak2 = new Vector2(x + spacing * 0.40f, baseY - high * 0.50f);
            var valley = new Vector2(x - spacing * 0.12f, baseY + 1);
            b.Polygon(new[] { foot, peak, crest, valley }, shade);
            b.Polygon(new[] { crest, peak2, foot2, valley }, lit);
            b.Line(new[] { crest, peak2 }, SignatureArt.Mix(lit, Colors.White, 0.30f));  // the sunward edge
            b.Line(new[] { crest, valley }, SignatureArt.Mix(shade, lit, 0.30f));        // the lee blade
        }
    }

    private static void Ripples(SignatureArt.Bake b, int top, float gap, float period, Color color)
    {
        for (var y = top; y < b.Height; y++)
        {
            for (var x = 0; x < b.Width; x++)
            {
                // A wind pattern, not a mesh: two off-frequency swells over
                // each stretch of sand, so the ripples curve and bunch.
                var wobble = 2.5f * Mathf.Sin(x * Mathf.Tau / period * 2f)
                    + 1.5f * Mathf.Sin(x * Mathf.Tau / period * 5f + 1f);
                // Bands spaced a little tighter further down; a ripple where
                // each band begins.
                var band = (int)Mathf.Floor((y - top) / gap * (1f + (y - top) * 0.004f) + wobble / gap);
                var above = (int)Mathf.Floor((y - top - 1) / gap * (1f + (y - top - 1) * 0.004f) + wobble / gap);
                if (band != above)
                    b.Put(x, y, color);
            }
        }
    }

    private void BakeClose()
    {
        var w = _v1.X + 2;
        var h = _v1.Y + 2;
        foreach (var gold in new[] { false, true })
        {
            var dune = gold ? DuneGold : DuneBlue;
            var sky = new SignatureArt.Bake(w, h);
            sky.Gradient(0, (int)C(0f, 66f).Y, gold ? SkyGold : SkyBlue);
            if (gold) _skyGold1 = sky.Texture(); else _skyBlue1 = sky.Texture();

            var dune1 = new SignatureArt.Bake(w, h);
            // Low sand against a low horizon, so the picture shows more ground
            // than the empty dusk sky: a far row of humps and a nearer one.
            Humps(dune1, C(0f, StandX).Y, C(10f), C(52f), C(52f) * 4f, 1, dune[0], dune[1]);
            Humps(dune1, C(0f, 71f).Y, C(14f), C(StandY), C(StandY) * 3f, 4, dune[2], dune[3]);
            var shoreY = (int)C(0f, StandY).Y;
            for (var y = shoreY; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (y == shoreY)
                    dune1.Put(x, y, SignatureArt.Mix(dune[4], Colors.White, 0.2f));
                else
                    dune1.Put(x, y, SignatureArt.Mix(dune[4], dune[5],
                        Mathf.Clamp((y - shoreY) / C(30f), 0, 0.6f)));
            }
            // The gap is kept at 2 px or more, so at small scales the ripple bands cannot run
            // together.
            Ripples(dune1, shoreY + 2, System.Math.Max(2f, C(3f)), C(80f), gold ? Ripple : SignatureArt.Mix(dune[4], dune[5], 0.6f));
            if (gold) _dunesGold1 = dune1.Texture(); else _dunesBlue1 = dune1.Texture();
        }
    }

    /// <summary>The daytime stage: the sky, the hump lines and the
    /// textured sand, each looping at its own period.</summary>
    private void BakeStage()
    {
        var sky = new SignatureArt.Bake(_width2, _o2.Y + Horizon + 1);
        sky.Gradient(0, sky.Height, SkyDay);
        _sky2 = sky.Texture();
        // The far dunes and the mid dunes: one hump row each, so both loop
        // off `_far2` / `_mid2` at `FarPeriod` / `MidPeriod`.
        var far = new SignatureArt.Bake(_width2 + FarPeriod, _height2);
        Humps(far, _o2.Y + Horizon, 14f, 60f, FarPeriod, 3, DuneGold[0], DuneGold[1]);
        _far2 = far.Texture();
        var mid = new SignatureArt.Bake(_width2 + MidPeriod, _height2);
        Humps(mid, _o2.Y + 112, 22f, 90f, MidPeriod, 5, DuneGold[2], DuneGold[3]);
        _mid2 = mid.Texture();
        // The sand texture starts at the crest line, so its row 0 is the lit shore edge drawn at
        // shoreY in PaintStage.
        var sand = new SignatureArt.Bake(_width2 + SandPeriod, _height2 - (_o2.Y + Crest));
        for (var y = 0; y < sand.Height; y++)
        for (var x = 0; x < sand.Width; x++)
        {
            // A gentle change of tone down the sand keeps the distance from
            // flattening into one colour; thin ripples over it. The ripple
            // period divides SandPeriod, so the wind pattern meets the loop's
            // own edge.
            var tone = SignatureArt.Mix(DuneGold[4], DuneGold[5], Mathf.Clamp((y - 6) / 70f, 0, 0.7f));
            if (y == 0)
                tone = SignatureArt.Mix(tone, Colors.White, 0.25f);
            else if ((int)(y * 1.3f + 3 * Mathf.Sin(x * Mathf.Tau / SandPeriod * 2) +
                    2 * Mathf.Sin(x * Mathf.Tau / SandPeriod * 3 + 1)) % 7 == 0)
                tone = SignatureArt.Mix(tone, Ripple, 0.5f);
            else if ((int)(y * 1.3f + 3 * Mathf.Sin(x * Mathf.Tau / SandPeriod * 2) +
                    2 * Mathf.Sin(x * Mathf.Tau / SandPeriod * 3 + 1)) % 7 == 1)
                tone = SignatureArt.Mix(tone, Colors.White, 0.12f);
            sand.Put(x, y, tone);
        }
        _sand2 = sand.Texture();
    }

    // -- The close-up --

    public override Vector2I CloseView(float t)
    {
        // The body's calling steps, as each head lifts its orb.
        foreach (var beat in new[] { Beat1, Beat2, Beat3 })
        {
            // Each beat jolts the view for CloseFrom after the beat, so three separate steps are
            // felt.
            if (t >= beat && t < beat + CloseFrom)
                return new(1, 1 + Jolt(1));
        }
        return new Vector2I(1, 1);
    }
    /// <summary>
    /// Dawn begins 40 ms before Beat3 and eases in over 320 ms, reaching full morning at about 0.92
    /// s, just after the burst.
    /// </summary>
    private static float Dawn(float t) => SignatureArt.EaseOut((t - Beat3 + 0.040f) / 0.320f);

    public override void PaintClose(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var day = Dawn(t);
        // The sky fades between its two faces: dusk as the orbs call,
        // morning as the move ends.
        c.DrawTexture(_skyBlue1!, Vector2.Zero);
        if (day > 0)
            c.DrawTexture(_skyGold1!, Vector2.Zero, Colors.White with { A = day });
        foreach (var star in _stars)
        {
            if (Mathf.Sin(t * 4f + star.Phase) > -0.4f)
                pen.Dot(star.At, Star with { A = (0.4f + 0.4f * Mathf.Sin(t * 7f + star.Phase)) * (1 - day) });
        }
        var sun = C(SunX1, 66f - 13f * day);
        if (t > 0.540f)
        {
            pen.Disc(sun.Floor(), C(16f), SunGlow with { A = 0.30f * day });
            pen.Disc(sun.Floor(), C(10f), SunGlow with { A = 0.6f });
            pen.Disc(sun.Floor(), C(7f), Sun);
        }
        c.DrawTexture(_dunesBlue1!, Vector2.Zero);
        if (day > 0)
            c.DrawTexture(_dunesGold1!, Vector2.Zero, Colors.White with { A = day });

        // After Go the frame rate rises 2.5 times, so the legs speed up for the dash.
        var frame = SignatureArt.Step(t, _look!.Fps * (t > Go ? 2.5f : 1f));
        var region = Sprite.Bounds(frame);
        var rise = t < Go ? 0f : C(160f) * SignatureArt.EaseIn((t - Go) / 0.160f);
        var feet = C(StandX, StandY) + new Vector2(rise, 0);
        var pos = (feet - new Vector2(region.GetCenter().X, region.End.Y)).Floor();
        // PosMod keeps a frame count past the number of sprite frames inside the head table.
        var heads = _heads[Mathf.PosMod(frame, _heads.Length)];
        var chest = pos + region.GetCenter() + new Vector2(0, region.Size.Y * 0.12f);
        var turn = _look.Start ? 0f
            : 0.1f * (1f - Beats(t) / 3f)
                * (t < Beat3 ? 1f : 1f - SignatureArt.EaseOut((t - Beat3) / 0.2f));

        if (_look.Start)
            Orbs(c, pen, t, chest, false);
        if (t >= Go)
        {
            // Afterimages streaking behind the dash.
            for (var n = 3; n >= 1; n--)
            {
                var back = Mathf.Round(C(12f) * n * SignatureArt.EaseIn((t - Go) / 0.160f) + n * 2);
                Sprite.Draw(c, frame, pos - new Vector2(back, 0),
                    (n % 2 == 0 ? _pulse2 : _pulse) with { A = 0.4f / n }, true, 0, int.MaxValue, false);
            }
        }
        var body = SignatureArt.Mix(SignatureArt.Rgb(140, 140, 210), Colors.White, day);
        Sprite.DrawTurned(c, frame, pos + new Vector2(1, -1), SunGlow with { A = 0.85f * day },
            turn, feet, true);
        Sprite.DrawTurned(c, frame, pos, body, turn, feet, false);
        if (_look.Start)
            Orbs(c, pen, t, chest, true);

        // Each beat flashes a ring at the chest and a sparkle on its head.
        for (var n = 0; n < 3; n++)
        {
            var beat = n == 0 ? Beat1 : n == 1 ? Beat2 : Beat3;
            var flash = t - beat;
            if (flash >= 0 && flash < 0.3f)
            {
                var v = flash / 0.3f;
                pen.Ring(chest.Floor(), C(6f + 38f * SignatureArt.EaseOut(v)), _pulse with { A = Go * (1 - v) },
                    System.Math.Max(1, (int)C(1.5f * (1 - v) + 0.5f)));
                pen.Ring(chest.Floor(), C(4f + 26f * SignatureArt.EaseOut(v)), Colors.White with { A = 0.5f * (1 - v) });
            }
            if (flash >= 0 && flash < 0.16f)
            {
                for (var i = 0; i < heads.Length; i++)
                {
                    // With fewer than three heads, the third beat sparkles on every head instead,
                    // so Beat3 still flashes.
                    if (i == n || (n == 2 && heads.Length < 3))
                        pen.Sparkle((pos + heads[i]).Floor(), System.Math.Max(2, (int)C(5f) - (int)(flash / 0.040f)),
                            Colors.White, _pulse);
                }
            }
        }

        // Before the call: a drip of sweat at each head.
        if (!_look.Start && t < Beat2)
        {
            // No more than three drips, one per head, even if more patches were found.
            for (var i = 0; i < System.Math.Min(3, heads.Length); i++)
            {
                var drip = Mathf.PosMod(t * 2.4f + i * 0.33f, 1f);
                var at = pos + heads[i] + new Vector2(-C(6f) - drip * C(8f), -C(4f) + drip * drip * C(14f));
                pen.Oval(at.Floor(), new Vector2(System.Math.Max(1, C(1f)), System.Math.Max(1, C(1.600f))), Sweat with { A = Go * (1 - drip) });
            }
        }
        // Swagger's hearts: one in from each head.
        if (!_look.Start)
            Hearts(c, pen, t, pos, heads, chest);
        if (t >= Go)
        {
            for (var i = 0; i < 8; i++)
            {
                var f = Mathf.PosMod((t - Go) * 4f + i / 8f, 1f);
                var at = (feet + new Vector2(-C(8f) - f * C(30f) - i % 4 * C(4f),
                    -f * C(14f) + f * f * C(18f))).Floor();
                pen.Disc(at, System.Math.Max(1, C(1.5f) * (1 - f)), Grain with { A = 0.85f * (1 - f) });
            }
        }
    }

    /// <summary>How many orbs the crescent holds yet.</summary>
    private static int Beats(float t) => (t >= Beat1 ? 1 : 0) + (t >= Beat2 ? 1 : 0) + (t >= Beat3 ? 1 : 0);

    private void Orbs(CanvasItem c, PixelPen pen, float t, Vector2 chest, bool front)
    {
        // The orbs are gone 0.2 s after the burst; nothing later is drawn.
        if (t >= 1.080f)
            return;
        var hold = SignatureArt.EaseBoth((t - Lock) / 0.080f);
        var ends = new Vector2[3];
        for (var n = 0; n < 3; n++)
        {
            var beat = n == 0 ? Beat1 : n == 1 ? Beat2 : Beat3;
            if (t < beat)
                continue;
            var angle = (t - Beat1) * 7f + n * Mathf.Tau / 3f;
            var swirl = new Vector2(Mathf.Cos(angle) * C(40f), Mathf.Sin(angle) * C(12f))
                * SignatureArt.EaseOut((t - beat) / 0.12f);
            var ring = new Vector2(Mathf.Cos(-Mathf.Pi / 2 + n * Mathf.Tau / 3), Mathf.Sin(-Mathf.Pi / 2 + n * Mathf.Tau / 3)) * C(30f);
            var at = (chest + swirl.Lerp(ring, hold)).Floor();
            ends[n] = at;
            // An orb behind the body (sine of its angle not above zero) is drawn in the back pass
            // and one in front in the front pass; once the lock is past halfway all of them go in
            // front.
            if ((hold > 0.5f || Mathf.Sin(angle) > 0f) == front && t < Burst)
                TriSheet.Draw(c, n * 4 + SignatureArt.Step(t, 16f) % 4, at, 48, false, 0, 96);
        }
        // The joining lines and the pop are drawn only in the front pass, from 0.84 s, after the
        // orbs have mostly settled into the triangle.
        if (!front || t < 0.840f)
            return;
        if (t < Burst)
        {
            // Locked: the three orbs joined by lines.
            for (var n = 0; n < 3; n++)
                pen.Line(ends[n], ends[(n + 1) % 3], Colors.White with { A = Go }, System.Math.Max(1, (int)C(1f)));
            for (var n = 0; n < 3; n++)
                pen.Line(ends[n] + new Vector2(0, 1), ends[(n + 1) % 3] + new Vector2(0, 1),
                    _pulse with { A = 0.7f }, 1);
        }
        else
        {
            // The pop steps through three cells 65 ms apart and then holds on the last one.
            var pop = Pop + System.Math.Min(2, (int)((t - Burst) / 0.065f));
            for (var n = 0; n < 3; n++)
                TriSheet.Draw(c, pop, ends[n], 48, false, 0, 96);
        }
    }

    /// <summary>The Dodrio's hearts: one in from each head, then the burst.</summary>
    private void Hearts(CanvasItem c, PixelPen pen, float t, Vector2 at, Vector2[] heads, Vector2 chest)
    {
        var crest0 = chest + new Vector2(0, -C(46f));
        var crest = crest0.Floor();
        var hold = SignatureArt.EaseBoth((t - Lock) / 0.100f);
        for (var n = 0; n < 3; n++)
        {
            var beat = n == 0 ? Beat1 : n == 1 ? Beat2 : Beat3;
            var b = t - beat;
            if (b < 0 || t >= Burst)
                continue;
            // The head index is clamped, so a frame with fewer than three heads sends the extra
            // hearts out of its last head.
            var start = at + heads[System.Math.Min(n, heads.Length - 1)]
                + new Vector2(0, -C(12f) - System.Math.Min(b, 0.3f) * C(10f));
            var cell = start.Lerp(crest, hold).Floor();
            StatusSheet.Draw(c, Heart + System.Math.Min(3, (int)(b / 0.040f)), cell, 52, false, 0, 96);
        }
        var hot = t - Burst;
        if (hot < 0 || hot > 0.5f)
            return;
        StatusSheet.Draw(c, 23, (crest + new Vector2(0, -hot * C(10f))).Floor(), 52, false, 0, 96, Colors.White with { A = 1 - hot / 0.500f });
        pen.Ring(crest, C(6f + 30f * SignatureArt.EaseOut(hot / 0.300f)), _pulse with { A = System.Math.Max(0, Go * (1 - hot / 0.300f)) },
            System.Math.Max(1, (int)C(1f)));
        for (var n = 0; n < 6; n++)
        {
            var f = Mathf.PosMod(hot * 2.5f + n / 6f, 1f);
            var p = (chest + new Vector2((n - 2.5f) * C(9f), C(10f) - f * C(40f))).Floor();
            StatusSheet.Draw(c, Twinkle + (SignatureArt.Step(t, 12f) + n) % 2, p, 52, false, 0, 96, Colors.White with { A = 1 - f });
        }
    }

    // -- The stage --

    /// <summary>Doduo's run: standing at the line until the break, a quick
    /// build-up to full pace, and a sprint off once the exit begins.</summary>
    private static float DoduoX(float t)
    {
        var a = t - Break;
        if (a <= 0)
            return StartX;
        if (a < 0.240f)
            return StartX + 479.1667f * a * a;
        // The cruise starts at 127.6 = StartX 100 + the 27.6 px gained accelerating, so the
        // position is continuous at a = 0.24 s; from there it advances Top px per second.
        var cruise = 127.6f + Top * (a - 0.240f);
        var late = t - ExitFrom;
        // After ExitFrom a quadratic term is added on top of the cruise, so the run leaves the
        // frame faster and faster without any break in position.
        return late > 0 ? cruise + 900f * late * late : cruise;
    }
    private float Cam(float t) => _look!.Start
        ? System.Math.Max(0, DoduoX(System.Math.Min(t, ExitFrom)) - 150f)
        : Pack * System.Math.Max(0, t - StageFrom);
    private Vector2 Feet(float t)
    {
        if (_look!.Start)
            return new(Mathf.Round(DoduoX(t) - Cam(t))
                + (t < Break ? Mathf.Round(Mathf.Sin(t * 40f) * 0.6f) : 0), 120f);
        var run = 110f + 150f * SignatureArt.EaseBoth((t - SurgeFrom) / SurgeFor);
        var a = System.Math.Max(0, t - ExitFrom);
        return new(Mathf.Round(run + 60 * a + 1100 * a * a), 120f);
    }
    // A rival: (sprite position, walk frame, still?). Tri Attack's wait
    // crouched at the line and set off one after another after the break;
    // Swagger's run in place ahead.
    private (Vector2 At, int Frame, bool Still) RivalAt(int i, float t)
    {
        float[] offset = { -2f, 2f, 4f };
        if (_look!.Start)
        {
            float[] x = { 74f, 46f, 18f };
            var gained = t - Break - Late - i * 0.060f;
            // Each rival accelerates for 0.4 s and then holds 128 px/s; the speed at the end of
            // the quadratic, 2 * 160 * 0.4, is also 128, so there is no jump. Rivals set off 60 ms
            // apart, starting Late after the break.
            return (new(Mathf.Round(x[i] + (gained > 0
                ? 160 * System.Math.Min(gained, 0.4f) * System.Math.Min(gained, 0.4f) + 128 * System.Math.Max(0, gained - 0.4f)
                : 0) - Cam(t)), 120f + offset[i]),
                gained > 0 ? SignatureArt.Step(t, 9f) + i : 0, gained <= 0);
        }
        float[] px = { 214f, 250f, 58f };
        return (new(px[i], 120f + offset[i] + Mathf.Round(Mathf.Sin(t * 16f + i) * 0.6f)),
            SignatureArt.Step(t, 9f) + i, false);
    }

    public override Vector2I StageView(float t)
    {
        // A jolt as Doduo breaks from the line.
        if (_look!.Start && t >= Break && t < 1.38f)
            return new(Jolt(-1), 0);
        return Vector2I.Zero;
    }
    public override Vector2 CardShift(float t, Vector2 screen)
    {
        var h = (t - CardFrom) / 0.30f;
        // The slide in with a settle past home, and the slide out at the exit.
        var settle = h < 0.5f ? SignatureArt.EaseOut(h / 0.5f) : 1f + 0.04f * Mathf.Sin((h - 0.5f) * Mathf.Tau) * System.Math.Max(0, 1 - (h - 0.5f));
        // The card starts 50 px beyond its home position and then settles with a small overshoot.
        // From ExitFrom it slides one screen width off again.
        return new(Snap((screen.X + 50) * (1f - settle) + screen.X * SignatureArt.EaseIn((t - ExitFrom) / 0.20f)), 0f);
    }

    public override void PaintStage(CanvasItem c, float t)
    {
        var pen = Pen(c);
        var o = (Vector2)_o2;
        var cam = Cam(t);
        var shoreY = _o2.Y + Crest;
        c.DrawTexture(_sky2!, Vector2.Zero);
        var sun = new Vector2(o.X + SunX, _o2.Y + 80);
        pen.Disc(sun, 24, SunGlow with { A = 0.22f });
        pen.Disc(sun, 17, SunGlow with { A = 0.45f });
        pen.Disc(sun, 12, Sun);
        // The far dunes and the mid dunes slide left at 15% and 40% of the
        // ground speed; each is modded by its own period, so the seam always
        // lands on a whole loop.
        c.DrawTexture(_far2!, new Vector2(-Mathf.PosMod(Mathf.Round(cam * 0.15f), FarPeriod), 0));
        c.DrawTexture(_mid2!, new Vector2(-Mathf.PosMod(Mathf.Round(cam * 0.40f), MidPeriod), 0));
        // The sand ground, the ripples drifting with it: modded by its
        // 64-px period, so the seam lands on a ripple.
        var drift = Mathf.PosMod(Mathf.Round(cam), SandPeriod);
        c.DrawTexture(_sand2!, new Vector2(-drift, shoreY));
        // Wind-blown grains, arching forward and settling as they spend.
        for (var i = 0; i < 14; i++)
        {
            var f = Mathf.PosMod(t * 0.9f + i / 14f, 1f);
            // Wrapping over the width plus 40, shifted by -20, lets grains enter and leave the
            // frame off-screen and not pop in at the edge.
            var x = Mathf.PosMod(i * 53 - cam - f * 60f, _width2 + 40) - 20;
            var up = new Vector2(Mathf.Floor(x), shoreY - 1 - Mathf.Floor(f * 6 + i % 3));
            pen.Dot(up, Grain with { A = 0.6f * (1f - f) });
        }

        // The start line and its flag, which furls down as Doduo breaks.
        if (_look!.Start)
        {
            var lineX = Mathf.Round(LineX - cam);
            // The line and flag are drawn only while some part of them is near the screen.
            if (lineX > -40 && lineX < _width2 + 10)
            {
                pen.Box(new Rect2(o.X + lineX, shoreY, 1, 4), Shadow with { A = 0.7f });
                var pole = new Vector2(o.X + lineX + 4, shoreY - 44);
                pen.Box(new Rect2(pole.X, pole.Y, 1, 44), Pole);
                var furl = SignatureArt.EaseOut((t - Break) / 0.12f);
                var flutter = Mathf.Sin(t * 16f) * 1.5f * (1 - furl);
                var tip = pole + new Vector2(14 * (1 - furl), 2 + 14 * furl + flutter);
                var tail = pole + new Vector2(14 * (1 - furl) - 4 * furl, 9 + 10 * furl + flutter * 0.5f);
                pen.Polygon(new[] { pole, tip, tail, pole + new Vector2(0, 9) }, Flag);
                pen.Line(pole, tip, FlagLit, 1);
            }
        }
        Prints(pen, t, cam);

        // The rivals, back to front, each with its long shadow.
        for (var n = 2; n >= 0; n--)
        {
            var (at, step, still) = RivalAt(n, t);
            if (at.X < -30 || at.X > _width2 + 30)
                continue;
            pen.Polygon(new[] { o + at + new Vector2(-2, 0), o + at + new Vector2(-34, 2),
                o + at + new Vector2(-30, 4), o + at + new Vector2(4, 1) }, Shadow with { A = 0.35f });
            Runner(pen, o + at, n == 2 ? 0.92f : 1f, step, still);
        }

        var frame = SignatureArt.Step(t, _look.Fps * (_look.Start && t < Break ? 1f : 1.8f));
        var region = Sprite.Bounds(frame);
        var feet = o + Feet(t);
        var pos = (feet - new Vector2(region.GetCenter().X, region.End.Y)).Floor();
        pen.Polygon(new[] { feet + new Vector2(-region.Size.X * 0.2f, 0), feet + new Vector2(-region.Size.X * 0.2f - 46, 2),
            feet + new Vector2(-region.Size.X * 0.2f - 40, 5), feet + new Vector2(region.Size.X * 0.2f, 2) }, Shadow with { A = 0.4f });
        var running = _look.Start ? t >= Break : t >= SurgeFrom;
        if (running)
        {
            for (var n = 3; n >= 1; n--)
                Sprite.Draw(c, frame, pos - new Vector2(n * 6, 0),
                    (n % 2 == 0 ? _pulse2 : _pulse) with { A = 0.34f / n }, true, 0, int.MaxValue, false);
        }
        Sprite.Draw(c, frame, pos + new Vector2(1, -1), SunGlow with { A = 0.8f }, true, 0, int.MaxValue, false);
        Sprite.Draw(c, frame, pos, Colors.White, false, 0, int.MaxValue, false);
        var heads = _heads[Mathf.PosMod(frame, _heads.Length)];
        if (_look.Start)
        {
            // The break: the orbs pop at the body and trail off behind it.
            var hit = t - Break;
            if (hit >= 0 && hit < 0.2f)
                TriSheet.Draw(c, Pop + System.Math.Min(2, (int)(hit / 0.065f)), (pos + region.GetCenter()).Floor(), 48, false, 0, 96);
            if (hit >= 0 && hit < 0.7f)
            {
                for (var n = 0; n < 3; n++)
                {
                    var at = pos + region.GetCenter() + new Vector2(-18 - n * 16 - hit * 40f,
                        -6 + (n - 1) * 8 + Mathf.Sin(t * 12f + n) * 2f);
                    TriSheet.Draw(c, n * 4 + SignatureArt.Step(t, 16f) % 4, at.Floor(), 48, false, 0, 96,
                        Colors.White with { A = 1f - hit / 0.7f });
                }
            }
            if (t < Break && SignatureArt.Step(t, 6f) % 3 == 0)
            {
                foreach (var head in heads)
                    pen.Sparkle((pos + head).Floor(), 2, Colors.White, _pulse);
            }
        }
        else
        {
            // Swagger reads as signs streaming back from the heads.
            for (var n = 0; n < 9; n++)
            {
                var f = Mathf.PosMod(t * 1.800f + n / 9f, 1f);
                // A sign whose path would have started before the stage began is skipped, so the
                // stream builds up and does not appear already full.
                if (t - f / 1.800f < StageFrom)
                    continue;
                var pt = pos + heads[n % heads.Length] + new Vector2(-8 - f * 60, -12 - f * 22 + Mathf.Sin(f * 9 + n) * 3);
                StatusSheet.Draw(c, 20 + System.Math.Min(2, (int)(f * 6)), pt.Floor(), 52, false, 0, 96,
                    Colors.White with { A = System.Math.Min(1, f * 6) * (1 - f) });
            }
        }
        if (running)
        {
            // Sand kicked up behind the feet.
            for (var n = 0; n < 6; n++)
            {
                var f = Mathf.PosMod(t / Stride + n / 6f, 1f);
                var at = (feet + new Vector2(-region.Size.X * 0.2f - f * 22 - n * 2, -f * 9 + f * f * 10)).Floor();
                pen.Dot(at, Grain with { A = 0.85f * (1 - f) }, n % 3 == 0 ? 2 : 1);
            }
        }
    }

    /// <summary>The train out front: each stride's print in the sand.</summary>
    private void Prints(PixelPen pen, float t, float cam)
    {
        var o = (Vector2)_o2;
        var start = _look!.Start ? Break : StageFrom;
        // Prints are recomputed from the start on every frame, one per Stride; where each print
        // falls comes from the run function at that moment, so the prints stay fixed to the ground
        // as the camera moves.
        for (var n = 0; start + n * Stride <= t; n++)
        {
            var when = start + n * Stride;
            // Both branches give the world x of the feet (screen x plus the camera), and cam is
            // then subtracted so the print scrolls with the sand.
            var x = Mathf.Round((_look.Start ? DoduoX(when) : Feet(when).X + Cam(when)) - cam);
            if (x < -10 || x > _width2 + 10)
                continue;
            var at = o + new Vector2(x - 6, 121 + n % 2 * 2);
            pen.Oval(at, new Vector2(5, 1.5f), Print with { A = 0.9f });
            pen.Oval(at + new Vector2(1, 0), new Vector2(3, 0.6f), Shadow with { A = 0.8f });
            pen.Line(at + new Vector2(2, -1), at + new Vector2(6, -2), Print with { A = 0.7f }, 1);
            pen.Line(at + new Vector2(2, 1), at + new Vector2(6, 2), Print with { A = 0.7f }, 1);
            pen.Dot(at + new Vector2(-4, 0), PrintLit with { A = 0.8f }, 1);
        }
    }

    /// <summary>A rival runner: a silhouette with a lit rim, running or
    /// crouched at the line.</summary>
    private static void Runner(PixelPen pen, Vector2 feet, float s, int step, bool crouched)
    {
        var stride = step % 2 == 0;
        var drop = crouched ? 5 : 0;
        var hip = feet + new Vector2(0, -12f * s + drop);
        var width = System.Math.Max(1, (int)Mathf.Round(2f * s));
        // Each rival is drawn twice, the rim offset up and to the right first, then the body over
        // it, which leaves a lit edge.
        foreach (var (shift, color) in new[] { (new Vector2(1, -1), RivalRim), (Vector2.Zero, Rival) })
        {
            Vector2 P(float x, float y) => (hip + shift + new Vector2(x, y) * s).Floor();
            if (crouched)
            {
                pen.Line(P(-3, 0), P(-7, 7), color, width);
                pen.Line(P(2, 0), P(6, 7), color, width);
            }
            else
            {
                pen.Line(P(-2, 0), P(stride ? -7 : 4, 12), color, width);
                pen.Line(P(2, 0), P(stride ? 6 : -5, stride ? 10 : 12), color, width);
            }
            pen.Oval(P(0, -8), new Vector2(7, 9) * s, color);
            var head = crouched ? new Vector2(7, -16) : new Vector2(5, -20);
            pen.Disc(P(head.X, head.Y), 6f * s, color);
            pen.Polygon(new[] { P(head.X - 3, head.Y - 4), P(head.X - 5, head.Y - 13), P(head.X + 1, head.Y - 5) }, color);
            pen.Polygon(new[] { P(head.X + 4, head.Y), P(head.X + 9, head.Y + 2), P(head.X + 4, head.Y + 4) }, color);
            pen.Line(P(4, -11), P(crouched ? 9 : stride ? 11 : 7, crouched ? -2 : stride ? -7 : -4), color, width);
        }
        pen.Dot((hip + new Vector2(crouched ? 10 : 8, crouched ? -17 : -21) * s).Floor(), RivalRim, 1);
    }

    public TriAttackBreakScene() { }
}
