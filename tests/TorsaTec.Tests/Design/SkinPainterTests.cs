using System.Text.Json;
using TorsaTec.Design.Skins;

namespace TorsaTec.Tests.Design;

public class SkinPainterTests
{
    const uint Pale = 0xe0e0e0, Deep = 0x202020, Red = 0xc02020, Rose = 0xe06060, Gold = 0xf0c000, Ink = 0x101010;

    /// <summary>A picture one row high whose normal and shiny colours are the same: pale, deep and red unless given.</summary>
    static SkinPicture Picture(params uint[] colours)
    {
        if (colours.Length == 0) colours = [Pale, Deep, Red];
        var px = new byte[colours.Length * 4];
        for (int i = 0; i < colours.Length; i++)
        {
            px[i * 4] = (byte)(colours[i] >> 16); px[i * 4 + 1] = (byte)(colours[i] >> 8); px[i * 4 + 2] = (byte)colours[i]; px[i * 4 + 3] = 255;
        }
        return new SkinPicture(px, px, colours.Length, 1, SkinSurface.Race, null, null, null);
    }

    /// <summary>A red body (red and rose), a gold accent and an ink outline, for <c>Picture(Red, Rose, Gold, Ink)</c>.</summary>
    static SkinParts Lined() => SkinParts.FromJson("""
        { "parts": [
            { "name": "body", "role": "colour", "share": 0.7, "shift": 0, "chroma": 0, "accent": false },
            { "name": "cheek", "role": "colour", "share": 0.1, "shift": 0, "chroma": 0.2, "accent": true },
            { "name": "outline", "role": "line", "share": 0.2, "shift": 0, "chroma": 0, "accent": false } ],
          "pairs": [ "c02020c02020e06060e06060", "f0c000f0c000", "101010101010" ] }
        """)!;

    static SkinRecipe Recipe(string json) => SkinRecipe.FromJson(JsonDocument.Parse(json).RootElement);

    static byte[] Painted(string json) => SkinPainter.Paint(Recipe(json), Lined(), Picture(Red, Rose, Gold, Ink));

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

    [Fact]
    public void HueBandsAccentsAPivotAndMarksEachChangeThePainting()
    {
        const string ramps = "\"kind\": \"ramps\", \"ramps\": [[\"#2020c0\"]]";
        var plain = Painted($"{{ {ramps} }}");
        Assert.Equal((0x2020c0u, 0x2020c0u), (At(plain, 0), At(plain, 2)));
        // The red body lies in a band of reds, so it walks the band's palette; the accent takes the accent palette.
        Assert.Equal(0x20c020u, At(Painted($"{{ {ramps}, \"byHue\": [{{ \"hues\": [340, 60], \"ramp\": [\"#20c020\"] }}] }}"), 0));
        Assert.Equal(0xffffffu, At(Painted($"{{ {ramps}, \"accent\": [\"#ffffff\"] }}"), 2));
        // With a pivot at the body's hue, the body lands on the theme's hue; without, it only leans halfway there.
        double Hue(string json) => SkinColour.Lch(At(Painted(json), 0)).H;
        Assert.InRange(Hue("{ \"kind\": \"theme\", \"hue\": 200, \"spread\": 0.5, \"pivot\": 27 }"), 190, 210);
        Assert.InRange(Hue("{ \"kind\": \"theme\", \"hue\": 200, \"spread\": 0.5 }"), 100, 125);
        // A one-pixel mark at the right edge of the biggest part lands on its right-hand pixel, after the colouring.
        var marked = Painted("{ \"marks\": [{ \"at\": [1, 0], \"pixels\": [\"1\"], \"colours\": [\"#00ff00\"] }] }");
        Assert.Equal((Red, 0x00ff00u, Gold), (At(marked, 0), At(marked, 1), At(marked, 2)));
    }

    [Fact]
    public void AnUnsetOutlineKeepsItsDrawnColourAndWalksNoPalette()
    {
        var recipe = Recipe("{ \"kind\": \"ramps\", \"ramps\": [[\"#2020c0\"]] }");
        Assert.Equal(Ink, At(SkinPainter.Paint(recipe, Lined(), Picture(Red, Rose, Gold, Ink)), 3));
        // The body and the accent land on the palette; the outline doesn't, with an outline colour or without.
        var counts = SkinPainter.Count(Picture(Red, Rose, Gold, Ink));
        Assert.Equal(3, SkinPainter.RampUse(recipe, Lined(), SkinSurface.Race, counts)["ramps/0"].Sum(u => u.Item2));
        recipe.Line = 0x0000ff;
        Assert.NotEqual(Ink, At(SkinPainter.Paint(recipe, Lined(), Picture(Red, Rose, Gold, Ink)), 3));
        Assert.Equal(3, SkinPainter.RampUse(recipe, Lined(), SkinSurface.Race, counts)["ramps/0"].Sum(u => u.Item2));
    }
}
