namespace TorsaTec.Career;

/// <summary>A wild Pokemon sighted at a facility. It stays for a number of turns, until it
/// wanders off or is chased.</summary>
public sealed record WildSighting(
    int Turn,                       // when it was seen
    string Facility,                // where it is
    string Species, int Level, string Rarity,
    bool Shiny,
    int Stay,                       // turns before it wanders off
    int Chased = 0,                 // how often it was chased (0: not yet)
    bool Caught = false)            // it was caught
{
    /// <summary>Where the sighting came from (one of WildSource).</summary>
    public string Source { get; init; }

    /// <summary>How far along its line the wild one is: 0 for a first form.</summary>
    public int Stage { get; init; }

    /// <summary>True from Turn up to (not including) Turn+Stay, as long as it hasn't been chased.</summary>
    public bool StandsOn(int turn) => Chased == 0 && turn >= Turn && turn < Turn + Stay;
}
