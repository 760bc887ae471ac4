using System.Linq;

namespace TorsaTec.Sim;

/// <summary>A thing dropped on the track: the item, which racer dropped it, the tick it was dropped, the
/// segment and whether it lies on the alternate route, its position and lane, and the tick a racer took it
/// and which one (-1 while it is still there).</summary>
public sealed record TrackItem(string Item, int By, int Tick, int Segment, bool OnAlt,
                               Fix Pos, Fix Lane, int TakenAt = -1, int TakenBy = -1);

/// <summary>
/// A timed status effect on one racer, with its key, source and the racer it came from.
/// </summary>
public sealed record RaceEffect(int Racer, string Key, string Source, int By, int Start, int End, int Ticks)
{
    public const string SpeedUp   = "speed-up",  Slowed   = "slowed",  Saving = "saving",  Draining = "draining";
    public const string Poisoned  = "poisoned",  Burned   = "burned",  Paralyzed = "paralyzed", Confused = "confused";
    public const string Drowsy    = "drowsy",    Asleep   = "asleep",  FiredUp  = "fired-up",  Shielded = "shielded";
    public const string Braced    = "braced",    Enduring = "enduring", LineLost = "line-lost",
                        Calm      = "calm",      Held     = "held",    Floating = "floating";
    public const string WindingUp = "winding-up", Frozen  = "frozen",  Screened = "screened",  Evasive = "evasive";
    public const string Decoy     = "decoy",     Countering = "countering", Raging = "raging", Biding = "biding";
    /// <summary>
    /// The full list of effect keys, in declaration order.
    /// </summary>
    public static readonly string[] Keys = { SpeedUp, Slowed, Saving, Draining, Poisoned, Burned, Paralyzed, Confused, Drowsy, Asleep, FiredUp, Shielded, Braced, Enduring, LineLost, Calm, Held, Floating, WindingUp, Frozen, Screened, Evasive, Decoy, Countering, Raging, Biding };

    /// <summary>
    /// Start is inclusive and End exclusive, so an effect with End equal to Start is never on.
    /// </summary>
    public bool On(int tick) => tick >= Start && tick < End;
    /// <summary>
    /// With Ticks 0 the fraction is always 1; otherwise it is the share of the window still to run,
    /// e.g. Start 10, End 30 at tick 25 gives 5/20 = 0.25, and it clamps to 0..1 outside the
    /// window.
    /// </summary>
    public double Left(int tick) => Ticks == 0 ? 1 : System.Math.Clamp((End - tick) / (double)System.Math.Max(1, End - Start), 0, 1);
}
