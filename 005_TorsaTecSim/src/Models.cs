namespace TorsaTec.Sim;

using System.Text.Json.Serialization;

/// <summary>The five per-Pokémon trainable stats.</summary>
public sealed record StatBlock(int Speed, int Stamina, int Power, int Guts, int Focus)
{
    /// <summary>Stat names in canonical display order.</summary>
    public static readonly string[] Names = ["Speed", "Stamina", "Power", "Guts", "Focus"];
    /// <summary>
    /// Index order matches Names, so Names[i] labels this[i].
    /// </summary>
    public int this[int i] => i switch
    {
        0 => Speed,
        1 => Stamina,
        2 => Power,
        3 => Guts,
        4 => Focus,
        _ => throw new IndexOutOfRangeException(),
    };
}

/// <summary>Combat base stats.</summary>
public sealed record BaseStats(int Hp, int Attack, int Defense, int SpecialAttack, int SpecialDefense, int Speed);

/// <summary>Movement ability per leg type (S/A/B/C/D/E/F).</summary>
public sealed record MovementGrades(Grade Run, Grade Swim, Grade Fly, Grade Climb)
{
    /// <summary>
    /// Any kind that is not Swim, Fly or Climb falls back to the Run grade, including undefined
    /// enum values.
    /// </summary>
    public Grade For(SegmentKind kind) => kind switch
    {
        SegmentKind.Swim => Swim,
        SegmentKind.Fly => Fly,
        SegmentKind.Climb => Climb,
        _ => Run,
    };
}

/// <summary>Distance aptitude per distance class (sprint/mile/medium/long) as S/A/B/C/D/E/F.</summary>
public sealed record DistanceGrades(Grade Sprint, Grade Mile, Grade Medium, Grade Long)
{
    /// <summary>
    /// Undefined DistanceClass values fall through to the Long grade.
    /// </summary>
    public Grade For(DistanceClass c) => c switch
    {
        DistanceClass.Sprint => Sprint,
        DistanceClass.Mile => Mile,
        DistanceClass.Medium => Medium,
        _ => Long,
    };
}

/// <summary>
/// Running-style aptitude (front/pace/late/end as S/A/B/C/D/E/F).
/// </summary>
public sealed record StyleGrades(Grade Front, Grade Pace, Grade Late, Grade End)
{
    /// <summary>
    /// Undefined RunningStyle values fall through to the End grade.
    /// </summary>
    public Grade For(RunningStyle s) => s switch
    {
        RunningStyle.FrontRunner => Front,
        RunningStyle.PaceChaser => Pace,
        RunningStyle.LateSurger => Late,
        _ => End,
    };

    /// <summary>
    /// The style to actually run this trainee in, given its <paramref name="lean"/> and its grades.
    /// Grade first; on a tie the style nearest the lean wins, then the earlier style.
    /// </summary>
    public RunningStyle Best(RunningStyle lean) =>
        Enum.GetValues<RunningStyle>()
            .OrderBy(For)
            .ThenBy(s => Math.Abs((int)s - (int)lean))
            .ThenBy(s => s)
            .First();
}

/// <summary>
/// A trainee's aptitude — running style and distance letters.
/// </summary>
public sealed record AptitudeInfo(string Style, string Distance)
{
    /// <summary>
    /// Each letter position maps to one style in order: "SABC" gives Front S, Pace A, Late B, End
    /// C. A new record is built on every access, and JsonIgnore keeps it out of the JSON, where
    /// only the letter string is stored.
    /// </summary>
    [JsonIgnore] public StyleGrades Styles => new(Letter(Style, 0), Letter(Style, 1), Letter(Style, 2), Letter(Style, 3));
    /// <summary>
    /// Same positional rule for distance: letters 0 to 3 are Sprint, Mile, Medium, Long.
    /// </summary>
    [JsonIgnore] public DistanceGrades Distances =>
        new(Letter(Distance, 0), Letter(Distance, 1), Letter(Distance, 2), Letter(Distance, 3));

    /// <summary>
    /// Throws if the string is shorter than four characters, since s[i] indexes each position
    /// directly; each letter is parsed on its own.
    /// </summary>
    private static Grade Letter(string s, int i) => Grades.Parse(s[i].ToString());
}
