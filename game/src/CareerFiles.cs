using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// The career run's files, on both sides of the glass. The release content
/// comes from content/career/ in the pck, beside the pokemon
/// data; the save lives in
/// user:// because the pck is read-only.
/// </summary>
public static class CareerFiles
{
    public const string ContentDir = "res://content/career";
    public const string SaveDir = "user://careers";

    /// <summary>The racing dex's name when there isn't another (`--collection NAME`).</summary>
    public const string DefaultCollection = "player";

    static string? _collectionName;
    static bool _freshCollection;

    /// <summary>What this copy ships at: Pokémon this release, the events it has, the moves it has—what the Racing Dex scores its percentage against, and the floor on every cloud.</summary>
    public static CareerContent LoadContent() =>
        RulesAdded(ReadContent().ForRelease(GameContent.LoadPack()));

    // --rules-add ids turns rules on in a running build. The comma separated
    // ids join the content, so an evolve test is `--rules-add evolvein` and
    // nothing else changes.
    static CareerContent RulesAdded(CareerContent content)
    {
        var args = Godot.OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, "--rules-add");
        // Only the first --rules-add counts. If it is the last argument, with no ids after it, the
        // content is returned unchanged.
        return i < 0 || i + 1 >= args.Length
            ? content
            : RaceRuleSwitches.WithRulesOn(content, args[i + 1].Split(','));
    }

    static CareerContent ReadContent()
    {
        const string race = "res://content/pokemon";
        // tracks.json is optional. It is passed as null when absent.
        var tracks = Godot.FileAccess.FileExists(race + "/tracks.json")
            ? GameContent.ReadText(race + "/tracks.json") : null;

        // Every file under courses/<region>/, in order.
        var courseNames = new List<string>();
        foreach (var region in Godot.DirAccess.GetDirectoriesAt(race + "/courses"))
            courseNames.AddRange(Godot.DirAccess.GetFilesAt(race + "/courses/" + region)
                .Where(f => f.EndsWith(".json"))
                .Select(f => region + "/" + f));
        // An ordinal sort makes the course order independent of culture and of the order the
        // directory lists files. Region folders are merged into one sequence by their
        // "region/file" path.
        courseNames.Sort(StringComparer.Ordinal);

        // The location details in the career's top directory, every
        // scenario-*.json in order.
        var scenarios = Godot.DirAccess.GetFilesAt(ContentDir)
            .Where(f => f.StartsWith("scenario-") && f.EndsWith(".json"))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => GameContent.ReadText("res://content/career/" + f))
            .ToArray();

        return CareerContent.FromJson(
            GameContent.ReadText("res://content/career/career.json"),
            GameContent.ReadText("res://content/career/partners.json"),
            GameContent.ReadText("res://content/career/scenario.json"),
            GameContent.ReadText("res://content/career/evolutions.json"),
            GameContent.ReadText("res://content/career/events.json"),
            GameContent.ReadText("res://content/career/wild.json"),
            tracks,
            courseNames.Select(n => GameContent.ReadText(race + "/courses/" + n)).ToArray(),
            cardsJson: Godot.FileAccess.FileExists("res://content/career/partner-cards.json")
                ? GameContent.ReadText("res://content/career/partner-cards.json") : null,
            titlesJson: Godot.FileAccess.FileExists("res://content/career/titles.json")
                ? GameContent.ReadText("res://content/career/titles.json") : null,
            coachesJson: Godot.FileAccess.FileExists("res://content/career/coaches.json")
                ? GameContent.ReadText("res://content/career/coaches.json") : null,
            cardsV6Json: Optional("partner-cards-v6.json"),
            cardsV9Json: Optional("partner-cards-v9.json"),
            regionScenarioJsons: scenarios);
    }

    /// <summary>A content file that may not be in the pck - null where it's absent.</summary>
    static string? Optional(string name) =>
        Godot.FileAccess.FileExists("res://content/career/" + name)
            ? GameContent.ReadText("res://content/career/" + name) : null;

    /// <summary>
    /// The slot is used as given in the path, with no check on its characters.
    /// </summary>
    public static string SavePath(string slot) => $"{SaveDir}/{slot}.json";

    public static string? ReadSave(string slot) =>
        Godot.FileAccess.FileExists(SavePath(slot)) ? GameContent.ReadText(SavePath(slot)) : null;

    public static void WriteSave(string slot, string json) => WriteFile(SavePath(slot), json);

    private static void WriteFile(string path, string text)
    {
        // This is made on every write, so the first save works on a machine that has no careers
        // directory yet.
        Godot.DirAccess.MakeDirRecursiveAbsolute(SaveDir);
        var tmp = path + ".tmp";
        using (var writer = Godot.FileAccess.Open(tmp, Godot.FileAccess.ModeFlags.Write))
        {
            // If the temporary file can't be opened, nothing is renamed and the existing file is
            // kept. The caller gets no sign of this beyond the logged error.
            if (writer is null) { Godot.GD.PushError($"Can't write {tmp}: {Godot.FileAccess.GetOpenError()}"); return; }
            writer.StoreString(text);
        } // disposed before the rename - still open would rename what's about to go
        // The text only takes the final name after it is fully written and closed, so a failed or
        // cut-short write leaves the old save or collection as it was.
        Godot.DirAccess.RenameAbsolute(tmp, path);
    }

    public static CollectionRules LoadCollectionRules() =>
        CollectionRules.FromJson(GameContent.ReadText("res://content/career/collection.json")).ForRelease(GameContent.LoadPack());

    /// <summary>What completing the Racing Dex is worth - the step's own file, if it has one. None until it does.</summary>
    public static DexRules LoadDexRules() =>
        Godot.FileAccess.FileExists("res://content/career/racing-dex.json")
            ? DexRules.FromJson(GameContent.ReadText("res://content/career/racing-dex.json"))
            : DexRules.None;

    /// <summary>The Racing Dex for this pack and this collection.</summary>
    public static RacingDex ReadDex(ContentPack pack, CareerContent content, CareerCollection collection) =>
        RacingDex.Read(pack, content, LoadDexRules(), collection);

    /// <summary>
    /// The collection's name - `--collection NAME`, settling a second one who
    /// played on the same machine: `user://careers/NAME-collection.json`
    /// rather than the racing dex itself.
    /// </summary>
    public static string CollectionName
    {
        // After ReadCollectionArgs this is never null, since it is at least DefaultCollection.
        get { ReadCollectionArgs(); return _collectionName!; }
    }

    public static string CollectionPath => $"{SaveDir}/{CollectionName}-collection.json";

    // `--new-collection` starts a collection named with --collection over:
    // nothing is read for it until the first write. Read once, at the first
    // ask for the collection.
    private static void ReadCollectionArgs()
    {
        // Arguments are read only once per process. Later calls keep the first result, including
        // the fresh flag.
        if (_collectionName is not null)
            return;
        _collectionName = DefaultCollection;
        bool fresh = false;
        var args = Godot.OS.GetCmdlineUserArgs();
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--collection" && i + 1 < args.Length)
            {
                var name = args[++i];
                // The name goes straight into a file name under SaveDir. It must be non-empty and
                // use only ASCII letters, digits, '-' and '_'. Anything else falls back to the
                // default.
                if (name.Length > 0 && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
                    _collectionName = name;
                else
                    Godot.GD.PushWarning($"--collection takes letters, digits, - and _ ('{name}'); using '{DefaultCollection}'.");
            }
            else if (args[i] == "--new-collection")
                fresh = true;
        // Starting over is refused for the default name, even when --collection names it
        // explicitly. The default collection can't be dropped by this flag alone.
        if (fresh && _collectionName == DefaultCollection)
        {
            Godot.GD.PushWarning("--new-collection only starts over a collection named with --collection; ignored.");
            return;
        }
        _freshCollection = fresh;
    }

    /// <summary>The racing dex, or null if it hasn't been started or won't read (the unreadable copy kept aside in case they'd like it back).</summary>
    public static CareerCollection? ReadCollection()
    {
        ReadCollectionArgs();
        // A collection started over with --new-collection reads as absent until WriteCollection
        // clears the flag. The old file stays on disk until then.
        if (_freshCollection || !Godot.FileAccess.FileExists(CollectionPath))
            return null;
        var collection = CareerCollection.FromJson(GameContent.ReadText(CollectionPath));
        if (collection is null)
        {
            var keep = CollectionPath + ".unreadable";
            // Only the first unreadable copy is kept. A later bad read never overwrites it, so the
            // earliest damaged file survives.
            if (!Godot.FileAccess.FileExists(keep))
                Godot.DirAccess.CopyAbsolute(CollectionPath, keep);
            Godot.GD.PushError(CollectionPath + " can't be read; a copy is kept as " + keep + ".");
        }
        return collection;
    }

    public static void WriteCollection(CareerCollection collection)
    {
        WriteFile(CollectionPath, collection.ToJson());
        _freshCollection = false;
        SkinWardrobe.Forget();
    }

    /// <summary>
    /// The run pays into the collection file for the collection it was played
    /// on - usually the player's: the save and the haul record the same
    /// collection. A run that carries no name, or isn't over, pays nothing.
    /// `Fresh` is false when the haul is already there; the record isn't
    /// overwritten.
    /// </summary>
    public static HaulPaid PayHaul(CareerRun run)
    {
        var name = run.Start.Collection;
        // With no collection name, or a run still going, the haul is only worked out against the
        // current collection, or an empty one. Nothing is written, and Kept is false.
        if (name is null || !run.IsOver)
            return new(CareerHauls.Haul(ReadCollection() ?? new CareerCollection(), run), false,
                run.IsOver ? GameText.Get("flow.files.haul-dev") : GameText.Get("flow.files.haul-not-over"));
        var path = $"{SaveDir}/{name}-collection.json";
        // The player's own collection goes through ReadCollection, so the fresh flag and the
        // unreadable copy apply to it. Any other named collection is read directly, with neither.
        bool player = name == CollectionName;
        var collection = player
            ? ReadCollection()
            : Godot.FileAccess.FileExists(path) ? CareerCollection.FromJson(GameContent.ReadText(path)) : null;
        // An absent or unreadable target collection pays nothing. The haul is shown against an
        // empty collection.
        if (collection is null)
            return new(CareerHauls.Haul(new CareerCollection(), run), false,
                GameText.Format("flow.files.haul-unreadable", new KeywordArgs().Set("name", name, Tone.Plain)));
        // A run already paid returns Kept true and Fresh false, and writes nothing. Paying twice
        // never adds the winnings twice.
        if (CareerHauls.Took(collection, run))
            return new(CareerHauls.Haul(collection, run), true, null);
        var haul = CareerHauls.Take(collection, run);
        // The trainer's own record of it: date from the machine's clock,
        // before the write.
        HallOfFame.Dated(collection, run, Godot.Time.GetDateStringFromSystem());
        // The player's collection is written through WriteCollection, which also clears the fresh
        // flag and calls SkinWardrobe.Forget. Other collections are only written to disk.
        if (player)
            WriteCollection(collection);
        else
            WriteFile(path, collection.ToJson());
        return new(haul, true, null, Fresh: true);
    }

    /// <summary>
    /// Teaches the run's hall-of-fame entry in its collection and writes the
    /// collection back. Null when there's nothing to teach.
    /// </summary>
    public static HallEntry? Teach(
        CareerRun run, Stat stat, Nullable<Apt> aptitude, string? favourite = null)
    {
        string? name = run.Start.Collection;
        if (name is null || !run.IsOver)
            return null;
        string path = $"{SaveDir}/{name}-collection.json";
        bool player = name == CollectionName;
        CareerCollection? collection = player
            ? ReadCollection()
            : Godot.FileAccess.FileExists(path) ? CareerCollection.FromJson(GameContent.ReadText(path)) : null;
        HallEntry? joined = collection is null ? null : HallOfFame.Joined(collection, run);
        // Nothing is written unless the collection reads and the run has a hall-of-fame entry in
        // it.
        if (joined is null)
            return null;
        HallEntry? taught = HallOfFame.Teach(
            collection!, run.Content, run.Pack, joined.Key, stat, aptitude, favourite);
        // A failed teach leaves the file as it was.
        if (taught == null)
            return null;
        if (player)
            WriteCollection(collection!);
        else
            WriteFile(path, collection!.ToJson());
        return taught;
    }

    /// <summary>
    /// The card deck a setup names: "auto", "none", or an explicit list of
    /// catalogue ids joined by '+', each parsed at the partner's bond as it
    /// stands.
    /// </summary>
    public static PartnerCard[] Deck(ContentPack pack, CareerContent content, string deck, string racer, int bond) => deck switch
    {
        "none" => [],
        "auto" => content.AutoDeck(pack, racer, bond),
        _ => [.. deck.Split('+', StringSplitOptions.RemoveEmptyEntries).Select(p => PartnerCard.Parse(p, bond))],
    };
}

/// <summary>
/// Kept is true when the collection was read and holds the run's payout. Fresh is true only when
/// this call made and wrote the payout. Note carries the reason when nothing was kept.
/// </summary>
public sealed record HaulPaid(CareerHaul Haul, bool Kept, string? Note, bool Fresh = false);
