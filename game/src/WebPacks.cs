using Godot;

namespace TorsaTec.Game;

/// <summary>The web build's later download. The rest of the audio arrives in the background after the first frame. Once the page says its copy is there, it is loaded as a resource pack. Nothing waits on it. If the page fetches none, or the download isn't a pack, the game plays on without music or cries.</summary>
public partial class WebPacks : Node
{
    private const string AudioPath = "/tmp/poke-audio.pck";

    /// <summary>Whether the rest of the audio is still on its way. It is true on the web build from the start until the pack has landed or failed.</summary>
    public static bool AudioPending { get; private set; }

    /// <summary>Raised once the pack has loaded.</summary>
    public static event System.Action? AudioArrived;

    public override void _Ready()
    {
        // Processing stays off until the first frame finds a window, so _Process never sees a null
        // _window.
        SetProcess(false);
        if (!GameSettings.InBrowser) return;
        // Set before the first frame so anyone checking early sees the pack as pending.
        AudioPending = true;
        // Keeps processing while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // One frame in first, then the page is asked.
        GetTree().ProcessFrame += OnFirstFrame;
    }

    // The page's window is asked for here, but not while the tree is paused. Without it there is nothing to wait for.
    private void OnFirstFrame()
    {
        GetTree().ProcessFrame -= OnFirstFrame;
        // A paused tree on the first frame skips the pack entirely rather than waiting.
        _window = GetTree().Paused ? null : JavaScriptBridge.GetInterface("window");
        if (_window == null) { Finish(); return; }
        _startedMsec = Time.GetTicksMsec();
        SetProcess(true);
    }

    // Waits until the page's state is final.
    public override void _Process(double delta)
    {
        var state = _window.Get("torsaTecAudio");
        // Only the string "loading" keeps the wait going; any other value, or none, ends it.
        if (state.VariantType == Variant.Type.String && state.AsString() == "loading") return;
        SetProcess(false);
        // Dropping the window makes this a one-shot: processing is off and no second load follows.
        _window = null;
        if (state.VariantType != Variant.Type.String || state.AsString() != "ready")
            GD.Print($"No audio pack ({(state.VariantType == Variant.Type.String ? state.AsString() : "the page doesn't fetch one")}); playing without music or cries.");
        else if (!ProjectSettings.LoadResourcePack(AudioPath, replaceFiles: true))
            GD.Print("No audio pack (the download isn't a pack); playing without music or cries.");
        else
        {
            GD.Print($"Audio pack loaded, {(Time.GetTicksMsec() - _startedMsec) / 1000.0:0.0} s after the game started.");
            Finish(true);
            return;
        }
        Finish();
    }

    // When the wait started, for the log line.
    private ulong _startedMsec;

    // The page's window, revisited until its state is one that's final.
    private JavaScriptObject _window;

    private static void Finish(bool arrived = false)
    {
        AudioPending = false;
        // AudioArrived fires only on a successful load; failures just clear AudioPending.
        if (arrived) AudioArrived?.Invoke();
    }
}
