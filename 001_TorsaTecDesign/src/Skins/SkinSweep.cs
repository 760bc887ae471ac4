/*
 * Paints one skin onto every racer it fits, checks each painted picture and builds an HTML review
 * page from the results. Run picks the racers that the skin fits and that have drawn art, then
 * builds a tile for each one in parallel through Tile. Tile paints the race sheet, portrait,
 * cutaway expressions and battle art through Paint, which adds check flags to a list owned by that
 * tile alone. Page takes the ordered tiles, merges each tile's flags with Grouped and HTML-encodes
 * every piece of text through Un.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

public static class SkinSweep
{
    /// <summary>The expressions whose portraits are painted and checked as well.</summary>
    public static readonly string[] CutawayEmotions = ["Determined", "Shouting"];

    /// <summary>Every game racer the skin applies to, painted in parallel, then shown worst
    /// first and by dex.</summary>
    public static IReadOnlyList<SweepTile> Run(SkinSources art, Skin skin,
        IEnumerable<(int Dex, string Sprite, string Name)> racers)
    {
        // Parallel.ForEach adds tiles from several threads, so a concurrent bag is needed. Its
        // order is not fixed, which is why the sort below sets the final order.
        var tiles = new ConcurrentBag<SweepTile>();
        Parallel.ForEach(racers.Where(r => skin.Fits(r.Dex) && art.HasDrawn(r.Sprite, skin)), r =>
        {
            var tile = Tile(art, skin, r.Dex, r.Sprite, r.Name);
            if (tile != null) tiles.Add(tile);
        });
        // The sort key is 0 for bad tiles, 1 for tiles with flags that are not bad, and 2 for
        // clean tiles, with ties broken by dex. For example, a clean #4, a flagged #7 and a bad #9
        // come out as 9, 7, 4.
        return tiles.OrderBy(t => t.Bad ? 0 : t.Flags.Count > 0 ? 1 : 2).ThenBy(t => t.Dex).ToList();
    }

    /// <summary>One racer's tile across the model's assets on file: its race sheet, its
    /// portrait, its expressions and its cutaway art. Null when the racer has no parts.</summary>
    public static SweepTile Tile(SkinSources art, Skin skin, int dex, string sprite, string name)
    {
        var parts = art.Parts(sprite);
        if (parts == null) return null;
        var flags = new List<SkinFlag>();
        SkinImage before = null, race = null, portrait = null, battle = null;

        var sheets = art.RaceSheets(sprite);
        // The sheets are value entries, so when no sheet is labelled Walk, FirstOrDefault gives an
        // entry with a null Label. The next line then falls back to the first sheet. With no
        // sheets at all, Label stays null and no race pictures are made.
        var walk = sheets.FirstOrDefault(s => s.Label == "Walk");
        if (walk.Label == null && sheets.Count > 0) walk = sheets[0];
        if (walk.Label != null && art.Race(sprite, walk.Label) is SkinPicture raceSheet)
        {
            var painted = Paint(raceSheet, "race " + walk.Label, parts, skin, flags);
            // Only the first cell of the sheet is shown. A sheet without cells is treated as one
            // cell covering the whole picture.
            var cell = raceSheet.Cells is { Count: > 0 } cells ? cells[0] : (0, 0, raceSheet.Width, raceSheet.Height);
            // The before picture comes from the sheet's Normal pixels and the after picture from
            // the painted bytes, so the two show the same frame unpainted and painted.
            before = new SkinImage(raceSheet.Normal, raceSheet.Width, raceSheet.Height).Crop(cell);
            race = new SkinImage(painted, raceSheet.Width, raceSheet.Height).Crop(cell);
            // Both sides cut to the same box, so their bounds match.
            var box = before.Box();
            var (trimmed, rest) = (before.Crop(box), race.Crop(box));
            (before, race) = (trimmed, rest);
        }
        if (art.Portrait(sprite) is { } portraitArt)
            portrait = new SkinImage(Paint(portraitArt, "portrait", parts, skin, flags),
                portraitArt.Width, portraitArt.Height);
        // The expression portraits are painted only so that their checks add flags under the
        // expression's name. Their pixels are not kept in the tile.
        foreach (var emotion in CutawayEmotions)
        {
            if (art.Emotion(sprite, emotion) is SkinPicture per)
                Paint(per, emotion + " portrait", parts, skin, flags);
        }
        if (art.Battle(dex, sprite) is { } battleArt)
        {
            var painted = Paint(battleArt, "cutaway art", parts, skin, flags);
            var cell = battleArt.Cells is { Count: > 0 } cells ? cells[0] : (0, 0, battleArt.Width, battleArt.Height);
            // Trimmed to the art's own bounds.
            battle = new SkinImage(painted, battleArt.Width, battleArt.Height).Crop(cell).Trim();
        }
        return new SweepTile(dex, sprite, name, before, race, portrait, battle, flags);
    }

    /// <summary>
    /// Paints the picture with the skin's recipe and then checks the result against the source.
    /// Every resulting flag is tagged with the label in what, and the painted bytes are returned
    /// for display.
    /// </summary>
    static byte[] Paint(SkinPicture picture, string what, SkinParts parts, Skin skin,
        List<SkinFlag> flags)
    {
        var painted = SkinPainter.Paint(skin.Recipe, parts, picture);
        flags.AddRange(SkinChecks.Check(skin.Recipe, parts, what, picture, painted));
        return painted;
    }

    /// <summary>One line per cause with every picture it hit, the bad ones first.</summary>
    public static IEnumerable<SkinFlag> Grouped(IEnumerable<SkinFlag> flags) =>
        flags.GroupBy(f => (f.Kind, f.Text)).Select(g => g.First() with
        {
            Bad = g.Any(f => f.Bad),
            Picture = string.Join(", ", g.Select(f => f.Picture).Distinct()),
        }).OrderBy(f => f.Bad ? 0 : 1);

    public static string Page(Skin skin, IReadOnlyList<SweepTile> tiles)
    {
        var bad = tiles.Count(t => t.Bad);
        // A tile counts as a warning only when it is not also bad, so each tile is counted at most
        // once across the two totals.
        var warn = tiles.Count(t => !t.Bad && t.Flags.Count > 0);
        var page = new StringBuilder();
        // The stylesheet has a light palette by default. A media query switches to dark unless
        // data-theme is light, and data-theme dark forces dark. Skin and racer names go through Un
        // before they enter the markup.
        page.Append($"<title>{Un(skin.Name)} Roster Sweep</title>\n" +
            "<meta name=\"claude:viewport-fit-sides\" content=\"cover\">\n" +
            "<style>\n:root { --bg: #f2f4f9; --panel: #ffffff; --ink: #1f2a44; --muted: #5d6782; " +
            "--line: #d9dfeb; --bad: #c92a2a; --warn: #b7791f; --stage: #e3e8f3; }\n" +
            "@media (prefers-color-scheme: dark) { :root:not([data-theme=\"light\"]) { --bg: #0e1322; " +
            "--panel: #171e33; --ink: #e9edf8; --muted: #a2acc8; --line: #2a3454; --bad: #ff6b6b; " +
            "--warn: #f0b44c; --stage: #222b46; color-scheme: dark; } }\n" +
            ":root[data-theme=\"dark\"] { --bg: #0e1322; --panel: #171e33; --ink: #e9edf8; " +
            "--muted: #a2acc8; --line: #2a3454; --bad: #ff6b6b; --warn: #f0b44c; --stage: #222b46; " +
            "color-scheme: dark; }\n" +
            "body { background: var(--bg); color: var(--ink); font: 400 15px/1.45 system-ui, " +
            "-apple-system, \"Segoe UI\", sans-serif; }\n" +
            ".wrap { max-width: 1100px; margin: 0 auto; " +
            "padding-left: max(16px, env(safe-area-inset-left, 0px));" +
            " padding-right: max(16px, env(safe-area-inset-right, 0px));" +
            " padding-block: 24px 48px; display: grid; gap: 20px; }\n" +
            "h1 { margin: 0; font-size: clamp(26px, 6vw, 38px); line-height: 1.1; text-wrap: balance; }\n" +
            "p { margin: 0; max-width: 62ch; color: var(--muted); }\n" +
            ".grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(160px, 1fr)); gap: 10px; }\n" +
            ".tile { background: var(--panel); border: 1px solid var(--line); border-radius: 8px; " +
            "padding: 10px; display: grid; gap: 8px; align-content: start; min-width: 0; }\n" +
            ".sw { display: inline-block; width: 0.9em; height: 0.9em; border-radius: 2px; " +
            "vertical-align: -0.1em; margin-left: 3px; box-shadow: inset 0 0 0 1px rgba(127,127,127,.5); }\n" +
            ".tile.bad { border-color: var(--bad); } .tile.warn { border-color: var(--warn); }\n" +
            ".pics { display: flex; flex-wrap: wrap; gap: 8px; align-items: flex-end; background: var(--stage); border-radius: 6px; padding: 8px; }\n" +
            ".pics img { image-rendering: pixelated; flex: 0 1 auto; min-width: 0; max-width: 100%; height: auto; }\n" +
            ".name { font-weight: 600; font-variant-numeric: tabular-nums; }\n" +
            ".name span { color: var(--muted); font-weight: 400; }\n" +
            "ul { margin: 0; padding-left: 16px; font-size: 13px; }\n" +
            "li.bad { color: var(--bad); } li.warn { color: var(--warn); }\n</style>\n" +
            "<div class=\"wrap\">\n");
        page.Append($"<h1>{Un(skin.Name)} on {tiles.Count} racers</h1>\n" +
            $"<p>{(bad == 0 && warn == 0 ? "No problems found." : $"{bad} with problems to fix, {warn} to look at, shown first.")} " +
            $"Each tile shows the racer before and after, its portrait and its cutaway art.</p>\n");
        page.Append("<div class=\"grid\">\n");
        foreach (var tile in tiles)
        {
            // The class picks the border colour from the palette: bad uses red, warn uses amber,
            // and a clean tile keeps the plain line colour.
            var cls = tile.Bad ? " bad" : tile.Flags.Count > 0 ? " warn" : "";
            page.Append($"<div class=\"tile{cls}\"><div class=\"name\">{Un(tile.Name)} " +
                $"<span>#{tile.Dex}</span></div><div class=\"pics\">");
            // The pictures are shown in a fixed order. Any picture the tile lacks is null and is
            // skipped.
            foreach (var (img, label) in new[]
            {
                (tile.Before, "before"), (tile.Race, "in the skin"),
                (tile.Portrait, "portrait"), (tile.Battle, "cutaway art"),
            })
            {
                if (img == null) continue;
                // Small art is scaled up, and every picture is capped at 64 pixels high.
                var scale = Math.Max(1, 64 / Math.Max(1, img.Height));
                var w = img.Width * scale; var h = img.Height * scale;
                // Art taller than 64, such as 100 high by 50 wide, keeps scale 1 and is shrunk to
                // 64 high and 50 * 64 / 100 = 32 wide, using integer math.
                if (h > 64) { w = w * 64 / h; h = 64; }
                page.Append($"<img src=\"{img.DataUri()}\" width=\"{w}\" height=\"{h}\" alt=\"{Un(tile.Name)} {label}\">");
            }
            page.Append("</div>");
            if (tile.Flags.Count > 0)
            {
                page.Append("<ul>");
                foreach (var flag in Grouped(tile.Flags))
                {
                    // A flag with no swatches shows no colour squares. Each swatch is a small
                    // square filled with the colour's hex value.
                    var swatches = string.Concat((flag.Swatches ?? []).Select(c =>
                        "<span class=\"sw\" style=\"background:" + SkinColour.Hex(c) + "\"></span>"));
                    // After Grouped merges the flags, Picture lists every picture the cause hit,
                    // comma-separated.
                    page.Append($"<li class=\"{(flag.Bad ? "bad" : "warn")}\">{Un(flag.Text)}{swatches} ({Un(flag.Picture)})</li>");
                }
                page.Append("</ul>");
            }
            page.Append("</div>\n");
        }
        page.Append("</div>\n</div>\n");
        return page.ToString();
    }

    /// <summary>
    /// HTML-encodes the text so that names and flag text with &lt;, &amp;, or quotes can sit safely
    /// inside element text and attribute values.
    /// </summary>
    internal static string Un(string s) => WebUtility.HtmlEncode(s);
}
