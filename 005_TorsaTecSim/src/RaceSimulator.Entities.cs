/*
 * Builds the starting state of each racer in a race simulation and defines the mutable Racer
 * record that holds it. MakeRacer combines a content pack's species data, the race setup,
 * per-index stat blocks and lane positions with one entry to fill a Racer. It derives the racer's
 * random stream from the setup seed and the racer's index, so a given seed and field order
 * reproduce the same racers. Racer mixes traits fixed at creation with a large set of per-race
 * counters, cooldowns and effect lists whose defaults are set by field initializers. MoveSlot,
 * TimedEffect and Trap are small carriers for move slots, timed speed and drain modifiers, and
 * placed traps.
 */
namespace TorsaTec.Sim;

public static partial class RaceSimulator
{
  private sealed partial class Simulation
  {
    /// <summary>
    /// The index i selects both stats[i] and lanes[i], so both arrays need an element at i. The
    /// racer is returned in the Gate action, with Lane and TargetLane equal.
    /// </summary>
    private Racer MakeRacer(ContentPack pack, RaceSetup setup, StatBlock[] stats, Fix[] lanes, RaceEntry e, int i)
    {
      var sp = pack.GetSpecies(e.Species);
      // When the species has no ability whose key matches the entry, a Flavor-family ability is
      // built from the entry's key with clear weather and no hazard. Ability is therefore never
      // left null.
      var ab = sp.Abilities.FirstOrDefault(a => a.Key == e.Ability) ??
               new(e.Ability, e.Ability, false, AbilityFamily.Flavor, Weather.Clear, Hazard.None);
      // RaceGrades supplies the route grades, the distance grades and an optional style. A
      // non-null grade.Style overrides the entry's own style in the initializer below.
      var grade = RaceGrades(pack, setup, i);
      // Rng is derived from the seed and 100 + i, so each racer's stream depends only on the seed
      // and its index. WeightClass takes Log2 of the species weight, floored at 1 by Math.Max, and
      // subtracts 8 before clamping to -8..6. A Log2 result of 9 gives class 1, and any result
      // above 14 is held at 6. StumbleShield is set only for the ability key "sturdy".
      var r = new Racer
      {
        Index = i, Species = sp, Entry = e, Grades = grade.Route, Distance = grade.Distance,
        Style = grade.Style ?? e.Style, Ability = ab,
        Rng = Rng.Derive(setup.Seed, 100UL + (ulong)i),
        Stats = stats[i],
        SSpeed = F(stats[i].Speed, 1000), SStamina = F(stats[i].Stamina, 1000), SPower = F(stats[i].Power, 1000),
        SGuts = F(stats[i].Guts, 1000), SFocus = F(stats[i].Focus, 1000),
        WeightClass = Math.Clamp(Log2(Math.Max(1, sp.WeightHg)) - 8, -8, 6),
        Lane = lanes[i], TargetLane = lanes[i], StumbleShield = ab.Key == "sturdy",
        Action = RacerAction.Gate
      };
      // Without the Savvy rule, Savvy keeps its field default of 1000 and Rookie keeps its
      // default.
      if (_rules.Savvy)
      {
        // A missing savvy counts as 1000, and the clamp keeps 1000 - Savvy within 0..1000. For
        // example, savvy 750 gives Rookie = F(250, 1000).
        r.Savvy = Math.Clamp(e.Savvy ?? 1000, 0, 1000);
        r.Rookie = F(1000 - r.Savvy, 1000);
      }
      // A null nature becomes the empty string, the same value as the field default.
      r.NatureKey = RacedNature(e, _rules) ?? "";
      (r.Temper, r.StyleGrade, r.Wits) = Judging(e, _rules, _tune, stats[i].Focus, grade);
      r.SWits = F(r.Wits, 1000);
      // Starting stamina is Base plus PerStat times the scaled stamina stat, and StaminaMax starts
      // equal to it; with Base 500 and PerStat 800, a stamina stat of 700 gives 1060.
      r.StaminaMax = r.Stamina = F(_tune.Stamina.Base, 1) + F(_tune.Stamina.PerStat, 1) * r.SStamina;
      // The mood roll draws r.Rng.Next(10) and maps 0 to Awful, 1–2 to Bad, 3–6 to
      // Normal, 7–8 to Good and everything from 9 upward to Great, so the spread depends on that
      // constant: with 10 it is 1/2/4/2/1 in ten.
      var rolled = r.Rng.Next(10) switch
      {
        0 => Mood.Awful,
        < 3 => Mood.Bad,
        < 7 => Mood.Normal,
        < 9 => Mood.Good,
        _ => Mood.Great,
      };
      // The mood roll above is drawn even when the entry fixes a mood. r.Rng therefore advances by
      // exactly one draw either way, and later draws from it do not depend on whether the mood was
      // given.
      r.Mood = e.Mood ?? rolled;
      return r;
    }

    /// <summary>
    /// None is the first member, so a NoteKind that has not been assigned reads as None.
    /// </summary>
    private enum NoteKind
    {
      None,
      Avoided,
      Unaffected,
      SlowBlocked,
      Amulet,
      Daze,
      SigShield,
      AbilityShield,
      Super,
      Weak,
    }

    /// <summary>
    /// Even is the first member and is the value of an unassigned Pace.
    /// </summary>
    private enum Pace
    {
      Even,
      Slow,
      Hot,
    }
  }

  /// <summary>
  /// The fields marked required must be set in the object initializer, which MakeRacer does. Every
  /// other field starts at its language default or at the initializer given here.
  /// </summary>
  private sealed class Racer
  {
    public required int Index;
    public required Species Species;
    public required RaceEntry Entry;
    public required MovementGrades Grades;
    public required AbilityInfo Ability;
    public required Rng Rng;
    public required StatBlock Stats;
    /// <summary>
    /// These are the core stats from Stats, each passed through F with 1000. MakeRacer fills them,
    /// and SWits follows the same pattern for Wits.
    /// </summary>
    public Fix SSpeed, SStamina, SPower, SGuts, SFocus;
    public int Wits;
    public Fix SWits;
    public required DistanceGrades Distance;
    public required RunningStyle Style;
    public Grade? StyleGrade;
    /// <summary>Inverse of <see cref="Savvy"/>; set only when the rules enable it.</summary>
    public Fix Rookie;
    // --- Per-race state ---
    public Temperament Temper;
    public int TemperCooldown;
    public Fix CoolAt;
    public int WeightClass;
    public Mood Mood;
    public int Segment;
    public Fix SegProgress;
    public bool OnAlt;
    public Fix Pos;
    public Fix PrevPos;
    public Fix Lane;
    public Fix TargetLane;
    public Fix Speed;
    public Fix Stamina;
    /// <summary>
    /// MakeRacer sets StaminaMax and Stamina to the same starting value.
    /// </summary>
    public Fix StaminaMax;
    public bool Exhausted;
    public int StumbleTicks;
    public int BurstTicks;
    public int EatTicks;
    public int UnburdenTicks;
    public int QuickClawTicks;
    public int BerryPlan;
    public int BerryQuick;
    public Fix BerryLane;
    public Fix BerrySpot;
    public Fix BerryGain;
    public bool BerryBrake;
    public bool BerryEating;
    public bool StumbleShield;
    public bool ComebackShown;
    public bool SpurtShown;
    public bool ChargeShown;
    /// <summary>
    /// The collection fields without initializers, such as MomentAt, SpurtHits, GuardedBy, Beside,
    /// SapBurns, SapHeld, FieldCounts and Causes, are not set by MakeRacer. They stay null until
    /// something assigns them.
    /// </summary>
    public Dictionary<string, int> MomentAt;
    public bool Finished;
    public Fix FinishTime;
    public RacerAction Action;
    public int Rank;
    public int RacecraftCooldown;
    public bool ReadEaseShown;
    public bool ReadEarlyShown;
    public int ReadSettled;
    public bool DefendRead;
    public int DefendTicks;
    public int CheckedTicks;
    public Fix? SwingLane;
    public int SwingOut;
    public int SwingTicks;
    public int WallTicks;
    public int BoxCooldown;
    public bool WallWaited;
    public bool WaitCalled;
    public int MoveCooldown;
    public StatusCondition Status;
    public int StatusTicks;
    public int DrowsyTicks;
    public int SleepTicks;
    public int FreezeTicks;
    public int GuardCharges;
    public bool EndureArmed;
    public int EnduringTicks;
    public int ScreenUntil;
    public int EvasiveUntil;
    public int DecoyCharges;
    public bool CounterArmed;
    public int RageLeft;
    public int RageUntil;
    public MoveInfo Bide;
    public int BideUntil;
    public int BideHits;
    public int BlownUntil;
    public MoveInfo RageMove;
    public MoveInfo LastMove;
    public MoveInfo Trick;
    public MoveInfo TrickCalls;
    public int TrickAt;
    public MoveInfo WindUp;
    public int WindUpAt;
    public bool Braced;
    public MoveInfo Recharge;
    public int RechargeAt;
    public bool JustEntered;
    public SegmentKind? LeftKind;
    public bool SplashShown;
    public int RankSecondAgo;
    public Fix FiredUpAt;
    public bool FiredUpDone;
    public int FiredUpTicks;
    public Rng CostRng;
    public ItemInfo Item;
    public bool ItemUsed;
    public int ItemSpeedTicks;
    public bool BalloonUp;
    public bool JustEnteredClimb;
    public string LockedMove;
    public int LastRank;
    public bool Harvested;
    public bool SpotDone;
    public int SpotWith;
    public int SpotTicks;
    public int DuelCount;
    public int ObstacleTicks;
    public SignatureInfo Signature;
    public Trigger SignatureWhen;
    public bool SignatureUsed;
    public Trigger SigChargeWhile;
    public Trigger SigStackWhile;
    public Rng SigRng;
    public Rng LineRng;
    public Fix SigCharge;
    public int SigStacks;
    public int SigRank;
    public int SigStackTicks;
    public int BurstStacks;
    public int BurstRank;
    public int SigBlocked;
    public bool SigForced;
    public int SigFired;
    public int SigAgainAt;
    public int AuraUntil;
    public int AuraHitAt;
    public int LineLostUntil;
    public int SplitSteps;
    public int NewBumps;
    public Fix BumpPush;
    public int ClauseFloor;
    public bool ClauseInside;
    public int ClauseSlip;
    public int SlipFrom;
    public Fix PushLeft;
    public int PushDir;
    public int PushHold;
    public int HeldUntil;
    public bool DiveMade;
    public int WideTicks;
    public int YieldTicks;
    public int DriftTicks;
    public bool SLineHeld;
    public int ClauseMargin;
    public int LullMargin;
    public List<(int, Fix, int)> SpurtHits;
    public bool Spurting;
    public bool FiredHeld;
    public int FiredHookTicks;
    public int FiredHookUntil;
    public bool HookFiredUp;
    public int CalmUntil;
    public bool KeptCalm;
    public bool NoFiredUp;
    public bool[] GuardedBy;
    public bool Guarded;
    public int[] Beside;
    public bool? ClauseMarked;
    public bool? ClauseCovered;
    public bool? ClauseCovers;
    public bool? ClauseDrafts;
    public bool Drafting;
    public int Drafted;
    public List<SapBurn> SapBurns;
    public List<(int From, Fix Burn, bool Steal)> SapHeld;
    public Fix SapGain;
    public Dictionary<string, int> FieldCounts;
    public Trigger SigUntil;
    public Trigger[] ClauseUntil;
    public int BurstUntil;
    public bool[] ClauseJumped;
    public int GrabSeek;
    public int GrabTaste;
    public bool Tasting;
    public Immunities Immune;
    public Immunities[] ClauseImmune;
    public int ReactGap;
    public int ReactSpurt;
    public bool DuelHold;
    public int DuelCost;
    public int HoldEnds;
    public bool Holding;
    public Rng TripRng;
    public bool ChaseLine;
    public bool ChaseOnly;
    public int ChaseKeep;
    public RacePlan Plan;
    public bool PlanShown;
    public bool PlanSwitched;
    public int PlanFailing;
    public bool PlanEarly;
    public bool PickedUp;
    public bool UnnerveShown;
    public CornerSkillInfo CornerSkill;
    public bool CornerSkillUsed;
    public Dictionary<string, (string, int)> Causes;
    /// <summary>
    /// The default of 1000 matches the value MakeRacer uses for a missing entry savvy. Racers raced
    /// under rules without Savvy therefore read as full savvy.
    /// </summary>
    public int Savvy = 1000;
    public string NatureKey = "";
    public int BerryTree = -1;
    public MoveSlot[] Moves = [];
    /// <summary>
    /// MoveRng, SkillRng, ItemRng and ReactRng all start from Rng(0UL), and MakeRacer does not
    /// reseed them.
    /// </summary>
    public Rng MoveRng = new(0UL);
    public readonly List<TimedEffect> Effects = [];
    public int LastMoveAt = -1;
    public int HazardFreeSegment = -1;
    /// <summary>
    /// LeftAt has one slot for each SegmentKind member, and every slot starts at -1.
    /// </summary>
    public readonly int[] LeftAt = Enumerable.Repeat(-1, Enum.GetValues<SegmentKind>().Length).ToArray();
    /// <summary>
    /// RankHistory holds TicksPerSecond entries, all zero at the start.
    /// </summary>
    public readonly int[] RankHistory = new int[TicksPerSecond];
    public Rng SkillRng = new(0UL);
    public Rng ItemRng = new(0UL);
    public Fix ItemSpeed = Fix.One;
    public ReactionInfo[] Reactions = [];
    public int[] ReactCooldown = [];
    public Rng ReactRng = new(0UL);
    public readonly List<TimedEffect> ReactEffects = [];
    public int DuelWith = -1;
    public int ObstacleDone = -1;
    public Fix ObstacleMul = Fix.One;
    public Fix LineRoll = -Fix.One;
    public int SigReleaseAt = -1;
    public int LastBump = -100;
    public int LastHardBump = -100;
    public int SplitRank = -1;
    public readonly List<TimedEffect> BumpSlows = [];
    public readonly List<(int Time, TimedEffect Effect)> SigLater = [];
    public int AteTick = -1;
    public Trigger[] ClauseWhen = [];
    public Fix ClauseSpeed = Fix.One;
    public Fix ClauseDrain = Fix.One;
    public Fix ClauseAccel = Fix.One;
    public int ClauseWade = 1000;
    public int ClauseBend = 1000;
    public int ClauseClimb = 1000;
    public Fix ClauseShift = Fix.One;
    public Fix ClauseGap = Fix.One;
    public Fix ClauseBox = Fix.One;
    public Fix ClauseLook = Fix.One;
    public int SlipLast = -2;
    public int PushUntil = -1;
    public int DiveFor = -1;
    public int DownhillFor = -1;
    public int SLineAt = -1;
    public Fix ClauseSpurt = Fix.One;
    public Fix LullSpurt = Fix.One;
    public int SpurtStart = -100;
    public bool AuraHeld = true;
    public bool[] ClauseOn = [];
    public int[] ShieldLeft = [];
    public int[] ShieldDown = [];
    public Trigger[] ShieldRegrow = [];
    public Fix DraftedSpeed = Fix.One;
    public Fix DraftedDrain = Fix.One;
    public int BurstCutAt = -1;
    public int JumpedAt = -1;
    public int GrabLanes = -1;
    public int GrabbedAt = -1;
    public int GapFrom = -1;
    public int GapLast = -1;
    public int LateFrom = -1;
    public int HoldRival = -1;
    public int LockTarget = -1;
    public SkillSlot[] Skills = [];
    public readonly List<TimedEffect> SkillEffects = [];
    public readonly List<TimedEffect> SigEffects = [];
    public int PlanRival = -1;
    public readonly List<TimedEffect> CornerEffects = [];
    public readonly List<int> OpenSpans = [];
    /// <summary>
    /// CounterSpan and CounterLeft are both sized from CounterKeys, so index k in either array
    /// lines up with CounterKeys[k]. Spans start at -1 and counts start at 0.
    /// </summary>
    public readonly int[] CounterSpan = Enumerable.Repeat(-1, CounterKeys.Length).ToArray();
    public readonly int[] CounterLeft = new int[CounterKeys.Length];
  }

  /// <summary>
  /// Ready starts true. UsesLeft and When start at their defaults unless the slot's creator sets
  /// them.
  /// </summary>
  private sealed class MoveSlot
  {
    public required MoveInfo Info;
    public int UsesLeft;
    public Trigger When;
    public bool Ready = true;
  }

  /// <summary>
  /// OnlySegment -1, OnlyKind null and Span -1 are the defaults for an effect that is not tied to a
  /// segment, a segment kind or a span.
  /// </summary>
  private record struct TimedEffect(
    Fix Speed, Fix Drain, int Ticks, int OnlySegment = -1, SegmentKind? OnlyKind = null,
    bool Burst = false, int Span = -1, bool Uncapped = false);

  private sealed partial record Trap(
    MoveInfo Move, int Owner, int Segment, Fix From, Fix To)
  { public readonly HashSet<int> Hit = []; }
}
