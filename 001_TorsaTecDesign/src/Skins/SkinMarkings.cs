namespace TorsaTec.Design.Skins;

/// <summary>
/// A picture's own drawn markings: pngs of the art's size under <c>markings/&lt;sprite&gt;/</c>, named
/// <c>&lt;picture&gt;-&lt;kind&gt;.png</c>, each opaque pixel drawn in red, green or blue for the
/// marking's first, second or third colour.
/// </summary>
public static class SkinMarkings
{
    /// <summary>A marking's kind is a word of letters.</summary>
    public static bool KindOk(string kind) => kind.Length > 0 && kind.All(char.IsAsciiLetter);

    /// <summary>A picture's name as its marking files start: <c>race:Walk</c> is <c>race-Walk</c>.</summary>
    public static string PictureName(string picture) => picture.Replace(':', '-');

    /// <summary>The file one marking kind is drawn in for a picture, under the content folder.</summary>
    public static string File(string sprite, string picture, string kind) =>
        $"markings/{sprite}/{PictureName(picture)}-{kind}.png";

    /// <summary>Each pixel's layer: 0 where nothing is drawn, else 1 to 3 by its strongest channel.</summary>
    public static byte[] FromRgba(byte[] rgba)
    {
        var layers = new byte[rgba.Length / 4];
        for (int i = 0; i < layers.Length; i++)
        {
            int o = i * 4;
            if (rgba[o + 3] < 128) continue;
            byte r = rgba[o], g = rgba[o + 1], b = rgba[o + 2];
            layers[i] = (byte)(r >= g && r >= b ? 1 : g >= b ? 2 : 3);
        }
        return layers;
    }
}
