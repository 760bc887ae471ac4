using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;
using static TorsaTec.Game.PixelCanvas;

namespace TorsaTec.Game;

/// <summary>
/// The ground where a track crosses a terrain patch: a thin solid strip laid over the track from the moment the
/// move lands, with rings rippling out round the racer who made it. The track itself is untouched (its surface
/// never moves, so nothing that follows the track has to know about this), and neither is any racer's speed: the
/// set looks the right colour and nothing more.
/// </summary>
public partial class TerrainLayer : Node2D
{
    /// <summary>The strips on the ground this frame, rear to front.</summary>
    public readonly List<Piece> Pieces = [];

    /// <summary>The patches: the course's own, and those cast during the race.</summary>
    readonly List<Span> _spans = [];
    /// <summary>
    /// These are the stretches of walkable ground in track x, with touching ones merged.
    /// </summary>
    readonly List<(float From, float To)> _ground = [];
    /// <summary>
    /// These are the moves that made rings: when, by whom and of what kind.
    /// </summary>
    readonly List<(double Start, RacerNode Who, TorsaTec.Sim.Terrain Kind)> _powers = [];
    readonly List<TerrainRow> _rows = [];
    /// <summary>
    /// These are the spans showing now, by index into the span list. Age is their alpha, From and
    /// To their spread extent, and Origin the spread value.
    /// </summary>
    readonly List<(int Index, float Age, float From, float To, float Origin)> _live = [];

    /// <summary>One strip of ground: its kind, where it's drawn, how strongly it shows, the ends of the patch it
    /// belongs to, and how far that patch has spread.</summary>
    public readonly record struct Piece(TorsaTec.Sim.Terrain Kind, float A, float B, float Alpha, float EndA, float EndB,
        float Spread);

    /// <summary>A patch: its kind, its stretch of track, when it's in effect, and where it spreads out from.</summary>
    readonly record struct Span(TorsaTec.Sim.Terrain Kind, float From, float To, double Start, double End,
        float Origin);

    /// <summary>How long a patch takes to spread out, how long it takes to fade once it's over, and how long the
    /// rings round whoever made a move last.</summary>
    public const float SpreadSeconds = 0.9f;
    public const float FadeSeconds = 1f;
    public const float PowerSeconds = 0.8f;

    /// <summary>The breadth of the ground painted across the track.</summary>
    const float Band = 336f;

    // The rows of quads across the ground, and the length of each cell along it.
    const int Rows = 14;
    const float Step = 24f;
    /// <summary>The breadth of a lightning cell, and the period its strikes repeat on.</summary>
    public const float StrikeCell = 280f;
    public const float StrikePeriod = 2f;
    /// <summary>How long a strike shows: a white flash, then a ring running out.</summary>
    public const float StrikeSeconds = 0.35f;

    /// <summary>
    /// Per vertex, r carries the kind, g the spread, b the fraction across and a the alpha; UV
    /// carries the patch ends.
    /// </summary>
    static readonly Shader GroundShader = new()
    {
        Code = @"shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_nearest;
uniform float time = 0.0;
uniform float texel = 2.0;
uniform float band = 336.0;
// How much longer a pixel across the track is than one along it (lying flat in HD-2D).
uniform float depth = 1.0;
uniform float strike_cell = 320.0;
uniform float strike_period = 2.5;
uniform float strike_seconds = 0.35;
varying vec4 info;
varying vec2 ends;
varying float along;

void vertex() {
    along = VERTEX.x;
    info = COLOR;
    ends = UV;
}

float hash(vec2 p) {
    vec3 h = fract(vec3(p.xyx) * 0.1031);
    h += dot(h, h.yzx + 33.33);
    return fract((h.x + h.y) * h.z);
}

float noise(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), f.x), f.y);
}

float bayer2(vec2 a) { a = floor(a); return fract(dot(a, vec2(0.5, a.y * 0.75))); }
// The 4x4 ordered dither's threshold at a pixel.
float bayer(vec2 q) { return bayer2(q * 0.5) * 0.25 + bayer2(q) + 0.03125; }

// The nearest and second nearest of a jittered grid of points, and the nearest one's cell.
vec2 cells(vec2 x, out vec2 id) {
    vec2 n = floor(x), f = fract(x);
    float f1 = 8.0, f2 = 8.0;
    id = n;
    for (int j = -1; j <= 1; j++) {
        for (int i = -1; i <= 1; i++) {
            vec2 g = vec2(float(i), float(j));
            float dd = length(g + vec2(hash(n + g), hash(n + g + 19.19)) - f);
            if (dd < f1) { f2 = f1; f1 = dd; id = n + g; }
            else if (dd < f2) { f2 = dd; }
        }
    }
    return vec2(f1, f2);
}

// Lightning strikes, worked out exactly as TerrainLayer.Strike works them out.
uint mixu(uint x) { x ^= x >> 16u; x *= 2146121005u; x ^= x >> 15u; x *= 2221713035u; x ^= x >> 16u; return x; }
float shash(int c, int n, uint salt) { return float(mixu(uint(c) * 73856093u ^ uint(n) * 19349663u ^ salt * 83492791u)) / 4294967296.0; }

void fragment() {
    int kind = int(info.r * 4.0);
    float spread = info.g, shown = info.a;
    // This pixel, square on the ground: along the track, and across it from the back.
    vec2 q = floor(vec2(along, info.b * band * depth) / texel);
    vec2 p = (q + 0.5) * texel;
    float d = bayer(q);
    // Ragged ends, row by row, and a ragged fringe along the track's sides, dithered in;
    // breaking up in blotches as it fades rather than in an even screen.
    float rag = hash(vec2(q.y, 11.0)) * 16.0;
    float fromEnd = min(p.x - ends.x, ends.y - p.x);
    float fromSide = min(info.b, 1.0 - info.b) * band - hash(vec2(q.x, 5.0)) * 8.0;
    float edge = clamp(min((fromEnd - rag) / 40.0, fromSide / 20.0), 0.0, 1.0);
    if (shown * edge <= mix(d, noise(q * 0.2), 0.5)) discard;

    vec3 tint, light, dark;
    float strength, dim;
    if (kind == 0) { tint = vec3(0.6, 0.48, 0.1); light = vec3(0.98, 0.88, 0.4); dark = vec3(0.13, 0.1, 0.03); strength = 0.62; dim = 0.62; }
    else if (kind == 1) { tint = vec3(0.36, 0.7, 0.22); light = vec3(0.72, 0.95, 0.42); dark = vec3(0.08, 0.28, 0.06); strength = 0.72; dim = 0.85; }
    else if (kind == 2) { tint = vec3(0.72, 0.3, 0.75); light = vec3(1.0, 0.8, 0.95); dark = vec3(0.25, 0.05, 0.35); strength = 0.68; dim = 0.75; }
    else { tint = vec3(0.98, 0.66, 0.8); light = vec3(1.0, 0.93, 0.97); dark = vec3(0.62, 0.38, 0.56); strength = 0.62; dim = 1.15; }
    vec3 under = texture(screen, SCREEN_UV).rgb;
    float lum = dot(under, vec3(0.299, 0.587, 0.114)) * dim;
    vec3 col = mix(under, lum < 0.5 ? mix(dark, tint, lum * 2.0) : mix(tint, light, (lum - 0.5) * 2.0), strength);
    float t = time;

    if (kind == 0) {
        // A network of current through the charged ground, glowing: pulses of it racing
        // ahead, cells of it flaring as it crackles.
        vec2 w = p + (vec2(noise(p / 24.0), noise(p / 24.0 + 7.0)) - 0.5) * 18.0 + (vec2(noise(p / 7.0), noise(p / 7.0 + 3.0)) - 0.5) * 7.0;
        vec2 id;
        vec2 f = cells(w / 64.0, id);
        float edge = (f.y - f.x) * 32.0 / texel;
        float pulse = smoothstep(0.8, 1.0, fract((p.x - t * 420.0) / 640.0 + hash(id) * 0.15));
        float flare = step(0.88, hash(id + floor(t * 12.0) * 0.37));
        float lit = max(pulse, flare);
        if (edge < 0.7) col = mix(vec3(1.0, 0.92, 0.4), vec3(1.0), lit);
        else if (edge < 1.7) col = mix(col, vec3(1.0, 0.84, 0.12), 0.6 + 0.4 * lit);
        else if (edge < 3.2 + 2.5 * lit && d < 0.3 + 0.45 * lit) col = mix(col, vec3(1.0, 0.86, 0.25), 0.5);
        // Lightning striking the ground: a white flash, then a ring running out round a scorch.
        int c = int(floor(p.x / strike_cell));
        float off = shash(c, 0, 9u) * strike_period;
        float cycle = floor((t + off) / strike_period);
        float age = t + off - cycle * strike_period;
        int n = int(cycle);
        vec2 hit = vec2(float(c) * strike_cell + 48.0 + (strike_cell - 96.0) * shash(c, n, 5u),
                        (floor(shash(c, n, 7u) * shash(c, n, 7u) * 10.0) * 24.0 + 24.0) * depth);
        if (age < strike_seconds && shash(c, n, 3u) < 0.7 && hit.x > ends.x + 24.0 && hit.x < ends.y - 24.0) {
            float dist = length(p - hit);
            float k = clamp((age - 0.09) / (strike_seconds - 0.09), 0.0, 1.0);
            if (age < 0.09) {
                if (dist < 20.0) col = vec3(1.0);
                else if (dist < 40.0) col = mix(col, vec3(1.0, 0.97, 0.7), 0.9);
                else if (dist < 72.0 && d < 0.65) col = mix(col, vec3(1.0, 0.92, 0.45), 0.7);
                else if (dist < 130.0) col = mix(col, vec3(1.0, 0.95, 0.6), 0.3);
            } else {
                if (dist < 12.0) col = mix(col, vec3(0.1, 0.07, 0.02), 0.65);
                else if (dist < 22.0 * (1.0 - k) + 12.0) col = mix(col, vec3(1.0, 0.92, 0.5), 0.75);
                float ring = abs(dist - (24.0 + 60.0 * k));
                if (ring < texel * 1.5 && 1.0 - k > d * 0.8) col = mix(col, vec3(1.0, 0.97, 0.75), 0.95);
                else if (ring < texel * 3.0 && 1.0 - k > d * 1.6) col = mix(col, vec3(1.0, 0.86, 0.2), 0.6);
            }
        }
    } else if (kind == 1) {
        // A carpet of grass: tufts, flowers dotted about, the wind running through it.
        vec2 cell = floor(q / vec2(5.0, 4.0));
        vec2 l = q - cell * vec2(5.0, 4.0) - floor(vec2(hash(cell), hash(cell + 17.0)) * vec2(3.0, 2.0));
        vec2 fc = floor(q / vec2(14.0, 10.0));
        float fh = hash(fc + 5.3);
        vec2 fl = q - fc * vec2(14.0, 10.0) - floor(vec2(hash(fc + 1.7), hash(fc + 9.1)) * vec2(9.0, 5.0)) - 2.0;
        float petal = abs(fl.x) + abs(fl.y);
        if (fh < 0.35 && petal < 2.5) {
            if (petal > 0.5) col = fh < 0.12 ? vec3(1.0) : fh < 0.24 ? vec3(1.0, 0.7, 0.82) : vec3(1.0, 0.9, 0.4);
            else col = fh < 0.24 ? vec3(1.0, 0.8, 0.2) : vec3(0.95, 0.5, 0.12);
            if (petal > 1.5 && fl.x != 0.0 && fl.y != 0.0) col = mix(col, dark, 0.4);
        }
        else if (l.x == 1.0 && l.y == 0.0) col = mix(col, light, 0.7);
        else if ((l.x == 0.0 || l.x == 2.0) && l.y == 1.0) col = mix(col, dark, 0.6);
        else if (sin(p.x / 64.0 - t * 2.4 + p.y / 150.0) > 0.85 && d < 0.5) col = mix(col, light, 0.3);
    } else if (kind == 2) {
        // Rings rippling out across the ground, a slow sheen and a faint grid of dots: the ground gone strange.
        vec2 size = vec2(130.0, 110.0);
        vec2 cell = floor(p / size);
        vec2 mid = (cell + 0.5 + (vec2(hash(cell), hash(cell + 3.1)) - 0.5) * 0.3) * size;
        float age = fract(t / 2.0 + hash(cell + 7.7));
        float dist = length(p - mid), r = age * 46.0;
        float lattice = min(abs(fract((p.x + p.y) / 72.0) - 0.5), abs(fract((p.x - p.y) / 72.0) - 0.5)) * 72.0;
        float fade = (1.0 - age) * 1.6;
        float outer = abs(dist - r), inner = abs(dist - r * 0.6);
        if (outer < texel * 0.8 && fade > d) col = mix(col, vec3(1.0, 0.95, 1.0), 0.95);
        else if (outer < texel * 1.8 && fade > d) col = mix(col, light, 0.8);
        else if (outer < texel * 3.5 && fade * 0.6 > d) col = mix(col, vec3(0.86, 0.6, 1.0), 0.55);
        else if (inner < texel * 0.9 && fade > d) col = mix(col, vec3(0.8, 0.62, 1.0), 0.85);
        else if (inner < texel * 2.2 && fade * 0.5 > d) col = mix(col, vec3(0.8, 0.62, 1.0), 0.4);
        else if (lattice > 35.0 && mod(q.x + q.y, 2.0) == 0.0) col = mix(col, light, 0.35);
        else if (fract((p.x + p.y * 0.7) / 260.0 - t * 0.3) < 0.1 && d < 0.5) col = mix(col, light, 0.3);
    } else {
        // Fog drifting low over the ground, and twinkles winking in it.
        vec2 m = q * 0.035 + vec2(t * 0.3, 0.0);
        m += vec2(noise(m * 1.7 + vec2(0.0, t * 0.2)), noise(m * 1.7 + 5.2)) * 1.2;
        float fog = noise(m) * 0.6 + noise(m * 2.3 - vec2(t * 0.2, 0.0)) * 0.3 + noise(q * 0.2) * 0.1;
        if (fog > 0.66) col = mix(col, vec3(1.0, 0.98, 1.0), 0.62);
        else if (fog > 0.58) col = mix(col, light, d < (fog - 0.58) * 12.0 ? 0.62 : 0.4);
        else if (fog > 0.48) col = mix(col, light, d < (fog - 0.48) * 10.0 ? 0.4 : 0.15);
        vec2 cell = floor(q / 9.0);
        vec2 l = q - cell * 9.0 - floor(vec2(hash(cell + 2.2), hash(cell + 4.4)) * 6.0) - 1.5;
        l = floor(l + 0.5);
        float wink = fract(t * 0.7 + hash(cell));
        if (wink < 0.2 && (l.x == 0.0 || l.y == 0.0) && abs(l.x) + abs(l.y) < (wink < 0.1 ? 1.5 : 2.5)) col = abs(l.x) + abs(l.y) < 0.5 ? vec3(1.0) : light;
    }

    // Spreading out: a bright wave at its leading edges, lighting the ground it has just covered.
    float wave = 1.0 - spread;
    if (wave > 0.0) {
        float behind = fromEnd - rag * 0.5;
        if (behind < 12.0) col = mix(col, vec3(1.0), 0.85);
        else if (behind < 36.0 && d < wave * 1.5) col = mix(col, light, 0.8);
        else if (behind < 80.0 && d < wave) col = mix(col, light, 0.45);
        col = mix(col, light, 0.25 * wave);
    }
    COLOR = vec4(col, 1.0);
}"
    };

    public override void _Ready()
    {
        // Dither in the actual ground, not by its height and not on a flat plane: this is the same
        // ground the racers stand on.
        var material = Hd2d.Hd2dProjection.Material(GroundShader);
        // The texel is 2 in pixel mode and 1 otherwise, and sets the size of the dither's squares.
        material.SetShaderParameter("texel", On ? 2f : 1f);
        material.SetShaderParameter("band", Band);
        material.SetShaderParameter("strike_cell", StrikeCell);
        material.SetShaderParameter("strike_period", StrikePeriod);
        material.SetShaderParameter("strike_seconds", StrikeSeconds);
        // Depth stretches the across axis so each dither square stays square on the projected
        // ground.
        if (Hd2d.Hd2dProjection.Active) material.SetShaderParameter("depth", 1f);
        Material = material;
    }

    public TrackRenderer Track;

    TerrainMarks _marks;

    /// <summary>The race's course: the ground is wherever they cross it, and each patch's own span of it.</summary>
    public void Setup(TorsaTec.Sim.RaceResult result, IReadOnlyList<RacerNode> racers)
    {
        var geometry = Track.Geometry;

        // The ground the strips can lie on, with touching stretches joined.
        var segments = result.Course.Segments;
        for (var i = 0; i < segments.Length; i++)
        {
            // Strips never lie over water, lava or gaps.
            if (segments[i].Kind is SegmentKind.Swim or SegmentKind.Fly || segments[i].Hazard == Hazard.Embers) continue;
            // Touching stretches compare equal exactly because both sides read the same StartX
            // entry.
            if (_ground.Count > 0 && _ground[^1].To == geometry.StartX[i])
                _ground[^1] = (_ground[^1].From, geometry.StartX[i + 1]);
            else
                _ground.Add((geometry.StartX[i], geometry.StartX[i + 1]));
        }

        // With terrains off in the rules, only the ground list is filled, so no strip or ring ever
        // shows.
        if (!result.Setup.EffectiveRules.Terrains) return;

        for (var i = 0; i < segments.Length; i++)
        {
            if (segments[i].Terrain == Terrain.None) continue;
            // The course's own terrain is in effect for all time and counts as fully spread from
            // its first frame, so its origin matters only before the race starts.
            _spans.Add(new Span(segments[i].Terrain, geometry.StartX[i], geometry.StartX[i + 1], double.NegativeInfinity,
                double.PositiveInfinity, geometry.StartX[i]));
        }
        foreach (var patch in result.TerrainPatches ?? [])
        {
            // A patch spreads out from where its owner stood when it was cast.
            var cast = result.Frames[Math.Clamp(patch.StartTick, 0, result.Frames.Count - 1)].Racers[patch.Owner].Pos;
            // Sim positions are scaled by 10 into track units, and ticks are divided by 20 into
            // seconds: tick 50 is 2.5 s.
            _spans.Add(new Span(patch.Kind, (float)patch.From.ToDouble() * 10f,
                (float)patch.To.ToDouble() * 10f, patch.StartTick / 20d,
                patch.EndTick / 20d, (float)cast.ToDouble() * 10f));
        }

        foreach (var e in result.Events)
            if (e.Racer >= 0 && RaceEventReading.DrawsTerrainPower(e)
                && Enum.TryParse(e.Source.AsSpan("terrain:".Length), ignoreCase: true, out TorsaTec.Sim.Terrain kind))
            {
                var at = e.Tick / 20d;
                _powers.Add((at, racers[e.Racer], kind));
                // The racer keeps its own record of the mark as well as this layer's list.
                racers[e.Racer].Powers.Add((at, Look(kind).Mark));
            }

        // The marks node draws the ring halves that lie over everything else.
        _marks = new TerrainMarks();
        _marks.Layer = this;
        if (Hd2d.Hd2dProjection.Active)
            _marks.Material = Hd2d.Hd2dProjection.Material(null);
        AddChild(_marks);

        // One row of the ground per lane, drawn among the racers.
        for (var l = -1; l <= 12; l++)
        {
            // Rows are spread through the racers' z order by lane, unless soft mode puts them all
            // at one level.
            var row = new TerrainRow { Layer = this, Lane = l, ZIndex = TerrainRow.Soft ? 6 : 10 + l };
            AddChild(row);
            _rows.Add(row);
        }
    }

    public double Time;
    public float Left, Right;

    /// <summary>What's visible then: the spans in effect (faded for a little while once they're over), and the
    /// ring round whoever made each move lately; the ground is redrawn only when something on it has changed.</summary>
    public void Show(double time, float left, float right)
    {
        Time = time;
        // The visible stretch with a margin, rounded out to whole cells.
        left = Mathf.Floor((left - 64f) / 48f) * 48f;
        right = Mathf.Ceil((right + 64f) / 48f) * 48f;
        Left = left;
        Right = right;

        Pieces.Clear();
        _live.Clear();
        for (var n = 0; n < _spans.Count; n++)
        {
            var (kind, from, to, start, end, origin) = _spans[n];
            // Spans are kept for a second after they end so the fade above can play out.
            if (time < start || time >= end + 1) continue;
            // Once a span has ended it fades linearly over one second: at half a second past its
            // end, alpha is 0.5.
            var alpha = time < end ? 1f : 1f - (float)((time - end) / 1);
            // Spreading out: a burst from the cast, draining while it thins away.
            var spread = Mathf.Clamp((float)((Math.Min(time, end) - start) / SpreadSeconds), 0f, 1f);
            // This is an ease-out: linear progress of 0.5 becomes 1 - 0.25 = 0.75, so a patch
            // bursts out fast and slows as it reaches its ends.
            spread = 1f - (1f - spread) * (1f - spread);
            // The span grows from its origin toward both of its ends by the same fraction of each
            // side.
            _live.Add((n, alpha, origin - (origin - from) * spread, origin + (to - origin) * spread, spread));
        }

        var edges = new List<float>();
        for (var i = 0; i < _live.Count; i++)
        {
            var (n, age, from, to, spread) = _live[i];
            var kind = _spans[n].Kind;
            foreach (var (start, end) in _ground)
            {
                var a = Math.Max(Math.Max(from, start), Left);
                var b = Math.Min(Math.Min(to, end), Right);
                if (b - a < 1) continue;

                // Only where the patch is showing on top of this ground is where the dither is; a later
                // patch laid over part of it covers the rest (a fading one covers less, as it's mixed in by
                // its own alpha), and the ground comes back out where there's no such patch anywhere.
                edges.Clear();
                edges.Add(a);
                edges.Add(b);
                // Only spans later in the list can cover this one, so only their ends split it.
                // Each stretch between split points then has one constant cover.
                for (var j = i + 1; j < _live.Count; j++) foreach (var e in new[] { _live[j].From, _live[j].To })
                        if (e > a && e < b) edges.Add(e);
                edges.Sort();
                for (var k = 0; k + 1 < edges.Count; k++)
                {
                    // The sample is taken at each stretch's midpoint. Cover multiplies (1 - alpha)
                    // over every later span there: two later spans at 0.5 and 1 give 0.5 * 0 = 0,
                    // so the piece is dropped.
                    var alpha = age * Cover(i, (edges[k] + edges[k + 1]) / 2);
                    // Slivers under one unit and pieces that are almost invisible are skipped, so
                    // they never reach the mesh.
                    if (edges[k + 1] - edges[k] >= 1 && alpha > .01f)
                        Pieces.Add(new Piece(kind, edges[k], edges[k + 1], alpha, Math.Max(from, start),
                            Math.Min(to, end), spread));
                }
            }
        }

        // One phase for all of this, so the ground's rhythm never jumps position from one frame to the next.
        var step = PixelCanvas.Step((float)time);
        var material = Material as ShaderMaterial;
        material?.SetShaderParameter("time", step);

        // The ground is redrawn only when the strips on it have changed.
        var sameAsDrawn = SameAsDrawn();
        // This is worked out before the redraw decisions below because both of them need it.
        var rings = Rings(time);
        if (!sameAsDrawn)
        {
            QueueRedraw();
            // The drawn list is a copy, so clearing Pieces next frame doesn't change what it
            // compares against.
            _drawn.Clear();
            _drawn.AddRange(Pieces);
        }
        // The rings round whoever made a move, while any is going and once more after.
        if (rings || _drawnRings) _marks?.QueueRedraw();

        // The rows get redrawn when the strips or rings have changed, or the phase has stepped on under any strip.
        if (!sameAsDrawn || rings || _drawnRings || step != _drawnStep && Pieces.Count > 0)
            foreach (var row in _rows) row.QueueRedraw();
        _drawnStep = step;
        _drawnRings = rings;
    }

    bool SameAsDrawn()
    {
        // Record structs compare field by field, so any change of alpha, spread or ends counts as
        // changed.
        if (Pieces.Count != _drawn.Count) return false;
        for (var i = 0; i < Pieces.Count; i++)
            if (!Pieces[i].Equals(_drawn[i])) return false;
        return true;
    }

    /// <summary>Whether a ring is going at all at this time.</summary>
    bool Rings(double time)
    {
        foreach (var (start, _, _) in _powers)
            if (time >= start && time - start < PowerSeconds)
                return true;
        return false;
    }

    float Cover(int n, float x)
    {
        var k = 1f;
        for (var j = n + 1; j < _live.Count; j++)
            if (x >= _live[j].From && x <= _live[j].To) k *= 1f - _live[j].Age;
        return k;
    }

    /// <summary>The ground's height over the track there, ignoring the strips.</summary>
    public float Ground(float x) => Track.Geometry.GroundY(x);

    /// <summary>The vertices of the ground under the sideways ribbons: the patches, dithered in, a ribbon of
    /// quads per cell along the track.</summary>
    public override void _Draw()
    {
        if (Pieces.Count == 0) return;
        _points.Clear();
        _colors.Clear();
        _uvs.Clear();
        _indices.Clear();

        foreach (var (kind, a, b, alpha, endA, endB, spread) in Pieces)
        {
            // This index must match the shader's kinds: 0 electric, 1 grass, 2 psychic, anything
            // else fairy.
            var row = kind switch
            {
                Terrain.Electric => 0, Terrain.Grassy => 1, Terrain.Psychic => 2, _ => 3,
            };
            // The half is added so that the shader's int(r * 4) lands on the row: 0.125, 0.375,
            // 0.625 and 0.875 give 0 to 3.
            var biomeU = (row + .5f) / 4;
            // Both ends of the whole patch ride in the UVs, so the shader can rag and light its
            // edges even when the patch is cut into many pieces.
            var far = new Vector2(endA, endB);

            // Cut into cells a step long, each following the ground's height at its two ends.
            for (var x = a; x < b;)
            {
                // This is the next multiple of Step past x, clamped to b. From x = 30 it gives 48,
                // so cell edges stay fixed on the track wherever pieces start.
                var x1 = Math.Min(b, (Mathf.Floor(x / Step) + 1) * Step);
                var groundA = Ground(x);
                var groundB = Track.Geometry.SurfaceY(x1, false);

                var first = _points.Count;
                for (var i = 0; i <= Rows; i++)
                {
                    // Rows run from one Step behind the surface out to Band minus Step, evenly
                    // spaced.
                    var z = -Step + i * Band / Rows;
                    // Blue carries how far across the band this row is, from 0 to 1; the shader
                    // scales it back by band and depth.
                    var color = new Color(biomeU, spread, i / (float)Rows, alpha);
                    _points.Add(new Vector2(x, groundA + z));
                    _points.Add(new Vector2(x1, groundB + z));
                    _colors.Add(color);
                    _colors.Add(color);
                    _uvs.Add(far);
                    _uvs.Add(far);
                }
                for (int i = 0, p = first; i < Rows; i++, p += 2)
                {
                    // Points come in pairs (start, end) per row, so p to p+3 span one quad split
                    // into two triangles.
                    _indices.Add(p); _indices.Add(p + 1); _indices.Add(p + 3);
                    _indices.Add(p); _indices.Add(p + 3); _indices.Add(p + 2);
                }
                x = x1;
            }
        }

        // Every piece goes into one triangle array, so the whole ground is a single draw call.
        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), [.. _indices], [.. _points], [.. _colors],
            [.. _uvs]);
    }

    readonly List<Vector2> _points = [], _uvs = [];
    readonly List<Color> _colors = [];
    readonly List<int> _indices = [];
    readonly List<Piece> _drawn = [];
    /// <summary>
    /// NaN equals nothing, so the first call after setup always redraws the rows.
    /// </summary>
    float _drawnStep = float.NaN;
    bool _drawnRings;

    /// <summary>The ring round whoever just made a move from one of these patches.</summary>
    public void DrawMarks(CanvasItem c) => DrawRings(c, int.MinValue, Mathf.Pi, Mathf.Tau);

    /// <summary>The same rings, for one lane's row, over the arc of each ring drawn there.</summary>
    public void DrawRings(CanvasItem c, int lane, float from, float to)
    {
        foreach (var (start, who, kind) in _powers)
        {
            var age = (float)(Time - start);
            if (age < 0 || age >= PowerSeconds) continue;
            // Racers between lanes are counted in the nearest one, so each ring is drawn by only
            // one row.
            if (lane != int.MinValue && Mathf.RoundToInt(who.Lane) != lane) continue;
            // Only the deep and outline colours are used for rings.
            var (fill, deep, outline, _) = Look(kind);
            // The ring is lifted two units off the racer's position.
            var on = who.Position - new Vector2(0, 2);
            for (var ring = 0; ring < 2; ring++)
            {
                // The second ring trails by 0.18 s and each ring lasts 0.62 s. The two end at 0.8
                // s together, the same as PowerSeconds.
                var t = (age - ring * .18f) / .62f;
                if (t < 0 || t >= 1) continue;
                // This eases out from 12 to 56: at t = 0.5 the radius is 12 + 44 * 0.75 = 45.
                var radius = 12 + 44 * (1 - (1 - t) * (1 - t));
                if (On)
                {
                    var pencil = new PixelPen(c, 2f);
                    // The edge is -1 when the arc starts at Pi and 1 when it ends there, and 0
                    // otherwise.
                    var edge = from >= Mathf.Pi - .01f ? -1 : to <= Mathf.Pi + .01f ? 1 : 0;
                    // A ring holds full strength for its first third, then fades to nothing at t =
                    // 1.
                    var fade = Mathf.Min(1, 1.5f * (1 - t));
                    // The vertical radius is 0.38 of the horizontal one, so the ring lies flat on
                    // the ground.
                    pencil.Ring(on, new Vector2(radius, radius * .38f), new Color(outline, fade), 3, edge);
                    pencil.Ring(on - new Vector2(0, 2), new Vector2(radius, radius * .38f), new Color(deep, fade),
                        1, edge);
                }
                else
                {
                    RacerNode.DrawEllipse(c, on, radius, radius * .38f, new Color(outline, 1 - t), 6,
                        from, to);
                    RacerNode.DrawEllipse(c, on, radius, radius * .38f, new Color(deep, 1 - t), 3,
                        from, to);
                }
            }
        }
    }

    // A strike's timing comes from a hash of its cell and of its own index within it, so any place that wants
    // a cell's answer gets the same one everywhere without the two having to talk to each other.
    /// <summary>A stroke: where it hits, whether it's landing now, and whether there is a stroke at all in that cell.</summary>
    public static bool Strike(int cell, float time, out float x, out int lane, out float age, out int strike)
    {
        // Each cell runs on its own offset of the period; age is how far into the current cycle it is.
        var offset = StrikeHash(cell, 0, 9) * StrikePeriod;
        // A cell whose offset is 0.6 of a 2 s period is at cycle 1, age 0.6, when the time is 2.0.
        var cycle = Mathf.Floor((time + offset) / StrikePeriod);
        age = time + offset - cycle * StrikePeriod;
        strike = (int)cycle;
        // This keeps each hit 48 units in from both sides of its cell: with a cell of 280 it lands
        // between 48 and 232 past the cell's start.
        x = cell * StrikeCell + 48 + (StrikeCell - 96) * StrikeHash(cell, strike, 5);
        // Squaring the hash pulls the lane toward the near side. A hash of 0.5 gives floor(0.25 *
        // 10) = lane 2, and lanes run 0 to 9.
        lane = (int)Mathf.Floor(StrikeHash(cell, strike, 7) * StrikeHash(cell, strike, 7) * 10);
        return age < StrikeSeconds && StrikeHash(cell, strike, 3) < .7f;
    }

    /// <summary>A stable hash of a cell, a strike and a salt, in [0, 1) (mirroring the shader, which is
    /// a standalone copy of this).</summary>
    static float StrikeHash(int c, int n, uint salt)
    {
        unchecked
        {
            // Wrapping int multiplies leave the same low 32 bits as the shader's uint multiplies,
            // so the XOR of the three terms matches shash bit for bit. The unchecked block keeps
            // this from throwing on overflow.
            var h = (uint)(c * 73856093 ^ n * 19349663 ^ (int)(salt * 83492791));
            // 0x7feb352d and 0x846ca68b are the 2146121005 and 2221713035 in the shader's mixu.
            // Change one here and the other there together, or the flashes drawn on the ground
            // stop lining up with what Strike reports.
            h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15; h *= 0x846ca68b; h ^= h >> 16;
            return h / 4294967296f;
        }
    }

    /// <summary>Everything about a terrain that isn't where it itself happens to be: its colours, and the mark
    /// ringing outward from whoever landed the move on one.</summary>
    public static (Color Fill, Color Deep, Color Outline, string Mark) Look(TorsaTec.Sim.Terrain kind) => kind switch
    {
        Terrain.Electric => (new Color("f8d030"), new Color("fff7a8"), new Color("5c4300"), "electric"),
        Terrain.Grassy => (new Color("78c850"), new Color("d4f890"), new Color("23571b"), "grass"),
        Terrain.Psychic => (new Color("f85888"), new Color("ffc8e4"), new Color("6a2480"), "psychic"),
        _ => (new Color("ee99ac"), new Color("fff2f7"), new Color("a85a78"), "fairy"),
    };

    /// <summary>A cheap, stable hash of a pair of indices: always in [0, 1), the same for the same
    /// pair on every machine, so the ground doesn't change between runs.</summary>
    public static float Hash(int a, int b, int salt)
    {
        unchecked
        {
            // The top 24 bits over 2^24 fit exactly in a float, so the result stays below 1. A top
            // value of 0xFFFFFF gives 16777215/16777216.
            var h = (uint)a * 0x9E3779B97F4A7C15UL ^ (uint)b * 0xC2B2AE3D27D4EB4FUL ^ (ulong)salt * 0x165667B19E3779F9UL;
            h = (h ^ (h >> 31)) * 0xbf58476d1ce4e5b9UL;
            return ((h ^ (h >> 29)) >> 40) / (float)(1 << 24);
        }
    }
}
