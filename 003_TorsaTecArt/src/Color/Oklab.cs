/*
 * Converts 8-bit sRGB to Oklab and back, and between the a/b axes and polar chroma and hue. From
 * linearises each channel with Lin, then applies the two Oklab matrices with a cube root between
 * them; ToRgba runs those steps in reverse and re-encodes with Gam.
 */
namespace TorsaTec.Art.Color;

/// <summary>A colour in Oklab. The space is perceptually uniform, so the Euclidean distance between two
/// colours tracks how different they look.</summary>
public readonly record struct Oklab(double L, double A, double B)
{
    public double C => Math.Sqrt((A * A) + (B * B));

    /// <summary>
    /// Atan2 yields -180..180 degrees; adding 360 and then taking % 360 maps that into 0..360, so
    /// an angle of -90 becomes 270.
    /// </summary>
    public double H => ((Math.Atan2(B, A) * 180 / Math.PI) + 360) % 360;

    /// <summary>
    /// Inverse of C and H, with h in degrees: l=0.5, c=0.1, h=90 gives A≈0 and B=0.1.
    /// </summary>
    public static Oklab FromLch(double l, double c, double h)
    {
        var r = h * Math.PI / 180;
        return new(l, c * Math.Cos(r), c * Math.Sin(r));
    }

    public double DistanceTo(Oklab o) { var dl = L - o.L; var da = A - o.A; var db = B - o.B; return Math.Sqrt((dl * dl) + (da * da) + (db * db)); }

    public static Oklab From(Rgba c)
    {
        var r = Lin(c.R); var g = Lin(c.G); var b = Lin(c.B);
        var l = Math.Cbrt((0.4122214708 * r) + (0.5363325363 * g) + (0.0514459929 * b));
        var m = Math.Cbrt((0.2119034982 * r) + (0.6806995451 * g) + (0.1073969566 * b));
        var s = Math.Cbrt((0.0883024619 * r) + (0.2817188376 * g) + (0.6299787005 * b));
        return new((0.2104542553 * l) + (0.793617785 * m) - (0.0040720468 * s), (1.9779984951 * l) - (2.428592205 * m) + (0.4505937099 * s), (0.0259040371 * l) + (0.7827717662 * m) - (0.808675766 * s));
    }

    public Rgba ToRgba(byte alpha = 255)
    {
        var l = Cube((L + (0.3963377774 * A)) + (0.2158037573 * B)); var m = Cube((L - (0.1055613458 * A)) - (0.0638541728 * B)); var s = Cube((L - (0.0894841775 * A)) - (1.291485548 * B));
        return new(Gam((4.0767416621 * l) - (3.3077115913 * m) + (0.2309699292 * s)), Gam((-1.2684380046 * l) + (2.6097574011 * m) - (0.3413193965 * s)), Gam((-0.0041960863 * l) - (0.7034186147 * m) + (1.707614701 * s)), alpha);
    }

    private static double Cube(double x) => x * x * x;

    private static double Lin(byte v) { var c = v / 255.0; return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }

    /// <summary>
    /// ToRgba can produce out-of-gamut values, so they are clamped to 0..1 before the sRGB curve
    /// and end at 0 or 255 rather than wrapping in the byte cast.
    /// </summary>
    private static byte Gam(double c) { c = Math.Clamp(c, 0, 1); var v = c <= 0.0031308 ? 12.92 * c : (1.055 * Math.Pow(c, 1 / 2.4)) - 0.055; return (byte)Math.Round(v * 255); }
}
