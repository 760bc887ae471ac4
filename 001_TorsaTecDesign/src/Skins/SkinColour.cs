using System.Globalization;

namespace TorsaTec.Design.Skins;

/// <summary>
/// Oklab and Oklch: the colour space the skin tool works in (design document
/// section 20.2), where a colour is a lightness, the amounts of blue against
/// yellow and red against green, and nothing in between.
/// </summary>
public static class SkinColour
{
    /// <summary>A device channel value to linear light.</summary>
    public static double Lin(int c)
    {
        double v = c / 255.0;
        // The sRGB transfer curve: linear below 0.04045, power 2.4 above.
        return v > 0.04045 ? Math.Pow((v + 0.055) / 1.055, 2.4) : v / 12.92;
    }

    /// <summary>Linear light back to a device channel, clamped to 0..1 first.</summary>
    public static double Gam(double c)
    {
        c = Math.Clamp(c, 0, 1);
        // Returns 0..255 unrounded; Pack rounds it.
        return 255.0 * (c > 0.0031308 ? 1.055 * Math.Pow(c, 1 / 2.4) - 0.055 : 12.92 * c);
    }

    /// <summary>A packed RGB colour in Oklab.</summary>
    public static (double L, double A, double B) Lab(uint rgb)
    {
        var r = Lin((int)(rgb >> 16) & 255);
        var g = Lin((int)(rgb >> 8) & 255);
        var b = Lin((int)rgb & 255);
        var l = Math.Pow(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b, 1.0 / 3);
        var m = Math.Pow(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b, 1.0 / 3);
        var s = Math.Pow(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b, 1.0 / 3);
        return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    /// <summary>L, a, b back to the three linear channels, unclamped.</summary>
    public static (double R, double G, double B) RawRgb(double L, double a, double b)
    {
        var l = Math.Pow(L + 0.3963377774 * a + 0.2158037573 * b, 3);
        var m = Math.Pow(L - 0.1055613458 * a - 0.0638541728 * b, 3);
        var s = Math.Pow(L - 0.0894841775 * a - 1.2914855480 * b, 3);
        return (4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s,
            -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s,
            -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s);
    }

    /// <summary>Chroma and hue: the polar form the tool's edits are made in (section 20.2).</summary>
    public static (double L, double C, double H) Lch(uint rgb)
    {
        var (L, a, b) = Lab(rgb);
        // Hue is in degrees, brought into 0..360 so negative angles from Atan2 wrap round.
        return (L, double.Hypot(a, b), Mod(Math.Atan2(b, a) * (180.0 / Math.PI), 360));
    }

    /// <summary>An Oklab colour as packed RGB, each channel clamped.</summary>
    public static uint FromLab(double L, double a, double b)
    {
        var c = RawRgb(L, a, b);
        return Pack(c.R, c.G, c.B);
    }

    /// <summary>
    /// An Oklch colour as packed RGB, the chroma cut back until the colour
    /// fits the gamut (at most 24 times).
    /// </summary>
    public static uint FromLch(double L, double C, double h)
    {
        // Only lightness is clamped; hue wraps through cos and sin, and chroma is handled by the
        // loop.
        L = Math.Clamp(L, 0, 1);
        h *= Math.PI / 180;
        (double R, double G, double B) c = default;
        for (int i = 0; i < 24; i++)
        {
            c = RawRgb(L, C * Math.Cos(h), C * Math.Sin(h));
            // The gamut test allows 0.001 either side, since Pack clamps the small overshoot
            // anyway.
            if (InGamut(c.R) && InGamut(c.G) && InGamut(c.B)) break;
            // Each step keeps 90% of the chroma; after 24 tries the last colour is packed clamped,
            // in gamut or not.
            C *= 0.9;
        }
        return Pack(c.R, c.G, c.B);
    }

    private static uint Pack(double R, double G, double B)
        => (uint)Math.Round(SkinColour.Gam(R)) << 16 | (uint)Math.Round(SkinColour.Gam(G)) << 8
            | (uint)Math.Round(SkinColour.Gam(B));

    /// <summary>How far apart two colours are, in Oklab units.</summary>
    public static double Distance((double L, double A, double B) p, (double L, double A, double B) q)
    {
        var dl = p.L - q.L;
        var da = p.A - q.A;
        var db = p.B - q.B;
        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    /// <summary>How far two hues are, signed: -180 to 180.</summary>
    public static double HueDiff(double a, double b) => Mod(a - b + 180, 360) - 180;

    /// <summary>x in 0..m.</summary>
    public static double Mod(double x, double m) => (x % m + m) % m;

    /// <summary>A 24-bit hex colour, '#' or not.</summary>
    public static uint Parse(string hex) => uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber,
        CultureInfo.InvariantCulture) & 0xFFFFFF;

    /// <summary>The six-digit hex lowercase, '#' included.</summary>
    public static string Hex(uint rgb) => "#" + rgb.ToString("x6", CultureInfo.InvariantCulture);

    internal static bool InGamut(double x) => x >= -1e-3 && x <= 1 + 1e-3;
}
