/*
 * Builds the solid 3D props that stand off the track and the ruins beside it. For each picture,
 * the chosen solid shape sends near spots through hashed spin and tiling into instanced bodies,
 * and hands far spots back to the flat band. Each tile's instances switch from the full mesh to a
 * far box at FullTo. Ruins are laid out once per course by hashed steps along each ruins segment,
 * painted into column, drum and slab pictures with per-pixel depth, and set on the lowest ground
 * under their footprint. Near materials are memoised by texture and body, and far materials by
 * near material.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TorsaTec.Sim;
using TorsaTec.Career;

namespace TorsaTec.Game.Hd2d;

/// <summary>Everything solid off the track, built as 3D parts.</summary>
public sealed partial class Hd2dTerrain : Node3D
{
    /// <summary>Solid pieces for <paramref name="spots"/> of one picture, timed into the frame budget;
    /// returns the spots that were left to the flat band.</summary>
    private System.Collections.Generic.List<Transform3D> Solid(Texture2D tex, List<Transform3D> spots, bool shadow)
    {
        // Set pieces are added first so that ClearOfSets can filter the spots against them; the
        // time spent in SolidOf is added to _solidMs on every call.
        AddSetPieces();
        long at = Stopwatch.GetTimestamp();
        var rest = SolidOf(tex, ClearOfSets(spots), shadow);
        _solidMs += Stopwatch.GetElapsedTime(at).TotalMilliseconds;
        return rest;
    }

    /// <summary>
    /// Only town tree pictures take the dedicated tree body, which is also the only body with a
    /// separate mirrored variant.
    /// </summary>
    private static bool Leafy(Texture2D tex) => tex.ResourcePath.EndsWith("Tree_Town.png");

    /// <summary>
    /// Returns the shape, the base lift, the spin range in degrees either side of the curve
    /// heading, and whether flipping is allowed. Checks run in order, so houses, tents and pines
    /// are matched before the puff list; a house spins at most 8 degrees either way.
    /// </summary>
    private (Hd2dVoxel.Shape Shape, float BaseLift, float SpinRange, bool Tapered)? SolidShape(Texture2D tex)
    {
        var leaf = tex.ResourcePath;
        if (leaf.EndsWith("House_Normal.png")) return (Hd2dVoxel.Shape.Lathe, 0, 8, false);
        if (IsTent(tex)) return (Hd2dVoxel.Shape.Lathe, 0, 10, false);
        if (Pines.ContainsValue(tex)) return (Hd2dVoxel.Shape.Lathe, 0, 180, false); // fir
		// Built lazily on the first call. PropMaterial reads it through a null check, so before
		// this runs no picture counts as a bush there.
		if (_bushes == null) _bushes = [..Theme.Looks.Select(l => l.Walls.Lone()), Theme.Far.Lone(), Theme.Walls.Lone()];
		if (leaf.Contains("Tree_Town") || Array.IndexOf(Flora().Item1, tex) >= 0 || _bushes.Contains(tex)
			|| Rocks.ContainsValue(tex) || Cacti.ContainsValue(tex))
			return (Hd2dVoxel.Shape.Puff, 0.8f, FullTo, true);
		// The default of a nullable tuple is null, so SolidOf hands every spot back unchanged.
		return default;
	}

    /// <summary>One picture's solid: near spots become instanced bodies grouped by tile, each turned
    /// by its own hashed spin; spots too far back are returned untouched.</summary>
    private List<Transform3D> SolidOf(Texture2D tex, List<Transform3D> spots, bool shadow)
    {
        if (spots.Count == 0) return spots;
        if (SolidShape(tex) is not { } solid) return spots;
        var (shape, lift, spin, tapered) = solid;
        bool tent = IsTent(tex), leafy = Leafy(tex);
        // Tents share one lathe body, town trees use the unmirrored tree body, and everything else
        // is built from the shape and lift; a null body leaves all spots flat.
        var body = tent ? TentBody() : leafy ? Hd2dVoxel.Tree(tex, false) : Hd2dVoxel.Of(tex, shape, lift);
        if (body == null) return spots;
        // Only leafy pictures get a real mirrored body; for the rest, "mirrored" is the same body,
        // and a flip becomes a half turn instead.
        var mirrored = leafy ? Hd2dVoxel.Tree(tex, true) : body;
        if (mirrored == null) return spots;
        var rest = new List<Transform3D>();
        var cells = new Dictionary<(int, int), (List<Transform3D> Plain, List<Transform3D> Mirrored)>();
        foreach (var spot in spots)
        {
            var at = spot.Origin;
            // Spots whose Z is below FarZ - SolidReach lie beyond reach and stay in the flat band.
            if (at.Z < FarZ - SolidReach) { rest.Add(spot); continue; }
            // The width is reused for depth, so a body keeps the same footprint on X and Z.
            float wide = spot.Basis.X.Length(), tall = spot.Basis.Y.Length();
            // The seed comes from the position snapped to 1/64 unit, so the same spot gets the
            // same spin on every build; X = 1.5 becomes 96 before mixing.
            uint seed = (uint)(Mathf.RoundToInt(at.X * 64) * 73856093 ^ Mathf.RoundToInt(at.Z * 64) * 19349663);
            float turnAt = Hash((int)seed & 0xFFFF, (int)(seed >> 16));
            bool flip = tapered && Hash((int)(seed >> 8), 91) > 0.5f;
            // 2*turnAt-1 centres the hash on zero: with a spin range of 8, a hash of 0.75 gives +4
            // degrees. Flipped non-leafy pieces add 180 degrees.
            float degrees = spin * (2 * turnAt - 1) + (flip && !leafy ? 180 : 0);
            // Only the curve heading is used here; it is added to the hashed spin about the up
            // axis.
            Hd2dCurve.Warp(at, out float turn);
            var basis = new Basis(Vector3.Up, turn + Mathf.DegToRad(degrees)) * Basis.Identity.Scaled(new Vector3(wide, tall, wide));
            // Tiles are 12 units square: a spot at X = 25, Z = -1 falls in tile (2, -1), so each
            // tile gets its own instance nodes.
            var cell = (Mathf.FloorToInt(at.X / 12), Mathf.FloorToInt(at.Z / 12));
            if (!cells.TryGetValue(cell, out var lists))
                cells[cell] = lists = (new List<Transform3D>(), new List<Transform3D>());
            (flip && leafy ? lists.Mirrored : lists.Plain).Add(new Transform3D(basis, at));
        }
        var cast = shadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        // Tents share one cached material; other pictures get one per texture and body.
        Material mat = tent ? TentMaterial() : PropMaterial(tex, body);
        foreach (var (plain, flipped) in cells.Values)
        {
            if (plain.Count > 0) AddBodies(this, body, mat, plain, cast);
            // The mirrored body is a different key in the material cache, so it gets its own
            // material.
            if (flipped.Count > 0) AddBodies(this, mirrored, PropMaterial(tex, mirrored), flipped, cast);
        }
        return rest;
    }

    /// <summary>A body's instances: the full mesh up close, and where the body has a far box, that box
    /// past <see cref="FullTo"/> (and as a shadow caster up close).</summary>
    private void AddBodies(Node into, Hd2dVoxel.Body body, Material mat, List<Transform3D> spots, GeometryInstance3D.ShadowCastingSetting cast)
    {
        // A body without a far box gets a single instance node, and the 0, 0 range leaves it
        // visible at every distance.
        var far = body.Far;
        if (far == null)
        {
            into.AddChild(Lod(Many(body.Mesh, spots), mat, cast, 0, 0));
            return;
        }
        var farMat = FarMaterial(mat, body);
        // The full mesh draws up to FullTo without shadows. When casting, the far box stands in as
        // a shadows-only caster up close, and past FullTo the box is drawn with the requested
        // casting.
        into.AddChild(Lod(Many(body.Mesh, spots), mat, GeometryInstance3D.ShadowCastingSetting.Off, 0, FullTo));
        if (cast != GeometryInstance3D.ShadowCastingSetting.Off)
            into.AddChild(Lod(Many(far.Box, spots), farMat, GeometryInstance3D.ShadowCastingSetting.ShadowsOnly, 0, FullTo));
        into.AddChild(Lod(Many(far.Box, spots), farMat, cast, FullTo, 0));
    }

    private static MultiMesh Many(Mesh mesh, List<Transform3D> spots)
    {
        // TransformFormat is set before InstanceCount, because Godot refuses a format change once
        // instances exist.
        var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = spots.Count };
        for (int i = 0; i < spots.Count; i++) mm.SetInstanceTransform(i, spots[i]);
        return mm;
    }

    /// <summary>
    /// Fading is disabled, so the hand-off at FullTo is a hard switch between nodes.
    /// </summary>
    private static MultiMeshInstance3D Lod(MultiMesh mm, Material mat, GeometryInstance3D.ShadowCastingSetting cast, float from, float to) => new()
    {
        Multimesh = mm,
        MaterialOverride = mat,
        CastShadow = cast,
        VisibilityRangeBegin = from,
        VisibilityRangeEnd = to,
        VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled,
    };

    /// <summary>Materials memoised by texture *and* body: the same picture at two heights has two
    /// bodies, and each gets its own material.</summary>
    private ShaderMaterial PropMaterial(Texture2D tex, Hd2dVoxel.Body body)
    {
        // The key pairs texture and body, since one picture can yield different bodies.
        if (_propMaterials.TryGetValue((tex, body), out var cached)) return cached;
        bool tree = Pines.ContainsValue(tex);
        bool leafy = tex.ResourcePath.Contains("Tree_Town") || tree || Array.IndexOf(Flora().Item1, tex) >= 0;
        bool bush = _bushes?.Contains(tex) == true;
        // Houses and tents are tied, so they get no per-placement variation.
        bool tied = tex.ResourcePath.EndsWith("House_Normal.png") || tex.ResourcePath.EndsWith("Tent.png");
        // Bushes sway 0.06 and other leafy pictures 0.03. The bush test comes first, so a picture
        // in both groups takes 0.06.
        ShaderMaterial mat = PropMaterial(body, !tied,
            bush ? 0.06f : leafy ? 0.03f : 0f);
		// Only pines get the alike_round flag.
		if (tree) mat.SetShaderParameter("alike_round", true);
		return _propMaterials[(tex, body)] = mat;
	}

    /// <summary>
    /// A prop's material: the leaves shader for a body with a canopy, the prop shader otherwise.
    /// <paramref name="vary"/>: each placement gets its own variation.
    /// <paramref name="sway"/>: how far it bends in the wind, 0 for a building.
    /// </summary>
    private static ShaderMaterial PropMaterial(Hd2dVoxel.Body body, bool vary = false, float sway = 0f)
    {
        // Bodies with a canopy use the leaves shader. Both shaders load once into static fields
        // and are shared across materials.
        var leaves = body.Leaves != null;
        ShaderMaterial mat = new() { Shader = leaves ? _leavesShader ??= GD.Load<Shader>("res://shaders/hd2d_leaves.gdshader")
                : _propShader ??= GD.Load<Shader>("res://shaders/hd2d_prop.gdshader") };
        mat.SetShaderParameter("atlas", body.Atlas);
        mat.SetShaderParameter("size", new Vector2(body.Width, body.Height));
        mat.SetShaderParameter("vary", vary);
        mat.SetShaderParameter("sway", sway);
        mat.SetShaderParameter("stepped", PixelCanvas.On);
        var round = body.Round;
        if (round != null) // a sphere's or a cylinder's shading and silhouette
        {
            // Lathe bodies are marked 2 and other rounded bodies 1.
            mat.SetShaderParameter("rounded", round.Lathe ? 2 : 1);
            mat.SetShaderParameter("round_map", round.Map);
        }
        var leaf = body.Leaves; // a tree's crown
        if (leaf != null) { mat.SetShaderParameter("canopy_mid", leaf.Mid); mat.SetShaderParameter("canopy_radii", leaf.Radii); mat.SetShaderParameter("core_at", (float)leaf.Core); }
        return mat;
    }

    /// <summary>The same props, for the band behind: the near material's parameters copied onto the
    /// far shader, plus the body's far depth map and box.</summary>
    private ShaderMaterial FarMaterial(Material near, Hd2dVoxel.Body body)
    {
        // The cache is keyed on the near material alone, so the depth map and box come from the
        // body of the first caller.
        if (_farMaterials.TryGetValue(near, out var cached)) return cached;
        var src = (ShaderMaterial)near;
        ShaderMaterial far = new() { Shader = _farShader ??= GD.Load<Shader>("res://shaders/hd2d_prop_far.gdshader") };
        // Each uniform the near shader declares is copied by name, carrying over atlas, size, sway
        // and rounding.
        foreach (var uniform in src.Shader.GetShaderUniformList())
        {
            var name = (string)uniform.AsGodotDictionary()["name"];
            far.SetShaderParameter(name, src.GetShaderParameter(name));
        }
        // The far-only parameters are set after the copy, so no copied value can overwrite them.
        far.SetShaderParameter("depth_map", body.Far.Depth);
        far.SetShaderParameter("box_lo", body.Far.Lo);
        far.SetShaderParameter("box_hi", body.Far.Hi);
        return _farMaterials[near] = far;
    }

    /// <summary>Where the ruins stand across the course.</summary>
    private static float RuinAxis => -2.375f;

    /// <summary>
    /// Whether a segment of this kind gets solid ruins.
    /// </summary>
    public static bool SolidRuins(SegmentKind kind) => Hd2dVoxel.On && kind is not (SegmentKind.Run or SegmentKind.Final);

    /// <summary>
    /// The pieces, placed by hash of segment and step, so the same course always gets the same ruins.
    /// </summary>
    private List<RuinPiece> Ruins()
    {
        // Built once and reused; hashing by segment and step makes the list the same each time.
        if (_ruins != null) return _ruins;
        _ruins = [];
        var g = Geometry;
        for (int seg = 0; seg < g.Course.Segments.Length; seg++)
            if (Theme.Looks[seg].Set == "ruins" && SolidRuins(g.Course.Segments[seg].Kind))
            {
                // Placement starts 30 texels into the segment and stops once fewer than 40 remain
                // before the next segment's start.
                float a = g.StartX[seg] + 30, b = g.StartX[seg + 1];
                for (int step = 0; a < b - 40; step++)
                {
                    // Hashes below 0.55 give a column, and below 0.15 that column is whole; the
                    // rest become slabs.
                    float h = TerrainLayer.Hash(seg, step, 52);
                    if (h < 0.55f) // a column, whole or broken
                    {
                        bool whole = h < 0.15f;
                        int tall = whole ? RuinWhole : Mathf.RoundToInt(50 + TentTexels * TerrainLayer.Hash(seg, step, 53));
                        // The half footprint is the capital's width for a whole column and the
                        // plinth's for a broken one, in world units.
                        float half = (whole ? RuinCapital : RuinPlinth) / 2f * U;
                        _ruins.Add(new(RuinKind.Column, seg, step, (a + 13) * U, RuinAxis, 26, tall, whole, 0, 0, half, half));
                        // A broken column leaves a fallen drum beside it.
                        if (!whole)
                        {
                            float lean = -Mathf.DegToRad(SolidReach + 35 * TerrainLayer.Hash(seg, step, 61));
                            float along = 13 * U, across = 9 * U;
                            // These are the half extents of the leaned drum's bounding box; with
                            // no lean they are 13 and 9 texels times U.
                            float cos = Mathf.Cos(lean), sin = Mathf.Abs(Mathf.Sin(lean));
                            // The drum's Z is jittered by up to 0.25 either side of the ruin axis.
                            float z = RuinAxis + (TerrainLayer.Hash(seg, step, 62) - 0.5f) * 0.5f;
                            // The drum lies 52 texels along from the step start, beside its column
                            // at 13.
                            _ruins.Add(new(RuinKind.Drum, seg, step, (a + 26 + 26) * U, z, 26, 18, false, 0, lean,
                                along * cos + across * sin, along * sin + across * cos));
                        }
                    }
                    else // an inscribed slab
                    {
                        float wide = 44 + 30 * TerrainLayer.Hash(seg, step, 54),
                            tall = 34 + 30 * TerrainLayer.Hash(seg, step, 55);
                        float turn = (TerrainLayer.Hash(seg, step, 56) - 0.5f) * TabletWallGlow;
                        float lean = Mathf.DegToRad(40 * TerrainLayer.Hash(seg, step, 63) - FullTo);
                        int width = Mathf.RoundToInt(wide), level = Mathf.RoundToInt(tall);
                        // The slab's half width includes the 4 texels of frame padding.
                        float halfX = (width + 4) / 2f * U, across = 6 * U;
                        float cos = Mathf.Abs(Mathf.Cos(lean)), sin = Mathf.Abs(Mathf.Sin(lean));
                        _ruins.Add(new(RuinKind.Slab, seg, step, (a + wide / 2) * U, RuinAxis, width, level, false, turn, lean,
                            halfX * cos + across * sin, halfX * sin + across * cos));
                    }
                    // Each step advances 70 to 130 texels, depending on the hash.
                    a += 70 + 60 * TerrainLayer.Hash(seg, step, 51);
                }
            }
        // Pieces whose footprint, widened by half a unit each side, meets the stands are dropped.
        _ruins.RemoveAll(p => InStands(p.X - p.HalfX - 0.5f, p.X + p.HalfX + 0.5f));
        return _ruins;
    }

    /// <summary>
    /// The ruins as instanced meshes, one per body and tile column, each set on the lowest ground
    /// under its footprint.
    /// </summary>
    private void AddRuins(Node3D into)
    {
        var ruins = Ruins();
        if (ruins.Count == 0) return;
        var stands = new Dictionary<(Hd2dVoxel.Body, int), List<Transform3D>>();
        var axes = new Dictionary<Hd2dVoxel.Body, (int Axis, float Sine)>();
        foreach (var p in ruins)
        {
            // Stone is a base tone pulled toward the segment's wall tone, so the column cache can
            // hold one body per segment colour.
            var stone = new Color("cbbd9c").Lerp(Theme.Looks[p.Seg].Walls.WallTone, KerbTurning);
            var dark = stone.Darkened(KerbTurning);
            Hd2dVoxel.Body pic; float sink;
            switch (p.Kind)
            {
                case RuinKind.Column:
                    // Round pieces record an axis code and a radius in texels; the material's
                    // outline edge is derived from that radius.
                    pic = RuinColumn(p.Tall, p.Whole, stone, dark); axes[pic] = (1, 13f);
                    // The sink raises the centre by half the body height, less two texels, so the
                    // base sits slightly into the ground.
                    sink = pic.Height / 2f * U - 2 * U; break;
                case RuinKind.Drum: pic = RuinDrum(stone, dark); axes[pic] = (2, 9f);
                    sink = (pic.Height / 2f - 1) * U; break;
                default: pic = RuinSlab(p, stone, dark);
                    // A leaned slab's sink uses its tilted half height less the side that dips;
                    // with no lean this is (H/2 - 2) * U.
                    sink = (pic.Height / 2f * Mathf.Cos(p.Lean) - pic.Width / 2f * Mathf.Abs(Mathf.Sin(p.Lean)) - 2) * U; break;
            }
            // Each piece rests on the lowest ground under its footprint, so no edge floats over a
            // dip.
            float y = LowestUnder(p.X - p.HalfX, p.X + p.HalfX, p.Z - p.HalfZ, p.Z + p.HalfZ) + sink;
            var warped = Hd2dCurve.Warp(new Vector3(p.X, y, p.Z), out float turn);
            // Scale applies first, then the lean about the back axis, then the turn about up, so
            // the lean stays in the piece's own plane.
            var basis = new Basis(Vector3.Up, turn + p.Turn) * new Basis(Vector3.Back, -p.Lean) * Basis.Identity.Scaled(new Vector3(pic.Width * U, pic.Height * U, pic.Width * U));
            // Instances group by body and 12-unit column of X, like the tiles of the other props.
            var key = (pic, Mathf.FloorToInt(p.X / 12));
            if (!stands.TryGetValue(key, out var many)) stands[key] = many = [];
            many.Add(new Transform3D(basis, warped));
        }
        var mats = new Dictionary<Hd2dVoxel.Body, Material>();
        foreach (var ((pic, _), many) in stands)
        {
            // Triangle totals for set pieces grow by each body's count times its instances.
            _setTriangles += pic.Triangles * many.Count;
            if (!mats.TryGetValue(pic, out var mat))
            {
                var m = PropMaterial(pic, true, 0);
                if (axes.TryGetValue(pic, out var axis)) // a round piece: its axis and outline
                {
                    m.SetShaderParameter("round_axis", axis.Axis); m.SetShaderParameter("outline", new Vector3(RuinLine.R, RuinLine.G, RuinLine.B));
                    // For radius 13: acos(1 - 2/13) is about 0.563, whose sine is about 0.533.
                    m.SetShaderParameter("outline_edge", Mathf.Sin(Mathf.Acos(1 - 2 / axis.Sine)));
                }
                mats[pic] = mat = m;
            }
            // Ruins always cast shadows and have no distance range.
            into.AddChild(Lod(Many(pic.Mesh, many), mat, GeometryInstance3D.ShadowCastingSetting.On, 0, 0));
        }
    }

    /// <summary>The depth of a round piece at column <paramref name="x"/> of <paramref name="across"/>.</summary>
    private static int RuinRound(float x, float across)
    {
        // Depth is a circle's half chord, sampled at the pixel centre and kept at least 1. Across
        // 26, column 0 gives sqrt(169 - 156.25), about 3.6, so 4; column 12 gives 13.
        float half = across / 2, off = x + 0.5f - half;
        return Math.Max(1, Mathf.RoundToInt(Mathf.Sqrt(Mathf.Max(0, half * half - off * off))));
    }

    /// <summary>
    /// The distance from <paramref name="p"/> to the nearest point of the polyline <paramref name="line"/>.
    /// </summary>
    private static float RuinFromLine(Vector2 p, Vector2[] line)
    {
        float d = float.MaxValue;
        for (int i = 0; i + 1 < line.Length; i++)
        {
            var a = line[i]; var b = line[i + 1];
            // The projection onto each segment is clamped to its ends, so the nearest point never
            // lies past an endpoint.
            float t = Mathf.Clamp((p - a).Dot(b - a) / (b - a).LengthSquared(), 0, 1);
            d = Mathf.Min(d, p.DistanceTo(a + (b - a) * t));
        }
        return d;
    }

    /// <summary>Whether <paramref name="p"/> lies inside the polygon, by the even-odd crossing rule.</summary>
    private static bool RuinInside(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        // j trails i by one, so the loop also closes the last edge back to the first point.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // An edge counts when it straddles the point's row and crosses it to the right of the
            // point; each crossing toggles inside.
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        }
        return inside;
    }

    private static Hd2dVoxel.Body RuinColumn(int h, bool whole, Color stone, Color shade)
    {
        if (RuinColumns.TryGetValue((h, whole, stone), out var pic)) return pic;
        // ox widens the picture so the plinth or capital fits around the 26-wide shaft; foot is
        // the baseline row that the rect helper measures upward from.
        int ox = ((whole ? RuinCapital : RuinPlinth) - 26) / 2, foot = whole ? h + 14 : h + 15;
        var p = new RuinPicture(26 + ox * 2, foot + 2);
        void rect(int x, int z, int w, int tall, Color c) => p.Rect(ox + x, foot + z, w, tall, c);
        // The plinth, then the shaft with its lit and shaded sides and its flutes.
        rect(-4, -10, RuinPlinth, 12, RuinLine);
        // Rects paint in order, each over the last, so the shade band, shaft and flutes overwrite
        // the plinth outline where they meet.
        rect(-2, -8, 30, 8, shade);
        rect(0, -h, 26, h - 8, RuinLine);
        rect(2, -h + 2, 22, h - 10, stone);
        rect(18, -h + 2, 6, h - 10, shade);
        for (int x = 7; x < 18; x += 6) rect(x, -h + 4, 1, h - 14, shade);
        // The plinth's top line is drawn again so that it stays over the shaft's foot.
        rect(-4, -10, RuinPlinth, 2, RuinLine);
        if (whole) // the capital
        {
            rect(-8, -h - 14, RuinCapital, 16, RuinLine);
            rect(-6, -h - 12, 38, 12, stone);
            rect(-6, -h - 4, 38, 2, shade);
        }
        else
        { // a jagged break, filled and outlined
            // The break's jagged top as a closed polygon in shaft coordinates, with both ends just
            // below the shaft top.
            var sides = new[] { new Vector2(0, -h + 1), new Vector2(8, -h - 10), new Vector2(WidestNameBoard, -h - 2), new Vector2(SolidReach, -h - 14), new Vector2(26, -h + 1) };
            for (int z = 0; z < foot - h + 2; z++) for (int x = 0; x < p.W; x++)
                {
                    // Pixel centres are compared in shaft coordinates, so the polygon needs no
                    // offset.
                    var c = new Vector2(x - ox + .5f, z - foot + .5f);
                    if (RuinInside(c, sides)) RuinPicture.Put(p.Front, p.W, x, z, stone, false);
                    // Pixels within one unit of the break's edge are outlined over the fill.
                    if (RuinFromLine(c, sides) <= 1) RuinPicture.Put(p.Front, p.W, x, z, RuinLine, false);
                }
        }
        // The shaft's side edges are painted lit on the left and shaded on the right, down to the
        // plinth.
        for (int z = foot - h + 2; z < foot - 10; z++) { rect(0, z - foot, 2, 1, stone); rect(24, z - foot, 2, 1, shade); }
        // The second pass gives every solid pixel a depth and a side colour, choosing by height
        // band.
        for (int i = 0; i < p.H; i++) for (int x = 0; x < p.W; x++) if (p.Solid(x, i))
        {
            int z = i - foot, xx = x - ox;
            bool right = x >= p.W / 2;
            bool plain = false;
            int round; Color tone;
            if (z >= -10) { round = PostTall; // the plinth
                tone = z < -8 ? stone.Lerp(shade, .5f) : z < 0 ? x == p.W - 1 ? shade.Darkened(TabletWallGlow) : shade : RuinLine; }
            else if (whole && z < -h + 2) // the capital
            { round = 21; int r = z + h + 14;
                tone = r < 2 ? stone
                    : r < 10 || r >= 12 && r < 14 ? x == p.W - 1 ? shade : stone : r < 12 ? shade : RuinLine; }
            else if (z >= -h) { round = RuinRound(xx, 26);
                // Only a broken column's first row above the shaft top keeps the outline tone.
                plain = whole || z != -h + 1;
                tone = plain ? right ? shade : stone : RuinLine; }
            else { float size = (-h - z) / HighSpeed; round = Math.Max(1, Mathf.RoundToInt(RuinRound(xx, 26) * (1 - 0.55f * size))); tone = stone; }
            p.Depth[x, i] = round; RuinPicture.Put(p.Side, p.W, x, i, tone, plain); }
        return RuinColumns[(h, whole, stone)] = p.Body();
    }

    /// <summary>A fallen drum lying on the ground.</summary>
    private static Hd2dVoxel.Body RuinDrum(Color stone, Color shade)
    {
        // Drums are cached by stone colour only, since their size never changes.
        if (RuinDrums.TryGetValue(stone, out var pic)) return pic;
        const int w = 26, h = 18;
        var p = new RuinPicture(w, h);
        for (int i = 0; i < h; i++) for (int x = 0; x < w; x++)
        {
            bool edge = x == 0 || x == w - 1;
            // The front shows two outline pixels at each end, the drum's circular faces.
            RuinPicture.Put(p.Front, w, x, i, x < 2 || x >= w - 2 ? RuinLine : stone, false);
            RuinPicture.Put(p.Side, w, x, i, edge ? shade : stone, !edge);
            // Depth follows the rows, so the drum reads as lying on its side; with 18 rows, row 0
            // gets sqrt(81 - 72.25), about 3.
            p.Depth[x, i] = RuinRound(i, h);
        }
        return RuinDrums[stone] = p.Body();
    }

    /// <summary>
    /// Slabs are not cached, since each has its own size and inscription.
    /// </summary>
    private static Hd2dVoxel.Body RuinSlab(RuinPiece p, Color stone, Color shade)
    {
        int w = p.Wide, h = p.Tall;
        const int pad = 4, inset = 2;
        const int depth = 6;
        // Padding of 4 leaves a 2-texel frame on each side.
        int W = w + pad, H = h + pad;
        var pic = new RuinPicture(W, H);
        pic.Rect(0, 0, W, H, RuinLine);
        pic.Rect(2, 2, w, h, stone);
        var cut = new bool[W, H];
        // The same hashes and salts as in Ruins, so the inscription fits the slab's unrounded
        // size.
        float aw = 44 + 30 * TerrainLayer.Hash(p.Seg, p.N, 54),
            ah = 34 + 30 * TerrainLayer.Hash(p.Seg, p.N, 55);
        // Glyph cells are 12 texels across and 14 down from an 8-texel margin; a width of 50 gives
        // 3 across.
        for (int r = 0; r < (int)((aw - 12) / 12); r++)
            for (int c = 0; c < (int)((ah - 8) / WidestNameBoard); c++)
            {
                int x = 8 + r * 12, y = 8 + c * 14;
                // One carved glyph per cell of the inscription.
                foreach (var (px, py) in RuinGlyph((int)(TerrainLayer.Hash(p.Seg * 31 + r, p.N * 7 + c, 57) * 6)))
                    if (x + px >= inset && y + py >= inset && x + px < W - inset && y + py < H - inset) cut[x + px, y + py] = true;
            }
        for (int i = 0; i < H; i++)
            for (int x = 0; x < W; x++)
            {
                if (cut[x, i]) RuinPicture.Put(pic.Front, W, x, i, shade, false);
                // Slab depth is a uniform 6.
                pic.Depth[x, i] = depth;
                // On the side, the right column is shaded and the bottom two rows take the outline
                // tone.
                RuinPicture.Put(pic.Side, W, x, i, x == W - 1 ? shade : i >= H - inset ? RuinLine : stone, false);
            }
        return pic.Body();
    }

    // The kinds of picture the country's own painters made and kept, by name; a picture found
    // here takes its kind's solid shape.
    static readonly Dictionary<string, Texture2D> Pines = new();
    static readonly Dictionary<string, Texture2D> Rocks = new();
    static readonly Dictionary<string, Texture2D> Cacti = new();
    static readonly Dictionary<string, Texture2D> Flowers = new();
    static readonly Dictionary<string, Texture2D> Tufts = new();

    // The ruins' outline, and their columns and drums made once by height, wholeness and stone.
    static readonly Color RuinLine = new("2d2a26");
    /// <summary>
    /// The key includes the colour, because stone varies with each segment's wall tone.
    /// </summary>
    static readonly Dictionary<(int, bool, Color), Hd2dVoxel.Body> RuinColumns = new();
    static readonly Dictionary<Color, Hd2dVoxel.Body> RuinDrums = new();

    // One of six carved glyphs, 8 by 10, as the pixels cut: strokes of a made-up script.
    static IEnumerable<(int X, int Y)> RuinGlyph(int kind)
    {
        // The 8 by 10 grid is scanned row by row, and cut pixels are yielded lazily.
        for (int y = 0; y < 10; y++)
            for (int x = 0; x < 8; x++)
            {
                bool cut = kind switch
                {
                    0 => x == 1 || y == 0 || y == 9,
                    1 => x == 3 || x == 4 || y == 4,
                    2 => x == y * 7 / 9 || y == 9,
                    3 => (x == 0 || x == 7) && y < 8 || y == 8,
                    4 => y == 1 || y == 5 || x == 6 && y < 6,
                    _ => x == 1 || x == 6 || y == 0 && x > 1 && x < 6,
                };
                if (cut) yield return (x, y);
            }
    }

    // The tent picture from the objects sheet.
    static bool IsTent(Texture2D tex) => tex.ResourcePath.EndsWith("Tent.png");

    // The tent's solid body, turned like a lathe from its picture, made once; and its material.
    static Hd2dVoxel.Body TentBody() => _tentBody ??= Hd2dVoxel.Of(TownPicture("Tent"), Hd2dVoxel.Shape.Lathe, 0f);
    /// <summary>
    /// PropMaterial also memoises this by texture and body; the field keeps the first result.
    /// </summary>
    private ShaderMaterial TentMaterial() => _tentMaterial ??= PropMaterial(TownPicture("Tent"), TentBody());
}
