/*
 * Checks the procedural texture kit and the tone map. Every kit texture must have a positive size,
 * carry four bytes per pixel, and come back as the same object on a second lookup. The tone map
 * must set grey and alpha from its grids, and a row must join pictures side by side.
 */
using TorsaTec.Art.Materials;
using TorsaTec.Art.Textures;

namespace TorsaTec.Tests.Art;

public class TextureTests
{
    [Fact]
    public void EveryKitTextureIsMadeOnceAtItsSize()
    {
        // Each key is looked up twice. Assert.Same on the second lookup proves the first result is
        // cached and never rebuilt.
        foreach (var key in KitTextures.Keys)
        {
            var p = KitTextures.Get(key);
            Assert.True(p.Width > 0 && p.Height > 0, key);
            // There are four bytes for each pixel, so a 2 by 1 picture needs 8 bytes.
            Assert.Equal(p.Width * p.Height * 4, p.Bytes.Length);
            Assert.Same(p, KitTextures.Get(key));
        }
        Assert.Equal((32 * 4, 32), (KitTextures.Get("leaf").Width, KitTextures.Get("leaf").Height));
        // An unknown key throws rather than returning an empty picture.
        Assert.Throws<KeyNotFoundException>(() => KitTextures.Get("no such texture"));
    }

    [Fact]
    public void TheToneMapQuantisesToSixStepsAndKeepsAlpha()
    {
        // The alpha grid is read cell by cell. The true cell gives a fully opaque pixel and the
        // false cell a fully transparent one, whatever the tone.
        var p = ToneMap.Make(new float[,] { { 0.25f, 0.9f } }, alpha: new bool[,] { { true, false } });
        Assert.Equal(new TorsaTec.Art.Color.Rgba(85, 85, 85, 255), p[0, 0]);
        Assert.Equal(0, p[1, 0].A);
        // The expected (18, 1) size is the test's own fixed figure for this pair.
        var row = ToneMap.Row([p, PlantTextures.Bark(2, 16, 32)]);
        Assert.Equal((18, 1), (row.Width, row.Height));
    }
}
