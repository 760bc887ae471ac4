/*
 * Groups the simulation's integer tuning values into small sealed classes, one per area of racing
 * behaviour, each holding nothing but init-only properties and their defaults. Because every
 * setter is init, an instance can be filled only by an object initializer or a deserializer and
 * cannot be changed after construction. A property with an initializer keeps that default unless a
 * value is supplied, and a property without one reads 0. None of these classes checks ranges, so
 * negative or out-of-scale values pass through unchanged to whatever reads them.
 */
namespace TorsaTec.Sim;

/// <summary>
/// Only Look has a non-zero default (100), so a default-built instance carries 0 in LookFocus,
/// Line, LineLate, PaceSave and SpurtMargin until tuning supplies them.
/// </summary>
public sealed class FocusTuning
{
    public int LookFocus { get; init; }

    public int Line { get; init; }

    public int LineLate { get; init; }

    public int PaceSave { get; init; }

    public int SpurtMargin { get; init; }

    public int Look { get; init; } = 100;
}

public sealed class HazardTuning
{
    public int Wade { get; init; } = 72;

    public int WadeGuts { get; init; } = 18;

    public int Drain { get; init; } = 120;

    public int AbilityBonus { get; init; } = 105;

    /// <summary>
    /// AirWade has no initializer and so reads 0, while every other hazard value here starts from a
    /// non-zero default.
    /// </summary>
    public int AirWade { get; init; }
}

/// <summary>The pace every runner keeps on the track, in percent; tuning.json's "speed".</summary>
public sealed class SpeedTuning
{
    public int Track { get; init; } = 100;
}

public sealed class WeatherTuning
{
    public int Rider { get; init; } = 108;

    public int SetterLength { get; init; } = 35;
}

public sealed class WeightTuning
{
    public int Climb { get; init; } = 12;

    public int Fly { get; init; } = 8;

    public int Accel { get; init; } = 40;
}

public sealed class PackTuning
{
    public int DraftRange { get; init; } = 6;

    public int DraftDrain { get; init; } = 88;

    public int DraftSpeed { get; init; } = 103;
}

/// <summary>
/// Apart from PressRange, the values come as speed and drain pairs for Ease, Hot and Early, and
/// each member of a pair has its own separate default.
/// </summary>
public sealed class ReadingTuning
{
    public int PressRange { get; init; } = 4;

    public int EaseSpeed { get; init; } = 15;
    public int EaseDrain { get; init; } = 100;

    public int HotSpeed { get; init; } = 5;
    public int HotDrain { get; init; } = 60;

    public int EarlySpeed { get; init; } = 12;

    public int EarlyDrain { get; init; } = 50;
}

public sealed class PlanSwitchTuning
{
    public int StalkDropped { get; init; } = 20;

    public int StalkReach { get; init; } = 8;

    public int SaveBehind { get; init; } = 40;

    public int PushBehind { get; init; } = 3;

    public int PushStamina { get; init; } = 40;

    public int Seconds { get; init; } = 1;

    public int FocusSeconds { get; init; } = 4;
}

public sealed class SavvyTuning
{
    public int Waste { get; init; } = 120;

    public int SpurtMargin { get; init; } = 30;

    public int Look { get; init; } = 25;

    public int Rail { get; init; } = 500;
    public int Read { get; init; } = 50;
    public int Cover { get; init; } = 20;

    public int SwitchSeconds { get; init; } = 4;
}

public sealed class TemperamentTuning
{
    public int Gap { get; init; } = 40;

    public int Look { get; init; } = 50;

    public int Duel { get; init; } = 10;

    public int Cover { get; init; } = 50;

    public int Hold { get; init; } = 15;

    public int Start { get; init; } = 30;
    public int SlowStart { get; init; } = 8;
    public int StartSeconds { get; init; } = 3;

    public int Judge { get; init; } = 300;

    public int Muddle { get; init; } = 120;
    public int Cool { get; init; } = 40;
    public int Hot { get; init; } = 200;
    public int Calm { get; init; } = 25;
}

/// <summary>
/// All twelve box values have non-zero defaults, so this class behaves sensibly even when built
/// with no supplied values at all.
/// </summary>
public sealed class BoxTuning
{
    public int Hold { get; init; } = 25;

    public int Patience { get; init; } = 1;

    public int PatienceFocus { get; init; } = 2;

    public int Pulling { get; init; } = 30;

    public int Reach { get; init; } = 4;

    public int Room { get; init; } = 6;

    public int Worth { get; init; } = 5;

    public int SwingStamina { get; init; } = 15;

    public int Check { get; init; } = 10;

    public int SwingDrain { get; init; } = 40;

    public int SwingSeconds { get; init; } = 4;

    public int Places { get; init; } = 6;
}

/// <summary>
/// Weight has no initializer and reads 0, unlike Ground and Loss, which default to 30 and 50.
/// </summary>
public sealed class BankTuning
{
    public int Ground { get; init; } = 30;
    public int Loss { get; init; } = 50;
    public int Weight { get; init; }
}

/// <summary>
/// All ten downhill values start non-zero, and the three drift-related ones default to 1, 2 and 3
/// for Drift, HeavyDrift and HeavyClass.
/// </summary>
public sealed class DownhillTuning
{
    public int Weight { get; init; } = 200;

    public int At { get; init; } = 40;
    public int Hold { get; init; } = 60;
    public int HoldFocus { get; init; } = 35;
    public int Heavy { get; init; } = 5;

    public int Seconds { get; init; } = 2;
    public int Drift { get; init; } = 1;
    public int HeavyDrift { get; init; } = 2;
    public int HeavyClass { get; init; } = 3;
    public int Lose { get; init; } = 6;
}

public sealed class SBendTuning
{
    public int Band { get; init; } = 20;
    public int Loss { get; init; } = 40;
}

public sealed class HairpinTuning
{
    public int Before { get; init; } = 50;

    public int Into { get; init; } = 30;

    public int Brake { get; init; } = 8;
    public int Reach { get; init; } = 6;

    public int Try { get; init; } = 25;

    public int TryPower { get; init; } = 45;

    public int Make { get; init; } = 40;
    public int MakeFocus { get; init; } = 50;

    public int Yield { get; init; } = 8;

    public int Wide { get; init; } = 2;

    public int Lose { get; init; } = 10;
    public int WideSeconds { get; init; } = 2;
}

public sealed class DefendingTuning
{
    public int Places { get; init; } = 3;
    public int Range { get; init; } = 8;

    public int Chance { get; init; } = 100;
    public int ChanceGuts { get; init; } = 900;

    public int Seconds { get; init; } = 6;

    /// <summary>
    /// Speed reads 0 unless it is supplied, while SpeedGuts defaults to 40, so of this pair only
    /// the guts-related value starts non-zero.
    /// </summary>
    public int Speed { get; init; }
    public int SpeedGuts { get; init; } = 40;

    public int Drain { get; init; } = 150;

    public int Check { get; init; } = 300;
    public int CheckSeconds { get; init; } = 2;
}

public sealed class AbilityTuning
{
    public int Comeback { get; init; } = 104;
    public int ComebackHome { get; init; } = 105;
    public int WeakArmorDrain { get; init; } = 1;
    public int WeakArmorSteps { get; init; } = 4;
    public int SplitSteps { get; init; } = 2;
    public int Durability { get; init; } = 92;
    public int TruantFast { get; init; } = 107;
    public int TruantSlow { get; init; } = 85;
    public int Fade { get; init; } = 95;
}

public sealed class PowerTuning
{
    public int AccelPower { get; init; } = 300;
    /// <summary>
    /// The explicit "= 0" on HoldPower, Kick and KickPower gives the same value an int property
    /// gets with no initializer, and only AccelPower, Accel and Hold start non-zero.
    /// </summary>
    public int HoldPower { get; init; } = 0;
    public int Kick { get; init; } = 0;
    public int KickPower { get; init; } = 0;
    public int Accel { get; init; } = 300;
    public int Hold { get; init; } = 900;
}
