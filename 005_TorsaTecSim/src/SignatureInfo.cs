#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

/// <summary>
/// The payload of one species' <c>signature</c>: the per-species moves that fire at their own
/// conditions, separate from the everyone-gets-it <see cref="Move"/>s. Each kind of clause is one
/// <c>SignatureInfo</c> field. A <c>null</c> at any kind means the clause isn't tabulated.
/// </summary>
public sealed record SignatureInfo(
    string Key,
    string Name,
    string Type,
    string[] Species,
    string When,
    int Speed = 0,
    int Seconds = 0,
    int Drain = 100,
    int Heal = 0,
    int Slow = 0,
    string Text = "",
    SignatureCharge? Charge = null,
    SignatureStack? Stack = null,
    SignatureRelease? Release = null,
    bool Blink = false,
    SignatureReach? Reach = null,
    SignatureThrow? Throw = null,
    SignatureSpent? Spent = null,
    string? After = null,
    Dictionary<string, SignatureWeather>? Weather = null,
    SignatureBefore? Before = null,
    SignatureAura? Aura = null,
    string[]? Prefer = null,
    int? Flier = null,
    bool Blind = false,
    bool Slip = false,
    int Uses = 1,
    SignatureClause[]? Always = null,
    SignaturePush? Push = null,
    SignatureSpurt? RivalSpurt = null,
    bool FiredUp = false,
    bool Calm = false,
    SignatureSap? Sap = null,
    SignatureRivals? Rivals = null,
    string? Until = null,
    SignatureJump? Jump = null,
    SignatureGrades? Grades = null,
    SignatureHold? Hold = null,
    SignatureCopy? Copy = null,
    string? Lock = null,
    string? Brings = null,
    bool Lift = false)
{
    /// <summary>
    /// The level this signature's values are read at. Not serialized; 1 unless set through
    /// <see cref="AtLevel"/>, which keeps it in range.
    /// </summary>
    [JsonIgnore]
    public int Level { get; init; } = 1;

    /// <summary>This signature's copy at another level.</summary>
    public SignatureInfo AtLevel(int? level)
    {
        // SignatureLevels.Clamp maps a null or out-of-range level into the accepted range, so
        // every copy made here carries a level that Tenths can read values at.
        int resolved = SignatureLevels.Clamp(level);
        // When the clamped level equals the current one, the same instance comes back and no copy
        // is made; callers can't count on getting a distinct object. A "with" copy shares the
        // arrays and clause objects of this one, so changing one of them changes both.
        return resolved == Level ? this : this with { Level = resolved };
    }

    /// <summary>A clause's raw value at this signature's level.</summary>
    public int Tenths(SignatureField field, int value) => (int)SignatureLevels.Tenths(field, value, Level);

    /// <summary>
    /// The clause kinds carried, derived from which fields are set.
    /// </summary>
    public SignatureKinds Kinds =>
        (Charge is not null ? SignatureKinds.Charge : 0)
        | (Stack is not null ? SignatureKinds.Stack : 0)
        | (Release is not null ? SignatureKinds.Release : 0)
        | (Blink ? SignatureKinds.Blink : 0)
        | (Reach is not null ? SignatureKinds.Area : 0)
        | (Throw is not null ? SignatureKinds.Throw : 0)
        | (Spent is not null ? SignatureKinds.Spent : 0)
        | (After is not null ? SignatureKinds.Item : 0);
}
