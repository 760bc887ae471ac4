using Godot;

namespace TorsaTec.Game;

/// One per-binding display row of a locked slot, decoded once.
public sealed record LockedSlot(string Head, string Title, string More, Color Color);

/// One beat of a card animation: the tag and how many times it is played.
public sealed record CardBeat(string Anim, int Times = 1);

/// The companion card's animation line, decoded once: the screens read this record
/// instead of re-reading the JSON.
public sealed record CardHabitat(
    string Facility,
    string Scene,
    int[] Spot,
    int Row,
    CardBeat[] Beat,
    string Effect = "none",
    int Sink = 0,
    int[] DrySpot = null);
