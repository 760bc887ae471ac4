using System.Numerics;
using TorsaTec.Art.Fields;
using TorsaTec.Art.Geometry;

namespace TorsaTec.Art.Dressing;

/// <summary>
/// Paints a course stop's ground. The heights themselves belong to
/// <see cref="CourseLand"/>; this class is the look, judging and rippling.
/// </summary>
public sealed class CourseGround
{
    public const float Bank = 2.2f;
    public const float Lip = 1f;
    public const float LayeredCliffSlope = 2.5f;
    public const float DeckRise = 1.5f;
    public const float RiverDepth = 1.2f;
    public const float RiverShore = 3f;
    public const float LakeDepth = 0.6f;
    public const float Shore = 1.4f;
    public const float StandsSink = 0.4f;
    public const string Lava = "course_lava";
    public const float FallsDepth = 0.15f;

    public CourseGround(CourseLand land, long seed, MeadowStyle? style = null)
    {
        _land = land;
        _seed = seed;
        _style = style ?? MeadowStyle.Route1;
        _rocky = land.Spans.Any(s => StyleOf(s).Cliff != null);
        foreach (var d in land.Decks)
        {
            var foot = float.MaxValue;
            for (var x = d.X0; x <= d.X1; x += 1)
                foot = MathF.Min(foot, land.Height(x, (land.TrackZ0 + land.TrackZ1) / 2));
            // A river sits DeckRise below the lowest track height across the deck, sampled each
            // unit of x along the track's middle line.
            _rivers[d] = foot - DeckRise;
        }

        foreach (var p in land.Land.Ponds)
        {
            var foot = float.MaxValue;
            for (var i = 0; i < 16; i++)
            {
                var a = i * MathF.Tau / 16;
                foot = MathF.Min(foot, land.Height(p.Line[0].X + MathF.Cos(a) * p.Size.X,
                    p.Line[0].Y + MathF.Sin(a) * p.Size.Y));
            }
            // A pond's level is a quarter below the lowest of 16 points around its rim, so the
            // water meets the ground inside the rim.
            _ponds[p] = foot - 0.25f;
        }
    }

    private readonly CourseLand _land;
    private readonly long _seed;
    private readonly MeadowStyle _style;
    private readonly bool _rocky;
    private (float[] Rows, float[] Xs, float[] Coarse, int A, int B)? _layout;
    private readonly Dictionary<Landform, float> _ponds = [];
    private readonly Dictionary<Deck, float> _rivers = [];

    public float GrassTone(float x, float z)
        => 0.62f + 0.14f * (Noise3.At(new Vector3(x, 3, z), 6, _seed + 1) - 0.5f);

    public float? PondLevel(float x, float z)
        => _land.Land.PondAt(x, z) is { } p ? _ponds[p] : null;

    public IEnumerable<(Landform Pond, float Level)> Ponds => _ponds.Select(p => (p.Key, p.Value));

    public float? RiverAt(float x)
        => _land.DeckAt(x) is { } d ? _rivers[d] : null;

    public bool Wet(float x, float z)
    {
        // The sea counts only beyond the far track edge; the 0.3 margin also counts ground just
        // above the surface as wet.
        if (_land.Sea is { } deep && z < _land.TrackZ0 && Height(x, z) < deep + 0.3f) return true;
        if (RiverAt(x) is { } b && Height(x, z) < b + 0.3f) return true;
        if (StreamAt(x) is { } cx && Height(x, z) < StreamLevel(cx, z) + 0.3f) return true;
        return PondLevel(x, z) is { } lv && Height(x, z) < lv + 0.3f;
    }

    /// <summary>
    /// The surface of the nearest stretch of water under this point, or null on dry ground.
    /// For judging what has just been dragged across.
    /// </summary>
    public float? WaterLevel(float x, float z)
    {
        // These need the ground 0.2 below the surface, stricter than Wet, so only real water is
        // reported, not the wet rim.
        if (RiverAt(x) is { } b && Height(x, z) < b - 0.2f) return b;
        if (StreamAt(x) is { } cx) { var s = StreamLevel(cx, z); if (Height(x, z) < s - 0.2f) return s; }
        if (PondLevel(x, z) is { } p && Height(x, z) < p - 0.2f) return p;
        return null;
    }

    private float Sink(float x, float z)
    {
        if (_land.DeckAt(x) is not { } d) return 0;
        // Eases in over 3 units from each deck end.
        var curve = Smooth(MathF.Min(x - d.X0, d.X1 - x) / 3);
        var over = d.Kind is DeckKind.Pier or DeckKind.Quay or DeckKind.Dock
            ? Smooth((z - _land.TrackZ0 + StandsSink) / .8f)
            : Smooth((z - _land.FarZ - 1) / 6);
        var under = Smooth((_land.NearZ - 1 - z) / 6);
        return curve * over * under;
    }

    private MeadowStyle StyleOf(Span s) => s.Style ?? _style;

    private static float Smooth(float t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>The logical ground. The mesh only draws points from it.</summary>
    public float Height(float x, float z)
    {
        var b = BaseHeight(x, z);
        // 5.5 matches StreamAt's reach, so every point StreamAt finds is carved. The channel fades
        // out toward the near edge through StreamFade.
        if (StreamAt(x) is { } cx && MathF.Abs(x - cx) < 5.5f)
            b = Stream.Ground(x - cx, b, StreamBase(cx, z), Stream.HalfAt(z, _seed), StreamFade(z));
        return b;
    }

    /// <summary>The same stream's ground with the channel left out, to be dressed before <see cref="Stream"/>.</summary>
    private float StreamBase(float cx, float z)
        => Stream.Base(o => BaseHeight(cx + o, z), Stream.HalfAt(z, _seed));

    public float? StreamAt(float x)
    {
        foreach (var cx in _land.Streams)
            if (MathF.Abs(x - cx) < 5.5f) return cx;
        return null;
    }

    /// <summary>
    /// The stream surface sits .3 below the uncut ground beside it.
    /// </summary>
    public float StreamLevel(float cx, float z) => StreamBase(cx, z) - .3f;

    private float StreamFade(float z) => Smooth((_land.NearZ - 1 - z) / 6);

    /// <summary>The contours by themselves, before any stream is cut.</summary>
    private float BaseHeight(float x, float z)
    {
        var ld = _land;
        var shore = ld.TrackZ0;
        var near = ld.TrackZ1;
        var s = ld.SpanAt(x);
        // The near bank yields to the water as well as the far: a lake wanders along both.
        var water = s.Kind == SpanKind.Water;
        if (water)
        {
            shore += Wander(x, 0);
            near -= Wander(x, 1);
        }
        float h;
        if (z > shore - Bank && z <= shore)
        {
            var foot = ld.Height(x, ld.TrackZ0 + .01f);
            // The min keeps the bank's deep end at the true track edge or beyond, even when the
            // wandering shore pulls back.
            var deep = ld.Height(x, MathF.Min(shore, ld.TrackZ0) - Bank);
            var span = (shore - z) / Bank;
            h = foot + (deep - foot) * Smooth(span);
            // Ledges only where the bank drops more than half a unit; shallower banks keep the
            // plain ease.
            if (StyleOf(s).Cliff is not null && deep - foot > .5f)
                h = Ledges(x, z, h, foot, span);
        }
        else if (z >= near && z < near + 1)
        {
            var lip = ld.Height(x, ld.TrackZ1 - .01f);
            var close = ld.Height(x, MathF.Max(near, ld.TrackZ1) + 1);
            h = lip + (close - lip) * Smooth((z - near) / 1);
        }
        else if (z > shore && z < near)
        {
            h = ld.Height(x, Math.Clamp(z, ld.TrackZ0 + .01f, ld.TrackZ1 - .01f));
            // A lake dips below the track, easing in from its shores.
            if (water)
                h -= LakeDepth * Smooth(MathF.Min(x - s.X0, s.X1 - x) / Shore)
                               * Smooth(MathF.Min(z - shore, near - z) / Shore);
        }
        else h = ld.Height(x, z);
        h += Roll(x, z);

        var under = UnderStands(x, z);
        // Blends toward just below the far track edge, so the ground under the stands stays under
        // their footing.
        if (under > 0) h += (ld.Height(x, ld.TrackZ0 + .01f) - StandsSink - h) * under;
        // Sink is 0 off a deck, so only deck ground is pulled toward the river bed. The min means
        // this can only lower the ground, never raise it.
        if (RiverAt(x) is { } water2 && Sink(x, z) is var dip && dip > 0)
            h = MathF.Min(h, h + (water2 - RiverDepth - h) * dip);
        return h;
    }

    /// <summary>
    /// Cliff-face stepping: the bank's slope snaps into rungs .85 apart, offset by noise along
    /// x, with a grain of noise down the rock. Fades out at both ends of the bank.
    /// </summary>
    private float Ledges(float x, float z, float h, float foot, float t)
    {
        var off = Noise3.At(new Vector3(x, 0, 7), 5, _seed + 11) * .85f;
        // The slope is measured from the foot in rungs .85 apart, shifted by a per-x offset so the
        // rungs don't line up across the course.
        var slot = (h - foot + off) / .85f;
        var rung = MathF.Floor(slot);
        // The rung holds flat for the first .45 of each slot and then eases up to the next rung
        // over the remaining .55.
        var y = foot - off + (rung + Smooth((slot - rung - .45f) / .55f)) * .85f;
        var grain = (Noise3.At(new Vector3(x, h, z), .9f, _seed + 12) - .5f) * .5f;
        // Both fades reach full strength a fifth of the way into the bank, so the top and bottom
        // edges stay smooth.
        return h + (y - h + grain) * Smooth(t * 5) * Smooth((1 - t) * 5);
    }

    /// <summary>How tucked under the stands this point stands: 0 at and past the shore, one behind it.</summary>
    private float UnderStands(float x, float z)
    {
        var ld = _land;
        if (z >= ld.TrackZ0) return 0;
        var fit = 0f;
        foreach (var (front, back) in ld.Stands)
            fit = MathF.Max(fit, Smooth((x - front + .25f) / .5f) * Smooth((back - x + .25f) / .5f));
        // Fades in over LakeDepth units in front of StandsBack, reaching full just at it.
        return fit * Smooth((z - ld.StandsBack + LakeDepth) / LakeDepth);
    }

    /// <summary>The shore drawn back from the plumb one side lays along the track.</summary>
    private float Wander(float x, int side)
        => (Noise3.At(new Vector3(x, 0, 40 * side), 2.5f, _seed + 5) - .33f) * 1.35f;

    /// <summary>Where the water's far shore really falls across the track, at this x.</summary>
    public float FarShore(float x) => _land.TrackZ0 + Wander(x, 0);

    /// <summary>Where the water's near shore really falls across the track, at this x.</summary>
    public float NearShore(float x) => _land.TrackZ1 - Wander(x, 1);

    public float? WaterAt(float x)
        => _land.SpanAt(x).Kind == SpanKind.Water ? _land.Height(x, (_land.TrackZ0 + _land.TrackZ1) / 2) : null;

    /// <summary>
    /// Noise rolling over the soil beyond the bank and behind the near lip. Fades away toward
    /// the far and near edges and dies entirely on the track.
    /// </summary>
    private float Roll(float x, float z)
    {
        var ld = _land;
        float room;
        // Beyond the far bank the roll reaches .55 and eases in over 4 units from each edge;
        // behind the near lip it reaches StandsSink over 5. Noise in 0 to 1 maps to -room to
        // +room.
        if (z < ld.TrackZ0 - Bank) room = .55f * Smooth((ld.TrackZ0 - Bank - z) / 4) * Smooth((z - ld.FarZ) / 4);
        else if (z > ld.TrackZ1 + 1) room = StandsSink * Smooth((z - ld.TrackZ1 - 1) / 5) * Smooth((ld.NearZ - z) / 5);
        else return 0;
        return room * (Noise3.At(new Vector3(x, 0, z), 9, _seed) - .5f) * 2;
    }

    /// <summary>The bounds of the finely dressed band around the track.</summary>
    private float NearA => _land.TrackZ0 - Bank - 8;
    private float NearB => _land.TrackZ1 + 1 + 8;

    /// <summary>
    /// The z-rows: fine along the bank, the lip and the track, coarser further out. Every band
    /// boundary is a row of its own.
    /// </summary>
    private float[] Rows()
    {
        var ld = _land;
        var zs = new List<float>();
        for (var z = ld.FarZ; z < ld.NearZ;)
        {
            zs.Add(z);
            float dz;
            // Cliffed stops need finer rows on the bank so the .85-high rungs of Ledges have rows
            // to show on.
            if (z >= ld.TrackZ0 - Bank && z < ld.TrackZ0) dz = _rocky ? .2f : .5f;
            else if (z >= ld.TrackZ1 && z < ld.TrackZ1 + 1) dz = .5f;
            else if (z >= ld.TrackZ0 && z < ld.TrackZ1) dz = ld.LaneZ / 2;
            else if (z >= NearA && z < NearB) dz = 1;
            else dz = 2.5f;
            var e = z + dz;
            // Clips the step at any band boundary it would jump over, so every boundary becomes a
            // row. The .001 margin keeps a row that already sits on a boundary from being clipped
            // to nothing.
            foreach (var v in new[] { NearA, ld.TrackZ0 - Bank, ld.TrackZ0, ld.TrackZ1, ld.TrackZ1 + 1, NearB })
                if (z < v - .001f && e > v + .001f) e = v;
            z = e;
        }
        // NearZ is always the last row, even when the last step would stop short of it.
        zs.Add(ld.NearZ);
        return zs.ToArray();
    }

    /// <summary>
    /// The x-columns: every step of dx, plus columns either side of every span edge and the
    /// stream channels' own columns.
    /// </summary>
    private float[] Columns(float dx)
    {
        var ld = _land;
        var xs = new SortedSet<float>();
        for (var x = ld.X0; x < ld.X1; x += dx) xs.Add(x);
        xs.Add(ld.X1);
        foreach (var s in ld.Spans)
            if (s.X0 > ld.X0 && s.X0 < ld.X1)
            {
                xs.Add(s.X0 - .02f);
                xs.Add(s.X0 + .02f);
            }

        foreach (var cx in ld.Streams) foreach (var o in Stream.Across) if (cx + o > ld.X0 && cx + o < ld.X1) xs.Add(cx + o);
        return xs.ToArray();
    }

    public void Build(Dressed into, float dx = 1, float wide = 3)
    {
        // The dressing answers for the ground and water it draws, so an OpenGround over it reads them.
        into.Height = Height;
        into.Water = WaterLevel;
        _layout = Layout(dx, wide);
        var (zs, xs, coarse, a, b) = _layout.Value;
        // Fine columns in the band around the track, coarse ones beyond it.
        Grid(into, coarse, zs[..(a + 1)]);
        // The middle band passes the coarse columns as a seam, so its first and last rows match
        // the coarse grids above and below and no cracks open.
        Grid(into, xs, zs[a..(b + 1)], coarse);
        Grid(into, coarse, zs[b..]);
        Water(into, xs, zs);
        Rivers(into, coarse, zs);
        Streams(into, coarse, zs);
        Falls(into, xs, zs);
        PondWater(into);
    }

    /// <summary>
    /// One facet at each pond's own level over the feature's own reach, kept under the ground
    /// outside the pond itself.
    /// </summary>
    private void PondWater(Dressed into)
    {
        foreach (var (f, level) in Ponds)
        {
            var c = f.Line[0]; var r = f.Size;
            // Rows and columns run half a unit apart from the pond's near corner; a radius of 3
            // gives 13 of them, spanning -3 to +3.
            var rows = Enumerable.Range(0, (int)(r.Y * 4) + 1).Select(j => c.Y - r.Y + j * .5f).ToArray();
            var cols = Enumerable.Range(0, (int)(r.X * 4) + 1).Select(i => c.X - r.X + i * .5f).ToArray();
            InBlocks(into, cols, (m, bx) => Water(m.Surf("water"), bx, rows,
                (x, z) => Landforms.Reach(f, x, z) < 1 ? level : MathF.Min(level, Height(x, z) - .1f)));
        }
    }

    private (float[] Rows, float[] Xs, float[] Coarse, int A, int B) Layout(float dx, float wide)
    {
        var rows = Rows();
        // NearA and NearB are found by exact equality; Rows always emits them as rows of their
        // own, so the indices are found unless the band reaches past FarZ or NearZ.
        return (rows, Columns(dx), Columns(wide), Array.IndexOf(rows, NearA), Array.IndexOf(rows, NearB));
    }

    /// <summary>
    /// The surface the mesh draws at (x, z): the grid's two triangles interpolated, with the
    /// fine band's edge rows following the coarse columns they join.
    /// </summary>
    public float Surface(float x, float z)
    {
        // Before any Build, the layout falls back to dx 1 and wide 3, the same as Build's
        // defaults, so queries agree with a default build.
        var (zs, fine, coarse, a, b) = _layout ??= Layout(1, 3);
        var i = Math.Clamp(Above(zs, z) - 1, 0, zs.Length - 2);
        var isFine = i >= a && i < b;    // the interior rows: fine columns inside, coarse outside
        var xs = isFine ? fine : coarse;
        var j = Math.Clamp(Above(xs, x) - 1, 0, xs.Length - 2);
        var c = Math.Clamp((x - xs[j]) / (xs[j + 1] - xs[j]), 0, 1);
        var d = Math.Clamp((z - zs[i]) / (zs[i + 1] - zs[i]), 0, 1);
        var bl = Corner(j, i); var br = Corner(j + 1, i); var ul = Corner(j, i + 1); var ur = Corner(j + 1, i + 1);
        // The cell splits along its bl–ur diagonal into two triangles; c + d <= 1 is the
        // lower-left one. With c = .3, d = .4 the point falls in it and blends bl, br and ul.
        return c + d <= 1 ? bl + c * (br - bl) + d * (ul - bl) : ur - (1 - c) * (ur - ul) - (1 - d) * (ur - br);

        float Corner(int col, int row)
        {
            // Only the rows at a and b are seams; there a corner is read off the coarse columns so
            // this query matches what the fine grid drew along its edge.
            if (!isFine || row != a && row != b) return Height(xs[col], zs[row]);
            var k = 0;
            while (k + 2 < coarse.Length && coarse[k + 1] < xs[col]) k++;
            var t = Math.Clamp((xs[col] - coarse[k]) / (coarse[k + 1] - coarse[k]), 0, 1);
            var l = Height(coarse[k], zs[row]);
            return l + (Height(coarse[k + 1], zs[row]) - l) * t;
        }
    }

    /// <summary>The index of the first value above <paramref name="v"/>.</summary>
    private static int Above(float[] values, float v)
    {
        var lo = 0; var hi = values.Length;
        while (lo < hi) { var mid = (lo + hi) / 2; if (values[mid] <= v) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>
    /// Stream water: a surface at each stream's own level over its channel, toned by depth
    /// (<see cref="Stream.DepthTone"/>), or lava where the course asks for it.
    /// </summary>
    private void Streams(Dressed into, float[] xs, float[] zs)
    {
        foreach (var cx in _land.Streams)
        {
            // 2.45 keeps the water within the channel; a single column can make no quad, so that
            // stream is skipped.
            var across = xs.Where(x => MathF.Abs(x - cx) <= 2.45f).ToArray();
            if (across.Length <= 1) continue;
            // How steeply the water falls here: rushing water shows lighter. Shading only.
            float Moat(float z)
            {
                var p = MathF.Max(z - .25f, _land.FarZ); var q = MathF.Min(z + .25f, _land.NearZ);
                // Slope over a half-unit window, clamped to the stop's z-range; 0.35 shows no rush
                // and 0.85 or more shows full rush.
                var slope = MathF.Abs(StreamLevel(cx, q) - StreamLevel(cx, p)) / (q - p);
                return Smooth((slope - .35f) / .5f);
            }
            InBlocks(into, across, (m, bx) => Water(m.Surf(_land.LavaStreams ? Lava : "water"), bx, zs,
                (_, z) => StreamLevel(cx, z), (_, z) => Moat(z), _land.LavaStreams));
        }
    }

    /// <summary>
    /// Waterfalls: one shallow facet over each waterfall span, a little above the track's
    /// middle height, from a row before the far bank to a row past the near lip.
    /// </summary>
    private void Falls(Dressed into, float[] xs, float[] zs)
    {
        var L = _land;
        var rows = zs.Where(z => z >= L.TrackZ0 - 1 && z <= L.TrackZ1 + 1).ToArray();
        var mid = (L.TrackZ0 + L.TrackZ1) / 2;
        foreach (var span in L.Spans)
        {
            if (span.Set != "waterfall") continue;
            var across = xs.Where(x => x > span.X0 && x < span.X1)
                .Prepend(span.X0).Append(span.X1).Distinct().ToArray();
            if (across.Length <= 1) continue;
            InBlocks(into, across, (m, bx) => Water(m.Surf("water"), bx, rows,
                (x, _) => L.Height(x, mid) + FallsDepth));
        }
    }

    private void Rivers(Dressed into, float[] xs, float[] zs)
    {
        foreach (var d in _land.Decks)
        {
            var across = xs.Where(x => x > d.X0 && x < d.X1)
                .Prepend(d.X0 + .02f).Append(d.X1 - .02f).Distinct().ToArray();
            var level = _rivers[d];
            if (across.Length > 1) InBlocks(into, across, (m, bx) => Water(m.Surf("water"), bx, zs, (_, _) => level));
        }
    }

    /// <summary>Builds the grid one block at a time.</summary>
    private void Grid(Dressed into, float[] xs, float[] zs, float[]? seam = null)
        => InBlocks(into, xs, (m, bx) => Grid(m, bx, zs, seam));

    private static void InBlocks(Dressed into, float[] xs, Action<ArtMesh, float[]> build)
    {
        // Runs of columns in one block go to that block's mesh. Each run shares its last column
        // with the next one, so the pieces meet.
        for (var i = 0; i + 1 < xs.Length;)
        {
            var id = into.BlockOf(xs[i]);
            var j = i + 1;
            while (j + 1 < xs.Length && into.BlockOf(xs[j]) == id) j++;
            build(into.GroundAt(xs[i]), xs[i..(j + 1)]);
            i = j;
        }
    }

    private void Water(Dressed into, float[] xs, float[] zs)
    {
        var L = _land;
        var rows = zs.Where(z => z >= L.TrackZ0 - 1 && z <= L.TrackZ1 + 1).ToArray();
        foreach (var span in L.Spans)
        {
            if (span.Kind != SpanKind.Water) continue;
            var across = xs.Where(x => x > span.X0 && x < span.X1).ToArray();
            if (across.Length <= 1) continue;
            InBlocks(into, across, (m, bx) => Water(m.Surf("water"), bx, rows,
                (x, _) => WaterAt(x)!.Value));
        }
    }

    private void Water(TorsaTec.Art.Geometry.Surface s, float[] xs, float[] zs,
        Func<float, float, float> level, Func<float, float, float>? rush = null, bool lava = false)
    {
        var n = xs.Length;
        var m = zs.Length;
        var idx = new int[m, n];
        var depth = new float[m, n];
        for (var a = 0; a < n; a++)
        {
            var x = xs[a];
            for (var b = 0; b < m; b++)
            {
                var h = level(x, zs[b]);
                depth[b, a] = h - Height(x, zs[b]);
                // Lava takes a noisy tone of its own rather than a depth tone.
                var p = new Vector3(x, h, zs[b]);
                idx[b, a] = lava
                    ? s.AddVert(p, Vector3.UnitY, new Vector2(x, zs[b]) * .5f,
                        .55f + (Noise3.At(p, 2, _seed + 15) - .5f) * .3f)
                    : s.AddVert(p, Vector3.UnitY, new Vector2(x, zs[b]) * .5f,
                        Stream.DepthTone(depth[b, a] * (1 - (rush?.Invoke(x, zs[b]) ?? 0))));
            }
        }

        for (var a = 0; a + 1 < n; a++)
            for (var b = 0; b + 1 < m; b++)
                if (MathF.Max(MathF.Max(depth[b, a], depth[b, a + 1]),
                        MathF.Max(depth[b + 1, a], depth[b + 1, a + 1])) > -.05f)
                    s.Quad(idx[b + 1, a], idx[b + 1, a + 1], idx[b, a + 1], idx[b, a]);
    }

    private void Grid(TorsaTec.Art.Geometry.ArtMesh m, float[] xs, float[] zs, float[]? seam = null)
    {
        var n = xs.Length;
        var mz = zs.Length;
        var pts = new Sample[mz, n];
        // At a seam's two shared rows, samples follow the seam's coarser columns so the two
        // meshes meet without cracks.
        for (var j = 0; j < mz; j++)
        {
            var edge = seam is not null && (j == 0 || j == mz - 1);
            var k = 0;
            for (var i = 0; i < n; i++)
            {
                var x = xs[i];
                var z = zs[j];
                if (edge)
                {
                    while (k + 2 < seam!.Length && seam![k + 1] < x) k++;
                    var t = Math.Clamp((x - seam![k]) / (seam![k + 1] - seam![k]), 0, 1);
                    pts[j, i] = Sample.Lerp(At(seam![k], z), At(seam![k + 1], z), t);
                }
                else pts[j, i] = At(x, z);
            }
        }

        var surf = new string[mz - 1, n - 1];
        var seen = new List<string>();
        for (var i = 0; i + 1 < n; i++)
            for (var j = 0; j + 1 < mz; j++)
            {
                surf[j, i] = SurfaceOf(pts[j, i].P, pts[j, i + 1].P, pts[j + 1, i].P, pts[j + 1, i + 1].P);
                // A List keeps the surfaces in first-seen order, so the meshes are built in the
                // same order on every run.
                if (!seen.Contains(surf[j, i])) seen.Add(surf[j, i]);
            }

        var idx = new int[mz, n];
        foreach (var name in seen)
        {
            var s = m.Surf(name);
            var cliff = IsCliff(name);
            for (var j = 0; j < mz; j++)
                for (var i = 0; i < n; i++)
                {
                    // Vertices are added only for points touching a quad of this surface, so each
                    // surface's mesh holds just its own points.
                    idx[j, i] = -1;
                    if (!Touches(surf, j, i, name)) continue;
                    var p = pts[j, i].P;
                    var nrm = pts[j, i].N;
                    if (cliff)
                    {
                        // On cliffs the texture runs down the face, taking whichever horizontal
                        // axis the face turns away from.
                        var vu = new Vector2(MathF.Abs(nrm.X) > MathF.Abs(nrm.Z) ? p.Z : p.X, -p.Y) * .5f;
                        idx[j, i] = s.AddVert(p, nrm, vu,
                            .44f + (Noise3.At(p, 1.6f, _seed + 13) - .5f) * .4f);
                    }
                    else idx[j, i] = s.AddVert(p, nrm, new Vector2(xs[i], zs[j]) * .5f, pts[j, i].Tone,
                        pts[j, i].Mat);
                }

            for (var i = 0; i + 1 < n; i++)
                for (var j = 0; j + 1 < mz; j++)
                {
                    if (surf[j, i] != name) continue;
                    // Reversed: the mesh builder writes counter-clockwise outward, and
                    // (x, z), (x+1, z), (x, z+1), (x+1, z+1) is clockwise.
                    s.Quad(idx[j + 1, i], idx[j + 1, i + 1], idx[j, i + 1], idx[j, i]);
                }
        }
    }

    private bool IsCliff(string name) => _land.Spans.Any(sp => StyleOf(sp).Cliff == name);

    private static bool Touches(string[,] surf, int j, int i, string name)
    {
        // Looks at the up to four cells sharing this grid point.
        for (var r = Math.Max(j - 1, 0); r <= Math.Min(j, surf.GetLength(0) - 1); r++)
            for (var c = Math.Max(i - 1, 0); c <= Math.Min(i, surf.GetLength(1) - 1); c++)
                if (surf[r, c] == name) return true;
        return false;
    }

    /// <summary>
    /// The surface a quad draws with, judged at its middle: cliff where the ground drops more
    /// steeply than the style allows (with a little noise), or on the track where the span is
    /// climbable; otherwise the style's own ground.
    /// </summary>
    private string SurfaceOf(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        var mid = (a + b + c + d) / 4;
        var s = _land.SpanAt(mid.X);
        var style = StyleOf(s);
        var cliff = style.Cliff;
        if (cliff is null) return style.Ground;
        // On the track, steepness is never judged; only climb spans show the cliff there.
        if (mid.Z > _land.TrackZ0 && mid.Z < _land.TrackZ1) return s.Kind == SpanKind.Climb ? cliff : style.Ground;

        var steepest = MathF.Max(MathF.Max(Falloff(a, c), Falloff(b, d)), MathF.Max(Falloff(a, b), Falloff(c, d)));
        var grain = (Noise3.At(new Vector3(mid.X, 0, mid.Z), 1.6f, _seed + 9) - .5f) * .8f;
        // On layered stops, the ground past the bank turns to cliff only at slope 2.5 or more, or
        // more if the style sets it higher.
        var face = _land.Layered && mid.Z < _land.TrackZ0 - Bank
            ? MathF.Max(style.CliffSlope, LayeredCliffSlope)
            : style.CliffSlope;
        // Noise in ±0.4 roughens the edge where ground turns to cliff.
        return steepest > face + grain ? cliff : style.Ground;
    }

    private Sample At(float x, float z)
    {
        var ld = _land;
        var y = Height(x, z);
        var back = MathF.Max(z - .2f, ld.FarZ);
        var fwd = MathF.Min(z + .2f, ld.NearZ);
        // Central differences 0.2 either side; in z the samples are clamped to the stop, so the
        // step shortens at its edges.
        var nx = (Height(x + .2f, z) - Height(x - .2f, z)) / (2 * .2f);
        var nz = (Height(x, fwd) - Height(x, back)) / (fwd - back);
        var n = Shapes.Norm(new Vector3(-nx, 1, -nz));
        var s = ld.SpanAt(x);
        var style = StyleOf(s);

        var tone = GrassTone(x, z);
        float wet = 0;
        var onTrack = z >= ld.TrackZ0 && z <= ld.TrackZ1;
        if (WaterAt(x) is { } sea)
        {
            var depth = y - sea;
            // Ground within .1 of the surface, or under it, is wet and darkens toward .12 at the
            // waterline.
            if (depth < .1f) { wet = 1; tone = .12f + .2f * Smooth(depth / .1f); }
        }
        else if (RiverAt(x) is { } water && y - water < .1f)
        {
            wet = 1;
            tone = .12f + .2f * Smooth((y - water) / .1f);
        }
        else if (StreamAt(x) is { } cx && Stream.Muddy(x - cx, Stream.HalfAt(z, _seed)) is var m && m > 0)
        {
            wet = 1;
            tone = .12f + .2f * (1 - m);
        }
        else if (!onTrack || s.Kind is not (SpanKind.Grass or SpanKind.TallGrass))
        {
            // Off the track, or on a span that is neither kind of grass: the grass tone stands.
        }
        else if (s.Dirt)
        {
            // Distance in from the nearer track edge, jittered by ±0.3, so the dirt starts
            // unevenly about .1 in and is full .55 in.
            var depth = MathF.Min(z - ld.TrackZ0, ld.TrackZ1 - z) + (Noise3.At(new Vector3(x, 7, z), 1.7f, _seed + 2) - .5f) * .6f;
            wet = Math.Clamp((depth - .1f) / .45f, 0, 1) * DirtAlong(x);
        }
        else if (style.Worn)
        {
            // Worn earth along the middle of the track.
            var mid = (ld.TrackZ0 + ld.TrackZ1) / 2;
            var reach = (ld.TrackZ1 - ld.TrackZ0) * .2f;
            // Full strength within a fifth of the track width either side of the middle, fading
            // out over the next 2.5.
            var strip = 1 - Smooth((MathF.Abs(z - mid) - reach) / 2.5f);
            var ground = Noise3.At(new Vector3(x, 5, z), 2.2f, _seed + 3) + (Noise3.At(new Vector3(x, 9, z), .7f, _seed + 4) - .5f) * .4f;
            wet = Math.Clamp((strip * .75f + ground - .8f) / .2f, 0, 1);
        }
        else
        {
            // Rounding picks the lane whose centre is nearest z.
            var lane = (int)MathF.Floor(z / ld.LaneZ + .5f);
            // Alternate lanes are mown a shade lighter and darker.
            tone = LakeDepth + (lane % 2 == 0 ? .04f : -.04f);
            // Tall grass reads darker where it runs wild.
            if (s.Kind == SpanKind.TallGrass && style.WildSpill > 0) tone -= .16f;
        }

        return new Sample(new Vector3(x, y, z), n, tone, wet);
    }

    /// <summary>How far x stands from the nearest span without dirt, eased over two units; 0 inside one.</summary>
    private float DirtAlong(float x)
    {
        // Capped at 2, so dirt is full two units from any grass span; with no such span it is full
        // everywhere.
        var reach = 2f;
        foreach (var s in _land.Spans)
            if (!s.Dirt)
            {
                if (x < s.X0) reach = MathF.Min(reach, s.X0 - x);
                else if (x > s.X1) reach = MathF.Min(reach, x - s.X1);
                else return 0;
            }
        return Smooth(reach / 2);
    }

    internal static float Falloff(Vector3 p, Vector3 q)
    {
        var run = MathF.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z));
        // Very short runs count as flat rather than dividing by almost nothing.
        return run < .0001f ? 0 : MathF.Abs(q.Y - p.Y) / run;
    }

    private readonly record struct Sample(Vector3 P, Vector3 N, float Tone, float Mat)
    {
        public static Sample Lerp(Sample a, Sample b, float t)
            => new(Vector3.Lerp(a.P, b.P, t), Shapes.Norm(Vector3.Lerp(a.N, b.N, t)),
                a.Tone + (b.Tone - a.Tone) * t, a.Mat + (b.Mat - a.Mat) * t);
    }
}
