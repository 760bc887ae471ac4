using System.Globalization;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Online settings: server address, account token, sync state, kept in
/// one ConfigFile at user://online.cfg and saved after every change.
///
/// Sections: [server] (url), [account] (token, trainer_id, auto_guest,
/// next_seed), [sync] (&lt;file&gt;-revision, &lt;file&gt;-hash).
/// </summary>
public static class OnlineConfig
{
    private const string Path = "user://online.cfg";
    private static ConfigFile _cfg;
    private static ConfigFile Cfg
    {
        get
        {
            if (_cfg != null)
            {
                return _cfg;
            }
            _cfg = new ConfigFile();
            // A missing or unreadable file leaves an empty config; the return code is ignored and
            // every getter then returns null.
            _cfg.Load(Path);
            return _cfg;
        }
    }

    private static string Get(string section, string key)
    {
        // Treats a missing key and an empty string alike as null, so callers only ever test for
        // null.
        return Cfg.HasSectionKey(section, key) && (string)Cfg.GetValue(section, key)
                is { Length: > 0 } v ? v : null;
    }

    private static void Set(string section, string key, string value)
    {
        // Null erases the key instead of storing an empty string, which Get would read back as
        // null anyway.
        if (value == null)
        {
            if (Cfg.HasSectionKey(section, key))
            {
                Cfg.EraseSectionKey(section, key);
            }
        }
        else
        {
            Cfg.SetValue(section, key, value);
        }
        Cfg.Save(Path);
    }

    public static string ServerUrl => Get("server", "url");

    public static string Token
    {
        get => Get("account", "token");
        set => Set("account", "token", value);
    }

    public static string TrainerId
    {
        get => Get("account", "trainer_id");
        set => Set("account", "trainer_id", value);
    }

    /// <summary>Whether the automatic guest account step is done.</summary>
    public static bool AutoGuestDone
    {
        get => Get("account", "auto_guest") == "done";
        // False erases the key, so any value other than "done" reads as not done.
        set => Set("account", "auto_guest", value ? "done" : null);
    }

    /// <summary>Pending seed, stored as a u64 string; null if unset or
    /// unparsable. Saved immediately on set.</summary>
    public static ulong? Seed
    {
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 5" read back as
        // null rather than a seed.
        get => Get("account", "next_seed") is { } s
               && ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;
        set => Set("account", "next_seed", value?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Last-uploaded revision + its hash for a file; 0/null
    /// if never.</summary>
    public static (long revision, string hash) Synced(CloudFile f)
    {
        var r = Get("sync", f.Key + "-revision");
        // An absent or unparsable revision gives 0, matching the never-synced case.
        return (r != null && long.TryParse(r, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0L,
                Get("sync", f.Key + "-hash"));
    }

    public static void SetSynced(CloudFile f, long revision, string hash)
    {
        Cfg.SetValue("sync", f.Key + "-revision", revision.ToString(CultureInfo.InvariantCulture));
        // Revision and hash are written together before one save, so they stay paired on disk.
        Cfg.SetValue("sync", f.Key + "-hash", hash);
        Cfg.Save(Path);
    }

    /// <summary>Forget every [sync] key. Keeps [server] url and the
    /// [account] keys.</summary>
    public static void ForgetSync()
    {
        if (Cfg.HasSection("sync"))
        {
            Cfg.EraseSection("sync");
        }
        Cfg.Save(Path);
    }
}
