using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TorsaTec.Game;

/// <summary>
/// The commentator, exactly as her writer scripted her.
/// </summary>
public sealed class AnnouncerScript
{
    public sealed record Tier(
        string Tag, double Tempo, double Gain, double Gap);

    /// <summary>
    /// Used for calls whose tier is missing; its values match the defaults Parse gives an entry
    /// that omits fields.
    /// </summary>
    public static readonly Tier Plain = new("", 1.00, 0.0, 0.20);

    public sealed record Line(string[] Sentences, string Set);

    public sealed record Call(string Who, string Tier, Line[] Lines);

    public string Language { get; init; } = "en";
    public IReadOnlyDictionary<string, Tier> Tiers { get; init; } = new Dictionary<string, Tier>();
    public IReadOnlyDictionary<string, Call> Calls { get; init; } = new Dictionary<string, Call>();

    public string MoveText { get; init; } = "{move}!";

    public string SignatureText { get; init; } = "{signature}!";

    public string ShoutText { get; init; } = "{name}!";
    public string EitherText { get; init; } = "{name}?";

    public static AnnouncerScript Parse(string json)
    {
        // Comments are allowed in the script, unlike the bank manifest, which Load parses with
        // default options.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        var root = doc.RootElement;

        var tiers = new Dictionary<string, Tier>();
        if (root.TryGetProperty("tiers", out var tiersJson))
            foreach (var entry in tiersJson.EnumerateObject())
                tiers[entry.Name] = new Tier(
                    entry.Value.TryGetProperty("tag", out var tag) ? tag.GetString() ?? "" : "",
                    entry.Value.TryGetProperty("tempo", out var tempo) ? tempo.GetDouble() : 1.0,
                    entry.Value.TryGetProperty("gain", out var gain) ? gain.GetDouble() : 0.0,
                    entry.Value.TryGetProperty("gap", out var gap) ? gap.GetDouble() : 0.2);

        var calls = new Dictionary<string, Call>();
        // "calls" and each call's "lines" are required and throw if absent; every other key has a
        // default.
        foreach (var call in root.GetProperty("calls").EnumerateObject())
            calls[call.Name] = new Call(
                call.Value.TryGetProperty("who", out var who) ? who.GetString() : "her",
                call.Value.TryGetProperty("tier", out var tierName) ? tierName.GetString() : "calm",
                call.Value.GetProperty("lines").EnumerateArray().Select(ReadLine).ToArray());

        return new AnnouncerScript
        {
            Language = root.TryGetProperty("language", out var language) ? language.GetString() : "en",
            Tiers = tiers,
            Calls = calls,
            MoveText = root.TryGetProperty("move", out var move) ? move.GetString() : "{move}!",
            SignatureText = root.TryGetProperty("signature", out var signature) ? signature.GetString() : "{signature}!",
            ShoutText = root.TryGetProperty("shout", out var shout) ? shout.GetString() : "{name}!",
            EitherText = root.TryGetProperty("either", out var either) ? either.GetString() : "{name}?",
        };
    }

    /// <summary>
    /// A line is either bare text or an object with "text" and an optional "set"; the text may be
    /// one string or an array of sentences.
    /// </summary>
    static Line ReadLine(JsonElement line)
    {
        var set = "lean";
        if (line.ValueKind == JsonValueKind.Object)
        {
            if (line.TryGetProperty("set", out var setJson))
                set = setJson.GetString() ?? "lean";
            // Reassigned so the array-or-string check below serves both forms.
            line = line.GetProperty("text");
        }
        return new Line(
            line.ValueKind == JsonValueKind.Array
                ? line.EnumerateArray().Select(x => x.GetString()).ToArray()
                : new[] { line.GetString() },
            set);
    }

    /// <summary>
    /// Falls back to Plain when the call is unknown or names a tier the script does not define.
    /// </summary>
    public Tier TierOf(string call) =>
        Calls.TryGetValue(call, out var c) && Tiers.TryGetValue(c.Tier, out var t) ? t : Plain;

    public string Who(string call) => Calls.TryGetValue(call, out var c) ? c.Who : "her";

    static readonly System.Text.RegularExpressions.Regex SlotPattern =
        new(@"\{([ab])\}", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a sentence that is only a slot and mark, such as "{a}!" or " {b}? ", so shouts never
    /// share a sentence with other words.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ShoutPattern =
        new(@"^\s*\{([ab])\}([!?])\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Which racers a sentence asks to be named, in order of appearance.</summary>
    public static IReadOnlyList<char> Slots(string sentence) =>
        SlotPattern.Matches(sentence).Select(m => m.Groups[1].Value[0]).Distinct().ToList();

    /// <summary>True if the sentence is the move line.</summary>
    public static bool IsMove(string sentence) => sentence.Trim() == "{m}";

    /// <summary>True if the sentence is the signature line.</summary>
    public static bool IsSignature(string sentence) => sentence.Trim() == "{g}";

    /// <summary>The slot and kind of a shout sentence, or <c>null</c> for any other sentence.</summary>
    public static (char Slot, bool Either)? Shout(string sentence)
    {
        var m = ShoutPattern.Match(sentence);
        // The second value is true for "?", which selects EitherText rather than ShoutText.
        return m.Success ? (m.Groups[1].Value[0], m.Groups[2].Value == "?") : null;
    }

    /// <summary>Whether the sentence names the course.</summary>
    public static bool NamesCourse(string sentence) => sentence.Contains("{c}");

    /// <summary>
    /// The clip for one sentence of a line, optionally for a named racer.
    /// </summary>
    public static string SentenceClip(string call, int line, int sentence, string named = null) =>
        named == null ? $"s.{call}.{line}.{sentence}" : $"s.{call}.{line}.{sentence}.{named}";

    /// <summary>The clip for a move name.</summary>
    public static string MoveClip(string move) => "m." + move;

    /// <summary>The clip for the signature line.</summary>
    public static string SignatureClip(string signature) => "g." + signature;

    /// <summary>The clip for a shout naming a racer.</summary>
    public static string ShoutClip(string who, string kind, string species) =>
        $"n.{who}.{kind}.{species}";

    /// <summary>The subtitle key for a line.</summary>
    public string SubtitleKey(string call, int line) => $"announcer.{Language}.{call}.{line}";
}

/// <summary>
/// Measured lengths for the bank's clips, read once at startup.
/// <see cref="Estimated"/> estimates lengths from the text when no manifest is loaded.
/// </summary>
public sealed class AnnouncerBank
{
    public AnnouncerScript Script { get; }

    // null when the bank is absent and lengths are estimated.
    readonly IReadOnlyDictionary<string, double> _seconds;

    AnnouncerBank(AnnouncerScript script, IReadOnlyDictionary<string, double> seconds)
    {
        Script = script;
        _seconds = seconds;
    }

    public static AnnouncerBank Load(AnnouncerScript script, string bankJson)
    {
        using var doc = JsonDocument.Parse(bankJson);
        var seconds = new Dictionary<string, double>();
        // A clip listed twice keeps its last length.
        foreach (var clip in doc.RootElement.GetProperty("clips").EnumerateObject())
            seconds[clip.Name] = clip.Value.GetProperty("seconds").GetDouble();
        return new AnnouncerBank(script, seconds);
    }

    /// <summary>
    /// A bank without a manifest: lengths are estimated from the text.
    /// </summary>
    public static AnnouncerBank Estimated(AnnouncerScript script) => new(script, null);

    /// <summary>Spoken length of a sentence; <c>null</c> for a clip not in the bank.</summary>
    public double? Seconds(string clip, string words, double tempo = 1.0) =>
        _seconds == null
            ? Math.Max(0.35, words.Length / (CharsPerSecond(Script.Language) * tempo))
            : _seconds.TryGetValue(clip, out var s) ? s : null;

    /// <summary>
    /// Characters per second: the listed CJK languages count 8, all others 15, since fewer
    /// characters carry the same speech there.
    /// </summary>
    static double CharsPerSecond(string language) =>
        language is "ja" or "ko" or "zh-Hans" or "zh-Hant" ? 8.0 : 15.0;

    /// <summary>
    /// -1 marks an estimated bank, so 0 still means a manifest that lists no clips.
    /// </summary>
    public int Count => _seconds?.Count ?? -1;
}

/// <summary>
/// One sentence of the commentator, placed at a moment.
/// </summary>
/// <param name="Who">The character heard.</param>
public sealed record AnnouncerCall(
    double Start,
    double Seconds,
    int Priority,
    string Call,
    int Line,
    string Who,
    string Tier,
    IReadOnlyList<string> Clips,
    string Why,
    IReadOnlyList<int> Racers,
    string Move = null,
    string Signature = null)
{
    /// <summary>
    /// End is derived, so changing Start or Seconds through a with-expression moves it too.
    /// </summary>
    public double End => Start + Seconds;
}
