namespace TorsaTec.Sim;

/// <summary>
/// Rule: Signature Move Levels. Each level above 1 moves a feel one tenth in its favour: the good side
/// grows and the catch eases (half a tenth for half-step fields).
/// </summary>
public static class SignatureLevels
{
    public const int Min = 1;
    public const int Max = 5;

    /// <summary>The lift per level above 1, in tenths, and its tenth-second counterpart.</summary>
    public const int LiftTenths = 5;
    /// <summary>
    /// Two half tenths at 5 each, against the 6 tenth-seconds.
    /// </summary>
    public const int LiftSeconds = 6;

    /// <summary>
    /// Null counts as level 1. Out-of-range levels are pinned to the range 1..5.
    /// </summary>
    public static int Clamp(int? level) => Math.Clamp(level ?? Min, Min, Max);

    /// <summary>The good side's multiplier in tenths (10 = 100%) — the stretch steps are 1 tenth per level.</summary>
    public static int Good(int level) => 10 + (Clamp(level) - 1);

    /// <summary>The bad side's multiplier in tenths — eased one tenth per level, so the better level is the better deal.</summary>
    public static int Catch(int level) => 10 - (Clamp(level) - 1);

    public static SignatureScale ScaleOf(SignatureField f) => f switch
    {
        // Up = the good sign: a positive value is a gain.
        SignatureField.Speed or SignatureField.Heal or SignatureField.Slow or SignatureField.Flier
            or SignatureField.StackSpeed or SignatureField.BeforeSpeed or SignatureField.AuraBump
            or SignatureField.WeatherSpeed or SignatureField.SapNow or SignatureField.SapBurn
            or SignatureField.ClauseSpeed or SignatureField.ClauseAccel
            or SignatureField.DraftedSlow or SignatureField.DraftedDrain
            or SignatureField.ClauseSapNow or SignatureField.ClauseSapBurn
            or SignatureField.ChaseKeep
            or SignatureField.HoldSeconds or SignatureField.JumpMetres or SignatureField.ReachMetres
            or SignatureField.GrabSeek => SignatureScale.Up,

        // Down = the bad sign: a positive value is a cost.
        SignatureField.SpentFade or SignatureField.ThrowBack
            or SignatureField.ClauseDrain or SignatureField.DuelCost
            or SignatureField.ReactGap or SignatureField.ReactSpurt or SignatureField.GrabTaste => SignatureScale.Down,

        // LowIsGood: measured from 100, below is better.
        SignatureField.Drain or SignatureField.BeforeDrain or SignatureField.RivalSpurtCap
            or SignatureField.ClauseWade or SignatureField.ClauseBend or SignatureField.ClauseClimb
            or SignatureField.BumpedSlow or SignatureField.BumpedPush
            or SignatureField.LanesGap or SignatureField.LanesBox or SignatureField.ClauseRivalSpurtCap => SignatureScale.LowIsGood,

        SignatureField.BumpsSlow or SignatureField.BumpsPush or SignatureField.LanesShift or SignatureField.LanesLook or SignatureField.SpurtCap => SignatureScale.HighIsGood,

        SignatureField.ClauseFloor => SignatureScale.Floor,
        SignatureField.StumbleEvery => SignatureScale.Rarer,
        _ => throw new ArgumentOutOfRangeException(nameof(f), f, null),
    };

    /// <summary>One feel scaled, in tenths. Each level above 1 adds a tenth on the good side and takes one off
    /// the catch; half-step fields move half a tenth a level, the half rounding away from zero.</summary>
    public static long Tenths(SignatureField f, int value, int level)
    {
        // Half-step fields work in twentieths: base 20 per unit, moving 1 per level, so they
        // change half as fast. The result is halved at the end.
        int steps = HalfStep(f) ? 2 : 1;
        int lift = Clamp(level) - 1;
        int good = 10 * steps + lift;
        int bad = 10 * steps - lift;
        long v = value;
        long par = 1000L * steps;
        long x;
        switch (ScaleOf(f))
        {
            case SignatureScale.Up:
                // Up at level 3: value 40 gives 40*12 = 480 tenths, and value -40 gives -40*8 =
                // -320 tenths. A loss shrinks as the level rises.
                x = v * (v >= 0 ? good : bad);
                break;
            case SignatureScale.Down:
                // ClauseDrain at -100 or above (down to -100) is floored at -par, meaning -100
                // whole units, so a level can never push that gain past it.
                if (v > 0) x = v * bad;
                else if (f == SignatureField.ClauseDrain && v >= -100) x = Math.Max(-par, v * good);
                else x = v * good;
                break;
            case SignatureScale.LowIsGood:
            {
                // Measured from 100: for Drain (half-step) at level 3 with value 80, off is -20,
                // giving 2000 + (-20*22) = 1560, which halves to 780 tenths. The result never goes
                // below zero.
                long off = v - 100;
                x = Math.Max(0L, par + off * (off < 0 ? good : bad));
                break;
            }
            case SignatureScale.HighIsGood:
            {
                long off = v - 100;
                x = Math.Max(0L, par + off * (off > 0 ? good : bad));
                break;
            }
            case SignatureScale.Floor:
                // Values strictly between 0 and 100 move toward 100 as the level eases the
                // shortfall. 0 and values of 100 or more are left unscaled.
                x = v > 0 && v < 100 ? par - (100 - v) * bad : v * 10 * steps;
                break;
            case SignatureScale.Rarer:
                // Rarer: the interval grows with the level.
                return v <= 0 ? v * 10 : v * 100 / (10 - lift);
            default:
                x = v * 10 * steps;
                break;
        }

        // Halving rounds away from zero: 15 becomes 8 and -15 becomes -8. x = 0 stays 0.
        return steps == 1 ? x : (x + Math.Sign(x)) / 2;
    }

    /// <summary>Fields that move half a tenth a level (drains, heals, sap meters and the clause's floor).</summary>
    public static bool HalfStep(SignatureField f) => f is
        SignatureField.Drain or SignatureField.Heal or SignatureField.BeforeDrain
        or SignatureField.SapNow or SignatureField.SapBurn or SignatureField.ClauseDrain or SignatureField.ClauseFloor
        or SignatureField.DraftedDrain or SignatureField.ClauseSapNow or SignatureField.ClauseSapBurn;

    /// <summary>The flavour's reach on a Lift: 5 per level above 1.</summary>
    public static int LiftOf(SignatureInfo s) => s.Lift ? LiftTenths * (Clamp(s.Level) - 1) : 0;

    /// <summary>A feel's scaled value in its own units (the tenths turned back into whole units).</summary>
    public static double Scaled(SignatureField f, int value, int level) => Tenths(f, value, level) / 10.0;

    /// <summary>The feel a key path names, or null: level parts are skipped and the rest joined with dashes.</summary>
    public static SignatureField? FieldOf(IReadOnlyList<string> path)
    {
        // A tag after "weather" is dropped, unless it is the last part.
        var cleaned = new List<string>(path.Count);
        // Parts starting with a digit are dropped as levels, wherever they appear. Comparisons are
        // case-insensitive.
        for (int i = 0; i < path.Count; i++)
        {
            var p = path[i].ToLowerInvariant();
            if (p.Length > 0 && char.IsDigit(p[0])) continue; // the level
            // A part right after "weather" is dropped unless it is the last non-level one, so
            // "weather-rain-speed" resolves to weather-speed.
            if (i > 0 && cleaned.Count > 0 && cleaned[^1] == "weather" && HasLaterPart(path, i)) continue; // the tag
            cleaned.Add(p);
        }
        return string.Join("-", cleaned) switch
        {
            "speed" => SignatureField.Speed, "drain" => SignatureField.Drain, "heal" => SignatureField.Heal,
            "slow" => SignatureField.Slow, "flier" => SignatureField.Flier,
            "stack-speed" => SignatureField.StackSpeed, "spent-fade" => SignatureField.SpentFade,
            "throw-back" => SignatureField.ThrowBack, "before-speed" => SignatureField.BeforeSpeed,
            "before-drain" => SignatureField.BeforeDrain,
            "aura-bump" => SignatureField.AuraBump, "weather-speed" => SignatureField.WeatherSpeed,
            "sap-now" => SignatureField.SapNow, "sap-burn" => SignatureField.SapBurn, "rivalspurt-cap" => SignatureField.RivalSpurtCap,
            "always-speed" => SignatureField.ClauseSpeed,
            "always-drain" => SignatureField.ClauseDrain, "always-accel" => SignatureField.ClauseAccel, "always-wade" => SignatureField.ClauseWade,
            "always-bend" => SignatureField.ClauseBend, "always-climb" => SignatureField.ClauseClimb, "always-floor" => SignatureField.ClauseFloor,
            "always-bumped-slow" => SignatureField.BumpedSlow, "always-bumped-push" => SignatureField.BumpedPush,
            "always-bumps-slow" => SignatureField.BumpsSlow, "always-bumps-push" => SignatureField.BumpsPush,
            "always-lanes-shift" => SignatureField.LanesShift, "always-lanes-gap" => SignatureField.LanesGap,
            "always-lanes-box" => SignatureField.LanesBox, "always-lanes-look" => SignatureField.LanesLook, "always-spurt-cap" => SignatureField.SpurtCap, "always-rivalspurt-cap" => SignatureField.ClauseRivalSpurtCap,
            "always-drafted-slow" => SignatureField.DraftedSlow, "always-drafted-drain" => SignatureField.DraftedDrain,
            "always-sap-now" => SignatureField.ClauseSapNow, "always-sap-burn" => SignatureField.ClauseSapBurn,
            "always-duel-cost" => SignatureField.DuelCost,
            "always-react-gap" => SignatureField.ReactGap, "always-react-spurt" => SignatureField.ReactSpurt,
            "always-stumble-every" => SignatureField.StumbleEvery,
            "always-chase-keep" => SignatureField.ChaseKeep,
            "always-grab-taste" => SignatureField.GrabTaste, "always-grab-seek" => SignatureField.GrabSeek,
            _ => null,
        };
    }

    private static bool HasLaterPart(IReadOnlyList<string> path, int i)
    {
        for (int j = i + 1; j < path.Count; j++)
            if (!(path[j].Length > 0 && char.IsDigit(path[j][0]))) return true;
        return false;
    }

    /// <summary>Falls back to the move's own numbers: hold seconds, jump metres and reach metres, where the
    /// move has them.</summary>
    public static SignatureField? FieldOf(SignatureInfo s, IReadOnlyList<string> path) => FieldOf(path) ?? (string.Join("-", path).ToLowerInvariant() switch
    {
        "seconds" when s.Hold != null => SignatureField.HoldSeconds,
        "jump-metres" when s.Jump != null => SignatureField.JumpMetres,
        "reach-metres" when s.Push != null => SignatureField.ReachMetres,
        _ => null,
    });
}
