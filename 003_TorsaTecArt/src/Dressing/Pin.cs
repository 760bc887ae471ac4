/*
 * Pairs a string key with a two-dimensional position, as one immutable value.
 */
using System.Numerics;

namespace TorsaTec.Art.Dressing;

public readonly record struct Pin(string What, Vector2 At);
