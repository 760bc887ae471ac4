/*
 * Builds the scenery that stands apart from the track: sample spacing for the far ground, the far
 * floor's fields switch, a sea plane under everything, the weathered furniture shader with its sky
 * mask, gatehouses and halls behind the wall, and a hidden head-on rail layer. Gatehouses and
 * halls are each found once from the course segments and cached in _gates and _halls. The mesh
 * builders and the spot filters OffGates and OffHalls therefore read the same positions. Both
 * shapes are assembled as lists of position, normal and uv triples through shell helpers, and
 * every gatehouse goes into one painted mesh.
 */
using System.Collections.Generic;
using Godot;
using TorsaTec.Game.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

public sealed partial class Hd2dTerrain : Node3D
{
    /// <summary>
    /// Returns ascending sample positions for one axis: an even run from a to b, plus outer runs
    /// stretching to FieldsReach on each side. The even run has n = ceil((b - a) / step) intervals,
    /// so a=0, b=100, step=10 gives 0, 4, 10, 20 … 90, 96, 100, with an extra point 4 in from each
    /// border.
    /// </summary>
    private static List<float> Axis(float a, float b, float step)
    {
        var r = new List<float>();
        var st = step;
        // Moving away from a, each gap grows by 15% until it reaches TentTexels: with step 10 the
        // points fall at a-4, a-14, a-25.5 and so on.
        for (float x = a - 4f; x > a - FieldsReach; x -= st, st = Mathf.Min(TentTexels, st * 1.15f))
            r.Add(x);
        // The loop stops short of the limit, so the exact end a - FieldsReach is added to close
        // the range.
        r.Add(a - FieldsReach);
        // The outer points were gathered in descending order, so they are reversed before the
        // middle run is appended.
        r.Reverse();
        // At least one interval, so both a and b are emitted even when b equals a.
        int n = Mathf.Max(1, Mathf.CeilToInt((b - a) / step));
        for (int i = 0; i <= n; i++)
        {
            r.Add(a + (b - a) * i / n);
            // With n == 1 both extra points land in the same pass, giving a, a+4, b-4, b.
            if (i == 0) r.Add(a + 4f);
            if (i == n - 1) r.Add(b - 4f);
        }
        st = step;
        for (float x = b + 4f; x < b + FieldsReach; x += st, st = Mathf.Min(TentTexels, st * 1.15f))
            r.Add(x);
        r.Add(b + FieldsReach);
        return r;
    }

    private void FieldsUp()
    {
        // Only a shader material takes the fields and far_z parameters; anything else from Mat
        // leaves the far floor untouched.
        var mat = Mat(Theme.Far, TileKind.Floor, 7) as ShaderMaterial;
        if (mat == null) return;
        // Fields are painted only when the far floor tone counts as green and the horizon is hills
        // or peaks; the flag is passed as 1 or 0.
        bool fields = Green(Theme.Far.FloorTone) && Theme.Horizon is "hills" or "peaks";
        mat.SetShaderParameter("fields_on", fields ? 1f : 0f);
        mat.SetShaderParameter("far_z", FarZ);
    }

    /// <summary>
    /// A holding surface far under everything: water under a bridge must not look like empty void.
    /// </summary>
    private void AddSea(float x0, float x1, float z0, float z1, float y)
    {
        float w = x1 - x0 + 2200f, d = z1 - z0 + 2200f;
        // Uv1Scale equals the plane size, so the tile repeats once per world unit instead of
        // stretching over the whole sheet.
        var mat = new StandardMaterial3D
        {
            AlbedoTexture = Tile(DungeonTileset.Get("LushPrairie"), TileKind.Secondary, 7),
            TextureFilter = BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps,
            TextureRepeat = true,
            AlbedoColor = new Color(0.75f, 0.85f, 0.95f),
            Roughness = 0.4f,
            Uv1Scale = new Vector3(w, d, 1),
        };
        // The plane reaches 1100 past the given box on every side. When _hills is set, the "water"
        // art material replaces the tiled one, which stays as fallback if ArtMaterials.For returns
        // null.
        var mi = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(w, d), SubdivideWidth = 60, SubdivideDepth = 30 },
            MaterialOverride = _hills != null ? (Material)ArtMaterials.For("water") ?? mat : mat,
            Position = new Vector3((x0 + x1) / 2, y, (z0 + z1) / 2),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(mi);
    }

    /// <summary>
    /// The shader is loaded once into a static field and reused. faded is bound only when given,
    /// and the open_sky mask is built only in voxel mode, since building it reads every texel of
    /// each slot.
    /// </summary>
    private static ShaderMaterial WeatheredFurnitureMaterial(Image atlas, IReadOnlyList<Rect2I> slots, Texture2D faded = null)
    {
        _weatheredFurnitureShader ??= GD.Load<Shader>("res://shaders/hd2d_furniture.gdshader");
        var mat = new ShaderMaterial { Shader = _weatheredFurnitureShader };
        mat.SetShaderParameter("picture", ImageTexture.CreateFromImage(atlas));
        if (faded != null) mat.SetShaderParameter("faded", faded);
        mat.SetShaderParameter("weather", Hd2dVoxel.On);
        if (Hd2dVoxel.On) mat.SetShaderParameter("open_sky", ImageTexture.CreateFromImage(WeatheredFurnitureSky(atlas, slots)));
        return mat;
    }

    /// <summary>
    /// Which texels of the atlas open to the sky, read off the art's alpha: the top row of each
    /// solid run gets full weight, the row below it half.
    /// </summary>
    private static Image WeatheredFurnitureSky(Image atlas, IReadOnlyList<Rect2I> slots)
    {
        var img = atlas;
        // Reading alpha by byte offset needs uncompressed four-byte RGBA, so other formats are
        // converted on a duplicate and the caller's atlas is left as it was.
        if (img.IsCompressed() || img.GetFormat() != Image.Format.Rgba8)
        {
            img = (Image)atlas.Duplicate();
            if (img.IsCompressed()) img.Decompress();
            img.Convert(Image.Format.Rgba8);
        }
        int w = img.GetWidth(), h = img.GetHeight();
        var px = img.GetData();
        // A texel is solid when its alpha byte, byte 3 of the texel, is at least 128.
        bool Solid(int x, int y) => px[(y * w + x) * 4 + 3] >= 128;

        // One byte per atlas texel; texels outside every slot stay 0.
        var seen = new byte[w * h];
        foreach (var rect in slots)
            for (int y = rect.Position.Y; y < rect.End.Y; y++)
                for (int x = rect.Position.X; x < rect.End.X; x++)
                {
                    if (!Solid(x, y)) continue;
                    // Rows above the slot are never read, so a run cut by the slot's top edge
                    // starts fresh there. For a column empty at y=4 and solid from y=5 down, y=5
                    // gets 255, y=6 gets 128 and y=7 onward stays 0.
                    if (y == rect.Position.Y || !Solid(x, y - 1)) seen[y * w + x] = 255;
                    else if (y - 1 == rect.Position.Y || !Solid(x, y - 2)) seen[y * w + x] = 128;
                }
        // A single-channel R8 image without mipmaps, the same size as the atlas.
        return Image.CreateFromData(w, h, false, Image.Format.R8, seen);
    }

    /// <summary>
    /// Half of U past WallZ, while HallFront sits half of U short of it.
    /// </summary>
    private static float GateFront => WallZ + U / 2;

    /// <summary>
    /// Gatehouses are solid only in voxel mode and never over climb or fly segments; SolidHall
    /// applies the same test to halls.
    /// </summary>
    public static bool SolidGate(SegmentKind kind)
        => Hd2dVoxel.On && kind is not (SegmentKind.Climb or SegmentKind.Fly);

    private List<float> Gatehouses()
    {
        // Built on the first call and cached in _gates, which later calls return as is.
        if (_gates != null) return _gates;
        _gates = new List<float>();
        var g = Geometry;
        // Each gatehouse spans 106 U either side of its middle; OffGates uses the same half width.
        float half = 106f * U;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            if (Theme.Looks[i].Set != "gate" || !SolidGate(g.Course.Segments[i].Kind)) continue;
            // The middle lies 144 past the gate's x from TrackRenderer.GateX, then is scaled by U
            // into world x.
            float mid = (TrackRenderer.GateX(g.StartX[i]) + 144f) * U;
            // A gate whose span, widened by 0.5, reaches into the stands is left out, so it is
            // neither built nor used to filter spots.
            if (!InStands(mid - half - 0.5f, mid + half + 0.5f)) _gates.Add(mid);
        }
        return _gates;
    }

    private void AddGatehouses(Node3D into)
    {
        var gates = Gatehouses();
        // With no gates, no atlas is built and no mesh added.
        if (gates.Count == 0) return;
        var atlas = GateAtlas(out var front, out var end, out var strip);
        var faces = new List<(Vector3, Vector3, Vector2)>();
        foreach (float mid in gates) GateFaces(faces, mid, front, end, strip);
        into.AddChild(PaintedMesh(faces, atlas, GeometryInstance3D.ShadowCastingSetting.On, false));
    }

    /// <summary>
    /// Picks pairs of rows every 14 rows down from GateTall: with t = GateTall - y, true where t is
    /// 15, 16, 29, 30 and so on. The 14 * k &lt; 159 bound stops at 155, 156, eleven pairs.
    /// </summary>
    private static bool GateCourse(int y)
    {
        int t = GateTall - y;
        int k = t / 14;
        return k >= 1 && t - 14 * k is 1 or 2 && 14 * k < 152 + 7;
    }

    private void GateFaces(List<(Vector3, Vector3, Vector2)> to, float mid, Vector2I front, Vector2I end, Vector2I strip)
    {
        // In local units the front spans 96 each side, the body is 96 deep, the parapet overhangs
        // by lip 10, the walls are 159 high and the top is at 181.
        var shell = new GateShell { To = to, Strip = strip, Front = front, End = end, Top = 181f };
        float halfSpan = 96f, halfDepth = 96f, lip = 10f, wall = 159f;
        // The foot is the lowest ground under the gate's width just in front of the wall, and the
        // shell starts one U below it.
        float foot = LowestUnder(mid - halfSpan * U, mid + halfSpan * U, WallZ + 0.1f, WallZ + 0.5f);
        // Warp places the origin on the curved world and returns the yaw there, which turns the
        // whole shell to follow the bend.
        shell.Origin = Hd2dCurve.Warp(new Vector3(mid, foot - U, GateFront), out float yaw);
        shell.Basis = new Basis(Vector3.Up, yaw);
        // The front runs the full GateTall with notches at the widest name board and at 152. The
        // two ends, notched at 35, and the back stop at wall height, below the parapet.
        shell.Side(new Vector3(-halfSpan, 0, 0), Vector3.Right, Vector3.Back, 2 * halfSpan, GateTall, shell.FrontUv, new[] { Notch(WidestNameBoard), Notch(152f) });
        var ends = new[] { Notch(35f) };
        shell.Side(new Vector3(halfSpan, 0, 0), Vector3.Forward, Vector3.Right, halfDepth, wall, shell.EndUv, ends);
        shell.Side(new Vector3(-halfSpan, 0, -halfDepth), Vector3.Back, Vector3.Left, halfDepth, wall, shell.EndUv, ends);
        shell.Face(Vector3.Forward, shell.Column(1), new Vector3(-halfSpan, 0, -halfDepth), new Vector3(2 * halfSpan, 0, 0), new Vector3(0, wall, 0));
        // From here the box is the parapet, widened by lip on every side, including forward past
        // the front.
        shell.X0 = -halfSpan - lip;
        shell.X1 = halfSpan + lip;
        shell.Z0 = -halfDepth - lip;
        shell.Z1 = lip;
        // Each tuple starts at one parapet corner and runs along one side, cut into a 2-unit
        // column at each end and a middle of run - 4: the front spans X1 - X0 = 212, giving 2, 208
        // and 2.
        foreach ((Vector3 inward, Vector3 along, Vector3 normal, float run) in new[] { (new Vector3(shell.X0, wall, shell.Z1), Vector3.Right, Vector3.Back, shell.X1 - shell.X0), (new Vector3(shell.X1, wall, shell.Z0), Vector3.Left, Vector3.Forward, shell.X1 - shell.X0), (new Vector3(shell.X1, wall, shell.Z1), Vector3.Forward, Vector3.Right, shell.Z1 - shell.Z0), (new Vector3(shell.X0, wall, shell.Z0), Vector3.Back, Vector3.Left, shell.Z1 - shell.Z0) })
        {
            // Parapet faces rise from wall height to Top, 22 units.
            Vector3 up = new(0, shell.Top - wall, 0);
            shell.Face(normal, shell.Column(0), inward, along * 2, up);
            shell.Face(normal, shell.Column(4), inward + along * 2, along * (run - 4), up);
            shell.Face(normal, shell.Column(0), inward + along * (run - 2), along * 2, up);
        }
        // Closes the parapet's overhang from below.
        shell.Face(Vector3.Down, shell.Cap(0), new Vector3(shell.X0, wall, shell.Z0), new Vector3(shell.X1 - shell.X0, 0, 0), new Vector3(0, 0, shell.Z1 - shell.Z0));
        shell.Band(0, 2, 0);
        shell.Band(2, 5, 6);
        // The roof is inset 5 on each side from the parapet's outer edge.
        shell.Face(Vector3.Up, shell.Cap(5), new Vector3(shell.X0 + 5, shell.Top, shell.Z0 + 5), new Vector3(shell.X1 - shell.X0 - 10, 0, 0), new Vector3(0, 0, shell.Z1 - shell.Z0 - 10));
    }

    /// <summary>
    /// Only 80% of a spot's width, its basis X length, is tested, so edges may overlap a little.
    /// Spots wholly in front of WallZ or wholly behind GateFront - 106 U are kept.
    /// </summary>
    private List<Transform3D> OffGates(List<Transform3D> spots)
    {
        var gates = Gatehouses();
        if (gates.Count == 0) return spots;
        float back = GateFront - 106f * U;
        float half = 106f * U;
        return spots.FindAll(spot =>
        {
            var o = spot.Origin;
            float half2 = 0.8f * spot.Basis.X.Length() / 2;
            if (o.Z - half2 > WallZ || o.Z + half2 < back) return true;
            // With a gate mid at 50 and half 10, a spot with half2 1 at x 60.5 is dropped, since
            // 61.5 > 40 and 59.5 < 60; at x 61.5 it stays.
            foreach (float mid in gates) if (o.X + half2 > mid - half && o.X - half2 < mid + half) return false;
            return true;
        });
    }

    private static float HallFront => WallZ - U / 2;

    public static bool SolidHall(SegmentKind kind)
        => Hd2dVoxel.On && kind is not (SegmentKind.Climb or SegmentKind.Fly);

    /// <summary>
    /// Cached in _halls on the first call. StartX needs one more entry than there are segments.
    /// </summary>
    private List<Hall> Halls()
    {
        if (_halls != null) return _halls;
        _halls = new List<Hall>();
        var g = Geometry;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            if (Theme.Looks[i].Set != "interior" || !SolidHall(g.Course.Segments[i].Kind)) continue;
            float x0 = g.StartX[i], len = g.StartX[i + 1] - x0;
            // One pier per started 192 of length: 500 gives ceil(2.6) = 3. A single pier is
            // skipped, since HallFaces lays bays only between piers.
            int piers = Mathf.CeilToInt(len / 192f);
            if (piers < 2) continue;
            var h = new Hall(i, x0, piers, 0f);
            float l = h.Left * U, r = h.Right * U;
            // The stands test uses the world span, Left and Right scaled by U and widened by 0.5.
            if (InStands(l - 0.5f, r + 0.5f)) continue;
            // Foot is set only after the stands check, from the lowest ground in a 2-unit strip
            // behind HallFront.
            h = h with { Foot = LowestUnder(l, r, HallFront - 2f, HallFront) };
            _halls.Add(h);
        }
        return _halls;
    }

    /// <summary>
    /// Alpha carries the inverse of glow: glow 0 gives 255, glow 1 gives 0, glow 0.25 gives 191.
    /// </summary>
    private static void HallTexel(byte[] data, int width, int x, int y, Color c, float glow)
    {
        int o = (y * width + x) * 4;
        byte nr = (byte)c.R8, ng = (byte)c.G8, nb = (byte)c.B8, na = (byte)Mathf.RoundToInt(255 * (1 - glow));
        data[o] = nr; data[o + 1] = ng; data[o + 2] = nb; data[o + 3] = na;
    }

    /// <summary>
    /// The checks run in priority order: the bands from row 288 across every column first, then
    /// columns below 20, the top 10 rows, the windows, the frame and last the coursing.
    /// </summary>
    private static Color HallFrontAt(int i, int y, Color wall, out bool glass)
    {
        glass = false;
        if (y >= 310) return wall.Darkened(0.1f);
        if (y >= 306) return wall.Darkened(0.25f);
        if (y >= 288) return wall.Darkened(0.35f);
        if (i < 20) return wall.Lightened(WallFrom);
        if (y < 10) return wall.Darkened(0.45f);
        // Window and frame rectangles are measured from column 10, so front column 30 is 20 in
        // HallLights terms.
        int ii = i - 10;
        foreach ((int x0, int y0, int x1, int y1) in HallLights)
        {
            if (ii >= x0 && ii < x1 && y >= y0 && y < y1)
            {
                glass = true;
                // Any light sharing its top row with the third light gets the lighter glass.
                return y0 == HallLights[2].Y0 ? HallGlassLight : HallGlass;
            }
        }
        if (ii >= HallFrame.X0 && ii < HallFrame.X1 && y >= HallFrame.Y0 && y < HallFrame.Y1) return wall.Darkened(0.5f);
        // A 2-row line every 48 rows from row 10 takes the WallFrom darkening: row 58 is on a
        // line, row 60 is not.
        if ((y - 10) % 48 >= 2) return wall;
        return wall.Darkened(WallFrom);
    }

    /// <summary>
    /// Column 0 reuses front column 20 only from row 288; column 1 reuses column 21 throughout.
    /// Columns past 5 fall back to the darkest shade.
    /// </summary>
    private static Color HallStripAt(int column, int y, Color wall) => column switch
    {
        0 => y < 288 ? wall.Lightened(WallFrom).Darkened(0.18f) : HallFrontAt(20, y, wall, out _),
        1 => HallFrontAt(21, y, wall, out _),
        2 => wall.Darkened(0.6f),
        3 => wall.Lightened(WallFrom),
        4 => wall.Darkened(0.45f).Lightened(WallFrom),
        5 => wall.Darkened(0.25f),
        _ => wall.Darkened(0.6f),
    };

    /// <summary>
    /// Piers sit every 192 from X0, each 20 wide from C - 10 to C + 10. Cuts holds each pier's left
    /// edge, the HallCuts offsets from every centre but the last, and finally the hall's right end.
    /// </summary>
    private void HallFaces(List<(Vector3, Vector3, Vector2)> to, Hall hall, Vector2I front, Vector2I strip)
    {
        var shell = new HallShell { To = to, Front = front, Strip = strip, Hall = hall };
        shell.Foot = shell.Hall.Foot;
        shell.Z0 = HallFront;
        shell.Cuts = new List<float>();
        for (int i = 0; i < hall.Piers; i++)
        {
            // With 3 piers from X0 = 0, the centres are 0, 192, 384 and the bays 10–182 and
            // 202–374.
            float c = hall.X0 + i * 192;
            shell.Cuts.Add(c - 10f);
            if (i + 1 < hall.Piers)
            {
                foreach (int n in HallCuts) shell.Cuts.Add(c + n);
            }
        }
        shell.Cuts.Add(hall.Right);
        float l = hall.Left, r = hall.Right;
        shell.Region(l, r, shell.Wall);

        // The hall's ends are 48 deep and 312 high.
        shell.Face(Vector3.Left, shell.Column(1), new Vector3(l, 0, -48), new Vector3(0, 0, 48), new Vector3(0, 312, 0));
        shell.Face(Vector3.Right, shell.Column(1), new Vector3(r, 0, -48), new Vector3(0, 0, 48), new Vector3(0, 312, 0));

        for (int i = 0; i < hall.Piers; i++)
        {
            var pier = new HallPier { Shell = shell, C = hall.X0 + i * 192 };
            shell.Face(Vector3.Back, shell.BayAt(pier.C - 10f), new Vector3(pier.C - 10f, 0, 0), new Vector3(SolidReach, 0, 0), new Vector3(0, HallArcade, 0));
            if (i > 0)
            {
                // Side faces 6 deep and 278 high from row 10: the left side exists for every pier
                // after the first, the right side for every pier before the last.
                shell.Face(Vector3.Left, shell.Column(0), new Vector3(pier.C - 10f, 10, -6), new Vector3(0, 0, 6), new Vector3(0, 278, 0));
            }
            // The last pier has no bay to its right, so its work ends here.
            if (i + 1 == hall.Piers) break;
            shell.Face(Vector3.Right, shell.Column(0), new Vector3(pier.C + 10f, 10, -6), new Vector3(0, 0, 6), new Vector3(0, 278, 0));

            pier.Bay = shell.BayAt(pier.C - 10f);
            float from = pier.C + 10f, to_ = pier.C + 192f - 10f;
            shell.Region(from, to_, pier.Glaze);
            // The bay is laid in five courses split at row 10, the tops and bottoms of the first
            // and third lights, and HallArcade.
            int[] rows = { 10, HallLights[0].Y0, HallLights[0].Y1, HallLights[2].Y0, HallLights[2].Y1, HallArcade };
            for (int v = 0; v + 1 < rows.Length; v++)
            {
                var course = new HallCourse { Pier = pier, Y0 = rows[v], Y1 = rows[v + 1] };
                shell.Region(from, to_, course.Lay);
            }
            foreach ((int x0, int y0, int x1, int y1) in HallLights)
            {
                // Each light is set 10 behind the front, its offsets taken from the pier centre,
                // with reveals 4 deep on its sides, head and sill.
                float p = pier.C + x0, e = pier.C + x1, bz = -10f;
                shell.Face(Vector3.Back, pier.Bay, new Vector3(p, y0, bz), new Vector3(e - p, 0, 0), new Vector3(0, y1 - y0, 0));
                shell.Face(Vector3.Right, shell.Reveal(2), new Vector3(p, y0, bz), new Vector3(0, y1 - y0, 0), new Vector3(0, 0, 4));
                shell.Face(Vector3.Left, shell.Reveal(2), new Vector3(e, y0, bz), new Vector3(0, y1 - y0, 0), new Vector3(0, 0, 4));
                shell.Face(Vector3.Down, shell.Reveal(2), new Vector3(p, y1, bz), new Vector3(e - p, 0, 0), new Vector3(0, 0, 4));
                shell.Face(Vector3.Up, shell.Reveal(3), new Vector3(p, y0, bz), new Vector3(e - p, 0, 0), new Vector3(0, 0, 4));
            }
        }
    }

    /// <summary>
    /// Live spots that may stand there, the way <see cref="OffGates"/> reads the gatehouses.
    /// </summary>
    private List<Transform3D> OffHalls(List<Transform3D> spots)
    {
        // Back is HallFront - 2, the same strip Foot was read from.
        var halls = Halls();
        if (halls.Count == 0) return spots;
        float back = HallFront - 2;
        return spots.FindAll(spot =>
        {
            var o = spot.Origin;
            float half = spot.Basis.X.Length() / 2, h = spot.Basis.Y.Length(), half2 = 0.8f * half;
            if (o.Z - half2 > WallZ || o.Z + half2 < back) return true;
            foreach (var hall in halls)
            {
                // A spot whose bottom, origin y minus half its basis Y length, is at or below Foot
                // - 1 is not blocked by this hall.
                if (o.Y - h / 2 <= hall.Foot - 1f) continue;
                if (o.X + half2 > hall.Left * U && o.X - half2 < hall.Right * U) return false;
            }
            return true;
        });
    }

    /// <summary>
    /// Reads false and ignores writes until AddHeadOn has built the layer.
    /// </summary>
    public bool HeadOn
    {
        get => _headOn?.Visible ?? false;
        set { if (_headOn != null) _headOn.Visible = value; }
    }

    private void AddHeadOn()
    {
        _headOn = new Node3D { Visible = false };
        AddChild(_headOn);
        var g = Geometry;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            float x0 = g.StartX[i], x1 = g.StartX[i + 1];
            // KitRail is tried first; AddRail is the fallback when it returns false.
            if (Theme.Looks[i].Rails && !KitRail(x0, x1, NearRailLane, _headOn)) AddRail(x0, x1, NearRailLane, "f7fafc", _headOn);
            // Bridge and pier segments get a second rail unless ArtCourse.Dresses holds for the
            // course.
            if (Theme.Looks[i].Set is "bridge" or "pier" && !ArtCourse.Dresses(g.Course)) AddRail(x0, x1, NearRailLane, "b98552", _headOn);
            // Bunting reaches KitBackReach past the final segment's end and is not given the
            // head-on node.
            if (g.Course.Segments[i].Kind == SegmentKind.Final) AddBunting(x0, x1 + KitBackReach);
        }
    }
    /// <summary>A box of five faces, its underside left open, one flat colour over each.</summary>
    private static void Block(SurfaceTool st, Vector3 centre, Vector3 size, Color colour)
    {
        // v holds the bottom corners 0–3, then the top corners 4–7 in the same order.
        var h = size / 2;
        Vector3[] v = {
            centre + new Vector3(-h.X, -h.Y, -h.Z), centre + new Vector3(h.X, -h.Y, -h.Z),
            centre + new Vector3(h.X, -h.Y, h.Z), centre + new Vector3(-h.X, -h.Y, h.Z),
            centre + new Vector3(-h.X, h.Y, -h.Z), centre + new Vector3(h.X, h.Y, -h.Z),
            centre + new Vector3(h.X, h.Y, h.Z), centre + new Vector3(-h.X, h.Y, h.Z),
        };
        // Top, +Z, -Z, -X and +X; no quad uses only corners 0–3, so the underside stays open.
        int[][] quads = {
            new[] { 7, 6, 5, 4 }, new[] { 3, 2, 6, 7 }, new[] { 4, 5, 1, 0 },
            new[] { 0, 3, 7, 4 }, new[] { 5, 6, 2, 1 },
        };
        foreach (var q in quads)
        {
            // The normal comes from the quad's first two edges, so corner order sets its
            // direction: for the top, 7→6 and 7→5 give +Y.
            Vector3 normal = (v[q[1]] - v[q[0]]).Cross(v[q[2]] - v[q[0]]).Normalized();
            // Each quad becomes two triangles sharing corners 0 and 2, so st must already be begun
            // for triangles.
            foreach (int i in new[] { q[0], q[1], q[2], q[0], q[2], q[3] })
            {
                st.SetColor(colour);
                st.SetNormal(normal);
                st.AddVertex(v[i]);
            }
        }
    }
}
