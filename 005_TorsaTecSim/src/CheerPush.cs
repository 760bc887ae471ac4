/*
 * Immutable value pairing a segment kind with an integer level.
 */
namespace TorsaTec.Sim;

public sealed record CheerPush(SegmentKind Kind, int Level);
