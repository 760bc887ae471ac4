using Godot;
using TorsaTec.Design.Skins;

namespace TorsaTec.Game.Designer;

/// What the editors know about their place, handed down by the tools panel: the skin's parts (for
/// the overlay menu), the preview's colour ticks (drawn under the stops), and the pack's palette
/// library — the named bars a ramp slot picker can point at.
public sealed class SkinEditContext
{
    public SkinParts? Parts { get; init; }
    /// Named palettes for the slot pickers — the skin's `palettes` entries, read at edit time.
    public IReadOnlyDictionary<string, SkinRamp> Palettes { get; set; } = new Dictionary<string, SkinRamp>();
    /// Write a freshly minted palette back into the pack under this name. The callback restocks:
    /// the caller re-reads the pack's palettes into <see cref="Palettes"/> and hands the completion
    /// the ramp as it now stands there — minting assigns the next free colours, which may differ
    /// from where the ramp started.
    public System.Action<SkinRamp, System.Action<string>> SavePalette { get; init; } = (_, _) => { };
    /// The overlays' artwork as a palette — the picture tool's origin.
    public System.Action<int, System.Action<uint[]>> FromPicture { get; init; } = (_, _) => { };

    /// <summary>
    /// One shared empty list is given to every bar whose key has no ticks, so it must never be
    /// modified.
    /// </summary>
    static readonly List<(double Size, int Count)> None = new();

    public List<string> PartNames(IEnumerable<string>? also = null)
    {
        // Line parts are left out. The other parts are listed largest share first, and with no
        // parts the list starts empty.
        var names = Parts?.Parts.Where(p => p.Role != "line")
            .OrderByDescending(p => p.Share).Select(p => p.Name).ToList() ?? new List<string>();
        // Extra names are appended only if they are absent, so the list has no duplicates from
        // this step.
        foreach (var n in also ?? Array.Empty<string>()) if (!names.Contains(n)) names.Add(n);
        return names;
    }

    readonly List<(string Key, SkinRampEditor Bar)> _bars = new();
    IReadOnlyDictionary<string, List<(double Size, int Count)>> _ticks = new Dictionary<string, List<(double, int)>>();

    /// Weak registration: a bar wholly replaced (its part's markings rebuilt) drops from the list
    /// on the next pass, so tick pushes never reach a freed node.
    public void Register(string key, SkinRampEditor bar)
    {
        // Dead or queued-for-deletion bars are pruned here, along with any earlier entry for this
        // same bar. Re-registering a bar under a new key replaces its old key.
        _bars.RemoveAll(b => !GodotObject.IsInstanceValid(b.Bar) || b.Bar.IsQueuedForDeletion() || b.Bar == bar);
        _bars.Add((key, bar));
        // A bar that registers after a push still gets the latest ticks for its key.
        bar.Ticks = _ticks.TryGetValue(key, out var t) ? t : None;
    }

    /// Push fresh ticks into every registered bar, matching by key.
    public void ShowTicks(IReadOnlyDictionary<string, List<(double, int)>> ticks)
    {
        // The ticks are stored so that bars registering later pick them up too.
        _ticks = ticks;
        foreach (var (key, bar) in _bars)
            if (GodotObject.IsInstanceValid(bar))
                bar.Ticks = ticks.TryGetValue(key, out var t) ? t : None;
    }
}
