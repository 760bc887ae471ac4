using System.Globalization;
using Godot;

namespace TorsaTec.Game;

/// <summary>This build's own version notes, newest first, and the pill and sheet that show them. The
/// launcher lays the online feed over the same notes.</summary>
public static class WhatsNew
{
    /// <summary>One version's notes; Kinds holds one kind ("new", "better", "fixed") per line.</summary>
    public sealed record Entry(string Version, DateOnly? Date, IReadOnlyList<string> Lines, IReadOnlyList<string> Kinds);

    public static readonly IReadOnlyList<Entry> Entries =
    [
        new("1.0.0", new DateOnly(2026, 12, 1),
            ["Career camp, the guidebook and the launcher's news.", "Settings remember the look you pick.", "Races no longer stall at the last gate."],
            ["new", "better", "fixed"]),
    ];

    /// <summary>A version as it is printed: "v1.4.0", or nothing when there is none.</summary>
    public static string VersionText(string version) => version.Length > 0 ? "v" + version : "";

    /// <summary>A day in the player's language, e.g. "1 December 2026".</summary>
    public static string DayText(DateOnly day)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(GameText.Language.Code); }
        catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
        return day.ToString("D", culture);
    }

    /// <summary>The small card that opens the notes, naming the newest version.</summary>
    public static MenuCard Pill(SheetScale s, Action chosen)
    {
        var pill = new MenuCard { Stripe = false, Cursor = false, PadX = 12, PadY = 4, CustomMinimumSize = new Vector2(0, s.H(40)) };
        var row = MenuStyle.HBox(8);
        pill.AddChild(row);
        row.AddChild(MenuStyle.IconRect("star", MenuStyle.Accent, 20));
        row.AddChild(MenuStyle.Title(GameText.Get("menu.news.title"), s.T(15), MenuStyle.Ink));
        if (Entries.Count > 0)
            row.AddChild(MenuStyle.Caps(VersionText(Entries[0].Version), s.T(12)));
        pill.Chosen += chosen;
        return pill;
    }

    /// <summary>Every version's notes into a sheet's column: version, day, then its lines.</summary>
    public static void FillSheet(Container into, SheetScale s)
    {
        foreach (var entry in Entries)
        {
            var head = MenuStyle.HBox(10);
            head.AddChild(MenuStyle.Title(VersionText(entry.Version), s.T(22), MenuStyle.Ink));
            if (entry.Version == GameBuild.Version)
                head.AddChild(MenuStyle.Chip(GameText.Get("menu.news.this"), MenuStyle.Accent, MenuStyle.OnAccent, s.T(12)));
            if (entry.Date is { } day)
                head.AddChild(MenuStyle.Caps(DayText(day), s.T(12)));
            into.AddChild(head);
            foreach (var line in entry.Lines)
                into.AddChild(MenuStyle.Para("• " + line, s.T(15), MenuStyle.Ink));
        }
    }
}
