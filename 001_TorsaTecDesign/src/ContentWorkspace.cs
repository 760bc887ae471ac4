using System.IO.Enumeration;

namespace TorsaTec.Design;

/// The in-memory, undoable view of the game's content files.
///
/// The engine reads these as plain JSON the way it would read an archive — the session
/// index, every stats file, the ruleset, the splits, the abilities — and resolves them by
/// name. This workspace reproduces that shape without knowing any of it: it hands out file
/// names and text, keeps every edit out of the repository until it is saved, and records each
/// edit so it can be taken back.
///
/// It is the layer documented in docs/EDITOR.md ("State & Editing"): only the designer touches
/// it, the typed readers and trees sit between it and the screens, and a repository parsing one
/// file is not a problem because the engine only ever opens whole sessions.
public sealed class ContentWorkspace
{
    /// Relative paths, always with a forward slash however Windows joins them.
    public const string PackDir = "game/content/pokemon";
    public const string CareerDir = "game/content/career";
    public const string SourceDir = "content-src/pokemon";

    public ContentWorkspace(string root)
    {
        Root = Path.GetFullPath(root);
        if (!File.Exists(Path.Combine(Root, PackDir, "species.json")))
            throw new DirectoryNotFoundException(Root
                + " is not the TorsaTec repository (no " + PackDir + "/species.json)");
    }

    /// The repository root this session edits.
    public string Root { get; }

    /// Whenever on-screen lists go stale.
    public event Action? Changed;

    /// Best effort walk up from the working directory looking for the repository.
    public static string FindRoot(string? start = null)
    {
        for (var d = new DirectoryInfo(start ?? Directory.GetCurrentDirectory()); d != null;
             d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, PackDir, "species.json")))
                return d.FullName;
        throw new DirectoryNotFoundException(
            "Could not find the TorsaTec repository above " +
            (start ?? Directory.GetCurrentDirectory()));
    }

    // ---------------------------------------------------------------- files

    /// Absolute path of a repository-relative path.
    public string FullPath(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

    /// Does the name resolve to a file, as the session index lookup needs it to?
    public bool Exists(string rel) => !_gone.Contains(rel) &&
        (_current.ContainsKey(rel) || File.Exists(FullPath(rel)));

    /// Text of a file. The first read of a path is what is on the disk, everything after is
    /// the designer's version.
    public string Read(string rel)
    {
        if (_current.TryGetValue(rel, out var t))
            return t;
        if (_gone.Contains(rel))
            throw new FileNotFoundException(rel + " was deleted in this session", rel);

        var text = File.ReadAllText(FullPath(rel));
        _disk[rel] = text;
        _current[rel] = text;
        return text;
    }

    /// Text of a file, or null when there is no such file — the ruleset and the abilities are
    /// both optional the way the engine treats them.
    public string? ReadOptional(string rel) => Exists(rel) ? Read(rel) : null;

    /// An independent copy of this session: same repository, same edits, same place to find
    /// the files. The simulator may read through one as it changes things — apply a test
    /// change in memory, run the race, look at the chart, take the change back. Through the
    /// live copy a run's reads go to disk underneath the designer and its writes land where
    /// nobody asked them to, and its warm caches keep answers the test differs from: where a
    /// race got its stat tables from depended on which run happened first once before this.
    /// A snapshot saved before runs so the same run means the same thing twice.
    public ContentWorkspace Snapshot(bool saved = false)
    {
        var copy = new ContentWorkspace(Root);
        // The copy starts from the disk baseline, so a saved snapshot sees exactly what was last
        // read or saved, and paths never read fall through to the disk.
        foreach (var (k, v) in _disk) { copy._disk[k] = v; copy._current[k] = v; }
        if (!saved)
        {
            // Live edits go on top of the baseline, and deletions are copied as deletions, so the
            // copy's Exists and Dirty agree with this session's.
            foreach (var (k, v) in _current) copy._current[k] = v;
            foreach (var k in _gone) { copy._current.Remove(k); copy._gone.Add(k); }
        }
        return copy;
    }

    /// Every file an editor could open for a kind of content, live state included, in the
    /// order a catalogue lists them. Names are repository-relative.
    public IReadOnlyList<string> List(string relDir, string pattern = "*.json",
        bool recursive = false)
    {
        var dir = FullPath(relDir);
        var fromDisk = Directory.Exists(dir)
            ? Directory.GetFiles(dir, pattern, recursive
                  ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                 .Select(p => Path.GetRelativePath(Root, p).Replace('\\', '/'))
            : Enumerable.Empty<string>();
        // Files created only in memory are listed too, matched by the same directory depth and
        // pattern as the disk search.
        var created = _current.Keys.Where(k =>
            k.StartsWith(relDir + "/", StringComparison.Ordinal) &&
            (recursive || !k[(relDir.Length + 1)..].Contains('/')) &&
            FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(k)));

        // Distinct folds a file that is both on disk and edited into one entry, and sorting by the
        // name under relDir keeps the order independent of how the disk lists it.
        return fromDisk.Concat(created).Distinct().Where(p => !_gone.Contains(p))
            .OrderBy(p => p[(relDir.Length + 1)..], StringComparer.Ordinal)
            .ToList();
    }

    // ---------------------------------------------------------------- edits & undo

    /// Group everything the action writes under one name, so a form apply that rewrites a
    /// stats file, a roster and a ruleset is still one thing to take back.
    public void Edit(string label, Action change)
    {
        // A nested call joins the outer step, so one form apply stays one undo entry and the outer
        // label wins.
        if (_open != null) { change(); return; }
        _open = new Step { Label = label };
        try { change(); }
        catch
        {
            // A throw is not a rollback of what already happened — undo it by hand.
            foreach (var (rel, (before, _)) in _open.Files) Restore(rel, before);
            _open = null;
            throw;
        }
        var step = _open;
        _open = null;
        // Every file written back to its original text makes an empty step, which is dropped
        // without clearing redo or raising Changed.
        if (step.Files.Count == 0 || step.Files.All(f => f.Value.Before == f.Value.After))
            return;   // applying what is already there is not an edit
        _undo.Add(step);
        // Past UndoLimit the oldest step is dropped, so at most 200 steps can be taken back.
        if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
        _redo.Clear();
        Touch();
    }

    /// Every write goes through here so the change that started a step can be reversed.
    public void Write(string rel, string text, string? label = null)
    {
        // A bare write opens its own one-file step and re-enters through Edit.
        if (_open == null) { Edit(label ?? "Edit " + Path.GetFileName(rel), () => Write(rel, text)); return; }
        // The before text is read before the write replaces it, so the first read caches the disk
        // copy and undo has something to restore.
        var before = Exists(rel) ? Read(rel) : null;
        // A second write to the same file in one step keeps the first before, so undo goes back to
        // the state from before the step and not just before the last write.
        _open.Files[rel] = _open.Files.TryGetValue(rel, out var prev)
            ? (prev.Before, text)
            : (before, text);
        _current[rel] = text;
        _gone.Remove(rel);
    }

    /// Remove a file as far as anything else is concerned — the archive is written out whole at
    /// the end, so a deleted file simply is not in it.
    public void Delete(string rel, string? label = null)
    {
        if (_open == null) { Edit(label ?? "Delete " + Path.GetFileName(rel), () => Delete(rel)); return; }
        // Deleting a file that does not resolve records nothing, so it cannot become an undo
        // entry.
        if (!Exists(rel)) return;
        var before = Read(rel);
        _open.Files[rel] = _open.Files.TryGetValue(rel, out var prev)
            ? (prev.Before, null)
            : (before, null);
        // Restore with null marks the file gone only when the disk has it or it was read; a file
        // created in this session simply disappears.
        Restore(rel, null);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        var step = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        // Undo puts back each file's before text, where null means the file did not exist, so
        // undoing a create deletes it again.
        foreach (var (rel, (before, _)) in step.Files) Restore(rel, before);
        _redo.Add(step);
        Touch();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        var step = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        foreach (var (rel, (_, after)) in step.Files) Restore(rel, after);
        _undo.Add(step);
        Touch();
        return true;
    }

    // ---------------------------------------------------------------- save & revert

    /// Everything changed since the last save.
    public IReadOnlyList<string> Dirty => _current
        .Where(kv => !_disk.TryGetValue(kv.Key, out var t) || t != kv.Value)
        .Select(kv => kv.Key)
        .Concat(_gone.Where(rel => _disk.ContainsKey(rel) || File.Exists(FullPath(rel))))
        .OrderBy(k => k, StringComparer.Ordinal)
        .ToList();

    public bool IsDirty => Dirty.Count > 0;

    /// Dirty files whose disk copy moved since the designer saved — removing one silently
    /// would undo work someone else just changed.
    public IReadOnlyList<string> ChangedOnDisk() => Dirty
        .Where(rel => _disk.TryGetValue(rel, out var t) && File.Exists(FullPath(rel)) &&
                      File.ReadAllText(FullPath(rel)) != t)
        .ToList();

    public bool IsDeleted(string rel) => _gone.Contains(rel);

    public IReadOnlyList<string> Save()
    {
        // Dirty is taken once before writing, because every write changes _disk and would change
        // the list while it is being walked.
        var dirty = Dirty;
        foreach (var rel in dirty)
        {
            var full = FullPath(rel);
            if (_gone.Contains(rel))
            {
                if (File.Exists(full)) File.Delete(full);
                _gone.Remove(rel);
                // After a delete is saved, the path has no disk copy, so a later write to it
                // counts as a create.
                _disk.Remove(rel);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, _current[rel]);
            _disk[rel] = _current[rel];
        }
        if (dirty.Count > 0) Touch();
        return dirty;
    }

    public void Revert()
    {
        // Revert keeps the clean cached texts and only resets dirty ones; files created in this
        // session are forgotten.
        foreach (var rel in Dirty)
            if (_disk.TryGetValue(rel, out var t)) _current[rel] = t; else _current.Remove(rel);
        _gone.Clear();
        // Undo history is cleared because its before texts could point to a state that no longer
        // matches the files.
        _undo.Clear(); _redo.Clear();
        Touch();
    }

    /// Forget every edit and read everything from the disk again.
    public void Reload()
    {
        // With both caches emptied, the next Read of every path goes back to the disk.
        _disk.Clear();
        _current.Clear();
        _gone.Clear();
        _undo.Clear(); _redo.Clear();
        Touch();
    }

    // ---------------------------------------------------------------- internals

    private void Restore(string rel, string? text)
    {
        if (text == null) { _current.Remove(rel); if (_disk.ContainsKey(rel) || File.Exists(FullPath(rel))) _gone.Add(rel); }
        else { _current[rel] = text; _gone.Remove(rel); }
    }

    /// <summary>
    /// Version goes up on every change that raises Changed, so a holder can tell whether its view
    /// is stale without subscribing.
    /// </summary>
    public int Version { get; private set; }
    private void Touch() { Version++; Changed?.Invoke(); }

    private sealed class Step
    {
        public required string Label { get; init; }
        public Dictionary<string, (string? Before, string? After)> Files { get; } =
            new(StringComparer.Ordinal);
    }

    private readonly Dictionary<string, string> _disk = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _current = new(StringComparer.Ordinal);
    private readonly HashSet<string> _gone = new(StringComparer.Ordinal);
    private readonly List<Step> _undo = new(), _redo = new();
    private Step? _open;
    public const int UndoLimit = 200;
}
