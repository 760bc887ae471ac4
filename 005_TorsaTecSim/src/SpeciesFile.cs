namespace TorsaTec.Sim;

// Species calibration file: the source it was loaded from plus every species card.
public sealed record SpeciesFile(
    string Source,
    Species[] Species);
