using System.Linq;
using System.Text.RegularExpressions;

namespace TorsaTec.Online;

/// <summary>
/// A problem report: Kind is "bug", "idea" or "other"; Shot is a JPEG as base64; Id is the
/// client's own, so a report kept and sent again is filed once.
/// </summary>
public sealed record ReportRequest(string Kind, string Text, string Version, string Platform, string Screen,
    string Place, string Log, string? Shot, string Id);

/// <summary>The number the report was filed under.</summary>
public sealed record ReportReply(long Number);

/// <summary>What a report may carry, cut the same way on both sides.</summary>
public static class ReportLimits
{
    public const int Text = 4000;
    public const int Detail = 200;
    public const int Log = 65536;

    /// <summary>The trainer's words: line endings as \n, no control characters but \n and
    /// \t, trimmed, at most <see cref="Text"/> characters.</summary>
    public static string CleanText(string? text) =>
        Cut(new string((text ?? "").ReplaceLineEndings("\n").Where(c => c is '\n' or '\t' || !char.IsControl(c)).ToArray()).Trim(), Text);

    /// <summary>One line of fact: control characters and line breaks become spaces, trimmed,
    /// at most <see cref="Detail"/> characters.</summary>
    public static string CleanDetail(string? text) =>
        Cut(new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim(), Detail);

    private static readonly Regex Secret = new(@"(?i)(bearer\s+)[A-Za-z0-9._~+/=-]+|[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    /// <summary>The log with sign-in tokens and e-mail addresses blanked out.</summary>
    public static string Scrub(string? log) =>
        Secret.Replace(log ?? "", m => m.Groups[1].Success ? m.Groups[1].Value + "[token]" : "[email]");

    /// <summary>The newest <see cref="Log"/> characters of a log, from the first whole line.</summary>
    public static string TailLog(string? log)
    {
        log ??= "";
        if (log.Length <= Log) return log;
        string tail = log[^Log..];
        int cut = tail.IndexOf('\n');
        return cut >= 0 ? tail[(cut + 1)..] : tail;
    }

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];
}
