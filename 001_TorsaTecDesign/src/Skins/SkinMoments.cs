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
