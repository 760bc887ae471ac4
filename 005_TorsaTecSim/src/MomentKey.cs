/*
 * Value-equal keys naming a moment by entry and kind, plus an occurrence number or a source
 * string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorsaTec.Sim;

public readonly record struct MomentKey(int Entry, MomentKind Kind, int Occurrence);

public readonly record struct MomentSource(int Entry, MomentKind Kind, string Source);
