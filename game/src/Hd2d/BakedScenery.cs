using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using TorsaTec.Art;
using TorsaTec.Art.Dressing;
using TorsaTec.Game.Art;
using TorsaTec.Sim;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// The scenery pre-built with the game's own tools, for each course.
/// </summary>
/// <remarks>
/// A postcard is a course's trees and props as one node tree, with the data the game sets it
/// in use: the sight and open-ground grids, the spinners and the visibility parents. It is
/// written as a Godot scene file in a pack file, mounted for loading. Kit materials are left
/// out and named by their variant; <see cref="ArtMaterials.For"/> hands back the shared one
/// per variant when the postcard is loaded.
/// </remarks>
public static class BakedScenery
{
    /// <summary>In the game's own pack, under res://, for the desktop builds.</summary>
    public const string InPack = "res://scenery";

    /// <summary>A material made in the kit's GDScript, asked by name when the postcard is loaded.</summary>
    private const string Kit = "art:";

    /// <summary>The payload the scene carries on its root.</summary>
    private const string Meta = "pd_scenery";

    /// <summary>
    /// The folder the packs are read from, an OS path; null to take them from the page in the browser.
    /// </summary>
    public static string? Folder;
    private static JavaScriptObject? _window;
    private static bool _looked;

    /// <summary>
    /// Whether this run uses the postcards: with a folder, or in the browser unless
    /// <c>--live-scenery</c> was given.
    /// </summary>
    public static bool Wanted => Folder is not null
        || (GameSettings.InBrowser
            && !OS.GetCmdlineUserArgs().Contains("--live-scenery"));

    /// <summary>A pack's name: the course, and the tag of the key it was built to.</summary>
    public static string Name(string course, string key) => course + "." + SceneryKey.Tag(key);

    /// <summary>Where a downloaded postcard is.</summary>
    private static string BrowserPath(string name) => "/tmp/poke-scenery-" + name + ".pck";

    /// <summary>The page, when there is one lying about.</summary>
    private static JavaScriptObject? Page()
    {
        // The page is looked up once per run. The answer, even null, is kept, so a page that sets
        // up the hook later is not seen.
        if (_looked)
            return _window;
        _looked = true;
        if (!GameSettings.InBrowser) return null;
        var window = JavaScriptBridge.GetInterface("window");
        // The window counts as the page only when it defines torsaTecScenery. Without it, every
        // browser path here falls back to building live.
        _window = window is not null && window.Get("torsaTecScenery").VariantType != Variant.Type.Nil
            ? window
            : null;
        return _window;
    }

    /// <summary>Fetches a course's postcard in the browser.</summary>
    public static void Want(Course course, bool bends)
    {
        if (!Wanted || Page() is null) return;
        Want(course.Key, Hd2dTerrain.KeyFor(course, TrackTheme.Load(course), bends));
    }

    private static void Want(string course, string key)
    {
        var page = Page();
        if (page is not null)
            page.Call("torsaTecScenery", course, SceneryKey.Tag(key));
    }

    /// <summary>Where the page stands on it.</summary>
    private static string? State(JavaScriptObject page, string name)
    {
        var asked = page.Get("torsaTecSceneryCourse");
        // Asked for another course: nothing to say about this one.
        if (asked.VariantType == Variant.Type.String && asked.AsString() != name) return null;
        var state = page.Get("torsaTecSceneryState");
        return state.VariantType == Variant.Type.String ? state.AsString() : null;
    }

    /// <summary>
    /// Asks for this course's postcard, and holds the loader until it is there or has given up,
    /// waiting at most <c>WaitAtMost</c> seconds.
    /// </summary>
    public static IEnumerable<object?> Arrive(string course, string key)
    {
        var page = Page();
        if (page is null) yield break;
        var name = Name(course, key);
        // Not asked for yet.
        if (State(page, name) is null)
            Want(course, key);
        // After 45 s the loader carries on, and Load then reports the page's state rather than
        // waiting longer.
        const double WaitAtMost = 45;
        var clock = Stopwatch.StartNew();
        // The loader resumes this once per step. Each yield hands control back, and the wait ends
        // when the state leaves "loading" or after 45 s, whichever comes first.
        while (State(page, name) == "loading" && clock.Elapsed.TotalSeconds < WaitAtMost)
            yield return null;
        // Anything over zero milliseconds is reported, along with the state it ended in.
        if (clock.ElapsedMilliseconds > 0)
            GD.Print($"Pre-built scenery: waited {clock.Elapsed.TotalSeconds:0.0} s for the " +
                $"{name} pack ({State(page, name) ?? "not asked"})");
    }

    /// <summary>A course's postcard: its root, and the payload the scene carries.</summary>
    public sealed class Loaded(Node3D root, Godot.Collections.Dictionary side)
    {
        /// <summary>The trees and props, with the kit materials put back.</summary>
        public Node3D Root { get; } = root;

        /// <summary>The rest of the data the game sets it in use, with Godot's types; the accessors below are this in turn.</summary>
        public Godot.Collections.Dictionary Side { get; } = side;
        private Variant Get(string key) => Side.TryGetValue(key, out var v) ? v : default;

        /// <summary>A node in the root, by the path the exporter left.</summary>
        public T? Node<T>(string key) where T : Node
        {
            var path = Get(key).AsString();
            return path is { Length: > 0 } ? Root.GetNodeOrNull<T>(path) : null;
        }

        /// <summary>An array of positions, empty when there were none.</summary>
        public Vector3[] Vectors(string key) =>
            Get(key).VariantType is not Variant.Type.Nil ? Get(key).AsVector3Array() : [];

        /// <summary>The paths the exporter left, empty when it left none.</summary>
        public string[] Strings(string key) =>
            Get(key).VariantType is not Variant.Type.Nil ? Get(key).AsStringArray() : [];

        /// <summary>An array of ints, empty when there were none.</summary>
        public int[] Ints(string key) =>
            Get(key).VariantType is not Variant.Type.Nil ? Get(key).AsInt32Array() : [];

        /// <summary>An array of floats, empty when there were none.</summary>
        public float[] Floats(string key) =>
            Get(key).VariantType is not Variant.Type.Nil ? Get(key).AsFloat32Array() : [];

        /// <summary>The wheels and the rotors the exporter found, with the points they turn in and how far they turn.</summary>
        public IEnumerable<(Mesh Mesh, Vector3 At, float Turns, float Reach)> Spinners =>
            Get("spinners").VariantType is not Variant.Type.Nil
                ? Get("spinners").AsGodotArray().Select(v => v.AsGodotDictionary()).Select(d =>
                    (d["mesh"].As<Mesh>(), d["at"].AsVector3(), d["turns"].AsSingle(), d["reach"].AsSingle()))
                : Enumerable.Empty<(Mesh, Vector3, float, float)>();

        /// <summary>The open-ground grid, or null when there is none.</summary>
        public OpenGround.Grid? OpenGround()
        {
            if (Get("open").VariantType is Variant.Type.Nil) return null;
            var d = Get("open").AsGodotDictionary();
            return new OpenGround.Grid(d["x0"].AsSingle(), d["z0"].AsSingle(), d["nx"].AsInt32(), d["nz"].AsInt32(),
                d["top"].AsFloat32Array(), d["crown"].AsFloat32Array());
        }

        /// <summary>The sight grid, or null when there is none.</summary>
        public Hd2dSight.Grid? Sight()
        {
            if (Get("sight").VariantType is Variant.Type.Nil) return null;
            var d = Get("sight").AsGodotDictionary();
            return new Hd2dSight.Grid(d["x0"].AsSingle(), d["z0"].AsSingle(), d["bw"].AsInt32(), d["bh"].AsInt32(),
                d["kept_x"].AsInt32(), d["kept_z"].AsInt32(), d["kept_w"].AsInt32(), d["kept_h"].AsInt32(),
                d["top"].AsFloat32Array(), d["block_top"].AsFloat32Array());
        }

        /// <summary>Pairs of a patch and the node it takes its visibility from, by the paths the exporter left.</summary>
        public IEnumerable<(GeometryInstance3D, Node)> VisibilityParents()
        {
            var paths = Strings("visibility_parents");
            // Paths come in pairs of patch, then parent. A trailing odd path has no partner and is
            // dropped.
            for (var i = 0; i + 1 < paths.Length; i += 2)
            {
                var patch = Root.GetNodeOrNull<GeometryInstance3D>(paths[i]);
                // A pair whose patch or parent is not in the tree is skipped, not reported.
                if (patch is null) continue;
                var parent = Root.GetNodeOrNull(paths[i + 1]);
                if (parent is not null) yield return (patch, parent);
            }
        }
    }

    /// <summary>
    /// The course's postcard: its trees and props, its sight and open-ground grids, and the
    /// rest of its data, from one pack, nothing built.
    /// </summary>
    /// <returns>
    /// The postcard, or null when there is none for this or it doesn't load.
    /// </returns>
    public static Loaded? Load(string course, string key)
    {
        var clock = Stopwatch.StartNew();
        var name = Name(course, key);
        var page = Folder is null ? Page() : null;
        // A set folder wins over the page. In the browser the downloaded file is used only once
        // the page says "ready".
        var packPath = Folder is not null ? Folder + "/" + name + ".pck"
            : page is not null && State(page, name) == "ready" ? BrowserPath(name) : null;
        // When the page reports a state other than "ready" (for example still "loading" once
        // Arrive gave up), that state is the reason given. Otherwise the reason is "no pack".
        if (packPath is null || !FileAccess.FileExists(packPath))
            return Skip(course, page is not null ? State(page, name) is { } state && state != "ready"
                ? state : "no pack" : "no pack");
        Node? loaded = null;
        try
        {
            if (!ProjectSettings.LoadResourcePack(packPath)) return Skip(course, "the download isn't a pack");
            var mounted = clock.ElapsedMilliseconds;
            var note = FileAccess.FileExists(InPack + "/" + course + ".json")
                ? SceneryManifest.Read(FileAccess.GetFileAsString(InPack + "/" + course + ".json"))
                : null;
            // A missing note, or a note for another course, means the mounted files are not this
            // course's postcard.
            if (note is null || note.Course != course) return Skip(course, "the pack has no note for it, or another layout's");
            var differs = SceneryKey.Differs(note.Key, key);
            if (differs is not null) return Skip(course, "built to another " + differs);
            var noted = clock.ElapsedMilliseconds;
            var packed = ResourceLoader.Load<PackedScene>(InPack + "/" + course + ".scn");
            var red = clock.ElapsedMilliseconds;
            loaded = packed?.Instantiate();
            if (loaded is not Node3D scenery || !scenery.HasMeta(Meta))
                return Skip(course, "its scene doesn't load");
            var read = clock.ElapsedMilliseconds;
            var side = scenery.GetMeta(Meta).AsGodotDictionary();
            // The payload is taken off the root once it is read, so it does not stay on the node
            // tree the game uses.
            scenery.RemoveMeta(Meta);
            var postcard = new Loaded(scenery, side);
            // Each kit surface names its variant, and gets the shared material back.
            var sharedKit = new HashSet<Mesh>();
            foreach (var node in scenery.FindChildren("*", "GeometryInstance3D"))
            {
                if (node is MeshInstance3D { Mesh: { } mesh }) { TakeKit(mesh, sharedKit); continue; }
                if (node is MultiMeshInstance3D { Multimesh.Mesh: { } multi }) TakeKit(multi, sharedKit);
            }
            foreach (var (mesh, _, _, _) in postcard.Spinners) TakeKit(mesh, sharedKit);
            var overrides = TakeKitOverrides(postcard);
            GD.Print($"Pre-built scenery: {course} loaded in {clock.ElapsedMilliseconds} ms (pack mounted {mounted}, its note {noted - mounted}, " +
                $"scene read {red - noted}, made {read - red}, kit materials {clock.ElapsedMilliseconds - read}, {overrides} of them on " +
                $"nodes; {note.Nodes} nodes, {note.Triangles} triangles)");
            loaded = null;
            return postcard;
        }
        catch (Exception ex)
        {
            GD.PushWarning($"pre-built scenery: {course}: {ex}");
            return Skip(course, "it fails to go in: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Load set `loaded` back to null just before returning, so this frees the instance
            // only on the failure paths. On success the postcard owns the node tree.
            if (loaded is not null && GodotObject.IsInstanceValid(loaded)) loaded.Free();
            // The page is told this course is done on every path, failed or not, once the pack was
            // looked for.
            page?.Call("torsaTecSceneryDone", name);
        }
    }

    private static Loaded? Skip(string course, string why)
    {
        GD.Print($"Pre-built scenery: none for {course} ({why}); building it here.");
        return null;
    }

    /// <summary>
    /// Every kit material a mesh carries, put back: their surface names are what <see cref="Save"/>
    /// left in their place.
    /// </summary>
    private static void TakeKit(Mesh mesh, HashSet<Mesh> seen)
    {
        // Meshes shared between nodes are handled once. Meshes that are not ArrayMeshes carry no
        // surface names from the bake.
        if (mesh is not ArrayMesh array || !seen.Add(array)) return;
        for (var i = 0; i < array.GetSurfaceCount(); i++)
        {
            var name = array.SurfaceGetName(i);
            if (!name.StartsWith(Kit, StringComparison.Ordinal)) continue;
            var material = ArtMaterials.For(name[Kit.Length..]);
            if (material is null)
                GD.PushWarning("pre-built scenery: no kit material " + name[Kit.Length..]);
            // The slot is still set when the variant is unknown, so that surface ends up with no
            // material rather than a stale one.
            array.SurfaceSetMaterial(i, material);
        }
    }

    /// <summary>
    /// The kit materials the exporter could only leave with the node they were on: triples of
    /// a path in the root, the slot, and the variant.
    /// </summary>
    private static int TakeKitOverrides(Loaded loaded)
    {
        var paths = loaded.Strings("kit_overrides");
        // The notes are written three strings at a time. Any other length throws, which Load
        // catches and turns into building live.
        if (paths.Length % 3 != 0)
            throw new InvalidOperationException($"kit_overrides holds {paths.Length} strings, not threes");
        for (var i = 0; i < paths.Length; i += 3)
        {
            var node = loaded.Root.GetNodeOrNull<GeometryInstance3D>(paths[i])
                ?? throw new InvalidOperationException("no node " + paths[i] + " for a kit material");
            var material = ArtMaterials.For(paths[i + 2]);
            if (material is null)
                GD.PushWarning("pre-built scenery: no kit material " + paths[i + 2]);
            switch (paths[i + 1])
            {
                case "override": node.MaterialOverride = material; break;
                case "overlay": node.MaterialOverlay = material; break;
                default:
                    // Any slot other than override or overlay must read "surface N" on a
                    // MeshInstance3D, for example "surface 2".
                    if (node is not MeshInstance3D mesh || !paths[i + 1].StartsWith("surface ")
                        || !int.TryParse(paths[i + 1]["surface ".Length..], out var slot))
                        throw new InvalidOperationException("kit material slot " + paths[i + 1] + " on " + paths[i]);
                    mesh.SetSurfaceOverrideMaterial(slot, material);
                    break;
            }
        }
        // One material per triple. For example, 12 strings means 4 materials.
        return paths.Length / 3;
    }

    /// <summary>Writes a course's pack, and says how big it is.</summary>
    /// <returns>The pack's size in bytes.</returns>
    /// <param name="outDir">Where to write, an OS path.</param>
    public static long Save(Hd2dTerrain terrain, string outDir, float quantiseReach)
    {
        var clock = Stopwatch.StartNew();
        var course = terrain.Geometry.Course.Key;
        var key = terrain.BuiltKey;
        // From here on this method holds the root and frees it at the end.
        var (root, side) = terrain.TakeForBake();

        // Which kit variant each kit material is.
        var kit = new Dictionary<Material, string>();
        foreach (var (variant, material) in ArtMaterials.Made) kit[material] = variant;

        // Each source mesh is copied once, and the copy shared.
        var made = new Dictionary<Mesh, Mesh>();
        var quantised = 0;
        var plain = 0;
        var nodes = 0;
        var scripted = 0;
        long triangles = 0;
        var overrides = new List<string>();
        Copy(root);
        // Copy has filled the override list by this point, so it is stored after the walk.
        side["kit_overrides"] = overrides.ToArray();

        // The wheels and the rotors, with the copies of their meshes.
        var spinners = side["spinners"];
        if (spinners.AsGodotArray() is { } list)
            foreach (var spin in list)
                if (spin.AsGodotDictionary() is { } one)
                    one["mesh"] = Shape(one["mesh"].As<Mesh>());
        if (scripted > 0)
            GD.PushWarning($"scenery bake: {course}: {scripted} scripted nodes inside the scenery left out");
        long side_bytes = 0;
        foreach (var key_ in new[] { "sight", "open" })
        {
            if (!side.TryGetValue(key_, out var grid)) continue;
            foreach (var h in new[] { "top", "block_top", "crown" })
                if (grid.AsGodotDictionary().TryGetValue(h, out var one))
                    side_bytes += 4 * one.AsFloat32Array().Length;
        }
        GD.Print($"scenery bake: {course}: side data {side_bytes / 1048576.0:0.0} MiB (sight and open ground grids)");

        // The root carries the rest of the data.
        root.SetMeta(Meta, side);

        // The built-in resources named in the order they are met, so a save is the same from
        // build to build.
        NameInOrder(root);

        // Packed in place, before anything is freed: PackedScene.Pack doesn't keep the nodes,
        // only copies them.
        var packed = new PackedScene();
        // This copies the nodes that Owner ties to the root, which is why Copy sets Owner on every
        // kept node.
        var packError = packed.Pack(root);
        if (packError == Error.Ok)
            NumberNodes(packed);

        DirAccess.MakeDirRecursiveAbsolute(outDir + "/.work");
        var scenePath = outDir + "/.work/" + course + ".scn";
        var notePath = outDir + "/.work/" + course + ".json";
        var postcard = outDir + "/" + Name(course, key) + ".pck";
        // This course's packs built to another key go.
        foreach (var stale in DirAccess.GetFilesAt(outDir))
            if (Regex.IsMatch(stale, "^" + Regex.Escape(course) + @"\.[0-9a-f]{16}\.pck$") && outDir + "/" + stale != postcard)
                DirAccess.RemoveAbsolute(outDir + "/" + stale);
        // A failed Pack is reported through the same throw as a failed save.
        var saved = packError == Error.Ok ? ResourceSaver.Save(packed, scenePath) : packError;
        if (saved != Error.Ok) throw new InvalidOperationException($"scenery bake: {course}: saving its scene failed ({saved})");

        // The ids the saver made up, made the same from build to build.
        RenameMadeUpIds(scenePath);

        var manifest = new SceneryManifest(3, course, key, "f828d8e8bdbceef0",
            nodes, triangles);
        using (var note = FileAccess.Open(notePath, FileAccess.ModeFlags.Write))
            note.StoreString(manifest.ToJson());
        var packer = new PckPacker();
        // Not encrypted.
        var key256 = "0000000000000000000000000000000000000000000000000000000000000000";
        if (packer.PckStart(postcard, 32, key256) != Error.Ok
            || packer.AddFile(InPack + "/" + course + ".scn", scenePath) != Error.Ok
            || packer.AddFile(InPack + "/" + course + ".json", notePath) != Error.Ok
            || packer.Flush() != Error.Ok)
            throw new InvalidOperationException($"scenery bake: {course}: writing {postcard} failed");
        long postcardSize;
        using (var file = FileAccess.Open(postcard, FileAccess.ModeFlags.Read))
            postcardSize = (long)file.GetLength();

        GD.Print($"scenery bake: {course}: {nodes} nodes, {triangles} triangles, {quantised} meshes quantised and {plain} kept as built, " +
            $"{overrides.Count / 3} kit materials on nodes, {postcardSize / 1048576.0:0.0} MiB pack {Name(course, key)}.pck in {clock.ElapsedMilliseconds} ms (key {key})");
        // The source nodes are freed only after packing, saving and writing are all done.
        root.Free();
        return postcardSize;

        // Every node under the root, owned by it so it is packed, with its meshes copied.
        void Copy(Node node)
        {
            foreach (var child in node.GetChildren())
            {
                // Scripted nodes are left out.
                if (child.GetScript().VariantType != Variant.Type.Nil) { scripted++; continue; }
                child.Owner = root;
                nodes++;
                if (child is GeometryInstance3D geo) Overrides(geo);
                // Far patches go on the first layer.
                if (child is VisualInstance3D part && Graphics.IsFar(part.Name))
                    part.Layers = 1;
                if (child is MeshInstance3D { Mesh: { } mesh }) child.Set("mesh", Shape(mesh));
                if (child is MultiMeshInstance3D { Multimesh: { } multi, Multimesh.Mesh: { } one })
                    multi.Set("mesh", Shape(one));
                Copy(child);
            }
        }

        // The kit materials on a node, taken off it and noted by its path, the slot and the
        // variant.
        void Overrides(GeometryInstance3D shape)
        {
            void Take(Material? m, string slot, Action clear)
            {
                if (m is null || !kit.TryGetValue(m, out var variant)) return;
                // The path is taken while the material is still on the node. Clearing it
                // afterwards keeps the material out of the saved scene.
                overrides.AddRange([root.GetPathTo(shape).ToString(), slot, variant]);
                clear();
            }
            Take(shape.MaterialOverride, "override", () => shape.MaterialOverride = null);
            Take(shape.MaterialOverlay, "overlay", () => shape.MaterialOverlay = null);
            if (shape is MeshInstance3D surfaces)
                for (var i = 0; i < surfaces.GetSurfaceOverrideMaterialCount(); i++)
                    Take(surfaces.GetSurfaceOverrideMaterial(i), $"surface {i}", () => surfaces.SetSurfaceOverrideMaterial(i, null));
        }

        // A mesh copied once, compressed when it is small enough; a kit material's surface is
        // named for its variant instead of carrying it.
        Mesh Shape(Mesh mesh)
        {
            if (mesh is not ArrayMesh source) return mesh;
            if (made.TryGetValue(source, out var copy)) return copy;
            var box = source.GetAabb();
            // Compression happens only when the largest side of the mesh's bounds is within reach.
            // For example, with reach 4 a 3×1×2 box is compressed and a 5×1×1 box is kept as
            // built. A reach of 0 or less turns compression off.
            var quantises = quantiseReach > 0
                && Mathf.Max(box.Size.X, Mathf.Max(box.Size.Y, box.Size.Z)) <= quantiseReach;
            var target = new ArrayMesh { ResourceName = source.ResourceName, CustomAabb = source.CustomAabb };
            for (var i = 0; i < source.GetSurfaceCount(); i++)
            {
                using var arrays = source.SurfaceGetArrays(i);
                var indices = source.SurfaceGetArrayIndexLen(i);
                // Triangles are counted from indices when there are any, otherwise from vertices.
                // For example, 36 indices gives 12 triangles.
                triangles += (indices > 0 ? indices : source.SurfaceGetArrayLen(i)) / 3;
                target.AddSurfaceFromArrays(source.SurfaceGetPrimitiveType(i), arrays, null, null,
                    quantises ? Mesh.ArrayFormat.FlagCompressAttributes : 0);
                var at_ = target.GetSurfaceCount() - 1;
                // A kit material is never stored. The surface name "art:" plus the variant stands
                // in for it, and TakeKit reads it back.
                if (source.SurfaceGetMaterial(i) is { } material && kit.TryGetValue(material, out var variant))
                    target.SurfaceSetName(at_, Kit + variant);
                else
                {
                    target.SurfaceSetMaterial(at_, source.SurfaceGetMaterial(i));
                    // Other surfaces keep their own material and any name they already had.
                    if (source.SurfaceGetName(i) is { Length: > 0 } name) target.SurfaceSetName(at_, name);
                }
            }
            if (quantises) quantised++; else plain++;
            // Recorded after the copy, so every later use of the same source mesh gets this one
            // copy.
            made[source] = target;
            return target;
        }
    }

    /// <summary>
    /// Names every built-in resource by its class and the order it is met in, walking the
    /// nodes' stored properties, so a save is the same from build to build.
    /// </summary>
    private static void NameInOrder(Node root)
    {
        var next = 0;
        var named = new HashSet<ulong>();
        void Name(Variant v)
        {
            switch (v.VariantType)
            {
                case Variant.Type.Object when v.AsGodotObject() is Resource res
                    && (res.ResourcePath.Length == 0 || res.ResourcePath.Contains("::")):
                    if (!named.Add(res.GetInstanceId())) return;
                    // The counter is shared across classes. For example, the first three are
                    // Mesh_N0, StandardMaterial3D_N1, Mesh_N2, numbered in walk order.
                    res.ResourceSceneUniqueId = $"{res.GetClass()}_N{next++}";
                    Stored(res);
                    break;
                case Variant.Type.Array:
                    foreach (var item in v.AsGodotArray()) Name(item);
                    break;
                case Variant.Type.Dictionary:
                    foreach (var kv in v.AsGodotDictionary()) { Name(kv.Key); Name(kv.Value); }
                    break;
            }
        }
        // The stored properties, the ones a save writes.
        void Stored(GodotObject o)
        {
            // Only properties flagged for storage are walked, since those are the only ones a save
            // writes.
            foreach (var prop in o.GetPropertyList())
                if ((prop["usage"].AsInt64() & (long)PropertyUsageFlags.Storage) != 0)
                    Name(o.Get(prop["name"].AsStringName()));
        }
        void Walk(Node node)
        {
            Stored(node);
            foreach (var child in node.GetChildren()) Walk(child);
        }
        Walk(root);
    }

    /// <summary>
    /// Numbers the packed nodes' ids from one, in the pack's order.
    /// </summary>
    private static void NumberNodes(PackedScene scene)
    {
        var data = scene.Get("_bundled").AsGodotDictionary();
        // With no node id list in the bundle, there is nothing to renumber.
        if (!data.TryGetValue("node_ids", out var ids)) return;
        var numbered = new int[ids.AsInt32Array().Length];
        // Ids run from 1 to the node count, in pack order. For example, 3 nodes become 1, 2, 3.
        for (var i = 0; i < numbered.Length; i++) numbered[i] = i + 1;
        data["node_ids"] = numbered;
        scene.Set("_bundled", data);
    }

    /// <summary>
    /// Renames the made-up ids the saver wrote after <c>local://</c>, five lowercase letters and
    /// digits after the last underscore, to an <c>r</c> and four decimal digits counted from one.
    /// </summary>
    private static void RenameMadeUpIds(string path)
    {
        var text = System.IO.File.ReadAllBytes(ProjectSettings.GlobalizePath(path));
        var cut = "local://"u8;
        var replaced = 0;
        for (var at = text.AsSpan().IndexOf(cut); at >= 0;)
        {
            var id = at + cut.Length;
            // The id must end at a zero byte within 64 bytes of the prefix. Otherwise this
            // occurrence is left as it is.
            var end = Array.IndexOf(text, (byte)0, id, Math.Min(64, text.Length - id));
            var under = end < 0 ? -1 : Array.LastIndexOf(text, (byte)'_', end - 1, end - id);
            // Only ids with exactly five lowercase letters or digits after the last underscore are
            // rewritten.
            if (under > id && end - under - 1 == 5
                && !text.AsSpan(under + 1, 5).ContainsAnyExcept("abcdefghijklmnopqrstuvwxyz0123456789"u8))
            {
                var name = "r" + (++replaced).ToString().PadLeft(4, '0');
                // The new name overwrites the old one in place, so it must also be five bytes.
                // "r9999" is the last one that fits, and a 10000th id throws.
                if (name.Length != 5)
                    throw new InvalidOperationException("scenery bake: more made-up ids in " + path + " than four digits number");
                // The byte length is unchanged, so every other offset in the file stays where it
                // was.
                System.Text.Encoding.ASCII.GetBytes(name).CopyTo(text, under + 1);
            }
            // The search resumes after this prefix, so rewritten bytes are not scanned again.
            var found = text.AsSpan(id).IndexOf(cut);
            at = found < 0 ? -1 : id + found;
        }
        System.IO.File.WriteAllBytes(ProjectSettings.GlobalizePath(path), text);
    }
}
