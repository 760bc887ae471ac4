/*
 * Builds a signature's display text from localized templates fetched through a lookup function.
 * Each template argument name is resolved against the signature's rules, scaled by level, reshaped
 * by its suffix and formatted as a number. The result is then optionally wrapped in a level-lift
 * template. Missing reports which segment kinds a course lacks for the signature's When condition.
 * Values are read by walking dictionaries, lists and public properties by name.
 */
using System.Globalization;
using TorsaTec.Career;
using TorsaTec.Sim;

namespace TorsaTec.Game;

public static class SignatureWords
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the bare segment names allowed in When clauses to kinds, matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, SegmentKind> Kinds
        = new(StringComparer.Ordinal)
        {
            ["run"] = SegmentKind.Run,
            ["swim"] = SegmentKind.Swim,
            ["fly"] = SegmentKind.Fly,
            ["climb"] = SegmentKind.Climb,
            ["hazard"] = SegmentKind.Hazard,
            ["final"] = SegmentKind.Final,
        };

    public const string NoneKey = "signature.line.none";

    public const string LiftKey = "signature.lift";

    public static string LineKey(SignatureInfo s) => "signature." + s.Key + ".line";

    public static string AboutKey(SignatureInfo s) => "signature." + s.Key + ".about";

    /// <summary>
    /// Any active effect makes a signature fire, and only firing signatures are checked against a
    /// course in Missing.
    /// </summary>
    public static bool Fires(SignatureInfo s) => s.Speed > 0 || s.Heal > 0
        || s.Slow > 0 || s.Blink
        || s.Jump is not null || s.Hold is not null || s.Throw is not null;

    /// <summary>
    /// A firing signature with Uses above 1 gets the uses key with that count, and any other firing
    /// one counts as once. A non-firing signature reads as always, with 0.
    /// </summary>
    public static (string Key, int Uses) KindKey(SignatureInfo s) => Fires(s)
        ? s.Uses > 1 ? ("signature.kind.uses", s.Uses) : ("signature.kind.once", 1)
        : ("signature.kind.always", 0);

    /// <summary>A text's number is filled from the rules: level-scaled, and shifted by the text's suffix so one rule can read several ways.</summary>
    public static double? Value(SignatureInfo s, string name, bool latePacing)
    {
        // Splits at the first underscore, so "best-speed_x" gives field "best-speed" and form "x".
        // Without an underscore the form is empty.
        var cut = name.IndexOf('_');
        var field = cut < 0 ? name : name[..cut];
        var form = cut < 0 ? "" : name[(cut + 1)..];
        // The two best- fields add a fully filled stack to the base value. With a cap of 3,
        // best-seconds is Seconds + 3 × the stack's seconds. Other fields are dash-separated paths
        // read from the signature.
        double? value = field switch
        {
            "best-speed" when s.Stack is { } stack
                => At(s, SignatureField.Speed, s.Speed) + stack.Cap * At(s, SignatureField.StackSpeed, stack.Speed),
            "best-seconds" when s.Stack is { } stack
                => s.Seconds + stack.Cap * stack.Seconds,
            _ => Read(s, field.Split('-')),
        };
        if (value is not { } v) return null;
        // With v = 130, "over" gives 30 and "x" gives 1.3. With late pacing, "pace" turns 90 into
        // 60. An unknown form gives null, so the argument stays unresolved.
        return form switch
        {
            "" => v,
            "neg" => -v,
            "over" => v - 100,
            "under" => 100 - v,
            "x" => v / 100,
            "tenths" => v / 10,
            "pace" => latePacing ? v * 2.0 / 3.0 : v,
            _ => null,
        };
    }

    private static double At(SignatureInfo s, SignatureField field, int value)
        => SignatureLevels.Scaled(field, value, s.Level);

    private static double? Read(SignatureInfo s, string[] path)
    {
        if (Walk(s, path) is not { } raw) return null;
        // Only paths that SignatureLevels maps to a field are level-scaled, after the raw value is
        // cast to int. Other paths return the raw value.
        return SignatureLevels.FieldOf(s, path) is { } field
            ? At(s, field, (int)raw)
            : raw;
    }

    public static string Number(double v)
    {
        // Rounds to one decimal, halves away from zero, and drops a trailing .0. So 2.25 gives
        // "2.3" and 3.04 gives "3".
        var rounded = Math.Round(v, 1, MidpointRounding.AwayFromZero);
        return Math.Abs(rounded - Math.Round(rounded)) < 1e-9
            ? Math.Round(rounded).ToString("0", Inv)
            : rounded.ToString("0.0", Inv);
    }

    public static KeywordArgs Args(SignatureInfo s, string text, bool latePacing)
    {
        var args = new KeywordArgs();
        // Only arguments that resolve are set, and unresolved ones are left out of the returned
        // args.
        foreach (var piece in GameTextMarkup.Parse(text).Where(p => p.Kind == MarkupKind.Arg))
            if (Value(s, piece.Value, latePacing) is { } v)
                args.Set(piece.Value, Number(v));
        return args;
    }

    /// <summary>
    /// Late pacing is passed as true, which changes only the "pace" number and never whether a
    /// value is null.
    /// </summary>
    public static IEnumerable<string> Unresolved(SignatureInfo s, string text)
        => GameTextMarkup.Parse(text)
            .Where(p => p.Kind == MarkupKind.Arg && Value(s, p.Value, true) is null)
            .Select(p => p.Value);

    public static string Line(SignatureInfo s, bool latePacing, Func<string, string?> find)
        => Lifted(s, Words(s, LineKey(s), latePacing, find), find);

    public static string About(SignatureInfo s, bool latePacing, Func<string, string?> find)
    {
        // Uses the about template when one exists, otherwise the same text that Line builds.
        var words = find(AboutKey(s)) is { } text
            ? GameTextMarkup.Fill(text, Args(s, text, latePacing))
            : Words(s, LineKey(s), latePacing, find);
        return Lifted(s, words, find);
    }

    private static string Lifted(SignatureInfo s, string words, Func<string, string?> find)
    {
        var lift = SignatureLevels.LiftOf(s);
        // Returns the words unchanged without a positive lift or a lift template. Lift is in
        // tenths, so 15 shows as "1.5".
        if (lift <= 0 || find(LiftKey) is not { } level) return words;
        return GameTextMarkup.Fill(level, new KeywordArgs()
            .Set("line", words).Set("level", s.Level.ToString(Inv))
            .Set("lift", Number(lift / 10.0))
            .Set("seconds", 6.ToString(Inv)));
    }

    /// <summary>
    /// A missing key falls back to the none text, and to an empty string if that is also absent.
    /// </summary>
    private static string Words(SignatureInfo s, string key, bool latePacing, Func<string, string?> find)
        => find(key) is not { } text
            ? find(NoneKey) ?? ""
            : GameTextMarkup.Fill(text, Args(s, text, latePacing));

    public static IReadOnlyList<SegmentKind> Missing(SignatureInfo s, Course course)
    {
        if (!Fires(s) || string.IsNullOrWhiteSpace(s.When)) return Array.Empty<SegmentKind>();
        // Kinds on forks count as present alongside the main segments.
        var has = course.Segments.Select(g => g.Kind).Concat(
            course.Segments.Where(g => g.Fork != null).Select(g => g.Fork!.Kind)).ToHashSet();
        List<SegmentKind>? missing = null;
        // When holds '|'-separated alternatives of '&'-joined clauses. An alternative with nothing
        // absent means no kinds are missing; otherwise the first alternative's absent kinds are
        // reported.
        foreach (var alt in s.When.Split('|'))
        {
            var needs = alt.Split('&').Select(c => c.Trim()).Where(c => c.Length > 0)
                .Select(Needs).OfType<SegmentKind>().Where(k => !has.Contains(k)).Distinct().ToList();
            if (needs.Count == 0) return Array.Empty<SegmentKind>();
            missing ??= needs;
        }
        return missing ?? (IReadOnlyList<SegmentKind>)Array.Empty<SegmentKind>();
    }

    private static SegmentKind? Needs(string clause)
    {
        // Two-character operators are tried first, so "a>=1" is not split at ">". Only ">=" or
        // "==" with a known kind and a count of at least 1 requires that kind.
        foreach (var op in new[] { "==", "!=", ">=", "<=", ">", "<" })
        {
            var at = clause.IndexOf(op, StringComparison.Ordinal);
            if (at < 0) continue;
            return !Kinds.TryGetValue(clause[..at].Trim(), out var kind)
                || (op is not (">=" or "=="))
                || !int.TryParse(clause[(at + op.Length)..].Trim(), NumberStyles.Integer, Inv, out var n)
                || n < 1
                    ? null
                    : kind;
        }
        // A clause with no operator requires its kind only if it is a known bare name.
        return Kinds.TryGetValue(clause, out var bare) ? bare : null;
    }

    private static double? Walk(object? o, string[] path)
    {
        object? value = o;
        foreach (var key in path)
        {
            // Each key is looked up in a dictionary, as a non-negative index into a list, or as a
            // case-insensitive public property. Any miss makes the rest of the path null.
            value = value switch
            {
                System.Collections.IDictionary d
                    => d.Contains(key) ? d[key] : null,
                System.Collections.IList list
                    => int.TryParse(key, NumberStyles.None, Inv, out var i) && i < list.Count
                        ? list[i]
                        : null,
                _ => value?.GetType()
                    .GetProperty(key, System.Reflection.BindingFlags.IgnoreCase
                        | System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public)
                    ?.GetValue(value),
            };
        }
        // Only int and bool leaves become numbers, with bool read as 1 or 0.
        return value switch
        {
            int i => i,
            bool b => b ? 1.0 : 0.0,
            _ => null,
        };
    }
}
