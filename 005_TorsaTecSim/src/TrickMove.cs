namespace TorsaTec.Sim;

/// <summary>The pack move that calls another of the data's own moves rather than
/// carrying one of its own — Metronome. It has no power and no stat of its own;
/// everything below it comes from the move it picks, so the picker and the readout
/// both want to know when a horse is packing one of these.</summary>
public static class TrickMove
{
    /// <summary>A Blink that calls another move is awkward and mostly dead, so it is
    /// never the one it draws.</summary>
    public const string Blink = "blink";

    /// <summary>"each equipped copies another in the pack in turn" — the strongest
    /// of the six in the pack. Six moves rather than twelve.</summary>
    public const string Copies = "copies";

    /// <summary>Metronome names one of a twelve-move pack at random. The
    /// full twelve are out of reach here, so what it draws comes from the pack's own.</summary>
    public const string Random = "random move";

    /// <summary>The extra seconds a call spends reaching for it.</summary>
    public const int CopyReach = 10;

    /// <summary>The called move's own charge is cut to three.</summary>
    public const int CopySeconds = 3;

    /// <summary>True for the call itself. A Trick's move is trusted without being
    /// found, exactly as a Flavour's is, and for the same reason: it is a method.</summary>
    public static bool IsTrick(MoveInfo m) => m.Family == MoveFamily.Trick;

    /// <summary>What a call may name: any data move that deals, sets the pain or
    /// drains with it, or is a guard or a strike of its own kind. Not
    /// a call, not a method, and — by design rather than by omission — not Forecast,
    /// which is a setting rather than a move and has no answer to be read as.</summary>
    public static bool Callable(MoveInfo m)
    {
        // Flavor, Weather and Trick moves can never be called, so a call cannot reach another call
        // and loop.
        if (m.Family is MoveFamily.Flavor or MoveFamily.Weather or MoveFamily.Trick) return false;
        // Moves marked "gate only" are excluded too; every other move is callable.
        return m.Note != "gate only";
    }
}
