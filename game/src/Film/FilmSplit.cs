/*
 * Holds two shapes read from the film's JSON: a shot's Split, and each piece in a shot's Drawn
 * list; keys left out keep the defaults set here.
 */
namespace TorsaTec.Game.Film;

/// Where the second eye sits: where it looks from, where it looks toward, and how its lens is opened.
public sealed class FilmSplit
{
    /// <summary>
    /// Both Eye and At default to the origin, so a Split the JSON leaves empty puts its eye on the
    /// point it looks at.
    /// </summary>
    public float[] Eye { get; init; } = [0f, 0f, 0f];

    public float[] At { get; init; } = [0f, 0f, 0f];

    public float Lens { get; init; } = 36f;
}

public sealed class FilmPiece
{
    public float At { get; init; }

    public string? Emote { get; init; }

    public string? Tag { get; init; }

    public string? Word { get; init; }

    public float[]? Dim { get; init; }

    public float Turn { get; init; }

    public string? Skill { get; init; }

    public string Kind { get; init; } = "";

    public string Side { get; init; } = "left";

    public string[] Color { get; init; } = ["#c81d27"];

    public string[] Face { get; init; } = [];

    public string[] Who { get; init; } = [];

    public string Part { get; init; }

    public int Bond { get; init; } = 4;

    public int Zoom { get; init; } = 4;

    public float[]? Clock { get; init; }

    public float[]? Focus { get; init; }

    public float[] Line { get; init; }

    public float[] Span { get; init; }

    public float[] Size { get; init; }

    public float Shake { get; init; }

    public float[] Across { get; init; }
}
