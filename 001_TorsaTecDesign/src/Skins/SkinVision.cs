namespace TorsaTec.Design.Skins;

/// <summary>
/// The ways of seeing the one palette: simulations of colour blindness at
/// full severity, and grey for seeing no colour at all.
/// </summary>
public static class SkinVision
{
    /// <summary>
    /// "normal" has no matrix, so it passes colours through unchanged.
    /// </summary>
    public static readonly string[] Kinds = ["normal", "protan", "deutan", "tritan", "grey"];
    public static readonly string[] ColourBlind = ["protan", "deutan", "tritan"];

    public static string Label(string kind) => kind switch
    {
        "protan" => "Red-weak",
        "deutan" => "Green-weak",
        "tritan" => "Blue-weak",
        "grey" => "No colour",
        _ => "Normal",
    };

    public static double[]? Matrix(string kind) => kind switch
    {
        "protan" => [0.152286, 1.052583, -0.204868, 0.114503, 0.786281, 0.099216, -0.003882, -0.048116, 1.051998],
        "deutan" => [0.367322, 0.860646, -0.227968, 0.280085, 0.672501, 0.047413, -0.01182, 0.04294, 0.968881],
        "tritan" => [1.255528, -0.076749, -0.178779, -0.078411, 0.930809, 0.147602, 0.004733, 0.691367, 0.3039],
        "grey" => [0.2126, 0.7152, 0.0722, 0.2126, 0.7152, 0.0722, 0.2126, 0.7152, 0.0722],
        _ => null,
    };

    /// One colour through the setting; unchanged where the setting has no matrix.
    public static uint See(uint rgb, string kind)
    {
        double[]? m = Matrix(kind);
        if (m is null) return rgb;
        // The matrices act on linear light, so each channel is linearised first and gamma applied
        // after mixing.
        double r = SkinColour.Lin((int)(rgb >> 16 & 255)),
               g = SkinColour.Lin((int)(rgb >> 8 & 255)),
               b = SkinColour.Lin((int)(rgb & 255));
        // Each row mixes to one output channel; Gam is expected to return 0 to 255 before
        // rounding.
        return (uint)Math.Round(SkinColour.Gam(m[0] * r + m[1] * g + m[2] * b)) << 16
             | (uint)Math.Round(SkinColour.Gam(m[3] * r + m[4] * g + m[5] * b)) << 8
             | (uint)Math.Round(SkinColour.Gam(m[6] * r + m[7] * g + m[8] * b));
    }

    /// The same through a copy of RGBA pixels: identical colours stay identical,
    /// each colour converted once.
    public static byte[] See(byte[] rgba, string kind)
    {
        // The input is never changed, even for a kind with no matrix.
        var outp = (byte[])rgba.Clone();
        if (Matrix(kind) is null) return outp;
        Dictionary<uint, uint> cache = [];
        // Alpha is copied unchanged; a trailing partial pixel is left as it was.
        for (int i = 0; i + 3 < outp.Length; i += 4)
        {
            uint c = (uint)outp[i] << 16 | (uint)outp[i + 1] << 8 | outp[i + 2];
            // Each distinct colour is converted once and reused, so the same input colour always
            // gives the same output.
            if (!cache.TryGetValue(c, out uint seen)) cache[c] = seen = See(c, kind);
            (outp[i], outp[i + 1], outp[i + 2]) = ((byte)(seen >> 16), (byte)(seen >> 8), (byte)seen);
        }
        return outp;
    }
}
