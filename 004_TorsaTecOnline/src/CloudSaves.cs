using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TorsaTec.Online;

/// <summary>
/// <para>Pure helpers for the shared cloud save store.</para>
/// </summary>
public static class CloudSaves
{
    public const string Career = "career", Setup = "setup", Profile = "profile", Collection = "collection";

    public static readonly IReadOnlyList<string> Kinds = new[] { Career, Setup, Profile, Collection };

    /// <summary>Per-save size budget.</summary>
    public const int MaxBytes = 512 * 1024;

    // Characters that render as nothing but are not Other / Format: the Hangul
    // fillers (Lo, posing as a letter) and Braille blank.
    private static readonly HashSet<int> Blank = new()
    {
        0x115F, 0x1160, 0x3164, 0xFFA0, 0x2800,
    };

    /// <summary>
    /// Ordinal and case-sensitive, so "Career" is not a kind.
    /// </summary>
    public static bool IsKind(string kind) => Kinds.Contains(kind);

    /// <summary>1-32 of [a-z 0-9 _ -]. Lowercase only.</summary>
    public static bool IsSlot(string slot) =>
        slot.Length is >= 1 and <= 32 && slot.All(c =>
            (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '_' or '-');

    /// <summary>FNV-1a 64 over the UTF-8 bytes, as 16 hex digits.</summary>
    public static string Hash(string body)
    {
        // The standard FNV-1a 64-bit offset basis and prime. Changing either changes every stored
        // hash and makes every save look edited.
        const ulong offset = 0xCBF29CE484222325UL, prime = 0x100000001B3UL;
        var h = offset;
        foreach (var b in Encoding.UTF8.GetBytes(body))
        {
            h ^= b;
            h *= prime;
        }
        // "x16" zero-pads, so the result is always 16 lowercase hex digits and can be compared as
        // a string.
        return h.ToString("x16");
    }

    /// <summary>
    /// <para>The name a racer typed, as it's allowed to appear: no invisible or
    /// unassigned characters, whitespace collapsed, at most two combining marks on a
    /// character, at most 12 characters, and "Trainer" when nothing is left.</para>
    /// </summary>
    public static string CleanName(string name)
    {
        var sb = new StringBuilder();
        var run = 0;
        foreach (var rune in (name ?? "").EnumerateRunes())
        {
            var cat = Rune.GetUnicodeCategory(rune);
            // Unassigned, control, format, surrogate and private-use runes are dropped outright,
            // along with the blank fillers above.
            if (cat is UnicodeCategory.OtherNotAssigned or UnicodeCategory.Control
                or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
                || Blank.Contains(rune.Value))
            {
                continue;
            }

            if (Rune.IsWhiteSpace(rune))
            {
                // Any run of whitespace becomes one space. Leading whitespace adds nothing because
                // the builder is still empty.
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                // A space ends the base character, so marks after it start a fresh count.
                run = 0;
                continue;
            }

            var mark = cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark;
            if (mark)
            {
                // A mark with no base character, at the start or after a space, is dropped.
                if (sb.Length == 0 || sb[^1] == ' ') continue;
                // Only the first two marks on a base character are kept. For example, "a" followed
                // by three accents keeps "a" and two accents.
                if (++run > 2) continue;
            }
            else run = 0;

            sb.Append(rune.ToString());
        }

        // Removes the single trailing space that whitespace at the end may have left.
        var s = sb.ToString().Trim();
        // The limit counts UTF-16 units, not runes, so an emoji counts as two.
        if (s.Length > 12)
        {
            // Cutting at 12 when unit 11 is a high surrogate would split a pair and leave a lone
            // half. In that case it keeps 11 units.
            var n = char.IsHighSurrogate(s[11]) ? 11 : 12;
            s = s[..n].TrimEnd();
        }

        // Also covers names made only of dropped or blank characters.
        return s.Length == 0 ? "Trainer" : s;
    }
}

/// <summary>
/// <para>The facts inside a career body. Read gives null on anything it does not
/// recognise, and callers treat that as "unknown", never as "remote".</para>
/// </summary>
public sealed record CareerSaveInfo(
    ulong Seed,
    string Species,
    string Racer,
    int Turn,
    bool Over,
    IReadOnlyList<string> Choices)
{
    /// <summary>Null when the body is not shaped like a career. <paramref name="turns"/>
    /// is the track length: when set, a run whose turn has passed it counts as over.</summary>
    public static CareerSaveInfo? Read(string json, int turns = 0)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("start", out var start)
                || start.ValueKind != JsonValueKind.Object
                || !r.TryGetProperty("state", out var state)
                || state.ValueKind != JsonValueKind.Object
                || !start.TryGetProperty("seed", out var seedEl)
                || !seedEl.TryGetUInt64(out var seed)
                || !start.TryGetProperty("species", out var speciesEl)
                || speciesEl.GetString() is not { Length: > 0 } species)
            {
                return null;
            }

            var choices = new List<string>();
            if (r.TryGetProperty("choices", out var ch) && ch.ValueKind == JsonValueKind.Array)
                foreach (var c in ch.EnumerateArray())
                    if (c.GetString() is { } s) choices.Add(s);

            // A missing or non-integer turn reads as 1, the first turn.
            var turn = state.TryGetProperty("turn", out var t) && t.TryGetInt32(out var ti) ? ti : 1;
            // When the state names no racer, the starting species is used.
            var racer = state.TryGetProperty("species", out var rc) && rc.GetString() is { Length: > 0 } rs ? rs : species;
            // Any string value, even an empty one, marks the run as ended.
            var ended = state.TryGetProperty("ended", out var e) && e.ValueKind == JsonValueKind.String;
            // With turns = 10, turn 11 counts as over. A zero turns value disables this check.
            var done = ended || (turns > 0 && turn > turns);

            return new CareerSaveInfo(seed, species, racer, turn, done, choices);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Seed and species identify a career. The racer and turn do not.
    /// </summary>
    public bool SameCareer(CareerSaveInfo other) => Seed == other.Seed && Species == other.Species;

    /// <summary>True when this run holds all of the other one's choices, in order.</summary>
    public bool Extends(CareerSaveInfo other) =>
        SameCareer(other) && Choices.Count >= other.Choices.Count &&
        other.Choices.Select((c, i) => c == Choices[i]).All(x => x);
}
