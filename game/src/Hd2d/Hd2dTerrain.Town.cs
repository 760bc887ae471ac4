using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// The 2D place the cars drive, in the 3D places.
///
/// Painted on flat 2D walls they stayed 2D — the same painting seen from the
/// side and from the top. These are the buildings and the grass with actual
/// corners and the fences, each one's own shapes, each built from its own
/// picture the way a grass tile is built from the grass picture: the picture's
/// own lines, voxel by voxel, and the picture on every face of it.
/// </summary>
public sealed partial class Hd2dTerrain : Node3D
{
    // ------------------------------------------------------------------ town

    /// <summary>A solid never sits higher than the lowest ground under its place.</summary>
    float LowestUnder(float x0, float x1, float z0, float z1)
    {
        float lowest = float.MaxValue;
        // Samples every span along x, at least 0.25 apart and about 16 steps across wider places,
        // at the near edge, middle and far edge in z. The loop runs one span past x1 and clamps to
        // x1, so the far edge is always sampled. For example, x0 = 0 and x1 = 4 gives span 0.25
        // and samples at 0, 0.25, … 4.
        float span = Mathf.Max(0.25f, (x1 - x0) / 16);
        for (float x = x0; x < x1 + span; x += span)
            foreach (float z in new[] { z0, (z0 + z1) / 2, z1 })
                lowest = Mathf.Min(lowest, HeightAt(Mathf.Min(x, x1), z));
        return lowest;
    }

    List<TownPiece> Town()
    {
        // Built once and cached. Every later call, including OffTown, sees the same list.
        if (_town is not null) return _town;
        _town = [];
        TrackGeometry g = Geometry;
        float HouseWide = TownPicture("House_Normal").GetWidth() * 1.6f;
        float TentWide = TownPicture("Tent").GetWidth() * 1.8f;
        for (int i = 0; i < g.Course.Segments.Length; i++)
        {
            if (Theme.Looks[i].Set != "town" || !SolidTown(g.Course.Segments[i].Kind)) continue;
            float x0 = g.StartX[i], x1 = g.StartX[i + 1];
            // The first stretch after the start and the last before the end,
            // kept clear.
            float at = x0 + 40;
            int n = 0;
            while (at < x1 - 120)
            {
                float wide = 150 + 50 * TerrainLayer.Hash(i, n, 41);
                // which picks the kind: 0 is a hut, 1 is a tent, 2 is a house with Mart set, and
                // any other value is a plain house.
                int which = (int)(TerrainLayer.Hash(i, n, 42) * 10);
                Color roof = TownRoofs[(int)(TerrainLayer.Hash(i, n, 43) * TownRoofs.Length)];
                float tall = 110 + 40 * TerrainLayer.Hash(i, n, 44);
                if (which == 0) _town.Add(new TownPiece(TownKind.Hut, at, at + HouseWide, 0, 0, roof, false));
                else if (which == 1) _town.Add(new TownPiece(TownKind.Tent, at, at + TentWide, 0, 0, roof, false));
                else _town.Add(new TownPiece(TownKind.House, at, at + wide, Mathf.RoundToInt(wide),
                    Mathf.RoundToInt(tall), roof, which == 2));
                // The step is always the random house width, even after a hut or tent, so every
                // kind gets the same spacing.
                at += wide + SolidReach;
                // Whatever is between reads as the yard it was built on.
                float gap = 60 + 80 * TerrainLayer.Hash(i, n, 45);
                _town.Add(new TownPiece(TerrainLayer.Hash(i, n, 46) < 0.5f ? TownKind.Fence : TownKind.Hedge,
                    at, Mathf.Min(at + gap, x1 - SolidReach), 0, 0, roof, false));
                at += gap;
                n++;
            }
        }
        // A solid that cannot be built in full is not built at all.
        _town.RemoveAll(p => p.X1 <= p.X0 || InStands(p.X0 * U - 0.5f, p.X1 * U + 0.5f));
        // And a new one never goes up where another still is.
        float clear = float.MinValue;
        var kept = new List<TownPiece>();
        foreach (TownPiece p in _town)
        {
            // The houses' door reach of 10 counts on both sides of a house. A house at 100..250
            // sets clear to 260, so the next house needs X0 − 10 ≥ 268, that is X0 ≥ 278.
            float door = p.Kind == TownKind.House ? 10 : 0;   // a house's door
            // Fences and hedges are trimmed to start 4 past the last solid instead of being
            // dropped, and they never move clear, so a solid may follow right behind them.
            if (p.Kind is TownKind.Fence or TownKind.Hedge)
            { kept.Add(p with { X0 = Mathf.Max(p.X0, clear + 4) }); continue; }
            // A hut, tent or house that would start within 8 of the last kept solid is dropped
            // whole.
            if (p.X0 - door < clear + 8) continue;
            kept.Add(p);
            clear = p.X1 + door;
        }
        return _town = kept;
    }

    void AddTown(Node3D into)
    {
        Transform3D Place(Vector3 middle, Basis local)
        {
            Vector3 at = Hd2dCurve.Warp(middle, out float turn);
            return new Transform3D(new Basis(Vector3.Up, turn) * local, at);
        }

        List<TownPiece> town = Town();
        if (town.Count == 0) return;
        Texture2D house = TownPicture("House_Normal");
        Texture2D tent = TownPicture("Tent");
        Texture2D hedge = Hedge();

        // Solids of one body share one mesh.
        Dictionary<(Hd2dVoxel.Body Body, int Arm),
            List<Transform3D>> blocks = [];
        var materials = new Dictionary<Hd2dVoxel.Body, Material>();
        // A placement joins its body's group along one 40-unit arm of the course; the material is made once a body.
        void Add(Hd2dVoxel.Body body, Func<Material> material, float middle, Transform3D place)
        {
            var key = (body, Mathf.FloorToInt(middle / 40f));
            if (!blocks.TryGetValue(key, out var spots)) blocks[key] = spots = [];
            spots.Add(place);
            if (!materials.ContainsKey(body)) materials[body] = material();
        }

        var house_pieces = new List<TownPiece>();
        foreach (TownPiece p in town)
        {
            float x = p.X0 * U, end = p.X1 * U, middle = (x + end) / 2;
            switch (p.Kind)
            {
                case TownKind.House: house_pieces.Add(p); break;
                case TownKind.Hut:
                case TownKind.Tent:
                    {
                        var texture = p.Kind == TownKind.Hut ? house : tent;
                        Hd2dVoxel.Body shape;
                        Func<Material> material;
                        if (p.Kind == TownKind.Tent)
                        {
                            shape = TentBody();
                            material = TentMaterial;
                        }
                        else
                        {
                            (Hd2dVoxel.Shape Shape, float Lintel, float Slope, bool Car)? found = SolidShape(texture);
                            // A hut whose picture yields no shape leaves the switch here, so it
                            // adds neither a mesh nor an area.
                            if (found is not ({ } taken, float lintel, _, _)) break;
                            Hd2dVoxel.Body voxels = Hd2dVoxel.Of(texture, taken, lintel);
                            if (voxels is null) break;
                            shape = voxels;
                            material = () => voxels.Material;
                        }
                        float wide = end - x;
                        // Keeps the picture's aspect ratio. depth takes the mesh's z extent as a
                        // fraction of its unit width.
                        float tall = wide * texture.GetHeight() / texture.GetWidth();
                        float depth = shape.Mesh.GetAabb().End.Z * wide;
                        float back = TownFront - depth;
                        // Sits on the lowest ground across its whole footprint, so no corner
                        // floats.
                        float bottom = LowestUnder(x, end, back - depth, TownFront);
                        Add(shape, material, middle,
                            Place(new Vector3(middle, bottom + tall / 2 - tall * Sink(texture), back),
                                Basis.Identity.Scaled(new Vector3(wide, tall, wide))));
                        // Recorded so OffTown keeps other props out of this footprint.
                        _townAreas.Add((x, end, back - depth, TownFront, false));
                    }
                    break;
                case TownKind.Fence:
                    // However many whole bays fit, and the post at the end.
                    {
                        // Subtracts the end post (6) and a margin of 8, then counts whole 18-pixel
                        // bays. A yard 60 long gives (60 − 14) / 18 = 2 bays, and under one bay
                        // nothing is built.
                        int bays = (Mathf.FloorToInt(p.X1 - p.X0) - 6 - 8) / 18;
                        if (bays < 1) break;
                        Hd2dVoxel.Body body = FenceBody(bays);
                        // This is the same width FenceBody paints (bays * 18 + 6) in world units,
                        // so two bays are 42 pixels long, centred on the yard.
                        float length = (bays * 18 + 6) * U;
                        float z = TownFront - 0.125f;
                        float bottom = LowestUnder(middle - length / 2, middle + length / 2, z, z);
                        Add(body, () => body.Material, middle,
                            Place(new Vector3(middle, bottom + 0.45833334f, z),
                                Basis.Identity.Scaled(new Vector3(length, 1.0833334f, length))));
                        _townAreas.Add((middle - length / 2, middle + length / 2, z - 0.25f, TownFront, true));
                    }
                    break;
                case TownKind.Hedge:
                    // A bush every 42, turned a little either way, some turned right round.
                    {
                        if (hedge is null) break;
                        var hedges = Hd2dVoxel.Of(hedge, Hd2dVoxel.Shape.Puff, 0.8f);
                        if (hedges is null) break;
                        float hedgeDepth = hedges.Mesh.GetAabb().End.Z * 2;
                        float at = TownFront - hedgeDepth;
                        // A bush every 42. The loop stops once post + RailBefore reaches X1, so
                        // the last bush stays inside the yard.
                        for (float post = p.X0; post + RailBefore < p.X1; post += 42)
                        {
                            float x2 = (post + RailBefore) * U;
                            float back = LowestUnder(x2 - 1, x2 + 1, at - hedgeDepth, TownFront);
                            // A turn within ±25°, and half of the bushes are turned a further
                            // 180°. Both are seeded by the post position, so the hedge is the same
                            // each build.
                            float round = Mathf.DegToRad(50 * Hash((int)post, 57) - 25
                                + (Hash((int)post, 58) < 0.5f ? 180 : 0));
                            Basis spin = new Basis(Vector3.Up, round) * Basis.Identity.Scaled(new Vector3(2, 2, 2));
                            Add(hedges, () => hedges.Material, x2,
                                Place(new Vector3(x2, back + 1 - 2 * Sink(hedge), at), spin));
                        }
                        _townAreas.Add((x, end, at - hedgeDepth, TownFront, true));
                    }
                    break;
            }
        }

        foreach (KeyValuePair<(Hd2dVoxel.Body Body, int Arm), List<Transform3D>> group in blocks)
        {
            var (body, _) = group.Key;
            // Counts triangles for every instance in the group, not just once per shared mesh.
            _setTriangles += body.Triangles * group.Value.Count;
            AddBodies(into, body, materials[body], group.Value, GeometryInstance3D.ShadowCastingSetting.On);
        }

        if (house_pieces.Count > 0)
            into.AddChild(Houses(house_pieces));
    }

    /// <summary>Everything near where this would be built already.</summary>
    List<Transform3D> OffTown(List<Transform3D> spots) =>
        Town().Count == 0 ? spots : spots.FindAll(spot =>
        {
            Vector3 x = spot.Origin;
            // Anything in front of the buildings or far behind them is left.
            if (x.Z > 0 - 0.5f || x.Z < TownFront - 20) return true;
            float reach = spot.Basis.X.Length() / 2;
            foreach ((float Ax, float Bx, float Lz, float Tz, bool Line) in _townAreas)
            {
                // A fence or hedge keeps off by at most 0.4, anything else by
                // a little under half the spot's width.
                float near = Line ? Mathf.Min(reach, 0.4f) : reach * 0.45f;
                if (x.X + near > Ax && x.X - near < Bx
                    && x.Z + near > Lz && x.Z - near < Tz)
                    return false;
            }
            return true;
        });

    /// <summary>The houses, one mesh all together, painted on one sheet.</summary>
    MeshInstance3D Houses(List<TownPiece> houses)
    {
        var shapes = houses.Select(ShapeOf).ToList();
        List<Vector2I> sizes = [];
        foreach ((TownPiece p, HouseShape s) in houses.Zip(shapes))
        {
            // Four rectangles per house in fixed order (wall, blank, roof side, plate). The
            // where[4 * h + k] lookups below depend on that order.
            sizes.Add(new Vector2I(s.W, s.E));                     // Wall
            sizes.Add(new Vector2I(3, s.E));                       // Blank
            sizes.Add(new Vector2I(PondUnderPlate, Mathf.Max(s.Slope, s.End)));
            sizes.Add(p.Mart ? new Vector2I(68, 16) : new Vector2I(16, 24));   // Plate
        }
        // Pack returns positions in the same order as sizes, even though it places them tallest
        // first.
        var (width, height, where) = Pack(sizes);
        byte[] data = new byte[width * height * 4];
        var faces = new List<(Vector3 Position, Vector3 Face, Vector2 Uv)>();
        // Paints w pixels by rows of the rect at `at`, from (x, y), in one colour.
        void Fill(Vector2I at, int x, int y, int w, int rows, Color c)
        {
            var stored = Stored(c);
            for (int yy = Math.Max(0, y); yy < y + rows; yy++)
                for (int xx = Math.Max(0, x); xx < x + w; xx++)
                    Put(data, width, at.X + xx, at.Y + yy, stored);
        }
        // Paints the whole rect at `at` pixel by pixel, column and row, in the colour asked.
        void Sides(Vector2I at, Vector2I size, Func<int, int, Color> colour)
        {
            for (int y = 0; y < size.Y; y++)
                for (int c = 0; c < size.X; c++)
                    Put(data, width, at.X + c, at.Y + y, Stored(colour(c, y)));
        }
        int h = 0;
        while (h < houses.Count)
        {
            TownPiece p = houses[h];
            HouseShape s = shapes[h];
            Vector2I front = where[4 * h];
            Vector2I end = where[4 * h + 1];
            Vector2I side = where[4 * h + 2];
            Vector2I sign = where[4 * h + 3];
            PaintFront(s, (wx, y, w, top, c) => Fill(front, wx, y, w, top, c));
            Sides(end, sizes[4 * h + 1], (c, _) => TownWall);
            Sides(side, sizes[4 * h + 2], (c, y) =>
                y >= s.T - (c % 10 == 0 ? 2 : 6) ? TownLine
                : y >= s.T - 8 ? p.Roof.Lightened(0.3f)
                : p.Roof.Darkened(0.25f));
            if (p.Mart)
                Sides(sign, sizes[4 * h + 3], (c, _) =>
                {
                    // The mart sign repeats in 42-pixel cells. Columns 0–4 and 39–41 are outline,
                    // and the 34 between form colour bands 8 wide (i from 0 to 4).
                    if (c % 42 is < 5 or > 38)
                        return TownLine;
                    int i = (c % 42 - 5) / 8;
                    return new Color(0.1f + 0.5f * i, 0.55f, 0.9f - 0.15f * i);
                });
            else
                Sides(sign, sizes[4 * h + 3], (i, r) => i < 2 || i >= 14 || r < 2
                    ? TownLine : TownBrick);
            HouseFaces(faces, p, s, front, end, side, sign);
            h++;
        }
        var image = ImageTexture.CreateFromImage(Image.CreateFromData(width, height, false,
            Image.Format.Rgba8, data));
        return PaintedMesh(faces, image, GeometryInstance3D.ShadowCastingSetting.On, false);
    }

    /// <summary>The images packed into one atlas the same way, with where each one landed.</summary>
    static (Image Atlas, Rect2I[] Rects) Pack(List<Image> images)
    {
        var (width, height, where) = Pack(images.ConvertAll(img => img.GetSize()));
        var atlas = Image.CreateEmpty(width, Math.Max(1, height), false, Image.Format.Rgba8);
        var rects = new Rect2I[images.Count];
        for (int i = 0; i < images.Count; i++)
        {
            var img = images[i];
            if (img.GetFormat() != Image.Format.Rgba8)
            {
                img = (Image)img.Duplicate();
                img.Convert(Image.Format.Rgba8);
            }
            rects[i] = new Rect2I(where[i], img.GetSize());
            atlas.BlitRect(img, new Rect2I(Vector2I.Zero, img.GetSize()), where[i]);
        }
        return (atlas, rects);
    }

    /// <summary>Packs the pieces into rows of a sheet 1024 wide, tallest first.</summary>
    static (int Width, int Height, Vector2I[] Where) Pack(List<Vector2I> sizes)
    {
        var where = new Vector2I[sizes.Count];
        int x = 0, y = 0, row = 0;
        // Placing tallest first keeps each row's height close to its first piece.
        foreach (int i in Enumerable.Range(0, sizes.Count).OrderByDescending(k => sizes[k].Y))
        {
            // A 1-pixel gutter follows every piece in x and in y. The row wraps once the next
            // piece plus its gutter would pass 1024.
            if (x + sizes[i].X + 1 > 1024)
            {
                y += row;
                row = 0;
                x = 0;
            }
            where[i] = new Vector2I(x, y);
            x += sizes[i].X + 1;
            row = Math.Max(row, sizes[i].Y + 1);
        }
        // The sheet height includes the last row's height.
        return (1024, y + row, where);
    }

    /// <summary>
    /// A string of fence bays: eighteen pixels a bay, a post six wide at each
    /// end of it, two rails across, painted the picture's own way — every rail
    /// one block deep, every post three deep, with a cap along its top.
    /// </summary>
    /// <summary>Fence bodies by bay count.</summary>
    static readonly Dictionary<int, Hd2dVoxel.Body> FenceBodies = new();

    static Hd2dVoxel.Body FenceBody(int bays)
    {
        if (FenceBodies.TryGetValue(bays, out Hd2dVoxel.Body made)) return made;
        int width = bays * 18 + 6;
        int height = 26;
        Image picture = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        int[,] depth = new int[width, height];
        void Put(int x, int y, Color color, int d)
        {
            picture.SetPixel(x, y, color);
            depth[x, y] = d;
        }
        // Two rails 5 rows tall, at 5 and 14 rows above the bottom, one block deep. The posts are
        // painted afterwards, so they overwrite the rails where they cross.
        foreach (int dy in new[] { 5, 14 })
            for (int x = 0; x < width; x++)
                for (int b = 0; b < 5; b++)
                    Put(x, height - 1 - dy - b, b switch { 0 or 4 => FenceLine, 3 => FenceLit, 2 => FenceWood, _ => FenceDark }, 1);
        for (int post = 0; post <= bays; post++)
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < height; y++)
                {
                    bool edge = x is 0 or 5;
                    // Leaving the top corners empty rounds each post's top.
                    if (y == 0 && edge) continue;
                    if (y == 0 || y == height - 1 || edge)
                    {
                        Put(post * 18 + x, y, FenceLine, 3);
                        continue;
                    }
                    Color colour = y < 3
                        ? (y == 1 && (x == 1 || x == 4) ? FenceCap : FenceShine)      // the cap across the top
                        : x switch { 1 => FenceLit, 4 => FenceDark, _ => FenceWood };
                    Put(post * 18 + x, y, colour, 3);
                }
        // Cached by bay count, so equal fences share one body.
        return FenceBodies[bays] = Hd2dVoxel.Of(picture, depth);
    }

    // ------------------------------------------------------------------ houses

    static HouseShape ShapeOf(TownPiece p)
    {
        int W = p.Wide;
        // For example, Tall 120 gives Hg 66, E 62, Rise 58, End = ceil(√(58² + 58²)) = 83 and Edge
        // = ceil(√(58² + 576)) = 63.
        int Hg = Mathf.RoundToInt(p.Tall * 0.55f);
        int E = Hg - 4;                                    // the wall
        int T = p.Tall;
        int Rise = Mathf.RoundToInt((T - E) * 1.0f);           // the side slope
        int End = Mathf.CeilToInt(Mathf.Sqrt((T - E) * (T - E) + Rise * Rise));   // the roof panel along a pitch
        int Edge = Mathf.CeilToInt(Mathf.Sqrt((T - E) * (T - E) + 576));    // the same in the picture's own direction
        int Door = Mathf.RoundToInt(W * (p.Mart ? 0.45f : 0.62f));
        int[] wx = [.. Windows(W, Door)];
        var windows = new List<(int X0, int Y0, int X1, int Y1, int E)>
        {
            (Door + 2, 2, Door + 22, 38, 3),
        };
        foreach (int x in wx)
            windows.Add((x + 2, Hg - 36, x + 26, Hg - 16, 2));
        return new HouseShape(W, Rise - 6, E, T, Rise, End, Edge, Door, wx, windows);
    }

    static IEnumerable<int> Windows(int w, int door)
    {
        // Windows are 28 wide, every 46 from x = 14, and stay 8 clear of the far end. Any window
        // overlapping the door, or coming within 4 of its left side, is skipped. With W = 200 and
        // door 124 that leaves x = 14, 60 and 152.
        for (int x = 14; x + 28 < w - 8; x += 46)
            if (x + 28 <= door - 4 || x >= door + 28) yield return x;
    }

    static Color RoofAt(HouseShape s, Color roof, float y)
    {
        if (y < s.E + 2 || y >= s.T - 2) return TownLine;                     // TownLine — the picture's own
        if (y >= s.T - 6) return roof.Lightened(0.3f);
        // A darker step every tenth row down from the top, below the wall's height.
        float up = s.T - y;
        // step counts whole tens down from the top. The 0.001 keeps an exact multiple of ten in
        // the step above.
        int step = Mathf.FloorToInt((up - 0.001f) / 10);
        // Only the first 2 rows of each step are darkened, and only while 10 * step stays below
        // s.Wall.
        if (step < 1 || up - 10 * step > 2
            || 10 * step >= s.Wall)
            return roof;
        return roof.Darkened(0.25f);
    }

    // ------------------------------------------------------------------ solids

    /// <summary>
    /// The hedge picture with its three stalk colours taken out — what the
    /// rest then is comes through the picture's own alpha-holes.
    /// </summary>
    static Texture2D Hedge()
    {
        // Built once. A missing picture returns null, and the null is not cached.
        if (_hedge is not null) return _hedge;
        Image copy = TownPicture("Hedge").GetImage();
        if (copy is null) return null;
        // The image is decompressed and converted before GetData so the loop can read 4 bytes per
        // pixel as RGBA.
        if (copy.IsCompressed()) copy.Decompress();
        copy.Convert(Image.Format.Rgba8);
        byte[] data = copy.GetData();
        // A pixel matching one of these colours exactly in 8-bit RGB gets alpha 0.
        Color[] spare = [new Color("807058"), new Color("809828"), new Color("688820")];
        for (int i = 0; i < data.Length; i += 4)
            foreach (Color c in spare)
                if (data[i] == c.R8 && data[i + 1] == c.G8 && data[i + 2] == c.B8)
                    data[i + 3] = 0;
        ImageTexture made = ImageTexture.CreateFromImage(Image.CreateFromData(copy.GetWidth(), copy.GetHeight(),
            false, Image.Format.Rgba8, data));
        _hedge = made;
        return made;
    }

    // The fences' and the town's paints.
    private static readonly Color FenceLine = new("3b2414");
    private static readonly Color FenceDark = new("6b4423");
    private static readonly Color FenceWood = new("8a5a35");
    private static readonly Color FenceLit = new("b98552");
    private static readonly Color FenceShine = new("d6a36a");
    private static readonly Color FenceCap = new("e8c08a");
    private static readonly Color TownLine = new("2d1b0e");
    private static readonly Color TownBrick = new("b5533c");
    private static readonly Color[] TownRoofs = { new("d0453a"), new("3f6fc4"), new("4f9a4a"), new("c98a2c"), new("7a4fa0") };

    // A town picture from the objects sheet, by name.
    private static Texture2D TownPicture(string name) => GD.Load<Texture2D>($"res://content/tiles/objects/{name}.png");

    // The houses' plaster, door and glass.
    private static readonly Color TownWall = new("e8dcc0");
    private static readonly Color TownDoor = new("7a4a26");
    private static readonly Color TownGlass = new("8fc1e3");

    // A house's front, W by E, rows counted from the top: the plaster, a line along its foot and
    // its top, and its openings (the door, then the windows), each rimmed in the line colour.
    static void PaintFront(HouseShape s, Action<int, int, int, int, Color> fill)
    {
        fill(0, 0, s.W, s.E, TownWall);
        fill(0, 0, s.W, 2, TownLine);
        fill(0, s.E - 2, s.W, 2, TownLine);
        for (int k = 0; k < s.Openings.Count; k++)
        {
            var (x0, y0, x1, y1, rim) = s.Openings[k];
            // Openings are given from the foot up; the sheet's rows run down from the top.
            int top = s.E - y1, rows = y1 - y0;
            fill(x0 - rim, top - rim, x1 - x0 + 2 * rim, rows + 2 * rim, TownLine);
            fill(x0, top, x1 - x0, rows, k == 0 ? TownDoor : TownGlass);
        }
    }

    // A house's solid: its front and back walls from the front picture, its ends from the blank
    // strip, a gabled roof from the roof sheet, and its plate over the door; standing on the
    // ground at the town's front line, unbent (the build bends it with the rest).
    void HouseFaces(List<(Vector3 Position, Vector3 Face, Vector2 Uv)> faces, TownPiece p, HouseShape s,
        Vector2I front, Vector2I end, Vector2I side, Vector2I sign)
    {
        float x0 = p.X0 * U, x1 = x0 + s.W * U;
        float zf = TownFront, zb = TownFront - Mathf.Max(s.D, 24) * U;
        float y = HeightAt((x0 + x1) / 2f, zf), eave = y + s.E * U, ridge = y + s.T * U, zm = (zf + zb) / 2f;
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 n)
        {
            foreach (var (v, uv) in new[] { (a, ua), (b, ub), (c, uc), (a, ua), (c, uc), (d, ud) }) faces.Add((v, n, uv));
        }
        var f = (Vector2)front;
        Quad(new(x0, y, zf), new(x1, y, zf), new(x1, eave, zf), new(x0, eave, zf),
            f + new Vector2(0, s.E), f + new Vector2(s.W, s.E), f + new Vector2(s.W, 0), f, Vector3.Back);
        Quad(new(x1, y, zb), new(x0, y, zb), new(x0, eave, zb), new(x1, eave, zb),
            f + new Vector2(0, s.E), f + new Vector2(s.W, s.E), f + new Vector2(s.W, 0), f, Vector3.Forward);
        var e = (Vector2)end + new Vector2(1.5f, 0);
        foreach (float x in new[] { x0, x1 })
        {
            var n = x == x0 ? Vector3.Left : Vector3.Right;
            Quad(new(x, y, zb), new(x, y, zf), new(x, eave, zf), new(x, eave, zb), e + new Vector2(0, s.E), e + new Vector2(0, s.E), e, e, n);
            // The gable, a triangle up to the ridge.
            Quad(new(x, eave, zb), new(x, eave, zf), new(x, ridge, zm), new(x, ridge, zm), e, e, e, e, n);
        }
        var r = (Vector2)side;
        float rows = Mathf.Max(s.Slope, s.End);
        Quad(new(x0, eave, zf), new(x1, eave, zf), new(x1, ridge, zm), new(x0, ridge, zm),
            r + new Vector2(0, rows), r + new Vector2(PondUnderPlate, rows), r + new Vector2(PondUnderPlate, 0), r, new Vector3(0, 1, 1).Normalized());
        Quad(new(x1, eave, zb), new(x0, eave, zb), new(x0, ridge, zm), new(x1, ridge, zm),
            r + new Vector2(0, rows), r + new Vector2(PondUnderPlate, rows), r + new Vector2(PondUnderPlate, 0), r, new Vector3(0, 1, -1).Normalized());
        // The plate, standing just proud of the front over the door.
        var g = (Vector2)sign;
        float pw = (p.Mart ? 68 : 16) * U, ph = (p.Mart ? 16 : 24) * U, px = x0 + (s.Door + 12) * U - pw / 2f, py = y + 42 * U;
        Quad(new(px, py, zf + U), new(px + pw, py, zf + U), new(px + pw, py + ph, zf + U), new(px, py + ph, zf + U),
            g + new Vector2(0, ph / U), g + new Vector2(pw / U, ph / U), g + new Vector2(pw / U, 0), g, Vector3.Back);
    }
}
