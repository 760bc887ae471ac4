namespace TorsaTec.Design.Skins;

/// <summary>
/// One part's paint: the identity to recolor to (null keeps the part's own), the color ramp, the contrast and how
/// far the chroma follows.
/// </summary>
public sealed record PartPaint(uint? To, SkinRamp Ramp, double Contrast = 1.0, double ChromaFollow = 0.6);

/// <summary>
/// A part's own tune: its contrast, light and chroma.
/// </summary>
public sealed record PartTune(double Contrast = 1.0, double Light = 0.0, double Chroma = 1.0);
