using Godot;

namespace TorsaTec.Game;

/// <summary>The web build's "the game is ready now" signal. Once a frame has been drawn, the page's `torsaTecReady` is called if the page has one, so its loading screen can go. A page without a handler isn't an error.</summary>
public static class WebPage
{
    private static bool _told;

    public static void Ready()
    {
        // Marked told before the frame draws, so repeated calls never subscribe twice.
        if (_told || !OS.HasFeature("web")) return;
        _told = true; // once only
        RenderingServer.FramePostDraw += Tell;
    }

    // Runs once, after a frame has been drawn, and unsubscribes itself.
    private static void Tell()
    {
        // Unsubscribing first keeps the page from being called on every later frame.
        RenderingServer.FramePostDraw -= Tell;
        var window = JavaScriptBridge.GetInterface("window");
        if (window != null && window.Get("torsaTecReady").VariantType != Variant.Type.Nil) window.Call("torsaTecReady");
    }
}
