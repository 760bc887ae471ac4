using System.Collections.Generic;

namespace TorsaTec.Sim;

// Aptitude calibration file: the source it was loaded from plus one entry per
// species key.
public sealed record AptitudeFile(
    string Source,
    Dictionary<string, AptitudeInfo> Species);
