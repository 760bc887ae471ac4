/*
 * Writes a one-frame walk sheet into a copied repository and recolours the parts file's first pair
 * entry to the sheet's two block colours. A skin sweep over one species must then repaint the
 * sheet and flag the single pixel whose colour belongs to no pair. A second test covers cropping
 * past an image's edge.
 */
using System.Text.Json;
using TorsaTec.Design.Jsonc;
using TorsaTec.Design.Skins;

namespace TorsaTec.Tests.Design;

public class SkinSweepTests
{
    /// <summary>
    /// Light and Dark are written into the first pair entry below. Stray is in no pair, so the
    /// sweep has nothing to map it to.
    /// </summary>
    const uint Light = 0xc04020, Dark = 0x803010, Stray = 0x30a030;

    /// <summary>A walk sheet of one 32x40 frame: a light block over a dark one, with one stray pixel.</summary>
    static byte[] Sheet()
    {
        var px = new byte[32 * 40 * 4];
        for (int y = 10; y < 30; y++)
            for (int x = 8; x < 24; x++)
            {
                // The block's top-left pixel is Stray; rows 10 to 19 are Light and rows 20 to 29
                // are Dark. This makes a 16x20 block inside the 32x40 frame.
                uint c = x == 8 && y == 10 ? Stray : y < 20 ? Light : Dark;
                int o = (y * 32 + x) * 4;
                px[o] = (byte)(c >> 16); px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)c; px[o + 3] = 255;
            }
        return Png.Encode(px, 32, 40);
    }

    [Fact]
    public void ASkinIsPaintedOverTheRaceSheetAndItsStrayColoursFlagged()
    {
        using var repo = new RepoCopy();
        File.WriteAllBytes(repo.PathOf("game/content/pokemon/sprites/0001/Walk-Anim.png"), Sheet());
        var partsFile = repo.PathOf(SkinSources.PartsFile("0001"));
        // The first entry becomes Light and Dark, each paired with itself, so both block colours
        // belong to the first part.
        File.WriteAllText(partsFile, JsoncEdit.Set(File.ReadAllText(partsFile), JPath.Of("pairs", 0),
            SkinPartsEdit.Hex(SkinPainter.Pair(Light, Light)) + SkinPartsEdit.Hex(SkinPainter.Pair(Dark, Dark))));

        var art = new SkinSources(repo.Root);
        Assert.Equal([("Walk", 32, 40)], art.RaceSheets("0001"));
        var skin = SkinBook.Read(JsonDocument.Parse("""
            { "key": "blue", "name": "Blue", "recipe": { "kind": "parts", "parts": { "body": { "to": "#3050c0" } } } }
            """).RootElement);
        var tile = Assert.Single(SkinSweep.Run(art, skin, [(1, "0001", "Emberkit")]));

        Assert.NotEqual(tile.Before.Rgba, tile.Race.Rgba);
        // The race image's first pixel must be Stray, which sits at (8, 10) on the sheet. So the
        // race image begins at the block's corner.
        Assert.Equal(Stray, (uint)(tile.Race.Rgba[0] << 16 | tile.Race.Rgba[1] << 8 | tile.Race.Rgba[2]));
        // There must be exactly one Stranded flag, worded for the single Stray pixel. There must
        // be no Unchanged flag, because the recoloured part moved.
        var stranded = Assert.Single(tile.Flags, f => f.Kind == SkinFlagKind.Stranded);
        Assert.Contains("1 pixel keeps its own colour", stranded.Text);
        Assert.DoesNotContain(tile.Flags, f => f.Kind == SkinFlagKind.Unchanged);
    }

    [Fact]
    public void ABoxPastTheRightEdgeCropsToAnEmptyImage()
    {
        // The box starts at x 6 on an image only 4 wide. The crop must give width 0 and no pixel
        // bytes rather than throw.
        var empty = new SkinImage(new byte[4 * 4 * 4], 4, 4).Crop((6, 1, 2, 2));
        Assert.Equal(0, empty.Width);
        Assert.Empty(empty.Rgba);
    }
}
