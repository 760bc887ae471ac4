using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

/// <summary>The inside of the world the course runs through: ground, walls, and the live miles.</summary>
public sealed partial class Hd2dTerrain : Node3D
{
    /// <summary>Flag poles every twelve tiles along the head-on view, each pair strung with a rope of pennants,
    /// every other pole flying a waving flag.</summary>
    private void AddBunting(float x0, float x1)
    {
        var g = Geometry;
        float z = -0.5f;
        float Foot(float at) => HeightAt(Mathf.Min(at, g.TotalX) * U, z);
        // The flag frames are built once and shared by every pole and every later call. Each
        // colour gets 12 frames, the same count FlagFrame divides its wave into.
        if (_flagFrames.Length == 0)
        {
            _flagFrames = new Texture2D[FlagColours.Length][];
            for (int c = 0; c < FlagColours.Length; c++)
            {
                _flagFrames[c] = new Texture2D[12];
                for (int f = 0; f < 12; f++) _flagFrames[c][f] = FlagFrame(FlagColours[c], f);
            }
        }
        using var poles = new SurfaceTool();
        poles.Begin(Mesh.PrimitiveType.Triangles);
        using var pennants = new SurfaceTool();
        pennants.Begin(Mesh.PrimitiveType.Triangles);
        // Poles stand on multiples of 288 at or after x0, so neighbouring ranges put poles on the
        // same positions.
        for (float x = Mathf.Ceil(x0 / 288f) * 288f; x < x1; x += 288f)
        {
            // No pole right at the finish.
            if (Mathf.Abs(x - g.TotalX) < 48f) continue;
            float nTop;
            float px = x * U, h = Foot(x), top = h + 2.6f;
            Block(poles, new Vector3(px, (h + top) / 2f, z), new Vector3(0.17f, 2.6f, 0.17f), new Color("e2e8f0"));
            Block(poles, new Vector3(px, top + 0.04f, z), new Vector3(0.25f, 0.25f, 0.25f), new Color("f6e05e"));
            int i = (int)Mathf.Round(x / 288f);
            if (i % 2 == 0)
            {
                // Only even poles fly flags, so i/2 counts flags, and the colour cycles through
                // the first three colours. Math.Abs keeps the index non-negative for poles before
                // the start.
                int flag = Math.Abs(i / 2) % 3;
                var mat = new StandardMaterial3D
                {
                    AlbedoTexture = _flagFrames[flag][0],
                    TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
                    Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                    AlphaScissorThreshold = 0.5f,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                };
                float width = 1.75f, height = 7f / 6f;
                _headOn.AddChild(new MeshInstance3D
                {
                    Mesh = new QuadMesh { Size = new Vector2(width, height) },
                    MaterialOverride = mat,
                    Position = new Vector3(px, top - height / 2f, z - 0.08f - width / 2f),
                    Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
                // Each flag starts its wave at its own phase.
                _flags.Add((mat, flag, (int)Mathf.PosMod(i * 12 / Mathf.Tau, 12f)));
            }
            float nx = x + 288f;
            // nTop is only assigned after the continue below, and Rope is only called after that
            // assignment. The rope sags by 6 units at the poles and 22 at mid-span.
            Vector3 Rope(float at) => new(Mathf.Lerp(px, nx * U, at), Mathf.Lerp(top, nTop, at) - (16f * Mathf.Sin(Mathf.Pi * at) + 6f) * U, z);
            // The last pole inside the range strings no rope, because its neighbour would lie past
            // x1.
            if (nx >= x1) continue;
            nTop = Foot(nx) + 2.6f;
            for (int n = 0; n < 12; n++)
            {
                Vector3 o = Rope(n / 12f), p = Rope((n + 1) / 12f);
                Block(poles, (o + p) / 2f, new Vector3(p.X - o.X, 0.05f, 0.05f), new Color("4a5568"));
            }
            for (int q = 1; q < 12; q++)
            {
                var at = Rope(q / 12f);
                // Offsetting by the pole index shifts the pennant colours from one span to the
                // next.
                var shade = PennantColours[(q + Math.Abs(i)) % PennantColours.Length];
                float half = 0.25f, drop = 0.5833334f;
                // Each pennant is one downward triangle, half a unit wide and drop units deep,
                // hung across the rope.
                foreach (var v in new[] { at + new Vector3(0f, 0f, -half), at + new Vector3(0f, 0f, half), at + new Vector3(0f, -drop, 0f) })
                {
                    pennants.SetColor(shade);
                    pennants.SetNormal(Vector3.Right);
                    pennants.AddVertex(v);
                }
            }
        }
        poles.SetMaterial(new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.6f, CullMode = BaseMaterial3D.CullModeEnum.Disabled });
        _headOn.AddChild(new MeshInstance3D { Mesh = poles.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.On });
        pennants.SetMaterial(new StandardMaterial3D { VertexColorUseAsAlbedo = true, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled });
        _headOn.AddChild(new MeshInstance3D { Mesh = pennants.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }

    /// <summary>One frame of a flag's wave, with a darker seam every ten columns.</summary>
    private static Texture2D FlagFrame(Color colour, int frame)
    {
        var img = Image.CreateEmpty(21, 14, false, Image.Format.Rgba8);
        // Twelve frames make one full 2*pi cycle, so frame 12 would match frame 0.
        float phase = frame * Mathf.Tau / 12f;
        for (int x = 0; x < 21; x++)
        {
            int wave = (int)Mathf.Round(1.5f * Mathf.Sin(phase - x * 0.47f));
            // The cloth shortens from 11 rows at the pole to 11 - 20*0.135 = 8.3, which rounds to
            // 8, at the free end.
            for (int length = (int)Mathf.Round(11f - x * 0.135f), y = 0; y < length; y++)
            {
                int py = 2 + wave + y;
                // Rows pushed outside 0..13 by the wave are dropped instead of wrapped.
                if (py >= 0 && py < 14) img.SetPixel(x, py, x % 10 == 9 ? colour.Darkened(0.2f) : colour);
            }
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Steps the head-on flags through their wave frames.</summary>
    public void AnimateHeadOn(double t)
    {
        if (!HeadOn) return;
        // The tick is the canvas step scaled so that six full radians of it advance 12 frames.
        // PosMod keeps the frame index in 0..11 even when tick plus offset is negative.
        int tick = (int)Math.Floor(PixelCanvas.Step((float)t) * 6f / Mathf.Tau * 12f);
        foreach (var (mat, flag, offset) in _flags)
            mat.AlbedoTexture = _flagFrames[flag][Mathf.PosMod(tick + offset, 12)];
    }

    public static bool SolidJump(SegmentKind kind) => Hd2dVoxel.On && kind != SegmentKind.Swim;

    /// <summary>A trick jump — shelf to shelf over the riverbed. (tile, first tile, after the far tile) and its set.</summary>
    private List<(int I, int First, int TileEnd, int N)> Jumps()
    {
        // Built once and cached; later calls return the same list, so the course and theme must be
        // final before the first call.
        if (_jumps != null) return _jumps;
        _jumps = new();
        var g = Geometry;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            if (Theme.Looks[i].Set != "jump" || !SolidJump(g.Course.Segments[i].Kind)) continue;
            int tileEnd = Mathf.RoundToInt(g.StartX[i + 1]), first = Mathf.RoundToInt(g.StartX[i]);
            int n = Math.Min(96, tileEnd - first) / 6;
            // Run-ups shorter than two six-tile steps are skipped. For example 10 tiles gives n =
            // 1 and no ramp; 30 tiles gives n = 5; anything past 96 tiles is capped at n = 16.
            if (n < 2) continue;                               // the scenery in between makes the launch
            // The ramp starts exactly n*6 tiles before the far end, so its length is always a
            // whole number of six-tile steps and any leftover tiles sit before it.
            first = tileEnd - n * 6;
            // The top has to clear the ground along the whole run-up.
            float floor = HeightAt(tileEnd * U, 0f) + U;
            float top = -g.MainY(first) * U; // never lower than the shelf it stands on
            for (int j = 0; j < tileEnd - first; j++)
            {
                float f = (float)j / (tileEnd - first);
                // A straight ramp from top at f = 0 down to floor at f = 1 must stay at least one
                // unit above the ground at every tile. Solving floor*f + top*(1-f) >= ground + U
                // for top gives this bound, and f never reaches 1 inside the loop, so the division
                // is always by a positive number.
                top = Mathf.Max(top, (HeightAt((first + j) * U, 0f) + U - floor * f) / (1f - f));
            }
            // N is how many units the top stands above the floor, rounded up. The 0.01 slack keeps
            // a height a hair over a whole number from gaining an extra step, and a top below the
            // floor gives 0.
            _jumps.Add((i, first, tileEnd, Math.Max(0, Mathf.CeilToInt((top - floor) / U - 0.01f))));
        }
        return _jumps;
    }

    /// <summary>The near edge of the course's bands.</summary>
    private static float NearEdgeZ => Cross[6].Z;
    private void AddJumps(Node3D into)
    {
        foreach (var j in Jumps())
            Ramp(into, j.First, j.TileEnd, j.N);
    }

    /// <summary>A mesh of painted triangles, bent along the course's curve unless told otherwise.</summary>
    private MeshInstance3D PaintedMesh(List<(Vector3 Position, Vector3 Normal, Vector2 Uv)> verts, Texture2D atlas, GeometryInstance3D.ShadowCastingSetting cast, bool warp = true)
    {
        int count = verts.Count;
        var points = new Vector3[count];
        var normals = new Vector3[count];
        var uvs = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            var (position, normal, uv) = verts[i];
            float turn = 0f;
            points[i] = warp ? Hd2dCurve.Warp(position, out turn) : position;
            // The normal turns by the same angle Warp bent the point. When warp is off, turn stays
            // 0 and the normal is left unchanged.
            normals[i] = new Basis(Vector3.Up, turn) * normal;
            uvs[i] = uv;
        }
        using var arrays = MeshArrays.New();
        MeshArrays.Put(arrays, Mesh.ArrayType.Vertex, points);
        MeshArrays.Put(arrays, Mesh.ArrayType.Normal, normals);
        MeshArrays.Put(arrays, Mesh.ArrayType.TexUV, uvs);
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        var mat = new ShaderMaterial { Shader = _propShader ??= GD.Load<Shader>("res://shaders/hd2d_prop.gdshader") };
        mat.SetShaderParameter("atlas", atlas);
        mat.SetShaderParameter("painted", true);
        mesh.SurfaceSetMaterial(0, mat);
        // This assumes verts holds whole triangles; a leftover vertex or two is not counted.
        _setTriangles += count / 3;
        return new MeshInstance3D { Mesh = mesh, CastShadow = cast };
    }

    /// <summary>Keeps billboards off the sloped far face. Points slide sideways down such a face, so a
    /// scatter or a bush row drawn strictly constant-z ends up inside the terrain instead of alongside it.</summary>
    private System.Collections.Generic.List<Transform3D> OffJumps(System.Collections.Generic.List<Transform3D> spots)
    {
        var jumps = Jumps();
        if (jumps.Count == 0) return spots;
        // Spots outside the course's bands never stand on a jump.
        return spots.FindAll(t =>
        {
            var p = t.Origin;
            // Test against the range of each jump, with 0.2 units of margin at either end.
            if (p.Z < -0.45f || p.Z > 11.45f) return true;
            foreach (var (_, first, tileEnd, _) in jumps)
                if (p.X > first * U - 0.2f && p.X < tileEnd * U + 0.2f) return false;
            return true;
        });
    }

    /// <summary>The interior band along the near wall: a kerb, and a flat run out to the outer ring.</summary>
    private static float BankFootZ => Cross[5].Z + 1f / 200f;

    private void AddKerbs()
    {
        if (!Bends) return;
        using var kerb = new SurfaceTool();
        kerb.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (a, b, band, outer, left) in KerbSpans())
        {
            // On a right turn the kerb stands at the bank's foot and the outer ring at the near edge; mirrored
            // left the two swap.
            float bankBack = left ? NearEdgeZ - 1f / 200f : BankFootZ;
            float bankNear = left ? BankFootZ : NearEdgeZ - 1f / 200f;
            if (left) Kerb(kerb, a, b, bankBack, -1);
            else Kerb(kerb, a, b, bankBack, 1);
            // The outer ring only goes down on bands of 2 or more and needs at least 2 units of
            // run after its start.
            if (band >= 2 && b - outer >= 2f) Flat(kerb, outer, b, bankNear, left ? 1 : -1, 0.625f, 0.05f);
        }
        kerb.SetMaterial(new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.8f, CullMode = BaseMaterial3D.CullModeEnum.Disabled });
        AddChild(new MeshInstance3D { Mesh = kerb.Commit(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }

    /// <summary>Where the painted bands start and how wide their rings are, in course units.</summary>
    private List<(float A, float B, int Band, float Outer, bool Left)> KerbSpans()
    {
        var g = Geometry;
        var spans = new List<(float A, float B, int Band, float Outer, bool Left)>();
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            int band = Math.Abs(g.Course.Segments[i].Bend);
            bool left = g.Course.Segments[i].Bend < 0;
            if (band == 0 || !Kerbed(i)) continue;
            float a0 = g.StartX[i] * U, b0 = g.StartX[i + 1] * U;
            // The course's curvature where it turns hardest.
            float peak = 0f;
            float way = left ? -1 : 1;
            float Turning(float x) => way * Hd2dCurve.SignedCurvature(x);
            // Sampled every half unit, and only turning in this span's direction counts. A bend
            // the other way leaves peak at 0, and the span keeps just its 3-unit margin.
            for (float x = a0; x <= b0; x += 0.5f) peak = Mathf.Max(peak, Turning(x));
            float a = a0 - 3f, b = b0 + 3f;
            if (peak > 0f)
            {
                // Reaching along the turn for as long as it still bends at least this much, but never further
                // than the segment is long.
                float reach = (float)(b0 - a0);
                for (float x = a0; x > a0 - reach && Turning(x) >= KerbTurning * peak; x -= 0.5f) a = Mathf.Min(a, x - 3f);
                for (float x = b0; x < b0 + reach && Turning(x) >= KerbTurning * peak; x += 0.5f) b = Mathf.Max(b, x + 3f);
            }
            // The span only reaches into neighbouring segments while they are kerbed. The first
            // unkerbed neighbour clips the end to its boundary.
            int f = i; while (f > 0 && Kerbed(f - 1) && g.StartX[f] * U > a) f--;
            if (f != 0 && !Kerbed(f - 1)) a = Mathf.Max(a, g.StartX[f] * U);
            // Hard floor so a long reach before the start cannot run off past -2000 tiles.
            a = Mathf.Max(a, -2000 * U);
            int r = i; while (r + 1 < g.Course.Segments.Length && Kerbed(r + 1) && g.StartX[r + 1] * U < b) r++;
            if (r + 1 < g.Course.Segments.Length && !Kerbed(r + 1)) b = Mathf.Min(b, g.StartX[r + 1] * U);
            // Whole-unit ends.
            float keep = Mathf.Ceil(a), endp = Mathf.Floor(b);
            a = keep; b = endp;
            float marked = Mathf.Ceil((a0 + b0) / 2);
            // Spans shorter than 3 units after rounding are dropped before they can merge.
            if (b - a < 3f) continue;
            if (spans.Count > 0 && spans[^1].Left == left && a <= spans[^1].B + 1f)
            {
                // Nested bands merge, and the merge carries the widest ring in either. Without this a corner
                // that is both 1 and 2 makes its band end early and leaves a hole in the wider ring.
                var s = spans[^1];
                // Outer is only replaced when this is the first band of 2 or more in the merge.
                // Otherwise the earlier ring start is kept.
                spans[^1] = (s.A, Mathf.Max(s.B, b), Mathf.Max(s.Band, band), band >= 2 && s.Band < 2 ? marked : s.Outer, left);
            }
            else spans.Add((a, b, band, marked, left));
        }
        return spans;
    }

    /// <summary>Whether a segment lays the painted kerb. The drops and the pipe have their own kerbs.</summary>
    private bool Kerbed(int i)
    {
        var k = Geometry.Course.Segments[i].Kind;
        return k is not (SegmentKind.Swim or SegmentKind.Fly or SegmentKind.Climb) && !IsLake(i);
    }

    /// <summary>The cut points inside a run: every whole unit, and every altitude change that falls inside it.</summary>
    private List<float> KerbCuts(float a, float b)
    {
        var cuts = new List<float>();
        for (float x = a; x < b + 1e-3f; x++) cuts.Add(x);
        // The profile's own altitudes, so the kerb never runs under the ground between two cuts.
        foreach (var k in _profile)
            if (k.X > a + 1e-3f && k.X < b - 1e-3f) cuts.Add(k.X);
        cuts.Sort();
        return cuts;
    }

    /// <summary>The painted kerb along one side of the route, ringed in a lighter white.</summary>
    private void Kerb(SurfaceTool st, float a, float b, float edge, int way)
    {
        // Both rises taper on the same share, so the kerb's top and back stay in one plane and the quad in
        // between is never warped into a sheet of uneven steps.
        const float rise = 0.22f;
        // Share ramps from 0 to 1 over the first and the last unit, so the kerb grows out of the
        // ground at both ends. A span under 2 units never reaches full height.
        float Share(float x) => Mathf.Clamp(x - a, 0, 1) * Mathf.Clamp(b - x, 0, 1);
        Vector3 Back(float x, float y, float o) => new(x, y + rise * o, edge);
        Vector3 Top(float x, float y, float q) => new(x, y + 0.06f * q, edge + way * 0.75f * q);
        Vector3 Foot(float x, float y, float s) => new(x, y, edge + way * 0.75f * s);
        var cuts = KerbCuts(a, b);
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            float x0 = cuts[i], x1 = cuts[i + 1];
            // A profile altitude can land on a whole-unit cut; the zero-length step in between is
            // skipped.
            if (x1 - x0 < 1e-3f) continue;
            var c = KerbStripeColour(x0, x1);
            float s0 = Share(x0), s1 = Share(x1), y0 = HeightAt(x0, 0), y1 = HeightAt(x1, 0);
            var facing = new Vector3(0, 0, way);
            // Two faces: the painted top, and the dark wall behind it.
            Quad(st, Back(x0, y0, s0), Back(x1, y1, s1), Top(x1, y1, s1), Top(x0, y0, s0), c, facing);
            Quad(st, Top(x0, y0, s0), Top(x1, y1, s1), Foot(x1, y1, s1), Foot(x0, y0, s0), c.Darkened(WallFrom), facing);
        }
    }

    /// <summary>A level ring out past the rise, in the same whites and yellows.</summary>
    private void Flat(SurfaceTool st, float a, float b, float edge, int way, float width, float rise)
    {
        float Share(float x) => Mathf.Clamp(x - a, 0, 1) * Mathf.Clamp(b - x, 0, 1);
        Vector3 Out(float x, float y, float n) => new(x, y + rise * n, edge);
        Vector3 In(float x, float y, float p) => new(x, y + rise * p, edge + way * width * p);
        Vector3 Foot(float x, float y, float w) => new(x, y, edge + way * width * w);
        var cuts = KerbCuts(a, b);
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            float x0 = cuts[i], x1 = cuts[i + 1];
            if (x1 - x0 < 1e-3f) continue;
            var c = KerbStripeColour(x0, x1);
            float s0 = Share(x0), s1 = Share(x1), y0 = HeightAt(x0, 0), y1 = HeightAt(x1, 0);
            Quad(st, Out(x0, y0, s0), Out(x1, y1, s1), In(x1, y1, s1), In(x0, y0, s0), c, Vector3.Up);
            Quad(st, In(x0, y0, s0), In(x1, y1, s1), Foot(x1, y1, s1), Foot(x0, y0, s0), c.Darkened(WallFrom), new Vector3(0, 0, way));
        }
    }

    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color colour, Vector3 facing)
    {
        // A square or a shared edge folds one of these down to nothing. Where the pair of triangles does not
        // share any normal at all, the other triangle still carries the quad's direction across the gap.
        var n = (b - a).Cross(d - a);
        // Both tests use the same 1e-10 threshold. A quad where both triangles are degenerate
        // emits nothing.
        if (n.LengthSquared() < 1e-10f) n = (c - b).Cross(a - b);
        if (n.LengthSquared() < 1e-10f) return;
        n = n.Normalized();
        // The normal is flipped toward up plus facing, so both faces light from the camera side
        // whatever the winding.
        if (n.Dot(Vector3.Up + facing) < 0) n = -n;
        foreach (var p in new[] { a, b, c, a, c, d })
        {
            st.SetColor(colour);
            st.SetNormal(n);
            st.AddVertex(p);
        }
    }

    // ------------------------------------------------------------------------
    // A set's whole body of tiles is one texture atlas, one material, and one mesh.

    /// <summary>A tile's main face alone, as a texture.</summary>
    public static ImageTexture Tile(DungeonTileset set, TileKind kind, int shape = 7)
        => Atlas(set, kind, shape, variations: false).Atlas;

    /// <summary>One tile's whole set of faces - the main one packed up as index 0, and the extra
    /// pictures laid out the same way after it.</summary>
    static (ImageTexture Atlas, int Variants, bool Grained) Atlas(DungeonTileset set, TileKind kind, int shape, bool variations = true)
    {
        const int Face = 24;
        // The cache key includes the variations flag and the shape, so Tile and Atlas never share
        // an entry for the same tile.
        string key = $"{set.Name}/{kind}/{shape}/{variations}";
        if (Atlases.TryGetValue(key, out var done)) return done;
        var faces = new List<Image> { Cut(set.Texture.GetImage(), set, kind, shape) };
        // The extra pictures stand in for the unclipped shape only, and only where their own tile is nearly
        // fully opaque.
        if (variations && shape == 7) for (int i = 1; i <= 2; i++)
        {
            string path = $"res://content/tiles/dtef/variants/{set.Name}.{i}.png";
            if (!ResourceLoader.Exists(path)) continue;
            var img = GD.Load<Texture2D>(path).GetImage();
            // A variant sheet narrower than this tile's region is skipped rather than cut, which
            // would fall back to the wall.
            if (((Rect2I)set.Region(kind, shape)).End.X > img.GetWidth()) continue;
            var face = Cut(img, set, kind, shape);
            // More than 95% of its pixels must have alpha above 200 for a variant to be kept.
            if (Opaque(face) > 0.95f) faces.Add(face);
        }
        int n = faces.Count;
        var atlas = Image.CreateEmpty(Face * n, Face, false, Image.Format.Rgba8);
        for (int i = 0; i < n; i++)
            atlas.BlitRect(faces[i], new(0, 0, Face, Face), new(i * Face, 0));
        atlas.GenerateMipmaps();
        // Grain is judged from the main face only, so adding variants never changes it.
        return Atlases[key] = (ImageTexture.CreateFromImage(atlas), n, Grained(faces[0]));
    }

    /// <summary>A tile's region of its sheet, cut out and converted to RGBA8. A sheet too narrow for the
    /// tile gives its wall instead.</summary>
    private static Image Cut(Image sheet, DungeonTileset set, TileKind kind, int shape)
    {
        if (sheet.IsCompressed()) sheet.Decompress();
        var region = (Rect2I)set.Region(kind, shape);
        // The wall region is used without checking its own width against the sheet.
        if (region.End.X > sheet.GetWidth()) region = (Rect2I)set.Region(TileKind.Wall, shape);
        var face = sheet.GetRegion(region);
        face.Convert(Image.Format.Rgba8);
        return face;
    }

    private static float Opaque(Image img)
    {
        var pixels = img.GetData();
        int solid = 0;
        for (int i = 3; i < pixels.Length; i += 4) if (pixels[i] > 200) solid++;
        return (float)solid / (pixels.Length / 4f);
    }

    /// <summary>Tells a picture with a real directional grain apart from one without, from how strongly its
    /// brightness gradients line up.</summary>
    private static bool Grained(Image img)
    {
        var data = img.GetData();
        int w = img.GetWidth(), h = img.GetHeight();
        float Luma(int x, int y)
        {
            // Neighbours wrap around the edges, so the tile is treated as seamless.
            x = (x + w) % w; y = (y + h) % h;
            int i = (y * w + x) * 4;
            return 0.3f * data[i] + 0.59f * data[i + 1] + 0.11f * data[i + 2];
        }
        double xx = 0, yy = 0, xy = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            double dx = (Luma(x + 1, y) - Luma(x - 1, y)) / 2, dy = (Luma(x, y + 1) - Luma(x, y - 1)) / 2;
            xx += dx * dx; yy += dy * dy; xy += dx * dy;
        }
        // This is the coherence of the structure tensor: eigenvalue difference over sum, from 0
        // for no direction to 1 for perfect lines. The 1e-6 keeps a flat picture from dividing by
        // zero.
        return Math.Sqrt((xx - yy) * (xx - yy) + 4 * xy * xy) / (xx + yy + 1e-6) > 0.15;
    }

    /// <summary>The globals the shaders read. Created once, at their placeholder defaults - a caller sets them
    /// as soon as it has a real value to use.</summary>
    private static void Globals()
    {
        // Global shader parameters can only be added once per run, so a static flag guards repeat
        // calls.
        if (_globals) return;
        _globals = true;
        void Add(string name, RenderingServer.GlobalShaderParameterType type, Variant value) => RenderingServer.GlobalShaderParameterAdd(name, type, value);
        Add("hd2d_time", RenderingServer.GlobalShaderParameterType.Float, 0f);
        Add("hd2d_weather", RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        Add("hd2d_shadows", RenderingServer.GlobalShaderParameterType.Float, 0f);
        // The far-negative start keeps whatever roar the shader derives from it inactive until a
        // caller sets a real value.
        Add("hd2d_roar", RenderingServer.GlobalShaderParameterType.Float, -1000f);
        Add("hd2d_clouds", RenderingServer.GlobalShaderParameterType.Sampler2D, GameContent.Texture("tiles/weather/Clouds_Overhead.png") ?? new PlaceholderTexture2D());
    }

    // ------------------------------------------------------------------------

    /// <summary>The clock, and the weather's blend each frame.</summary>
    /// <param name="shade">Ceiling daylight in the same scale <c>Presets.Apply</c> aims the lighting rig at.</param>
    public void Animate(double t, WeatherMix mix, float snowCover, float shade = 1f)
    {
        RenderingServer.GlobalShaderParameterSet("hd2d_time", (float)t);
        ArtClock = t;
        // Weather packs as rain, sun, sand, and snow cover in x, y, z, w, in that order.
        RenderingServer.GlobalShaderParameterSet("hd2d_weather", new Vector4(mix.Rain, mix.Sun, mix.Sand, snowCover));
        RenderingServer.GlobalShaderParameterSet("hd2d_shadows", (mix.Clear + 0.6f * mix.Sun) * shade);
    }

    /// <summary>The painted scenery's material: its picture, whether it varies, how much it sways in the wind.</summary>
    private ShaderMaterial SceneryMaterial(Texture2D tex)
    {
        // The bush set is built on the first call from the theme then in force, and it is not
        // rebuilt afterwards.
        _bushes ??= new(Array.ConvertAll(Theme.Looks, l => l.Walls.Lone())) { Theme.Far.Lone(), Theme.Walls.Lone() };
        bool tree = ((Resource)tex).ResourcePath.Contains("Tree_Town") || Pines.ContainsValue(tex) || Array.IndexOf(Flora().Flora, tex) >= 0;
        bool flower = Tufts.ContainsValue(tex) || Flowers.ContainsValue(tex);
        bool bush = _bushes.Contains(tex);
        bool rock = Rocks.ContainsValue(tex) || Cacti.ContainsValue(tex);
        var mat = new ShaderMaterial { Shader = _sceneryShader ??= GD.Load<Shader>("res://shaders/hd2d_scenery.gdshader") };
        mat.SetShaderParameter("picture", tex);
        mat.SetShaderParameter("vary", tree || flower || bush || rock);
        mat.SetShaderParameter("sway", flower ? 0.18f : bush ? 0.08f : tree ? 0.035f : 0f);
        if (PixelCanvas.On) mat.SetShaderParameter("rows", (float)tex.GetHeight());
        return mat;
    }

    private static Shader TileShader => _tileShader ??= GD.Load<Shader>("res://shaders/hd2d_tile.gdshader");
    private static Shader GroundShader => _groundShader ??= GD.Load<Shader>("res://shaders/hd2d_ground.gdshader");

    // The flags' and the pennants' colours.
    private static readonly Color[] FlagColours = { new("e53e3e"), new("3182ce"), new("ecc94b"), new("38a169") };
    private static readonly Color[] PennantColours = { new("e53e3e"), new("f6e05e"), new("3182ce"), new("f7fafc"), new("38a169") };

    // Each tile's atlas of faces, made once, by set, kind, shape and whether variants join it.
    static readonly Dictionary<string, (ImageTexture Atlas, int Variants, bool Grained)> Atlases = new();

    /// <summary>A jump's ramp over the run-up: a timber wedge across the track from RampBack to
    /// RampFront, its deck falling straight from n units over the floor at its first tile to the
    /// floor at its far end, with its front and both ends boarded.</summary>
    private void Ramp(Node3D into, int first, int tileEnd, int n)
    {
        float x0 = first * U, x1 = tileEnd * U;
        float floor = HeightAt(x1, 0f) + U, top = floor + n * U;
        var faces = new List<(Vector3, Vector3, Vector2)>();
        const int steps = 8;
        float Deck(float f) => Mathf.Lerp(top, floor, f);
        for (int k = 0; k < steps; k++)
        {
            float fa = (float)k / steps, fb = (float)(k + 1) / steps;
            float xa = Mathf.Lerp(x0, x1, fa), xb = Mathf.Lerp(x0, x1, fb);
            var up = new Vector3(-(Deck(fb) - Deck(fa)), xb - xa, 0f).Normalized();
            // The deck, one board a step, and the boarded front under it.
            AddQuad(faces, (new Vector3(xa, Deck(fa), RampBack), new Vector2(k % 2, 0)), (new Vector3(xb, Deck(fb), RampBack), new Vector2(k % 2, 0)),
                (new Vector3(xb, Deck(fb), RampFront), new Vector2(k % 2, 0)), (new Vector3(xa, Deck(fa), RampFront), new Vector2(k % 2, 0)), up);
            AddQuad(faces, (new Vector3(xa, HeightAt(xa, RampFront) - U, RampFront), new Vector2(2, 0)), (new Vector3(xb, HeightAt(xb, RampFront) - U, RampFront), new Vector2(2, 0)),
                (new Vector3(xb, Deck(fb), RampFront), new Vector2(2, 0)), (new Vector3(xa, Deck(fa), RampFront), new Vector2(2, 0)), Vector3.Back);
        }
        // The high end's face.
        AddQuad(faces, (new Vector3(x0, HeightAt(x0, RampBack) - U, RampBack), new Vector2(2, 0)), (new Vector3(x0, HeightAt(x0, RampFront) - U, RampFront), new Vector2(2, 0)),
            (new Vector3(x0, top, RampFront), new Vector2(2, 0)), (new Vector3(x0, top, RampBack), new Vector2(2, 0)), Vector3.Left);
        var planks = Image.CreateEmpty(3, 1, false, Image.Format.Rgba8);
        planks.SetPixel(0, 0, new Color("b98552"));
        planks.SetPixel(1, 0, new Color("8a5a35"));
        planks.SetPixel(2, 0, new Color("4f321f"));
        into.AddChild(PaintedMesh(faces, ImageTexture.CreateFromImage(planks), GeometryInstance3D.ShadowCastingSetting.On));
    }
}
