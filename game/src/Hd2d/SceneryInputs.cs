/*
 * Checks whether the cached scenery's key covers every input the scenery code can reach. Problems
 * runs Check inside a catch. Check first finds the running build's folder through Built, then has
 * a Reach load each game assembly there as a Module and walk the IL outward from Roots. Walking
 * the IL collects source documents, path literals, stops met, forbidden names met and fields read.
 * Check then compares those sets with Files, Live, Stops, Forbidden and Settled, and uses
 * SetOutside to find fields the walk reads that unwalked methods write. Each finding becomes one
 * sorted line of the returned text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using Godot;
using TorsaTec.Art.Dressing;

namespace TorsaTec.Game.Hd2d;

/// <summary>
/// What the scenery is made of on disk. A debug build walks the game's
/// assemblies from the scenery's entry points, reading their IL and portable
/// PDBs, and checks that every source file it reaches and every content path
/// it names is in <see cref="Files"/>, the hashed list behind
/// <see cref="Code"/>. It also reports stops the walk never meets, forbidden
/// members it does meet, and fields the scenery reads that code outside it
/// writes (<see cref="Stops"/>, <see cref="Forbidden"/>, <see cref="Settled"/>).
/// The summary goes to the log; --scenery-inputs prints it in full.
/// </summary>
internal static class SceneryInputs
{
    internal const string GodotVersion = "4.7.2";

    /// <summary>The scenery code's hash, added to the scenery's keys by
    /// <see cref="AddTo"/>.</summary>
    internal const string Code = "f828d8e8bdbceef0";

    /// <summary>
    /// Finds the folder holding the exact assembly that is running now. It searches every copy of
    /// TorsaTec.Game.dll under the temporary build folder, at any depth, and returns the folder of
    /// the copy whose module version id matches this one. The walk that follows must read the same
    /// IL and PDBs this process loaded, not a copy left over from another build.
    /// </summary>
    private static string Built()
    {
        // The module version id is a GUID fresh for each compilation, so two builds of the same
        // source still differ here.
        Guid version = typeof(SceneryInputs).Module.ModuleVersionId;
        string bin = ProjectSettings.GlobalizePath("res://.godot/mono/temp/bin");
        // When the folder doesn't exist the loop has nothing to search, and the throw below is
        // reached.
        foreach (string dll in Directory.Exists(bin)
            ? Directory.GetFiles(bin, "TorsaTec.Game.dll", SearchOption.AllDirectories)
            : Array.Empty<string>())
        {
            using PEReader pe = new(File.OpenRead(dll));
            // Only the metadata is read here; method bodies are left alone, so each candidate
            // costs little.
            MetadataReader md = pe.GetMetadataReader();
            // The first copy that matches wins, and the reader is disposed on return by the using
            // declaration.
            if (md.GetGuid(md.GetModuleDefinition().Mvid) == version)
                return Path.GetDirectoryName(dll);
        }
        // Reached when no copy matches, for example when the folder is absent or holds only older
        // builds. Problems turns this into its "the check failed" text.
        throw new InvalidOperationException(
            "the game's assemblies as built aren't under " + bin);
    }

    /// <summary>Adds the scenery code's hash to a key, under the part
    /// "code".</summary>
    internal static SceneryKey AddTo(SceneryKey key)
    {
        // The hash is a constant of this class, so a key built through here changes only when Code
        // is edited. Editing a file in Files without updating Code leaves the key as it was. Check
        // prints this key in its log line so it can be compared by eye.
        return key.Part("code").Add(Code);
    }

    /// <summary>Walks the method set from the roots below and returns what
    /// it found unaccounted for, or null when everything is accounted for.
    /// Never throws.</summary>
    internal static string? Problems()
    {
        // Check assigns through the ref parameter only as its very last step. Until then this text
        // stands; if Check throws, the catch below replaces it with the failure.
        string? problems = "the check isn't in this build";
        // Any failure, including Built or the Reach constructor throwing, or a bad method body,
        // becomes text rather than an exception, so a caller can log it and carry on.
        try { Check(ref problems); }
        catch (Exception e) { problems = $"the check failed: {e}"; }
        // Null means the check ran and found nothing; any other value is either a failure message
        // or newline-separated findings.
        return problems;
    }

    /// <summary>
    /// Order matters. The walk must finish before Documents, Paths, StopsMet, ForbiddenMet,
    /// FieldsReadNames and SetOutside are read, because each of them is filled or cached by Run.
    /// </summary>
    private static void Check(ref string? problems)
    {
        // The Reach constructor throws when no assembly in the folder has a PDB beside it, since
        // without one no source documents can be found.
        Reach reach = new(Built());
        // Root throws for an unknown type or method name, so an entry in Roots that has gone stale
        // fails the whole check instead of being skipped.
        foreach ((string type, string method) in Roots) reach.Root(type, method);
        // Run drains the work queue; each visited method can add more methods, so the queue
        // empties only once the reachable set is closed.
        reach.Run();
        string repo = Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), ".."));
        // Strips the trailing hash from each entry. For example "game/src/Autotile.cs" followed by
        // a space and its hash becomes "game/src/Autotile.cs". The entries contain no spaces
        // before the hash, so the last space is the split point.
        HashSet<string> hashed = Files.Select(f => f[..f.LastIndexOf(' ')]).ToHashSet(StringComparer.Ordinal);
        // A sorted set keeps the report stable from run to run and drops duplicate findings.
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        var reached = new HashSet<string>(StringComparer.Ordinal);

        // Documents are the source paths the PDBs record for reached methods, compared
        // case-insensitively.
        foreach (string document in reach.Documents)
        {
            // Backslashes become forward slashes so the path compares equal to the entries in
            // Files on every platform.
            string relative = Path.GetRelativePath(repo, document).Replace('\\', '/');
            // Skips documents outside the repository. A relative path starting with ../ is outside
            // it, and so is one that comes back rooted, which happens on another drive. It also
            // skips documents absent from disk and anything under obj or .godot, since those hold
            // sources the build generates rather than files kept in the repository.
            if (relative.StartsWith("../") || Path.IsPathRooted(relative) || !File.Exists(document)
                || relative.Contains("/obj/") || relative.Contains("/.godot/")) continue;
            // Only documents that pass the filter count as reached, both for the log and for the
            // list of hashed code files that are not reached.
            reached.Add(relative);
            // The trail names the chain of methods that first led to this document, so the finding
            // says why the file matters.
            if (!hashed.Contains(relative)) missing.Add($"code {relative} (by {reach.Trail(document)})");
        }

        // Paths holds every string literal in reached methods that looks like a path.
        foreach (string named in reach.Paths)
        {
            string? path = named.StartsWith("res://") ? named
                : new[] { "res://content/" + named, "res://content/pokemon/" + named }
                    .FirstOrDefault(p => Path.Exists(Path.Combine(repo, "game", p["res://".Length..])));
            if (path == null || Live.Any(l => l.StartsWith('=') ? path == l[1..] : path.StartsWith(l))) continue;
            string file = "game/" + path["res://".Length..];
            // A path ending in '/' or having no extension is taken as a folder; anything else is a
            // single file.
            if (!(path.EndsWith('/') || Path.GetExtension(path).Length == 0))
            {
                // A single file only needs its own entry in Files; continue skips the folder
                // branch below.
                if (!hashed.Contains(file)) missing.Add($"file {path} (by {reach.PathTrail(named)})");
                continue;
            }
            // Path.Combine accepts the forward slashes in file, so the same string serves as a
            // disk path.
            string folder = Path.Combine(repo, file);
            // A folder the code names but which is absent can't be listed, so it is reported
            // rather than passing with no files to check.
            if (!Directory.Exists(folder))
            {
                missing.Add($"folder {path} (not there to list; by {reach.PathTrail(named)})");
                continue;
            }
            // Every file under the folder, at any depth, must be hashed, apart from .import, .uid
            // and .md files, which the loop does not check.
            foreach (string inside in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".import") && !f.EndsWith(".uid") && !f.EndsWith(".md")))
            {
                // Each file found is checked in the same repository-relative, forward-slash form
                // as Files.
                string relative = Path.GetRelativePath(repo, inside).Replace('\\', '/');
                if (!hashed.Contains(relative))
                    missing.Add($"file {relative} (its folder is named by {reach.PathTrail(named)})");
            }
        }

        // Add records a stop only when the walk actually reaches one of its methods or types. An
        // entry that never appears most likely names something that no longer exists or is no
        // longer called, so the stop has lost its effect.
        foreach (string stop in Stops.Where(s => !reach.StopsMet.Contains(s)))
            missing.Add("stop " + stop + ": the code never comes to it (renamed or gone?)");
        // ForbiddenMet holds only the first trail found for each forbidden name; the walk never
        // goes past one, so its callees are not explored.
        foreach ((string what, string by) in reach.ForbiddenMet)
            missing.Add($"forbidden {what}: the scenery would differ by it (by {by})");
        // Names accepts any entry starting with Godot. as it stands, so only the game's own
        // forbidden entries are checked for existence.
        foreach (string forbidden in Forbidden.Where(f => !reach.Names(f)))
            missing.Add("forbidden " + forbidden + ": no such method or type (renamed or gone?)");

        // A Settled entry can cover one field or a whole type. The field's name after its last dot
        // is removed to get its type. For "TorsaTec.Game.Hd2d.Hd2dTerrain.Theme" that gives
        // "TorsaTec.Game.Hd2d.Hd2dTerrain", which an entry for the type as a whole would match.
        var settled = new HashSet<string>(Settled, StringComparer.Ordinal);
        // SetOutside already leaves out each type's own constructors, readonly and constant
        // fields, and compiler-made types; what remains needs a Settled entry.
        foreach ((string field, string writer) in reach.SetOutside())
            if (!settled.Contains(field) && !settled.Contains(field[..field.LastIndexOf('.')]))
                missing.Add($"field {field} (set by {writer})");
        // Flags Settled entries that match no read field, either exactly or as a type prefix
        // followed by a dot, so entries for renamed or removed fields don't linger.
        foreach (string entry in Settled.Where(f => !reach.FieldsReadNames.Contains(f)
            && !reach.FieldsReadNames.Any(r => r.StartsWith(f + "."))))
            missing.Add("settled " + entry + ": the code never reads it (renamed or gone?)");

        // Hashed code files that no reached document matches. They go only into the log, never
        // into the findings, because hashing more than the scenery reaches makes keys change more
        // often but misses nothing.
        List<string> unreached = hashed
            .Where(f => f.EndsWith(".cs") && !reached.Contains(f))
            .Order(StringComparer.Ordinal)
            .ToList();
        // Always logged, whether or not anything is missing, with counts and the key AddTo builds
        // from an empty SceneryKey.
        GD.Print($"scenery inputs: the scenery's code reaches {reach.Methods} methods in {reached.Count} files and names {reach.Paths.Count} paths; {Files.Length} files hashed ({unreached.Count} of their code files not reached), {missing.Count} missing; "
            + $"this build's packs are {AddTo(new SceneryKey())} (scenery code {Code})");
        // The full listing appears only when the game is started with this user argument, given
        // after the engine's user-argument separator.
        if (OS.GetCmdlineUserArgs().Contains("--scenery-inputs"))
        {
            foreach (string file in reached.Order(StringComparer.Ordinal)) GD.Print("  reaches " + file);
            foreach (string path in reach.Paths.Order(StringComparer.Ordinal)) GD.Print("  names " + path);
            foreach (string file in unreached) GD.Print("  hashed, not reached " + file);
        }
        // Null when every check passed; otherwise the sorted findings, one per line.
        problems = missing.Count == 0 ? null : string.Join("\n", missing);
    }

    // The scenery's entry points; a name covers every overload.
    private static readonly (string Type, string Method)[] Roots =
    {
        ("TorsaTec.Game.Hd2d.Hd2dTerrain", "Build"),
        ("TorsaTec.Game.Hd2d.Hd2dTerrain", "BakeKey"),
        ("TorsaTec.Game.Hd2d.Hd2dTerrain", "BuildOnBaked"),
        ("TorsaTec.Game.Hd2d.Hd2dTerrain", "TakeForBake"),
        ("TorsaTec.Game.Hd2d.BakedScenery", "Save"),
        ("TorsaTec.Game.Hd2d.BakedScenery", "Load"),
        ("TorsaTec.Game.TrackGeometry", ".ctor"),
        ("TorsaTec.Game.TrackTheme", "Load"),
        ("TorsaTec.Game.Hd2d.Hd2dCurve", "Build"),
        ("TorsaTec.Game.Hd2d.Hd2dSight", "Prepare"),
    };

    /// <summary>The hashed files, relative to the repository, each followed
    /// by a space and its hash, sorted by ordinal.</summary>
    internal static readonly string[] Files =
    {
        @"003_TorsaTecArt/src/Color/Rgba.cs b309bb55d81908fd",
        @"003_TorsaTecArt/src/Dressing/CourseDress.cs 1744ba3f886542d2",
        @"003_TorsaTecArt/src/Dressing/CourseGround.cs c879c629b4c38ce7",
        @"003_TorsaTecArt/src/Dressing/Dressed.cs c497603e65ad9c08",
        @"003_TorsaTecArt/src/Dressing/FarCountry.cs 1145c89450dca832",
        @"003_TorsaTecArt/src/Dressing/FarLand.cs f6a02a97a30b793e",
        @"003_TorsaTecArt/src/Dressing/FarRelief.cs 22f31cc3081fdedb",
        @"003_TorsaTecArt/src/Dressing/FarTrees.cs e01d40a7dd0e67bd",
        @"003_TorsaTecArt/src/Dressing/Group.cs 7f4584685e0ce5a8",
        @"003_TorsaTecArt/src/Dressing/GroupSpec.cs 6947fb0b768b1bc9",
        @"003_TorsaTecArt/src/Dressing/Hoenn.cs c43397b63bcfe7d9",
        @"003_TorsaTecArt/src/Dressing/Johto.cs 992adf5683dfb60c",
        @"003_TorsaTecArt/src/Dressing/Lamp.cs 93e1234257bdf2ce",
        @"003_TorsaTecArt/src/Dressing/Landform.cs cd2e7ae20512fd54",
        @"003_TorsaTecArt/src/Dressing/LookShapes.cs 97c6a0e265303481",
        @"003_TorsaTecArt/src/Dressing/Looks.cs fd428f5f719b5aeb",
        @"003_TorsaTecArt/src/Dressing/Meadow.cs 88a5ca14f2831c83",
        @"003_TorsaTecArt/src/Dressing/MeadowStyle.cs 3de05daa8c529e0b",
        @"003_TorsaTecArt/src/Dressing/Pin.cs c303239582b8e18a",
        @"003_TorsaTecArt/src/Dressing/PinSpec.cs 0dbbd61091fde7f9",
        @"003_TorsaTecArt/src/Dressing/SceneryKey.cs ed8948515dd45e5a",
        @"003_TorsaTecArt/src/Dressing/SceneryManifest.cs 4e22e48b0a18eb47",
        @"003_TorsaTecArt/src/Dressing/Sinnoh.cs 6c02badee09580d8",
        @"003_TorsaTecArt/src/Dressing/Stream.cs 164b0783b5c04ef7",
        @"003_TorsaTecArt/src/Fields/Fields.cs c1b7fa1c7d94f436",
        @"003_TorsaTecArt/src/Fields/Noise3.cs 66fcb33b52839424",
        @"003_TorsaTecArt/src/Geometry/ArtMesh.cs b96a3a86f7b203ce",
        @"003_TorsaTecArt/src/Geometry/Geometry.cs 0a7a8c876bb3bd13",
        @"003_TorsaTecArt/src/Imaging/Pixmap.cs a6a3bae685ab33e2",
        @"003_TorsaTecArt/src/Kit/Awning.cs 9aa628f6191c1de3",
        @"003_TorsaTecArt/src/Kit/BuildingRecipe.cs 7348c7ec34e88b19",
        @"003_TorsaTecArt/src/Kit/Canopy.cs d317fc1e50de1200",
        @"003_TorsaTecArt/src/Kit/Chimney.cs 44d3baec856c008c",
        @"003_TorsaTecArt/src/Kit/FinishGates.cs b8406f5f0b7e5827",
        @"003_TorsaTecArt/src/Kit/FrontDoor.cs 81f8d80b5d15eea2",
        @"003_TorsaTecArt/src/Kit/FrontStrip.cs cc7143231732d1c2",
        @"003_TorsaTecArt/src/Kit/GableCross.cs 8602841801801a92",
        @"003_TorsaTecArt/src/Kit/GlassBand.cs 8269d251ae92033e",
        @"003_TorsaTecArt/src/Kit/GymFront.cs 060711f166c5cc5c",
        @"003_TorsaTecArt/src/Kit/Hood.cs 060178637b746ef6",
        @"003_TorsaTecArt/src/Kit/HouseDesign.cs 4fb3f9f14b3652c8",
        @"003_TorsaTecArt/src/Kit/JohtoRecipes.cs 62f616ff50536b6a",
        @"003_TorsaTecArt/src/Kit/KantoParts.cs 02a7286d52508291",
        @"003_TorsaTecArt/src/Kit/KantoRecipes.cs 162453a0fd96c6a5",
        @"003_TorsaTecArt/src/Kit/Kit.cs e5c11ea3ddb44efa",
        @"003_TorsaTecArt/src/Kit/Kits.cs 30e8f685ae8cc14e",
        @"003_TorsaTecArt/src/Kit/OpeningParts.cs c012771d455aad64",
        @"003_TorsaTecArt/src/Kit/Outdoor.cs 872e5864915da4c9",
        @"003_TorsaTecArt/src/Kit/Part.cs 5b5548293314d323",
        @"003_TorsaTecArt/src/Kit/Parts.cs 06f8ea39900c66dc",
        @"003_TorsaTecArt/src/Kit/PavilionRoofs.cs cd1007c294657570",
        @"003_TorsaTecArt/src/Kit/RoofVent.cs 6ca7a75bcacf7d56",
        @"003_TorsaTecArt/src/Kit/Roofs.cs a14cc64d9bf37512",
        @"003_TorsaTecArt/src/Kit/Signboard.cs d74e801690e8b528",
        @"003_TorsaTecArt/src/Kit/SinnohRecipes.cs 9e66e7baf20990d8",
        @"003_TorsaTecArt/src/Kit/Site.cs 5da99f4d9f6c42f0",
        @"003_TorsaTecArt/src/Kit/Towers.cs 966d9381513ebe50",
        @"003_TorsaTecArt/src/Kit/VariantParts.cs 5977f7c13dbfe8fc",
        @"003_TorsaTecArt/src/Kit/WindowsAndGable.cs e1d48a1671615d1f",
        @"003_TorsaTecArt/src/Materials/ArtMaterial.cs fe12380452d95bd9",
        @"003_TorsaTecArt/src/Materials/KitMaterials.cs f4320a3e163dafee",
        @"003_TorsaTecArt/src/Materials/KitTextures.cs f35b6f28a7fc2303",
        @"003_TorsaTecArt/src/Materials/Palettes.cs ad3873225d2bd317",
        @"003_TorsaTecArt/src/OpenGround.cs 5629f13fc1654d67",
        @"003_TorsaTecArt/src/People/Figure.cs 6564ec4f9be018a6",
        @"003_TorsaTecArt/src/People/Models.cs 9e3bbd0c4d7783aa",
        @"003_TorsaTecArt/src/People/PeopleBook.cs d323810fed0e5eaf",
        @"003_TorsaTecArt/src/People/PeoplePainter.cs 638ec4fc18bc0132",
        @"003_TorsaTecArt/src/People/Person.cs 5b5ceb3ea9a43845",
        @"003_TorsaTecArt/src/People/PersonMood.cs 65cbfb84031c0a4d",
        @"003_TorsaTecArt/src/Props/Banking.cs ce67ba60f8164e17",
        @"003_TorsaTecArt/src/Props/Buildings.cs 4b83a0e874f5657c",
        @"003_TorsaTecArt/src/Props/Bushes.cs b25ede21b3691790",
        @"003_TorsaTecArt/src/Props/Crystals.cs d2382ac9bbc8f060",
        @"003_TorsaTecArt/src/Props/Decor.cs 441450f9dac40bdf",
        @"003_TorsaTecArt/src/Props/Furniture.cs 6ccb1300a728a49e",
        @"003_TorsaTecArt/src/Props/Lanterns.cs 1569861681ea2c48",
        @"003_TorsaTecArt/src/Props/Plants.cs c88dd9c760d5affe",
        @"003_TorsaTecArt/src/Props/Rocks.cs 02d2b5944969c2c9",
        @"003_TorsaTecArt/src/Props/Statues.cs b685008e4278a0e0",
        @"003_TorsaTecArt/src/Props/Structures.cs a5e71f5d45734687",
        @"003_TorsaTecArt/src/Props/Treehouses.cs 0b51c21a6a9a509d",
        @"003_TorsaTecArt/src/Props/Trees.cs 785290e5274b1828",
        @"003_TorsaTecArt/src/Props/Wilds.cs 1fb78f56f7d4971d",
        @"003_TorsaTecArt/src/Rng.cs 2482b86b1f175f2e",
        @"003_TorsaTecArt/src/Textures/BuildingTextures.cs 92d5c8bf18ca3a9e",
        @"003_TorsaTecArt/src/Textures/EffectTextures.cs 94ef90426077724a",
        @"003_TorsaTecArt/src/Textures/PavingTextures.cs bdce2020e5d62f4e",
        @"003_TorsaTecArt/src/Textures/PlantTextures.cs 2bd7c4d064e83e45",
        @"003_TorsaTecArt/src/Textures/SurfaceTextures.cs 61feac40917bef49",
        @"003_TorsaTecArt/src/Textures/ToneMap.cs aca58bae96ba34d2",
        @"005_TorsaTecSim/src/Course.cs 1345b6f629beb3e3",
        @"005_TorsaTecSim/src/ReleaseInfo.cs 76cf7fe6e6e0ef58",
        @"005_TorsaTecSim/src/Segment.cs b3eb4b7f1155644b",
        @"005_TorsaTecSim/src/Species.cs 79f85d2d16e0f374",
        @"game/content/fonts/DotGothic16-Regular.ttf 3ad9af88726d42b4",
        @"game/content/tiles/dtef/AmpPlains.png f95b0c7318eb304f",
        @"game/content/tiles/dtef/BrineCave.png 9269d34f59df067d",
        @"game/content/tiles/dtef/BuriedRelic1.png e3972eca739b9d82",
        @"game/content/tiles/dtef/BuriedRelic2.png 5d294892f5294b29",
        @"game/content/tiles/dtef/CopperQuarryFloor.png 329f85bd6cd7d6f3",
        @"game/content/tiles/dtef/CraggyCoast.png 3956c01b1d5d777c",
        @"game/content/tiles/dtef/CrystalCave1.png e2536f3a85571494",
        @"game/content/tiles/dtef/CrystalCave2.png 8eeff12dbd58b1b9",
        @"game/content/tiles/dtef/DarkCrater.png 6e577e48a9f9b769",
        @"game/content/tiles/dtef/DarkHill1.png 26857705b215158a",
        @"game/content/tiles/dtef/DarkHill2.png 71c7f8ecdb19f241",
        @"game/content/tiles/dtef/DarkWasteland.png 779374221b59d007",
        @"game/content/tiles/dtef/DarknightRelic.png e5a842cf80af1a35",
        @"game/content/tiles/dtef/DeepBoulderQuarry.png dea7779928ad1f92",
        @"game/content/tiles/dtef/DeepDarkCrater.png 0d7c42237990866d",
        @"game/content/tiles/dtef/DeepDuskForest1.png 12549c00ce4b8059",
        @"game/content/tiles/dtef/DeepDuskForest2.png 4ebf286cae8f22a9",
        @"game/content/tiles/dtef/DeepSealedRuin.png c1d6eb8ac4727b6e",
        @"game/content/tiles/dtef/DuskForest1.png 0584b58780448f34",
        @"game/content/tiles/dtef/DuskForest2.png f0fd1151c2f8829d",
        @"game/content/tiles/dtef/ElectricMaze.png 75ffe5950305a713",
        @"game/content/tiles/dtef/FarAmpPlains.png e7a5c54bbc30f42a",
        @"game/content/tiles/dtef/ForestPath.png cab33871b677a4e7",
        @"game/content/tiles/dtef/GoldenChamber.png 217780538f29b81a",
        @"game/content/tiles/dtef/GrassMaze.png 9a3ca465a1ef5162",
        @"game/content/tiles/dtef/IceAegisCave.png c2866139e52e4648",
        @"game/content/tiles/dtef/IceMaze.png 6c693973b305e23e",
        @"game/content/tiles/dtef/IcicleForest.png 6b887ccefc6de558",
        @"game/content/tiles/dtef/LapisCave.png 687624dcc0a4a440",
        @"game/content/tiles/dtef/LushPrairie.png 4e98a88fd0ae3659",
        @"game/content/tiles/dtef/MagmaCavern2.png cc19109ce861d0fd",
        @"game/content/tiles/dtef/MagmaCavern3.png 5644c6d3597d0217",
        @"game/content/tiles/dtef/MeteorCave.png 67bfc80a8806b72a",
        @"game/content/tiles/dtef/MiracleSea.png f9a2a89747d9b18d",
        @"game/content/tiles/dtef/MoonlitCourtyard.png cd65abb16a0675c3",
        @"game/content/tiles/dtef/MtBlaze.png 6f1b7e1833684dcb",
        @"game/content/tiles/dtef/MtBristle.png 5c42152e0977a7f2",
        @"game/content/tiles/dtef/MtFaraway2.png 2a9687b1e0fd7d87",
        @"game/content/tiles/dtef/MtFreeze.png 2746a29479d8d459",
        @"game/content/tiles/dtef/MtHorn.png 9267164183228ed4",
        @"game/content/tiles/dtef/MtSteel1.png 65f4751e13c6e1c7",
        @"game/content/tiles/dtef/MtSteel2.png b8215215e5d6dea8",
        @"game/content/tiles/dtef/MtThunder.png 79be22f175955cc2",
        @"game/content/tiles/dtef/MtTravail.png 75b99bfb18108bac",
        @"game/content/tiles/dtef/MurkyForest.png b5c6c9fda63716c5",
        @"game/content/tiles/dtef/MysteryJungle1.png 3c59bdc42e959adf",
        @"game/content/tiles/dtef/MysteryJungle2.png 8fa9e971e42cd890",
        @"game/content/tiles/dtef/NorthernDesert1.png adaaf0d8c7864297",
        @"game/content/tiles/dtef/NorthernDesert1OwnWall.png d17125bb9daa2c07",
        @"game/content/tiles/dtef/NorthernDesert2.png e0b52c5fa0b274c9",
        @"game/content/tiles/dtef/NorthwindField.png 1f9fcc04bf585162",
        @"game/content/tiles/dtef/PlainTiles.png b7b99e6da9373ea9",
        @"game/content/tiles/dtef/PoisonMaze.png 3142f522c094db5e",
        @"game/content/tiles/dtef/PurityForest4.png a1e12b573034f851",
        @"game/content/tiles/dtef/RockMaze.png 79012900bd228229",
        @"game/content/tiles/dtef/RockPathRB.png 0d57dfc3871c2ef6",
        @"game/content/tiles/dtef/RockPathTDS.png 3fb71747069bd6a4",
        @"game/content/tiles/dtef/SealedRuin.png d117677f58624417",
        @"game/content/tiles/dtef/SidePath.png 6a1011eb14a37dae",
        @"game/content/tiles/dtef/SkyPeak4thPass.png 33451a6721a9ab4b",
        @"game/content/tiles/dtef/SkyTower.png bff0edf45eeea9f3",
        @"game/content/tiles/dtef/SnowPath.png 8d78a21c3707942f",
        @"game/content/tiles/dtef/SouthernJungle.png 29a3bcd17306cc81",
        @"game/content/tiles/dtef/SteamCave.png c08a3e0c393ada9d",
        @"game/content/tiles/dtef/StormySea1.png e876deb732ffe8d6",
        @"game/content/tiles/dtef/StormySea2.png ad3d6920e206b772",
        @"game/content/tiles/dtef/SurroundedSea.png 0f1896e04c8648d3",
        @"game/content/tiles/dtef/TallGrass.png 5e863a196481be6b",
        @"game/content/tiles/dtef/TallGrassDark.png 846633cac183406e",
        @"game/content/tiles/dtef/TallGrassWhite.png 7883476ef395f4c7",
        @"game/content/tiles/dtef/TemporalTower.png 0d20f9e9dbaef2eb",
        @"game/content/tiles/dtef/TheNightmare.png ce95a965f5a5ce6d",
        @"game/content/tiles/dtef/ThunderwaveCave.png f9ced19d4af34aeb",
        @"game/content/tiles/dtef/TinyMeadow.png 9db7377e4bb1cee9",
        @"game/content/tiles/dtef/TinyWoods.png 72725ae6d9a42d5c",
        @"game/content/tiles/dtef/TreeshroudForest1.png 4c49106215bf2da5",
        @"game/content/tiles/dtef/TreeshroudForest2.png 8011b9de91ec6303",
        @"game/content/tiles/dtef/VastIceMountain.png 96bb894e3b650375",
        @"game/content/tiles/dtef/VastIceMountainPeak.png 2594720c5e2dbad6",
        @"game/content/tiles/dtef/WaterMaze.png 27636d69b7b8d5ba",
        @"game/content/tiles/dtef/WaterfallCave.png 40b6d5f5415284d3",
        @"game/content/tiles/dtef/WaterfallPond.png 1c71f89042cf8bfe",
        @"game/content/tiles/dtef/WaywardWetlands1Wall.png 23869637a9fb4770",
        @"game/content/tiles/dtef/WesternCave1.png d6d7681ccd6885f9",
        @"game/content/tiles/dtef/WesternCave2.png 27e0301b2a7dc612",
        @"game/content/tiles/dtef/variants/AmpPlains.1.png 7f711860aff17a2c",
        @"game/content/tiles/dtef/variants/AmpPlains.2.png efb7cbd88b050d10",
        @"game/content/tiles/dtef/variants/BrineCave.1.png d626394e795a5054",
        @"game/content/tiles/dtef/variants/BrineCave.2.png 392852ebeb3dd33d",
        @"game/content/tiles/dtef/variants/BuriedRelic1.1.png f61ad42b06023d2b",
        @"game/content/tiles/dtef/variants/BuriedRelic1.2.png 59d0f6219d6d5ea3",
        @"game/content/tiles/dtef/variants/BuriedRelic2.1.png b9ad813e10ec43e5",
        @"game/content/tiles/dtef/variants/BuriedRelic2.2.png 9b4d2bd61761051f",
        @"game/content/tiles/dtef/variants/CopperQuarryFloor.1.png ca27afcf87c58a21",
        @"game/content/tiles/dtef/variants/CopperQuarryFloor.2.png 4c26568897a1f538",
        @"game/content/tiles/dtef/variants/CraggyCoast.1.png d8917f7422b61198",
        @"game/content/tiles/dtef/variants/CraggyCoast.2.png 1d4bb994ff8bf5b0",
        @"game/content/tiles/dtef/variants/CrystalCave1.1.png d8e5709225da3a24",
        @"game/content/tiles/dtef/variants/CrystalCave1.2.png b386a32bafc255d1",
        @"game/content/tiles/dtef/variants/CrystalCave2.1.png 6700b0eab7b11400",
        @"game/content/tiles/dtef/variants/CrystalCave2.2.png 1accc5dfa150a833",
        @"game/content/tiles/dtef/variants/DarkCrater.1.png ec3a63ef663e1171",
        @"game/content/tiles/dtef/variants/DarkCrater.2.png 7fc79929ab3f5fb0",
        @"game/content/tiles/dtef/variants/DarkHill1.1.png 48ced3081775d877",
        @"game/content/tiles/dtef/variants/DarkHill1.2.png 47a39f042f0e8bb0",
        @"game/content/tiles/dtef/variants/DarkHill2.1.png 2af10c5ce08f01a3",
        @"game/content/tiles/dtef/variants/DarkHill2.2.png 10abb93ae2705d75",
        @"game/content/tiles/dtef/variants/DarkWasteland.1.png c14c45f27fd7ef2e",
        @"game/content/tiles/dtef/variants/DarkWasteland.2.png 5114f7e72f8ed057",
        @"game/content/tiles/dtef/variants/DarknightRelic.1.png 737e251b5c82b2b8",
        @"game/content/tiles/dtef/variants/DarknightRelic.2.png f97c15869c9f5407",
        @"game/content/tiles/dtef/variants/DeepBoulderQuarry.1.png a52dfe307e57fbda",
        @"game/content/tiles/dtef/variants/DeepBoulderQuarry.2.png 3cf6e42ce3743f5c",
        @"game/content/tiles/dtef/variants/DeepDarkCrater.1.png 3f4a996bb14d44e0",
        @"game/content/tiles/dtef/variants/DeepDarkCrater.2.png 92f5abeb5851f7d8",
        @"game/content/tiles/dtef/variants/DeepDuskForest1.1.png 73741a11dcda329f",
        @"game/content/tiles/dtef/variants/DeepDuskForest1.2.png a957dea1d302e3f3",
        @"game/content/tiles/dtef/variants/DeepDuskForest2.1.png 2d910d399a6abc2d",
        @"game/content/tiles/dtef/variants/DeepDuskForest2.2.png 45cabddf2ab53bbe",
        @"game/content/tiles/dtef/variants/DeepSealedRuin.1.png 87da0607770c23be",
        @"game/content/tiles/dtef/variants/DeepSealedRuin.2.png ecf7feb161583558",
        @"game/content/tiles/dtef/variants/DuskForest1.1.png 0925272b06bd9d97",
        @"game/content/tiles/dtef/variants/DuskForest1.2.png 36db6b29b2ddc1f6",
        @"game/content/tiles/dtef/variants/DuskForest2.1.png 762570bedc5cca31",
        @"game/content/tiles/dtef/variants/DuskForest2.2.png 731cb40bf949da5b",
        @"game/content/tiles/dtef/variants/ElectricMaze.1.png 44642a3d794693b8",
        @"game/content/tiles/dtef/variants/ElectricMaze.2.png c3c75d6d251768c0",
        @"game/content/tiles/dtef/variants/FarAmpPlains.1.png 65844b474ede47bc",
        @"game/content/tiles/dtef/variants/FarAmpPlains.2.png 72d863b624a00f4c",
        @"game/content/tiles/dtef/variants/ForestPath.1.png 91805803d6905b6b",
        @"game/content/tiles/dtef/variants/ForestPath.2.png 45fbcbc34a149f85",
        @"game/content/tiles/dtef/variants/GoldenChamber.1.png 171abbca4d3b9e8d",
        @"game/content/tiles/dtef/variants/GoldenChamber.2.png cd60e0036327a4f4",
        @"game/content/tiles/dtef/variants/GrassMaze.1.png ab2ab2682ec4df96",
        @"game/content/tiles/dtef/variants/GrassMaze.2.png 349d2da684cfa127",
        @"game/content/tiles/dtef/variants/IceAegisCave.1.png ebb6300ec95404fc",
        @"game/content/tiles/dtef/variants/IceAegisCave.2.png 689a1da939a9654d",
        @"game/content/tiles/dtef/variants/IceMaze.1.png 1bab80888324c16b",
        @"game/content/tiles/dtef/variants/IceMaze.2.png c32c00a8d7ca2c95",
        @"game/content/tiles/dtef/variants/IcicleForest.1.png b4655db243296c80",
        @"game/content/tiles/dtef/variants/IcicleForest.2.png 57db069b95649c02",
        @"game/content/tiles/dtef/variants/LapisCave.1.png ddaf7931796c0e1d",
        @"game/content/tiles/dtef/variants/LapisCave.2.png 7c40b5399956a8ea",
        @"game/content/tiles/dtef/variants/LushPrairie.1.png 0f53c22c151bd9d3",
        @"game/content/tiles/dtef/variants/LushPrairie.2.png 46273413ec039267",
        @"game/content/tiles/dtef/variants/MagmaCavern2.1.png a0e16804c8ae9f6d",
        @"game/content/tiles/dtef/variants/MagmaCavern2.2.png 71310f5c52d5f064",
        @"game/content/tiles/dtef/variants/MagmaCavern3.1.png 471d7aef128ca9de",
        @"game/content/tiles/dtef/variants/MagmaCavern3.2.png 237fca79dcfc343d",
        @"game/content/tiles/dtef/variants/MeteorCave.1.png 417110f8e4d01c34",
        @"game/content/tiles/dtef/variants/MeteorCave.2.png e2a564673e916b30",
        @"game/content/tiles/dtef/variants/MiracleSea.1.png 6c279debe2b12113",
        @"game/content/tiles/dtef/variants/MiracleSea.2.png 0b3eee6ce9d256e9",
        @"game/content/tiles/dtef/variants/MoonlitCourtyard.1.png 67159f740af0cc9b",
        @"game/content/tiles/dtef/variants/MoonlitCourtyard.2.png 7873601c060ef7af",
        @"game/content/tiles/dtef/variants/MtBlaze.1.png 05fa62fdc67ecba9",
        @"game/content/tiles/dtef/variants/MtBlaze.2.png b5cf8de8afd45d4d",
        @"game/content/tiles/dtef/variants/MtBristle.1.png e3aef6cec785205d",
        @"game/content/tiles/dtef/variants/MtBristle.2.png ee95e7332bdf7775",
        @"game/content/tiles/dtef/variants/MtFaraway2.1.png 7ba51f226729b390",
        @"game/content/tiles/dtef/variants/MtFaraway2.2.png 85e30ab8b1cd8cbb",
        @"game/content/tiles/dtef/variants/MtFreeze.1.png 52f5d896942e36cd",
        @"game/content/tiles/dtef/variants/MtFreeze.2.png d252b67793ca800c",
        @"game/content/tiles/dtef/variants/MtHorn.1.png 659ac0742a9c494a",
        @"game/content/tiles/dtef/variants/MtHorn.2.png edfe18ff52283dfe",
        @"game/content/tiles/dtef/variants/MtSteel1.1.png 7c876a2314d971f4",
        @"game/content/tiles/dtef/variants/MtSteel1.2.png 7a47563886dacfc0",
        @"game/content/tiles/dtef/variants/MtSteel2.1.png 355e0ba4313b95a3",
        @"game/content/tiles/dtef/variants/MtSteel2.2.png 327d9aa3b27a450e",
        @"game/content/tiles/dtef/variants/MtThunder.1.png 2ab1c6a0d298a095",
        @"game/content/tiles/dtef/variants/MtThunder.2.png f3a65715e2d544a2",
        @"game/content/tiles/dtef/variants/MtTravail.1.png cd28bbf2de8c392d",
        @"game/content/tiles/dtef/variants/MtTravail.2.png 82aea286334cd757",
        @"game/content/tiles/dtef/variants/MurkyForest.1.png 9376592d9790582f",
        @"game/content/tiles/dtef/variants/MurkyForest.2.png 7f0f451ac7154e3a",
        @"game/content/tiles/dtef/variants/MysteryJungle1.1.png 37991340ef97bd41",
        @"game/content/tiles/dtef/variants/MysteryJungle1.2.png 31a90fd2dc857240",
        @"game/content/tiles/dtef/variants/MysteryJungle2.1.png 7551f04abfe54904",
        @"game/content/tiles/dtef/variants/MysteryJungle2.2.png 7b98374d98a32c77",
        @"game/content/tiles/dtef/variants/NorthernDesert1.1.png 0047b20c553ee733",
        @"game/content/tiles/dtef/variants/NorthernDesert1.2.png ce812f0623c9d7e4",
        @"game/content/tiles/dtef/variants/NorthernDesert1OwnWall.1.png d1ba5d86227d2205",
        @"game/content/tiles/dtef/variants/NorthernDesert1OwnWall.2.png c64c411a65ce4a13",
        @"game/content/tiles/dtef/variants/NorthernDesert2.1.png 70c11d8e8f8a29c9",
        @"game/content/tiles/dtef/variants/NorthernDesert2.2.png 92b4ca5fd7be008f",
        @"game/content/tiles/dtef/variants/NorthwindField.1.png 76622da98117cd67",
        @"game/content/tiles/dtef/variants/NorthwindField.2.png 55a9c971dad0ec88",
        @"game/content/tiles/dtef/variants/PoisonMaze.1.png dd36839317c6f8ca",
        @"game/content/tiles/dtef/variants/PoisonMaze.2.png 3f5dd64eb333cde0",
        @"game/content/tiles/dtef/variants/PurityForest4.1.png 4c3b50f6a21afca2",
        @"game/content/tiles/dtef/variants/PurityForest4.2.png 03a3257f345666ee",
        @"game/content/tiles/dtef/variants/RockMaze.1.png 4aceb7248299c9cb",
        @"game/content/tiles/dtef/variants/RockMaze.2.png 0f69f4c506ad57c3",
        @"game/content/tiles/dtef/variants/RockPathRB.1.png 6ac5c33e676c745c",
        @"game/content/tiles/dtef/variants/RockPathRB.2.png 3f9c9dd9f7ee5424",
        @"game/content/tiles/dtef/variants/RockPathTDS.1.png 74a61b8642f05397",
        @"game/content/tiles/dtef/variants/RockPathTDS.2.png 5fedfbb00a16d03c",
        @"game/content/tiles/dtef/variants/SealedRuin.1.png d2c36f69be72601e",
        @"game/content/tiles/dtef/variants/SealedRuin.2.png d7661d80a2a5d732",
        @"game/content/tiles/dtef/variants/SidePath.1.png 6b6a0263147c623b",
        @"game/content/tiles/dtef/variants/SidePath.2.png 87530860c6a478f1",
        @"game/content/tiles/dtef/variants/SkyPeak4thPass.1.png 93c8c3ca012b799f",
        @"game/content/tiles/dtef/variants/SkyPeak4thPass.2.png 8277bf4665e7051e",
        @"game/content/tiles/dtef/variants/SkyTower.1.png d3bb824addcae319",
        @"game/content/tiles/dtef/variants/SkyTower.2.png cd30fbbf7660bd67",
        @"game/content/tiles/dtef/variants/SnowPath.1.png 69a9cadfbe20f412",
        @"game/content/tiles/dtef/variants/SnowPath.2.png a467a0b74413de32",
        @"game/content/tiles/dtef/variants/SouthernJungle.1.png 0f37994a28870cd8",
        @"game/content/tiles/dtef/variants/SouthernJungle.2.png d4396de64eeaac51",
        @"game/content/tiles/dtef/variants/SteamCave.1.png 583fc8aa3f1cf1a0",
        @"game/content/tiles/dtef/variants/SteamCave.2.png accae6558de4ce6b",
        @"game/content/tiles/dtef/variants/StormySea1.1.png 1cd39611c46958eb",
        @"game/content/tiles/dtef/variants/StormySea1.2.png 249d106875cab9d6",
        @"game/content/tiles/dtef/variants/StormySea2.1.png 2bdc2325bfb95825",
        @"game/content/tiles/dtef/variants/StormySea2.2.png a0009b304a29a6a7",
        @"game/content/tiles/dtef/variants/SurroundedSea.1.png f77e308ec5867183",
        @"game/content/tiles/dtef/variants/SurroundedSea.2.png 55962b1dd3b370cb",
        @"game/content/tiles/dtef/variants/TallGrass.1.png 8e1a15d680299ad9",
        @"game/content/tiles/dtef/variants/TallGrass.2.png 8e1a15d680299ad9",
        @"game/content/tiles/dtef/variants/TallGrassDark.1.png 8911ad0f6d9ef7d7",
        @"game/content/tiles/dtef/variants/TallGrassDark.2.png 8911ad0f6d9ef7d7",
        @"game/content/tiles/dtef/variants/TallGrassWhite.1.png 8e0d438b6c165cc9",
        @"game/content/tiles/dtef/variants/TallGrassWhite.2.png 8e0d438b6c165cc9",
        @"game/content/tiles/dtef/variants/TemporalTower.1.png ce64892c881217d0",
        @"game/content/tiles/dtef/variants/TemporalTower.2.png 6b51222ff9e253d0",
        @"game/content/tiles/dtef/variants/TheNightmare.1.png 41e6b39c655d3033",
        @"game/content/tiles/dtef/variants/TheNightmare.2.png b5d6c7ff1c84a922",
        @"game/content/tiles/dtef/variants/ThunderwaveCave.1.png 93eb3ecf20977a29",
        @"game/content/tiles/dtef/variants/ThunderwaveCave.2.png ea0523af2c99125e",
        @"game/content/tiles/dtef/variants/TinyMeadow.1.png 5473539fb8a48acf",
        @"game/content/tiles/dtef/variants/TinyMeadow.2.png 1c0f119bf31ff899",
        @"game/content/tiles/dtef/variants/TinyWoods.1.png e6df6eacf87be770",
        @"game/content/tiles/dtef/variants/TinyWoods.2.png dae96cbe3e463aa4",
        @"game/content/tiles/dtef/variants/TreeshroudForest1.1.png 504889bf5aab0827",
        @"game/content/tiles/dtef/variants/TreeshroudForest1.2.png 30abf6fc6677223b",
        @"game/content/tiles/dtef/variants/TreeshroudForest2.1.png 56bf1ea4f3054ee9",
        @"game/content/tiles/dtef/variants/TreeshroudForest2.2.png 1b489ee7debf178c",
        @"game/content/tiles/dtef/variants/VastIceMountain.1.png bdcfe669f4de78fe",
        @"game/content/tiles/dtef/variants/VastIceMountain.2.png badfd33d0a6dc976",
        @"game/content/tiles/dtef/variants/VastIceMountainPeak.1.png 42cc7723c9d6e76e",
        @"game/content/tiles/dtef/variants/VastIceMountainPeak.2.png f8b44aeb713f7b6e",
        @"game/content/tiles/dtef/variants/WaterMaze.1.png a8f3caf6786e6055",
        @"game/content/tiles/dtef/variants/WaterMaze.2.png 500df74be1269a69",
        @"game/content/tiles/dtef/variants/WaterfallCave.1.png c9ee44529376bc94",
        @"game/content/tiles/dtef/variants/WaterfallCave.2.png ec05faa088de9eb2",
        @"game/content/tiles/dtef/variants/WaterfallPond.1.png 2f297a70abd6ad49",
        @"game/content/tiles/dtef/variants/WaterfallPond.2.png ac6c5931e4f869d1",
        @"game/content/tiles/dtef/variants/WaywardWetlands1Wall.1.png add5fe7e3d27ea48",
        @"game/content/tiles/dtef/variants/WaywardWetlands1Wall.2.png 07b3d772d7b07bbc",
        @"game/content/tiles/dtef/variants/WesternCave1.1.png 5fe336281d70987d",
        @"game/content/tiles/dtef/variants/WesternCave1.2.png dd2acbc5bcac38ca",
        @"game/content/tiles/dtef/variants/WesternCave2.1.png a3a28a92359e41ad",
        @"game/content/tiles/dtef/variants/WesternCave2.2.png f2f51361f7e6bc96",
        @"game/content/tiles/items/Belt_White.png a699cd6f150461f4",
        @"game/content/tiles/items/Berry_Lum.png ca3be16bf28766f3",
        @"game/content/tiles/items/Berry_Oran.png 1ee2d9c10d75d0e4",
        @"game/content/tiles/items/Berry_Salac.png 56ecd7703ef55d7d",
        @"game/content/tiles/items/Berry_Sitrus.png 6331fb7315d71bb1",
        @"game/content/tiles/items/Claw_White.png 6a6cfea71f3437a2",
        @"game/content/tiles/items/Crown_Yellow.png 2a412e23a8079ebf",
        @"game/content/tiles/items/Herb_Blue.png 4a95eee59665d988",
        @"game/content/tiles/items/Herb_Red.png 1ce52a2bf96cb1c9",
        @"game/content/tiles/items/Tag_White.png 7ed9cf7438053024",
        @"game/content/tiles/objects/Fence.png 10710bba02f95311",
        @"game/content/tiles/objects/Hedge.png 80d8a8b67a5c8dc6",
        @"game/content/tiles/objects/House_Normal.png a1835d9874ede937",
        @"game/content/tiles/objects/Sign.png 0894e0d67f3fe6d2",
        @"game/content/tiles/objects/Tent.png 35bba3ff27d19836",
        @"game/content/tiles/objects/Tree_Town.png 147cf52606863d90",
        @"game/content/tiles/sky/Cloudy_Sky.png a255c73986cd614f",
        @"game/content/tiles/sky/Dawn.png 6e406293d067744d",
        @"game/content/tiles/sky/Haze.png 86eb9b886dfd572e",
        @"game/content/tiles/sky/Sky.png 40d16ccd459bfb83",
        @"game/content/tiles/themes.json f1df4b965d2e9cf7",
        @"game/content/tiles/themes/film.json 21eda857ad71d913",
        @"game/content/tiles/themes/hoenn.json 7d23b2a7ad63e60e",
        @"game/content/tiles/themes/johto.json e51bbbd57495ae65",
        @"game/content/tiles/themes/kanto.json 6c1ceb8fca19d2a5",
        @"game/content/tiles/themes/sinnoh.json 8f39e420b145d11c",
        @"game/content/tiles/vista/BeachWaves.png 331d79cd8fb27e75",
        @"game/content/tiles/vista/ForestCamp.png 2daa0a93e7018885",
        @"game/content/tiles/weather/Clouds_Overhead.png 66a4ea0071bb6895",
        @"game/content/tiles/weather/Fog.png ec1b2a4f008687d2",
        @"game/content/tiles/weather/Heat_Wave.png 82ad1a264de25303",
        @"game/src/Art/ArtCourse.cs 053d9f72198ad1a5",
        @"game/src/Art/ArtLight.cs 687ea0c2dff3d651",
        @"game/src/Art/ArtMaterials.cs 1355050069e25992",
        @"game/src/Art/ArtMeshes.cs 903269d0e597987a",
        @"game/src/Art/ArtSpinner.cs ae2642764895f511",
        @"game/src/Autotile.cs a5d0b8f722e40737",
        @"game/src/DungeonTileset.cs 95dfd0a903f080e6",
        @"game/src/GameContent.cs 98ff4e09ffa49cd3",
        @"game/src/Hd2d/BakedScenery.cs 112b638e72e92cb7",
        @"game/src/Hd2d/GateShell.cs 16d073a0cc3b4773",
        @"game/src/Hd2d/HallShell.cs 1a4b9779b2cc375f",
        @"game/src/Hd2d/Hd2dCurve.cs 93cc8b881fe74536",
        @"game/src/Hd2d/Hd2dSight.cs b0ae17b32cb140c2",
        @"game/src/Hd2d/Hd2dTerrain.Build.cs 81e0ad6672f7ab99",
        @"game/src/Hd2d/Hd2dTerrain.Country.cs 3161203431bb2801",
        @"game/src/Hd2d/Hd2dTerrain.Crowd.cs 18bbf1ffd0a4d5cd",
        @"game/src/Hd2d/Hd2dTerrain.FarLand.cs 97019d70ed2978f0",
        @"game/src/Hd2d/Hd2dTerrain.Fields.cs 51d09e7b5f5e4ff0",
        @"game/src/Hd2d/Hd2dTerrain.Furniture.cs f0f8e7fbe7d41ef0",
        @"game/src/Hd2d/Hd2dTerrain.GateHalls.cs eb2bec4569361dec",
        @"game/src/Hd2d/Hd2dTerrain.Glyphs.cs 01be8140d8e6c217",
        @"game/src/Hd2d/Hd2dTerrain.HouseShape.cs 07e19be0e132c4db",
        @"game/src/Hd2d/Hd2dTerrain.Kerbs.cs b2087672856ef305",
        @"game/src/Hd2d/Hd2dTerrain.Ponds.cs 485c364002cf8207",
        @"game/src/Hd2d/Hd2dTerrain.Rails.cs e1296f45efe5deb0",
        @"game/src/Hd2d/Hd2dTerrain.RuinPicture.cs bd1cfaa6c67464c0",
        @"game/src/Hd2d/Hd2dTerrain.SetShells.cs a3974982f9dbe8b0",
        @"game/src/Hd2d/Hd2dTerrain.Shells.cs 3991dfb31280bfd2",
        @"game/src/Hd2d/Hd2dTerrain.Solids.cs 2b12520a1f6f4ebd",
        @"game/src/Hd2d/Hd2dTerrain.Stands.cs 7b177e1e1259c8ca",
        @"game/src/Hd2d/Hd2dTerrain.Town.cs 4eefb24d656931a7",
        @"game/src/Hd2d/Hd2dTerrain.cs ebc9ed309b8256b3",
        @"game/src/Hd2d/Hd2dVoxel.cs 9398d171af67f56e",
        @"game/src/Hd2d/Hd2dWarmUp.cs 3fbb5ae298aac140",
        @"game/src/Hd2d/MeshArrays.cs 0570cffbc7e9d9d2",
        @"game/src/PixelCanvas.cs c79f2b088c489a19",
        @"game/src/SegmentLook.cs 77a56d335c92268d",
        @"game/src/TerrainLayer.cs 0626903fc106c7b3",
        @"game/src/TrackGeometry.cs 68f71f1197981f2a",
        @"game/src/TrackRenderer.cs 8ddff04b41b78424",
        @"game/src/TrackTheme.cs 849a2022ddcb2f23",
    };

    /// <summary>Path prefixes the check lets through; one starting with '='
    /// names a single path exactly.</summary>
    internal static readonly string[] Live = { "res://scenery/", "res://shaders/" };

    /// <summary>The types and methods the walk stops at.</summary>
    internal static readonly string[] Stops =
    {
        "TorsaTec.Game.GameContent.ReadText",
        "TorsaTec.Game.GameContent.Texture",
        "TorsaTec.Game.GameSettings",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.AddFurniture",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.AddWild",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.CrowdPictures",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.MistThickness",
        "TorsaTec.Game.Hd2d.SceneryInputs",
        "TorsaTec.Game.PeopleKit",
        "TorsaTec.Game.RaceDirector.Switchback",
    };

    /// <summary>The names the scenery must not reach.</summary>
    internal static readonly string[] Forbidden =
    {
        "Godot.GodotObject.Tr",
        "Godot.GodotObject.TrN",
        "Godot.TranslationServer",
        "TorsaTec.Game.GameText",
        "TorsaTec.Game.PaddockText",
        "TorsaTec.Game.TrackRenderer.SignText",
        "TorsaTec.Game.TrackTheme.get_Time",
    };

    /// <summary>Fields, or whole types, known to be set outside the scenery
    /// that the check lets through.</summary>
    internal static readonly string[] Settled =
    {
        "TorsaTec.Art.Dressing.CourseGround._layout",
        "TorsaTec.Game.Art.ArtCourse.<On>k__BackingField",
        "TorsaTec.Game.Hd2d.BakedScenery.Folder",
        "TorsaTec.Game.Hd2d.Hd2dCurve.Banking",
        "TorsaTec.Game.Hd2d.Hd2dCurve.On",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.<ArtClock>k__BackingField",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.Bends",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.Crowd",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.Geometry",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.InSteps",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.Teams",
        "TorsaTec.Game.Hd2d.Hd2dTerrain.Theme",
        "TorsaTec.Game.Hd2d.Hd2dTerrain._furniture",
        "TorsaTec.Game.Hd2d.Hd2dTerrain._wildRoot",
        "TorsaTec.Game.TrackRenderer.FinishStands",
        "TorsaTec.Game.TrackRenderer.GroundForced",
        "TorsaTec.Game.TrackRenderer.SetPieces",
        "TorsaTec.Game.TrackRenderer.Style",
        "TorsaTec.Game.TrackRenderer.StyleForced",
    };

    /// <summary>
    /// Walks methods breadth-first from the roots, by reading raw IL and resolving its metadata
    /// tokens within the game's own assemblies. A call, field access or type token pulls in further
    /// methods: static constructors, every method of compiler-made types, virtual methods of types
    /// it constructs, and overrides of virtual calls. Everything outside the loaded assemblies is
    /// seen only by name, for the forbidden check. Run must finish before any of the collected sets
    /// are read.
    /// </summary>
    private sealed class Reach
    {
        /// <summary>
        /// Keyed by assembly name, which is how Resolve turns an assembly reference into a loaded
        /// module; a later file with the same name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, Module> _modules = new(StringComparer.Ordinal);
        /// <summary>
        /// Every method ever queued. Add refuses a second entry, so each method body is read at
        /// most once and call cycles end.
        /// </summary>
        private readonly HashSet<(Module, MethodDefinitionHandle)> _seen = new();
        /// <summary>
        /// Types that have had every one of their methods added, so Whole does that work only once
        /// for each type.
        /// </summary>
        private readonly HashSet<(Module, TypeDefinitionHandle)> _typesWhole = new();
        /// <summary>
        /// Types treated as constructed, whose virtual methods (and their bases') have been added
        /// by Made.
        /// </summary>
        private readonly HashSet<(Module, TypeDefinitionHandle)> _typesMade = new();
        /// <summary>
        /// Types whose static constructor and enclosing types have already been added by Touch.
        /// </summary>
        private readonly HashSet<(Module, TypeDefinitionHandle)> _typesTouched = new();
        private readonly Queue<(Module, MethodDefinitionHandle)> _queue = new();
        /// <summary>
        /// Source paths from the PDBs, compared without regard to case, so two spellings of one
        /// file on a case-insensitive disk are counted once.
        /// </summary>
        internal readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first method whose debug information named each document, so the report can give a
        /// trail for it.
        /// </summary>
        private readonly Dictionary<string, (Module, MethodDefinitionHandle)> _firstIn = new(StringComparer.OrdinalIgnoreCase);
        // The method being walked, and who first led to each method (twelve
        // hops names the trail for the log).
        private (Module, MethodDefinitionHandle)? _current;
        /// <summary>
        /// Maps each method to the method being walked when it was first added. Later callers are
        /// not recorded, so a trail follows the discovery path, not every path.
        /// </summary>
        private readonly Dictionary<(Module, MethodDefinitionHandle), (Module, MethodDefinitionHandle)> _from = new();
        private readonly HashSet<string> _stops = new(Stops, StringComparer.Ordinal);
        private readonly HashSet<string> _forbidden = new(Forbidden, StringComparer.Ordinal);
        /// <summary>
        /// Sorted so the findings come out in a fixed order; each value is the trail of the first
        /// meeting.
        /// </summary>
        internal readonly SortedDictionary<string, string> ForbiddenMet = new(StringComparer.Ordinal);
        internal readonly HashSet<string> StopsMet = new(StringComparer.Ordinal);
        /// <summary>
        /// Fields loaded by a value or an address in reached code; SetOutside looks only for
        /// writers of these.
        /// </summary>
        internal readonly HashSet<(Module, FieldDefinitionHandle)> FieldsRead = new();
        /// <summary>
        /// String literals that look like content paths, in ordinal order of discovery, without
        /// duplicates.
        /// </summary>
        internal readonly HashSet<string> Paths = new(StringComparer.Ordinal);
        /// <summary>
        /// The method that first held each path literal, for the finding's trail.
        /// </summary>
        private readonly Dictionary<string, (Module, MethodDefinitionHandle)> _pathFirst = new(StringComparer.Ordinal);
        /// <summary>
        /// Cache for Below, since finding subtypes means scanning every type of every module.
        /// </summary>
        private readonly Dictionary<(Module, TypeDefinitionHandle),
            List<(Module, TypeDefinitionHandle)>> _below = new();
        /// <summary>
        /// Built on first use of FieldsReadNames and never rebuilt, so it must not be read before
        /// Run has finished.
        /// </summary>
        private HashSet<string>? _readNames;
        private static readonly string[] ContentKinds =
            { ".png", ".jpg", ".webp", ".json", ".txt", ".ttf", ".otf",
              ".tres", ".res", ".glb", ".xml", ".ogg" };

        /// <summary>
        /// Loads every TorsaTec.*.dll at the top of the folder, not in its subfolders.
        /// </summary>
        public Reach(string folder)
        {
            foreach (string dll in Directory.GetFiles(folder, "TorsaTec.*.dll"))
            {
                Module module = new(dll);
                _modules[module.Name] = module;
            }
            // One PDB is enough to continue; modules without one still contribute IL but no
            // documents.
            if (!_modules.Values.Any(m => m.Pdb != null))
                throw new InvalidOperationException("no debug files beside the game's assemblies in " + folder);
        }

        /// <summary>
        /// The number of distinct methods ever queued, which is also the number visited once Run
        /// returns.
        /// </summary>
        public int Methods => _seen.Count;

        /// <summary>
        /// Seeds the walk with every method of the named type that has this name, so all overloads
        /// and, for ".ctor", all constructors become roots.
        /// </summary>
        public void Root(string type, string method)
        {
            // The first module defining the type wins; a type in no loaded module throws.
            Module module = _modules.Values.FirstOrDefault(f => f.Types.ContainsKey(type))
                ?? throw new InvalidOperationException("no type " + type);
            TypeDefinitionHandle t = module.Types[type];
            List<MethodDefinitionHandle> handles = module.Md.GetTypeDefinition(t)
                .GetMethods()
                .Where(h => module.Md.GetString(module.Md.GetMethodDefinition(h).Name) == method)
                .ToList();
            // A name with no methods throws, so a renamed root fails loudly.
            if (handles.Count == 0)
                throw new InvalidOperationException("no method " + type + "." + method);
            // Roots pass through Add, so forbidden and stop checks apply to them too; _current is
            // still null here, so roots have no parent in _from.
            foreach (MethodDefinitionHandle h in handles) Add(module, h);
        }

        /// <summary>
        /// Breadth-first: methods added while one is visited wait behind those already queued.
        /// </summary>
        public void Run()
        {
            while (_queue.TryDequeue(out (Module, MethodDefinitionHandle) get))
            {
                // _current must be set before Visit, because Add, Forbid and the path recording in
                // Token all read it to know who led to what.
                try { _current = get; Visit(get.Item1, get.Item2); }
                catch (Exception e)
                {
                    // Names the method whose body failed, as namespace, type and method in this
                    // module, and keeps the original exception as the inner one.
                    MethodDefinition gotten = get.Item1.Md.GetMethodDefinition(get.Item2);
                    TypeDefinition declaring = get.Item1.Md.GetTypeDefinition(gotten.GetDeclaringType());
                    throw new InvalidOperationException(
                        $"reading {get.Item1.Md.GetString(declaring.Namespace)}.{get.Item1.Md.GetString(declaring.Name)}.{get.Item1.Md.GetString(gotten.Name)} in {get.Item1.Name}", e);
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A forbidden match is recorded and the method is not
        /// walked, a stop ends the walk there, and only then is the method deduplicated and queued.
        /// A stop or forbidden method is therefore never visited, even when it is reached many
        /// times.
        /// </summary>
        private void Add(Module m, MethodDefinitionHandle h)
        {
            MethodDefinition definition = m.Md.GetMethodDefinition(h);
            string declaring = m.FullName(definition.GetDeclaringType());
            string full = declaring + "." + m.Md.GetString(definition.Name);
            // A method matches either by its full name or through its declaring type. Declaring
            // types come from FullName, so nested types are written with '/' between outer and
            // inner.
            if (_forbidden.Contains(full) || _forbidden.Contains(declaring))
            {
                // When both names match, the method's own name is the one reported.
                Forbid(_forbidden.Contains(full) ? full : declaring);
                return;
            }
            if (_stops.Contains(full) || _stops.Contains(declaring))
            {
                // Meeting a stop counts as meeting it, even though nothing beyond it is walked.
                StopsMet.Add(_stops.Contains(full) ? full : declaring);
                return;
            }
            // Returns early on a repeat, which also keeps the first parent in _from.
            if (!_seen.Add((m, h))) return;
            // Only the first discovery sets a parent; roots, added while _current is null, have
            // none.
            if (_current is (Module, MethodDefinitionHandle) from) _from[(m, h)] = from;
            _queue.Enqueue((m, h));
            // Touching the declaring type adds its static constructor, which can run before this
            // method does.
            Touch(m, m.Md.GetMethodDefinition(h).GetDeclaringType());
        }

        /// <summary>
        /// Only the first meeting of each forbidden name keeps a trail; "a root" marks a meeting
        /// during Root, before any method is being walked.
        /// </summary>
        private void Forbid(string what)
        {
            if (!ForbiddenMet.ContainsKey(what))
                ForbiddenMet[what] = _current is (Module, MethodDefinitionHandle) c ? Trail(c) : "a root";
        }

        // Whether an entry names a type, or a method of one, in the game's
        // assemblies; Godot's names are taken as they stand.
        public bool Names(string entry)
        {
            // Godot's assemblies are never loaded, so their names can't be looked up and are
            // accepted.
            if (entry.StartsWith("Godot.", StringComparison.Ordinal)) return true; // an assembly outside the game's
            foreach (Module m in _modules.Values)
            {
                // An entry is a type name, or a type name plus method name split at the last dot.
                // For example "TorsaTec.Game.TrackTheme.get_Time" is looked up as type
                // "TorsaTec.Game.TrackTheme" with a method "get_Time".
                if (m.Types.ContainsKey(entry)) return true;
                int dot = entry.LastIndexOf('.');
                if (dot > 0 && m.Types.TryGetValue(entry[..dot], out TypeDefinitionHandle t))
                    if (m.Md.GetTypeDefinition(t).GetMethods().Any(h =>
                        m.Md.GetString(m.Md.GetMethodDefinition(h).Name) == entry[(dot + 1)..]))
                        return true;
            }
            // False only when no module has such a type, or such a method on it.
            return false;
        }

        /// <summary>
        /// Returns an empty trail for a document the walk never recorded.
        /// </summary>
        internal string Trail(string doc)
        {
            return _firstIn.TryGetValue(doc, out (Module, MethodDefinitionHandle) at) ? Trail(at) : "";
        }

        /// <summary>
        /// Empty for a literal the walk never recorded a first method for.
        /// </summary>
        internal string PathTrail(string path)
        {
            return _pathFirst.TryGetValue(path, out (Module, MethodDefinitionHandle) at) ? Trail(at) : "";
        }

        /// <summary>
        /// Follows parents from the given method for at most twelve hops, newest first. For example
        /// "A.Draw &lt;- B.Build" means B.Build led to A.Draw, and B.Build had no recorded parent.
        /// The cap keeps each finding short.
        /// </summary>
        private string Trail((Module, MethodDefinitionHandle) at)
        {
            var hops = new List<string>();
            for (int hop = 0; hop < 12; hop++)
            {
                MethodDefinition definition = at.Item1.Md.GetMethodDefinition(at.Item2);
                hops.Add(at.Item1.FullName(definition.GetDeclaringType()) + "." + at.Item1.Md.GetString(definition.Name));
                // The out variable replaces the current method with its parent; a method with no
                // parent, which is a root, ends the trail.
                if (!_from.TryGetValue(at, out at)) break;
            }
            return string.Join(" <- ", hops);
        }

        /// <summary>
        /// Touching a type adds its static constructor and, for a compiler-made type such as a
        /// closure or state machine, every one of its methods, so such bodies count as reached
        /// without tracing how they are invoked. The enclosing type is touched too, recursively, up
        /// to the outermost type.
        /// </summary>
        private void Touch(Module m, TypeDefinitionHandle t)
        {
            // Each type is touched once, which also stops the recursion through enclosing types
            // from repeating.
            if (!_typesTouched.Add((m, t))) return;
            foreach (MethodDefinitionHandle h in m.Md.GetTypeDefinition(t).GetMethods())
                if (m.Md.GetString(m.Md.GetMethodDefinition(h).Name) == ".cctor") Add(m, h);
            if (m.CompilerMade(t)) Whole(m, t);
            TypeDefinitionHandle outer = m.Md.GetTypeDefinition(t).GetDeclaringType();
            if (!outer.IsNil) Touch(m, outer);
        }

        /// <summary>
        /// Adds every method of the type, once per type.
        /// </summary>
        private void Whole(Module m, TypeDefinitionHandle t)
        {
            if (!_typesWhole.Add((m, t))) return;
            foreach (MethodDefinitionHandle h in m.Md.GetTypeDefinition(t).GetMethods()) Add(m, h);
        }

        /// <summary>
        /// Adds every virtual method of a type that is constructed, then repeats for its base. A
        /// virtual call through a base or interface may land here even where no call names the
        /// method itself. The recursion stops at a base outside the loaded modules, where Resolve
        /// returns null.
        /// </summary>
        private void Made(Module m, TypeDefinitionHandle t)
        {
            if (!_typesMade.Add((m, t))) return;
            TypeDefinition definition = m.Md.GetTypeDefinition(t);
            foreach (MethodDefinitionHandle h in definition.GetMethods())
                if ((m.Md.GetMethodDefinition(h).Attributes & MethodAttributes.Virtual) != 0) Add(m, h);
            // Once a type is made, any of its virtual methods may run, and so
            // may its bases'.
            if (!definition.BaseType.IsNil && Resolve(m, definition.BaseType) is (Module, TypeDefinitionHandle) b)
                Made(b.Item1, b.Item2);
        }

        /// <summary>
        /// Records the source documents of a method from its PDB, marks a constructor's type as
        /// made, and scans its IL for tokens. A method in a module without a PDB contributes no
        /// documents.
        /// </summary>
        private void Visit(Module m, MethodDefinitionHandle h)
        {
            if (m.Pdb != null)
            {
                // Method debug information rows line up with method definition rows, so the handle
                // converts directly.
                MethodDebugInformation debug = m.Pdb.GetMethodDebugInformation(h.ToDebugInformationHandle());
                // A method can name one document for itself or carry one in each sequence point;
                // sequence points may name documents other than the method's own, so each of them
                // is recorded.
                if (!debug.Document.IsNil) In(debug.Document);
                if (!debug.SequencePointsBlob.IsNil)
                    foreach (SequencePoint point in debug.GetSequencePoints())
                        if (!point.Document.IsNil) In(point.Document);
            }
            MethodDefinition definition = m.Md.GetMethodDefinition(h);
            // A constructor makes its type.
            if (m.Md.GetString(definition.Name) == ".ctor")
                Made(m, definition.GetDeclaringType());
            // Abstract, extern and runtime-provided methods have no body (relative virtual address
            // zero), so there is no IL to scan.
            if (definition.RelativeVirtualAddress == 0) return;
            BlobReader il = m.Pe.GetMethodBody(definition.RelativeVirtualAddress).GetILReader();
            while (il.RemainingBytes > 0)
            {
                // Two-byte opcodes start with 0xFE; the second byte is folded in, so FE 06 becomes
                // 0xFE06, which Operand knows as ldftn.
                int op = il.ReadByte();
                if (op == 0xFE) op = 0xFE00 | il.ReadByte();
                // Each operand is skipped by its size so the reader stays aligned on opcodes; only
                // token operands are read and passed to Token. An unknown opcode reads as having
                // no operand.
                switch (Operand(op))
                {
                    case 1: il.Offset += 1; break;
                    case 2: il.Offset += 2; break;
                    case 4: il.Offset += 4; break;
                    case 8: il.Offset += 8; break;
                    // A switch carries a count and then that many 4-byte targets, so n = 3 skips
                    // 12 bytes after the count.
                    case -1: int n = (int)il.ReadUInt32(); il.Offset += 4 * n; break;
                    case 116: Token(m, op, il.ReadInt32()); break;
                }
            }

            // Keeps only the first method to name each document, for the trail in a finding.
            void In(DocumentHandle n)
            {
                string document = m.Pdb.GetString(m.Pdb.GetDocument(n).Name);
                if (Documents.Add(document))
                    _firstIn[document] = (m, h);
            }
        }

        /// <summary>
        /// Acts on one token operand: a string literal may be a path; a method is called; a field
        /// access touches its type and may count as a read; a type token touches its type. Names
        /// outside the loaded modules are checked only against Forbidden.
        /// </summary>
        private void Token(Module m, int op, int token)
        {
            if (op == 0x72) // ldstr: a string's text, not a handle in its token
            {
                // ldstr's token is a user-string heap offset in its low 24 bits, not a metadata
                // row.
                string text = m.Md.GetUserString(MetadataTokens.UserStringHandle(token & 0xFFFFFF));
                bool isPath = text.StartsWith("res://")
                    || (text.Length > 2 && text.Contains('/') && !text.Contains("://")
                        && !text.Any(char.IsWhiteSpace) && !text.StartsWith('/')
                        && (text.EndsWith('/') || ContentKinds.Contains(Path.GetExtension(text).ToLowerInvariant())));
                // Only the first method holding a literal keeps it as its trail start; Paths.Add
                // is false for a repeat.
                if (isPath && Paths.Add(text) && _current is (Module, MethodDefinitionHandle))
                    _pathFirst[text] = ((Module, MethodDefinitionHandle))_current;
                return;
            }
            // calli's token is a stand-alone signature, which names no method to follow.
            if (op == 0x29) return; // calli: a function pointer, not a method
            EntityHandle handle = MetadataTokens.EntityHandle(token);
            // A method in this module: add it and, when virtual, its overrides below.
            if (handle.Kind == HandleKind.MethodDefinition)
                Called(m, (MethodDefinitionHandle)handle);
            else if (handle.Kind == HandleKind.MethodSpecification)
            {
                // A generic instantiation wraps a method definition or reference; the same op is
                // passed on with the underlying token.
                MethodSpecification spec = m.Md.GetMethodSpecification((MethodSpecificationHandle)handle);
                Token(m, op, MetadataTokens.GetToken(spec.Method));
            }
            else if (handle.Kind == HandleKind.MemberReference)
            {
                // The parent resolves only to types in the loaded modules; anything else, such as
                // the framework or Godot, is not walked.
                MemberReference member = m.Md.GetMemberReference((MemberReferenceHandle)handle);
                if (Resolve(m, member.Parent) is not (Module home, TypeDefinitionHandle parent))
                {
                    // Only references whose parent is a type reference are checked against
                    // Forbidden, by namespace and name, for example "Godot.TranslationServer" or
                    // "Godot.GodotObject.Tr".
                    if (member.Parent.Kind == HandleKind.TypeReference)
                    {
                        TypeReference type = m.Md.GetTypeReference((TypeReferenceHandle)member.Parent);
                        string under = m.Md.GetString(type.Namespace) + "." + m.Md.GetString(type.Name);
                        string member_ = under + "." + m.Md.GetString(member.Name);
                        if (_forbidden.Contains(member_) || _forbidden.Contains(under))
                        {
                            Forbid(_forbidden.Contains(member_) ? member_ : under);
                            return;
                        }
                    }
                    return;
                }
                // The reference names a member of a game type, which is now matched by name.
                string name = m.Md.GetString(member.Name);
                // A field reference still touches its type, so the type's static constructor
                // counts as reached.
                if (member.GetKind() == MemberReferenceKind.Field)
                {
                    Touch(home, parent);
                    // A read, for the tally SetOutside checks against.
                    if (Reads(op) && FieldOf(m, handle) is { } read)
                        FieldsRead.Add(read);
                }
                else
                {
                    // Overloads are not told apart by signature: every method on the parent with
                    // this name counts as called.
                    foreach (MethodDefinitionHandle candidate in home.Md.GetTypeDefinition(parent).GetMethods())
                        if (home.Md.GetString(home.Md.GetMethodDefinition(candidate).Name) == name)
                            Called(home, candidate);
                }
            }
            else if (handle.Kind == HandleKind.FieldDefinition)
            {
                // A field defined in this module touches its declaring type; only a load also
                // counts as a read.
                Touch(m, m.Md.GetFieldDefinition((FieldDefinitionHandle)handle).GetDeclaringType());
                if (Reads(op)) FieldsRead.Add((m, (FieldDefinitionHandle)handle));
            }
            else if (handle.Kind == HandleKind.TypeReference || handle.Kind == HandleKind.TypeDefinition
                || handle.Kind == HandleKind.TypeSpecification)
                if (Resolve(m, handle) is (Module home, TypeDefinitionHandle type)) Touch(home, type);
        }

        /// <summary>
        /// Address loads count as reads too, since the code can read through the address;
        /// SetOutside counts the same address loads as writes.
        /// </summary>
        private static bool Reads(int op)
        {
            // ldfld, ldsfld, ldflda, ldsflda.
            return op is 0x7B or 0x7E or 0x7C or 0x7F;
        }

        /// <summary>
        /// Names use FullName for the type and a dot before the field, the same form Check compares
        /// with Settled.
        /// </summary>
        internal HashSet<string> FieldsReadNames => _readNames ??= FieldsRead
            .Select(f => { var definition = f.Item1.Md.GetFieldDefinition(f.Item2);
                return f.Item1.FullName(definition.GetDeclaringType()) + "." + f.Item1.Md.GetString(definition.Name); })
            .ToHashSet(StringComparer.Ordinal);

        /// <summary>The field a ldfld names — definition or member reference.</summary>
        private (Module, FieldDefinitionHandle)? FieldOf(Module m, EntityHandle handle)
        {
            if (handle.Kind == HandleKind.FieldDefinition)
                return (m, (FieldDefinitionHandle)handle);
            if (handle.Kind != HandleKind.MemberReference) return null;
            MemberReference reference = m.Md.GetMemberReference((MemberReferenceHandle)handle);
            if (reference.GetKind() != MemberReferenceKind.Field) return null;
            if (Resolve(m, reference.Parent) is not (Module module, TypeDefinitionHandle type)) return null;
            string name = m.Md.GetString(reference.Name);
            foreach (FieldDefinitionHandle f in module.Md.GetTypeDefinition(type).GetFields())
                if (module.Md.GetString(module.Md.GetFieldDefinition(f).Name) == name) return (module, f);
            return null;
        }

        /// <summary>The field an auto-property's setter assigns
        /// (<c>set_Geometry</c> → <c>&lt;Geometry&gt;k__BackingField</c>).</summary>
        private (Module, FieldDefinitionHandle)? SetterField(Module m, EntityHandle handle)
        {
            (Module, TypeDefinitionHandle)? declaring = null;
            // Handles both a setter in this module and a setter referenced from another module.
            string name;
            if (handle.Kind == HandleKind.MethodDefinition)
            {
                MethodDefinition method = m.Md.GetMethodDefinition((MethodDefinitionHandle)handle);
                name = m.Md.GetString(method.Name);
                declaring = (m, method.GetDeclaringType());
            }
            else if (handle.Kind == HandleKind.MemberReference)
            {
                MemberReference reference = m.Md.GetMemberReference((MemberReferenceHandle)handle);
                name = m.Md.GetString(reference.Name);
                declaring = Resolve(m, reference.Parent);
            }
            else return null;
            // Only a set_ method on a type in the loaded modules can lead to a backing field.
            if (declaring is not (Module home, TypeDefinitionHandle type) || !name.StartsWith("set_")) return null;
            // An automatic property's setter stores into a field named after the property, so
            // set_Geometry maps to <Geometry>k__BackingField. A hand-written setter has no such
            // field, and the search below returns null.
            string backing = "<" + name[4..] + ">k__BackingField";
            foreach (FieldDefinitionHandle f in home.Md.GetTypeDefinition(type).GetFields())
                if (home.Md.GetString(home.Md.GetFieldDefinition(f).Name) == backing) return (home, f);
            return null;
        }

        /// <summary>
        /// Fields the scenery reads that methods outside its reach write —
        /// through an auto-property's setter, a store, or a field's address —
        /// each with the first writer found. A type's own constructors
        /// writing its fields don't count, nor do compiler-made types or
        /// readonly and constant fields.
        /// </summary>
        public SortedDictionary<string, string> SetOutside()
        {
            // Scans every method of every module; this can take longer than the walk itself.
            var settled = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (Module m in _modules.Values)
            foreach (MethodDefinitionHandle h in m.Md.MethodDefinitions)
            {
                // Methods the walk reached are the scenery's own, so their writes don't count as
                // outside.
                if (_seen.Contains((m, h))) continue;
                MethodDefinition definition = m.Md.GetMethodDefinition(h);
                // Methods without a body have no stores.
                if (definition.RelativeVirtualAddress == 0) continue;
                // Godot's generated glue for script properties.
                if (m.Md.GetString(definition.Name) is "SetGodotClassPropertyValue"
                    or "GetGodotClassPropertyValue" or "RestoreGodotObjectData" or "SaveGodotObjectData")
                    continue;
                // A compiler-made setter counts where it is called.
                if (m.Md.GetString(definition.Name).StartsWith("set_") && m.CompilerMadeAccessor(h)) continue;
                BlobReader il = m.Pe.GetMethodBody(definition.RelativeVirtualAddress).GetILReader();
                while (il.RemainingBytes > 0)
                {
                    int op = il.ReadByte();
                    if (op == 0xFE) op = 0xFE00 | il.ReadByte();
                    // The same operand sizes as Visit keep the reader aligned; only token operands
                    // are read.
                    switch (Operand(op))
                    {
                        case 1: il.Offset += 1; continue;
                        case 2: il.Offset += 2; continue;
                        case 4: il.Offset += 4; continue;
                        case 8: il.Offset += 8; continue;
                        case -1: int n = (int)il.ReadUInt32(); il.Offset += 4 * n; continue;
                        case 116: break;
                        default: continue;
                    }
                    int token = il.ReadInt32();
                    // call and callvirt name a setter; ldflda, stfld, ldsflda
                    // and stsfld name the field.
                    if (op is not (0x28 or 0x6F or 0x7C or 0x7D or 0x7F or 0x80)) continue;
                    EntityHandle entity = MetadataTokens.EntityHandle(token);
                    // A call is mapped through its setter to a backing field; the field opcodes
                    // are mapped directly. Anything that maps to no field is passed over.
                    if ((op is 0x28 or 0x6F ? SetterField(m, entity) : FieldOf(m, entity))
                        is not (Module o, FieldDefinitionHandle f)) continue;
                    // Only fields the scenery reads matter; writes to any other field are ignored.
                    if (!FieldsRead.Contains((o, f))) continue;
                    FieldDefinition field = o.Md.GetFieldDefinition(f);
                    TypeDefinitionHandle declaring = field.GetDeclaringType();
                    // Fields of compiler-made types, and readonly or constant fields, are not
                    // reported.
                    if (o.CompilerMade(declaring) || (field.Attributes & (FieldAttributes.InitOnly | FieldAttributes.Literal)) != 0) continue;
                    string writer = m.Md.GetString(definition.Name);
                    // A type's own instance or static constructor setting its own fields is
                    // construction, not outside interference.
                    bool own = o == m && definition.GetDeclaringType() == declaring
                        && (writer == ".ctor" || writer == ".cctor");
                    if (own) continue;
                    string key = o.FullName(declaring) + "." + o.Md.GetString(field.Name);
                    // The first writer in module and method order is kept; each field appears once
                    // in the result.
                    if (!settled.ContainsKey(key)) settled[key] = m.FullName(definition.GetDeclaringType()) + "." + writer;
                }
            }
            return settled;
        }

        /// <summary>
        /// Adds the called method and, if it is virtual, any method of the same name on any type
        /// deriving from or implementing its declaring type, since a virtual call can land in any
        /// of them.
        /// </summary>
        private void Called(Module m, MethodDefinitionHandle h)
        {
            Add(m, h);
            MethodDefinition definition = m.Md.GetMethodDefinition(h);
            // A call to a non-virtual method can only run that method, so nothing else is added.
            if ((definition.Attributes & MethodAttributes.Virtual) == 0) return;
            string name = m.Md.GetString(definition.Name);
            // A virtual call may land in any type below the declaring one.
            foreach ((Module om, TypeDefinitionHandle ot) in Below((m, definition.GetDeclaringType())))
                foreach (MethodDefinitionHandle candidate in om.Md.GetTypeDefinition(ot).GetMethods())
                {
                    // A name ending in "." plus the method's name matches an explicit interface
                    // implementation. So a call to Foo adds both Foo and Ns.IBar.Foo on each type
                    // below.
                    string under = om.Md.GetString(om.Md.GetMethodDefinition(candidate).Name);
                    // Explicit interface implementations carry the
                    // interface's name before the method's.
                    if (under == name || under.EndsWith("." + name)) Add(om, candidate);
                }
        }

        /// <summary>
        /// Computed once for each owner by testing every type of every module with Under, then
        /// cached.
        /// </summary>
        private List<(Module, TypeDefinitionHandle)> Below((Module, TypeDefinitionHandle) owner)
        {
            if (_below.TryGetValue(owner, out var list)) return list;
            list = new List<(Module, TypeDefinitionHandle)>();
            foreach (Module m in _modules.Values)
                foreach (TypeDefinitionHandle t in m.Md.TypeDefinitions)
                    if (Under(m, t, owner)) list.Add((m, t));
            return _below[owner] = list;
        }

        /// <summary>
        /// Follows base type and interfaces recursively. The depth cap of 32 returns false past
        /// that depth, so a cycle or a very deep chain does not recurse without bound.
        /// </summary>
        private bool Under(Module m, TypeDefinitionHandle t, (Module, TypeDefinitionHandle) owner, int depth = 0)
        {
            if (depth > 32) return false;
            TypeDefinition definition = m.Md.GetTypeDefinition(t);
            foreach (EntityHandle handle in definition.GetInterfaceImplementations()
                .Select(i => m.Md.GetInterfaceImplementation(i).Interface)
                .Prepend(definition.BaseType))
            {
                if (handle.IsNil) continue;
                // A base or interface outside the loaded modules does not resolve, so the search
                // stops there on that branch.
                if (Resolve(m, handle) is (Module om, TypeDefinitionHandle ot)
                    && ((om == owner.Item1 && ot == owner.Item2) || Under(om, ot, owner, depth + 1)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a type token to its definition within the loaded modules, and returns null for
        /// anything outside them.
        /// </summary>
        private (Module, TypeDefinitionHandle)? Resolve(Module m, EntityHandle handle)
        {
            switch (handle.Kind)
            {
                case HandleKind.TypeDefinition:
                    return (m, (TypeDefinitionHandle)handle);
                case HandleKind.TypeReference:
                    // RefName gives the full name and, when the reference points into another
                    // assembly, that assembly's name.
                    string name = m.RefName((TypeReferenceHandle)handle, out string? assembly);
                    // No assembly means the type lives in this module; an assembly that is not
                    // loaded, such as the framework, yields null.
                    Module? owner = assembly == null ? m : _modules.GetValueOrDefault(assembly);
                    if (owner != null && owner.Types.TryGetValue(name, out TypeDefinitionHandle t))
                        return (owner, t);
                    return null;
                case HandleKind.TypeSpecification:
                    MetadataReader md = m.Md;
                    // Only the head of the signature blob is read, using ECMA-335 element types.
                    // 0x15 opens a generic instantiation and is followed by 0x11 (class) or 0x12
                    // (value type) and a type handle. That handle is resolved, so List of T
                    // resolves to List; arrays, pointers and type parameters give null.
                    BlobReader signature = md.GetBlobReader(md.GetTypeSpecification((TypeSpecificationHandle)handle).Signature);
                    byte code = signature.ReadByte();
                    if (code == 0x15) code = signature.ReadByte();
                    return code is 0x11 or 0x12 ? Resolve(m, signature.ReadTypeHandle()) : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The size in bytes of an opcode's inline operand (ECMA-335
        /// Partition III); 116 marks a metadata token, -1 a switch table.
        /// Anything else reads as having no operand.
        /// </summary>
        private static int Operand(int op)
        {
            // The ranges follow the opcode table, so every opcode that carries a token maps to 116
            // and Visit and SetOutside read it, ldstr included (0x72 falls in 0x6F to 0x75).
            // Two-byte opcodes not listed read as having no operand.
            return op switch
            {
                >= 0xFE09 and <= 0xFE0E => 2, // ldarg, ldarga, starg, ldloc, ldloca, stloc
                0xFE12 => 1, // unaligned.
                0xFE06 or 0xFE07 or 0xFE15 or 0xFE16 or 0xFE1C => 116, // ldftn, ldvirtftn, initobj, constrained., sizeof
                >= 0x7B and <= 0x81 or 0x8C or 0x8D or 0x8F or >= 0xA3 and <= 0xA5
                    or 0xC2 or 0xC6 or 0xD0 => 116, // metadata tokens
                0xDD => 4, // leave
                0xDE => 1, // leave.s
                >= 0x38 and <= 0x44 => 4, // branches
                0x45 => -1, // switch
                >= 0x6F and <= 0x75 or 0x79 => 116, // metadata tokens
                >= 0x0E and <= 0x13 => 1, // short argument and local forms
                >= 0x2B and < 0x38 => 1, // short branches
                0x27 or 0x28 or 0x29 => 116, // jmp, call, calli
                0x1F => 1, // ldc.i4.s
                0x20 or 0x22 => 4, // ldc.i4, ldc.r4
                0x21 or 0x23 => 8, // ldc.i8, ldc.r8
                _ => 0,
            };
        }
    }

    /// <summary>
    /// One of the game's assemblies as read from disk: its metadata, its
    /// portable PDB when one sits beside it, and its types by full name.
    /// </summary>
    private sealed class Module
    {
        /// <summary>
        /// The assembly's simple name from its metadata, which is how other assemblies refer to it.
        /// </summary>
        internal readonly string Name;
        /// <summary>
        /// Keeps the whole image so method bodies can be read by relative virtual address.
        /// </summary>
        internal readonly PEReader Pe;
        internal readonly MetadataReader Md;
        /// <summary>
        /// Null when no file with the same base name and the .pdb extension sits beside the
        /// assembly.
        /// </summary>
        internal readonly MetadataReader? Pdb;
        /// <summary>
        /// Every type in the module, keyed by FullName, nested ones included.
        /// </summary>
        internal readonly Dictionary<string, TypeDefinitionHandle> Types = new(StringComparer.Ordinal);

        /// <summary>
        /// Both files are read fully into memory, so the readers keep no file open after
        /// construction.
        /// </summary>
        public Module(string dll)
        {
            Pe = new PEReader(System.Collections.Immutable.ImmutableArray.Create(File.ReadAllBytes(dll)));
            Md = Pe.GetMetadataReader();
            Name = Md.GetString(Md.GetAssemblyDefinition().Name);
            string pdb = Path.ChangeExtension(dll, ".pdb");
            // Only portable PDBs can be opened this way.
            if (File.Exists(pdb))
                Pdb = MetadataReaderProvider.FromPortablePdbImage(
                    System.Collections.Immutable.ImmutableArray.Create(File.ReadAllBytes(pdb))).GetMetadataReader();
            // Keyed by FullName, so nested types appear as "Outer/Inner".
            foreach (TypeDefinitionHandle t in Md.TypeDefinitions)
                Types[FullName(t)] = t;
        }

        /// <summary>
        /// Nested types join with '/', and a type with no namespace has no leading dot. For example
        /// Inner inside Ns.Outer becomes "Ns.Outer/Inner".
        /// </summary>
        public string FullName(TypeDefinitionHandle t)
        {
            TypeDefinition definition = Md.GetTypeDefinition(t);
            TypeDefinitionHandle declaring = definition.GetDeclaringType();
            return declaring.IsNil
                ? (Md.GetString(definition.Namespace) is { Length: > 0 } ns ? ns + "." : "") + Md.GetString(definition.Name)
                : FullName(declaring) + "/" + Md.GetString(definition.Name);
        }

        /// <summary>
        /// Builds the same name form as FullName from a type reference, so it can be looked up in
        /// Types.
        /// </summary>
        public string RefName(TypeReferenceHandle h, out string? assembly)
        {
            TypeReference reference = Md.GetTypeReference(h);
            EntityHandle scope = reference.ResolutionScope;
            assembly = null;
            // A nested reference recurses to its enclosing reference, which carries the assembly,
            // and appends "/" plus its own name.
            if (scope.Kind == HandleKind.TypeReference)
                return RefName((TypeReferenceHandle)scope, out assembly) + "/" + Md.GetString(reference.Name);
            // Any other scope, such as this module, leaves the assembly null, which Resolve reads
            // as this module.
            if (scope.Kind == HandleKind.AssemblyReference)
                assembly = Md.GetString(Md.GetAssemblyReference((AssemblyReferenceHandle)scope).Name);
            string ns = Md.GetString(reference.Namespace);
            return ns.Length == 0 ? Md.GetString(reference.Name) : ns + "." + Md.GetString(reference.Name);
        }

        /// <summary>Whether the method carries [CompilerGenerated].</summary>
        public bool CompilerMadeAccessor(MethodDefinitionHandle h)
        {
            // Matches the attribute by the simple name of a type reference only; an attribute
            // whose constructor is defined in this module has no such reference and does not
            // match.
            foreach (CustomAttributeHandle a in Md.GetMethodDefinition(h).GetCustomAttributes())
            {
                EntityHandle maker = Md.GetCustomAttribute(a).Constructor;
                EntityHandle type = maker.Kind == HandleKind.MemberReference
                    ? Md.GetMemberReference((MemberReferenceHandle)maker).Parent
                    : default;
                if (type.Kind == HandleKind.TypeReference
                    && Md.GetString(Md.GetTypeReference((TypeReferenceHandle)type).Name) == nameof(CompilerGeneratedAttribute))
                    return true;
            }
            return false;
        }

        /// <summary>Whether the type or the one holding it is compiler-made.</summary>
        public bool CompilerMade(TypeDefinitionHandle t)
        {
            // Walks the type and each enclosing type; compiler-generated names contain '<', as in
            // "<>c" or "<Build>d__3", which C# source names cannot.
            for (TypeDefinitionHandle? cur = t; cur is { IsNil: false } h; cur = Md.GetTypeDefinition(h).GetDeclaringType())
                if (Md.GetString(Md.GetTypeDefinition(h).Name).Contains('<')) return true;
            return false;
        }
    }
}
