using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// The Guidebook's index: the sections, the meetings, the search, the pictures, the fresh mark.
/// <see cref="Problems"/> lists what a string table gets wrong as readable lines.
/// </summary>
public static class GuidebookIndex {
    /// <summary>The sections, in the order the game prints them. An unknown "guide" lands in the last.</summary>
    public static readonly string[] Groups = { "stats", "race-words", "effects",
        "course", "styles", "training", "catching", "careers", "hall", "modes" };

    /// <summary>The string under a section's heading and list line.</summary>
    public static string GroupKey(string group) => "guide.group." + group;
    /// <summary>The article under a card's picture: plain text, blank lines its paragraphs, [[ ]] its links.</summary>
    public static string MoreKey(string id) => "guide.more." + id;
    /// <summary>The string kept for a meeting.</summary>
    public static string MetKey(string meeting) => "guide.met." + meeting;
    /// <summary>A body's line while it is met but still locked.</summary>
    public static string LockedKey(string meeting) => "guide.book.locked." + meeting;

    /// <summary>A keyword's section: the text of its "guide" before the first dot, trimmed.</summary>
    public static string GroupOf(KeywordEntry k)
        => (k.Guide ?? "").Split('.')[0].Trim();

    /// <summary>Every group with at least one keyword, in <see cref="Groups"/> order; empty groups fold away.</summary>
    public static IReadOnlyList<GuidebookSection> Sections(GameTextTable table) {
        // Every section starts with an empty list so the fold below can index any group without a
        // missing-key check.
        var by = Groups.ToDictionary(g => g, _ => new List<KeywordEntry>());
        foreach (var k in table.Keywords.Values)
            (by.TryGetValue(GroupOf(k), out var l) ? l : by[Groups[^1]]).Add(k);
        // Sections keep Groups order, not table order; inside a section, entries keep the table's
        // enumeration order.
        return Groups.Select(g => new GuidebookSection(g, by[g]))
            .Where(s => s.Entries.Count > 0).ToArray();
    }

    /// <summary>The first meeting that holds a keyword, or null when none does.</summary>
    public static GuideMeeting? MeetingOf(string id)
        => GuideMeetings.All.FirstOrDefault(m => m.Keywords.Contains(id));

    /// <summary>True when every body reads at once: outside progressive mode, outside a guided career, or with From past zero.</summary>
    public static bool AllOpen(GuideProgress p, int finished)
        => p.Mode != GuideMode.Guided || !p.InGuidedCareer(finished) || p.From > 0;

    /// <summary>
    /// Every body id that reads this run: all ids when <see cref="AllOpen"/> holds, otherwise the keywords
    /// of each met meeting plus the seen ids, keeping only ids the table has a keyword for.
    /// </summary>
    public static IReadOnlySet<string> Open(GameTextTable table, GuideProgress p, int finished, IEnumerable<string> seen) {
        // With everything open, seen ids and meetings are ignored, and the set is exactly the
        // table's keywords.
        if (AllOpen(p, finished)) return new HashSet<string>(table.Keywords.Keys);
        var open = new HashSet<string>(GuideMeetings.All.Where(m => p.Met.Contains(m.Key)).SelectMany(m => m.Keywords));
        open.UnionWith(seen);
        // Seen ids and meeting keywords the table no longer has are dropped here, so a stale save
        // cannot open a card that isn't there.
        open.IntersectWith(table.Keywords.Keys);
        return open;
    }

    /// <summary>A chip's jump target: the id itself when the table knows it, else null.</summary>
    public static string? Target(GameTextTable table, string id) => table.Keywords.ContainsKey(id) ? id : null;

    /// <summary>A section's read cards in front, every cold one after, each run in the section's own order.</summary>
    public static IEnumerable<KeywordEntry> Listed(GuidebookSection section, IReadOnlySet<string> open)
        => section.Entries.Where(e => open.Contains(e.Id)).Concat(section.Entries.Where(e => !open.Contains(e.Id)));

    /// <summary>
    /// The search. A term whose start or any word starts with the query comes first, then a term that
    /// merely contains it; behind those, a card whose line or article contains it, searched only where
    /// <paramref name="readable"/> allows. Each run keeps the entries' order.
    /// </summary>
    public static IReadOnlyList<string> Search(IEnumerable<KeywordEntry> entries, string query,
            Func<string, string> text, Func<string, bool>? readable = null) {
        var q = Fold(query);
        // A query that folds to nothing, such as "  - " or "[[]]", matches nothing rather than
        // everything.
        if (q.Length == 0) return Array.Empty<string>();
        var whole = new List<string>();
        var part = new List<string>();
        var card = new List<string>();
        foreach (var k in entries) {
            // A missing term string falls back to the raw id, which is folded the same way, so
            // "race-pace" searches as "race pace".
            var term = Fold(text(k.TermKey) ?? k.Id);
            // The word test splits on single spaces only; Fold has already turned tabs, newlines
            // and hyphens into single spaces, so "pace" hits "late-surger pace".
            if (term.StartsWith(q, StringComparison.Ordinal) || term.Split(' ').Any(w => w.StartsWith(q, StringComparison.Ordinal))) whole.Add(k.Id);
            else if (term.Contains(q, StringComparison.Ordinal)) part.Add(k.Id);
            else if (readable?.Invoke(k.Id) ?? true) {
                if (Fold(text(k.LineKey) ?? "").Contains(q, StringComparison.Ordinal)
                    || Fold(text(MoreKey(k.Id)) ?? "").Contains(q, StringComparison.Ordinal)) card.Add(k.Id);
            }
        }
        // Each id lands in exactly one list, since the tests are an else-chain, so the result has
        // no duplicates.
        return whole.Concat(part).Concat(card).ToArray();
    }

    /// <summary>The searchable form: [[ ]] reduced to its words, diacritics folded, case folded, whitespace collapsed.</summary>
    public static string Fold(string s) {
        // The aliased form must run first: the plain pattern would also match "[[target|alias]]"
        // and keep "target|alias". For example "[[ko|Knockout]]" folds to "knockout".
        s = Regex.Replace(s, @"\[\[[^|\]]*\|([^\]]*)\]\]", "$1"); // the alias is the word on screen
        s = Regex.Replace(s, @"\[\[([^\]]*)\]\]", "$1");
        var b = new StringBuilder(s.Length);
        // Starting at ' ' means a mark at the very start of the string counts as following a Latin
        // base and is dropped.
        var previous = ' '; // the last base character seen; ' ' where there is none
        foreach (var c in s.Normalize(NormalizationForm.FormD)) {
            bool mark = CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark;
            // The check uses the last base character, so in "é" (e plus U+0301) the mark is
            // dropped, while a mark on a Cyrillic or Japanese base (above 591) is kept.
            if (!mark) previous = c;
            // A combining mark is dropped only after a Latin base (up to U+024F); marks on other scripts stay.
            if (!mark || previous > 591) b.Append(c);
        }
        // Recomposing after the drop puts kept marks back onto their bases, so both sides of a
        // comparison have one form. Hyphens count as spaces, and runs collapse to one space, so
        // "Front-Runner\tStyle" becomes "front runner style".
        return string.Join(' ', b.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\n', '-' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The ids that should carry the mark: everything new this run, plus every keyword not yet in
    /// <paramref name="known"/> when that is given, keeping only open ids, in table order.
    /// </summary>
    public static IReadOnlyList<string> Fresh(GameTextTable table, IReadOnlySet<string> open,
            IEnumerable<string> newThisRun, IReadOnlySet<string>? known) {
        var f = new HashSet<string>(newThisRun);
        // With known null, only newThisRun counts; with an empty known set, every keyword is
        // fresh.
        if (known != null) f.UnionWith(table.Keywords.Keys.Where(id => !known.Contains(id)));
        f.IntersectWith(open);
        // Output follows table order, not the order of newThisRun, and ids outside the table are
        // dropped by this walk.
        return table.Keywords.Keys.Where(f.Contains).ToArray();
    }

    /// <summary>A "group" layer's comma list, trimmed of blanks.</summary>
    public static string[] GroupSpecies(PictureLayer layer)
        => layer.Arg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The layers a keyword's "picture" field splits into, in order, kind up to its first colon.</summary>
    public static IReadOnlyList<PictureLayer> Picture(KeywordEntry k)
        => (k.Picture ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => {
            // A leading colon (":x") or no colon keeps the whole token as the kind with an empty
            // argument, so Problems reports it as an unknown kind rather than losing it.
            var i = p.IndexOf(':');
            return i <= 0 ? new PictureLayer(p, "") : new PictureLayer(p[..i], p[(i + 1)..]);
        }).ToArray();

    /// <summary>Every picture kind the game will draw, with what an argument, if any, must be.</summary>
    public static readonly IReadOnlyDictionary<string, string?> PictureKinds = new Dictionary<string, string?> {
        ["mon"] = "a species key: its PMD portrait", ["fx"] = "a sheet in content/fx: PMD's effect, looping (over a portrait, where the race draws it)",
        ["tex"] = "a texture under res://content (an item's icon)",
        ["icon"] = "one of the menu's pixel icons (MenuStyle.Icon)",
        ["stat"] = "speed, stamina, power, guts or focus: the stat's chip",
        ["style"] = "front-runner, pace-chaser, late-surger or end-closer: the race HUD's style icon",
        ["ball"] = "poke, great or ultra: the chase's ball", ["weather"] = "rain, sun, sandstorm or snow: the paddock's weather icon",
        ["rival"] = "a species key: its portrait in the rival card's yellow frame", ["group"] = "two to four species keys, comma-separated: their portraits together",
        ["phase"] = "gate, mid or late: the course as three thirds with that part lit (the gate's stalls at the start)",
        ["grade"] = "a grade letter, S to G: the letter on its colour",
        ["level"] = "1, 2, 3 or all: three rising bars, that many lit (all: each in its own colour)",
        ["egg"] = null, ["lure"] = null, ["trophy"] = null, ["rosette"] = null, ["bolt"] = null, ["distance"] = null, ["handed"] = null,
    };

    /// <summary>
    /// These closed lists must match the argument texts in PictureKinds; the check in Problems is
    /// exact and case-sensitive, so "Speed" or "s" fails.
    /// </summary>
    public static readonly string[] StatArgs = { "speed", "stamina", "power", "guts", "focus" };
    public static readonly string[] StyleArgs = { "front-runner", "pace-chaser", "late-surger", "end-closer" };
    public static readonly string[] BallArgs = { "poke", "great", "ultra" };
    public static readonly string[] WeatherArgs = { "rain", "sun", "sandstorm", "snow" };
    public static readonly string[] PhaseArgs = { "gate", "mid", "late" };
    public static readonly string[] GradeArgs = { "S", "A", "B", "C", "D", "E", "F", "G" };
    public static readonly string[] LevelArgs = { "1", "2", "3", "all" };

    /// <summary>Everything this table would mean wrong, as readable lines.</summary>
    public static List<string> Problems(GameTextTable table, Func<string, string, bool>? exists = null) {
        var p = new List<string>();
        foreach (var g in Groups)
            if (string.IsNullOrWhiteSpace(table.Text(GroupKey(g)))) p.Add($"section {g}: no name ({GroupKey(g)})");
        foreach (var k in table.Keywords.Values) {
            if (Array.IndexOf(Groups, GroupOf(k)) < 0)
                p.Add($"{k.Id}: its \"guide\" \"{k.Guide}\" isn't a Guidebook section ({string.Join(", ", Groups)})");
            if (string.IsNullOrWhiteSpace(table.Text(k.TermKey)) || string.IsNullOrWhiteSpace(table.Text(k.LineKey)))
                p.Add(k.Id + ": no card text for its entry");
            var m = table.Text(MoreKey(k.Id));
            // A missing article is allowed; only one that is present but blank is reported.
            if (m != null && string.IsNullOrWhiteSpace(m)) p.Add(k.Id + ": an empty " + MoreKey(k.Id));
            foreach (var pic in Picture(k)) {
                if (!PictureKinds.TryGetValue(pic.Kind, out var arg)) {
                    p.Add($"{k.Id}: picture kind \"{pic.Kind}\" isn't one of {string.Join(", ", PictureKinds.Keys)}");
                    continue;
                }
                // A kind that takes no argument but gets one, or needs one and gets none, is
                // reported once, and the argument checks below are skipped.
                if ((arg == null) != (pic.Arg.Length == 0)) { p.Add($"{k.Id}: picture \"{pic.Kind}\" {(arg == null ? "takes no argument" : "needs " + arg)}"); continue; }
                string[]? closed = pic.Kind switch {
                    "stat" => StatArgs, "style" => StyleArgs, "ball" => BallArgs, "weather" => WeatherArgs,
                    "phase" => PhaseArgs, "grade" => GradeArgs, "level" => LevelArgs, _ => null,
                };
                // For closed kinds the exists callback is never asked; the list alone decides.
                if (closed != null && Array.IndexOf(closed, pic.Arg) < 0)
                    p.Add($"{k.Id}: picture \"{pic.Kind}:{pic.Arg}\" isn't one of {string.Join(", ", closed)}");
                else if (pic.Kind == "group") {
                    var sp = GroupSpecies(pic);
                    // The count is reported, and each name is still checked, so "group:a" gives
                    // both a count line and any missing-mon lines.
                    if (sp.Length is < 2 or > 4) p.Add(k.Id + ": picture \"group:" + pic.Arg + "\" needs two to four species");
                    foreach (var s in sp)
                        if (exists != null && !exists("mon", s)) p.Add($"{k.Id}: picture \"group:{pic.Arg}\": the game has no such mon \"{s}\"");
                }
                else if (closed == null && arg != null && exists != null
                    && !exists(pic.Kind == "rival" ? "mon" : pic.Kind, pic.Arg))
                    p.Add($"{k.Id}: picture \"{pic.Kind}:{pic.Arg}\": the game has no such {(pic.Kind == "rival" ? "mon" : pic.Kind)}");
            }
        }
        // This catches articles for keywords that were renamed or removed, which the per-keyword
        // loop above cannot see.
        foreach (var s in table.Strings.Keys.Where(s => s.StartsWith("guide.more.", StringComparison.Ordinal)))
            if (!table.Keywords.ContainsKey(s["guide.more.".Length..])) p.Add(s + ": no such keyword");
        foreach (var m in GuideMeetings.All) {
            // Here only a missing string counts; an empty one passes, unlike section names, which
            // must not be blank.
            if (table.Text(MetKey(m.Key)) == null) p.Add("meeting " + m.Key + ": no " + MetKey(m.Key));
            if (table.Text(LockedKey(m.Key)) == null) p.Add("meeting " + m.Key + ": no " + LockedKey(m.Key));
        }
        return p;
    }
}

/// <summary>One Guidebook section: its key (the string table reads the name) and its keywords in file order.</summary>
public sealed record GuidebookSection(string Key, IReadOnlyList<KeywordEntry> Entries);

/// <summary>One layer of a card's drawing: a kind and its argument. Unknown kinds are a problem line, never a crash.</summary>
public readonly record struct PictureLayer(string Kind, string Arg);
