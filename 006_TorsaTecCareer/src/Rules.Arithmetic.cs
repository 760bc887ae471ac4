using System.Globalization;
using System.Text.Json;
using TorsaTec.Sim;

namespace TorsaTec.Career;

// ------------------------------------------------------------------
// Career arithmetic, read from the scenario file.
//
// None of this is a Derby mechanic.  It is ours to rule: how "bond
// level" is defined in this deck, which fan counts open which race
// class, what a race will accept, how strength is weighted into
// fans.  Same principle as CareerText – the code knows no numbers,
// no names, not even the vocabulary of a scenario.  Swap the file
// for another scenario and every one of these comes from there.
//
// An empty array reads as "no opinion" or "cost nothing".
// ------------------------------------------------------------------

/// <summary>How bond level is defined for the loaded scenario, and
/// where a centre opens: stars are the early ladder (bonds still in
/// tens), checkpoints override by climb stage (and exist only where
/// the deck says they do).</summary>
public sealed record SignatureLevelRules(int[] Stars, SignatureCheckpoint[] Checkpoints)
{
    /// <summary>Bond level for a centre of this many stars.</summary>
    public int StartFor(int stars) =>
        Stars.Length == 0 ? 1 : SignatureLevels.Clamp(Stars[Math.Clamp(stars, 1, Stars.Length) - 1]);

    /// <summary>The checkpoint that opens exactly on this turn.</summary>
    public SignatureCheckpoint At(int turn) =>
        Checkpoints.FirstOrDefault(c => c.Turn == turn);

    /// <summary>The next checkpoint at or after this turn.</summary>
    public SignatureCheckpoint From(int turn) =>
        Checkpoints.Where(c => c.Turn >= turn).OrderBy(c => c.Turn).FirstOrDefault();
}

public sealed record SignatureCheckpoint(int Turn, int Fans);

/// <summary>What is keeping a class closed.</summary>
public sealed record RaceGate(string Kind, int Need, int Have)
{
    // The kinds this code reads; the prose behind them is a deck line.
    public const string WinKind = "win";
    public const string FansKind = "fans";

    public string Text => Kind == WinKind
        ? CareerText.Get("scenario.gate.win")
        : CareerText.Format("scenario.gate.fans", Need, (FansKind, Need.ToString("N0", CultureInfo.InvariantCulture)));
}

/// <summary>How strength is weighted into fans and what a race costs.
/// Missing steps mean none.</summary>
public sealed record RatingRules(
    int[] Stats, int Terrain, int Distance,
    int MoodStep = 0, int SkillStep = 0, int RivalSkills = 0)
{
    public int Rate(StatBlock stats, Grade terrain, Grade distance,
                    Mood mood = Mood.Normal, int skills = 0)
    {
        long sum = 0;
        // Reads the first five stats and the first five weights, so Stats needs at least five
        // entries.
        for (int i = 0; i < 5; i++) sum += (long)stats[i] * Stats[i];

        // The percentage loses Terrain and Distance points per grade step and gains MoodStep per
        // mood step away from Normal. It then gains SkillStep per skill.
        int pct = 100 - Terrain * (int)terrain - Distance * (int)distance
                      + MoodStep * ((int)mood - 2) + SkillStep * skills;

        // A negative percentage floors the rating at zero. With a sum of 5000 and a pct of 85, the
        // rating is 4250.
        return (int)(sum * Math.Max(0, pct) / 100);
    }
}

/// <summary>A rival's savvy at one turn: the curve interpolates
/// between waypoints, the tier offsets it, the rng spreads it.  The
/// top of the curve is its own ceiling – interpolation cannot exceed
/// it, because interpolation cannot leave its endpoints.</summary>
public sealed record SavvyPoint(int Turn, int Savvy);

/// <summary>The name printed under a rival's savvy.  From is
/// building data – which waypoint opens a band is not localisable; a
/// scenario whose names differ sends its own.</summary>
public sealed record SavvyBand(int From, string Name);

public sealed record SavvyRules(SavvyPoint[] Curve, int Spread, SavvyBand[] Bands)
{
    /// <summary>The ceiling of a rival's savvy, and what an empty
    /// curve reads as.</summary>
    public const int Seasoned = 1000;

    /// <summary>
    /// Interpolates linearly between the two waypoints around the turn, using integer division.
    /// With waypoints (10, 200) and (20, 400), turn 15 gives 200 + 200 * 5 / 10 = 300. The curve is
    /// assumed to be sorted by turn.
    /// </summary>
    public int At(int turn)
    {
        if (Curve.Length == 0) return Seasoned;
        if (turn <= Curve[0].Turn) return Curve[0].Savvy;

        for (int i = 1; i < Curve.Length; i++)
        {
            SavvyPoint a = Curve[i - 1], b = Curve[i];
            if (turn <= b.Turn)
                return a.Savvy + (b.Savvy - a.Savvy) * (turn - a.Turn) / (b.Turn - a.Turn);
        }
        // A turn past the last waypoint stays at the last waypoint's savvy.
        return Curve[^1].Savvy;
    }

    /// <summary>
    /// Adds the tier offset and a random value within plus or minus Spread, then clamps the total
    /// to 0..Seasoned. The offset and spread can therefore push the value past the curve's own top,
    /// but never past Seasoned.
    /// </summary>
    public int Rival(int turn, RaceTier tier, Rng rng) =>
        Math.Clamp(At(turn) + tier.Savvy + rng.Range(-Spread, Spread), 0, Seasoned);

    /// <summary>
    /// Bands are read in order, and the last one whose From is at or below the savvy wins. A savvy
    /// below every band falls back to the first band, and no bands at all gives an empty name.
    /// </summary>
    public SavvyBand Band(int savvy) =>
        Bands.LastOrDefault(b => savvy >= b.From) ?? Bands.FirstOrDefault() ?? new SavvyBand(0, "");
}
