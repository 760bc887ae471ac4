using System.Linq;
using Godot;
using TorsaTec.Design;

namespace TorsaTec.Game.Designer;

/// <summary>
/// The content checker, in the corner of the designer: a quiet line when the content is
/// clean, a count (clickable) when it is not, and a list of every issue — each one a
/// jump to where it is, where a mistake is one click from being fixed (ROADMAP §30.13).
/// </summary>
public partial class DesignerIssues : VBoxContainer
{
    private readonly DesignerApp _app;
    public Button Summary => _summary;
    private readonly Button _summary;
    private readonly PanelContainer _listPanel;
    private readonly VBoxContainer _list;
    private bool _open;

    public DesignerIssues(DesignerApp app)
    {
        _app = app;
        AddThemeConstantOverride("separation", 0);

        _listPanel = new PanelContainer { Visible = false };
        var board = DesignerTheme.Box(DesignerTheme.Panel, radius: 0, padX: 14, padY: 8);
        board.BorderColor = DesignerTheme.Line;
        board.BorderWidthTop = 1;
        _listPanel.AddThemeStyleboxOverride("panel", board);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _listPanel.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(_list);
        AddChild(_listPanel);

        var bar = new PanelContainer();
        var barStyle = DesignerTheme.Box(DesignerTheme.Panel, radius: 0, padX: 14, padY: 5);
        barStyle.BorderColor = DesignerTheme.Line;
        barStyle.BorderWidthTop = 1;
        bar.AddThemeStyleboxOverride("panel", barStyle);
        _summary = new Button
        {
            Alignment = HorizontalAlignment.Left, FocusMode = FocusModeEnum.None, Flat = true,
            Text = "Checking the content…",
            TooltipText = "The content check runs after every edit: the same checks as `content check` and the tests",
        };
        _summary.AddThemeFontOverride("font", DesignerTheme.Semi);
        _summary.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        _summary.AddThemeStyleboxOverride("hover", new StyleBoxEmpty());
        _summary.AddThemeStyleboxOverride("pressed", new StyleBoxEmpty());
        _summary.Pressed += () =>
        {
            // The list only opens when there is something to show; a click with no issues leaves
            // it shut.
            _open = !_open && _app.Issues.Count > 0;
            _listPanel.Visible = _open;
            Repaint();
        };
        bar.AddChild(_summary);
        AddChild(bar);

        // Each change to the app's issues rebuilds both the summary and the rows.
        app.IssuesChanged += Repaint;
    }

    /// <summary>Tests read the list; a test that passed while this showed errors would
    /// prove nothing about what the designer dev sees (lessons §2.73).</summary>
    public Button? RowFor(string where) => _list.GetChildren().OfType<Button>()
        .FirstOrDefault(b => !b.IsQueuedForDeletion() && b.Text.Contains(" · " + where + ":"));

    /// <summary>
    /// Call this before a check runs; the result arrives through IssuesChanged.
    /// </summary>
    public void SetChecking()
    {
        // Only say so when there is nothing to show yet; otherwise it flickers.
        if (_app.Issues.Count == 0) Paint("Checking the content…", DesignerTheme.Muted);
    }

    private void Repaint()
    {
        var all = _app.Issues;
        var errors = all.Count(i => i.Severity == Severity.Error);
        var warnings = all.Count - errors;

        if (all.Count == 0)
        {
            // With no issues left, the list closes too, so it doesn't reopen empty the next time
            // issues show up.
            _open = false;
            _listPanel.Visible = false;
            Paint("✓  Content check: no problems", DesignerTheme.Good);
        }
        else
        {
            // A count of zero becomes null and is dropped by the join, so "2 errors" shows alone
            // and no "0 warnings" appears.
            var parts = new[]
            {
                errors > 0 ? $"{errors} error{(errors == 1 ? "" : "s")}" : null,
                warnings > 0 ? $"{warnings} warning{(warnings == 1 ? "" : "s")}" : null,
            };
            Paint($"{(_open ? "▾" : "▸")}  Content check: {string.Join(", ", parts.Where(p => p != null))}" +
                $"  ·  {(_open ? "click to close" : "click to see them")}",
                errors > 0 ? DesignerTheme.Bad : DesignerTheme.Warn);
        }

        // QueueFree removes rows only at the end of the frame, which is why RowFor skips rows
        // queued for deletion.
        foreach (var child in _list.GetChildren()) child.QueueFree();
        // Sorted by severity and then area; only the first 300 become rows, though the counts
        // above cover all of them.
        foreach (var i in all.OrderBy(i => i.Severity).ThenBy(i => i.Area).Take(300)) _list.AddChild(Row(i));
        // 18 px padding plus 28 px per issue, capped at 210 px: three issues give 102 px, and
        // eight or more hit the cap and scroll.
        _listPanel.CustomMinimumSize = new Vector2(0, Mathf.Min(210, 18 + 28 * all.Count));
    }

    private void Paint(string text, Color color)
    {
        _summary.Text = text;
        // Hover and press would otherwise snap back to the theme's link colour, losing
        // the good/warn tint the moment the pointer arrives.
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
            _summary.AddThemeColorOverride(state, color);
    }

    private Control Row(Issue issue)
    {
        var row = new Button
        {
            Alignment = HorizontalAlignment.Left, FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            Text = $"{(issue.Severity == Severity.Error ? "●" : "▲")}  {issue.Area} · {issue.Where}: {issue.Message}",
            TooltipText = issue.File + "\nClick to open it in its tool",
        };
        row.AddThemeStyleboxOverride("normal", DesignerTheme.Box(Colors.Transparent, radius: 5, padX: 8, padY: 3));
        row.AddThemeStyleboxOverride("hover", DesignerTheme.Box(DesignerTheme.Band, radius: 5, padX: 8, padY: 3));
        row.AddThemeStyleboxOverride("pressed", DesignerTheme.Box(DesignerTheme.Band, radius: 5, padX: 8, padY: 3));
        row.AddThemeFontOverride("font", DesignerTheme.Medium);
        var error = issue.Severity == Severity.Error;
        // Every state gets the same colour, so error rows stay red on hover and press.
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            row.AddThemeColorOverride(state, error ? DesignerTheme.Bad : DesignerTheme.Ink);
        // The row captures its own issue, so each row jumps to the issue it was built from.
        row.Pressed += () => _app.Jump(issue);
        return row;
    }
}
