/*
 * RaceRecord stores one race result, and its optional fields are left out of JSON when null. Its
 * equality compares values, including Regulars by content. ClosedRace bundles a race with its
 * tier, course, venue, grades, fans and gate.
 */
using System.Collections.Concurrent;
using TorsaTec.Sim;

namespace TorsaTec.Career;

public sealed record RaceRecord(
    int Turn,
    string Key,
    int Placing,
    int? Rival = null,
    int[]? Regulars = null,
    int? RivalTotal = null
)
{
    /// <summary>
    /// Redeclared so JsonIgnore can attach; null optional fields are omitted from serialized
    /// output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    )]
    public int? Rival { get; init; } = Rival;

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    )]
    public int[]? Regulars { get; init; } = Regulars;

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    )]
    public int? RivalTotal { get; init; } = RivalTotal;

    /// <summary>
    /// Never serialized and left out of Equals and GetHashCode, so records differing only here
    /// compare equal.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? Signature { get; init; }

    /// <summary>
    /// Null when Signature is unset, true when it is positive, and false when it is 0 or negative.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool? SignatureFired => Signature is { } s ? s > 0 : null;

    /// <summary>
    /// Gives 0 for a null array or an out-of-range slot; for example, Regulars [3, 5] at slot 2
    /// gives 0.
    /// </summary>
    public int RegularAt(int slot) =>
        Regulars is { } r && slot >= 0 && slot < r.Length ? r[slot] : 0;

    /// <summary>
    /// Regulars are compared by content, and null equals an empty array.
    /// </summary>
    public bool Equals(RaceRecord? other) =>
        other is not null
        && Turn == other.Turn
        && Key == other.Key
        && Placing == other.Placing
        && Rival == other.Rival
        && RivalTotal == other.RivalTotal
        && (Regulars ?? Array.Empty<int>()).SequenceEqual(other.Regulars ?? Array.Empty<int>());

    /// <summary>
    /// Folds the array contents so that records equal under Equals also hash equally.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            Turn,
            Key,
            Placing,
            Rival,
            RivalTotal,
            (Regulars ?? Array.Empty<int>()).Aggregate(17, (h, x) => h * 31 + x)
        );
}

public sealed record ClosedRace(
    CalendarRace Race,
    RaceTier Tier,
    Course Course,
    RaceVenue Venue,
    Grade Aptitude,
    Grade Distance,
    int Fans,
    RaceGate Gate
);
