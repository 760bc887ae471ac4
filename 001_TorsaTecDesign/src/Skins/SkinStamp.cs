using System.Text.Json;

namespace TorsaTec.Design.Skins;

/// <summary>A stamp: pixel art drawn by the game in one colour, with a motion and an animation.</summary>
/// <param name="Frames">Frames of rows of pixels: <c>.</c> clear, <c>1 2 3 4</c> the palette,
/// <c>w</c> white. One frame holds still; more swap over the cycle.</param>
public sealed record SkinStamp(string[][] Frames, string Motion, string Animate, uint Colour)
{
    /// <summary>The kind that names a skin's own stamps.</summary>
    public const string Own = "stamps";

    /// <summary>The motions a stamp can have.</summary>
    public static readonly string[] Motions = ["rise", "fall", "drift", "pop", "float"];

    /// <summary>The ways a stamp can animate.</summary>
    public static readonly string[] Animations = ["loop", "life"];

    /// <summary>The kinds that have a built-in stamp.</summary>
    public static readonly string[] Kinds =
        ["leaves", "notes", "drops", "motes", "flames", "shards", "feathers", "smoke"];

    /// <summary>The built-in stamp of a kind, or null.</summary>
    public static SkinStamp? For(string kind) => BuiltIn.GetValueOrDefault(kind);

    /// <summary>
    /// The own kind counts as a stamp though it has no built-in entry, so For returns null for it.
    /// </summary>
    public static bool IsStamp(string kind) => kind == Own || BuiltIn.ContainsKey(kind);

    /// <summary>Reads a list of rows, or a list of frames of rows, and checks every frame.</summary>
    public static string[][] ReadFrames(JsonElement pixels)
    {
        // An empty list or a non-list is refused before the first element is looked at.
        if (pixels.ValueKind != JsonValueKind.Array || pixels.GetArrayLength() == 0)
            throw new FormatException("a stamp's \"pixels\" is a list of rows, or a list of frames of rows");
        // A first element that is a string means one frame of rows; otherwise every element is
        // taken as a frame.
        string[][] frames = pixels[0].ValueKind == JsonValueKind.String
            ? [pixels.EnumerateArray().Select(r => r.GetString()!).ToArray()]
            : pixels.EnumerateArray().Select(f => f.EnumerateArray().Select(r => r.GetString()!).ToArray()).ToArray();
        foreach (string[] frame in frames)
        {
            // Rows are checked against the first row's width, so one bad row fails the whole
            // frame; frames may differ in size from each other.
            if (frame.Length is 0 or > 12 || frame.Any(r => r.Length != frame[0].Length) || frame[0].Length is 0 or > 12)
                throw new FormatException("a stamp's frame is 1 to 12 rows of 1 to 12 pixels, every row as wide");
            // FirstOrDefault gives '\0' when every pixel is allowed, which is why zero means no
            // bad pixel.
            char bad = frame.SelectMany(r => r).FirstOrDefault(c => !".1234w".Contains(c));
            if (bad != 0)
                throw new FormatException($"a stamp's pixels are . 1 2 3 4 or w, not '{bad}'");
        }
        // A single frame of rows comes back wrapped as a list of one frame.
        return frames;
    }

    /// <summary>The game's built-in stamps, by kind.</summary>
    static readonly Dictionary<string, SkinStamp> BuiltIn = new()
    {
        ["leaves"] = new SkinStamp([[".11", "121", "13."], ["11.", "121", ".31"]], "fall", "loop", 0x58B040),
        ["notes"] = new SkinStamp([["..1.", "..11", "..1.", "111.", "11.."]], "rise", "loop", 0xFF7AB0),
        ["drops"] = new SkinStamp([[".1.", "1w1", "121", ".1."]], "pop", "loop", 0x4AB0F0),
        ["motes"] = new SkinStamp([[".1.", "1w1", ".1."], ["2"]], "float", "loop", 0xD08CFF),
        ["flames"] = new SkinStamp([[".1.", "121", "121"], ["..1", ".21", "121"], ["1", "2"]], "rise", "life", 0xFF8A20),
        ["shards"] = new SkinStamp([[".1.", "1w1", ".1."], ["1", "w", "1"]], "pop", "loop", 0xA8E8FF),
        ["feathers"] = new SkinStamp([["1..", "21.", ".21", "..1"], ["..1", ".12", "12.", "1.."]], "fall", "loop", 0xF0E8D8),
        ["smoke"] = new SkinStamp(
        [
            ["1"],
            [".1.", "121", ".1."],
            [".11.", "1221", "1221", ".11."],
            ["1..1", ".2..", "..2.", "1..1"],
        ], "rise", "life", 0x8A7A9A),
    };
}
