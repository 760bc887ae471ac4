using Godot;
using TorsaTec.Sim;
using System;
using System.Collections.Generic;
using System.Linq;
using Json = System.Text.Json;

namespace TorsaTec.Game;

/// <summary>Sound bank.  Plays only what is listed; anything else is silent.</summary>
public sealed class SoundBank
{
    /// <summary>
    /// Root folder for all audio. Both JSON files sit here, and every stream path below is built
    /// relative to it.
    /// </summary>
    private const string Dir = "res://content/audio";
    /// <summary>
    /// Lets the hand-edited JSON files carry comments and trailing commas without failing to parse.
    /// </summary>
    private static readonly Json.JsonDocumentOptions Options =
        new() { CommentHandling = Json.JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Parsed sounds.json. Every lookup group (volume, jingles, kinds, music, screens, ambience and
    /// the rest) is read from it on demand. When the file is absent this is an empty object, so
    /// every lookup finds nothing and plays silence.
    /// </summary>
    private readonly Json.JsonElement _root;
    /// <summary>
    /// Group volume offsets in dB, read from the "volume" object with per-group defaults.
    /// </summary>
    public float SfxDb { get; }
    public float CriesDb { get; }
    public float MusicDb { get; }
    public float SetPieceDb { get; }
    public float AmbienceDb { get; }

    /// <summary>
    /// Loop points from tracks.json, keyed by the relative file string that MusicFile produces, so
    /// entry names there must match that form exactly.
    /// </summary>
    private readonly Dictionary<string, (double Start, double End)> _loops = new();
    /// <summary>
    /// Keyed by path relative to Dir. A stored null marks a file known to be absent, which stops
    /// repeated resource checks.
    /// </summary>
    private readonly Dictionary<string, AudioStream?> _cache = new();

    private SoundBank(Json.JsonElement root, Json.JsonElement? tracks)
    {
        _root = root;
        // Falls back to the default when "volume" is missing, is not an object, or lacks the key.
        // For example, with no volume block MusicDb is -12.
        static float Db(Json.JsonElement el, string key, float d) =>
            el.TryGetProperty("volume", out var vol) && vol.ValueKind == Json.JsonValueKind.Object
                && vol.TryGetProperty(key, out var v) ? v.GetSingle() : d;
        SfxDb = Db(root, "sfx", 0);
        CriesDb = Db(root, "cries", -4);
        MusicDb = Db(root, "music", -12);
        SetPieceDb = Db(root, "setPieces", -9);
        AmbienceDb = Db(root, "ambience", -9);
        // tracks.json is optional. Each entry in its "tracks" object must carry both loopStart and
        // loopEnd, since GetProperty throws when either is absent.
        if (tracks is { } tr && tr.TryGetProperty("tracks", out var loops))
        {
            foreach (var p in loops.EnumerateObject())
            {
                _loops[p.Name] = (p.Value.GetProperty("loopStart").GetDouble(),
                                  p.Value.GetProperty("loopEnd").GetDouble());
            }
        }
    }

    /// <summary>
    /// Reads both files from Dir once. A missing sounds.json gives an empty root, and a missing
    /// tracks.json gives no loop points. Parse errors propagate to the caller.
    /// </summary>
    public static SoundBank Load()
    {
        static Json.JsonElement Read(string path) =>
            Json.JsonDocument.Parse(FileAccess.GetFileAsString(path), Options).RootElement;
        var root = FileAccess.FileExists(Dir + "/sounds.json") ? Read(Dir + "/sounds.json")
                   : Json.JsonDocument.Parse("{}").RootElement;
        return new SoundBank(
            root,
            FileAccess.FileExists(Dir + "/tracks.json") ? Read(Dir + "/tracks.json") : null);
    }

    /// <summary>
    /// Keeps only the last path segment and turns spaces into underscores, so "battle/Big Hit"
    /// becomes "sfx/Big_Hit.ogg". Folder parts in the JSON values are ignored.
    /// </summary>
    private static string EffectFile(string path) =>
        "sfx/" + path.Split('/')[^1].Replace(' ', '_') + ".ogg";
    /// <summary>
    /// Names under "original/" are kept verbatim. Others are lowercased with spaces turned to
    /// hyphens under music/, so "Final Stretch" becomes "music/final-stretch.ogg".
    /// </summary>
    private static string MusicFile(string track) =>
        track.StartsWith("original/", StringComparison.Ordinal) ? track + ".ogg"
        : "music/" + track.ToLowerInvariant().Replace(' ', '-') + ".ogg";

    private AudioStream? Stream(string file)
    {
        if (_cache.TryGetValue(file, out var cached)) return cached;
        var path = Dir + "/" + file;
        // Successful loads are cached, so each file is loaded at most once per bank.
        if (ResourceLoader.Exists(path)) return _cache[file] = GD.Load<AudioStream>(path);
        // A packed release may still be downloading this file.  Leave the slot empty so the next lookup retries
        // once the pack has been staged; remembering the miss would silence that effect for the whole run.
        if (!WebPacks.AudioPending) _cache[file] = null;
        return null;
    }

    /// <summary>
    /// Yields null when the key is null, the group is missing, the group is not an object, or the
    /// key is absent.
    /// </summary>
    private string? Lookup(string group, string? key) =>
        key is not null && _root.TryGetProperty(group, out var g)
        && g.ValueKind == Json.JsonValueKind.Object && g.TryGetProperty(key, out var e)
            ? e.GetString() : null;

    /// <summary>
    /// Tries each fallback in order and skips any whose key is null, whose entry is missing, or
    /// whose file does not exist. For example, an unlisted move falls to its family's sound and
    /// then to the generic "Move" kind.
    /// </summary>
    private AudioStream? First(params (string Group, string? Key)[] lookups)
    {
        foreach (var (group, key) in lookups)
        {
            var path = Lookup(group, key);
            if (path is not null && Stream(EffectFile(path)) is { } s) return s;
        }
        return null;
    }

    public AudioStream? Jingle(string key) => First(("jingles", key));
    /// <summary>
    /// Enum names from ToString are used directly as JSON keys, so renaming an enum member breaks
    /// its mapping.
    /// </summary>
    public AudioStream? Kind(RaceEventKind kind) => First(("kinds", kind.ToString()));
    public AudioStream? Weather(Weather w) => First(("weather", w.ToString()));
    public AudioStream? Terrain(SegmentKind k) => First(("terrain", k.ToString()));
    public AudioStream? TerrainField(string key) => First(("terrains", key), ("kinds", "Terrain"));
    public AudioStream? Move(string key, MoveFamily? family) =>
        First(("moves", key), ("moveFamilies", family?.ToString()), ("kinds", "Move"));
    public AudioStream? Ability(string key, ReactionEffect? effect) =>
        First(("abilities", key), ("abilityEffects", effect?.ToString()), ("kinds", "Ability"));
    public AudioStream? Item(string key, ItemEffect? effect) =>
        First(("items", key), ("itemEffects", effect?.ToString()), ("kinds", "Item"));
    /// <summary>
    /// Cries skip sounds.json entirely; the file is found by dex number alone.
    /// </summary>
    public AudioStream? Cry(int dexId) => Stream($"cries/{dexId}.ogg");
    public AudioStream? SetPiece(string key) => First(("setPieces", key));

    /// <summary>A region's ambient bed: (stream, db offset).  Looped from its start.</summary>
    public (AudioStream? Stream, float Db) Bed(string key)
    {
        // An ambience entry is an object with a required "file" and an optional "db" offset.
        if (!(_root.TryGetProperty("ambience", out var amb)
              && amb.ValueKind == Json.JsonValueKind.Object && amb.TryGetProperty(key, out var e)))
            return (null, 0);
        var s = Stream("ambience/" + e.GetProperty("file").GetString() + ".ogg");
        // Only Ogg Vorbis streams get looping switched on here; other stream types are returned as
        // loaded.
        if (s is AudioStreamOggVorbis v) { v.Loop = true; v.LoopOffset = 0; }
        return (s, e.TryGetProperty("db", out var db) ? db.GetSingle() : 0);
    }

    /// <summary>A course's music, picked by key, then distance class, then base key, deterministically
    /// from the seed.</summary>
    public (AudioStream? Stream, (double Start, double End) Loop) Music(Course course, ulong seed)
    {
        // Strips a trailing "-distance" from the key. With key "meadow-sprint" and distance
        // Sprint, the base becomes "meadow", and the search order is "meadow-sprint", "sprint",
        // "meadow", then "default".
        var distance = course.Distance?.ToString().ToLowerInvariant();
        var basePath = distance is not null && course.Key.EndsWith("-" + distance)
            ? course.Key[..^(distance.Length + 1)] : course.Key;
        string? pick = null;
        foreach (var k in new[] { course.Key, distance, basePath, "default" })
        {
            // Without a "music" map, every candidate is skipped and no track is picked.
            if (k is null || !_root.TryGetProperty("music", out var map) || !map.TryGetProperty(k, out var e)) continue;
            // An array entry is indexed by the seed modulo its length, so the same seed always
            // gets the same track. For example, seed 7 over three tracks picks index 1.
            pick = e.ValueKind == Json.JsonValueKind.Array ? e[(int)(seed % (uint)e.GetArrayLength())].GetString() : e.GetString();
            break;
        }
        return pick is null ? (null, (0, 0)) : Track(pick);
    }

    /// <summary>A screen's track, for the time someone spends reading its tables.</summary>
    public (AudioStream? Stream, (double Start, double End) Loop) Screen(string key) =>
        Lookup("screens", key) is { } track ? Track(track) : (null, (0, 0));

    /// <summary>
    /// When tracks.json has no entry, the loop span is computed from (0, 0). A missing stream
    /// contributes length 0.
    /// </summary>
    public (AudioStream? Stream, (double Start, double End) Loop) Track(string track)
    {
        var file = MusicFile(track);
        var s = Stream(file);
        var span = AudioCatchUp.LoopSpan(_loops.GetValueOrDefault(file), s?.GetLength() ?? 0);
        // Sets the Ogg loop offset to the span start, so each repeat resumes at the loop point
        // rather than the intro.
        if (s is AudioStreamOggVorbis v) { v.Loop = true; v.LoopOffset = span.Start; }
        return (s, span);
    }
}

/// <summary>Audio preferences, applied to the master bus and each group's bus.
/// Persisted under user:// and restored at startup.</summary>
public static class AudioSettings
{
    /// <summary>
    /// The single config file that Load reads and Set rewrites in full.
    /// </summary>
    private const string Path = "user://audio.cfg";
    public static int Volume { get; private set; } = 80;  // 0..100
    public static bool Music { get; private set; } = true;
    /// <summary>Per-bus levels, 0–100 each with zero meaning off: music, sound effects, cries and announcers.</summary>
    public static int MusicLevel { get; private set; } = 100;
    public static int EffectsLevel { get; private set; } = 100;
    public static int CriesLevel { get; private set; } = 100;
    /// <summary>
    /// Defaults are the first entries of MenuSound's lists.
    /// </summary>
    public static string MenuMusic { get; private set; } = MenuSound.MenuTracks[0];
    public static string GuidingLight { get; private set; } = MenuSound.GuidingLightVersions[0].Id;

    public static bool Muted { get; private set; }
    public static bool LauncherMusic { get; private set; }  // off by default

    public const string DefaultAnnouncer = "ja";
    /// <summary>
    /// Records whether the player chose a voice. Until then, AnnouncerVoice stays at
    /// DefaultAnnouncer.
    /// </summary>
    public static bool AnnouncerPicked { get; private set; }
    public static string AnnouncerVoice { get; private set; } = DefaultAnnouncer;
    public static int AnnouncerLevel { get; private set; } = 100;
    public static string Subtitles { get; private set; } = "auto";

    /// <summary>Raised after <see cref="Set"/>, so open screens can follow the listener.</summary>
    public static event Action? Changed;
    /// <summary>
    /// When the file is missing or unreadable, ConfigFile stays empty and every GetValue returns
    /// the default given here. Levels are clamped to 0..100 on the way in.
    /// </summary>
    public static void Load()
    {
        var cfg = new ConfigFile();
        cfg.Load(Path);
        Volume = (int)(double)cfg.GetValue("audio", "volume", 80.0);
        Muted = (bool)cfg.GetValue("audio", "muted", false);
        Music = (bool)cfg.GetValue("audio", "music", true);
        MusicLevel = Math.Clamp((int)(double)cfg.GetValue("audio", "music_level", 100.0), 0, 100);
        EffectsLevel = Math.Clamp((int)(double)cfg.GetValue("audio", "effects_level", 100.0), 0, 100);
        CriesLevel = Math.Clamp((int)(double)cfg.GetValue("audio", "cries_level", 100.0), 0, 100);
        MenuMusic = (string)cfg.GetValue("audio", "menu_music", MenuSound.MenuTracks[0]);
        GuidingLight = (string)cfg.GetValue("audio", "guiding_light", MenuSound.GuidingLightVersions[0].Id);
        LauncherMusic = (bool)cfg.GetValue("audio", "launcher_music", false);
        var announcer = (string)cfg.GetValue("audio", "announcer", "off");
        // When announcer_picked was never stored, a voice counts as picked only if the stored
        // announcer is not "off", so "off" never becomes the voice.
        AnnouncerPicked = (bool)cfg.GetValue("audio", "announcer_picked", announcer != "off");
        AnnouncerVoice = AnnouncerPicked ? announcer : DefaultAnnouncer;
        AnnouncerLevel = Math.Clamp((int)(double)cfg.GetValue("audio", "announcer_level", 100.0), 0, 100);
        Subtitles = (string)cfg.GetValue("audio", "subtitles", "auto");
        // Applied after reading, so it overrides the saved flag for this run. A later Set would
        // write it out.
        if (OS.GetCmdlineUserArgs().Contains("--mute")) Muted = true;
        Controls.Load();
        Apply();
    }

    // The buses each group's level drives.
    private static readonly string[] MusicBuses = { "Music" };
    /// <summary>
    /// The effects level drives all three of these buses together.
    /// </summary>
    private static readonly string[] EffectBuses = { "Sfx", "Ui", "Cutaway" };
    private static readonly string[] CryBuses = { "Cries" };
    private static readonly string[] VoiceBuses = { "Voice" };

    /// <summary>Mute, master and music apply live; each level sets the amplifier on its own bus.</summary>
    public static void Apply()
    {
        var master = AudioServer.GetBusIndex("Master");
        // The limiter is added only while Master has no effects at all, so repeated Apply calls
        // don't stack limiters.
        if (AudioServer.GetBusEffectCount(master) == 0)
            // A hard ceiling just under 0 dB, so stacked sounds never clip.
            AudioServer.AddBusEffect(master, new AudioEffectHardLimiter { CeilingDb = -1 });
        AudioServer.SetBusMute(master, Muted);
        // Linear volume is floored at 0.0001, so a volume of 0 becomes -80 dB instead of negative
        // infinity.
        AudioServer.SetBusVolumeDb(master, Mathf.LinearToDb(Math.Max(Volume / 100f, 0.0001f)));

        // Turning music off mutes the music bus whatever its level.
        foreach (var bus in MusicBuses) Level(bus, MusicLevel, !Music);
        foreach (var bus in EffectBuses) Level(bus, EffectsLevel);
        foreach (var bus in CryBuses) Level(bus, CriesLevel);
        foreach (var bus in VoiceBuses) Level(bus, AnnouncerLevel);
    }

    /// <summary>
    /// Bus names missing from the layout are skipped. The fader is inserted at index 0, so it runs
    /// ahead of the bus's other effects. A level of 50 gives about -6 dB.
    /// </summary>
    private static void Level(string name, int level, bool off = false)
    {
        var bus = AudioServer.GetBusIndex(name);
        if (bus < 0) return;
        // Reuse the bus's amplifier if it already has one, so repeated calls don't stack effects.
        AudioEffectAmplify? fader = null;
        for (var i = 0; i < AudioServer.GetBusEffectCount(bus) && fader is null; i++)
            fader = AudioServer.GetBusEffect(bus, i) as AudioEffectAmplify;
        if (fader is null) AudioServer.AddBusEffect(bus, fader = new AudioEffectAmplify(), 0);
        fader.VolumeDb = Mathf.LinearToDb(Math.Max(level / 100f, 0.0001f));
        // Level 0 mutes the bus outright rather than relying on the -80 dB floor.
        AudioServer.SetBusMute(bus, off || level == 0);
    }

    /// <summary>
    /// Null arguments leave a setting unchanged, and levels are clamped to 0..100. Settings are
    /// applied before the file is rewritten, and Changed fires last. Passing an announcer also
    /// marks it as picked.
    /// </summary>
    public static void Set(bool? muted = null, int? volume = null, bool? music = null,
        int? musicLevel = null, int? effects = null, int? cries = null, string? menuMusic = null,
        string? guidingLight = null, bool? launcherMusic = null, string? announcer = null,
        int? announcerLevel = null, string? subtitles = null)
    {
        Muted = muted ?? Muted;
        Volume = Math.Clamp(volume ?? Volume, 0, 100);
        Music = music ?? Music;
        MusicLevel = Math.Clamp(musicLevel ?? MusicLevel, 0, 100);
        EffectsLevel = Math.Clamp(effects ?? EffectsLevel, 0, 100);
        CriesLevel = Math.Clamp(cries ?? CriesLevel, 0, 100);
        MenuMusic = menuMusic ?? MenuMusic;
        GuidingLight = guidingLight ?? GuidingLight;
        LauncherMusic = launcherMusic ?? LauncherMusic;
        if (announcer is not null) { AnnouncerVoice = announcer; AnnouncerPicked = true; }
        AnnouncerLevel = Math.Clamp(announcerLevel ?? AnnouncerLevel, 0, 100);
        Subtitles = subtitles ?? Subtitles;
        Apply();
        // A fresh ConfigFile means the saved file holds exactly the current values and nothing
        // stale.
        var cfg = new ConfigFile();
        cfg.SetValue("audio", "volume", Volume);
        cfg.SetValue("audio", "muted", Muted);
        cfg.SetValue("audio", "music", Music);
        cfg.SetValue("audio", "music_level", MusicLevel);
        cfg.SetValue("audio", "effects_level", EffectsLevel);
        cfg.SetValue("audio", "cries_level", CriesLevel);
        cfg.SetValue("audio", "menu_music", MenuMusic);
        cfg.SetValue("audio", "guiding_light", GuidingLight);
        cfg.SetValue("audio", "launcher_music", LauncherMusic);
        cfg.SetValue("audio", "announcer", AnnouncerVoice);
        cfg.SetValue("audio", "announcer_picked", AnnouncerPicked);
        cfg.SetValue("audio", "announcer_level", AnnouncerLevel);
        cfg.SetValue("audio", "subtitles", Subtitles);
        cfg.Save(Path);
        Changed?.Invoke();
    }
}
