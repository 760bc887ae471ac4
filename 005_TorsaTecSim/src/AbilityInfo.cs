namespace TorsaTec.Sim;

// One ability — key, name and hidden flag, plus its family and the weather and
// hazard it brings along.
public sealed record AbilityInfo(
    string Key,
    string Name,
    bool Hidden,
    AbilityFamily Family,
    Weather Weather = Weather.Clear,
    Hazard Hazard = Hazard.None);
