namespace TorsaTec.Game.Film;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The introduction, as data: a sequence of shots, the song those shots are set to, any props to draw over what they frame, and any sound they
/// carry; the shots do not say when they begin but on which bar and how many beats into it.
/// </summary>
public sealed class FilmTimeline
{
    public const string Path = "res://content/film/intro.json";

    public double Length { get; init; }

    public FilmMusic? Music { get; init; }

    public List<FilmShot> Shots { get; init; } = [];

    public List<FilmProp> Props { get; init; } = [];

    public string? Road { get; init; }

    /// The words the shots read in place of the game's; absent takes the game's own text.
    public Dictionary<string, string>? Words { get; init; }

    public static FilmTimeline? Current { get; private set; }

    /// The film's word for a key; no film, or no line there, is the game's own text.
    public static string Word(string key)
    {
        return Current?.Words is { } words && words.TryGetValue(key, out var text) ? text : GameText.Get(key);
    }

    public static FilmTimeline Load(string path = Path)
    {
        var timeline = System.Text.Json.JsonSerializer.Deserialize<FilmTimeline>(GameContent.ReadText(path), Options) ?? throw new InvalidOperationException("No film in " + path);

        timeline.Time();
        Current = timeline;
        return timeline;
    }

    /// The second a beat of a bar falls on; a bar's length is read from the next bar's start, or else from the one before it.
    public double At(int bar, double beat)
    {
        // Built once on first use from the bars read in; the bars are not looked at again after
        // this.
        _bars ??= Bars.ToDictionary(b => (int)b[0], b => b[1]);

        if (!_bars.TryGetValue(bar, out var start))
        {
            throw new InvalidOperationException($"The film's music has no bar {bar}");
        }

        // A bar with no next bar takes the length of the one before it; a lone bar takes 1.7
        // seconds.
        double next = _bars.TryGetValue(bar + 1, out var n) ? n : _bars.TryGetValue(bar - 1, out var prev) ? start + (start - prev) : start + 1.7;

        // Four beats to a bar: bar 3 starting at 6.0 with bar 4 at 8.0, beat 2 falls at 7.0.
        return start + (next - start) * beat / 4d;
    }

    /// Each shot's place in the whole of it: begun on the beat its line says, and over when the next one is, the last of all running to the end. The
    /// first only is begun at nought.
    void Time()
    {
        for (var i = 0; i < Shots.Count; i++)
        {
            // The first shot starts at 0 whatever bar and beat it names; every other shot throws
            // if its bar is not in the music.
            Shots[i].Start = i == 0 ? 0 : At(Shots[i].Bar, Shots[i].Beat);
        }

        for (var i = 0; i < Shots.Count; i++)
        {
            // Ends are set in a second pass because each needs the next shot's start; the last
            // runs to Length.
            Shots[i].End = i + 1 < Shots.Count ? Shots[i + 1].Start : Length;
        }
    }

    /// Which shot the moment asks for; when two shots begin on the one beat, the later one answers it.
    public int ShotAt(double t)
    {
        var i = 0;
        // The small tolerance lets a time computed a hair before a start still reach that shot;
        // with no shots the answer is still 0.
        while (i + 1 < Shots.Count && Shots[i + 1].Start <= t + 1e-9)
        {
            i++;
        }

        return i;
    }

    private Dictionary<int, double>? _bars;

    public List<double[]> Bars { get; init; } = [];

    public int Fps { get; init; } = 30;

    /// Every sound a shot brought, in the order they are due.
    public List<FilmCue> Cues()
    {
        var cues = new List<FilmCue>();
        foreach (var shot in Shots)
        {
            // Each sound is an array of time from the shot's start, file, then optional volume
            // (0), rate (1) and length (0).
            foreach (var s in shot.Sounds ?? [])
            {
                cues.Add(new(shot.Start + s[0].GetDouble(), s[1].GetString() ?? "", s.Length > 2 ? s[2].GetSingle() : 0f, s.Length > 3 ? s[3].GetSingle() : 1f, s.Length > 4 ? s[4].GetDouble() : 0d));
            }
        }

        // Sorted by due time across all shots, not in shot order.
        return [.. cues.OrderBy(c => c.At)];
    }

    /// <summary>
    /// Case-insensitive names, comments and trailing commas let the content file be written by
    /// hand; numbers may also be quoted.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };
}

/// One sound a shot brought: when it is due, its file, its volume, its rate and its length.
public readonly record struct FilmCue(double At, string File, float Db, float Rate, double Length);

public sealed class FilmMusic
{
    public string Track { get; init; } = "";
    public List<double?[]> Parts { get; init; } = [];
}

public sealed class FilmShot
{
    public string Id { get; init; } = "";

    /// Which bar of the music the shot begins on and how many beats into it.
    public int Bar { get; init; }

    public double Beat { get; init; }

    public string Space { get; init; } = "road";

    public string? Season { get; init; }

    public JsonElement[]? Hour { get; init; }

    public float[]? Light { get; init; }

    public float[]? SunPitch { get; init; }

    public float? SunTurn { get; init; }

    public float? SunAhead { get; init; }

    public FilmLook Look { get; init; }

    public FilmWeather Weather { get; init; }

    public float Roll { get; init; }

    public float Shake { get; init; }

    public string? Comp { get; init; }

    public float[]? Move { get; init; }

    public string? Slide { get; init; }

    public string? Card { get; init; }

    public float CardAt { get; init; }

    public string? Under { get; init; }

    public float? Hold { get; init; }

    public List<FilmPiece> Drawn { get; init; }

    public FilmSplit Split { get; init; }

    public FilmFx Fx { get; init; }

    public List<JsonElement[]>? Sounds { get; init; }

    public List<float[]> Eye { get; init; } = [];

    /// <summary>
    /// A lens of 36 when the shot names none.
    /// </summary>
    public float[] Lens { get; init; } = [36f];

    public string Ease { get; init; } = "inout";

    public float Rate { get; init; } = 1f;

    public List<float[]> At { get; init; } = [];

    public float[] Blur { get; init; }

    public bool Flat { get; init; }

    public bool Calm { get; init; }

    public bool Furniture { get; init; }

    public float? Roar { get; init; }

    /// <summary>
    /// Set by the timeline from bar and beat after loading; never read from the file.
    /// </summary>
    [JsonIgnore]
    public double Start { get; set; }

    [JsonIgnore]
    public double End { get; set; }

    public double Duration => End - Start;

    public List<FilmActor> Cast { get; init; } = [];

    public string Out { get; init; } = "cut";
}

public sealed class FilmWeather
{
    public float Rain { get; init; }
    public float Snow { get; init; }
    public float Sand { get; init; }
    public float Sun { get; init; }
    public float Cover { get; init; }
}

public sealed class FilmFx
{
    public List<JsonElement[]>? Lamps { get; init; }

    public float[] Lightning { get; init; }

    public float[] Floods { get; init; }

    public float[] Column { get; init; }

    public float[] Streak { get; init; }

    public float[] Sparks { get; init; }

    public List<JsonElement[]>? Bursts { get; init; }

    public float[] Bolt { get; init; }

    public float Haze { get; init; }

    public float[] Flashes { get; init; }

    public float[] Rainbow { get; init; }

    public List<float[]>? Beam { get; init; }

    public float[] Flash { get; init; }

    public List<float[]>? Jolts { get; init; }

    public List<float[]>? Shafts { get; init; }

    public List<float[]> Dust { get; init; }

    public List<JsonElement[]>? Streams { get; init; }

    public float[]? Flare { get; init; }

    public bool Speed { get; init; }
}

public sealed class FilmLook
{
    public float Stars { get; init; } = 1f;
    public float[] Lift { get; init; }
    public float[] Gain { get; init; }

    public float Cover { get; init; } = 1f;

    public float Sun { get; init; } = 1f;
    public float Haze { get; init; } = 1f;

    public float Sat { get; init; } = 1f;
    public float Shade { get; init; } = 1f;
}

public sealed class FilmActor
{
    public float Scale { get; init; } = 1f;

    public string? Tint { get; init; }

    public float[] Flame { get; init; }

    public float Flicker { get; init; }

    public JsonElement[]? Trail { get; init; }

    public string Who { get; init; } = "";

    public List<JsonElement[]> Keys { get; init; } = [];
}
