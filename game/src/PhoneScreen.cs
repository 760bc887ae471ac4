using Godot;

namespace TorsaTec.Game;

/// Screen measures for painting at phone size. It covers this window's device pixels, the points
/// a pixel of content covers, phone detection with its readable and tappable floors, and the
/// margins a safe area asks for.
public static class PhoneScreen
{
    /// A window whose shorter side, in points, is below this is a phone. Content there renders at
    /// the readable and tappable floors.
    public const float PhoneBelowPoints = 600f;

    /// The readable text floor, in points.
    public const float TextPoints = 11f;

    /// The tappable touch floor, a thumb's width, in points.
    public const float TapPoints = 44f;

    /// A smaller tap floor, in points.
    public const float InfoTapPoints = 24f;

    /// Device pixels per point. On mobile and web builds this is the screen's scale, never below
    /// 1. It is 1 elsewhere.
    public static float DevicePixels(Window window)
        => OS.HasFeature("mobile") || OS.HasFeature("web") ? System.Math.Max(1f, DisplayServer.ScreenGetScale(window.CurrentScreen)) : 1f;

    /// How many points a pixel of this node's visible content covers: the window's height in
    /// points over the visible height. 1 when nothing is visible.
    public static float PointsPerPixel(Node node)
    {
        var window = node.GetWindow();
        var visible = node.GetViewport().GetVisibleRect().Size.Y;
        // Window height in device pixels over the scale gives points. For example 2400 pixels at
        // scale 3 is 800 points; over 1200 visible pixels that is about 0.67 points per pixel.
        return visible > 0 ? window.Size.Y / DevicePixels(window) / visible : 1f;
    }

    /// Phone floors in content pixels. They are off when the visible content's shorter side, in
    /// points, reaches the phone size. Otherwise they give the text floor rounded and the tap
    /// floor rounded up.
    public static (bool Phone, int Text, int Tap) Floors(Node node)
    {
        var upp = PointsPerPixel(node);
        var visible = node.GetViewport().GetVisibleRect().Size;
        // Tested on the shorter side, so a phone held landscape still counts as a phone.
        if (upp * System.Math.Min(visible.X, visible.Y) >= PhoneBelowPoints)
            return (false, 0, 0);
        // Text is rounded to nearest, but tap is rounded up so a target is never smaller than the
        // floor. For example at 0.5 points per pixel, text is 22 and tap 88 pixels.
        return (true, (int)System.Math.Round(TextPoints / upp), (int)System.Math.Ceiling(TapPoints / upp));
    }

    /// Whether to tell desktop controls: a key name on an object and a chord in the footer. They
    /// are never told on a touch device, nor on a window floored as a phone.
    public static bool KeysShown => !TouchDevice.Touch
        && (Engine.GetMainLoop() is not SceneTree { Root: { } root } || !root.IsInsideTree() || !Floors(root).Phone);

    /// A safe area's four insets in points.
    public static (float Left, float Top, float Right, float Bottom) SafeArea(Node node)
    {
        if (!node.IsInsideTree())
            return (0, 0, 0, 0);
        // The test insets, when given, override both the web and mobile paths.
        var test = Test
            // A web build's safe area is the page's CSS insets, a cutout included; the platform
            // call below reports nothing in a browser.
            ?? (OS.HasFeature("web") ? WebInsets() : null);
        if (test is { } t)
        {
            var upp = PointsPerPixel(node);
            // Test and web insets come in points and are turned into content pixels here.
            return upp > 0 ? (t.Item1 / upp, t.Item2 / upp, t.Item3 / upp, t.Item4 / upp) : (0, 0, 0, 0);
        }
        if (!OS.HasFeature("mobile"))
            return (0, 0, 0, 0);
        var window = node.GetWindow();
        var safe = DisplayServer.GetDisplaySafeArea();
        var screen = DisplayServer.ScreenGetSize(window.CurrentScreen);
        var points = node.GetViewport().GetVisibleRect().Size.Y;
        // The platform reports insets in window pixels; this converts them to visible content
        // units.
        var scale = points > 0 && window.Size.Y > 0 ? points / window.Size.Y : 1f;
        return (
            System.Math.Max(0, safe.Position.X) * scale,
            System.Math.Max(0, safe.Position.Y) * scale,
            System.Math.Max(0, screen.X - safe.End.X) * scale,
            System.Math.Max(0, screen.Y - safe.End.Y) * scale);
    }

    /// Fits a margin box to a node's own safe area: the box's four insets plus its device's.
    public static void SafeMargins(MarginContainer margin, Node on, int left, int top, int right, int bottom)
    {
        var (sl, st, sr, sb) = SafeArea(on);
        // Insets are rounded up so content never overlaps a cutout by a fraction of a pixel.
        margin.AddThemeConstantOverride("margin_left", left + Mathf.CeilToInt(sl));
        margin.AddThemeConstantOverride("margin_top", top + Mathf.CeilToInt(st));
        margin.AddThemeConstantOverride("margin_right", right + Mathf.CeilToInt(sr));
        margin.AddThemeConstantOverride("margin_bottom", bottom + Mathf.CeilToInt(sb));
    }

    /// A full-rect node's usable rect in its own coordinates. It is the viewport less the safe
    /// area, shrunk on every side by a content margin given in points.
    public static Rect2 SafeRect(CanvasItem c, float marginPoints = 0)
    {
        // The viewport rect is mapped into the node's own space, so the result suits a transformed
        // node.
        var viewport = c.GetGlobalTransform().AffineInverse() * c.GetViewportRect();
        var (left, top, right, bottom) = SafeArea(c);
        var upp = PointsPerPixel(c);
        var rounded = upp > 0 ? Mathf.Round(marginPoints / upp) : marginPoints;
        return new Rect2(viewport.Position.X + left + rounded, viewport.Position.Y + top + rounded,
            viewport.Size.X - left - right - 2 * rounded, viewport.Size.Y - top - bottom - 2 * rounded);
    }

    /// A web build's insets as last read from the page, kept until the window's size changes.
    private static (float left, float top, float right, float bottom)? _webInsets;

    /// The window size the web insets were read at.
    private static Vector2I _webInsetsFor = new(-1, -1);

    /// The test insets, read once.
    private static readonly (float, float, float, float)? Test = TestInsets();

    /// The debug-build test seam: insets in points from <c>--safe-area l,t,r,b</c> among the user
    /// args. Null in a release build or when the flag is not given.
    private static (float, float, float, float)? TestInsets()
    {
        if (!OS.IsDebugBuild())
            return null;
        var a = OS.GetCmdlineUserArgs();
        var i = System.Array.IndexOf(a, "--safe-area");
        return i >= 0 && i + 1 < a.Length ? Parse(a[i + 1]) : null;
    }

    private static (float, float, float, float)? WebInsets()
    {
        // Reads again when the window's size changes; else the last read is kept.
        var size = DisplayServer.WindowGetSize();
        // A read of all zeros is cached too, so a page without insets is not queried on every
        // call.
        if (_webInsets is { } read && size == _webInsetsFor)
            return read;
        // The size is stored before the read, so a failed read is also not retried until the size
        // changes.
        _webInsetsFor = size;
        if (JavaScriptBridge.GetInterface("window") is not { } wd || JavaScriptBridge.GetInterface("document") is not { } doc)
            return _webInsets = (0, 0, 0, 0);
        // One hidden element, made once, whose padding takes the page's safe-area insets.
        var e = Js(doc.Call("getElementById", "pd-safe-area"));
        if (e is null)
        {
            var made = Js(doc.Call("createElement", "div"));
            if (made is not null && Js(made.Get("style")) is { } s && Js(doc.Get("body")) is { } body)
            {
                made.Set("id", "pd-safe-area");
                // Fixed, zero-sized and hidden, so it never shows or takes input; only its
                // computed padding is read.
                s.Set("cssText", "position:fixed;left:0;top:0;width:0;height:0;visibility:hidden;pointer-events:none;padding:env(safe-area-inset-top) env(safe-area-inset-right) env(safe-area-inset-bottom) env(safe-area-inset-left)");
                body.Call("appendChild", made);
                e = made;
            }
        }
        if (e is not null && Js(wd.Call("getComputedStyle", e)) is { } w)
            return _webInsets = Parse($"{Pad("paddingLeft", w)},{Pad("paddingTop", w)},{Pad("paddingRight", w)},{Pad("paddingBottom", w)}") ?? (0, 0, 0, 0);
        return _webInsets = (0, 0, 0, 0);
    }

    /// <summary>
    /// Computed padding comes back as a pixel string, such as 24px, and only the number is kept.
    /// </summary>
    private static string Pad(string name, JavaScriptObject w) => w.Get(name).AsString().Replace("px", "");

    private static (float, float, float, float)? Parse(string text)
    {
        var parts = text.Split(',');
        if (parts.Length != 4)
            return null;
        var v = new float[4];
        for (var i = 0; i < 4; i++)
        {
            if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v[i]))
                return null;
        }
        // Negative values are clamped to zero; any part that fails to parse drops the whole set.
        return (System.Math.Max(0, v[0]), System.Math.Max(0, v[1]), System.Math.Max(0, v[2]), System.Math.Max(0, v[3]));
    }

    /// The JavaScript object behind a variant, or null (a null or non-object variant).
    private static JavaScriptObject? Js(Variant v) => v.VariantType == Variant.Type.Object ? v.AsGodotObject() as JavaScriptObject : null;
}
