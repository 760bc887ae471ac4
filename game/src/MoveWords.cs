using System.Linq;
using TorsaTec.Sim;

namespace TorsaTec.Game;

/// Phrases a move's <see cref="MoveInfo"/> as the strings its ledger shows: when it fires, what it
/// does, flavour, and keyword arguments. Strings only.
public static class MoveWords
{
    /// The when key for a move whose clause list matches no entry.
    public const string Moment = "moves.when.moment";

    /// The phrase key for when a move fires. An <c>entered</c> clause keys on the move's segment
    /// (<c>into-rocks</c>, ...). Any other clause list is looked up in <see cref="When"/>, and
    /// anything unmatched reads as <see cref="Moment"/>.
    public static string WhenKey(MoveInfo m)
    {
        // Drops all whitespace, not just the ends, so a clause list keys the same however it is spaced.
        var key = new string(m.When.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Only a clause list that is exactly "entered" keys on the segment; a longer entered list,
        // such as the long-climb one, goes through the table below.
        if (key == "entered")
            // A move that only works on one kind of segment always fires INTO it, so its phrase
            // is a pure function of the segment: no entered clause to keep in step.
            return m.Segment is SegmentKind.Swim or SegmentKind.Fly or SegmentKind.Climb or SegmentKind.Hazard
                ? "moves.when.into-" + m.Segment.ToString().ToLowerInvariant() : Moment;
        // An unknown clause list never throws; it falls back to the generic moment phrase.
        return When.TryGetValue(key, out var phrase) ? "moves.when." + phrase : Moment;
    }

    /// The phrase keys of every what line a move earns, one line per earned property.
    public static System.Collections.Generic.IReadOnlyList<string> WhatKeys(MoveInfo m)
    {
        // Order matters: the lead line comes first, so the first key is always the family's main
        // phrase and extras follow in the order they are earned.
        var keys = new System.Collections.Generic.List<string>();

        // Each family has its lead line, and some families add lines for their extra properties.
        switch (m.Family)
        {
            case MoveFamily.Dash:
                // Any gate note other than blink reads as a dash.
                Earn(m.Note == "blink" ? "blink" : "dash", ref keys);
                break;
            case MoveFamily.Finisher:
                // The wind-up line, when earned, precedes the finisher line, so it reads before
                // the finish itself.
                if (m.Note == "winds up")
                    Earn(m.Weather == Weather.Sun ? "wind-up-sun" : "wind-up", ref keys);
                Earn("finisher", ref keys);
                if (m.Recoil)
                    Earn("recoil", ref keys);
                if (m.Note == "must recharge")
                    Earn("recharge", ref keys);
                if (m.Note == "can miss")
                    Earn("can-miss", ref keys);
                if (m.Note == "all in")
                    Earn("all-in", ref keys);
                break;
            case MoveFamily.Boost:
                // Two or more stages reads as sharply; one stage, or zero, reads plain. Any stat
                // other than power reads as speed.
                Earn((m.Stat == "power" ? "power-up" : "speed-up") + (m.Stages >= 2 ? "-sharply" : ""), ref keys);
                break;
            case MoveFamily.Recover:
                Earn(m.Note == "falls asleep" ? "rest" : "recover", ref keys);
                break;
            case MoveFamily.Drain:
                // Power 1 to 59 is the small drain; power 0 or 60 and above reads as the full
                // drain line.
                Earn(m.Note == "sleeper" ? "dream-eater" : m.Power > 0 && m.Power < 60 ? "drain-small" : "drain", ref keys);
                break;
            case MoveFamily.Slow:
                // Slow-all matches by prefix, so any note beginning with hits everyone qualifies,
                // while the other slow notes must match exactly.
                Earn(m.Note.StartsWith("hits everyone", System.StringComparison.Ordinal) ? "slow-all"
                    : m.Note == "binds a swimmer" ? "slow-swimmer"
                    : m.Note == "smashes cracked rocks" ? "slow-rocks"
                    : m.Note == "blows away" ? "slow-behind" : "slow", ref keys);
                break;
            case MoveFamily.Status:
                // Any status not listed, including none, reads as confusion.
                Earn(m.Status switch
                {
                    StatusCondition.Paralysis => "paralysis", StatusCondition.Burn => "burn",
                    StatusCondition.Poison => "poison", StatusCondition.Sleep => "sleep", _ => "confusion"
                }, ref keys);
                break;
            case MoveFamily.Guard:
                Earn(m.Note switch
                {
                    "endure" => "endure", "half as hard" => "reflect", "evasive" => "double-team",
                    "decoy" => "substitute", "counter" => "counter", _ => "protect"
                }, ref keys);
                break;
            case MoveFamily.Weather:
                Earn(m.Weather switch { Weather.Rain => "rain", Weather.Sandstorm => "sandstorm",
                    Weather.Snow => "snow", _ => "sun" }, ref keys);
                break;
            case MoveFamily.Tailwind:
                Earn("tailwind", ref keys);
                break;
            case MoveFamily.Traverse:
                // On a hazard segment the waterfall note is never checked; only the tunnels prefix
                // picks dig there.
                Earn(m.Segment == SegmentKind.Hazard
                    ? (m.Note.StartsWith("tunnels", System.StringComparison.Ordinal) ? "dig" : "traverse-hazard")
                    : m.Note == "also climbs waterfalls" ? "waterfall" : "traverse", ref keys);
                break;
            case MoveFamily.HazardLay:
                Earn("trap", ref keys);
                break;
            case MoveFamily.Comeback:
                Earn(m.Note switch { "rage" => "rage", "bide" => "bide", _ => "comeback" }, ref keys);
                break;
            case MoveFamily.Terrain:
                Earn("terrain", ref keys);
                break;
            case MoveFamily.Strike:
                // Power 60 or less is small, 61 to 99 plain, 100 and above big, unless the note
                // names a special strike.
                Earn(m.Note switch
                {
                    "alongside" => "strike-alongside", "two ahead" => "strike-two",
                    "hits everyone" => "strike-all", "fixed" => "strike-fixed",
                    "random size" => "strike-random", "one-hit" => "one-hit",
                    _ => m.Power <= 60 ? "strike-small" : m.Power < 100 ? "strike" : "strike-big"
                }, ref keys);
                if (m.Note == "one-hit")
                    Earn("not-faster", ref keys);
                if (m.Note == "pay day")
                    Earn("coins", ref keys);
                // Accuracy 0 means the move never misses, not that it always misses; accuracy 100
                // or more earns no accuracy line.
                if (m.Accuracy == 0)
                    Earn("never-misses", ref keys);
                else if (m.Accuracy < 100)
                {
                    Earn("can-miss", ref keys);
                    // The sure-in-weather line only comes with can-miss, since a move that cannot
                    // miss has nothing to be made sure.
                    if (m.Weather is Weather.Rain or Weather.Snow)
                        Earn(m.Weather == Weather.Rain ? "sure-rain" : "sure-snow", ref keys);
                }
                // The side-effect picks by note first and falls to burn or else paralysis by
                // status, so any status other than burn reads as paralysis.
                if (m.Chance > 0)
                    Earn(m.Note == "tri" ? "side-tri" : m.Note == "can freeze" ? "side-freeze"
                        : m.Note == "two ahead" ? "side-flinch" : m.Status == StatusCondition.Burn ? "side-burn" : "side-paralysis", ref keys);
                break;
            case MoveFamily.Trick:
                Earn(m.Note == "copies" ? "mimic" : "metronome", ref keys);
                break;
            default:
                // Families with no case of their own earn only the flavour line, so the list is
                // never empty.
                Earn("flavor", ref keys);
                break;
        }

        return keys;
    }

    /// The key for the topic a move's about text opens. Boosts, endure and traps have their own
    /// topics. Otherwise the topic comes from <see cref="Payback"/>, then <see cref="Trick"/>, and
    /// falls back to the move's family.
    public static string AboutKey(MoveInfo m)
    {
        // These three come before the payback and trick lookups, so an endure or trap note never
        // reaches them.
        if (m.Family == MoveFamily.Boost)
            return "moves.about." + (m.Stat == "power" ? "boost-power" : "boost-speed");
        if (m.Family == MoveFamily.Guard && m.Note == "endure")
            return "moves.about.endure";
        if (m.Family == MoveFamily.HazardLay)
            return "moves.about.hazard-lay";
        // Payback wins over Trick when both could match; the family name is lowercased to form the
        // fallback topic.
        return "moves.about." + (Payback(m) ?? Trick(m) ?? m.Family.ToString().ToLowerInvariant());
    }

    /// The topic a move's note names when it answers or mirrors another, or null for a move that
    /// keys by plain family.
    public static string Payback(MoveInfo m) => m.Note switch
    {
        "half as hard" => "reflect", "evasive" => "double-team", "decoy" => "substitute",
        "counter" => "counter", "rage" => "rage", "bide" => "bide",
        "blows away" => "whirlwind", "sleeper" => "dream-eater", _ => null
    };

    /// An add-on trick (random space beat, random move call), or null for one that isn't.
    public static string Trick(MoveInfo m) => m.Note switch
    {
        "blink" => "teleport", "copies" => "mimic", "random move" => "metronome", _ => null
    };

    /// True when any of the given types is the move's type.
    public static bool OwnType(MoveInfo m, System.Collections.Generic.IEnumerable<string> types) => types.Contains(m.Type);

    /// The keyword arguments for a move's lead line (<c>{uses}</c> <c>{type}</c> <c>{secs}</c>
    /// <c>{rest}</c> <c>{miss}</c> <c>{chance}</c> <c>{terrain}</c>). Each argument after the type
    /// is set only when the move has it.
    public static KeywordArgs Args(MoveInfo m, bool ownType, System.Func<string, string>? find = null)
    {
        // Numbers are kept as invariant strings so the phrase shows them as written, e.g. Gate
        // shows 2.5 seconds when ownType is true, else 2.
        string? secs = m.Family switch
        {
            MoveFamily.Dash => ownType ? "2.5" : "2",
            MoveFamily.Finisher => m.Note == "winds up" ? "4" : "3",
            MoveFamily.Boost => m.Stat == "power" ? "25" : "20",
            MoveFamily.Recover when m.Note == "falls asleep" => "2.5",
            MoveFamily.Slow => m.Note == "binds a swimmer" ? "5" : "4",
            MoveFamily.Guard when m.Note == "endure" => "5",
            MoveFamily.Guard when m.Note is "half as hard" or "evasive" => "20",
            MoveFamily.Tailwind => "8",
            MoveFamily.Comeback => m.Note == "rage" ? "2" : m.Note == "bide" ? "3" : "4",
            MoveFamily.Strike when m.Note == "one-hit" => "2",
            _ => null
        };

        // Uses and type are always set; the others only when they apply, so a phrase naming a
        // missing argument gets nothing for it.
        var args = new KeywordArgs()
            .Set("uses", m.Uses.ToString(Inv), Tone.Plain)
            .Set("type", find?.Invoke("type." + m.Type) ?? TypeName(m.Type), Tone.Plain);
        if (secs != null)
            args.Set("secs", secs, Tone.Good);
        if (m.Note == "must recharge")
            args.Set("rest", "4.5", Tone.Bad);
        // Miss is 100 minus accuracy: accuracy 85 gives a miss of 15. A strike with accuracy 0
        // gets no miss, since 0 means it never misses.
        if (m.Note == "can miss" || (m.Family == MoveFamily.Strike && m.Accuracy > 0 && m.Accuracy < 100))
            args.Set("miss", (100 - m.Accuracy).ToString(Inv), Tone.Bad);
        if (m.Family == MoveFamily.Strike && m.Chance > 0)
            args.Set("chance", m.Chance.ToString(Inv), Tone.Good);
        // The terrain's name comes from find, or its plain name when find has none.
        if (m.Family == MoveFamily.Terrain)
            args.Set("terrain", find?.Invoke("race.terrain." + m.Terrain.ToString().ToLowerInvariant()) ?? $"{m.Terrain} Terrain", Tone.Plain);
        return args;
    }

    /// A type's display name: a literal title-cased name, no table.
    public static string TypeName(string type) => type.Length == 0 ? type : char.ToUpperInvariant(type[0]) + type.Substring(1);

    /// Assembles a move's when and what into one ledger line: when it fires in the race and what
    /// it does. Strings only; the ledger paints it.
    /// <paramref name="text"/> translates a phrase key to its text.
    public static string Line(MoveInfo m, System.Func<string, string> text)
    {
        // The when line leads and each what line follows, joined by a middle dot. The joined line
        // is not capitalized here, unlike WhatLine.
        return string.Join(" · ", new[] { WhenKey(m) }.Concat(WhatKeys(m)).Select(text));
    }

    /// The when line alone, for the inspector's trigger.
    public static string WhenLine(MoveInfo m, System.Func<string, string> text) => text(WhenKey(m));

    /// The what line alone, for the moment it lands.
    public static string WhatLine(MoveInfo m, System.Func<string, string> text)
        => Raise(string.Join(" · ", WhatKeys(m).Select(text)));

    /// A line capitalized for display. The phrase keys' prose starts lowercase, but a card's line
    /// does not. A leading <c>[[...|</c> markup is passed over, and a line that starts with a
    /// placeholder is left as it is.
    public static string Raise(string markup)
    {
        int i = 0;
        // Text inside [[target|shown]] markup is what shows, so the capital goes on the first
        // character after the bar.
        if (markup.StartsWith("[[", System.StringComparison.Ordinal))
        {
            var bar = markup.IndexOf('|');
            var close = markup.IndexOf("]]", System.StringComparison.Ordinal);
            // Malformed markup, with no bar, no close, or the bar past the close, is left as it
            // is.
            if (bar < 0 || close < 0 || bar > close)
                return markup;
            i = bar + 1;
        }
        // Only a lowercase first letter changes; a placeholder brace, a digit or an empty line
        // stays as it is.
        return i < markup.Length && markup[i] != '{' && char.IsLower(markup[i])
            ? markup[..i] + char.ToUpper(markup[i], Inv) + markup[(i + 1)..] : markup;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// The when phrase for each clause list, keyed with its whitespace stripped.
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> When
        = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["start"] = "gate",
            ["start|phase>=1&blocked"] = "gate-or-boxed",
            ["phase>=1&blocked"] = "boxed",
            ["final&order>=2&behind<=8&remain<=160&stamina>=10|final&order>=2&remain<=40"] = "final-close",
            ["final&order>=2&behind<=10&remain<=200&stamina>=10|final&order>=2&remain<=60"] = "final-early",
            ["final&remain<=40"] = "final-last",
            ["entered&climb&seglen>=120|entered&hazard&seglen>=120"] = "into-long-climb",
            ["phase>=1&stamina<=40&order>=4&!final"] = "tired-mid",
            ["phase>=1"] = "from-mid",
            ["phase==1"] = "mid",
            ["phase>=1&stamina<=85"] = "mid-alongside",
            ["phase>=1&run|phase>=1&final"] = "mid-on-run",
            ["phase==1&order<=3&run|phase==1&order<=3&hazard"] = "mid-top3",
            ["phase==1&run|phase==1&fly"] = "mid-open",
            ["phase==2"] = "late",
            ["phase==2&order>=4|phase==2&blocked"] = "late-behind",
            ["phase==2&stamina<=25|phase==2&order>=8"] = "late-trailing",
            ["phase>=1&near>=3"] = "crowded",
            ["stamina<=20"] = "low-stamina",
        };

    /// Adds the phrase key of one what line to the earned keys.
    private static void Earn(string key, ref System.Collections.Generic.List<string> keys)
        => keys.Add("moves.what." + key);
}
