/*
 * Renders a simulator race log entry in the player's language. Text walks the entry's structured
 * line, and Show renders each argument by its kind through the RaceWords lookups, racer names,
 * list joining, content keys or course segment labels. Text then fills a translated shape with
 * those pieces. If any argument cannot be rendered, no shape is found, or GameTextMarkup.Complete
 * rejects the shape with the collected arguments, the entry's English text is returned. Of
 * supplies the game's own tables and the race's racers and course.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// <summary>
/// Text and Counted return null for a key without words, which Text treats as a miss. When Content
/// is left null, content lookups give back the supplied English.
/// </summary>
public sealed record RaceWords(
    Func<string, string> Text,
    Func<string, long, string> Counted,
    Func<string, string, string, string> Name,
    Func<long, string> Ordinal,
    Func<string, string, string> Content = null);

public static class RaceLines
{
    // A race log entry in the player's language. The line's key is looked up, counted by
    // its "n" argument when it has one. Each argument is rendered on its own. Whatever
    // cannot be rendered falls back to the simulator's English text.

    public static string Text(RaceEvent e, ContentPack pack, Func<int, Species> racer,
        RaceWords words, Course course = null)
    {
        var line = e.Line;
        // Entries without a structured line carry only the simulator's English.
        if (line == null)
            return e.Text;
        var args = new KeywordArgs();
        long? n = null;
        foreach (var a in line.Args) {
            var shown = Show(a, pack, racer, words, course);
            // One unrenderable argument abandons the whole line, so the entry is never partly
            // translated.
            if (shown == null)
                return e.Text;
            args.Set(a.Name, shown);
            // Only a numeric "n" that parses as an invariant integer selects a counted form. For
            // example, Value "3" gives n = 3, while a non-numeric "n" is still filled in but
            // leaves the shape uncounted.
            if (a.Name == "n" && a.Kind == LineArgKind.Number && long.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                n = count;
        }
        var shape = n is { } c ? words.Counted(line.Key, c) : null;
        shape ??= words.Text(line.Key);
        // Content returns the English when nothing is translated, so a result equal to e.Text
        // counts as a miss and leaves shape null.
        shape ??= Content(line.Key, e.Text, words) is var rendered && rendered != e.Text ? rendered : null;
        return shape != null && GameTextMarkup.Complete(shape, args) ? GameTextMarkup.Fill(shape, args) : e.Text;
    }

    // Translated content for a key, or the given English when there is none.

    private static string Content(string key, string english, RaceWords words)
        => words.Content?.Invoke(key, english) ?? english;

    // A course segment's label in the player's language, or the English label.

    private static string Label(string label, Course course, RaceWords words)
    {
        if (course == null)
            return label;
        for (var i = 0; i < course.Segments.Length; i++) {
            var seg = course.Segments[i];
            // Within a segment the main label is tried first, then the fork, then the obstacle.
            // The first matching segment wins, and its index i goes into the content key.
            var ck = seg.Label == label ? "label" : seg.Fork?.Label == label ? "fork" : seg.Obstacle?.Label == label ? "obstacle" : null;
            if (ck != null)
                return Content(ContentKeys.Segment(course.Key, i, ck), label, words);
        }
        return label;
    }

    // One argument of the line in the player's language, or null where no words exist for it.

    private static string Show(LineArg arg, ContentPack pack, Func<int, Species> racer, RaceWords words, Course course)
    {
        var v = arg.Value;
        switch (arg.Kind) {
            case LineArgKind.Racer:
                return RacerName(v, racer, words);
            case LineArgKind.Racers:
                var names = new List<string>();
                // The value is a comma-separated list of racer indices such as "0,2". Any index
                // that gives no racer makes the whole argument null.
                foreach (var i in v.Split(','))
                    if (RacerName(i, racer, words) is { } named)
                        names.Add(named);
                    else
                        return null;
                // Both connecting words must exist, or the list is not rendered.
                return words.Text("event.list.middle") is { } mid && words.Text("event.list.end") is { } fin
                    ? GameTextMarkup.List(names, mid, fin) : null;
            case LineArgKind.Move:
                return words.Name("move", v, RaceText.ContentName(arg, pack));
            case LineArgKind.Item:
                return words.Name("item", v, RaceText.ContentName(arg, pack));
            case LineArgKind.Ability:
                return words.Name("ability", v, RaceText.ContentName(arg, pack));
            case LineArgKind.Nature:
                // An empty nature renders as empty text rather than being looked up.
                return v == "" ? "" : words.Name("nature", v, RaceText.ContentName(arg, pack));
            case LineArgKind.Ordinal:
                return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    ? words.Ordinal(n) : null;
            case LineArgKind.Weather:
                // Kind values are lowercased so the keys match whatever casing the simulator logs.
                return words.Text("event.word.weather." + v.ToLowerInvariant());
            case LineArgKind.Hazard:
                return words.Text("event.word.hazard." + v.ToLowerInvariant());
            case LineArgKind.Obstacle:
                return words.Text("event.word.obstacle." + v.ToLowerInvariant());
            case LineArgKind.Terrain:
                // Unlike weather or hazards, an untranslated terrain falls back to the pack's name
                // instead of failing.
                return words.Text("race.terrain." + v) ?? RaceText.ContentName(arg, pack);
            case LineArgKind.Signature:
                return Content(ContentKeys.Key("signature", v, "name"), RaceText.ContentName(arg, pack), words);
            case LineArgKind.Skill:
                // An inherited skill is shown as the signature it inherits, placed into the coach
                // template. Without that template, the skill's own name is used.
                if (pack.Skills.TryGetValue(v, out var skill) && skill.Inherited) {
                    var wears = Content(ContentKeys.Key("signature", skill.Inherits, "name"), skill.InheritsName ?? skill.Inherits, words);
                    return words.Text("coach.inherited-name") is { } tmpl ? tmpl.Replace("{name}", wears) : skill.Name;
                }
                return Content(ContentKeys.Key("skill", v, "name"), RaceText.ContentName(arg, pack), words);
            case LineArgKind.TerrainLay:
                return Content(ContentKeys.Key("terrain", v, "lay"), RaceText.ContentName(arg, pack), words);
            case LineArgKind.TerrainZone:
                return Content(ContentKeys.Key("terrain", v, "zone"), RaceText.ContentName(arg, pack), words);
            case LineArgKind.Label:
                return Label(v, course, words);
            default:
                // Any other kind is shown exactly as logged.
                return v;
        }
    }

    /// <summary>
    /// A non-numeric index, or a racer lookup returning null, gives null.
    /// </summary>
    private static string RacerName(string index, Func<int, Species> racer, RaceWords words)
        => int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && racer(i) is { } species
            ? words.Name("species", species.Key, species.Name) : null;

    // A logged event of a played race, rendered with the game's own text tables,
    // using the race's racers and course.

    private static readonly RaceWords InGame = new(
        GameText.Find, GameText.Find, GameText.Name, GameText.Ordinal, GameText.Content);

    public static string Of(RaceEvent e, RaceResult race, ContentPack pack)
        => Text(e, pack, i => i >= 0 && i < race.Racers.Length ? race.Racers[i].Species : null, InGame, race.Course);
}
