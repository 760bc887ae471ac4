using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// What the stat guide's look fixes, all of it at construction — the in-career and
/// main-menu guides differ in exactly these ways and none within a draw.
/// </summary>
public sealed record StatGuideLook(
    Font Display,
    Font Label,
    Font Semi,
    Color Fill,
    Color Ink,
    Color Muted,
    Color Accent,
    Color Line,
    bool Light,
    System.Func<int, int> Size
)
{
    public static StatGuideLook Career => new(
        CareerTheme.Display,
        CareerTheme.Label,
        CareerTheme.LabelSemi,
        CareerTheme.WindowFill,
        CareerTheme.Ink,
        CareerTheme.Muted,
        CareerTheme.Accent,
        CareerTheme.Skin.Light ? new Color("dfe4ee") : CareerTheme.FrameMid,
        CareerTheme.Skin.Light,
        CareerTheme.Size);

    public static StatGuideLook Menu => new(
        UiTheme.Display,
        UiTheme.Label,
        UiTheme.LabelSemi,
        UiTheme.Skin.Light ? UiTheme.WindowFill : UiTheme.Inset,
        UiTheme.Ink,
        UiTheme.Muted,
        UiTheme.Gold,
        UiTheme.Skin.Light ? new Color("dfe4ee") : UiTheme.FrameMid,
        UiTheme.Skin.Light,
        UiTheme.Sized);
}

/// <summary>
/// The stat legend and the stats-by-race-zone ribbon, built by both the career and the
/// main menu from one table; only the look differs between them.
/// </summary>
public static class StatGuide
{
    static readonly string[] Ids = StatsView.StatIds;

    // Counts: no / yes / the most for that stat — and the cells with no keyword stay empty.
    enum Counts
    {
        No,
        Yes,
        Most
    }

    /// <summary>
    /// Each row is a stat index (0 to 4) and each column is one of the five Zones in order; every
    /// row must hold exactly five cells or the six-column grid shifts out of line.
    /// </summary>
    static readonly (string? Key, Counts Counts)[][] Cells =
    [
        [(null, Counts.No), ("pace", Counts.Yes), ("pace", Counts.Yes), ("pace-double", Counts.Most), ("top-speed", Counts.Most)],
        [(null, Counts.No), ("tank", Counts.Yes), ("tank", Counts.Yes), ("spurt", Counts.Most), ("holds-on", Counts.Most)],
        [("getting-going", Counts.Most), ("traffic", Counts.Yes), ("climbs-traffic", Counts.Yes), ("kick", Counts.Most), ("kick", Counts.Yes)],
        [(null, Counts.No), ("lead-fights", Counts.Yes), ("hazards", Counts.Yes), ("spurt-power", Counts.Most), ("duels", Counts.Most)],
        [("moves-ready", Counts.Most), ("calm-line", Counts.Yes), ("line-bends", Counts.Yes), ("spurt-timing", Counts.Yes), (null, Counts.No)]
    ];

    // The facilities each stat trains at, the name read at facility display names — cached
    // once: a handful of records read at first draw.
    static Dictionary<int, (string Key, string Name)>? _facilities;

    /// <summary>The named facility a stat trains at; null when the game has none.</summary>
    public static string? FacilityOf(int stat)
    {
        // The cache is filled once and never retried: a failed read leaves an empty dictionary, so
        // every stat has no facility for the rest of the run.
        _facilities ??= ReadFacilities();
        return _facilities.TryGetValue(stat, out var facility)
            ? CareerText.Content(CareerKeys.Facility(facility.Key), facility.Name)
            : null;
    }

    // The first facility listed for each stat in career.json; a file that can't be read
    // leaves the guide without facility names rather than failing the draw.
    static Dictionary<int, (string Key, string Name)> ReadFacilities()
    {
        // Keyed by stat index, the position of the stat's id in Ids.
        var facilities = new Dictionary<int, (string Key, string Name)>();
        try
        {
            using var doc = JsonDocument.Parse(
                GameContent.ReadText("res://content/career/career.json"),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            foreach (var facility in doc.RootElement.GetProperty("facilities").EnumerateArray())
            {
                // An unknown or missing stat id gives -1 and is skipped; a stat already present
                // keeps its first listing, so file order decides which facility is shown.
                var stat = Array.IndexOf(Ids, facility.GetProperty("stat").GetString());
                if (stat < 0 || facilities.ContainsKey(stat))
                    continue;
                // A missing key or name string becomes empty rather than null.
                facilities[stat] = (facility.GetProperty("key").GetString() ?? "", facility.GetProperty("name").GetString() ?? "");
            }
        }
        catch (Exception e)
        {
            // Entries read before the failure are kept, so the guide may show some facility names
            // and not others.
            GD.PushWarning($"Stat guide: couldn't read the facilities: {e.Message}");
        }
        return facilities;
    }

    static readonly string[] Zones = ["guide.stats.zone.gate", "guide.stats.zone.early", "guide.stats.zone.mid", "guide.stats.zone.late", "guide.stats.zone.final"];

    /// <summary>
    /// The legend card: every stat — its colour the shared one, its name and its job from
    /// the game's own text, the facility it trains at read from career.json.
    /// </summary>
    public static Control Legend(StatGuideLook look, float width = 860)
    {
        var (card, stack) = Card(look, width, "guide.stats.title");
        // Exactly five rows, so Ids, JobKey and StatsView must all cover stats 0 to 4.
        for (var stat = 0; stat < 5; stat++)
        {
            // A rule goes above every row, the first included, which separates row one from the
            // title.
            stack.AddChild(Rule(look));
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 14);
            stack.AddChild(row);

            // The stat's own colour, in its short code.
            row.AddChild(Chip(stat, look));

            var name = Text(GameText.Term(Ids[stat]).ToUpperInvariant(), look.Display, look.Size(21), Readable(StatsView.StatColor(stat), look));
            name.CustomMinimumSize = new Vector2(120, 0);
            row.AddChild(name);

            var job = Text(GameText.Get(JobKey(stat)), look.Semi, look.Size(18), look.Ink);
            job.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            job.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            job.CustomMinimumSize = new Vector2(200, 0);
            row.AddChild(job);

            // An empty string still makes the label, so its 132px minimum keeps the job column's
            // width steady when a stat has no facility.
            var trains = FacilityOf(stat) ?? "";
            var place = Text(trains.ToUpperInvariant(), look.Label, look.Size(15), look.Muted);
            place.HorizontalAlignment = HorizontalAlignment.Right;
            place.CustomMinimumSize = new Vector2(132, 0);
            row.AddChild(place);
        }
        return card;
    }

    /// <summary>
    /// Any index beyond 3 falls to focus.
    /// </summary>
    static string JobKey(int stat) => stat switch
    {
        0 => "guide.stats.job.speed",
        1 => "guide.stats.job.stamina",
        2 => "guide.stats.job.power",
        3 => "guide.stats.job.guts",
        _ => "guide.stats.job.focus",
    };

    /// <summary>
    /// Any key not listed maps to spurt-timing, so a misspelt key in Cells shows that caption
    /// rather than failing.
    /// </summary>
    static string CellKey(string key) => key switch
    {
        "pace" => "guide.stats.cell.pace",
        "pace-double" => "guide.stats.cell.pace-double",
        "top-speed" => "guide.stats.cell.top-speed",
        "tank" => "guide.stats.cell.tank",
        "spurt" => "guide.stats.cell.spurt",
        "holds-on" => "guide.stats.cell.holds-on",
        "getting-going" => "guide.stats.cell.getting-going",
        "traffic" => "guide.stats.cell.traffic",
        "climbs-traffic" => "guide.stats.cell.climbs-traffic",
        "kick" => "guide.stats.cell.kick",
        "lead-fights" => "guide.stats.cell.lead-fights",
        "hazards" => "guide.stats.cell.hazards",
        "spurt-power" => "guide.stats.cell.spurt-power",
        "duels" => "guide.stats.cell.duels",
        "moves-ready" => "guide.stats.cell.moves-ready",
        "calm-line" => "guide.stats.cell.calm-line",
        "line-bends" => "guide.stats.cell.line-bends",
        _ => "guide.stats.cell.spurt-timing",
    };

    /// <summary>
    /// The ribbon: the stat rows against the five race zones, a cell naming the keyword that
    /// test uses and carrying the count's colouring ("no" a quiet wash, "yes" a blend of the
    /// stat's colour, "most" the colour itself).
    /// </summary>
    public static Control Ribbon(StatGuideLook look, float width = 960)
    {
        var (card, column) = Card(look, width, "guide.stats.ribbon");

        // Six columns: the stat chip, then one per zone.
        var grid = new GridContainer { Columns = 6, MouseFilter = Control.MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        column.AddChild(grid);

        // An empty corner in the chip column, so the zone headers line up over their cells.
        grid.AddChild(new Control { CustomMinimumSize = new Vector2(62, 0), MouseFilter = Control.MouseFilterEnum.Ignore });
        foreach (var zone in Zones)
        {
            var header = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
            header.AddThemeConstantOverride("separation", 4);
            var label = Text(GameText.Get(zone).ToUpperInvariant(), look.Label, look.Size(13), look.Muted);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            header.AddChild(label);
            // 3px: the ground line's weight.
            header.AddChild(new ColorRect { Color = look.Line, CustomMinimumSize = new Vector2(0, 3), MouseFilter = Control.MouseFilterEnum.Ignore });
            grid.AddChild(header);
        }

        // The row index doubles as the stat index for the chip and the colours.
        for (var row = 0; row < 5; row++)
        {
            var chip = Chip(row, look);
            chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            grid.AddChild(chip);

            foreach (var (key, counts) in Cells[row])
            {
                var fill = counts switch
                {
                    Counts.Yes => look.Fill.Lerp(StatsView.StatColor(row), look.Light ? 0.22f : 0.32f),
                    Counts.Most => StatsView.StatColor(row),
                    // Not "empty": the cells are a flat wash, no per-cell frames. A quiet step off the board reads "no"
                    // against Yes's blend and Most's saturation.
                    _ => look.Light ? look.Fill.Darkened(0.04f) : look.Fill.Lightened(0.05f),
                };

                // Three states: "no" recedes, "yes" sits in the panel's fill, "most" is a swatch taking the row's own colour.
                var cell = new PanelContainer
                {
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(0, 40),
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                // The style box comes from KeywordLook, so cells share its shape rather than the
                // card's.
                cell.AddThemeStyleboxOverride("panel", KeywordLook.Box(fill, 6, 6, 4));

                // Only a cell with a named test carries a caption, vertically balanced.
                if (key is not null)
                {
                    // A Most cell is the full stat colour, so its caption goes white; the others
                    // sit on the pale fill and use ink.
                    var caption = Text(GameText.Get(CellKey(key)), look.Label, look.Size(14),
                        counts == Counts.Most ? Colors.White : look.Ink);
                    caption.HorizontalAlignment = HorizontalAlignment.Center;
                    caption.VerticalAlignment = VerticalAlignment.Center;
                    caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    caption.CustomMinimumSize = new Vector2(60, 0);
                    cell.AddChild(caption);
                }
                grid.AddChild(cell);
            }
        }

        return card;
    }

    // ── parts ────────────────────────────────────────────────────────────────

    static (PanelContainer Card, VBoxContainer Stack) Card(StatGuideLook look, float width, string titleKey)
    {
        // Width is only a minimum; a parent can stretch the card wider.
        var card = new PanelContainer { CustomMinimumSize = new Vector2(width, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        var box = new StyleBoxFlat
        {
            BgColor = look.Fill,
            BorderColor = look.Accent,
            AntiAliasing = true,
            ShadowColor = new Color(0, 0, 0, 0.25f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0, 4)
        };
        box.SetCornerRadiusAll(10);
        // Only the bottom edge draws the accent border; the other widths stay at zero.
        box.BorderWidthBottom = 5;
        box.ContentMarginLeft = box.ContentMarginRight = 22;
        box.ContentMarginTop = 18;
        box.ContentMarginBottom = 14;
        card.AddThemeStyleboxOverride("panel", box);

        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 8);
        card.AddChild(stack);

        // The small overline is the stats term in accent colour, adjusted by Readable so it holds
        // up on either fill.
        stack.AddChild(Text(GameText.Term("stats").ToUpperInvariant(), look.Label, look.Size(13), Readable(look.Accent, look)));
        stack.AddChild(Text(GameText.Get(titleKey).ToUpperInvariant(), look.Display, look.Size(24), look.Ink));
        return (card, stack);
    }

    static Control Chip(int stat, StatGuideLook look)
    {
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(56, 28),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The chip fill is the stat colour passed through FillFor against white at 4.55, the same
        // for both looks, since the code on it is always white.
        panel.AddThemeStyleboxOverride("panel", KeywordLook.Box(CareerTheme.FillFor(StatsView.StatColor(stat), Colors.White, 4.55f), 6, 8, 1));
        var code = Text(StatsView.StatShort(stat), look.Display, look.Size(16), Colors.White);
        code.HorizontalAlignment = HorizontalAlignment.Center;
        code.VerticalAlignment = VerticalAlignment.Center;
        panel.AddChild(code);
        return panel;
    }

    static Control Rule(StatGuideLook look) =>
        new ColorRect { Color = look.Line, CustomMinimumSize = new Vector2(0, 1), MouseFilter = Control.MouseFilterEnum.Ignore };

    // A colour read as text on the card: the stat's own colour, lifted off the card's
    // surface until it stays legible on the fill, never the ink.
    static Color Readable(Color c, StatGuideLook look) =>
        CareerTheme.LegibleOn(look.Light ? c.Darkened(0.12f) : c.Lightened(0.25f), 4.5f, look.Light, look.Fill);

    static Label Text(string text, Font font, int size, Color color)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }
}
