/*
 * Declares immutable positional records of string and integer settings with no logic of their own,
 * most with defaults so callers may omit trailing arguments.
 */
using System.Collections.Generic;

namespace TorsaTec.Sim;

/// <summary>
/// Record equality compares Weather by reference, so charges holding equal but separate
/// dictionaries are unequal.
/// </summary>
public sealed record SignatureCharge(string While, int Seconds, Dictionary<string, int>? Weather = null);
public sealed record SignatureStack(string On, int Cap, int Speed, int Seconds = 0, string While = "", bool Grow = false);
public sealed record SignatureRelease(int Blocked, int Within);
public sealed record SignatureReach(int Lanes, int Metres, string? Side = null);
public sealed record SignatureThrow(int Reach, int Back = 0, int BackSeconds = 0, int Count = 1);
public sealed record SignatureSpent(int Fade, int Bump = 0, int Seconds = 0);
public sealed record SignatureBefore(int Speed = 0, int Drain = 100);
