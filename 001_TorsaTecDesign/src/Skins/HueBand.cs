using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

/// <summary>
/// Paint a hue that lies between two bounds, at or above a minimum chroma, with a ramp of its own.
/// </summary>
public sealed record HueBand(double Lo, double Hi, double MinChroma, SkinRamp Ramp);
