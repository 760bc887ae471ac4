using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Design.Skins;
using TorsaTec.Sim;
using FileAccess = Godot.FileAccess;
namespace TorsaTec.Game;

public static class SkinWardrobe
{
    const string Path = "user://profile.cfg";
    const string Section = "skins";
    const string RecordsPath = "user://trainer-records.json";
    static CareerContent Content => _content ??= CareerFiles.LoadContent();
    static CareerContent? _content;
    static (string Print, IReadOnlyList<SkinProgress> Progress, CareerCollection Collection)? _read;

    public static IReadOnlyList<SkinProgress> Progress(ContentPack pack)
    {
        string scores = CareerFiles.CollectionPath;
        string cacheKey = $"{SkinArt.Version}|{Modified(scores)}|{Modified(RecordsPath)}";
        // The cache key joins the art version with both files' modification times, so new skin art
        // or a change to either file forces a fresh read.
        if (_read is { } cached && cached.Print == cacheKey) return cached.Progress;
        // The print is the modification times of both files the wardrobe reads - the collection
        // and the trainer records - so a change to either forgets the read.
        var collection = CareerFiles.ReadCollection();
        var read = Read(pack, collection, collection?.Hall ?? []);
        _read = (cacheKey, read, collection);
        // Cached looks are built from the progress being replaced, so they are dropped together
        // with it.
        _looks.Clear();
        return read;
    }

    static IReadOnlyList<SkinProgress> Read(ContentPack pack, CareerCollection? collection,
        IReadOnlyList<HallEntry> hall)
    {
        var ruleset = CareerFiles.LoadDexRules();
        // The friend tiers resolve against the records this device keeps.
        var records = Records();
        IReadOnlyList<HallEntry>? winners = records is null ? null
            : Design.Skins.SkinUnlocks.FriendWinners(
                records.FriendWins.Select(w => (w.Seed, w.Start, w.Species)), hall);
        return Design.Skins.SkinUnlocks.Read(SkinArt.Book.Skins, hall,
            key => pack.FindSpecies(key)?.Id ?? 0,
            h => { var d = RacingDex.Read(pack, Content, ruleset, h); return (d.Won, d.Total); },
            winners, SkinArt.Book.Events, collection?.Entries ?? []);
    }
    public static IReadOnlyList<SkinMove> Moved(ContentPack pack, HallEntry entry)
    {
        // This call fills the cache, so the collection taken next is the one the current progress
        // came from.
        var now = Progress(pack);
        var was = _read?.Collection;
        // Unlocks are read a second time with this hall entry taken out, and that read is compared
        // with the current one, so only what this entry changed is reported.
        return Design.Skins.SkinUnlocks.Moved(
            Read(pack, was, Design.Skins.SkinUnlocks.Without(was?.Hall ?? [], entry)), now);
    }
    public static void Forget() => _read = null;
    /// <summary>
    /// A missing file counts as time 0, so creating the file later still changes the key.
    /// </summary>
    static ulong Modified(string path) => FileAccess.FileExists(path) ? FileAccess.GetModifiedTime(path) : 0;
    public static void KeepRecords(Online.TrainerRecords records)
    {
        // Rewrite only what changed: every race reads the records and the Trainer screens
        // call this on entry, and the cache key holds the file's modification time, so an
        // unconditional write re-armed the very read it guards on each of them.
        string json = Online.OnlineJson.Write(records);
        if (FileAccess.FileExists(RecordsPath) && FileAccess.GetFileAsString(RecordsPath) == json)
            return;
        using var file = FileAccess.Open(RecordsPath, FileAccess.ModeFlags.Write);
        file?.StoreString(json);
        // The cache is also dropped here because a rewrite inside the same second may leave the
        // modification time, and so the key, unchanged.
        _read = null;
    }

    // How many of this species your trainer houses right now - the filling the box earns,
    // not what you once caught: a tenth one is not "new" but it still counts.
    public static int Lent(string species)
        => Records()?.Lent?.GetValueOrDefault(species) ?? 0;
    public static int CoachLent(ulong seed, string racer)
        => Records()?.CoachLent?.GetValueOrDefault(Online.CoachCodes.Key(seed, racer)) ?? 0;
    static Online.TrainerRecords? Records()
        => FileAccess.FileExists(RecordsPath)
            ? Online.OnlineJson.Read<Online.TrainerRecords>(FileAccess.GetFileAsString(RecordsPath)) : null;

    // One fact, one place: the wardrobe reads the ledger (Earned / Unseen), which in turn
    // reads the shared unlock point (Design.Skins.SkinUnlocks) the Gallery also shows skins by.
    public static IEnumerable<SkinProgress> Earned(ContentPack pack)
        => Progress(pack).Where(p => p.Earned);

    // Earned skins not yet announced, kept between runs in the profile.
    public static IReadOnlyList<SkinProgress> Unseen(ContentPack pack)
    {
        var seen = Seen;
        return Earned(pack).Where(p => !seen.Contains(p.Skin.Key)).ToArray();
    }
    public static void See(string skin)
    {
        var seen = Seen;
        if (!seen.Add(skin)) return;
        // Sorting with an ordinal comparer makes the same set always write the same string.
        Write("seen", string.Join(',', seen.OrderBy(s => s, StringComparer.Ordinal)));
    }

    public static string LineOf(string species) => Content.Evolutions.First(species);
    public static IReadOnlyList<Species> Line(ContentPack pack, string species)
    {
        string line = LineOf(species);
        // Lines are cached for the lifetime of the process and are never cleared, even when
        // Progress reads afresh.
        return _lines.TryGetValue(line, out var cached) ? cached
            : _lines[line] = pack.Species.Where(s => LineOf(s.Key) == line).OrderBy(s => s.Id).ToArray();
    }
    static readonly Dictionary<string, IReadOnlyList<Species>> _lines = [];

    // The looks one racer's line may wear, kept until Progress() reads the collection afresh.
    public static IReadOnlyList<RacerLook> Looks(ContentPack pack, Species species)
    {
        // Progress must run before the looks cache is checked, because a fresh read empties that
        // cache.
        var progress = Progress(pack);
        string line = LineOf(species.Key);
        if (_looks.TryGetValue(line, out var cached)) return cached;
        // When the pack holds no species of this line, the racer's own id stands in, so the list
        // is never empty.
        var lineIds = Line(pack, species.Key).Select(s => s.Id).DefaultIfEmpty(species.Id).ToArray();
        return _looks[line] = Design.Skins.RacerLooks.For(lineIds, SkinArt.Book, progress,
            _read?.Collection?.Entries ?? [], _read?.Collection?.Hall ?? [],
            key => pack.FindSpecies(key)?.Id ?? 0);
    }
    static readonly Dictionary<string, IReadOnlyList<RacerLook>> _looks = [];

    // What this one wears if it lines up - the line's pick, and the shiny or rare-shiny
    // treatment when your collection proves the matching catch.
    public static RacerLook Worn(ContentPack pack, Species species)
    {
        var (shiny, rare) = Shine(pack, species);
        return Design.Skins.RacerLooks.Worn(Looks(pack, species), Pick(species.Key), species.Id, shiny, rare);
    }
    public static (string? Skin, bool Shiny) WearFor(ContentPack pack, Species species, bool shiny, bool rare = false)
        => Design.Skins.RacerLooks.Shows(
            Design.Skins.RacerLooks.Worn(Looks(pack, species), Pick(species.Key), species.Id, shiny, rare), shiny);
    public static (string? Skin, bool Shiny) WearFor(ContentPack pack, Species species)
    {
        var (shiny, rare) = Shine(pack, species);
        return WearFor(pack, species, shiny, rare);
    }
    static (bool Shiny, bool Rare) Shine(ContentPack pack, Species species)
    {
        Progress(pack); // the read fixes the collection
        // The shiny flags come only from catches of this exact species, not from the rest of its
        // line.
        var entries = (_read?.Collection?.Entries ?? []).Where(e => e.Species == species.Key).ToArray();
        return (entries.Any(e => e.Shiny), entries.Any(e => e.RareShiny));
    }
    static bool Rare(ContentPack pack, Species species)
    {
        Progress(pack);
        return Design.Skins.RacerLooks.Rare(_read?.Collection?.Entries ?? [], species.Key, LineOf);
    }

    // One colour way per family until you choose otherwise - the line's record when you pick.
    public static string? Pick(string species) => Picks.GetValueOrDefault(LineOf(species));
    public static void Wear(string species, string? skin)
    {
        var picks = Picks;
        // A null skin removes the line's entry, which puts the family back on its default look.
        if (skin is null) picks.Remove(LineOf(species)); else picks[LineOf(species)] = skin;
        Write("worn", Design.Skins.WornPicks.Write(picks));
    }
    static Dictionary<string, string> Picks => Design.Skins.WornPicks.Parse(Read("worn"));
    static HashSet<string> Seen => Read("seen").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    static string Read(string key)
    {
        var file = new ConfigFile();
        // A missing or unreadable profile reads as an empty value, so there are no picks and
        // nothing has been seen.
        return file.Load(Path) != Error.Ok ? "" : (string)file.GetValue(Section, key, "");
    }

    static void Write(string key, string value)
    {
        var file = new ConfigFile();
        // The load result is ignored so other keys in the section are kept when the file exists. A
        // missing or unreadable file is saved back holding only this key.
        file.Load(Path);
        file.SetValue(Section, key, value);
        file.Save(Path);
    }

    // Dresses your racer in the race result with the look it has earned.
    public static void Dress(RaceResult result, int yours, ContentPack pack)
    {
        // An index outside the field means there is no player racer to dress, and the result is
        // left as it is.
        if (yours < 0 || yours >= result.Racers.Length) return;
        var racer = result.Racers[yours];
        // A racer that already carries a skin keeps it.
        if (racer.Entry.Skin is not null) return;
        // The rare treatment is asked for only when this entry is shiny.
        var (skin, wearShiny) = WearFor(pack, racer.Species, racer.Entry.Shiny,
            racer.Entry.Shiny && Rare(pack, racer.Species));
        // No change is noted where nothing will show.
        if (skin is null && wearShiny == racer.Entry.Shiny) return;
        // The racer and its entry are records, so a changed copy is built and put back into the
        // array.
        result.Racers[yours] = racer with { Entry = racer.Entry with { Skin = skin, Shiny = wearShiny } };
    }

    // The skin a racer wears this race - the colour way, shiny where the player holds it.
    public static Design.Skins.Skin Look(Species species, string wear, bool shiny) => SkinArt.For(species, wear, shiny);
}
