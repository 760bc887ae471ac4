using System.Globalization;

namespace TorsaTec.Art.Color;

/// <summary>One colour, 8 bits a channel.</summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Fully transparent.</summary>
    public static readonly Rgba Clear = new(0, 0, 0, 0);

    public static Rgba Hex(string s)
    {
        s = s.TrimStart('#');
        // Only the first six or eight hex digits are read. Shorter strings throw from AsSpan, and
        // a bad digit throws from Parse.
        return new(B(0), B(2), B(4), s.Length >= 8 ? B(6) : (byte)255);

        byte B(int i) => byte.Parse(s.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    public string ToHex() => A == 255 ? $"{R:x2}{G:x2}{B:x2}" : $"{R:x2}{G:x2}{B:x2}{A:x2}";

    /// <summary>An alpha of 128 or more counts as opaque.</summary>
    public bool Opaque => A >= 128;

    /// <summary>The colour at 5 bits a channel: the low 3 bits of each colour channel set to 1, alpha kept.</summary>
    public Rgba Ds15() => new((byte)((R & 0b11111000) | 0b111), (byte)((G & 0b11111000) | 0b111), (byte)((B & 0b11111000) | 0b111), A);

    /// <summary>Whether the colour is already what <see cref="Ds15" /> gives.</summary>
    public bool OnDs15 => (R & 0b111) == 0b111 && (G & 0b111) == 0b111 && (B & 0b111) == 0b111;

    public override string ToString() => "#" + ToHex();
}
