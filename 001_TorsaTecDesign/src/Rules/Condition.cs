/*
 * Turns trigger condition text into English for the rule editor, and supplies the editor's word
 * list and friendlier parse messages. Describe checks the text with Trigger's Parse, splits it on
 * "|" and then "&", and hands each clause to Clause. Clause sends a clause with a comparison
 * operator to Compare and any other clause to Flag. Compare first rewrites strict comparisons as
 * inclusive ones, and both Compare and Flag build rival phrases through Field, Who, One and Many.
 * Words, Types and Ops are read-only tables, so no member keeps state between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorsaTec.Sim;
using static TorsaTec.Sim.Trigger;

namespace TorsaTec.Design.Rules;

/// <summary>
/// Only static methods and read-only tables, so calls can come in any order. Plain and Describe are
/// the two entry points that take text.
/// </summary>
public static class Condition
{
    /// <summary>A trigger's parse error in plain words, as the add and edit boxes show it. The part that
    /// names the trigger is dropped.</summary>
    public static string Plain(string message)
    {
        // Ordinal search finds the part that names the trigger, so it can be cut off before the
        // message is matched.
        var at = message.IndexOf(" in trigger '", System.StringComparison.Ordinal);
        // The cut happens only when the marker comes after the start (at > 0). A message that
        // begins with the marker, or lacks it, is kept whole.
        var core = at > 0 ? message[..at] : message;
        // Only three message starts are reworded; anything else comes back as its trimmed core.
        // For example, "Unknown name foo" becomes "it doesn't know the word foo (see the words
        // list)". Only "Empty trigger" has to match exactly; the other two are matched by prefix.
        return core == "Empty trigger" ? "it's empty"
            : core.StartsWith("Empty condition", System.StringComparison.Ordinal)
                ? "there's an empty part between & or |"
            : core.StartsWith("Unknown name", System.StringComparison.Ordinal)
                ? core.Replace("Unknown name", "it doesn't know the word") + " (see the words list)"
            : core;
    }

    /// <summary>A trigger's conditions as a sentence, so an author reads the rule's when back in words
    /// rather than symbols. Clauses joined by &amp; read as ", ", alternatives as "; or "; a "!" turns a
    /// flag round, and a "&gt;" or "&lt;" reads as "&gt;=" or "&lt;=" with its number moved by one.
    /// Null when the text is empty or does not parse, since the producer already shows that as a
    /// problem.</summary>
    public static string? Describe(string when)
    {
        // Blank or whitespace-only text returns null before Parse is called.
        if (string.IsNullOrWhiteSpace(when))
        {
            // Null means there is no sentence, not an empty sentence; callers show nothing.
            return null;
        }
        // Parse is called only as a check and its result is thrown away. The sentence below is
        // built again from the raw text.
        try
        {
            // Any FormatException from Parse ends the description. Other exception types are not
            // caught here.
            Parse(when);
        }
        catch (System.FormatException)
        {
            // Text that does not parse gets no sentence, as the summary states.
            return null;
        }
        // Splitting on "|" before "&" makes "&" bind tighter. So "start & near | final" reads as
        // "at the gate, with a rival close; or on the final straight". Each "&" clause is trimmed
        // before Clause sees it.
        var sentence = string.Join("; or ", when.Split('|').Select(alt =>
            string.Join(", ", alt.Split('&').Select(c => Clause(c.Trim())).ToArray())).ToArray());
        // Only the first character of the whole sentence is upper-cased. For example, "order >= 2
        // & final" gives "not leading, on the final straight", which becomes "Not leading, on the
        // final straight".
        return char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

    /// <summary>
    /// Reads one trimmed clause. It looks for a comparison operator first, and only when none is
    /// found does it treat the clause as a flag, negated if it starts with "!".
    /// </summary>
    private static string Clause(string c)
    {
        // Operators are tried in the order Ops lists them, not by where they sit in the clause.
        // The first operator found anywhere wins.
        foreach (var op in Ops)
        {
            // An ordinal search, so the operator text is matched character for character.
            var at = c.IndexOf(op, System.StringComparison.Ordinal);
            // The left side, trimmed, is the measure's name, and the right side is read as an
            // integer.
            if (at >= 0)
            {
                // The number is parsed with the invariant culture, so "400" reads the same in
                // every locale. For example, "remain <= 400" becomes Compare("remain", "<=", 400),
                // which gives "within 400 m of the line".
                return Compare(c[..at].Trim(), op, int.Parse(
                    c[(at + op.Length)..].Trim(), CultureInfo.InvariantCulture));
            }
        }
        // The "!" test runs only after every operator has failed to match. That is why "!=" is
        // never mistaken for a negated flag. The name after "!" is trimmed again, so "! rain"
        // works the same as "!rain".
        return c.StartsWith('!') ? Flag(c[1..].Trim(), false) : Flag(c, true);
    }

    /// <summary>A flag, true or false, as its sentence: "with a rival close", "not on a fly section".</summary>
    private static string Flag(string name, bool on)
    {
        // Words starting "field_" or "near_" are handled first, because they carry a rival type
        // after the prefix rather than being fixed words.
        if (Field(name) is { } field)
        {
            // kind is "in the race" or "close"; type is the text after the prefix.
            var (kind, type) = field;
            // The on form uses One, which adds the article; the off form uses Who after "no". So
            // "near_electric" reads "with an Electric rival close", and "!field_psychic" reads
            // "with no Psychic rival in the race".
            return on ? $"with {One(type)} {kind}" : $"with no {Who(type)} {kind}";
        }
        // Exact words come first. A null arm ("entered", "challenged", "overtaking", "overtaken"
        // when negated), or any word not listed, falls to the prefix chain after "??". If no
        // prefix matches either, the last switch's default applies. For example, "!entered" reads
        // "entered is 0", and an unknown word "foo" reads "foo is not 0".
        return name switch
        {
            "start" => on ? "at the gate" : "after the gate",
            "entered" => on ? "just into a new section" : null,
            "run" or "swim" or "fly" or "climb" => on ? $"on a {name} section" : $"not on a {name} section",
            "hazard" => on ? "in a hazard" : "not in a hazard",
            "final" => on ? "on the final straight" : "before the final straight",
            "challenged" => on ? "leading or level with a rival close behind" : null,
            "pressed" => on ? "with a faster rival about to pass it" : "with no rival about to pass it",
            "blocked" => on ? "boxed in" : "not boxed in",
            "near" => on ? "with a rival close" : "with no rival close",
            "overtaking" => on ? "just passing a rival" : null,
            "overtaken" => on ? "just passed by a rival" : null,
            "bumped" => on ? "just bumped by a rival" : "not bumped",
            "bumped_hard" => on ? "just bumped hard by a rival" : "not bumped hard",
            "sand" or "ice" or "mud" or "embers" => on ? $"on {name}" : $"off the {name}",
            "tall_grass" => on ? "in tall grass" : "out of tall grass",
            "toxic_marsh" => on ? "in a toxic marsh" : "out of the toxic marsh",
            "status" => on ? "with a status condition" : "with no status condition",
            "fired_up" => on ? "fired up" : "not fired up",
            "bend" => on ? "on a bend" : "on a straight",
            "dueling" => on ? "in a duel" : "not in a duel",
            "lane" => on ? "off the rail" : "on the rail",
            "bend_left" => on ? "on a left bend" : "not on a left bend",
            "bend_right" => on ? "on a right bend" : "not on a right bend",
            "banked" => on ? "on a banked bend" : "not on a banked bend",
            "left_handed" => on ? "on a left-handed course" : "on a course that isn't left-handed",
            "right_handed" => on ? "on a right-handed course" : "on a course that isn't right-handed",
            "clear" => on ? "in clear weather" : "in any weather but clear",
            "rain" => on ? "in the rain" : "out of the " + name,
            "sun" => on ? "in the sun" : "out of the " + name,
            "sandstorm" => on ? "in a sandstorm" : "out of the " + name,
            "snow" => on ? "in the snow" : "out of the " + name,
            "sprint" or "mile" or "medium" or "long" => on ? $"in a {name} race" : $"in any race but a {name} one",
            _ => null,
        } ?? (name.StartsWith("course_", System.StringComparison.Ordinal)
            ? (on ? $"on a course with {OnCourse(name)}" : $"on a course with no {OnCourse(name)}")
            : name == "segodd" ? (on ? "on an odd-numbered section" : "on an even-numbered section")
            : name.StartsWith("left_", System.StringComparison.Ordinal)
                ? (on ? "on the section after a " + Section(name) : "not on the section after a " + Section(name))
            : name.StartsWith("since_", System.StringComparison.Ordinal)
                ? (on ? "out of a " + Section(name) : "in a " + Section(name) + ", or not out of one yet")
                : name switch
                {
                    "downhill" => on ? "going downhill" : "not going downhill",
                    "spurting" => on ? "in its late spurt" : "not spurting",
                    "rival_spurt" => on ? "as a rival close by starts its late spurt" : "with no rival close by starting its late spurt",
                    "rival_fired_up" => on ? "with a fired-up rival close" : "with no fired-up rival close",
                    "shield_down" => on ? "with its shield broken" : "with its shield whole",
                    "drafting" => on ? "drafting a rival" : "not drafting",
                    "drafted" => on ? "with a rival drafting it" : "with nobody drafting it",
                    "bursting" => on ? "during its signature's burst" : "outside its signature's burst",
                    _ => on ? name + " is not 0" : name + " is 0",
                });
    }

    /// <summary>A field or near flag's kind and type, or none: <c>field_psychic</c> ⇒
    /// <c>("in the race", "psychic")</c>.</summary>
    private static (string Kind, string Type)? Field(string name) =>
        name.StartsWith("field_", System.StringComparison.Ordinal) ? ("in the race", name["field_".Length..])
        : name.StartsWith("near_", System.StringComparison.Ordinal) ? ("close", name["near_".Length..]) : null;

    /// <summary>What a type or a species is called when someone means them as rivals: "psychic" is
    /// "Psychic rival".</summary>
    private static string Who(string key) => Types.Contains(key)
        ? char.ToUpperInvariant(key[0]) + key[1..] + " rival"
        : Relative.Contains(key) ? key + " rival" : char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>
    /// Picks "an" when the phrase Who returns starts with a vowel. For example, "ice" gives "an Ice
    /// rival" and "fire" gives "a Fire rival". A key that Who leaves as a bare capitalised word
    /// gets the article too.
    /// </summary>
    private static string One(string key) => ("aeiouAEIOU".Contains(Who(key)[0]) ? "an " : "a ")
        + Who(key);

    /// <summary>
    /// Adds the plural "s" only to phrases that end in " rival". So "fire" gives "Fire rivals",
    /// while a bare key Who leaves as one capitalised word stays as it is.
    /// </summary>
    private static string Many(string key) => Who(key).EndsWith(" rival", System.StringComparison.Ordinal)
        ? Who(key) + "s" : Who(key);

    /// <summary>A section of its kind: a "course_run" of a course, as "running". Not the section it is on.</summary>
    private static string OnCourse(string name) => name["course_".Length..] switch
    {
        "run" => "running",
        "swim" => "swimming",
        "fly" => "flying",
        "climb" => "climbing",
        "hazard" => "hazards",
        var kind => kind.Replace('_', ' '),
    };

    /// <summary>The kind of section a "left_" or "since_" word names: "left_fly" is the fly section.</summary>
    private static string Section(string name) => name[(name.IndexOf('_') + 1)..] switch
    {
        "run" => "run section",
        "fly" => "fly section",
        var kind => kind,
    };

    /// <summary>
    /// Turns a numeric comparison into a phrase. Rival-count words (field_/near_) are tried first,
    /// then fixed measures and prefixed ones. Anything left falls back to "name is/isn't/is at
    /// least/is at most v". The result is never null.
    /// </summary>
    private static string Compare(string name, string op, int v)
    {
        // Conditions compare whole numbers, so a strict comparison equals an inclusive one with
        // the number moved by one. After this step op is always "==", "!=", ">=" or "<=".
        switch (op)
        {
            // For example, "order > 1" becomes "order >= 2", which reads "not leading".
            case ">": op = ">="; v++; break;
            // For example, "phase < 2" becomes "phase <= 1", which reads "in the early or middle
            // race".
            case "<": op = "<="; v--; break;
        }
        // A field or near count: how many rivals of that kind.
        if (Field(name) is { } field)
        {
            // kind and type come from the field_/near_ prefix, as in Flag.
            var (kind, type) = field;
            // The plural phrase, for example "Fire rivals", is used in the counts above one.
            var many = Many(type);
            // Arms are tried top to bottom, so a guarded arm takes its op before the fallback arm
            // does. For example, "near_fire >= 3" gives "with 3 or more Fire rivals close", and
            // "near_fire >= 1" gives Flag's "with a Fire rival close". "near_fire <= 0" and
            // "near_fire == 0" both give "with no Fire rival close".
            var list = op switch
            {
                ">=" when v > 1 => $"with {v} or more {many} {kind}",
                ">=" => Flag(name, true),
                "<=" when v > 1 => $"with at most {v} {many} {kind}",
                "<=" when v > 0 => "with at most one " + Who(type) + " " + kind,
                "<=" => Flag(name, false),
                "==" when v is not 0 and not 1 => $"with {v} {many} {kind}",
                "==" when v == 1 => "with one " + Who(type) + " " + kind,
                "==" => Flag(name, false),
                "!=" when v == 0 => Flag(name, true),
                _ => null,
            };
            // A null here comes from "!=" with a non-zero number. That case drops to the general
            // switch, which has no field_/near_ arm, so "near_fire != 2" reads "near_fire isn't
            // 2".
            if (list is not null)
            {
                // A count phrase was found, so the general measures below are skipped.
                return list;
            }
        }
        // Every other measure, by its name and how it compares.
        return (name, op) switch
        {
            // "phase" counts thirds of the course: 0 early, 1 middle, 2 late.
            ("phase", "==") => v switch { 0 => "in the early race", 1 => "in the middle race", 2 => "in the late race", _ => null },
            ("phase", ">=") => v switch { <= 0 => "at any point", 1 => "in the middle or late race", 2 => "in the late race", _ => null },
            ("phase", "<=") => v switch { 0 => "in the early race", 1 => "in the early or middle race", _ => "at any point" },
            ("phase", "!=") => v switch { 0 => "after the early race", 1 => "outside the middle race", 2 => "before the late race", _ => null },
            ("progress", ">=") => $"past {v}% of the course",
            ("progress", "<=") => $"in the first {v}% of the course",
            ("remain", "<=") => $"within {v} m of the line",
            ("remain", ">=") => $"{v} m or more from the line",
            ("seglen", ">=") => $"in a section of {v} m or more",
            ("seglen", "<=") => $"in a section of {v} m or less",
            ("segrun", ">=") => $"{v} m or more into the section",
            ("segrun", "<=") => $"in the first {v} m of the section",
            ("order", "==") => v == 1 ? "leading" : "in " + Ordinal(v),
            ("order", "!=") => v == 1 ? "not leading" : "not in " + Ordinal(v),
            ("order", ">=") => v <= 1 ? "in any place" : v == 2 ? "not leading" : Ordinal(v) + " or lower",
            ("order", "<=") => v == 1 ? "leading" : $"in the top {v}",
            ("order_rate", "<=") => v == 50 ? "in the front half" : $"in the front {v}% of the field",
            ("order_rate", ">=") => v == 50 ? "in the back half" : $"in the back {100 - v}% of the field",
            ("behind", "<=") => v == 0 ? "leading or level" : $"within {v} m of the leader",
            ("behind", ">=") => $"{v} m or more behind the leader",
            ("near", ">=") => v <= 1 ? "with a rival close" : $"with {v} or more rivals close",
            ("near", "<=") => v == 0 ? "with no rival close" : $"with at most {v} rivals close",
            ("stamina", "<=") => $"on {v}% stamina or less",
            ("stamina", ">=") => $"with {v}% stamina or more",
            // 0 is a straight; 1 to 3 is how tight the bend is, either way round, and 4 a hairpin.
            ("bend", ">=") => v > 1 ? (v == 2 ? "on a tight bend" : v == 3 ? "on the tightest bends" : "in a hairpin") : "on a bend",
            ("bend", "==") => v == 0 ? "on a straight" : $"on a bend of {v}",
            ("bend", "<=") => v == 0 ? "on a straight" : $"on a bend of {v} or gentler",
            // 0 is the rail itself; the number rises with each lane out from it.
            ("lane", "<=") => v == 0 ? "on the rail" : $"within {v} lanes of the rail",
            ("lane", ">=") => $"{v} or more lanes off the rail",
            ("distance", ">=") => $"in a race of {v} m or more",
            ("distance", "<=") => $"in a race of {v} m or less",
            ("segnum", "==") => "on the " + Ordinal(v) + " section",
            ("segnum", ">=") => "from the " + Ordinal(v) + " section on",
            ("segnum", "<=") => "up to the " + Ordinal(v) + " section",
            ("rival_spurt", ">=") => v <= 1 ? "as a rival close by starts its late spurt" : $"as {v} or more rivals close by start their late spurt",
            ("rival_fired_up", ">=") => v <= 1 ? "with a fired-up rival close" : $"with {v} or more fired-up rivals close",
            ("shield_down", ">=") => v <= 1 ? "with its shield broken" : $"with its shield broken for {v - 1} s or more",
            ("shield_down", "<=") => v <= 0 ? "with its shield whole" : $"with its shield whole, or broken under {v} s ago",
            ("drafted", ">=") => v <= 1 ? "with a rival drafting it" : $"with {v} or more rivals drafting it",
            ("drafted", "<=") => v == 0 ? "with nobody drafting it" : $"with at most {v} rivals drafting it",
            ("drafted", "==") => v switch { 0 => "with nobody drafting it", 1 => "with one rival drafting it", _ => $"with {v} rivals drafting it" },
            (_, ">=") when name.StartsWith("course_", System.StringComparison.Ordinal) =>
                $"on a course with {v} m of {OnCourse(name)} or more",
            (_, "<=") when name.StartsWith("course_", System.StringComparison.Ordinal) =>
                $"on a course with {v} m of {OnCourse(name)} or less",
            (_, ">=") when name.StartsWith("since_", System.StringComparison.Ordinal) =>
                v <= 1 ? "out of a " + Section(name) : $"{v} m or more out of a {Section(name)}",
            (_, "<=") when name.StartsWith("since_", System.StringComparison.Ordinal) =>
                $"at most {v} m out of a {Section(name)} (or not out of one yet)",
            _ => null,
        } ?? name + " " + (op switch { "==" => "is", "!=" => "isn't", ">=" => "is at least", _ => "is at most" })
            + $" {v}"; // every other number: the name and how it compares
    }

    /// <summary>
    /// Chooses the English suffix. Remainders 11 to 13 of 100 always take "th", so 12 gives "12th"
    /// and 111 gives "111th", while 22 gives "22nd" and 3 gives "3rd".
    /// </summary>
    private static string Ordinal(int n) => n + (n % 100 is >= 11 and <= 13 ? "th" : (n % 10) switch
    {
        1 => "st",
        2 => "nd",
        3 => "rd",
        _ => "th",
    });

    /// <summary>Every word a trigger's condition takes, alongside its meaning and an example, for the
    /// editor's word list. The "field_" and "near_" entries are prefixes that take a type, a species, or
    /// a comparison after them.</summary>
    public static readonly IReadOnlyList<Word> Words =
    [
        new("start", "the first second of the race", "start"),
        new("phase", "0 early, 1 middle, 2 late (thirds of the course)", "phase == 2"),
        new("progress", "percent of the course run", "progress >= 50"),
        new("remain", "metres to the line", "remain <= 400"),
        new("entered", "just entered a new section", "entered"),
        new("seglen", "this section's length in metres", "seglen >= 200"),
        new("segrun", "metres run in this section so far", "segrun >= 80"),
        new("run", "on a run section", "run"),
        new("swim", "on a swim section", "swim"),
        new("fly", "on a fly section", "fly"),
        new("climb", "on a climb section", "climb"),
        new("hazard", "in a hazard section", "hazard"),
        new("final", "on the final straight", "final"),
        new("order", "place, 1 = leading", "order >= 2"),
        new("order_rate", "place as a percent of the field (50 = middle)", "order_rate <= 50"),
        new("behind", "metres behind the leader", "behind <= 6"),
        new("challenged", "leading or level, with a rival within 3 m behind", "challenged"),
        new("pressed", "a faster rival within 3 m behind, about to pass it", "pressed"),
        new("blocked", "boxed in by a slower racer just ahead", "blocked"),
        new("near", "rivals within 3 m on the same path", "near >= 3"),
        new("overtaking", "gained a place in the last second", "overtaking"),
        new("overtaken", "lost a place in the last second", "overtaken"),
        new("bumped", "a rival touched it in the last second", "bumped"),
        new("bumped_hard", "a rival bumped it hard in the last second (closing at 1 m/s or more, or steering into it)", "bumped_hard"),
        new("stamina", "percent of stamina left", "stamina <= 40"),
        new("status", "has a status condition", "status"),
        new("fired_up", "fired up (Umamusume's rushed)", "fired_up"),
        new("bend", "how tight the bend is, either way round: 0 straight, 1 gentle to 3 tight, 4 a hairpin (with the Corners rule)", "bend >= 1"),
        new("lane", "its lane counted from the rail, 0 = on the rail (the inside of the bend it is on or coming to)", "lane <= 2"),
        new("dueling", "in a spot struggle or a final-straight duel (with the Struggles rule)", "dueling"),
        new("clear", "the weather is clear", "clear"),
        new("rain", "it's raining", "rain"),
        new("sun", "the sun is out", "sun"),
        new("sandstorm", "there's a sandstorm", "sandstorm"),
        new("snow", "it's snowing", "snow"),
        new("sand", "on a sand hazard", "sand"),
        new("ice", "on an ice hazard", "ice"),
        new("mud", "on a mud hazard", "mud"),
        new("tall_grass", "in tall grass", "tall_grass"),
        new("embers", "on an embers hazard", "embers"),
        new("toxic_marsh", "in a toxic marsh", "toxic_marsh"),
        new("distance", "the race's length in metres", "distance >= 2400"),
        new("sprint", "a sprint (the course's distance class)", "sprint"),
        new("mile", "a mile race (the course's distance class)", "mile"),
        new("medium", "a medium race (the course's distance class)", "medium"),
        new("long", "a long race (the course's distance class)", "long"),
        new("course_run", "metres of run sections on the course (its main path)", "course_run >= 1000"),
        new("course_swim", "metres of swim sections on the course (its main path; 0: no swim)", "!course_swim"),
        new("course_fly", "metres of fly sections on the course (its main path)", "course_fly"),
        new("course_climb", "metres of climb sections on the course (its main path)", "course_climb >= 300"),
        new("course_hazard", "metres of hazard sections on the course (its main path)", "course_hazard"),
        new("course_sand", "metres of sand on the course (its main path)", "course_sand"),
        new("course_ice", "metres of ice on the course (its main path)", "course_ice"),
        new("course_mud", "metres of mud on the course (its main path)", "course_mud"),
        new("course_tall_grass", "metres of tall grass on the course (its main path)", "!course_tall_grass"),
        new("course_embers", "metres of embers on the course (its main path)", "course_embers"),
        new("course_toxic_marsh", "metres of toxic marsh on the course (its main path)", "course_toxic_marsh"),
        new("segnum", "which section it is on, 1 = the first", "segnum == 3"),
        new("segodd", "on an odd-numbered section (the 1st, 3rd ...)", "!segodd"),
        new("left_run", "the section before this one was a run section", "entered & fly & left_run"),
        new("left_swim", "the section before this one was a swim", "left_swim & segrun <= 40"),
        new("left_fly", "the section before this one was a fly section", "left_fly"),
        new("left_climb", "the section before this one was a climb (it's at the top)", "entered & left_climb"),
        new("left_hazard", "the section before this one was a hazard", "left_hazard"),
        new("since_run", "metres since it last left a run section (0 on one, and until it first leaves one)", "since_run >= 1 & since_run <= 100"),
        new("since_swim", "metres since it last left a swim (0 in one, and until it first leaves one)", "since_swim >= 1 & since_swim <= 300"),
        new("since_fly", "metres since it last left a fly section (0 on one, and until it first leaves one)", "since_fly >= 1 & since_fly <= 100"),
        new("since_climb", "metres since it last left a climb (0 on one, and until it first leaves one)", "since_climb >= 1 & since_climb <= 100"),
        new("since_hazard", "metres since it last left a hazard (0 in one, and until it first leaves one)", "since_hazard >= 1 & since_hazard <= 50"),
        new("downhill", "on a section the course marks downhill", "downhill"),
        new("spurting", "its late spurt is on (late pacing)", "spurting & bumped"),
        new("rival_spurt", "rivals within 3 m whose late spurt first came on in the last second", "rival_spurt"),
        new("rival_fired_up", "rivals within 3 m that are fired up", "rival_fired_up"),
        new("shield_down", "seconds since its hit shield broke (0 while it is whole)", "shield_down >= 1"),
        new("drafting", "in a rival's slipstream: 0.5 to 6 m behind it, within 1.5 lanes, on a run, hazard or the final straight", "drafting"),
        new("drafted", "rivals in its slipstream (drafting it)", "drafted >= 2"),
        new("field_", "field_ and a type, a species, or bigger, smaller, stronger or weaker: rivals like that in the race", "field_psychic"),
        new("near_", "near_ and a type, a species, or bigger, smaller, stronger or weaker: rivals like that within 3 m", "near_fire"),
        new("bursting", "its own signature's burst is running: from when it fires, for its seconds, unless its until ends it", "bursting"),
        new("bend_left", "on a bend that turns left (with the Corners rule)", "bend_left & phase >= 1"),
        new("bend_right", "on a bend that turns right (with the Corners rule)", "bend_right & phase >= 1"),
        new("banked", "on a banked bend (with the Corners rule)", "banked"),
        new("left_handed", "on a left-handed course: it turns left more than right, by degrees", "left_handed"),
        new("right_handed", "on a right-handed course: it turns right more than left, by degrees", "right_handed"),
    ];

    /// <summary>The type names a field_ or near_ word may carry, read as "... rival".</summary>
    private static readonly HashSet<string> Types = new()
    {
        "normal", "fighting", "flying", "poison", "ground", "rock", "bug", "ghost", "steel",
        "fire", "water", "grass", "electric", "psychic", "ice", "dragon", "dark", "fairy",
    };

    /// <summary>
    /// The two-character operators come before "&gt;" and "&lt;". Otherwise "progress &gt;= 50"
    /// would match "&gt;" first and leave "= 50" as the number. "!=" also sits here so that Clause
    /// catches it before the "!" flag test.
    /// </summary>
    private static readonly string[] Ops = ["==", "!=", ">=", "<=", ">", "<"];

    /// <param name="Name">The word as it is written: a racer field, place or flag, or a course one.</param>
    /// <param name="Meaning">What it names, in plain words.</param>
    /// <param name="Example">A condition that uses it.</param>
    public sealed record Word(string Name, string Meaning, string Example);
}
