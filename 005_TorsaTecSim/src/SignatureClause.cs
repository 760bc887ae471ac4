/*
 * Holds one clause's settings as a positional record whose parameters all have defaults, so
 * callers name only the ones they set.
 */
namespace TorsaTec.Sim;

/// <summary>
/// Records compare by value over every parameter; Wade, Bend and Climb default to 100, other
/// numbers to 0, and nullable flags keep null apart from false.
/// </summary>
public sealed record SignatureClause(
    string When = "",
    string? Phase = null,
    int Speed = 0,
    int Drain = 0,
    int Accel = 0,
    int Wade = 100,
    int Bend = 100,
    int Climb = 100,
    int Floor = 0,
    bool Aura = false,
    SignatureBumped? Bumped = null,
    SignatureBumps? Bumps = null,
    SignatureLanes? Lanes = null,
    SignaturePush? Push = null,
    SignatureSpurt? Spurt = null,
    SignatureSpurt? RivalSpurt = null,
    bool? FiredUp = null,
    bool Calm = false,
    SignatureShield? Shield = null,
    bool? Marked = null,
    bool? Covered = null,
    bool? Covers = null,
    bool? Drafts = null,
    SignatureDrafted? Drafted = null,
    SignatureSap? Sap = null,
    SignatureRivals? Rivals = null,
    string? Until = null,
    SignatureJump? Jump = null,
    SignatureGrab? Grab = null,
    string[]? Immune = null,
    SignatureReact? React = null,
    SignatureDuel? Duel = null,
    SignatureStumble? Stumble = null,
    SignatureChase? Chase = null);
