using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;

namespace TorsaTec.Game;

/// <summary>
/// Measures, for POKE_MEASURE, what the career shows the player: how tall and wide each tap
/// target is in points, how large each drawn text is, which labels are cut, and which controls
/// reach past the screen's edge or its safe area.
/// </summary>
public static class CareerMeasure
{
    public static readonly bool On = OS.GetEnvironment("POKE_MEASURE") is "1" or "true";

    /// The smallest text size, in points, the career means to draw; the check counts what is
    /// drawn under 10.7.
    public const float TextPoints = 11f;
    public const float TapPoints = 44f;
    public const float InfoPoints = 24f;

    public static void Still(Node any, string path)
    {
        if (!On) return;
        try { Print(any, Path.GetFileNameWithoutExtension(path)); }
        catch (Exception e) { GD.Print($"MEASURE {path}: failed ({e.Message})"); }
    }

    /// Adds the measuring key handler to the tree's root, once.
    public static void Keys(Node host)
    {
        // The flag means only the first call ever adds a handler; later calls with other hosts do
        // nothing.
        if (!On || _keys) return;
        _keys = true;
        // The handler is added deferred, so the root is never changed while the tree is still busy
        // adding or readying nodes. That is why this call goes through CallDeferred rather than
        // AddChild directly.
        Callable.From(() => host.GetTree().Root.AddChild(new CareerMeasureKey())).CallDeferred();
    }
    private static bool _keys;

    private static void Print(Node any, string name)
    {
        var vp = any.GetViewport();
        var window = any.GetWindow();
        var visible = vp.GetVisibleRect();
        // Points per canvas pixel: the window's height over the visible canvas height. For
        // example, a 2340-pixel-tall window showing a 780-unit canvas gives 3.000, so a
        // 15-unit-tall button measures 45 pt. Every "pt" figure below is a canvas size times this
        // value.
        var pt = (float)window.Size.Y / visible.Size.Y;
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        var taps = new List<(float pt, float width, string report)>();
        var infos = new List<(float pt, float width, string report)>();
        // Every explaining control, for the check on whole tap areas below.
        var infoPieces = new List<Control>();
        var texts = new List<(float pt, string report)>();
        var cut = new List<string>();
        (float left, float top, float right, float bottom) dp = PhoneScreen.SafeArea(any);
        // Zero insets on every side mean there is no safe area to check, and the safe-area line
        // and list are left out.
        bool hasSafe = dp.left + dp.top + dp.right + dp.bottom > 0;
        var safe = new Rect2(visible.Position.X + dp.left, visible.Position.Y + dp.top,
            visible.Size.X - dp.left - dp.right, visible.Size.Y - dp.top - dp.bottom);
        var unsafeOnes = new List<string>();
        var off = new List<string>();
        Node trunk = any.GetTree().Root;
        // A visible hall screen is measured on its own.
        foreach (var h in AllUnder(trunk).OfType<CareerHallScreen>()
                     .Where(h => h.IsVisibleInTree()))
            trunk = h;
        Walk(trunk, popup: false);
        taps.Sort((a, b) => a.pt.CompareTo(b.pt));
        texts.Sort((a, b) => a.pt.CompareTo(b.pt));

        GD.Print($"MEASURE {name}: window {window.Size.X}x{window.Size.Y}, " +
                 $"canvas {visible.Size.X:0}x{visible.Size.Y:0}, {pt.ToString("0.000", inv)} pt a pixel");
        GD.Print($"MEASURE {name}: taps {taps.Count}, smallest {(taps.Count > 0 ? taps[0].pt.ToString("0.0", inv) : "-")} pt tall" +
                 $" ({taps.Count(t => t.pt < TapPoints - 0.05f)} under {TapPoints})" +
                 $", narrowest {(taps.Count > 0 ? taps.Min(t => t.width).ToString("0.0", inv) : "-")} pt;" +
                 $" texts {texts.Count}, smallest {(texts.Count > 0 ? texts[0].pt.ToString("0.0", inv) : "-")} pt ({texts.Count(t => t.pt < 10.7f)} under about {TextPoints})" +
                 $"; cut {cut.Count}; past the edge {off.Count}" +
                 (hasSafe ? $"; past the safe area {unsafeOnes.Count}" : ""));
        // The 0.05 allowance stops a size that prints as 44.0 from being listed as under 44. A tap
        // is listed when it is short in either height or width.
        foreach (var px in taps.Where(t => t.pt < TapPoints - 0.05f || t.width < TapPoints - 0.05f).Take(40))
            GD.Print($"MEASURE {name}:   tap {px.pt.ToString("0.0", inv)} pt: {px.report}");
        foreach (var px in taps.Take(3))
            GD.Print($"MEASURE {name}:   least tap {px.pt.ToString("0.0", inv)} pt: {px.report}");
        infos.Sort((a, b) => a.pt.CompareTo(b.pt));
        if (infos.Count > 0)
            GD.Print($"MEASURE {name}: info taps {infos.Count}, smallest {infos[0].pt.ToString("0.0", inv)} pt tall " +
                     $"({infos.Count(t => t.pt < TapPoints - 0.05f)} under {TapPoints})");
        foreach (var px in infos.Where(t => t.pt < TapPoints - 0.05f).Take(20))
            GD.Print($"MEASURE {name}:   info {px.pt.ToString("0.0", inv)} pt: {px.report}");
        // The whole tap area of each explaining control in view: how far a tap from its middle
        // still reaches it.
        var inView = infoPieces.Where(InView).ToList();
        if (inView.Count > 0)
        {
            var tap = inView.Select(AreaOf).ToList().OrderBy(a => Math.Min(a.area.width, a.area.height)).ToList();
            // 23.45 and 42.95 sit half a point under 24 and 44, so an area shown rounded as "24"
            // or "44" by the "0" format below is not counted as under.
            GD.Print($"MEASURE {name}: info tap areas {tap.Count}, smallest {Math.Min(tap[0].area.width, tap[0].area.height).ToString("0.0", inv)} pt" +
                     $" ({tap.Count(a => Math.Min(a.area.width, a.area.height) < 23.45f)} under {InfoPoints}" +
                     $", {tap.Count(a => Math.Min(a.area.width, a.area.height) < 42.95f)} under {TapPoints}" +
                     $"; {infoPieces.Count - inView.Count} not in view)");
            // POKE_MEASURE_BOXES prints every control's drawn box and tap area.
            if (OS.GetEnvironment("POKE_MEASURE_BOXES") is "1" or "true")
                foreach (var a in tap)
                {
                    var box = a.node.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, a.node.Size);
                    GD.Print($"MEASUREBOX {name}: drawn {Fmt(box.Position.X * pt)} {Fmt(box.Position.Y * pt)} " +
                             $"{Fmt(box.Size.X * pt)} {Fmt(box.Size.Y * pt)} area {Fmt(a.area.area.Position.X)} {Fmt(a.area.area.Position.Y)} " +
                             $"{Fmt(a.area.area.Size.X)} {Fmt(a.area.area.Size.Y)} '{Words(a.node)}'");
                }
            foreach (var a in tap.Where(a => Math.Min(a.area.width, a.area.height) < 42.95f).Take(40))
            {
                var r = a.node.GetGlobalRect();
                GD.Print($"MEASURE {name}:   info area {a.area.width.ToString("0", inv)}x{a.area.height.ToString("0", inv)} pt " +
                         $"(drawn {(r.Size.X * pt).ToString("0", inv)}x{(r.Size.Y * pt).ToString("0", inv)}): " +
                         $"{a.node.GetType().Name} '{Words(a.node)}' @{r.Position.X * pt:0},{r.Position.Y * pt:0}" +
                         (Math.Min(a.area.width, a.area.height) < 23.45f ? $"; ends at {a.area.report}" : ""));
            }
        }
        // The smallest words, named: each distinct text counts once.
        foreach (var group in texts.Where(t => t.pt < 10.7f)
                     .GroupBy(t => t.report).Take(60))
            GD.Print($"MEASURE {name}:   text {group.First().pt.ToString("0.0", inv)} pt x{group.Count()}: {group.Key}");
        foreach (var px in texts.Take(3))
            GD.Print($"MEASURE {name}:   least text {px.pt.ToString("0.0", inv)} pt: {px.report}");
        foreach (var c in cut.Distinct().Take(30))
            GD.Print($"MEASURE {name}:   cut: {c}");
        foreach (var o in off.Distinct().Take(30))
            GD.Print($"MEASURE {name}:   past the edge: {o}");
        foreach (var o in unsafeOnes.Distinct().Take(30))
            GD.Print($"MEASURE {name}:   past the safe area: {o}");

        void Walk(Node n, bool popup)
        {
            // Any other visible Window counts as a popup from here down. Its controls still add
            // their texts, but they are kept out of the tap, info, safe-area and edge checks. A
            // hidden window is skipped with its whole subtree.
            if (n is Window w && w != window) { if (!w.Visible) return; popup = true; }
            if (n is CanvasItem claim && !claim.Visible) return;
            if (n is Control c && c.IsVisibleInTree() && c.Size.X > 0 && c.Size.Y > 0)
            {
                var r = c.GetGlobalRect();
                var height = r.Size.Y * pt;
                var width = r.Size.X * pt;
                var explains = Explains(c);
                // Only explaining controls outside popups get the whole-tap-area check further
                // down.
                if (!popup && explains) infoPieces.Add(c);
                if (!popup && (Acts(c) || explains))
                    (Acts(c) ? taps : infos).Add((height, width, $"{c.GetType().Name} '{Words(c)}' {width:0}x{height:0} @{r.Position.X * pt:0},{r.Position.Y * pt:0}"));
                // Pixels along this control's own axes, so a scaled control's words read at their drawn size.
                var local = c.GetGlobalTransform().Scale.Y * pt;
                if (c is Label l && l.Text.Trim().Length > 0)
                {
                    var size = l.GetThemeFontSize("font_size");
                    texts.Add((size * local, $"Label '{Clip(l.Text)}' {size}px" +
                        (Math.Abs(local - pt) > 0.001f ? $" scaled {local / pt:0.00}" : "")));
                    // An unwrapped label that clips or trims: a line wider than the label is cut.
                    var fnt = l.GetThemeFont("font");
                    // Only an unwrapped label that clips or trims can hide text, so only such
                    // labels are checked. A wrapped label grows or wraps instead.
                    if (l.AutowrapMode == TextServer.AutowrapMode.Off && (l.ClipText || l.TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming))
                        if (l.Text.Split('\n').Any(line => fnt.GetStringSize(line,
                                HorizontalAlignment.Left, -1, size, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X
                            > l.Size.X + 1f))
                            cut.Add($"Label '{Clip(l.Text)}' needs {l.Text.Split('\n').Max(line => fnt.GetStringSize(line, HorizontalAlignment.Left, -1, size, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X):0} has {l.Size.X:0}");
                }
                if (c is RichTextLabel rt && rt.GetParsedText().Trim().Length > 0)
                    texts.Add((rt.GetThemeFontSize("normal_font_size") * local,
                        $"RichTextLabel '{Clip(rt.GetParsedText())}' {rt.GetThemeFontSize("normal_font_size")}px"));
                if (c is Button btn && btn.Text.Trim().Length > 0)
                    texts.Add((btn.GetThemeFontSize("font_size") * local, $"Button '{Clip(btn.Text)}' {btn.GetThemeFontSize("font_size")}px"));
                if (c is LineEdit le)
                    texts.Add((le.GetThemeFontSize("font_size") * local, $"LineEdit {le.GetThemeFontSize("font_size")}px"));
                if (c is IDrawnWords words)
                    foreach (var (text, size) in words.Drawn)
                        if (text.Trim().Length > 0)
                            texts.Add((size * local, $"{c.GetType().Name} draws '{Clip(text)}' {size}px"));
                bool ShowsWords()
                {
                    // Unlike the text checks above, this counts any non-empty text, even text that
                    // is only whitespace.
                    if (c is Label l2 && !string.IsNullOrEmpty(l2.Text)) return true;
                    if (c is RichTextLabel) return true;
                    if (c is Button b && !string.IsNullOrEmpty(b.Text)) return true;
                    if (c is LineEdit) return true;
                    return c is IDrawnWords;
                }
                // Controls inside a scroll container are left out, because scrolling can bring
                // them inside the safe area.
                if (hasSafe && !popup && (Acts(c) || ShowsWords()) && !InScroll(c))
                    if (r.Position.X < safe.Position.X - 1f || r.End.X > safe.End.X + 1f ||
                        r.Position.Y < safe.Position.Y - 1f || r.End.Y > safe.End.Y + 1f)
                        unsafeOnes.Add($"{c.GetType().Name} '{Words(c)}' {r.Position.X * pt:0},{r.Position.Y * pt:0} {width:0}x{height:0} pt");
                // Past the screen's edge, unless a scroll container can bring it into view.
                if (!popup)
                {
                    // The 1-pixel allowance keeps a control sitting exactly on the edge from
                    // counting as past it.
                    if (r.Position.X < visible.Position.X - 1f || r.End.X > visible.End.X + 1f ||
                        r.Position.Y < visible.Position.Y - 1f || r.End.Y > visible.End.Y + 1f)
                        if (!(c.GetParent() is ScrollContainer) && !InScroll(c))
                            off.Add($"{c.GetType().Name} '{Words(c)}' {r.Position.X:0},{r.Position.Y:0} {r.Size.X:0}x{r.Size.Y:0}");
                }
            }
            foreach (var child in n.GetChildren(includeInternal: false))
                Walk(child, popup);
        }

        ((float width, float height, string report, Rect2 area) area, Control node) AreaOf(Control c) =>
            (TapArea(c, pt), c);

        string Fmt(float v) => v.ToString("0.0", inv);
    }

    /// A control a tap acts on.
    private static bool Acts(Control c) => c is BaseButton or LineEdit or CareerCard or CareerCompanionCard or CampHudButton
                                           or CampRaceRow { Open: true };

    /// A control that explains on a tap rather than acting on one: a tooltip a tap shows, or a camp tip.
    private static bool Explains(Control c) => !Acts(c)
        && ((c.HasMeta("tap_shows") && !string.IsNullOrEmpty(c.TooltipText)) || c.HasMeta("camp_tip"));

    /// A control's tap area in points: how far from its middle a tap still reaches it along each
    /// axis, up to a tap's reach past its half, what a tap just beyond each end lands on, and the
    /// area's rectangle.
    private static (float width, float height, string report, Rect2 area) TapArea(Control c, float pt)
    {
        var vp = c.GetViewport();
        var screen = vp.GetVisibleRect();
        var r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
        var mid = r.GetCenter();
        // With pt at 3.000 this is about 0.083 canvas pixels. The search below stops once it is
        // within 1.5 steps of the edge.
        var step = 0.25f / pt; // a quarter point, in pixels
        var ends = new List<string>();
        float left = 0f, right = 0f, up = 0f, down = 0f;
        bool Covered(Vector2 at)
        {
            if (!screen.HasPoint(at)) return false;
            // The nearest explaining control the tap there reaches must be this one or within it.
            var (item, meant) = TouchHit.At(vp, at);
            Control t = item;
            for (Node node = meant ?? t; node != null; node = node.GetParent())
                if (node is Control u && Explains(u)) return u == c || c.IsAncestorOf(u);
            return false;
        }
        string Lands(Vector2 at)
        {
            if (!screen.HasPoint(at)) return "the screen's edge";
            var (item, meant) = TouchHit.At(vp, at);
            return (item != null
                       ? $"{item.GetType().Name} '{Words(item)}'{(TouchHit.Heard(item) ? " (tapped)" : "")}"
                       : "nothing") + (meant != null ? $" to {meant.GetType().Name} '{Words(meant)}'" : "");
        }
        // How far the middle stays covered along dir and against it; where it stops short of
        // the reach, what a tap just beyond lands on.
        float Span(Vector2 dir, float half, string fore, string back)
        {
            // If a tap at the middle does not land on this control, both spans are 0 and no ends
            // are named.
            if (!Covered(mid)) return 0;
            // A tap counts as far as the control's own half-size plus 44 pt beyond it. For
            // example, a 20-pixel half at 3.000 pt a pixel reaches 20 + 14.67 pixels.
            var reach = half + TapPoints / pt;
            float Extent(Vector2 d)
            {
                var block = step * 8f;
                var e = 0f;
                while (e + block <= reach && Covered(mid + d * (e + block))) e += block;
                var lim = Math.Min(e + block, reach + step);
                while (lim - e > step * 1.5f)
                {
                    var m = (e + lim) / 2f;
                    if (m <= reach && Covered(mid + d * m)) e = m; else lim = m;
                }
                return e;
            }
            var near = Extent(dir);
            var far = Extent(-dir);
            // An end is named only where coverage stops short of the full reach. A span that
            // reaches the full distance names nothing.
            if (near + step <= reach)
                ends.Add($"{fore} {Lands(mid + dir * (near + step))}");
            if (far + step <= reach)
                ends.Add($"{back} {Lands(mid - dir * (far + step))}");
            // The spans are kept per side so the returned rectangle can be placed around the
            // middle even when it is off-centre.
            if (dir == Vector2.Right) { right = near; left = far; }
            else { down = near; up = far; }
            return (near + far) * pt;
        }
        float w = Span(Vector2.Right, r.Size.X / 2f, "right", "left");
        float h = Span(Vector2.Down, r.Size.Y / 2f, "below", "above");
        // Unlike the drawn box, the rectangle is in points, so it prints alongside the drawn box
        // scaled by pt.
        var area = new Rect2((mid.X - left) * pt, (mid.Y - up) * pt, w, h);
        // The sideways ends are named only for a control taller than it is wide.
        return (w, h, string.Join(", ", ends.Where(e =>
            (!e.StartsWith("right", StringComparison.Ordinal) &&
             !e.StartsWith("left", StringComparison.Ordinal)) || w < h)), area);
    }

    private static bool InView(Control c)
    {
        var r = c.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, c.Size);
        // The 1-pixel growth keeps a control flush with the screen or with a clipping ancestor
        // from counting as out of view.
        if (!c.GetViewport().GetVisibleRect().Grow(1f).Encloses(r)) return false;
        // Not clipped away by an ancestor that clips its contents.
        for (Node up = c.GetParent(); up != null; up = up.GetParent())
            if (up is Control sc && sc.ClipContents)
            {
                var clip = (sc.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, sc.Size)).Grow(1f);
                if (!clip.Encloses(r)) return false;
            }
        // A tap at its centre must reach it, a control within it, or one around it.
        var (item, meant) = TouchHit.At(c.GetViewport(), r.GetCenter());
        // A tap that lands on a parent or child of the control still counts as reaching it. A tap
        // on an unrelated control that sits on top does not.
        return item != null && (item == c || c.IsAncestorOf(item) || item.IsAncestorOf(c));
    }

    private static IEnumerable<Node> AllUnder(Node n)
    {
        foreach (var child in n.GetChildren(includeInternal: false))
        {
            yield return child;
            // Children are yielded before their own descendants, so nodes come depth-first in tree
            // order.
            foreach (var grand in AllUnder(child)) yield return grand;
        }
    }

    private static bool InScroll(Node n)
    {
        for (var up = n.GetParent(); up != null; up = up.GetParent())
            if (up is ScrollContainer) return true;
        return false;
    }

    // What a control says, for naming it in the report: its own words, a label within it,
    // or its name, cut at 36 characters.
    private static string Words(Control c) => (c is Button b && b.Text.Length > 0 ? Clip(b.Text)
        : c is LineEdit le ? "field " + Clip(le.PlaceholderText)
        : c is Label lb && lb.Text.Trim().Length > 0 ? Clip(lb.Text)
        : Clip(FirstText(c) ?? c.Name));

    /// The first visible label or button text down a node's tree.
    private static string? FirstText(Node n)
    {
        foreach (var child in n.GetChildren(includeInternal: false))
        {
            if (child is Label l && l.Visible && l.Text.Trim().Length > 0) return l.Text;
            if (child is Button b && b.Visible && b.Text.Trim().Length > 0) return b.Text;
            // The search is depth-first, so a nested label comes before a later sibling's text.
            // Nodes that are not visible are only skipped when they are a label or button
            // themselves.
            if (FirstText(child) is { } inner) return inner;
        }
        return null;
    }

    private static string Clip(string s)
    {
        var t = s.Replace('\n', ' ').Trim();
        // Text over 36 characters keeps its first 36 characters plus an ellipsis, so a
        // 50-character title prints as 37 characters.
        return t.Length > 36 ? t[..36] + "…" : t;
    }
}
