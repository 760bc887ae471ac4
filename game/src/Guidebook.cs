using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// The Guidebook's state between its screen and the rest of the game: which pages read now, which
/// are new this run or not yet read, and the shell actions that open the book. A page that opens
/// during a run is announced by the toast; the pages read are kept in the settings file.
/// </summary>
public static class Guidebook
{
    /// <summary>Opens the book over a node at a page (null for the usual first page); set by Install.</summary>
    public static Action<Node, string> Open;

    private static IReadOnlySet<string> _open;
    private static bool _allOpen;
    private static readonly List<string> _new = new();
    private static HashSet<string> _known;

    /// <summary>Hooks the book into the game once: the keyword cards' Guidebook line and the
    /// pause row open it, and every change to the guide's progress looks for newly open pages.</summary>
    public static void Install()
    {
        if (Open != null) return;
        Open = (over, id) => GuidebookScreen.Show(over, id);
        KeywordCards.Guidebook = id => GuidebookScreen.Show(null, id);
        CareerGuide.Changed += Refresh;
        Refresh();
    }

    /// <summary>The pages that read now.</summary>
    public static IReadOnlySet<string> OpenNow => _open ?? Reread();

    /// <summary>Every page reads at once.</summary>
    public static bool AllOpen { get { _ = OpenNow; return _allOpen; } }

    /// <summary>The pages that opened during this run, in the order they opened.</summary>
    public static IReadOnlyList<string> New => _new;

    /// <summary>The open pages that carry the NEW mark: new this run, or never read.</summary>
    public static IReadOnlyList<string> Fresh =>
        GuidebookIndex.Fresh(GameText.Table, OpenNow, _new, Known());

    /// <summary>The book has a page to read.</summary>
    public static bool Ready => OpenNow.Count > 0;

    /// <summary>Whether a page reads now.</summary>
    public static bool IsOpen(string id) => OpenNow.Contains(id);

    /// <summary>The pause row's line: how much of the book reads.</summary>
    public static string RowLine()
    {
        var total = GameText.Table.Keywords.Count.ToString();
        return AllOpen
            ? GameText.Format("guide.book.count-all", new KeywordArgs().Set("total", total))
            : GameText.Format("guide.book.count", new KeywordArgs().Set("met", OpenNow.Count.ToString()).Set("total", total));
    }

    /// <summary>Reads the open pages again; the pages that opened since the last look are new
    /// this run and go to the toast.</summary>
    public static void Refresh()
    {
        var before = _open;
        var wasAll = _allOpen;
        var now = Reread();
        // The first look only learns what is open; nothing opened under the player's eye yet.
        if (before == null) return;
        var opened = GameText.Table.Keywords.Keys.Where(id => now.Contains(id) && !before.Contains(id)).ToList();
        if (opened.Count == 0) return;
        _new.AddRange(opened.Where(id => !_new.Contains(id)));
        GuidebookToast.Note(opened, _allOpen && !wasAll);
    }

    /// <summary>A page was read: it loses its NEW mark.</summary>
    public static void Read(string id)
    {
        _new.Remove(id);
        Known().Add(id);
    }

    /// <summary>Writes the pages read to the settings file.</summary>
    public static void Keep() => GameSettings.SetGuidebookKnown(Known().ToArray());

    private static IReadOnlySet<string> Reread()
    {
        var progress = CareerGuide.Now;
        var finished = CareerGuide.Finished();
        _allOpen = GuidebookIndex.AllOpen(progress, finished);
        return _open = GuidebookIndex.Open(GameText.Table, progress, finished, CareerGuide.Seen);
    }

    // Null in the file means no list was ever written: every open page then counts as read, so a
    // first run marks only what opens during it.
    private static HashSet<string> Known() =>
        _known ??= GameSettings.GuidebookKnown is { } ids ? new HashSet<string>(ids) : new HashSet<string>(GameText.Table.Keywords.Keys);
}
