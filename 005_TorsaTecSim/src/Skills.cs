using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

/// <summary>
/// One skill from the skill book.
///
/// <c>When</c> is the skill's trigger text, decoded on use by
/// <see cref="Trigger"/>.<c>Parse</c>; left blank, the trigger always holds.
/// </summary>
public sealed record SkillInfo(
    string Key,
    string Name,
    string Tier,
    string Kind,
    string When = "",
    int Speed = 0,
    int Seconds = 0,
    int Drain = 100,
    int Heal = 0,
    int Slow = 0,
    int Range = 6,
    string? Style = null,

    // Which distance opens it: "sprint", "mile", ...
    string? Distance = null,

    string? Weather = null,

    // The course handedness it needs: "left", anything else reads as right.
    string? Handed = null,

    // The venue the course must have.
    string? Venue = null,

    string? Upgrades = null,

    int Cost = 0,

    int Uses = 1,

    int Cooldown = 30,

    string Text = "",

    // The other half of a Star, omitted otherwise.
    string? Partner = null,

    // The key of the passive this one boosts; absent on everything else.
    string? Inherits = null
)
{
    /// <summary>True when <c>Kind</c> is "passive".</summary>
    public bool Passive => Kind == "passive";

    /// <summary>True if this is a passive that boosts another one.</summary>
    public bool Inherited => Inherits != null;

    /// <summary>
    /// The inherited passive's name, for display. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string? InheritsName { get; init; }

    /// <summary>
    /// True when the skill names a partner, so a Star is marked by Partner alone and Kind plays no
    /// part. Only null counts as absent: an empty Partner string still makes this true. Unlike
    /// InheritsName, it carries no JsonIgnore, so System.Text.Json writes it out with the record by
    /// default; reading a file back never sets it, because it has no setter and is always
    /// recomputed from Partner.
    /// </summary>
    public bool Star => Partner != null;

    /// <summary>In how many of the three race phases the trigger holds.
    /// An empty trigger holds in all three.</summary>
    public int PassiveThirds => When == ""
        ? 3
        : Enumerable.Range(0, 3).Count(p => Trigger.Parse(When).Holds(v => v == Trigger.Var.Phase ? p : 0));

    /// <summary>True if the skill depends on the course it runs on, by
    /// handedness or venue.</summary>
    public bool CourseOnly => Handed != null || Venue != null;

    /// <summary>Whether the skill readies on this course. Skills with no
    /// course condition ready anywhere.</summary>
    public bool ReadiesOn(Course course) =>
        (Handed == null || (string.Equals(Handed, "left", StringComparison.OrdinalIgnoreCase)
            ? -1 : 1) == course.Handed)
        && (Venue == null || string.Equals(Venue, course.Venue, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A skill file: where it came from, the skills in it and, optionally, its
/// inherited-skill rules.
/// </summary>
public sealed record SkillFile(string Source, SkillInfo[] Skills, InheritedSkillRules? Inherited = null);

/// <summary>
/// A statline for display: a key, the named values, the tone it reads in and
/// its text.
/// </summary>
public sealed record StatFact(string Key, IReadOnlyDictionary<string, int> Values, StatTone Tone, string Text);
