/*
 * Reads a plain-text sheet of part drawings into named parts, and rewrites one drawing in place.
 * Parse walks the lines once. A "==" header opens a part, the lines after it are its rows, and a
 * blank line, a '#' line or the next header closes it through finish. Parts that mirror another
 * are held back and built after every drawn part is read, so a mirror may name a part that appears
 * later in the file.
 */
namespace TorsaTec.Art.People;


public static class PartSheet {
    public static Dictionary<string, Part> Parse(string text) {
        var parts = new Dictionary<string, Part>();
        // Mirror headers are queued with their header line, so an error raised after the pass
        // still points at the right place.
        var mirrors = new List<(string Name, string Of, int Line)>();
        string? name = null;
        var header = Array.Empty<string>();
        var at = 0;
        var rows = new List<string>();
        // Builds the open part from its header and rows. It returns at once when no header is
        // open, so runs of blank lines are harmless.
        void finish() {
            if (name is null) return;
            var width = 0; string? anchor = null;
            var at2 = new Pt(0, 0);
            var pal = new Dictionary<string, Pt>();
            string? mirror = null;
            foreach (var tok in header.Skip(1)) {
                // A bare integer is the width, and a later one replaces an earlier one.
                if (int.TryParse(tok, out var n)) { width = n; continue; }
                if (tok.StartsWith("at=")) { anchor = tok[3..]; continue; }
                if (tok.StartsWith("mirror=")) { mirror = tok[7..]; continue; }
                // a mark's own spot, name=x,y
                if (tok.Contains('=') && tok.Split('=', StringSplitOptions.None) is [var key, var val]) { pal[key] = Xy(val, at); continue; }
                // A bare x,y with no '=' sets the part's own spot. "at=" and "mirror=" are caught
                // above, so they never land among the marks.
                if (tok.Contains(',')) at2 = Xy(tok, at);
                else throw new FormatException($"parts.txt line {at}: can't read \"{tok}\"");
            }
            // Rows under a mirror header are dropped, because its drawing comes from the part it
            // mirrors.
            if (mirror is not null) mirrors.Add((name, mirror, at));
            else {
                if (parts.ContainsKey(name)) throw new FormatException($"parts.txt line {at}: {name} is drawn twice");
                parts[name] = new Part(name, rows.ToArray(), width, anchor, at2, pal);
            }
            rows.Clear(); name = null;
        }
        // "3,4" gives (3,4), while "3", "3,4,5" or "a,4" throw with the header's line number.
        static Pt Xy(string s, int line) =>
            s.Split(',', StringSplitOptions.None) is [var x, var y] && int.TryParse(x, out var px) && int.TryParse(y, out var py)
                ? (px, py) : throw new FormatException($"parts.txt line {line}: \"{s}\" isn't x,y");
        var lineNo = 0;
        foreach (var raw in text.Split('\n')) {
            lineNo++;
            // Trimming '\r' and spaces lets CRLF files parse, and a line of only spaces counts as
            // blank and closes the part.
            var line = raw.TrimEnd('\r', ' ');
            if (line.StartsWith("==")) {
                finish();
                header = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (header.Length == 0) throw new FormatException($"parts.txt line {lineNo}: a header with no name");
                name = header[0]; at = lineNo;
            } else if (line.Length == 0 || line.StartsWith('#')) finish();
            else if (name is not null) rows.Add(line);
        }
        finish();
        foreach (var (pair, of, line) in mirrors) {
            if (!parts.TryGetValue(of, out var src)) throw new FormatException($"parts.txt line {line}: {pair} mirrors {of}, which isn't drawn");
            parts[pair] = src.Mirrored(pair) with { MirrorOf = of };
        }
        return parts;
    }

    /// Swaps one part's drawing for new rows, keeping its header line - name
    /// and width - and everything else in the file exactly as it was.
    public static string Redraw(string text, string name, IReadOnlyList<string> rows) {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // The header's first word must match exactly, so "arm" won't match "arm.L".
        var head = lines.FindIndex(l => l.StartsWith("==") &&
            l[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var n, ..] && n == name);
        if (head < 0) throw new ArgumentException($"{name} isn't drawn in parts.txt");
        // An anchored part's rows lose their trailing dots; a row left empty keeps a single one.
        var anchored = lines[head].Contains(" at=");
        var end = head + 1;
        // The block ends where Parse ends it: at a blank line, a '#' line or a "==" line.
        while (end < lines.Count && lines[end].TrimEnd('\r', ' ').Length > 0 &&
               !lines[end].StartsWith('#') && !lines[end].StartsWith("==")) end++;
        lines.RemoveRange(head + 1, end - head - 1);
        // For example, an anchored row "ab.." becomes "ab", and "...." becomes ".".
        lines.InsertRange(head + 1, rows.Select(r => !anchored ? r : (r.TrimEnd('.') is { Length: > 0 } tip ? tip : ".")));
        // Lines are joined with "\n", so a CRLF file comes back with LF endings.
        return string.Join("\n", lines);
    }

    /// The joint's twin on the other side - arm.L's is arm.R.
    public static string OtherSide(string joint) =>
        joint.EndsWith(".L") ? joint[..^2] + ".R" : joint.EndsWith(".R") ? joint[..^2] + ".L" : joint;
}
