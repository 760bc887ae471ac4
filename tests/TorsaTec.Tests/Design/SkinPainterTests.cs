using System.Text.Json;
using TorsaTec.Design.Skins;

namespace TorsaTec.Tests.Design;

public class SkinPainterTests
{
    const uint Pale = 0xe0e0e0, Deep = 0x202020, Red = 0xc02020;

    /// <summary>A 3x1 picture whose normal and shiny colours are the same: pale, deep and red.</summary>
    static SkinPicture Picture()
    {
        var px = new byte[12];
        uint[] colours = [Pale, Deep, Red];
        for (int i = 0; i < 3; i++)
        {
            px[i * 4] = (byte)(colours[i] >> 16); px[i * 4 + 1] = (byte)(colours[i] >> 8); px[i * 4 + 2] = (byte)colours[i]; px[i * 4 + 3] = 255;
        }
        return new SkinPicture(px, px, 3, 1, SkinSurface.Race, null, null, null);
    }

    static SkinParts Parts() => SkinParts.FromJson("""
        { "parts": [
            { "name": "body", "role": "colour", "share": 0.6, "shift": 0, "chroma": 0, "accent": false },
            { "name": "cheek", "role": "colour", "share": 0.4, "shift": 0, "chroma": 0.2, "accent": true } ],
          "pairs": [ "e0e0e0e0e0e0202020202020", "c02020c02020" ] }
        """)!;

    static uint At(byte[] px, int i) => (uint)(px[i * 4] << 16 | px[i * 4 + 1] << 8 | px[i * 4 + 2]);

    [Fact]
    public void LevelsPickByLightnessAndAKeptPartStays()
    {
        var recipe = SkinRecipe.FromJson(JsonDocument.Parse("""
            { "kind": "levels", "levels": ["#102040", "#80c0ff"], "cuts": [0.5], "keep": ["accents"] }
            """).RootElement);
        var painted = SkinPainter.Paint(recipe, Parts(), Picture());
        Assert.Equal(0x80c0ffu, At(painted, 0));
        Assert.Equal(0x102040u, At(painted, 1));
        Assert.Equal(Red, At(painted, 2));

        recipe.Strength["race"] = 0;
        Assert.Equal(Picture().Normal, SkinPainter.Paint(recipe, Parts(), Picture()));
    }

    [Fact]
    public void TheEffectMapNamesEachPixelsPartAndMarksTheAccents()
    {
        var (body, fx) = SkinPainter.PaintWithFx(new SkinRecipe(), Parts(), Picture());
        Assert.Equal(Picture().Normal, body);
        Assert.Equal(new byte[] { 1, 255, 0, 255, 1, 0, 0, 255, 2, 128, 2, 255 }, fx);
    }
}
