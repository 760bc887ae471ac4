namespace TorsaTec.Sim;

/// <summary>The competing moves that return the horse's own speed against the
/// horse pressing it, rather than beating its own stamina back. Each reads the
/// speed down-the-table of the horse behind (the bookkeeping, not parsed prose);
/// Sleeper keeps the faster sleep, so it is the Strike counter handled with note.</summary>
public static class PaybackMove
{
    /// <summary>Reflect (guard): half the horse's own speed, until something moves it.</summary>
    public const string Reflect = "half as hard";

    /// <summary>Double Team (guard): the hits that would land go around it instead.</summary>
    public const string DoubleTeam = "evasive";

    /// <summary>Substitutes (guard): a slot, and a remove per hit it takes.</summary>
    public const string Substitute = "decoy";

    /// <summary>Counter (guard): returns the speed that landed.</summary>
    public const string Counter = "counter";

    /// <summary>Rage: the speed down-the-table of the horse pressing it.</summary>
    public const string Rage = "rage";

    /// <summary>Bide: the stored speed down-the-table, taken when it ends.</summary>
    public const string Bide = "bide";

    /// <summary>Blow Away: the faster sleep of the two caught in it.</summary>
    public const string Behind = "blows away";

    /// <summary>Sleeper's own horse's sleep, when the sleep is used
    /// and the two sleeps are free to choose between.</summary>
    public const string Sleeper = "sleeper";

    /// <summary>Reflect's own cost in time.</summary>
    public const int GuardSeconds = 20;

    /// <summary>Reflect's share of the horse's own speed.</summary>
    public const int ReflectShare = 50;

    /// <summary>A Strike Double Team dodges.</summary>
    public const int EvadeOdds = 3;

    /// <summary>Substitutes are a slot, and a remove per hit the decoy takes.</summary>
    public const int DecoyHits = 2;

    /// <summary>The remove one costs.</summary>
    public const int DecoyCost = 5;

    /// <summary>Counter's return, in sixths of the speed that landed.</summary>
    public const int CounterShare = 6;

    /// <summary>Rage's bursts: three times, then the horse stops.</summary>
    public const int RageBursts = 3;

    /// <summary>
    /// Rage's per-burst speed and charge, used with RageBursts.
    /// </summary>
    public const int RageSpeed = 4;
    public const int RageSeconds = 2;

    /// <summary>Bide's charge, paid out in three bursts.</summary>
    public const int BideSeconds = 3;

    /// <summary>
    /// Bide's per-burst timing and speeds, paid out over BideSeconds.
    /// </summary>
    public const int BideBurstSeconds = 3;
    public const int BideSpeed = 3;
    public const int BideHitSpeed = 2;

    /// <summary>Bide's return above three rounds is kept by the three.</summary>
    public const int BideMostHits = 3;

    /// <summary>Dream Eater's share of the foe's sleep: the foe
    /// wakes first as it always does, and the eater gets a sixth back.</summary>
    public const int DreamShare = 12;

    /// <summary>The guard effects: Reflect halves the horse's own speed
    /// against the next hit; Double Team makes every hit in a time window miss;
    /// Substitutes takes a brief pause, an own effect, for the slot a bench horse
    /// would take anyway, and a remove per hit the decoy takes; Counter returns a
    /// sixth of Base of the speed it took, resolved at the moment Base lands.
    /// Moving out of the horse's own effect.</summary>
    public static bool IsNewGuard(MoveInfo m) =>
        m.Family == MoveFamily.Guard && m.Note is Reflect or DoubleTeam or Substitute or Counter;
}
