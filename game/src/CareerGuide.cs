using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The guide's memory, kept in the [guide] section of profile.cfg and read afresh each time.
/// The delay each tip weighs is the runs finished in a collection.
/// </summary>
public static class CareerGuide
{
    /// <summary>
    /// The guide's keys share profile.cfg with other sections, so every write loads the file first
    /// and only sets its own keys.
    /// </summary>
    private const string Path = "user://profile.cfg", Section = "guide";

    public static GuideProgress Now
    {
        get
        {
            ConfigFile file = new();
            if (file.Load(Path) != Error.Ok)
            {
                // A missing or unreadable file means the player has not yet chosen between
                // guidance and skipping.
                return GuideProgress.Unasked;
            }

            return GuideProgress.Read(
                (string)file.GetValue(Section, "mode", ""),
                (string)file.GetValue(Section, "met", ""),
                (int)file.GetValue(Section, "from", 0),
                (string)file.GetValue(Section, "said", ""),
                (string)file.GetValue(Section, "quiet", "") == "1");
        }
    }

    public static void Save(GuideProgress p)
    {
        ConfigFile file = new();
        // The load result is ignored: with no file yet, the save starts a fresh one holding only
        // this section.
        file.Load(Path);
        file.SetValue(Section, "mode", p.ModeText);
        file.SetValue(Section, "met", p.MetText);
        file.SetValue(Section, "from", p.From);
        file.SetValue(Section, "said", p.SaidText);
        file.SetValue(Section, "quiet", p.Quiet ? "1" : "");
        file.Save(Path);
        // Listeners hear of every saved change, but not of newly seen keywords, which See writes
        // without raising it.
        Changed?.Invoke();
    }

    public static event Action? Changed;

    /// The runs finished toward a collection, however it is loaded.
    public static int Finished(CareerCollection? collection) => collection?.Hauls.Count ?? 0;

    /// This career's own folder and file.
    public static int Finished() => Finished(CareerFiles.ReadCollection());

    /// The folder of the career a run belongs to.
    public static int? FinishedFor(CareerRun run)
    {
        string? name = run.Start.Collection;
        if (name == null)
        {
            // A run with no collection named gives null rather than zero, so a caller can tell
            // "unknown" from "none finished".
            return null;
        }

        if (name == CareerFiles.CollectionName)
        {
            return Finished(CareerFiles.ReadCollection());
        }

        string path = "user://careers/" + name + "-collection.json";
        // A collection whose file is absent counts as zero runs finished.
        return Godot.FileAccess.FileExists(path) ? Finished(CareerCollection.FromJson(GameContent.ReadText(path))) : 0;
    }

    /// <summary>
    /// Choosing guidance or replaying starts the count of delays from the runs finished so far.
    /// </summary>
    public static void Choose(bool guided) => Save(guided ? GuideProgress.Begin(Finished()) : GuideProgress.Skip);

    public static void Replay() => Save(GuideProgress.Begin(Finished()));

    /// Guided, and no meeting has happened yet.
    public static bool Fresh
    {
        get
        {
            GuideProgress now = Now;
            // The null and Met checks guard a progress read from a half-written section.
            return now != null && now.Mode == GuideMode.Guided && now.Met != null && now.Met.Count == 0;
        }
    }

    /// Whether a tip should speak now.
    public static bool TipDue(string tip, CareerCollection? collection) => Now.TipDue(tip, Finished(collection));

    /// Marks a tip as said; saved only when that changes anything.
    public static void Say(string tip)
    {
        GuideProgress now = Now;
        GuideProgress after = now.Say(tip);
        // The progress methods hand back the same object when nothing changes, so reference
        // equality is enough to skip a write.
        if (!ReferenceEquals(now, after))
        {
            Save(after);
        }
    }

    public static void Hush(bool quiet)
    {
        GuideProgress now = Now, after = now.Hush(quiet);
        if (!ReferenceEquals(now, after))
        {
            Save(after);
        }
    }

    public static void Meet(string meeting)
    {
        GuideProgress now = Now, after = now.Meet(meeting);
        if (!ReferenceEquals(now, after))
        {
            Save(after);
        }
    }

    /// The keywords the player has already hovered.
    public static IReadOnlySet<string> Seen => new HashSet<string>(ReadSeen());

    /// Ones the player hovered. An id already seen is not written again.
    public static void See(IEnumerable<string> ids)
    {
        List<string> seen = ReadSeen();
        int before = seen.Count;
        foreach (string id in ids)
        {
            if (!seen.Contains(id))
            {
                seen.Add(id);
            }
        }

        // Nothing new was hovered, so the file is left untouched.
        if (seen.Count == before)
        {
            return;
        }

        ConfigFile file = new();
        file.Load(Path);
        // Ids are joined with commas, so an id holding a comma would be split in two when read
        // back.
        file.SetValue(Section, "seen", string.Join(",", seen));
        file.Save(Path);
    }

    private static List<string> ReadSeen()
    {
        ConfigFile file = new();
        if (file.Load(Path) != Error.Ok)
        {
            return [];
        }

        string saved = (string)file.GetValue(Section, "seen", "");
        // Empty and padded entries are dropped, so a trailing comma or spaces in the file add no
        // blank id.
        return saved.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
    }
}
