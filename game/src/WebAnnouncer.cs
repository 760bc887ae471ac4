using System.Collections.Generic;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>The announcer pack on the web build. Its clips come through the page's announcer. The page fetches what a language is missing and puts the files where the desktop pack's are (`/tmp/poke-announcer/{language}`). A clip is either there or it isn't, and a missing one stays silent.</summary>
public static class WebAnnouncer
{
    /// <summary>Asks the page to put the clips this language is missing onto disk. Nothing here waits for the answer.</summary>
    public static void Want(string language, IEnumerable<string> clips)
    {
        var page = Page();
        // Duplicates are dropped so the page gets each clip name once; on desktop page is null and
        // nothing is sent.
        page?.Call("torsaTecAnnouncer", language, string.Join(",", clips.Distinct()));
    }

    /// <summary>What's there of `clip` now, as a stream. An empty file counts as nothing, and so does a missing one. Returns null in both cases.</summary>
    public static AudioStream? Load(string language, string clip)
    {
        var path = PathOf(language, clip);
        if (!FileAccess.FileExists(path)) return null;
        var bytes = FileAccess.GetFileAsBytes(path);
        // A zero-length file is treated as not yet there, not decoded.
        return bytes.Length == 0 ? null : AudioStreamOggVorbis.LoadFromBuffer(bytes);
    }

    public static string PathOf(string language, string clip) => $"/tmp/poke-announcer/{language}/{clip}.ogg";

    /// <summary>Offered only when the page has one; a desktop run never does. Found once and kept after that.</summary>
    public static bool Offered => Page() is not null;

    // The page's window, asked for once and kept — desktop runs end at the first look, and so do pages that didn't offer one.
    private static JavaScriptObject? _window;
    private static bool _looked;

    private static JavaScriptObject? Page()
    {
        // The result is cached even when null, so a page that adds the handler later is never
        // seen.
        if (_looked) return _window;
        _looked = true;
        if (!GameSettings.InBrowser) return null;
        var window = JavaScriptBridge.GetInterface("window");
        // Only a window that defines torsaTecAnnouncer is kept; otherwise every call is a no-op.
        _window = window is not null && window.Get("torsaTecAnnouncer").VariantType != Variant.Type.Nil ? window : null;
        return _window;
    }
}
