using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;
using TorsaTec.Online;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>Scene changes between the menu and the races, and the one-shot
/// values each hands the next scene. Statics rather than an autoload; each
/// value stays until it is read.</summary>
public static class MenuLaunch
{
    public const string MenuScene = "res://scenes/Menu.tscn";
    public const string FreeRaceScene = "res://scenes/FreeRace.tscn";
    public const string ViewerScene = "res://scenes/Race.tscn";
    public const string Slot = "current";

    /// <summary>Which card each key last showed, kept for this run of the game.</summary>
    public static readonly Dictionary<string, int> LastCards = [];

    /// <summary>The menu tab to open on the next visit to the menu; read once.</summary>
    private static string _returnTab;

    /// <summary>The Free Race to launch; read once by the Free Race scene.</summary>
    private static FreeRaceLaunch _freeRace;

    /// <summary>Also one-shot: the next screen fades in, from a picture if one
    /// was given.</summary>
    private static bool _fadeIn;
    private static Texture2D _fadeFrom;

    public static bool Active { get; set; }

    public static string TakeReturnTab()
    {
        // Clears on read, so a stale tab never carries into a later visit.
        string tab = _returnTab;
        _returnTab = null;
        return tab;
    }

    /// <summary>To the title: in the browser the content packs load a frame
    /// apart first, so the page keeps drawing while they load.</summary>
    public static void OpenTitle(SceneTree tree)
    {
        if (GameSettings.InBrowser)
            OpenTitleInSteps(tree);
        else
            tree.CallDeferred(SceneTree.MethodName.ChangeSceneToFile, MenuScene);
    }

    /// <summary>
    /// Each wait yields one frame, so the page draws between the two pack loads and before the
    /// scene change.
    /// </summary>
    private static async void OpenTitleInSteps(SceneTree tree)
    {
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GameContent.LoadPack(false);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GameContent.LoadPack(true);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        tree.ChangeSceneToFile(MenuScene);
    }

    /// <summary>Has the next screen fade in, from the given picture if any.</summary>
    public static void FadeInNext(Texture2D picture = null)
    {
        _fadeIn = true;
        _fadeFrom = picture;
    }

    /// <summary>
    /// Clears both values; a second call in a row returns false and a null picture.
    /// </summary>
    public static bool TakeFadeIn(out Texture2D picture)
    {
        picture = _fadeFrom;
        bool was = _fadeIn;
        _fadeIn = false;
        _fadeFrom = null;
        return was;
    }

    /// <summary>
    /// Unpauses first, since a paused tree would carry its pause into the menu.
    /// </summary>
    public static void ToHome(Node from, string tab = "home")
    {
        _returnTab = tab;
        from.GetTree().Paused = false;
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, MenuScene);
    }

    public static void ToCareer(Node from)
        => CareerLaunch.ToCareer(from, Slot);

    public static void ToNewCareer(Node from, string racer = null)
        => CareerLaunch.ToSetup(from, Slot, racer);

    public static void ToFreeRace(Node from, string course, ulong seed, string name,
        string racer = null, HallLineup hall = null)
    {
        // Stored before the deferred change so the Free Race scene can take it on load.
        _freeRace = new FreeRaceLaunch(course, seed, racer, hall);
        LoadingCurtain.Drop(from, name);
        from.GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, FreeRaceScene);
    }

    public static FreeRaceLaunch TakeFreeRace()
    {
        // One-shot: a second call returns null until the next ToFreeRace.
        var memory = _freeRace;
        _freeRace = null;
        return memory;
    }
}

/// <summary>What Free Race should run: the course, the seed, and the racer and
/// hall picked.</summary>
public sealed record FreeRaceLaunch(string Course, ulong Seed, string Racer,
    HallLineup Hall = null);

/// <summary>Free Race's picks on disk.</summary>
public static class FreeRaceFile
{
    private const string Path = "user://free-race.json";

    /// <summary>
    /// With no file yet, the picks start empty apart from "hall".
    /// </summary>
    public static FreeRaceMemory Load()
        => Godot.FileAccess.FileExists(Path)
            ? FreeRaceMemory.FromJson(Godot.FileAccess.GetFileAsString(Path))
            : new FreeRaceMemory(null, null, "hall", null);

    public static void Save(FreeRaceMemory memory)
    {
        // Open returns null on failure; the picks are then not saved, with only a warning.
        using var file = Godot.FileAccess.Open(Path, Godot.FileAccess.ModeFlags.Write);
        if (file is null)
            GD.PushWarning($"Can't remember Free Race's picks: {Godot.FileAccess.GetOpenError()}");
        else
            file.StoreString(memory.ToJson());
    }
}

/// <summary>The trainer's own details on disk — one file (user://profile.cfg)
/// per machine, like settings: a name for the cards, the favourite card, and
/// the collection's view and filter.</summary>
public static class Profile
{
    public const string Path = "user://profile.cfg";

    /// <summary>What Name gives when none is set.</summary>
    private const string Unnamed = "Trainer";

    /// <summary>
    /// A missing or unreadable file gives the fallback, as does a missing key.
    /// </summary>
    internal static Variant Read(string key, Variant fallback, string section = "trainer")
    {
        var file = new ConfigFile();
        return file.Load(Path) != Error.Ok ? fallback : file.GetValue(section, key, fallback);
    }

    /// <summary>
    /// Loads first so other keys and sections survive the rewrite; a failed load just starts empty.
    /// </summary>
    internal static void Write(string key, Variant value, string section = "trainer")
    {
        var file = new ConfigFile();
        file.Load(Path); // a missing file is a fresh one
        file.SetValue(section, key, value);
        file.Save(Path);
    }

    /// <summary>The name as typed (up to 12 characters); blank is Unnamed.</summary>
    public static string Name
    {
        get
        {
            // Read as "" when unset; blank or whitespace-only reads as Unnamed.
            string typed = ((string)Read("name", "")).Trim();
            return typed.Length > 0 ? typed : Unnamed;
        }
        // Trimmed, then cut to 12 characters; a blank name is stored as "".
        set => Write("name", value.Trim().Length > 0 ? value.Trim()[..System.Math.Min(12, value.Trim().Length)] : "");
    }

    /// <summary>Keeps the name the server gave; its stand-in for none is
    /// stored as blank.</summary>
    public static void TakeServerName(string name)
        => Name = name == Unnamed ? "" : name;

    /// <summary>True once a name has been chosen.</summary>
    public static bool HasName => ((string)Read("name", "")).Trim().Length > 0;

    /// <summary>What a card shows: the name, or the stand-in when there is none.</summary>
    public static string Shown => HasName ? Name : DefaultName;

    /// <summary>The stand-in for no name, in the game's text.</summary>
    public static string DefaultName => GameText.Get("menu.trainer.default-name");

    /// <summary>The stand-in where the saved name is Unnamed, else the name itself.</summary>
    public static string Show(string name) => name == Unnamed ? DefaultName : name;

    /// <summary>True when a saved name is the stand-in for none.</summary>
    public static bool IsDefault(string name) => name == Unnamed;

    /// <summary>The favourite card's id, or null for none — saved alongside
    /// the name.</summary>
    public static string Favourite
    {
        get
        {
            string favourite = (string)Read("favourite", "");
            return favourite.Length > 0 ? favourite : null;
        }
        set => Write("favourite", value ?? "");
    }

    /// <summary>Which collection view to show, remembered between visits;
    /// anything unknown reads as "all".</summary>
    public static string CollectionView
    {
        get
        {
            string view = (string)Read("collection_view", "all");
            // Only views CollectionPage knows are returned, so a stale value can't select a
            // missing view.
            return CollectionPage.Views.Contains(view) ? view : "all";
        }
        set => Write("collection_view", value);
    }

    /// <summary>The collection's filter, remembered between visits; "all" by
    /// default.</summary>
    public static string CollectionFilter
    {
        get => (string)Read("collection_filter", "all");
        set => Write("collection_filter", value);
    }
}

/// <summary>What the home screen last saw, kept in the profile's "home"
/// section so the next visit can tell what is new.</summary>
public static class HomeSeen
{
    private static Variant Read(string key, Variant fallback)
        => Profile.Read(key, fallback, "home");

    private static void Write(string key, Variant value)
        => Profile.Write(key, value, "home");

    /// <summary>The Team Trials night last seen; empty when none.</summary>
    public static string TeamNight => (string)Read("team_night", "");

    /// <summary>Week and place of the team's last finish, as last seen.</summary>
    public static string TeamWeek => (string)Read("team_week", "");

    /// <summary>
    /// 0 when no place was recorded.
    /// </summary>
    public static int TeamPlace => (int)Read("team_place", 0);

    /// <summary>The night's token: its opening unix second. Empty for no night
    /// (TeamTrialsNow.LastNight).</summary>
    public static string Night(TeamTrialsNow now)
        => now.LastNight?.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>Remembers the Team Trials state as seen now.</summary>
    public static void SawTeam(TeamTrialsNow now)
    {
        Write("team_night", Night(now));
        Write("team_week", now.Week);
        // A missing place is stored as 0, matching TeamPlace's fallback.
        Write("team_place", now.Place ?? 0);
    }

    /// <summary>The join box's text, remembered.</summary>
    public static string Join
    {
        get => (string)Read("join", "");
        set => Write("join", value);
    }

    /// <summary>A remembered friend race number; 0 for none.</summary>
    public static long FriendRace
    {
        get => (long)Read("friend_race", 0L);
        set => Write("friend_race", value);
    }

    /// <summary>The game version last seen here.</summary>
    public static string Version
    {
        get => (string)Read("version", "");
        set => Write("version", value);
    }

    /// <summary>The community Discord link has been opened at least once.</summary>
    public static bool DiscordOpened
    {
        get => (bool)Read("discord_opened", false);
        set => Write("discord_opened", value);
    }

    /// <summary>How many times the Discord prompt has been shown.</summary>
    public static int DiscordShown
    {
        get => (int)Read("discord_shown", 0);
        set => Write("discord_shown", value);
    }

    /// <summary>The setup's lead egg as last seen (-1 for none), and the
    /// lures count.</summary>
    public static int Egg => (int)Read("egg", -1);

    public static int Lures => (int)Read("lures", 0);

    /// <summary>The open difficulty levels by key, comma-separated, as last seen.</summary>
    public static string Levels => (string)Read("levels", "");

    /// <summary>
    /// Only levels that are open and have a positive Unlock count, so levels open from the start
    /// are left out.
    /// </summary>
    public static IReadOnlyList<DifficultyLevel> Opened(CareerContent content, CareerCollection collection)
        => [.. CareerSetup.Difficulties(content, collection)
            .Where(c => c.Open && c.Level.Unlock > 0)
            .Select(c => c.Level)];

    /// <summary>Remembers the setup's lead egg, lures and open levels.</summary>
    public static void SawSetup(ContentPack pack, CareerContent content, CareerCollection collection)
    {
        var egg = collection.DefaultEgg(pack);
        // -1 marks no lead egg, matching Egg's fallback.
        Write("egg", egg?.Id ?? -1);
        Write("lures", collection.Lures);
        // Keys joined with commas; no open levels store "".
        Write("levels", string.Join(",", Opened(content, collection).Select(l => l.Key)));
    }
}

/// <summary>What the last saved career shows on the menu, read off the save.</summary>
public sealed class CareerSummary
{
    /// <summary>The career's racer.</summary>
    public required Species Racer { get; init; }
    public bool Shiny { get; init; }

    /// <summary>The scenario's name, and the turn shown as year and month — or
    /// the finale once the career is over.</summary>
    public string Scenario { get; init; } = "";
    public int Turn { get; init; }
    public int Turns { get; init; }
    public bool Over { get; init; }
    public string Year { get; init; } = "";
    public string Month { get; init; } = "";

    /// <summary>The next goal race from this turn on; null once over.</summary>
    public CalendarRace Goal { get; init; }

    /// <summary>The racer's five stats, their caps, and energy.</summary>
    public int[] Stats { get; init; } = new int[5];
    public int[] Caps { get; init; } = new int[5];
    public int Energy { get; init; }
    public int EnergyMax { get; init; }

    /// <summary>How the racer is feeling.</summary>
    public Mood Mood { get; init; }

    /// <summary>The partner cards: species and bond level.</summary>
    public IReadOnlyList<(Species Pack, int BondLevel)> Partners { get; init; } = [];

    /// <summary>Off the save file, or null when there is no readable career
    /// there. This runs at a scene's start, so it never throws.</summary>
    public static CareerSummary Read(ContentPack pack, CareerContent content, string slot)
    {
        string text = CareerFiles.ReadSave(slot);
        // No save in the slot means no summary.
        if (text is null)
            return null;
        try
        {
            var save = System.Text.Json.JsonSerializer.Deserialize<CareerSave>(
                text, CareerRun.SaveOptions);
            // A save whose racer this pack doesn't know is treated as unreadable.
            var racer = save is null ? null : pack.FindSpecies(save.State.Species);
            if (racer is null)
                return null;

            // Year and month come from the career's own calendar; a finished
            // career shows the finale instead.
            var view = CareerRun.Begin(content, pack, save.Begins);
            int turns = content.Rules.Turns;
            int turn = save.State.Turn;
            // Over once the turn passes the rule's count or an end is recorded, whichever comes
            // first.
            bool over = turn > turns || save.State.Ended is not null;
            var (year, half) = over
                ? (GameText.Get("menu.career.over"), CareerShown.ShownFinale(content.Scenario))
                : (CareerScreenWords.Year(view.Content, turn),
                    CareerScreenWords.Half(view.Content, turn));

            // Partners whose species this pack can't name are left out.
            static List<(Species Pack, int BondLevel)> Read(ContentPack pack, CareerSave save)
                => [.. (save.Start.Deck ?? []).Select(p => (pack.FindSpecies(p.Species), p.BondLevel))
                    .Where(p => p.Item1 is not null)
                    .Select(p => (p.Item1, p.BondLevel))];
            // A missing deck gives an empty list.
            var partners = Read(pack, save);

            return new CareerSummary
            {
                Racer = racer,
                Shiny = save.Start.Shiny,
                Turn = System.Math.Min(turn, turns),
                Turns = turns,
                Over = over,
                Scenario = CareerShown.ShownName(content.Scenario),
                Year = year,
                Month = half,
                Goal = over ? null : view.Content.Scenario.Goals.Where(g => g.Turn >= turn)
                    .MinBy(g => g.Turn),
                Stats = [.. save.State.Stats],
                Caps = [.. view.Caps],
                Energy = save.State.Energy,
                EnergyMax = save.State.EnergyMax,
                Mood = save.State.Mood,
                Partners = partners,
            };
        }
        catch (Exception ex)
        {
            // Any failure while reading becomes a warning and no summary, so the menu still opens.
            GD.PushWarning($"The menu couldn't read the saved career ({ex.Message}).");
            return null;
        }
    }
}
