using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Array = System.Array;
using Godot;

namespace TorsaTec.Game;

// Chansey's tips, kept on disk in the user data folder: one wording per card page.
public static class ChanseyTips {
    private const string Path = "user://chansey-tips.json";
    private static List<Kept> _kept;

    // One text per card page, in the order they were first kept.
    public static IReadOnlyList<string> Lines =>
        Load().Select(k => k.Text).ToList();

    /// <summary>Keep the wording Chansey's made for card <c>key</c>'s page <c>page</c>, replacing
    /// an earlier one for that page when the text differs. There's no limit to how many.</summary>
    public static void Keep(string key, int page, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var kept = Load();
        var id = $"{key}:{page}";
        var index = kept.FindIndex(k => k.Id == id);
        // Same text for the same page means no write.
        if (index >= 0 && kept[index].Text == text) return;
        if (index >= 0) kept[index] = new Kept(id, text);
        else kept.Add(new Kept(id, text));
        try
        {
            // The whole list is rewritten on every keep; if Open gives null, nothing is written
            // but the list in memory still holds the change.
            using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
            file?.StoreString(JsonSerializer.Serialize(kept.Select(k => new[] { k.Id, k.Text })));
        }
        catch (Exception e) { GD.PushWarning($"Chansey's tips: not kept ({e.Message})"); }
    }

    private static List<Kept> Load()
    {
        // Read from disk only once; later calls return the same list, which Keep edits in place.
        if (_kept != null) return _kept;
        _kept = new List<Kept>();
        if (!FileAccess.FileExists(Path)) return _kept;
        try
        {
            // Entries that aren't two non-empty strings are skipped, and for a repeated id the
            // first one wins.
            foreach (var pair in JsonSerializer.Deserialize<string[][]>(
                         FileAccess.GetFileAsString(Path)) ?? Array.Empty<string[]>())
                if (pair != null && pair.Length == 2 && !string.IsNullOrEmpty(pair[0]) && !string.IsNullOrEmpty(pair[1])
                    && _kept.All(k => k.Id != pair[0]))
                    _kept.Add(new Kept(pair[0], pair[1]));
        }
        catch (JsonException) { }  // an unreadable file counts as a fresh start
        return _kept;
    }

    private sealed record Kept(string Id, string Text);
}
