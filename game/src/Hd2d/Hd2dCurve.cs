using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// Bends the straight course, and the country either side of it, round the circuit's turns.
/// The centre-line is worked out once and published to the shader as a texture, so the warp
/// worked out here and the one the shader does follow one rule.
/// </summary>
public static class Hd2dCurve
{
    public static bool On = true;

    // Degrees a bend of each strength turns the course through. The last is the hairpin.
    public static readonly float[] Turns = { 0.0f, 25.0f, 40.0f, 60.0f, 150.0f };

    // How far a banked bend of each strength tilts the road, in degrees.
    public static bool Banking = true;
    public static readonly float[] BankDegrees = { 0.0f, 12.0f, 17.0f, 22.0f, 28.0f };

    public const float BankHold = 0.5f;    // carry the full rise this far past the road's edge
    public const float BankDrop = 0.5f;    // and then ease it away over this

    public const string LevelGroup = "hd2d_level";

    public static readonly HashSet<Material> Level = new();

    private static int _n = 2;
    private const float Ease = 0.3f;              // the share of a bend spent easing in, and again easing out

    private static float _x0;
    private static float[] _cx = {0,1}, _cz = new float[2], _th = new float[2], _bk = new float[2];
    private static bool _bent;
    private static bool _right;
    private const float Spill = 0.05f;            // a cell of country keeping less of its area than this counts as folded

    private const float MaxCurvature = 1/45.0f;   // tightest an ordinary bend may turn per unit
    private const float SwitchbackCurvature = 1/30.0f;   // and a switchback bend
    public const float Tightest = 1/45.0f;
    private const float Step = 1.0f;              // course units per centre-line row

    // The depths of the rows of country on the far side and on the near side.
    private static readonly float[] Depths = { 0.0f, 1.0f, 2.5f, 4.5f, 7.0f,
        10.0f, 14.0f, 19.0f, 25.0f, 32.0f, 40.0f, 50.0f, 62.0f, 76.0f, 92.0f,
        110.0f, 130.0f, 155.0f, 185.0f, 220.0f, 260.0f, 305.0f, 355.0f, 410.0f, 470.0f };
    private static Vector2[,] _far = new Vector2[0, 0];
    private static float[,] _farTurn = new float[0, 0];
    private static readonly float[] NearDepths = { 0.0f, 1.0f, 2.5f, 4.5f, 7.0f,
        10.0f, 14.0f, 19.0f, 25.0f, 33.0f, 43.0f, 55.0f, 70.0f, 90.0f, 115.0f,
        145.0f, 180.0f, 225.0f, 280.0f, 345.0f, 420.0f, 510.0f, 620.0f, 740.0f, 880.0f };
    private static Vector2[,] _near = new Vector2[0, 0];
    private static float[,] _nearTurn = new float[0, 0];

    // The switchback bends: start, end, and the direction they turn in.
    private static readonly List<(float a, float b, float dir)> _switchbackTurns = new();

    // Each switchback climb: start, end, and the way back into the mountain.
    private static readonly List<(float a, float b, Vector3 down)> _switchbacks = new();
    private const float SwitchbackJoin = 60.0f;   // bends this close are one climb
    private const float SwitchbackLead = 30.0f;   // the climb starts this far before its first bend
    private const float SwitchbackTail = 40.0f;   // and runs on this far past its last
    private const float SwitchbackBack = 85.0f;   // how far back into the mountain a stand is set
    private const float SwitchbackPitch = 36.0f;  // and the slope it rises at, in degrees

    private static float[] _hy = { 0.0f, 0.0f };  // the course's own elevation at each row
    private static readonly List<(float a, float b)> _hairpins = new();
    private static float[] _inside = { 99.0f, 99.0f };  // how far in from the centre the country may come, per row

    private const float InsideFrom = 0.8f;
    private const float InsideTo = 0.92f;
    private const float InsideFade = 30.0f;

    private const float HairpinPad = 80.0f;       // country this close to a hairpin keeps the course's heading
    private const float HairpinEase = 150.0f;     // and blends back to the smoothed one over this
    private const float CreaseCell = 2.0f;        // size of a cell in the crease map
    private const int CreaseApart = 40;           // columns further apart than this that meet are a fold
    private const float CreaseSqueeze = 0.1f;     // country squeezed below this share of its area is folded
    private const float CreaseOver = 5.0f;
    private const float CreaseDip = 2.0f;
    private const float CreaseSink = 1.0f;
    private const float CreaseKeep = 0.6f;        // the ground is kept true out to this fraction of the way to the gathering
    private const float CreaseSlope = 1.5f;       // the reach can change by at most this per row
    private const int CreaseSpread = 6;

    private const float FillNear = 30.0f;         // the near fill fades out between these reaches
    private const float FillFar = 100.0f;

    private const float DownhillShare = 0.5f;     // share of a downhill lean kept right at the edge

    private static float[] _farReach, _nearReach;
    private static float[] _farFaces, _nearFaces;
    private static float[] _farLean, _nearLean;

    private static int[] _farPartner, _nearPartner;
    private static ImageTexture _texture;

    private const string ShaderTemplate =
        "uniform sampler2D hd2d_curve : filter_nearest;\n" +
        "uniform vec4 hd2d_curve_span = vec4(0.0, 1.0, 2.0, 0.0);\n" +
        "float hd2d_ease(float t) { t = clamp(t, 0.0, 1.0); return t * t * (3.0 - 2.0 * t); }\n" +
        "float hd2d_rise(float k, float z) {\n" +
        "    if (k == 0.0) return 0.0;\n" +
        "    float top = abs(k) * (Z1 - Z0);\n" +
        "    if (k > 0.0 && z <= Z1) return max(0.0, k * (z - Z0));\n" +
        "    if (k < 0.0 && z >= Z0) return max(0.0, -k * (Z1 - z));\n" +
        "    float past = k > 0.0 ? z - Z1 : Z0 - z;\n" +
        "    return top * (1.0 - hd2d_ease((past - HOLD) / DROP));\n" +
        "}\n" +
        "vec3 hd2d_bend_turn(vec3 s, out float th) {\n" +
        "    th = 0.0;\n" +
        "    if (hd2d_curve_span.w < 0.5) return s;\n" +
        "    float f = (s.x - hd2d_curve_span.x) / hd2d_curve_span.y;\n" +
        "    float fc = clamp(f, 0.0, hd2d_curve_span.z - 1.0);\n" +
        "    float i = min(floor(fc), hd2d_curve_span.z - 2.0);\n" +
        "    float t = fc - i;\n" +
        "    vec4 a = texelFetch(hd2d_curve, ivec2(int(i), 0), 0);\n" +
        "    vec4 b = texelFetch(hd2d_curve, ivec2(int(i) + 1, 0), 0);\n" +
        "    th = mix(a.z, b.z, t);\n" +
        "    vec2 c = mix(a.xy, b.xy, t) + vec2(cos(th), -sin(th)) * ((f - fc) * hd2d_curve_span.y);\n" +
        "    float k = f > 0.0 && f < hd2d_curve_span.z - 1.0 ? mix(a.w, b.w, t) : 0.0;\n" +
        "    return vec3(c.x + sin(th) * s.z, s.y + hd2d_rise(k, s.z), c.y + cos(th) * s.z);\n" +
        "}\n" +
        "vec3 hd2d_bend(vec3 s) { float th; return hd2d_bend_turn(s, th); }\n";

    public static Texture2D Texture => _texture;
    public static float NearZ => Hd2dTerrain.FlankZ;

    /// <summary>The (x0, per unit, count, whether to apply at all) the shader unpacks.</summary>
    public static Vector4 Span => new(_x0, Step, _n, On && _bent ? 1 : 0);

    /// <summary>True where there is a swing to warp by at all.</summary>
    public static bool Bent => On && _bent;

    /// <summary>True where the course turns right somewhere, so the near country gets rows of its own.</summary>
    public static bool TurnsRight => Bent && _right;

    /// <summary>How far away the far edge of the ground is, so the skirt knows how wide it must be.</summary>
    public static float FarDepth => Depths[Depths.Length - 1];

    /// <summary>The furthest anything to one side of the road ever goes, so the culling
    /// box can move there with it instead of cutting the country off at its straight-line
    /// bounds.</summary>
    public static Aabb Bounds { get; private set; }

    /// <summary>Work out the centre-line once: down the course, where the road is, which
    /// way it is pointing there and how it banks, then lay the country either side of it.</summary>
    public static void Build(TrackGeometry g)
    {
        float scale = 1.0f / 24.0f;
        float from = -4000.0f * scale - 100.0f;
        float to = (g.TotalX + 3000.0f + 2000.0f) * scale + 100.0f;
        _x0 = Mathf.Floor(from);
        _n = Mathf.CeilToInt((to - _x0) / Step) + 1;
        _th = Heading(g, _n, out _bk);
        _bent = false;
        _right = false;
        // The course counts as bent only if some heading is non-zero. Otherwise the warp is the
        // identity and the shader skips it through span.w.
        foreach (var ang0 in _th) _bent |= ang0 != 0.0f;
        // Any drop in heading is a right turn, and only then are near rows laid.
        for (int i = 1; i < _n; i++) _right |= _th[i] < _th[i - 1] - 1e-6f;

        // Where each row of the centre-line is, by adding the headings along the way.
        _cx = new float[_n];
        _cz = new float[_n];
        _cx[0] = _x0;
        for (int i = 1; i < _n; i++)
        {
            // The heading halfway between the two rows is used, so each step follows the arc
            // instead of lagging it.
            float mid = (_th[i - 1] + _th[i]) / 2.0f;
            _cx[i] = _cx[i - 1] + Step * Mathf.Cos(mid);
            _cz[i] = _cz[i - 1] - Step * Mathf.Sin(mid);
        }

        // Elevation down the course, in the same units.
        _hy = new float[_n];
        // The row positions are turned back into course units to sample the height, and clamped so
        // the ends hold the first and last height.
        for (int i = 0; i < _n; i++)
            _hy[i] = -g.MainY(Mathf.Clamp((_x0 + i * Step) / scale, 0.0f, g.TotalX)) * scale;
        BuildFar();
        Switchbacks();

        var img = Image.CreateEmpty(_n, 1, false, Image.Format.Rgbaf);
        // The texture is RGBA float: centre x, z, heading and bank per row, read with texelFetch
        // by hd2d_bend_turn.
        for (int i = 0; i < _n; i++) img.SetPixel(i, 0, new Color(_cx[i], _cz[i], _th[i], _bk[i]));
        _texture = ImageTexture.CreateFromImage(img);

        Bounds = Footprint(g);
        Hd2dSight.Prepare(g);
    }

    /// <summary>Where a stand on a switchback sits: swept back into the mountain and up
    /// its slope, with how much of that applies. Null off a switchback.</summary>
    public static (Vector3 at, float speed)? SwitchbackStand(float x, Vector3 at)
    {
        if (!Bent) return null;
        foreach (var (a, b, down) in _switchbacks)
        {
            if (x < a || x > b) continue;

            // The weight eases in over the lead and out over the tail of the climb.
            float weight = SmoothStep((x - a) / SwitchbackLead) * SmoothStep((b - x) / SwitchbackTail);

            return (at + down * SwitchbackBack + Vector3.Up * SwitchbackBack * Mathf.Tan(Mathf.DegToRad(SwitchbackPitch)), weight);
        }
        return null;
    }

    /// <summary>Groups switchback bends closer than SwitchbackJoin into one climb, widened
    /// by the lead and tail, with the way back into the mountain at its start.</summary>
    private static void Switchbacks()
    {
        _switchbacks.Clear();
        for (int i = 0; i < _switchbackTurns.Count;)
        {
            int j = i;
            while (j + 1 < _switchbackTurns.Count && _switchbackTurns[j + 1].a - _switchbackTurns[j].b < SwitchbackJoin)
                j++;

            float a = _switchbackTurns[i].a - SwitchbackLead;
            float b = _switchbackTurns[j].b + SwitchbackTail;

            float heading = Hd2dCurve.Centre(a).th;
            // Down is the sideways direction at the climb's start, signed by the first bend's
            // turn.
            _switchbacks.Add((a, b, new Vector3(Mathf.Sin(heading), 0.0f, Mathf.Cos(heading)) * Mathf.Sign(_switchbackTurns[i].dir)));
            i = j + 1;
        }
    }

    /// <summary>True where a point is between the two legs of a switchback's mountain,
    /// so the ground there can be flattened.</summary>
    public static bool BetweenLegs(Vector3 s)
    {
        // Points on the road band are never between the legs.
        if (!Bent || (s.Z >= -2.0f && s.Z <= NearZ) || !InSwitchback(s.X)) return false;

        return s.Z > NearZ
            ? NearReach(s.X) != float.PositiveInfinity
            : CreaseAt(s.X, false) != float.PositiveInfinity;
    }

    /// <summary>Where the ground goes, in world space, along the whole course.</summary>
    private static Aabb Footprint(TrackGeometry g)
    {
        float scale = 1.0f / 24.0f;
        const float way = 160.0f;
        float x0 = -2000.0f * scale - way;
        float x1 = (g.TotalX + 3000.0f) * scale + way;

        float lo = float.MaxValue;
        float hi = float.MinValue;
        for (float x = 0; x <= g.TotalX; x += 24.0f)
        {
            float y = -g.MainY(x) * scale;
            lo = Mathf.Min(lo, y);
            hi = Mathf.Max(hi, y);
        }
        float bank = 0.0f;  // highest bank there is anywhere
        foreach (float w in _bk) bank = Mathf.Max(bank, Mathf.Abs(w));
        hi += bank * (Hd2dTerrain.TrackNearZ - Hd2dTerrain.TrackFarZ);
        // The box is grown from the warped low near edge and the high far edge along the whole
        // course. The bank's tallest rise is added so that banked country is not culled.
        var box = new Aabb(Warp(new Vector3(x0, lo - SwitchbackTail, Hd2dTerrain.FlankZ)), Vector3.Zero);
        for (float x = x0; x < x1 + 1; x += 1)
        {
            box = box.Expand(Warp(new Vector3(Mathf.Min(x, x1), lo - SwitchbackTail, Hd2dTerrain.FlankZ)));
            box = box.Expand(Warp(new Vector3(Mathf.Min(x, x1), hi + 10, Hd2dTerrain.FarZ - FarDepth)));
        }
        return box;
    }

    /// <summary>The heading down the centre-line, one row a unit, and the bank
    /// along it. Bends too tight for their kind are widened until they are not.</summary>
    private static float[] Heading(TrackGeometry g, int n, out float[] bank)
    {
        float scale = 1.0f / 24.0f;
        var bends = new List<(float mid, float width, float turn)>();
        var limits = new List<float>();
        var banked = new List<(int bend, float slope)>();

        for (int s = 0; s < g.Course.Segments.Length; s++)
        {
            int strength = g.Course.Segments[s].Bend;
            int level = Math.Min(Math.Abs(strength), Turns.Length - 1);
            if (level == 0) continue;

            float turn = Mathf.DegToRad(Turns[level]) * Math.Sign(strength);
            float a = g.StartX[s] * scale;
            float b = g.StartX[s + 1] * scale;
            float limit = RaceDirector.Switchback(g.Course, s) ? SwitchbackCurvature : MaxCurvature;
            // A bend is at least 10% wider than its segment. It is also wide enough that the even
            // middle turns at 70% of its limit: Smooth's peak rate is turn/(width*0.7).
            float width = Mathf.Max((b - a) * 1.1f, Mathf.Abs(turn) / (0.7f * limit));
            limits.Add(limit);
            if (g.Course.Segments[s].Banked && Banking)
                banked.Add((bends.Count, Mathf.Tan(Mathf.DegToRad(BankDegrees[Math.Min(level, BankDegrees.Length - 1)]))));
            bends.Add(((a + b) / 2.0f, width, turn));
        }

        var heading = new float[n];
        for (int pass = 0; pass < 40; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                float x = _x0 + i * Step;
                float th = 0.0f;
                foreach (var (mid, width, turn) in bends)
                    th += turn * Smooth((x - (mid - width / 2.0f)) / width);
                heading[i] = th;
            }

            // Find the row that turns furthest past what its bend allows.
            int worst = -1;
            float over = 0.0f;
            for (int i = 1; i + 1 < n; i++)
            {
                float x = _x0 + i * Step;
                float limit = MaxCurvature;
                for (int k = 0; k < bends.Count; k++)
                    if (Mathf.Abs(x - bends[k].mid) < bends[k].width / 2.0f)
                        limit = Mathf.Max(limit, limits[k]);
                // The curvature is a central difference of the heading, compared with the loosest
                // limit of any bend covering this row. The 2% slack keeps the loop from chasing
                // rounding.
                float ratio = Mathf.Abs(heading[i + 1] - heading[i - 1]) / (2.0f * Step) / (limit * 1.02f);
                if (ratio > Mathf.Max(1.0f, over))
                {
                    worst = i;
                    over = ratio;
                }
            }
            if (worst < 0) break;

            float at = _x0 + worst * Step;
            // Each pass widens, by 8%, every bend covering the row that is worst over its limit.
            // At most 40 passes are run, so a bend may still end a little over.
            for (int k = 0; k < bends.Count; k++)
                if (Mathf.Abs(at - bends[k].mid) < bends[k].width / 2.0f)
                    bends[k] = (bends[k].mid, bends[k].width * 1.08f, bends[k].turn);
        }

        // How far in the country may come on the inside of a tight left-hand switchback bend.
        _inside = new float[n];
        Array.Fill(_inside, -Hd2dTerrain.FarZ + 4.0f);
        for (int k = 0; k < bends.Count; k++)
        {
            var (mid, width, turn) = bends[k];
            // Only switchback bends, with a tighter limit, and positive turns get an inside limit.
            if (limits[k] <= MaxCurvature || turn <= 0.0f) continue;

            float a = mid - width / 2.0f;
            float b = mid + width / 2.0f;
            // Radius is 80% of the tightest turning radius. Past the bend, the limit fades back to
            // the default over InsideFade.
            float radius = InsideFrom / limits[k];
            for (int i = 0; i < n; i++)
            {
                float x = _x0 + i * Step;
                float off = Mathf.Max(0.0f, Mathf.Max(a - x, x - b));
                _inside[i] = Mathf.Min(_inside[i], Mathf.Lerp(radius, -Hd2dTerrain.FarZ + 4.0f, SmoothStep(off / InsideFade)));
            }
        }

        _switchbackTurns.Clear();
        for (int k = 0; k < bends.Count; k++)
        {
            if (limits[k] > MaxCurvature)
                _switchbackTurns.Add((bends[k].mid - bends[k].width / 2.0f, bends[k].mid + bends[k].width / 2.0f, bends[k].turn));
        }

        _hairpins.Clear();
        foreach (var (mid, width, turn) in bends)
        {
            // A hairpin is any bend turning through the last, largest entry of Turns. The small
            // tolerance covers float rounding in DegToRad.
            if (Mathf.Abs(turn) >= Mathf.DegToRad(Turns[Turns.Length - 1]) - 0.001f)
                _hairpins.Add((mid - width / 2.0f, mid + width / 2.0f));
        }

        bank = new float[n];
        foreach (var (k, slope) in banked)
        {
            var (mid, width, turn) = bends[k];
            float sign = Mathf.Sign(turn);
            for (int i = 0; i < n; i++)
                bank[i] += sign * slope * Rate((_x0 + i * Step - (mid - width / 2.0f)) / width);
        }
        return heading;
    }

    /// <summary>How much of a bank applies a share t of the way through its bend:
    /// rising over the first Ease, full in the middle, falling over the last Ease.</summary>
    private static float Rate(float t)
    {
        if (t <= 0.0f || t >= 1.0f) return 0.0f;
        // A bank ramps linearly over the first and last Ease of its bend. Example: at t = 0.15 it
        // is half on.
        return Mathf.Min(1.0f, Mathf.Min(t, 1.0f - t) / Ease);
    }

    /// <summary>How much of a bend's turn is done a share t of the way through it: easing
    /// in over the first Ease, turning evenly, and easing out over the last Ease.</summary>
    private static float Smooth(float t)
    {
        const float rate = 1.0f / (1.0f - Ease);
        t = Mathf.Clamp(t, 0.0f, 1.0f);
        // The turn rate rises linearly from 0, peaks at rate over the even middle, and falls back,
        // so that Smooth(0)=0, Smooth(1)=1 and the pieces meet with equal slope.
        if (t < Ease) return rate * t * t / (2.0f * Ease);
        if (t > 1.0f - Ease) return 1.0f - rate * (1.0f - t) * (1.0f - t) / (2.0f * Ease);
        return rate * (t - Ease / 2.0f);
    }

    /// <summary>The centre-line point and heading at a course position, carried on
    /// straight past either end.</summary>
    private static (float x, float z, float th) Centre(float x)
    {
        float f = (x - _x0) / Step;
        // The clamp plus the Math.Min on the index keep i+1 in range. The part of f that was
        // clamped off is then carried straight along the end heading.
        float fc = Mathf.Clamp(f, 0.0f, _n - 1);
        int i = Math.Min((int)Mathf.Floor(fc), _n - 2);
        float t = fc - i;
        float cx = Mathf.Lerp(_cx[i], _cx[i + 1], t);
        float cz = Mathf.Lerp(_cz[i], _cz[i + 1], t);
        float th = Mathf.Lerp(_th[i], _th[i + 1], t);
        float past = (f - fc) * Step;
        return (cx + Mathf.Cos(th) * past, cz - Mathf.Sin(th) * past, th);
    }

    /// <summary>The bank's slope at a course position.</summary>
    public static float BankAt(float x)
    {
        if (!Bent) return 0.0f;
        float f = (x - _x0) / Step;
        // There is no bank at or past either end of the centre-line.
        if (f <= 0.0f || f >= _n - 1) return 0.0f;
        int i = (int)f;
        return Mathf.Lerp(_bk[i], _bk[i + 1], f - i);
    }

    /// <summary>How far the bank lifts a point.</summary>
    public static float Rise(float x, float z)
    {
        return RiseBy(BankAt(x), z);
    }

    /// <summary>The highest the bank lifts anything at a course position.</summary>
    public static float RiseTop(float x)
    {
        return Mathf.Abs(BankAt(x)) * (Hd2dTerrain.TrackNearZ - Hd2dTerrain.TrackFarZ);
    }

    private static float RiseBy(float k, float z)
    {
        if (k == 0.0f) return 0.0f;
        float z0 = Hd2dTerrain.TrackFarZ;
        float z1 = Hd2dTerrain.TrackNearZ;
        float top = Mathf.Abs(k) * (z1 - z0);
        float past;
        if (k > 0.0f)
        {
            if (z <= z0) return 0.0f;
            // Across the road the lift rises linearly from the low edge. Past the high edge it is
            // held for BankHold, then eased to 0 over BankDrop. Example: k = 0.2 over a road 4
            // wide gives a top of 0.8.
            if (z <= z1) return k * (z - z0);
            past = z - z1;
        }
        else
        {
            if (z >= z1) return 0.0f;
            if (z >= z0) return -k * (z1 - z);
            past = z0 - z;
        }
        if (past <= BankHold) return top;
        return top * (1.0f - SmoothStep((past - BankHold) / BankDrop));
    }

    private static float SmoothStep(float t)
    {
        t = Mathf.Clamp(t, 0.0f, 1.0f);
        return t * t * (3.0f - 2.0f * t);
    }

    /// <summary>The slope of the bank's lift along the course and across it.</summary>
    public static (float dx, float dz) RiseSlope(float x, float z)
    {
        float k = BankAt(x);
        // Where there is no bank here or a quarter unit either side, the slope is 0. This skips
        // the finite differences.
        if (k == 0.0f && BankAt(x - 0.25f) == 0.0f && BankAt(x + 0.25f) == 0.0f) return (0.0f, 0.0f);
        return ((Rise(x + 0.25f, z) - Rise(x - 0.25f, z)) / 0.5f, (RiseBy(k, z + 0.25f) - RiseBy(k, z - 0.25f)) / 0.5f);
    }

    /// <summary>A far-side depth pulled in softly so it never comes past the inside limit.</summary>
    private static float Inside(float x, float z)
    {
        // Points on the road, or less than 24 out, are never pulled in.
        if (z > -24.0f) return z;
        float f = Mathf.Clamp((x - _x0) / Step, 0.0f, _n - 1);
        int i = Math.Min((int)f, _n - 2);
        float limit = Mathf.Lerp(_inside[i], _inside[i + 1], f - i);
        float over = -z - limit;
        if (over <= 0.0f) return z;
        float soft = 3.6f;
        // Past the limit the depth tends to limit + 3.6, with slope 1 at the limit, so the pull-in
        // has no kink.
        return -(limit + soft * (1.0f - Mathf.Exp(-over / soft)));
    }

    /// <summary>The course's heading at a position.</summary>
    public static float Heading(float x)
    {
        if (!Bent) return 0.0f;
        return Centre(x).th;
    }

    public static float Curvature(float x)
    {
        return Mathf.Abs(SignedCurvature(x));
    }

    public static float SignedCurvature(float x)
    {
        if (!Bent) return 0.0f;
        // A central difference over 2 units gives radians per unit.
        return (Centre(x + 1.0f).th - Centre(x - 1.0f).th) / 2.0f;
    }

    /// <summary>Where a point of the straight course is on the bent one.</summary>
    public static Vector3 Warp(Vector3 s)
    {
        return Warp(s, out _);
    }

    /// <summary>Where a point of the straight course is on the bent one, and the heading there.</summary>
    public static Vector3 Warp(Vector3 s, out float turn)
    {
        turn = 0.0f;
        if (!Bent) return s;

        // Past the near edge, near country has rows of its own only when the course turns right.
        // Otherwise it is bent rigidly with the centre-line, as below.
        if (s.Z > NearZ && TurnsRight)
        {
            Vector2 p = Near(s.X, s.Z - NearZ, out turn);
            return new Vector3(p.X, s.Y + Rise(s.X, s.Z) + Fill(s.X, s.Z - NearZ) - Dip(_nearReach, _nearFaces, s.X, s.Z - NearZ) + Lean(_nearLean, _nearReach, s.X, s.Z - NearZ), p.Y);
        }
        if (s.Z >= Hd2dTerrain.FarZ)
        {
            var (cx, cz, th) = Centre(s.X);
            turn = th;
            float z = Inside(s.X, s.Z);
            return new Vector3(cx + Mathf.Sin(th) * z, s.Y + Rise(s.X, s.Z) + Downhill(s.X, s.Z), cz + Mathf.Cos(th) * z);
        }
        Vector2 q = Far(s.X, Hd2dTerrain.FarZ - s.Z, out turn);
        return new Vector3(q.X, s.Y - Dip(_farReach, _farFaces, s.X, Hd2dTerrain.FarZ - s.Z) + Lean(_farLean, _farReach, s.X, Hd2dTerrain.FarZ - s.Z), q.Y);
    }

    /// <summary>As Warp, giving the sine and cosine of the heading; level leaves the height alone.</summary>
    public static Vector3 WarpSinCos(Vector3 s, out float sin, out float cos, bool level = false)
    {
        sin = 0.0f;
        cos = 1.0f;
        if (!Bent) return s;

        if (s.Z > NearZ && TurnsRight)
        {
            Vector2 p = Near(s.X, s.Z - NearZ, out float nearTurn);
            sin = Mathf.Sin(nearTurn);
            cos = Mathf.Cos(nearTurn);
            return new Vector3(p.X, level ? s.Y : s.Y + Rise(s.X, s.Z) + Fill(s.X, s.Z - NearZ) - Dip(_nearReach, _nearFaces, s.X, s.Z - NearZ) + Lean(_nearLean, _nearReach, s.X, s.Z - NearZ), p.Y);
        }
        if (s.Z >= Hd2dTerrain.FarZ)
        {
            var (cx, cz, th) = Centre(s.X);
            sin = Mathf.Sin(th);
            cos = Mathf.Cos(th);
            float z = Inside(s.X, s.Z);
            return new Vector3(cx + sin * z, level ? s.Y : s.Y + Rise(s.X, s.Z) + Downhill(s.X, s.Z), cz + cos * z);
        }
        Vector2 q = Far(s.X, Hd2dTerrain.FarZ - s.Z, out float farTurn);
        sin = Mathf.Sin(farTurn);
        cos = Mathf.Cos(farTurn);
        return new Vector3(q.X, level ? s.Y : s.Y - Dip(_farReach, _farFaces, s.X, Hd2dTerrain.FarZ - s.Z) + Lean(_farLean, _farReach, s.X, Hd2dTerrain.FarZ - s.Z), q.Y);
    }

    /// <summary>How much the warp stretches the ground's area around a point.</summary>
    public static float Squeeze(Vector3 s)
    {
        if (!Bent) return 1.0f;

        Vector3 a = Warp(s + new Vector3(0.5f, 0, 0)) - Warp(s - new Vector3(0.5f, 0, 0));
        Vector3 b = Warp(s + new Vector3(0, 0, 0.5f)) - Warp(s - new Vector3(0, 0, 0.5f));
        // This is the cross product of the warped unit steps along and across, so 1 means area is
        // kept and a value near 0 means folded.
        return Mathf.Abs(a.X * b.Z - a.Z * b.X) / (Step * Step);
    }

    /// <summary>Turn a displayed point back into impostor space.</summary>
    public static Vector3 Unwarp(Vector3 w)
    {
        if (!Bent) return w;

        // Start from the nearest sampled row of the centre-line.
        int column = 0;
        float best = float.MaxValue;
        // Every fourth row is checked for a starting guess. Newton-style steps then slide x along
        // the heading until the point is square across from the centre-line.
        for (int i = 0; i < _n; i += 4)
        {
            float dx = w.X - _cx[i];
            float dz = w.Z - _cz[i];
            float d = dx * dx + dz * dz;
            if (d < best)
                (column, best) = (i, d);
        }
        float x = _x0 + column * Step;
        float depth = 0.0f;
        for (int iteration = 0; iteration < 12; iteration++)
        {
            (float curveX, float lateralY, float curveAngle) iz = Centre(x);
            float z = w.X - iz.curveX;
            float previous = w.Z - iz.lateralY;
            float displacement = z * Mathf.Cos(iz.curveAngle) - previous * Mathf.Sin(iz.curveAngle);
            depth = z * Mathf.Sin(iz.curveAngle) + previous * Mathf.Cos(iz.curveAngle);
            x += displacement;
            if (Mathf.Abs(displacement) < 0.0001f) break;
        }
        return new Vector3(x, w.Y - Rise(x, depth), depth);
    }

    /// <summary>The impostor point whose displayed place is this one, given the
    /// track position that the point being worked on belongs to.</summary>
    public static (float x, float depth) Across(Vector3 w, float x)
    {
        if (!Bent) return (w.X, w.Z);
        float depth = 0.0f;
        for (int iteration = 0; iteration < 12; iteration++)
        {
            (float curveX, float lateralY, float curveAngle) iz = Centre(x);
            float z = w.X - iz.curveX;
            float previous = w.Z - iz.lateralY;
            float displacement = z * Mathf.Cos(iz.curveAngle) - previous * Mathf.Sin(iz.curveAngle);
            depth = z * Mathf.Sin(iz.curveAngle) + previous * Mathf.Cos(iz.curveAngle);
            // Steps are clamped to 8 units so a far guess on a tight bend does not jump onto
            // another leg of the course.
            x += Mathf.Clamp(displacement, -8.0f, 8.0f);
            if (Mathf.Abs(displacement) < 0.001f) break;
        }
        return (x, depth);
    }

    /// <summary>Where a straight segment across the road really is: its two ends are
    /// warped first and the point between them is brought back.</summary>
    public static (float x, float depth) Cut(float from, float to, float u, float z)
    {
        if (!Bent) return (Mathf.Lerp(from, to, u), z);
        Vector3 a = Warp(new Vector3(from, 0, z));
        Vector3 b = Warp(new Vector3(to, 0, z));
        return Across(a.Lerp(b, u), Mathf.Lerp(from, to, u));
    }

    /// <summary>The shader code that bends a point the way Warp does on the road.</summary>
    public static string ShaderCode =>
        ShaderTemplate.Replace("Z0", F(Hd2dTerrain.TrackFarZ)).Replace("Z1", F(Hd2dTerrain.TrackNearZ)).Replace("HOLD", F(BankHold)).Replace("DROP", F(BankDrop));

    private static string F(float v)
    {
        // The format always writes a decimal point, so GLSL reads the result as a float.
        return v.ToString("0.0#####", CultureInfo.InvariantCulture);
    }

    /// <summary>Hands the centre-line and its span to a material.</summary>
    public static void Apply(ShaderMaterial m)
    {
        if (_texture != null) m.SetShaderParameter("hd2d_curve", _texture);
        m.SetShaderParameter("hd2d_curve_span", Span);
    }

    private static void BuildFar()
    {
        var far = Rows(Hd2dTerrain.FarZ, -1.0f, Depths, "far");
        _far = far.grid;
        _farTurn = far.turns;
        _farReach = far.reach;
        _farFaces = far.faces;
        _farLean = far.lean;
        _farPartner = far.partners;
        // Near rows are cleared when the course never turns right, so the readers return 0 or
        // infinity for the near side.
        if (!_right)
        {
            _near = new Vector2[0, 0];
            _nearTurn = new float[0, 0];
            _nearReach = null;
            _nearFaces = null;
            _nearLean = null;
            _nearPartner = null;
            return;
        }
        var near = Rows(NearZ, 1.0f, NearDepths, "near");
        _near = near.grid;
        _nearTurn = near.turns;
        _nearReach = near.reach;
        _nearFaces = near.faces;
        _nearLean = near.lean;
        _nearPartner = near.partners;
    }

    /// <summary>Lays the rows of country out from one edge of the road, smoothing the
    /// heading more and more with depth until no piece of it folds over another. Where
    /// smoothing alone cannot do it near a hairpin, the folded country is gathered in.</summary>
    private static (Vector2[,] grid, float[,] turns, float[] reach, float[] faces, float[] lean, int[] partners) Rows(float edge, float way, float[] depths, string name)
    {
        int rows = depths.Length;
        var grid = new Vector2[rows, _n];
        var turns = new float[rows, _n];
        if (!Bent) return (grid, turns, null, null, null, null);

        float[] rates = { 2.0f, 4.0f, 8.0f, 16.0f, 32.0f, 64.0f, 128.0f };
        foreach (float rate in rates)
        {
            // Each row blurs the course heading by a sigma that grows with its mid-depth, so the
            // far country turns more gently than the road. The rates double until the rows stop
            // folding.
            Lay(grid, edge, way, depths, (k, phi) => Blur(_th, rate * (depths[k] + depths[k - 1]) / 2.0f / Step));
            if (Unfolded(grid, depths, way, null))
            {
                Headings(grid, turns);
                return (grid, turns, null, null, null, null);
            }
        }

        float[] reach = null;
        float[] faces = null;
        float[] lean = null;
        int[] partners = null;
        if (_hairpins.Count > 0)
        {
            var smoothed = new float[_n];
            for (int i = 0; i < _n; i++)
            {
                float x = _x0 + i * Step;
                float close = 0.0f;
                foreach (var (a, b) in _hairpins)
                    close = Mathf.Max(close, 1.0f - Mathf.Max(0.0f, Mathf.Max(a - HairpinPad - x, x - b - HairpinPad)) / HairpinEase);
                smoothed[i] = 1.0f - Mathf.Clamp(close, 0.0f, 1.0f);
            }
            // Near a hairpin the rows keep the road's own heading, through smoothed = 0, rather
            // than the blurred one. The fold is left for Crease and Gather to pull in.
            Lay(grid, edge, way, depths, (k, phi) =>
            {
                float[] blurred = Blur(_th, 2.0f * (depths[k] + depths[k - 1]) / 2.0f / Step);
                for (int j = 0; j < _n; j++) phi[j] = Mathf.Lerp(_th[j], blurred[j], smoothed[j]);
                return phi;
            });
            reach = Crease(grid, depths, way, edge, out faces, out lean, out partners);
            if (reach != null) Gather(grid, depths, reach);
            // After gathering, a cell only has to keep its share of what the gathered spacing
            // allows, which is why Unfolded is given the reach.
            if (Unfolded(grid, depths, way, reach))
            {
                Headings(grid, turns);
                return (grid, turns, reach, faces, lean, partners);
            }
        }

        // The last attempt is returned anyway, along with a warning, so the course can still be
        // drawn.
        Headings(grid, turns);
        GD.PushWarning("Hd2dCurve: the " + name + " country folds on this course even smoothed as far as it goes.");
        return (grid, turns, reach, faces, lean, partners);
    }

    /// <summary>Lays the first row along the road's edge and each row after it one depth
    /// step further out along the heading the given function returns for it.</summary>
    private static void Lay(Vector2[,] grid, float edge, float way, float[] depths, Func<int, float[], float[]> heading)
    {
        var phi = new float[_n];
        for (int i = 0; i < _n; i++)
        {
            float z = Inside(_x0 + i * Step, edge);
            grid[0, i] = new Vector2(_cx[i] + Mathf.Sin(_th[i]) * z, _cz[i] + Mathf.Cos(_th[i]) * z);
        }
        for (int r = 1; r < depths.Length; r++)
        {
            float gap = depths[r] - depths[r - 1];
            float[] th = heading(r, phi);
            for (int i = 0; i < _n; i++)
                grid[r, i] = grid[r - 1, i] + new Vector2(Mathf.Sin(th[i]), Mathf.Cos(th[i])) * (way * gap);
        }
    }

    /// <summary>The heading along each row, from its neighbours.</summary>
    private static void Headings(Vector2[,] grid, float[,] turns)
    {
        for (int i = 0; i < _n; i++) turns[0, i] = _th[i];
        for (int r = 1; r < grid.GetLength(0); r++)
        {
            for (int i = 0; i < _n; i++)
            {
                Vector2 d = grid[r, Math.Min(i + 1, _n - 1)] - grid[r, Math.Max(i - 1, 0)];
                // When two neighbours coincide, the heading from the row nearer the road is kept.
                turns[r, i] = d.LengthSquared() > 1e-8f ? Mathf.Atan2(-d.Y, d.X) : turns[r - 1, i];
            }
        }
    }

    /// <summary>True where every cell of the rows keeps enough of its area to be unfolded.</summary>
    private static bool Unfolded(Vector2[,] grid, float[] depths, float way, float[] reach)
    {
        for (int r = 0; r + 1 < depths.Length; r++)
        {
            float gap = depths[r + 1] - depths[r];
            float area = way * Step * gap;
            for (int i = 0; i + 1 < _n; i++)
            {
                float least = Spill;
                if (reach != null)
                {
                    float limit = Mathf.Min(reach[i], reach[i + 1]);
                    // When gathered, the allowed area scales with how far the gathered depths
                    // actually spread across this row gap. The small subtraction absorbs rounding.
                    least = Spill * (Gathered(depths[r + 1], limit) - Gathered(depths[r], limit)) / gap - 0.001f;
                }
                Vector2 a0 = grid[r, i];
                Vector2 b0 = grid[r, i + 1];
                Vector2 a1 = grid[r + 1, i];
                Vector2 b1 = grid[r + 1, i + 1];
                // The signed areas of the cell's two triangles, over its straight-line area. A
                // negative value means the cell has flipped, and a small one means it is crushed.
                if (Cross(b0 - a0, a1 - a0) / area < least || Cross(b1 - b0, a1 - b0) / area < least) return false;
            }
        }
        return true;

        static float Cross(Vector2 p, Vector2 q) => p.X * q.Y - p.Y * q.X;
    }

    /// <summary>Walks the rows out from the road and finds, per column, the depth at which
    /// the country folds or runs into country laid from a far-off part of the course.
    /// Null where nothing does.</summary>
    private static float[] Crease(Vector2[,] grid, float[] depths, float way, float edge, out float[] faces, out float[] lean, out int[] partners)
    {
        faces = null;
        lean = null;
        partners = null;
        int rows = depths.Length;
        int n = _n;
        // This marks a column that never meets anything. It is twice the deepest row, so readers
        // test for it at that value less 1 and return infinity.
        float unmet = 2.0f * depths[depths.Length - 1];
        float far = Hd2dTerrain.FarZ;
        float near = NearZ;

        var lo = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 hi = -lo;
        foreach (Vector2 p in grid)
        {
            lo = lo.Min(p);
            hi = hi.Max(p);
        }
        for (int i = 0; i < n; i++)
        {
            foreach (float z in new[] { far, near })
            {
                Vector2 p = Plain(i, z);
                lo = lo.Min(p);
                hi = hi.Max(p);
            }
        }
        lo -= Vector2.One * 4.0f * CreaseCell;
        int w = (int)((hi.X - lo.X) / CreaseCell) + 10;
        int h = (int)((hi.Y - lo.Y) / CreaseCell) + 10;

        // Which column owns each cell of the map, starting with the road itself.
        var owner = new int[w * h];
        var stamp = new int[w * h];
        Array.Fill(owner, -1);
        // The road band itself is stamped first, sampled every half column and half unit across.
        // That way country running back onto the road counts as a meeting.
        for (int i = 0; i < n; i++)
        {
            for (float z = far; z <= near + 0.001f; z += 0.5f)
            {
                foreach (float f in new[] { i, i + 0.5f })
                {
                    if (f <= n - 1) owner[Cell(Plain(f, z))] = i;
                }
            }
        }

        var reach = new float[n];
        Array.Fill(reach, unmet);
        var alive = new bool[n];
        Array.Fill(alive, true);
        bool met = false;
        var found = new List<(int col, float depth, bool meeting, int other)>();
        var cells = new List<int>(64);
        int pass = 0;
        var meets = new float[n];
        var partner = new int[n];
        Array.Fill(partner, -1);

        for (int k = 0; k + 1 < rows; k++)
        {
            float gap = depths[k + 1] - depths[k];
            int steps = Math.Max(1, Mathf.CeilToInt(gap / CreaseCell));
            for (int s = 0; s < steps; s++)
            {
                pass++;
                float fa = (float)s / steps;
                float fb = (float)(s + 1) / steps;
                float mid = depths[k] + gap * (fa + fb) / 2.0f;
                float end = depths[k] + gap * fb + 0.5f;

                // The cells a strip of one column crosses between fa and fb.
                void Trace(int col)
                {
                    cells.Clear();
                    Vector2 a0 = grid[k, col].Lerp(grid[k + 1, col], fa);
                    Vector2 b0 = grid[k, col + 1].Lerp(grid[k + 1, col + 1], fa);
                    Vector2 a1 = grid[k, col].Lerp(grid[k + 1, col], fb);
                    Vector2 b1 = grid[k, col + 1].Lerp(grid[k + 1, col + 1], fb);
                    int count = Math.Clamp(Mathf.CeilToInt(Mathf.Max(a0.DistanceTo(b0), a1.DistanceTo(b1))), 1, 12);
                    for (int j = 0; j <= count; j++)
                    {
                        float t = (float)j / count;
                        Vector2 p = a0.Lerp(b0, t);
                        Vector2 q = a1.Lerp(b1, t);
                        cells.Add(Cell(p));
                        cells.Add(Cell((p + q) / 2.0f));
                        cells.Add(Cell(q));
                    }
                }

                found.Clear();
                for (int i = 0; i + 1 < n; i++)
                {
                    if (!alive[i] || !alive[i + 1]) continue;

                    Vector2 a0 = grid[k, i].Lerp(grid[k + 1, i], fa);
                    Vector2 b0 = grid[k, i + 1].Lerp(grid[k + 1, i + 1], fa);
                    Vector2 a1 = grid[k, i].Lerp(grid[k + 1, i], fb);
                    Vector2 b1 = grid[k, i + 1].Lerp(grid[k + 1, i + 1], fb);
                    float area = way * Step * gap * (fb - fa);
                    if (Mathf.Min(Cross(b0 - a0, a1 - a0), Cross(b1 - b0, a1 - b0)) / area < CreaseSqueeze)
                    {
                        found.Add((i, mid, false, -1));
                    }
                    else
                    {
                        Trace(i);
                        foreach (int c in cells)
                        {
                            // A stamp from an earlier pass means the country was laid before this
                            // step. Only columns more than CreaseApart away count, because close
                            // neighbours always share cells.
                            if (owner[c] >= 0 && stamp[c] < pass && Math.Abs(owner[c] - i) > CreaseApart)
                            {
                                // A meeting is recorded at the end of the step plus 0.5, whereas a
                                // squeeze is recorded at its middle.
                                found.Add((i, end, true, owner[c]));
                                break;
                            }
                        }
                    }
                }
                foreach (var (col, depth, meeting, other) in found) Meet(col, depth, meeting, other);

                // Country laid in this same step from far-off columns meets here too.
                for (int i = 0; i + 1 < n; i++)
                {
                    if (!alive[i] || !alive[i + 1]) continue;

                    Trace(i);
                    foreach (int c in cells)
                    {
                        // A cell already claimed in this same pass by a distant column means both
                        // columns reached it together, so both are stopped and each names the
                        // other as its partner.
                        if (stamp[c] == pass)
                        {
                            if (Math.Abs(owner[c] - i) <= CreaseApart) continue;
                            int other = owner[c];
                            Meet(other, end, true, i);
                            Meet(i, end, true, other);
                            break;
                        }
                        owner[c] = i;
                        stamp[c] = pass;
                    }
                }
            }
        }
        if (!met) return null;

        float[] limit = Spread(Spread(reach, Mathf.Min), Mathf.Max);
        // These two sweeps limit the reach to change by at most CreaseSlope per column in either
        // direction, so the gathered edge has no cliffs.
        for (int i = 1; i < n; i++) limit[i] = Mathf.Min(limit[i], limit[i - 1] + CreaseSlope);
        for (int i = n - 2; i >= 0; i--) limit[i] = Mathf.Min(limit[i], limit[i + 1] + CreaseSlope);
        float[] smooth = limit;
        for (int r = 0; r < 3; r++) smooth = Box(smooth, 2);
        // The blur may only lower the reach, never push it past the limited value, so no column is
        // let further out than it can go.
        for (int i = 0; i < n; i++) smooth[i] = Mathf.Min(smooth[i], limit[i]);

        faces = Box(Box(meets, CreaseSpread), CreaseSpread);
        var tilt = new float[n];
        // The tilt is half the height difference to the column it meets, so the two sides lean
        // toward a shared middle.
        for (int i = 0; i < n; i++) tilt[i] = partner[i] >= 0 ? (_hy[partner[i]] - _hy[i]) / 2.0f : 0.0f;
        lean = Box(Box(tilt, CreaseSpread), CreaseSpread);
        partners = partner;
        return smooth;

        Vector2 Plain(float col, float z)
        {
            var (cx, cz, th) = Centre(_x0 + col * Step);
            return new Vector2(cx + Mathf.Sin(th) * z, cz + Mathf.Cos(th) * z);
        }

        float Cross(Vector2 p, Vector2 q) => p.X * q.Y - p.Y * q.X;

        int Cell(Vector2 p) => (int)((p.Y - lo.Y) / CreaseCell) * w + (int)((p.X - lo.X) / CreaseCell);

        void Meet(int col, float depth, bool meeting, int other = -1)
        {
            // A meeting stops both columns bordering the strip. Only a shallower depth replaces a
            // stored reach, so the first meeting found is the one that holds.
            for (int j = col; j <= Math.Min(col + 1, n - 1); j++)
            {
                if (depth < reach[j])
                {
                    reach[j] = depth;
                    meets[j] = meeting ? 1 : 0;
                    partner[j] = meeting ? other : -1;
                }
                alive[j] = false;
            }
            met = true;
        }
    }

    private static float[] Spread(float[] v, Func<float, float, float> pick)
    {
        var result = new float[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            float best = v[i];
            for (int j = Math.Max(0, i - CreaseSpread); j <= Math.Min(v.Length - 1, i + CreaseSpread); j++)
                best = pick(best, v[j]);
            result[i] = best;
        }
        return result;
    }

    /// <summary>Where a depth lands once the country is gathered in short of its reach.</summary>
    private static float Gathered(float depth, float reach)
    {
        // Top is the reach plus a little spare: a tenth of the reach, but never more than
        // CreaseOver. So a reach of 20 gives a top of 22, and a reach of 100 gives 105.
        float top = reach + Mathf.Min(CreaseOver, CreaseSqueeze * reach);
        float keep = CreaseKeep * top;
        if (depth <= keep) return depth;
        // Past the kept share, depths ease toward top without ever reaching it. The slope is 1 at
        // keep, so the join is smooth. Example: with reach 20, top is 22 and keep 13.2, and a
        // depth of 30 lands near 20.9.
        return top - (top - keep) * Mathf.Exp(-(depth - keep) / (top - keep));
    }

    private static void Gather(Vector2[,] grid, float[] depths, float[] reach)
    {
        int rows = depths.Length;
        var column = new Vector2[rows];
        for (int i = 0; i < _n; i++)
        {
            // A column whose kept share already reaches past the last row is never pulled in, so
            // it is left as laid.
            if (reach[i] * CreaseKeep >= depths[depths.Length - 1]) continue;

            // The column is copied first because grid is overwritten row by row while it is still
            // being read from.
            for (int r = 0; r < rows; r++) column[r] = grid[r, i];
            int u = 0;
            for (int r = 1; r < rows; r++)
            {
                float ideal = Gathered(depths[r], reach[i]);
                while (u + 2 < rows && depths[u + 1] < ideal) u++;
                grid[r, i] = column[u].Lerp(column[u + 1], Mathf.Clamp((ideal - depths[u]) / (depths[u + 1] - depths[u]), 0.0f, 1.0f));
            }
        }
    }

    /// <summary>How far the near country reaches before it meets other country, or infinity.</summary>
    public static float NearReach(float x)
    {
        if (!TurnsRight || _nearReach == null) return float.PositiveInfinity;
        float reach = ReachAt(_nearReach, x);
        // A near reach still at its never-met value returns infinity. Otherwise it returns a Z
        // measured from the near edge.
        return reach >= 2.0f * NearDepths[NearDepths.Length - 1] - 1.0f ? float.PositiveInfinity : NearZ + reach;
    }

    /// <summary>The depth of the crease on one side at a course position, or infinity.</summary>
    public static float CreaseAt(float x, bool near, float past = 0.0f)
    {
        float[] reach = near ? _nearReach : _farReach;
        float[] depths = near ? NearDepths : Depths;
        if (!Bent || reach == null || near && !TurnsRight) return float.PositiveInfinity;
        float r = ReachAt(reach, x);
        return r >= 2.0f * depths[depths.Length - 1] - 1.0f ? float.PositiveInfinity : CreaseDepth(r, past);
    }

    private static float CreaseDepth(float reach, float past)
    {
        float spare = Mathf.Min(CreaseOver, CreaseSqueeze * reach);
        float top = reach + spare;
        float keep = CreaseKeep * top;
        // Inverse of Gathered's exponential tail: the depth at which a column has covered a share
        // (1 - past) of the spare it has left before the top. With past = 0 that is the depth
        // where only spare is left, and it tends to infinity as past tends to 1.
        return keep + (top - keep) * Mathf.Log((top - keep) / (spare * (1.0f - past)));
    }

    private static float ReachAt(float[] reach, float x)
    {
        float f = Mathf.Clamp((x - _x0) / Step, 0.0f, _n - 1);
        int i = Math.Min((int)f, _n - 2);
        return Mathf.Lerp(reach[i], reach[i + 1], f - i);
    }

    /// <summary>How far the country at a point is raised or lowered off its own height.</summary>
    public static float Lift(float x, float z)
    {
        if (!Bent) return 0.0f;
        if (z > NearZ)
        {
            if (!TurnsRight) return 0.0f;
            return Fill(x, z - NearZ) - Dip(_nearReach, _nearFaces, x, z - NearZ) + Lean(_nearLean, _nearReach, x, z - NearZ);
        }
        if (z >= Hd2dTerrain.FarZ) return 0.0f;
        return -Dip(_farReach, _farFaces, x, Hd2dTerrain.FarZ - z) + Lean(_farLean, _farReach, x, Hd2dTerrain.FarZ - z);
    }

    private static float Fill(float x, float depth)
    {
        if (_nearReach == null || depth <= 0.0f) return 0.0f;
        float reach = ReachAt(_nearReach, x);
        return (1.0f - SmoothStep((reach - FillNear) / (FillFar - FillNear))) * Hd2dTerrain.NearFall(depth);
    }

    private static float Dip(float[] reach, float[] faces, float x, float depth)
    {
        if (reach == null || faces == null) return 0.0f;
        float r = ReachAt(reach, x);
        if (depth < CreaseKeep * r) return 0.0f;
        float spare = Mathf.Min(CreaseOver, CreaseSqueeze * r);
        float face = ReachAt(faces, x);
        // Dip is applied only past the kept share. It sinks by the face share of CreaseDip across
        // the gathered spare, plus a steady sink beyond the crease depth.
        return face * CreaseDip * SmoothStep((Gathered(depth, r) - (r - spare)) / (2.0f * spare))
            + CreaseSink * Mathf.Max(0.0f, depth - CreaseDepth(r, 0.95f * (1.0f - face)));
    }

    private static float Lean(float[] lean, float[] reach, float x, float depth)
    {
        if (lean == null || reach == null || depth <= 0.0f) return 0.0f;
        float l = ReachAt(lean, x);
        if (l == 0.0f) return 0.0f;
        float floor = lean == _farLean && l < 0.0f ? DownhillShare : 0.0f;
        // The lean eases in across the reach. The far side, when leaning downhill, starts with
        // DownhillShare already applied right at the edge.
        return l * (floor + (1.0f - floor) * SmoothStep(depth / Mathf.Max(1.0f, ReachAt(reach, x))));
    }

    private static float Downhill(float x, float z)
    {
        if (_farLean == null || z >= Hd2dTerrain.TrackFarZ) return 0.0f;
        float l = ReachAt(_farLean, x);
        if (l >= 0.0f) return 0.0f;
        // The same downhill lean carries onto the far verge, from the track's far edge out to
        // FarZ, so there is no step.
        return l * DownhillShare * SmoothStep((Hd2dTerrain.TrackFarZ - z) / (Hd2dTerrain.TrackFarZ - Hd2dTerrain.FarZ));
    }

    /// <summary>Re-works the lean of the country on switchbacks from the height of the
    /// land where the two sides meet.</summary>
    public static void Settle(Func<float, float, float> land)
    {
        if (!Bent || _switchbacks.Count == 0) return;
        _farLean = Settled(_farLean, _farReach, _farPartner, false, land);
        if (_right) _nearLean = Settled(_nearLean, _nearReach, _nearPartner, true, land);
    }

    private static float[] Settled(float[] lean, float[] reach, int[] partner, bool near, Func<float, float, float> land)
    {
        if (lean == null || reach == null || partner == null) return lean;
        float edge = near ? NearZ : Hd2dTerrain.FarZ;
        float way = near ? 1 : -1;

        float At(int col)
        {
            float x = _x0 + col * Step;
            float depth = CreaseDepth(reach[col], 0.0f);
            return land(x, edge + way * depth) + (near ? Fill(x, depth) : 0.0f);
        }

        var result = new float[_n];
        for (int i = 0; i < _n; i++)
        {
            int other = partner[i];
            if (other < 0) continue;
            bool climb = InSwitchback(_x0 + i * Step) || InSwitchback(_x0 + other * Step);
            // On a climb, the lean comes from the land height at each side's crease. Elsewhere it
            // comes from the course's own elevations, as Crease did.
            result[i] = (climb ? At(other) - At(i) : _hy[other] - _hy[i]) / 2.0f;
        }
        return Box(Box(result, CreaseSpread), CreaseSpread);
    }

    /// <summary>How far a course position is from the nearest hairpin.</summary>
    public static float FromHairpin(float x)
    {
        float best = float.PositiveInfinity;
        if (!Bent) return best;
        foreach (var (a, b) in _hairpins)
            best = Mathf.Min(best, Mathf.Max(0.0f, Mathf.Max(a - x, x - b)));
        return best;
    }

    /// <summary>True where a course position is on a switchback climb.</summary>
    public static bool InSwitchback(float x)
    {
        foreach (var (a, b, _) in _switchbacks)
        {
            if (x >= a && x <= b) return true;
        }
        return false;
    }

    /// <summary>Three box passes standing in for a gaussian blur of the given sigma.</summary>
    private static float[] Blur(float[] v, float sigma)
    {
        // A sigma below half a unit is left unblurred.
        if (sigma < 0.5f) return (float[])v.Clone();
        // This radius makes three box passes of width 2r+1 approximate a gaussian of this sigma.
        // Example: sigma 10 gives r = 10.
        int r = Math.Max(1, (int)Mathf.Round((Mathf.Sqrt(1.0f + 4.0f * sigma * sigma) - 1.0f) / 2.0f));
        float[] result = (float[])v.Clone();
        for (int pass = 0; pass < 3; pass++) result = Box(result, r);
        return result;
    }

    /// <summary>A running mean of radius r, holding the end values past either end.</summary>
    private static float[] Box(float[] v, int r)
    {
        int n = v.Length;
        // The running sums are kept in double, because a single float would lose precision over
        // thousands of rows.
        var sum = new double[n + 1];
        for (int i = 0; i < n; i++) sum[i + 1] = sum[i] + v[i];
        var result = new float[n];
        for (int i = 0; i < n; i++)
        {
            int a = i - r;
            int b = i + r;
            double total = sum[Math.Min(b, n - 1) + 1] - sum[Math.Max(a, 0)];
            // Indices before the start and past the end stand in as copies of the end values, so
            // the mean does not sag at the ends.
            if (a < 0) total += (double)(-a) * v[0];
            if (b > n - 1) total += (double)(b - (n - 1)) * v[n - 1];
            result[i] = (float)(total / (2 * r + 1));
        }
        return result;
    }

    private static Vector2 Far(float x, float depth, out float turn)
    {
        return InRows(_far, _farTurn, Depths, x, depth, out turn);
    }

    private static Vector2 Near(float x, float depth, out float turn)
    {
        return InRows(_near, _nearTurn, NearDepths, x, depth, out turn);
    }

    /// <summary>A point read off the rows of country, carried on straight past either end of the course.</summary>
    private static Vector2 InRows(Vector2[,] grid, float[,] turns, float[] depths, float x, float depth, out float turn)
    {
        float f = (x - _x0) / Step;
        float fc = Mathf.Clamp(f, 0.0f, _n - 1);
        int i = Math.Min((int)Mathf.Floor(fc), _n - 2);
        float t = fc - i;

        int r = 0;
        while (r + 2 < depths.Length && depths[r + 1] < depth) r++;
        // Depths past the last row extrapolate along the last row pair, because u is not clamped.
        float u = (depth - depths[r]) / (depths[r + 1] - depths[r]);
        Vector2 p = Row(r).Lerp(Row(r + 1), u);
        turn = Mathf.Lerp(Turn(r), Turn(r + 1), Mathf.Clamp(u, 0.0f, 1.0f));
        return p + new Vector2(Mathf.Cos(turn), -Mathf.Sin(turn)) * ((f - fc) * Step);

        Vector2 Row(int k) => grid[k, i].Lerp(grid[k, i + 1], t);
        float Turn(int k) => Mathf.Lerp(turns[k, i], turns[k, i + 1], t);
    }

    /// <summary>How far a flier keeps from the bank's wall at <paramref name="dz"/> from its face:
    /// 1.5 at the face, thinning to 0.5 ten units off.</summary>
    public static float WallRadius(float dz) => Mathf.Lerp(1.5f, 0.5f, Mathf.Clamp(Mathf.Abs(dz) / 10.0f, 0.0f, 1.0f));

    /// <summary>How far a flier keeps from open water <paramref name="dx"/> away: a unit over it,
    /// half that ten units off.</summary>
    public static float WaterRadius(float dx) => Mathf.Lerp(1.0f, 0.5f, Mathf.Clamp(Mathf.Abs(dx) / 10.0f, 0.0f, 1.0f));

    /// <summary>The height a flier heading for (x, y, z) must clear there: its own height lifted by
    /// the bends' rise at that point.</summary>
    public static float WallClear(float x, float y, float z) => y + Rise(x, z);
}
