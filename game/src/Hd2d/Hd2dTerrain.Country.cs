using System;
using System.Collections.Generic;
using Godot;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// The valley around the course: the country that continues past the course's ends and
/// sides, the far land beyond it, and the berry trees beside the track.
/// </summary>
public sealed partial class Hd2dTerrain : Node3D
{
    /// <summary>
    /// Bakes a mesh instance's placement (times the group's) into its vertices, warped onto
    /// the curved track, and leaves the node with an identity transform. With
    /// <paramref name="sight"/> the triangles are also handed to Hd2dSight.
    /// </summary>
    static void Bend(MeshInstance3D node, Transform3D group, bool sight, bool ground)
    {
        Mesh mesh = node.Mesh;
        Transform3D place = group * node.Transform;
        // Normals go through the inverse transpose of the placement basis so they stay
        // perpendicular to the surface under non-uniform scale; the plain basis would tilt them.
        Basis normalFrame = place.Basis.Inverse().Transposed();
        var bent = new ArrayMesh();
        bool levelNode = node.IsInGroup("hd2d_level");
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            using var arrays = mesh.SurfaceGetArrays(s);
            Vector3[] verts = MeshArrays.Vectors(arrays, Mesh.ArrayType.Vertex);
            Vector3[] normals = MeshArrays.Vectors(arrays, Mesh.ArrayType.Normal);
            float[] tangents = MeshArrays.Floats(arrays, Mesh.ArrayType.Tangent);
            var behind = new bool[verts.Length];
            bool level;
            if (levelNode)
                level = true;
            else
            {
                var material = mesh.SurfaceGetMaterial(s);
                level = material != null && Hd2dCurve.Level.Contains(material);
            }

            // Non-ground meshes pass near = true, so their vertices past NearSightZ also count as
            // behind; ground meshes only count vertices at or before BehindZ.
            BendVertices(place, normalFrame, verts, normals, tangents, behind, level, !ground);
            MeshArrays.Put(arrays, Mesh.ArrayType.Vertex, verts);
            if (normals != null)
                MeshArrays.Put(arrays, Mesh.ArrayType.Normal, normals);
            if (tangents != null)
                MeshArrays.Put(arrays, Mesh.ArrayType.Tangent, tangents);
            var primitive = mesh is ArrayMesh arrayMesh
                ? arrayMesh.SurfaceGetPrimitiveType(s)
                : Mesh.PrimitiveType.Triangles;
            bent.AddSurfaceFromArrays(primitive, arrays);
            bent.SurfaceSetMaterial(s, mesh.SurfaceGetMaterial(s));
            // Only triangle lists are walked three indices at a time below; strips or lines would
            // pair the wrong vertices, so they are bent but not handed to Hd2dSight.
            if (primitive != Mesh.PrimitiveType.Triangles || !sight)
                continue;

            int[] indices = MeshArrays.Ints(arrays, Mesh.ArrayType.Index);
            // Without an index array the vertices themselves are taken in threes, so a surface of
            // 7 vertices yields two triangles and the last vertex is left over.
            int count = indices != null ? indices.Length : verts.Length;
            for (int t = 0; t + 2 < count; t += 3)
            {
                int a = indices != null ? indices[t] : t;
                int b = indices != null ? indices[t + 1] : t + 1;
                int c = indices != null ? indices[t + 2] : t + 2;
                // A triangle goes in with width 0 only when all three corners are behind;
                // otherwise only ground triangles are added, and those get KerbWidth.
                if (behind[a] && behind[b] && behind[c])
                    Hd2dSight.AddTriangle(verts[a], verts[b], verts[c], 0f);
                else if (ground)
                    Hd2dSight.AddTriangle(verts[a], verts[b], verts[c], KerbWidth);
            }
        }

        // The placement is now inside the vertices, so the transform must be reset to identity or
        // it would be applied a second time.
        node.Mesh = bent;
        node.Transform = Transform3D.Identity;
    }

    /// <summary>
    /// Places and warps the vertices in place, turning normals and tangents with them, and
    /// marks which vertices lie behind the course (or past the near sight line).
    /// </summary>
    static void BendVertices(Transform3D place, Basis normalFrame, Vector3[] verts, Vector3[] normals,
        float[] tangents, bool[] behind, bool level, bool near)
    {
        // The basis rows are dotted with the vertex so the placement is applied without building a
        // Transform3D per vertex; x, y and z are the placed but not yet warped position.
        Vector3 rowX = place.Basis.Row0, rowY = place.Basis.Row1, rowZ = place.Basis.Row2;
        Vector3 origin = place.Origin;
        Vector3 normalX = normalFrame.Row0, normalY = normalFrame.Row1, normalZ = normalFrame.Row2;
        float behindZ = BehindZ;
        float sightZ = near ? NearSightZ : float.PositiveInfinity;
        for (int j = 0; j < verts.Length; j++)
        {
            var v = verts[j];
            float x = rowX.Dot(v) + origin.X;
            float y = rowY.Dot(v) + origin.Y;
            float z = rowZ.Dot(v) + origin.Z;
            // Behind is judged on the placed, unwarped z, so it follows the straight course
            // coordinates rather than the bent ones.
            behind[j] = z <= behindZ || z >= sightZ;
            verts[j] = Hd2dCurve.WarpSinCos(new Vector3(x, y, z), out float sin, out float cos, level);
            (float slopeX, float slopeZ) = level ? (0f, 0f) : Hd2dCurve.RiseSlope(x, z);

            if (normals != null)
            {
                var n = normals[j];
                float nx = normalX.Dot(n), ny = normalY.Dot(n), nz = normalZ.Dot(n);
                // Subtracting slope times ny shears the normal to match the ground rising by
                // slopeX per metre in x and slopeZ per metre in z.
                nx -= slopeX * ny;
                nz -= slopeZ * ny;
                // The same sin and cos the warp returned turn the normal about the vertical, so
                // shading follows the bend.
                normals[j] = Unit(cos * nx + sin * nz, ny, cos * nz - sin * nx);
            }

            if (tangents == null)
                continue;
            // Tangents are stored four floats per vertex; only the first three are rewritten, and
            // the fourth, the bitangent sign, is kept.
            var tangent = new Vector3(tangents[4 * j], tangents[4 * j + 1], tangents[4 * j + 2]);
            Vector3 turned;
            // On sloped ground the tangent gets the rise added to its up part; on flat ground the
            // basis rows are turned directly, which gives the same result with no slope term.
            if (slopeX != 0f || slopeZ != 0f)
            {
                float along = rowX.Dot(tangent);
                float across = rowZ.Dot(tangent);
                float up = rowY.Dot(tangent) + slopeX * along + slopeZ * across;
                turned = Unit(cos * along + sin * across, up, cos * across - sin * along);
            }
            else
            {
                var turnedX = cos * rowX + sin * rowZ;
                var turnedZ = cos * rowZ - sin * rowX;
                turned = Unit(turnedX.Dot(tangent), rowY.Dot(tangent), turnedZ.Dot(tangent));
            }

            tangents[4 * j] = turned.X;
            tangents[4 * j + 1] = turned.Y;
            tangents[4 * j + 2] = turned.Z;
        }
    }

    static Vector3 Unit(float x, float y, float z)
    {
        float lengthSquared = x * x + y * y + z * z;
        // A zero-length vector stays zero rather than dividing by zero into NaN.
        if (lengthSquared == 0f)
            return Vector3.Zero;
        float length = Mathf.Sqrt(lengthSquared);
        return new Vector3(x / length, y / length, z / length);
    }

    float EndRise(float x)
    {
        // No rise is added within FarReach past either end; it eases up to 50 metres by EndReach.
        // Inside the course both terms are negative, so the rise is zero there.
        return Smooth(FarReach, EndReach, Mathf.Max(_profile[0].X - x, x - _profile[^1].X)) * 50f;
    }

    /// <summary>
    /// The country that continues the rim's profile either way past its ends — straight
    /// ahead at Geometry.HeadLap, around both turns, and below where the land ends
    /// and the valleys in between. Built in the rim's own unroll coordinates, warped
    /// only at the end, so it meets the surface with Hd2dCurve.Warp at either end.
    /// </summary>
    void AddNearCountry()
    {
        float surface = Cross[^1].Z, drop = Cross[^1].DY;
        var seams = new List<(float X, float Z)>();
        float first = _profile[0].X, last = _profile[^1].X;
        // Seams run every 8 metres from EndReach before the first profile point, stopping 4 metres
        // short so they do not crowd the first profile seam.
        for (float x = first - EndReach; x < first - 4f; x += 8f)
            seams.Add((x, _profile[0].Y + drop));
        bool Steep(int a, int b)
        {
            // A step counts as steep when its dip changes by more than 1.2 times its run plus
            // 0.01; such points are kept as seams so the rim's sharp edges are not smoothed away.
            return a >= 0 && b < _profile.Count && Mathf.Abs(_profile[b].Y - _profile[a].Y) >
                1.2f * Mathf.Abs(_profile[b].X - _profile[a].X) + 0.01f;
        }

        for (int i = 0; i < _profile.Count; i++)
            if (i % 2 == 0 || i == _profile.Count - 1 || Steep(i - 1, i) || Steep(i, i + 1))
                seams.Add((_profile[i].X, _profile[i].Y + drop));
        for (float x = last + 8f; x < last + EndReach + 4f; x += 8f)
            seams.Add((x, _profile[^1].Y + drop));
        int rows = NearRows.Length + 2;
        var unrolled = new Vector3[seams.Count, rows];
        var past = new float[seams.Count, rows];
        for (int s = 0; s < seams.Count; s++)
        {
            float x = seams[s].X, water = seams[s].Z;
            float[] back = CreaseRows(x, NearRows, surface - Hd2dCurve.NearZ, true);
            for (int k = 0; k < rows; k++)
            {
                float d = back[k], z = surface + d;
                Vector3 at = Hd2dCurve.Warp(new Vector3(x, 0f, z));
                // Rows at or inside the surface (d ≤ 0) take the profile's dip plus the
                // cross-section's drop, which is the same height the course edge has.
                float y = d <= 0f ? water : NearY(x, d);
                // Only x and z are warped; the height is built separately from the profile, the
                // end rise and Hd2dCurve.Lift.
                unrolled[s, k] = new Vector3(at.X, y + EndRise(x) + Hd2dCurve.Lift(x, z), at.Z);
                past[s, k] = d;
            }
        }

        using var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int s = 0; s + 1 < seams.Count; s++)
        {
            for (int k = 0; k + 1 < rows; k++)
            {
                var p00 = unrolled[s, k];
                var p10 = unrolled[s + 1, k];
                var p01 = unrolled[s, k + 1];
                var p11 = unrolled[s + 1, k + 1];

                // the strip the course itself covers
                if (OnCourse(seams[s].X, seams[s + 1].X, p00, p10, p01, p11))
                    continue;
                // The cross product of the two diagonals gives the quad's normal even when one
                // side is folded flat, as crease rows can be.
                var normal = (p11 - p00).Cross(p10 - p01);

                void V(Vector3 value, float past_)
                {
                    float jitter = Fbm(value.X * OuterRise, value.Z * OuterRise + 40f, 3);
                    st.SetColor(Colors.White * Mathf.Lerp(1f, 0.82f + 0.4f * jitter,
                        Smooth(0f, 30f, past_)));
                    st.SetNormal(normal);
                    st.SetUV(new Vector2(value.X, value.Z));
                    st.AddVertex(value);
                }

                // A quad with no area whose two seams have both collapsed to a point is dropped
                // rather than drawn with a made-up normal.
                if (normal.LengthSquared() < 1e-10f && p00.DistanceSquaredTo(p01) + p10.DistanceSquaredTo(p11) < 1e-8f) continue;
                normal = normal.LengthSquared() < 1e-10f ? Vector3.Up : normal.Normalized();
                // The normal is flipped to point up, because warping can reverse the winding of
                // the seam order.
                if (normal.Y < 0f) normal = -normal;
                V(p00, past[s, k]);
                V(p10, past[s + 1, k]);
                V(p11, past[s + 1, k + 1]);
                V(p00, past[s, k]);
                V(p11, past[s + 1, k + 1]);
                V(p01, past[s, k + 1]);
                // The near country only feeds the sight test when the course turns right.
                if (Hd2dCurve.TurnsRight)
                {
                    Hd2dSight.AddTriangle(p00, p10, p11, 0f);
                    Hd2dSight.AddTriangle(p00, p11, p01, 0f);
                }
            }
        }

        st.SetMaterial(Flank());
        var node = new MeshInstance3D { Mesh = st.Commit() };
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(node);
    }

    /// <summary>
    /// The distances back from <paramref name="start"/> for one seam: the rows, cut off at
    /// the crease, followed by two rows that climb the crease itself.
    /// </summary>
    static float[] CreaseRows(float x, float[] rows, float start, bool near)
    {
        float Clamped(float past) =>
            Mathf.Clamp(Hd2dCurve.CreaseAt(x, near, past) - start, rows[0], rows[^1]);

        var result = new float[rows.Length + 2];
        float crease = Clamped(0f);
        for (int k = 0; k < rows.Length; k++)
            result[k] = Mathf.Min(rows[k], crease);
        // The two extra rows climb the crease at 0.5 and 0.95 of its rise; taking the max with the
        // crease keeps the rows from running backwards.
        result[^2] = Mathf.Max(crease, Clamped(0.5f));
        result[^1] = Mathf.Max(crease, Clamped(0.95f));
        // When the crease lies at or beyond the last row there is nothing to climb, so both extra
        // rows collapse onto that last row.
        if (crease >= rows[^1])
            result[^2] = result[^1] = rows[^1];
        return result;
    }

    /// <summary>
    /// Height of the near country <paramref name="d"/> metres out from the course's outer
    /// edge: the edge averaged nearby, pulled toward the profile's mean further out, with
    /// noise and, far out, rolling hills.
    /// </summary>
    float NearY(float x, float d)
    {
        float edge = Cross[^1].Z;
        Vector3 at = Hd2dCurve.Warp(new Vector3(x, 0f, edge + d));
        float mean = _profileMean + Cross[^1].DY - 3f;
        // The edge is averaged over seven samples spread across a quarter of d, so the ground
        // smooths more the further out it is; at d = 40 the samples span 10 metres.
        float spread = 0.25f * d;
        float toEdge = 0f;
        for (int j = -3; j <= 3; j++)
            toEdge += HeightAt(x + j * spread / 3f, edge);
        // Arch reaches 1 at 140 metres out, where the height has moved fully from the edge average
        // to the profile's mean.
        float arch = Smooth(0f, 1f, d / 140f);
        float roll = (Fbm(at.X * 0.025f, at.Z * 0.025f + 3f, 3) - 0.45f) * 2f * (0.5f + 8f * arch)
            * Smooth(0f, 6f, d);
        float hills = Smooth(150f, 700f, d) * 60f * (0.4f + Fbm(at.X * 0.008f, at.Z * 0.008f + 17f, 3));
        return Mathf.Lerp(toEdge / 7f, mean, arch) + roll + hills;
    }

    /// <summary>
    /// Height of the country at (x, z) in the rim's unrolled coordinates, also past the
    /// course's ends and beyond both its sides.
    /// </summary>
    public float CountryY(float x, float z)
    {
        float first = _profile[0].X, last = _profile[^1].X;
        // Past EndReach the country no longer changes along x, so heights are clamped rather than
        // extrapolated.
        x = Mathf.Clamp(x, first - EndReach, last + EndReach);
        float edge = Cross[^1].Z;

        if (z >= edge)
            return NearY(x, Mathf.Min(z - edge, NearRows[^1])) + EndRise(x);
        if (z <= FarZ)
            return FarLandY(x, Mathf.Min(FarZ - z, FarRows[^1])) + EndRise(x);
        if (x >= first && x <= last)
            return HeightAt(x, z);

        // and the nearest landform, flattening as it runs out like the far edges do
        var end = x < first ? _profile[0] : _profile[^1];
        float past = Mathf.Abs(x - end.X);
        // Shelve goes from 0 at the end to 1 at 40 metres out, moving each landform from its
        // course shape to the plain slope.
        float shelve = Smooth(0f, 40f, past);
        for (int i = 1; i + 1 < Cross.Length; i++)
        {
            var near = Cross[i];
            var far = Cross[i + 1];

            if (z < near.Z || z > far.Z || far.Z - near.Z < 0.0001f)
                continue;
            float t = (z - near.Z) / (far.Z - near.Z);
            float edgeValue = end.Y + Mathf.Lerp(near.DY - (near.Live && end.Drop ? 0.35f : 0f),
                far.DY - (far.Live && end.Drop ? 0.35f : 0f), t);
            float landSlope = end.Y + Mathf.Lerp(Slope(i), Slope(i + 1), t);
            return edgeValue + shelve * (landSlope - edgeValue) + EndRise(x);
        }

        return end.Y + Slope(1) + EndRise(x);
    }

    /// <summary>
    /// Whether a quad of country past the rim's ends, once warped, lies over a stretch of
    /// the course far along from it (the course bending back over its own ends).
    /// </summary>
    bool OnCourse(float xa, float xb, Vector3 p00, Vector3 p10, Vector3 p01, Vector3 p11)
    {
        float first = _profile[0].X, last = _profile[^1].X;
        // Only a bent course can fold back over itself, and a quad lying wholly between the ends
        // is never culled.
        if (!Hd2dCurve.Bent || xa > first && xa < last && xb > first && xb < last)
            return false;
        float half = (FootZ - FarZ) / 2f + 4f;

        bool On(float x, Vector3 at)
        {
            // Samples are binned into 64-metre cells and the 3 by 3 cells around a point are
            // searched, which covers any sample within half a course width of it.
            int cx = (int)Mathf.Floor(at.X / 64f), cz = (int)Mathf.Floor(at.Z / 64f);
            var p = new Vector2(at.X, at.Z);
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!_footprint.TryGetValue((cx + dx, cz + dz), out var bins))
                        continue;
                    foreach (var (nearX, at2) in bins)
                        if (Mathf.Abs(nearX - x) > FootprintApart && at2.DistanceSquaredTo(p) < half * half)
                            return true;
                }
            return false;
        }

        // The footprint is built once, on first use, from samples every 4 metres along the
        // course's centre line.
        if (_footprint == null)
        {
            _footprint = new Dictionary<(int, int), List<(float, Vector2)>>();
            float center = (FootZ + FarZ) / 2f;
            for (float x = first; x <= last; x += 4f)
            {
                var at2 = Hd2dCurve.Warp(new Vector3(x, 0f, center));
                var bin = (Mathf.FloorToInt(at2.X / 64f), Mathf.FloorToInt(at2.Z / 64f));
                if (!_footprint.TryGetValue(bin, out var list)) _footprint[bin] = list = new List<(float, Vector2)>();
                list.Add((x, new Vector2(at2.X, at2.Z)));
            }
        }

        return On(xa, p00) || On(xb, p10) || On(xa, p01) || On(xb, p11);
    }

    void AddEnds()
    {
        using (var st = new SurfaceTool())
        {
            st.Begin(Mesh.PrimitiveType.Triangles);
            AddEnd(st, _profile[0], -1);
            AddEnd(st, _profile[^1], 1);
            st.SetMaterial(Flank());
            var node = new MeshInstance3D { Mesh = st.Commit() };
            node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            AddChild(node);
        }

        if (Theme.Horizon == "sea")
            return;
        using var far = new SurfaceTool();
        far.Begin(Mesh.PrimitiveType.Triangles);
        AddFarEnd(far, -1);
        AddFarEnd(far, 1);
        far.SetMaterial(Mat(Theme.Far, TileKind.Floor, 7));
        var farNode = new MeshInstance3D { Mesh = far.Commit() };
        farNode.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(farNode);
    }

    /// <summary>
    /// Height of the far land <paramref name="back"/> metres beyond the far side: the edge
    /// averaged nearby, pulled toward the profile's mean further out, with some noise.
    /// </summary>
    float FarLandY(float x, float back)
    {
        float mean = _profileMean + TentProngHalf;
        float arch = Smooth(0f, 1f, back / 140f);
        float neighbour = 0.25f * back;
        float toEdge = 0f;
        for (int j = -3; j <= 3; j++) toEdge += EdgeY(x + j * neighbour / 3f);
        return Mathf.Lerp(toEdge / (2 * 3 + 1), mean, arch) + (Fbm(x * 0.025f, back * 0.03f + 3f, 3) - 0.45f) * 2f
            * (0.5f + 10f * arch) * Smooth(0f, 6f, back);
    }

    /// <summary>
    /// The far land past one end of the course (<paramref name="dir"/> is -1 or +1).
    /// </summary>
    void AddFarEnd(SurfaceTool st, int dir)
    {
        float innerBack = _profile[0].X - FarReach, outerBack = _profile[^1].X + FarReach;
        // The +1 end starts at a seam an even number of metres past innerBack, which keeps it on
        // the same 2-metre grid as the -1 end.
        float landBack = dir < 0 ? innerBack : innerBack + Mathf.CeilToInt((outerBack - innerBack) / 2f) * 2;
        var seamsX = new List<float> { landBack };
        float firstLine = dir < 0 ? _profile[0].X : _profile[^1].X;
        for (float back = 168f; back < 601f; back += 8f)
            seamsX.Add(firstLine + dir * back);
        // Seams for the -1 end are reversed so x always increases across the mesh, which keeps the
        // winding consistent.
        if (dir < 0)
            seamsX.Reverse();
        var v = new Vector3[seamsX.Count, FarRows.Length];
        var w = new Vector3[seamsX.Count, FarRows.Length];
        for (int x = 0; x < seamsX.Count; x++)
            for (int k = 0; k < FarRows.Length; k++)
            {
                float at = seamsX[x], back = FarRows[k];
                v[x, k] = new Vector3(at, FarLandY(at, back) + EndRise(at), FarZ - back);
                w[x, k] = Hd2dCurve.Warp(v[x, k]);
            }

        for (int a = 0; a + 1 < seamsX.Count; a++)
            for (int k = 0; k + 1 < FarRows.Length; k++)
            {
                if (OnCourse(seamsX[a], seamsX[a + 1], w[a, k], w[a + 1, k], w[a, k + 1], w[a + 1, k + 1]))
                    continue;
                var normal = (w[a + 1, k] - w[a, k]).Cross(w[a, k + 1] - w[a, k]);

                void T(int pa, int pk)
                {
                    var straight = v[pa, pk];
                    float jitter = Fbm(straight.X * OuterRise, straight.Z * OuterRise + 40f, 3);
                    st.SetColor(Colors.White * (0.82f + 0.4f * jitter));
                    st.SetNormal(normal);
                    st.SetUV(new Vector2(straight.X, straight.Z));
                    st.AddVertex(w[pa, pk]);
                }

                normal = normal.LengthSquared() < 1e-10f ? Vector3.Up : normal.Normalized();
                if (normal.Y < 0f) normal = -normal;
                T(a, k);
                T(a + 1, k);
                T(a + 1, k + 1);
                T(a, k);
                T(a + 1, k + 1);
                T(a, k + 1);
                Hd2dSight.AddTriangle(w[a, k], w[a + 1, k], w[a + 1, k + 1], 0f);
                Hd2dSight.AddTriangle(w[a, k], w[a + 1, k + 1], w[a, k + 1], 0f);
            }
    }

    void AddEnd(SurfaceTool st, (float X, float Y, bool Drop, int Seg) end, int dir)
    {
        var lines = new List<float>();
        // Seams are 2 metres apart for the first 160 metres, where the fold eases the surface, and
        // 8 metres apart beyond that.
        for (float x = 0f; x < 161f; x += 2f) lines.Add(x);
        for (float x = 168f; x < 601f; x += 8f) lines.Add(x);
        if (dir < 0) lines.Reverse();
        int segments = lines.Count - 1, columns = Cross.Length - 1;
        var pos = new Vector3[segments + 1, columns];
        for (int i = 0; i <= segments; i++)
        {
            float back = lines[i], x = end.X + dir * back;
            float fold = Smooth(0f, 40f, back);
            for (int j = 0; j < columns; j++)
            {
                var c = Cross[j + 1];
                float d = end.Y + c.DY - (c.Live && end.Drop ? 0.35f : 0f); // same surface as the straights
                d += fold * (end.Y + Slope(j + 1) - d); // eased toward the plain slope further out
                pos[i, j] = Hd2dCurve.Warp(new Vector3(x, d + EndRise(x), c.Z));
            }
        }

        for (int i = 0; i < segments; i++)
            for (int j = 0; j + 1 < columns; j++)
            {
                var p00 = pos[i, j];
                var p10 = pos[i + 1, j];
                var p01 = pos[i, j + 1];
                var p11 = pos[i + 1, j + 1];
                if (OnCourse(end.X + dir * lines[i], end.X + dir * lines[i + 1], p00, p10, p01, p11))
                    continue;
                var normal = (p11 - p00).Cross(p10 - p01);

                void V(Vector3 value, float past)
                {
                    float jitter = Fbm(value.X * OuterRise, value.Z * OuterRise + 40f, 3);
                    st.SetColor(Colors.White * Mathf.Lerp(1f, 0.82f + 0.4f * jitter, Smooth(0f, 30f, past)));
                    st.SetNormal(normal);
                    st.SetUV(new Vector2(value.X, value.Z));
                    st.AddVertex(value);
                }

                normal = normal.LengthSquared() < 1e-10f ? Vector3.Up : normal.Normalized();                        if (normal.Y < 0f) normal = -normal;
                V(p00, lines[i]);
                V(p10, lines[i + 1]);
                V(p11, lines[i + 1]);
                V(p00, lines[i]);
                V(p11, lines[i + 1]);
                V(p01, lines[i]);
                // A strip whose outer cross-section column lies at or behind BehindZ is given
                // width 0; nearer strips get KerbWidth.
                float nearSide = Cross[j + 2].Z <= BehindZ ? 0f : KerbWidth;
                Hd2dSight.AddTriangle(p00, p10, p11, nearSide);
                Hd2dSight.AddTriangle(p00, p11, p01, nearSide);
            }
    }

    static float Slope(int k)
    {
        float lo = Cross[2].Z, hi = Cross[8].Z;
        // Columns outside Cross[2] and Cross[8] keep their own depth; between them the depth is
        // interpolated in a straight line, giving the plain slope the ends ease toward.
        if (Cross[k].Z <= lo || Cross[k].Z >= hi) return Cross[k].DY;
        return Mathf.Lerp(Cross[2].DY, Cross[8].DY, (Cross[k].Z - lo) / (hi - lo));
    }

    public static bool SolidBerryTree(SegmentKind kind) => Hd2dVoxel.On && kind == SegmentKind.Berry;

    /// <summary>Whether a town set is built solid (AddTown): in the solid view, on any kind of leg.</summary>
    public static bool SolidTown(SegmentKind kind) => Hd2dVoxel.On;

    /// <summary>Whether a stairs set is built solid (AddStairs): in the solid view, on the climbs.</summary>
    public static bool SolidStairs(SegmentKind kind) => Hd2dVoxel.On && kind == SegmentKind.Climb;

    /// <summary>Whether a puzzle leg's block is built solid (AddTablets): in the solid view.</summary>
    public static bool SolidPuzzle(SegmentKind kind) => Hd2dVoxel.On && kind == SegmentKind.Focus;

    static float BerryTreeZ => WallZ - 1.5f;

    static Texture2D BerryTreePicture() => GD.Load<Texture2D>("res://content/tiles/objects/Tree_Town.png");

    /// <summary>
    /// The berry trees along the course, one per berry-tree segment that is clear of the
    /// stands; built once and kept.
    /// </summary>
    List<BerryTree> BerryTrees()
    {
        if (_berryTrees != null) return _berryTrees;
        _berryTrees = new List<BerryTree>();
        // Half the picture's width, scaled by 2U, is the tree's half-span along x, used to keep
        // the whole tree clear of the stands.
        float half = BerryTreePicture().GetWidth() * 2f * U / 2f;
        var g = Geometry;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            var seg = g.Course.Segments[i];
            if (!SolidBerryTree(seg.Kind))
                continue;
            float x = (g.StartX[i] + BerryTreeAt) * U;
            if (InStands(x - half, x + half))
                continue;
            bool sitrus = seg.Label != null &&
                          seg.Label.Contains("Sitrus", StringComparison.OrdinalIgnoreCase);
            _berryTrees.Add(new BerryTree(i, x,
                GD.Load<Texture2D>(sitrus ? "res://content/tiles/items/Berry_Sitrus.png" : "res://content/tiles/items/Berry_Oran.png")));
        }
        return _berryTrees;
    }

    // Vertices at or behind the track's far edge are the far side's; past the foot of the near
    // face, the near side's.
    static float BehindZ => TrackFarZ;
    static float NearSightZ => FootZ;

    // How far out the near country's rows lie past the foot, and the far land's rows past FarZ.
    static readonly float[] NearRows = { 0f, 2f, 5f, 10f, 20f, 40f, 80f, 140f, 250f, 400f, 700f };
    static readonly float[] FarRows = { 0f, 4f, 10f, 20f, 40f, 70f, 110f, 160f, FarBack, 400f, 650f, 1000f };

    // The ground's height at the foot of the near face.
    float EdgeY(float x) => HeightAt(x, FootZ);

    // Fractal value noise over (x, z), about 0 to 1: each octave twice the detail at half the weight.
    static float Fbm(float x, float z, int octaves)
    {
        float sum = 0f, weight = 0.5f, total = 0f;
        for (int o = 0; o < octaves; o++)
        {
            int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
            float fx = x - ix, fz = z - iz;
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float a = Mathf.Lerp(TerrainLayer.Hash(ix, iz, 90 + o), TerrainLayer.Hash(ix + 1, iz, 90 + o), fx);
            float b = Mathf.Lerp(TerrainLayer.Hash(ix, iz + 1, 90 + o), TerrainLayer.Hash(ix + 1, iz + 1, 90 + o), fx);
            sum += weight * Mathf.Lerp(a, b, fz);
            total += weight;
            x *= 2f;
            z *= 2f;
            weight *= 0.5f;
        }
        return sum / total;
    }

    // A stable value in [0, 1) for a number and a salt.
    static float Hash(int a, int salt) => TerrainLayer.Hash(a, 0, salt);
}
