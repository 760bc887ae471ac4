using TorsaTec.Sim;

namespace TorsaTec.Design.Skins;

/// <summary>
/// How far each race moment a skin's effects answer to is on, 0 to 1: the signature firing, the
/// late spurt, an overtake, the win, and a wet course. An effect names them by <see cref="Names"/>.
/// </summary>
public readonly record struct SkinMoments(double Signature = 0, double Spurt = 0, double Overtake = 0,
    double Win = 0, double Wet = 0)
{
    /// <summary>The moments' names, as a recipe's <c>"when"</c> and <c>"boost"</c> write them.</summary>
    public static readonly string[] Names = ["signature", "spurt", "overtake", "win", "wet"];

    /// <summary>A moment's name as the editor shows it.</summary>
    public static string Label(string name) => name switch
    {
        "signature" => "Signature",
        "spurt" => "Late spurt",
        "overtake" => "Overtake",
        "win" => "Win",
        "wet" => "Wet course",
        _ => name,
    };

    /// <summary>One moment at <paramref name="value"/>, the rest off.</summary>
    public static SkinMoments Only(string name, double value) => name switch
    {
        "signature" => new(Signature: value),
        "spurt" => new(Spurt: value),
        "overtake" => new(Overtake: value),
        "win" => new(Win: value),
        "wet" => new(Wet: value),
        _ => default,
    };

    /// <summary>
    /// A moment that goes off once, <paramref name="ago"/> seconds back: it rises to full over
    /// <paramref name="rise"/> seconds, holds for <paramref name="hold"/>, and fades over <paramref name="fade"/>.
    /// </summary>
    public static float Burst(double ago, double rise, double hold, double fade) =>
        ago < 0 ? 0
        : ago < rise ? (float)(ago / rise)
        : ago < rise + hold ? 1
        : (float)Math.Max(0, 1 - (ago - rise - hold) / fade);

    /// <summary>
    /// A moment that lasts from <paramref name="from"/> to <paramref name="until"/>: at time <paramref name="t"/>
    /// it rises over <paramref name="rise"/> seconds from its start and fades over <paramref name="fade"/> after its end.
    /// </summary>
    public static float Spell(double t, double from, double until, double rise, double fade) =>
        t < from ? 0
        : t < until ? (float)Math.Min(1, (t - from) / rise)
        : (float)Math.Max(0, 1 - (t - until) / fade);

    /// <summary>
    /// When each racer passes another in a race, in seconds: a better rank than the frame before,
    /// once <paramref name="settle"/> seconds past the gates, at most <paramref name="most"/> a racer.
    /// </summary>
    public static List<double>[] Passes(RaceResult r, double gates, double settle, int most)
    {
        var passes = Enumerable.Range(0, r.Racers.Length).Select(_ => new List<double>()).ToArray();
        for (int f = 1; f < r.Frames.Count; f++)
        {
            double at = f / 20.0;
            if (gates < 0 || at < gates + settle) continue;
            var now = r.Frames[f].Racers;
            var before = r.Frames[f - 1].Racers;
            for (int i = 0; i < now.Length && i < passes.Length; i++)
                if (now[i].Rank < before[i].Rank && passes[i].Count < most) passes[i].Add(at);
        }
        return passes;
    }

    /// <summary>A moment by its name; 0 for a name that is none.</summary>
    public double this[string name] => name switch
    {
        "signature" => Signature,
        "spurt" => Spurt,
        "overtake" => Overtake,
        "win" => Win,
        "wet" => Wet,
        _ => 0,
    };
}
