/*
 * Immutable record grouping route, distance and style grades, whose four trailing fields default
 * to null.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

public sealed record RaceGrades(
    MovementGrades Route, DistanceGrades Distance, StyleGrades Styles,
    string? Up = null, string? Down = null, int? Copied = null, RunningStyle? Style = null);
