/*
 * Holds one prop from the film's JSON timeline; every setting is init-only, and any key the JSON
 * leaves out keeps the default written here, such as Up at 4 and Scale at 1.
 */
namespace TorsaTec.Game.Film;

public sealed class FilmProp
{
    public string Kind { get; init; } = "";
    public float[] Lanes { get; init; } = [-1f, 12f];
    public float Along { get; init; }
    public float To { get; init; }
    public int Count { get; init; }
    public float Reach { get; init; }
    public float Side { get; init; }
    public float Up { get; init; } = 4f;
    public string Text { get; init; } = "";
    public string[] Shots { get; init; } = [];
    public int Seed { get; init; } = 1;
    public float[] From { get; init; } = [];
    public float[] Toward { get; init; } = [];
    public float[] Open { get; init; } = [];
    public float Scale { get; init; } = 1f;
}
