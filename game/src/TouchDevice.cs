using System;
using System.Text.RegularExpressions;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Detects the touch browser and groups a device by its size. Everything goes through Form.
/// A device is not fixed, a foldable unfolds, a phone can rotate, so the size is asked
/// whenever someone cares rather than once at load. DeviceForm is only where the cut sits, phone,
/// tablet, computer.
/// </summary>
public partial class TouchDevice : Node
{
    private static bool? _touch;
    private static bool _debug;           // --touch-screen
    private static Vector2 _debugDevice;  // --touch-device WxH, the size a phone with DevTools is
    private static Window.ContentScaleAspectEnum _projectAspect = Window.ContentScaleAspectEnum.Expand;
    private double _fitIn;

    public static bool Touch => _touch ??= Detect();

    /// <summary>A desktop --touch-screen run only.</summary>
    internal static bool Debug => Touch && _debug;

    // Only a tablet letterboxes.
    public static bool Letterbox(DeviceForm form) => form == DeviceForm.Tablet;

    /// <summary>Where the window sits, by its size over the device pixel ratio.</summary>
    public static DeviceForm Form(Window window)
    {
        if (!Touch) return DeviceForm.Computer;
        // Always the window itself, debug or not.
        var size = (Vector2)window.Size / PhoneScreen.DevicePixels(window);
        // The shorter side decides, so rotating never moves a device between bands: 390x844 gives
        // 390, a phone, and 820x1180 gives 820, a tablet.
        return Math.Min(size.X, size.Y) < 600f ? DeviceForm.Phone : DeviceForm.Tablet;
    }

    /// <summary>A touch screen in the phone band, re-asked each call because the size changes.</summary>
    public static bool OnPhone(Window window)
    {
        if (!Touch) return false;
        // Unlike Form, this reads the whole screen, not the window, so a phone with a small window
        // still counts as a phone; a debug run uses the given device size.
        var size = _debug
            ? (_debugDevice != Vector2.Zero ? _debugDevice : (Vector2)window.Size)
            : (Vector2)DisplayServer.ScreenGetSize(window.CurrentScreen) / PhoneScreen.DevicePixels(window);
        return Math.Min(size.X, size.Y) < 600f;
    }

    /// <summary>Held upright, a phone window taller than it is wide.</summary>
    public static bool Upright(Window window) => OnPhone(window) && window.Size.Y > window.Size.X;

    /// <summary>A tablet keeps the project's shape, letterboxed, everything else gets the project's own aspect.</summary>
    public static void Fit(Window window)
    {
        if (!Touch) return;
        var aspect = Letterbox(Form(window)) ? Window.ContentScaleAspectEnum.Keep : _projectAspect;
        // Set only on a change, since writing the aspect re-lays out the window and Fit runs four
        // times a second.
        if (window.ContentScaleAspect != aspect) window.ContentScaleAspect = aspect;
    }

    /// <summary>
    /// Every run wants the one node. Off touch it only adds the touch check when asked,
    /// on touch it fits the window and adds the rotation prompt and touch scrolling.
    /// </summary>
    public override void _EnterTree()
    {
        var window = GetTree().Root;
        if (!Touch)
        {
            if (TouchCheck.Asked)
                Callable.From(() => window.AddChild(new TouchCheck())).CallDeferred();
            return;
        }

        ProcessMode = ProcessModeEnum.Always;
        // Saved before the first Fit so that a device that stops being a tablet goes back to the
        // project's own aspect, not to Keep.
        _projectAspect = window.ContentScaleAspect;
        // Without a --touch-device size, a --touch-screen run takes the window's opening size as
        // the device, so OnPhone stays fixed while the window is resized.
        if (_debug && _debugDevice == Vector2.Zero) _debugDevice = (Vector2)window.Size;
        Fit(window);
        // Deferred so the fit runs after the resize settles; the polling in _Process catches any
        // change the signal misses.
        window.SizeChanged += () => Callable.From(() => Fit(window)).CallDeferred();
        if (_debug) Input.EmulateTouchFromMouse = true; // before any node reads input in _Ready
        AddChild(new SidewaysPrompt());

        // Deferred only to land after the scene root is in place.
        Callable.From(() => window.AddChild(new TouchScroll { Name = "TouchScroll" })).CallDeferred();

        // Last, after the touch scrolling above.
        if (TouchCheck.Asked)
            Callable.From(() => window.AddChild(new TouchCheck())).CallDeferred();
    }

    public override void _Ready()
    {
        // Off touch, _Process never runs, so nothing is re-fitted.
        SetProcess(Touch);
    }

    // Polled as well as the size_changed signal, four times a second.
    public override void _Process(double delta)
    {
        _fitIn -= delta;
        if (_fitIn > 0) return;
        // Reset to a fixed 0.25 rather than adding, so a long frame never queues up extra fits.
        _fitIn = 0.25;
        Fit(GetTree().Root);
    }

    // Debug flags first, then the native platform, then the browser's user agent and pointer.
    private static bool Detect()
    {
        if (OS.IsDebugBuild() && OS.GetCmdlineUserArgs() is var flags)
        {
            // --touch-device WxH sets the size OnPhone reports on a desktop.
            int i = Array.IndexOf(flags, "--touch-device");
            // Needs exactly one 'x', as in 390x844; a bad or missing value leaves _debugDevice at
            // zero.
            if (i >= 0 && i + 1 < flags.Length && flags[i + 1].Split('x') is [var w, var h]
                && float.TryParse(w, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var tw)
                && float.TryParse(h, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var th))
                _debugDevice = new Vector2(tw, th);
            // Returning here skips the platform and browser checks, so a desktop run counts as
            // touch.
            if (Array.IndexOf(flags, "--touch-screen") >= 0) return _debug = true;
        }
        if (!OS.HasFeature("web")) return OS.HasFeature("mobile");

        var window = JavaScriptBridge.GetInterface("window");
        var navigator = JavaScriptBridge.GetInterface("navigator");
        if (window == null || navigator == null) return false;

        string agent = navigator.Get("userAgent").AsString();
        // maxTouchPoints can be missing in some browsers; a Nil value counts as zero touch points
        // rather than failing the cast.
        int touchPoints = navigator.Get("maxTouchPoints").VariantType == Variant.Type.Nil
            ? 0 : (int)navigator.Get("maxTouchPoints").AsDouble();
        bool named = Regex.IsMatch(agent, "Android|iPhone|iPad|iPod|Mobile|Silk|Kindle|Opera Mini", RegexOptions.IgnoreCase);
        // An iPad can report a desktop Macintosh user agent, so more than one touch point is what
        // tells it apart from a Mac.
        bool ipad = agent.Contains("Macintosh") && touchPoints > 1;
        // The coarse-pointer form is for a full-screen device with no user agent of its own.
        bool posture = Matches(window, "(pointer: coarse)") && !Matches(window, "(any-pointer: fine)");
        return named || ipad || posture;
    }

    private static bool Matches(JavaScriptObject window, string query)
    {
        return window.Call("matchMedia", query).AsGodotObject() is JavaScriptObject handle
            && handle.Get("matches").AsBool();
    }
}
